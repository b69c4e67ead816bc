/*
 * Provides code and display-name lists for the designer's pickers; the code is what gets stored.
 * Each property builds a new array on every read, with most names passed through L.T. TypeName
 * looks a code up in ItemTypes: when nothing matches, FirstOrDefault gives a default tuple whose
 * Name is null, so the raw code is returned. Sample shows example output for a format. Any
 * "number:N" code not matched by its own case gets 1234.5 with N decimals in invariant culture, so
 * "number:3" gives "1,234.500". A missing or bad N means 2 decimals, a negative N means 0, and
 * unknown codes such as "text" give "".
 */
using System.Text.Json;

namespace GalroRio.Model;

/// <summary>Localized lists for UI pickers (Thai display, code stored).</summary>
internal static class Names
{
    /// <summary>
    /// Every Item type constant is listed here, so TypeName finds a display name for each of them.
    /// </summary>
    public static (string Code, string Name)[] ItemTypes => new[]
    {
        (Item.Text, L.T("ข้อความ")), (Item.Field, L.T("ฟิลด์")), (Item.PageNumber, L.T("เลขหน้า")),
        (Item.Image, L.T("รูปภาพ")), (Item.Barcode, L.T("บาร์โค้ด / QR")), (Item.PromptPay, L.T("QR พร้อมเพย์")),
        (Item.HLine, L.T("เส้นนอน")), (Item.VLine, L.T("เส้นตั้ง")), (Item.Rect, L.T("กรอบ")),
        (Item.Boxes, L.T("ช่องตัวอักษร")), (Item.Table, L.T("ตารางสรุป")), (Item.Chart, L.T("กราฟ")),
        (Item.Checkbox, L.T("ช่องติ๊ก")), (Item.Ellipse, L.T("วงรี")), (Item.RichText, L.T("ข้อความผสมฟิลด์")),
        (Item.SubTable, L.T("ตารางย่อย")),
        (Item.Signature, L.T("ลายเซ็นผู้ใช้")),
        (Item.BillPay, L.T("QR ชำระบิล (Bill Payment)")),
    };

    /// <summary>
    /// "number:2" and "number:3" have no case of their own in Sample and go through its "number:"
    /// branch.
    /// </summary>
    public static (string Code, string Name)[] Formats => new[]
    {
        ("text", L.T("ตามจริง")), ("money", L.T("เงิน 1,234.50")), ("number:0", L.T("ตัวเลข 1,235")),
        ("number:2", L.T("ตัวเลข 1,234.50")), ("number:3", L.T("ตัวเลข 1,234.500")),
        ("money_stars", L.T("เงิน ***1,234.50*** (เช็ค)")),
        ("datetime_th", L.T("วันเวลา 30 ต.ค. 2569 14:05")), ("digits", L.T("ตัวอักษรทีละช่อง (เลขผู้เสียภาษี)")),
        ("date_digits", L.T("วันที่ทีละช่อง 30102569")),
        ("baht_text", L.T("จำนวนเงินตัวอักษร (บาทถ้วน)")), ("date_th", L.T("วันที่ 30 ตุลาคม 2569")),
        ("date_th_short", L.T("วันที่ 30 ต.ค. 69")), ("date_th_numeric", L.T("วันที่ 30/10/2569")),
    };

    /// <summary>
    /// Codes for Item.Pages, which chooses the pages an element prints on.
    /// </summary>
    public static (string Code, string Name)[] Pages => new[]
    {
        ("all", L.T("ทุกหน้า")), ("first", L.T("หน้าแรก")), ("last", L.T("หน้าสุดท้าย")),
        ("not_last", L.T("ทุกหน้ายกเว้นหน้าสุดท้าย")), ("not_first", L.T("ทุกหน้ายกเว้นหน้าแรก")),
    };

    /// <summary>
    /// Codes for the left, center and right alignment values used in FontSpec.Align and
    /// Column.Align.
    /// </summary>
    public static (string Code, string Name)[] Aligns => new[]
    {
        ("left", L.T("ชิดซ้าย")), ("center", L.T("กึ่งกลาง")), ("right", L.T("ชิดขวา")),
    };

    /// <summary>
    /// Symbology names are shown as they are and are not passed through L.T like the other lists.
    /// </summary>
    public static (string Code, string Name)[] Symbologies => new[]
    {
        ("Code128", "Code 128"), ("EAN13", "EAN-13"), ("EAN8", "EAN-8"),
        ("UPCA", "UPC-A"), ("Code39", "Code 39"), ("QR", "QR Code"),
    };

    /// <summary>ชื่อที่แสดงของชนิดองค์ประกอบ (code → ชื่อ)</summary>
    public static string TypeName(string code)
        => ItemTypes.FirstOrDefault(t => t.Code == code).Name ?? code;

    /// <summary>ตัวอย่างผลลัพธ์ของรูปแบบ</summary>
    public static string Sample(string format) => format switch
    {
        "money" => "1,234.50",
        "number:0" => "1,235",
        "baht_text" => L.T("หนึ่งพันสองร้อยสามสิบสี่บาทห้าสิบสตางค์"),
        "date_th" => L.T("30 ตุลาคม 2569"),
        "date_th_short" => L.T("30 ต.ค. 69"),
        "date_th_numeric" => "30/10/2569",
        "money_stars" => "***1,234.50***",
        "datetime_th" => L.T("30 ต.ค. 2569 14:05"),
        "date_digits" => "30102569",
        "digits" => "0105560000000",
        not null when format.StartsWith("number:") => 1234.5.ToString("N" + Math.Max(0, int.TryParse(format.AsSpan(7), out var d) ? d : 2), System.Globalization.CultureInfo.InvariantCulture),
        _ => "",
    };
}
