namespace QuranHover;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // A second launch asks the running instance to open its lookup instead of starting again.
        using var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, "QuranHover.ShowLookup", out var created);
        if (!created)
        {
            showRequest.Set();
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Disposing takes the icon out of the tray when the program quits.
        using var app = new TrayApp(showRequest);
        Application.Run(app);
    }
}
