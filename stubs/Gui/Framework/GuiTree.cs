// Stand-in for the outside widget library (Gui.Widgets.Framework): the live tree of widget nodes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gui.Widgets.Framework
{
    /// <summary>A widget placed in a tree; kept across rebuilds while type and key match at its place.</summary>
    public sealed class WidgetNode
    {
        readonly List<WidgetNode> children = new List<WidgetNode>();
        bool mounted, dirty;

        public Widget Widget { get; private set; }
        public WidgetNode Parent { get; }
        public GuiTree Tree { get; }
        public WidgetState State { get; private set; }
        public WidgetSize Size { get; private set; }
        public int Depth { get; }
        public IReadOnlyList<WidgetNode> Children => children;
        public bool Mounted => mounted;

        internal WidgetNode(GuiTree tree, WidgetNode parent, Widget widget)
        {
            Tree = tree; Parent = parent; Widget = widget;
            Depth = parent == null ? 0 : parent.Depth + 1;
        }

        internal void Mount()
        {
            mounted = true;
            if (Widget is StatefulWidget sw)
            {
                State = sw.CreateState();
                State.Widget = Widget;
                State.Node = this;
                State.Init();
            }
            Rebuild();
        }

        internal void Update(Widget widget)
        {
            var old = Widget;
            Widget = widget;
            if (State != null) { State.Widget = widget; State.Updated(old); }
            Rebuild();
        }

        /// <summary>Builds the children anew from the widget (or its state) and matches them to the old nodes.</summary>
        internal void Rebuild()
        {
            dirty = false;
            var next = new List<Widget>();
            if (State != null) { var w = State.Build(); if (w != null) next.Add(w); }
            else if (Widget is StatelessWidget sl) { var w = sl.Build(); if (w != null) next.Add(w); }
            else foreach (var w in Widget.Children) if (w != null) next.Add(w);

            var used = new bool[children.Count];
            var result = new List<WidgetNode>(next.Count);
            for (int i = 0; i < next.Count; i++)
            {
                var w = next[i];
                int match = -1;
                if (w.Key != null)
                {
                    for (int j = 0; j < children.Count && match < 0; j++)
                        if (!used[j] && children[j].Widget.GetType() == w.GetType() && Equals(children[j].Widget.Key, w.Key)) match = j;
                }
                else if (i < children.Count && !used[i] && children[i].Widget.Key == null && children[i].Widget.GetType() == w.GetType()) match = i;

                if (match >= 0) { used[match] = true; result.Add(children[match]); }
                else result.Add(null);
            }
            var old = children.ToArray();
            for (int j = 0; j < old.Length; j++) if (!used[j]) old[j].Unmount();
            children.Clear();
            for (int i = 0; i < next.Count; i++)
            {
                var n = result[i];
                if (n != null) { children.Add(n); n.Update(next[i]); }
                else { n = new WidgetNode(Tree, this, next[i]); children.Add(n); n.Mount(); }
            }
            Measure();
        }

        internal void Measure()
        {
            Size = Widget.Measure(children.Select(c => c.Size).ToList());
        }

        internal void Unmount()
        {
            if (!mounted) return;
            mounted = false;
            foreach (var c in children) c.Unmount();
            State?.Dispose();
        }

        /// <summary>Asks for a rebuild of this node on the tree's next pump.</summary>
        public void MarkNeedsBuild()
        {
            if (!mounted || dirty) return;
            dirty = true;
            Tree.Dirty(this);
        }

        internal bool IsDirty => dirty;

        /// <summary>This node and all below it, depth first.</summary>
        public IEnumerable<WidgetNode> Walk()
        {
            yield return this;
            foreach (var c in children.ToArray())
                foreach (var d in c.Walk()) yield return d;
        }
    }

    /// <summary>The node tree of one root widget (one dialog or HUD panel).</summary>
    public sealed class GuiTree : IDisposable
    {
        readonly List<WidgetNode> dirty = new List<WidgetNode>();
        bool pumping;

        public WidgetNode Root { get; private set; }
        public WidgetSize Size => Root?.Size ?? default;

        /// <summary>Builds the tree of root at once (a null root gives an empty tree).</summary>
        public GuiTree(Widget root)
        {
            Root = new WidgetNode(this, null, root ?? new Layout.SizedBox(0, 0));
            Root.Mount();
        }

        internal void Dirty(WidgetNode node) => dirty.Add(node);

        /// <summary>Rebuilds every node that asked for it (outermost first) and updates sizes above them.</summary>
        public void Pump()
        {
            if (pumping || Root == null) return;
            pumping = true;
            try
            {
                for (int round = 0; round < 20 && dirty.Count > 0; round++)
                {
                    var batch = dirty.OrderBy(n => n.Depth).ToList();
                    dirty.Clear();
                    foreach (var n in batch)
                    {
                        if (!n.Mounted || !n.IsDirty) continue;
                        n.Rebuild();
                        for (var p = n.Parent; p != null; p = p.Parent) p.Measure();
                    }
                }
            }
            finally { pumping = false; }
        }

        /// <summary>One frame: lets every state see the time passed, then rebuilds what became dirty.</summary>
        public void Advance(float dt)
        {
            if (Root == null) return;
            foreach (var s in Root.Walk().Where(n => n.State != null).Select(n => n.State).ToList())
                if (s.Node.Mounted) s.Tick(dt);
            Pump();
        }

        public void Dispose()
        {
            Root?.Unmount();
            Root = null;
            dirty.Clear();
        }
    }
}
