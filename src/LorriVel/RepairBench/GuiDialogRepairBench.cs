/*
 * Shows the bench slot, its state and the start, take and setup buttons. The whole body is rebuilt
 * from the block entity's current fields by a Live widget, both periodically and whenever the poke
 * fires. The poke is fired from the block entity's ConfigSynced event, so a server sync redraws at
 * once. The subscription and slot controller are created in the constructor and released in
 * OnGuiClosed. Buttons only send packet ids; every check and state change happens on the server.
 */
using System;
using System.Collections.Generic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace LorriVel.RepairBench;

public class GuiDialogRepairBench : LhBlockDialog
{
    private const float Wd = 500f;

    private readonly BERepairBench be;
    private readonly SlotController slots;
    private readonly Poke poke = new Poke();

    public override string DialogCode => "lhrepairbench-inv";

    /// <summary>
    /// A duplicate skips all setup, leaving slots null and the event unsubscribed, which
    /// OnGuiClosed tolerates.
    /// </summary>
    public GuiDialogRepairBench(BERepairBench be, ICoreClientAPI capi) : base(be.Pos, be.Inventory, capi)
    {
        this.be = be;
        if (IsDuplicate)
        {
            return;
        }
        slots = new SlotController(capi);
        slots.WatchInventory(be.Inventory);
        be.ConfigSynced += OnSynced;
    }

    /// <summary>
    /// Errors are swallowed here because this runs inside the block entity's FromTreeAttributes
    /// through ConfigSynced.
    /// </summary>
    private void OnSynced()
    {
        try
        {
            poke.Fire();
        }
        catch (Exception)
        {
        }
    }

    protected override string Title
    {
        get
        {
            // A configured name replaces the default title.
            if (!string.IsNullOrWhiteSpace(be.Cfg?.Name))
            {
                return be.Cfg.Name;
            }
            return Lang.Get("lorrivel:repair-title");
        }
    }

    protected override Widget Body()
    {
        return new Live(BuildBody, 500, poke, null);
    }

    private Widget BuildBody()
    {
        bool admin = RepairBenchSystem.IsAdmin(capi.World.Player);
        ItemStack stack = be.Inventory[0].Itemstack;
        bool working = be.Locked;
        // Ready needs the timer to be off, Done set and a tool present; a running timer always
        // shows as working.
        bool ready = !working && be.Done && stack != null;

        string state;
        if (working)
        {
            // Elapsed time is Duration minus LeftDays: with 90 days and 30 left, it shows 60 of
            // 90, 30 left. The times show only to admins or with "show timer" on; otherwise "—".
            bool timer = admin || be.Cfg.ShowTimer;
            state = Lang.Get("lorrivel:repair-state-working", timer ? RepairFmt.Days(be.Duration - be.LeftDays, 24d) : "—", timer ? RepairFmt.Days(be.Duration, 24d) : "—", timer ? RepairFmt.Days(be.LeftDays, 24d) : "—");
        }
        else if (ready)
        {
            state = Lang.Get("lorrivel:repair-state-ready");
        }
        else if (stack == null)
        {
            state = Lang.Get("lorrivel:repair-state-empty");
        }
        else
        {
            state = Lang.Get("lorrivel:repair-state-idle", RepairFmt.Days(be.Cfg?.Days ?? 90d, 24d));
        }

        // Null means starting is allowed; otherwise it gives the reason the start button is
        // disabled.
        string why = working
            ? Lang.Get("lorrivel:repair-why-cooldown", RepairFmt.Days(be.LeftDays, 24d))
            : stack == null
                ? Lang.Get("lorrivel:repair-why-empty")
                : !BERepairBench.CanRepair(stack, be.Cfg, out _, out _)
                    ? Lang.Get("lorrivel:repair-why-nofix")
                    : null;

        List<Widget> rows = new List<Widget>();

        Widget info = W.Col(4f, new Widget[]
        {
            W.Txt(state, T.Body(16f, working ? Pal.Brass : ready ? Pal.Good : Pal.Parchment)),
            W.Txt(Lang.Get("lorrivel:repair-hint-slot"), T.Caption(14f, null))
        });
        rows.Add(W.Row(14f, new Widget[]
        {
            W.Slot(be.Inventory[0], slots, null, 48f),
            new SizedBox(434f, null, info, null)
        }));

        rows.Add(W.Rule(Wd));

        HoldPlate takePlate = null;
        // The take button appears only while the timer runs and a tool is inside, and it is marked
        // as dangerous.
        if (working && stack != null)
        {
            takePlate = new HoldPlate(Lang.Get("lorrivel:repair-take"), () => Send(BERepairBench.PacketTake), true, null, Lang.Get("lorrivel:repair-take-warning", RepairFmt.Days(be.LeftDays, 24d)), 200f, 900, null);
            takePlate.Danger = true;
        }

        rows.Add(W.Row(10f, new Widget[]
        {
            new Plate(Lang.Get("lorrivel:repair-do"), () => Send(BERepairBench.PacketStart), why == null, why, Lang.Get("lorrivel:repair-do-hint"), 150f, 34f, 15f, why == null, null, false, null),
            takePlate,
            admin ? W.Box(Math.Max(0f, 350f - (working && stack != null ? 210 : 0) - 130f - 20f), 1f, null) : null,
            admin ? new Plate(Lang.Get("lorrivel:repair-setup"), () =>
            {
                TryClose();
                be.OpenSetup();
            }, true, null, Lang.Get("lorrivel:repair-setup-hint"), 130f, 34f, 15f, false, null, false, null) : null
        }));

        if (admin)
        {
            // The access label key is built from the Access value, with 0 when there is no config.
            string access = Lang.Get("lorrivel:repair-access-" + (be.Cfg?.Access ?? 0));
            Widget adminLine = W.Txt(Lang.Get("lorrivel:repair-admin-line", RepairFmt.Days(be.Cfg?.Days ?? 90d, 24d), be.Cfg?.ToPercent ?? 100, access), T.Caption(13f, null));
            rows.Add(new SizedBox(Wd, null, adminLine, null));
        }

        return new SizedBox(Wd, null, W.Col(10f, rows.ToArray()), null);
    }

    /// <summary>
    /// Sends only the packet id; the server reads everything else from its own state.
    /// </summary>
    private void Send(int packet)
    {
        capi.Network.SendBlockEntityPacket(be.Pos, packet, null);
    }

    /// <summary>
    /// Unsubscribing keeps the block entity's event from holding on to a closed dialog.
    /// </summary>
    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        be.ConfigSynced -= OnSynced;
        slots?.Dispose();
    }
}
