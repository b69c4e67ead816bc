/*
 * Writes the given PDF bytes to a timestamped file in a temp subfolder, then, once the window has
 * loaded, renders each page to a frozen bitmap and stacks the pages in a scrolling panel sized to
 * the viewport. That temp file is the one shared source for rendering, opening in an external
 * reader and saving a copy. If rendering fails, the status text shows the error and points to the
 * external reader instead. CleanOld deletes preview files in the same folder that are more than a
 * day old.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace GalroRio.Views;

/// <summary>หน้าต่างแสดงตัวอย่างรายงาน: เรนเดอร์ PDF ด้วย Windows.Data.Pdf เป็นรูป + บันทึก/เปิดต่อ</summary>
internal sealed class PreviewWindow : Window {
    /// <summary>
    /// Path of the temp copy; rendering, opening and saving all read this file rather than the
    /// original bytes.
    /// </summary>
    private readonly string path;
    private readonly ScrollViewer scroll;
    private readonly StackPanel pages = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 16) };
    private readonly TextBlock status = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(10, 0, 0, 0) };

    public static string Folder => Path.Combine(Path.GetTempPath(), "GalroRio");

    public PreviewWindow(byte[] pdf, string title) {
        Directory.CreateDirectory(Folder);
        // The millisecond timestamp keeps previews opened within the same second apart, and the
        // preview-*.pdf name matches the pattern CleanOld searches for.
        path = Path.Combine(Folder, $"preview-{DateTime.Now:yyyyMMdd-HHmmss-fff}.pdf");
        File.WriteAllBytes(path, pdf);

        Title = L.F("ตัวอย่าง: {0}", title); Width = 900; Height = 1000; Owner = Application.Current.MainWindow;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["UiFont"];
        Background = Ui.Res("PageBrush");

        // แถบเครื่องมือ
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        bar.Children.Add(Ui.Tool("\uE8A7", L.T("เปิดในโปรแกรมอ่าน PDF"), L.T("เปิดไฟล์ PDF นี้ด้วยโปรแกรมของเครื่อง"), (_, _) => OpenExternal(), "PreviewOpen"));
        bar.Children.Add(Ui.Tool("\uE74E", L.T("บันทึก PDF…"), L.T("บันทึกไฟล์ PDF ไว้"), (_, _) => SaveAs(title), "PreviewSave"));
        bar.Children.Add(status);
        var top = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        top.Children.Add(new Border { Child = bar, Background = System.Windows.Media.Brushes.White, BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 0, 0, 1) });
        // Children[0] is the border around the toolbar; docking it to the top leaves the scroll
        // viewer, added last, to fill the remaining space.
        DockPanel.SetDock(top.Children[0], Dock.Top);

        scroll = new ScrollViewer { Content = pages, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetAutomationId(scroll, "PreviewPages");
        // Re-fits every page image to the new viewport width; only Border children that hold an
        // Image are touched.
        scroll.SizeChanged += (_, _) => { foreach (var b in pages.Children.OfType<Border>()) if (b.Child is Image img) img.Width = PageWidth; };
        top.Children.Add(scroll);
        Content = top;
        // Rendering waits for Loaded because PageWidth reads the viewport width, which is zero
        // before layout and would clamp every page to 300.
        Loaded += async (_, _) => await RenderAsync();
    }

    /// <summary>
    /// Example: a 1000 viewport gives 952, a 200 viewport clamps up to 300, and a 1500 viewport
    /// clamps down to 1100.
    /// </summary>
    private double PageWidth => Math.Clamp(scroll.ViewportWidth - 48, 300, 1100);

    /// <summary>เรนเดอร์ PDF เป็นรูป (WinRT: Windows.Data.Pdf) — หน้าเท่านั้น ไม่รวมแถบเครื่องมือ</summary>
    public static async Task<List<BitmapSource>> RenderPagesAsync(string file, double scale = 1.5) {
        var pdfFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(file);
        var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(pdfFile);
        var list = new List<BitmapSource>();
        for (uint i = 0; i < doc.PageCount; i++) {
            using var pg = doc.GetPage(i);
            using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // Only the width is set, as page width times scale; for example, a page 612 wide at
            // scale 1.5 renders 918 pixels wide.
            await pg.RenderToStreamAsync(ms, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)(pg.Size.Width * scale) });
            // Rendering leaves the stream at its end; the decoder reads from the start.
            ms.Seek(0);
            var bmp = new BitmapImage();
            // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs ms once
            // it is disposed at the end of the iteration; freezing makes it usable from any
            // thread.
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms.AsStream(); bmp.EndInit(); bmp.Freeze();
            list.Add(bmp);
        }
        return list;
    }

    private async Task RenderAsync() {
        status.Text = L.T("กำลังแสดงผล…");
        try {
            // Started from the Loaded handler, so the code after the await resumes on the UI
            // thread, where adding children is allowed.
            var bitmaps = await RenderPagesAsync(path, 1.5);
            foreach (var bmp in bitmaps) {
                pages.Children.Add(new Border {
                    Margin = new Thickness(0, 0, 0, 16), Background = System.Windows.Media.Brushes.White,
                    Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.25 },
                    Child = new Image { Source = bmp, Width = PageWidth, Stretch = System.Windows.Media.Stretch.Uniform }
                });
            }
            status.Text = L.F("{0} หน้า", bitmaps.Count);
        } catch (Exception ex) {
            Log.Error("preview", ex);
            status.Text = L.F("แสดงผลไม่ได้ ({0}) — กด \"เปิดในโปรแกรมอ่าน PDF\"", ex.Message);
        }
    }

    private void OpenExternal() {
        // Shell execution opens the file with its associated application; any failure is shown as
        // a warning and does not close the window.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception ex) { Ui.Warn(ex, this); }
    }

    private void SaveAs(string title) {
        // Replaces each character not allowed in file names with an underscore, so a title like
        // "A/B" becomes "A_B".
        string safe = new(title.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        var d = new SaveFileDialog { FileName = safe + ".pdf", Filter = "PDF (*.pdf)|*.pdf" };
        if (d.ShowDialog(this) == true)
            try { File.Copy(path, d.FileName, true); } catch (Exception ex) { Ui.Warn(ex, this); }
    }

    /// <summary>ล้างไฟล์ preview เก่า ๆ</summary>
    public static void CleanOld() {
        try {
            if (!Directory.Exists(Folder)) return;
            foreach (var f in Directory.GetFiles(Folder, "preview-*.pdf"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1)) File.Delete(f);
        } catch { }
    }
}
