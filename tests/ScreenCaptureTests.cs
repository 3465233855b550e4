/*
 * Checks ScreenCapture against real text drawn by Desktop.Window and against a point on no screen.
 */
namespace QuranHover.Tests;

public sealed class ScreenCaptureTests
{
    [Fact]
    public void ReadsTheLineNearestTheAnchorFirst()
    {
        using var window = Desktop.Window("Bukhari 3\nMuslim 4");
        var label = window.Controls[0];
        // Three fifths of the label's height falls in its second line, so Muslim 4 must come
        // before Bukhari 3.
        using var capture = ScreenCapture.Take(label.PointToScreen(new Point(20, label.Height * 3 / 5)), 1)!;
        var lines = capture.ReadTextAsync(CancellationToken.None);
        Desktop.Pump(() => lines.IsCompleted);
        var near = lines.Result.ToList().FindIndex(line => line.Contains("Muslim 4"));
        Assert.InRange(near, 0, lines.Result.ToList().FindIndex(line => line.Contains("Bukhari 3")) - 1);
    }

    /// <summary>
    /// A point on no screen yields null before anything is captured.
    /// </summary>
    [Fact]
    public void OffEveryScreenNothingIsTaken() => Assert.Null(ScreenCapture.Take(new Point(-5000, -5000), 1));
}
