namespace GalroRio.Licensing;

/// <summary>
/// Status of the designer's licence, including an ended trial.
/// </summary>
public enum LicenseStatus { Licensed, Trial, TrialEnded, Expired }

/// <summary>
/// Where the designer is installed, if at all.
/// </summary>
public enum InstallKind { None, CurrentUser, AllUsers }
