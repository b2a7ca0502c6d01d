// Stand-in for the outside widget library (Gui.Widgets.Basic): text and tooltips.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;

namespace Gui.Widgets.Basic
{
    public class Text : Widget
    {
        public readonly string Value;
        public readonly TextStyle Style;

        public Text(string text, TextStyle style = null, Key key = null) : base(key)
        {
            Value = text ?? "";
            Style = style ?? new TextStyle();
        }

        public override string ShownText => Value;

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children)
        {
            var lines = Style.SingleLine ? new[] { Value.Replace('\n', ' ') } : Value.Split('\n');
            return new WidgetSize(lines.Max(l => Style.Measure(l)), lines.Length * Style.LineHeight);
        }

        public override string Describe() => "Text \"" + Value.Replace("\n", "\\n") + "\"";
    }

    /// <summary>Shows a message while the mouse is over the child.</summary>
    public class Tooltip : Widget
    {
        public readonly string Message;
        public readonly Widget Child;

        public Tooltip(string message, Widget child, Key key = null) : base(key) { Message = message; Child = child; }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }
        public override string Describe() => "Tooltip \"" + (Message ?? "").Replace("\n", "\\n") + "\"";
    }
}
