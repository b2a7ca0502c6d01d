// The core's reactive widgets: a change signal (Poke), a widget rebuilt from a function (Live) and an entrance animation (Rise).
using System;
using System.Collections.Generic;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;

namespace LHCore.Ui;

/// <summary>A parameterless change signal; Lives listening to it rebuild on the next pump.</summary>
public class Poke
{
    readonly List<Action> listeners = new List<Action>();

    public void Fire()
    {
        foreach (var l in listeners.ToArray()) l();
    }

    internal void Listen(Action a) { if (!listeners.Contains(a)) listeners.Add(a); }
    internal void Forget(Action a) => listeners.Remove(a);
}

/// <summary>
/// Shows what build returns, building it again every period and whenever the poke fires. A build
/// that throws is logged and shows the error text instead.
/// </summary>
public class Live : StatefulWidget
{
    public readonly Func<Widget> BuildFn;
    public readonly int Period;
    public readonly Poke On;

    public Live(Func<Widget> build, int period = 500, Poke on = null, Key key = null) : base(key)
    {
        BuildFn = build; Period = period; On = on;
    }

    public override WidgetState CreateState() => new LiveState();

    public override string Describe() => "Live " + Period + "ms";

    class LiveState : WidgetState
    {
        Poke poke;
        float sinceBuild;

        Live L => (Live)Widget;

        public override void Init() => Hook();

        public override void Updated(Widget old)
        {
            if (((Live)old).On != L.On) { Unhook(); Hook(); }
        }

        void Hook() { poke = L.On; poke?.Listen(OnPoke); }
        void Unhook() { poke?.Forget(OnPoke); poke = null; }
        void OnPoke() => Node?.MarkNeedsBuild();

        public override void Tick(float dt)
        {
            sinceBuild += dt;
            if (L.Period > 0 && sinceBuild * 1000f >= L.Period) Node.MarkNeedsBuild();
        }

        public override Widget Build()
        {
            sinceBuild = 0;
            try { return L.BuildFn?.Invoke(); }
            catch (Exception e)
            {
                Log.Error("Live build failed: " + e);
                return new Text("! " + e.GetType().Name + ": " + e.Message);
            }
        }

        public override void Dispose() => Unhook();
    }
}

/// <summary>Entrance animation: the child slides up by Offset and fades in over DurationMs; plays again when the key changes.</summary>
public class Rise : StatefulWidget
{
    public readonly Widget Child;
    public readonly float Offset;
    public readonly int DurationMs;

    public Rise(Widget child, float offset = 8, int durationMs = 220, Key key = null) : base(key)
    {
        Child = child; Offset = offset; DurationMs = durationMs;
    }

    public override WidgetState CreateState() => new RiseState();

    class RiseState : WidgetState
    {
        float t;
        Rise R => (Rise)Widget;

        /// <summary>Progress from 0 (start) to 1 (in place).</summary>
        float Progress => R.DurationMs <= 0 ? 1 : Math.Min(1f, t * 1000f / R.DurationMs);

        public override void Tick(float dt)
        {
            if (Progress >= 1) return;
            t += dt;
            Node.MarkNeedsBuild();
        }

        public override Widget Build()
        {
            // The same shape at every step, so the child keeps its state through the animation.
            float p = Progress;
            return new Opacity(p, new Padding(Gui.Rendering.EdgeInsets.Only(0, R.Offset * (1 - p), 0, 0), R.Child));
        }
    }
}
