using System.Runtime.InteropServices;

namespace QuranHover;

/// <summary>
/// Reads the selection over UI Automation and, where that finds none, copies it with Ctrl+Insert,
/// which unlike Ctrl+C does not interrupt terminals.
/// </summary>
internal static class SelectionReader
{
    private static readonly int[] HeldKeys = [Native.VK_LBUTTON, Native.VK_RBUTTON, Native.VK_SHIFT, Native.VK_CONTROL, Native.VK_MENU, Native.VK_LWIN, Native.VK_RWIN];

    public static async Task<SelectionResult> ReadAsync(CancellationToken token)
    {
        // UI Automation calls can block on a slow application, so they stay off the UI thread.
        var result = await Task.Run(UiaSelection.Read, token);
        return result.Kind == SelectionKind.Unavailable ? await CopyAsync(token) : result;
    }

    private static async Task<SelectionResult> CopyAsync(CancellationToken token)
    {
        // Keys still held from the shortcut would turn Ctrl+Insert into another chord.
        while (HeldKeys.Any(Native.IsKeyDown)) await Task.Delay(20, token);
        var sequence = Native.GetClipboardSequenceNumber();
        Native.INPUT[] inputs = [Native.Key(Native.VK_CONTROL, false), Native.Key(Native.VK_INSERT, false, true), Native.Key(Native.VK_INSERT, true, true), Native.Key(Native.VK_CONTROL, true)];
        if (Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Native.INPUT))) != inputs.Length) return SelectionResult.Unavailable;
        for (var wait = 0; wait < 25 && Native.GetClipboardSequenceNumber() == sequence; wait++) await Task.Delay(20, token);
        return Native.GetClipboardSequenceNumber() == sequence ? SelectionResult.Unavailable : SelectionResult.FromText(Clipboard.GetText());
    }
}
