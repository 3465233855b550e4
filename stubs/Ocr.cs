// Stand-in for the Windows OCR members that OcrText calls (Windows.Media.Ocr and the WinRT types
// around it), handing the recognition to tesseract.
using System.Globalization;
using Stubs;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);

    public interface IAsyncOperation<TResult>;

    /// <summary>Starts the work when AsTask asks for it, so that its token reaches the work.</summary>
    internal sealed class AsyncOperation<TResult>(Func<CancellationToken, TResult> work) : IAsyncOperation<TResult>
    {
        public Task<TResult> Start(CancellationToken token) => Task.Run(() => work(token), token);
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation, CancellationToken token) =>
            ((AsyncOperation<TResult>)operation).Start(token);
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer;

    internal sealed record ArrayBuffer(byte[] Bytes) : IBuffer;
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] bytes) => new ArrayBuffer(bytes);
    }
}

namespace Windows.Globalization
{
    public sealed record Language(string LanguageTag);
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Ignore = 2 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal byte[] Bgra { get; }
        internal int Width { get; }
        internal int Height { get; }

        private SoftwareBitmap(byte[] bgra, int width, int height) => (Bgra, Width, Height) = (bgra, width, height);

        /// <summary>
        /// This stub ignores the format and alpha arguments and copies the bytes as they are, which
        /// the OCR code then reads as four bytes per pixel in blue, green, red order; on Windows
        /// the format argument decides how the buffer is read.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer buffer, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) =>
            new((byte[])((ArrayBuffer)buffer).Bytes.Clone(), width, height);

        /// <summary>
        /// Dispose does nothing in this stub; on Windows it releases the bitmap.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    public sealed record OcrWord(string Text, Rect BoundingRect);

    public sealed record OcrLine(IReadOnlyList<OcrWord> Words)
    {
        public string Text => string.Join(" ", Words.Select(word => word.Text));
    }

    public sealed record OcrResult(IReadOnlyList<OcrLine> Lines);

    public sealed class OcrEngine
    {
        // Tesseract reads screen-sized text poorly, so the image is enlarged by this factor.
        private const int Scale = 3;
        private static readonly Lazy<IReadOnlyList<Language>> Languages = new(() =>
            Tool.Output("tesseract", "--list-langs").Split('\n').Skip(1).Select(Tag).OfType<string>().Select(tag => new Language(tag)).ToList());

        private OcrEngine(Language language) => RecognizerLanguage = language;

        public Language RecognizerLanguage { get; }
        public static IReadOnlyList<Language> AvailableRecognizerLanguages => Languages.Value;

        /// <summary>
        /// This stub tries only the current UI culture's two-letter language, while Windows tries
        /// the languages of the user's profile.
        /// </summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() => TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));

        public static OcrEngine? TryCreateFromLanguage(Language language) => AvailableRecognizerLanguages.Contains(language) ? new OcrEngine(language) : null;

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => new AsyncOperation<OcrResult>(token =>
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Ppm(bitmap));
                var code = new CultureInfo(RecognizerLanguage.LanguageTag).ThreeLetterISOLanguageName;
                // TSV rows of level 5 are words; block, paragraph and line numbers group them into lines.
                var words = Tool.Output("tesseract", $"{path} stdout -l {code} tsv", token).Split('\n').Select(row => row.Split('\t'))
                    .Where(cells => cells.Length == 12 && cells[0] == "5" && cells[11].Trim().Length > 0);
                var lines = words.GroupBy(cells => (cells[2], cells[3], cells[4]), cells => new OcrWord(cells[11].Trim(), new Rect(
                    double.Parse(cells[6]) / Scale, double.Parse(cells[7]) / Scale, double.Parse(cells[8]) / Scale, double.Parse(cells[9]) / Scale)));
                return new OcrResult(lines.Select(line => new OcrLine(line.ToList())).ToList());
            }
            finally { File.Delete(path); }
        });

        private static string? Tag(string code) => CultureInfo.GetCultures(CultureTypes.NeutralCultures)
            .FirstOrDefault(culture => culture.ThreeLetterISOLanguageName == code.Trim() && code.Trim().Length == 3)?.TwoLetterISOLanguageName;

        private static byte[] Ppm(SoftwareBitmap bitmap)
        {
            int width = bitmap.Width * Scale, height = bitmap.Height * Scale;
            var header = System.Text.Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n");
            var image = new byte[header.Length + width * height * 3];
            header.CopyTo(image, 0);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    int from = ((y / Scale) * bitmap.Width + x / Scale) * 4, to = header.Length + (y * width + x) * 3;
                    (image[to], image[to + 1], image[to + 2]) = (bitmap.Bgra[from + 2], bitmap.Bgra[from + 1], bitmap.Bgra[from]);
                }
            return image;
        }
    }
}
