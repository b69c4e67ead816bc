using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows;
using GalroRio.Model;
using GalroRio.Ocr;

namespace GalroRio.Tests;

public class OcrTests
{
    /// <summary>form.pgm.gz: three lines of DejaVu Sans at 22 px on 520 × 160 grey pixels,
    /// "Invoice No. INV/2024/0153", "Total 1,250.00 THB" and "Customer ....... Tel ________",
    /// the dots inked from x 129 to 285 and the rule from 332 to 419.</summary>
    static readonly Bgra Picture = Read("form.pgm.gz");

    /// <summary>The recogniser built as FormOcr builds it, from the models embedded in the program.</summary>
    static readonly Lazy<TextRecognizer> Recognizer = new(() =>
        (TextRecognizer)typeof(FormOcr).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!);

    /// <summary>The picture's lines, read once.</summary>
    static readonly Lazy<List<OcrLine>> Lines = new(() => Recognizer.Value.Recognize(Picture));

    /// <summary>A gzipped 8-bit grey PGM ("P5 W H 255", then the pixels) as Bgra.</summary>
    static Bgra Read(string name)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, name)), CompressionMode.Decompress))
            gz.CopyTo(ms);
        var data = ms.ToArray();
        var head = Encoding.ASCII.GetString(data, 0, 20).Split((char[])[' ', '\n'], 5);
        int w = int.Parse(head[1]), h = int.Parse(head[2]);
        var grey = data[^(w * h)..];
        var px = new byte[w * h * 4];
        for (var i = 0; i < grey.Length; i++)
            (px[4 * i], px[4 * i + 1], px[4 * i + 2], px[4 * i + 3]) = (grey[i], grey[i], grey[i], 255);
        return new Bgra(px, w, h, w * 4);
    }

    [Fact]
    public void Recognize_ReadsLinesWordsAndCharacterPositions()
    {
        var lines = Lines.Value;
        Assert.Equal(3, lines.Count);
        Assert.Equal("Invoice No. INV/2024/0153", lines[0].Text);
        Assert.Equal("Total 1,250.00 THB", lines[1].Text);
        Assert.True(lines[0].Bounds.Bottom < lines[1].Bounds.Top && lines[1].Bounds.Bottom < lines[2].Bounds.Top);
        foreach (var line in lines)
        {
            Assert.Equal(line.Text, string.Join(" ", line.Words.Select(w => w.Text)));
            for (var k = 0; k < line.Words.Count; k++)
            {
                var w = line.Words[k];
                Assert.True(line.Bounds.Contains(w.Bounds) && w.Confidence > 0.5);
                if (k > 0) Assert.True(line.Words[k - 1].Bounds.Right <= w.Bounds.Left);
                Assert.Equal(w.Text.Length, w.CharX.Length);
                for (var i = 0; i < w.CharX.Length; i++)
                    Assert.True(w.CharX[i] > w.Bounds.Left && w.CharX[i] < w.Bounds.Right && (i == 0 || w.CharX[i] > w.CharX[i - 1]));
            }
        }
        // "1,250.00" is inked from x 74 to 168; "250" is a part of it, found through the characters' x.
        var amount = lines[1].Words[1];
        Assert.InRange(amount.Bounds.Left, 70, 78);
        Assert.InRange(amount.Bounds.Right, 164, 172);
        var part = lines[1].Locate("Total 1,".Length, 3);
        Assert.True(part.Left > amount.Bounds.Left + 10 && part.Right < amount.Bounds.Right - 20);
    }

    [Fact]
    public void Make_PutsAGuessedFieldOnEachBlankInMillimetres()
    {
        // 520 px across 260 mm: half a millimetre a pixel.
        var made = FormDraft.Make(Picture, Lines.Value, new Size(260, 80), "account.move", false);
        Assert.Equal(["o.partner_id.name", "o.partner_id.phone"], made.Select(i => i.Value));
        Assert.All(made, i => Assert.Equal(Item.Field, i.Type));
        Assert.InRange(made[0].X, 63.5, 65.5);
        Assert.InRange(made[0].Bounds.Right, 142, 144);
        Assert.InRange(made[1].X, 165, 167);
        Assert.InRange(made[1].Bounds.Right, 209, 211);
        Assert.All(made, i => Assert.InRange(i.Y, 55, 60));

        // With the text: every line's words between the blanks, the dots read as "." left out;
        // all in one group.
        var kept = FormDraft.Make(Picture, Lines.Value, new Size(260, 80), "account.move", true);
        Assert.Equal(["Invoice No. INV/2024/0153", "Total 1,250.00 THB", "Customer", "Tel"],
            kept.Where(i => i.Type == Item.Text).Select(i => i.Caption));
        Assert.Equal(6, kept.Count);
        Assert.Single(kept.Select(i => i.Group).Distinct());
        Assert.NotNull(kept[0].Group);
    }

    [Fact]
    public void Make_FindsTheBaselineDotsWhateverThePageHeight()
    {
        // The same form 15 px higher on a page 40 px longer: the detector's box for the last line
        // then reaches so far below it that the dots lie at the box's middle.
        var px = new byte[Picture.Stride * 185];
        Array.Fill(px, (byte)255);
        Array.Copy(Picture.Pixels, 15 * Picture.Stride, px, 0, (Picture.Height - 15) * Picture.Stride);
        var form = new Bgra(px, Picture.Width, 185, Picture.Stride);
        var made = FormDraft.Make(form, Recognizer.Value.Recognize(form), new Size(260, 92.5), "account.move", false);
        Assert.Equal(["o.partner_id.name", "o.partner_id.phone"], made.Select(i => i.Value));
    }

    [Theory]
    [InlineData("เลขประจำตัวผู้เสียภาษี", "account.move", "o.partner_id.vat", null)]
    [InlineData("วันที่", "sale.order", "o.date_order", "date_th")]
    [InlineData("วันที่", "account.move", "o.invoice_date", "date_th")]
    [InlineData("จำนวนเงิน (ตัวอักษร)", "account.payment", "o.amount", "baht_text")]
    [InlineData("จำนวนเงิน", "account.move", "o.amount_total", "money")]
    [InlineData("ชื่อ", "res.partner", "o.name", null)]
    [InlineData("ชื่อลูกค้า", "account.move", "o.partner_id.name", null)]
    [InlineData("Invoice No.:", "account.move", "o.name", null)]
    [InlineData("Due Date", "account.move", "o.invoice_date_due", "date_th")]
    [InlineData("Tax ID", "sale.order", "o.partner_id.vat", null)]
    [InlineData("VAT 7%", "account.move", "o.amount_tax", "money")]
    [InlineData("Subtotal", "sale.order", "o.amount_untaxed", "money")]
    [InlineData("Amount in words", "account.move", "o.amount_total", "baht_text")]
    [InlineData("Note", "account.move", "", null)]
    public void Guess_NamesTheFieldOfALabel(string label, string model, string expr, string? format)
    {
        Assert.Equal((expr, format), FormDraft.Guess(label, model));
    }
}
