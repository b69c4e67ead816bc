/*
 * Checks the report templates embedded in the designer. It confirms that Templates.All lists them
 * in a fixed key order. Each embedded JSON resource must survive a FromJson/ToJson round trip
 * without losing a setting, and must be stable after one pass. Every item and lines table must fit
 * its page, and particular templates must carry what their documents need. The checks reach
 * designs through Templates.All, directly or through the Design helper.
 */
using System.Text.Json.Nodes;
using GalroRio.Model;
using GalroRio.Views;

namespace GalroRio.Tests;

/// <summary>The templates embedded in the designer, as New, the start and the self-test read them.</summary>
public class TemplateTests
{
    /// <summary>
    /// The expected keys, in the order All returns them; the number of embedded template resources
    /// must also equal this length.
    /// </summary>
    static readonly string[] Keys =
    [
        "01-tax-invoice", "02-receipt", "03-quotation", "04-delivery-note", "06-wht-50tawi", "07-cheque",
        "08-sales-by-customer", "09-monthly-sales-pivot", "10-receivables", "11-top-products", "12-billing-note",
        "13-credit-note", "14-voucher", "15-sales-vat", "16-purchase-vat", "17-pnd53", "18-pnd3",
        "19-product-labels", "20-address-labels", "21-debit-note", "22-quotation-bilingual", "23-sales-order-bilingual",
    ];

    /// <summary>
    /// First throws if no template has the key, so a renamed template fails the test that asks for
    /// it.
    /// </summary>
    static ReportDesign Design(string key) => Templates.All().First(t => t.Key == key).Design;

    [Fact]
    public void All_ListsTheTemplatesByKey()
    {
        // Keys starting with "my:" are dropped before the comparison, and the comparison is by
        // sequence, so order matters.
        Assert.Equal(Keys, Templates.All().Select(t => t.Key).Where(k => !k.StartsWith("my:")));
    }

    [Fact]
    public void EveryTemplateFile_KeepsEverySettingAndRoundTrips()
    {
        var asm = typeof(Templates).Assembly;
        // Only resources under the GalroRio.Templates prefix count; one extra or missing file
        // breaks the count check.
        var names = asm.GetManifestResourceNames().Where(n => n.StartsWith("GalroRio.Templates.")).ToList();
        Assert.Equal(Keys.Length, names.Count);
        foreach (var name in names)
        {
            using var s = asm.GetManifestResourceStream(name)!;
            string original = new StreamReader(s).ReadToEnd();
            string back = ReportDesign.FromJson(original).ToJson();
            // Lost walks the original against the round-tripped JSON and returns the first path
            // that is missing or changed, or null. Keys that only the output has are ignored.
            // Arrays must keep their length. Numbers are compared as doubles, so 2 and 2.0 match.
            Assert.Null(Lost(JsonNode.Parse(original), JsonNode.Parse(back), name));
            // A second round trip must give the same text, so ToJson is a fixed point after one
            // pass.
            Assert.Equal(back, ReportDesign.FromJson(back).ToJson());
        }
    }

    /// <summary>The first path where <paramref name="got"/> lost a setting of <paramref name="want"/>.</summary>
    static string? Lost(JsonNode? want, JsonNode? got, string path) => want switch
    {
        JsonObject o => got is JsonObject g
            ? o.Select(kv => Lost(kv.Value, g[kv.Key], path + "." + kv.Key)).FirstOrDefault(p => p != null) : path,
        JsonArray a => got is JsonArray b && b.Count == a.Count
            ? a.Select((v, i) => Lost(v, b[i], $"{path}[{i}]")).FirstOrDefault(p => p != null) : path,
        JsonValue v when v.TryGetValue<double>(out var x) => got is JsonValue w && w.TryGetValue<double>(out var y) && x == y ? null : path,
        _ => JsonNode.DeepEquals(want, got) ? null : path,
    };

    [Fact]
    public void EveryItemAndLinesTable_IsOnItsPage()
    {
        foreach (var t in Templates.All())
        {
            var page = t.Design.PageSize;
            // The lines table's bounds are checked along with the items when the design has one.
            var parts = t.Design.Items.Select(i => i.Bounds).Concat(t.Design.Lines is { } l ? [l.Bounds] : []);
            // Left and top must not be negative; right and bottom may pass the page edge by at
            // most 0.01.
            Assert.All(parts, b => Assert.True(b.Left >= 0 && b.Top >= 0
                && b.Right <= page.Width + 0.01 && b.Bottom <= page.Height + 0.01, $"{t.Key}: {b}"));
        }
    }

    [Fact]
    public void FirstInvoiceTemplate_CarriesItsTotalAndPrintsTheTotalsUnderTheTable()
    {
        var first = Templates.All().First(t => t.Model == "account.move");
        Assert.Equal("01-tax-invoice", first.Key);
        var d = first.Design;
        var lt = d.Lines!;
        // The invoice needs a paper setting, exactly two copies and a non-empty carry field.
        Assert.True(d.Paper != null && d.Copies?.Count == 2 && lt.Carry?.Field.Length > 0);
        Assert.Contains(d.Items, i => i.Type == "field" && i.Value == "o.partner_id.name");
        Assert.Contains(lt.Columns, c => c.Value.Contains("name"));
        // The totals take the place of the carried-forward row on the last page.
        Assert.Contains(d.Items, i => i.Pages == "last" && i.Y > lt.Y + lt.LastPageHeight
                                      && i.Y < lt.Y + lt.MaxHeight - 1 && i.X < lt.X + lt.Width);
        // On a one-page document the table has no carried rows, and the last-page items stay clear of it.
        var last = d.Items.First(i => i.Pages == "last" && i.Type != "hline");
        // With Y=10, Head=1, RowHeight=0.5 and PerPage=20, the table reaches 21, so the first
        // last-page item that is not an hline needs Y above 20.4.
        Assert.True(last.Y + 0.6 > lt.Y + lt.Head + lt.RowHeight * lt.PerPage);
    }

    [Fact]
    public void Templates_HaveWhatTheirDocumentsNeed()
    {
        var wht = Design("06-wht-50tawi");
        Assert.True(wht.Model == "account.payment" && wht.Copies?.Count == 2);
        Assert.Equal("__docs__", Design("12-billing-note").Lines?.Field);
        var vat = Design("15-sales-vat");
        // The sales VAT analysis has no row grouping and, below, exactly two totalled detail
        // columns.
        Assert.True(vat.IsAnalysis && vat.Analysis!.Rows == null);
        Assert.Equal(2, vat.Analysis.Detail?.Columns.Count(c => c.Total == true));
        var labels = Design("19-product-labels");
        Assert.True(labels.Labels != null && labels.PageSize == new System.Windows.Size(70, 37));
        Assert.Contains("debit_origin_id", Design("21-debit-note").PrintDomain?.ToJsonString());
        // Templates 08–11 and 15–18 must be analysis designs on garnotra.report.run; the key is
        // the failure message.
        foreach (var key in Keys.Where(k => k[..2] is "08" or "09" or "10" or "11" or "15" or "16" or "17" or "18"))
            Assert.True(Design(key) is { IsAnalysis: true, Model: "garnotra.report.run", Analysis: not null }, key);
    }
}
