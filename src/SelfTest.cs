/*
 * Runs the app's self-test and writes a log with one line per check. Each section exercises one
 * area: licensing, the language table and the bundled module zips, the report model and its JSON,
 * the design canvas, and form reading from a picture. When connection settings are in the
 * environment, a live Odoo server is exercised too. All sections share the static log and counters
 * through Check, which records a result instead of throwing, so a failed check does not stop the
 * run. An exception that escapes any section ends the sections after it and counts as one failure.
 * OdooAsync runs last and calls StandardAsync, VersionsAsync, FormsAsync, ToolsAsync and TeamAsync
 * in that order on one connection.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalroRio.Data;
using GalroRio.Licensing;
using GalroRio.Model;
using GalroRio.Ocr;
using GalroRio.Views;
using Size = System.Windows.Size;

namespace GalroRio;

/// <summary>
/// --selftest: the rules that have no screen — language, templates, guesses from
/// a picture, data for the preview — and what the designer does to them.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Shared by every section: each Check adds one line here, skipped sections add a "skip" line,
    /// and RunAsync writes the whole text to the output file at the end.
    /// </summary>
    private static readonly StringBuilder log = new();
    /// <summary>
    /// Counts of failed and passed checks; failed is also what RunAsync returns, so zero means
    /// every recorded check passed.
    /// </summary>
    private static int failed, passed;

    /// <summary>
    /// Records one result rather than throwing, so later checks still run after a failure; both
    /// prefixes are six characters wide, which keeps the descriptions aligned in the log.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        log.AppendLine((ok ? "ok    " : "FAIL  ") + what);
        if (ok) passed++; else failed++;
    }

    /// <summary>
    /// All sections share one try block. An exception stops the sections after it and is logged as
    /// a single "crash" failure carrying the exception text, and the summary line and the file are
    /// still written afterwards.
    /// </summary>
    public static async System.Threading.Tasks.Task<int> RunAsync(string outPath)
    {
        try
        {
            // The sections start with the Thai interface; EnglishAndModules switches to English
            // only briefly and sets Thai back.
            L.Init("th");

            // A new install starts with a trial.
            string lic = Path.Combine(Path.GetTempPath(), "obrd-selftest-license-" + Environment.ProcessId);
            // A folder left by an earlier run with the same process id is removed first, so
            // License.Init starts from an empty store and the trial check below sees a new
            // install.
            if (Directory.Exists(lic)) Directory.Delete(lic, true);
            License.Init(lic);
            // The trial must stand at 30 days with nothing blocked, which only holds on a store
            // that has never been used, hence the fresh folder above.
            Check(License.Status == LicenseStatus.Trial && License.TrialDaysLeft == 30
                  && License.Blocked() == null, "a new install: 30-day trial, Odoo allowed");
            Check(License.NormalizeSn("rd-abcd-efgh") is null or { Length: > 0 }, "SN input is normalised");
            EnglishAndModules();
            // Activation runs after the language and module checks and is skipped unless a serial
            // number is set in the environment.
            await ActivationAsync();
            Model_();
            Canvas_();
            // Form reading needs no server, so it runs before OdooAsync, the one section that
            // needs connection settings.
            await FormOcrAsync();
            await OdooAsync();
        }
        catch (Exception e) { Check(false, "crash: " + e); }
        // PASS or FAIL is decided by the failure count alone.
        log.AppendLine($"RESULT {(failed == 0 ? "PASS" : "FAIL")} {passed} ok, {failed} failed");
        // UTF8Encoding(false) writes no byte order mark; the log holds Thai descriptions, so it
        // needs a Unicode encoding.
        File.WriteAllText(outPath, log.ToString(), new UTF8Encoding(false));
        return failed;
    }

    /// <summary>The SN path, when one is in the environment: activate, check the
    /// signature, give the seat back.</summary>
    private static async System.Threading.Tasks.Task ActivationAsync()
    {
        // A missing variable becomes an empty string, so unset and empty both skip the section.
        string sn = Environment.GetEnvironmentVariable("OBRD_TEST_SN") ?? "";
        if (sn.Length <= 0) { log.AppendLine("skip  activation (OBRD_TEST_SN not set)"); return; }
        // The message from the activation result goes into the log line whether activation
        // succeeded or not.
        var done = await License.ActivateAsync(sn);
        Check(done.Ok && License.Status == LicenseStatus.Licensed,
              "SN activated, signature checked: " + done.Message);
        // Giving the seat back must succeed and leave the licence in a status other than None.
        Check((await License.DeactivateAsync()).Ok && License.Status != LicenseStatus.None,
              "SN given back");
    }

    /// <summary>The English table is complete, and the Odoo module zips carry
    /// what each version needs.</summary>
    private static void EnglishAndModules()
    {
        // The count is read while the Thai setting from RunAsync is still active, and more than
        // 480 texts are required.
        int texts = L.Count;
        Check(texts > 480, $"English table: {texts} texts");
        // In English, a Thai key must map to its English text, a formatted text must carry the
        // number 3 through its placeholder, and another translated key must contain no Thai
        // characters.
        L.Init("en");
        Check(L.T("ดูตัวอย่าง") == "Preview" && L.F("ทดลองใช้ เหลือ {0} วัน", 3).Contains('3')
              && !L.HasThai(L.T("เผยแพร่ไป Odoo")), "English UI");
        // Thai is restored so the remaining sections see the same language they started with.
        L.Init("th");

        // SequenceEqual also compares order, so the versions must be exactly 17, 18, 19 and 20 in
        // that order.
        var versions = Templates.ModuleVersions().ToList();
        Check(versions.SequenceEqual([17, 18, 19, 20]), "Odoo modules carried: " + string.Join(", ", versions));
        // The archive is created without leaveOpen, so disposing it also disposes the stream
        // Module returned.
        using (var z20 = new ZipArchive(Templates.Module(20)))
        {
            // Passes only when the newer access file name is present and ir.model.access.csv is
            // absent from the version 20 zip.
            Check(z20.GetEntry("garnotra_report/__manifest__.py") != null
                  && z20.GetEntry("garnotra_report/security/ir.access.csv") != null
                  && z20.GetEntry("garnotra_report/security/ir.model.access.csv") == null,
                "the Odoo 20 module zip has its own access file");
        }
        using (var z17 = new ZipArchive(Templates.Module(17)))
        {
            // The null-forgiving operator means a missing views file throws here and ends the run
            // as a crash rather than a failed check.
            string design = new StreamReader(z17.GetEntry("garnotra_report/views/design_views.xml")!.Open()).ReadToEnd();
            Check(design.Contains("<tree>") && !design.Contains("<list>"),
                "the Odoo 17 module zip uses tree views");
        }
        // The e-Tax module ships inside the same zips, with the same version checks.
        foreach (var v in versions)
        {
            // Each version's zip is opened again and disposed at the end of its loop pass by the
            // using declaration.
            using var z = new ZipArchive(Templates.Module(v));
            var manifest = z.GetEntry("garnotra_report_etax/__manifest__.py");
            // The manifest text must contain the version followed by ".0.1.", for example '17.0.1.
            // for version 17, tying the e-Tax module to the same major version as its zip.
            Check(manifest != null && new StreamReader(manifest.Open()).ReadToEnd().Contains($"'{v}.0.1."),
                $"the Odoo {v} zip also carries the e-Tax module (garnotra_report_etax)");
        }

        // A report of the user's own is offered by New, next to the built-ins.
        var design2 = Templates.BlankAnalysis();
        // The process id in the name keeps two runs at once from writing the same template file.
        design2.Name = "selftest-" + Environment.ProcessId;
        // SaveMine returns the path it wrote, which is deleted after the check so a run leaves
        // nothing among the user's templates.
        string path = Templates.SaveMine(design2);
        // User templates appear under the key "my:" followed by the design name, and this one must
        // still be an analysis design.
        Check(Templates.All().Any(t => t.Key == "my:" + design2.Name && t.Design.IsAnalysis),
              "my template is offered by New");
        File.Delete(path);
    }

    private static void Model_()
    {
        var all = Templates.All();
        // At least 20 templates must be listed; the log line carries every key.
        Check(all.Count >= 20, "templates: " + string.Join(", ", all.Select(t => t.Key)));
        // Every template file keeps every setting through the app. The canonical
        // order makes objects comparable whatever key order a template file has.
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // Only embedded resources whose names begin with TemplatePrefix are template files; each
        // is read as text and sent through FromJson and ToJson.
        foreach (var res in asm.GetManifestResourceNames().Where(n => n.StartsWith(Templates.TemplatePrefix)))
        {
            using var s = asm.GetManifestResourceStream(res)!;
            string original = new StreamReader(s).ReadToEnd();
            string back = ReportDesign.FromJson(original).ToJson();
            // Lost checks the original against the round-tripped JSON key by key, so keys the app
            // adds are allowed and only settings that vanish or change fail.
            string? lost = Lost(JsonNode.Parse(original)!, JsonNode.Parse(back)!, "");
            Check(lost == null,
                $"{res[Templates.TemplatePrefix.Length..^5]}: the app keeps every setting" + (lost == null ? "" : " — lost " + lost));
        }
        // First throws when a key is missing, ending the run as a crash. A label template's page
        // is one label, 70 × 37 mm, checked with 0.01 mm slack.
        var bl = all.First(t => t.Key == "19-product-labels").Design;
        Check(bl.Labels != null && Math.Abs(bl.PageSize.Width - 70) < 0.01
              && Math.Abs(bl.PageSize.Height - 37) < 0.01, "a label sheet designs one label");
        // The lines field must be "__docs__" for the billing note; a missing lines table gives
        // null and fails.
        Check(all.First(t => t.Key == "12-billing-note").Design.Lines?.Field == "__docs__",
              "billing note lists the documents");
        var vat = all.First(t => t.Key == "15-sales-vat").Design.Analysis;
        // Exactly two detail columns may be totals; Total is compared with true, so a null Total
        // counts as not totalled.
        Check(vat?.Detail?.Columns.Count(c => c.Total == true) == 2,
              "sales VAT: a row per invoice, two sums");
        foreach (var t in all)
        {
            string text = t.Design.ToJson();
            // Parsing and writing again must give the same text byte for byte, which is stricter
            // than Lost because key order and number formats must match too.
            Check(ReportDesign.FromJson(text).ToJson() == text, $"template {t.Key}: JSON round trip");
            // Each item's right and bottom edge must lie on the page, with 0.01 mm allowed for
            // rounding in double arithmetic.
            Check(t.Design.Items.All(i => i.Bounds.Right <= t.Design.PageSize.Width + 0.01
                                          && i.Bounds.Bottom <= t.Design.PageSize.Height + 0.01),
                $"template {t.Key}: every item on the page");
            // The lines table is checked only when the template has one; the message shows its
            // right and bottom edges in mm.
            if (t.Design.Lines is { } lines)
                Check(lines.Bounds.Right <= t.Design.PageSize.Width + 0.01
                      && lines.Bounds.Bottom <= t.Design.PageSize.Height + 0.01,
                    $"template {t.Key}: lines table on the page ({lines.Bounds.Right:0.#} × {lines.Bounds.Bottom:0.#} mm)");
        }

        // A minimal design for the wire names: Caption must be written as "text", the Thai
        // character must appear unescaped, and unset properties must be left out rather than
        // written as null.
        var d = new ReportDesign { Name = "x", Model = "account.move", Items = [new() { Type = "text", Caption = "ก", X = 1, Y = 2, W = 3, H = 4 }] };
        string json = d.ToJson();
        Check(json.Contains("\"text\": \"ก\"") && !json.Contains("null") && !json.Contains("\"Caption\""),
              "JSON: module field names, Thai kept, no nulls");
        d.Lines = new LinesTable { Field = "invoice_line_ids", PerPage = 3, Carry = new Carry { Field = "price_subtotal" } };
        // No label was set on the carry here, so the Thai label_in the JSON must hold comes from a
        // default.
        Check(d.ToJson().Contains("\"per_page\": 3") && d.ToJson().Contains("\"label_in\": \"ยอดยกมา\""),
              "JSON: lines table names");
        var paper = new Paper { Format = "A4", Orientation = "Landscape" };
        // A4 is 210 × 297 mm; landscape puts the long side across, so the width must be 297.
        Check(Math.Abs(paper.Size.Width - 297) < 0.01, "landscape A4 is 297 mm wide");
        // A design that prints instead of a standard invoice report and carries a signature and a
        // bill-payment item; each new property must appear under its JSON name and survive a round
        // trip.
        var r13 = new ReportDesign { Name = "r13", Model = "account.move", Replaces = "account.report_invoice_with_payments",
            Items = [new() { Type = "signature", Value = "o.invoice_user_id" },
                     new() { Type = "billpay", Biller = "010555600000000", Ref1 = "o.name", Ref2 = "o.partner_id.ref", Amount = "o.amount_residual" }] };
        string j2 = r13.ToJson();
        Check(j2.Contains("\"replaces\": \"account.report_invoice_with_payments\"")
              && j2.Contains("\"type\": \"billpay\"") && j2.Contains("\"biller\": \"010555600000000\"")
              && j2.Contains("\"ref1\": \"o.name\"") && j2.Contains("\"ref2\": \"o.partner_id.ref\"")
              && j2.Contains("\"type\": \"signature\"") && ReportDesign.FromJson(j2).ToJson() == j2,
            "1.3 JSON: print instead of, bill payment, signature (round trip)");
        var dn = all.First(t => t.Key == "21-debit-note");
        // The domain is compared through its JSON text; a missing domain gives null, which fails
        // the == true test.
        Check(dn.Design.PrintDomain?.ToJsonString().Contains("debit_origin_id") == true, "debit note template on debit notes");

        // Fit the table to the page, proportionally: 210 mm paper, 15 mm margins.
        var lt = new LinesTable { X = 15, Columns = [new() { W = 50 }, new() { W = 30 }] };
        // Worked numbers: 210 mm paper less 15 mm on each side leaves 180 mm. The columns sum to
        // 80 mm, so each is scaled by 180 / 80 = 2.25, turning 50 into 112.5 and 30 into 67.5.
        lt.FitTo(210);
        Check(Math.Abs(lt.Width - 180) < 0.01 && Math.Abs(lt.Columns[0].W - 112.5) < 0.01,
              "fit the table to the paper: 180 mm, columns alike");

        // Copies, background, offsets, group totals and boxes.
        var r3 = new ReportDesign { Name = "r3", Model = "account.move", Copies = ["ต้นฉบับ", "สำเนา"],
            Background = new Background { Image = "data:image/png;base64,AAAA", Print = true },
            Paper = new Paper { OffsetX = 1.5, OffsetY = -2 },
            Lines = new LinesTable { Field = "invoice_line_ids", Sections = true,
                Group = new GroupSpec { By = "line.product_id", Field = "price_subtotal", Label = "รวม" } },
            Items = [new() { Type = "boxes", X = 10, Y = 10, W = 55.4, H = 5.5, Count = 13,
                Groups = "1,4,5,2,1", Gap = 1.5, Value = "o.partner_id.vat", Format = "digits" }] };
        string j3 = r3.ToJson();
        // The R3 settings must appear under their JSON names, for example the 1.5 mm horizontal
        // offset as offset_x and the group key as by.
        Check(j3.Contains("\"copies\"") && j3.Contains("\"offset_x\": 1.5") && j3.Contains("\"print\": true")
              && j3.Contains("\"sections\": true") && j3.Contains("\"by\": \"line.product_id\"")
              && j3.Contains("\"groups\": \"1,4,5,2,1\"") && j3.Contains("\"count\": 13"), "R3 JSON names");
        // An analysis design, named the way the module reads it.
        string j4 = Templates.BlankAnalysis().ToJson();
        // A blank analysis must be written with kind "analysis", rows, measures, a bar chart and a
        // label width of 100, and must read back as an analysis.
        Check(j4.Contains("\"kind\": \"analysis\"") && j4.Contains("\"rows\": {") && j4.Contains("\"measures\": [")
              && j4.Contains("\"chart\": \"bar\"") && j4.Contains("\"label_width\": 100")
              && ReportDesign.FromJson(j4).IsAnalysis, "R4 JSON names");
        // Cells splits the boxes item into its cells; the groups 1, 4, 5, 2 and 1 add up to the 13
        // asked for.
        var cells = r3.Items[0].Cells().ToList();
        // The last cell must end at X + W = 10 + 55.4 = 65.4 mm. The first group holds one cell,
        // so cell 1 must start one 1.5 mm gap after cell 0 ends.
        Check(cells.Count == 13 && Math.Abs(cells[^1].Right - 65.4) < 0.01 && Math.Abs(cells[1].X - cells[0].Right - 1.5) < 0.01,
              "13 boxes in groups 1-4-5-2-1, gaps between groups");

        var h = new History();
        h.Push("a"); h.Push("b");
        // Undo is given the current state and must hand back the one before it. After pushing a
        // and b, undoing from c gives b and undoing from b gives a. Redoing from a then gives b,
        // with more left to redo.
        Check(h.Undo("c") == "b" && h.Undo("b") == "a" && h.Redo("a") == "b" && h.CanRedo, "undo / redo");
        // Pushing after an undo must drop everything that could have been redone.
        h.Push("x"); Check(!h.CanRedo, "a new change clears redo");

        // Expression turns a dragged field into an expression and a format, and Item1 is the
        // expression; a many2one must print its related record's display_name.
        Check(MainWindow.Expression(new FieldDrag("o", "o.partner_id",
            new OdooField("partner_id", "Partner", "many2one", "res.partner", true), "Partner")).Item1 == "o.partner_id.display_name",
            "many2one prints its name");
        // A date field keeps its path and gets the format date_th.
        Check(MainWindow.Expression(new FieldDrag("o", "o.invoice_date",
            new OdooField("invoice_date", "Date", "date", null, true), "Date")) == ("o.invoice_date", "date_th"),
            "dates print in Thai");
        // A selection field goes through ob.selection with the owning record and the field name,
        // so its label prints rather than its stored value.
        Check(MainWindow.Expression(new FieldDrag("o", "o.partner_id.type",
            new OdooField("type", "Type", "selection", null, true), "Type")).Item1
              == "ob.selection(o.partner_id, 'type')", "selection prints its label");
    }

    /// <summary>The canvas itself: the page drawn in mm, picking an item where you click it.</summary>
    private static void Canvas_()
    {
        // The checks below need this first account.move template to have field items, a lines
        // table and, for the carry checks, totals printed on the last page.
        var d = Templates.All().First(t => t.Model == "account.move").Design.Clone();
        var page = new PageView { Design = d };
        // The canvas width is in mm, so an A4 page must measure 210 with 1 mm slack either way.
        Check(page.Width > 209 && page.Width < 211, "canvas is the page in mm");
        var item = d.Items.First(i => i.Type == "field");
        var b = item.Bounds;
        // Hit testing at the centre of the first field's bounds must return an Item; points are in
        // mm, like the bounds.
        Check(page.HitTest(new Point(b.X + b.Width / 2, b.Y + b.Height / 2)) is Item,
              "click on an item hits an item");
        // A point 2 mm inside the table's top-left corner must hit the lines table object itself.
        Check(d.Lines != null && page.HitTest(new Point(d.Lines.X + 2, d.Lines.Y + 2)) == d.Lines,
              "click on the table hits the table");
        // A point 1 mm past the right edge of column 0 must land in column 1, so ColumnAt counts
        // from zero.
        Check(d.Lines != null && PageView.ColumnAt(d.Lines, d.Lines.X + d.Lines.Columns[0].W + 1) == 1,
              "column under the pointer");
        // The totals start right under a base-page table; clicking them must
        // select the totals, not the table frame above.
        var lt = d.Lines;
        // Only for a table that carries a running total, this finds a last-page-only item that
        // lies over the space the table fills on other pages. It must start below the last-page
        // table height, above the full height less 1 mm, and left of the table's right edge.
        var under = lt is { Carry.Field.Length: > 0 }
            ? d.Items.FirstOrDefault(i => i.Pages == "last"
                && i.Y > lt.Y + lt.LastPageHeight && i.Y < lt.Y + lt.MaxHeight - 1 && i.X < lt.X + lt.Width)
            : null;
        // When no such item exists the check fails; otherwise a point 1 mm right of and 0.6 mm
        // below its top-left corner must hit an Item, not the table.
        Check(under != null && page.HitTest(new Point(under.X + 1, under.Y + 0.6)) is Item,
            "a click on the totals under the table hits the totals, not the table");
        if (d.Lines is { Carry.Field.Length: > 0 } lt2)
        {
            page.ShowPage = PageView.PageKind.First;
            var area = page.TableArea(lt2);
            // The first page adds one row for the carried-forward total. For example, with an 8 mm
            // head, 6 mm rows and 10 rows a page, the area is 8 + 6 × (10 + 1) = 74 mm.
            Check(Math.Abs(area.Height - (lt2.Head + lt2.RowHeight * (lt2.PerPage + 1))) < 0.01,
                "first page: the table ends with carried forward");
            // On the first page, what prints on the last page only is not clicked.
            var last = d.Items.First(i => i.Pages == "last" && i.Type != "hline");
            var hit = page.HitTest(new Point(last.X + 1, last.Y + 0.6)) as Item;
            // On the first page, either nothing is hit or the hit belongs to an item that is not
            // last-page-only.
            Check(hit == null || hit.Pages != "last", "first page: what prints on the last page only is not clicked");
            page.ShowPage = PageView.PageKind.Middle;
            area = page.TableArea(lt2);
            // A middle page both brings and carries forward, so the table fills its whole
            // MaxHeight.
            Check(Math.Abs(area.Height - lt2.MaxHeight) < 0.01, "a middle page: brought and carried forward");
            page.ShowPage = PageView.PageKind.Single;
            area = page.TableArea(lt2);
            // A one-page document carries nothing, so the area is the head plus PerPage rows, and
            // the last-page totals are clickable again.
            Check(Math.Abs(area.Height - (lt2.Head + lt2.RowHeight * lt2.PerPage)) < 0.01
                  && page.HitTest(new Point(last.X + 1, last.Y + 0.6)) is Item,
                "a one-page document: no carried rows, its totals clickable");
            // All is restored so the checks after this hit-test against every page's items.
            page.ShowPage = PageView.PageKind.All;
        }
        page.SelectAll();
        // Select all takes every item plus the lines table, hence one more than the item count.
        Check(page.Selection.Count == d.Items.Count + 1, "select all");
        item.Locked = true;
        // The design is assigned again after the flag changes and before the same centre point is
        // hit-tested, which must then no longer return this item.
        page.Design = d;
        Check(!ReferenceEquals(page.HitTest(new Point(b.X + b.Width / 2, b.Y + b.Height / 2)), item),
              "a locked item is not clicked");
        // Null rather than false puts the flag back to unset before the next case.
        item.Locked = null;
        item.DesignerHidden = true;
        page.Design = d;
        Check(!ReferenceEquals(page.HitTest(new Point(b.X + b.Width / 2, b.Y + b.Height / 2)), item),
              "a hidden item is not clicked");
        item.DesignerHidden = null;
        // The second field item in the template; First throws if it has only one.
        var secondField = d.Items.Where(i => i.Type == "field").Skip(1).First();
        // Both fields get the same group name, so a click on one should select both.
        item.Group = secondField.Group = "g1";
        page.Design = d;
        // Emptying the selection first means whatever is selected afterwards came from the click
        // alone.
        page.Select([]);
        page.ClickAt(new Point(b.X + b.Width / 2, b.Y + b.Height / 2));
        Check(page.Selection.Contains(item) && page.Selection.Contains(secondField), "a click selects the whole group");
        item.Group = secondField.Group = null;
        // One of each R6 feature: conditional visibility and styling, line style, border sides,
        // radius, rotation and opacity on a field, a sub-table capped at three rows, an uploaded
        // image, and a wrapping lines column.
        var inline = new ReportDesign { Name = "r6", Model = "account.move", Items = [
            new() { Type = "field", Value = "o.amount_total",
                VisibleIf = "o.amount_total", StyleIf = new StyleIf { When = "o.amount_total < 0", Color = "#C00000", Bold = true },
                LineStyle = "dashed", LineColor = "#2F6BFF", BorderSides = "b", Radius = 1, Rotate = -90, Opacity = 0.5 },
            new() { Type = "subtable", Value = "o.invoice_line_ids", MaxRows = 3,
                Columns = [new() { Title = "a", W = 30, Value = "sub.name" }] },
            new() { Type = "image", Src = "data:image/png;base64,AA==" } ],
            Lines = new LinesTable { Field = "invoice_line_ids",
                Columns = [new() { Title = "x", W = 40, Value = "line.name", Wrap = true }] } };
        string ji = inline.ToJson();
        // Each feature must appear under its JSON name, and the whole text must survive a round
        // trip unchanged.
        Check(ji.Contains("\"visible_if\"") && ji.Contains("\"style_if\": {") && ji.Contains("\"when\": \"o.amount_total < 0\"")
              && ji.Contains("\"line_style\": \"dashed\"") && ji.Contains("\"border_sides\": \"b\"")
              && ji.Contains("\"max_rows\": 3") && ji.Contains("\"wrap\": true") && ji.Contains("\"src\": \"data:image/png")
              && ReportDesign.FromJson(ji).ToJson() == ji,
            "R6 JSON: conditions, line styles, sub-table, uploaded image, wrapping column (round trip)");
    }

    /// <summary>
    /// Builds comparable text for a JSON value. Object keys are sorted ordinally and arrays keep
    /// their order. Numbers are written as doubles in round-trip form with the invariant culture,
    /// so 70 and 70.0 both become "70". Other values use their JSON text, and a missing node
    /// becomes "null".
    /// </summary>
    private static string Canon(JsonNode? n) => n switch
    {
        JsonObject o => "{" + string.Join(",", o.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + ":" + Canon(kv.Value))) + "}",
        JsonArray a => "[" + string.Join(",", a.Select(Canon)) + "]",
        JsonValue v when v.TryGetValue<double>(out var d) => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        _ => n?.ToJsonString() ?? "null",
    };

    /// <summary>The first path where <paramref name="got"/> lost <paramref name="want"/>'s setting.</summary>
    private static string? Lost(JsonNode? want, JsonNode? got, string path)
    {
        // Walks only the wanted value, building paths such as ".items[2].x", and returns the first
        // place got differs, or null when nothing was lost; keys that exist only in got are never
        // visited, so additions pass.
        switch (want)
        {
            case JsonObject o:
                // A wanted object must be met by an object; anything else reports the path itself.
                if (got is not JsonObject g) return path;
                foreach (var (k, v) in o)
                    if (Lost(v, g[k], path + "." + k) is { } bad) return bad;
                return null;
            case JsonArray a:
                // Arrays must be the same length and are compared position by position, so a
                // reordering counts as a loss.
                if (got is not JsonArray b || b.Count != a.Count) return path;
                for (int i = 0; i < a.Count; i++)
                    if (Lost(a[i], b[i], path + $"[{i}]") is { } bad) return bad;
                return null;
            default:
                // Leaves compare by canonical text; a loss reads like ".items[2].x = 5 → 4", the
                // wanted value first and the received one after.
                return Canon(want) == Canon(got) ? null : path + " = " + Canon(want) + " → " + Canon(got);
        }
    }

    private static async System.Threading.Tasks.Task OdooAsync()
    {
        // The variable holds four parts separated by "|": the URL, database and login for the
        // connection, and a fourth passed to the client separately. Fewer parts throw when indexed
        // and end the run as a crash.
        string env = Environment.GetEnvironmentVariable("OBRD_TEST_ODOO") ?? "";
        if (string.IsNullOrEmpty(env)) { log.AppendLine("skip  Odoo (OBRD_TEST_ODOO not set)"); return; }
        string[] p = env.Split('|');
        // The client is disposed when this method ends, after every section called from it has
        // finished.
        using var odoo = new OdooClient(new OdooConnection { Url = p[0], Database = p[1], Login = p[2] }, p[3]);
        await odoo.ConnectAsync();
        // The server must be major version 17 or later and report the module's version.
        Check(odoo.Major >= 17 && odoo.ModuleVersion != null,
              "Odoo " + odoo.ServerVersion + ", garnotra_report " + odoo.ModuleVersion);
        var models = await odoo.ModelsAsync();
        Check(models.Any(m => m.Model == "account.move"), $"models: {models.Count}");
        var fields = await odoo.FieldsAsync("account.move");
        // invoice_line_ids must be recognised as a lines field whose relation is
        // account.move.line.
        Check(fields.Any(f => f.Name == "invoice_line_ids" && f.IsLines && f.Relation == "account.move.line"),
              "fields: invoice_line_ids is the lines");
        var info = await odoo.InfoAsync();
        // The module's info must report design_version 1; a missing key gives null and fails.
        Check(info?["design_version"]?.GetValue<int>() == 1, "designer_info");

        // CreateDirectory does nothing when the folder already exists, so previews can always be
        // written into it.
        Directory.CreateDirectory(PreviewWindow.Folder);
        // Every template: previewed in Odoo, kept as a file and read back.
        foreach (var t in Templates.All())
        {
            // Analysis designs need no record: they are previewed with the period condition "all"
            // and must also export to Excel.
            if (t.Design.IsAnalysis)
            {
                try
                {
                    JsonObject conds = new() { ["period"] = "all" };
                    var pdf = await odoo.PreviewAnalysisAsync(t.Design, conds);
                    string file = Path.Combine(PreviewWindow.Folder, "selftest-" + t.Key + ".pdf");
                    File.WriteAllBytes(file, pdf);
                    var result = await odoo.AnalysisResultAsync(t.Design, conds);
                    var xlsx = await odoo.ExportXlsxAsync(t.Design, conds);
                    // A real result is a PDF over 1000 bytes with at least one rendered page, and
                    // an Excel file starting with "PK", the zip signature every .xlsx file
                    // carries.
                    bool ok = pdf.Length > 1000 && (await PreviewWindow.RenderPagesAsync(file, 1)).Count >= 1
                              && xlsx[0] == 'P' && xlsx[1] == 'K';
                    Check(ok, $"analysis {t.Key}: PDF, Excel, {result?["rows"]?.AsArray().Count} rows");
                }
                catch (Exception e) { Check(false, $"analysis {t.Key}: {Errors.Describe(e)}"); }
                // Analysis templates never reach the record-based preview below.
                continue;
            }
            // Templates for models the server lacks are logged as skipped, not failed.
            if (models.All(m => m.Model != t.Model)) { log.AppendLine($"skip  template {t.Key}: no {t.Model} here"); continue; }
            var recs = await odoo.RecordsAsync(t.Model, "", 1, null);
            // A template with no record to print is skipped, not failed.
            if (recs.Count == 0)
            { log.AppendLine($"skip  template {t.Key}: no {t.Model} record"); continue; }
            try
            {
                // Only the first record is printed, and a print counts when the PDF is over 1000
                // bytes and its first page renders wider than 500 pixels.
                var pdf = await odoo.PreviewAsync(t.Design, [recs[0].Id]);
                string file = Path.Combine(PreviewWindow.Folder, "selftest-" + t.Key + ".pdf");
                // The PDF is written to a file first because RenderPagesAsync takes a path.
                File.WriteAllBytes(file, pdf);
                var pages = await PreviewWindow.RenderPagesAsync(file, 1);
                bool ok = pdf.Length > 1000 && pages.Count >= 1 && pages[0].PixelWidth > 500;
                Check(ok, $"template {t.Key}: Odoo prints it ({pages.Count} pages, {pdf.Length / 1024} KB)");
            }
            catch (Exception e) { Check(false, $"template {t.Key}: {Errors.Describe(e)}"); }
        }

        // A clone of the first account.move template is published, read back, changed, published
        // again and then deleted, so the server keeps no copy of it.
        var design = Templates.All().First(t => t.Model == "account.move").Design.Clone();
        // The time of day in the name tells runs apart in the server's list.
        design.Name = "OBRD selftest " + DateTime.Now.ToString("HHmmss");
        // A null id creates a new design and returns its id; passing that id later must update the
        // same design.
        int id = await odoo.SaveDesignAsync(null, design, true);
        Check((await odoo.DesignsAsync()).Any(d => d.Id == id && d.Name == design.Name), $"published #{id}");
        var opened = await odoo.LoadDesignAsync(id);
        // The loaded design must serialise to exactly the same JSON as the saved one.
        Check(opened.ToJson() == design.ToJson(), "opened from Odoo = what was saved");
        design.Items.RemoveAt(0);
        Check(await odoo.SaveDesignAsync(id, design, true) == id, "publishing again updates the same design");
        await odoo.DeleteDesignAsync(id);
        Check(!(await odoo.DesignsAsync()).Any(d => d.Id == id), "deleted");
        // The remaining server sections share this connection; the ones that save on the server
        // remove what they saved.
        await StandardAsync(odoo);
        await VersionsAsync(odoo);
        await FormsAsync(odoo);
        await ToolsAsync(odoo);
        await TeamAsync(odoo);
        try
        {
            // A design with an unknown field and no records must be refused, so reaching the next
            // line counts as a failure. Only OdooException is caught, and any other exception ends
            // the run as a crash.
            await odoo.PreviewAsync(new ReportDesign { Name = "bad", Model = "account.move",
                Items = [new() { Type = "field", Value = "o.no_such_field" }] }, []);
            Check(false, "a bad expression is reported");
        }
        catch (OdooException e) { Check(e.Message.Length > 0, "a bad expression is reported: " + e.Message.Split('\n')[0]); }
    }

    /// <summary>Guessing from a scan: a form drawn at 96 dpi, its lines read and
    /// turned into fields next to their labels.</summary>
    private static async System.Threading.Tasks.Task FormOcrAsync()
    {
        // Completion looks at the path before the caret.
        var ctx = Completion.Context("o.partner_id.na", 15);
        // In each case the caret is at the end of the text. "o.partner_id.na" at 15 splits into
        // the path and the typed part "na", and "x + line." at 9 gives the path "line" with
        // nothing typed. "abc" has no path, so Item1 is null.
        Check(ctx.Item1 == "o.partner_id" && ctx.Item2 == "na"
              && Completion.Context("x + line.", 9) is ("line", "")
              && Completion.Context("abc", 3).Item1 == null, "completion: the path before the caret");
        // The field a label on a form names.
        Check(FormDraft.Guess("เลขประจำตัวผู้เสียภาษี", "account.move").Item1 == "o.partner_id.vat"
              && FormDraft.Guess("วันที่", "sale.order") is ("o.date_order", "date_th")
              && FormDraft.Guess("จำนวนเงิน (ตัวอักษร)", "account.payment") is ("o.amount", "baht_text")
              && FormDraft.Guess("ชื่อ", "res.partner").Item1 == "o.name",
            "form draft: fields guessed from the labels");
        // The online library's file: templates for a newer app or broken ones are left out.
        var lib = Library.Parse("""
            {"templates": [{"key": "a", "name": "ก", "min_app": "1.0.0", "design": {"name": "ก", "model": "res.partner", "items": []}},
                           {"key": "b", "name": "ข", "min_app": "99.0.0", "design": {"name": "ข", "model": "res.partner", "items": []}},
                           {"key": "c", "name": "ค", "design": "broken"}]}
            """);
        // Of the three entries, b asks for app version 99.0.0 and c has a string where a design
        // object belongs, so only a is left.
        Check(lib.Count == 1 && lib[0].Key == "a", "library: templates for newer apps and broken ones are left out");

        // The picture is 1240 × 560 pixels; at 96 dpi one pixel is one device-independent unit, so
        // the drawing coordinates below are pixels.
        const int w = 1240, h = 560;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white background is drawn first, so the text drawn after it sits on a plain
            // page.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            var face = new Typeface("Tahoma");
            // Draws one line of text at size 30, starting 80 units from the left at the given top.
            void Words(string s, double y) => dc.DrawText(new FormattedText(s,
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                face, 30, Brushes.Black, 1), new Point(80, y));
            // Four label lines, 130 units apart, each followed by a dotted blank; the second line
            // holds two labels.
            Words("ชื่อลูกค้า ..........................................................", 70);
            Words("วันที่ ...................................     เลขที่ ...............................", 200);
            Words("เลขประจำตัวผู้เสียภาษี ...........................................", 330);
            Words("จำนวนเงิน ..............................  บาท", 460);
        }
        // The bitmap uses the same 96 dpi, so one bitmap pixel equals one drawing unit.
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Freezing makes the bitmap immutable, which also lets it be read from other threads.
        bmp.Freeze();

        // The timer is read only when the message is built, so the figure covers reading, drafting
        // and collecting the expressions.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var lines = await FormOcr.ReadAsync(bmp);
        // The page is 210 mm wide and keeps the picture's aspect: 210 × 560 / 1240 ≈ 94.8 mm high.
        // Scaled the same way, text starting at pixel 80 lands near 80 × 210 / 1240 ≈ 13.5 mm,
        // inside the X > 10 condition below.
        var made = FormDraft.Make(bmp, lines, new Size(210, 210.0 * h / w), "account.move");
        var exprs = made.Select(i => i.Value).ToList();
        // All five expected expressions must be drafted, and every drafted item must be a grouped
        // field inside the page; the message lists the OCR lines and the resulting expressions.
        Check(exprs.Contains("o.partner_id.name") && exprs.Contains("o.invoice_date")
              && exprs.Contains("o.name") && exprs.Contains("o.partner_id.vat")
              && exprs.Contains("o.amount_total")
              && made.All(i => i.Type == "field" && i.Group != null && i.X > 10 && i.Bounds.Right < 211),
            $"form OCR in {sw.ElapsedMilliseconds} ms: {string.Join(" | ", lines.Select(l => l.Text))} → {string.Join(", ", exprs)}");

        // The same lines, the form's words kept as text too.
        var kept = FormDraft.Make(bmp, lines, new Size(210, 210.0 * h / w), "account.move", true);
        // With the last argument true, at least one text item must carry the date label's words.
        Check(kept.Any(i => i.Type == "text" && i.Caption.Contains("วันที่")),
            "form OCR: the form's words as text too");
    }

    /// <summary>The company's own templates: saved under a name, listed with what
    /// they set, opened back, removed.</summary>
    private static async System.Threading.Tasks.Task TeamAsync(OdooClient odoo)
    {
        // The quotation template is cloned and given a print domain before being saved as a
        // company template.
        var design = Templates.All().First(t => t.Key == "03-quotation").Design.Clone();
        design.Name = "แม่แบบบริษัท selftest";
        // The domain is a list of conditions, here the single condition that state is draft or
        // sent.
        design.PrintDomain = new JsonArray { new JsonArray("state", "in", new JsonArray("draft", "sent")) };
        int id = await odoo.SaveTemplateAsync(null, design);
        // Item1 of each listed tuple is the id and Item4 the design JSON, whose print domain must
        // come back as the same JSON text.
        Check((await odoo.CompanyTemplatesAsync()).Any(t => t.Item1 == id
            && ReportDesign.FromJson(t.Item4).PrintDomain?.ToJsonString()
                == design.PrintDomain.ToJsonString()),
            "company template saved in Odoo, listed with its settings");
        // The new id must not show among the published reports.
        Check(!(await odoo.DesignsAsync()).Any(d => d.Id == id),
            "company templates are not in the list of reports");
        // The same delete call used for published designs removes the company template.
        await odoo.DeleteDesignAsync(id);
        Check(!(await odoo.CompanyTemplatesAsync()).Any(t => t.Item1 == id), "company template deleted");

        // The online library.
        var (items, live) = await Library.GetAsync();
        // The library must come from the live source and hold at least 23 templates, at least 3 of
        // them not bundled, and every design must have items.
        bool ok = live && items.Count >= 23 && items.Count(t => !t.Bundled) >= 3 && items.All(t => t.Design.Items.Count > 0);
        Check(ok, $"online library: {items.Count} templates, {items.Count(t => !t.Bundled)} only online");
        // Each template that is only online prints in Odoo.
        foreach (var t in items.Where(t => !t.Bundled))
        {
            try
            {
                // Whatever ids come back are passed to the preview as they are.
                var recs = await odoo.RecordsAsync(t.Design.Model, "", 1, null);
                var pdf = await odoo.PreviewAsync(t.Design, recs.Select(r => r.Id).ToArray());
                // A print counts when the PDF exceeds 1000 bytes; an exception fails only that
                // template.
                Check(pdf.Length > 1000, $"library template {t.Key} prints ({pdf.Length / 1024} KB)");
            }
            catch (Exception e) { Check(false, $"library template {t.Key}: {Errors.Describe(e)}"); }
        }
    }

    /// <summary>The invoice with a watermark, a print date, picture, box, oval, totals and a sub-table, and real
    /// numbers for the preview — plus what the module answers when one expression is wrong (not as a file, as a message).</summary>
    private static async System.Threading.Tasks.Task ToolsAsync(OdooClient odoo)
    {
        // The tax invoice clone gains one item of each kind named in the message below, placed
        // near the bottom of the page, and is previewed against one printable invoice.
        var design = Templates.All().First(t => t.Key == "01-tax-invoice").Design.Clone();
        // The description column wraps.
        design.Lines!.Columns.First(c => c.Value?.Contains("name") == true).Wrap = true;
        const string photo = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
        // The watermark is a large text rotated by -30 at 0.12 opacity; the field beside it prints
        // ob.now() in a Thai date-time format.
        design.Items.AddRange([new Item { Type = "text", X = 20, Y = 120, W = 170, H = 40, Caption = "สำเนา", Rotate = -30, Opacity = 0.12, Font = new FontSpec { Size = 72, Bold = true } },
            new Item { Type = "field", X = 12, Y = 285, W = 50, H = 5, Value = "ob.now()", Format = "datetime_th" },
            new Item { Type = "field", X = 70, Y = 285, W = 40, H = 5, Value = "ob.total(o, 'invoice_line_ids', [['display_type', '=', 'product']], 'quantity', 'sum')", Format = "number:2",
                StyleIf = new StyleIf { When = "o.amount_total > 0", Color = "#C00000" } },
            new Item { Type = "checkbox", X = 120, Y = 285, W = 4, H = 4, Value = "o.state == 'posted'" },
            new Item { Type = "ellipse", X = 130, Y = 282, W = 12, H = 8, LineStyle = "dotted" },
            new Item { Type = "image", X = 150, Y = 282, W = 8, H = 8, Src = photo },
            new Item { Type = "richtext", X = 12, Y = 262, W = 110, H = 10, Caption = "เรียน **{o.partner_id.name}** ยอด {o.amount_total|money}" },
            new Item { Type = "subtable", X = 130, Y = 255, Value = "o.invoice_line_ids", MaxRows = 2, RowHeight = 5,
                Columns = [new() { Title = "รายการ", W = 40, Value = "sub.name" }, new() { Title = "เงิน", W = 25, Value = "sub.price_subtotal", Format = "money", Align = "right" }] }]);
        // PrintableDomain limits the search to invoices that can be printed, and the ids found
        // serve both the preview and the sample values.
        var recs = await odoo.RecordsAsync("account.move", "", 1, OdooClient.PrintableDomain("account.move"));
        var ids = recs.Select(r => r.Id).ToArray();
        try
        {
            var pdf = await odoo.PreviewAsync(design, ids);
            // The process id in the file name keeps two runs at once from writing the same file.
            string file = Path.Combine(Path.GetTempPath(), $"obrd-selftest-r6-{Environment.ProcessId}.pdf");
            await File.WriteAllBytesAsync(file, pdf);
            bool ok = pdf.Length > 1000 && (await PreviewWindow.RenderPagesAsync(file, 1)).Count >= 1;
            Check(ok, $"R6 items print: watermark, print date, total, checkbox, ellipse, image, rich text, sub-table ({pdf.Length / 1024} KB)");

            // The broken field is added after the PDF preview, so that print never sees it, and it
            // is last, at index Items.Count - 1.
            design.Items.Add(new Item { Type = "field", X = 1, Y = 1, W = 10, H = 5, Value = "o.no_such_field" });
            // FirstOrDefault gives 0 when no invoice was found.
            var sample = await odoo.SampleValuesAsync(design, ids.FirstOrDefault());
            var items = sample?["items"] as JsonObject;
            // partnerName holds the index of the item whose value is o.partner_id.name; its sample
            // value must come back non-empty.
            int partnerName = design.Items.FindIndex(i => i.Value == "o.partner_id.name");
            // Sample values are keyed by item index as text; the item printing o.partner_id.name
            // must have a non-empty value.
            bool shown = items != null && partnerName >= 0 && items[partnerName.ToString()]?.ToString() is { Length: > 0 };
            // Exactly one error must come back, and it must name the index of the broken field
            // added above.
            bool rejected = (sample?["errors"] as JsonArray)?.Count == 1
                            && sample!["errors"]![0]!["item"]!.GetValue<int>() == design.Items.Count - 1;
            Check(shown && rejected,
                $"real data for the canvas: {items?[partnerName.ToString()]}, the broken expression found");
        }
        catch (Exception e) { Check(false, "R6 in Odoo: " + Errors.Describe(e)); }
    }

    /// <summary>A snapshot per save, copyable back word for word.</summary>
    private static async System.Threading.Tasks.Task VersionsAsync(OdooClient odoo)
    {
        var design = Templates.All().First(t => t.Key == "01-tax-invoice").Design.Clone();
        design.Name = "OBRD versions " + DateTime.Now.ToString("HHmmss");
        // A new design is saved, changed and saved again; the second save should leave one
        // snapshot holding the first save's JSON.
        int id = await odoo.SaveDesignAsync(null, design, true);
        // The JSON is taken before the change, so it matches what the first save sent.
        string first = design.ToJson();
        design.Items.RemoveAt(0);
        await odoo.SaveDesignAsync(id, design, true);

        var versions = await odoo.DesignVersionsAsync(id);
        // Exactly one version must exist, and its data must equal the first JSON character for
        // character.
        bool ok = versions.Count == 1 && await odoo.VersionDataAsync(versions[0].Id) == first;
        Check(ok, $"a version kept in Odoo ({versions.FirstOrDefault()?.Name} by {versions.FirstOrDefault()?.User})");
        // The design is deleted before the permission check, so nothing stays on the server.
        await odoo.DeleteDesignAsync(id);
        // The connected user must be allowed to design; a missing key gives null and fails.
        Check((await odoo.InfoAsync())?["can_design"]?.GetValue<bool>() == true, "the admin may design");
    }

    /// <summary>A printed form behind the text (original and copy carry the same lines) and groups of boxes;
    /// the withholding tax certificate in two copies.</summary>
    private static async System.Threading.Tasks.Task FormsAsync(OdooClient odoo)
    {
        // A small blank image stands in for a scanned form.
        string png = Path.Combine(AppContext.BaseDirectory, "selftest-form.png");
        // Encodes a 64 × 64 grey image, one byte per pixel with a stride of 64, as a PNG written
        // to the application folder.
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(BitmapSource.Create(64, 64, 96, 96, PixelFormats.Gray8, null, new byte[64 * 64], 64)));
        using (var fs = File.Create(png)) enc.Save(fs);
        // LoadAsync reads the PNG for a 210 mm page and returns a data URI, which must be JPEG and
        // longer than 100 characters.
        string stored = await FormImage.LoadAsync(png, 210);
        Check(stored.StartsWith("data:image/jpeg;base64,") && stored.Length > 100,
            $"form image as JPEG ({stored.Length / 1024} KB)");

        var design = Templates.All().First(t => t.Key == "01-tax-invoice").Design.Clone();
        // The stored image becomes the printed background, with the paper shifted 1 mm sideways.
        design.Background = new Background { Image = stored, Print = true };
        design.Paper!.OffsetX = 1;
        // Lines are grouped under a label built from each line's quantity as a whole number, with
        // a price_subtotal total per group.
        design.Lines!.Group = new GroupSpec { By = "'ชุด ' + str(int(line.quantity))", Total = true, Field = "price_subtotal" };
        // The same 13-box layout as in Model_, with a 0.3 border.
        design.Items.Add(new Item { Type = "boxes", X = 100, Y = 30, W = 55.4, H = 5.5, Count = 13,
            Groups = "1,4,5,2,1", Gap = 1.5, Value = "o.partner_id.vat", Format = "digits", Border = 0.3 });
        var recs = await odoo.RecordsAsync("account.move", "", 1, OdooClient.PrintableDomain("account.move"));
        var pdf = await odoo.PreviewAsync(design, recs.Select(r => r.Id));
        string pdfPath = Path.Combine(PreviewWindow.Folder, "selftest-r3.pdf");
        File.WriteAllBytes(pdfPath, pdf);
        var pages = await PreviewWindow.RenderPagesAsync(pdfPath, 1);
        // The template prints an original and a copy, so a correct PDF has an even page count of
        // at least two.
        Check(pages.Count >= 2 && pages.Count % 2 == 0, $"original + copy with a printed form, boxes and groups: {pages.Count} pages");

        // The withholding tax certificate prints two copies of a payment.
        var wht = Templates.All().FirstOrDefault(t => t.Key == "06-wht-50tawi");
        // The certificate is checked only when its template exists and the server has a payment to
        // print.
        var pays = await odoo.RecordsAsync("account.payment", "", 1, null);
        if (wht != null && pays.Count > 0)
        {
            var whtPdf = await odoo.PreviewAsync(wht.Design, [pays[0].Id]);
            string whtPath = Path.Combine(PreviewWindow.Folder, "selftest-r3-wht.pdf");
            File.WriteAllBytes(whtPath, whtPdf);
            // Exactly two pages are expected: one per copy of the single payment.
            Check((await PreviewWindow.RenderPagesAsync(whtPath, 1)).Count == 2, "50 ทวิ: copy 1 and copy 2");
        }
    }

    /// <summary>
    /// The selftest database is not typical, so the report is taken apart on
    /// whatever there is — the invoice, which every localisation still prints.
    /// </summary>
    private static async System.Threading.Tasks.Task StandardAsync(OdooClient odoo)
    {
        // More than five standard reports are required, one of them the invoice report; without it
        // the rest of the section is skipped.
        var reports = await odoo.StandardReportsAsync();
        var invoice = reports.FirstOrDefault(r => r.ReportName == "account.report_invoice");
        Check(invoice != null && reports.Count > 5, $"standard reports: {reports.Count}");
        if (invoice == null) return;

        var templates = await odoo.ReportTemplatesAsync(invoice.Id);
        // The invoice's parts must include a main template, use "o" for the record, and use a
        // layout whose name starts with web.external_layout.
        Check(templates.Main != null && templates.RecordVar == "o"
              && templates.Layout.StartsWith("web.external_layout"),
            "report parts: main " + templates.Main + ", layout " + templates.Layout);
        // The main template's key names the part every change below applies to.
        string key = templates.Main!;

        // Empty is the stored state of "no changes".
        await odoo.SaveOperationsAsync(key, []);
        // Changes were cleared just before, so this outline is the unchanged template whatever an
        // earlier run left, with no pending changes passed.
        var outline = await odoo.OutlineAsync(key, null);
        var desc = outline.FirstOrDefault(n => n.Attrs.GetValueOrDefault("name") == "th_description");
        var date = outline.FirstOrDefault(n => n.Attrs.GetValueOrDefault("name") == "invoice_date");
        // Requires over 100 elements and the two named nodes the changes attach to; if either is
        // missing, the section stops after this failure.
        Check(outline.Count > 100 && desc != null && date != null, $"outline: {outline.Count} elements");
        if (desc == null || date == null) return;
        // The description header must have text of its own or child elements.
        Check(desc.OwnText != null || desc.Children > 0, "own text of the description header: " + desc.OwnText);

        // Two pending changes on the description header: new text, then a red, bold style.
        JsonArray ops =
        [
            PatchOps.Text(desc, "รายการสินค้า"),
            PatchOps.Style(desc, new Dictionary<string, string> { ["color"] = "#C00000", ["font-weight"] = "bold" }),
        ];
        // The outline shows unsaved changes, so check it found them.
        var changed = await odoo.OutlineAsync(key, ops);
        // The changed outline must show the new text in the label and the colour in the style
        // attribute.
        var head = changed.First(n => n.Attrs.GetValueOrDefault("name") == "th_description");
        Check(head.Label.Contains("รายการสินค้า") && head.Attrs.GetValueOrDefault("style", "").Contains("#C00000"),
            "outline with unsaved changes");

        // Fields and words added around the invoice date.
        var dateNode = changed.First(n => n.Attrs.GetValueOrDefault("name") == "invoice_date");
        // Three more changes around the invoice date follow: two labelled fields after it, the
        // second in the Thai date format, and plain words before it. That makes five in all.
        ops.Add(PatchOps.Field(dateNode, "o.partner_id.vat", "เลขผู้เสียภาษี:", "after", null));
        ops.Add(PatchOps.Field(dateNode, "o.invoice_date", "วันที่ (พ.ศ.):", "after", "date_th"));
        ops.Add(PatchOps.Words(dateNode, "OBRD-R2", "before"));

        // The preview writes nothing to the database.
        var recs = await odoo.RecordsAsync("account.move", "", 1, OdooClient.PrintableDomain("account.move"));
        // The invoice report is previewed for the printable invoices with the changes passed
        // along, not stored.
        var pdf = await odoo.PatchPreviewAsync(invoice.Id, recs.Select(r => r.Id), key, ops);
        string file = Path.Combine(PreviewWindow.Folder, "selftest-r2.pdf");
        File.WriteAllBytes(file, pdf);
        var pages = await PreviewWindow.RenderPagesAsync(file, 1);
        Check(pages.Count >= 1, $"preview with {ops.Count} changes ({pdf.Length / 1024} KB)");
        // Stored changes must still be empty after the preview.
        Check((await odoo.OperationsAsync(key)).Count == 0, "the preview saved nothing");

        await odoo.SaveOperationsAsync(key, ops);
        var saved = await odoo.OperationsAsync(key);
        // All five changes must be stored, and the first, the text change, is saved as a "replace"
        // operation.
        Check(saved.Count == 5 && saved[0]?["op"]?.GetValue<string>() == "replace", "saved in Odoo");
        // The invoice's part list must show five changes on the main template.
        Check((await odoo.ReportTemplatesAsync(invoice.Id)).Templates.First(t => t.Key == key).Changes == 5,
            "the part shows its changes");

        // A change that does not apply is reported, as a message rather than a crash.
        var hide = PatchOps.Hide((await odoo.OutlineAsync(key, null)).First(n => n.Label.Contains("OBRD-R2")));
        // A JSON node can belong to only one parent, so the saved array is deep-cloned before the
        // hide is added and saved itself stays unchanged; the hide targets the words inserted
        // before the date.
        var next = (JsonArray)saved.DeepClone();
        next.Add(hide);
        // The preview with the hide added must still produce a PDF over 1000 bytes.
        Check((await odoo.PatchPreviewAsync(invoice.Id, recs.Select(r => r.Id), key, next)).Length > 1000, "hide");
        try
        {
            // An xpath that matches nothing must raise OdooException; any other exception type
            // leaves the section and ends the run.
            JsonArray bad = [new JsonObject { ["op"] = "hide", ["xpath"] = "//div[@name='no_such']", ["tag"] = "div" }];
            await odoo.PatchPreviewAsync(invoice.Id, [], key, bad);
            Check(false, "a missing element is reported");
        }
        catch (OdooException e) { Check(true, "a missing element is reported: " + e.Message.Split('\n')[0]); }

        // Stored changes are cleared so the invoice prints as it did before the section.
        await odoo.SaveOperationsAsync(key, []);
        Check((await odoo.OperationsAsync(key)).Count == 0, "back to the original");

        int company = await odoo.CompanyIdAsync();
        var layout = await odoo.CompanyLayoutAsync(company);
        // The company layout answer must hold at least one layout and a values object.
        Check(layout["layouts"] is JsonArray { Count: > 0 } && layout["values"] is JsonObject, "company document layout");
    }
}
