// Decor containers through the stand-in game: chests with lids and shelves, padlocks, stores and
// drawers, the grain bin, the woodshed and the garderobe.
using LorriVel.Decor;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace LorriVel.Tests;

/// <summary>
/// Tests the decor blocks through the Play console. Each test places a block, then uses, hits or
/// breaks it with chosen hotbar slots, aim points and modifier keys. It then matches the block
/// entity, mesh, gui, chat and inventory dumps as text. Start joins alice and runs the setup lines,
/// and LockedChest builds on it with a reinforced, padlocked chest. The final tests skip the
/// console: they check StoreAccept.Match against a Facts object that holds a code, a tool and
/// attributes, and BlockDecorStore.AcceptsAt on a store loaded from JSON attributes.
/// </summary>
public class DecorContainerTests
{
    static Play Start(params string[] lines)
    {
        var p = new Play();
        p.Run("join alice");
        // The lines run after alice joins, so every command acts as her unless a line switches
        // players.
        p.Run(lines);
        return p;
    }

    // alice owns a padlocked chest at 5 1 5 (hotbar: 0 empty, 1 plumb and square)
    static Play LockedChest(params string[] first)
    {
        var p = Start(first);
        p.Run("give lorravia:chest-north", "give game:plumbandsquare", "give game:padlock-iron", "place lorravia:chest-north 5 1 5",
            "select 1", "hit 5 1 5", "select 2", "use 5 1 5 shift", "select 0");
        return p;
    }

    [Fact]
    public void ChestOpensWithLidAndClosesAgain()
    {
        var p = Start("give lorravia:chest-north", "place lorravia:chest-north 5 1 5");
        // A plain use opens the chest: it plays the sound, sets lhopen, adds the lid animation to
        // the mesh and opens the inventory dialog.
        var o = p.Run("use 5 1 5", "be 5 1 5", "mesh 5 1 5", "gui");
        Assert.Contains("sound game:sounds/block/chestopen", o);
        Assert.Contains("lhopen = True", o);
        Assert.Contains("animation lidopen", o);
        Assert.Contains("GuiDialogBlockEntityInventory", o);
        // Closing the dialog is what shuts the lid. The sound, the lhopen attribute and the
        // animation all reverse.
        o = p.Run("close", "be 5 1 5", "mesh 5 1 5");
        Assert.Contains("sound game:sounds/block/chestclose", o);
        Assert.Contains("lhopen = False", o);
        Assert.DoesNotContain("animation lidopen", o);
        // a shelf-only chest has no inventory to open
        o = p.Run("give lorravia:chestshelf-north", "place lorravia:chestshelf-north 7 1 5", "use 7 1 5", "gui");
        Assert.Contains("not handled", o);
        Assert.Contains("(no dialogs)", o);
    }

    [Fact]
    public void ChestLidComesBackClosedAfterReload()
    {
        var p = Start("give lorravia:chest-north", "place lorravia:chest-north 5 1 5", "use 5 1 5");
        // The chest was left open before the reload, yet it comes back with lhopen false and no
        // lid animation.
        var o = p.Run("reload", "be 5 1 5", "mesh 5 1 5");
        Assert.Contains("lhopen = False", o);
        Assert.DoesNotContain("animation lidopen", o);
    }

    [Fact]
    public void ShelfTakesAnItemAndGivesItBack()
    {
        var p = Start("give lorravia:chest-north", "place lorravia:chest-north 5 1 5", "give game:bowl-fired");
        // Aiming at this point on the top puts the held bowl onto the shelf instead of opening the
        // chest.
        var o = p.Run("use 5 1 5 at 0.3 1 0.5", "be 5 1 5", "mesh 5 1 5", "inv");
        Assert.Contains("sound game:sounds/player/build", o);
        Assert.Contains("s0 = 1 game:bowl-fired", o);
        Assert.Matches(@"y0 = -?\d", o);
        Assert.Contains("meshes 1 ", o);
        // The only bowl has left the hotbar, so the dump has no hotbar line.
        Assert.DoesNotContain("hotbar", o);
        // Using the same point with an empty hand takes the bowl back, and no inventory dialog
        // opens.
        o = p.Run("use 5 1 5 at 0.3 1 0.5", "be 5 1 5", "inv", "gui");
        Assert.DoesNotContain("s0 =", o);
        Assert.Contains("hotbar 0: 1 game:bowl-fired", o);
        Assert.Contains("(no dialogs)", o);
    }

    [Fact]
    public void ShelfRefusesWhatDoesNotFitOrShow()
    {
        var p = Start("give lorravia:chest-north", "place lorravia:chest-north 5 1 5", "give game:bowl-fired 2");
        // two bowls 0.4 apart overlap; with the first gone, the second point takes one
        var o = p.Run("use 5 1 5 at 0.3 1 0.5", "use 5 1 5 at 0.7 1 0.5", "chat", "be 5 1 5");
        Assert.Contains("error: There is no room for that here", o);
        Assert.DoesNotContain("s1 =", o);
        // With empty slot 1 selected, the bowl at 0.3 is taken back. Slot 0's bowl then fits at
        // 0.7 as shelf slot 1.
        o = p.Run("select 1", "use 5 1 5 at 0.3 1 0.5", "select 0", "use 5 1 5 at 0.7 1 0.5", "be 5 1 5");
        Assert.Contains("s1 = 1 game:bowl-fired", o);
        // the shelf-only chest: a point too low for a bowl, and firewood that cannot show
        p.Run("give lorravia:chestshelf-north", "place lorravia:chestshelf-north 7 1 5", "chat");
        o = p.Run("use 7 1 5 at 0.3 1 0.5", "chat", "be 7 1 5");
        Assert.Contains("error: There is no room for that here", o);
        Assert.DoesNotContain("s0 =", o);
        // Firewood goes to slot 1 and is aimed at the other point, which is refused for display
        // rather than for room.
        o = p.Run("give game:firewood", "select 1", "use 7 1 5 at 0.7 1 0.5", "chat");
        Assert.Contains("error: That cannot be displayed here", o);
    }

    [Fact]
    public void PadlockKeepsOtherPlayersOut()
    {
        var p = LockedChest();
        var o = p.Run("inv");
        // Locking used up the padlock.
        Assert.DoesNotContain("padlock", o);
        // A guest's use is refused with the locked notice, and no dialog opens for him.
        o = p.Run("join guest", "use 5 1 5", "chat", "gui");
        Assert.Contains("notice locked: This is locked", o);
        Assert.Contains("(no dialogs)", o);
        // the owner still opens it
        o = p.Run("as alice", "use 5 1 5", "gui");
        Assert.Contains("GuiDialogBlockEntityInventory", o);
        // the other player's break only wears the reinforcement: the chest and its contents stay
        var bre = p.Game.Server.GetModSystem<ModSystemBlockReinforcement>();
        // The strength is read before the guest's break, so the drop of exactly one can be
        // checked.
        int strength = bre.GetReinforcment(new(5, 1, 5)).Strength;
        // alice shift-clicks slot 17 to move the bowl into her open chest. The guest's break is
        // then refused with the reinforced-break sound.
        o = p.Run("give game:bowl-fired", "slot 17 shift", "close", "as guest", "break 5 1 5", "be 5 1 5");
        Assert.Contains("sound game:sounds/tool/breakreinforced 5.5 1.5 5.5\nbreak lorravia:chest-north: refused", o);
        Assert.Contains("0 = 1 game:bowl-fired", o);
        Assert.Equal(strength - 1, bre.GetReinforcment(new(5, 1, 5)).Strength);
    }

    [Fact]
    public void PadlockRefusals()
    {
        var p = Start("give lorravia:chest-north", "give game:padlock-iron", "place lorravia:chest-north 5 1 5", "select 1");
        // Without reinforcement the padlock is refused and stays in the inventory.
        var o = p.Run("use 5 1 5 shift", "chat", "inv");
        Assert.Contains("notice cannotlock: This must be reinforced before it can be locked", o);
        Assert.Contains("game:padlock-iron", o);
        // Drawers cannot take a padlock at all.
        o = p.Run("give lorravia:drawers-north", "place lorravia:drawers-north 9 1 5", "use 9 1 5 shift", "chat");
        Assert.Contains("notice cannotlock: This cannot take a padlock", o);
    }

    [Fact]
    public void PadlockRefusedWhenAFootprintCellIsSomeoneElses()
    {
        // bob reinforces 8 1 5, a cell of the cabinet's footprint, so owning the reinforcement at
        // 7 1 5 is not enough for alice to lock it.
        var p = Start("give lorravia:cabinet-north", "place lorravia:cabinet-north 7 1 5", "join bob", "give game:plumbandsquare", "hit 8 1 5",
            "as alice", "give game:plumbandsquare", "give game:padlock-iron", "select 0", "hit 7 1 5", "select 1");
        var o = p.Run("use 7 1 5 shift", "chat", "inv");
        Assert.Contains("notice cannotlock: This cannot be locked", o);
        Assert.Contains("game:padlock-iron", o);
        // The refused lock leaves the origin cell unlocked as well.
        Assert.False(p.Game.Server.GetModSystem<ModSystemBlockReinforcement>().GetReinforcment(new(7, 1, 5)).Locked);
    }

    [Fact]
    public void LockedChestSlotPacketClosesTheOtherPlayersInventory()
    {
        var p = Start("join guest", "give game:bowl-fired", "as alice");
        // The guest opens the chest before it is reinforced or locked.
        p.Run("give lorravia:chest-north", "give game:plumbandsquare", "give game:padlock-iron", "place lorravia:chest-north 5 1 5",
            "as guest", "select 1", "use 5 1 5");
        var guest = p.Game.Server.Players["guest"];
        var chest = (BEDecorChest)p.Game.Server.HWorld.GetBlockEntity(new(5, 1, 5));
        Assert.Contains(chest.Inventory, guest.Inv.Opened);
        // Once alice locks the chest, the guest's next slot click makes the server drop the chest
        // from his opened inventories.
        p.Run("as alice", "select 1", "hit 5 1 5", "select 2", "use 5 1 5 shift", "as guest", "slot 1", "as alice");
        Assert.DoesNotContain(chest.Inventory, guest.Inv.Opened);
        // The lid shows closed, and the guest's click moved nothing into chest slot 0.
        Assert.Contains("lhopen = False", p.Run("be 5 1 5"));
        Assert.True(chest.Inventory[0].Empty);
    }

    [Fact]
    public void StoreTakesHeldItemsAndShowsThem()
    {
        var p = Start("give lorravia:cabinet-north", "place lorravia:cabinet-north 7 1 5", "give game:bowl-fired 2");
        // A single use from a held stack of 2 stores both bowls, in slots 0 and 1, leaving the
        // hotbar empty.
        var o = p.Run("use 7 1 5 at 0.25 0.5 0.5", "be 7 1 5", "mesh 7 1 5", "inv");
        Assert.Contains("0 = 1 game:bowl-fired", o);
        Assert.Contains("1 = 1 game:bowl-fired", o);
        Assert.Contains("meshes 3 ", o);
        Assert.DoesNotContain("hotbar", o);
        // aimed at place 2: the bowl goes there, not to the next free slot
        o = p.Run("give game:bowl-fired", "use 7 1 5 at 1.25 0.5 0.5", "be 7 1 5");
        Assert.Contains("2 = 1 game:bowl-fired", o);
    }

    [Fact]
    public void StoreRefusesOtherThingsAndAFullStore()
    {
        var p = Start("give lorravia:cabinet-north", "place lorravia:cabinet-north 7 1 5", "give game:firewood");
        var o = p.Run("use 7 1 5", "chat", "be 7 1 5");
        Assert.Contains("notice lhstore: Only bowls go in here", o);
        // Only the part of the dump from BEDecorStore on is searched, so text printed before it,
        // such as the chat, cannot match.
        Assert.DoesNotContain("firewood", o.Substring(o.IndexOf("BEDecorStore")));
        // The 5 bowls in slot 1 go in over two uses until the store is full, and one bowl stays in
        // hand. The raw store-full key must never show.
        o = p.Run("give game:bowl-fired 5", "select 1", "use 7 1 5", "chat", "use 7 1 5", "chat", "inv");
        Assert.DoesNotContain("store-full", o);
        Assert.Contains("notice lhstore: There is no room left in here", o);
        Assert.Contains("hotbar 1: 1 game:bowl-fired", o);
    }

    [Fact]
    public void StoreShiftTakesTheAimedElseTheLastStack()
    {
        // Three bowls fill places 0 to 2.
        var p = Start("give lorravia:cabinet-north", "place lorravia:cabinet-north 7 1 5", "give game:bowl-fired 3", "use 7 1 5", "be 7 1 5");
        // Shift at place 0's point takes that bowl, and place 2 stays filled.
        var o = p.Run("use 7 1 5 shift at 0.25 0.5 0.5", "be 7 1 5", "inv");
        Assert.DoesNotContain("0 = 1 game", o);
        Assert.Contains("2 = 1 game:bowl-fired", o);
        Assert.Contains("hotbar 0: 1 game:bowl-fired", o);
        // An aim that hits no place takes the last stack, here place 2.
        o = p.Run("select 1", "use 7 1 5 shift at 0.5 0.9 0.5", "be 7 1 5");
        Assert.Contains("1 = 1 game:bowl-fired", o);
        Assert.DoesNotContain("2 = 1 game", o);
        // Two more shift-uses: the first takes bowl 1, the second finds the store empty.
        o = p.Run("use 7 1 5 shift", "use 7 1 5 shift", "chat");
        Assert.Contains("notice lhstore: There is nothing in here", o);
    }

    [Fact]
    public void StoreOpensItsInventoryScreenUnlessLocked()
    {
        var p = Start("give lorravia:cabinet-north", "place lorravia:cabinet-north 7 1 5", "give game:plumbandsquare", "give game:padlock-iron");
        var o = p.Run("select 2", "use 7 1 5", "gui");
        Assert.Contains("GuiDialogBlockEntityInventory", o);
        var store = p.Game.Server.HWorld.GetBlockEntity(new(7, 1, 5)) as BEDecorStore;
        Assert.Contains(store.Inventory, p.Game.Server.Players["alice"].Inv.Opened);
        p.Run("close");
        Assert.DoesNotContain(store.Inventory, p.Game.Server.Players["alice"].Inv.Opened);
        // Hitting both cells of the footprint reinforces all of it, so the shift-use with the
        // padlock can lock the store.
        p.Run("select 0", "hit 7 1 5", "hit 8 1 5", "select 1", "use 7 1 5 shift", "join guest");
        o = p.Run("use 7 1 5", "chat", "gui");
        Assert.Contains("notice locked: This is locked", o);
        Assert.Contains("(no dialogs)", o);
    }

    [Fact]
    public void DrawersTakeAndGiveByDrawer()
    {
        var p = Start("give lorravia:drawers-north", "place lorravia:drawers-north 9 1 5", "give game:firewood 10");
        // Shift-use aimed low on the north face puts one firewood into drawer 0. Adding ctrl moves
        // the whole held stack.
        var o = p.Run("use 9 1 5 north at 0.5 0.2 0 shift", "be 9 1 5");
        Assert.Contains("0 = 1 game:firewood", o);
        o = p.Run("use 9 1 5 north at 0.5 0.2 0 shift ctrl", "be 9 1 5", "mesh 9 1 5");
        Assert.Contains("0 = 10 game:firewood", o);
        Assert.Contains("meshes 2 ", o);
        // a bowl is refused by drawer 0 and goes into drawer 1
        o = p.Run("give game:bowl-fired", "use 9 1 5 north at 0.5 0.2 0 shift", "chat", "use 9 1 5 north at 0.5 0.5 0 shift", "be 9 1 5", "mesh 9 1 5");
        Assert.Contains("notice lhstore: This drawer holds something else", o);
        // Drawer 1 starts at slot 4, since each drawer holds four slots.
        Assert.Contains("4 = 1 game:bowl-fired", o);
        Assert.Contains("meshes 3 ", o);
        // A plain use takes one log back and ctrl takes the rest: 1, then 10 in hand. A third use
        // finds drawer 0 empty.
        o = p.Run("use 9 1 5 north at 0.5 0.2 0", "inv", "use 9 1 5 north at 0.5 0.2 0 ctrl", "inv", "use 9 1 5 north at 0.5 0.2 0", "chat");
        Assert.Contains("hotbar 0: 1 game:firewood", o);
        Assert.Contains("hotbar 0: 10 game:firewood", o);
        Assert.Contains("notice lhstore: There is nothing in here", o);
        // a drawer holds perBox slots: 4 stacks of 64
        o = p.Run("give game:firewood 310", "select 0", "use 9 1 5 north at 0.5 0.2 0 shift ctrl", "select 1", "use 9 1 5 north at 0.5 0.2 0 shift ctrl",
            "select 2", "use 9 1 5 north at 0.5 0.2 0 shift ctrl", "select 3", "use 9 1 5 north at 0.5 0.2 0 shift ctrl", "chat",
            "select 4", "use 9 1 5 north at 0.5 0.2 0 shift ctrl", "chat", "be 9 1 5");
        Assert.Contains("notice lhstore: There is no room left in here", o);
        Assert.Contains("3 = 64 game:firewood", o);
        Assert.DoesNotContain("5 = ", o);
    }

    [Fact]
    public void GrainBinKeepsGrainOnly()
    {
        var p = Start("give lorravia:grainbin-north", "place lorravia:grainbin-north 11 1 5",
            "give game:grain-spelt 10", "give game:flour-spelt 5", "give game:seeds-carrot 3", "give game:firewood 4");
        // The bin dump ends at slot 15, as its sixteenth entry, with no seventeenth.
        var o = p.Run("use 11 1 5", "gui");
        Assert.Contains("<16> blockentity-11, 1, 5 15", o);
        Assert.DoesNotContain("<17> blockentity", o);
        // Shift-clicking the hotbar stacks at 17 to 20 moves the grain, flour and seeds into the
        // bin. The firewood is refused and stays in hotbar 3.
        o = p.Run("slot 17 shift", "slot 18 shift", "slot 19 shift", "slot 20 shift", "be 11 1 5", "inv", "chat");
        Assert.Contains("0 = 10 game:grain-spelt", o);
        Assert.Contains("1 = 5 game:flour-spelt", o);
        Assert.Contains("2 = 3 game:seeds-carrot", o);
        Assert.Contains("hotbar 3: 4 game:firewood", o);
        Assert.DoesNotContain("3 = ", o);
        var bin = (BEGrainBin)p.Game.Server.HWorld.GetBlockEntity(new(11, 1, 5));
        // The bin halves the perish rate of the grain food category.
        Assert.Equal(0.5f, ((InventoryGrain)bin.Inventory).PerishableFactorByFoodCategory[EnumFoodCategory.Grain]);
    }

    [Fact]
    public void WoodshedStacksFirewood()
    {
        var p = Start("give lorravia:woodshed-0-north", "place lorravia:woodshed-0-north 13 1 5", "give game:firewood 16");
        // 16 logs set lhfirewood to 16 and switch the block to fill level 1.
        var o = p.Run("use 13 1 5", "be 13 1 5");
        Assert.Contains("sound game:sounds/block/planks", o);
        Assert.Contains("BEWoodshed lorravia:woodshed-1-north", o);
        Assert.Contains("lhfirewood = 16", o);
        // A shift-use takes one log, and a plain use with the empty slot 1 selected takes the
        // rest. Slot 0 climbs back to 16 and the shed returns to level 0.
        o = p.Run("use 13 1 5 shift", "inv", "select 1", "use 13 1 5", "inv", "be 13 1 5");
        Assert.Contains("hotbar 0: 1 game:firewood", o);
        Assert.Contains("hotbar 0: 16 game:firewood", o);
        Assert.Contains("lhfirewood = 0", o);
        Assert.Contains("woodshed-0-north", o);
        o = p.Run("use 13 1 5", "chat", "give game:bowl-fired", "use 13 1 5", "chat");
        Assert.Contains("notice lhwoodshed: The woodshed is empty", o);
        Assert.Contains("notice lhwoodshed: Only firewood goes in here", o);
        // a full stack fills it; past the capacity it is full
        o = p.Run("select 0", "give game:firewood 49", "use 13 1 5", "be 13 1 5");
        Assert.Contains("lorravia:woodshed-4-north", o);
        Assert.Contains("lhfirewood = 64", o);
        // Breaking the shed drops the level 0 block and its 64 logs on the ground.
        o = p.Run("select 2", "use 13 1 5", "chat", "break 13 1 5", "ground");
        Assert.Contains("notice lhwoodshed: The woodshed is full", o);
        Assert.Contains("ground 1 lorravia:woodshed-0-north", o);
        Assert.Contains("ground 64 game:firewood", o);
    }

    [Fact]
    public void WoodshedFillLevelRoundsUp()
    {
        var p = Start("give lorravia:woodshed-0-north", "place lorravia:woodshed-0-north 13 1 5", "give game:firewood 17");
        // Each level holds 16 logs and partial levels round up: 17 logs give level 2. Taking one
        // leaves 16, exactly level 1.
        Assert.Contains("lorravia:woodshed-2-north", p.Run("use 13 1 5", "be 13 1 5"));
        Assert.Contains("lorravia:woodshed-1-north", p.Run("use 13 1 5 shift", "be 13 1 5"));
    }

    [Fact]
    public void GarderobeThrowsAwayOnASecondClick()
    {
        var p = Start("give lorravia:garderobe-north", "place lorravia:garderobe-north 15 1 5", "give game:bowl-fired 3");
        // The first use only warns. After 5 s a use warns again instead of counting as the second
        // click, so all three bowls remain.
        var o = p.Run("use 15 1 5", "chat", "tick 5", "use 15 1 5", "chat", "inv");
        Assert.Equal(2, o.Split("error: Use again to throw").Length - 1);
        Assert.Contains("hotbar 0: 3 game:bowl-fired", o);
        // A use right after a warning throws away the whole held stack, with a splash, a chat line
        // and an audit log line naming 3 bowls.
        o = p.Run("use 15 1 5", "chat", "inv");
        Assert.Contains("sound game:sounds/environment/smallsplash", o);
        Assert.Contains("is gone down the garderobe", o);
        Assert.DoesNotContain("hotbar 0", o);
        Assert.Contains(p.Game.Server.Log.Lines, l => l.StartsWith("audit:") && l.Contains("3xgame:bowl-fired"));
    }

    // ---- rules ----

    class Facts : StoreAccept.IItemFacts
    {
        /// <summary>
        /// The code, the tool and the attributes are what StoreAccept.Match reads from an item.
        /// Attr gives null for a missing key.
        /// </summary>
        public string Code { get; init; }
        public string Tool { get; init; }
        public Dictionary<string, string> Attrs = new();
        public string Attr(string key) => Attrs.GetValueOrDefault(key);
        public bool HasAttr(string key) => Attrs.ContainsKey(key);
    }

    [Fact]
    public void StoreAcceptRules()
    {
        var axe = new Facts { Code = "game:axe-iron", Tool = "Axe" };
        var hat = new Facts { Code = "game:clothes-head-hat", Attrs = { ["clothescategory"] = "head" } };
        var arrow = new Facts { Code = "game:arrow-flint", Attrs = { ["rackable"] = "true" } };
        // With a null list the axe passes, but a Facts with nothing set does not.
        Assert.True(StoreAccept.Match(null, axe));
        Assert.False(StoreAccept.Match(null, new Facts()));
        // @tool takes a comma list and matches the tool name regardless of case: "axe" matches
        // Axe.
        Assert.True(StoreAccept.Match(new[] { "@tool:knife, axe" }, axe));
        Assert.False(StoreAccept.Match(new[] { "@tool:knife" }, axe));
        Assert.True(StoreAccept.Match(new[] { "@attr:rackable" }, arrow));
        Assert.False(StoreAccept.Match(new[] { "@attr:rackable" }, axe));
        // @cat compares with clothescategory regardless of case, and @cat:* needs any category at
        // all, which the axe lacks.
        Assert.True(StoreAccept.Match(new[] { "@cat:foot,HEAD" }, hat));
        Assert.True(StoreAccept.Match(new[] { "@cat:*" }, hat));
        Assert.False(StoreAccept.Match(new[] { "@cat:*" }, axe));
        // A pattern with no domain matches the path, each ? stands for one character, and a
        // different domain fails.
        Assert.True(StoreAccept.Match(new[] { "arrow-*" }, arrow));
        Assert.True(StoreAccept.Match(new[] { "game:*-fl??t" }, arrow));
        Assert.False(StoreAccept.Match(new[] { "other:arrow-*" }, arrow));
        // A ! entry excludes even after *, and a list holding only exclusions accepts nothing.
        Assert.False(StoreAccept.Match(new[] { "*", "!axe-*" }, axe));
        Assert.True(StoreAccept.Match(new[] { "*", "!axe-*" }, hat));
        Assert.False(StoreAccept.Match(new[] { "!axe-*" }, hat));
    }

    [Fact]
    public void SlotCatsRouteEachSlotToItsCategory()
    {
        var p = new Play();
        // slotCats covers slots 0 and 1, so slot 2 lies past the list.
        var store = new BlockDecorStore { Code = new AssetLocation("lorravia", "split-north"),
            Attributes = new JsonObject(JToken.Parse("{\"slots\": 3, \"slotCats\": [\"head\", \"foot\"]}")) };
        store.OnLoaded(p.Game.Server);
        ItemStack Of(string code, string cat) => new ItemStack(new Item { Code = new AssetLocation(code),
            Attributes = new JsonObject(cat == null ? new JObject() : JToken.Parse("{\"clothescategory\": \"" + cat + "\"}")) });
        var hat = Of("game:hat", "head");
        Assert.True(store.AcceptsAt(0, hat));
        Assert.False(store.AcceptsAt(1, hat));
        Assert.True(store.AcceptsAt(2, hat));        // past the list: no category check
        // The category comparison ignores case: Foot matches foot.
        Assert.True(store.AcceptsAt(1, Of("game:boot", "Foot")));
        // An item with no category fails slot 0's head check.
        Assert.False(store.AcceptsAt(0, Of("game:stick", null)));
    }
}
