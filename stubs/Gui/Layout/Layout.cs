// Stand-in for the outside widget library (Gui.Widgets.Layout): boxes, lists, stacks and padding.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;

namespace Gui.Widgets.Layout
{
    static class Fmt
    {
        public static string N(float? v) => v == null ? "-" : Math.Round(v.Value, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Forces its child to the given size; null leaves that axis to the child. Without child it is a spacer.</summary>
    public class SizedBox : Widget
    {
        public readonly float? Width, Height;
        public readonly Widget Child;

        public SizedBox(float? width = null, float? height = null, Widget child = null, Key key = null) : base(key)
        {
            Width = width; Height = height; Child = child;
        }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children)
        {
            var c = children.Count > 0 ? children[0] : default;
            return new WidgetSize(Width ?? c.Width, Height ?? c.Height);
        }
    }

    public enum Axis { Horizontal, Vertical }
    public enum CrossAlign { Start, Center }

    /// <summary>Children one after another along an axis, with a gap between them.</summary>
    public class Flex : Widget
    {
        public readonly Axis Axis;
        public readonly float Gap;
        public readonly CrossAlign Cross;
        readonly Widget[] children;

        public Flex(Axis axis, float gap, CrossAlign cross, IEnumerable<Widget> children, Key key = null) : base(key)
        {
            Axis = axis; Gap = gap; Cross = cross;
            this.children = (children ?? Enumerable.Empty<Widget>()).Where(c => c != null).ToArray();
        }

        public override IEnumerable<Widget> Children => children;

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> sizes)
        {
            float main = 0, cross = 0;
            for (int i = 0; i < sizes.Count; i++)
            {
                main += (Axis == Axis.Horizontal ? sizes[i].Width : sizes[i].Height) + (i > 0 ? Gap : 0);
                cross = Math.Max(cross, Axis == Axis.Horizontal ? sizes[i].Height : sizes[i].Width);
            }
            return Axis == Axis.Horizontal ? new WidgetSize(main, cross) : new WidgetSize(cross, main);
        }

        public override string Describe() => (Axis == Axis.Horizontal ? "Row" : "Column") + (Cross == CrossAlign.Center ? " centred" : "");
    }

    /// <summary>Children left to right, starting a new line when the next one would pass MaxWidth.</summary>
    public class Flow : Widget
    {
        public readonly float Gap;
        public readonly float? MaxWidth;
        readonly Widget[] children;

        public Flow(float gap, IEnumerable<Widget> children, float? maxWidth = null, Key key = null) : base(key)
        {
            Gap = gap; MaxWidth = maxWidth;
            this.children = (children ?? Enumerable.Empty<Widget>()).Where(c => c != null).ToArray();
        }

        public override IEnumerable<Widget> Children => children;

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> sizes)
        {
            float x = 0, lineH = 0, w = 0, h = 0;
            foreach (var s in sizes)
            {
                if (x > 0 && MaxWidth != null && x + Gap + s.Width > MaxWidth.Value) { h += lineH + Gap; x = 0; lineH = 0; }
                x += (x > 0 ? Gap : 0) + s.Width;
                lineH = Math.Max(lineH, s.Height);
                w = Math.Max(w, x);
            }
            return new WidgetSize(w, h + lineH);
        }

        public override string Describe() => "Wrap";
    }

    public class Padding : Widget
    {
        public readonly EdgeInsets Insets;
        public readonly Widget Child;

        public Padding(EdgeInsets insets, Widget child, Key key = null) : base(key) { Insets = insets; Child = child; }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children)
        {
            var c = children.Count > 0 ? children[0] : default;
            return new WidgetSize(c.Width + Insets.Horizontal, c.Height + Insets.Vertical);
        }
    }

    /// <summary>Centres its child in the space its parent gives.</summary>
    public class Center : Widget
    {
        public readonly Widget Child;
        public Center(Widget child, Key key = null) : base(key) { Child = child; }
        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }
    }

    /// <summary>Children on top of each other, the last one topmost; sized by its non-positioned children.</summary>
    public class Stack : Widget
    {
        readonly Widget[] children;

        public Stack(Widget[] children, Key key = null) : base(key)
        {
            this.children = (children ?? new Widget[0]).Where(c => c != null).ToArray();
        }

        public override IEnumerable<Widget> Children => children;

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> sizes)
        {
            float w = 0, h = 0;
            for (int i = 0; i < sizes.Count && i < children.Length; i++)
            {
                if (children[i] is Positioned) continue;
                w = Math.Max(w, sizes[i].Width); h = Math.Max(h, sizes[i].Height);
            }
            return new WidgetSize(w, h);
        }
    }

    /// <summary>A child of a Stack placed against the stack's edges.</summary>
    public class Positioned : Widget
    {
        public readonly float? Left, Top, Right, Bottom, Width, Height;
        public readonly Widget Child;

        public Positioned(float? left = null, float? top = null, float? right = null, float? bottom = null,
            float? width = null, float? height = null, Widget child = null, Key key = null) : base(key)
        {
            Left = left; Top = top; Right = right; Bottom = bottom; Width = width; Height = height; Child = child;
        }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children)
        {
            var c = children.Count > 0 ? children[0] : default;
            return new WidgetSize(Width ?? c.Width, Height ?? c.Height);
        }

        public override string Describe() => "Positioned l=" + Fmt.N(Left) + " t=" + Fmt.N(Top) + " r=" + Fmt.N(Right) + " b=" + Fmt.N(Bottom);
    }

    /// <summary>A painted box; without a child it fills what its parent gives.</summary>
    public class Container : Widget
    {
        public readonly BoxStyle Style;
        public readonly Widget Child;

        public Container(BoxStyle style, Widget child = null, Key key = null) : base(key) { Style = style; Child = child; }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }
    }

    /// <summary>Draws its child, which takes no mouse input while ignoring.</summary>
    public class IgnorePointer : Widget
    {
        public readonly bool Ignoring;
        public readonly Widget Child;

        public IgnorePointer(bool ignoring, Widget child, Key key = null) : base(key) { Ignoring = ignoring; Child = child; }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }
        public override bool TakesPointer => !Ignoring;
        public override string Describe() => Ignoring ? "IgnorePointer" : "IgnorePointer off";
    }

    /// <summary>Draws its child faded.</summary>
    public class Opacity : Widget
    {
        public readonly float Value;
        public readonly Widget Child;

        public Opacity(float opacity, Widget child, Key key = null) : base(key) { Value = opacity; Child = child; }

        public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }
        public override string Describe() => "Opacity " + Fmt.N(Value);
    }
}
