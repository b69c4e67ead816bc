using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalroRio.Views;

/// <summary>Preview / editor helper: load a form picture (PNG/JPG/BMP natively, PDF via WinRT) as a sized data: URI.</summary>
internal static class FormImage
{
    /// <summary>PNG/JPG/BMP: decode it, downscale to <paramref name="maxPixels"/> wide, re-encode as PNG.</summary>
    public static Task<string> LoadPngAsync(string path, int maxPixels)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.UriSource = new Uri(path); bmp.EndInit();
        // Scales both axes by the same factor to keep the aspect ratio. For example, a 4000-wide
        // image with maxPixels 2000 scales by 0.5.
        BitmapSource img = bmp.PixelWidth > maxPixels
            ? new TransformedBitmap(bmp, new ScaleTransform((double)maxPixels / bmp.PixelWidth, (double)maxPixels / bmp.PixelWidth))
            : bmp;
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(img));
        using var ms = new MemoryStream();
        enc.Save(ms);
        // The limit is on the encoded PNG bytes, before base64 makes the string about a third
        // longer.
        if (ms.Length > 1_500_000) throw new UserException(L.T("รูปใหญ่เกินไป (เกิน 1.5 MB) — ลดขนาดรูปก่อน"));
        return Task.FromResult("data:image/png;base64," + Convert.ToBase64String(ms.ToArray()));
    }

    /// <summary>Returns a data:image/jpeg;base64 string sized for the page (~150 dpi of the chosen width).
    /// Images embed as JPEG, much smaller than PNG for scans; PDFs go through Windows.Data.Pdf, also a built-in OS API.</summary>
    public static async Task<string> LoadAsync(string path, double pageWidthMm)
    {
        // For example, 210 mm ÷ 25.4 × 150 ≈ 1240 pixels.
        int pixelWidth = (int)Math.Round(pageWidthMm / 25.4 * 150);
        BitmapSource original;
        if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            // GetPage(0) needs at least one page, so an empty PDF is reported as a user error.
            if (doc.PageCount == 0) throw new UserException(L.T("PDF นี้ไม่มีหน้า"));
            using var page = doc.GetPage(0);
            using var mem = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // The page is rendered at the target width directly, so no later rescale is needed.
            await page.RenderToStreamAsync(mem, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)pixelWidth });
            // Rendering leaves the stream at its end; the decoder reads from the start.
            mem.Seek(0);
            var bmp = new BitmapImage();
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = mem.AsStream(); bmp.EndInit();
            original = bmp;
        }
        else
        {
            var bmp = new BitmapImage();
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.UriSource = new Uri(path);
            // Only the width is set, so the decoder keeps the aspect ratio; smaller images are
            // also decoded up to this width.
            if (bmp.UriSource != null) bmp.DecodePixelWidth = pixelWidth;
            bmp.EndInit();
            original = bmp;
        }
        // Bgr24 drops any alpha channel, which JPEG cannot store.
        var bgr = new FormatConvertedBitmap(original, PixelFormats.Bgr24, null, 0);
        var enc = new JpegBitmapEncoder { QualityLevel = 82 };
        enc.Frames.Add(BitmapFrame.Create(bgr));
        using var ms = new MemoryStream();
        enc.Save(ms);
        if (ms.Length > 3_000_000) throw new UserException(L.T("ภาพใหญ่เกินไป (เกิน 3 MB) — ลดความละเอียดของภาพสแกนก่อน"));
        return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
    }
}
