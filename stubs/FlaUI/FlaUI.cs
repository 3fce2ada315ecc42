// Stand-in for FlaUI (UI Automation over UIA3), which the program uses to read the Board Viewer's
// window. The Board Viewer is a Windows host program that is not here, so a window handle has no
// UI behind it: the element for a handle finds no descendants. Only the members called are present.
namespace FlaUI.Core.Definitions
{
    public enum ControlType { ComboBox, Text, Edit, StatusBar, Button, MenuItem, ListItem }
}

namespace FlaUI.Core.Conditions
{
    using FlaUI.Core.Definitions;

    public class ConditionBase
    {
        internal ConditionBase(ControlType t) { Type = t; }
        internal ControlType Type { get; }
    }

    public sealed class ConditionFactory
    {
        public ConditionBase ByControlType(ControlType t) => new(t);
    }
}

namespace FlaUI.Core.AutomationElements
{
    using FlaUI.Core.Conditions;

    public class AutomationElement
    {
        internal readonly List<AutomationElement> Children = new();
        public string Name { get; internal set; } = "";
        public string AutomationId { get; internal set; } = "";
        public string HelpText { get; internal set; } = "";
        public Rectangle BoundingRectangle { get; internal set; }
        internal FlaUI.Core.Definitions.ControlType Type { get; set; }
        public ConditionFactory ConditionFactory { get; } = new();

        public AutomationElement[] FindAllDescendants(ConditionBase c) =>
            Children.SelectMany(x => new[] { x }.Concat(x.FindAllDescendants(c))).Where(x => x.Type == c.Type).ToArray();
        public TextBox AsTextBox() => new(this);
        public ComboBox AsComboBox() => new(this);
    }

    public sealed class TextBox
    {
        readonly AutomationElement _e;
        internal TextBox(AutomationElement e) { _e = e; }
        public string Text => _e.Name;
    }

    public sealed class ComboBox
    {
        readonly AutomationElement _e;
        internal ComboBox(AutomationElement e) { _e = e; }
        public ComboBoxItem[] Items => _e.Children.Select(x => new ComboBoxItem(x)).ToArray();
        public void Expand() { }
        public void Collapse() { }
    }

    public sealed class ComboBoxItem
    {
        readonly AutomationElement _e;
        internal ComboBoxItem(AutomationElement e) { _e = e; }
        public string Text => _e.Name;
        public void Select() { }
    }
}

namespace FlaUI.UIA3
{
    using FlaUI.Core.AutomationElements;

    public sealed class UIA3Automation : IDisposable
    {
        /// <summary>The element of a native window; no window of the host program is here, so it has no children.</summary>
        public AutomationElement FromHandle(IntPtr hwnd) => new();
        public void Dispose() { }
    }
}
