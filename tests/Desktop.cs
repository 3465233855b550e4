/*
 * Each instance installs a Windows Forms synchronization context, sets the first-open flag and
 * builds a TrayApp sharing ShowRequest. It reads the app's private popup and tray fields by
 * reflection. Static helpers run the message loop and the X tools, so each test is one thread
 * acting and then waiting.
 */
using System.Diagnostics;
using System.Reflection;

namespace QuranHover.Tests;

/// <summary>
/// A TrayApp made as Program makes it, driven through X as a user would: keys and clicks with
/// xdotool, the selection with xclip.
/// </summary>
internal sealed class Desktop : IDisposable
{
    public readonly EventWaitHandle ShowRequest = new(false, EventResetMode.AutoReset);
    public readonly TrayApp App;

    static Desktop()
    {
        // Focus and activation need a window manager; beside a running one, openbox just exits.
        var ready = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Process.Start(new ProcessStartInfo("openbox", $"--startup \"touch {ready}\"") { UseShellExecute = false });
        // Waits at most ten seconds for the file openbox creates once running, and carries on
        // either way.
        SpinWait.SpinUntil(() => File.Exists(ready), 10000);
    }

    public Desktop(bool firstLaunch = false)
    {
        // Set before the app is built, so work it posts returns to this thread, where Pump runs
        // the messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Stored before TrayApp starts, so a first launch finds the flag false.
        Settings.HasOpened = !firstLaunch;
        App = new TrayApp(ShowRequest);
    }

    public PopupForm Popup => Field<PopupForm>("popup");
    public NotifyIcon Tray => Field<NotifyIcon>("tray");
    public string Shown => Popup.Visible ? string.Join("\n", Texts(Popup)) : "";

    /// <summary>
    /// The first index picks a tray menu entry and each later one a nested drop-down entry: Item(1,
    /// 0) is the first entry under the second menu item.
    /// </summary>
    public ToolStripMenuItem Item(params int[] path) =>
        (ToolStripMenuItem)path.Skip(1).Aggregate(Tray.ContextMenuStrip.Items[path[0]], (item, index) => ((ToolStripMenuItem)item).DropDownItems[index]);

    /// <summary>
    /// A renamed field makes GetField return null, and the test fails with a null reference.
    /// </summary>
    private T Field<T>(string name) => (T)typeof(TrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(App);

    /// <summary>
    /// Depth first, each visible control's text before its children's; hidden controls and all they
    /// contain are skipped.
    /// </summary>
    private static IEnumerable<string> Texts(Control parent) =>
        parent.Controls.Cast<Control>().Where(control => control.Visible).SelectMany(control => Texts(control).Prepend(control.Text));

    public static void Pump(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // A timeout fails the test here instead of letting it hang.
        Assert.True(done());
    }

    public static void Run(string tool, string arguments, string? input = null)
    {
        // Standard input is redirected only when there is input, and closing it lets the tool
        // finish reading.
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardInput = input != null })!;
        if (input != null)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
        }
        process.WaitForExit();
    }

    public static void Key(string keys) => Run("xdotool", "key " + keys);

    public static void Select(string text) => Run("xclip", "-i -selection primary", text);

    public static void Click(Control control, int x = 4) => PointAt(control, x, " click 1");

    private static void PointAt(Control control, int x, string then = "")
    {
        // A point x pixels from the control's left edge, halfway down.
        var point = control.PointToScreen(new Point(x, control.Height / 2));
        Run("xdotool", $"mousemove {point.X} {point.Y}{then}");
    }

    /// <summary>A window showing the text in a large font, with the pointer over the text.</summary>
    public static Form Window(string text)
    {
        var label = new Label { Text = text, AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 16), Location = new Point(10, 30) };
        var window = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 420, 100), BackColor = Color.White };
        window.Controls.Add(label);
        window.Show();
        // Leaves the window manager time to map and paint it.
        var painted = DateTime.Now.AddSeconds(0.5);
        Pump(() => DateTime.Now > painted);
        // Clears the primary selection, so the shortcut falls back to reading the screen near the
        // pointer.
        Select("");
        PointAt(label, 20);
        return window;
    }

    public void Dispose() => App.Dispose();
}
