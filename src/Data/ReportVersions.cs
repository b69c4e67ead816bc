using System.Text.Json.Nodes;

namespace GalroRio.Data;

/// <summary>
/// Immutable per-revision record of a report.
/// </summary>
internal sealed record VersionInfo(int Id, string Name, string User, string Date)
{
    /// <summary>
    /// Read a JSON array of version rows into VersionInfo records.
    /// </summary>
    public static List<VersionInfo> From(JsonNode? rows)
    {
        // A null or non-array value yields an empty list rather than throwing.
        if (rows is not JsonArray arr) return new List<VersionInfo>();
        // Id is required and throws if absent; missing name, user or date become empty strings.
        return arr.Select(v => new VersionInfo(
            v!["id"]!.GetValue<int>(),
            v["name"]?.GetValue<string>() ?? "",
            v["user"]?.GetValue<string>() ?? "",
            v["date"]?.GetValue<string>() ?? "")).ToList();
    }
}

/// <summary>
/// One standard report entry: id, name, model and report name.
/// </summary>
internal sealed record StandardReport(int Id, string Name, string Model, string ReportName);
