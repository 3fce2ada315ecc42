// Stand-in for FlaUI (UI Automation over UIA3), which the program uses to read the Board Viewer's
// window. The Board Viewer is a Windows host program that is not here, so a window handle has no
// UI behind it: the element for a handle finds no descendants. Only the members called are present.
namespace FlaUI.Core.Definitions
{
    public enum ControlType { ComboBox, Text, Edit, StatusBar, Button, MenuItem, ListItem }
}

namespace FlaUI.Core.Conditions
{
    public class ConditionBase { }

    public sealed class ConditionFactory
    {
        public ConditionBase ByControlType(FlaUI.Core.Definitions.ControlType t) => new();
    }
}

namespace FlaUI.Core.AutomationElements
{
    using FlaUI.Core.Conditions;

    /// <summary>An element with no UI behind it (the only kind here): no name, no box, nothing below it.</summary>
    public class AutomationElement
    {
        public string Name => "";
        public string AutomationId => "";
        public string HelpText => "";
        public Rectangle BoundingRectangle => Rectangle.Empty;
        public ConditionFactory ConditionFactory { get; } = new();
        public AutomationElement[] FindAllDescendants(ConditionBase c) => Array.Empty<AutomationElement>();
        public TextBox AsTextBox() => new();
        public ComboBox AsComboBox() => new();
    }

    public sealed class TextBox { public string Text => ""; }

    public sealed class ComboBox
    {
        public ComboBoxItem[] Items => Array.Empty<ComboBoxItem>();
        public void Expand() { }
        public void Collapse() { }
    }

    public sealed class ComboBoxItem
    {
        public string Text => "";
        public void Select() { }
    }
}

namespace FlaUI.UIA3
{
    using FlaUI.Core.AutomationElements;

    public sealed class UIA3Automation : IDisposable
    {
        /// <summary>The element of a native window; no window of the host program is here.</summary>
        public AutomationElement FromHandle(IntPtr hwnd) => new();
        public void Dispose() { }
    }
}
