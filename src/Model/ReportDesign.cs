using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalroRio.Model;

/// <summary>
/// The whole design: saved as .obrd and sent to Odoo as the same JSON, in the
/// snake_case names the garnotra_report module reads.
/// </summary>
internal sealed class ReportDesign
{
    /// <summary>Json.Options with snake_case names, no nulls and nothing computed written.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new(Json.Options)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // What is computed from the settings (Item.IsLine) is not a setting of its own.
        IgnoreReadOnlyProperties = true,
    };

    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>null = a document; "analysis" = a summary of many records (Analysis).</summary>
    public string? Kind { get; set; }
    public Paper? Paper { get; set; }
    public LabelSheet? Labels { get; set; }
    public Background? Background { get; set; }
    /// <summary>Names printed one copy each (copy_label), and their English.</summary>
    public List<string>? Copies { get; set; }
    public List<string>? CopiesEn { get; set; }
    /// <summary>null = Thai; "en"; "country" (abroad = English); "partner" (the customer's language).</summary>
    public string? Lang { get; set; }
    /// <summary>PDF file name, a Python expression on object.</summary>
    public string? FileName { get; set; }
    /// <summary>The records whose Print menu shows the report (null = every record).</summary>
    public JsonArray? PrintDomain { get; set; }
    /// <summary>The standard report (report_name) this design prints instead of.</summary>
    public string? Replaces { get; set; }
    /// <summary>Only these companies (null = all).</summary>
    public List<int>? Companies { get; set; }
    public List<Item> Items { get; set; } = new();
    public LinesTable? Lines { get; set; }
    public AnalysisSpec? Analysis { get; set; }

    [JsonIgnore] public bool IsAnalysis => Kind == "analysis";

    /// <summary>The canvas in mm: one label on a label sheet, else the paper.</summary>
    [JsonIgnore]
    public System.Windows.Size PageSize => Labels is { } l ? new(l.Width, l.Height) : (Paper ?? new Paper()).Size;

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static ReportDesign FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new UserException(L.T("ไฟล์แบบรายงานว่างเปล่า"));
        return JsonSerializer.Deserialize<ReportDesign>(json, JsonOptions) ?? throw new UserException(L.T("ไฟล์แบบรายงานว่างเปล่า"));
    }

    public ReportDesign Clone() => FromJson(ToJson());
}

internal sealed class FontSpec
{
    /// <summary>Points.</summary>
    public double? Size { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    /// <summary>left | center | right</summary>
    public string? Align { get; set; }
    public string? Color { get; set; }
}

internal sealed class Paper
{
    /// <summary>A4 | A5 | Letter | Custom</summary>
    public string Format { get; set; } = "A4";
    /// <summary>Portrait | Landscape</summary>
    public string Orientation { get; set; } = "Portrait";
    /// <summary>Custom size in mm (portrait).</summary>
    public double? Width { get; set; }
    public double? Height { get; set; }
    /// <summary>Printer shift in mm (may be negative).</summary>
    public double? OffsetX { get; set; }
    public double? OffsetY { get; set; }

    public static readonly (string Code, double W, double H)[] Formats =
        [("A4", 210, 297), ("A5", 148, 210), ("A3", 297, 420), ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6)];

    [JsonIgnore]
    public System.Windows.Size Size
    {
        get
        {
            var f = Formats.FirstOrDefault(x => x.Code == Format);
            // A named format has its own size; any other (Custom) takes Width and Height.
            var (w, h) = f.Code != null ? (f.W, f.H) : (Width ?? 210, Height ?? 297);
            return Orientation == "Landscape" ? new(Math.Max(w, h), Math.Min(w, h)) : new(w, h);
        }
    }
}

/// <summary>Labels / stickers, several per sheet; the canvas is one label.</summary>
internal sealed class LabelSheet
{
    public int Rows { get; set; } = 8;
    public int Columns { get; set; } = 3;
    public double Width { get; set; } = 70;
    public double Height { get; set; } = 37;
    public double Left { get; set; }
    public double Top { get; set; }
    public double GapX { get; set; }
    public double GapY { get; set; }
    /// <summary>Labels per record: a number or an expression.</summary>
    public string? PerRecord { get; set; }
    /// <summary>Labels already used on the first sheet.</summary>
    public int? Skip { get; set; }
    public bool? Outline { get; set; }
}

internal sealed class StyleIf
{
    public string When { get; set; } = "";
    public string? Color { get; set; }
    public bool? Bold { get; set; }
    public string? Background { get; set; }
}

internal sealed class Column
{
    public string Title { get; set; } = "";
    /// <summary>
    /// Width in mm; LinesTable.Width is the sum of these and FitTo rewrites them.
    /// </summary>
    public double W { get; set; } = 20;
    /// <summary>left | center | right</summary>
    public string Align { get; set; } = "left";
    /// <summary>left|center|right (null = Align)</summary>
    public string? HeaderAlign { get; set; }
    public bool? Wrap { get; set; }
    public string Value { get; set; } = "";
    /// <summary>row format: money | number:N | text | datetime_th</summary>
    public string? Format { get; set; }
    public string? TitleEn { get; set; }
    public bool? Total { get; set; }
}
