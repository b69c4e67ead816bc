namespace GalroRio.Data;

/// <summary>
/// Holds the template keys of a report plus the RecordVar / Layout / Main
/// key fields.
/// </summary>
internal sealed record ReportTemplates(
    List<ReportTemplate> Templates,
    string? RecordVar,
    string? Layout,
    string? Main);
