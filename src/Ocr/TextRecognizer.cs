namespace GalroRio.Ocr;

/// <summary>Text detection and recognition on ONNX Runtime (PP-OCR models).</summary>
internal sealed class TextRecognizer
{
    public TextRecognizer(byte[] detector, byte[] recognizer, string[] keys) => throw new NotImplementedException();
    public List<OcrLine> Recognize(Bgra image) => throw new NotImplementedException();
}
