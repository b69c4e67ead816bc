// Stands in for Odoo's PDF renderer and the module's Excel writer: a plain PDF (Helvetica, one
// content stream a page) and a minimal xlsx of one sheet, both written by hand.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace GalroRio.Stubs;

/// <summary>One PDF page; places are in mm from the top left corner, as in a design.</summary>
internal sealed class PdfPage(double width, double height)
{
    private const double Pt = 72 / 25.4;
    public double Width => width;
    public double Height => height;
    public StringBuilder Content { get; } = new();

    /// <summary>Text with its top at (x, y); letters Helvetica cannot show become '?'.</summary>
    public void Text(double x, double y, double size, string text)
    {
        var safe = new string([.. text.Select(c => c > 255 ? '?' : c)]).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        Add($"BT /F1 {size:0.##} Tf {x * Pt:0.##} {(height - y) * Pt - size:0.##} Td ({safe}) Tj ET");
    }

    public void Line(double x1, double y1, double x2, double y2) =>
        Add($"{x1 * Pt:0.##} {(height - y1) * Pt:0.##} m {x2 * Pt:0.##} {(height - y2) * Pt:0.##} l S");

    public void Box(double x, double y, double w, double h) =>
        Add($"{x * Pt:0.##} {(height - y - h) * Pt:0.##} {w * Pt:0.##} {h * Pt:0.##} re S");

    /// <summary>What draw puts on the page, moved right by dx and down by dy.</summary>
    public void Moved(double dx, double dy, Action draw)
    {
        Add($"q 1 0 0 1 {dx * Pt:0.##} {-dy * Pt:0.##} cm");
        draw();
        Add($"Q");
    }

    private void Add(FormattableString op) => Content.Append(op.ToString(CultureInfo.InvariantCulture)).Append('\n');
}

internal static class Files
{
    /// <summary>The pages as a PDF 1.4 file: catalog, page tree, one font, a page and a content
    /// stream per page, and the cross-reference table.</summary>
    public static byte[] Pdf(IReadOnlyList<PdfPage> pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
        var kids = new List<string>();
        foreach (var p in pages)
        {
            objects.Add($"<< /Length {p.Content.Length} >>\nstream\n{p.Content}endstream");
            objects.Add(FormattableString.Invariant(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {p.Width * 72 / 25.4:0.##} {p.Height * 72 / 25.4:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>"));
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Count} >>";
        // Every character is below 256 and written as one Latin-1 byte, so lengths are offsets.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>Rows of texts and numbers as the one sheet of an xlsx workbook (inline strings).</summary>
    public static byte[] Xlsx(List<List<object>> rows)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        var sheet = new XElement(ns + "worksheet", new XElement(ns + "sheetData", rows.Select((row, r) =>
            new XElement(ns + "row", new XAttribute("r", r + 1), row.Select((v, c) =>
            {
                var cell = new XElement(ns + "c", new XAttribute("r", $"{(char)('A' + c)}{r + 1}"));
                if (v is double d) cell.Add(new XElement(ns + "v", d.ToString(CultureInfo.InvariantCulture)));
                else cell.Add(new XAttribute("t", "inlineStr"), new XElement(ns + "is", new XElement(ns + "t", v.ToString())));
                return cell;
            })))));
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            void Put(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
            }
            Put("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            Put("_rels/.rels", $"<Relationships xmlns=\"{pkg}\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Put("xl/workbook.xml", $"<workbook xmlns=\"{ns}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Put("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{pkg}\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Put("xl/worksheets/sheet1.xml", sheet.ToString(SaveOptions.DisableFormatting));
        }
        return stream.ToArray();
    }
}
