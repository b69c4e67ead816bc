/*
 * Runs the client's calls against a local server that OdooStub starts once and every test in the
 * class shares; it reports Odoo 18 with the garnotra_report module. Tests that need version 16, no
 * module, a user change, a closed port or a server that never answers start their own. Each test
 * connects afresh through ConnectAsync. Pages counts the page objects in returned PDF bytes, and
 * most checks compare that count with the records and copies asked for.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalroRio.Data;
using GalroRio.Model;
using GalroRio.Stubs;
using GalroRio.Views;

namespace GalroRio.Tests;

/// <summary>One stand-in Odoo 18 with the garnotra_report module for the tests of this class.</summary>
public sealed class OdooStub : IDisposable
{
    /// <summary>
    /// xUnit creates this once for the whole class through IClassFixture and disposes it after the
    /// last test.
    /// </summary>
    internal StubServer Server { get; } = StubServer.StartOnFreePort();
    public void Dispose() => Server.Dispose();
}

/// <summary>The Odoo jobs through OdooClient against the stand-in Odoo.</summary>
public class OdooTests(OdooStub stub) : IClassFixture<OdooStub>
{
    /// <summary>
    /// Builds a client for database demo with login admin and connects it; the password is a
    /// parameter so a test can try a wrong one.
    /// </summary>
    private static async Task<OdooClient> ConnectAsync(StubServer server, string password = "admin")
    {
        var client = new OdooClient(new OdooConnection { Url = server.Url, Database = "demo", Login = "admin" }, password);
        await client.ConnectAsync();
        return client;
    }

    private Task<OdooClient> ConnectAsync() => ConnectAsync(stub.Server);

    /// <summary>
    /// Latin-1 maps each byte to one char, so binary parts of the PDF decode without error; the
    /// word boundary keeps /Type /Pages out of the count.
    /// </summary>
    private static int Pages(byte[] pdf) => Regex.Matches(Encoding.Latin1.GetString(pdf), @"/Type /Page\b").Count;

    /// <summary>
    /// A small account.move design, a caption and the partner's name, for tests where only the page
    /// count or the saving matters.
    /// </summary>
    private static ReportDesign Invoice(string name) => new()
    {
        Name = name,
        Model = "account.move",
        Items =
        [
            new Item { Type = "text", X = 12, Y = 12, Caption = "Invoice" },
            new Item { Type = "field", X = 12, Y = 30, Value = "o.partner_id.name" },
        ],
    };

    [Fact]
    public async Task Connect_ReadsUserVersionAndModule()
    {
        using var odoo = await ConnectAsync();
        Assert.Equal(("Administrator", 18, "1.3.0"), (odoo.UserName, odoo.Major, odoo.ModuleVersion));

        // A user whose language is empty (false) still connects.
        using var fresh = StubServer.StartOnFreePort();
        // The write goes to a server of its own, so clearing user 2's language leaves the shared
        // server as it was; the admin connection is closed before reconnecting.
        using (var admin = await ConnectAsync(fresh))
            await admin.ExecuteAsync("res.users", "write", [new JsonArray(2), new JsonObject { ["lang"] = false }]);
        // This second connect reads a user whose lang is false, the case being checked.
        using var noLang = await ConnectAsync(fresh);
        Assert.Equal("Administrator", noLang.UserName);
    }

    [Fact]
    public async Task Connect_WrongPasswordAndOdoo16_Refused()
    {
        await Assert.ThrowsAsync<UserException>(() => ConnectAsync(stub.Server, "wrong"));
        // Version 16 is refused, and the message names 16.0.
        using var old = StubServer.StartOnFreePort(16);
        var e = await Assert.ThrowsAsync<UserException>(() => ConnectAsync(old));
        Assert.Contains("16.0", e.Message);

        // An Odoo SaaS server names its series in text first; every other call is answered false.
        using var saas = new HttpListener();
        // HttpListener needs a concrete port, so a TCP listener on port 0 picks a free one and is
        // stopped before HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        saas.Prefixes.Add(url);
        saas.Start();
        // Answers each JSON-RPC call in a loop until the listener is disposed at the end of the
        // test, when GetContextAsync stops returning requests.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await saas.GetContextAsync();
                var call = JsonNode.Parse(ctx.Request.InputStream)!;
                JsonNode? result = call["params"]!["method"]!.ToString() == "version"
                    ? new JsonObject { ["server_version"] = "saas~17.1", ["server_version_info"] = new JsonArray("saas~17", 1, 0, "final", 0, "") }
                    : false;
                // The reply echoes the request's id, cloned because a JsonNode can belong to only
                // one parent.
                var body = Encoding.UTF8.GetBytes(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = call["id"]!.DeepClone(), ["result"] = result }.ToJsonString());
                ctx.Response.ContentType = "application/json";
                ctx.Response.Close(body, false);
            }
        });
        using var client = new OdooClient(new OdooConnection { Url = url, Database = "demo", Login = "admin" }, "admin");
        // The version passes with Major 0, and the login is what refuses.
        await Assert.ThrowsAsync<UserException>(() => client.ConnectAsync());
        Assert.Equal(("saas~17.1", 0), (client.ServerVersion, client.Major));
    }

    [Fact]
    public async Task WithoutModule_ConnectsButInfoRefused()
    {
        // The connection needs no module; only the module's own calls, such as InfoAsync, fail.
        using var bare = StubServer.StartOnFreePort(17, module: false);
        using var odoo = await ConnectAsync(bare);
        Assert.Null(odoo.ModuleVersion);
        await Assert.ThrowsAsync<UserException>(() => odoo.InfoAsync());
    }

    [Fact]
    public async Task Databases_ListedAndEmptyWhenUnreachable()
    {
        Assert.Equal(["demo"], await OdooClient.DatabasesAsync(stub.Server.Url));
        // The server is started and disposed to get a URL that surely refuses connections;
        // DatabasesAsync turns that into an empty list rather than throwing.
        using var gone = StubServer.StartOnFreePort();
        var url = gone.Url;
        gone.Dispose();
        Assert.Empty(await OdooClient.DatabasesAsync(url));

        // A server that takes the request and never answers: empty after the 20 s timeout.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try { Assert.Empty(await OdooClient.DatabasesAsync($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}")); }
        finally { silent.Stop(); }
    }

    [Fact]
    public async Task ModelsFieldsAndRecords()
    {
        using var odoo = await ConnectAsync();
        var models = await odoo.ModelsAsync();
        Assert.Contains(models, m => m.Model == "account.move");
        Assert.DoesNotContain(models, m => m.Model == "account.payment.register");

        var fields = await odoo.FieldsAsync("account.move");
        Assert.Contains(fields, f => f.Name == "invoice_line_ids" && f.IsLines && f.Relation == "account.move.line");
        // Assert.Same shows the second call returns the same list instance, so the client keeps
        // fields per model after the first call.
        Assert.Same(fields, await odoo.FieldsAsync("account.move"));

        // By name: every move; the printable domain leaves the journal entry out, newest first.
        Assert.Equal(15, (await odoo.RecordsAsync("account.move")).Count);
        // The search text 00002 matches both names that contain it.
        Assert.Equal(["INV/2025/00002", "RINV/2025/00002"], (await odoo.RecordsAsync("account.move", "00002")).Select(r => r.Name));
        var printable = await odoo.RecordsAsync("account.move", domain: OdooClient.PrintableDomain("account.move"));
        Assert.Equal([15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 3, 2, 1], printable.Select(r => r.Id));
    }

    [Fact]
    public async Task Preview_PagePerRecordAndCopy_BadFieldIsOdooError()
    {
        using var odoo = await ConnectAsync();
        var design = Invoice("preview");
        var pdf = await odoo.PreviewAsync(design, [1, 2]);
        Assert.StartsWith("%PDF-", Encoding.Latin1.GetString(pdf));
        // Two records without copies give one page each; with two copy labels each record prints
        // twice, so 4.
        Assert.Equal(2, Pages(pdf));
        design.Copies = ["ต้นฉบับ", "สำเนา"];
        Assert.Equal(4, Pages(await odoo.PreviewAsync(design, [1, 2])));

        design.Items.Add(new Item { Type = "field", Value = "o.no_such_field" });
        // The unknown field comes back as OdooException, not UserException, even with no records,
        // and its message names the field.
        var e = await Assert.ThrowsAsync<OdooException>(() => odoo.PreviewAsync(design, []));
        Assert.Contains("no_such_field", e.Message);
    }

    [Fact]
    public async Task Publish_ListOpenRepublishDelete()
    {
        using var odoo = await ConnectAsync();
        var design = Invoice("ใบแจ้งหนี้ทดสอบ");
        design.Paper = new Paper { Format = "A5", OffsetX = 1.5 };
        // A null id creates the design and returns its new id; passing that id later writes over
        // the same record.
        int id = await odoo.SaveDesignAsync(null, design);
        Assert.Contains(await odoo.DesignsAsync(), d => d.Id == id && d.Name == design.Name);
        Assert.Equal(design.ToJson(), (await odoo.LoadDesignAsync(id)).ToJson());

        string first = design.ToJson();
        design.Items.RemoveAt(0);
        // Writing over the design keeps one version holding the previous JSON, recorded under the
        // user who saved.
        Assert.Equal(id, await odoo.SaveDesignAsync(id, design));
        var versions = await odoo.DesignVersionsAsync(id);
        Assert.Equal("Administrator", Assert.Single(versions).User);
        Assert.Equal(first, await odoo.VersionDataAsync(versions[0].Id));

        await odoo.DeleteDesignAsync(id);
        Assert.DoesNotContain(await odoo.DesignsAsync(), d => d.Id == id);
    }

    [Fact]
    public async Task CompanyTemplate_ListedWithSettings_NotAmongReports()
    {
        using var odoo = await ConnectAsync();
        var design = Invoice("แม่แบบบริษัท");
        design.PrintDomain = [new JsonArray("state", "in", new JsonArray("draft", "posted"))];
        int id = await odoo.SaveTemplateAsync(null, design);
        var listed = Assert.Single(await odoo.CompanyTemplatesAsync(), t => t.Id == id);
        // The print domain, one condition whose value is a nested list, must survive the round
        // trip through the stored design JSON.
        Assert.Equal(design.PrintDomain.ToJsonString(), ReportDesign.FromJson(listed.Design).PrintDomain?.ToJsonString());
        Assert.DoesNotContain(await odoo.DesignsAsync(), d => d.Id == id);
    }

    [Fact]
    public async Task RealData_ValuesAndOneBrokenExpression()
    {
        using var odoo = await ConnectAsync();
        var design = Invoice("real data");
        design.Items.Add(new Item { Type = "field", Value = "o.partner_id.no_such_field" });
        design.Items.Add(new Item { Type = "field", Value = "o.amount_total", Format = "money" });
        design.Items.Add(new Item { Type = "field", Value = "'No. %s' % o.name if o.state == 'posted' else '-'" });
        design.Items.Add(new Item { Type = "text", Caption = "draft", VisibleIf = "o.state == 'draft'" });
        design.Lines = new LinesTable
        {
            Field = "invoice_line_ids",
            Columns = [new Column { Value = "#" }, new Column { Value = "line.price_subtotal * 2", Format = "money" }, new Column { Value = "line.no_such_field" }],
        };
        // Evaluates every item and column of the design with 3 as the record, reporting values,
        // hidden items and errors together instead of failing on the first broken expression.
        var sample = (await odoo.SampleValuesAsync(design, 3))!;

        Assert.Equal("INV/2025/00003", sample["record"]!.ToString());
        // Keys are 0-based item indexes as strings: the caption at 0 has no entry, 2 fails, and 5
        // is hidden because the record is posted, not draft.
        var items = sample["items"]!.AsObject();
        Assert.Equal("บริษัท ลูกค้า หนึ่ง จำกัด", items["1"]!.ToString());
        Assert.Equal("2,140.00", items["3"]!.ToString());
        Assert.Equal("No. INV/2025/00003", items["4"]!.ToString());
        Assert.Equal([5], sample["hidden"]!.AsArray().Select(i => i!.GetValue<int>()));
        // One sample per column: # yields 1, the doubled subtotal is money formatted, and the
        // broken column gives an empty string.
        Assert.Equal(["1", "4,000.00", ""], sample["columns"]!.AsArray().Select(c => c!.ToString()));
        var errors = sample["errors"]!.AsArray();
        // The item error carries item 2 and no item for the column error; that one carries column
        // 3 for the third, broken column, so columns count from 1 while items count from 0.
        Assert.Equal([2, null], errors.Select(e => e!["item"]?.GetValue<int>()));
        Assert.Equal(3, errors[1]!["column"]!.GetValue<int>());
    }

    [Fact]
    public async Task Analysis_GroupedSummedCounted_Xlsx()
    {
        using var odoo = await ConnectAsync();
        var design = new ReportDesign
        {
            Name = "ยอดขายตามลูกค้า", Model = "garnotra.report.run", Kind = "analysis",
            Analysis = new AnalysisSpec
            {
                Model = "account.move", DateField = "invoice_date",
                Domain = [new JsonArray("move_type", "=", "out_invoice"), new JsonArray("state", "=", "posted")],
                Rows = new AnalysisGroup { Field = "partner_id" },
                Measures = [new Measure { Field = "amount_total_signed", Label = "ยอด" }, new Measure { Label = "ใบ" }],
            },
        };
        // With period all every posted customer invoice counts; with today none of them fall in
        // the period, so rows is empty.
        JsonObject all = new() { ["period"] = "all" };
        // Each row has its label and one value per measure: the summed amount_total_signed and,
        // for the measure with no field, a count of invoices.
        var rows = (await odoo.AnalysisResultAsync(design, all))!["rows"]!.AsArray()
            .Select(r => (r!["label"]!.ToString(), r["values"]![0]!.GetValue<double>(), r["values"]![1]!.GetValue<double>()));
        Assert.Equal([("Acme Co., Ltd.", 23540, 2), ("บริษัท ลูกค้า หนึ่ง จำกัด", 30495, 4), ("สมชาย ใจดี", 8774, 1)], rows);

        Assert.Empty((await odoo.AnalysisResultAsync(design, new() { ["period"] = "today" }))!["rows"]!.AsArray());
        var xlsx = await odoo.ExportXlsxAsync(design, all);
        // XLSX is a zip package, so the bytes start with PK.
        Assert.Equal("PK", Encoding.ASCII.GetString(xlsx, 0, 2));
        Assert.Equal(1, Pages(await odoo.PreviewAnalysisAsync(design, all)));

        // A column per month, each with both measures, then the row's totals.
        design.Analysis.Columns = new AnalysisGroup { Field = "invoice_date", Granularity = "month" };
        var pivot = (await odoo.AnalysisResultAsync(design, all))!;
        Assert.Equal(["2025-01", "2025-02", "2025-03", "2025-04", "2025-05", "2025-06"], pivot["columns"]!.AsArray().Select(c => c!.ToString()));
        // Row 1 is the second customer, with amount then count per month: 13375/1, 2140/1, 0/0,
        // 11235/1, 0/0, 3745/1. The totals 30495 and 4 match the ungrouped result, since 13375 +
        // 2140 + 11235 + 3745 = 30495.
        Assert.Equal([13375, 1, 2140, 1, 0, 0, 11235, 1, 0, 0, 3745, 1, 30495, 4],
            pivot["rows"]![1]!["values"]!.AsArray().Select(v => v!.GetValue<double>()));
    }

    [Fact]
    public async Task EveryTemplate_PreviewsForARecordOfItsModel()
    {
        using var odoo = await ConnectAsync();
        JsonObject all = new() { ["period"] = "all" };
        var failed = new List<string>();
        // Every template is tried and failures are collected, so one run reports all broken
        // templates instead of stopping at the first.
        foreach (var t in Templates.All())
        {
            try
            {
                // Analysis templates print no single record; they must give a one-page preview and
                // an xlsx.
                if (t.Design.IsAnalysis)
                {
                    Assert.Equal(1, Pages(await odoo.PreviewAnalysisAsync(t.Design, all)));
                    Assert.Equal("PK", Encoding.ASCII.GetString(await odoo.ExportXlsxAsync(t.Design, all), 0, 2));
                    continue;
                }
                // Takes one record of the template's model that passes the template's own print
                // domain; the page count is its number of copies, at least one.
                var record = Assert.Single(await odoo.RecordsAsync(t.Model, "", 1, t.Design.PrintDomain));
                Assert.Equal(Math.Max(1, t.Design.Copies?.Count ?? 0), Pages(await odoo.PreviewAsync(t.Design, [record.Id])));
            }
            catch (Exception e) { failed.Add($"{t.Key}: {e.Message}"); }
        }
        Assert.True(failed.Count == 0, string.Join("\n", failed));
    }

    [Fact]
    public async Task StandardReport_OutlinePreviewSave()
    {
        using var odoo = await ConnectAsync();
        var invoice = Assert.Single(await odoo.StandardReportsAsync(), r => r.ReportName == "account.report_invoice");
        var parts = await odoo.ReportTemplatesAsync(invoice.Id);
        Assert.Equal("o", parts.RecordVar);
        Assert.StartsWith("web.external_layout", parts.Layout);
        // Main is the key of the report's main template, used below for the outline, the preview
        // and saving.
        string key = parts.Main!;

        var outline = await odoo.OutlineAsync(key);
        var desc = outline.First(n => n.Attrs.GetValueOrDefault("name") == "th_description");
        Assert.Equal("Description", desc.OwnText);
        var date = outline.First(n => n.Attrs.GetValueOrDefault("name") == "invoice_date");
        // Three operations: new text and a red colour for the description heading, and the
        // partner's VAT field with a label, placed after the invoice date.
        JsonArray ops =
        [
            PatchOps.Text(desc, "รายการสินค้า"),
            PatchOps.Style(desc, new Dictionary<string, string> { ["color"] = "#C00000" }),
            PatchOps.Field(date, "o.partner_id.vat", "เลขผู้เสียภาษี:", "after", ""),
        ];
        // Passing ops returns the outline as if they were applied without saving them, as the
        // empty OperationsAsync after the preview shows.
        var changed = await odoo.OutlineAsync(key, ops);
        var head = changed.First(n => n.Attrs.GetValueOrDefault("name") == "th_description");
        Assert.Equal("รายการสินค้า", head.Label);
        Assert.Contains("#C00000", head.Attrs["style"]);
        Assert.Contains(changed, n => n.Attrs.GetValueOrDefault("t-field") == "o.partner_id.vat");

        Assert.Equal(2, Pages(await odoo.PatchPreviewAsync(invoice.Id, [1, 2], key, ops)));
        Assert.Empty(await odoo.OperationsAsync(key));

        // Saving stores the list exactly as given, and the template then counts 3 changes, one per
        // operation.
        await odoo.SaveOperationsAsync(key, ops);
        Assert.Equal(ops.ToJsonString(), (await odoo.OperationsAsync(key)).ToJsonString());
        Assert.Equal(3, (await odoo.ReportTemplatesAsync(invoice.Id)).Templates.Single(t => t.Key == key).Changes);
        // Saving an empty list over it keeps the earlier three operations as one version.
        await odoo.SaveOperationsAsync(key, []);
        var version = Assert.Single(await odoo.PatchVersionsAsync(key));
        Assert.Equal(ops.ToJsonString(), await odoo.VersionDataAsync(version.Id));
    }

    [Fact]
    public async Task StandardReport_MissingElementIsOdooError()
    {
        using var odoo = await ConnectAsync();
        var key = (await odoo.ReportTemplatesAsync(1)).Main!;
        // hide targets an XPath that matches nothing in the template; preview names it in the
        // error, and saving refuses it too.
        JsonArray bad = [new JsonObject { ["op"] = "hide", ["xpath"] = "//div[@name='no_such']", ["tag"] = "div" }];
        var e = await Assert.ThrowsAsync<OdooException>(() => odoo.PatchPreviewAsync(1, [], key, bad));
        Assert.Contains("no_such", e.Message);
        await Assert.ThrowsAsync<OdooException>(() => odoo.SaveOperationsAsync(key, bad));
    }

    [Fact]
    public async Task CompanyLayout_ReadAndWritten()
    {
        using var odoo = await ConnectAsync();
        int company = await odoo.CompanyIdAsync();
        var layout = await odoo.CompanyLayoutAsync(company);
        Assert.Equal("Lato", layout["values"]!["font"]!.ToString());
        // Besides the current values, the layout lists the fonts and layouts that can be chosen.
        Assert.Equal(4, layout["fonts"]!.AsArray().Count);
        Assert.Equal(3, layout["layouts"]!.AsArray().Count);

        // external_report_layout_id is written as a plain id but read back as a pair whose first
        // element is that id.
        await odoo.WriteCompanyAsync(company, new JsonObject { ["secondary_color"] = "#112233", ["external_report_layout_id"] = 103 });
        var values = (await odoo.CompanyLayoutAsync(company))["values"]!;
        Assert.Equal("#112233", values["secondary_color"]!.ToString());
        Assert.Equal(103, values["external_report_layout_id"]![0]!.GetValue<int>());
    }
}
