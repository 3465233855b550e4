using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace QuranHover;

/// <summary>
/// The focused control's text selection over UI Automation: the element that owns the
/// selection exposes a TextPattern whose selection ranges yield the text.
/// </summary>
internal static class UiaSelection
{
    public static SelectionResult Read()
    {
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused == null) return SelectionResult.Unavailable;
            // Password fields report Protected without reading any of their text.
            if (focused.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty) is bool pw && pw)
                return SelectionResult.Protected;

            // The focused element does not always expose the pattern itself; walk up a
            // bounded number of ancestors.
            var walker = TreeWalker.ControlViewWalker;
            AutomationElement? current = focused;
            var root = AutomationElement.RootElement;
            // At most 8 levels, stopping at the desktop root; a pattern whose selection yields no
            // text lets the walk continue to the parent.
            for (int depth = 0; depth < 8 && current != null && !current.Equals(root); depth++)
            {
                if (current.TryGetCurrentPattern(TextPattern.Pattern, out var pattern))
                {
                    var ranges = ((TextPattern)pattern).GetSelection();
                    // Each range is capped at 8000 characters, but joined ranges can exceed that.
                    var result = SelectionResult.FromText(string.Join(" ", ranges.Select(range => range.GetText(8000))));
                    if (result.Kind == SelectionKind.Text) return result;
                }
                current = walker.GetParent(current);
            }
        }
        catch (Exception)
        {
            // Unsupported or unavailable for this application.
        }
        return SelectionResult.Unavailable;
    }
}
