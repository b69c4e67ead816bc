using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalroRio.Model;

/// <summary>
/// ตารางออเดอร์/รายการสินค้า — ขนาดขึ้นกับจำนวนบรรทัด:
/// พิมพ์ทุกบรรทัดจริง หน้าละ PerPage บรรทัด พร้อมแถวยอดยกมา/ยกไป (ถ้ามี Carry)
/// </summary>
internal sealed class LinesTable
{
    public JsonArray? Domain { get; set; }
    /// <summary>ความสูงหัวตาราง (ว่าง = RowHeight)</summary>
    public double? HeaderHeight { get; set; }
    /// <summary>จัดกลุ่มบรรทัดตาม field (เช่น product_id.categ_id)</summary>
    public GroupSpec? Group { get; set; }
    public bool Sections { get; set; }
    /// <summary>แถวยอดยกมา / ยอดยกไป</summary>
    public Carry? Carry { get; set; }
    public string Field { get; set; } = "";
    public double X { get; set; } = 12;
    public double Y { get; set; } = 80;
    /// <summary>จำนวนบรรทัด/หน้า</summary>
    public int PerPage { get; set; } = 20;
    /// <summary>สูงแถว ม.ม.</summary>
    public double RowHeight { get; set; } = 6.5;
    public double FontSize { get; set; } = 9;
    public bool Grid { get; set; } = true;
    public bool HeaderShade { get; set; } = true;
    public bool FillBlank { get; set; } = true;
    public List<Column> Columns { get; set; } = new();

    /// <summary>กว้างตาราง = ผลรวม width คอลัมน์</summary>
    [JsonIgnore] public double Width => Columns.Sum(c => c.W);
    /// <summary>ความสูงหัวตาราง (ว่าง = RowHeight)</summary>
    [JsonIgnore] public double Head => HeaderHeight ?? RowHeight;
    /// <summary>สูงสูงสุดของส่วน lines (หัว + perpage + 2 แถวยอดยก ถ้ามี Carry)</summary>
    [JsonIgnore] public double MaxHeight => Head + RowHeight * (PerPage + ((Carry?.Field ?? "").Length > 0 ? 2 : 0));
    /// <summary>สูงหน้าสุดท้าย (หัว + perpage + แถวยอดยกมา ถ้ามี Carry)</summary>
    [JsonIgnore] public double LastPageHeight => Head + RowHeight * (PerPage + ((Carry?.Field ?? "").Length > 0 ? 1 : 0));

    /// <summary>Fit to width: ปรับ W ต่อคอลัมน์ตามอัตราส่วนเดิม ให้กว้างรวม=พื้นที่พิมพ์ (ม.ม.)</summary>
    public void FitTo(double pageWidth)
    {
        // Printable width leaves X as the margin on both sides, rounded to 0.1 mm. Example: page
        // 210, X 12 gives 186.
        double need = Math.Round(pageWidth - 2 * X, 1);
        double sum = Width;
        // Nothing changes with no columns, a printable width under 10 mm, or zero total width,
        // which would divide by zero.
        if (Columns.Count == 0 || need < 10 || sum <= 0) return;
        foreach (var col in Columns) col.W = Math.Round(col.W * need / sum, 1);
        // Per-column rounding can leave the sum a few tenths off; the last column takes the rest
        // so Width equals need. It can go negative if need is far below the column count times
        // 0.05.
        Columns[^1].W = Math.Round(Columns[^1].W + need - Width, 1);  // เศษทั้งหมดเข้าคอลัมน์สุดท้าย — กว้างรวม=พื้นที่พิมพ์ เป๊ะ (Width คำนวณกลับเอง)
    }

    /// <summary>Inserts a column; the carried total stays on its column.</summary>
    public void InsertColumn(int index, Column column)
    {
        Columns.Insert(index, column);
        if (Carry?.Column >= index) Carry.Column++;
    }

    /// <summary>Removes a column; a carried total right of it moves left with its column.</summary>
    public void RemoveColumn(int index)
    {
        Columns.RemoveAt(index);
        if (Carry?.Column > index) Carry.Column--;
    }

    /// <summary>
    /// Bounds uses MaxHeight, the tallest page, so the designer reserves room for a full page;
    /// width is kept at least 1 mm while there are no columns.
    /// </summary>
    [JsonIgnore]
    public System.Windows.Rect Bounds => new(X, Y, Math.Max(Width, 1), MaxHeight);
}

internal sealed class GroupSpec
{
    public string By { get; set; } = "";
    public string? Field { get; set; }
    public string? Label { get; set; }
    public bool Total { get; set; } = true;
}

internal sealed class Background
{
    public string Image { get; set; } = "";
    public bool Print { get; set; }
    public double? Opacity { get; set; }
}

internal sealed class Carry
{
    /// <summary>
    /// Index into Columns for the carried total.
    /// </summary>
    public int Column { get; set; }
    public string Field { get; set; } = "";
    /// <summary>
    /// Default row labels are Thai; set these for other languages.
    /// </summary>
    public string LabelIn { get; set; } = "ยอดยกมา";
    public string LabelOut { get; set; } = "ยอดยกไป";
}
