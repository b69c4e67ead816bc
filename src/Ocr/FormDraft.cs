using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using GalroRio.Model;

namespace GalroRio.Ocr;

/// <summary>Turns the lines read from a scanned form into a draft of field items.</summary>
internal static class FormDraft
{
    /// <summary>What a label names, by its words. The first entry that matches wins, so the more
    /// particular words stand before the ones they share a label with ("เลขประจำตัวผู้เสียภาษี"
    /// before "เลขที่", "Due date" before "Date", "Subtotal" before "Total", "Amount in words"
    /// before "Amount"). Thai words are found anywhere in the label, English ones as whole words.</summary>
    static readonly (string What, string[] Words)[] Labels =
    [
        ("words", ["ตัวอักษร", "บาทถ้วน", "in words"]),
        ("vat", ["เลขประจำตัวผู้เสียภาษี", "ผู้เสียภาษี", "tax id", "tax no", "vat no", "vat id"]),
        ("due", ["ครบกำหนด", "due"]),
        ("date", ["วันที่", "date"]),
        ("number", ["เลขที่", "no", "number"]),
        ("untaxed", ["ก่อนภาษี", "untaxed", "subtotal", "sub total"]),
        ("tax", ["ภาษีมูลค่าเพิ่ม", "vat", "tax"]),
        ("total", ["จำนวนเงิน", "ยอดรวม", "รวมเงิน", "รวมทั้งสิ้น", "total", "amount"]),
        ("address", ["ที่อยู่", "address"]),
        ("phone", ["โทร", "phone", "tel"]),
        ("email", ["อีเมล", "email", "e mail"]),
        ("salesperson", ["พนักงานขาย", "salesperson"]),
        ("name", ["ลูกค้า", "ผู้ซื้อ", "ผู้ขาย", "ชื่อ", "customer", "name", "vendor", "supplier", "bill to", "sold to"]),
    ];

    /// <summary>The field expression and format a form label names on `model`; ("", null) when
    /// the label names none of them.</summary>
    public static (string, string?) Guess(string label, string model)
    {
        // "Invoice No.:" reads " invoice no ": punctuation and spacing are dropped, Thai marks kept.
        var words = " " + string.Join(" ", Regex.Split(label.ToLowerInvariant(), @"[^\p{L}\p{M}\p{N}]+")
            .Where(w => w.Length > 0)) + " ";
        var what = Labels.FirstOrDefault(l => l.Words.Any(k => k[0] >= '\u0E00'
            ? words.Contains(k) : words.Contains(" " + k + " "))).What;
        var partner = model == "res.partner" ? "o" : "o.partner_id";
        var total = model == "account.payment" ? "o.amount" : "o.amount_total";
        var date = model switch
        {
            "account.move" => "o.invoice_date",
            "sale.order" or "purchase.order" => "o.date_order",
            "stock.picking" => "o.scheduled_date",
            _ => "o.date",
        };
        return what switch
        {
            "words" => (total, "baht_text"),
            "vat" => (partner + ".vat", null),
            "due" => (model == "account.move" ? "o.invoice_date_due" : date, "date_th"),
            "date" => (date, "date_th"),
            "number" => (model == "res.partner" ? "o.ref" : "o.name", null),
            "untaxed" => ("o.amount_untaxed", "money"),
            "tax" => ("o.amount_tax", "money"),
            "total" => (total, "money"),
            "address" => (partner + ".contact_address", null),
            "phone" => (partner + ".phone", null),
            "email" => (partner + ".email", null),
            "salesperson" => (model == "account.move" ? "o.invoice_user_id.name" : "o.user_id.name", null),
            "name" => (partner + ".name", null),
            _ => ("", null),
        };
    }

    /// <summary>A field item for each dotted or ruled blank on the form's lines, guessed from the
    /// words in front of it, and with `withText` a text item for the words between the blanks;
    /// all in one new group. The picture spans the page's width. The blanks are looked for in the
    /// picture along each line, as the text detector passes over dots and rules.</summary>
    public static List<Item> Make(BitmapSource image, List<OcrLine> lines, Size pageMm, string model, bool withText = false)
        => Make(FormOcr.ToBgra(image), lines, pageMm, model, withText);

    /// <summary>Make on the picture's pixels.</summary>
    internal static List<Item> Make(Bgra image, List<OcrLine> lines, Size pageMm, string model, bool withText)
    {
        // Millimetres per pixel: 210 mm over 1240 px gives about 0.17.
        var mm = pageMm.Width / image.Width;
        // The same kind of id as grouping in the designer makes.
        var group = "g" + DateTime.Now.ToString("HHmmssfff");
        var items = new List<Item>();
        Item Place(string type, Rect px) => new()
        {
            Type = type, Group = group, Valign = "middle",
            X = Math.Round(px.X * mm, 1), Y = Math.Round(px.Y * mm, 1),
            W = Math.Round(px.Width * mm, 1), H = Math.Round(px.Height * mm, 1),
        };
        foreach (var line in lines)
        {
            var blanks = Blanks(image, line.Bounds);
            // Dots or rules the recogniser read as characters, and whatever it read on a blank, are
            // not words of the form.
            double Mid(OcrWord w) => w.Bounds.Left + w.Bounds.Width / 2;
            var words = line.Words.Where(w => !Regex.IsMatch(w.Text, @"^[._…-]+$")
                && !blanks.Any(b => Mid(w) >= b.Left && Mid(w) <= b.Right)).ToList();
            var from = double.MinValue;
            // The end of the line closes the words after the last blank.
            foreach (var blank in blanks.Append(Rect.Empty))
            {
                var to = blank.IsEmpty ? double.MaxValue : blank.Left;
                var before = words.Where(w => Mid(w) > from && Mid(w) < to).ToList();
                var label = string.Join(" ", before.Select(w => w.Text));
                if (withText && before.Count > 0)
                {
                    var r = Rect.Empty;
                    foreach (var w in before) r.Union(w.Bounds);
                    var text = Place(Item.Text, r);
                    text.Caption = label;
                    items.Add(text);
                }
                if (blank.IsEmpty) break;
                var field = Place(Item.Field, blank);
                (field.Value, field.Format) = Guess(label, model);
                items.Add(field);
                from = blank.Right;
            }
        }
        return items;
    }

    /// <summary>The blanks on a line's band of the picture, left to right, in pixels. A column of the
    /// band whose ink is less than a fifth of the band high and lies below the middle of the line's
    /// ink, from the top of its letters to the bottom of its lowest mark, is a dot or a piece of a
    /// rule; any other ink is a letter. Pieces no further than half a band height apart
    /// make one blank, which counts when it is at least a band height long (a 40 px band: dots 3 px
    /// high and 8 px apart, over 40 px or more).</summary>
    internal static List<Rect> Blanks(Bgra image, Rect band)
    {
        int top = Math.Max(0, (int)band.Top), bottom = Math.Min(image.Height, (int)Math.Ceiling(band.Bottom));
        var ink = new (int Y0, int Y1)[image.Width + 1];
        for (var x = 0; x <= image.Width; x++)
        {
            int y0 = -1, y1 = -1;
            for (var y = top; y < bottom && x < image.Width; y++)
            {
                var i = y * image.Stride + x * 4;
                // Dark is below half brightness on average over B, G and R.
                if (image.Pixels[i] + image.Pixels[i + 1] + image.Pixels[i + 2] < 384) { if (y0 < 0) y0 = y; y1 = y; }
            }
            ink[x] = (y0, y1);
        }
        var inked = ink.Where(c => c.Y0 >= 0).ToList();
        var middle = inked.Count == 0 ? 0 : (inked.Min(c => c.Y0) + inked.Max(c => c.Y1)) / 2.0;
        var blanks = new List<Rect>();
        int start = -1, end = -1;   // the first and last inked column of the blank being followed
        for (var x = 0; x <= image.Width; x++)
        {
            var (y0, y1) = ink[x];
            // A column without ink is a gap, measured when the next ink comes.
            if (y0 < 0 && x < image.Width) continue;
            var piece = y0 >= 0 && y1 - y0 + 1 < band.Height / 5 && (y0 + y1) / 2.0 >= middle;
            if (piece && start >= 0 && x - end <= band.Height / 2) { end = x; continue; }
            // A letter, a wide gap or the picture's edge ends the blank being followed.
            if (start >= 0 && end - start + 1 >= band.Height) blanks.Add(new Rect(start, band.Top, end - start + 1, band.Height));
            start = end = piece ? x : -1;
        }
        return blanks;
    }

    /// <summary>The background's `data:image/...;base64,` picture as a bitmap.</summary>
    public static BitmapSource Decode(string dataUri)
    {
        try
        {
            var bytes = Convert.FromBase64String(dataUri[(dataUri.IndexOf(',') + 1)..]);
            return BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        // Bad base64 and a picture no decoder reads alike mean the stored picture is damaged.
        catch (Exception e) { throw new UserException(L.T("ภาพฟอร์มเสียหาย"), e); }
    }
}
