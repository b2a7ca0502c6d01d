// Stand-in for the outside widget library (Gui.Widgets.Framework): widgets, keys, sizes and the target interfaces.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Gui.Widgets.Framework
{
    /// <summary>Immutable description of a part of the UI; the tree (GuiTree) turns it into nodes.</summary>
    public abstract class Widget
    {
        public Key Key { get; protected set; }

        protected Widget(Key key = null) { Key = key; }

        /// <summary>Direct children of a container widget (nulls are skipped).</summary>
        public virtual IEnumerable<Widget> Children => Array.Empty<Widget>();

        /// <summary>Own size from the children's laid-out sizes (the default wraps them).</summary>
        public virtual WidgetSize Measure(IReadOnlyList<WidgetSize> children)
        {
            float w = 0, h = 0;
            foreach (var c in children) { w = Math.Max(w, c.Width); h = Math.Max(h, c.Height); }
            return new WidgetSize(w, h);
        }

        /// <summary>One-line description used by the text listing (type name and what it shows).</summary>
        public virtual string Describe() => GetType().Name;

        /// <summary>Text the widget shows itself (for labels of tappables found around it).</summary>
        public virtual string ShownText => null;

        /// <summary>False when the subtree takes no pointer input (IgnorePointer).</summary>
        public virtual bool TakesPointer => true;
    }

    /// <summary>A widget made of other widgets.</summary>
    public abstract class StatelessWidget : Widget
    {
        protected StatelessWidget(Key key = null) : base(key) { }
        public abstract Widget Build();
    }

    /// <summary>A widget whose state object survives rebuilds (same type and key at the same place).</summary>
    public abstract class StatefulWidget : Widget
    {
        protected StatefulWidget(Key key = null) : base(key) { }
        public abstract WidgetState CreateState();
    }

    public abstract class WidgetState
    {
        public Widget Widget { get; internal set; }
        public WidgetNode Node { get; internal set; }

        public virtual void Init() { }
        public virtual void Updated(Widget old) { }
        /// <summary>Called each frame with the seconds passed.</summary>
        public virtual void Tick(float dt) { }
        public virtual void Dispose() { }
        public abstract Widget Build();

        /// <summary>Runs the change and asks for a rebuild on the next pump.</summary>
        protected void SetState(Action change = null)
        {
            change?.Invoke();
            Node?.MarkNeedsBuild();
        }
    }

    public readonly struct WidgetSize
    {
        public readonly float Width, Height;
        public WidgetSize(float width, float height) { Width = width; Height = height; }
        public override string ToString() => Fmt(Width) + "x" + Fmt(Height);
        static string Fmt(float v) => Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class Key
    {
    }

    /// <summary>Identity by value: two keys with equal values are the same key.</summary>
    public class ValueKey<TValue> : Key
    {
        public readonly TValue Value;
        public ValueKey(TValue value) { Value = value; }
        public override bool Equals(object obj) => obj is ValueKey<TValue> o && EqualityComparer<TValue>.Default.Equals(Value, o.Value);
        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();
        public override string ToString() => "'" + Value + "'";
    }

    /// <summary>Something a click can reach (buttons, tabs, gesture areas).</summary>
    public interface ITapTarget
    {
        bool TapEnabled { get; }
        void Tap(bool shift);
        /// <summary>Press and keep the button down until it fires.</summary>
        void Hold();
    }

    /// <summary>Something text can be typed into.</summary>
    public interface ITextTarget
    {
        string FieldText { get; }
        void Enter(string text);
    }

    /// <summary>An inventory slot on screen.</summary>
    public interface ISlotTarget
    {
        ItemSlot Slot { get; }
        void Click(bool shift);
    }
}
