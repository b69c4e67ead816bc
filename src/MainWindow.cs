/*
 * Runs the report designer's main window in WPF. It lays out two toolbars, a column with field and
 * layer tabs, a zoomable page canvas and a properties column, then wires the callbacks of those
 * panels back into this class. Every design change goes through Edit or through the canvas's
 * BeforeChange/AfterChange hooks. Both save the design's JSON into the undo history before the
 * change, then call Changed to rebuild the page, mark the design dirty and refresh the panels. The
 * design, its file path, its Odoo record id and the Odoo client are shared state that SetDesign,
 * Restore and the open and new commands replace together. When no Odoo connection exists, the
 * model and column choices fall back to fixed lists.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using GalroRio.Data;
using GalroRio.Licensing;
using GalroRio.Model;
using GalroRio.Ocr;
using GalroRio.Views;

namespace GalroRio;

/// <summary>
/// Main report designer window: insert toolbox, properties, field tree, layers, zoom, undo
/// and Odoo connection.
/// </summary>
sealed class MainWindow : Window
{
    /// <summary>
    /// The design being edited. SetDesign, Restore and OpenVersion replace the whole object, so
    /// code should read this field each time rather than hold on to an older reference.
    /// </summary>
    ReportDesign design;
    /// <summary>
    /// The local file the design was last opened from or saved to. It is null until the first save,
    /// which makes Save ask for a path.
    /// </summary>
    string? filePath;
    /// <summary>
    /// Id of the design record in Odoo, set when the design is opened from Odoo or published. It is
    /// passed to SaveDesignAsync, replaced by the id that call returns, and enables the
    /// version-history menu entry.
    /// </summary>
    int? odooId;
    /// <summary>
    /// Set by every change. It is cleared by SetDesign, by a successful Save, and before a restart
    /// or update closes the window. ConfirmDiscard asks about unsaved work only while this is set.
    /// </summary>
    bool dirty;
    /// <summary>
    /// Undo/redo store of whole-design JSON strings. Snapshot pushes to it before each change, and
    /// SetDesign clears it so undo never crosses into a previously open document.
    /// </summary>
    readonly History history = new();
    OdooClient? odoo;
    /// <summary>
    /// Readable name of the design's model, taken from Odoo's model list, with the technical name
    /// as fallback. The field tree and the publish messages use it.
    /// </summary>
    string modelLabel = "";
    /// <summary>
    /// Copy buffer internal to this window, separate from the system clipboard. It holds clones of
    /// the copied items.
    /// </summary>
    List<Item> clipboard = new();
    /// <summary>
    /// When true, closing skips the unsaved-changes prompt.
    /// </summary>
    readonly bool uiTest;

    readonly PageView page = new();
    readonly PropertiesPanel props = new();
    readonly FieldTree fields = new();
    readonly LayersPanel layers = new();
    readonly TextBlock sampleLabel = new()
    {
        Text = L.T("ตัวอย่างจากเอกสาร"), Foreground = Ui.Res("MutedBrush"),
        FontSize = 12, Margin = new Thickness(10, 4, 10, 2)
    };
    /// <summary>
    /// On/off state of the real-data button. While it is on and the connected Odoo has the module
    /// installed, RefreshSamplesAsync overlays evaluated values on the page.
    /// </summary>
    readonly ToggleButtonLike realData = new();
    /// <summary>
    /// Holds nothing, or one cloned item whose style "paste style" copies onto the selection.
    /// </summary>
    List<Item> styleClipboard = new();
    /// <summary>
    /// Source for the running sample refresh. Each new refresh cancels the previous one, so only
    /// the latest request can update the page.
    /// </summary>
    CancellationTokenSource? samplesCts;
    readonly ScrollViewer scroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Background = Ui.Res("PageBrush")
    };
    readonly TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock pointer = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(12, 0, 0, 0), MinWidth = 120 };
    readonly TextBlock connection = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260
    };
    readonly ComboBox zoomBox = new() { Width = 92, Height = 26, IsEditable = false, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ComboBox pageBox = new() { Width = 128, Height = 26, IsEditable = false, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Taken from the Odoo module's info call. When false, Publish refuses designs that replace a
    /// standard report or contain signature or bill-payment items.
    /// </summary>
    bool moduleCanReplace;
    /// <summary>
    /// Sample picker. For document designs it lists Odoo records of the design's model, with their
    /// ids as Tag. For analysis designs it lists reporting periods, with period codes as Tag.
    /// SampleId and Conditions read the selected entry.
    /// </summary>
    readonly ComboBox records = new() { Height = 28, Margin = new Thickness(8, 0, 8, 6), VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBlock modelText = new() { Margin = new Thickness(10, 8, 10, 2), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Created in MainBar and enabled or disabled by UpdateTitle from the history state, so
    /// UpdateTitle can only run after MainBar has built them.
    /// </summary>
    Button? undoButton, redoButton;
    readonly Button licenseButton = new() { Style = Ui.Style("ToolButton"), Margin = new Thickness(8, 0, 0, 0) };
    readonly Button updateButton = new() { Style = Ui.Style("ToolButton"), Margin = new Thickness(4, 0, 6, 0) };
    /// <summary>
    /// Stops a second update run from starting while a download or install is in progress.
    /// </summary>
    bool updating;

    public MainWindow(string[] args)
    {
        // A blank invoice-model design keeps the window usable before any file or template has
        // been chosen.
        design = Templates.Blank("account.move");
        Title = App.ProductName;
        Width = 1500; Height = 950; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = (FontFamily)Application.Current.Resources["UiFont"];
        Background = Brushes.White;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/GalroRio.ico"));
        // Layout has to run before WireUp and before SetDesign, because UpdateTitle uses the undo
        // and redo buttons that Layout builds.
        Content = Layout();
        WireUp();
        PreviewWindow.CleanOld();
        // "--open PATH" wins; otherwise the first ".obrd" argument is opened after loading, the
        // blank design shown until then and when it can't be opened.
        // Otherwise the "--template KEY" template is used, then the first tax-invoice template,
        // then a blank invoice design.
        var open = Array.IndexOf(args, "--open");
        var template = Array.IndexOf(args, "--template");
        // IndexOf gives -1 for a missing flag. The +1 bounds checks also reject a flag given last
        // with no value after it.
        if (open >= 0 && open + 1 < args.Length) { SetDesign(design); Loaded += (_, _) => OpenFile(args[open + 1]); }
        else if (args.FirstOrDefault(a => a.EndsWith(".obrd", StringComparison.OrdinalIgnoreCase)) is { } file)
        { SetDesign(design); Loaded += (_, _) => OpenFile(file); }
        else
        {
            // Editing works on the result of Clone, not on the template's own Design object.
            if (template >= 0 && template + 1 < args.Length
                && Templates.All().FirstOrDefault(t => t.Key == args[template + 1]) is { Design: not null } tx)
                SetDesign(tx.Design.Clone());
            else if (Templates.All().FirstOrDefault(t => t.Key.Contains("tax-invoice")) is { Design: not null } ti)
                SetDesign(ti.Design.Clone());
            else SetDesign(design);
        }
        // The unsaved-changes prompt can cancel the close from this handler.
        Closing += OnClosing;
        // Marshalled through the dispatcher so the license label is always updated on the UI
        // thread, whichever thread raises the event.
        License.Changed += () => Dispatcher.InvokeAsync(ShowLicense);
        // Background license work starts only after the window has loaded. Its callback puts the
        // text in the status bar and shows an info box only when both an action and a button come
        // back. It then refreshes the license label.
        Loaded += async (_, _) =>
        {
            ShowLicense();
            await License.BackgroundAsync((text, button, action) => Dispatcher.Invoke(() =>
            {
                status.Text = text;
                if (action != null && button != null) Ui.Info(text, this);
                ShowLicense();
            }), () => LicenseWindow.Open(false));
        };
    }

    /// <summary>
    /// Builds a DockPanel with the toolbars docked at the top, the status bar at the bottom, and a
    /// five-column grid filling the rest. The grid holds the field/layer tabs, a splitter, the
    /// scrolling page, a second splitter and the properties panel.
    /// </summary>
    UIElement Layout()
    {
        var root = new DockPanel();
        var bars = new StackPanel();
        bars.Children.Add(MainBar()); bars.Children.Add(InsertBar());
        DockPanel.SetDock(bars, Dock.Top);
        root.Children.Add(new Border { Child = bars, BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 0, 0, 1) });
        // DockPanel reads the attached Dock value from its direct children, which here is the
        // border that wraps the bars.
        DockPanel.SetDock(root.Children[0], Dock.Top);

        // Status bar at the bottom
        var bottom = new DockPanel { Height = 28, Background = Ui.Res("PageBrush") };
        // The right-hand stack is added before the status text. With the DockPanel's last-child
        // fill, the status text then takes the remaining width and trims with an ellipsis.
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(pointer);
        AutomationProperties.SetAutomationId(licenseButton, "License");
        AutomationProperties.SetAutomationId(updateButton, "Update");
        licenseButton.Click += (_, _) => LicenseWindow.Open(false);
        updateButton.Click += async (_, _) => await UpdateClickAsync();
        right.Children.Add(licenseButton);
        right.Children.Add(updateButton);
        DockPanel.SetDock(right, Dock.Right);
        bottom.Children.Add(right);
        status.Margin = new Thickness(10, 0, 0, 0);
        AutomationProperties.SetAutomationId(status, "Status");
        bottom.Children.Add(status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(new Border { Child = bottom, BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 1, 0, 0) });
        // Index 1 is the status bar's border, added just above.
        DockPanel.SetDock(root.Children[1], Dock.Bottom);

        var grid = new Grid();
        // The side column widths come from saved settings. The LayoutUpdated handler below writes
        // the actual widths back, so splitter drags carry over to the next run.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Settings.Current.FieldsWidth), MinWidth = 180 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Settings.Current.PropertiesWidth), MinWidth = 220 });

        var left = new DockPanel { Background = Brushes.White };
        var leftHeader = new StackPanel();
        leftHeader.Children.Add(modelText);
        leftHeader.Children.Add(sampleLabel);
        AutomationProperties.SetAutomationId(records, "SampleRecord");
        leftHeader.Children.Add(records);
        leftHeader.Children.Add(new Border { Height = 1, Background = Ui.Res("LineBrush") });
        DockPanel.SetDock(leftHeader, Dock.Top);
        left.Children.Add(leftHeader);
        var leftTabs = new TabControl { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0) };
        leftTabs.Items.Add(new TabItem { Header = L.T("ฟิลด์"), Content = fields });
        leftTabs.Items.Add(new TabItem { Header = L.T("ชิ้นส่วน"), Content = layers });
        AutomationProperties.SetAutomationId(leftTabs, "LeftTabs");
        left.Children.Add(leftTabs);
        grid.Children.Add(left);

        // Splitters sit in their own auto-width columns between the three content columns.
        var splitLeft = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Right, Background = Ui.Res("LineBrush") };
        Grid.SetColumn(splitLeft, 1); grid.Children.Add(splitLeft);

        // The 40-unit margin around the page is the offset that VisibleCentre and ZoomToSelection
        // subtract or add when converting between scroll positions and page millimetres.
        scroll.Content = new Border { Child = page, Margin = new Thickness(40), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        AutomationProperties.SetAutomationId(page, "Page");
        Grid.SetColumn(scroll, 2);
        grid.Children.Add(scroll);

        var splitRight = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Right, Background = Ui.Res("LineBrush") };
        Grid.SetColumn(splitRight, 3); grid.Children.Add(splitRight);

        Grid.SetColumn(props, 4);
        grid.Children.Add(props);
        // Runs after each layout pass, keeping the in-memory widths current. OnClosing then writes
        // the settings to storage.
        grid.LayoutUpdated += (_, _) =>
        {
            Settings.Current.FieldsWidth = grid.ColumnDefinitions[0].ActualWidth;
            Settings.Current.PropertiesWidth = grid.ColumnDefinitions[4].ActualWidth;
        };
        root.Children.Add(grid);
        return root;
    }

    /// <summary>
    /// Builds the top command row. Each Ui.Tool call gets an icon glyph, a label, a tooltip, a
    /// handler and an id string. Commands that need Odoo share the Odoo brush.
    /// </summary>
    UIElement MainBar()
    {
        var bar = new WrapPanel { Margin = new Thickness(6, 4, 6, 2) };
        bar.Children.Add(Ui.Tool("\uE8A5", L.T("ใหม่"), L.T("เริ่มรายงานใหม่จากแม่แบบ (Ctrl+N)"), (_, _) => New(), "New"));
        bar.Children.Add(Ui.Tool("\uE8E5", L.T("เปิด"), L.T("เปิดไฟล์แบบรายงาน (Ctrl+O)"), (s, _) => OpenMenu((FrameworkElement)s), "Open"));
        bar.Children.Add(Ui.Tool("\uE74E", L.T("บันทึก"), L.T("บันทึกไฟล์แบบรายงาน (Ctrl+S)"), (_, _) => Save(false), "Save"));
        bar.Children.Add(Ui.VLine());
        // Kept in fields because UpdateTitle switches their IsEnabled from the history state.
        undoButton = Ui.Tool("\uE7A7", "", L.T("เลิกทำ (Ctrl+Z)"), (_, _) => Undo(), "Undo");
        redoButton = Ui.Tool("\uE7A6", "", L.T("ทำซ้ำ (Ctrl+Y)"), (_, _) => Redo(), "Redo");
        bar.Children.Add(undoButton); bar.Children.Add(redoButton);
        bar.Children.Add(Ui.VLine());
        var odooBrush = Ui.Res("OdooBrush");
        bar.Children.Add(Ui.Tool("\uE703", L.T("เชื่อมต่อ Odoo"), L.T("เลือก Odoo ที่จะใช้ฟิลด์ ดูตัวอย่าง และเผยแพร่รายงาน"), (_, _) => Connect(), "ConnectOdoo", odooBrush));
        AutomationProperties.SetAutomationId(connection, "Connection");
        bar.Children.Add(connection);
        bar.Children.Add(Ui.Tool("\uE8F4", L.T("เปิดจาก Odoo"), L.T("เปิดแบบรายงานที่เก็บไว้ใน Odoo"), (_, _) => OpenFromOdoo(), "OpenFromOdoo", odooBrush));
        bar.Children.Add(Ui.Tool("\uE7B3", L.T("ดูตัวอย่าง"), L.T("ให้ Odoo พิมพ์เป็น PDF จากเอกสารตัวอย่าง โดยยังไม่บันทึก (F5)"), (_, _) => Preview(), "Preview", odooBrush));
        bar.Children.Add(Ui.Tool("\uE898", L.T("เผยแพร่ไป Odoo"), L.T("บันทึกใน Odoo และเพิ่มในเมนูพิมพ์ของเอกสาร (Ctrl+P)"), (_, _) => Publish(), "Publish", odooBrush));
        // A click flips the flag, tints the button and starts a sample refresh. That refresh
        // either fetches values or clears the overlay, depending on the new state.
        realData.Button = Ui.Tool("\uE7B5", L.T("ข้อมูลจริง"),
            L.T("แสดงค่าจริงจากเอกสารตัวอย่างบนหน้าออกแบบ และหานิพจน์ที่ผิด"), (_, _) =>
            {
                realData.On = !realData.On;
                realData.Button.Background = realData.On ? Ui.Res("AccentSoftBrush") : Brushes.Transparent;
                _ = RefreshSamplesAsync();
            }, "RealData");
        bar.Children.Add(realData.Button);
        bar.Children.Add(Ui.Tool("\uE9F9", L.T("ส่งออก Excel"), L.T("ผลของรายงานวิเคราะห์เป็นไฟล์ Excel"), (_, _) => ExportExcel(), "ExportExcel", odooBrush));
        bar.Children.Add(Ui.Tool("\uE70F", L.T("แก้รายงานมาตรฐาน"), L.T("แก้รายงานเดิมของ Odoo เช่น ใบแจ้งหนี้ ใบเสนอราคา โดยไม่แตะไฟล์ของ Odoo"), (_, _) => EditStandard(), "EditStandard", odooBrush));
        bar.Children.Add(Ui.VLine());
        // Each zoom entry stores its factor in Tag, so 125% stores 1.25. The fit-width entry
        // stores 0, which the handler replaces with FitZoom computed when it is chosen.
        foreach (var z in new[] { 50, 75, 100, 125, 150, 200 })
            zoomBox.Items.Add(new ComboBoxItem { Content = $"{z}%", Tag = z / 100.0 });
        zoomBox.Items.Add(new ComboBoxItem { Content = L.T("พอดีกว้าง"), Tag = 0.0 });
        zoomBox.SelectionChanged += (_, _) =>
        {
            if (zoomBox.SelectedItem is ComboBoxItem c && c.Tag is double zoom)
                page.Zoom = zoom > 0 ? zoom : FitZoom();
        };
        AutomationProperties.SetAutomationId(zoomBox, "Zoom");
        bar.Children.Add(Ui.Glyph("\uE71E", 13, Ui.Res("MutedBrush")));
        bar.Children.Add(new Border { Child = zoomBox, Margin = new Thickness(4, 0, 2, 0) });
        bar.Children.Add(Ui.Tool("\uE8A3", "", L.T("ซูมไปที่สิ่งที่เลือก"), (_, _) => ZoomToSelection(), "ZoomSelection"));
        foreach (var (kind, label) in new[] { (PageView.PageKind.All, L.T("ทุกหน้า (รวม)")), (PageView.PageKind.First, L.T("หน้าแรก")), (PageView.PageKind.Middle, L.T("หน้ากลาง")), (PageView.PageKind.Last, L.T("หน้าสุดท้าย")), (PageView.PageKind.Single, L.T("เอกสารหน้าเดียว")) })
            pageBox.Items.Add(new ComboBoxItem { Content = label, Tag = kind });
        // Index 0, all pages combined, is selected before the handler is attached, so this setting
        // does not change page.ShowPage.
        pageBox.SelectedIndex = 0;
        pageBox.SelectionChanged += (_, _) =>
        {
            if (pageBox.SelectedItem is ComboBoxItem c2 && c2.Tag is PageView.PageKind pk)
                page.ShowPage = pk;
        };
        pageBox.ToolTip = L.T("ดูหน้าออกแบบตามที่พิมพ์จริงของหน้านั้น: สิ่งที่พิมพ์เฉพาะบางหน้า เลขหน้า และแถวยอดยกมา / ยกไป");
        AutomationProperties.SetAutomationId(pageBox, "PageKind");
        bar.Children.Add(Ui.Glyph("\uE7C3", 13, Ui.Res("MutedBrush")));
        bar.Children.Add(new Border { Child = pageBox, Margin = new Thickness(4, 0, 6, 0) });
        bar.Children.Add(Ui.Tool("\uE713", "", L.T("ตั้งค่าและภาษา"), (s, _) => SettingsMenu((FrameworkElement)s), "SettingsMenu"));
        bar.Children.Add(Ui.Tool("\uE946", L.T("เกี่ยวกับ"), L.T("เวอร์ชันและลิขสิทธิ์"), (_, _) => AboutDialog.Show(), "About"));
        return bar;
    }

    /// <summary>
    /// Builds the insert row. Most buttons call Insert with a type key whose defaults are set in
    /// Insert. The lines table, watermark and print-time entries have their own methods. The row
    /// ends with copy, paste, duplicate, delete and stacking-order commands.
    /// </summary>
    UIElement InsertBar()
    {
        var bar = new WrapPanel { Margin = new Thickness(6, 0, 6, 4) };
        bar.Children.Add(new TextBlock { Text = L.T("แทรก:"), Foreground = Ui.Res("MutedBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
        bar.Children.Add(Ui.Tool("\uE8D2", L.T("ข้อความ"), L.T("ข้อความคงที่"), (_, _) => Insert("text"), "InsertText"));
        bar.Children.Add(Ui.Tool("\uE943", L.T("ฟิลด์"), L.T("ค่าจากเอกสาร (หรือลากจากรายการฟิลด์ด้านซ้าย)"), (_, _) => Insert("field"), "InsertField"));
        bar.Children.Add(Ui.Tool("\uE8A1", L.T("ตารางรายการ"), L.T("ตารางรายการของเอกสาร เช่น รายการสินค้าในใบแจ้งหนี้"), (_, _) => InsertTable(), "InsertTable"));
        bar.Children.Add(Ui.Tool("\uE8EF", L.T("เลขหน้า"), L.T("หน้า 1 / 3"), (_, _) => Insert("page"), "InsertPage"));
        bar.Children.Add(Ui.Tool("\uEB9F", L.T("รูป"), L.T("รูปจากเอกสาร เช่น โลโก้บริษัท"), (_, _) => Insert("image"), "InsertImage"));
        bar.Children.Add(Ui.Tool("\uE8B3", L.T("บาร์โค้ด"), L.T("บาร์โค้ดหรือ QR จากค่าในเอกสาร"), (_, _) => Insert("barcode"), "InsertBarcode"));
        bar.Children.Add(Ui.Tool("\uED14", L.T("QR พร้อมเพย์"), L.T("QR รับเงินพร้อมเพย์ พร้อมยอดเงิน"), (_, _) => Insert("promptpay"), "InsertPromptPay"));
        bar.Children.Add(Ui.Tool("\uE738", L.T("เส้นนอน"), L.T("เส้นแนวนอน"), (_, _) => Insert("hline"), "InsertHLine"));
        bar.Children.Add(Ui.Tool("\uE7C0", L.T("เส้นตั้ง"), L.T("เส้นแนวตั้ง"), (_, _) => Insert("vline"), "InsertVLine"));
        bar.Children.Add(Ui.Tool("\uE739", L.T("กรอบ"), L.T("กรอบสี่เหลี่ยม"), (_, _) => Insert("rect"), "InsertRect"));
        bar.Children.Add(Ui.Tool("\uE9D2", L.T("ตารางสรุป"), L.T("ตารางผลสรุปของรายงานวิเคราะห์"), (_, _) => Insert("atable"), "InsertAnTable"));
        bar.Children.Add(Ui.Tool("\uE9D9", L.T("กราฟ"), L.T("กราฟแท่ง เส้น หรือวงกลม ของรายงานวิเคราะห์"), (_, _) => Insert("chart"), "InsertChart"));
        // The "more" button opens a dropdown of less common insert types. Each entry calls the
        // same insert paths as the main buttons.
        bar.Children.Add(Ui.Tool("\uE712", L.T("เพิ่มเติม"), L.T("ลายเซ็นผู้ใช้ QR ชำระบิล ช่องติ๊ก วงรี ข้อความผสมฟิลด์ ตารางย่อย ลายน้ำ วันเวลาที่พิมพ์"),
            (s, _) => Ui.DropDown((FrameworkElement)s,
                Ui.Item(L.T("ลายเซ็นผู้ใช้ (ภาพจาก Odoo)"), () => Insert("signature"), "\uE76D"),
                Ui.Item(L.T("QR ชำระบิล (Bill Payment)"), () => Insert("billpay"), "\uED14"),
                Ui.Item(L.T("ข้อความผสมฟิลด์"), () => Insert("richtext"), "\uE8D2"),
                Ui.Item(L.T("ช่องติ๊ก"), () => Insert("checkbox"), "\uE73E"),
                Ui.Item(L.T("วงรี / วงกลม"), () => Insert("ellipse"), "\uEA3A"),
                Ui.Item(L.T("ตารางย่อย"), () => Insert("subtable"), "\uE8A1"),
                Ui.Item(L.T("ลายน้ำ"), () => InsertWatermark(), "\uE8A5"),
                Ui.Item(L.T("วันเวลาที่พิมพ์"), () => InsertNow(), "\uE787")), "InsertMore"));
        bar.Children.Add(Ui.Tool("\uE8EF", L.T("ช่องตัวอักษร"), L.T("ตัวอักษรทีละช่อง เช่น เลขผู้เสียภาษี 13 หลัก วันที่บนเช็ค"), (_, _) => Insert("boxes"), "InsertBoxes"));
        bar.Children.Add(Ui.VLine());
        bar.Children.Add(Ui.Tool("\uE8C8", "", L.T("คัดลอก (Ctrl+C)"), (_, _) => Copy(), "Copy"));
        bar.Children.Add(Ui.Tool("\uE77F", "", L.T("วาง (Ctrl+V)"), (_, _) => Paste(), "Paste"));
        bar.Children.Add(Ui.Tool("\uF413", "", L.T("ทำสำเนา (Ctrl+D)"), (_, _) => Duplicate(), "Duplicate"));
        bar.Children.Add(Ui.Tool("\uE74D", "", L.T("ลบ (Delete)"), (_, _) => Delete(), "Delete"));
        bar.Children.Add(Ui.Tool("\uE746", "", L.T("ไว้หน้าสุด"), (_, _) => Order(true), "BringFront"));
        bar.Children.Add(Ui.Tool("\uE747", "", L.T("ไว้หลังสุด"), (_, _) => Order(false), "SendBack"));
        return bar;
    }

    /// <summary>
    /// Connects the callbacks of the canvas, properties panel, layers panel, record picker and
    /// field tree to this window's edit pipeline, then registers the keyboard shortcuts.
    /// </summary>
    void WireUp()
    {
        // Drags and resizes on the canvas snapshot before they start and call Changed(true) when
        // they finish, so they undo like any other edit.
        page.BeforeChange = Snapshot;
        page.AfterChange = () => Changed(true);
        page.SelectionChanged += ShowProps;
        page.FieldDropped = (f, p) => DropField(f, p);
        page.PointerMoved += p => pointer.Text = $"X {p.X:0.0}  Y {p.Y:0.0} {L.T("มม.")}";
        page.MenuFactory = CanvasMenu;
        page.EditRequested += _ => props.FocusMain();
        page.ZoomChanged += () => zoomBox.Text = $"{page.Zoom * 100:0}%";
        // Property edits snapshot, apply and call Changed(false). The properties panel is then
        // redrawn only if the selection count or the highlighted column changed. Any exception is
        // shown as a warning.
        props.Edit = a => { try { Snapshot(); a(); Changed(false); } catch (Exception ex) { Ui.Warn(ex); } };
        // Gives null when not connected, so the properties panel gets no field list while offline.
        props.FieldsOf = m => odoo?.FieldsAsync(m);
        // Choosing a column in the properties panel selects the lines table with that column
        // highlighted.
        props.SelectColumn = c => { if (design.Lines != null) page.Select(new object[] { design.Lines }, c); };
        props.ArrangeItems = Arrange;
        props.ChangeModel = ChangeModel;
        props.ChooseBackground = ChooseBackground;
        props.DraftFromForm = DraftFromForm;
        props.ChooseImage = it => ChooseItemImage(it);
        props.BuildTotal = it => BuildTotal(it);
        // Standard reports are offered only when the Odoo module is present; otherwise the list is
        // empty. They are filtered to the given model and returned as (report name, display name)
        // pairs.
        props.ReportsOf = async m => odoo?.ModuleVersion == null ? new List<(string, string)>()
            : (await odoo.StandardReportsAsync()).Where(r => r.Model == m).Select(r => (r.ReportName, r.Name)).ToList();
        // -1 means no table column is highlighted.
        layers.SelectItems = items => page.Select(items, -1);
        // Layer edits go through Edit with the current selection, so the same objects are selected
        // again after the rebuild.
        layers.Edit = a => Edit(a, page.Selection.ToList());
        // Choosing another sample record re-evaluates the real values.
        records.SelectionChanged += (_, _) => _ = RefreshSamplesAsync();
        // Picking a field in the tree without dragging drops it at the visible centre.
        fields.Picked += f => DropField(f, VisibleCentre());

        // Command shortcuts are window input bindings. Editing keys are handled in PreviewKeyDown
        // below, so they can be skipped while a text input has focus.
        void Shortcut(Key key, ModifierKeys mod, Action action) =>
            InputBindings.Add(new KeyBinding(new Relay(action), key, mod));
        // Setting the index fires the zoom handler, which applies the starting zoom. Ctrl+0 below
        // uses the same index to reset.
        zoomBox.SelectedIndex = 2; // 100%
        Shortcut(Key.N, ModifierKeys.Control, New);
        Shortcut(Key.O, ModifierKeys.Control, () => OpenFile(null));
        Shortcut(Key.S, ModifierKeys.Control, () => Save(false));
        Shortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => Save(true));
        Shortcut(Key.Z, ModifierKeys.Control, Undo);
        Shortcut(Key.Y, ModifierKeys.Control, Redo);
        Shortcut(Key.F5, ModifierKeys.None, Preview);
        Shortcut(Key.P, ModifierKeys.Control, Publish);
        Shortcut(Key.D0, ModifierKeys.Control, () => zoomBox.SelectedIndex = 2);
        // PreviewKeyDown sees keys before the focused control does. It leaves them alone while a
        // text box, combo box or password box has focus, so Delete and Ctrl+C/V/X/A keep their
        // usual text meaning there.
        PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.FocusedElement is TextBox or ComboBox or PasswordBox) return;
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            switch (e.Key)
            {
                case Key.Delete: Delete(); break;
                case Key.C when ctrl: Copy(); break;
                case Key.V when ctrl: Paste(); break;
                // Cut is copy followed by delete. Copy takes no snapshot, so the cut is a single
                // undo step.
                case Key.X when ctrl: Copy(); Delete(); break;
                case Key.D when ctrl: Duplicate(); break;
                case Key.A when ctrl: page.SelectAll(); break;
                // The Shift case must come before plain Ctrl+G, because the switch takes the first
                // case whose guard matches.
                case Key.G when ctrl && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift): Arrange("ungroup"); break;
                case Key.G when ctrl: Arrange("group"); break;
                default: return;
            }
            // Only recognised keys reach this line. The default branch returns first, so other
            // keys go on to controls unhandled.
            e.Handled = true;
        };
    }

    /// <summary>
    /// Pairs a plain button with an on/off flag so the button can act as a toggle. MainBar assigns
    /// the button.
    /// </summary>
    sealed class ToggleButtonLike { public Button Button = null!; public bool On; }
    /// <summary>
    /// Minimal ICommand for key bindings. CanExecute is always true, so the change event has
    /// nothing to report and ignores subscribers.
    /// </summary>
    sealed class Relay(Action action) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }

    /// <summary>
    /// Replaces the whole editing context: design, file path and Odoo id. It clears dirty and the
    /// undo history, then reloads the panels that depend on the model without waiting for them.
    /// </summary>
    void SetDesign(ReportDesign d, string? path = null, int? id = null)
    {
        design = d; filePath = path; odooId = id; dirty = false;
        history.Clear();
        page.Design = design;
        UpdateTitle();
        _ = RefreshModelAsync();
    }

    /// <summary>
    /// Stores the whole design as JSON before a change. Undo rebuilds the design from that text, so
    /// item references taken before an undo point into an object graph that is no longer shown.
    /// </summary>
    void Snapshot() => history.Push(design.ToJson());

    /// <summary>
    /// Shared step after each change. It starts a background sample refresh, marks the design
    /// dirty, rebuilds the canvas, redraws the panels when needed and updates the title.
    /// </summary>
    void Changed(bool refreshProps)
    {
        _ = RefreshSamplesAsync();
        dirty = true;
        // Selection and column are captured before Rebuild. The panels are then redrawn if the
        // rebuild dropped selected objects or moved the highlighted column, even when refreshProps
        // is false.
        var selected = page.Selection.ToList();
        var column = page.SelectedColumn;
        page.Rebuild();
        if (refreshProps || selected.Count != page.Selection.Count) ShowProps();
        else if (column != page.SelectedColumn) ShowProps();
        UpdateTitle();
    }

    /// <summary>Panels follow selection changes that came from the canvas.</summary>
    void ShowProps()
    {
        props.Show(design, page.Selection, page.SelectedColumn);
        layers.Show(design, page.Selection);
    }

    /// <summary>Evaluates the design against the sample document on Odoo and shows the real
    /// values, hidden items and wrong expressions on the page.</summary>
    async Task RefreshSamplesAsync()
    {
        // Any pending refresh is cancelled first, so a burst of edits leaves only the last refresh
        // running.
        samplesCts?.Cancel();
        // Real values need the toggle on, a connection and the Odoo module, and analysis designs
        // never use them. In those cases any overlay already drawn is cleared and the error list
        // emptied.
        if (!(realData.On && odoo?.ModuleVersion != null) || design.IsAnalysis)
        {
            if (page.Samples != null || page.ErrorItems.Count > 0)
                page.SetSamples(null, null, Array.Empty<int>(), null, null);
            if (realData.On && odoo?.ModuleVersion == null)
                status.Text = L.T("เชื่อมต่อ Odoo ก่อน — ค่าจริงจะแสดงเมื่อเชื่อมต่อแล้ว");
            props.Errors.Clear();
            return;
        }
        // The new source is stored in the field before the first await, so the next call can
        // cancel this one.
        var cts = samplesCts = new CancellationTokenSource();
        try
        {
            // The 500 ms wait debounces bursts of edits. A newer call cancels this one during the
            // delay, ending it through OperationCanceledException before any request is sent.
            await Task.Delay(500, cts.Token);
            var result = await odoo.SampleValuesAsync(design, SampleId, cts.Token);
            // A result that arrives after a newer refresh cancelled this one is dropped, so stale
            // values do not overwrite newer ones.
            if (cts.IsCancellationRequested || result == null) return;
            // Item keys arrive as strings holding item indexes, so {"3": "INV/001"} becomes 3 →
            // "INV/001". A missing or non-object "items" gives an empty map. A non-numeric key
            // throws and ends up as the status-bar message.
            var values = (result["items"] as JsonObject)?.ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value?.ToString() ?? "")
                ?? new Dictionary<int, string>();
            var columns = (result["columns"] as JsonArray)?.Select(c => c?.ToString() ?? "").ToList();
            var errors = result["errors"] as JsonArray ?? new JsonArray();
            props.Errors.Clear();
            var errorItems = new List<int>();
            // Each error names its item as a 1-based piece number (index 2 shows as 3) or, when it
            // has no item, its column. Item indexes are also collected so the canvas can mark
            // those pieces.
            foreach (var error in errors)
            {
                var where = error?["item"] is JsonValue item
                    ? L.F("ชิ้นที่ {0}", item.GetValue<int>() + 1)
                    : L.F("คอลัมน์ {0}", error?["column"]?.ToString());
                if (error?["item"] is JsonValue index) errorItems.Add(index.GetValue<int>());
                props.Errors.Add($"{where}: {error?["error"]}");
            }
            // The hidden and styled index lists go through Indices, so a missing array becomes an
            // empty sequence.
            page.SetSamples(values, columns, errorItems, Indices(result["hidden"]), Indices(result["styled"]));
            status.Text = errors.Count == 0
                ? L.F("ข้อมูลจริงจาก {0}", result["record"]?.ToString())
                : L.F("มีนิพจน์ที่ผิด {0} จุด (กรอบสีแดง)", errors.Count);
            // With nothing selected the properties panel shows the design itself, so it is redrawn
            // to pick up the refreshed error list.
            if (page.Selection.Count == 0) ShowProps();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { status.Text = Errors.Describe(ex); }
    }

    /// <summary>
    /// Adds a large, faint, rotated caption across the middle of the page. On a 297 mm tall page, Y
    /// = 148.5 − 20 = 128.5, and the 40 mm band spans the page width less 20 mm on each side. It is
    /// inserted at index 0, the back of the item order. For the invoice model it carries a
    /// visibility condition on the draft state.
    /// </summary>
    void InsertWatermark()
    {
        var size = design.PageSize;
        var it = new Item
        {
            Type = "text", X = 20, Y = size.Height / 2 - 20, W = size.Width - 40, H = 40, Caption = L.T("ร่าง"),
            Rotate = -30, Opacity = 0.12, Font = new FontSpec { Size = 96, Bold = true, Align = "center" }, Valign = "middle",
            VisibleIf = design.Model == "account.move" ? "o.state == 'draft'" : null
        };
        Edit(() => design.Items.Insert(0, it), new object[] { it });
    }

    /// <summary>
    /// Adds a field item at the visible centre whose expression is the print-time helper, formatted
    /// as date and time.
    /// </summary>
    void InsertNow()
    {
        var at = VisibleCentre();
        var it = new Item
        {
            Type = "field", X = at.X, Y = at.Y, W = 50, H = 5, Value = "ob.now()", Format = "datetime_th",
            Font = new FontSpec { Size = 8 }
        };
        Edit(() => design.Items.Add(it), new object[] { it });
    }

    /// <summary>
    /// Loads the chosen picture through FormImage.LoadPngAsync with a limit of 900. It stores the
    /// returned URI in Src and clears any Value expression, all in one undoable edit. Load failures
    /// show a warning.
    /// </summary>
    async void ChooseItemImage(Item it)
    {
        var dlg = new OpenFileDialog { Filter = L.T("รูปภาพ") + " (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var uri = await FormImage.LoadPngAsync(dlg.FileName, 900);
            Edit(() => { it.Src = uri; it.Value = null; }, new object[] { it });
        }
        catch (Exception ex) { Ui.Warn(ex); }
    }

    /// <summary>
    /// Builds an ob.total(...) expression for a computed value over the lines table. Example: lines
    /// field invoice_line_ids, no domain, operation sum, line field price_subtotal gives
    /// ob.total(o, 'invoice_line_ids', [], 'price_subtotal', 'sum') with the money format. Count
    /// passes None as the field and uses number:0.
    /// </summary>
    async void BuildTotal(Item it)
    {
        var linesField = design.Lines?.Field;
        if (string.IsNullOrEmpty(linesField)) { Ui.Info(L.T("ใช้ได้เมื่อมีตารางรายการแล้ว"), null); return; }
        var ops = new[]
        {
            ("sum", L.T("ผลรวม")), ("count", L.T("นับจำนวนรายการ")), ("avg", L.T("ค่าเฉลี่ย")),
            ("max", L.T("มากสุด")), ("min", L.T("น้อยสุด"))
        };
        var op = Picker.Show(L.T("ค่าคำนวณ"), L.T("คำนวณแบบไหน"), ops.Select(o => o.Item1),
            o => ops.First(x => x.Item1 == o).Item2, null, null);
        if (op == null) return;
        string? lineField = null;
        // Count needs no source field. The other operations ask for a numeric field of the line
        // model, defaulting to four common names when offline or when the lookup fails.
        if (op != "count")
        {
            var numeric = new List<string> { "quantity", "price_subtotal", "price_total", "price_unit" };
            if (odoo != null)
            {
                try
                {
                    // "__docs__" stands for the printed documents themselves. The line model is
                    // then the design's own model, and the expression runs over docs instead of o.
                    var lineModel = linesField == "__docs__" ? design.Model
                        : (await odoo.FieldsAsync(design.Model)).FirstOrDefault(f => f.Name == linesField)?.Relation;
                    if (lineModel != null)
                        numeric = (await odoo.FieldsAsync(lineModel))
                            .Where(f => f.Type is "monetary" or "float" or "integer").Select(f => f.Name).ToList();
                }
                catch (Exception ex) { Log.Error("total fields", ex); }
            }
            lineField = Picker.Show(L.T("ค่าคำนวณ"), L.T("จากฟิลด์ไหนของรายการ"), numeric, f => f, null, null);
            if (lineField == null) return;
        }
        // The table's row filter is embedded as JSON text, so the total receives the same filter;
        // a table without one passes [].
        var domain = design.Lines!.Domain?.ToJsonString() ?? "[]";
        Edit(() =>
        {
            it.Value = $"ob.total({(linesField == "__docs__" ? "docs" : "o")}, '{linesField}', {domain}, {(lineField == null ? "None" : "'" + lineField + "'")}, '{op}')";
            // Counts show no decimals, quantity sums show two, and every other sum, average,
            // minimum or maximum uses the money format.
            it.Format = op == "count" ? "number:0" : lineField == "quantity" ? "number:2" : "money";
        }, new object[] { it });
    }

    /// <summary>
    /// A leading dot in the title marks unsaved changes. The status text shows the file path if
    /// there is one, else the Odoo record id, else a not-yet-saved note.
    /// </summary>
    void UpdateTitle()
    {
        var name = string.IsNullOrWhiteSpace(design.Name) ? L.T("รายงานใหม่") : design.Name;
        Title = (dirty ? "● " : "") + name + " — GarnoTra Report Designer";
        undoButton!.IsEnabled = history.CanUndo;
        redoButton!.IsEnabled = history.CanRedo;
        status.Text = filePath ?? (odooId is { } id ? L.F("แบบรายงานใน Odoo (#{0})", id) : L.T("ยังไม่ได้บันทึก"));
    }

    /// <summary>
    /// The current JSON is handed to the history with the request. A null result means there is
    /// nothing to undo, and Restore then does nothing.
    /// </summary>
    void Undo() => Restore(history.Undo(design.ToJson()));

    void Redo() => Restore(history.Redo(design.ToJson()));

    /// <summary>
    /// Swaps in a design rebuilt from JSON and marks it dirty. Sample records are reloaded only
    /// when the model changed. Otherwise only the field tree is refreshed, since the table's lines
    /// field may differ.
    /// </summary>
    void Restore(string? json)
    {
        if (json == null) return;
        var model = design.Model;
        design = ReportDesign.FromJson(json);
        dirty = true;
        page.Design = design;
        UpdateTitle();
        if (design.Model != model) _ = RefreshModelAsync();
        else _ = RefreshFieldsAsync();
    }

    /// <summary>
    /// Reloads everything that depends on the model: the header text, the sample picker and the
    /// field tree. Analysis designs list periods instead of records. Document designs ask Odoo for
    /// up to 30 records, first those matching the design's print condition, then any records if
    /// that gives none or the condition query fails.
    /// </summary>
    async Task RefreshModelAsync()
    {
        modelText.Text = design.Model;
        modelLabel = design.Model;
        records.Items.Clear();
        sampleLabel.Text = design.IsAnalysis ? L.T("ช่วงเวลาที่ดูตัวอย่าง") : L.T("ตัวอย่างจากเอกสาร");
        if (design.IsAnalysis)
        {
            modelText.Text = L.F("รายงานสรุป: {0}", design.Analysis?.Model ?? "");
            foreach (var (key, label) in AnalysisSpec.Periods)
                records.Items.Add(new ComboBoxItem { Content = L.T(label), Tag = key });
            // Selects the design's saved period, or this_month when none is saved. FindIndex gives
            // -1 for an unknown code, and Math.Max turns that into the first entry.
            records.SelectedIndex = Math.Max(0, Array.FindIndex(AnalysisSpec.Periods, p => p.Code == (design.Analysis?.Period ?? "this_month")));
            await RefreshFieldsAsync();
            return;
        }
        if (odoo != null && design.Model.Length > 0)
        {
            try
            {
                var models = await odoo.ModelsAsync();
                modelLabel = models.FirstOrDefault(m => m.Model == design.Model)?.Label ?? design.Model;
                modelText.Text = modelLabel + "  (" + design.Model + ")";
                var recs = new List<OdooRecord>();
                if (design.PrintDomain is { Count: > 0 } printDomain)
                {
                    // A JsonNode can belong to only one parent, so a deep copy is passed instead
                    // of the design's own domain array.
                    try { recs = await odoo.RecordsAsync(design.Model, "", 30, (JsonArray)printDomain.DeepClone()); }
                    catch (OdooException ex) { Log.Error("records by print condition", ex); }
                }
                if (recs.Count == 0) recs = await odoo.RecordsAsync(design.Model, "", 30, null);
                foreach (var r in recs)
                    records.Items.Add(new ComboBoxItem { Content = r.Name, Tag = r.Id });
                // Selecting the first record fires SelectionChanged, which starts a sample refresh
                // for it.
                if (records.Items.Count > 0) records.SelectedIndex = 0;
                else records.Items.Add(new ComboBoxItem { Content = L.T("(ยังไม่มีเอกสารนี้ใน Odoo)"), IsEnabled = false });
            }
            catch (Exception ex) { status.Text = Errors.Describe(ex); }
        }
        else records.Items.Add(new ComboBoxItem { Content = L.T("(เชื่อมต่อ Odoo ก่อน)"), IsEnabled = false });
        // The field tree is reloaded last, so it receives the model label resolved above.
        await RefreshFieldsAsync();
    }

    /// <summary>
    /// Finds the model of the table's rows. It is null without a connection or without a table
    /// field, the design's own model for "__docs__", and otherwise the relation of that field. A
    /// failed lookup also gives null.
    /// </summary>
    async Task<string?> LineModelAsync()
    {
        if (odoo == null || design.Lines?.Field is not { Length: > 0 } field) return null;
        if (field == "__docs__") return design.Model;
        try { return (await odoo.FieldsAsync(design.Model)).FirstOrDefault(x => x.Name == field)?.Relation; }
        catch { return null; }
    }

    async Task RefreshFieldsAsync()
    {
        // A loader is passed only when connected, so the field tree can be filled without Odoo.
        Func<string, Task<List<OdooField>>>? load = odoo == null ? null : m => odoo.FieldsAsync(m);
        var model = design.Model;
        var lineModel = await LineModelAsync();
        await fields.LoadAsync(load, model, lineModel, modelLabel);
    }

    /// <summary>
    /// Converts the point half-way across and a third of the way down the viewport into page
    /// millimetres, less the 40-unit page margin. It rounds the result and clamps x to 10…width−40
    /// and y to 10…height−20 so new items land on the page. With zoom × PxPerMm = 4, no scroll and
    /// an 800-wide viewport: x = (400 − 40) / 4 = 90 mm.
    /// </summary>
    Point VisibleCentre()
    {
        var size = design.PageSize;
        var scale = page.Zoom * PageView.PxPerMm;
        var x = (scroll.HorizontalOffset + scroll.ViewportWidth / 2 - 40) / scale;
        var y = (scroll.VerticalOffset + scroll.ViewportHeight / 3 - 40) / scale;
        return new Point(Math.Clamp(Math.Round(x), 10, size.Width - 40), Math.Clamp(Math.Round(y), 10, size.Height - 20));
    }

    /// <summary>
    /// Zoom that fits the page width into the viewport less 90 units, never below 0.25. With a 210
    /// mm page, a 1000-wide viewport and PxPerMm p, zoom = 910 / (210 p).
    /// </summary>
    double FitZoom() => Math.Max(0.25, (scroll.ViewportWidth - 90) / (design.PageSize.Width * PageView.PxPerMm));

    void ZoomToSelection()
    {
        if (page.SelectionBounds() is not { } box) { status.Text = L.T("เลือกสิ่งที่จะซูมไปหาก่อน"); return; }
        // Takes the smaller of the width fit and the height fit, each leaving 120 units of room,
        // so the whole selection box fits. Sides under 5 mm count as 5 mm, which keeps a thin line
        // from forcing an extreme zoom before the 0.25–4 clamp.
        var zoom = Math.Min((scroll.ViewportWidth - 120) / (Math.Max(box.Width, 5) * PageView.PxPerMm),
            (scroll.ViewportHeight - 120) / (Math.Max(box.Height, 5) * PageView.PxPerMm));
        page.Zoom = Math.Clamp(Math.Round(zoom, 2), 0.25, 4);
        // Clearing the combo's selection stops it from showing a preset that no longer matches the
        // zoom.
        zoomBox.SelectedItem = null;
        zoomBox.Text = "";
        // Forces layout so the scroll extent matches the new zoom before scrolling. The box centre
        // plus the 40-unit margin is then brought to the viewport centre.
        scroll.UpdateLayout();
        var scale = page.Zoom * PageView.PxPerMm;
        scroll.ScrollToHorizontalOffset(40 + (box.X + box.Width / 2) * scale - scroll.ViewportWidth / 2);
        scroll.ScrollToVerticalOffset(40 + (box.Y + box.Height / 2) * scale - scroll.ViewportHeight / 2);
        status.Text = L.F("ซูม {0:0}%", page.Zoom * 100);
    }

    /// <summary>
    /// The one edit path for commands: snapshot for undo, apply, full refresh with panels redrawn,
    /// then optionally select the given objects and column. Selecting after the rebuild makes the
    /// selection refer to objects now on the canvas.
    /// </summary>
    void Edit(Action apply, IEnumerable<object>? select = null, int column = -1)
    {
        Snapshot();
        apply();
        Changed(true);
        if (select != null) page.Select(select, column);
    }

    /// <summary>
    /// Creates an item of the given type at the visible centre with type-specific defaults in
    /// millimetres. Several defaults depend on the design's model, so invoice, sales, purchase and
    /// picking designs get their own field expressions.
    /// </summary>
    void Insert(string type)
    {
        var at = VisibleCentre();
        // Summary tables and charts are accepted only in analysis designs. For other designs the
        // insert is refused with a message.
        if (type is "atable" or "chart" && !design.IsAnalysis)
        {
            Ui.Info(L.T("ตารางสรุปและกราฟใช้กับรายงานวิเคราะห์ — เริ่มจาก \"ใหม่\" แล้วเลือกรายงานสรุป"), null);
            return;
        }
        var it = new Item { Type = type, X = at.X, Y = at.Y };
        switch (type)
        {
            case "text": it.W = 40; it.H = 6; it.Caption = L.T("ข้อความ"); break;
            case "field": it.W = 50; it.H = 6; it.Value = "o.name"; break;
            case "page":
                // The caption is a template with two placeholders, which the tooltip shows filled
                // as page 1 of 3.
                it.W = 30; it.H = 5; it.Caption = L.T("หน้า {0} / {1}");
                it.Font = new FontSpec { Size = 8, Align = "right" };
                break;
            case "image": it.W = 25; it.H = 25; it.Value = "o.company_id.logo"; break;
            case "barcode": it.W = 40; it.H = 10; it.Value = "o.name"; it.Symbology = "Code128"; break;
            case "promptpay":
                it.W = 26; it.H = 26; it.Target = "o.company_id.vat";
                if (design.Model == "account.move") it.Amount = "o.amount_residual";
                break;
            case "hline": it.W = 60; it.Thickness = 0.3; break;
            case "vline": it.H = 30; it.Thickness = 0.3; break;
            case "rect": it.W = 60; it.H = 30; break;
            case "atable":
                it.X = 12; it.LabelWidth = 70; it.ColWidth = 30; it.RowHeight = 6.5; it.PerPage = 25;
                it.Font = new FontSpec { Size = 9 };
                break;
            case "chart": it.X = 12; it.W = 186; it.H = 60; it.ChartType = "bar"; it.Measure = 0; it.Pages = "first"; break;
            case "checkbox":
                it.W = 4; it.H = 4;
                it.Value = design.Model == "account.move" ? "o.payment_state == 'paid'" : "True";
                break;
            case "ellipse": it.W = 30; it.H = 20; break;
            case "richtext": it.W = 100; it.H = 12; it.Caption = L.T("เรียน **{o.partner_id.name}**"); break;
            case "subtable":
                it.X = 12; it.MaxRows = 5; it.RowHeight = 6;
                // A subtable defaults to the lines table's field when one is set, otherwise to the
                // record's message list.
                it.Value = design.Lines?.Field is { Length: > 0 } linesField ? "o." + linesField : "o.message_ids";
                it.Columns = [new Column { Title = L.T("รายการ"), W = 60, Value = "sub.display_name" }];
                break;
            case "boxes":
                // Thirteen character cells in groups of 1, 4, 5, 2 and 1, which adds up to 13,
                // with a 1.5 mm gap, reading the partner's tax id as digits.
                it.W = 55.4; it.H = 5.5; it.Count = 13; it.Groups = "1,4,5,2,1"; it.Gap = 1.5; it.Border = 0.3;
                it.Value = "o.partner_id.vat"; it.Format = "digits";
                break;
            case "signature":
                it.W = 40; it.H = 15;
                // The signing user comes from the invoice's user field on invoices and from
                // user_id on sales, purchase and picking records; any other model falls back to
                // the current user.
                it.Value = design.Model switch
                {
                    "account.move" => "o.invoice_user_id",
                    "sale.order" or "purchase.order" or "stock.picking" => "o.user_id",
                    _ => "user"
                };
                break;
            case "billpay":
                it.W = 26; it.H = 26; it.Ref1 = "o.name";
                // Only invoices, sales orders and purchase orders get a default amount; other
                // models leave it empty.
                it.Amount = design.Model switch
                {
                    "account.move" => "o.amount_residual",
                    "sale.order" or "purchase.order" => "o.amount_total",
                    _ => null
                };
                break;
        }
        Edit(() => design.Items.Add(it), new object[] { it });
        // Moves focus back to the canvas so a text box does not keep focus and block the editing
        // keys handled in PreviewKeyDown.
        page.Focus();
    }

    /// <summary>
    /// A design has at most one lines table, so if one exists it is selected instead of adding
    /// another. Otherwise, when connected, the user picks a field flagged as lines, with a common
    /// invoice, order or picking lines field preselected. Offline the table starts with an empty
    /// field.
    /// </summary>
    async void InsertTable()
    {
        if (design.Lines != null) { page.Select(new object[] { design.Lines }, -1); return; }
        var field = "";
        if (odoo != null)
        {
            try
            {
                var lineFields = (await odoo.FieldsAsync(design.Model)).Where(f => f.IsLines).ToList();
                var pick = Picker.Show(L.T("ตารางรายการ"), L.T("รายการของเอกสารมาจากฟิลด์ไหน"), lineFields, f => f.Label, f => f.Name,
                    lineFields.FirstOrDefault(f => f.Name is "invoice_line_ids" or "order_line" or "move_ids")?.Label);
                if (pick == null) return;
                field = pick.Name;
            }
            catch (Exception ex) { Ui.Warn(ex); return; }
        }
        var at = VisibleCentre();
        // The table starts 12 mm from the left, at the height of the visible centre.
        await AddTableAsync(field, new Point(12, at.Y));
    }

    /// <summary>
    /// Builds a default lines table: a centred row-number column, then name, quantity, unit-price
    /// and subtotal columns for whichever of those fields the line model has. Each column tries its
    /// candidate names in order, for example quantity, then product_uom_qty, then product_qty.
    /// Without any line fields it adds a single display-name column instead.
    /// </summary>
    async Task AddTableAsync(string field, Point at)
    {
        var t = new LinesTable { Field = field, X = Math.Round(at.X), Y = Math.Round(at.Y) };
        t.Columns.Add(new Column { Title = "#", W = 10, Align = "center", Value = "#" });
        var lineFields = new List<OdooField>();
        if (odoo != null && field.Length > 0)
        {
            try
            {
                var relation = (await odoo.FieldsAsync(design.Model)).FirstOrDefault(f => f.Name == field)?.Relation;
                if (relation != null) lineFields = await odoo.FieldsAsync(relation);
            }
            catch (Exception ex) { Log.Error("line fields", ex); }
        }
        if (lineFields.Count == 0)
            t.Columns.Add(new Column { Title = L.T("รายการ"), W = 100, Value = "line.display_name" });

        // Returns the first candidate name that exists on the line model, in the order given, or
        // null when none does.
        OdooField? Find(params string[] names) =>
            names.Select(n => lineFields.FirstOrDefault(f => f.Name == n)).FirstOrDefault(f => f != null);
        void AddColumn(OdooField? f, double w, string align, string? format)
        {
            if (f != null) t.Columns.Add(new Column { Title = f.Label, W = w, Align = align, Value = "line." + f.Name, Format = format });
        }

        AddColumn(Find("name"), 88, "left", null);
        AddColumn(Find("quantity", "product_uom_qty", "product_qty"), 20, "right", "number:2");
        AddColumn(Find("price_unit"), 27, "right", "money");
        var total = Find("price_subtotal", "price_total");
        AddColumn(total, 30, "right", "money");
        // The carried total is tied to the column just added, the last one, which holds the
        // subtotal field.
        if (total != null) t.Carry = new Carry { Field = total.Name, Column = t.Columns.Count - 1 };
        // Invoice lines are filtered to the product display type, so rows of other display types
        // are left out.
        if (Find("display_type") != null && design.Model == "account.move")
            t.Domain = new JsonArray(new JsonArray("display_type", "=", "product"));
        Edit(() => design.Lines = t, new object[] { t });
        // The field tree is reloaded because the table now supplies a line model.
        await RefreshFieldsAsync();
    }

    /// <summary>
    /// Handles a field dropped on the canvas or picked in the tree, in three cases. A line field
    /// becomes a table column. A lines field of the record itself sets or creates the lines table.
    /// Anything else becomes an item at the drop point, and a binary field becomes an image.
    /// </summary>
    async void DropField(FieldDrag f, Point p)
    {
        var (value, format) = Expression(f);
        if (f.Root == "line")
        {
            var t = design.Lines;
            if (t == null) { Ui.Info(L.T("ฟิลด์ของรายการใช้ในตารางรายการ — แทรกตารางรายการก่อน"), null); return; }
            // A dropped line field goes right after the column under the pointer, or at the end
            // when over no column. The new column is then selected, and the carried total stays
            // on its column.
            var at = PageView.ColumnAt(t, p.X);
            // Formatted values align right and plain text aligns left.
            var col = new Column { Title = f.Label, W = 25, Value = value, Format = format, Align = format == null ? "left" : "right" };
            var index = at >= 0 ? at + 1 : t.Columns.Count;
            Edit(() => t.InsertColumn(index, col), new object[] { t }, index);
            return;
        }
        // Matches only a lines field directly on the record (path o.<name>), not one reached
        // through a relation.
        if (f.Field.IsLines && f.Path == "o." + f.Field.Name)
        {
            // Switching an existing table to another field needs confirmation; declining leaves
            // the table as it was.
            if (design.Lines != null && !Ui.Confirm(L.F("เปลี่ยนตารางรายการให้ใช้ {0} ({1})?", f.Label, f.Field.Name), null, MessageBoxImage.Question))
                return;
            if (design.Lines != null) Edit(() => design.Lines!.Field = f.Field.Name, new object[] { design.Lines });
            else await AddTableAsync(f.Field.Name, p);
            await RefreshFieldsAsync();
            return;
        }
        // Text and HTML fields without a format get an 80 mm box instead of 45 mm.
        var it = f.Field.Type == "binary"
            ? new Item { Type = "image", X = Math.Round(p.X), Y = Math.Round(p.Y), W = 25, H = 25, Value = f.Path }
            : new Item
            {
                Type = "field", X = Math.Round(p.X), Y = Math.Round(p.Y),
                W = format == null && f.Field.Type is "text" or "html" ? 80 : 45, H = 6, Value = value, Format = format
            };
        Edit(() => design.Items.Add(it), new object[] { it });
        page.Focus();
    }

    /// <summary>
    /// Maps a field's type to an expression and a display format. For example, many2one
    /// o.partner_id gives o.partner_id.display_name, a selection field o.move_type gives
    /// ob.selection(o, 'move_type'), and a float gives its path with number:2. Unknown types give
    /// the path with a null format. The parent is the path up to its last dot, so the path needs a
    /// dot or Substring throws.
    /// </summary>
    public static (string, string) Expression(FieldDrag f)
    {
        var path = f.Path;
        var parent = path.Substring(0, path.LastIndexOf('.'));
        return f.Field.Type switch
        {
            "many2one" => (path + ".display_name", null!),
            "one2many" or "many2many" => ("', '.join(" + path + ".mapped('display_name'))", null!),
            "selection" => ($"ob.selection({parent}, '{f.Field.Name}')", null!),
            "boolean" => ("'✓' if " + path + " else ''", null!),
            "monetary" => (path, "money"),
            "float" => (path, "number:2"),
            "integer" => (path, "number:0"),
            "datetime" or "date" => (path, "date_th"),
            _ => (path, null!)
        };
    }

    IEnumerable<Item> SelectedItems => page.Selection.OfType<Item>();

    /// <summary>
    /// Removes the selected items, and the lines table too when it is selected, in one undo step,
    /// leaving nothing selected.
    /// </summary>
    void Delete()
    {
        if (page.Selection.Count == 0) return;
        var items = SelectedItems.ToList();
        var table = design.Lines != null && page.Selection.Contains(design.Lines);
        // With only the table selected and a column highlighted, Delete removes that column rather
        // than the whole table; a carried total right of it moves left with its column.
        if (table && page.SelectedColumn >= 0 && page.Selection.Count == 1)
        {
            var column = page.SelectedColumn;
            Edit(() => design.Lines!.RemoveColumn(column), new object[] { design.Lines! });
            return;
        }
        Edit(() =>
        {
            design.Items.RemoveAll(items.Contains);
            if (table) design.Lines = null;
        }, Array.Empty<object>());
        // Without a table the field tree loses its line model, so it is reloaded.
        if (table) _ = RefreshFieldsAsync();
    }

    /// <summary>
    /// Stores the Clone results of the selected items; an empty selection empties the buffer.
    /// </summary>
    void Copy() => clipboard = SelectedItems.Select(i => i.Clone()).ToList();

    /// <summary>
    /// Each paste adds copies shifted 3 mm right and down from the buffer, then replaces the buffer
    /// with clones of those copies. Repeated pastes therefore cascade at 3, 6, 9 mm from the
    /// original.
    /// </summary>
    void Paste()
    {
        if (clipboard.Count == 0) return;
        var copies = clipboard.Select(i =>
        {
            var copy = i.Clone();
            copy.X += 3;
            copy.Y += 3;
            return copy;
        }).ToList();
        clipboard = copies.Select(c => c.Clone()).ToList();
        Edit(() => design.Items.AddRange(copies), copies);
    }

    /// <summary>
    /// Goes through the copy buffer, so it replaces whatever was copied before.
    /// </summary>
    void Duplicate()
    {
        Copy();
        Paste();
    }

    /// <summary>
    /// Front is the end of the Items list and back is its start. The selected items keep their
    /// relative order either way.
    /// </summary>
    void Order(bool front)
    {
        var items = SelectedItems.ToList();
        if (items.Count == 0) return;
        Edit(() =>
        {
            design.Items.RemoveAll(items.Contains);
            if (front) design.Items.AddRange(items);
            else design.Items.InsertRange(0, items);
        }, items);
    }

    /// <summary>
    /// Applies an alignment, spacing, style or grouping command to the selection in one undo step.
    /// pagecenter, group and ungroup work on any number of items. Every other command needs at
    /// least two selected objects with an item first, and that item serves as the reference.
    /// </summary>
    void Arrange(string how)
    {
        var selection = page.Selection.ToList();
        if (how == "pagecenter")
        {
            var centred = selection.OfType<Item>().ToList();
            if (centred.Count == 0) return;
            var left = centred.Min(i => i.Bounds.Left);
            var right = centred.Max(i => i.Bounds.Right);
            // Moves the selection so its combined box is centred on the page. On a 210 mm page
            // with items spanning 20–80 mm, shift = (210 − 60) / 2 − 20 = 55, moving them to
            // 75–135.
            var shift = Math.Round((design.PageSize.Width - (right - left)) / 2 - left, 2);
            Edit(() => centred.ForEach(i => i.X += shift), selection);
            return;
        }
        if (how is "group" or "ungroup")
        {
            var grouped = selection.OfType<Item>().ToList();
            if (grouped.Count == 0) return;
            // Group ids are built from the time of day to the millisecond. Grouping a single item,
            // or ungrouping, clears the group instead.
            var id = "g" + DateTime.Now.ToString("HHmmssfff");
            Edit(() => grouped.ForEach(i => i.Group = how == "group" && grouped.Count > 1 ? id : null), selection);
            return;
        }
        // If the first selected object is not an item, such as the lines table, nothing is
        // aligned.
        if (selection.Count < 2 || selection[0] is not Item first) return;
        if (how == "style")
        {
            var others = selection.OfType<Item>().Skip(1).ToList();
            Edit(() => others.ForEach(i => CopyStyle(first, i)), selection);
            return;
        }
        var b0 = first.Bounds;
        var items = selection.OfType<Item>().ToList();
        Edit(() =>
        {
            switch (how)
            {
                case "left": items.ForEach(i => i.X = b0.Left); break;
                case "right": items.ForEach(i => i.X = Math.Round(b0.Right - i.Bounds.Width, 2)); break;
                case "hcenter": items.ForEach(i => i.X = Math.Round(b0.Left + (b0.Width - i.Bounds.Width) / 2, 2)); break;
                case "top": items.ForEach(i => i.Y = b0.Top); break;
                case "bottom": items.ForEach(i => i.Y = Math.Round(b0.Bottom - i.Bounds.Height, 2)); break;
                // Vertical lines keep their width and horizontal lines their height when sizes are
                // matched.
                case "width": items.Where(i => i.Type != "vline").ToList().ForEach(i => i.W = b0.Width); break;
                case "height": items.Where(i => i.Type != "hline").ToList().ForEach(i => i.H = b0.Height); break;
                case "size":
                    items.Where(i => i.Type != "vline").ToList().ForEach(i => i.W = b0.Width);
                    items.Where(i => i.Type != "hline").ToList().ForEach(i => i.H = b0.Height);
                    break;
                case "hspace":
                {
                    var row = items.OrderBy(i => i.X).ToList();
                    if (row.Count < 3) break;
                    // Spreads the items evenly between the first item's left edge and the last
                    // item's right edge. Items at 0 (w 10), 30 (w 10) and 80 (w 20) span 100 mm
                    // and hold 40 mm of width, so gap = 60 / 2 = 30 and they move to 0, 40 and 80.
                    // Fewer than three items are left as they are.
                    var gap = (row[^1].Bounds.Right - row[0].X - row.Sum(i => i.Bounds.Width)) / (row.Count - 1);
                    var x = row[0].X;
                    foreach (var i in row)
                    {
                        i.X = Math.Round(x, 2);
                        x += i.Bounds.Width + gap;
                    }
                    break;
                }
                case "vspace":
                {
                    var stack = items.OrderBy(i => i.Y).ToList();
                    if (stack.Count < 3) break;
                    // Same spacing rule as hspace, applied vertically using Y, Bottom and Height.
                    var gap = (stack[^1].Bounds.Bottom - stack[0].Y - stack.Sum(i => i.Bounds.Height)) / (stack.Count - 1);
                    var y = stack[0].Y;
                    foreach (var i in stack)
                    {
                        i.Y = Math.Round(y, 2);
                        y += i.Bounds.Height + gap;
                    }
                    break;
                }
            }
        }, selection);
    }

    /// <summary>
    /// Copies appearance but not position, size, content or type. The font is rebuilt field by
    /// field, so the target gets its own FontSpec object. Line thickness is copied only between two
    /// lines.
    /// </summary>
    static void CopyStyle(Item from, Item to)
    {
        to.Font = from.Font != null
            ? new FontSpec { Size = from.Font.Size, Bold = from.Font.Bold, Italic = from.Font.Italic, Align = from.Font.Align, Color = from.Font.Color }
            : null;
        to.Border = from.Border;
        to.Background = from.Background;
        to.LineStyle = from.LineStyle;
        to.LineColor = from.LineColor;
        to.BorderSides = from.BorderSides;
        to.Radius = from.Radius;
        to.Opacity = from.Opacity;
        to.Valign = from.Valign;
        if (from.IsLine && to.IsLine) to.Thickness = from.Thickness;
    }

    /// <summary>
    /// Builds the right-click menu afresh each time from the current selection and buffers. The
    /// menu actions call the same methods as the toolbar and the shortcuts.
    /// </summary>
    ContextMenu CanvasMenu()
    {
        var menu = new ContextMenu();
        if (page.Selection.Count > 0)
        {
            menu.Items.Add(Ui.Item(L.T("คัดลอก"), Copy, "\uE8C8", "Ctrl+C"));
            menu.Items.Add(Ui.Item(L.T("ทำสำเนา"), Duplicate, "\uF413", "Ctrl+D"));
            menu.Items.Add(Ui.Item(L.T("ลบ"), Delete, "\uE74D", "Delete"));
            menu.Items.Add(new Separator());
            menu.Items.Add(Ui.Item(L.T("ไว้หน้าสุด"), () => Order(true), "\uE746"));
            menu.Items.Add(Ui.Item(L.T("ไว้หลังสุด"), () => Order(false), "\uE747"));
        }
        if (clipboard.Count > 0)
            menu.Items.Add(Ui.Item(L.T("วาง"), Paste, "\uE77F", "Ctrl+V"));
        var source = SelectedItems.FirstOrDefault();
        if (source != null)
            menu.Items.Add(Ui.Item(L.T("คัดลอกรูปแบบ"), () => styleClipboard = new List<Item> { source.Clone() }, "\uE771"));
        if (styleClipboard.Count > 0 && SelectedItems.Any())
            menu.Items.Add(Ui.Item(L.T("วางรูปแบบ"), () =>
            {
                var targets = SelectedItems.ToList();
                Edit(() => targets.ForEach(t => CopyStyle(styleClipboard[0], t)), targets);
            }, "\uE771"));
        if (page.Selection.Count > 1)
            menu.Items.Add(Ui.Item(L.T("จับกลุ่ม"), () => Arrange("group"), "\uE71D", "Ctrl+G"));
        if (SelectedItems.Any(i => i.Group != null))
            menu.Items.Add(Ui.Item(L.T("เลิกจับกลุ่ม"), () => Arrange("ungroup"), "\uE8F2", "Ctrl+Shift+G"));
        menu.Items.Add(Ui.Item(L.T("เลือกทั้งหมด"), page.SelectAll, null, "Ctrl+A"));
        if (page.Selection.Count > 0)
            menu.Items.Add(Ui.Item(L.T("ซูมไปที่สิ่งที่เลือก"), ZoomToSelection, "\uE8A3"));
        return menu;
    }

    /// <summary>
    /// Returns true when the current design may be dropped: nothing is unsaved, the user chose No,
    /// or the user chose Yes and the save succeeded. Cancel, closing the box, or a cancelled or
    /// failed save return false.
    /// </summary>
    bool ConfirmDiscard()
    {
        if (!dirty) return true;
        var answer = MessageBox.Show(this, L.F("บันทึกการแก้ไข \"{0}\" ก่อนไหม?", design.Name), App.ProductName,
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return answer == MessageBoxResult.No || answer == MessageBoxResult.Yes && Save(false);
    }

    /// <summary>
    /// Lists the built-in templates, then company templates from Odoo when the module is present,
    /// then online library templates whose keys are not listed yet, with blank analysis and blank
    /// document entries last. A chosen template with a design is cloned into a new document, while
    /// the blank entry asks for a model.
    /// </summary>
    async void New()
    {
        if (!ConfirmDiscard()) return;
        var list = Templates.All();
        // The wait cursor covers the network lookups and is reset in finally even if they throw.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            if (odoo?.ModuleVersion != null)
            {
                try
                {
                    // Company template keys get the co: prefix and library keys the lib: prefix; a
                    // failure loading company templates is only logged.
                    foreach (var (id, name, model, json, company) in await odoo.CompanyTemplatesAsync())
                        list.Add(new Templates.Template("co:" + id, L.T("บริษัท: ") + name,
                            model + (company.Length > 0 ? "  •  " + company : ""), ReportDesign.FromJson(json)));
                }
                catch (Exception ex) { Log.Error("company templates", ex); }
            }
            foreach (var r in (await Library.GetAsync()).Items.Where(t => list.All(own => own.Key != t.Key)))
                list.Add(new Templates.Template("lib:" + r.Key, L.T("ออนไลน์: ") + (L.English && r.NameEn.Length > 0 ? r.NameEn : r.Name), r.Model, r.Design));
        }
        finally { Mouse.OverrideCursor = null; }
        var blank = new Templates.Template("blank", L.T("รายงานเปล่า (เลือกเอกสารเอง)"), "", null);
        var blankAnalysis = new Templates.Template("blank-analysis", L.T("รายงานสรุปเปล่า (เลือกข้อมูลเอง)"), "garnotra.report.run", Templates.BlankAnalysis());
        var pick = Picker.Show(L.T("รายงานใหม่"), L.T("เริ่มจากแม่แบบ แล้วแก้ไขต่อได้ทุกอย่าง"), list.Append(blankAnalysis).Append(blank),
            t => t.Title, t => t.Design?.IsAnalysis == true ? L.T("สรุป: ") + t.Design.Analysis?.Model : t.Model, null);
        if (pick == null) return;
        // Only the blank entry has no design, and it needs a model before a blank design can be
        // made.
        if (pick.Design != null) { SetDesign(pick.Design.Clone()); return; }
        if (PickModel() is { } pickedModel) SetDesign(Templates.Blank(pickedModel));
    }

    /// <summary>
    /// Offers the connected Odoo's models, or six common document models when offline, with the
    /// current model preselected. It returns the technical model name, or null when cancelled or
    /// when loading fails.
    /// </summary>
    string? PickModel()
    {
        List<OdooModel> models;
        if (odoo != null)
        {
            // Task.Run moves the request off the UI thread's context, so the synchronous wait
            // cannot deadlock on a captured context; the window still waits until it returns.
            try { models = Task.Run(() => odoo.ModelsAsync()).GetAwaiter().GetResult(); }
            catch (Exception ex) { Ui.Warn(ex); return null; }
        }
        else
            models =
            [
                new OdooModel("account.move", L.T("ใบแจ้งหนี้ / รายการบัญชี")),
                new OdooModel("sale.order", L.T("ใบเสนอราคา / ใบสั่งขาย")),
                new OdooModel("purchase.order", L.T("ใบสั่งซื้อ")),
                new OdooModel("stock.picking", L.T("ใบส่งสินค้า / ใบรับสินค้า")),
                new OdooModel("account.payment", L.T("การรับ/จ่ายเงิน")),
                new OdooModel("res.partner", L.T("ผู้ติดต่อ"))
            ];
        var pick = Picker.Show(L.T("เลือกเอกสาร"), L.T("รายงานนี้พิมพ์จากเอกสารชนิดไหน"), models, m => m.Label, m => m.Model, design.Model);
        return pick?.Model;
    }

    void ChangeModel()
    {
        var model = PickModel();
        if (model == null || model == design.Model) return;
        // The model change is one undoable edit, after which the model panels reload for the new
        // model.
        Edit(() => design.Model = model);
        _ = RefreshModelAsync();
    }

    void OpenMenu(FrameworkElement target)
    {
        var items = new List<object>
        {
            Ui.Item(L.T("เปิดไฟล์…"), () => OpenFile(null), "\uE8E5", "Ctrl+O"),
            Ui.Item(L.T("เปิดจาก Odoo…"), OpenFromOdoo, "\uE8F4")
        };
        // Version history is offered only for a design stored in Odoo.
        if (odooId.HasValue)
            items.Add(Ui.Item(L.T("ประวัติเวอร์ชันใน Odoo…"), OpenVersion, "\uE81C"));
        items.Add(Ui.Item(L.T("บันทึกแบบนี้เป็นแม่แบบของฉัน"), SaveAsMine, "\uE734"));
        items.Add(Ui.Item(L.T("บันทึกเป็นแม่แบบของบริษัท (ใน Odoo — ทั้งทีมใช้ได้)"), SaveCompanyTemplate, "\uE716"));
        items.Add(Ui.Item(L.T("บันทึกเป็นไฟล์ใหม่…"), () => Save(true), "\uE792", "Ctrl+Shift+S"));
        if (Settings.Current.RecentFiles.Count > 0)
        {
            items.Add(new Separator());
            // Only recent files that still exist are listed.
            foreach (var f in Settings.Current.RecentFiles.Where(File.Exists))
                items.Add(Ui.Item(f, () => OpenFile(f), null));
        }
        Ui.DropDown(target, items.ToArray());
    }

    /// <summary>
    /// A null path asks with a file dialog. A file that fails to load leaves the current design in
    /// place and shows a warning. A successful load is also added to the recent files.
    /// </summary>
    void OpenFile(string? path)
    {
        if (!ConfirmDiscard()) return;
        if (path == null)
        {
            var dlg = new OpenFileDialog { Filter = L.T("แบบรายงาน GarnoTra") + " (*.obrd;*.json)|*.obrd;*.json" };
            if (dlg.ShowDialog(this) != true) return;
            path = dlg.FileName;
        }
        try
        {
            SetDesign(ReportDesign.FromJson(File.ReadAllText(path)), path);
            Settings.Current.AddRecent(path);
        }
        catch (Exception ex) { Ui.Warn(ex); }
    }

    bool Save(bool saveAs)
    {
        var path = filePath;
        if (saveAs || path == null)
        {
            // The suggested name is the design name, or "report" when the name is empty, with
            // invalid file-name characters replaced by underscores; "Q1/Q2" becomes "Q1_Q2.obrd".
            var name = string.Concat((design.Name.Length > 0 ? design.Name : "report")
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            var dlg = new SaveFileDialog { FileName = name + ".obrd", Filter = L.T("แบบรายงาน GarnoTra") + " (*.obrd)|*.obrd" };
            // A cancelled dialog returns false, which makes ConfirmDiscard keep the current
            // design.
            if (dlg.ShowDialog(this) != true) return false;
            path = dlg.FileName;
        }
        try
        {
            Paths.WriteAtomic(path, design.ToJson());
            filePath = path;
            dirty = false;
            Settings.Current.AddRecent(path);
            UpdateTitle();
            return true;
        }
        catch (Exception ex) { Ui.Warn(ex); return false; }
    }

    /// <summary>
    /// A cancelled prompt keeps the window open. Otherwise the settings, including the panel
    /// widths, are saved and the Odoo client is disposed.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!uiTest && !ConfirmDiscard()) { e.Cancel = true; return; }
        Settings.Save();
        odoo?.Dispose();
    }

    /// <summary>
    /// Asks about unsaved changes, then clears dirty so the close that follows does not ask a
    /// second time.
    /// </summary>
    public bool CloseForRestart()
    {
        if (!ConfirmDiscard()) return false;
        dirty = false;
        return true;
    }

    /// <summary>
    /// Sets the license button's text and colour from the license status. The update button shows
    /// the newer version when one is known.
    /// </summary>
    void ShowLicense()
    {
        var text = License.Status switch
        {
            LicenseStatus.Licensed => L.T("เปิดใช้งานแล้ว"),
            LicenseStatus.Trial => L.F("ทดลองใช้ เหลือ {0} วัน", License.TrialDaysLeft),
            _ => L.T("ใส่ SN")
        };
        licenseButton.Content = Ui.IconText("\uE8D7", text, License.Status == LicenseStatus.Licensed ? Ui.Res("OkBrush") : Ui.Res("WarnBrush"));
        licenseButton.ToolTip = License.Summary;
        var newer = License.Newer != null;
        updateButton.Content = Ui.IconText("\uE895", newer ? L.F("อัปเดตเป็น {0}", License.Newer!.Version) : L.T("ตรวจหาอัปเดต"),
            newer ? Ui.Res("AccentBrush") : null);
    }

    /// <summary>
    /// With no newer version known, it checks first and stops if there still is none. Installs
    /// without self-update support open the download page instead. Otherwise, after the user
    /// confirms the update and any unsaved changes, it downloads with progress in the status bar,
    /// runs the installer and closes the window.
    /// </summary>
    async Task UpdateClickAsync()
    {
        if (License.Newer == null)
        {
            updateButton.IsEnabled = false;
            // The button stays disabled during the check so it cannot start a second check.
            try { await License.CheckForUpdateAsync(); }
            finally { updateButton.IsEnabled = true; }
            ShowLicense();
            if (License.Newer == null)
            {
                Ui.Info(L.F("ใช้เวอร์ชันล่าสุดอยู่แล้ว ({0}) — หรือติดต่อ garnotra.co.th ไม่ได้", App.Version), this);
                return;
            }
        }
        var update = License.Newer;
        if (update == null || updating) return;
        var kind = Updater.Installed(null);
        if (kind == InstallKind.None)
        {
            License.OpenUrl("https://vendor.example/software/reportdesigner");
            return;
        }
        if (!Ui.Confirm(L.F("อัปเดตเป็นเวอร์ชัน {0}?\n\nโปรแกรมจะปิดตัวเอง ติดตั้งเวอร์ชันใหม่ แล้วเปิดขึ้นมาใหม่", update.Version)
                + (update.Notes.Length > 0 ? L.F("\n\nมีอะไรใหม่:\n{0}", update.Notes) : ""), this, MessageBoxImage.Question))
            return;
        if (!ConfirmDiscard()) return;
        updating = true;
        try
        {
            var progress = new Progress<double>(p => status.Text = L.F("กำลังดาวน์โหลดเวอร์ชัน {0}… {1:P0}", update.Version, p));
            // A false result from the installer is reported as the user declining administrator
            // rights.
            if (!await Updater.RunInstallerAsync(await Updater.DownloadAsync(update, progress, CancellationToken.None), kind))
            {
                status.Text = L.T("ยกเลิกการอัปเดตแล้ว (ไม่ได้ให้สิทธิ์ผู้ดูแลระบบ)");
                return;
            }
            // Dirty is cleared because ConfirmDiscard has already run, so closing does not prompt
            // again.
            dirty = false;
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("update", ex);
            Ui.Warn(ex, this);
        }
        finally { updating = false; }
    }

    void SettingsMenu(FrameworkElement target) =>
        Ui.DropDown(target,
            Ui.Item(L.T("ไลเซนส์ / SN…"), () => LicenseWindow.Open(false), "\uE8D7"),
            Ui.Item(L.T("บันทึกโมดูล garnotra_report สำหรับ Odoo…"), SaveModule, "\uE74C"),
            Ui.Item(L.T("ตรวจหาอัปเดต"), () => _ = UpdateClickAsync(), "\uE895"),
            new Separator(),
            Ui.Item("ภาษาไทย", () => App.SwitchLanguage("th"), L.English ? null : "\uE73E"),
            Ui.Item("English", () => App.SwitchLanguage("en"), L.English ? "\uE73E" : null),
            new Separator(),
            Ui.Item(L.T("เปิดโฟลเดอร์ข้อมูลของโปรแกรม"), () => System.Diagnostics.Process.Start("explorer.exe", Paths.Data), "\uE838"));

    /// <summary>
    /// If the license blocks use, the license window opens, and connecting goes on only if that
    /// cleared the block. The dialog starts from the current connection, else the last one used,
    /// else the first saved one. A returned client replaces the current one.
    /// </summary>
    void Connect()
    {
        if (License.Blocked() is { } blocked)
        {
            status.Text = blocked;
            LicenseWindow.Open(true);
            if (License.Blocked() != null) return;
        }
        var last = Settings.Current.Connections.FirstOrDefault(c => c.Title == Settings.Current.LastConnection)
            ?? Settings.Current.Connections.FirstOrDefault();
        var client = ConnectDialog.Show(odoo?.Connection ?? last);
        if (client != null) _ = UseOdooAsync(client);
    }

    /// <summary>
    /// Disposes the previous client and switches to the new one. The module-dependent permissions
    /// reset until the info call answers. A null ModuleVersion means fields can be browsed but
    /// preview and publishing cannot be used, and the connection label turns to the warning colour.
    /// </summary>
    async Task UseOdooAsync(OdooClient client)
    {
        odoo?.Dispose();
        odoo = client;
        moduleCanReplace = false;
        props.CanReplace = null;
        connection.Text = client.Connection.Title + "  •  Odoo " + client.ServerVersion;
        connection.Foreground = client.ModuleVersion == null ? Ui.Res("WarnBrush") : Ui.Res("OdooBrush");
        connection.ToolTip = client.ModuleVersion == null
            ? L.T("Odoo นี้ยังไม่ได้ติดตั้งโมดูล garnotra_report — เลือกฟิลด์ได้ แต่ดูตัวอย่างและเผยแพร่ไม่ได้")
            : L.F("ผู้ใช้ {0} • โมดูล garnotra_report {1}", client.UserName, client.ModuleVersion);
        status.Text = client.ModuleVersion == null ? (string)connection.ToolTip : L.F("เชื่อมต่อ {0} แล้ว", client.Connection.Title);
        if (client.ModuleVersion != null)
        {
            try
            {
                var info = await client.InfoAsync();
                // Each flag stays null, or false for replace, when the info call omits it or
                // fails; a failure is only logged.
                props.CanFilterPrint = info?["can_filter_print"]?.GetValue<bool>();
                moduleCanReplace = info?["can_replace"]?.GetValue<bool>() ?? false;
                props.CanReplace = moduleCanReplace;
                // The companies list becomes (id, name) pairs, and a missing list becomes empty.
                props.Companies = (info?["companies"] as JsonArray)?
                    .Select(c => (c!["id"]!.GetValue<int>(), c["name"]!.ToString())).ToList()
                    ?? new List<(int, string)>();
                if (info?["can_design"]?.GetValue<bool>() == false)
                    status.Text = L.T("ผู้ใช้นี้ไม่อยู่ในกลุ่ม \"GarnoTra Report Designer\" ใน Odoo — ดูตัวอย่างได้ แต่เผยแพร่และแก้รายงานมาตรฐานไม่ได้");
            }
            catch (Exception ex) { Log.Error("designer info", ex); }
        }
        // The properties and model panels are refreshed for the new connection.
        ShowProps();
        await RefreshModelAsync();
    }

    /// <summary>
    /// Returns true when already connected; otherwise it shows the connect dialog. UseOdooAsync
    /// sets odoo before its first await, so the check after Connect sees the new client.
    /// </summary>
    bool NeedOdoo()
    {
        if (odoo != null) return true;
        Connect();
        return odoo != null;
    }

    /// <summary>
    /// Id of the chosen sample record. It is null for period entries, whose tags are strings, and
    /// for placeholder rows without a tag.
    /// </summary>
    int? SampleId => records.SelectedItem is ComboBoxItem { Tag: int id } ? id : null;

    /// <summary>
    /// Analysis conditions: the selected period code, else the design's saved period, else
    /// this_month.
    /// </summary>
    JsonObject Conditions() => new()
    {
        ["period"] = (records.SelectedItem as ComboBoxItem)?.Tag as string ?? design.Analysis?.Period ?? "this_month"
    };

    async void ExportExcel()
    {
        if (!design.IsAnalysis) { Ui.Info(L.T("ส่งออก Excel ใช้กับรายงานวิเคราะห์ (รายงานสรุป)"), null); return; }
        if (!NeedOdoo()) return;
        // Only analysis designs can be exported, and invalid file-name characters in the design
        // name become underscores.
        var name = string.Concat(design.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var dlg = new SaveFileDialog { FileName = name + ".xlsx", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var bytes = await odoo!.ExportXlsxAsync(design, Conditions());
            await File.WriteAllBytesAsync(dlg.FileName, bytes);
            status.Text = L.F("บันทึก {0} แล้ว", dlg.FileName);
        }
        catch (Exception ex) { Ui.Warn(ex); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Analysis designs are previewed for the chosen period. Other designs are previewed for the
    /// chosen record, or with an empty id list when none is chosen. The size is shown in whole KB,
    /// so 153 600 bytes shows as 150 KB.
    /// </summary>
    async void Preview()
    {
        if (!NeedOdoo()) return;
        Mouse.OverrideCursor = Cursors.Wait;
        status.Text = L.T("Odoo กำลังพิมพ์ตัวอย่าง…");
        try
        {
            var pdf = design.IsAnalysis
                ? await odoo!.PreviewAnalysisAsync(design, Conditions())
                : await odoo!.PreviewAsync(design, SampleId is { } id ? new[] { id } : Array.Empty<int>());
            status.Text = L.F("ตัวอย่าง {0:N0} KB", pdf.Length / 1024);
            new PreviewWindow(pdf, design.Name).Show();
        }
        catch (Exception ex)
        {
            status.Text = L.T("ดูตัวอย่างไม่สำเร็จ");
            Ui.Warn(ex);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Publishing needs a connection and a design name. Replacing a standard report and the
    /// signature or bill-payment items are refused when the module reports no support for them. The
    /// user confirms what publishing will change. For document designs the expressions are checked
    /// against the sample record before the design is saved in Odoo.
    /// </summary>
    async void Publish()
    {
        if (!NeedOdoo()) return;
        if (string.IsNullOrWhiteSpace(design.Name))
        {
            Ui.Info(L.T("ตั้งชื่อรายงานก่อน (คลิกที่ว่างบนหน้ากระดาษ แล้วกรอกชื่อในแผงด้านขวา)"), null);
            return;
        }
        if (!moduleCanReplace && (design.Replaces != null || design.Items.Any(i => i.Type is "signature" or "billpay")))
        {
            Ui.Info(L.F("แบบนี้ใช้ลายเซ็นผู้ใช้ QR ชำระบิล หรือการใช้แทนรายงานมาตรฐาน ซึ่งต้องใช้โมดูล garnotra_report 1.3.0 ขึ้นไป (Odoo นี้มี {0})\n\nอัปเดตโมดูลก่อน: ตั้งค่า → บันทึกโมดูล garnotra_report สำหรับ Odoo",
                odoo!.ModuleVersion ?? "-"), null);
            return;
        }
        var effect = design.Replaces != null
            ? L.F("ทุกที่ที่ Odoo พิมพ์ {0} (ปุ่มพิมพ์ อีเมล พอร์ทัลลูกค้า) จะได้แบบนี้แทนทันที เฉพาะเอกสารที่ตรงเงื่อนไข", design.Replaces)
            : L.F("ผู้ใช้ Odoo จะเห็นรายงานนี้ในเมนูพิมพ์ของ {0} ทันที", modelLabel);
        if (!Ui.Confirm(L.F("เผยแพร่ \"{0}\" ไปที่ {1}?\n\n{2}", design.Name, odoo!.Connection.Title, effect), null, MessageBoxImage.Question))
            return;
        if (!design.IsAnalysis)
        {
            try
            {
                // Any expression errors need confirmation before publishing. A failure of the
                // check itself is only logged, and publishing continues.
                var errors = (await odoo.SampleValuesAsync(design, SampleId))?["errors"] as JsonArray;
                if (errors is { Count: > 0 }
                    && !Ui.Confirm(L.F("มีนิพจน์ที่ผิด {0} จุด เช่น {1}\n\nเผยแพร่ต่อไหม? (เอกสารที่ใช้นิพจน์นี้จะพิมพ์ไม่ได้)",
                        errors.Count, errors[0]?["error"]?.ToString()), null, MessageBoxImage.Question))
                    return;
            }
            catch (Exception ex) { Log.Error("check before publish", ex); }
        }
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The returned id is kept for later publishes and version history. A design that has a
            // file path is also saved to disk.
            odooId = await odoo.SaveDesignAsync(odooId, design, true);
            if (filePath != null) Save(false);
            UpdateTitle();
            status.Text = design.IsAnalysis
                ? L.F("เผยแพร่แล้ว (#{0}) — อยู่ในเมนู \"รายงาน GarnoTra\" ของ Odoo", odooId)
                : design.Replaces != null
                    ? L.F("เผยแพร่แล้ว (#{0}) — Odoo พิมพ์แบบนี้แทน {1}", odooId, design.Replaces)
                    : L.F("เผยแพร่แล้ว (#{0}) — พิมพ์ได้จากเมนูพิมพ์ของ {1}", odooId, modelLabel);
        }
        catch (Exception ex) { Ui.Warn(ex); }
        finally { Mouse.OverrideCursor = null; }
    }

    async void ChooseBackground()
    {
        var dlg = new OpenFileDialog { Filter = L.T("ภาพหรือ PDF ของฟอร์ม") + " (*.png;*.jpg;*.jpeg;*.pdf)|*.png;*.jpg;*.jpeg;*.pdf" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var uri = await FormImage.LoadAsync(dlg.FileName, design.PageSize.Width);
            Edit(() => design.Background = new Background { Image = uri, Print = false, Opacity = 0.5 });
            // The KB figure treats the URI length as base64, which holds 3 bytes in 4 characters:
            // 400 000 characters → 300 000 bytes → 292 KB.
            status.Text = L.F("ภาพฟอร์ม {0:N0} KB — วางช่องให้ตรงภาพ แล้วเลือกว่าจะพิมพ์ภาพด้วยหรือไม่", uri.Length * 3 / 4 / 1024);
        }
        catch (Exception ex) { Ui.Warn(ex); }
    }

    /// <summary>
    /// Loads an old version from Odoo as a normal edit. The snapshot taken before it lets undo
    /// return to the current design, and the loaded version stays unpublished until Publish.
    /// </summary>
    async void OpenVersion()
    {
        if (odooId is not { } id || !NeedOdoo()) return;
        try
        {
            var versions = await odoo!.DesignVersionsAsync(id);
            if (versions.Count == 0) { Ui.Info(L.T("ยังไม่มีเวอร์ชันก่อนหน้าใน Odoo"), null); return; }
            var pick = Picker.Show(L.T("ประวัติเวอร์ชัน"), L.T("เปิดเวอร์ชันก่อนหน้ามาแก้ต่อ (กดเผยแพร่เพื่อใช้แทนของปัจจุบัน)"), versions,
                v => v.Name + "  •  " + v.User, v => v.Date, null);
            if (pick == null) return;
            var old = ReportDesign.FromJson(await odoo.VersionDataAsync(pick.Id));
            Edit(() =>
            {
                design = old;
                page.Design = design;
            });
            _ = RefreshModelAsync();
            status.Text = L.F("เปิด {0} แล้ว — ยังไม่ได้เผยแพร่", pick.Name);
        }
        catch (Exception ex) { Ui.Warn(ex); }
    }

    async void SaveCompanyTemplate()
    {
        if (!NeedOdoo()) return;
        try
        {
            // No existing template id is passed.
            var id = await odoo!.SaveTemplateAsync(null, design);
            status.Text = L.F("บันทึกเป็นแม่แบบของบริษัทใน Odoo แล้ว (#{0}) — ทุกคนเลือกได้จาก \"ใหม่\"", id);
        }
        catch (Exception ex) { Ui.Warn(ex); }
    }

    /// <summary>
    /// Reads the text lines on the background form image by OCR. It asks whether to generate text
    /// items as well or only the fill-in fields, then adds the generated items in one undo step.
    /// Without a background image it does nothing.
    /// </summary>
    async void DraftFromForm()
    {
        var image = design.Background?.Image;
        if (string.IsNullOrEmpty(image)) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var bmp = FormDraft.Decode(image);
            var lines = await FormOcr.ReadAsync(bmp);
            // The wait cursor is reset before the question so it is not shown while the dialog
            // waits for an answer.
            Mouse.OverrideCursor = null;
            var withText = Ui.Confirm(L.F("อ่านข้อความบนฟอร์มได้ {0} บรรทัด\n\nสร้างข้อความตามฟอร์มด้วยไหม?\n• ใช่ = สร้างทั้งข้อความและช่อง (พิมพ์บนกระดาษเปล่า ไม่ใช้ภาพฟอร์ม)\n• ไม่ = สร้างเฉพาะช่องที่ต้องกรอก (พิมพ์ทับฟอร์ม)",
                lines.Count), null, MessageBoxImage.Question);
            var items = FormDraft.Make(bmp, lines, design.PageSize, design.Model, withText);
            if (items.Count == 0) { Ui.Info(L.T("ไม่พบช่องให้กรอก (เส้นจุด ...... หรือ ____) บนฟอร์มนี้"), null); return; }
            Edit(() => design.Items.AddRange(items), items);
            status.Text = L.F("สร้าง {0} ชิ้นจากฟอร์ม (จับกลุ่มไว้) — ตรวจฟิลด์ที่เดาให้ก่อนใช้", items.Count);
        }
        catch (Exception ex) { Ui.Warn(ex); }
        finally { Mouse.OverrideCursor = null; }
    }

    void SaveAsMine()
    {
        try
        {
            var name = Templates.SaveMine(design);
            status.Text = L.F("บันทึกเป็นแม่แบบของฉันแล้ว ({0}) — เลือกได้จาก \"ใหม่\"", name);
        }
        catch (Exception ex) { Ui.Warn(ex); }
    }

    /// <summary>
    /// Writes the bundled module archive for the chosen Odoo major version to a zip file. The
    /// connected server's major version is preselected.
    /// </summary>
    void SaveModule()
    {
        var versions = Templates.ModuleVersions().ToList();
        if (versions.Count == 0) { Ui.Info(L.T("โปรแกรมนี้ไม่มีโมดูลติดมา"), null); return; }
        var version = Picker.Show(L.T("โมดูลสำหรับ Odoo"), L.T("Odoo ของคุณเวอร์ชันไหน"), versions.Select(v => v.ToString()),
            v => "Odoo " + v, null, odoo?.Major.ToString());
        if (version == null) return;
        var dlg = new SaveFileDialog { FileName = "garnotra_report-" + version + ".zip", Filter = "Zip (*.zip)|*.zip" };
        if (dlg.ShowDialog(this) != true) return;
        // The versions offered came from integers, so parsing the chosen string back is exact.
        // Both streams are closed by the using blocks.
        using (var module = Templates.Module(int.Parse(version)))
        using (var file = File.Create(dlg.FileName))
            module.CopyTo(file);
        Ui.Info(L.F("บันทึกแล้ว: {0}\n\nแตกไฟล์ลงในโฟลเดอร์ addons ของ Odoo (ได้โฟลเดอร์ garnotra_report และ garnotra_report_etax) แล้วรีสตาร์ต Odoo จากนั้นไปที่ Apps → Update Apps List → ติดตั้ง \"GarnoTra Report Designer\" — และ \"GarnoTra e-Tax Invoice (Time Stamp)\" ถ้าบริษัทส่งใบกำกับภาษีเป็น e-Tax",
            dlg.FileName), null);
    }

    void EditStandard()
    {
        if (!NeedOdoo()) return;
        if (odoo!.ModuleVersion == null)
        {
            Ui.Info(L.T("Odoo นี้ยังไม่ได้ติดตั้งโมดูล garnotra_report — ติดตั้งก่อนจึงจะแก้รายงานมาตรฐานได้"), null);
            return;
        }
        // Opens a separate window for editing standard reports that uses the current Odoo client.
        new StandardReportWindow(odoo).Show();
    }

    /// <summary>
    /// Asks about unsaved work before loading. A design opened from Odoo has no file path, so Save
    /// asks for one, while its id is kept for publishing.
    /// </summary>
    async void OpenFromOdoo()
    {
        if (!NeedOdoo() || !ConfirmDiscard()) return;
        try
        {
            var designs = await odoo!.DesignsAsync();
            if (designs.Count == 0) { Ui.Info(L.T("ยังไม่มีแบบรายงานใน Odoo นี้"), null); return; }
            var pick = Picker.Show(L.T("เปิดจาก Odoo"), L.T("แบบรายงานที่เก็บไว้ใน Odoo"), designs,
                d => d.Name, d => d.Model + "  " + d.Updated, null);
            if (pick == null) return;
            SetDesign(await odoo.LoadDesignAsync(pick.Id), null, pick.Id);
        }
        catch (Exception ex) { Ui.Warn(ex); }
    }

    /// <summary>
    /// Reads a JSON array of integers; a missing or non-array node gives an empty sequence.
    /// </summary>
    internal static IEnumerable<int> Indices(JsonNode? node) =>
        (node as JsonArray)?.Select(n => n!.GetValue<int>()) ?? Enumerable.Empty<int>();
}
