/*
 * Take copies a band of the screen around the anchor into a bitmap and stores the anchor relative
 * to that band. ReadTextAsync runs OCR on the bitmap and orders the lines by their distance from
 * that anchor. The capture owns the bitmap until Dispose.
 */
namespace QuranHover;

internal sealed record TextLine(string Text, RectangleF Bounds);

/// <summary>
/// A band of the screen around the pointer, read line by line.
/// </summary>
internal sealed class ScreenCapture(Bitmap image, Point anchor) : IDisposable
{
    public static ScreenCapture? Take(Point anchor, float dpiScale)
    {
        var screen = Screen.AllScreens.FirstOrDefault(candidate => candidate.Bounds.Contains(anchor));
        if (screen == null) return null;
        // A band of 640 by 64 scaled pixels, centred on the anchor and clipped to its screen: at
        // scale 1 an anchor at x 100 gives a band from 0 that is 420 wide.
        var band = Rectangle.Intersect(screen.Bounds, new Rectangle(anchor.X - (int)(320 * dpiScale), anchor.Y - (int)(32 * dpiScale), (int)(640 * dpiScale), (int)(64 * dpiScale)));
        var image = new Bitmap(band.Width, band.Height);
        using (var graphics = Graphics.FromImage(image)) graphics.CopyFromScreen(band.Location, Point.Empty, band.Size);
        return new ScreenCapture(image, new Point(anchor.X - band.X, anchor.Y - band.Y));
    }

    public async Task<IReadOnlyList<string>> ReadTextAsync(CancellationToken token)
    {
        var lines = await OcrText.RecognizeAsync(image, token);
        return lines.OrderBy(line => Distance(line.Bounds)).Select(line => line.Text).ToList();
    }

    private double Distance(RectangleF bounds)
    {
        // Squared distance from the anchor to the nearest point of the line's box, zero when the
        // anchor is inside it.
        var dx = Math.Max(0, Math.Max(bounds.Left - anchor.X, anchor.X - bounds.Right));
        var dy = Math.Max(0, Math.Max(bounds.Top - anchor.Y, anchor.Y - bounds.Bottom));
        return dx * dx + dy * dy;
    }

    public void Dispose() => image.Dispose();
}
