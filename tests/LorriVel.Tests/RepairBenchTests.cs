// The repair bench through the stand-in game: placing, opening, repairs, taking back, setup, hover info, copies.
using System.Text;
using System.Text.RegularExpressions;
using LorriVel.RepairBench;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class RepairBenchTests
{
    /// <summary>
    /// Send and, by default, Be both address this one bench position.
    /// </summary>
    static readonly BlockPos At = new(3, 1, 3);

    /// <summary>boss (admin) placed a bench at 3 1 3; guest opened it and put a worn copper pickaxe (40 of 250) in.</summary>
    static Play Bench(RepairConfig cfg = null)
    {
        var p = new Play();
        // The last join would leave guest acting, so boss is switched in first; as an admin he may
        // place the bench under the default admin-only rule.
        p.Run("join boss admin", "join guest", "as boss", "give lorrivel:repairbench", "place lorrivel:repairbench 3 1 3");
        // The setup is saved by boss before the tool goes in, so the bench starts from it; with no
        // config the defaults of 90 days and 100 % stay.
        if (cfg != null) Send(p, "boss", BERepairBench.PacketSave, cfg.ToJson());
        // The tool is given at durability 40, and the two slot commands carry it into the bench,
        // which later dumps it as slot 0.
        p.Run("as guest", "give game:pickaxe-copper 1 durability=40", "use 3 1 3", "slot 2", "slot 1");
        return p;
    }

    /// <summary>
    /// Sends a raw block-entity packet from the named client, with the text as UTF-8 bytes or no
    /// payload when text is null, so tests reach the server's checks without the dialog.
    /// </summary>
    static void Send(Play p, string who, int id, string text = null)
        => p.Game.Clients[who].Net.SendBlockEntityPacket(At, id, text == null ? null : Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Reads the server's block entity rather than a client copy, so assertions see what the server
    /// holds.
    /// </summary>
    static BERepairBench Be(Play p, BlockPos at = null) => (BERepairBench)p.Game.Server.HWorld.GetBlockEntity(at ?? At);
    /// <summary>
    /// A fresh single item of the code; the repair tests treat a fresh pickaxe as undamaged.
    /// </summary>
    static ItemStack Stack(Play p, string code) => new(p.Game.Server.Collectible(code), 1);

    // ---- jobs ----

    [Fact]
    public void PlaceBench_AdminOnlyByDefault()
    {
        var p = new Play();
        // The last join leaves guest acting, so this placement is the non-admin one and is
        // refused.
        var o = p.Run("join boss admin", "join guest", "give lorrivel:repairbench", "place lorrivel:repairbench 3 1 3", "chat");
        Assert.Contains("place refused: lhrepair-admin", o);
        Assert.Contains("error: Only an administrator may place or break this repair bench", o);
        o = p.Run("as boss", "give lorrivel:repairbench", "place lorrivel:repairbench 3 1 3", "be 3 1 3");
        // A new bench carries the default setup: 90 days, up to 100 %, access 0 (everyone) and
        // admin-only placing.
        Assert.Contains("\"Days\":90.0,\"ToPercent\":100,\"Access\":0,\"AdminOnlyPlace\":true", o);
        // Placing also registers the lhrepair privilege, which access level 1 checks.
        Assert.Contains("lhrepair", p.Game.Server.PrivilegeList.Keys);
    }

    [Fact]
    public void OpenAndPutTool_DeniedAtAccessTwo()
    {
        var p = Bench();
        Assert.Contains("0 = 1 game:pickaxe-copper {durability=40}", p.Run("be 3 1 3"));
        Assert.Contains("Ready: a repair takes 90 days", p.Run("gui"));
        // Access 2 shuts guest out, so reopening shows no dialog and a denial notice instead.
        Send(p, "boss", BERepairBench.PacketSave, new RepairConfig { Access = 2 }.ToJson());
        var o = p.Run("close", "use 3 1 3", "gui", "chat");
        Assert.Contains("(no dialogs)", o);
        Assert.Contains("notice lhrepair-denied: You may not use this bench", o);
    }

    [Fact]
    public void StartRepair_LocksSlot_MistakesAnswered()
    {
        var p = Bench();
        // Starting plays the latch sound, sets the running flag and stores the start.
        var o = p.Run("click \"Repair\"", "chat", "be 3 1 3");
        Assert.Contains("sound game:sounds/effect/latch", o);
        Assert.Contains("notice lhrepair: Repair started, it takes 90 days", o);
        Assert.Contains("lhreprun = 1", o);
        Assert.Contains("lhrepstart = 0.5", o);
        // While running, the slot refuses any other stack, so the tool cannot be swapped
        // mid-repair.
        Assert.False(Be(p).Slot.CanHold(new DummySlot(Stack(p, "game:firewood"))));
        Assert.Contains("why \"Already repairing, 90 days left\" (off)", p.Run("gui"));
        // A second start packet is answered busy rather than restarting the job.
        Send(p, "guest", BERepairBench.PacketStart);
        Assert.Contains("The bench is busy: 90 days left", p.Run("chat"));

        var q = Bench();
        // q takes the tool back out before starting, leaving its slot empty.
        q.Run("slot 1", "slot 2");
        Assert.Contains("why \"Put a tool in first\" (off)", q.Run("gui"));
        Send(q, "guest", BERepairBench.PacketStart);
        Assert.Contains("There is nothing to repair", q.Run("chat"));
        // A stack with no durability and a pickaxe at full durability get the same refusal.
        foreach (var code in new[] { "game:firewood", "game:pickaxe-copper" })
        {
            // The slot is set directly and marked dirty so clients see the new stack before the
            // start packet.
            Be(q).Slot.Itemstack = Stack(q, code);
            Be(q).MarkDirty();
            Send(q, "guest", BERepairBench.PacketStart);
            Assert.Contains("This cannot be repaired here", q.Run("chat"));
        }
        Assert.Contains("why \"This cannot be repaired\" (off)", q.Run("gui"));
    }

    [Fact]
    public void RepairCompletes_ToolTakenOut_EarlyTakeRepairsNothing()
    {
        var p = Bench();
        p.Run("click \"Repair\"", "be 3 1 3");
        // The 91 days run past the 90-day repair; this output holds one latch, the completion
        // sound, since the start sound was printed by the earlier Run.
        var o = p.Run("days 91", "be 3 1 3", "info 3 1 3");
        Assert.Single(Regex.Matches(o, "sound game:sounds/effect/latch"));
        // Durability returns to the copper pickaxe's full 250 at ToPercent 100.
        Assert.Contains("durability=250", o);
        Assert.Contains("lhreprun = 0", o);
        Assert.Contains("lhrepdone = 1", o);
        Assert.Contains("Repaired, ready to take", o);
        // Once done, further days play no more sound.
        Assert.DoesNotContain("latch", p.Run("days 1"));
        p.Run("slot 1");
        Assert.Contains("mouse 0: 1 game:pickaxe-copper {durability=250}", p.Run("inv"));

        var q = Bench();
        // Two slot clicks (warn, then confirm) take the tool out early, so the later 91 days
        // repair nothing: it stays at 40 and Done stays 0.
        q.Run("click \"Repair\"", "slot 1", "slot 1", "days 91");
        Assert.Contains("mouse 0: 1 game:pickaxe-copper {durability=40}", q.Run("inv"));
        Assert.Contains("lhrepdone = 0", q.Run("be 3 1 3"));
    }

    [Fact]
    public void TakeBackEarly_HoldOrConfirmedSlotClick()
    {
        var p = Bench();
        // Holding the take control returns the tool at once, without the click-twice confirmation;
        // it lands in the hotbar still at 40.
        var o = p.Run("click \"Repair\"", "hold 2", "inv", "chat", "be 3 1 3");
        Assert.Contains("hotbar 0: 1 game:pickaxe-copper {durability=40}", o);
        Assert.Contains("Tool taken back early", o);
        Assert.Contains("lhreprun = 1", o);

        var q = Bench();
        // A plain slot click during a repair only warns; nothing reaches the mouse until the
        // second click.
        o = q.Run("click \"Repair\"", "slot 1", "chat", "inv");
        Assert.Contains("click again to take it", o);
        Assert.DoesNotContain("mouse 0:", o);
        o = q.Run("slot 1", "chat", "inv");
        Assert.Contains("Tool taken back early", o);
        Assert.Contains("mouse 0: 1 game:pickaxe-copper", o);
    }

    [Fact]
    public void ConfirmEarlyTake_WindowOfTwentySeconds()
    {
        var p = Bench();
        p.Run("click \"Repair\"", "slot 1", "chat");
        // the 20 s window has passed: a second click only warns again
        var until = (Dictionary<string, long>)typeof(BERepairBench).GetField("confirmUntil", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Be(p));
        until["guest"] = Environment.TickCount64 - 1;
        // With the window expired, the click warns again and the tool stays in the bench.
        Assert.Contains("click again to take it", p.Run("slot 1", "chat"));
        Assert.False(Be(p).Slot.Empty);
        // a player who never clicked is warned first, even when another one is inside his window
        var boss = p.Game.Server.Players["boss"];
        // The window is per player: boss's first call warns (false) and only his second confirms
        // (true), whatever guest's entry holds.
        Assert.False(Be(p).ConfirmEarlyTake(boss));
        Assert.True(Be(p).ConfirmEarlyTake(boss));
    }

    [Fact]
    public void SetupBench_SaveRevert_GuestSaveDropped()
    {
        var p = Bench();
        // Shift-use by an admin opens the setup view; Revert is off while nothing differs from the
        // saved setup.
        var o = p.Run("as boss", "use 3 1 3 shift", "gui");
        Assert.Contains("Plate \"Revert\" why \"Nothing has changed\" (off)", o);
        // Field 2 at 0 days is lifted to the 0.05-day minimum on save, and the access step moves
        // from everyone to level 1.
        o = p.Run("type 1 My bench", "type 2 0", "click \"100% ›\"", "click \"‹ 100%\"", "click \"everyone ›\"", "click \"Show timer to everyone\"", "gui");
        Assert.Contains("Unsaved changes", o);
        o = p.Run("click \"Save\"", "gui", "be 3 1 3");
        Assert.Contains("Text \"Saved\"", o);
        // The saved JSON shows the whole setup; after the two percent clicks ToPercent stands at
        // 95.
        Assert.Contains("{\"Name\":\"My bench\",\"Days\":0.05,\"ToPercent\":95,\"Access\":1,\"AdminOnlyPlace\":true,\"Sound\":true,\"Hoppers\":false,\"DropOnBreak\":true,\"ShowTimer\":false}", o);
        // Revert drops the unsaved name and reloads the saved one.
        p.Run("type 1 Other", "click \"Revert\"");
        Assert.Contains("TextField \"My bench\"", p.Run("gui"));
        // A save packet from a non-admin is dropped, so the name stays.
        Send(p, "guest", BERepairBench.PacketSave, new RepairConfig().ToJson());
        Assert.Equal("My bench", Be(p).Cfg.Name);
    }

    [Fact]
    public void HoverInfoAndTooltips_ShowTimerOffHidesTimeFromGuest()
    {
        // ShowTimer off hides times from non-admins, while the idle line still names the 90 days.
        var p = Bench(new RepairConfig { Name = "Smithy", ShowTimer = false });
        var o = p.Run("info 3 1 3");
        Assert.Contains("Smithy", o);
        Assert.Contains("Ready to repair, takes 90 days", o);
        Assert.Contains("help: Open [Right]", o);
        Assert.DoesNotContain("Setup:", o);
        o = p.Run("click \"Repair\"", "info 3 1 3", "gui");
        // During a repair guest sees dashes in place of each time; boss, as an admin, still sees
        // real values and the setup line.
        Assert.Contains("Repairing, — left", o);
        Assert.Contains("Repairing: — of —, — left", o);
        o = p.Run("close", "as boss", "info 3 1 3", "use 3 1 3", "gui");
        Assert.Contains("Repairing, 90 days left", o);
        Assert.Contains("Setup: 90 days, up to 100 %, access: everyone", o);
        Assert.Contains("help: Set up [Right+shift]", o);
        Assert.Contains("Repairing: 1 minutes of 90 days, 90 days left", o);
        // pick then iteminfo shows the block item's tooltip, which describes the setup the bench
        // carries.
        o = p.Run("close", "pick 3 1 3", "iteminfo");
        Assert.Contains("Access: everyone", o);
        Assert.Contains("Repair takes 90 days", o);
        Assert.Contains("Carries setup: Smithy", o);
    }

    [Fact]
    public void BreakAndCopy_KeepsConfig_GuestCannotBreak()
    {
        // Days 5 and Hoppers on are set so the copy can be checked after breaking and placing
        // again.
        var p = Bench(new RepairConfig { Days = 5, Hoppers = true });
        var o = p.Run("break 3 1 3");
        Assert.Contains("no progress", o);
        // Creative mode does not get round the admin-only breaking rule.
        o = p.Run("join rick creative", "break 3 1 3", "chat");
        Assert.Contains("break lorrivel:repairbench: refused", o);
        Assert.Contains("Only an administrator may place or break this repair bench", o);
        // boss breaks the bench: it drops as an item carrying its setup under lhrepcfg, and the
        // held tool drops beside it.
        o = p.Run("as boss", "select 3", "pick 3 1 3", "break 3 1 3", "ground");
        Assert.Contains("ground 1 lorrivel:repairbench {lhrepcfg={\"Name\":\"\",\"Days\":5.0,", o);
        Assert.Contains("ground 1 game:pickaxe-copper", o);
        // Placing that item elsewhere restores the carried setup in the new bench.
        p.Run("place lorrivel:repairbench 6 1 3");
        Assert.Equal(5, Be(p, new BlockPos(6, 1, 3)).Cfg.Days);
        Assert.True(Be(p, new BlockPos(6, 1, 3)).Cfg.Hoppers);
    }

    // ---- rules ----

    [Fact]
    public void CanRepair_TargetShare()
    {
        var p = new Play();
        var st = Stack(p, "game:pickaxe-copper");
        // At 60 % of 250 the target is 150; durability 149 is below it and repairs up to 150,
        // while 150 already meets it and is refused.
        var cfg = new RepairConfig { ToPercent = 60 };
        st.Attributes.SetInt("durability", 149);
        Assert.True(BERepairBench.CanRepair(st, cfg, out _, out int target));
        Assert.Equal(150, target);
        st.Attributes.SetInt("durability", 150);
        Assert.False(BERepairBench.CanRepair(st, cfg, out _, out _));
        // An item without durability is refused.
        Assert.False(BERepairBench.CanRepair(Stack(p, "game:firewood"), cfg, out _, out _));
    }

    [Fact]
    public void Config_SanitizeFromJson_CanUse_Fmt()
    {
        // Unparsable JSON yields null rather than a default setup.
        Assert.Null(RepairConfig.FromJson("junk{"));
        // Out-of-range values are clamped, not rejected: Days 0 becomes 0.05, Access 7 becomes 2,
        // a 70-letter name is cut to 60, and Access -3 becomes 0.
        var c = RepairConfig.FromJson("{\"Days\":0,\"Access\":7,\"Name\":\"" + new string('n', 70) + "\"}");
        Assert.Equal(0.05, c.Days);
        Assert.Equal(2, c.Access);
        Assert.Equal(60, c.Name.Length);
        Assert.Equal(0, RepairConfig.FromJson("{\"Access\":-3}").Access);

        var p = new Play();
        // smith holds lhrepair, guest holds nothing and boss is an admin.
        p.Run("join boss admin", "join guest", "join smith", "/player smith privilege grant lhrepair");
        var (boss, guest, smith) = (p.Game.Server.Players["boss"], p.Game.Server.Players["guest"], p.Game.Server.Players["smith"]);
        // Each tuple is access level, guest's result and smith's result: 0 lets all in, 1 needs
        // lhrepair, 2 only admins.
        foreach (var (access, g, s) in new[] { (0, true, true), (1, false, true), (2, false, false) })
        {
            var cfg = new RepairConfig { Access = access };
            Assert.True(RepairBenchSystem.CanUse(boss, cfg));
            Assert.Equal(g, RepairBenchSystem.CanUse(guest, cfg));
            Assert.Equal(s, RepairBenchSystem.CanUse(smith, cfg));
        }

        // Day counts: 12.34 shows as whole days while 2.34 keeps one decimal; below a day the text
        // switches to hours or minutes, so 0.25 is 6 hours and 0.01, which is 14.4 minutes, reads
        // as 15.
        Assert.Equal("12 days", RepairFmt.Days(12.34));
        Assert.Equal("2.3 days", RepairFmt.Days(2.34));
        Assert.Equal("6 hours", RepairFmt.Days(0.25));
        Assert.Equal("15 minutes", RepairFmt.Days(0.01));
    }

    [Fact]
    public void SettleAndStartCycle()
    {
        // A one-day repair is passed by two days, so Done is set and Running cleared.
        var p = Bench(new RepairConfig { Days = 1 });
        var be = Be(p);
        p.Run("click \"Repair\"", "days 2");
        Assert.True(be.Done);
        Assert.False(be.Running);
        // Settle keeps Done while the repaired tool still sits in the slot.
        be.Settle();
        Assert.True(be.Done);
        Assert.Equal(250, be.Slot.Itemstack.Collectible.GetRemainingDurability(be.Slot.Itemstack));
        p.Run("slot 1", "slot 2");
        // Once the tool is taken out, Settle clears Done, readying the bench for a new job.
        be.Settle();
        Assert.False(be.Done);
        // a start while locked answers busy and keeps the start day
        p.Run("slot 2", "slot 1");
        // Durability is lowered by hand so the start has something to repair.
        be.Slot.Itemstack.Attributes.SetInt("durability", 10);
        Send(p, "guest", BERepairBench.PacketStart);
        // The start day is captured to show that the busy start leaves it alone.
        double start = be.StartDays;
        p.Run("tick 1", "chat");
        Send(p, "guest", BERepairBench.PacketStart);
        Assert.Contains("busy", p.Run("chat"));
        Assert.Equal(start, be.StartDays);
    }

    [Fact]
    public void HoppersOnlyWithHoppers_ExplosionsDoNothing()
    {
        var p = Bench();
        var inv = (InventoryRepairBench)Be(p).Inventory;
        var src = new DummySlot(Stack(p, "game:pickaxe-copper"));
        // With Hoppers off, neither pulling nor pushing finds a slot.
        Assert.Null(inv.GetAutoPullFromSlot(BlockFacing.DOWN));
        Assert.Null(inv.GetAutoPushIntoSlot(BlockFacing.UP, src));
        Send(p, "boss", BERepairBench.PacketSave, new RepairConfig { Hoppers = true }.ToJson());
        // Saved with Hoppers on, pulling from below hands out the bench slot.
        Assert.Same(inv[0], inv.GetAutoPullFromSlot(BlockFacing.DOWN));

        var world = p.Game.Server.HWorld;
        var block = world.GetBlock(At);
        // A rock blast leaves both the block and its tool in place.
        block.OnBlockExploded(world, At, At, EnumBlastType.RockBlast, null);
        Assert.Same(block, world.GetBlock(At));
        Assert.False(Be(p).Slot.Empty);
    }
}
