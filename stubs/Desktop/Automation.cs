// Stand-in for UI Automation, not the Windows accessibility tree: with MURMUR_DESK set, the focused
// element is always the other program's field (field.txt), plain text that can be typed into.
namespace System.Windows.Automation
{
    public sealed class AutomationPattern { }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public ValuePatternInformation Current => new ValuePatternInformation();

        public struct ValuePatternInformation
        {
            public bool IsReadOnly => false;
        }
    }

    public sealed class AutomationElement
    {
        static readonly AutomationElement Field = new AutomationElement();

        public static AutomationElement FocusedElement => Desktop.Desk.File("field.txt") == null ? null : Field;

        public AutomationElementInformation Current => new AutomationElementInformation();

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == ValuePattern.Pattern ? new ValuePattern() : null;
            return patternObject != null;
        }

        public struct AutomationElementInformation
        {
            public bool IsPassword => false;
            public bool IsEnabled => true;
            public bool IsKeyboardFocusable => true;
        }
    }

    public static class Automation
    {
        public static bool Compare(AutomationElement a, AutomationElement b) => a != null && ReferenceEquals(a, b);
    }
}
