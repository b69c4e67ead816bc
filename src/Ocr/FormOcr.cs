using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalroRio;

namespace GalroRio.Ocr;

/// <summary>Reads the text on a rendered PDF page without a form server.</summary>
static class FormOcr {
  static readonly SemaphoreSlim gate = new(1, 1);
  static TextRecognizer? engine;

  /// <summary>Detect and recognise every line on `image`.</summary>
  public static async Task<List<OcrLine>> ReadAsync(BitmapSource image) {
    // Pixels are copied on the calling thread before the engine work moves to the thread pool.
    var pixels = ToBgra(image);
    // One caller at a time, so the engine is created once and never used concurrently.
    await gate.WaitAsync();
    // The models are loaded lazily on first use, inside the gate and off the UI thread.
    try { return await Task.Run(() => (engine ?? (engine = Load())).Recognize(pixels)); }
    finally { gate.Release(); }
  }

  /// <summary>Loads the ONNX models and class dictionary embedded in the assembly.</summary>
  static TextRecognizer Load() {
    var asm = typeof(FormOcr).Assembly;
    byte[] Bytes(string name) {
      using var raw = asm.GetManifestResourceStream("GalroRio.Ocr." + name)
        ?? throw new FileNotFoundException("OCR model missing", name);
      using var ms = new MemoryStream(); raw.CopyTo(ms); return ms.ToArray();
    }
    // CR characters are trimmed so the dictionary reads the same with either line ending.
    var keys = Encoding.UTF8.GetString(Bytes("dict_th.txt")).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    if (keys.Length > 0 && keys[^1].Length == 0) keys = keys[..^1];   // a trailing newline is not a class
    return new TextRecognizer(Bytes("det.onnx"), Bytes("rec_th.onnx"), keys);
  }

  /// <summary>Pixels as Bgra32.</summary>
  public static Bgra ToBgra(BitmapSource src)
  {
    // Premultiplied pixels are passed through as they are. Any other format is converted to
    // Bgra32.
    var b = src.Format == PixelFormats.Bgra32 || src.Format == PixelFormats.Pbgra32
      ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
    // The buffer is tightly packed, with 4 bytes per pixel and no row padding.
    var stride = b.PixelWidth * 4;
    var px = new byte[stride * b.PixelHeight];
    b.CopyPixels(px, stride, 0);
    return new Bgra(px, b.PixelWidth, b.PixelHeight, stride);
  }
}

/// <summary>Top-down BGRA pixels.</summary>
public readonly record struct Bgra(byte[] Pixels, int Width, int Height, int Stride);

/// <summary>A recognised word with the pixels each character covers, so a part
/// of it can be pointed at.</summary>
public sealed record OcrWord(Rect Bounds, string Text, float Confidence, double[] CharX) {
  /// <summary>Pixels of the slice Text[start..start+length). CharX holds each
  /// character's pixel position; the gap to a neighbouring letter, digit or
  /// space is split in half, and the gap to any other character goes wholly
  /// to this one.</summary>
  public Rect Span(int start, int length) {
    // The requested range is clamped into Text. An empty or inverted range gives Rect.Empty.
    var end = Math.Min(start + length, Text.Length);
    start = Math.Max(0, start);
    if (end <= start) return Rect.Empty;
    // The whole word uses OCR's own bounds rather than character positions.
    if (start == 0 && end == Text.Length) return Bounds;
    // These start inverted, so the first character's edges always replace them.
    var l = double.MaxValue;
    var r = double.MinValue;
    for (var k = start; k < end; k++) {
      l = Math.Min(l, Edge(k, -1));
      r = Math.Max(r, Edge(k, 1));
    }
    l = Math.Max(l, Bounds.Left);   // neither a space nor a letter's bearing
    r = Math.Min(r, Bounds.Right);  // extends past the line OCR found
    return r > l ? new(l, Bounds.Top, r - l, Bounds.Height) : Rect.Empty;
  }

  /// <summary>The pixel edge of Text[k]'s slot on a side.</summary>
  double Edge(int k, int dir) {
    var j = k + dir;
    var space = false;
    // Whitespace and non-spacing marks are skipped to reach the next base character, since marks
    // share their base's slot.
    while (j >= 0 && j < Text.Length && (char.IsWhiteSpace(Text[j])
      || char.GetUnicodeCategory(Text[j]) is System.Globalization.UnicodeCategory.NonSpacingMark))
      { space |= char.IsWhiteSpace(Text[j]); j += dir; }
    if (j < 0 || j >= Text.Length) return dir < 0 ? Bounds.Left : Bounds.Right;
    // For neighbours at CharX 10 and 20, a letter neighbour gives an edge at 15. Punctuation gives
    // the full 20.
    var weight = space ? 0.5 : char.IsLetterOrDigit(Text[j]) ? 0.5 : 1.0;
    return CharX[k] + (CharX[j] - CharX[k]) * weight;
  }
}

/// <summary>Rendered text line and its words in a left-to-right order.</summary>
public sealed record OcrLine(Rect Bounds, string Text, IReadOnlyList<OcrWord> Words) {
  /// <summary>Pixel bounds of Text[start..start+length), however many words it spans.</summary>
  public Rect Locate(int start, int length) {
    var r = Rect.Empty;
    var at = 0;
    foreach (var w in Words) {
      var from = Math.Max(start, at);
      var to = Math.Min(start + length, at + w.Text.Length);
      if (to > from) r.Union(w.Span(from - at, to - from));
      // Word offsets assume exactly one character between consecutive words in Text.
      at += w.Text.Length + 1;   // the space joining the words
    }
    return r;
  }
}
