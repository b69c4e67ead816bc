/*
 * Defines the Analysis (pivot) settings: the model and domain to read, the row and column groups
 * with optional date granularity, the measures to aggregate, and an optional drill-down detail
 * list. The properties are plain settings read and written as JSON, while ValueColumns is computed
 * and marked JsonIgnore so it is never written. Period holds one of the codes listed in Periods.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalroRio.Model;

/// <summary>
/// Analysis / Pivot definition: rows/columns with granularity, measures → pivot.
/// </summary>
internal sealed class AnalysisSpec
{
    public string Model { get; set; } = "";
    public JsonArray? Domain { get; set; }
    public string? DateField { get; set; }
    public string? PartnerField { get; set; }
    public string? UserField { get; set; }
    public List<string>? Params { get; set; }
    /// <summary>default period (code in Periods)</summary>
    public string? Period { get; set; }

    public AnalysisGroup? Rows { get; set; }
    public AnalysisGroup? Columns { get; set; }

    public List<Measure> Measures { get; set; } = new();
    public DetailSpec? Detail { get; set; }
    public string? Order { get; set; }
    public int? Limit { get; set; }

    /// <summary>
    /// Code and Thai display name pairs; Period stores only the code, and "all" is one of the
    /// choices.
    /// </summary>
    public static readonly (string Code, string Name)[] Periods =
    {
        ("today", "วันนี้"), ("yesterday", "เมื่อวาน"), ("last_7_days", "7 วันที่ผ่านมา"),
        ("this_week", "สัปดาห์นี้"), ("this_month", "เดือนนี้"), ("last_month", "เดือนที่แล้ว"),
        ("this_quarter", "ไตรมาสนี้"), ("last_quarter", "ไตรมาสที่แล้ว"),
        ("this_year", "ปีนี้"), ("last_year", "ปีที่แล้ว"), ("all", "ทั้งหมด"),
    };

    /// <summary>
    /// A non-empty column field gives 4; otherwise the measure count, floored at 1. For example, no
    /// column group and 3 measures gives 3, and no measures gives 1.
    /// </summary>
    [JsonIgnore]
    public int ValueColumns => Columns?.Field is { Length: > 0 } ? 4 : Math.Max(1, Measures.Count);
}

internal sealed class DetailSpec
{
    public string? Order { get; set; }
    public int? Max { get; set; }
    /// <summary>drill-down detail columns</summary>
    public List<Column> Columns { get; set; } = new();
}

internal sealed class AnalysisGroup
{
    public string Field { get; set; } = "";
    /// <summary>(date) day/week/month/quarter/year</summary>
    public string? Granularity { get; set; }
    public string? Title { get; set; }
}

internal sealed class Measure
{
    public string Field { get; set; } = "__count";
    public string? Agg { get; set; }
    public string Label { get; set; } = "";
    public string? Format { get; set; }
}
