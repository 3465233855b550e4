/*
 * Pairs selected text with its kind; FromText turns null, empty or whitespace-only text into the
 * shared Unavailable value.
 */
namespace QuranHover;

internal sealed record SelectionResult(SelectionKind Kind, string Text)
{
    public static SelectionResult Unavailable { get; } = new(SelectionKind.Unavailable, "");
    public static SelectionResult Protected { get; } = new(SelectionKind.Protected, "");

    public static SelectionResult FromText(string? text) => string.IsNullOrWhiteSpace(text) ? Unavailable : new(SelectionKind.Text, text!);
}
