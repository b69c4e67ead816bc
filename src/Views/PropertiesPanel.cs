/*
 * Builds the property editors beside the page in code. Show clears the body and lays out editors
 * for the design, for several items, for the lines table or for one item, depending on what is
 * selected. Every editor is made by the Add helpers, which place controls into the current target
 * panel and send each change through Do. Do hands the change to the Edit delegate, reruns the
 * warning checks and, when the set of editors must change, queues a rebuild through Refresh. A
 * rebuild reuses the remembered design, selection and column, and puts the focus and caret back
 * into the editor with the same automation id. Expression boxes get field completion from
 * FieldsAt, which walks a dotted path through Odoo relations with the FieldsOf delegate.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalroRio.Data;
using GalroRio.Model;

namespace GalroRio.Views;

/// <summary>
/// The right-hand panel that edits the design, the selected items, or the lines table. Show
/// rebuilds it in code for what is selected; each editor writes its setting through Edit as the
/// user types, and MainWindow then snapshots, applies and redraws the page without rebuilding the
/// panel under the user.
/// </summary>
internal sealed class PropertiesPanel : DockPanel
{
    /// <summary>
    /// The owner wires these delegates, and their defaults do nothing. Edit's default never runs
    /// the action it is given, so no edit changes the design until Edit is set. When FieldsOf
    /// returns null, completion offers no fields.
    /// </summary>
    public Action<Action> Edit = _ => { };
    public Func<string, Task<List<OdooField>>?> FieldsOf = _ => null;
    public Action<int> SelectColumn = _ => { };
    public Action<string> ArrangeItems = _ => { };
    public Action ChangeModel = () => { };
    public Action ChooseBackground = () => { };
    public Action DraftFromForm = () => { };
    public Action<Item> ChooseImage = _ => { };
    public Action<Item> BuildTotal = _ => { };
    public Func<string, Task<List<(string, string)>>> ReportsOf = _ => Task.FromResult(new List<(string, string)>());

    /// <summary>
    /// Expression errors are listed under their own heading at the top of the design view. The list
    /// is read each time the design is shown.
    /// </summary>
    public List<string> Errors { get; } = new();
    /// <summary>
    /// CanReplace has three states: null hides the replacement section, false shows only the
    /// warning, and true shows the choice. When CanFilterPrint is false, the print condition stays
    /// visible but disabled.
    /// </summary>
    public bool? CanReplace { get; set; }
    public bool? CanFilterPrint { get; set; }
    /// <summary>
    /// Pairs of company id and name. With none, the company checkboxes are left out, and an
    /// analysis design then shows no print-menu section at all.
    /// </summary>
    public List<(int, string)> Companies { get; set; } = new();

    /// <summary>
    /// Holds every editor. Show clears it and refills it, so no control outlives one build.
    /// </summary>
    readonly StackPanel body = new() { Margin = new Thickness(12, 4, 12, 20) };
    /// <summary>Where the Add helpers put their controls: the body, or the row or strip being built.</summary>
    Panel target;
    /// <summary>The editors by automation id, to give the focus back after a rebuild.</summary>
    readonly Dictionary<string, Control> byId = new();
    /// <summary>
    /// The last values given to Show, kept so that Refresh can rebuild the panel for the same
    /// thing.
    /// </summary>
    ReportDesign design = new();
    List<object> selection = new();
    /// <summary>
    /// Index of the lines-table column being edited, as chosen by the owner. A value of -1 or one
    /// out of range shows only the column list.
    /// </summary>
    int column = -1;
    /// <summary>What is shown (first selected object, count, column); picks inside it last while it stays.</summary>
    (object, int, int) shown;
    /// <summary>
    /// The picks in the sub-table column list, the analysis detail column list and the measure
    /// list, kept inside the panel. Show resets them to -1 when a different thing is shown.
    /// </summary>
    int subColumn = -1, detailColumn = -1, measure = -1;
    /// <summary>
    /// Set while the user has picked the custom print condition, so the domain box stays even
    /// before the domain differs from every preset.
    /// </summary>
    bool customPrint;
    /// <summary>
    /// The editor that FocusMain focuses. It is the name box for the design, the lines field for
    /// the table, or X for an item, unless the item type's main value box replaces X later in the
    /// build.
    /// </summary>
    Control? main;
    /// <summary>The checks that show a warning under their editors, run again after each edit.</summary>
    Action? checks;

    /// <summary>Domains are shown on one line, with Thai unescaped.</summary>
    static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Print-menu conditions offered for the design's model; the domain is stored as written here,
    /// so a design whose domain matches one shows it by name.
    /// </summary>
    static readonly (string Model, string Name, string Domain)[] PrintMenus =
    [
        ("account.move", "ใบแจ้งหนี้ขาย", "[[\"move_type\",\"=\",\"out_invoice\"]]"),
        ("account.move", "ใบลดหนี้ขาย", "[[\"move_type\",\"=\",\"out_refund\"]]"),
        ("account.move", "บิลซื้อ", "[[\"move_type\",\"=\",\"in_invoice\"]]"),
        ("account.move", "รายการบัญชี / ใบสำคัญ", "[[\"move_type\",\"=\",\"entry\"]]"),
        ("sale.order", "ใบเสนอราคา (ยังไม่ยืนยัน)", "[[\"state\",\"in\",[\"draft\",\"sent\"]]]"),
        ("sale.order", "ใบสั่งขายที่ยืนยันแล้ว", "[[\"state\",\"=\",\"sale\"]]"),
        ("stock.picking", "ใบรับสินค้า", "[[\"picking_type_code\",\"=\",\"incoming\"]]"),
        ("account.payment", "จ่ายเงิน", "[[\"payment_type\",\"=\",\"outbound\"]]"),
        ("account.payment", "รับเงิน", "[[\"payment_type\",\"=\",\"inbound\"]]"),
    ];

    /// <summary>Standard label sheets: columns × rows of labels, width × height in mm, on A4.</summary>
    static readonly (string Name, int Columns, int Rows, double W, double H)[] LabelSheets =
    [
        ("A4 3 × 8 (70 × 37 มม.)", 3, 8, 70, 37), ("A4 3 × 7 (70 × 42.3 มม.)", 3, 7, 70, 42.3),
        ("A4 2 × 7 (99.1 × 38.1 มม.)", 2, 7, 99.1, 38.1), ("A4 2 × 8 (105 × 37 มม.)", 2, 8, 105, 37),
        ("A4 4 × 10 (48.5 × 25.4 มม.)", 4, 10, 48.5, 25.4),
    ];

    public PropertiesPanel()
    {
        // The helpers add to target, so it starts at the body and is restored after each nested
        // build.
        target = body;
        // Horizontal scrolling is off, so wrapping labels and hints take the panel's width instead
        // of growing sideways.
        var scroll = new ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        AutomationProperties.SetAutomationId(scroll, "Properties");
        Children.Add(scroll);
    }

    public void Show(ReportDesign design, List<object> selection, int column)
    {
        // The key combines the first selected object (or the design when nothing is selected), the
        // selection size and the column. For example, picking another column of the same table
        // changes the key even though the table is unchanged.
        var key = (selection.Count > 0 ? selection[0] : design, selection.Count, column);
        // The focus goes back to the same editor only when the same thing is shown again (after an
        // edit elsewhere or new real data); a new selection leaves the focus on the canvas.
        string? focusId = null;
        int caret = 0;
        // Only a focused control inside the body counts, so focus on the canvas or elsewhere is
        // left alone.
        if (key.Equals(shown) && Keyboard.FocusedElement is Control focused && body.IsAncestorOf(focused))
        {
            focusId = AutomationProperties.GetAutomationId(focused);
            if (focused is TextBox box) caret = box.CaretIndex;
        }
        // A different key drops the picks inside lists and the custom print mode. Rebuilding the
        // same key keeps them.
        if (!key.Equals(shown)) { subColumn = detailColumn = measure = -1; customPrint = false; }
        shown = key;
        this.design = design; this.selection = selection; this.column = column;
        // The helpers refill byId during the build below, so the lookup after the build finds only
        // controls that now exist.
        body.Children.Clear(); byId.Clear();
        target = body; main = null; checks = null;
        // Nothing selected shows the design, and several selected items show the arrange buttons.
        // One table or item shows its own editors, and a single selection of any other type leaves
        // the panel empty.
        if (selection.Count == 0) ShowDesign(design);
        else if (selection.Count > 1) ShowMany();
        else if (selection[0] is LinesTable table) ShowLines(table);
        else if (selection[0] is Item item) ShowItem(item);
        // Runs once after the build, so warnings such as the label overflow match the current
        // values before any edit.
        checks?.Invoke();
        if (focusId != null && byId.TryGetValue(focusId, out var again))
        {
            again.Focus();
            // The caret is clamped because the rebuilt box may hold shorter text. For example,
            // caret 12 in a 9-character box becomes 9.
            if (again is TextBox box) box.CaretIndex = Math.Min(caret, box.Text.Length);
        }
    }

    public void FocusMain()
    {
        if (main == null) return;
        main.Focus();
        // Selecting all the text lets the next keystrokes replace the value.
        if (main is TextBox box) box.SelectAll();
    }

    // ---------- the design ----------

    void ShowDesign(ReportDesign d)
    {
        AddHint(L.T("คลิกสิ่งของบนหน้ากระดาษเพื่อแก้ไข หรือลากฟิลด์จากด้านซ้ายมาวาง"));
        if (Errors.Count > 0)
        {
            AddSection(L.T("นิพจน์ที่ผิด"));
            foreach (string error in Errors) AddHint(error, Ui.Res("DangerBrush"));
        }
        AddSection(L.T("รายงาน"));
        // The name box is the main editor here. A cleared name is stored as an empty string, so
        // the design always holds a name string.
        main = AddText(L.T("ชื่อรายงาน (ชื่อเมนูพิมพ์ใน Odoo)"), d.Name, v => d.Name = v ?? "", "PropName");
        // An analysis design edits its data source instead of the print model and the file name.
        if (d.IsAnalysis) ShowAnalysis(d);
        else
        {
            Add(Ui.Label(L.T("พิมพ์จากเอกสาร (model)")));
            Into(new DockPanel(), () =>
            {
                // The button is docked right before the model text is added, so the text fills the
                // remaining width.
                DockPanel.SetDock(AddButton(L.T("เปลี่ยน"), ChangeModel, "PropChangeModel"), Dock.Right);
                Add(new TextBlock { Text = d.Model, FontFamily = Ui.Mono, VerticalAlignment = VerticalAlignment.Center });
            });
            AddText(L.T("ชื่อไฟล์ PDF (นิพจน์ Python ของ object)"), d.FileName, v => d.FileName = v, "PropFileName", expr: true);
        }
        AddPrintMenu(d);
        // Document options, copies and the background apply only to designs printed from a
        // document, not to analyses.
        if (!d.IsAnalysis) { AddDocument(d); AddCopies(d); }
        AddPaper(d);
        if (!d.IsAnalysis) AddBackground(d);

        // The snap codes are Ui.Num strings of the sizes. The current snap is therefore
        // preselected only when it is one of 0, 0.5, 1, 2, 2.5 or 5, and a code that does not
        // parse stores 0.
        AddSection(L.T("การจัดวาง"));
        // Snap and grid are the designer's own settings, not the design's; Edit redraws the page.
        AddChoice(L.T("จัดชิดเส้นตาราง (snap)"), new[] { 0, 0.5, 1, 2, 2.5, 5 }.Select(s =>
                ((string?)Ui.Num(s), s == 0 ? L.T("ไม่จัด") : L.F("{0} มม.", Ui.Num(s)))),
            Ui.Num(Settings.Current.Snap), v => { Settings.Current.Snap = Ui.ParseNumber(v ?? "") ?? 0; Settings.Save(); }, "PropSnap");
        // Settings are saved on every click. Going through Do still redraws the page.
        AddCheck(L.T("แสดงเส้นตาราง"), Settings.Current.ShowGrid, v => { Settings.Current.ShowGrid = v; Settings.Save(); }, "PropShowGrid");
        AddHint(L.T("กด Alt ค้างไว้ระหว่างลากเพื่อไม่ให้จัดชิดเส้น • ลูกศรเลื่อนทีละนิด, Shift+ลูกศรเลื่อนทีละมาก • Ctrl+หมุนล้อเมาส์เพื่อซูม"));
    }

    void AddPrintMenu(ReportDesign d)
    {
        // An analysis has no print condition or replacement, so without companies nothing here
        // applies and even the heading is skipped.
        if (d.IsAnalysis && Companies.Count == 0) return;
        AddSection(L.T("เมนูพิมพ์ใน Odoo"));
        if (!d.IsAnalysis)
        {
            // Odoo 17 cannot filter the Print menu, so the condition is shown but not editable there.
            if (CanFilterPrint == false)
                AddHint(L.T("Odoo 17 แสดงรายงานในเมนูพิมพ์ของทุกเอกสาร (เงื่อนไขใช้ได้ตั้งแต่ Odoo 18)"), Ui.Res("WarnBrush"));
            // The domain is serialised with the compact encoder and no spaces. The stored domain
            // therefore equals a preset's text exactly when it holds the same triples written the
            // same way.
            string? current = d.PrintDomain?.ToJsonString(Compact);
            var presets = PrintMenus.Where(p => p.Model == d.Model).ToList();
            // Custom is shown when the user chose it, or when a stored domain matches no preset
            // for this model. For example, an account.move design whose domain is the out_refund
            // triple selects that preset, while one with an added condition selects custom.
            bool custom = customPrint || current != null && presets.All(p => p.Domain != current);
            // The null code means no condition, so the report prints on every document of the
            // model.
            var choices = new List<(string? Code, string Name)> { (null, L.T("ทุกเอกสาร")) };
            choices.AddRange(presets.Select(p => ((string?)p.Domain, L.T(p.Name))));
            choices.Add(("custom", L.T("กำหนดเอง (domain)")));
            AddChoice(L.T("แสดงในเมนูพิมพ์ของ"), choices, custom ? "custom" : current, v =>
            {
                customPrint = v == "custom";
                // Picking custom leaves the stored domain as it is, for the domain box to edit.
                // Picking a preset parses its text back into a JSON array.
                if (!customPrint) d.PrintDomain = v == null ? null : JsonNode.Parse(v) as JsonArray;
            }, "PropPrintMenu", rebuild: true).IsEnabled = CanFilterPrint != false;
            if (custom)
                AddDomain(L.T("เงื่อนไข (domain)"), d.PrintDomain, v => d.PrintDomain = v, "PropPrintDomain").IsEnabled = CanFilterPrint != false;
        }
        if (Companies.Count > 0)
        {
            Add(Ui.Label(L.T("เฉพาะบริษัท (ไม่เลือก = ทุกบริษัท)")));
            // Each checkbox edits one id in a shared list. The id is removed first and added back
            // when ticked, which keeps ids unique. An emptied list is stored as null, meaning all
            // companies.
            foreach (var (id, name) in Companies)
                AddCheck(name, d.Companies?.Contains(id) == true, on =>
                {
                    var list = d.Companies ?? new List<int>();
                    list.Remove(id);
                    if (on) list.Add(id);
                    d.Companies = list.Count > 0 ? list : null;
                }, "PropCompany" + id);
        }
        // Replacing a standard report needs module 1.3.0; without a module nothing is said.
        if (d.IsAnalysis || CanReplace == null) return;
        AddSection(L.T("ใช้แทนรายงานมาตรฐานของ Odoo"));
        if (CanReplace == false)
        {
            AddHint(L.T("ต้องอัปเดตโมดูล garnotra_report ใน Odoo เป็น 1.3.0 ขึ้นไปก่อน จึงจะใช้แทนรายงานมาตรฐานได้"), Ui.Res("WarnBrush"));
            return;
        }
        // Until the server answers, the combo holds only the no-replacement entry and, when one is
        // set, the current report with its code as its name.
        var none = ((string?)null, L.T("ไม่แทน — เป็นรายการใหม่ในเมนูพิมพ์"));
        var replaces = AddChoice("", d.Replaces is { } r ? [none, (r, r)] : [none], d.Replaces, v => d.Replaces = v, "PropReplaces");
        AddHint(L.T("เมื่อเผยแพร่ ทุกที่ที่ Odoo พิมพ์รายงานนั้น (ปุ่มพิมพ์ อีเมลถึงลูกค้า พอร์ทัลลูกค้า) จะได้แบบนี้แทน เฉพาะเอกสารที่ตรงเงื่อนไขด้านบน — เลือก \"ไม่แทน\" แล้วเผยแพร่อีกครั้งเพื่อกลับไปใช้ของเดิม"));
        // Not awaited, so the panel is shown at once and the list fills in when the reports
        // arrive.
        _ = FillReports(replaces, d);
    }

    /// <summary>Adds the model's standard reports once Odoo answers; the chosen one gets its name.</summary>
    async Task FillReports(ComboBox combo, ReportDesign d)
    {
        // The entry already selected is the current report, so it is renamed instead of being
        // added twice. Setting its content or adding items does not change the selection, so no
        // edit is made.
        foreach (var (code, name) in await ReportsOf(d.Model))
            if (code == d.Replaces && combo.SelectedItem is ComboBoxItem chosen) chosen.Content = name;
            else combo.Items.Add(new ComboBoxItem { Content = name, Tag = code });
    }

    void AddDocument(ReportDesign d)
    {
        AddSection(L.T("รูปแบบเอกสาร"));
        // The choice rebuilds the panel because setting a language adds English fields, such as
        // the English copy names.
        AddChoice(L.T("ภาษาของเอกสาร"), [(null, L.T("ไทย")), ("en", L.T("อังกฤษ")),
                ("country", L.T("ตามประเทศของลูกค้า (ต่างประเทศ = อังกฤษ)")), ("partner", L.T("ตามภาษาของลูกค้าใน Odoo"))],
            d.Lang, v => d.Lang = v, "PropLang", rebuild: true);
        if (d.Lang != null)
            AddHint(L.T("ใส่ข้อความภาษาอังกฤษของข้อความและหัวคอลัมน์ได้ในคุณสมบัติของแต่ละชิ้น — วันที่และจำนวนเงินตัวอักษรเป็นภาษาอังกฤษให้เอง"));

        // The lines table lists the printed documents themselves ("__docs__"); a new one starts
        // with their number and total.
        bool docs = d.Lines?.Field == "__docs__";
        // Ticking makes the lines table list the printed documents. An existing table keeps its
        // columns, and only its field changes.
        AddCheck(L.T("รวมหลายเอกสารในใบเดียว (เช่น ใบวางบิล) — ตารางรายการแสดงเอกสารที่เลือกพิมพ์"), docs, on =>
        {
            // The box shows ticked only when the table's field is the documents marker, so the
            // table exists when the box is unticked. Its field is cleared and its columns are
            // kept.
            if (!on) { d.Lines!.Field = ""; return; }
            d.Lines ??= new LinesTable
            {
                Columns =
                [
                    new Column { Title = "#", W = 10, Align = "center", Value = "#" },
                    new Column { Title = L.T("เลขที่"), W = 40, Value = "line.name" },
                    new Column { Title = L.T("ยอดรวม"), W = 35, Align = "right", Value = "line.amount_total", Format = "money" },
                ],
            };
            d.Lines.Field = "__docs__";
        }, "PropDocs", rebuild: true);
        if (docs) AddHint(L.T("ในตาราง line คือเอกสารแต่ละใบ • นอกตาราง o คือใบแรก และ docs คือทุกใบ"));

        // A new sheet starts with LabelSheet's defaults. Unticking drops every label setting at
        // once.
        AddCheck(L.T("พิมพ์เป็นสติ๊กเกอร์ / ป้าย หลายดวงต่อแผ่น"), d.Labels != null,
            on => d.Labels = on ? new LabelSheet() : null, "PropLabels", rebuild: true);
        if (d.Labels is not { } l) return;
        AddHint(L.T("หน้าออกแบบคือสติ๊กเกอร์ 1 ดวง — o คือเอกสารของดวงนั้น"));
        // The codes are sheet indexes written as strings. The prompt entry has a null code and is
        // preselected, so the combo never shows which sheet was applied last.
        AddChoice(L.T("แผ่นสำเร็จรูป"), LabelSheets.Select((s, i) => ((string?)i.ToString(), L.T(s.Name)))
                .Prepend((null, L.T("— เลือกเพื่อกรอกขนาดให้ —"))), null, v =>
        {
            // The prompt entry changes nothing.
            if (v == null) return;
            // A sheet fills the sizes and centres the labels on portrait A4.
            var s = LabelSheets[int.Parse(v)];
            d.Paper ??= new Paper();
            d.Paper.Format = "A4"; d.Paper.Orientation = "Portrait";
            (l.Columns, l.Rows, l.Width, l.Height, l.GapX, l.GapY) = (s.Columns, s.Rows, s.W, s.H, 0, 0);
            // The margins centre the label grid, which has no gaps. For 3 × 8 labels of 70 × 37
            // mm, Left is (210 − 210) / 2 = 0 and Top is (297 − 296) / 2 = 0.5. For 4 × 10 labels
            // of 48.5 × 25.4 mm, Left is 8 and Top is 21.5.
            l.Left = Math.Round((210 - s.Columns * s.W) / 2, 2);
            l.Top = Math.Round((297 - s.Rows * s.H) / 2, 2);
        }, "PropLabelSheet", rebuild: true);
        AddRow(() =>
        {
            // Counts are truncated to whole numbers, so 2.7 rows become 2. An empty box keeps the
            // old count.
            AddNumber(L.T("แถว"), l.Rows, v => l.Rows = (int)(v ?? l.Rows), "PropLabelRows");
            AddNumber(L.T("คอลัมน์"), l.Columns, v => l.Columns = (int)(v ?? l.Columns), "PropLabelColumns");
        });
        AddRow(() =>
        {
            AddNumber(L.T("กว้างดวง (มม.)"), l.Width, v => l.Width = v ?? l.Width, "PropLabelWidth");
            AddNumber(L.T("สูงดวง (มม.)"), l.Height, v => l.Height = v ?? l.Height, "PropLabelHeight");
        });
        AddRow(() =>
        {
            // Cleared margins and gaps become 0 instead of keeping the old value.
            AddNumber(L.T("ขอบซ้าย (มม.)"), l.Left, v => l.Left = v ?? 0, "PropLabelLeft");
            AddNumber(L.T("ขอบบน (มม.)"), l.Top, v => l.Top = v ?? 0, "PropLabelTop");
        });
        AddRow(() =>
        {
            AddNumber(L.T("ช่องว่างแนวนอน (มม.)"), l.GapX, v => l.GapX = v ?? 0, "PropLabelGapX");
            AddNumber(L.T("ช่องว่างแนวตั้ง (มม.)"), l.GapY, v => l.GapY = v ?? 0, "PropLabelGapY");
        });
        // The count per record may be a number or an expression, so it is a text box with
        // completion.
        AddText(L.T("จำนวนดวงต่อเอกสาร (ตัวเลข หรือนิพจน์ เช่น int(o.qty_available))"), l.PerRecord, v => l.PerRecord = v, "PropPerRecord", expr: true);
        // An empty box stores null, and a fraction is truncated.
        AddNumber(L.T("ข้ามดวงที่ใช้ไปแล้วบนแผ่นแรก"), l.Skip, v => l.Skip = (int?)v, "PropLabelSkip");
        AddCheck(L.T("พิมพ์เส้นขอบดวงจาง ๆ (ไว้ตรวจตำแหน่ง)"), l.Outline == true, v => l.Outline = On(v), "PropLabelOutline");
        // The labels with their margins and gaps must fit on the paper.
        var warn = AddHint("", Ui.Res("DangerBrush"));
        // Added to checks, so the warning updates after every edit and not only when the panel is
        // built.
        checks += () =>
        {
            var paper = (d.Paper ?? new Paper()).Size;
            // The total width is the left margin plus the labels plus the gaps between them. For
            // example, Left 0 with 3 labels of 70 mm and GapX 2 gives 0 + 210 + 4 = 214 mm, which
            // is wider than a 210 mm page.
            double w = l.Left + l.Columns * l.Width + (l.Columns - 1) * l.GapX;
            double h = l.Top + l.Rows * l.Height + (l.Rows - 1) * l.GapY;
            warn.Text = L.F("ดวงทั้งหมดกว้าง {0:0.#} × สูง {1:0.#} มม. เกินกระดาษ", w, h);
            // The 0.01 mm tolerance stops sheets that fit exactly, after rounding, from showing
            // the warning.
            warn.Visibility = w > paper.Width + 0.01 || h > paper.Height + 0.01 ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    void AddCopies(ReportDesign d)
    {
        AddSection(L.T("ต้นฉบับ / สำเนา"));
        // Names are edited one per line and stored through Lines as a list, or as null when there
        // are none.
        AddText(L.T("พิมพ์ซ้ำทีละชื่อ (บรรทัดละชื่อ เช่น ต้นฉบับ แล้ว สำเนา) — แสดงบนหน้าด้วยฟิลด์ copy_label"),
            string.Join("\n", d.Copies ?? []), v => d.Copies = Lines(v), "PropCopies", multi: true);
        // The English names are offered only while a document language is set.
        if (d.Lang != null)
            AddText(L.T("ชื่อสำเนาภาษาอังกฤษ (บรรทัดละชื่อ เช่น ORIGINAL แล้ว COPY)"),
                string.Join("\n", d.CopiesEn ?? []), v => d.CopiesEn = Lines(v), "PropCopiesEn", multi: true);
    }

    void AddPaper(ReportDesign d)
    {
        // Showing reads a temporary Paper, so merely opening the panel adds nothing to the design.
        // P creates and stores the Paper on the first edit. The analysis, group, carry, font and
        // style editors below follow the same pattern.
        Paper P() => d.Paper ??= new Paper();
        var paper = d.Paper ?? new Paper();
        AddSection(L.T("กระดาษ"));
        AddRow(() =>
        {
            // The panel rebuilds on a format change, so the width and height boxes appear for
            // Custom and disappear for a standard size.
            AddChoice(L.T("ขนาด"), Paper.Formats.Select(f => ((string?)f.Code, L.F("{0}  ({1:0.#} × {2:0.#} มม.)", f.Code, f.W, f.H)))
                    .Append(("Custom", L.T("กำหนดเอง"))), paper.Format, v => P().Format = v ?? "A4", "PropPaper", rebuild: true);
            AddChoice(L.T("แนว"), [("Portrait", L.T("ตั้ง")), ("Landscape", L.T("นอน"))], paper.Orientation,
                v => P().Orientation = v ?? "Portrait", "PropOrientation");
        });
        // Width and height are shown for any format code that is not in the standard list, such as
        // Custom.
        if (Paper.Formats.All(f => f.Code != paper.Format))
            AddRow(() =>
            {
                AddNumber(L.T("กว้าง (มม.)"), paper.Width, v => P().Width = v, "PropPaperWidth");
                AddNumber(L.T("สูง (มม.)"), paper.Height, v => P().Height = v, "PropPaperHeight");
            });
        AddSection(L.T("เลื่อน"));
        AddRow(() =>
        {
            // An empty offset box stores null.
            AddNumber(L.T("เลื่อนขวา (มม.)"), paper.OffsetX, v => P().OffsetX = v, "PropOffsetX");
            AddNumber(L.T("เลื่อนลง (มม.)"), paper.OffsetY, v => P().OffsetY = v, "PropOffsetY");
        });
        AddHint(L.T("ถ้าพิมพ์จริงแล้วไม่ตรงช่อง ให้วัดว่าคลาดไปกี่มิลลิเมตรแล้วใส่ระยะเลื่อน (ติดลบได้) — ทุกอย่างจะเลื่อนไปพร้อมกัน"));
    }

    void AddBackground(ReportDesign d)
    {
        AddSection(L.T("ฟอร์มพิมพ์ทับ"));
        AddButton(L.T("เลือกภาพฟอร์ม (PNG / JPG / PDF)…"), ChooseBackground, "PropChooseBackground");
        // The remaining settings exist only once a background image has been chosen.
        if (d.Background is not { } bg) return;
        // Removing the image rebuilds the section, so the background editors disappear.
        AddButton(L.T("เอาภาพพื้นหลังออก"), () => Do(() => d.Background = null, true), "PropRemoveBackground");
        AddCheck(L.T("พิมพ์ภาพพื้นหลังด้วย (กระดาษเปล่า) — ไม่ติ๊ก = ใช้วางตำแหน่งบนกระดาษที่พิมพ์ฟอร์มไว้แล้ว"), bg.Print,
            v => bg.Print = v, "PropPrintBackground");
        // Opacity is clamped to 0.1–1, so typing 5 stores 1.
        AddNumber(L.T("ความเข้มของภาพบนหน้าออกแบบ (0.1–1)"), bg.Opacity, v => bg.Opacity = v, "PropBackgroundOpacity", 0.1, 1);
        AddButton(L.T("สร้างช่องจากฟอร์ม"), DraftFromForm, "PropDraftFromForm");
        AddHint(L.T("อ่านข้อความบนภาพฟอร์ม (OCR ไทย/อังกฤษ) แล้ววางช่องตรงเส้นจุดให้ เดาฟิลด์จากคำข้างหน้า"));
    }

    void ShowAnalysis(ReportDesign d)
    {
        AnalysisSpec A() => d.Analysis ??= new AnalysisSpec();
        // The temporary spec lets the panel show an analysis that has none stored. A() stores a
        // new spec on the first edit.
        var a = d.Analysis ?? new AnalysisSpec();
        AddSection(L.T("ข้อมูลที่สรุป"));
        // An empty model is stored as an empty string.
        AddText(L.T("สรุปจาก (model เช่น account.move, sale.order, account.move.line)"), a.Model, v => A().Model = v ?? "", "PropAnalysisModel");
        AddDomain(L.T("เงื่อนไข (domain)"), a.Domain, v => A().Domain = v, "PropAnalysisDomain");
        AddText(L.T("ช่วงวันที่ใช้ฟิลด์"), a.DateField, v => A().DateField = v, "PropDateField");
        AddChoice(L.T("ช่วงเวลาตั้งต้น (ใช้ดูตัวอย่าง)"), AnalysisSpec.Periods.Select(p => ((string?)p.Code, L.T(p.Name))),
            a.Period, v => A().Period = v, "PropPeriod");
        Add(Ui.Label(L.T("ให้ผู้ใช้กรอกก่อนพิมพ์")));
        Into(new WrapPanel(), () =>
        {
            // The codes search, dates, users and partners are what the design stores. The names
            // are only for display.
            foreach (var (code, name) in new[] { ("search", L.T("คำค้น")), ("dates", L.T("ช่วงวันที่")),
                                                 ("users", L.T("พนักงาน")), ("partners", L.T("ลูกค้า/คู่ค้า")) })
                AddCheck(name, a.Params?.Contains(code) == true, on =>
                {
                    // As with companies, the code is removed and then added back when ticked, and
                    // an empty list becomes null.
                    var list = A().Params ?? new List<string>();
                    list.Remove(code);
                    if (on) list.Add(code);
                    A().Params = list.Count > 0 ? list : null;
                }, "PropParam" + code);
        });
        AddRow(() =>
        {
            AddText(L.T("ฟิลด์ลูกค้า/คู่ค้า"), a.PartnerField, v => A().PartnerField = v, "PropPartnerField");
            AddText(L.T("ฟิลด์พนักงาน"), a.UserField, v => A().UserField = v, "PropUserField");
        });

        // A row per record replaces the groups and measures with columns of its own.
        AddCheck(L.T("แถวละรายการ (ไม่จัดกลุ่ม เช่น รายงานภาษีซื้อ/ขาย)"), a.Detail != null, on => A().Detail = on
            ? new DetailSpec { Columns = [new Column { Title = L.T("ลำดับ"), W = 12, Align = "center", Value = "#" }] }
            : null, "PropDetail", rebuild: true);
        // With one row per record the section ends here. Groups, measures, ordering and the row
        // limit belong to grouped analyses only.
        if (a.Detail is { } detail)
        {
            AddText(L.T("เรียงตาม (เช่น invoice_date, name)"), detail.Order, v => detail.Order = v, "PropDetailOrder");
            Add(Ui.Label(L.T("คอลัมน์ (แถวละรายการ)")));
            // Picking a detail column rebuilds the panel, so that column's editors appear below
            // the list.
            AddList(detail.Columns, () => detail.Columns, ColumnText, detailColumn, i => { detailColumn = i; Refresh(); },
                "PropDetailColumns", L.T("เพิ่มคอลัมน์"), () => new Column { Title = L.T("คอลัมน์ใหม่") }, L.T("ลบคอลัมน์"), true);
            // The range check covers a pick left over from a longer list, such as index 3 after
            // columns were removed.
            if (detailColumn >= 0 && detailColumn < detail.Columns.Count)
                AddColumn(detail.Columns[detailColumn], L.T("ค่า (นิพจน์ของ line = รายการนั้น, # = ลำดับ)"), null,
                    "PropDetailColumn", L.T("ตัดบรรทัดอัตโนมัติ (ตัดคำไทยให้)"), true);
            return;
        }
        // Each group is created on its first edit, so leaving both empty stores neither.
        AddGroup(L.T("แถว (จัดกลุ่มตาม)"), a.Rows, () => A().Rows ??= new AnalysisGroup(), "PropRows");
        AddGroup(L.T("คอลัมน์ (ตารางไขว้ — เว้นว่าง = ไม่ใช้)"), a.Columns, () => A().Columns ??= new AnalysisGroup(), "PropColumns");

        AddSection(L.T("ตัวเลขที่สรุป"));
        // Each entry shows its label, or its field when the label is empty, numbered from 1.
        AddList(a.Measures, () => A().Measures, (m, i) => $"{i + 1}. {(m.Label.Length > 0 ? m.Label : m.Field)}", measure,
            i => { measure = i; Refresh(); }, "PropMeasures", L.T("เพิ่มตัวเลข"), () => new Measure { Label = L.T("นับจำนวน") },
            L.T("ลบตัวเลขที่เลือก"), false);
        if (measure >= 0 && measure < a.Measures.Count)
        {
            var m = a.Measures[measure];
            AddText(L.T("ชื่อที่แสดง"), m.Label, v => m.Label = v ?? "", "PropMeasureLabel");
            // Clearing the field falls back to __count, so a measure always names something to
            // aggregate.
            AddText(L.T("ฟิลด์ (ตัวเลข หรือ __count = นับจำนวน)"), m.Field, v => m.Field = v ?? "__count", "PropMeasureField");
            AddRow(() =>
            {
                AddChoice(L.T("วิธีรวม"), [("sum", L.T("ผลรวม")), ("avg", L.T("ค่าเฉลี่ย")), ("min", L.T("น้อยสุด")),
                    ("max", L.T("มากสุด")), ("count", L.T("นับจำนวน"))], m.Agg, v => m.Agg = v, "PropMeasureAgg");
                AddChoice(L.T("รูปแบบ"), Names.Formats, m.Format, v => m.Format = v, "PropMeasureFormat");
            });
        }
        AddChoice(L.T("เรียงแถว"), [("measure_desc", L.T("ตัวเลขแรก มากไปน้อย")), ("group", L.T("ตามชื่อกลุ่ม / วันที่"))],
            a.Order, v => A().Order = v, "PropOrder");
        // An empty box stores null, and fractions are truncated.
        AddNumber(L.T("แสดงไม่เกิน (แถว, 0 = ทั้งหมด — ที่เหลือรวมเป็น \"อื่น ๆ\")"), a.Limit, v => A().Limit = (int?)v, "PropLimit");
    }

    void AddGroup(string label, AnalysisGroup? group, Func<AnalysisGroup> own, string id)
    {
        // own creates the group on the first edit, so an unset group shows empty boxes without
        // being stored.
        AddText(label, group?.Field, v => own().Field = v ?? "", id);
        AddRow(() =>
        {
            AddChoice(L.T("ถ้าเป็นวันที่ รวมเป็น"), [("day", L.T("วัน")), ("week", L.T("สัปดาห์")), ("month", L.T("เดือน")),
                ("quarter", L.T("ไตรมาส")), ("year", L.T("ปี"))], group?.Granularity, v => own().Granularity = v, id + "Granularity");
            AddText(L.T("หัวคอลัมน์"), group?.Title, v => own().Title = v, id + "Title");
        });
    }

    // ---------- several items ----------

    void ShowMany()
    {
        // Several items share only the arrange actions. No property of a single item is edited
        // here.
        AddHeading(L.F("เลือกอยู่ {0} ชิ้น", selection.Count), null);
        AddHint(L.T("ชิ้นแรกที่เลือกเป็นหลักในการจัดแนวและขนาด"));
        AddSection(L.T("จัดแนว"));
        Into(new WrapPanel(), () =>
        {
            // Each code is passed to ArrangeItems unchanged, so these strings must match what the
            // owner handles.
            foreach (var (code, text) in new[]
                     {
                         ("left", L.T("ชิดซ้าย")), ("hcenter", L.T("กึ่งกลางแนวนอน")), ("right", L.T("ชิดขวา")),
                         ("top", L.T("ชิดบน")), ("bottom", L.T("ชิดล่าง")), ("width", L.T("กว้างเท่าชิ้นแรก")),
                         ("height", L.T("สูงเท่าชิ้นแรก")), ("size", L.T("ขนาดเท่าชิ้นแรก (กว้างและสูง)")),
                         ("hspace", L.T("เว้นระยะแนวนอนเท่ากัน")), ("vspace", L.T("เว้นระยะแนวตั้งเท่ากัน")),
                         ("pagecenter", L.T("กึ่งกลางกระดาษ (แนวนอน)")),
                     })
                AddButton(text, () => ArrangeItems(code), "PropArrange" + code);
        });
        AddSection(L.T("กลุ่มและรูปแบบ"));
        Into(new WrapPanel(), () =>
        {
            AddButton(L.T("จับกลุ่ม"), () => ArrangeItems("group"), "PropGroup", L.T("จับกลุ่ม (Ctrl+G) — คลิกชิ้นเดียวเลือกทั้งกลุ่ม"));
            AddButton(L.T("เลิกจับกลุ่ม"), () => ArrangeItems("ungroup"), "PropUngroup", L.T("เลิกจับกลุ่ม (Ctrl+Shift+G)"));
            AddButton(L.T("ใช้รูปแบบเดียวกับชิ้นแรก (ตัวอักษร เส้น สี)"), () => ArrangeItems("style"), "PropCopyStyle");
        });
    }

    // ---------- the lines table ----------

    void ShowLines(LinesTable t)
    {
        AddHeading(L.T("ตารางรายการ"), null);
        AddHint(L.T("แต่ละหน้ามีจำนวนแถวเท่ากัน ยอดรวมยกไปหน้าถัดไปได้ • ลากเส้นแบ่งหัวคอลัมน์เพื่อปรับความกว้าง"));
        // The lines field is the one2many path. Clearing it stores an empty string.
        main = AddText(L.T("รายการจากฟิลด์ (one2many ของเอกสาร)"), t.Field, v => t.Field = v ?? "", "PropLinesField");
        AddDomain(L.T("เงื่อนไขรายการ (domain)"), t.Domain, v => t.Domain = v, "PropLinesDomain");
        AddRow(() =>
        {
            // An empty X or Y keeps the old position instead of clearing it.
            AddNumber("X", t.X, v => t.X = v ?? t.X, "PropX");
            AddNumber("Y", t.Y, v => t.Y = v ?? t.Y, "PropY");
        });
        AddRow(() =>
        {
            // Rows per page are truncated to a whole number, and an empty box keeps the old value.
            AddNumber(L.T("แถวต่อหน้า"), t.PerPage, v => t.PerPage = (int)(v ?? t.PerPage), "PropPerPage");
            AddNumber(L.T("สูงแถว (มม.)"), t.RowHeight, v => t.RowHeight = v ?? t.RowHeight, "PropRowHeight");
        });
        AddRow(() =>
        {
            // Header height may be cleared to null, unlike the row height.
            AddNumber(L.T("สูงหัวตาราง (มม.)"), t.HeaderHeight, v => t.HeaderHeight = v, "PropHeaderHeight");
            AddNumber(L.T("ขนาดตัวอักษร (pt)"), t.FontSize, v => t.FontSize = v ?? t.FontSize, "PropFontSize");
        });
        AddCheck(L.T("เส้นตาราง"), t.Grid, v => t.Grid = v, "PropGrid");
        AddCheck(L.T("แรเงาหัวตาราง"), t.HeaderShade, v => t.HeaderShade = v, "PropHeaderShade");
        AddCheck(L.T("เติมแถวว่างให้ครบทุกหน้า"), t.FillBlank, v => t.FillBlank = v, "PropFillBlank");
        AddCheck(L.T("แสดงหัวข้อและหมายเหตุของ Odoo (section / note) เป็นแถวเต็มความกว้าง"), t.Sections, v => t.Sections = v, "PropSections");

        GroupSpec G() => t.Group ??= new GroupSpec();
        AddSection(L.T("จัดกลุ่ม"));
        AddText(L.T("จัดกลุ่มตาม (นิพจน์ของ line เช่น line.product_id.categ_id — เว้นว่าง = ไม่จัดกลุ่ม)"), t.Group?.By,
            v => G().By = v ?? "", "PropGroupBy", expr: true);
        // Subtotals show as on while no group exists yet.
        AddCheck(L.T("แสดงยอดรวมย่อยท้ายแต่ละกลุ่ม"), t.Group?.Total ?? true, v => G().Total = v, "PropGroupTotal");
        AddRow(() =>
        {
            AddText(L.T("รวมจากฟิลด์ของรายการ"), t.Group?.Field, v => G().Field = v, "PropGroupField");
            AddText(L.T("คำนำหน้ายอดรวมย่อย"), t.Group?.Label, v => G().Label = v, "PropGroupLabel");
        });

        Carry C() => t.Carry ??= new Carry();
        // The temporary carry supplies the column and labels for display. C() stores a carry on
        // the first edit.
        var carry = t.Carry ?? new Carry();
        AddSection(L.T("ยอดยกไป / ยกมา"));
        AddText(L.T("รวมจากฟิลด์ของรายการ (เว้นว่าง = ไม่ใช้)"), t.Carry?.Field, v => C().Field = v ?? "", "PropCarryField");
        // The codes are column indexes written as strings, so the stored Column is preselected by
        // its text. A null code parses as column 0.
        AddChoice(L.T("แสดงในคอลัมน์"), t.Columns.Select((c, i) => ((string?)i.ToString(), L.F("คอลัมน์ที่ {0}", i + 1) + "  " + c.Title)),
            carry.Column.ToString(), v => C().Column = int.Parse(v ?? "0"), "PropCarryColumn");
        AddRow(() =>
        {
            AddText(L.T("คำว่า ยอดยกมา"), carry.LabelIn, v => C().LabelIn = v ?? "", "PropCarryIn");
            AddText(L.T("คำว่า ยอดยกไป"), carry.LabelOut, v => C().LabelOut = v ?? "", "PropCarryOut");
        });

        AddSection(L.T("คอลัมน์"));
        // Selection goes to the owner's SelectColumn, which then passes the column back to Show.
        // Removal uses the table's own RemoveColumn instead of a plain RemoveAt.
        AddList(t.Columns, () => t.Columns, ColumnText, column, SelectColumn, "PropColumns",
            L.T("เพิ่มคอลัมน์"), () => new Column { Title = L.T("คอลัมน์ใหม่") }, L.T("ลบคอลัมน์"), true, t.RemoveColumn);
        // Fitting uses the design's page width and rebuilds the panel, so the widths shown are the
        // new ones.
        AddButton(L.T("ปรับทุกคอลัมน์ให้ตารางพอดีกระดาษ (ขอบซ้ายขวาเท่ากัน)"), () => Do(() => t.FitTo(design.PageSize.Width), true), "PropFitColumns");
        // Without a valid column, only the hint follows.
        if (column < 0 || column >= t.Columns.Count)
        {
            AddHint(L.T("เลือกคอลัมน์ (คลิกที่ตารางหรือในรายการด้านบน) เพื่อแก้ไข"));
            return;
        }
        AddSection(L.F("คอลัมน์ที่ {0}", column + 1));
        // The column's value box becomes the main editor. Passing false leaves out the
        // footer-total checkbox for these columns.
        main = AddColumn(t.Columns[column], L.T("ค่า (นิพจน์: line = รายการ, # = ลำดับ)"), null, "PropColumn",
            L.T("ตัดบรรทัดอัตโนมัติ (ตัดคำไทยให้)"), false);
    }

    /// <summary>One column of the lines table, a sub-table or the analysis detail; returns its value box.</summary>
    TextBox AddColumn(Column c, string valueLabel, Item? sub, string id, string wrapLabel, bool total)
    {
        // The ids are prefixed so that the same editors in different lists keep distinct
        // automation ids, and focus returns to the right one.
        AddText(L.T("หัวคอลัมน์"), c.Title, v => c.Title = v ?? "", id + "Title");
        AddText(L.T("หัวคอลัมน์ภาษาอังกฤษ"), c.TitleEn, v => c.TitleEn = v, id + "TitleEn");
        // sub is handed to completion, so a sub-table column can resolve paths that start with
        // sub.
        var value = AddText(valueLabel, c.Value, v => c.Value = v ?? "", id + "Value", expr: true, sub: sub);
        AddRow(() =>
        {
            AddNumber(L.T("กว้าง (มม.)"), c.W, v => c.W = v ?? c.W, id + "W");
            AddChoice(L.T("รูปแบบ"), Names.Formats, c.Format, v => c.Format = v, id + "Format");
        });
        AddRow(() =>
        {
            AddChoice(L.T("จัดค่า"), Names.Aligns, c.Align, v => c.Align = v ?? "left", id + "Align");
            // The header alignment shows the value alignment until it is set. Choosing one stores
            // it explicitly.
            AddChoice(L.T("จัดหัวคอลัมน์"), Names.Aligns, c.HeaderAlign ?? c.Align, v => c.HeaderAlign = v, id + "HeaderAlign");
        });
        AddCheck(wrapLabel, c.Wrap == true, v => c.Wrap = On(v), id + "Wrap");
        // Only the callers that pass true offer a footer total.
        if (total) AddCheck(L.T("รวมท้ายตาราง"), c.Total == true, v => c.Total = On(v), id + "Total");
        return value;
    }

    /// <summary>
    /// Numbers entries from 1 with their title and width. For example, index 0 with title # and
    /// width 10 gives "1. #" followed by "(10 mm)".
    /// </summary>
    static string ColumnText(Column c, int i) => L.F("{0}. {1}   ({2} มม.)", i + 1, c.Title, Ui.Num(c.W));

    // ---------- one item ----------

    void ShowItem(Item it)
    {
        string title = PageView.Display(it);
        // Long descriptions are cut to 40 characters and an ellipsis is added.
        AddHeading(Names.TypeName(it.Type), title.Length > 40 ? title[..40] + "…" : title);
        // Changing the type rebuilds the panel because each type has its own editors. An empty
        // choice falls back to text.
        AddChoice(L.T("ชนิด"), Names.ItemTypes, it.Type, v => it.Type = v ?? Item.Text, "PropType", rebuild: true);
        AddRow(() =>
        {
            // X is the main editor unless the type sets its own below.
            main = AddNumber("X", it.X, v => it.X = v ?? it.X, "PropX");
            AddNumber("Y", it.Y, v => it.Y = v ?? it.Y, "PropY");
        });
        // A line has a length and a thickness; tables size themselves from their columns.
        if (it.IsLine)
            AddRow(() =>
            {
                // A horizontal line's length is its width. Any other line's length is its height.
                if (it.Type == Item.HLine) AddNumber(L.T("ยาว"), it.W, v => it.W = v, "PropW");
                else AddNumber(L.T("ยาว"), it.H, v => it.H = v, "PropH");
                AddNumber(L.T("ความหนา (มม.)"), it.Thickness, v => it.Thickness = v, "PropThickness");
            });
        else if (it.Type is not (Item.Table or Item.SubTable))
            AddRow(() =>
            {
                AddNumber(L.T("กว้าง"), it.W, v => it.W = v, "PropW");
                AddNumber(L.T("สูง"), it.H, v => it.H = v, "PropH");
            });
        Into(new WrapPanel(), () =>
        {
            // The arrange codes reuse the multi-selection actions for this one item.
            AddButton(L.T("กึ่งกลางกระดาษ (แนวนอน)"), () => ArrangeItems("pagecenter"), "PropArrangepagecenter");
            if (it.Group != null) AddButton(L.T("เลิกจับกลุ่ม"), () => ArrangeItems("ungroup"), "PropUngroup", L.T("เลิกจับกลุ่ม (Ctrl+Shift+G)"));
        });

        switch (it.Type)
        {
            case Item.Text:
                main = AddText(L.T("ข้อความ"), it.Caption, v => it.Caption = v, "PropCaption", multi: true);
                AddText(L.T("ข้อความภาษาอังกฤษ"), it.CaptionEn, v => it.CaptionEn = v, "PropCaptionEn", multi: true);
                break;
            case Item.Field:
                main = AddText(L.T("ค่า (นิพจน์ QWeb: o = เอกสาร)"), it.Value, v => it.Value = v, "PropValue", expr: true);
                AddChoice(L.T("รูปแบบ"), Names.Formats, it.Format, v => it.Format = v, "PropFormat");
                // BuildTotal gets the item, so the owner can write the computed expression into
                // it.
                AddButton(L.T("ค่าคำนวณจากตารางรายการ (รวม นับ เฉลี่ย …)"), () => BuildTotal(it), "PropBuildTotal");
                break;
            case Item.PageNumber:
                main = AddText(L.T("รูปแบบ ({0} = หน้านี้, {1} = จำนวนหน้า)"), it.Caption, v => it.Caption = v, "PropCaption");
                AddText(L.T("ภาษาอังกฤษ (เช่น Page {0} / {1})"), it.CaptionEn, v => it.CaptionEn = v, "PropCaptionEn");
                break;
            case Item.Image:
                // An uploaded picture takes the place of the expression, so the expression box is
                // shown only when no upload is stored. The size shown uses integer division: 4096
                // base64 characters are 3072 bytes, shown as 3 KB.
                if (it.Src is { Length: > 0 } src)
                {
                    // The picture is kept as base64, 4 characters for 3 bytes.
                    AddHint(L.F("รูปที่อัปโหลด ({0:N0} KB) เก็บไว้ในแบบรายงาน", src.Length * 3 / 4 / 1024));
                    // Dropping the upload rebuilds the panel, so the expression box returns.
                    AddButton(L.T("เลิกใช้รูปที่อัปโหลด กลับไปใช้นิพจน์"), () => Do(() => it.Src = null, true), "PropDropImage");
                }
                else main = AddText(L.T("รูป (นิพจน์ เช่น o.company_id.logo)"), it.Value, v => it.Value = v, "PropValue", expr: true);
                AddButton(L.T("อัปโหลดรูปจากเครื่อง (ตราประทับ ลายเซ็น)"), () => ChooseImage(it), "PropUploadImage");
                break;
            case Item.Barcode:
                AddChoice(L.T("ชนิด"), Names.Symbologies, it.Symbology, v => it.Symbology = v, "PropSymbology");
                main = AddText(L.T("ค่า (นิพจน์)"), it.Value, v => it.Value = v, "PropValue", expr: true);
                // Unticked is stored as null.
                AddCheck(L.T("แสดงตัวเลขใต้บาร์โค้ด"), it.HumanReadable == true, v => it.HumanReadable = On(v), "PropHumanReadable");
                break;
            case Item.PromptPay:
                main = AddText(L.T("พร้อมเพย์ปลายทาง (นิพจน์: เบอร์มือถือ / เลขผู้เสียภาษี)"), it.Target, v => it.Target = v, "PropTarget", expr: true);
                AddText(L.T("จำนวนเงิน (นิพจน์ เว้นว่าง = ให้ผู้จ่ายกรอกเอง)"), it.Amount, v => it.Amount = v, "PropAmount", expr: true);
                break;
            // The trimmed text is checked. Empty text or exactly 15 ASCII digits is stored,
            // trimmed. Anything else, such as 14 digits or a letter, leaves the stored id
            // unchanged and shows the error.
            case Item.BillPay:
                // The biller id is kept only once it is the 15 digits the bank gave.
                main = AddText(L.T("Biller ID (เลข 15 หลักที่ธนาคารให้เมื่อสมัครรับชำระบิล)"), it.Biller, v => it.Biller = v?.Trim(), "PropBiller",
                    valid: s => s.Length == 0 || s.Length == 15 && s.All(char.IsAsciiDigit),
                    error: L.T("Biller ID ต้องเป็นตัวเลข 15 หลัก (เลขผู้เสียภาษี 13 หลัก + 2 หลักต่อท้าย)"));
                AddText(L.T("Ref 1 (นิพจน์ เช่น o.name = เลขที่เอกสาร)"), it.Ref1, v => it.Ref1 = v, "PropRef1", expr: true);
                AddText(L.T("Ref 2 (นิพจน์ เว้นว่างได้ เช่น o.partner_id.ref = รหัสลูกค้า)"), it.Ref2, v => it.Ref2 = v, "PropRef2", expr: true);
                AddText(L.T("จำนวนเงิน (นิพจน์ เว้นว่าง = ให้ผู้จ่ายกรอกเอง)"), it.Amount, v => it.Amount = v, "PropAmount", expr: true);
                AddHint(L.T("ธนาคารรับ Ref เฉพาะตัวอักษรอังกฤษกับตัวเลข ไม่เกิน 20 ตัว — เครื่องหมายอื่นตัดออกให้ (INV/2026/0012 → INV20260012) • ธนาคารส่ง Ref กลับมากับยอดเงินเข้า ช่วยจับคู่การรับเงินกับเอกสาร"));
                break;
            case Item.Signature:
                // "user" is whoever prints; the others are users named on the document.
                AddChoice(L.T("ลายเซ็นของ (นิพจน์: ผู้ใช้ หรือผู้ติดต่อของผู้ใช้)"), [("user", L.T("ผู้พิมพ์เอกสาร")),
                        ("o.user_id", L.T("พนักงานขาย / ผู้รับผิดชอบ (o.user_id)")), ("o.invoice_user_id", L.T("พนักงานขายของใบแจ้งหนี้")),
                        ("o.create_uid", L.T("ผู้สร้างเอกสาร")), ("o.write_uid", L.T("ผู้แก้ไขล่าสุด"))],
                    it.Value ?? "user", v => it.Value = v, "PropSigner", rebuild: true);
                // This box edits the same value as the combo above, for an expression that is not
                // in the list. Both show user when nothing is stored, and the combo rebuilds the
                // panel so this box shows the pick.
                main = AddText("", it.Value ?? "user", v => it.Value = v, "PropValue", expr: true);
                AddHint(L.T("ผู้ใช้แต่ละคนใส่ภาพลายเซ็นของตัวเองได้ที่ Odoo → ชื่อผู้ใช้มุมขวาบน → การตั้งค่าของฉัน (My Preferences) — คนที่ไม่มีภาพจะเว้นว่างไว้ • ใส่ \"แสดงเมื่อ\" เช่น o.state == 'posted' เพื่อเซ็นเฉพาะเอกสารที่ยืนยันแล้ว"));
                break;
            case Item.Checkbox:
                main = AddText(L.T("ติ๊กเมื่อ (นิพจน์ เช่น o.state == 'posted')"), it.Value, v => it.Value = v, "PropValue", expr: true);
                AddNumber(L.T("เส้นกรอบ (มม.)"), it.Border, v => it.Border = v, "PropBorder");
                break;
            case Item.Boxes:
                main = AddText(L.T("ค่า (นิพจน์ เช่น o.partner_id.vat หรือ o.date)"), it.Value, v => it.Value = v, "PropValue", expr: true);
                AddChoice(L.T("รูปแบบ"), [("digits", L.T("ตัวอักษร/ตัวเลข (ตัด - และช่องว่างออก)")), ("date_digits", L.T("วันที่ 30102569 (พ.ศ.)"))],
                    it.Format, v => it.Format = v, "PropFormat");
                AddRow(() =>
                {
                    // The count is truncated to a whole number, and an empty box stores null.
                    AddNumber(L.T("จำนวนช่อง"), it.Count, v => it.Count = (int?)v, "PropCount");
                    AddNumber(L.T("ระยะห่างระหว่างกลุ่ม (มม.)"), it.Gap, v => it.Gap = v, "PropGap");
                });
                AddText(L.T("แบ่งกลุ่ม (เช่น 1,4,5,2,1 สำหรับเลข 13 หลัก หรือ 2,2,4 สำหรับวันที่)"), it.Groups, v => it.Groups = v, "PropGroups");
                AddNumber(L.T("เส้นกรอบช่อง (มม., 0 = ไม่มี)"), it.Border, v => it.Border = v, "PropBorder");
                break;
            case Item.Table:
                AddHint(L.T("ข้อมูลที่ตารางแสดงตั้งที่ \"ข้อมูลที่สรุป\" (คลิกที่ว่างบนหน้ากระดาษ)"));
                // Grouped analysis tables have separate widths for the label and number columns.
                // Detail tables use their own columns and a header height instead.
                bool detail = design.Analysis?.Detail != null;
                if (!detail)
                    AddRow(() =>
                    {
                        AddNumber(L.T("กว้างคอลัมน์ชื่อ (มม.)"), it.LabelWidth, v => it.LabelWidth = v, "PropLabelWidth");
                        AddNumber(L.T("กว้างคอลัมน์ตัวเลข (มม.)"), it.ColWidth, v => it.ColWidth = v, "PropColWidth");
                    });
                AddRow(() =>
                {
                    AddNumber(L.T("สูงแถว (มม.)"), it.RowHeight, v => it.RowHeight = v, "PropRowHeight");
                    AddNumber(L.T("แถวต่อหน้า"), it.PerPage, v => it.PerPage = (int?)v, "PropPerPage");
                });
                if (detail) AddNumber(L.T("สูงหัวตาราง (มม.)"), it.HeaderHeight, v => it.HeaderHeight = v, "PropHeaderHeight");
                // The size is read null-safely but written through Font, which creates the font
                // spec on the first edit.
                AddNumber(L.T("ขนาดตัวอักษร (pt)"), it.Font?.Size, v => Font(it).Size = v, "PropFontSize");
                // Totals show as on while unset.
                AddCheck(L.T("แถวรวมทั้งสิ้น (หน้าสุดท้าย)"), it.Totals ?? true, v => it.Totals = v, "PropTotals");
                break;
            case Item.Chart:
                AddChoice(L.T("ชนิดกราฟ"), [("bar", L.T("แท่ง")), ("line", L.T("เส้น")), ("pie", L.T("วงกลม"))],
                    it.ChartType ?? "bar", v => it.ChartType = v, "PropChartType");
                // The codes are measure indexes. An unset measure selects the first one.
                AddChoice(L.T("แสดงตัวเลข"), (design.Analysis?.Measures ?? []).Select((m, i) => ((string?)i.ToString(), m.Label.Length > 0 ? m.Label : m.Field)),
                    (it.Measure ?? 0).ToString(), v => it.Measure = int.Parse(v ?? "0"), "PropChartMeasure");
                if (design.Analysis?.Columns?.Field is { Length: > 0 })
                    AddHint(L.T("ตารางไขว้: กราฟแท่ง/เส้นแสดงยอดรวมของแต่ละคอลัมน์ (เช่น รายเดือน)"));
                break;
            case Item.RichText:
                main = AddText(L.T("ข้อความ — **ตัวหนา** และ {ฟิลด์} หรือ {ฟิลด์|money}"), it.Caption, v => it.Caption = v, "PropCaption", expr: true, multi: true);
                AddHint(L.T("ตัวอย่าง: เรียน **{o.partner_id.name}** ยอดรวม {o.amount_total|money} บาท — ขึ้นบรรทัดใหม่ได้ ตัดคำไทยให้เอง"));
                AddText(L.T("ข้อความภาษาอังกฤษ"), it.CaptionEn, v => it.CaptionEn = v, "PropCaptionEn", expr: true, multi: true);
                break;
            case Item.SubTable:
                main = AddText(L.T("รายการ (นิพจน์ที่ได้รายการ เช่น o.invoice_line_ids)"), it.Value, v => it.Value = v, "PropValue", expr: true);
                AddRow(() =>
                {
                    AddNumber(L.T("แถวสูงสุด"), it.MaxRows, v => it.MaxRows = (int?)v, "PropMaxRows");
                    AddNumber(L.T("สูงแถว (มม.)"), it.RowHeight, v => it.RowHeight = v, "PropRowHeight");
                });
                AddNumber(L.T("ขนาดตัวอักษร (pt)"), it.Font?.Size, v => Font(it).Size = v, "PropFontSize");
                AddRow(() =>
                {
                    AddCheck(L.T("หัวตาราง"), it.Header ?? true, v => it.Header = v, "PropHeader");
                    AddCheck(L.T("เส้นตาราง"), it.Grid ?? true, v => it.Grid = v, "PropGrid");
                });
                AddSection(L.T("คอลัมน์ของตารางย่อย (ค่าเป็นนิพจน์ของ sub)"));
                // The shown list may be a fresh empty one, but own creates and stores the item's
                // list on the first add.
                AddList(it.Columns ?? [], () => it.Columns ??= [], ColumnText, subColumn, i => { subColumn = i; Refresh(); },
                    "PropSubColumns", L.T("เพิ่มคอลัมน์"), () => new Column { Title = L.T("คอลัมน์ใหม่") }, L.T("ลบคอลัมน์"), true);
                // Column editors appear only for a valid pick. Passing the item lets completion
                // resolve sub to the rows of its value expression.
                if (it.Columns is { } columns && subColumn >= 0 && subColumn < columns.Count)
                    AddColumn(columns[subColumn], L.T("ค่า (นิพจน์ของ sub)"), it, "PropSubColumn",
                        L.T("ข้อความยาวขึ้นบรรทัดใหม่ (แถวสูงตามข้อความ)"), false);
                break;
        }

        // texty groups the plain kinds that get vertical centring, frames and a conditional style.
        // Rich text and boxes get only the font section.
        bool texty = it.Type is Item.Text or Item.Field or Item.PageNumber;
        if (texty || it.Type is Item.RichText or Item.Boxes)
        {
            // A temporary font supplies the displayed values. Writes go through Font(it), which
            // stores one.
            var f = it.Font ?? new FontSpec();
            AddSection(L.T("ตัวอักษร"));
            AddRow(() =>
            {
                AddNumber(L.T("ขนาด (pt)"), f.Size, v => Font(it).Size = v, "PropFontSize");
                AddText(L.T("สี"), f.Color, v => Font(it).Color = v, "PropFontColor");
            });
            AddRow(() =>
            {
                AddCheck(L.T("ตัวหนา"), f.Bold == true, v => Font(it).Bold = On(v), "PropBold");
                AddCheck(L.T("ตัวเอียง"), f.Italic == true, v => Font(it).Italic = On(v), "PropItalic");
            });
            // Boxes have no alignment choice.
            if (it.Type != Item.Boxes)
                AddChoice(L.T("จัดข้อความ"), Names.Aligns, f.Align ?? "left", v => Font(it).Align = v, "PropAlign");
            if (it.Type is Item.Text or Item.Field)
                AddCheck(L.T("ตัดบรรทัดอัตโนมัติ (ตัดคำไทยให้)"), it.Wrap == true, v => it.Wrap = On(v), "PropWrap");
            // Unticked centring stores null instead of a default alignment.
            if (texty)
                AddCheck(L.T("กึ่งกลางแนวตั้ง (บรรทัดเดียว)"), it.Valign == "middle", v => it.Valign = v ? "middle" : null, "PropValign");
        }

        // Frames apply to the texty kinds and to rectangles and ellipses.
        bool framed = texty || it.Type is Item.Rect or Item.Ellipse;
        if (framed)
        {
            AddSection(L.T("กรอบและพื้น"));
            AddRow(() =>
            {
                AddNumber(L.T("เส้นขอบ (มม.)"), it.Border, v => it.Border = v, "PropBorder");
                AddText(L.T("สีพื้น (เช่น #F2F2F2)"), it.Background, v => it.Background = v, "PropBackground");
            });
            // Ellipses have no per-side borders or rounded corners.
            if (it.Type != Item.Ellipse)
                AddRow(() =>
                {
                    AddChoice(L.T("ขอบด้าน"), [(null, L.T("ทุกด้าน")), ("t", L.T("บน")), ("b", L.T("ล่าง")),
                        ("tb", L.T("บนและล่าง")), ("lr", L.T("ซ้ายและขวา"))], it.BorderSides, v => it.BorderSides = v, "PropSides");
                    AddNumber(L.T("มุมมน (มม.)"), it.Radius, v => it.Radius = v, "PropRadius");
                });
        }

        AddSection(L.T("เส้นและการหมุน"));
        // Line style and colour are offered only for framed items and lines. Rotation and opacity
        // below apply to every type.
        if (framed || it.IsLine)
            AddRow(() =>
            {
                AddChoice(L.T("ลายเส้น"), [(null, L.T("เส้นทึบ")), ("dashed", L.T("เส้นประ")), ("dotted", L.T("จุด")), ("double", L.T("เส้นคู่"))],
                    it.LineStyle, v => it.LineStyle = v, "PropLineStyle");
                AddText(L.T("สีเส้น (เช่น #2F6BFF)"), it.LineColor, v => it.LineColor = v, "PropLineColor");
            });
        AddRow(() =>
        {
            AddNumber(L.T("หมุน (องศา)"), it.Rotate, v => it.Rotate = v, "PropRotate");
            // Opacity is clamped to 0.05–1, and an empty box stores null.
            AddNumber(L.T("ความทึบ (0.05–1)"), it.Opacity, v => it.Opacity = v, "PropOpacity", 0.05, 1);
        });
        if (it.Type == Item.Text)
            AddHint(L.T("ลายน้ำ: ข้อความตัวใหญ่ หมุน -30 ความทึบ 0.12 และใส่ \"แสดงเมื่อ\" เช่น o.state == 'draft'"));

        AddSection(L.T("เงื่อนไข"));
        // An unset page choice shows as all pages.
        AddChoice(L.T("พิมพ์ที่หน้า"), Names.Pages, it.Pages ?? "all", v => it.Pages = v, "PropPages");
        AddText(L.T("แสดงเมื่อ (นิพจน์ เว้นว่าง = แสดงเสมอ)"), it.VisibleIf, v => it.VisibleIf = v, "PropVisibleIf", expr: true);
        // Only the texty items get a conditional style.
        if (!texty) return;
        // The page applies a changed colour only to plain texts and fields.
        StyleIf S() => it.StyleIf ??= new StyleIf();
        // A cleared condition is stored as an empty string, which keeps the style object.
        AddText(L.T("เปลี่ยนสีเมื่อ (นิพจน์ เช่น o.amount_residual > 0)"), it.StyleIf?.When, v => S().When = v ?? "", "PropStyleWhen", expr: true);
        AddRow(() =>
        {
            AddText(L.T("สีตัวอักษร"), it.StyleIf?.Color, v => S().Color = v, "PropStyleColor");
            AddText(L.T("สีพื้น"), it.StyleIf?.Background, v => S().Background = v, "PropStyleBackground");
        });
        AddCheck(L.T("ตัวหนาด้วย"), it.StyleIf?.Bold == true, v => S().Bold = On(v), "PropStyleBold");
    }

    /// <summary>
    /// Creates and stores the font on the first write. Reads use it.Font directly, so showing an
    /// item adds nothing to it.
    /// </summary>
    static FontSpec Font(Item it) => it.Font ??= new FontSpec();

    /// <summary>Unticked is stored as null, so the JSON leaves it out.</summary>
    static bool? On(bool v) => v ? true : null;

    /// <summary>A name per line; blank lines are dropped and no names give null.</summary>
    static List<string>? Lines(string? text) =>
        (text ?? "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList() is { Count: > 0 } list ? list : null;

    // ---------- edits ----------

    /// <summary>
    /// Every change goes through Edit. A change that alters which editors belong on the panel
    /// rebuilds it once the current event is over.
    /// </summary>
    void Do(Action apply, bool rebuild = false)
    {
        // Edit lets the owner wrap the change. The checks run after it, so the warnings see the
        // new values.
        Edit(apply);
        checks?.Invoke();
        // The rebuild is queued rather than run at once, so the control whose event started the
        // edit is not removed while its handler is still running.
        if (rebuild) Refresh();
    }

    /// <summary>
    /// Queued on the dispatcher, so it runs after the current input event. Every queued refresh
    /// rebuilds from the remembered design, selection and column.
    /// </summary>
    void Refresh() => Dispatcher.InvokeAsync(() => Show(design, selection, column));

    /// <summary>
    /// A domain is JSON: a list of ["field", "operator", value] triples, with "&amp;", "|" and "!" between
    /// them as Odoo allows. Empty text is no domain.
    /// </summary>
    static bool TryDomain(string text, out JsonArray? domain)
    {
        domain = null;
        // Empty text is valid and gives no domain.
        if (text.Length == 0) return true;
        // Text that parses to something other than an array, such as an object or null, gives a
        // null domain and fails the check below.
        try { domain = JsonNode.Parse(text) as JsonArray; }
        catch (JsonException) { return false; }
        // Each entry must be either a triple whose first element is a string or one of the
        // operator strings. For example, ["|", ["a","=",1], ["b","=",2]] passes, while [["a","="]]
        // fails because its entry has two elements. The operator and value inside a triple are not
        // checked.
        return domain != null && domain.All(n =>
            n is JsonArray { Count: 3 } leaf ? leaf[0] is JsonValue name && name.TryGetValue(out string? _)
            : n is JsonValue op && op.TryGetValue(out string? o) && o is "&" or "|" or "!");
    }

    // ---------- completion ----------

    /// <summary>
    /// The fields after an expression path. Its root names the model: o, object, doc and docs the
    /// design's, line the lines table's rows (the analysed records in an analysis), sub the rows of
    /// the sub-table being edited, user the users'; each later name follows a relation.
    /// </summary>
    async Task<List<OdooField>?> FieldsAt(string path, Item? sub) =>
        await ModelOf(path, sub) is { } model && FieldsOf(model) is { } fields ? await fields : null;

    async Task<string?> ModelOf(string path, Item? sub)
    {
        // The first name picks the root model, and each later name follows that field's relation.
        string[] names = path.Split('.');
        // The line rules are tried in order: an analysis's records, then the documents marker,
        // then the relation of the lines field on the design's model. For sub, the sub-table's own
        // value, such as o.invoice_line_ids, is resolved as a path with no sub, so the recursion
        // stops after one level.
        string? model = names[0] switch
        {
            "o" or "object" or "doc" or "docs" => design.Model,
            "user" => "res.users",
            "line" when design.IsAnalysis => design.Analysis?.Model,
            "line" when design.Lines?.Field == "__docs__" => design.Model,
            "line" when design.Lines?.Field is { Length: > 0 } lines => await Relation(design.Model, lines),
            "sub" when sub?.Value is { Length: > 0 } rows => await ModelOf(rows.Trim(), null),
            _ => null,
        };
        // For line.product_id with the lines field invoice_line_ids on account.move, the root is
        // the relation of invoice_line_ids, and the loop then follows product_id. Once a name has
        // no relation the model stays null and the rest of the path is skipped.
        foreach (string name in names.Skip(1))
            if (model != null) model = await Relation(model, name);
        return model;
    }

    /// <summary>
    /// Null when FieldsOf has no list for the model or the field is missing. A plain field also
    /// gives its own null Relation.
    /// </summary>
    async Task<string?> Relation(string model, string field) =>
        FieldsOf(model) is { } fields ? (await fields).FirstOrDefault(f => f.Name == field)?.Relation : null;

    // ---------- building blocks ----------

    T Add<T>(T element) where T : UIElement
    {
        target.Children.Add(element);
        return element;
    }

    /// <summary>Builds into a row or strip: the helpers called by <paramref name="build"/> fill it.</summary>
    void Into(Panel panel, Action build)
    {
        // The panel is added to the current target before it becomes the target itself.
        Add(panel);
        var outer = target;
        target = panel;
        build();
        // The outer target is restored after the build, so rows nested inside strips return to the
        // right panel.
        target = outer;
    }

    /// <summary>Editors side by side, in equal columns.</summary>
    void AddRow(Action build) => Into(new UniformGrid { Rows = 1 }, build);

    void AddHeading(string title, string? subtitle)
    {
        Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        // An empty subtitle adds nothing.
        if (!string.IsNullOrEmpty(subtitle)) AddHint(subtitle);
    }

    void AddSection(string title) => Add(new TextBlock
    {
        Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0),
    });

    /// <summary>
    /// Returns the block, so callers can change its text and visibility later.
    /// </summary>
    TextBlock AddHint(string text, Brush? brush = null) => Add(new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = brush ?? Ui.Res("MutedBrush"), FontSize = 11.5,
        Margin = new Thickness(0, 4, 0, 0),
    });

    /// <summary>A control under its label; an empty label leaves the control alone.</summary>
    C AddField<C>(string label, C control, string id) where C : Control
    {
        // The automation id is also the key for restoring focus. A repeated id keeps the last
        // control.
        AutomationProperties.SetAutomationId(control, id);
        // The label also serves as the accessible name.
        if (label.Length > 0) AutomationProperties.SetName(control, label);
        byId[id] = control;
        // Inside a row, the right margin separates the side-by-side cells.
        var cell = new StackPanel { Margin = new Thickness(0, 0, target is UniformGrid ? 8 : 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        if (label.Length > 0) cell.Children.Add(Ui.Label(label).Also(l => l.TextWrapping = TextWrapping.Wrap));
        cell.Children.Add(control);
        Add(cell);
        return control;
    }

    /// <summary>
    /// A text box that stores what is typed, empty as null. An expression box completes Odoo field
    /// names; a box with a rule stores only text that keeps it and shows its error otherwise.
    /// </summary>
    TextBox AddText(string label, string? value, Action<string?> set, string id, bool expr = false, bool multi = false,
        Item? sub = null, Func<string, bool>? valid = null, string? error = null)
    {
        // The text is set before the handler is attached, so filling in the stored value does not
        // count as an edit.
        var box = AddField(label, new TextBox { Style = Ui.Style("Field"), Text = value ?? "" }, id);
        if (multi)
        {
            box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap;
            // A NaN height lets a multi-line box grow with its text, starting from a minimum of
            // 56.
            box.Height = double.NaN; box.MinHeight = 56; box.VerticalContentAlignment = VerticalAlignment.Top;
        }
        if (expr)
        {
            box.FontFamily = Ui.Mono;
            // Completion receives the typed path and resolves its fields through FieldsAt, with
            // sub captured for sub-table columns.
            Completion.Attach(box, path => FieldsAt(path, sub));
        }
        var warn = error == null ? null : AddHint(error, Ui.Res("DangerBrush"));
        bool check()
        {
            // The rule sees the trimmed text, but the stored text is untrimmed unless set trims
            // it.
            bool ok = valid?.Invoke(box.Text.Trim()) ?? true;
            if (warn != null) warn.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
            return ok;
        }
        // Runs once, so a stored invalid value shows its error straight away.
        check();
        // An empty box stores null. Text that fails the rule is not stored, so the last valid
        // value stays in the design.
        box.TextChanged += (_, _) => { if (check()) Do(() => set(box.Text.Length > 0 ? box.Text : null)); };
        return box;
    }

    /// <summary>A domain box: kept only when it reads as a domain.</summary>
    TextBox AddDomain(string label, JsonArray? value, Action<JsonArray?> set, string id)
    {
        // parsed is written by the rule and read by set. The rule runs first on each change, so
        // set stores the domain parsed from the text just typed, or null for empty text.
        JsonArray? parsed = null;
        return AddText(label, value?.ToJsonString(Compact), _ => set(parsed), id,
            valid: s => TryDomain(s, out parsed), error: L.T("เงื่อนไขต้องเขียนแบบ [[\"ฟิลด์\", \"=\", \"ค่า\"]]"));
    }

    /// <summary>
    /// A number in mm, pt or a count (Ui.ParseNumber: "1,5" is 1.5). Empty is null; text that is
    /// no number yet, such as a lone "-", changes nothing. A stated range is kept.
    /// </summary>
    TextBox AddNumber(string label, double? value, Action<double?> set, string id,
        double min = double.MinValue, double max = double.MaxValue)
    {
        var box = AddField(label, new TextBox { Style = Ui.Style("Field"), Text = value is { } v ? Ui.Num(v) : "" }, id);
        box.TextChanged += (_, _) =>
        {
            double? n = Ui.ParseNumber(box.Text);
            // A parse failure on non-empty text is ignored. A number is clamped, so 1.5 with a
            // range of 0.05–1 stores 1.
            if (n != null || box.Text.Trim().Length == 0) Do(() => set(n is { } x ? Math.Clamp(x, min, max) : null));
        };
        return box;
    }

    /// <summary>A list of (code, name); the code is stored, null for "not set".</summary>
    ComboBox AddChoice(string label, IEnumerable<(string? Code, string Name)> choices, string? value, Action<string?> set,
        string id, bool rebuild = false)
    {
        var combo = AddField(label, new ComboBox { Height = 30 }, id);
        foreach (var (code, name) in choices)
        {
            var item = new ComboBoxItem { Content = name, Tag = code };
            combo.Items.Add(item);
            // The selection is made before the handler is attached, so preselecting does not
            // trigger an edit. A value that matches no code leaves nothing selected.
            if (code == value) combo.SelectedItem = item;
        }
        combo.SelectionChanged += (_, _) =>
        {
            // The tag holds the code, so a null code stores null.
            if (combo.SelectedItem is ComboBoxItem item) Do(() => set(item.Tag as string), rebuild);
        };
        return combo;
    }

    /// <summary>A list of Names, whose codes are never null.</summary>
    ComboBox AddChoice(string label, (string Code, string Name)[] names, string? value, Action<string?> set, string id,
        bool rebuild = false) => AddChoice(label, names.Select(n => ((string?)n.Code, n.Name)), value, set, id, rebuild);

    CheckBox AddCheck(string text, bool value, Action<bool> set, string id, bool rebuild = false)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, IsChecked = value,
            Margin = new Thickness(0, 8, 10, 0),
        };
        AutomationProperties.SetAutomationId(box, id);
        byId[id] = box;
        // Click fires only on user action, not when IsChecked is set in code, so building the
        // panel causes no edit.
        box.Click += (_, _) => Do(() => set(box.IsChecked == true), rebuild);
        return Add(box);
    }

    Button AddButton(string text, Action click, string id, string? tip = null)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, Style = Ui.Style("BaseButton"),
            Margin = new Thickness(0, 6, 6, 0), HorizontalAlignment = HorizontalAlignment.Left, ToolTip = tip,
        };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => click();
        return Add(b);
    }

    /// <summary>
    /// A list (columns, measures) with add, remove and move buttons. <paramref name="own"/> gives
    /// the list to change, made on first use; <paramref name="select"/> picks an entry to edit;
    /// <paramref name="removeAt"/>, when given, removes an entry in place of a plain RemoveAt.
    /// </summary>
    void AddList<T>(List<T> shownList, Func<List<T>> own, Func<T, int, string> text, int selected, Action<int> select,
        string id, string add, Func<T> make, string remove, bool move, Action<int>? removeAt = null)
    {
        // The empty label places the list box on its own, without a heading.
        var list = AddField("", new ListBox { MaxHeight = 170, Margin = new Thickness(0, 6, 0, 0) }, id);
        for (int i = 0; i < shownList.Count; i++) list.Items.Add(text(shownList[i], i));
        // An out-of-range pick shows nothing selected.
        list.SelectedIndex = selected < shownList.Count ? selected : -1;
        // Clearing the selection to -1 is ignored. A real pick calls select, which rebuilds the
        // panel or hands the index to the owner.
        list.SelectionChanged += (_, _) => { if (list.SelectedIndex >= 0) select(list.SelectedIndex); };
        void swap(int by)
        {
            // Moves the selected entry by one place and keeps it selected. For example, moving
            // index 0 left gives -1, so nothing happens.
            int to = selected + by;
            if (to < 0 || to >= shownList.Count) return;
            Do(() => { var l = own(); (l[selected], l[to]) = (l[to], l[selected]); });
            select(to);
        }
        Into(new WrapPanel(), () =>
        {
            // The new entry is appended and selected. own creates the list first when the item had
            // none.
            AddButton(add, () => { Do(() => own().Add(make())); select(own().Count - 1); }, id + "Add");
            // The remove and move buttons appear only with a valid pick. This return leaves only
            // the strip's build, not AddList.
            if (selected < 0 || selected >= shownList.Count) return;
            // After a removal the pick stays at the same index or moves to the new last entry. For
            // example, removing index 2 of 3 selects 1, and removing the only entry selects -1.
            AddButton(remove, () => { Do(() => (removeAt ?? own().RemoveAt)(selected)); select(Math.Min(selected, own().Count - 1)); }, id + "Remove");
            if (!move) return;
            AddButton(L.T("เลื่อนไปทางซ้าย"), () => swap(-1), id + "Left");
            AddButton(L.T("เลื่อนไปทางขวา"), () => swap(1), id + "Right");
        });
    }
}
