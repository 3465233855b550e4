/*
 * Runs Windows OCR over a GDI+ bitmap and returns each recognized line with a bounding box.
 * Engines builds a set of recognizers with no repeated language: the user-profile one first, then
 * English and Arabic ones when that language prefix is not yet covered and a recognizer is
 * installed. RecognizeAsync converts the bitmap once to a BGRA SoftwareBitmap and runs each engine
 * over it in turn. Lines from all engines are concatenated, so the same text can appear once per
 * engine.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace QuranHover;

internal static class OcrText
{
    public static bool IsAvailable
    {
        get
        {
            // Any exception while querying recognizer languages is reported as false.
            try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; }
            catch (Exception) { return false; }
        }
    }

    public static async Task<IReadOnlyList<TextLine>> RecognizeAsync(Bitmap image, CancellationToken token)
    {
        var engines = Engines();
        if (engines.Count == 0) return Array.Empty<TextLine>();
        using var bitmap = ToSoftwareBitmap(image);
        var lines = new List<TextLine>();
        foreach (var engine in engines)
        {
            // Cancellation is checked between engines and is also passed into each recognition
            // task.
            token.ThrowIfCancellationRequested();
            // ConfigureAwait(true) makes the loop resume on the captured context.
            var result = await engine.RecognizeAsync(bitmap).AsTask(token).ConfigureAwait(true);
            foreach (var line in result.Lines)
            {
                // Word-less lines are skipped because Min and Max throw on an empty sequence.
                if (line.Words.Count == 0) continue;
                // The line box is the union of its word boxes. For example, words at x 10 width 20
                // and x 40 width 15 give x 10, right 55, width 45.
                var x = line.Words.Min(word => word.BoundingRect.X);
                var y = line.Words.Min(word => word.BoundingRect.Y);
                var right = line.Words.Max(word => word.BoundingRect.X + word.BoundingRect.Width);
                var bottom = line.Words.Max(word => word.BoundingRect.Y + word.BoundingRect.Height);
                lines.Add(new TextLine(line.Text, new RectangleF((float)x, (float)y, (float)(right - x), (float)(bottom - y))));
            }
        }

        return lines;
    }

    private static List<OcrEngine> Engines()
    {
        var engines = new List<OcrEngine>();
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // If listing or creating recognizers throws, the engines gathered so far are kept, which
        // may be none.
        try
        {
            Add(OcrEngine.TryCreateFromUserProfileLanguages(), engines, tags);
            foreach (var prefix in new[] { "en", "ar" })
            {
                // A prefix already covered, such as an en-US profile engine for "en", skips the
                // fallback search.
                if (engines.Any(engine => engine.RecognizerLanguage.LanguageTag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) continue;
                Language? language = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(candidate => candidate.LanguageTag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                if (language != null) Add(OcrEngine.TryCreateFromLanguage(new Language(language.LanguageTag)), engines, tags);
            }
        }
        catch (Exception) { }
        return engines;
    }

    private static SoftwareBitmap ToSoftwareBitmap(Bitmap image)
    {
        var rect = new Rectangle(0, 0, image.Width, image.Height);
        var data = image.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Rows are packed at width times four bytes, and each row is read at the locked data's
            // own Stride, so any source row padding is dropped.
            var stride = image.Width * 4;
            var pixels = new byte[stride * image.Height];
            for (var row = 0; row < image.Height; row++)
            {
                Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * stride, stride);
            }
            // 32bpp ARGB pixels are stored in memory as B, G, R, A bytes, which matches Bgra8. The
            // alpha channel is ignored.
            return SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, image.Width, image.Height, BitmapAlphaMode.Ignore);
        }
        finally { image.UnlockBits(data); }
    }

    private static void Add(OcrEngine? engine, List<OcrEngine> engines, HashSet<string> tags)
    {
        // A null engine is dropped, and because tags.Add rejects a repeated language tag, each tag
        // contributes at most one engine.
        if (engine != null && tags.Add(engine.RecognizerLanguage.LanguageTag)) engines.Add(engine);
    }
}
