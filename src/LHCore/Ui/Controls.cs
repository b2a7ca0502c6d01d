// The core's controls: painted surfaces and looks, plates (buttons), hold plates, steppers, tabs and scroll wells.
using System;
using System.Collections.Generic;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;

namespace LHCore.Ui;

/// <summary>How a surface is painted: fill, rounded corners and border.</summary>
public class Look
{
    public Vector4 Fill;
    public float Radius;
    public Vector4 Border;
    public float BorderW;
}

/// <summary>The common looks.</summary>
public static class Looks
{
    /// <summary>Sunken panel.</summary>
    public static readonly Look Well = new Look { Fill = Pal.WellDark, Radius = 4, Border = Pal.Hair, BorderW = 1 };
    /// <summary>Highlighted (chosen) cell.</summary>
    public static readonly Look Selected = new Look { Fill = Pal.A(Pal.Brass, 0.22f), Radius = 4, Border = Pal.Brass, BorderW = 1.5f };
    /// <summary>Item slot frame.</summary>
    public static readonly Look Slot = new Look { Fill = Pal.A(Pal.Ink, 0.55f), Radius = 3, Border = Pal.Hair, BorderW = 1 };
    /// <summary>Parchment page of the book dialogs.</summary>
    public static readonly Look Page = new Look { Fill = Pal.Parchment, Radius = 2, Border = Pal.BrassDeep, BorderW = 1 };
    /// <summary>Price tag chip.</summary>
    public static readonly Look Chip = new Look { Fill = Pal.A(Pal.Ink, 0.4f), Radius = 3, Border = Pal.Hair, BorderW = 1 };
}

/// <summary>A box painted with a Look around an optional child; null sizes follow the child.</summary>
public class Surface : Widget
{
    public readonly Look Look;
    public readonly Widget Child;
    public readonly float? Width, Height;
    public readonly float Pad;
    public readonly string Tip;

    public Surface(Look look, Widget child = null, float? width = null, float? height = null, float pad = 0, string tip = null, Key key = null) : base(key)
    {
        Look = look; Child = child; Width = width; Height = height; Pad = pad; Tip = tip;
    }

    public override IEnumerable<Widget> Children { get { if (Child != null) yield return Child; } }

    public override WidgetSize Measure(IReadOnlyList<WidgetSize> children)
    {
        var c = children.Count > 0 ? children[0] : default;
        return new WidgetSize(Width ?? c.Width + 2 * Pad, Height ?? c.Height + 2 * Pad);
    }

    public override string Describe() => Tip == null ? "Surface" : "Surface tip \"" + Tip + "\"";
}

/// <summary>
/// A brass push button. Disabled it shows the reason and cannot be tapped; selected gives it the
/// accent face, quiet a subdued one, Danger a red one. Width 0 sizes it to its text.
/// </summary>
public class Plate : Widget, ITapTarget
{
    public readonly string Label;
    public readonly Action OnTap;
    public readonly bool Enabled;
    public readonly string Reason, Hint;
    public readonly float Width, Height, FontSize;
    public readonly bool Selected, Quiet;
    public readonly Look Face;
    public bool Danger { get; set; }

    public Plate(string text, Action onTap, bool enabled = true, string reason = null, string hint = null,
        float width = 0, float height = 30, float fontSize = 15, bool selected = false, Look look = null,
        bool quiet = false, Key key = null) : base(key)
    {
        Label = text ?? ""; OnTap = onTap; Enabled = enabled; Reason = reason; Hint = hint;
        Width = width; Height = height; FontSize = fontSize; Selected = selected; Face = look; Quiet = quiet;
    }

    public bool TapEnabled => Enabled && OnTap != null;
    public void Tap(bool shift) { if (TapEnabled) OnTap(); }
    public void Hold() => Tap(false);

    public override string ShownText => Label;

    public override WidgetSize Measure(IReadOnlyList<WidgetSize> children)
        => new WidgetSize(Width > 0 ? Width : Label.Length * FontSize * 0.5f + 24, Height);

    public override string Describe()
        => "Plate \"" + Label + "\"" + (Selected ? " selected" : "") + (Quiet ? " quiet" : "") + (Danger ? " danger" : "")
           + (!Enabled && Reason != null ? " why \"" + Reason + "\"" : "");
}

/// <summary>A button that fires only after being held down HoldMs (for costly or destructive actions); a short press does nothing.</summary>
public class HoldPlate : Widget, ITapTarget
{
    public readonly string Label;
    public readonly Action OnHeld;
    public readonly bool Enabled;
    public readonly string Reason, Hint;
    public readonly float Width;
    public readonly int HoldMs;
    public bool Danger { get; set; }

    public HoldPlate(string text, Action onHeld, bool enabled = true, string reason = null, string hint = null,
        float width = 0, int holdMs = 900, Key key = null) : base(key)
    {
        Label = text ?? ""; OnHeld = onHeld; Enabled = enabled; Reason = reason; Hint = hint; Width = width; HoldMs = holdMs;
    }

    public bool TapEnabled => Enabled && OnHeld != null;
    public void Tap(bool shift) { }
    public void Hold() { if (TapEnabled) OnHeld(); }

    public override string ShownText => Label;

    public override WidgetSize Measure(IReadOnlyList<WidgetSize> children)
        => new WidgetSize(Width > 0 ? Width : Label.Length * 7.5f + 24, 30);

    public override string Describe()
        => "HoldPlate \"" + Label + "\" " + HoldMs + "ms" + (Danger ? " danger" : "") + (!Enabled && Reason != null ? " why \"" + Reason + "\"" : "");
}

/// <summary>"‹ label ›": the arrows call prev and next; the caller changes its state and pokes.</summary>
public class Stepper : StatelessWidget
{
    public readonly string Label;
    public readonly Action Prev, Next;
    public readonly float Width;

    public Stepper(string label, Action prev, Action next, float width = 200, Key key = null) : base(key)
    {
        Label = label ?? ""; Prev = prev; Next = next; Width = width;
    }

    public override Widget Build()
        => new Flex(Axis.Horizontal, 0, CrossAlign.Center, new Widget[]
        {
            new Arrow("‹ " + Label, Prev),
            new Center(new SizedBox(Math.Max(0, Width - 56), null, new Text(Label, T.OneLine(T.Body(15))))),
            new Arrow(Label + " ›", Next),
        });

    public override string Describe() => "Stepper";

    class Arrow : Widget, ITapTarget
    {
        readonly string text;
        readonly Action act;

        public Arrow(string text, Action act) { this.text = text; this.act = act; }

        public bool TapEnabled => act != null;
        public void Tap(bool shift) => act?.Invoke();
        public void Hold() => Tap(false);
        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children) => new WidgetSize(28, 30);
        public override string Describe() => "Arrow \"" + text + "\"";
        public override string ShownText => text;
    }
}

/// <summary>A tab header; the active tab is drawn raised.</summary>
public class LeatherTab : Widget, ITapTarget
{
    public readonly string Label;
    public readonly bool Active;
    public readonly Action OnTap;

    public LeatherTab(string label, bool active, Action onTap, Key key = null) : base(key)
    {
        Label = label ?? ""; Active = active; OnTap = onTap;
    }

    public bool TapEnabled => OnTap != null;
    public void Tap(bool shift) => OnTap?.Invoke();
    public void Hold() => Tap(false);

    public override string ShownText => Label;
    public override WidgetSize Measure(IReadOnlyList<WidgetSize> children) => new WidgetSize(Label.Length * 7.5f + 28, 32);
    public override string Describe() => "LeatherTab \"" + Label + "\"" + (Active ? " active" : "");
}

/// <summary>A sunken area of fixed size whose child scrolls vertically; the scroll position survives rebuilds (keep it keyed).</summary>
public class ScrollWell : StatefulWidget
{
    public readonly Widget Child;
    public readonly float Width, Height;
    public readonly Look Look;

    public ScrollWell(Widget child, float width, float height, Look look = null, Key key = null) : base(key)
    {
        Child = child; Width = width; Height = height; Look = look ?? Looks.Well;
    }

    public override WidgetState CreateState() => new ScrollState();

    public override WidgetSize Measure(IReadOnlyList<WidgetSize> children) => new WidgetSize(Width, Height);

    public override string Describe() => "ScrollWell";

    /// <summary>Keeps the scroll offset; the content is the child as given.</summary>
    public class ScrollState : WidgetState
    {
        public float Offset;

        /// <summary>Scrolls by dy within the content's height.</summary>
        public void ScrollBy(float dy)
        {
            var content = Node.Children.Count > 0 ? Node.Children[0].Size.Height : 0;
            var w = (ScrollWell)Widget;
            Offset = Math.Clamp(Offset + dy, 0, Math.Max(0, content - w.Height));
        }

        public override Widget Build() => ((ScrollWell)Widget).Child;
    }
}
