// Stand-in for the UI Automation members that UiaSelection calls: the focused element's selection
// is the X11 PRIMARY selection, what the user last selected in any X application.
using Stubs;
using System.Windows.Automation.Text;

namespace System.Windows.Automation
{
    public sealed class AutomationProperty;
    public sealed class AutomationPattern;

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty IsPasswordProperty = new();
        public static AutomationElement RootElement { get; } = new();
        public static AutomationElement FocusedElement => new();

        // No element here reports a password field.
        public object GetCurrentPropertyValue(AutomationProperty property) => false;

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = new TextPattern();
            return this != RootElement && pattern == TextPattern.Pattern;
        }
    }

    public sealed class TreeWalker
    {
        public static TreeWalker ControlViewWalker { get; } = new();
        public AutomationElement GetParent(AutomationElement element) => AutomationElement.RootElement;
    }

    public sealed class TextPattern
    {
        public static readonly AutomationPattern Pattern = new();

        public TextPatternRange[] GetSelection() => [new TextPatternRange(Tool.Output("xclip", "-o -selection primary"))];
    }
}

namespace System.Windows.Automation.Text
{
    public sealed class TextPatternRange(string text)
    {
        public string GetText(int maxLength) => maxLength >= 0 && text.Length > maxLength ? text[..maxLength] : text;
    }
}
