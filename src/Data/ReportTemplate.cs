namespace GalroRio.Data;

/// <summary>
/// One template of a report, with its key, name, depth and number of
/// changes. Lets the user pick a specific template per report.
/// </summary>
internal sealed record ReportTemplate(string Key, string Name, int Depth, int Changes);
