/*
 * Loads the embedded application icon at a requested size, or the stock application icon when the
 * resource is missing, and derives tray icons and square bitmaps from it.
 */
using System.Drawing;

namespace QuranHover;

internal static class AppIcon
{
    public static Icon Icon(Size size)
    {
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("QuranHover.ico");
        return stream is null ? SystemIcons.Application : new Icon(stream, size);
    }

    public static Icon TrayIcon() => Icon(SystemInformation.SmallIconSize);

    public static Bitmap Bitmap(int pixels)
    {
        using var icon = Icon(new Size(pixels, pixels));
        using var bitmap = icon.ToBitmap();
        // A new copy is returned so it stays valid after the using statements dispose the icon and
        // its bitmap.
        return new Bitmap(bitmap, pixels, pixels);
    }
}
