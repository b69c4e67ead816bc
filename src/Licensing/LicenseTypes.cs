namespace GalroRio.Licensing;

/// <summary>
/// Status of the designer's licence, including an ended trial.
/// </summary>
public enum LicenseStatus { None, Licensed, Trial, Blocked, Expired }

/// <summary>
/// Where the designer is installed, if at all.
/// </summary>
public enum InstallKind { None, CurrentUser, AllUsers }

/// <summary>What a verified licence token says.</summary>
public sealed record LicenseInfo(string Sn, string Machine, string Licensee, int Seats, DateOnly? Expires);

/// <summary>The result of a licence action, with the message to show.</summary>
public sealed record Outcome(bool Ok, string Message);
