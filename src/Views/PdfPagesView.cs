using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using GalroRio.Ocr;

namespace GalroRio.Views;

/// <summary>Scrolling column of rendered PDF pages that reports which printed
/// word was clicked: OCR the page, find the word under the cursor, and send
/// that text. No coordinates ever leave this file.</summary>
internal sealed class PdfPagesView : ScrollViewer
{
    /// <summary>
    /// The page borders are the only children, and the width refresh relies on finding each page
    /// as an Image inside a Border.
    /// </summary>
    private readonly StackPanel pages = new()
    {
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        Margin = new Thickness(0, 16, 0, 16),
    };

    /// <summary>
    /// OCR results are cached per bitmap instance, so only the first click on a page pays for
    /// recognition. ShowAsync clears the cache together with the pages it belongs to.
    /// </summary>
    private readonly Dictionary<BitmapSource, List<OcrLine>> ocrCache = [];

    /// <summary>Fires with the word the operator clicked.</summary>
    public event Action<string>? TextClicked;

    public PdfPagesView()
    {
        Content = pages;
        Background = Ui.Res("PageBrush");
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        AutomationProperties.SetAutomationId(this, "PdfPages");
        // Page widths follow the viewport, so every page is resized whenever the view changes
        // size.
        SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// Leaves 48 units of side room, then keeps the width between 300 and 1100. A viewport of 800
    /// gives 752; a viewport of 200 gives 300.
    /// </summary>
    private double PageWidth => Math.Clamp(ViewportWidth - 48, 300, 1100);

    private async Task ClickAsync(System.Windows.Controls.Image img, BitmapSource bmp, System.Windows.Point p)
    {
        // With no subscriber there is nothing to report. A zero ActualWidth would make the scale
        // infinite.
        if (TextClicked is null || img.ActualWidth <= 0) return;
        // Bitmap pixels per displayed unit. A 1275-pixel-wide page shown 850 wide gives 1.5, so a
        // click at x 100 maps to pixel 150.
        var scale = bmp.PixelWidth / img.ActualWidth;
        var at = new System.Windows.Point(p.X * scale, p.Y * scale);

        try
        {
            if (!ocrCache.TryGetValue(bmp, out var lines))
            {
                // The wait cursor appears only when OCR actually has to run. The finally block
                // resets it on every path.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                ocrCache[bmp] = lines = await FormOcr.ReadAsync(bmp);
            }
            // This picks the word whose box is nearest the click. Distance is zero anywhere inside
            // a box.
            var word = lines.SelectMany(l => l.Words).OrderBy(w => Distance(w.Bounds, at)).FirstOrDefault();
            // The 25-unit tolerance is in display units and is scaled into bitmap pixels. Words
            // that are only whitespace are never reported.
            if (word is not null && Distance(word.Bounds, at) < 25 * scale && word.Text.Trim().Length > 0)
                TextClicked(word.Text.Trim());
        }
        catch (Exception ex) { Log.Error("preview ocr", ex); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>Replace the pages with the rendered pages of `pdf`, keeping
    /// the scroll position.</summary>
    public async Task ShowAsync(byte[] pdf)
    {
        Directory.CreateDirectory(PreviewWindow.Folder);
        var path = Path.Combine(PreviewWindow.Folder,
            $"preview-{DateTime.Now:yyyyMMdd-HHmmss-fff}.pdf");
        // The timestamp goes down to milliseconds, so successive previews get different file
        // names.
        await File.WriteAllBytesAsync(path, pdf);
        var bitmaps = await PreviewWindow.RenderPagesAsync(path, 1.5);
        // The offset is read before the pages are cleared, because removing them collapses the
        // scroll extent.
        var scroll = VerticalOffset;

        pages.Children.Clear();
        ocrCache.Clear();
        foreach (var bmp in bitmaps)
        {
            var img = new System.Windows.Controls.Image { Source = bmp, Width = PageWidth, Stretch = System.Windows.Media.Stretch.Uniform };
            // The returned task is discarded, so ClickAsync must catch its own exceptions.
            img.MouseLeftButtonUp += (_, e) => _ = ClickAsync(img, bmp, e.GetPosition(img));
            pages.Children.Add(new Border
            {
                Margin = new Thickness(0, 0, 0, 16),
                Background = System.Windows.Media.Brushes.White,
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = .25 },
                Child = img,
            });
        }
        // Loaded priority runs after layout has measured the new pages, so the restored offset
        // lands within the new extent.
        Dispatcher.BeginInvoke(() => ScrollToVerticalOffset(scroll), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnSizeChanged(object _, SizeChangedEventArgs e)
    {
        foreach (var border in pages.Children.OfType<Border>())
            if (border.Child is System.Windows.Controls.Image image) image.Width = PageWidth;
    }

    /// <summary>
    /// This sums the horizontal and vertical gaps outside the rectangle. A point 3 right of and 4
    /// below a box is 7 away.
    /// </summary>
    internal static double Distance(Rect r, System.Windows.Point p) => Math.Max(Math.Max(r.Left - p.X, p.X - r.Right), 0)
                                                     + Math.Max(Math.Max(r.Top - p.Y, p.Y - r.Bottom), 0);
}
