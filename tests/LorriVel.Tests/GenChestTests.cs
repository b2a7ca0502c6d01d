// The generator chest through the stand-in game: placing, opening, setup, rules, runs, hover info, copies, reload.
using System.Text;
using System.Text.RegularExpressions;
using LorriVel.GenChest;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class GenChestTests
{
    /// <summary>
    /// Every helper here targets this position: Chest places the chest there, Be reads it by
    /// default and Send always addresses it, so the second chest in BreakAndCopy needs its packets
    /// built directly.
    /// </summary>
    static readonly BlockPos At = new(5, 1, 5);

    /// <summary>boss (admin) and guest online, boss has placed a chest at 5 1 5; an optional config is saved to it.</summary>
    static Play Chest(GenConfig cfg = null)
    {
        var p = new Play();
        // Commands run as the last player joined until an as step, so as boss is what lets the
        // placement pass the admin check that refuses the guest in PlaceChest_AdminOnly.
        p.Run("join boss admin", "join guest", "as boss", "give lorrivel:genchest-north", "place lorrivel:genchest-north 5 1 5");
        // The config reaches the chest through the save packet from boss, the same path the setup
        // dialog uses, rather than being written into the block entity.
        if (cfg != null) Send(p, "boss", BEGenChest.PacketSave, cfg.ToJson());
        return p;
    }

    /// <summary>A block-entity packet from that player's client, as the dialogs send it.</summary>
    static void Send(Play p, string who, int id, string text) => p.Game.Clients[who].Net.SendBlockEntityPacket(At, id, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// With at null it falls back to At; the direct cast throws if another kind of block entity
    /// stands there.
    /// </summary>
    static BEGenChest Be(Play p, BlockPos at = null) => (BEGenChest)p.Game.Server.HWorld.GetBlockEntity(at ?? At);
    static ItemStack Stack(Play p, string code, int n) => new(p.Game.Server.Collectible(code), n);
    /// <summary>
    /// Min equals Max, so a run deals exactly min items, and Id 1 is the text the tests send with
    /// PacketRunNow to run this rule.
    /// </summary>
    static GenRule Rule(string code = "game:firewood", int min = 1) => new() { Id = 1, Time = GenTime.GameEvery, Items = { new GenEntry { Code = code, Min = min, Max = min } } };
    /// <summary>
    /// Rules keep the order given, so the first argument is Rules[0].
    /// </summary>
    static GenConfig Cfg(params GenRule[] rules) { var c = new GenConfig(); c.Rules.AddRange(rules); return c; }

    // ---- jobs ----

    [Fact]
    public void PlaceChest_AdminOnly()
    {
        var p = new Play();
        var o = p.Run("join boss admin", "join guest", "give lorrivel:genchest-north", "place lorrivel:genchest-north 5 1 5", "chat");
        // No as step follows the joins, so the guest is acting and placing is refused with the
        // admin notice.
        Assert.Contains("place refused: lhgenchest-admin", o);
        Assert.Contains("error: Only an administrator may place or break a generator chest", o);
        o = p.Run("as boss", "give lorrivel:genchest-north", "place lorrivel:genchest-north 5 1 5", "be 5 1 5");
        Assert.Contains("placed lorrivel:genchest-north", o);
        // A fresh chest saves with 27 slots and no rules.
        Assert.Contains("\"Slots\":27", o);
        Assert.Contains("\"Rules\":[]", o);
        Assert.Contains("lhgenchest", p.Game.Server.PrivilegeList.Keys);
    }

    [Fact]
    public void OpenTakePut_TakeOnlyAndAdminOnlyOpen()
    {
        var p = Chest(Cfg(Rule()));
        // A game day passes before the guest opens the chest; without catch-up the missed runs
        // count as one, so slot 0 holds a single firewood.
        p.Run("days 1", "as guest");
        var o = p.Run("use 5 1 5", "gui");
        Assert.Contains("sound game:sounds/block/chestopen", o);
        Assert.Contains("Take only", o);
        // With the 27 chest slots listed first, dialog slot 1 is chest slot 0 and slot 28 is
        // hotbar 0, as the inv check shows.
        p.Run("slot 1", "slot 28");
        Assert.True(Be(p).Inventory[0].Empty);
        Assert.Contains("hotbar 0: 1 game:firewood", p.Run("inv"));
        // a put into a take-only chest changes nothing
        p.Run("slot 28", "slot 1");
        Assert.True(Be(p).Inventory[0].Empty);
        // The refused put leaves the firewood on the mouse rather than losing it.
        Assert.Contains("mouse 0: 1 game:firewood", p.Run("inv"));
        Assert.Contains("sound game:sounds/block/chestclose", p.Run("close"));

        // The change is made on a copy and sent as boss, so it takes effect only through the save
        // packet.
        var c = Be(p).Cfg.Copy(); c.AdminOnlyOpen = true;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        // Still acting as guest: with AdminOnlyOpen no dialog opens and a notice is sent instead.
        o = p.Run("use 5 1 5", "gui", "chat");
        Assert.Contains("(no dialogs)", o);
        Assert.Contains("notice lhgenchest-locked: This chest is for administrators only", o);
        // Even after a packet with id 1000 from the guest, no player is listed as having the
        // inventory open.
        Send(p, "guest", 1000, "");
        Assert.Empty(Be(p).Inventory.openedByPlayerGUIds);
    }

    [Fact]
    public void SetupChestTab_SavesShrinksAndCutsName()
    {
        var p = Chest();
        var inv = Be(p).Inventory;
        // Slots 0 to 7 are full, so after shrinking to 9 slots only slot 8 is free for the stacks
        // left in slots 10 and 20.
        for (int i = 0; i < 8; i++) inv[i].Itemstack = Stack(p, "game:plank-oak", 64);
        inv[10].Itemstack = Stack(p, "game:firewood", 5);
        inv[20].Itemstack = Stack(p, "game:plank-pine", 3);
        // Shift-use opens setup; the name gets 70 characters and the two clicks step the size from
        // 27 to 18 to 9.
        p.Run("use 5 1 5 shift", "click \"Chest\"", "type 1 " + new string('n', 70), "click \"‹ 27 slots\"", "click \"‹ 18 slots\"");
        // Nothing is applied until Save, so the dialog flags the pending edits.
        Assert.Contains("Unsaved changes", p.Run("gui"));
        var o = p.Run("click \"Save\"", "gui", "be 5 1 5", "ground");
        Assert.Contains("Text \"Saved\"", o);
        // The saved name is cut to 60 characters.
        Assert.Contains("\"Name\":\"" + new string('n', 60) + "\"", o);
        Assert.Contains("\"Slots\":9", o);
        // The firewood from slot 10 fills free slot 8, which leaves no room, so the pine from slot
        // 20 falls to the ground and both old slots end empty.
        Assert.Contains("8 = 5 game:firewood", o);
        Assert.Contains("ground 3 game:plank-pine", o);
        Assert.True(inv[10].Empty && inv[20].Empty);
    }

    [Fact]
    public void SetupRulesTab_WritesRulesAndShowsMistakes()
    {
        var p = Chest();
        // Hotbar slot 5 is empty, so Add from hand is shown disabled with its reason, and the new
        // rule warns that it has no items.
        var o = p.Run("select 5", "use 5 1 5 shift", "click \"+\"", "gui");
        Assert.Contains("This rule has no items", o);
        Assert.Contains("Plate \"Add from hand\" why \"Your hand is empty\" (off)", o);
        o = p.Run("type 7 game:nosuch", "click \"Add by code\"", "gui");
        Assert.Contains("Unknown item or block", o);
        // Once the unknown entry is removed, Add by code accepts a wildcard code and saves it as
        // typed.
        p.Run("click \"×\"", "type 7 game:plank-*", "click \"Add by code\"");
        // The time button steps through its modes; two clicks reach real daily, where 25:99 gives
        // no valid time.
        o = p.Run("click \"Real time, every ›\"", "click \"Game time, every ›\"", "type 2 25:99", "gui");
        Assert.Contains("No valid time", o);
        // Both 7.15 and 12:00 count as times, 7.15 meaning 7:15 (435 minutes, as in ParseTimes),
        // and Times keeps the text as typed.
        p.Run("type 2 7.15, 12:00", "click \"Save\"");
        var r = Be(p).Cfg.Rules.Single();
        Assert.Equal(GenTime.RealDaily, r.Time);
        Assert.Equal("7.15, 12:00", r.Times);
        Assert.Equal("game:plank-*", r.Items.Single().Code);
    }

    [Fact]
    public void RunNowAndReset_GuestDropped_NothingDealt()
    {
        var p = Chest(Cfg(Rule()));
        // Run now deals one firewood, reports it in chat and raises Runs to 1.
        var o = p.Run("use 5 1 5 shift", "click \"Run now\"", "chat");
        Assert.Contains("Dealt: 1× Firewood", o);
        Assert.Equal(1, Be(p).Cfg.Rules[0].Runs);
        // The same packet from the guest does not run the rule, so Runs stays at 1.
        Send(p, "guest", BEGenChest.PacketRunNow, "1");
        Assert.Equal(1, Be(p).Cfg.Rules[0].Runs);
        p.Run("click \"Reset\"");
        Assert.Equal(0, Be(p).Cfg.Rules[0].Runs);

        // With Chance 0 the only entry is never dealt, yet the run still counts; slot 0 still
        // holds the firewood from the first run, because Reset changed only Runs.
        var c = Be(p).Cfg.Copy(); c.Rules[0].Items[0].Chance = 0;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        Send(p, "boss", BEGenChest.PacketRunNow, "1");
        Assert.Contains("Nothing was dealt", p.Run("chat"));
        Assert.Equal(1, Be(p).Cfg.Rules[0].Runs);
        Assert.Equal(1, Be(p).Inventory[0].StackSize);
    }

    [Fact]
    public void RulesDealOnSchedule_CatchUpCappedByMaxRuns_AnnouncedToAll()
    {
        var p = Chest();
        // The 3 typed into field 4 is the cap the runs below stop at; field 5 takes the announce
        // text with {items} and {chest}, and field 7 the item code.
        p.Run("use 5 1 5 shift", "click \"+\"", "type 5 {items} in {chest}", "type 6 -1", "type 4 3", "type 7 game:firewood",
            "click \"Add by code\"", "click \"Real time, every ›\"", "click \"Catch up missed runs\"", "click \"Save\"", "close");
        // A whole day of missed real-time runs is caught up in one pass and stops at 3 runs
        // because of the cap.
        var o = p.Run("days 1");
        // The three deals in that one pass play the latch sound only once.
        Assert.Single(Regex.Matches(o, "sound game:sounds/effect/latch"));
        Assert.Equal(3, Be(p).Inventory[0].StackSize);
        Assert.Equal(3, Be(p).Cfg.Rules[0].Runs);
        // Each player, admin or not, gets all three announcements, with {chest} filled by the
        // chest's default name.
        foreach (var who in new[] { "boss", "guest" })
            Assert.Equal(3, Regex.Matches(p.Run("as " + who, "chat"), "1× Firewood in Generator chest").Count);
    }

    [Fact]
    public void Schedule_PausedDealsNothing_UnknownCodeWarnedOnceOthersDeal()
    {
        // The unknown code comes before the valid entry, so a run has to go past it to deal the
        // firewood.
        var r = Rule(); r.Items.Insert(0, new GenEntry { Code = "game:nosuch" });
        var c = Cfg(r); c.Paused = true;
        var p = Chest(c);
        // While the chest is paused, a day passes and nothing is dealt.
        p.Run("days 1");
        Assert.True(Be(p).Inventory[0].Empty);
        c.Paused = false;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        // Two separate days give two single runs: the firewood reaches 2, while the warning naming
        // game:nosuch appears only once across both.
        var o = p.Run("days 1", "days 1");
        Assert.Single(Regex.Matches(o, "нет предмета «game:nosuch»"));
        Assert.Equal(2, Be(p).Inventory[0].StackSize);
    }

    [Fact]
    public void HoverInfoAndTooltips()
    {
        var c = Cfg(Rule()); c.Name = "Loot box";
        var p = Chest(c);
        var o = p.Run("info 5 1 5");
        Assert.Contains("Loot box", o);
        // An empty chest at the default size reads 0 of 27.
        Assert.Contains("Slots: 0 / 27 filled", o);
        // Rule sets no Every, and the timer shows the first run one game hour away.
        Assert.Contains("Next run in 1 game hours", o);
        Assert.Contains("Rules: 1 of 1 enabled", o);
        Assert.Contains("help: Set up [Right+shift]", o);
        // The guest sees the timer but not the rule count or the setup hint, which only the admin
        // sees.
        o = p.Run("as guest", "info 5 1 5");
        Assert.Contains("Next run in", o);
        Assert.DoesNotContain("Rules:", o);
        Assert.DoesNotContain("Set up", o);
        // ShowTimer off hides the timer from the guest only; boss still sees it.
        c.ShowTimer = false;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        Assert.DoesNotContain("Next run", p.Run("info 5 1 5"));
        Assert.Contains("Next run", p.Run("as boss", "info 5 1 5"));
        // Pick block gives the chest item, and its tooltip carries the chest's name and rule
        // count.
        o = p.Run("pick 5 1 5", "iteminfo");
        Assert.Contains("Only administrators can place it", o);
        Assert.Contains("Carries setup: Loot box, 1 rules", o);
    }

    [Fact]
    public void BreakAndCopy_CarriesConfig_GuestCannotBreak()
    {
        var p = Chest(Cfg(Rule()));
        // One run fills the chest and sets Runs to 1, so the copy below can show Runs reset to 0.
        Send(p, "boss", BEGenChest.PacketRunNow, "1");
        var o = p.Run("as guest", "break 5 1 5");
        Assert.Contains("no progress", o);
        // Boss picks a copy into hotbar slot 3 and breaks the chest; the dropped chest item
        // carries the config under lhgencfg with Runs 0, and the firewood drops beside it.
        o = p.Run("as boss", "select 3", "pick 5 1 5", "break 5 1 5", "ground");
        Assert.Contains("broke lorrivel:genchest-north", o);
        Assert.Matches("ground 1 lorrivel:genchest-north \\{lhgencfg=.*\"Runs\":0", o);
        Assert.Contains("ground 1 game:firewood", o);
        // Placed from the selected slot, the new chest takes the carried config: Runs starts at 0
        // and the rule is armed for a time after now.
        p.Run("place lorrivel:genchest-north 8 1 5");
        var r = Be(p, new BlockPos(8, 1, 5)).Cfg.Rules.Single();
        Assert.Equal("game:firewood", r.Items[0].Code);
        Assert.Equal(0, r.Runs);
        Assert.True(r.NextGame > p.Game.Calendar.TotalHours);

        // contents vanish with "drop on break" off; a creative guest's break is refused with a notice
        var c = Be(p, new BlockPos(8, 1, 5)).Cfg.Copy(); c.DropOnBreak = false;
        // Send always targets At, so these packets to the chest at 8 1 5 are built directly; the
        // run puts firewood into that chest.
        p.Game.Clients["boss"].Net.SendBlockEntityPacket(new BlockPos(8, 1, 5), BEGenChest.PacketSave, Encoding.UTF8.GetBytes(c.ToJson()));
        p.Game.Clients["boss"].Net.SendBlockEntityPacket(new BlockPos(8, 1, 5), BEGenChest.PacketRunNow, Encoding.UTF8.GetBytes("1"));
        o = p.Run("join rick creative", "break 8 1 5", "chat");
        Assert.Contains("break lorrivel:genchest-north: refused", o);
        Assert.Contains("Only an administrator may place or break a generator chest", o);
        // With DropOnBreak off, the new chest's firewood vanishes; the only firewood stack on the
        // ground is the one left by the first break.
        o = p.Run("as boss", "break 8 1 5", "ground");
        Assert.Single(Regex.Matches(o, "ground \\d+ game:firewood"));
    }

    [Fact]
    public void SavedContainerLargerThanBlock_ExcessDroppedOnLoad()
    {
        var p = Chest();
        var inv = Be(p).Inventory;
        // Slot 0 holds 7 firewood, which has to survive the reload.
        inv[0].Itemstack = Stack(p, "game:firewood", 7);
        // the saved tree holds 40 slots, with stacks in 36..39
        var tree = new TreeAttribute();
        Be(p).ToTreeAttributes(tree);
        var it = (TreeAttribute)tree.GetTreeAttribute("inventory");
        // The inventory saves 36 slots (qslots) whatever Slots says; 40 makes four too many.
        it.SetInt("qslots", 40);
        // Each extra stack's size equals its slot number, so the ground lines show which slot each
        // stack came from.
        for (int i = 36; i < 40; i++) ((TreeAttribute)it.GetTreeAttribute("slots"))[i.ToString()] = new ItemstackAttribute(Stack(p, "game:plank-oak", i));
        Be(p).FromTreeAttributes(tree, p.Game.Server.HWorld);
        // Loading takes the larger tree as it is, so the inventory now has 40 slots.
        Assert.Equal(40, Be(p).Inventory.Count);
        // After the reload the four extra stacks lie on the ground, qslots is back to 36, slot 0
        // keeps its firewood, and a log line records the count 4.
        var o = p.Run("reload", "ground", "be 5 1 5");
        for (int i = 36; i < 40; i++) Assert.Contains($"ground {i} game:plank-oak", o);
        Assert.Contains("qslots = 36", o);
        Assert.Contains("0 = 7 game:firewood", o);
        Assert.Contains(p.Game.Server.Log.Lines, l => l.Contains("лишнее высыпано рядом — 4"));
    }

    // ---- rules ----

    [Fact]
    public void Schedule_ParseTimesAndNextAfter()
    {
        // Times come back sorted as minutes after midnight: 6:30 is 390 and 12:00 is 720, while
        // 24:00 is out of range and yields none.
        Assert.Equal(new[] { 390, 720 }, GenSchedule.ParseTimes("12:00, 6:30"));
        Assert.Empty(GenSchedule.ParseTimes("24:00"));
        // A dot works like a colon: 7.15 is 7·60 + 15 = 435.
        Assert.Equal(new[] { 435 }, GenSchedule.ParseTimes("7.15"));
        // A real-time Every of 0.01 gives 5000 ms after now = 1000.
        Assert.Equal(1000 + 5000, GenSchedule.NextRealAfter(new GenRule { Every = 0.01 }, 1000, 0, null));
        // Monday 07:00 UTC, Mondays only at 06:00 → next Monday 06:00
        var daily = new GenRule { Time = GenTime.RealDaily, Times = "06:00", Days = 1 };
        long mon7 = new DateTimeOffset(2024, 1, 1, 7, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        Assert.Equal(new DateTimeOffset(2024, 1, 8, 6, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), GenSchedule.NextRealAfter(daily, mon7, 0, null));
        // The third argument shifts the clock by hours, so 06:00 at an offset of 2 is 04:00 UTC on
        // the same Monday.
        Assert.Equal(new DateTimeOffset(2024, 1, 8, 4, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), GenSchedule.NextRealAfter(daily, mon7, 2, null));
        // In game time, every 2 hours from hour 10 with 24-hour days, the next run is at 12.
        Assert.Equal(12, GenSchedule.NextGameAfter(new GenRule { Time = GenTime.GameEvery, Every = 2, Unit = GenUnit.Hours }, 10, 24, null));
        // Hour 30 is 06:00 on day 1, and the next run must come strictly after it, so it falls at
        // 06:00 on day 2, hour 54.
        Assert.Equal(54, GenSchedule.NextGameAfter(new GenRule { Time = GenTime.GameDaily, Times = "06:00" }, 30, 24, null));
    }

    [Fact]
    public void Schedule_DueWithAndWithoutCatchUp_CappedByMaxRuns()
    {
        // Each rule was due at hour 1 with one run done; now is 8.5, so the times for hours 1 to 8
        // have all passed.
        GenRule R(bool catchUp, int maxRuns = 0) => new() { Time = GenTime.GameEvery, Every = 1, Unit = GenUnit.Hours, NextGame = 1, CatchUp = catchUp, MaxRuns = maxRuns, Runs = 1 };
        var r = R(true);
        // With catch-up Due returns 5 for this gap, and NextGame is set one interval after now, at
        // 9.5, not on the hourly grid.
        Assert.Equal(5, GenSchedule.Due(r, 0, 8.5, 24, 0, null));
        Assert.Equal(9.5, r.NextGame);
        r = R(false);
        // Without catch-up the same gap gives one run, and NextGame still moves to 9.5.
        Assert.Equal(1, GenSchedule.Due(r, 0, 8.5, 24, 0, null));
        Assert.Equal(9.5, r.NextGame);
        // MaxRuns 3 with Runs 1 leaves room for 2 more; with MaxRuns 1 the cap is already reached,
        // so 0.
        Assert.Equal(2, GenSchedule.Due(R(true, 3), 0, 8.5, 24, 0, null));
        Assert.Equal(0, GenSchedule.Due(R(true, 1), 0, 8.5, 24, 0, null));
    }

    [Fact]
    public void Schedule_Pick()
    {
        // A fixed seed keeps the random picks repeatable.
        var rnd = new Random(3);
        var r = new GenRule { Items = { new GenEntry { Code = "a", Weight = 0 }, new GenEntry { Code = "" }, new GenEntry { Code = "b" }, new GenEntry { Code = "c" } } };
        // Taking all entries drops only the one with an empty code; a zero weight does not matter
        // here.
        Assert.Equal(new[] { "a", "b", "c" }, GenSchedule.Pick(r, rnd).Select(e => e.Code));
        r.Pick = GenPick.OneByWeight;
        // By weight, the zero-weight entry is never drawn in 20 tries.
        for (int i = 0; i < 20; i++) Assert.NotEqual("a", GenSchedule.Pick(r, rnd).Single().Code);
        r.Pick = GenPick.SomeByWeight; r.PickCount = 3;
        // Asking for 3 by weight returns just b and c, the only entries with both a code and a
        // weight, each once.
        Assert.Equal(new[] { "b", "c" }, GenSchedule.Pick(r, rnd).Select(e => e.Code).OrderBy(x => x));
    }

    [Fact]
    public void Config_SanitizeAndFromJson()
    {
        var c = new GenConfig { Slots = 20, Tz = 99, Name = new string('x', 70) };
        c.Rules.Add(new GenRule { Id = 4, Items = { new GenEntry { Id = 9, Min = 5, Max = 2 } } });
        c.Rules.Add(new GenRule { Id = 4 });
        c.Sanitize();
        // Slots round down to a multiple of 9 (20 becomes 18), and 0 is raised to the minimum of
        // 9.
        Assert.Equal(18, c.Slots);
        // Tz 99 is kept, while 20 is clamped to 14.
        Assert.Equal(99, c.Tz);
        Assert.Equal(60, c.Name.Length);
        Assert.Equal(4, c.Rules[0].Id);
        // The duplicate rule Id 4 is renumbered to 10, above both the rule Id 4 and the entry Id
        // 9.
        Assert.Equal(10, c.Rules[1].Id);
        // A Max below Min is raised to Min.
        Assert.Equal(5, c.Rules[0].Items[0].Max);
        c.Slots = 0; c.Tz = 20; c.Sanitize();
        Assert.Equal(9, c.Slots);
        Assert.Equal(14, c.Tz);
        // Unparsable JSON gives null.
        Assert.Null(GenConfig.FromJson("junk{"));
    }

    [Fact]
    public void ApplyConfig_KeepsUnchangedRules_RearmsNewChangedUnpaused()
    {
        // Every counts game days here, so 10 days is 240 game hours at 24 hours a day.
        GenRule R(int id, double every) => new() { Id = id, Time = GenTime.GameEvery, Every = every, Unit = GenUnit.Days, Items = { new GenEntry { Code = "game:firewood" } } };
        var p = Chest(Cfg(R(1, 10), R(2, 10)));
        // The arming time rule 1 got at placement, kept to compare after the resave.
        double armed = Be(p).Cfg.Rules[0].NextGame;
        Send(p, "boss", BEGenChest.PacketRunNow, "1");
        p.Run("days 1");
        // Rule 1 is sent unchanged, rule 2 changes from 10 to 20 days, and rule 3 is new.
        Send(p, "boss", BEGenChest.PacketSave, Cfg(R(1, 10), R(2, 20), R(3, 10)).ToJson());
        var rs = Be(p).Cfg.Rules;
        // The unchanged rule keeps its run count and arming, while the changed and new rules are
        // armed from now: 20·24 = 480 and 10·24 = 240 hours ahead.
        Assert.Equal(1, rs[0].Runs);
        Assert.Equal(armed, rs[0].NextGame);
        double now = p.Game.Calendar.TotalHours;
        Assert.Equal(now + 480, rs[1].NextGame, 3);
        Assert.Equal(now + 240, rs[2].NextGame, 3);
        // Saving paused and then unpaused a day later rearms even the unchanged rule from the new
        // now; rules 2 and 3 are dropped because the config lists only rule 1.
        var c = Cfg(R(1, 10)); c.Paused = true;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        p.Run("days 1");
        c.Paused = false;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        Assert.Equal(p.Game.Calendar.TotalHours + 240, Be(p).Cfg.Rules[0].NextGame, 3);
    }

    [Fact]
    public void Run_CapCountsLikeStacks_DropOverflow_ClearBefore()
    {
        // The wildcard cap counts every matching plank together: 2 oak + 2 pine = 4, so only 1 of
        // the 3 to deal fits under 5.
        var wild = Rule("game:plank-*", 3); wild.Items[0].Cap = 5;
        // Exact code with the same numbers: 4 firewood + 1 = 5 in slot 2.
        var exact = Rule("game:firewood", 3); exact.Id = 2; exact.Items[0].Cap = 5;
        var p = Chest(Cfg(wild, exact));
        var inv = Be(p).Inventory;
        inv[0].Itemstack = Stack(p, "game:plank-oak", 2);
        inv[1].Itemstack = Stack(p, "game:plank-pine", 2);
        inv[2].Itemstack = Stack(p, "game:firewood", 4);
        Send(p, "boss", BEGenChest.PacketRunNow, "1");
        Send(p, "boss", BEGenChest.PacketRunNow, "2");
        // The planks of every kind across all 36 slots add up to exactly the cap of 5.
        Assert.Equal(5, Enumerable.Range(0, 36).Where(i => inv[i].Itemstack?.Collectible.Code.Path.StartsWith("plank") == true).Sum(i => inv[i].StackSize));
        Assert.Equal(5, inv[2].StackSize);

        // Full = Drop puts whatever does not fit on the ground. Slots 0 to 7 hold full oak stacks
        // and slot 8 holds 44 firewood, so 20 tops it up to 64 and the other 130 drop as 64, 64
        // and 2.
        var drop = Rule("game:firewood", 150); drop.Full = GenFull.Drop;
        var c = Cfg(drop); c.Slots = 9;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        // All 36 slots are reset: slots 0 to 8 get full oak stacks and the hidden ones beyond are
        // emptied.
        for (int i = 0; i < 36; i++) inv[i].Itemstack = i < 9 ? Stack(p, "game:plank-oak", 64) : null;
        inv[8].Itemstack = Stack(p, "game:firewood", 44);
        Send(p, "boss", BEGenChest.PacketRunNow, "1");
        var o = p.Run("ground", "chat");
        Assert.Equal(new[] { "64", "64", "2" }, Regex.Matches(o, "ground (\\d+) game:firewood").Select(m => m.Groups[1].Value));
        // The chat line counts the dropped items as dealt.
        Assert.Contains("Dealt: 150× Firewood", o);

        // drop is the same object as c.Rules[0], so editing it changes what c.ToJson sends;
        // ClearBefore empties the chest before the single firewood is dealt.
        drop.ClearBefore = true; drop.Items[0].Min = drop.Items[0].Max = 1;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        Send(p, "boss", BEGenChest.PacketRunNow, "1");
        Assert.Equal(new[] { "1 game:firewood" }, Enumerable.Range(0, 36).Where(i => !inv[i].Empty).Select(i => inv[i].StackSize + " " + inv[i].Itemstack.Collectible.Code));
    }

    [Fact]
    public void SlotsAndInventory_HiddenInert_PutNeedsPlayersPut_HopperNeedsHopper_ExplosionsDoNothing()
    {
        var c = new GenConfig { Slots = 9 };
        var p = Chest(c);
        var inv = (InventoryGenChest)Be(p).Inventory;
        // A loose stack outside the chest, used to try puts.
        var src = new DummySlot(Stack(p, "game:firewood", 1));
        inv[0].Itemstack = Stack(p, "game:firewood", 1);
        // Slot 9 lies past the 9 configured slots, so it is hidden: nothing can be taken from it
        // or put into it.
        inv[9].Itemstack = Stack(p, "game:firewood", 1);
        Assert.True(inv[0].CanTake());
        Assert.False(inv[9].CanTake());
        // With PlayersPut and HopperPull not set, puts and hopper access are refused.
        Assert.False(inv[0].CanHold(src));
        Assert.Null(inv.GetAutoPullFromSlot(BlockFacing.DOWN));
        Assert.Null(inv.GetAutoPushIntoSlot(BlockFacing.UP, src));
        c.PlayersPut = true; c.HopperPull = true;
        Send(p, "boss", BEGenChest.PacketSave, c.ToJson());
        Assert.True(inv[1].CanHold(src));
        Assert.False(inv[9].CanHold(src));
        // With HopperPull on, a pull from below yields the first filled slot, 0.
        Assert.Same(inv[0], inv.GetAutoPullFromSlot(BlockFacing.DOWN));
        Assert.NotNull(inv.GetAutoPushIntoSlot(BlockFacing.UP, src));

        var world = p.Game.Server.HWorld;
        var block = world.GetBlock(At);
        // An explosion leaves the block in place, and its blast resistance is 1e9.
        block.OnBlockExploded(world, At, At, EnumBlastType.RockBlast, null);
        Assert.Same(block, world.GetBlock(At));
        Assert.Equal(1e9, block.GetBlastResistance(world, At, null, EnumBlastType.RockBlast));
    }

    [Fact]
    public void Fmt_RealGameClockUtc()
    {
        // 61 seconds shows as 2 min.
        Assert.Equal("2 min", GenFmt.Real(61000));
        Assert.Equal("1 h", GenFmt.Real(3600000));
        // 25.5 hours shows as 1 d 1 h, and the half hour is dropped.
        Assert.Equal("1 d 1 h", GenFmt.Real(25.5 * 3600000));
        // With 24-hour days, 2.5 stays in hours while 36 becomes 1.5 days.
        Assert.Equal("2.5 game hours", GenFmt.Game(2.5, 24));
        Assert.Equal("1.5 game days", GenFmt.Game(36, 24));
        // 13.75 hours is 13:45.
        Assert.Equal("13:45", GenFmt.Clock(13.75));
        // Offsets are given in minutes: 330 prints as +5:30, and -60 prints with a typographic
        // minus.
        Assert.Equal("UTC+5:30", GenFmt.Utc(330));
        Assert.Equal("UTC−1", GenFmt.Utc(-60));
    }
}
