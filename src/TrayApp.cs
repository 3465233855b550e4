/*
 * Runs the notification-area application that turns a selected or on-screen reference into a
 * lookup popup. At startup it registers a global shortcut, wires the popup's events and the tray
 * menu, and listens for show requests from another process through a wait handle. A shortcut press
 * reads the focused selection, parses any text, and falls back to OCR near the pointer when no
 * text is found. Two pieces of state are shared by every path. `work` holds the one in-flight
 * operation and is cancelled whenever a new one starts. `anchor` is where the popup opens and is
 * reset by `Begin` before each new interaction.
 */
using QuranHover.Core;

namespace QuranHover;

internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip menu = new();
    private readonly PopupForm popup = new();
    private readonly Hotkey hotkey;
    private readonly SynchronizationContext ui;
    private readonly RegisteredWaitHandle showRequests;
    private CancellationTokenSource? work;
    private Point anchor;

    public TrayApp(EventWaitHandle showRequest)
    {
        // The show-request callback runs on a thread-pool thread, so this context is kept to
        // marshal work back to the UI thread; a Windows Forms context is created when none is
        // current yet.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        hotkey = new Hotkey(HotkeyPressed);
        // Try the saved shortcut first, then each choice in enum order, stopping at the first that
        // registers; `Current` stays null if none does, which later triggers the warning paths.
        if (!hotkey.Register(Settings.Shortcut))
            foreach (Shortcut choice in Enum.GetValues(typeof(Shortcut)))
            {
                if (hotkey.Register(choice)) break;
            }
        popup.Shortcut = hotkey.Current;
        popup.SearchRequested += text => LookUp(text, LookupSource.Typed);
        popup.ReadScreenRequested += ReadScreen;
        // Opening a link closes the popup, and any dismissal cancels pending selection or OCR
        // work.
        popup.LinkOpened += _ => popup.Dismiss();
        popup.Dismissed += CancelWork;

        // Keep the login item pointing at the installed application, including after upgrade.
        Settings.RefreshStartupPath();

        tray = new NotifyIcon
        {
            Icon = AppIcon.TrayIcon(),
            Text = TrayText(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only a left click opens the lookup; the right click is left to the assigned
        // `ContextMenuStrip`.
        tray.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left) OpenLookup();
        };
        BuildMenu();

        // Wait for show requests on a thread-pool wait thread instead of blocking the UI thread.
        showRequests = ThreadPool.RegisterWaitForSingleObject(
            showRequest, (_, _) => ui.Post(_ => OpenLookup(), null), null, Timeout.Infinite, false);

        // On first run, or when no shortcut could be registered, the popup is shown unprompted. It
        // is posted so it runs from the message loop after construction has finished.
        if (!Settings.HasOpened || hotkey.Current == null)
        {
            Settings.HasOpened = true;
            ui.Post(_ =>
            {
                OpenLookup();
                if (hotkey.Current != null)
                    tray.ShowBalloonTip(8000, "QuranHover is running", $"Select a reference in any app and press {hotkey.Current.Value.Title()}. QuranHover lives in the notification area by the clock.", ToolTipIcon.None);
            }, null);
        }
    }

    private string TrayText() => hotkey.Current is { } shortcut
        ? $"QuranHover ({shortcut.Title()})"
        : "QuranHover";

    /// <summary>
    /// The menu is rebuilt from scratch after every setting change so the check marks match current
    /// state; clearing first prevents duplicate items.
    /// </summary>
    private void BuildMenu()
    {
        menu.Items.Clear();

        var lookUp = new ToolStripMenuItem("Open lookup…", null, (_, _) => OpenLookup());
        lookUp.Font = new Font(lookUp.Font, FontStyle.Bold);
        menu.Items.Add(lookUp);

        var shortcut = new ToolStripMenuItem("Global shortcut");
        foreach (Shortcut choice in Enum.GetValues(typeof(Shortcut)))
        {
            var item = new ToolStripMenuItem(choice.Title(), null, (_, _) => SetShortcut(choice))
            {
                Checked = hotkey.Current == choice
            };
            shortcut.DropDownItems.Add(item);
        }
        menu.Items.Add(shortcut);

        // Toggles the persisted setting, then rebuilds so the item's check mark flips.
        var startup = new ToolStripMenuItem("Start with Windows", null, (_, _) =>
        {
            Settings.StartWithWindows = !Settings.StartWithWindows;
            BuildMenu();
        }) { Checked = Settings.StartWithWindows };
        menu.Items.Add(startup);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("About and privacy…", null, (_, _) =>
        {
            Begin(Cursor.Position);
            popup.ShowAbout(anchor);
        }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Quit QuranHover", null, (_, _) => ExitThread()));
    }

    /// <summary>
    /// The choice is saved and shown only after registration succeeds; on failure the stored
    /// shortcut is left unchanged and a message opens at the pointer.
    /// </summary>
    private void SetShortcut(Shortcut choice)
    {
        if (hotkey.Register(choice))
        {
            Settings.Shortcut = choice;
            popup.Shortcut = choice;
            tray.Text = TrayText();
            BuildMenu();
        }
        else
        {
            Begin(Cursor.Position);
            popup.ShowMessage(anchor, "Shortcut unavailable",
                $"Another app may be using {choice.Title()}. Choose a different shortcut from the QuranHover icon's menu.");
        }
    }

    private void OpenLookup()
    {
        Begin(Cursor.Position);
        if (hotkey.Current == null)
        {
            popup.ShowMessage(anchor, "Global shortcut unavailable", "Choose an available shortcut from the QuranHover icon's menu, or type a reference here.");
            return;
        }
        popup.ShowReady(anchor);
    }

    /// <summary>
    /// The pointer is captured before anything else so the popup anchors where the shortcut was
    /// pressed. Pressing the shortcut while the popup is focused or under the pointer acts as a
    /// toggle and only closes it.
    /// </summary>
    private void HotkeyPressed()
    {
        var point = Cursor.Position;
        if (popup.Visible && (popup.ContainsFocus || popup.ContainsPoint(point)))
        {
            popup.Dismiss();
            return;
        }
        popup.Dismiss();
        LookUpSelection(point);
    }

    /// <summary>
    /// Resets state for a fresh interaction: cancels running work, moves the anchor, clears the
    /// query and re-enables screen reading, which the protected-field case turns off.
    /// </summary>
    private void Begin(Point point)
    {
        CancelWork();
        anchor = point;
        popup.Query = "";
        popup.CanReadScreen = true;
    }

    /// <summary>
    /// Only one operation runs at a time; starting one cancels the previous token.
    /// </summary>
    private CancellationTokenSource StartWork()
    {
        CancelWork();
        work = new CancellationTokenSource();
        return work;
    }

    /// <summary>
    /// Cancel comes before Dispose so awaiting code sees the cancellation; nulling the field makes
    /// repeated calls harmless.
    /// </summary>
    private void CancelWork()
    {
        work?.Cancel();
        work?.Dispose();
        work = null;
    }

    private async void LookUpSelection(Point point)
    {
        Begin(point);
        var token = StartWork().Token;
        SelectionResult result;
        try
        {
            result = await SelectionReader.ReadAsync(token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A dismissal or newer shortcut press may have cancelled the token while the read finished
        // without throwing, so a stale result is dropped here.
        if (token.IsCancellationRequested) return;
        switch (result.Kind)
        {
            case SelectionKind.Text:
                LookUp(result.Text, LookupSource.Selection);
                break;
            case SelectionKind.Protected:
                // A protected field offers nothing worth reading and offering the action would
                // invite a capture that is certain to be refused.
                popup.CanReadScreen = false;
                popup.ShowMessage(anchor, "Protected field", "Move away from the password field or enter a reference here.");
                break;
            // Any other outcome, such as Unavailable, falls back to OCR when it exists on this
            // system.
            default:
                if (OcrText.IsAvailable) ScanScreen();
                else popup.ShowMessage(anchor, "No selected text found", "Select the reference in the other app and press the shortcut again, or type it here.");
                break;
        }
    }

    /// <summary>
    /// A typed search also cancels pending OCR. Input is capped before trimming, so a
    /// 10,000-character selection keeps its first 8,000 characters and is then trimmed. Empty or
    /// whitespace-only text returns the popup to its ready state.
    /// </summary>
    private void LookUp(string value, LookupSource source)
    {
        CancelWork();
        var text = value.Length > 8000 ? value[..8000] : value;
        text = text.Trim();
        if (text.Length == 0) { popup.ShowReady(anchor); return; }
        popup.Query = text;
        var result = LookupInput.Parse(text, source);
        if (result.IsValid) popup.ShowResults(anchor, result.References);
        else popup.ShowMessage(anchor, "Check the reference", result.Error!);
    }

    /// <summary>
    /// Ignored while a protected field has disabled screen reading.
    /// </summary>
    private void ReadScreen()
    {
        if (popup.CanReadScreen) ScanScreen();
    }

    /// <summary>
    /// Reuses the current anchor rather than calling `Begin`, so the capture is taken where the
    /// last interaction started. Capture exceptions count as no capture.
    /// </summary>
    private async void ScanScreen()
    {
        var token = StartWork().Token;
        ScreenCapture? capture;
        try { capture = ScreenCapture.Take(anchor, popup.DpiScale); }
        catch (Exception) { capture = null; }
        if (capture == null)
        {
            popup.ShowMessage(anchor, "Screen unavailable", "Move the pointer over a visible display and try again.");
            return;
        }
        popup.ShowLoading(anchor, "Reading near the pointer…");
        try
        {
            using (capture)
            {
                var texts = await capture.ReadTextAsync(token);
                var seen = new HashSet<string>();
                // Candidates are tried in the order OCR returns them, skipping repeats. The first
                // one that parses wins, and the `using` block disposes the capture even on that
                // early return.
                foreach (var text in texts)
                {
                    token.ThrowIfCancellationRequested();
                    if (!seen.Add(text)) continue;
                    var result = LookupInput.Parse(text, LookupSource.Screen);
                    if (result.IsValid)
                    {
                        popup.Query = text;
                        popup.ShowResults(anchor, result.References);
                        return;
                    }
                }
            }
            // Reached only when no candidate parsed.
            popup.ShowMessage(anchor, "No reference found near the pointer",
                "Point directly at a reference such as Quran 2:255 or Bukhari 1, or enter it above.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // OCR failure must never surface as an unhandled exception.
            if (!token.IsCancellationRequested)
                popup.ShowMessage(anchor, "Screen lookup unavailable", "The screen could not be read. Try again or enter the reference above.");
        }
    }

    /// <summary>
    /// The wait registration is removed first so no further show requests are posted during
    /// teardown. The tray icon is hidden before disposal so it leaves the notification area.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CancelWork();
            showRequests.Unregister(null);
            tray.Visible = false;
            tray.Dispose();
            hotkey.Dispose();
            popup.Dispose();
            menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
