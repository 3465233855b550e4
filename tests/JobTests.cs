/*
 * End-to-end tests on a live X display, each building a Desktop and checking the popup's visible
 * text, the tray, or the registry. They share the registry, the primary selection and the pointer,
 * so each test leaves its Desktop before the next starts.
 */
using Microsoft.Win32;

namespace QuranHover.Tests;

public sealed class JobTests
{
    /// <summary>
    /// The same Run entry that Settings.StartWithWindows reads and writes.
    /// </summary>
    private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

    // Each test starts from the first shortcut, whatever an earlier one saved.
    public JobTests() => Settings.Shortcut = Shortcut.AltShiftQ;

    [Fact]
    public void FirstStartRegistersTheShortcutAndOpensTheLookup()
    {
        using var desktop = new Desktop(firstLaunch: true);
        // A first launch opens the popup without being asked and records that it has opened.
        Desktop.Pump(() => desktop.Popup.Visible);
        Assert.Equal("QuranHover (Alt+Shift+Q)", desktop.Tray.Text);
        Assert.True(Settings.HasOpened);
    }

    [Fact]
    public void SecondLaunchSignalOpensTheLookup()
    {
        using var desktop = new Desktop();
        Assert.False(desktop.Popup.Visible);
        // Setting the handle is how a second launch of the program reaches this one.
        desktop.ShowRequest.Set();
        Desktop.Pump(() => desktop.Shown.Contains("press Alt+Shift+Q"));
    }

    [Fact]
    public void ShortcutListsTheSelectedReferences()
    {
        using var desktop = new Desktop();
        // Both references appear, in text order, one per line of Shown.
        Desktop.Select("see 2:255-257 and Sahih al-Bukhari 1");
        Desktop.Key("alt+shift+q");
        Desktop.Pump(() => desktop.Shown.Contains("Quran 2:255-257 → https://quran.com/2/255-257\nBukhari 1 → https://sunnah.com/bukhari:1"));
    }

    [Fact]
    public void ShortcutWithNothingSelectedReadsTheScreenNearThePointer()
    {
        using var desktop = new Desktop();
        // The first window is closed before the second opens, so only the plain text lies under
        // the pointer for the second read.
        using (Desktop.Window("Read Quran 2:255 today"))
        {
            Desktop.Key("alt+shift+q");
            Desktop.Pump(() => desktop.Shown.Contains("Quran 2:255 → https://quran.com/2/255"));
        }
        using var plain = Desktop.Window("Read it today");
        Desktop.Key("alt+shift+q");
        Desktop.Pump(() => desktop.Shown.Contains("No reference found near the pointer"));
    }

    [Fact]
    public void ShortcutOverThePopupClosesIt()
    {
        using var desktop = new Desktop();
        desktop.ShowRequest.Set();
        Desktop.Pump(() => desktop.Popup.Visible);
        // The click puts the pointer over the popup, so the same shortcut now closes it.
        Desktop.Click(desktop.Popup);
        Desktop.Key("alt+shift+q");
        Desktop.Pump(() => !desktop.Popup.Visible);
    }

    [Fact]
    public void TypedLookupShowsResultsErrorsOrThePrompt()
    {
        using var desktop = new Desktop();
        desktop.ShowRequest.Set();
        Desktop.Pump(() => desktop.Popup.Visible);
        // The faulty query shows a title and message, a valid one shows a link, and a blank one
        // brings back the prompt.
        foreach (var (query, shown) in new[] { ("Quran 2:300", "Check the reference\nSurah 2 has 286 verses."), ("Bukhari 7", "Bukhari 7 → https://sunnah.com/bukhari:7"), ("  ", "press Alt+Shift+Q") })
        {
            desktop.Popup.Query = query;
            // Layout, then its row, then the Look up button.
            Desktop.Click(desktop.Popup.Controls[0].Controls[1].Controls[1]);
            Desktop.Pump(() => desktop.Shown.Contains(shown));
        }
    }

    [Fact]
    public void ReadScreenReadsNearThePopupsAnchor()
    {
        using var desktop = new Desktop();
        // The window is shown first, so the pointer is already over its text when the popup opens
        // there.
        using var window = Desktop.Window("Abu Dawud 12");
        desktop.ShowRequest.Set();
        Desktop.Pump(() => desktop.Popup.Visible);
        // The Read screen link, third in the layout.
        Desktop.Click(desktop.Popup.Controls[0].Controls[2]);
        Desktop.Pump(() => desktop.Shown.Contains("Abu Dawud 12 → https://sunnah.com/abudawud:12"));
    }

    [Fact]
    public void OpeningALinkStartsTheBrowserAndClosesThePopup()
    {
        var opened = Path.GetTempFileName();
        var browser = Path.GetTempFileName();
        // The script writes its first argument to the file named by opened; BROWSER points at it.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > {opened}\n");
        Desktop.Run("chmod", "+x " + browser);
        Environment.SetEnvironmentVariable("BROWSER", browser);
        using var desktop = new Desktop();
        Desktop.Select("Quran 1:1");
        Desktop.Key("alt+shift+q");
        Desktop.Pump(() => desktop.Shown.Contains("Quran 1:1 →"));
        // The first result link; the click at x 4 lands on its title, the only clickable part.
        Desktop.Click(desktop.Popup.Controls[0].Controls[3].Controls[0]);
        Desktop.Pump(() => File.ReadAllText(opened).Trim() == "https://quran.com/1/1");
        Assert.False(desktop.Popup.Visible);
    }

    [Fact]
    public void TrayMenuSwitchesShortcutsTogglesTheLoginItemShowsAboutAndQuits()
    {
        using var first = new Desktop();
        using var second = new Desktop();
        // The shortcut that the first holds is refused, and the next in order is taken instead.
        Assert.Equal("QuranHover (Ctrl+Shift+Q)", second.Tray.Text);
        // The pick is refused while the first instance still holds the shortcut, and accepted and
        // saved once it is gone.
        second.Item(1, 0).PerformClick();
        Desktop.Pump(() => second.Shown.Contains("Shortcut unavailable"));
        first.Dispose();
        second.Item(1, 0).PerformClick();
        Assert.Equal("QuranHover (Alt+Shift+Q)", second.Tray.Text);
        Assert.True(second.Item(1, 0).Checked);
        Assert.Equal(Shortcut.AltShiftQ, Settings.Shortcut);

        // Toggling flips both the Run entry and the check mark, whatever the starting state.
        var startup = Settings.StartWithWindows;
        second.Item(2).PerformClick();
        Assert.Equal(!startup, Registry.GetValue(RunKey, "QuranHover", null) != null);
        Assert.Equal(!startup, second.Item(2).Checked);

        second.Item(4).PerformClick();
        Desktop.Pump(() => second.Shown.Contains("Nothing leaves the computer"));
        var quit = false;
        second.App.ThreadExit += (_, _) => quit = true;
        // The quit entry ends the app, which the ThreadExit handler records.
        second.Item(6).PerformClick();
        Assert.True(quit);
    }

    [Fact]
    public void EscapeOrAClickElsewhereClosesThePopup()
    {
        using var desktop = new Desktop();
        desktop.ShowRequest.Set();
        // Deactivation can only dismiss a popup that was active first.
        Desktop.Pump(() => Form.ActiveForm == desktop.Popup);
        Desktop.Key("Escape");
        Desktop.Pump(() => !desktop.Popup.Visible);
        using var window = Desktop.Window("elsewhere");
        desktop.ShowRequest.Set();
        Desktop.Pump(() => Form.ActiveForm == desktop.Popup);
        // Clicking inside the other window takes activation away from the popup.
        Desktop.Click(window, 300);
        Desktop.Pump(() => !desktop.Popup.Visible);
    }

    [Fact]
    public void SettingsLastAcrossStarts()
    {
        // Picks the second shortcut, then plants a stale Run path that the restarted app must
        // replace with this executable's path.
        using (var desktop = new Desktop()) desktop.Item(1, 1).PerformClick();
        Registry.SetValue(RunKey, "QuranHover", "\"/old/QuranHover.exe\"");
        using var restarted = new Desktop();
        Assert.Equal("QuranHover (Ctrl+Shift+Q)", restarted.Tray.Text);
        Assert.Equal($"\"{Application.ExecutablePath}\"", Registry.GetValue(RunKey, "QuranHover", null));
    }
}
