/*
 * Edits one part of a standard Odoo report by holding a JSON list of patch operations in memory
 * and letting the server apply them. Picking a report loads its parts and up to 30 sample records.
 * Picking a part loads that part's saved operations. Each edit appends an operation, then asks the
 * server for a fresh outline and a PDF preview built from the full list. The shared state is key
 * (the current part), ops, dirty, outline and selected, and key is null until a part of the
 * current report is chosen. Saving sends ops for key, and reset sends an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalroRio.Data;
using GalroRio.Model;

namespace GalroRio.Views;

/// <summary>Select a standard Odoo report template, cut away the parts you don't
/// want, adjust formatting or add a field, preview in Odoo's own engine, and save back to
/// Odoo. Nothing is saved until the button is pressed.</summary>
internal sealed class StandardReportWindow : Window
{
    /// <summary>
    /// Client for every server call made by the window; it is passed in, not created here.
    /// </summary>
    private readonly OdooClient odoo;

    /// <summary>
    /// The layout is built here, but reports are only fetched once Loaded fires, so the window is
    /// on screen while the first request runs.
    /// </summary>
    public StandardReportWindow(OdooClient odoo)
    {
        this.odoo = odoo;
        Title = L.F("แก้รายงานมาตรฐานของ Odoo — {0}", odoo.Connection.Title);
        Width = 1500;
        Height = 950;
        Owner = Application.Current.MainWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = (FontFamily)Application.Current.Resources["UiFont"];
        Background = Brushes.White;
        Content = Layout();
        Loaded += async (_, _) => await LoadReportsAsync();
        // The close prompt appears only while dirty is set; declining it cancels the close and
        // keeps the unsaved ops.
        Closing += (_, e) =>
        {
            if (dirty && !Ui.Confirm(L.T("ยังไม่ได้บันทึกการเปลี่ยนแปลงลง Odoo — ปิดโดยไม่บันทึก?"), this, MessageBoxImage.Warning))
                e.Cancel = true;
        };
        // PreviewKeyDown tunnels down from the window, so F5 reaches this handler whichever child
        // has focus; the task is discarded because PreviewAsync reports its own errors.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5) { _ = PreviewAsync(); e.Handled = true; }
        };
    }

    #region Layout

    /// <summary>
    /// Item tags differ per box: reportBox items carry a StandardReport, partBox items a template
    /// key string, recordBox items an int record id; the handlers below pattern-match on exactly
    /// these.
    /// </summary>
    private readonly ComboBox reportBox = new() { Width = 360, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox partBox = new() { Width = 320, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox recordBox = new() { Width = 220, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TreeView tree = new() { BorderThickness = new Thickness(0) };
    /// <summary>
    /// found and tree share one grid cell; Filter shows exactly one of them depending on whether
    /// the search text is empty.
    /// </summary>
    private readonly ListBox found = new() { BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed };
    private readonly TextBox search = new() { Style = Ui.Style("Field"), Margin = new Thickness(8, 6, 8, 6) };
    /// <summary>
    /// Filled only by ShowActions and its helpers, and cleared on every rebuild.
    /// </summary>
    private readonly StackPanel actions = new() { Margin = new Thickness(12, 8, 12, 8) };
    /// <summary>
    /// While ops is non-empty, row i here describes ops[i]; RemoveChangeAsync removes by that
    /// shared index.
    /// </summary>
    private readonly ListBox changes = new() { MinHeight = 120, MaxHeight = 260, Margin = new Thickness(12, 0, 12, 8) };
    private readonly PdfPagesView pages = new();
    private readonly TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Builds a DockPanel with the toolbar on top, the status bar at the bottom and a five-column
    /// grid filling the rest: outline pane, splitter, star-sized preview, splitter, actions pane.
    /// </summary>
    private UIElement Layout()
    {
        TextBlock Caption(string t) => new() { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0), Foreground = Ui.Res("MutedBrush") };

        var bar = new WrapPanel { Margin = new Thickness(8, 6, 8, 6) };
        bar.Children.Add(Caption(L.T("รายงาน")));
        AutomationProperties.SetAutomationId(reportBox, "StdReport");
        bar.Children.Add(reportBox);
        bar.Children.Add(Caption(L.T("ส่วน")));
        AutomationProperties.SetAutomationId(partBox, "StdPart");
        bar.Children.Add(partBox);
        bar.Children.Add(Caption(L.T("ตัวอย่างจาก")));
        AutomationProperties.SetAutomationId(recordBox, "StdRecord");
        bar.Children.Add(recordBox);
        bar.Children.Add(Ui.VLine());
        bar.Children.Add(Ui.Tool("\uE7B3", L.T("ดูตัวอย่าง"), L.T("ให้ Odoo พิมพ์พร้อมการเปลี่ยนแปลง โดยยังไม่บันทึก (F5)"), async (_, _) => await PreviewAsync(), "StdPreview"));
        bar.Children.Add(Ui.Tool("\uE74E", L.T("บันทึกลง Odoo"), L.T("ใช้การเปลี่ยนแปลงนี้กับรายงานจริง"), async (_, _) => await SaveAsync(), "StdSave", Ui.Res("OdooBrush")));
        bar.Children.Add(Ui.Tool("\uE777", L.T("คืนค่าเดิม"), L.T("ลบการเปลี่ยนแปลงทั้งหมดของส่วนนี้ ให้กลับเป็นแบบเดิมของ Odoo"), async (_, _) => await ResetAsync(), "StdReset"));
        bar.Children.Add(Ui.Tool("\uE81C", L.T("ประวัติ"), L.T("เปิดการเปลี่ยนแปลงชุดก่อนหน้าของส่วนนี้มาแก้ต่อ"), async (_, _) => await HistoryAsync(), "StdHistory"));
        bar.Children.Add(Ui.VLine());
        bar.Children.Add(Ui.Tool("\uE790", L.T("รูปแบบเอกสารบริษัท"), L.T("แบบหัว/ท้ายกระดาษ สี ฟอนต์ ข้อความหัว/ท้ายกระดาษของบริษัท"), (_, _) => CompanyLayoutDialog.Show(odoo, this), "StdCompany"));

        reportBox.SelectionChanged += async (_, _) => await ReportChangedAsync();
        partBox.SelectionChanged += async (_, _) => await PartChangedAsync();
        recordBox.SelectionChanged += async (_, _) => { if (key is not null) await PreviewAsync(); };

        var root = new DockPanel();
        // toolbar row (fixed) — one click per function
        var toolBar = new Border { Child = bar, BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(toolBar, Dock.Top);
        root.Children.Add(toolBar);
        // status bar
        var statusBar = new Border { Child = status, Height = 28, Background = Ui.Res("PageBrush"), BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 1, 0, 0) };
        AutomationProperties.SetAutomationId(status, "StdStatus");
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);

        // three resizable panes: parts | preview | actions
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360), MinWidth = 200 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360), MinWidth = 260 });

        // pane 1: parts list
        var left = new DockPanel();
        // The hint sits in the same cell as the search box; IsHitTestVisible false lets clicks
        // fall through to the TextBox beneath it.
        var searchWrap = new Grid();
        searchWrap.Children.Add(search);
        var hint = new TextBlock { Text = L.T("ค้นหาในรายงาน (ข้อความ ฟิลด์ ชื่อ)…"), Foreground = Ui.Res("MutedBrush"),
            IsHitTestVisible = false, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        searchWrap.Children.Add(hint);
        search.TextChanged += (_, _) =>
        {
            hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Filter();
        };
        DockPanel.SetDock(searchWrap, Dock.Top);
        left.Children.Add(searchWrap);
        AutomationProperties.SetAutomationId(tree, "StdOutline");
        AutomationProperties.SetAutomationId(search, "StdSearch");
        AutomationProperties.SetAutomationId(found, "StdFound");
        // Virtualizing the tree means item containers are generated only for rows in view.
        VirtualizingPanel.SetIsVirtualizing(tree, true);
        // Tree and search results both route to Select through the OutlineNode stored in the
        // item's Tag.
        tree.SelectedItemChanged += (_, _) =>
        {
            if (tree.SelectedItem is TreeViewItem { Tag: OutlineNode n }) Select(n);
        };
        found.SelectionChanged += (_, _) =>
        {
            if (found.SelectedItem is ListBoxItem { Tag: OutlineNode n }) Select(n);
        };
        var list = new Grid();
        list.Children.Add(tree);
        list.Children.Add(found);
        left.Children.Add(list);
        grid.Children.Add(left);

        var splitter1 = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Ui.Res("LineBrush") };
        Grid.SetColumn(splitter1, 1);
        grid.Children.Add(splitter1);

        // pane 2: preview
        Grid.SetColumn(pages, 2);
        grid.Children.Add(pages);
        // A word clicked in the preview becomes the search text, which raises TextChanged and so
        // runs Filter over the outline.
        pages.TextClicked += word => search.Text = word;
        pages.ToolTip = L.T("คลิกข้อความบนตัวอย่างเพื่อหาส่วนนั้นในรายการด้านซ้าย");

        var splitter2 = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Ui.Res("LineBrush") };
        Grid.SetColumn(splitter2, 3);
        grid.Children.Add(splitter2);

        // pane 3: actions + changes
        var right = new DockPanel();
        var changesPanel = new StackPanel();
        changesPanel.Children.Add(new TextBlock { Text = L.T("การเปลี่ยนแปลงของส่วนนี้"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 8, 12, 4) });
        AutomationProperties.SetAutomationId(changes, "StdChanges");
        changesPanel.Children.Add(changes);
        var undo = Ui.Tool("\uE74D", L.T("เอาการเปลี่ยนแปลงที่เลือกออก"), L.T("เอาออกจากรายการ (ยังไม่บันทึกจนกว่าจะกดบันทึกลง Odoo)"), async (_, _) => await RemoveChangeAsync(), "StdRemove");
        undo.HorizontalAlignment = HorizontalAlignment.Left;
        undo.Margin = new Thickness(8, 0, 8, 8);
        changesPanel.Children.Add(undo);
        DockPanel.SetDock(changesPanel, Dock.Bottom);
        right.Children.Add(new Border { Child = changesPanel, BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 1, 0, 0) });

        // Re-docks the first child, the changes border, at the bottom; the ScrollViewer added next
        // is the last child and fills what is left.
        right.Children[0].SetValue(DockPanel.DockProperty, Dock.Bottom);
        var scroll = new ScrollViewer { Content = actions, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        right.Children.Add(scroll);
        Grid.SetColumn(right, 4);
        grid.Children.Add(right);

        root.Children.Add(grid);
        return root;
    }

    #endregion

    #region Load and preview

    /// <summary>
    /// Full report list returned by the server, in combo order.
    /// </summary>
    private List<StandardReport> reports = new();
    /// <summary>
    /// Parts of the current report; RecordVar and Main are read from it.
    /// </summary>
    private ReportTemplates? parts;
    /// <summary>
    /// Template key of the part being edited; null between a report change and the selection of its
    /// part.
    /// </summary>
    private string? key;
    /// <summary>
    /// Patch operations for key, in order; changes shows one row per element, and the server
    /// receives the whole array for outline, preview and save.
    /// </summary>
    private JsonArray ops = new();
    /// <summary>
    /// True once ops differs from what was last loaded from or saved to the server.
    /// </summary>
    private bool dirty;
    private List<OutlineNode> outline = new();
    /// <summary>
    /// Node shown in the actions pane; kept across outline rebuilds by matching XPath.
    /// </summary>
    private OutlineNode? selected;
    /// <summary>
    /// Token source of the newest preview; starting another preview cancels it.
    /// </summary>
    private CancellationTokenSource? previewCts;

    /// <summary>
    /// Setting SelectedIndex raises SelectionChanged, which runs ReportChangedAsync, so choosing
    /// the report here also loads its parts and records. account.report_invoice is preferred;
    /// otherwise the first report is chosen.
    /// </summary>
    private async System.Threading.Tasks.Task LoadReportsAsync()
    {
        try
        {
            status.Text = L.T("กำลังโหลดรายงานของ Odoo…");
            reports = await odoo.StandardReportsAsync();
            foreach (var r in reports)
                reportBox.Items.Add(new ComboBoxItem { Content = r.Name + "   (" + r.Model + ")", Tag = r });
            var invoice = reports.FindIndex(r => r.ReportName == "account.report_invoice");
            reportBox.SelectedIndex = invoice >= 0 ? invoice : 0;
            await ShowThaiStatusAsync();
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>Tell the user plainly when the server's fonts can't draw Thai, instead of
    /// only mangling the letters in the preview.</summary>
    private async System.Threading.Tasks.Task ShowThaiStatusAsync()
    {
        try
        {
            var info = await odoo.InfoAsync();
            // Only a string value under thai_font counts as present; a missing key, null or a
            // non-string value takes the warning branch.
            var font = (info?["thai_font"] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;
            status.Text = font is not null
                ? L.T("ฟอนต์ไทยและการตัดคำไทยของรายงานมาตรฐาน: ใช้งานอยู่")
                : L.T("ติดตั้งฟอนต์ไทยให้ server ไม่ได้ — รายงานมาตรฐานอาจแสดงภาษาไทยเป็นกล่อง (ดู log ของ Odoo)");
        }
        catch { }
    }

    /// <summary>
    /// Null while no report item is selected.
    /// </summary>
    private StandardReport? Report => (reportBox.SelectedItem as ComboBoxItem)?.Tag as StandardReport;

    /// <summary>
    /// Rebuilds the part list, indenting two spaces per depth, starring the main part and appending
    /// the change count. For example, a part at Depth 2 with 3 changes shows four spaces, the key
    /// and "(3 …)". The company header/footer layout is always added as the last item.
    /// </summary>
    private async System.Threading.Tasks.Task ReportChangedAsync()
    {
        var report = Report;
        if (report is null || !ConfirmLeave()) return;
        // No part is loaded until the new report's part is chosen, so picking a record meanwhile
        // previews nothing with the old part.
        key = null;
        try
        {
            parts = await odoo.ReportTemplatesAsync(report.Id);
            // Clearing raises SelectionChanged with no selected item; PartChangedAsync then
            // returns at its first check.
            partBox.Items.Clear();
            foreach (var p in parts.Templates)
            {
                partBox.Items.Add(new ComboBoxItem
                {
                    Content = new string(' ', p.Depth * 2) + (p.Key == parts.Main ? "★ " : "") + p.Key
                              + (p.Changes > 0 ? L.F("  ({0} การเปลี่ยนแปลง)", p.Changes) : ""),
                    Tag = p.Key,
                    ToolTip = p.Name
                });
            }
            partBox.Items.Add(new ComboBoxItem
            {
                Content = L.F("หัว/ท้ายกระดาษของบริษัท ({0})", parts.Layout),
                Tag = parts.Layout,
                ToolTip = L.T("เปลี่ยนที่นี่มีผลกับทุกรายงานของบริษัท")
            });
            recordBox.Items.Clear();
            // Up to 30 records are fetched, filtered by PrintableDomain when it gives one,
            // otherwise by an empty domain.
            foreach (var r in await odoo.RecordsAsync(report.Model, "", 30, OdooClient.PrintableDomain(report.Model) ?? new JsonArray()))
                recordBox.Items.Add(new ComboBoxItem { Content = r.Name, Tag = r.Id });
            // This raises recordBox's SelectionChanged, but key is still null, so nothing is
            // previewed yet.
            if (recordBox.Items.Count > 0) recordBox.SelectedIndex = 0;
            // If Main is not in the list, FindIndex returns -1 and Math.Max picks item 0; the
            // resulting selection change runs PartChangedAsync.
            var main = partBox.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (string?)i.Tag == parts.Main);
            partBox.SelectedIndex = Math.Max(0, main);
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Returns true when nothing is unsaved or when the user agrees to discard, in which case dirty
    /// is cleared; returns false and leaves everything as it was when the user declines.
    /// </summary>
    private bool ConfirmLeave()
    {
        // SelectionChanged also fires while clearing the list to rebuild it, when no part
        // has been selected yet — nothing to keep, and no reason to ask.
        if (!dirty) return true;
        if (!Ui.Confirm(L.T("ยังไม่ได้บันทึกการเปลี่ยนแปลงของส่วนนี้ — ทิ้งไป?"), this, MessageBoxImage.Warning))
            return false;
        dirty = false;
        return true;
    }

    /// <summary>
    /// Loads the server's saved ops for the selected part, marks them clean, then rebuilds the
    /// outline and previews. Reselecting the same key skips the discard prompt.
    /// </summary>
    private async System.Threading.Tasks.Task PartChangedAsync()
    {
        if (partBox.SelectedItem is not ComboBoxItem { Tag: string newKey }) return;
        if (newKey != key && !ConfirmLeave()) return;
        key = newKey;
        try
        {
            ops = await odoo.OperationsAsync(newKey);
            dirty = false;
            await RefreshOutlineAsync();
            await PreviewAsync();
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Asks the server for the outline with the current ops applied, so the tree reflects unsaved
    /// edits.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshOutlineAsync()
    {
        if (key is null) return;
        var keepXPath = selected?.XPath;
        // Nodes arrive as a flat list in document order with a Depth on each; the stack below
        // turns that into nesting.
        outline = await odoo.OutlineAsync(key, ops);
        tree.Items.Clear();
        var stack = new List<TreeViewItem>();
        foreach (var n in outline)
        {
            var item = new TreeViewItem { Header = NodeHeader(n), Tag = n, IsExpanded = n.Depth < 3 };
            while (stack.Count > n.Depth) stack.RemoveAt(stack.Count - 1);
            if (stack.Count == 0) tree.Items.Add(item);
            else stack[^1].Items.Add(item);
            stack.Add(item);
        }
        RefreshChanges();
        Filter();
        // Only the actions pane follows the kept node; the tree item itself is not reselected. If
        // the XPath no longer exists, selected becomes null and the pane shows the prompt.
        selected = keepXPath is null ? null : outline.FirstOrDefault(n => n.XPath == keepXPath);
        ShowActions();
    }

    /// <summary>
    /// Shows the tag in small monospace, then the label. The label uses the Odoo colour when the
    /// node has a t-field, t-out or t-esc attribute. The row is dimmed to 0.45 opacity when its
    /// style contains display:none with spaces removed, so "display: none" also counts.
    /// </summary>
    private static StackPanel NodeHeader(OutlineNode n)
    {
        var printsField = n.Attrs.Keys.Any(k => k is "t-field" or "t-out" or "t-esc");
        var hidden = n.Attrs.TryGetValue("style", out var s) && s.Replace(" ", "").Contains("display:none");
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Opacity = hidden ? 0.45 : 1 };
        panel.Children.Add(new TextBlock { Text = n.Tag, FontFamily = Ui.Mono, FontSize = 11, Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = n.Label,
            Foreground = printsField ? Ui.Res("OdooBrush") : Ui.Res("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 420, TextTrimming = TextTrimming.CharacterEllipsis
        });
        return panel;
    }

    /// <summary>Filter is the point of this window: you can't find a field's line by eye.</summary>
    private void Filter()
    {
        // Labels are matched with current-culture case-insensitive Contains and attribute values
        // with ordinal case-insensitive Contains; at most 300 hits are listed.
        var q = search.Text.Trim();
        found.Visibility = q.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        tree.Visibility = q.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        // With an empty query the tree returns and found keeps its old items, which are hidden.
        if (q.Length == 0) return;
        found.Items.Clear();
        foreach (var n in outline.Where(n => n.Label.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                             || n.Attrs.Values.Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase))).Take(300))
        {
            found.Items.Add(new ListBoxItem { Content = NodeHeader(n), Tag = n, ToolTip = n.XPath });
        }
    }

    private void Select(OutlineNode n)
    {
        selected = n;
        ShowActions();
    }
    #endregion

    #region Actions for the selected part

    /// <summary>
    /// Rebuilds the whole pane for the selected node, so text typed in its boxes is lost whenever
    /// the outline refreshes. Each button builds one op from node n through PatchOps and passes it
    /// to Add.
    /// </summary>
    private void ShowActions()
    {
        actions.Children.Clear();
        var n = selected;
        if (n is null)
        {
            actions.Children.Add(new TextBlock { Text = L.T("เลือกส่วนของรายงานจากรายการด้านซ้าย (ค้นหาด้วยข้อความที่เห็นบนรายงานได้) แล้วเลือกสิ่งที่จะทำ"), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("MutedBrush") });
            return;
        }
        actions.Children.Add(new TextBlock { Text = n.Label.Length > 0 ? n.Label : "<" + n.Tag + ">", FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        actions.Children.Add(new TextBlock { Text = n.XPath, FontFamily = Ui.Mono, FontSize = 11, Foreground = Ui.Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });

        Section(L.T("ซ่อน"));
        // The warning is shown only for a t element followed by t-else, because hiding it lets the
        // else branch render.
        Button(L.T("ซ่อนส่วนนี้"), "StdHide", () => Add(PatchOps.Hide(n)),
            n.Tag == "t" && n.HasElse ? L.T("ส่วนนี้มีเงื่อนไข t-else ตามมา: ถ้าซ่อน ส่วนที่เป็น else จะแสดงแทน") : null);

        // The text section appears only when the node has text of its own.
        if (n.OwnText is { } own)
        {
            Section(L.T("ข้อความ"));
            var text = Box(own, "StdText");
            Button(L.T("เปลี่ยนข้อความ"), "StdTextApply", () => Add(PatchOps.Text(n, text.Text)));
        }

        Section(L.T("รูปแบบ"));
        var size = Box("", "StdFontSize", L.T("ขนาด เช่น 14px"));
        var color = Box("", "StdColor", L.T("สีตัวอักษร เช่น #C00000"));
        var back = Box("", "StdBack", L.T("สีพื้น เช่น #F2F2F2"));
        var bold = new CheckBox { Content = L.T("ตัวหนา"), Margin = new Thickness(0, 6, 0, 0) };
        actions.Children.Add(bold);
        var align = new ComboBox { Height = 28, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (v, t) in new[] { ("", L.T("จัดข้อความ: ไม่เปลี่ยน")), ("left", L.T("ชิดซ้าย")), ("center", L.T("กึ่งกลาง")), ("right", L.T("ชิดขวา")) })
            align.Items.Add(new ComboBoxItem { Content = t, Tag = v });
        align.SelectedIndex = 0;
        actions.Children.Add(align);
        Button(L.T("ใช้รูปแบบ"), "StdStyleApply", () =>
        {
            var styles = new Dictionary<string, string>();
            var s = size.Text.Trim();
            // A size ending in a digit gets px: "14" becomes "14px", while "1.2em" and "12pt" stay
            // as typed. If every style input is blank, no op is added.
            if (s.Length > 0) styles["font-size"] = char.IsDigit(s[^1]) ? s + "px" : s;
            if (color.Text.Trim() is { Length: > 0 } c) styles["color"] = c;
            if (back.Text.Trim() is { Length: > 0 } bg) styles["background-color"] = bg;
            if (bold.IsChecked == true) styles["font-weight"] = "bold";
            if ((align.SelectedItem as ComboBoxItem)?.Tag is string a && a.Length > 0) styles["text-align"] = a;
            if (styles.Count > 0) Add(PatchOps.Style(n, styles));
        });

        Section(L.T("เพิ่มฟิลด์หรือข้อความ"));
        // The prefix for new field paths is the report's record variable, or "o" when none is
        // known.
        var recordVar = parts?.RecordVar ?? "o";
        var path = Box(recordVar + ".", "StdFieldPath", L.T("ฟิลด์ เช่น ") + recordVar + ".partner_id.vat");
        var pick = new Button { Content = L.T("เลือกฟิลด์…"), Style = Ui.Style("BaseButton"), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        pick.Click += async (_, _) =>
        {
            if (Report is not { } r) return;
            try
            {
                var fields = await odoo.FieldsAsync(r.Model);
                var f = Picker.Show(L.T("เลือกฟิลด์"), L.F("ฟิลด์ของ {0}", r.Model), fields,
                    x => x.Label, x => x.Name);
                // A many2one field gets .display_name appended, so picking partner_id gives
                // o.partner_id.display_name.
                if (f is not null) path.Text = recordVar + "." + f.Name + (f.Type == "many2one" ? ".display_name" : "");
            }
            catch (Exception ex) { Fail(ex); }
        };
        actions.Children.Add(pick);
        var label = Box("", "StdFieldLabel", L.T("คำนำหน้า (ไม่บังคับ) เช่น เลขผู้เสียภาษี:"));
        var format = new ComboBox { Height = 28, Margin = new Thickness(0, 6, 0, 0) };
        // An empty Tag means Odoo's own formatting; the other entries come from Names.Formats
        // minus the "text" code.
        format.Items.Add(new ComboBoxItem { Content = L.T("รูปแบบตาม Odoo"), Tag = "" });
        foreach (var (code, name) in Names.Formats.Where(f => f.Code != "text"))
            format.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        format.SelectedIndex = 0;
        actions.Children.Add(format);
        var where = Positions();
        actions.Children.Add(where);
        Button(L.T("เพิ่มฟิลด์"), "StdAddField", () =>
        {
            // Trailing dots are trimmed first, so the untouched prefix "o." becomes "o" and fails
            // the check. The shortest accepted path has three characters with a dot, such as
            // "o.x".
            var f = path.Text.Trim().TrimEnd('.');
            // The UserException propagates out of this lambda to Button's click handler, which
            // shows it through Ui.Warn.
            if (f.Length <= 2 || !f.Contains('.')) throw new UserException(L.T("ใส่ฟิลด์ที่จะเพิ่ม"));
            Add(PatchOps.Field(n, f, label.Text, Position(where), (format.SelectedItem as ComboBoxItem)?.Tag as string));
        });
        var words = Box("", "StdWords", L.T("หรือข้อความคงที่"));
        Button(L.T("เพิ่มข้อความ"), "StdAddWords", () =>
        {
            if (words.Text.Trim().Length == 0) throw new UserException(L.T("ใส่ข้อความที่จะเพิ่ม"));
            Add(PatchOps.Words(n, words.Text.Trim(), Position(where)));
        });

        Section(L.T("ย้าย"));
        var moveWhere = Positions();
        actions.Children.Add(moveWhere);
        Button(L.T("ย้ายส่วนนี้ไปที่…"), "StdMove", () =>
        {
            // The picker leaves out the node itself and everything under it, found by the XPath
            // prefix plus "/". Indentation stops growing at depth 12.
            var target = Picker.Show(L.T("ย้ายไปที่"), L.T("วางไว้เทียบกับส่วนไหน"),
                outline.Where(o => o != n && !o.XPath.StartsWith(n.XPath + "/")),
                o => new string(' ', Math.Min(o.Depth, 12) * 2) + (o.Label.Length > 0 ? o.Label : "<" + o.Tag + ">"), o => o.Tag);
            if (target is not null) Add(PatchOps.Move(n, target, Position(moveWhere)));
        });
        Section(L.T("แก้ QWeb (สำหรับผู้เชี่ยวชาญ)"));
        var xml = new TextBox
        {
            Text = n.Xml,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Ui.Mono,
            FontSize = 11.5,
            MinHeight = 90,
            MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetAutomationId(xml, "StdXml");
        actions.Children.Add(xml);
        // The raw XML text is passed through unchanged.
        Button(L.T("แทนที่ด้วย QWeb นี้"), "StdReplace", () => Add(PatchOps.Replace(n, xml.Text)));
    }

    private void Section(string text) => actions.Children.Add(new TextBlock
        { Text = text, FontWeight = FontWeights.SemiBold, Foreground = Ui.Res("AccentBrush"), Margin = new Thickness(0, 14, 0, 2) });

    /// <summary>
    /// Adds a text box to the actions pane. With a hint, the box is wrapped in a grid with a
    /// watermark that shows only while the text is empty, and the box's margin moves to the
    /// wrapper.
    /// </summary>
    private TextBox Box(string value, string id, string? hint = null)
    {
        var box = new TextBox { Text = value, Style = Ui.Style("Field"), Margin = new Thickness(0, 4, 0, 0), ToolTip = hint };
        AutomationProperties.SetAutomationId(box, id);
        if (hint is null) { actions.Children.Add(box); return box; }
        // Watermark overlay so an empty box says what it's for
        var wrap = new Grid { Margin = box.Margin };
        box.Margin = new Thickness(0);
        var watermark = new TextBlock
        {
            Text = hint, Foreground = Ui.Res("MutedBrush"), IsHitTestVisible = false,
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        box.TextChanged += (_, _) => watermark.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        watermark.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        wrap.Children.Add(box);
        wrap.Children.Add(watermark);
        actions.Children.Add(wrap);
        return box;
    }

    /// <summary>
    /// Adds an optional warning line and then the button. Exceptions thrown by click are caught and
    /// shown in a dialog instead of reaching WPF's dispatcher.
    /// </summary>
    private void Button(string text, string id, Action click, string? warning = null)
    {
        if (warning is not null)
            actions.Children.Add(new TextBlock { Text = warning, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("WarnBrush"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0) });
        var b = new Button { Content = text, Style = Ui.Style("BaseButton"), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) =>
        {
            try { click(); }
            catch (Exception ex) { Ui.Warn(ex, this); }
        };
        actions.Children.Add(b);
    }

    private static ComboBox Positions()
    {
        var c = new ComboBox { Height = 28, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (tag, label) in new[] { ("after", L.T("ต่อจากส่วนนี้")), ("before", L.T("ก่อนส่วนนี้")), ("inside", L.T("ข้างในส่วนนี้ (ท้ายสุด)")) })
            c.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        c.SelectedIndex = 0;
        return c;
    }
    /// <summary>
    /// Falls back to "after" if no position item is selected.
    /// </summary>
    private static string Position(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag as string ?? "after";
    #endregion

    #region Save

    /// <summary>
    /// async void because it is called from synchronous click lambdas; all errors are handled
    /// inside. PreviewAsync catches its own failures, so the rollback below runs for failures from
    /// RefreshOutlineAsync.
    /// </summary>
    private async void Add(JsonObject op)
    {
        var wasDirty = dirty;
        ops.Add(op);
        dirty = true;
        try
        {
            await RefreshOutlineAsync();
            await PreviewAsync();
        }
        catch (Exception ex)
        {
            // The op appended above is always the last one, so removing it undoes exactly this
            // change, and dirty goes back to what it was before.
            ops.RemoveAt(ops.Count - 1);
            dirty = wasDirty;
            RefreshChanges();
            Fail(ex);
        }
    }

    /// <summary>
    /// Removes the op at the selected row's index, which is the same as its position in ops. dirty
    /// is set even if the result equals the saved list.
    /// </summary>
    private async System.Threading.Tasks.Task RemoveChangeAsync()
    {
        if (changes.SelectedIndex < 0) return;
        ops.RemoveAt(changes.SelectedIndex);
        dirty = true;
        try { await RefreshOutlineAsync(); await PreviewAsync(); }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Lists one description per op, with the op's xpath as tooltip; an empty list shows a disabled
    /// placeholder row.
    /// </summary>
    private void RefreshChanges()
    {
        changes.Items.Clear();
        foreach (var op in ops)
            changes.Items.Add(new ListBoxItem { Content = PatchOps.Describe(op), ToolTip = op?["xpath"]?.GetValue<string>() });
        if (changes.Items.Count == 0)
            changes.Items.Add(new ListBoxItem { Content = L.T("(ยังไม่มี — เป็นแบบเดิมของ Odoo)"), IsEnabled = false });
    }

    /// <summary>
    /// Cancels any running preview before starting this one. After the await, a request that was
    /// superseded drops its PDF, and its errors are ignored by the exception filter. With no record
    /// selected, an empty id array is sent.
    /// </summary>
    private async System.Threading.Tasks.Task PreviewAsync()
    {
        var report = Report;
        if (report is null || key is null) return;
        previewCts?.Cancel();
        var cts = previewCts = new CancellationTokenSource();
        status.Text = L.T("Odoo กำลังพิมพ์ตัวอย่าง…");
        try
        {
            var recordIds = (recordBox.SelectedItem as ComboBoxItem)?.Tag is int id ? new[] { id } : Array.Empty<int>();
            var pdf = await odoo.PatchPreviewAsync(report.Id, recordIds, key, ops, cts.Token);
            if (cts.IsCancellationRequested) return;
            await pages.ShowAsync(pdf);
            status.Text = L.F("ตัวอย่าง {0} • การเปลี่ยนแปลง {1} รายการ{2}",
                report.Name, ops.Count, dirty ? L.T(" • ยังไม่ได้บันทึก") : "");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!cts.IsCancellationRequested) { Fail(ex); }
    }

    /// <summary>
    /// After confirmation, sends ops for key and clears dirty. The part labels are then re-fetched
    /// so they show the new change counts.
    /// </summary>
    private async System.Threading.Tasks.Task SaveAsync()
    {
        if (key is null) return;
        if (!Ui.Confirm(L.F("ใช้การเปลี่ยนแปลง {0} รายการกับ {1} ใน {2}?\n\nผู้ใช้ Odoo จะได้รายงานแบบใหม่ทันที (กด \"คืนค่าเดิม\" เพื่อกลับเป็นแบบของ Odoo ได้ทุกเมื่อ)", ops.Count, key, odoo.Connection.Title), this, MessageBoxImage.Question))
            return;
        try
        {
            await odoo.SaveOperationsAsync(key, ops);
            dirty = false;
            status.Text = L.F("บันทึกแล้ว: {0} ({1} การเปลี่ยนแปลง)", key, ops.Count);
            // reflect the new change count in the part list labels
            var keep = partBox.SelectedIndex;
            // Restoring the same index does not change the selection, so PartChangedAsync does not
            // run and the ops are not reloaded.
            await RefreshPartsLabelAsync(keep);
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Replaces ops with a chosen earlier version's data and marks it unsaved. Data that does not
    /// parse to a JSON array becomes an empty list.
    /// </summary>
    private async System.Threading.Tasks.Task HistoryAsync()
    {
        if (key is null) return;
        try
        {
            var versions = await odoo.PatchVersionsAsync(key);
            if (versions.Count == 0)
            {
                Ui.Info(L.T("ยังไม่มีเวอร์ชันก่อนหน้าของส่วนนี้"), this);
                return;
            }
            var picked = Picker.Show(L.T("ประวัติ"), L.T("เปิดการเปลี่ยนแปลงชุดก่อนหน้ามาแก้ต่อ (กดบันทึกลง Odoo เพื่อใช้)"),
                versions, v => v.Name + "  •  " + v.User, v => v.Date);
            if (picked is null) return;
            var data = await odoo.VersionDataAsync(picked.Id);
            ops = System.Text.Json.Nodes.JsonNode.Parse(data) as JsonArray ?? new JsonArray();
            dirty = true;
            await RefreshOutlineAsync();
            await PreviewAsync();
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// After confirmation, clears the part on the server, then rebuilds the outline, the preview
    /// and the part labels from the empty list.
    /// </summary>
    private async System.Threading.Tasks.Task ResetAsync()
    {
        if (key is null) return;
        if (!Ui.Confirm(L.F("ลบการเปลี่ยนแปลงทั้งหมดของ {0} ใน Odoo ให้กลับเป็นแบบเดิมของ Odoo?", key), this, MessageBoxImage.Warning))
            return;
        try
        {
            // Reset saves an empty op list over the part; once saved, the cleared list is what the
            // outline and preview are rebuilt from.
            await odoo.SaveOperationsAsync(key, new JsonArray());
            ops = new JsonArray();
            dirty = false;
            await RefreshOutlineAsync();
            await PreviewAsync();
            await RefreshPartsLabelAsync(partBox.SelectedIndex);
            status.Text = L.F("{0} กลับเป็นแบบเดิมของ Odoo แล้ว", key);
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Re-fetches the part list and rewrites labels in place for items whose tag matches a template
    /// key; items with no match, such as the company layout entry, keep their text.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshPartsLabelAsync(int keep)
    {
        var report = Report;
        if (report is null) return;
        parts = await odoo.ReportTemplatesAsync(report.Id);
        foreach (ComboBoxItem item in partBox.Items)
        {
            var t = parts.Templates.FirstOrDefault(t => t.Key == (string?)item.Tag);
            if (t is not null)
                item.Content = new string(' ', t.Depth * 2) + (t.Key == parts.Main ? "★ " : "")
                               + t.Key + (t.Changes > 0 ? L.F("  ({0} การเปลี่ยนแปลง)", t.Changes) : "");
        }
        partBox.SelectedIndex = keep;
    }

    #endregion

    /// <summary>
    /// Puts only the first line of the error description in the status bar, then shows the full
    /// error in a dialog.
    /// </summary>
    private void Fail(Exception ex)
    {
        status.Text = Errors.Describe(ex).Split('\n')[0];
        Ui.Warn(ex, this);
    }
}
