// Stand-in for the outside widget library (Gui.Widgets.Framework): a text listing of trees with numbered targets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Gui.Widgets.Framework
{
    /// <summary>
    /// Lists one or more trees as text, one line per widget, numbering every tappable [N], text
    /// field {N} and slot &lt;N&gt; in order, and reaches the N-th of each (1-based).
    /// </summary>
    public sealed class GuiListing
    {
        readonly List<GuiTree> trees = new List<GuiTree>();
        public readonly StringBuilder Text = new StringBuilder();
        public readonly List<WidgetNode> Taps = new List<WidgetNode>();
        public readonly List<WidgetNode> Fields = new List<WidgetNode>();
        public readonly List<ISlotTarget> Slots = new List<ISlotTarget>();

        public void Line(string text) => Text.AppendLine(text);

        /// <summary>Adds a tree: rebuilds what is pending, then writes its widgets below the given indent.</summary>
        public void Add(GuiTree tree, string indent = "  ")
        {
            if (tree?.Root == null) return;
            tree.Pump();
            trees.Add(tree);
            Write(tree.Root, indent, true);
        }

        /// <summary>Adds a slot outside any tree (e.g. the hotbar) with its own line.</summary>
        public void AddSlot(ISlotTarget slot, string text)
        {
            Slots.Add(slot);
            Line("<" + Slots.Count + "> " + text);
        }

        void Write(WidgetNode node, string indent, bool pointer)
        {
            var w = node.Widget;
            pointer = pointer && w.TakesPointer;
            string mark = "";
            string extra = "";
            if (pointer && w is ITapTarget tap)
            {
                Taps.Add(node);
                mark = "[" + Taps.Count + "] ";
                if (w.ShownText == null) { var l = TapLabel(node); if (l.Length > 0) extra = " -> \"" + l + "\""; }
                if (!tap.TapEnabled) extra += " (off)";
            }
            else if (pointer && w is ITextTarget)
            {
                Fields.Add(node);
                mark = "{" + Fields.Count + "} ";
            }
            else if (pointer && w is ISlotTarget st)
            {
                Slots.Add(st);
                mark = "<" + Slots.Count + "> ";
            }
            Text.Append(indent).Append(mark).Append(w.Describe()).Append(extra).Append(' ').Append(node.Size.ToString()).AppendLine();
            foreach (var c in node.Children) Write(c, indent + "  ", pointer);
        }

        /// <summary>Text shown on or around a tappable: its own text, else the texts below it, else those of the stack it sits in.</summary>
        public static string TapLabel(WidgetNode node)
        {
            if (!string.IsNullOrEmpty(node.Widget.ShownText)) return node.Widget.ShownText;
            string t = TextsBelow(node);
            if (t.Length > 0) return t;
            for (var p = node.Parent; p != null; p = p.Parent)
            {
                if (p.Widget is ITapTarget) break;
                if (p.Children.Count > 1) { t = TextsBelow(p); if (t.Length > 0) return t; }
            }
            return "";
        }

        static string TextsBelow(WidgetNode node)
            => string.Join(" ", node.Walk().Select(n => n.Widget.ShownText).Where(s => !string.IsNullOrEmpty(s)));

        public string LabelOf(int n) => n >= 1 && n <= Taps.Count ? TapLabel(Taps[n - 1]) : null;

        /// <summary>Number of the tappable showing this text (exact first, then a part of it); 0 when none.</summary>
        public int FindTap(string text)
        {
            text = (text ?? "").Trim();
            for (int i = 0; i < Taps.Count; i++)
                if (string.Equals(TapLabel(Taps[i]).Trim(), text, StringComparison.OrdinalIgnoreCase)) return i + 1;
            for (int i = 0; i < Taps.Count; i++)
                if (TapLabel(Taps[i]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return i + 1;
            return 0;
        }

        public bool Tap(int n, bool shift = false)
        {
            if (n < 1 || n > Taps.Count || !Taps[n - 1].Mounted) return false;
            var t = (ITapTarget)Taps[n - 1].Widget;
            if (!t.TapEnabled) return false;
            t.Tap(shift);
            PumpAll();
            return true;
        }

        public bool Hold(int n)
        {
            if (n < 1 || n > Taps.Count || !Taps[n - 1].Mounted) return false;
            var t = (ITapTarget)Taps[n - 1].Widget;
            if (!t.TapEnabled) return false;
            t.Hold();
            PumpAll();
            return true;
        }

        public bool Type(int n, string text)
        {
            if (n < 1 || n > Fields.Count || !Fields[n - 1].Mounted) return false;
            ((ITextTarget)Fields[n - 1].Widget).Enter(text ?? "");
            PumpAll();
            return true;
        }

        public bool ClickSlot(int n, bool shift = false)
        {
            if (n < 1 || n > Slots.Count) return false;
            Slots[n - 1].Click(shift);
            PumpAll();
            return true;
        }

        void PumpAll() { foreach (var t in trees) t.Pump(); }
    }
}
