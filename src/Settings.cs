/*
 * Keeps per-user settings in the current user's registry: the shortcut by its enum name, a
 * first-open flag, and a Run entry holding the quoted executable path for starting at login.
 */
using Microsoft.Win32;

namespace QuranHover;

internal static class Settings
{
    private const string Key = @"HKEY_CURRENT_USER\Software\QuranHover";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "QuranHover";

    public static Shortcut Shortcut
    {
        // A missing or unparsable value gives default(Shortcut).
        get => Enum.TryParse(Registry.GetValue(Key, nameof(Shortcut), null) as string, out Shortcut shortcut) ? shortcut : default;
        set => Registry.SetValue(Key, nameof(Shortcut), value.ToString());
    }

    public static bool HasOpened
    {
        // Only the stored integer 1 reads as true; a missing value or any other value reads as
        // false.
        get => Registry.GetValue(Key, nameof(HasOpened), null) is 1;
        set => Registry.SetValue(Key, nameof(HasOpened), value ? 1 : 0);
    }

    public static bool StartWithWindows
    {
        get => Registry.GetValue(@"HKEY_CURRENT_USER\" + RunKey, RunValue, null) != null;
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            // Quoting keeps a path with spaces in it as one command.
            if (value) run.SetValue(RunValue, $"\"{Application.ExecutablePath}\"");
            else run.DeleteValue(RunValue, false);
        }
    }

    public static void RefreshStartupPath()
    {
        // Rewrites an existing Run entry with the current path, so a stale path left from another
        // location is replaced, while a missing entry stays missing.
        if (StartWithWindows) StartWithWindows = true;
    }
}
