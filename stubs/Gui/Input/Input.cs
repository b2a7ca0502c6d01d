// Stand-in for the outside widget library (Gui.Widgets.Input): text fields and pointer widgets.
using System;
using System.Collections.Generic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;

namespace Gui.Widgets.Input
{
    /// <summary>Holds the text of a field; kept by the caller across rebuilds.</summary>
    public class TextEditingController
    {
        string text;

        public TextEditingController(string text = "") { this.text = text ?? ""; }

        /// <summary>Setting it from code replaces what the box shows.</summary>
        public string Text
        {
            get => text;
            set => text = value ?? "";
        }
    }

    public struct TextFieldStyle
    {
        public float FontSize;
    }

    /// <summary>A one-line editable box bound to a controller; onChanged gets the full text after each edit.</summary>
    public class TextField : Widget, ITextTarget
    {
        public readonly TextEditingController Controller;
        public readonly string Placeholder;
        public readonly TextFieldStyle? Style;
        public readonly Action<string> OnSubmit, OnChanged;

        public TextField(TextEditingController controller, string placeholder = null, TextFieldStyle? style = null,
            Action<string> onSubmit = null, Action<string> onChanged = null, Key key = null) : base(key)
        {
            Controller = controller ?? new TextEditingController();
            Placeholder = placeholder; Style = style; OnSubmit = onSubmit; OnChanged = onChanged;
        }

        public string FieldText => Controller.Text;

        public void Enter(string text)
        {
            Controller.Text = text;
            OnChanged?.Invoke(Controller.Text);
        }

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children) => new WidgetSize(0, 28);
        public override string Describe() => "TextField \"" + Controller.Text + "\"";
    }

    /// <summary>Turns clicks on its child into callbacks.</summary>
    public class GestureDetector : Widget, ITapTarget
    {
        public readonly Widget Child;
        public readonly Action<PointerEvent> OnTap, OnDoubleTap, OnSecondaryTap, OnLongPress, OnTapDown, OnTapUp, OnDragStart, OnDragEnd;

        public GestureDetector(Widget child, Action<PointerEvent> onTap = null, Action<PointerEvent> onDoubleTap = null,
            Action<PointerEvent> onSecondaryTap = null, Action<PointerEvent> onLongPress = null,
            Action<PointerEvent> onTapDown = null, Action<PointerEvent> onTapUp = null,
            Action<PointerEvent> onDragStart = null, Action<PointerEvent> onDragEnd = null, Key key = null) : base(key)
        {
            Child = child; OnTap = onTap; OnDoubleTap = onDoubleTap; OnSecondaryTap = onSecondaryTap; OnLongPress = onLongPress;
            OnTapDown = onTapDown; OnTapUp = onTapUp; OnDragStart = onDragStart; OnDragEnd = onDragEnd;
        }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }

        public bool TapEnabled => OnTap != null || OnLongPress != null;

        public void Tap(bool shift)
        {
            var e = new PointerEvent { Shift = shift };
            OnTapDown?.Invoke(e);
            OnTapUp?.Invoke(e);
            OnTap?.Invoke(e);
        }

        public void Hold()
        {
            var e = new PointerEvent();
            if (OnLongPress != null) OnLongPress(e); else OnTap?.Invoke(e);
        }
    }

    public enum MouseCursor { Basic, LinkSelect, Text }

    /// <summary>Reports the mouse entering and leaving its child and sets the cursor over it.</summary>
    public class MouseRegion : Widget
    {
        public readonly Widget Child;
        public readonly Action<PointerEvent> OnEnter, OnExit, OnHover;
        public readonly MouseCursor Cursor;

        public MouseRegion(Widget child, Action<PointerEvent> onEnter = null, Action<PointerEvent> onExit = null,
            Action<PointerEvent> onHover = null, MouseCursor cursor = MouseCursor.Basic, Key key = null) : base(key)
        {
            Child = child; OnEnter = onEnter; OnExit = onExit; OnHover = onHover; Cursor = cursor;
        }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }
    }
}
