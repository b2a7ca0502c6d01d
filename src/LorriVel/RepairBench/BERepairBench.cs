/*
 * Runs a one-slot repair bench whose timer is counted in world calendar days, not ticks. Client
 * buttons arrive as block-entity packets. The server checks distance and access, StartCycle
 * records the start day, and Settle restores durability once the end day has passed. Settle runs
 * every tick and before each start. Running, StartDays, Done and Cfg are saved to tree attributes,
 * so the timer survives unloads and reaches clients; there, ConfigSynced lets an open dialog
 * redraw. ConfirmEarlyTake gives each player a twenty-second window, held in server memory, for a
 * second attempt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LorriVel.RepairBench;

public class BERepairBench : LhContainerBE
{
    public const string AttrCfg = "lhrepcfg";
    /// <summary>
    /// Custom packet ids handled in OnReceivedClientPacket; only Save carries a payload, UTF-8 JSON
    /// of a RepairConfig.
    /// </summary>
    public const int PacketStart = 6111;
    public const int PacketTake = 6112;
    public const int PacketSave = 6113;

    /// <summary>
    /// Running stays true from StartCycle until Settle closes the cycle; Done is true only if that
    /// closing actually raised durability, and it is cleared once the slot is empty.
    /// </summary>
    public bool Running;
    public double StartDays;
    public bool Done;
    public RepairConfig Cfg = new RepairConfig();

    private GuiDialogRepairBench dlg;
    private GuiDialogRepairBenchSetup setupDlg;
    /// <summary>
    /// Per-player deadline in Environment.TickCount64 milliseconds, which is unaffected by
    /// wall-clock changes; it is not saved, so pending confirmations are lost on reload.
    /// </summary>
    private readonly Dictionary<string, long> confirmUntil = new Dictionary<string, long>();

    private InventoryRepairBench inv => (InventoryRepairBench)Inventory;

    public override string InventoryClassName => "lhrepairbench";

    protected override InventoryBase CreateInventory(int slots)
    {
        return new InventoryRepairBench(slots, null, null) { Be = this };
    }

    protected override int SlotsFor(Block block) => 1;

    public event Action ConfigSynced;

    public ItemSlot Slot => inv[0];

    /// <summary>
    /// Falls back to 0 while Api or the calendar is not yet available.
    /// </summary>
    public double NowDays => Api?.World?.Calendar?.TotalDays ?? 0d;

    /// <summary>
    /// At least 0.05 days, so a zero or negative configured value cannot end a cycle instantly; a
    /// null Cfg means 90 days.
    /// </summary>
    public double Duration => Math.Max(0.05, Cfg?.Days ?? 90d);

    public double EndDays => StartDays + Duration;

    /// <summary>
    /// With StartDays 10 and Duration 90, day 95 gives 5 and day 101 gives 0, never a negative
    /// value.
    /// </summary>
    public double LeftDays => Math.Max(0d, EndDays - NowDays);

    /// <summary>
    /// Turns false as soon as the end day is reached, even before Settle clears Running.
    /// </summary>
    public bool Locked => Running && NowDays < EndDays;

    protected override void OnTick(float dt)
    {
        base.OnTick(dt);
        // Errors are logged rather than thrown, so one bad stack does not break this block's
        // ticking.
        try
        {
            Settle();
        }
        catch (Exception ex)
        {
            Api.Logger.Error("[lorrivel] станция починки {0}: {1}", Pos, ex);
        }
    }

    /// <summary>
    /// Can be called repeatedly: once Running is cleared, a later call changes nothing unless the
    /// slot empties.
    /// </summary>
    public void Settle()
    {
        bool changed = false;
        // A finished repair whose tool was removed stops being reported as ready.
        if (Done && Slot.Empty)
        {
            Done = false;
            changed = true;
        }
        // Running is cleared whatever the outcome, so each cycle repairs at most once; an empty
        // slot or an already repaired tool just ends it with Done false.
        if (Running && NowDays >= EndDays)
        {
            bool repaired = false;
            if (!Slot.Empty)
            {
                repaired = DoRepair(Slot.Itemstack);
            }
            Running = false;
            Done = repaired;
            changed = true;
            if (repaired && Cfg.Sound)
            {
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16f, 0.7f);
            }
        }
        if (changed)
        {
            // Syncs the new state to clients without asking them to redraw the block.
            MarkDirty(false);
        }
    }

    /// <summary>
    /// Stacks with max durability 0 or 1 are never repairable. The share is ToPercent clamped to
    /// 1..100 (100 with no config), and the target is kept between 1 and max. For max 250 at 60%,
    /// the target is 150, so a tool at 149 qualifies and one at 150 does not. Math.Round rounds
    /// halves to even: max 5 at 50% gives 2.
    /// </summary>
    public static bool CanRepair(ItemStack st, RepairConfig cfg, out int cur, out int target)
    {
        cur = 0;
        target = 0;
        if (st?.Collectible == null)
        {
            return false;
        }
        int max = st.Collectible.GetMaxDurability(st);
        if (max <= 1)
        {
            return false;
        }
        cur = st.Collectible.GetRemainingDurability(st);
        int percent = Math.Clamp(cfg != null ? cfg.ToPercent : 100, 1, 100);
        target = Math.Max(1, Math.Min(max, (int)Math.Round(max * percent / 100d)));
        return cur < target;
    }

    /// <summary>
    /// Rechecks against the current config, so durability is only ever raised to the target, never
    /// lowered.
    /// </summary>
    private bool DoRepair(ItemStack st)
    {
        if (!CanRepair(st, Cfg, out _, out int target))
        {
            return false;
        }
        st.Collectible.SetDurability(st, target);
        Slot.MarkDirty();
        MarkDirty(false);
        return true;
    }

    public void StartCycle(IPlayer by)
    {
        // Closes a finished cycle first, so its repair and Done flag are settled before StartDays
        // is overwritten.
        Settle();
        if (Locked)
        {
            Tell(by, "lorrivel:repair-busy", RepairFmt.Days(LeftDays, 24d));
            return;
        }
        if (Slot.Empty)
        {
            Tell(by, "lorrivel:repair-nothing");
            return;
        }
        if (!CanRepair(Slot.Itemstack, Cfg, out _, out _))
        {
            Tell(by, "lorrivel:repair-nofix");
            return;
        }
        Running = true;
        Done = false;
        StartDays = NowDays;
        if (Cfg.Sound)
        {
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16f, 0.6f);
        }
        MarkDirty(true);
        Tell(by, "lorrivel:repair-started", RepairFmt.Days(Duration, 24d));
    }

    /// <summary>
    /// The first call for a player arms a 20,000 ms window, warns and returns false; a call inside
    /// that window consumes it and returns true. It always returns false on the client or with no
    /// player.
    /// </summary>
    public bool ConfirmEarlyTake(IPlayer p)
    {
        if (p == null)
        {
            return false;
        }
        if (Api?.Side == EnumAppSide.Client)
        {
            return false;
        }
        string key = p.PlayerUID ?? p.PlayerName ?? "";
        long now = Environment.TickCount64;
        if (confirmUntil.TryGetValue(key, out long until) && now < until)
        {
            confirmUntil.Remove(key);
            return true;
        }
        confirmUntil[key] = now + 20000L;
        Tell(p, "lorrivel:repair-take-warn", RepairFmt.Days(LeftDays, 24d));
        return false;
    }

    /// <summary>
    /// The cycle keeps running with the slot empty; when it ends, Settle finds nothing to repair
    /// and leaves Done false.
    /// </summary>
    public void AfterEarlyTake(IPlayer p)
    {
        MarkDirty(true);
        Tell(p, "lorrivel:repair-take-done", RepairFmt.Days(LeftDays, 24d));
    }

    /// <summary>
    /// Clears the slot before handing the stack out, so the item is never in both places. If the
    /// player cannot take it, it drops just above the block. Running is left as it is, which is why
    /// the message depends on Locked.
    /// </summary>
    public void TakeBack(IPlayer p)
    {
        ItemStack stack = Slot.Itemstack;
        if (stack == null)
        {
            return;
        }
        Slot.Itemstack = null;
        Slot.MarkDirty();
        if (p?.InventoryManager == null || !p.InventoryManager.TryGiveItemstack(stack, false))
        {
            Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 1.1, 0.5), null);
        }
        Done = false;
        MarkDirty(true);
        Tell(p, Locked ? "lorrivel:repair-take-done" : "lorrivel:repair-taken", RepairFmt.Days(LeftDays, 24d));
    }

    /// <summary>
    /// Sends both an on-screen notice and a chat line; each is guarded on its own so one failing
    /// does not stop the other. Nothing is sent when the player is null.
    /// </summary>
    private void Tell(IPlayer p, string key, params object[] args)
    {
        if (p == null)
        {
            return;
        }
        string text = RepairFmt.L(p, key, args);
        try
        {
            LHNotice.SendText(p as IServerPlayer, "lhrepair", text, null);
        }
        catch (Exception)
        {
        }
        try
        {
            if (p is IServerPlayer sp)
            {
                sp.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification, null);
            }
        }
        catch (Exception)
        {
        }
    }

    public string CfgForItem()
    {
        return Cfg.Copy().ToJson();
    }

    /// <summary>
    /// Reached only after the admin check; the incoming config is sanitized before it replaces the
    /// live one, then it is audited and synced with a redraw.
    /// </summary>
    private void ApplyConfig(IPlayer by, RepairConfig nw)
    {
        nw.Sanitize();
        Cfg = nw;
        Api.Logger.Audit("{0} настроил станцию починки {1}: срок {2} игр. дней, до {3}%", by?.PlayerName, Pos, nw.Days, nw.ToPercent);
        MarkDirty(true);
    }

    /// <summary>
    /// Within 8 blocks of the block centre, compared as a squared distance against 64.
    /// </summary>
    private bool Near(IPlayer p)
    {
        EntityPlayer entity = p?.Entity;
        return entity != null && entity.Pos.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5) <= 64f;
    }

    public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
        if (packetid == PacketStart)
        {
            if (Near(player) && RepairBenchSystem.CanUse(player, Cfg))
            {
                StartCycle(player);
            }
            return;
        }
        if (packetid == PacketTake)
        {
            if (Near(player) && RepairBenchSystem.CanUse(player, Cfg))
            {
                TakeBack(player);
            }
            return;
        }
        if (packetid == PacketSave)
        {
            if (!RepairBenchSystem.IsAdmin(player))
            {
                return;
            }
            // Missing data or JSON that does not parse gives a null config, which is ignored.
            RepairConfig cfg = RepairConfig.FromJson(data == null ? null : Encoding.UTF8.GetString(data));
            if (cfg != null)
            {
                ApplyConfig(player, cfg);
            }
            return;
        }
        // Ids up to Open, meaning the base inventory actions and opening, also need bench access;
        // higher ids such as Close always pass, so any player can close.
        if (packetid <= (int)EnumBlockEntityPacketId.Open)
        {
            if (!RepairBenchSystem.CanUse(player, Cfg))
            {
                return;
            }
        }
        base.OnReceivedClientPacket(player, packetid, data);
        if (Api is ICoreServerAPI)
        {
            // Sounds play only for the first player to open and the last to close.
            if (packetid == (int)EnumBlockEntityPacketId.Open && inv.openedByPlayerGUIds.Count == 1)
            {
                Api.World.PlaySoundAt(new AssetLocation("game", "sounds/block/chestopen"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, player, true, 32f, 1f);
            }
            if (packetid == (int)EnumBlockEntityPacketId.Close && inv.openedByPlayerGUIds.Count == 0)
            {
                Api.World.PlaySoundAt(new AssetLocation("game", "sounds/block/chestclose"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, player, true, 32f, 1f);
            }
        }
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        // With DropOnBreak off, the slots are emptied before the base break handling, so no item
        // drops.
        if (Api?.Side == EnumAppSide.Server && !Cfg.DropOnBreak)
        {
            for (int i = 0; i < inv.Count; i++)
            {
                inv[i].Itemstack = null;
            }
        }
        CloseDialogs();
        base.OnBlockBroken(byPlayer);
    }

    public override void OnBlockUnloaded()
    {
        CloseDialogs();
        base.OnBlockUnloaded();
    }

    public override void OnBlockRemoved()
    {
        CloseDialogs();
        base.OnBlockRemoved();
    }

    /// <summary>
    /// On the server, the config the placed item carries (stamped by GetDrops or OnPickBlock)
    /// replaces the defaults; FromJson sanitizes it.
    /// </summary>
    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        if (Api?.Side != EnumAppSide.Server) return;
        RepairConfig cfg = RepairConfig.FromJson(byItemStack?.Attributes?.GetString(AttrCfg, null));
        if (cfg != null)
        {
            Cfg = cfg;
            MarkDirty(true);
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString(AttrCfg, Cfg.ToJson());
        tree.SetInt("lhreprun", Running ? 1 : 0);
        tree.SetDouble("lhrepstart", StartDays);
        tree.SetInt("lhrepdone", Done ? 1 : 0);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        // A missing or unreadable config keeps the current one instead of resetting it.
        RepairConfig cfg = RepairConfig.FromJson(tree.GetString(AttrCfg, null));
        if (cfg != null)
        {
            Cfg = cfg;
        }
        Running = tree.GetInt("lhreprun", 0) != 0;
        StartDays = tree.GetDouble("lhrepstart", 0d);
        Done = tree.GetInt("lhrepdone", 0) != 0;
        // Base state loads after the bench fields, so ConfigSynced listeners see slot and timer
        // together.
        base.FromTreeAttributes(tree, worldForResolving);
        if (Api?.Side == EnumAppSide.Client)
        {
            ConfigSynced?.Invoke();
        }
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        // Order matters: a running timer wins over ready, ready needs a tool still present, and
        // idle means a tool without a running or finished cycle.
        if (Locked)
        {
            // The time left shows only to admins or with "show timer" on; otherwise "—" stands in.
            dsc.AppendLine(Lang.Get("lorrivel:repair-info-working", RepairBenchSystem.IsAdmin(forPlayer) || Cfg.ShowTimer ? RepairFmt.Days(LeftDays, 24d) : "—"));
        }
        else if (Done && !Slot.Empty)
        {
            dsc.AppendLine(Lang.Get("lorrivel:repair-info-ready"));
        }
        else if (Slot.Empty)
        {
            dsc.AppendLine(Lang.Get("lorrivel:repair-info-empty"));
        }
        else
        {
            dsc.AppendLine(Lang.Get("lorrivel:repair-info-idle", RepairFmt.Days(Duration, 24d)));
        }
        if (RepairBenchSystem.IsAdmin(forPlayer))
        {
            dsc.AppendLine(Lang.Get("lorrivel:repair-info-admin", RepairFmt.Days(Duration, 24d), Cfg.ToPercent, Lang.Get("lorrivel:repair-access-" + Cfg.Access.ToString())));
        }
    }

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        // Dialogs exist only on the client; the server just reports the click as handled.
        if (Api.Side != EnumAppSide.Client)
        {
            return true;
        }
        ICoreClientAPI capi = (ICoreClientAPI)Api;
        // An admin who is sneaking gets the setup dialog instead of the bench dialog.
        if (RepairBenchSystem.IsAdmin(byPlayer) && byPlayer.Entity.Controls.ShiftKey)
        {
            OpenSetup();
            return true;
        }
        if (!RepairBenchSystem.CanUse(byPlayer, Cfg))
        {
            LHNotice.Show(capi, "lhrepair-denied", Lang.Get("lorrivel:repair-denied"), null);
            return true;
        }
        // A second right-click while the dialog is open closes it.
        if (dlg != null)
        {
            dlg.TryClose();
            return true;
        }
        GuiDialogRepairBench d = new GuiDialogRepairBench(this, capi);
        if (d.IsDuplicate)
        {
            return true;
        }
        dlg = d;
        // Cleared only if no newer dialog has replaced this one, so a late close event cannot
        // forget a newer dialog.
        d.OnClosed += () =>
        {
            if (dlg == d)
            {
                dlg = null;
            }
        };
        d.TryOpen();
        // Both open packets are sent, so the server tracks the opener for access checks and the
        // open sound.
        capi.Network.SendPacketClient(Inventory.Open(byPlayer));
        capi.Network.SendBlockEntityPacket(Pos, (int)EnumBlockEntityPacketId.Open, null);
        return true;
    }

    public void OpenSetup()
    {
        if (Api is not ICoreClientAPI capi)
        {
            return;
        }
        if (setupDlg != null && setupDlg.IsOpened())
        {
            setupDlg.Focus();
            return;
        }
        // Only one of the two dialogs is shown at a time.
        dlg?.TryClose();
        GuiDialogRepairBenchSetup d = new GuiDialogRepairBenchSetup(this, capi);
        setupDlg = d;
        d.OnClosed += () =>
        {
            if (setupDlg == d)
            {
                setupDlg = null;
            }
        };
        d.TryOpen();
    }

    private void CloseDialogs()
    {
        // Dialog fields are only ever set on the client.
        if (Api?.Side != EnumAppSide.Client)
        {
            return;
        }
        dlg?.TryClose();
        setupDlg?.TryClose();
    }

    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        // The server can force the bench dialog closed.
        if (packetid == (int)EnumBlockEntityPacketId.Close)
        {
            dlg?.TryClose();
        }
        base.OnReceivedServerPacket(packetid, data);
    }
}
