// The core's HUD: always-on panels rebuilt from a function while the client runs (null hides one).
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using Vintagestory.API.Client;

namespace LHCore.Ui;

public static class LhHud
{
    /// <summary>How often a panel is rebuilt.</summary>
    public const int PeriodMs = 250;

    static readonly Dictionary<ICoreClientAPI, List<LhHudPanel>> byClient = new Dictionary<ICoreClientAPI, List<LhHudPanel>>();

    /// <summary>Adds a panel built by build (null = hidden); panels are ordered by order.</summary>
    public static LhHudPanel Add(ICoreClientAPI capi, Func<Widget> build, double order)
    {
        var panel = new LhHudPanel(order, new GuiTree(new Live(build, PeriodMs, null)));
        if (!byClient.TryGetValue(capi, out var list)) byClient[capi] = list = new List<LhHudPanel>();
        list.Add(panel);
        capi.Event.RegisterGameTickListener(dt => panel.Tree.Advance(dt), 50);
        return panel;
    }

    /// <summary>The client's panels in order.</summary>
    public static IEnumerable<LhHudPanel> Panels(ICoreClientAPI capi)
        => byClient.TryGetValue(capi, out var list) ? list.OrderBy(p => p.Order).ToList() : Enumerable.Empty<LhHudPanel>();
}

public sealed class LhHudPanel
{
    public readonly double Order;
    public readonly GuiTree Tree;

    internal LhHudPanel(double order, GuiTree tree) { Order = order; Tree = tree; }

    /// <summary>True while the build returns something.</summary>
    public bool Showing => Tree.Root != null && Tree.Root.Children.Count > 0;
}
