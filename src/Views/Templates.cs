/*
 * Gathers report templates from two places and returns them in one list. Designs embedded in the
 * assembly under a fixed name prefix come first, followed by user-saved .obrd files from a
 * per-user folder, and each group is sorted by name. SaveMine writes into that same folder, so a
 * saved design appears in the next All() call with a "my:" key and a star-prefixed title. The
 * class also lists the embedded per-version module zips and builds two starter designs in code.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalroRio.Model;

namespace GalroRio.Views;

/// <summary>
/// Template เปล่าที่ฝังมากับแอป แต่ละไฟล์คือ
/// designer ที่จะเปิดให้ผู้ใช้แก้ต่อได้เลย แล้วสั่งรีพอร์ตเองได้ที่เมนู พิมพ์ อีเมล และคัดแนบ
/// </summary>
internal static class Templates
{
    /// <summary>
    /// Key separates the sources: embedded templates use the bare resource suffix, and saved ones
    /// use "my:" plus the file name, so the two cannot collide.
    /// </summary>
    public sealed record Template(string Key, string Title, string Model, ReportDesign Design);

    /// <summary>ฝังมากับแอป ไฟล์ใหม่ใต้ Templates/ จะเข้ารายการเองโดยไม่ต้องแก้โค้ด</summary>
    public static List<Template> All()
    {
        var asm = Assembly.GetExecutingAssembly();
        var items = new List<Template>();
        // Sorting the resource names keeps the list order the same from one run to the next.
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith(TemplatePrefix)).Order())
        {
            using var s = asm.GetManifestResourceStream(name)!;
            using var r = new StreamReader(s);
            var design = ReportDesign.FromJson(r.ReadToEnd());
            // The key is the resource name with the prefix and the last five characters removed,
            // which fits an extension like ".obrd" or ".json". Example:
            // "GalroRio.Templates.invoice.obrd" gives "invoice".
            items.Add(new Template(name[TemplatePrefix.Length..^5], L.T(design.Name), design.Model, design));
        }
        // A missing folder yields no user templates instead of an error, because an empty array
        // replaces the file listing.
        foreach (var f in Directory.Exists(MineFolder) ? Directory.GetFiles(MineFolder, "*.obrd").Order().ToArray() : [])
        {
            try
            {
                var design = ReportDesign.FromJson(File.ReadAllText(f));
                items.Add(new Template("my:" + Path.GetFileNameWithoutExtension(f), "★ " + design.Name, design.Model, design));
            }
            catch (Exception ex) { Log.Error("template " + f, ex); }
        }
        return items;
    }

    /// <summary>
    /// All both filters on this prefix and strips it from the key, so an embedded template is
    /// listed only if its resource name starts with it.
    /// </summary>
    internal const string TemplatePrefix = "GalroRio.Templates.";

    /// <summary>เทมเพลตของฉัน (ผู้ใช้บันทึกไว้)</summary>
    public static string MineFolder => Paths.Of("templates");

    /// <summary>
    /// Returns the full path that was written, which lives inside MineFolder.
    /// </summary>
    public static string SaveMine(ReportDesign design)
    {
        // CreateDirectory does nothing if the folder already exists, so the first save on a fresh
        // profile still works.
        Directory.CreateDirectory(MineFolder);
        // Each character not allowed in file names becomes '_'. For example, "A/B" gives "A_B",
        // and an empty name falls back to "template". Two designs whose cleaned names match map to
        // the same path, so the later save replaces the earlier file.
        var safe = string.Concat((design.Name.Length > 0 ? design.Name : "template")
                                 .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var path = Path.Combine(MineFolder, safe + ".obrd");
        Paths.WriteAtomic(path, design.ToJson());
        return path;
    }

    /// <summary>เวอร์ชัน Odoo ที่มาโมดูลฝัง (garnotra_report-{เวอร์ชัน}.zip)</summary>
    public static IEnumerable<int> ModuleVersions()
    {
        const string prefix = "GalroRio.Modules.garnotra_report-";
        // The version is the text between the prefix and the four-character ".zip" suffix, so
        // "...garnotra_report-17.zip" gives 17. Names that do not parse become 0 and are then
        // filtered out.
        return Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith(prefix))
            .Select(n => int.TryParse(n[prefix.Length..^4], out var v) ? v : 0)
            .Where(v => v > 0).Order();
    }

    /// <summary>
    /// The version passed in should come from ModuleVersions, because only those numbers have a
    /// matching embedded zip.
    /// </summary>
    public static Stream Module(int odooVersion) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream($"GalroRio.Modules.garnotra_report-{odooVersion}.zip")!;

    /// <summary>Template แบบสรุป เริ่มใหม่ แล้วไปตั้งค่า model/กลุ่ม/measure ต่อในตัวออกแบบ</summary>
    public static ReportDesign BlankAnalysis() =>
        new()
        {
            Name = L.T("รายงานสรุปใหม่"),
            Kind = "analysis",
            Model = "garnotra.report.run",
            Analysis = new AnalysisSpec
            {
                Model = "account.move",
                Domain = new JsonArray { new JsonArray("move_type", "=", "out_invoice"),
                                          new JsonArray("state", "=", "posted") },
                DateField = "invoice_date",
                PartnerField = "partner_id",
                Params = ["dates", "partners"],
                Period = "this_month",
                Rows = new AnalysisGroup { Field = "partner_id", Title = L.T("ลูกค้า") },
                Measures =
                [
                    new Measure { Field = "amount_total_signed", Label = L.T("ยอดขาย"), Format = "money" },
                    new Measure { Field = "__count", Label = L.T("จำนวนใบ"), Format = "number:0" },
                ],
            },
            Items =
            [
                new Item { Type = "text", X = 12, Y = 12, W = 186, H = 9, Caption = L.T("รายงานสรุปใหม่"), Font = new FontSpec { Size = 16, Bold = true } },
                new Item { Type = "field", X = 12, Y = 21, W = 186, H = 6, Value = "'ช่วงเวลา: ' + o.period_text", Font = new FontSpec { Size = 9.5 } },
                new Item { Type = "chart", X = 12, Y = 30, W = 186, H = 60, ChartType = "bar", Measure = 0, Pages = "first" },
                new Item { Type = "atable", X = 12, Y = 95, LabelWidth = 100, ColWidth = 40, RowHeight = 6.5, PerPage = 25, Font = new FontSpec { Size = 9 } },
            ],
        };

    /// <summary>
    /// Starter design for any model with two items: a bold field bound to o.display_name at the top
    /// left, and a right-aligned page item near the bottom (Y = 285) whose caption holds two
    /// placeholders.
    /// </summary>
    public static ReportDesign Blank(string model) =>
        new()
        {
            Name = L.T("รายงานใหม่"),
            Model = model,
            Items =
            [
                new Item { Type = "field", X = 12, Y = 12, W = 120, H = 8, Value = "o.display_name", Font = new FontSpec { Size = 14, Bold = true } },
                new Item { Type = "page", X = 150, Y = 285, W = 48, H = 5, Caption = L.T("หน้า {0} / {1}"), Font = new FontSpec { Size = 8, Align = "right" } },
            ],
        };
}
