/*
 * Draws one page of a report layout as a WPF canvas whose unit is the millimetre, and lets the
 * user select, move, resize and nudge the items and the lines table with mouse and keyboard.
 * Rebuild clears the canvas and creates one element per item plus the table, and keeps each in a
 * map so later moves and resizes can reposition or swap that single element. Selection is a plain
 * list, and RefreshOverlay redraws rings, handles and the column highlight on a top canvas after
 * each selection, zoom or drag step. A drag runs press, move, release: the first real movement
 * calls BeforeChange and the release calls AfterChange, so each gesture is bracketed once. Sample
 * data from SetSamples and the chosen preview page only change how items are drawn, never the
 * design itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml.Linq;
using GalroRio.Model;

namespace GalroRio.Views;

/// <summary>
/// One page of the layout drawn with WPF primitives: every item is its own WPF element.
/// Coordinates are millimetres throughout; the canvas is scaled by zoom.
/// </summary>
sealed class PageView : Canvas
{
    /// <summary>
    /// Page being previewed. All shows every item at full weight; the others dim items whose Pages
    /// rule excludes that page and number page captions as that page (First 1 of 3, Middle 2 of 3,
    /// Last 3 of 3, Single 1 of 1).
    /// </summary>
    public enum PageKind { All, First, Middle, Last, Single }

    /// <summary>
    /// Brushes are frozen once and shared by every instance; a frozen brush can't be modified, so
    /// code that wants another colour must create a new brush. FieldBrush and FieldBack mark
    /// data-bound content, Accent and AccentSoft mark selection.
    /// </summary>
    static readonly Brush FieldBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x5B, 0x3A, 0xA8)));
    static readonly Brush FieldBack = Frozen(new SolidColorBrush(Color.FromArgb(24, 0x7B, 0x4B, 0xC4)));
    static readonly Brush Accent = Frozen(new SolidColorBrush(Color.FromRgb(0x2F, 0x6B, 0xFF)));
    static readonly Brush AccentSoft = Frozen(new SolidColorBrush(Color.FromArgb(48, 0x2F, 0x6B, 0xFF)));
    static readonly Brush Placeholder = Frozen(new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF5)));

    /// <summary>PDF points to millimetres.</summary>
    public const double PtToMm = 25.4 / 72;
    /// <summary>
    /// Device-independent pixels per millimetre (96 per inch over 25.4 mm per inch), about 3.78;
    /// multiplied by the zoom it becomes the layout scale that turns millimetre coordinates into
    /// screen pixels.
    /// </summary>
    internal const double PxPerMm = 96.0 / 25.4;

    /// <summary>
    /// The design being drawn; replaced through the Design setter, which also resets the selection
    /// and rebuilds.
    /// </summary>
    ReportDesign design;
    /// <summary>
    /// Element drawn for each Item or for the LinesTable, keyed by the model object itself. MoveTo
    /// and ReplaceVisual use it to touch one element without a full Rebuild, and Rebuild uses its
    /// keys to drop selected objects that left the design.
    /// </summary>
    readonly Dictionary<object, FrameworkElement> visuals = new();
    /// <summary>
    /// Selection rings, handles, the band rectangle and the column highlight. Added last in Rebuild
    /// so it lies above every item; RefreshOverlay clears and refills it.
    /// </summary>
    readonly Canvas overlay = new();
    /// <summary>
    /// Snap guidelines shown while moving; Guide fills it and the mouse-up handler empties it.
    /// </summary>
    readonly Canvas guides = new();
    double zoom = 1;
    /// <summary>
    /// Indices into design.Items that the sample data hides; they are dimmed only while Samples is
    /// set.
    /// </summary>
    readonly HashSet<int> hiddenItems = new();
    /// <summary>
    /// Indices into design.Items whose StyleIf matched the sample data.
    /// </summary>
    readonly HashSet<int> styledItems = new();

    /// <summary>Item index → formatted sample text.</summary>
    public Dictionary<int, string> Samples { get; private set; }
    /// <summary>
    /// One sample text per lines-table column, shown instead of the placeholders in the table's
    /// line row.
    /// </summary>
    public List<string> SampleColumns { get; private set; }
    /// <summary>
    /// Indices of items whose field failed; Rebuild frames each with a red dashed rectangle.
    /// </summary>
    public HashSet<int> ErrorItems { get; } = new();
    /// <summary>
    /// Takes a whole preview result at once and redraws. Every set is keyed by an item's position
    /// in design.Items, so the data must match the current item order. A null hidden or styled list
    /// just empties that set; errors goes straight into UnionWith, which throws on null.
    /// </summary>
    public void SetSamples(Dictionary<int, string> items, List<string> columns,
                           IEnumerable<int> errors, IEnumerable<int> hidden = null,
                           IEnumerable<int> styled = null)
    {
        // ErrorItems is cleared and refilled in place because the property has no setter.
        Samples = items; SampleColumns = columns; ErrorItems.Clear(); ErrorItems.UnionWith(errors);
        hiddenItems.Clear(); hiddenItems.UnionWith(hidden ?? Array.Empty<int>());
        styledItems.Clear();
        if (styled != null) styledItems.UnionWith(styled);
        Rebuild();
    }
    /// <summary>
    /// Highlighted column of the lines table, or -1. It only means something while the table is the
    /// sole selection; Select, Rebuild and the Design setter put it back to -1 otherwise.
    /// </summary>
    public int SelectedColumn { get; private set; } = -1;

    /// <summary>Page preview: items that don't print on the chosen page are dimmed,
    /// and page numbers follow the chosen page.</summary>
    public PageKind ShowPage { get => pageKind; set { pageKind = value; Rebuild(); } }
    /// <summary>
    /// In the All view both OnFirst and OnLast are false, so that view counts as neither first nor
    /// last: the carry-in row shows, while the carry-out row is left to the overlay.
    /// </summary>
    bool OnFirst => pageKind is PageKind.First or PageKind.Single;
    bool OnLast => pageKind is PageKind.Last or PageKind.Single;

    /// <summary>
    /// Maps the item's Pages rule onto the previewed page. A null rule counts as "all" and unknown
    /// values print everywhere. Example: Pages "not_last" with ShowPage Single gives OnLast true,
    /// so the result is false; the item is dimmed and HitTest skips it.
    /// </summary>
    bool PrintsHere(Item it)
    {
        if (pageKind == PageKind.All) return true;
        string p = it.Pages ?? "all";
        return p switch { "first" => OnFirst, "last" => OnLast,
                          "not_last" => !OnLast, "not_first" => !OnFirst, _ => true };
    }
    PageKind pageKind = PageKind.All;
    /// <summary>
    /// Hooks called around edits made on the page: once at the first real movement of a drag and
    /// once at its release, and around each arrow-key nudge.
    /// </summary>
    public Action BeforeChange, AfterChange;
    public event Action SelectionChanged;
    public event Action<Point> PointerMoved;
    public event Action<object> EditRequested;
    /// <summary>
    /// Receives a palette field and the drop point in page millimetres; the page itself creates no
    /// item for it.
    /// </summary>
    public Action<FieldDrag, Point> FieldDropped;
    /// <summary>
    /// Builds a fresh context menu on each right-click, after the clicked object has been selected.
    /// </summary>
    public Func<ContextMenu> MenuFactory;

    static Brush Frozen(Brush b) { b.Freeze(); return b; }

    public PageView()
    {
        // A blank design until SetDesign hands over the real one, so a zoom set before that has a
        // page to draw on.
        design = new ReportDesign();
        // Fields dragged from the field tree are dropped here; the page takes focus for the
        // arrow keys and Esc.
        AllowDrop = true;
        Focusable = true;
        RequestBringIntoView += SuppressBringIntoView;
    }

    public ReportDesign Design
    {
        get => design;
        // Selection is cleared before Rebuild so no rings or handles of the old design's objects
        // survive, and SelectionChanged fires afterwards so listeners read the new, empty
        // selection.
        set { design = value; Selection.Clear(); SelectedColumn = -1; Rebuild(); SelectionChanged?.Invoke(); }
    }

    public double Zoom
    {
        get => zoom;
        // Clamps to 0.25–4, so setting 5 gives 4. A LayoutTransform (not a RenderTransform) makes
        // the page's layout size grow with the zoom. The overlay is redrawn because ring and
        // handle sizes are given in screen pixels through Px and must change in millimetres as the
        // zoom changes.
        set { zoom = Math.Clamp(value, 0.25, 4); LayoutTransform = new ScaleTransform(Scale, Scale); RefreshOverlay(); }
    }
    /// <summary>
    /// Screen pixels per millimetre: about 3.78 at zoom 1 and 7.56 at zoom 2.
    /// </summary>
    double Scale => zoom * PxPerMm;
    /// <summary>
    /// Converts screen pixels to millimetres at the current zoom, so strokes and hit slop keep
    /// their size on screen. Px(4) is about 1.06 mm at zoom 1 and 0.53 mm at zoom 2.
    /// </summary>
    double Px(double pixels) => pixels / Scale;
    /// <summary>
    /// Raised by the Ctrl+wheel handler only; the Zoom setter itself doesn't raise it.
    /// </summary>
    public event Action ZoomChanged;

    /// <summary>
    /// Read on each call, so pressing or releasing Alt in the middle of a drag takes effect at
    /// once; Alt held means a step of 0.
    /// </summary>
    static double SnapStep => Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 0 : Settings.Current.Snap;
    /// <summary>
    /// A step of 0 or less only rounds to hundredths; otherwise the value goes to the nearest
    /// multiple of the step. With step 1, 12.4 gives 12 and 12.5 also gives 12 (Math.Round rounds
    /// halves to even); with step 2.5, 7 gives 7.5.
    /// </summary>
    static double Snap(double v) => SnapStep <= 0 ? Math.Round(v, 2) : Math.Round(v / SnapStep) * SnapStep;

    // ---------- build ----------

    public void Rebuild()
    {
        // Rebuild recreates every element from the design. Child order is the z-order: background
        // picture, grid, rulers, items in list order, the lines table, then guides and overlay on
        // top. Widget items get their W and H recomputed here, so a rebuild writes into the
        // design.
        Children.Clear();
        visuals.Clear();

        // The page size in millimetres becomes the canvas size; the LayoutTransform turns it into
        // pixels.
        var size = design.PageSize;
        Width = size.Width; Height = size.Height;
        Background = Brushes.White;
        Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 1, Opacity = .25, Color = Colors.Black };

        // Background picture first, under everything.
        if (BackgroundImage(design.Background) is { } bg)
        {
            // Stretched over the full page whatever the picture's proportions; opacity is 0.5 when
            // the design gives none.
            Children.Add(new Image
            {
                Source = bg, Width = size.Width, Height = size.Height,
                Stretch = Stretch.Fill,
                Opacity = design.Background.Opacity ?? 0.5,
                IsHitTestVisible = false,
            });
        }

        // The grid setting is read only here, so changing it shows after the next Rebuild.
        if (Settings.Current.ShowGrid) Children.Add(GridLines(size));
        Rulers(size);

        foreach (var it in design.Items)
        {
            // The fitted W and H are written back before the visual is built, so the element, its
            // selection ring and its hit bounds all use the fitted size.
            if (it.Type == "atable") FitTable(it);
            if (it.Type == "subtable") FitSubTable(it);
            var visual = ItemVisual(it);
            // Designer-hidden items are still built and registered in visuals, only collapsed, so
            // a selection that holds them stays valid.
            if (it.DesignerHidden == true) visual.Visibility = Visibility.Collapsed;
            // Field that failed to resolve: mark it on the page.
            if (ErrorItems.Contains(design.Items.IndexOf(it)))
            {
                // A Grid stacks the item element and a red dashed frame of the same size; the Grid
                // becomes the canvas child instead of the item element.
                var wrap = new Grid();
                wrap.Children.Add(visual);
                wrap.Children.Add(new Rectangle { Stroke = Brushes.Red, StrokeThickness = 0.4,
                    StrokeDashArray = new DoubleCollection { 2, 1 }, IsHitTestVisible = false });
                // The position is copied to the Grid because only direct canvas children are
                // placed by Canvas.Left and Canvas.Top.
                visual = wrap.Also(g => { Canvas.SetLeft(g, Canvas.GetLeft(g.Children[0]));
                                          Canvas.SetTop(g, Canvas.GetTop(g.Children[0])); });
            }
            // visuals holds the outermost element, wrapper included, so MoveTo positions the
            // wrapper.
            visuals[it] = visual;
            Children.Add(visual);
        }
        // The lines table is added after every item, so it is drawn above them.
        if (design.Lines is { } t)
        {
            var visual = TableVisual(t);
            visuals[t] = visual;
            Children.Add(visual);
        }

        Children.Add(guides);
        Children.Add(overlay);
        // Objects removed from the design since the last build would otherwise keep rings and
        // handles.
        Selection.RemoveAll(s => !visuals.ContainsKey(s));
        // The column highlight is dropped when the table is gone, isn't selected, or now has fewer
        // columns than the index.
        if (design.Lines is not { } table || !Selection.Contains(table) || SelectedColumn >= table.Columns.Count)
            SelectedColumn = -1;
        RefreshOverlay();
    }

    /// <summary>
    /// One-entry cache shared by every instance: the same data URI isn't decoded again on each
    /// Rebuild, and a different URI replaces the entry.
    /// </summary>
    static string bgKey;
    static BitmapImage bgImage;
    static BitmapImage BackgroundImage(Background background)
    {
        string uri = background?.Image;
        // Only base64 data URIs for images are decoded; any other string gives no background
        // picture.
        if (string.IsNullOrEmpty(uri) || !uri.StartsWith("data:image/")) return null;
        // The payload starts right after ";base64,", which is 8 characters long, hence the at + 8
        // below.
        int at = uri.IndexOf(";base64,", StringComparison.Ordinal);
        if (at < 0) return null;
        // A cache hit is checked only after the same format tests, so an invalid URI never returns
        // the cached picture.
        if (uri == bgKey) return bgImage;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream isn't needed
            // afterwards, and Freeze lets the one bitmap be shared across instances.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new System.IO.MemoryStream(Convert.FromBase64String(uri[(at + 8)..]));
            img.EndInit(); img.Freeze();
            (bgKey, bgImage) = (uri, img);
            return img;
        }
        catch (Exception e) when (e is FormatException or NotSupportedException or System.IO.IOException)
        { Log.Error("background", e); return null; }
    }

    /// <summary>
    /// Builds one frozen drawing used as a single rectangle's fill rather than hundreds of Line
    /// elements. Lines run every 5 mm starting at 5, so the page edges get none, and multiples of
    /// 10 use the darker pen. A 210 mm wide page gets vertical lines at 5, 10, …, 205, with 10, 20,
    /// …, 200 strong.
    /// </summary>
    static UIElement GridLines(Size size)
    {
        var group = new DrawingGroup();
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(22, 0, 0, 96)), 0.08);
        var strong = new Pen(new SolidColorBrush(Color.FromArgb(38, 0, 0, 96)), 0.1);
        for (int x = 5; x < size.Width; x += 5)
            group.Children.Add(new GeometryDrawing(null, x % 10 == 0 ? strong : pen,
                new LineGeometry(new Point(x, 0), new Point(x, size.Height))));
        for (int y = 5; y < size.Height; y += 5)
            group.Children.Add(new GeometryDrawing(null, y % 10 == 0 ? strong : pen,
                new LineGeometry(new Point(0, y), new Point(size.Width, y))));
        group.Freeze();
        // Stretch None with top-left alignment keeps the drawing at its own scale, one unit per
        // millimetre, from the page corner.
        return new Rectangle { Width = size.Width, Height = size.Height,
            Fill = new DrawingBrush(group) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
            IsHitTestVisible = false };
    }

    /// <summary>Millimetre rulers along the top and left edge, just outside the page.</summary>
    void Rulers(Size size)
    {
        // Two 6 mm strips placed 7 mm above and to the left of the page, leaving a 1 mm gap; they
        // lie outside the canvas size, so they show only because a Canvas doesn't clip its
        // children by default.
        var tick = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0xA6));
        var back = new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF6));
        var top = new Canvas { Width = size.Width, Height = 6, Background = back, IsHitTestVisible = false };
        var left = new Canvas { Width = 6, Height = size.Height, Background = back, IsHitTestVisible = false };
        // One loop runs to the larger side; each strip checks its own length before adding a tick.
        for (int mm = 0; mm <= (int)Math.Max(size.Width, size.Height); mm++)
        {
            // Tick length: 3 mm at multiples of 10, 2 mm at multiples of 5, 1 mm otherwise. At 15
            // mm the tick runs from 4 to 6, touching the page side of the strip.
            double len = mm % 10 == 0 ? 3 : mm % 5 == 0 ? 2 : 1;
            if (mm <= size.Width)
                top.Children.Add(new Line { X1 = mm, X2 = mm, Y1 = 6 - len, Y2 = 6,
                                            Stroke = tick, StrokeThickness = .15 });
            if (mm <= size.Height)
                left.Children.Add(new Line { X1 = 6 - len, X2 = 6, Y1 = mm, Y2 = mm,
                                             Stroke = tick, StrokeThickness = .15 });
            // Numbers every 10 mm, none at 0; a number at exactly the page length is skipped
            // because it would run past the strip.
            if (mm % 10 == 0 && mm > 0)
            {
                if (mm < size.Width)
                    top.Children.Add(new TextBlock { Text = mm.ToString(), FontSize = 2.2, Foreground = tick }
                        .Also(t => { Canvas.SetLeft(t, mm + 0.4); Canvas.SetTop(t, 0.2); }));
                if (mm < size.Height)
                    left.Children.Add(new TextBlock { Text = mm.ToString(), FontSize = 2.2, Foreground = tick }
                        .Also(t => { Canvas.SetLeft(t, 0.3); Canvas.SetTop(t, mm + 0.2); }));
            }
        }
        Canvas.SetTop(top, -7);
        Canvas.SetLeft(left, -7);
        Children.Add(top);
        Children.Add(left);
    }

    /// <summary>
    /// Parses colour strings with BrushConverter (colour names and #RGB, #RRGGBB or #AARRGGBB
    /// forms). Empty or unparseable input gives null, so callers chain their own default with ??.
    /// </summary>
    static Brush ColorBrush(string css)
    {
        if (string.IsNullOrWhiteSpace(css)) return null;
        try { return (Brush)new BrushConverter().ConvertFromString(css.Trim()); }
        catch (FormatException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>What an item shows: preview sample data when active, otherwise the designer label.</summary>
    string Shown(Item it)
    {
        // Sample text replaces only field and richtext items; samples are keyed by the item's
        // index, so an item without an entry falls through to page numbering or the designer
        // label.
        if (Samples != null && Samples.TryGetValue(design.Items.IndexOf(it), out var s) &&
            it.Type is "field" or "richtext")
            return s;
        // Page N of M: the layout numbers a single sheet, the print fills it in
        if (it.Type == "page" && pageKind != PageKind.All)
        {
            // Middle is shown as 2 so a middle page reads differently from both the first and the
            // last page.
            int n = pageKind switch { PageKind.First => 1, PageKind.Middle => 2, PageKind.Last => 3, _ => 1 };
            return PageNumbers(it.Caption, n, pageKind == PageKind.Single ? 1 : 3);
        }
        return Display(it);
    }

    /// <summary>A page-number caption filled in; one that is no valid format (a stray brace, an
    /// index above {1}) is shown as it is.</summary>
    static string PageNumbers(string? caption, int n, int of)
    {
        // {0} is the page and {1} the total. A null caption uses "{0}/{1}", so Middle gives "2/3";
        // a caption such as "p {2}" throws FormatException and is shown unchanged.
        try { return string.Format(caption ?? "{0}/{1}", n, of); }
        catch (FormatException) { return caption ?? ""; }
    }

    /// <summary>Caption / field placeholder shown in the designer.</summary>
    public static string Display(Item it) => it.Type switch
    {
        "text" => it.Caption ?? "",
        "page" => PageNumbers(it.Caption, 1, 3),
        "field" => "{" + ShortExpr(it.Value) + "}",
        _ => it.Value ?? "",
    };

    /// <summary>
    /// SimplePath matches a whole expression that is a dotted path rooted at o or line, such as
    /// "o.partner_id.name"; FirstPath finds the first such path inside a longer expression.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SimplePath = new(@"^(o|line)(\.\w+)+$");
    static readonly System.Text.RegularExpressions.Regex FirstPath = new(@"\b(o|line)(\.\w+)+");
    /// <summary>
    /// Short label for an expression. "o.partner_id.name" gives "partner_id.name"; "o.amount * 2"
    /// gives "ƒ amount …"; an expression with no such path is cut to 24 characters plus "…". Null
    /// or blank gives an empty string.
    /// </summary>
    static string ShortExpr(string e)
    {
        if (string.IsNullOrWhiteSpace(e)) return "";
        e = e.Trim();
        // Cutting after the first dot drops the root name, o or line.
        if (SimplePath.IsMatch(e)) return e[(e.IndexOf('.') + 1)..];
        var m = FirstPath.Match(e);
        return m.Success ? "ƒ " + m.Value[(m.Value.IndexOf('.') + 1)..] + " …"
                         : "ƒ " + (e.Length > 24 ? e[..24] + "…" : e);
    }

    /// <summary>
    /// Font sizes arrive in points and are converted to millimetres because the canvas unit is the
    /// millimetre: 10 pt is about 3.53 mm, with a line height 1.2 times that, about 4.23 mm, forced
    /// on each line by BlockLineHeight. Colour precedence is the explicit color, then the font's
    /// colour, then black.
    /// </summary>
    TextBlock Text(string text, FontSpec font, double defaultPt, bool wrap, Brush color = null) => new()
    {
        Text = text,
        FontFamily = Ui.Sarabun,
        FontSize = (font?.Size ?? defaultPt) * PtToMm,
        FontWeight = font?.Bold == true ? FontWeights.Bold : FontWeights.Normal,
        FontStyle = font?.Italic == true ? FontStyles.Italic : FontStyles.Normal,
        Foreground = color ?? ColorBrush(font?.Color) ?? Brushes.Black,
        TextAlignment = font?.Align switch { "center" => TextAlignment.Center,
                                              "right" => TextAlignment.Right,
                                              _ => TextAlignment.Left },
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        LineHeight = (font?.Size ?? defaultPt) * PtToMm * 1.2,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
    };

    /// <summary>
    /// Builds the element for one item at its bounds, then applies the shared position, opacity,
    /// rotation and tooltip. The element type depends on the item type, so callers only rely on
    /// FrameworkElement.
    /// </summary>
    FrameworkElement ItemVisual(Item it)
    {
        var b = it.Bounds;
        FrameworkElement v;
        switch (it.Type)
        {
            case "hline":
            case "vline":
            {
                var c = ColorBrush(it.LineColor) ?? Brushes.Black;
                // Dashed and dotted lines need a stroked Line to carry a dash array; a solid line
                // is a filled rectangle of the item's bounds, so its drawn thickness is the item's
                // height for hline and width for vline.
                if (it.LineStyle is "dashed" or "dotted")
                    v = new Line
                    {
                        X1 = 0, Y1 = b.Height / 2,
                        X2 = it.Type == "hline" ? b.Width : 0, Y2 = it.Type == "hline" ? b.Height / 2 : b.Height,
                        Stroke = c, StrokeThickness = Math.Max(it.Thickness ?? .3, .27),
                        StrokeDashArray = Dashes(it.LineStyle),
                        Width = b.Width, Height = b.Height,
                    };
                else
                    v = new Rectangle { Width = b.Width, Height = b.Height, Fill = c };
                break;
            }
            case "rect":
            {
                // Dashed outlines use a Rectangle because a Border can't dash its stroke; solid
                // ones use a Border so BorderSides can enable single sides. Strokes are at least
                // 0.27 mm.
                if (it.LineStyle is "dashed" or "dotted")
                    v = new Rectangle
                    {
                        Width = b.Width, Height = b.Height,
                        Stroke = ColorBrush(it.LineColor) ?? Brushes.Black,
                        StrokeThickness = Math.Max(it.Border ?? .3, .27),
                        StrokeDashArray = Dashes(it.LineStyle),
                        RadiusX = it.Radius ?? 0, RadiusY = it.Radius ?? 0,
                        Fill = ColorBrush(it.Background),
                    };
                else
                    v = new Border
                    {
                        Width = b.Width, Height = b.Height,
                        BorderBrush = ColorBrush(it.LineColor) ?? Brushes.Black,
                        BorderThickness = Sides(it.Border ?? .3, it.BorderSides),
                        Background = ColorBrush(it.Background),
                        CornerRadius = new CornerRadius(it.Radius ?? 0),
                    };
                break;
            }
            case "image":
            {
                var data = it.Src;
                // A missing or undecodable image shows a placeholder naming the bound expression
                // instead.
                if (data is { Length: > 0 })
                {
                    var source = DataImage(data);
                    if (source != null)
                        v = new Image
                        {
                            Source = source, Width = b.Width, Height = b.Height,
                            Stretch = Stretch.Uniform,
                        };
                    else v = PlaceholderBox("\uEB9F", L.T("รูป") + " " + ShortExpr(it.Value), b);
                }
                else v = PlaceholderBox("\uEB9F", L.T("รูป") + " " + ShortExpr(it.Value), b);
                break;
            }
            case "boxes":
                v = BoxesVisual(it, b);
                break;
            case "atable":
                v = AnalysisTableVisual(it, b);
                break;
            case "chart":
                v = ChartVisual(it, b);
                break;
            case "barcode":
                // Only a stylised pattern: neither QR nor linear barcode encodes the value, which
                // appears only in the tooltip.
                v = it.Symbology == "QR"
                    ? QrLike(b, ShortExpr(it.Value))
                    : BarcodeLike(b, ShortExpr(it.Value));
                break;
            case "promptpay":
                v = QrLike(b, "PromptPay");
                break;
            case "billpay":
                // Without Ref1 the label is built from "o.name".
                v = QrLike(b, "Bill Payment " + ShortExpr(it.Ref1 ?? "o.name"));
                break;
            case "signature":
            {
                // A sample of "1" means a signature picture exists for the row. With samples
                // loaded and no such sample the label switches to its missing-signature wording;
                // without samples it shows the plain signature label.
                bool hasData = Samples != null && Samples.TryGetValue(design.Items.IndexOf(it), out var sample) && sample == "1";
                // A null Value or "user" gives the fixed printing-user label; any other value
                // shows its short expression.
                string who = (it.Value ?? "user") == "user" ? L.T("ผู้พิมพ์") : ShortExpr(it.Value);
                v = PlaceholderBox("\uE76D", (Samples != null && !hasData ? L.T("ไม่มีภาพลายเซ็น") : L.T("ลายเซ็น"))
                                             + " " + who, b);
                break;
            }
            case "checkbox":
            {
                // Without sample data the box shows ticked; with it, the sample decides.
                bool ticked = Samples == null || (Samples.TryGetValue(design.Items.IndexOf(it), out var cv) && cv == "1");
                // Border width is at least 0.27 mm, so a zero or thin border still shows.
                v = new Border
                {
                    Width = b.Width, Height = b.Height, BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(Math.Max(it.Border ?? .3, .27)),
                    Background = FieldBack,
                    Child = new Viewbox { Child = new TextBlock
                    {
                        Text = (Samples == null || ticked) ? "✓" : "",
                        FontFamily = new FontFamily("Segoe UI Symbol"), Foreground = FieldBrush,
                    }},
                };
                break;
            }
            case "ellipse":
                // Dashes returns null for solid, which leaves the stroke continuous.
                v = new Ellipse
                {
                    Width = b.Width, Height = b.Height,
                    Stroke = ColorBrush(it.LineColor) ?? Brushes.Black,
                    StrokeThickness = Math.Max(it.Border ?? .3, .27),
                    StrokeDashArray = Dashes(it.LineStyle),
                    Fill = ColorBrush(it.Background),
                };
                break;
            case "richtext":
            {
                // Inline formatting: **bold** and {fields} inside one wrapping block
                var block = Text("", it.Font, 10, true);
                // With a sample the formatted text replaces the inline runs, so bold and field
                // colouring aren't applied to it.
                if (Samples != null && Samples.TryGetValue(design.Items.IndexOf(it), out var formatted))
                    block.Text = formatted;
                else
                    foreach (string part in System.Text.RegularExpressions.Regex.Split(it.Caption ?? "", @"(\*\*.+?\*\*|\{[^{}]+\})"))
                    {
                        // Regex.Split with a capturing group keeps the delimiters: "Total **due**
                        // {o.amount}" yields "Total ", "**due**", " ", "{o.amount}" and a trailing
                        // "", and empty pieces are skipped.
                        if (part.Length == 0) continue;
                        // Trim('*') removes every leading and trailing asterisk of a bold piece.
                        var run = new System.Windows.Documents.Run(part.StartsWith("**") ? part.Trim('*') : part);
                        if (part.StartsWith("**")) run.FontWeight = FontWeights.Bold;
                        // Brace pieces keep their braces and are drawn in the field colour.
                        if (part.StartsWith('{') || part.Contains('{')) run.Foreground = FieldBrush;
                        block.Inlines.Add(run);
                    }
                // ClipToBounds keeps wrapped text that runs past the item's height inside the box.
                v = new Border
                {
                    Width = b.Width, Height = b.Height, Child = block,
                    ClipToBounds = true, Background = FieldBack,
                };
                break;
            }
            case "subtable":
                v = SubTableVisual(it, b);
                break;
            default:
            {
                // Text, field, page and any type not handled above end up here and show Shown(it).
                bool isField = it.Type == "field";
                var tb = Text(Shown(it), it.Font, defaultPt: 10, wrap: it.Wrap ?? false,
                              color: isField ? FieldBrush : null);
                // StyleIf applies only while samples are loaded and the sample data marked this
                // item's index as styled.
                var style = Samples != null && styledItems.Contains(design.Items.IndexOf(it)) ? it.StyleIf : null;
                if (style != null)
                {
                    // A style colour overrides even the field colour; an unparseable one leaves
                    // the colour as it was.
                    if (ColorBrush(style.Color) is { } styleColor) tb.Foreground = styleColor;
                    if (style.Bold == true) tb.FontWeight = FontWeights.Bold;
                }
                // Valign "middle" centres the text vertically in the box; any other value keeps it
                // at the top.
                tb.VerticalAlignment = it.Valign == "middle" ? VerticalAlignment.Center : VerticalAlignment.Top;
                // Background precedence: the style's background, the item's own, the field tint
                // for fields, then transparent.
                v = new Border
                {
                    Width = b.Width,
                    Height = b.Height,
                    Child = tb,
                    ClipToBounds = true,
                    BorderBrush = ColorBrush(it.LineColor) ?? Brushes.Black,
                    BorderThickness = Sides(it.Border ?? 0, it.BorderSides),
                    Background = ColorBrush(style?.Background) ?? ColorBrush(it.Background) ?? (isField ? FieldBack : Brushes.Transparent),
                    CornerRadius = new CornerRadius(it.Radius ?? 0),
                };
                // A dashed border needs both a dash style and a positive width; Dashes returns
                // null for solid styles.
                if (Dashes(it.LineStyle) is { } dash && (it.Border ?? 0) > 0)
                {
                    // Dashed border: drop the solid sides and frame the enabled sides dashed
                    ((Border)v).BorderThickness = new Thickness(0);
                    // A Grid lays the dashed frame over the now borderless box; the frame ignores
                    // hit testing, so clicks still reach the page.
                    v = new Grid { Width = b.Width, Height = b.Height, Children =
                    {
                        v,
                        DashedFrame(b.Size, it.BorderSides, it.Border.Value, ColorBrush(it.LineColor) ?? Brushes.Black, dash),
                    }};
                }
                break;
            }
        }
        // Position goes on the outermost element, after any wrapping done above.
        Canvas.SetLeft(v, b.X);
        Canvas.SetTop(v, b.Y);
        // Opacity rules run from weakest to strongest so the lower caps apply last. An item with
        // Pages "first" and Opacity 0.5 viewed on the Last page ends at min(0.5, 0.12) = 0.12.
        if (!string.IsNullOrEmpty(it.Pages) && it.Pages != "all")
            v.Opacity = 0.85;
        // An explicit opacity replaces the 0.85 above; the 0.08 floor keeps fully transparent
        // items visible enough to find.
        if (it.Opacity is { } op) v.Opacity = Math.Max(op, 0.08);
        if (Samples != null && hiddenItems.Contains(design.Items.IndexOf(it))) v.Opacity = Math.Min(v.Opacity, 0.2);
        if (!PrintsHere(it)) v.Opacity = Math.Min(v.Opacity, 0.12);
        // The RenderTransform turns the element about its centre but leaves the item's Bounds
        // untouched, so hit testing, rings and handles use the unrotated rectangle.
        if (it.Rotate is { } deg && deg != 0)
        {
            v.RenderTransformOrigin = new Point(0.5, 0.5);
            v.RenderTransform = new RotateTransform(deg);
        }
        // Only the non-empty conditions become tooltip lines, joined by newlines.
        if (!string.IsNullOrEmpty(it.VisibleIf) || !string.IsNullOrEmpty(it.StyleIf?.When))
        {
            // Designer-only note of the print-time conditions
            v.ToolTip = string.Join("\n", new[]
            {
                string.IsNullOrEmpty(it.VisibleIf) ? null : L.T("แสดงเมื่อ: ") + it.VisibleIf,
                string.IsNullOrEmpty(it.StyleIf?.When) ? null : L.T("เปลี่ยนสีเมื่อ: ") + it.StyleIf.When,
            }.Where(x => x != null));
        }
        return v;
    }

    /// <summary>
    /// WPF dash lengths are multiples of the stroke thickness: dashed is 4 on, 2 off; dotted is 1
    /// on, 1.5 off. Other styles give null, meaning solid.
    /// </summary>
    static DoubleCollection Dashes(string style) => style switch
        { "dashed" => new DoubleCollection { 4, 2 }, "dotted" => new DoubleCollection { 1, 1.5 }, _ => null };

    /// <summary>
    /// Draws one line per enabled side; a null or empty sides string enables all four, otherwise
    /// only the sides whose letter t, b, l or r it contains.
    /// </summary>
    static Canvas DashedFrame(Size size, string sides, double width, Brush brush, DoubleCollection dashes)
    {
        var c = new Canvas { Width = size.Width, Height = size.Height, IsHitTestVisible = false };
        void Side(char key, double x1, double y1, double x2, double y2)
        {
            if (!string.IsNullOrEmpty(sides) && !sides.Contains(key)) return;
            c.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush,
                                      StrokeThickness = width, StrokeDashArray = dashes });
        }
        // The width is at least 0.27 mm and each line sits half its width inside the edge, so the
        // stroke stays within the bounds: a 0.5 mm border is drawn 0.25 mm in.
        width = Math.Max(width, .27);
        double inset = width / 2;
        Side('t', 0, inset, size.Width, inset);
        Side('b', 0, size.Height - inset, size.Width, size.Height - inset);
        Side('l', inset, 0, inset, size.Height);
        Side('r', size.Width - inset, 0, size.Width - inset, size.Height);
        return c;
    }

    /// <summary>
    /// Thickness takes left, top, right, bottom; sides "tb" with width 0.3 gives (0, 0.3, 0, 0.3).
    /// An empty string puts the width on every side.
    /// </summary>
    static Thickness Sides(double width, string sides) =>
        string.IsNullOrEmpty(sides)
            ? new Thickness(width)
            : new Thickness(sides.Contains('l') ? width : 0,
                            sides.Contains('t') ? width : 0,
                            sides.Contains('r') ? width : 0,
                            sides.Contains('b') ? width : 0);

    /// <summary>
    /// Width is the sum of column widths, at least 1; height is one row per visible row, the header
    /// counting as one. RowHeight 6 with a header and MaxRows 5 gives H = 6 × 6 = 36.
    /// </summary>
    void FitSubTable(Item it)
    {
        it.W = Math.Round(Math.Max((it.Columns ?? new()).Sum(c => c.W), 1), 2);
        it.H = Math.Round((it.RowHeight ?? 6) * ((it.Header ?? true ? 1 : 0) + (it.MaxRows ?? 5)), 2);
    }

    /// <summary>
    /// Header row, then at most two sample rows (placeholders in the first, blank second), then a
    /// dashed frame filling the rest of the item where the remaining rows print.
    /// </summary>
    FrameworkElement SubTableVisual(Item it, Rect b)
    {
        var panel = new Canvas { Width = b.Width, Height = b.Height, Background = Brushes.Transparent };
        double rowH = it.RowHeight ?? 6, pt = it.Font?.Size ?? 9, y = 0;
        // With the grid off the cell borders stay but become a faint 25 % black.
        var pen = (it.Grid ?? true) ? Brushes.Black : new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
        if (it.Header ?? true)
        {
            double x = 0;
            foreach (var c in it.Columns ?? new())
            {
                AddCell(panel, x, y, c.W, rowH, c.Title, c.HeaderAlign ?? "center", true, null,
                        new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), pen, pt);
                x += c.W;
            }
            y += rowH;
        }
        // MaxRows 1 draws one sample row and 0 draws none; more than two still draws two.
        for (int r = 0; r < Math.Min(2, it.MaxRows ?? 5); r++)
        {
            double x = 0;
            foreach (var c in it.Columns ?? new())
            {
                AddCell(panel, x, y, c.W, rowH, r == 0 ? "{" + ShortExpr(c.Value) + "}" : "",
                        c.Align, false, FieldBrush, r == 0 ? FieldBack : null, pen, pt);
                x += c.W;
            }
            y += rowH;
        }
        // Height is clamped at 0 when the drawn rows already fill the item.
        var area = new Rectangle { Width = b.Width, Height = Math.Max(0, b.Height - y),
            Stroke = Brushes.Silver, StrokeThickness = .2,
            StrokeDashArray = new DoubleCollection { 4, 3 } };
        Canvas.SetTop(area, y);
        panel.Children.Add(area);
        return panel;
    }

    // ---- analysis report widget ----

    /// <summary>The widget suggests its own size from the column layout.
    /// Also run at load so a half-finished design shows something proportioned.</summary>
    void FitTable(Item it)
    {
        // With a detail layout: width is the column widths' sum, at least 10; height is the header
        // (default row height + 3) plus row height × (PerPage + 1). Defaults give 9 + 6 × 26 =
        // 165.
        var d = design.Analysis?.Detail;
        if (d != null) { it.W = Math.Round(Math.Max(d.Columns.Sum(c => c.W), 10), 2);
                         it.H = Math.Round((it.HeaderHeight ?? (it.RowHeight ?? 6) + 3) +
                                           (it.RowHeight ?? 6) * ((it.PerPage ?? 25) + 1), 2);
                         return; }
        // Pivot layout: width is label width plus one value column width per value column; height
        // is row height × (PerPage + 2). Defaults with three value columns give W = 70 + 90 = 160
        // and H = 6.5 × 27 = 175.5.
        int valueCols = design.Analysis?.ValueColumns ?? 1;
        it.W = Math.Round((it.LabelWidth ?? 70) + (it.ColWidth ?? 30) * valueCols, 2);
        it.H = Math.Round((it.RowHeight ?? 6.5) * ((it.PerPage ?? 25) + 2), 2);
    }

    FrameworkElement AnalysisTableVisual(Item it, Rect b)
    {
        var panel = new Canvas { Width = b.Width, Height = b.Height, Background = Brushes.Transparent };
        var a = design.Analysis;
        var detail = a?.Detail;
        // Detail layout: a header row, one sample row, an optional total row at the item's foot,
        // and a dashed frame between them for the generated rows.
        if (detail != null)
        {
            double dRow = it.RowHeight ?? 6, dHead = it.HeaderHeight ?? dRow + 3, dPt = it.Font?.Size ?? 8.5, dx = 0;
            foreach (var c in detail.Columns)
            {
                AddCell(panel, dx, 0, c.W, dHead, c.Title, "center", true, null,
                        new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), Brushes.Black, dPt);
                // A "#" column shows "1" as its sample row number.
                AddCell(panel, dx, dHead, c.W, dRow, c.Value == "#" ? "1" : "{" + ShortExpr(c.Value) + "}",
                        c.Align, false, FieldBrush, FieldBack, Brushes.Black, dPt);
                // A total cell is drawn only when the item shows totals and the column is marked
                // for a total.
                if ((it.Totals ?? true) && (c.Total ?? false))
                    AddCell(panel, dx, b.Height - dRow, c.W, dRow, "99,999.00", "right", true, FieldBrush, null, Brushes.Black, dPt);
                dx += c.W;
            }
            // The frame runs from below the sample row to above the total row: height b.Height −
            // header − 2 rows, clamped at 0.
            var dArea = new Rectangle { Width = Math.Max(dx, 1), Height = Math.Max(0, b.Height - dHead - dRow * 2),
                Stroke = Brushes.Silver, StrokeThickness = .2, StrokeDashArray = new DoubleCollection { 4, 3 } };
            Canvas.SetTop(dArea, dHead + dRow);
            panel.Children.Add(dArea);
            return panel;
        }
        // Pivot layout: a label column of width lw followed by one column of width cw per heading.
        double rowH = it.RowHeight ?? 6.5, y = 0, lw = it.LabelWidth ?? 70, cw = it.ColWidth ?? 30;
        double pt = it.Font?.Size ?? 9;

        // Header row: the measures, or the column groups across the page
        var measures = a?.Measures ?? new List<Measure>();
        string groupBy = a?.Columns?.Field;
        // With a column group the headings are three sample group headings and a total; otherwise
        // one per measure, or a single count heading when there are no measures.
        bool across = !string.IsNullOrEmpty(groupBy);
        var heads = across
            ? new List<string> { "{" + groupBy + " 1}", "{…}", "{…}", L.T("รวม") }
            : measures.Count > 0 ? measures.Select(m => m.Label).ToList()
                                 : new List<string> { L.T("จำนวน") };

        var pen = Brushes.Black;
        // The label cell starts at 0 and heading c at lw + cw × c; with lw 70 and cw 30 the value
        // cells start at 70, 100, 130, ….
        void AddRow(double y, string label, Func<int, string> value, Brush back, bool bold, Brush color = null)
        {
            AddCell(panel, 0, y, lw, rowH, label, "left", bold, color, back, pen, pt);
            for (int c = 0; c < heads.Count; c++)
                AddCell(panel, lw + cw * c, y, cw, rowH, value(c), "right", bold, color, back, pen, pt);
        }

        // The header row's label is the rows title when one is set, otherwise the rows field in
        // braces.
        string rowsField = a?.Rows?.Field;
        AddRow(0, string.IsNullOrEmpty(a?.Rows?.Title) ? "{" + rowsField + "}" : a.Rows.Title,
               i => heads[i], new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), true);
        // Three sample rows at row heights 1 to 3; only the first is tinted as a field row.
        for (int i = 1; i <= 3; i++)
            AddRow(rowH * i, "{" + (rowsField ?? L.T("กลุ่ม")) + "}",
                   _ => "9,999.00", i == 1 ? FieldBack : null, false, FieldBrush);

        // The data area in between, where the generated rows go
        var area = new Rectangle
        {
            Width = lw + cw * heads.Count,
            Height = Math.Max(0, b.Height - rowH * ((it.Totals ?? true) ? 5 : 4)),
            Stroke = Brushes.Silver, StrokeThickness = .2,
            StrokeDashArray = new DoubleCollection { 4, 3 },
        };
        // The dashed frame starts after the header and three sample rows and stops a row short of
        // the total row when totals are on.
        Canvas.SetTop(area, rowH * 4);
        panel.Children.Add(area);

        // Grand total frame at the foot
        if (it.Totals ?? true)
            AddRow(b.Height - rowH, L.T("รวมทั้งสิ้น"),
                   _ => "99,999.00", null, true, FieldBrush);
        return panel;
    }

    FrameworkElement ChartVisual(Item it, Rect b)
    {
        // Illustrative sample chart of the chosen type
        var g = new DrawingGroup();
        Brush purple = new SolidColorBrush(Color.FromRgb(0x5B, 0x3A, 0xA8));
        Brush blue = new SolidColorBrush(Color.FromRgb(0x2F, 0x6B, 0xFF));
        var values = new double[] { .55, .9, .4, .7, .3, .8 };
        g.Children.Add(new GeometryDrawing(Brushes.White, new Pen(Brushes.Silver, .2),
            new RectangleGeometry(new Rect(0, 0, b.Width, b.Height))));
        switch (it.ChartType)
        {
            case "pie":
            {
                // The pie sits in a square as wide as the item is tall, at its left, with radius
                // h/2 − 2. Slices of 40, 30, 20 and 10 % go clockwise from 12 o'clock (−π/2); the
                // first ends at −π/2 + 0.8π.
                double cx = b.Height / 2, cy = b.Height / 2, r = b.Height / 2 - 2, start = -Math.PI / 2;
                Brush[] brushes = { purple, blue, new SolidColorBrush(Color.FromRgb(0x12, 0xB7, 0x6A)),
                                    new SolidColorBrush(Color.FromRgb(0xF7, 0x90, 0x09)) };
                var slices = new double[] { .4, .3, .2, .1 };
                for (int i = 0; i < slices.Length; i++)
                {
                    double end = start + slices[i] * 2 * Math.PI;
                    var fig = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = true };
                    fig.Segments.Add(new LineSegment(new Point(cx + r * Math.Cos(start), cy + r * Math.Sin(start)), true));
                    // The large-arc flag is set only for a slice over half the circle.
                    fig.Segments.Add(new ArcSegment(new Point(cx + r * Math.Cos(end), cy + r * Math.Sin(end)),
                        new Size(r, r), 0, slices[i] > .5, SweepDirection.Clockwise, true));
                    g.Children.Add(new GeometryDrawing(brushes[i], new Pen(Brushes.White, .4),
                        new PathGeometry(new[] { fig })));
                    start = end;
                }
                break;
            }
            case "line":
            {
                // Points run from 8 % to 92 % of the width in equal steps; y = height × (1 − v ×
                // 0.85), so the value 0.9 sits 23.5 % from the top.
                var fig = new PathFigure { StartPoint = new Point(b.Width * .08, b.Height * (1 - values[0] * .85)) };
                for (int i = 1; i < values.Length; i++)
                    fig.Segments.Add(new LineSegment(
                        new Point(b.Width * (.08 + .84 * i / (values.Length - 1)), b.Height * (1 - values[i] * .85)), true));
                g.Children.Add(new GeometryDrawing(null, new Pen(blue, .8), new PathGeometry(new[] { fig })));
                break;
            }
            default:
            {
                // Each of the six slots is 90 % of the width divided by six; a bar fills the
                // middle 70 % of its slot, rises from 92 % of the height, and is 85 % × value of
                // the height tall.
                double w = b.Width * .9 / values.Length;
                for (int i = 0; i < values.Length; i++)
                {
                    double h = b.Height * .85 * values[i];
                    g.Children.Add(new GeometryDrawing(purple, null,
                        new RectangleGeometry(new Rect(b.Width * .06 + w * i + w * .15, b.Height * .92 - h, w * .7, h))));
                }
                break;
            }
        }
        g.Freeze();
        // The drawing was built in the item's own size, and Fill maps its bounds, the background
        // rectangle, onto the element one to one.
        return new Border { Width = b.Width, Height = b.Height,
            Background = new DrawingBrush(g) { Stretch = Stretch.Fill },
            ToolTip = L.T("กราฟ") + " " + it.ChartType };
    }

    /// <summary>
    /// One bordered cell per entry of it.Cells(); cell positions are page coordinates, so the
    /// item's X and Y are subtracted. The sample fills cells left to right one character each;
    /// spare cells stay empty and spare characters are dropped.
    /// </summary>
    FrameworkElement BoxesVisual(Item it, Rect b)
    {
        // A black-bordered cell per box, the sample value spread across them
        var panel = new Canvas { Width = b.Width, Height = b.Height, Background = FieldBack,
                                 ClipToBounds = false };
        string sample = Names.Sample(it.Format);
        // A fixed digit string is used when the format gives no sample.
        if (string.IsNullOrEmpty(sample)) sample = "0105560000000";
        int k = 0;
        foreach (var cell in it.Cells())
        {
            var tb = Text(k < sample.Length ? sample[k].ToString() : "", it.Font, 10, wrap: false, color: FieldBrush);
            tb.TextAlignment = TextAlignment.Center;
            tb.VerticalAlignment = VerticalAlignment.Center;
            var border = new Border
            {
                Width = cell.Width, Height = cell.Height, Child = tb,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness((it.Border ?? 0) > 0 ? Math.Max(it.Border!.Value, .27) : 0),
            };
            Canvas.SetLeft(border, cell.X - b.X);
            Canvas.SetTop(border, cell.Y - b.Y);
            panel.Children.Add(border);
            k++;
        }
        // The tooltip shows the raw bound expression.
        panel.ToolTip = it.Value;
        return panel;
    }

    /// <summary>
    /// The canvas height comes from TableArea, so the drawn table matches its hit-test and
    /// selection area; rows are stacked by the y that Row advances.
    /// </summary>
    FrameworkElement TableVisual(LinesTable t)
    {
        var panel = new Canvas { Width = Math.Max(t.Width, 1), Height = TableArea(t).Height,
                                 Background = Brushes.Transparent };
        // With the grid off the cell borders stay but become a faint 25 % black.
        var pen = t.Grid ? Brushes.Black : new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
        double y = 0;

        string carryField = t.Carry?.Field;
        bool carrying = !string.IsNullOrEmpty(carryField);

        // One row of the column grid, shared by header, body and footer
        void Row(double h, Func<int, (string text, string align, bool bold, Brush color)> cell,
                 Brush back, int? span = null, string spanText = null)
        {
            // Row draws one row at the current y across every column, then advances y by h. With
            // span s > 0, columns 0 to s − 1 become one bold right-aligned cell showing spanText
            // and the loop carries on at column s. With span 3 and 5 columns: one cell over 0–2,
            // then columns 3 and 4 from cell(i).
            double x = 0;
            for (int i = 0; i < t.Columns.Count; i++)
            {
                double w = t.Columns[i].W;
                if (span is { } s && i == 0 && s > 0)
                {
                    w = t.Columns.Take(s).Sum(k => k.W);
                    AddCell(panel, x, y, w, h, spanText ?? "", "right", true, null, back, pen, t.FontSize);
                    x += w;
                    // Setting i to s − 1 makes the loop's increment land on column s.
                    i = s - 1;
                    continue;
                }
                var (text, align, bold, color) = cell(i);
                AddCell(panel, x, y, w, h, text, align, bold, color, back, pen, t.FontSize);
                x += w;
            }
            y += h;
        }

        Row(t.Head,
            i => (t.Columns[i].Title, t.Columns[i].HeaderAlign ?? "center", true, null),
            t.HeaderShade ? new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)) : null);

        // The carry column is clamped into the column range: Column 7 with 5 columns gives 4, and
        // no columns gives 0.
        int carryCol = Math.Clamp(t.Carry?.Column ?? 0, 0, Math.Max(0, t.Columns.Count - 1));
        // The carry-in row appears above the body on each page but the first, including the All
        // view.
        if (carrying && !OnFirst)
            Row(t.RowHeight, i => (i == carryCol ? "9,999.00" : "",
                                   "right", true, FieldBrush), null,
                span: carryCol, spanText: t.Carry.LabelIn);

        // Rows per page: group or section head, the line, subtotal or note, then blanks
        var parts = new List<string>();
        // Row recipe per page: grouped gives group, line and, with group totals, subtotal;
        // sections give section, line, note; otherwise just line.
        bool grouped = !string.IsNullOrEmpty(t.Group?.By);
        if (grouped)
            parts.Add("group");
        else if (t.Sections)
            parts.Add("section");
        parts.Add("line");
        if (grouped && t.Group.Total)
            parts.Add("subtotal");
        else if (!grouped && t.Sections)
            parts.Add("note");
        // The first rows follow the recipe and the rest are blank rows.
        for (int i = 0; i < t.PerPage; i++)
        {
            string what = i < parts.Count ? parts[i] : "blank";
            switch (what)
            {
                case "group":
                    AddCell(panel, 0, y, Math.Max(t.Width, 1), t.RowHeight, "{" + ShortExpr(t.Group.By) + "}",
                            "left", true, FieldBrush, new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3)), pen, t.FontSize);
                    y += t.RowHeight;
                    break;
                case "section":
                case "note":
                    AddCell(panel, 0, y, Math.Max(t.Width, 1), t.RowHeight,
                            what == "section" ? L.T("หัวข้อของ Odoo (section)") : L.T("หมายเหตุของ Odoo (note)"),
                            "left", what == "section", FieldBrush,
                            what == "section" ? new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3)) : null, pen, t.FontSize);
                    y += t.RowHeight;
                    break;
                case "subtotal":
                    Row(t.RowHeight, i => (i == carryCol ? "9,999.00" : "", "right", true, FieldBrush), null,
                        span: carryCol, spanText: (t.Group.Label ?? L.T("รวม")) + " …");
                    break;
                case "line":
                    // A wrapping column makes the sample row taller
                    double h = t.Columns.Any(c => c.Wrap == true) ? t.RowHeight * 1.8 : t.RowHeight;
                    Row(h, i => (SampleColumns != null && i < SampleColumns.Count ? SampleColumns[i]
                                : t.Columns[i].Value == "#" ? "1" : "{" + ShortExpr(t.Columns[i].Value) + "}",
                                 t.Columns[i].Align, false, FieldBrush), FieldBack);
                    break;
                default:
                    Row(t.RowHeight, _ => ("", "left", false, null), null);
                    break;
            }
            // Without FillBlank, rows stop being drawn two rows after the recipe and y jumps over
            // the rest. Recipe length 1 with PerPage 10: rows 0 to 2 are drawn, then y advances 7
            // rows, so the table keeps its full height.
            if (!t.FillBlank && i >= parts.Count + 1)
            {
                y += t.RowHeight * (t.PerPage - i - 1);
                break;
            }
        }

        // carry out: the page total passed on below, where it lands
        if (carrying && pageKind != PageKind.All && !OnLast)
            Row(t.RowHeight, i => (i == carryCol ? "9,999.00" : "",
                                   "right", true, FieldBrush), null,
                span: carryCol, spanText: t.Carry.LabelOut);

        // The panel is placed at the table's origin; every row inside it uses coordinates relative
        // to that origin.
        Canvas.SetLeft(panel, t.X);
        Canvas.SetTop(panel, t.Y);
        return panel;
    }

    /// <summary>Carry-forward totals row, drawn below the table on pages that continue:
    /// the label across the columns before the carry column, the total in it,
    /// framed dashed so it reads as page furniture.</summary>
    FrameworkElement CarryOutRow(LinesTable t)
    {
        // Overlay-only row for the All view, placed at the table top plus LastPageHeight. The
        // label spans the columns before the carry column, the carry column gets a sample total
        // and later columns stay empty; with carry column 0 there is no label cell.
        var panel = new Canvas { Width = Math.Max(t.Width, 1), Height = t.RowHeight, Background = Brushes.Transparent };
        int carryColumn = Math.Clamp(t.Carry.Column, 0, Math.Max(0, t.Columns.Count - 1));
        double w = t.Columns.Take(carryColumn).Sum(c => c.W), x = w;
        if (carryColumn > 0)
            AddCell(panel, 0, 0, w, t.RowHeight, "(" + L.T("พิมพ์เฉพาะหน้าที่ยังมีต่อ") + ")  " + t.Carry.LabelOut,
                    "right", true, null, Brushes.White, Brushes.Black, t.FontSize);
        for (int i = carryColumn; i < t.Columns.Count; i++)
        {
            AddCell(panel, x, 0, t.Columns[i].W, t.RowHeight,
                    i == carryColumn ? "9,999.00" : "", "right", true, FieldBrush,
                    Brushes.White, Brushes.Black, t.FontSize);
            x += t.Columns[i].W;
        }
        // Dashed accent frame, 1.5 screen pixels wide at any zoom.
        panel.Children.Add(new Rectangle { Width = panel.Width, Height = panel.Height, Stroke = Accent,
            StrokeThickness = Px(1.5), StrokeDashArray = new DoubleCollection { 3, 2 } });
        Canvas.SetLeft(panel, t.X);
        Canvas.SetTop(panel, t.Y + t.LastPageHeight);
        return panel;
    }

    /// <summary>The table's current height: header plus the rows per page and the carry
    /// rows shown on this page. Used for hit-testing, selection and drawing.</summary>
    internal Rect TableArea(LinesTable t)
    {
        // Height is the header plus PerPage rows plus the carry rows shown on this page: carry-in
        // on each page but the first (All included), carry-out only on a chosen page that isn't
        // last. Head 8, RowHeight 6, PerPage 20 with a carry field gives 8 + 6 × 22 = 140 on
        // Middle and 8 + 6 × 21 = 134 on All.
        string carryField = t.Carry?.Field;
        bool carrying = !string.IsNullOrEmpty(carryField);
        int rows = carrying ? (!OnFirst ? 1 : 0) + (pageKind != PageKind.All && !OnLast ? 1 : 0) : 0;
        return new Rect(t.X, t.Y, Math.Max(t.Width, 1), t.Head + t.RowHeight * (t.PerPage + rows));
    }

    public Rect? SelectionBounds()
    {
        // Null for an empty selection; otherwise the union of every selected object's bounds.
        if (Selection.Count == 0) return null;
        return Selection.Select(BoundsOf).Aggregate(Rect.Union);
    }

    /// <summary>
    /// One bordered cell: text vertically centred with 1.2 mm side padding, 0.2 mm border, content
    /// clipped; pt is used both as the font size and as its default.
    /// </summary>
    void AddCell(Canvas c, double x, double y, double w, double h, string text, string align,
                 bool bold, Brush color, Brush back, Brush pen, double pt)
    {
        var tb = Text(text, new FontSpec { Size = pt, Bold = bold, Align = align }, pt, false, color);
        tb.VerticalAlignment = VerticalAlignment.Center;
        tb.Margin = new Thickness(1.2, 0, 1.2, 0);
        var border = new Border
        {
            Width = w, Height = h, Child = tb, ClipToBounds = true,
            Background = back, BorderBrush = pen, BorderThickness = new Thickness(.2),
        };
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        c.Children.Add(border);
    }

    /// <summary>Stylised barcode pattern for the designer.</summary>
    static FrameworkElement BarcodeLike(Rect b, string label)
    {
        // Alternates bars and gaps from a fixed width pattern scaled by width / 30 (at least 1);
        // entries at even positions are black. A 60 mm item scales by 2, so the first bar is 0.8
        // mm and the first gap 0.4 mm; the last bar is cut to the width left.
        var g = new DrawingGroup();
        double[] bars = { .4, .2, .6, .2, .2, .4, .6, .2, .4, .2 };
        double x = 0; int n = 0;
        while (x < b.Width)
        {
            double w = bars[n++ % bars.Length] * Math.Max(1, b.Width / 30);
            // n has already been incremented, so an odd n means the entry just used had an even
            // index.
            if (n % 2 == 1)
                g.Children.Add(new GeometryDrawing(Brushes.Black, null,
                    new RectangleGeometry(new Rect(x, 0, Math.Min(w, b.Width - x), b.Height))));
            x += w;
        }
        g.Freeze();
        var panel = new Border { Width = b.Width, Height = b.Height, ClipToBounds = true,
            Background = new DrawingBrush(g) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left } };
        panel.ToolTip = label;
        return panel;
    }

    /// <summary>
    /// 21 × 21 modules sized from the shorter side; the fixed seed 7 gives the same random pattern
    /// on each draw, and Stretch Uniform keeps the modules square.
    /// </summary>
    static FrameworkElement QrLike(Rect b, string label)
    {
        var g = new DrawingGroup();
        var rng = new Random(7);
        double cellSize = Math.Min(b.Width, b.Height) / 21;
        for (int y = 0; y < 21; y++)
            for (int x = 0; x < 21; x++)
            {
                // Finder zones are the three 7 × 7 corners: top-left, top-right and bottom-left.
                bool finder = (x < 7 && y < 7) || (x >= 14 && y < 7) || (x < 7 && y >= 14);
                // In the top-left zone x or y of 0 or 6 forms the ring and 2–4 in both forms the
                // centre block; outside the zones about 45 % of modules are on.
                bool on = !finder ? rng.NextDouble() < .45
                    : (x % 6 == 0 || y % 6 == 0 || x % 7 is >= 2 and <= 4 && y % 7 is >= 2 and <= 4);
                // finder-pattern rings
                if (finder && x >= 14)
                    on = x is 14 or 20 || y is 0 or 6 || (x is >= 16 and <= 18 && y is >= 2 and <= 4);
                // The bottom-left zone redraws its ring and centre using offsets from 14, like the
                // top-right one above.
                if (finder && y >= 14)
                    on = y is 14 or 20 || x is 0 or 6 || (y is >= 16 and <= 18 && x is >= 2 and <= 4);
                if (!on) continue;
                g.Children.Add(new GeometryDrawing(Brushes.Black, null,
                    new RectangleGeometry(new Rect(x * cellSize, y * cellSize, cellSize, cellSize))));
            }
        g.Freeze();
        var panel = new Border { Width = b.Width, Height = b.Height,
            Background = new DrawingBrush(g) { Stretch = Stretch.Uniform } };
        panel.ToolTip = label;
        return panel;
    }

    /// <summary>
    /// Grey box with an icon-font glyph up to 8 mm tall (45 % of the height) over a 2.6 mm caption
    /// that ends in an ellipsis when too long.
    /// </summary>
    FrameworkElement PlaceholderBox(string glyph, string text, Rect b)
    {
        var panel = new Border
        {
            Width = b.Width, Height = b.Height, Background = Placeholder, ClipToBounds = true,
            BorderBrush = Brushes.Silver, BorderThickness = new Thickness(.2),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = glyph, FontFamily = Ui.IconFont,
                                    FontSize = Math.Min(b.Height * .45, 8), Foreground = Brushes.Gray,
                                    HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = text, FontFamily = Ui.Sarabun, FontSize = 2.6,
                                    Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center,
                                    TextTrimming = TextTrimming.CharacterEllipsis },
                },
            },
        };
        return panel;
    }

    /// <summary>
    /// Decodes like BackgroundImage but without caching and without logging a failure.
    /// </summary>
    static BitmapImage DataImage(string uri)
    {
        int at = uri.IndexOf(";base64,", StringComparison.Ordinal);
        if (!uri.StartsWith("data:image/") || at < 0) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new System.IO.MemoryStream(Convert.FromBase64String(uri[(at + 8)..]));
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception e) when (e is FormatException or NotSupportedException or System.IO.IOException)
        { return null; }
    }

    // ---------- selection & editing ----------

    public List<object> Selection { get; } = new();

    /// <summary>
    /// Anything that isn't an Item is cast to LinesTable, so any other object throws
    /// InvalidCastException.
    /// </summary>
    static Rect BoundsOf(object o) => o is Item it ? it.Bounds : ((LinesTable)o).Bounds;

    void RefreshOverlay()
    {
        overlay.Children.Clear();
        foreach (var o in Selection)
        {
            var b = BoundsOf(o);
            // The ring sits one screen pixel outside the bounds on each side; it is dashed when
            // more than one object is selected.
            var ring = new Rectangle
            {
                Width = b.Width + Px(2), Height = b.Height + Px(2),
                Stroke = Accent, StrokeThickness = Px(1.5),
                StrokeDashArray = Selection.Count > 1 ? new DoubleCollection { 3, 2 } : null,
            };
            Canvas.SetLeft(ring, b.X - Px(1));
            Canvas.SetTop(ring, b.Y - Px(1));
            overlay.Children.Add(ring);
        }

        // The column highlight needs the table as sole selection and a valid column, and spans the
        // table's MaxHeight.
        if (Selection.Count == 1 && Selection[0] is LinesTable lt && SelectedColumn >= 0
            && SelectedColumn < lt.Columns.Count)
        {
            // x is the table's X plus the widths of earlier columns: widths 10, 20, 30 with column
            // 2 give X + 30.
            double x = lt.X + lt.Columns.Take(SelectedColumn).Sum(c => c.W);
            var col = new Rectangle { Width = lt.Columns[SelectedColumn].W, Height = lt.MaxHeight, Fill = AccentSoft };
            Canvas.SetLeft(col, x);
            Canvas.SetTop(col, lt.Y);
            overlay.Children.Add(col);
        }

        // Carry-forward totals row drawn below the table's active rows, where it will
        // print. Page dependent, so shown here only on the All-pages view.
        if (pageKind == PageKind.All && design.Lines is { } ct && ct.Carry is { Field.Length: > 0 } && Selection.Contains(ct))
            overlay.Children.Add(CarryOutRow(ct));

        // Handles are 8-pixel white squares centred on their points.
        foreach (var (_, p) in Handles())
        {
            double s = Px(8);
            var dot = new Rectangle { Width = s, Height = s, Fill = Brushes.White,
                                      Stroke = Accent, StrokeThickness = Px(1.5) };
            Canvas.SetLeft(dot, p.X - s / 2);
            Canvas.SetTop(dot, p.Y - s / 2);
            overlay.Children.Add(dot);
        }
    }

    /// <summary>
    /// Handles exist only for a single selected Item: two at the ends of an hline or vline, eight
    /// around anything else. The letter names are read by Resize for which edges move and by
    /// CursorFor for the cursor.
    /// </summary>
    IEnumerable<(string h, Point p)> Handles()
    {
        if (Selection.Count != 1 || Selection[0] is not Item it) yield break;
        var r = it.Bounds;
        if (it.Type == "hline") { yield return ("w", new Point(r.Left, r.Top + r.Height / 2));
                                  yield return ("e", new Point(r.Right, r.Top + r.Height / 2)); yield break; }
        if (it.Type == "vline") { yield return ("n", new Point(r.Left + r.Width / 2, r.Top));
                                  yield return ("s", new Point(r.Left + r.Width / 2, r.Bottom)); yield break; }
        double cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        yield return ("nw", r.TopLeft);    yield return ("n", new Point(cx, r.Top));    yield return ("ne", r.TopRight);
        yield return ("e", new Point(r.Right, cy));
        yield return ("se", r.BottomRight); yield return ("s", new Point(cx, r.Bottom)); yield return ("sw", r.BottomLeft);
        yield return ("w", new Point(r.Left, cy));
    }

    /// <summary>
    /// Replaces the selection with the hit object plus every item sharing its group; a miss leaves
    /// the selection alone. It neither refreshes the overlay nor raises SelectionChanged.
    /// </summary>
    internal void ClickAt(Point p)
    {
        if (HitTest(p) is not { } hit) return;
        Selection.Clear(); Selection.Add(hit);
        if (hit is Item clicked && clicked.Group is { Length: > 0 } g)
            Selection.AddRange(design.Items.Where(i => i.Group == g && i != hit));
    }

    public object HitTest(Point p)
    {
        // The table is checked first, so a point in its area returns the table even when an item
        // lies over it; the table has no locked or page checks.
        if (design.Lines is { } t && TableArea(t).Contains(p)) return t;
        double slop = Px(4);
        // Items are searched from last to first, which is topmost first, since later items are
        // drawn above earlier ones.
        for (int i = design.Items.Count - 1; i >= 0; i--)
        {
            var it = design.Items[i];
            if (it.Locked == true || it.DesignerHidden == true || !PrintsHere(it)) continue;
            var b = it.Bounds;
            // Lines get at least 1 mm of slop on each side so thin strokes can be grabbed; other
            // items a quarter of 4 screen pixels. At zoom 1 that is about 1.06 mm for lines and
            // 0.26 mm for boxes.
            b.Inflate(it.IsLine ? Math.Max(slop, 1) : slop * .25, it.IsLine ? Math.Max(slop, 1) : slop * .25);
            if (b.Contains(p)) return it;
        }
        return null;
    }

    /// <summary>
    /// Columns are half-open spans from the table's X. X 10 with widths 20, 30: x 29.9 gives 0, x
    /// 30 gives 1, x 60 gives -1.
    /// </summary>
    public static int ColumnAt(LinesTable t, double x)
    {
        double sum = t.X;
        for (int i = 0; i < t.Columns.Count; i++)
        {
            if (x >= sum && x < sum + t.Columns[i].W) return i;
            sum += t.Columns[i].W;
        }
        return -1;
    }

    /// <summary>
    /// Only points in the header band count; returns the column whose right edge lies within 4
    /// screen pixels, so the last column's right edge is grabbable and the first column's left edge
    /// isn't.
    /// </summary>
    int ColumnBorderAt(LinesTable t, Point p)
    {
        if (p.Y < t.Y || p.Y > t.Y + t.Head) return -1;
        double sum = t.X;
        for (int i = 0; i < t.Columns.Count; i++)
        {
            sum += t.Columns[i].W;
            if (Math.Abs(p.X - sum) <= Px(4)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Each handle accepts a 12-pixel square around its point; the first match in Handles order
    /// wins.
    /// </summary>
    string HandleAt(Point p)
    {
        foreach (var (h, hp) in Handles())
            if (Math.Abs(p.X - hp.X) <= Px(6) && Math.Abs(p.Y - hp.Y) <= Px(6)) return h;
        return null;
    }

    /// <summary>
    /// Distinct drops duplicates; a column is kept only when the sole selection is the table. The
    /// overlay is always refreshed and SelectionChanged always raised.
    /// </summary>
    public void Select(IEnumerable<object> objects, int column = -1)
    {
        Selection.Clear(); Selection.AddRange(objects.Distinct());
        SelectedColumn = Selection.Count == 1 && Selection[0] is LinesTable ? column : -1;
        RefreshOverlay();
        SelectionChanged?.Invoke();
    }

    public void SelectAll() => Select(design.Items.Cast<object>().Concat(design.Lines is { } t ? new object[] { t } : Array.Empty<object>()));

    // ---------- pointer ----------

    enum Drag { None, Move, Resize, Band, Column }
    /// <summary>
    /// Gesture state lives from button down to button up: the kind of drag, where it started and
    /// whether anything changed.
    /// </summary>
    Drag drag = Drag.None;
    Point start;
    /// <summary>
    /// Set by Begin at the first real movement; it decides whether release calls AfterChange.
    /// </summary>
    bool changed;
    string handle;
    int dragColumn;
    double columnStartW;
    /// <summary>
    /// Bounds of each dragged object at press time. Moves are computed from these rather than from
    /// current positions, so snapping doesn't build up across steps; the first entry is the lead
    /// that snaps.
    /// </summary>
    readonly List<(object o, Rect from)> startRects = new();
    Rectangle band;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Focus lets later arrow keys and Esc reach OnKeyDown.
        Focus();
        var p = e.GetPosition(this);
        start = p; changed = false; startRects.Clear();

        // A double-click asks to edit the object under the pointer and stops there, with no
        // capture or selection change.
        if (e.ClickCount == 2 && HitTest(p) is { } editTarget) { EditRequested?.Invoke(editTarget); e.Handled = true; return; }

        // Handles are tested first, so a handle wins over a column border or an item beneath it.
        if (HandleAt(p) is { } h)
        {
            drag = Drag.Resize; handle = h;
            startRects.Add((Selection[0], BoundsOf(Selection[0])));
        }
        else if (design.Lines is { } tbl && Selection.Contains(tbl) && ColumnBorderAt(tbl, p) is var ci && ci >= 0)
        {
            // A column drag needs the table already selected and the pointer on a header border;
            // the start width is kept for the delta.
            drag = Drag.Column; dragColumn = ci; columnStartW = tbl.Columns[ci].W;
        }
        else if (HitTest(p) is { } hit)
        {
            // Shift or Ctrl toggles just the hit object, without its group.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            { if (!Selection.Remove(hit)) Selection.Add(hit); SelectedColumn = -1; }
            else if (!Selection.Contains(hit))
            {
                Selection.Clear(); Selection.Add(hit);
                if (hit is Item clicked && clicked.Group is { Length: > 0 } g)
                    Selection.AddRange(design.Items.Where(i => i.Group == g && i != hit));
            }
            // Clicking the table alone also picks the column under the pointer.
            if (hit is LinesTable lt && Selection.Count == 1) SelectedColumn = ColumnAt(lt, p.X);
            RefreshOverlay();
            SelectionChanged?.Invoke();
            // If a Shift/Ctrl toggle just removed the hit object, nothing is dragged.
            drag = Selection.Contains(hit) ? Drag.Move : Drag.None;
            foreach (var o in Selection) startRects.Add((o, BoundsOf(o)));
        }
        else
        {
            // Empty space clears the selection unless Shift or Ctrl is held, in which case the
            // band adds to it.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                Select(Array.Empty<object>());
            drag = Drag.Band;
            band = new Rectangle { Stroke = Accent, StrokeThickness = Px(1), Fill = AccentSoft, IsHitTestVisible = false };
            overlay.Children.Add(band);
        }
        // Capture keeps move and release events arriving when the pointer leaves the page.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // Raised for each move, with the position in page millimetres.
        PointerMoved?.Invoke(p);

        // With no drag, or the button already released, only the hover cursor is updated.
        if (drag == Drag.None || e.LeftButton != MouseButtonState.Pressed)
        {
            var h = HandleAt(p);
            // Cursor priority: resize handle, then table column border, then any hittable object.
            Cursor = h != null ? CursorFor(h)
                : design.Lines is { } tbl && Selection.Contains(tbl) && ColumnBorderAt(tbl, p) >= 0 ? Cursors.SizeWE
                : HitTest(p) != null ? Cursors.SizeAll : null;
            return;
        }

        double dx = p.X - start.X, dy = p.Y - start.Y;
        // Movement under 3 screen pixels is ignored until the gesture has changed something; after
        // that each move applies.
        if (!changed && Math.Abs(dx) < Px(3) && Math.Abs(dy) < Px(3)) return;

        switch (drag)
        {
            case Drag.Band:
                // Rect from two corners normalises drags going up or left.
                var r = new Rect(start, p);
                Canvas.SetLeft(band, r.X); Canvas.SetTop(band, r.Y);
                band.Width = r.Width; band.Height = r.Height;
                return;

            case Drag.Move:
            {
                Begin();
                var lead = startRects[0].from;
                // Only the lead snaps; the others take the same delta and keep their offsets. Lead
                // X 10.3 dragged by 4.1 with step 1: Snap(14.4) = 14, so mx = 3.7.
                double mx = Snap(lead.X + dx) - lead.X, my = Snap(lead.Y + dy) - lead.Y;
                (mx, my) = Guide(lead, mx, my);
                foreach (var (o, from) in startRects)
                {
                    // Locked items stay where they are even when selected.
                    if (o is Item it && it.Locked == true) continue;
                    MoveTo(o, from.X + mx, from.Y + my);
                }
                break;
            }
            case Drag.Resize:
                Begin();
                Resize((Item)startRects[0].o, startRects[0].from, p);
                break;
            case Drag.Column:
                Begin();
                // The column width snaps and stays at least 2 mm; only the table's element is
                // replaced.
                design.Lines.Columns[dragColumn].W = Math.Max(2, Snap(columnStartW + dx));
                ReplaceVisual(design.Lines);
                break;
        }
        RefreshOverlay();
    }

    /// <summary>Snap-to guidelines while moving: align the dragged item's edges and centre
    /// with other items and the page centre, within a few screen pixels. Holding Alt
    /// suppresses the snap. Returns the adjusted deltas.</summary>
    (double, double) Guide(Rect lead, double mx, double my)
    {
        // Targets are the page centre and the left, centre and right (or top, middle and bottom)
        // of each other visible item; x and y snap independently.
        guides.Children.Clear();
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return (mx, my);

        // The dragged objects are left out so they can't snap to themselves.
        var moving = startRects.Select(s => s.o).ToHashSet();
        var size = design.PageSize;
        // Only the page centre is a target, not its edges.
        var xs = new List<double> { size.Width / 2 };
        var ys = new List<double> { size.Height / 2 };
        foreach (var it in design.Items.Where(i => !moving.Contains(i) && i.DesignerHidden != true))
        {
            var b = it.Bounds;
            xs.AddRange(new[] { b.Left, b.Left + b.Width / 2, b.Right });
            ys.AddRange(new[] { b.Top, b.Top + b.Height / 2, b.Bottom });
        }

        // Tolerance is 5 screen pixels, about 1.32 mm at zoom 1: a lead left edge at 49.2 next to
        // an item edge at 50 moves by 0.8 to 50.
        double tolerance = Px(5);
        (double delta, double? at) Nearest(double[] mine, List<double> others)
        {
            // The comparison is strict, so of two equally near targets the first one found wins;
            // with none in range the delta is 0 and no guide shows.
            double best = tolerance; double? at = null; double delta = 0;
            foreach (double edge in mine)
                foreach (double o in others)
                    if (Math.Abs(o - edge) < best) { best = Math.Abs(o - edge); delta = o - edge; at = o; }
            return (delta, at);
        }

        var moved = new Rect(lead.X + mx, lead.Y + my, lead.Width, lead.Height);
        var (dx, gx) = Nearest(new[] { moved.Left, moved.Left + moved.Width / 2, moved.Right }, xs);
        var (dy, gy) = Nearest(new[] { moved.Top, moved.Top + moved.Height / 2, moved.Bottom }, ys);

        var pen = new SolidColorBrush(Color.FromRgb(0xEE, 0x46, 0xBC));
        if (gx is { } vx)
            guides.Children.Add(new Line { X1 = vx, X2 = vx, Y1 = 0, Y2 = size.Height,
                Stroke = pen, StrokeThickness = Px(1) });
        if (gy is { } hy)
            guides.Children.Add(new Line { X1 = 0, X2 = size.Width, Y1 = hy, Y2 = hy,
                Stroke = pen, StrokeThickness = Px(1) });

        // Rounded to hundredths like every other stored coordinate.
        return (Math.Round(mx + dx, 2), Math.Round(my + dy, 2));
    }

    void Begin()
    {
        // BeforeChange fires at most once per gesture.
        if (changed) return;
        changed = true;
        BeforeChange?.Invoke();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Releases that didn't start with a captured press here are ignored.
        if (!IsMouseCaptured) return;
        ReleaseMouseCapture();

        if (drag == Drag.Band && band != null)
        {
            var r = new Rect(start, e.GetPosition(this));
            overlay.Children.Remove(band); band = null;
            // A band under 3 pixels counts as a click on empty space, leaving the selection as the
            // press set it.
            if (r.Width > Px(3) || r.Height > Px(3))
            {
                // Items are caught by intersecting the band, not by lying fully inside it, and the
                // band doesn't skip hidden or locked items. The existing selection is kept and
                // Select removes duplicates.
                var hits = design.Items.Where(i => r.IntersectsWith(i.Bounds)).Cast<object>().ToList();
                if (design.Lines is { } t && r.IntersectsWith(TableArea(t))) hits.Add(t);
                Select(Selection.Concat(hits));
            }
        }

        var finished = drag;
        drag = Drag.None;
        guides.Children.Clear();
        // A band never calls Begin, so only moves, resizes and column drags that changed something
        // reach AfterChange.
        if (changed && finished != Drag.Band)
        {
            changed = false;
            AfterChange?.Invoke();
        }
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        var hit = HitTest(p);
        // The selection changes only when the hit object isn't already in it, so the menu can act
        // on a whole multi-selection; a miss keeps the selection.
        if (hit != null && !Selection.Contains(hit)) Select(new[] { hit }, hit is LinesTable lt ? ColumnAt(lt, p.X) : -1);
        var menu = MenuFactory?.Invoke();
        // The menu opens relative to the page.
        if (menu != null) { menu.PlacementTarget = this; menu.IsOpen = true; }
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Without Ctrl the wheel event stays unhandled, so it goes on to scroll.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Each notch scales by 1.1, rounded to hundredths: 1 → 1.1 → 1.21 going in, 1 → 0.91 going
        // out; the setter clamps the result.
        Zoom = Math.Round(zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 2);
        ZoomChanged?.Invoke();
        e.Handled = true;
    }

    /// <summary>
    /// Edge handles get straight cursors; nw and se share one diagonal, ne and sw the other.
    /// </summary>
    static Cursor CursorFor(string h) => h switch
    {
        "n" or "s" => Cursors.SizeNS,
        "e" or "w" => Cursors.SizeWE,
        "nw" or "se" => Cursors.SizeNWSE,
        _ => Cursors.SizeNESW,
    };

    void MoveTo(object o, double x, double y)
    {
        // Rounded to hundredths, written into the model, and only the existing element is moved;
        // nothing is rebuilt.
        x = Math.Round(x, 2); y = Math.Round(y, 2);
        switch (o)
        {
            case Item it: it.X = x; it.Y = y; break;
            case LinesTable t: t.X = x; t.Y = y; break;
        }
        if (visuals.TryGetValue(o, out var v)) { Canvas.SetLeft(v, x); Canvas.SetTop(v, y); }
    }

    void Resize(Item it, Rect r, Point p)
    {
        // Only edges named in the handle move, each to the snapped pointer but kept at least 1 mm
        // from the opposite edge. Dragging "se" of a box spanning 10–30 to x 5 gives right =
        // max(5, 11) = 11.
        double left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
        if (handle.Contains('w')) left = Math.Min(Snap(p.X), right - 1);
        if (handle.Contains('e')) right = Math.Max(Snap(p.X), left + 1);
        if (handle.Contains('n')) top = Math.Min(Snap(p.Y), bottom - 1);
        if (handle.Contains('s')) bottom = Math.Max(Snap(p.Y), top + 1);
        it.X = Math.Round(left, 2); it.Y = Math.Round(top, 2);
        // An hline keeps its height and a vline its width, so a line's thickness survives a
        // resize.
        if (it.Type != "vline") it.W = Math.Round(right - left, 2);
        if (it.Type != "hline") it.H = Math.Round(bottom - top, 2);
        ReplaceVisual(it);
    }

    void ReplaceVisual(object o)
    {
        // Objects that have no element are ignored.
        if (!visuals.TryGetValue(o, out var old)) return;
        int i = Children.IndexOf(old);
        var v = o is Item it ? ItemVisual(it) : TableVisual((LinesTable)o);
        // The new element takes the old one's child index, so drawing order doesn't change.
        Children[i] = v;
        visuals[o] = v;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Ctrl combinations and an empty selection leave the key unhandled.
        if (Selection.Count == 0 || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Step is the snap setting, at least 0.5 mm, ten times that with Shift: snap 1 moves 1 mm,
        // or 10 mm with Shift. Positions aren't snapped to the grid.
        double step = Math.Max(Settings.Current.Snap, .5) * (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1);
        double dx = e.Key switch { Key.Left => -step, Key.Right => step, _ => 0 };
        double dy = e.Key switch { Key.Up => -step, Key.Down => step, _ => 0 };
        if (dx == 0 && dy == 0)
        {
            // Esc clears the selection; any other key passes through unhandled.
            if (e.Key == Key.Escape) Select(Array.Empty<object>());
            return;
        }
        // Each key press is its own change, bracketed by BeforeChange and AfterChange.
        BeforeChange?.Invoke();
        // Locked items stay put, as they do under the mouse.
        foreach (var o in Selection) { if (o is Item { Locked: true }) continue; var b = BoundsOf(o); MoveTo(o, b.X + dx, b.Y + dy); }
        RefreshOverlay();
        AfterChange?.Invoke();
        e.Handled = true;
    }

    // ---------- field drag from the left palette ----------

    void SuppressBringIntoView(object sender, System.Windows.RequestBringIntoViewEventArgs e)
    {
        // Without this the ScrollViewer tries to bring the whole page into view when
        // something on it gets focus, and jumps the viewport.
        if (e.TargetObject == this) e.Handled = true;
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        // Only a FieldDrag payload is accepted, as a copy.
        e.Effects = e.Data.GetDataPresent(typeof(FieldDrag)) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        // The page only reports the drop; the host decides what the dropped field becomes.
        if (e.Data.GetData(typeof(FieldDrag)) is not FieldDrag drag) return;
        FieldDropped?.Invoke(drag, e.GetPosition(this));
        e.Handled = true;
    }
}
