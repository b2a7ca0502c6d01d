// The core's dialog bases: a free dialog and a block dialog whose content is one widget tree.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LHCore.Ui;

/// <summary>
/// A client dialog whose content is the widget tree of Body(). The tree is built when the dialog
/// opens (never in the constructor: subclasses set their fields after base()), advanced every
/// frame and dropped on close.
/// </summary>
public abstract class LhDialog : GuiDialog
{
    GuiTree tree;

    protected LhDialog(ICoreClientAPI capi) : base(capi) { }

    /// <summary>Window title.</summary>
    protected abstract string Title { get; }

    /// <summary>The root widget (usually a Live).</summary>
    protected abstract Widget Body();

    /// <summary>Where the window first appears, from screen and dialog size; null centres it.</summary>
    protected virtual Vector2? FirstPos(Vector2 screen, Vector2 size) => null;

    /// <summary>The current title (for listings).</summary>
    public string TitleText => Title;

    /// <summary>The widget tree while open, else null.</summary>
    public GuiTree Tree => tree;

    /// <summary>Top-left corner of the window on screen.</summary>
    public Vector2 Position { get; private set; }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        tree?.Dispose();
        tree = new GuiTree(Body());
        var size = new Vector2(tree.Size.Width, tree.Size.Height);
        var screen = new Vector2(capi.Render?.FrameWidth ?? 1920, capi.Render?.FrameHeight ?? 1080);
        Position = FirstPos(screen, size) ?? new Vector2((screen.X - size.X) / 2, (screen.Y - size.Y) / 2);
    }

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        tree?.Advance(deltaTime);
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        tree?.Dispose();
        tree = null;
    }
}

/// <summary>
/// A dialog of a block (and its inventory, which may be null). It closes when the player walks
/// farther than InteractionRange, and on close it sends the inventory close and block-entity
/// packet 1001 the server waits for.
/// </summary>
public abstract class LhBlockDialog : LhDialog
{
    /// <summary>Gap between inventory cells.</summary>
    protected const float LInvGap = 4f;

    public BlockPos Pos { get; }
    public InventoryBase Inventory { get; }

    /// <summary>True when a dialog of the same kind is already open for this block; the caller should not open this one.</summary>
    public bool IsDuplicate { get; }

    protected LhBlockDialog(BlockPos pos, InventoryBase inventory, ICoreClientAPI capi) : base(capi)
    {
        Pos = pos;
        Inventory = inventory;
        IsDuplicate = capi.Gui.OpenedGuis.Any(d => d != this && d.GetType() == GetType() && d is LhBlockDialog b && b.Pos.Equals(pos));
    }

    /// <summary>Farthest distance (blocks, from the block's centre) before the dialog closes.</summary>
    protected virtual double InteractionRange => (capi.World.Player?.WorldData?.PickingRange ?? 4.5f) + 1.0;

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        var e = capi.World.Player?.Entity;
        if (e == null || !IsOpened()) return;
        double dx = e.Pos.X - (Pos.X + 0.5), dy = e.Pos.Y - (Pos.Y + 0.5), dz = e.Pos.Z - (Pos.Z + 0.5);
        if (Math.Sqrt(dx * dx + dy * dy + dz * dz) > InteractionRange) TryClose();
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        if (Inventory != null)
        {
            var packet = Inventory.Close(capi.World.Player);
            if (packet != null) capi.Network.SendPacketClient(packet);
        }
        capi.Network.SendBlockEntityPacket(Pos, 1001, null);
    }
}

/// <summary>What the core shows on a client: open dialogs and shown HUD panels, each with its widget tree.</summary>
public static class LhUi
{
    /// <summary>Open LhDialogs (focused first, as the client lists them) and then the HUD panels that show something.</summary>
    public static List<(string Name, string Title, GuiTree Tree)> Shown(ICoreClientAPI capi)
    {
        var list = new List<(string, string, GuiTree)>();
        foreach (var d in capi.Gui.OpenedGuis.ToArray())
            if (d is LhDialog ld && ld.Tree != null) list.Add((ld.DialogCode, ld.TitleText, ld.Tree));
        foreach (var h in LhHud.Panels(capi))
            if (h.Showing) list.Add(("hud", null, h.Tree));
        return list;
    }

    /// <summary>Lists everything shown (as Shown orders it) with numbered targets.</summary>
    public static GuiListing List(ICoreClientAPI capi)
    {
        var listing = new GuiListing();
        foreach (var (name, title, tree) in Shown(capi))
        {
            listing.Line(name == "hud" ? "hud" : "dialog " + name + " \"" + title + "\"");
            listing.Add(tree);
        }
        return listing;
    }
}
