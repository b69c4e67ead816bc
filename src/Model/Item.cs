/*
 * Holds one element of a form, placed in millimetres from its top-left corner. Type takes one of
 * the string constants below, and that value decides which of the many optional properties apply.
 * Cells splits a Boxes element into character cells, and Bounds gives the element's extent for the
 * canvas. Clone copies an element by sending it through JSON with ReportDesign.JsonOptions.
 */
using System.Text.Json.Serialization;

namespace GalroRio.Model;

/// <summary>
/// หนึ่งองค์ประกอบในแบบฟอร์ม — พิกัดเป็น ม.ม. ที่มุมซ้ายบน (เหมือน overlay ใน GarnoTraFlex)
/// </summary>
internal sealed class Item
{
    /// <summary>
    /// These constants are the stored values of Type, and the same codes appear in Names.ItemTypes
    /// for the picker.
    /// </summary>
    public const string Text = "text";
    public const string Field = "field";
    public const string PageNumber = "page";
    public const string Image = "image";
    public const string Barcode = "barcode";
    public const string PromptPay = "promptpay";
    public const string HLine = "hline";
    public const string VLine = "vline";
    public const string Rect = "rect";
    public const string Boxes = "boxes";
    public const string Table = "atable";
    public const string Chart = "chart";
    public const string Checkbox = "checkbox";
    public const string Ellipse = "ellipse";
    public const string RichText = "richtext";
    public const string SubTable = "subtable";
    public const string Signature = "signature";
    public const string BillPay = "billpay";

    /// <summary>
    /// A new item is a text element until Type is set.
    /// </summary>
    public string Type { get; set; } = Text;

    public double X { get; set; }
    public double Y { get; set; }
    public double? W { get; set; }
    public double? H { get; set; }

    /// <summary>หัวข้อ/ป้าย (ภาษาไทย)</summary>
    [JsonPropertyName("text")]
    public string? Caption { get; set; }

    /// <summary>หัวข้อ/ป้าย — คำแปล (ใช้เมื่อพิมพ์เอกสารภาษาอังกฤษ; ว่าง = ภาษาไทย)</summary>
    [JsonPropertyName("text_en")]
    public string? CaptionEn { get; set; }

    public string? Value { get; set; }

    public string? Format { get; set; }

    public FontSpec? Font { get; set; }
    public bool? Wrap { get; set; }
    public string? Valign { get; set; }

    public double? Border { get; set; }
    public string? Background { get; set; }
    public string? Pages { get; set; }

    public double? Thickness { get; set; }

    // barcode / promptpay
    public string? Symbology { get; set; }
    public bool? HumanReadable { get; set; }
    public string? Target { get; set; }

    // promptpay / billpay
    public string? Amount { get; set; }

    // ---- billpay (ชำระบิล — QR EMVCo Merchant-Presented) ----
    /// <summary>Biller ID ของบริษัท (ลงทะเบียนกับธนาคาร)</summary>
    public string? Biller { get; set; }
    /// <summary>Ref1 อ้างอิง</summary>
    [JsonPropertyName("ref1")]
    public string? Ref1 { get; set; }
    /// <summary>Ref2 อ้างอิง</summary>
    [JsonPropertyName("ref2")]
    public string? Ref2 { get; set; }

    // boxes
    public int? Count { get; set; }

    // image
    public string? Src { get; set; }

    // เงื่อนไข
    public string? VisibleIf { get; set; }
    public StyleIf? StyleIf { get; set; }

    // กราฟิก (วงรี / กรอบมน / จาง / หมุน)
    public double? Radius { get; set; }
    public double? Opacity { get; set; }
    public double? Rotate { get; set; }

    // hline / vline
    public string? LineStyle { get; set; }
    public string? LineColor { get; set; }

    // checkbox
    public bool? Checked { get; set; }

    // rect / ellipse / checkbox
    /// <summary>ด้าน 4 ด้าน: t = บน, r = ขวา, b = ล่าง, l = ซ้าย</summary>
    public string? BorderSides { get; set; }

    // atable
    public List<Column>? Columns { get; set; }
    public int? MaxRows { get; set; }
    public bool? Header { get; set; }
    public bool? Grid { get; set; }
    public bool? Locked { get; set; }
    public bool? DesignerHidden { get; set; }
    public string? Group { get; set; }
    public double? LabelWidth { get; set; }
    public double? ColWidth { get; set; }
    public double? RowHeight { get; set; }
    public double? HeaderHeight { get; set; }
    public int? PerPage { get; set; }
    public bool? Totals { get; set; }

    // chart
    /// <summary>ชนิดกราฟ (bar/pie/line/donut/...)</summary>
    [JsonPropertyName("chart")]
    public string? ChartType { get; set; }
    public int? Measure { get; set; }
    public string? Groups { get; set; }

    // subtable
    public double? Gap { get; set; }

    /// <summary>
    /// ช่องพิมพ์จริงของกลุ่ม Boxes: กลุ่มคั่นด้วย , หรือ - (ระหว่างกลุ่มเว้นห่าง Gap)
    /// เช่น "4,4,4" / "3-3" — ว่าง = กลุ่มเดียวตาม Count
    /// </summary>
    public IEnumerable<System.Windows.Rect> Cells()
    {
        // A null Count means 13 boxes, and a zero or negative Count is raised to 1.
        int count = Math.Max(1, Count ?? 13);
        // A '-' counts as a ',' separator, so "3-3" and "3,3" give the same groups. Entries that
        // are not numbers, or are zero or less, are dropped.
        var groups = (Groups ?? "").Replace('-', ',')
                                   .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                   .Select(g => int.TryParse(g, out int n) ? n : 0)
                                   .Where(n => n > 0)
                                   .ToList();
        // Without a valid group, all boxes form one group of count cells.
        if (groups.Count == 0) groups = new List<int> { count };
        // Gap applies only between groups, so a single group ignores it.
        double gap = groups.Count > 1 ? Gap ?? 0 : 0;
        // Width = ความกว้างรวมของกล่องทั้งหมด (count ช่อง) รวมระยะห่างระหว่างกลุ่ม
        double total = W ?? count * 5, h = H ?? 6;
        // W spans every box plus the gaps. For example, W=60, Count=12, Groups "4,4,4" and Gap=2
        // give (60 - 2*2) / 12 ≈ 4.67 mm per cell.
        double cell = (total - gap * (groups.Count - 1)) / count;
        double left = X;
        int i = 0;
        foreach (int size in groups)
        {
            // The check i < count stops output once Count cells are made, even if the groups add
            // up to more. If the groups add up to fewer, only that many cells come out.
            for (int k = 0; k < size && i < count; k++, i++)
            {
                // The 0.1 floor keeps the width positive when the gaps use up all of W.
                yield return new System.Windows.Rect(left, Y, Math.Max(cell, 0.1), h);
                left += cell;
            }
            // The gap is also added after the last group, but no cell is placed after it.
            left += gap;
        }
    }

    /// <summary>
    /// This is computed from Type and has only a getter, so IgnoreReadOnlyProperties in
    /// ReportDesign.JsonOptions keeps it out of the JSON.
    /// </summary>
    public bool IsLine => Type is HLine or VLine;

    /// <summary>ขอบเขตองค์ประกอบ (ม.ม.)</summary>
    [JsonIgnore]
    public System.Windows.Rect Bounds => Type switch
    {
        HLine => new System.Windows.Rect(X, Y, Math.Max(W ?? 0, 0.1), Thickness ?? 0.3),
        VLine => new System.Windows.Rect(X, Y, Thickness ?? 0.3, Math.Max(H ?? 0, 0.1)),
        _ => new System.Windows.Rect(X, Y, Math.Max(W ?? 30, 0.1), Math.Max(H ?? 6, 0.1)),
    };

    /// <summary>
    /// The copy is deep because it is rebuilt from the serialized JSON. Null properties and
    /// JsonIgnore members are not written, so the copy takes their defaults, or recomputes them
    /// when they are derived.
    /// </summary>
    public Item Clone()
        => System.Text.Json.JsonSerializer.Deserialize<Item>(
            System.Text.Json.JsonSerializer.Serialize(this, ReportDesign.JsonOptions), ReportDesign.JsonOptions)!;
}
