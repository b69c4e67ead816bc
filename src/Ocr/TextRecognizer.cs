using System.Windows;
using Microsoft.ML.OnnxRuntime;

namespace GalroRio.Ocr;

/// <summary>Text detection and recognition on ONNX Runtime (PP-OCR models).</summary>
internal sealed class TextRecognizer
{
    /// <summary>A pixel of the detector's probability map above this is text.</summary>
    const float Threshold = 0.3f;
    /// <summary>A region whose box averages less probability than this is dropped as noise.</summary>
    const float BoxScore = 0.5f;
    /// <summary>The detector marks a shrunk core of each line; its box grows back by
    /// area × 1.5 / perimeter on every side.</summary>
    const double Unclip = 1.5;
    /// <summary>The longer side the detector sees at most; smaller pictures keep their size.</summary>
    const int MaxSide = 1920;
    /// <summary>The recogniser's crop height, and the least width it is padded to.</summary>
    const int RecHeight = 48, RecMinWidth = 320;

    /// <summary>The detector's normalisation per B, G, R channel, in 0–255 units.</summary>
    static readonly double[] DetMean = [0.485 * 255, 0.456 * 255, 0.406 * 255], DetStd = [0.229 * 255, 0.224 * 255, 0.225 * 255];
    /// <summary>The recogniser's: (v / 255 − 0.5) / 0.5 on every channel.</summary>
    static readonly double[] RecMean = [127.5, 127.5, 127.5], RecStd = [127.5, 127.5, 127.5];

    readonly InferenceSession detector, recognizer;
    readonly string[] keys;

    /// <summary>Loads the two models; `keys` are the recogniser's classes after the CTC blank
    /// (class 0), and the class after them is a space.</summary>
    public TextRecognizer(byte[] detector, byte[] recognizer, string[] keys)
    {
        this.detector = new InferenceSession(detector);
        this.recognizer = new InferenceSession(recognizer);
        this.keys = keys;
    }

    /// <summary>Every text line of `image`, top to bottom: the boxes of one row joined left to
    /// right, their words separated by one space.</summary>
    public List<OcrLine> Recognize(Bgra image)
    {
        var lines = new List<OcrLine>();
        foreach (var row in Rows(Merge(Detect(image))))
        {
            var words = row.SelectMany(box => Read(image, box)).ToList();
            if (words.Count == 0) continue;
            var bounds = Rect.Empty;
            foreach (var w in words) bounds.Union(w.Bounds);
            lines.Add(new OcrLine(bounds, string.Join(" ", words.Select(w => w.Text)), words));
        }
        return lines;
    }

    /// <summary>Boxes of text in image pixels: the detector's probability map is thresholded,
    /// each connected region's bounding box kept when its mean probability reaches BoxScore,
    /// then unclipped and scaled back to the picture.</summary>
    List<Rect> Detect(Bgra image)
    {
        var scale = Math.Min(1.0, (double)MaxSide / Math.Max(image.Width, image.Height));
        // Both sides are rounded to a multiple of 32, as the detector's strides need.
        int w = Math.Max(32, (int)Math.Round(image.Width * scale / 32) * 32);
        int h = Math.Max(32, (int)Math.Round(image.Height * scale / 32) * 32);
        var prob = Run(detector, Planes(image, new Rect(0, 0, image.Width, image.Height), w, h, w, DetMean, DetStd), h, w).Data;
        double fx = (double)image.Width / w, fy = (double)image.Height / h;

        var boxes = new List<Rect>();
        var seen = new bool[w * h];
        var stack = new Stack<int>();
        for (var start = 0; start < prob.Length; start++)
        {
            if (seen[start] || prob[start] <= Threshold) continue;
            // Flood fill of the 4-connected region, keeping its bounding box.
            int x0 = w, y0 = h, x1 = 0, y1 = 0;
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                int x = p % w, y = p / w;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                void Visit(int q) { if (!seen[q] && prob[q] > Threshold) { seen[q] = true; stack.Push(q); } }
                if (x > 0) Visit(p - 1);
                if (x < w - 1) Visit(p + 1);
                if (y > 0) Visit(p - w);
                if (y < h - 1) Visit(p + w);
            }
            int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
            // A region one pixel thin is noise; anything larger, down to a Thai tone mark, is kept.
            if (bw < 2 || bh < 2) continue;
            double sum = 0;
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++) sum += prob[y * w + x];
            if (sum / (bw * bh) < BoxScore) continue;
            // A 200 × 10 core grows by 2000 × 1.5 / 420 ≈ 7.1 px on each side.
            var d = bw * bh * Unclip / (2.0 * (bw + bh));
            var box = new Rect((x0 - d) * fx, (y0 - d) * fy, (bw + 2 * d) * fx, (bh + 2 * d) * fy);
            box.Intersect(new Rect(0, 0, image.Width, image.Height));
            boxes.Add(box);
        }
        return boxes;
    }

    /// <summary>Thai tone marks and vowels above or below a line come out as small boxes of their
    /// own: each box less than 0.6 of another's height, whose middle lies within that box's width,
    /// is joined to the one of those it overlaps most.</summary>
    static List<Rect> Merge(List<Rect> boxes)
    {
        boxes = boxes.OrderByDescending(b => b.Height).ToList();
        // The smallest go first, and a host is always taller, so it sits before the box removed.
        for (var i = boxes.Count - 1; i > 0; i--)
        {
            var small = boxes[i];
            var mid = small.Left + small.Width / 2;
            var host = -1;
            var most = 0.0;
            for (var j = 0; j < i; j++)
            {
                var b = boxes[j];
                if (small.Height >= b.Height * 0.6 || mid < b.Left || mid > b.Right) continue;
                var overlap = Rect.Intersect(small, b);
                if (!overlap.IsEmpty && overlap.Width * overlap.Height > most) { host = j; most = overlap.Width * overlap.Height; }
            }
            if (host < 0) continue;
            boxes[host] = Rect.Union(boxes[host], small);
            boxes.RemoveAt(i);
        }
        return boxes;
    }

    /// <summary>Boxes in rows, top to bottom, each row left to right: a box joins the row whose
    /// first box shares at least half of the smaller of their heights.</summary>
    static IEnumerable<List<Rect>> Rows(List<Rect> boxes)
    {
        var rows = new List<List<Rect>>();
        foreach (var box in boxes.OrderBy(b => b.Top + b.Height / 2))
        {
            var row = rows.FirstOrDefault(r => Math.Min(r[0].Bottom, box.Bottom) - Math.Max(r[0].Top, box.Top)
                                               >= Math.Min(r[0].Height, box.Height) / 2);
            if (row == null) rows.Add([box]);
            else row.Add(box);
        }
        return rows.Select(r => r.OrderBy(b => b.Left).ToList());
    }

    /// <summary>The words in one box: the crop scaled to RecHeight pixels high, read with greedy
    /// CTC decoding.</summary>
    IEnumerable<OcrWord> Read(Bgra image, Rect box)
    {
        var w = Math.Max(1, (int)Math.Round(box.Width * RecHeight / box.Height));
        var width = Math.Max(RecMinWidth, (w + 7) / 8 * 8);
        var (prob, shape) = Run(recognizer, Planes(image, box, w, RecHeight, width, RecMean, RecStd), RecHeight, width);
        int steps = (int)shape[1], classes = (int)shape[2];
        // Image pixels per timestep: a 45 px high box scaled to 48 with 8 px steps gives 7.5.
        var step = box.Height / RecHeight * width / steps;

        // Each class that differs from the one before and is not the blank is a character; its x
        // is the middle of the timesteps it holds, its confidence the highest probability there.
        var chars = new List<(string Text, double X, float P)>();
        int last = 0, first = 0;
        for (var t = 0; t <= steps; t++)
        {
            int best = 0;
            if (t < steps)
                for (var c = 1; c < classes; c++)
                    if (prob[t * classes + c] > prob[t * classes + best]) best = c;
            if (best == last && t < steps) continue;
            if (last != 0)
            {
                var p = prob[first * classes + last];
                for (var u = first; u < t; u++) p = Math.Max(p, prob[u * classes + last]);
                chars.Add((last <= keys.Length ? keys[last - 1] : " ", box.Left + (first + t) / 2.0 * step, p));
            }
            last = best;
            first = t;
        }

        // Words are the runs between spaces. A word's box reaches half a character pitch
        // (the box's mean) past its first and last character, within the box.
        var pitch = chars.Count > 1 ? (chars[^1].X - chars[0].X) / (chars.Count - 1) : box.Width;
        var words = new List<OcrWord>();
        for (var i = 0; i < chars.Count; i++)
        {
            if (chars[i].Text == " ") continue;
            var j = i;
            while (j < chars.Count && chars[j].Text != " ") j++;
            var run = chars.GetRange(i, j - i);
            var left = Math.Max(box.Left, run[0].X - pitch / 2);
            var right = Math.Min(box.Right, run[^1].X + pitch / 2);
            words.Add(new OcrWord(new Rect(left, box.Top, Math.Max(0, right - left), box.Height),
                string.Concat(run.Select(c => c.Text)), run.Average(c => c.P),
                // A class of two UTF-16 units (a surrogate pair) gives both the same x.
                run.SelectMany(c => Enumerable.Repeat(c.X, c.Text.Length)).ToArray()));
            i = j;
        }
        return words;
    }

    /// <summary>The model's first output for one [1, 3, h, w] input, with its shape.</summary>
    static (float[] Data, long[] Shape) Run(InferenceSession session, float[] input, int h, int w)
    {
        using var x = OrtValue.CreateTensorValueFromMemory(input, [1, 3, h, w]);
        using var options = new RunOptions();
        using var outputs = session.Run(options, session.InputNames, [x], session.OutputNames);
        return (outputs[0].GetTensorDataAsSpan<float>().ToArray(), outputs[0].GetTensorTypeAndShape().Shape);
    }

    /// <summary>The B, G, R planes of `area` scaled to w × h by bilinear sampling and normalised
    /// as (v − mean) / std, in rows `stride` wide; the rest of each row stays 0.</summary>
    static float[] Planes(Bgra image, Rect area, int w, int h, int stride, double[] mean, double[] std)
    {
        var planes = new float[3 * h * stride];
        double sx = area.Width / w, sy = area.Height / h;
        // Each column's two source pixels (as byte offsets in a row) and the weight of the right
        // one are the same on every row.
        var cols = new (int Left, int Right, double T)[w];
        for (var x = 0; x < w; x++)
        {
            var fx = Math.Clamp(area.X + (x + 0.5) * sx - 0.5, 0, image.Width - 1);
            cols[x] = ((int)fx * 4, Math.Min((int)fx + 1, image.Width - 1) * 4, fx - (int)fx);
        }
        var px = image.Pixels;
        for (var y = 0; y < h; y++)
        {
            var fy = Math.Clamp(area.Y + (y + 0.5) * sy - 0.5, 0, image.Height - 1);
            int top = (int)fy * image.Stride, bottom = Math.Min((int)fy + 1, image.Height - 1) * image.Stride;
            var ty = fy - (int)fy;
            for (var x = 0; x < w; x++)
            {
                var (left, right, tx) = cols[x];
                for (var c = 0; c < 3; c++)
                {
                    var v = (px[top + left + c] * (1 - tx) + px[top + right + c] * tx) * (1 - ty)
                          + (px[bottom + left + c] * (1 - tx) + px[bottom + right + c] * tx) * ty;
                    planes[(c * h + y) * stride + x] = (float)((v - mean[c]) / std[c]);
                }
            }
        }
        return planes;
    }
}
