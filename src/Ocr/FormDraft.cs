using System.Windows;
using System.Windows.Media.Imaging;
using GalroRio.Model;

namespace GalroRio.Ocr;

/// <summary>Turns the lines read from a scanned form into a draft of field items.</summary>
internal static class FormDraft
{
    public static (string, string?) Guess(string label, string model) => throw new NotImplementedException();
    public static List<Item> Make(BitmapSource image, List<OcrLine> lines, Size pageMm, string model, bool withText = false) => throw new NotImplementedException();
    public static BitmapSource Decode(string dataUri) => throw new NotImplementedException();
}
