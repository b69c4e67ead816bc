using System.Text.Json.Serialization;

namespace GalroRio.Model;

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
