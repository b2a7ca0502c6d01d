// The market counter: plan and place, the frame, cells, the scales, breaking, loading, rules.
using System.Text.RegularExpressions;
using EvroRex;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class CounterTests
{
    /// <summary>alice stands at 10 1 13 and opens the plan on 10 1 10 (a fresh default layout: width 3
    /// with a sign); the counter faces north with its base in the left (west) cell.</summary>
    static Play Plan(bool creative, params string[] clicks)
    {
        // Clears the plan dialog's remembered layout, a static that outlives a single test, so
        // every test starts from the default layout and not one left behind by an earlier test.
        typeof(GuiDialogCounterPlan).GetField("last", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        var p = new Play();
        // Using the plan on the top of 10 0 10 puts the counter in row y 1; standing at z 13,
        // south of it, makes the counter face north.
        p.Run("join alice" + (creative ? " creative" : ""), "give evrorex:counterplan", "select 0", "tp 10 1 13", "held 10 0 10 up");
        p.Run(clicks);
        return p;
    }

    /// <summary>
    /// Finds the bracketed tappable number on the widget line whose text begins with the given
    /// text, with or without an arrow in front; with no match int.Parse gets an empty string and
    /// throws.
    /// </summary>
    static int Tap(string gui, string text) => int.Parse(Regex.Match(gui, @"\[(\d+)\] \w+ (-> )?""" + Regex.Escape(text)).Groups[1].Value);
    /// <summary>
    /// Gathers, in listing order, the numbers of the gesture tappables whose text begins with
    /// "seller"; Cell indexes into them by cell.
    /// </summary>
    static int[] Tiles(string gui) => Regex.Matches(gui, @"\[(\d+)\] GestureDetector -> ""seller").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
    static BlockEntity Be(Play p, int x, int y, int z) => p.Game.Server.HWorld.GetBlockEntity(new BlockPos(x, y, z));

    /// <summary>n strikes at the position with the tool in hotbar slot `slot`, 300 ms apart.</summary>
    static string[] Strikes(int n, int slot, string at)
        => new[] { "select " + slot }.Concat(Enumerable.Repeat(new[] { "use " + at, "tick 0.3" }, n).SelectMany(x => x)).ToArray();

    /// <summary>Opens the owner window on the structure board and picks cell c.</summary>
    static string Cell(Play p, int c)
    {
        // The window opens through the base block at 9 1 10, whichever part of the counter is
        // meant.
        p.Run("use 9 1 10", "click \"Shop\"");
        var g = p.Run("gui");
        // c is zero-based and the heading one-based, so c 1 looks for "Cell 2"; the tile is tapped
        // only when that cell is not already the one shown.
        if (!g.Contains("Cell " + (c + 1) + "\"")) g = p.Run("click " + Tiles(g)[c], "gui");
        return g;
    }

    [Fact]
    public void PlaceWidth3WithPartsAndWidth1Alone()
    {
        var p = Plan(false, "click \"Place\"");
        var o = p.Run("chat", "inv");
        Assert.Contains("Counter marked out. First stage: Frame", o);
        Assert.DoesNotContain("counterplan", o);
        // For width 3 around target 10, the base stands at the west end, 9 1 10, and the two other
        // blocks are parts that point back to it.
        var be = Assert.IsType<BECounter>(Be(p, 9, 1, 10));
        Assert.Equal("evrorex:counter-w3-north", be.Block.Code.ToString());
        Assert.Equal("alice", be.OwnerName);
        Assert.Equal(new[] { "", "", "" }, be.Layout.Cells);
        foreach (var x in new[] { 10, 11 })
            Assert.Equal(new BlockPos(9, 1, 10), Assert.IsType<BEBigStallPart>(Be(p, x, 1, 10)).BasePos);

        // Each click on control 1 lowers the width by one, so two clicks turn 3 into 1; a width-1
        // counter is the base block alone and places no parts.
        p.Run("give evrorex:counterplan", "select 0", "tp 20 1 13", "held 20 0 10 up", "click 1", "click 1", "click \"Place\"");
        Assert.Equal("evrorex:counter-w1-north", Be(p, 20, 1, 10).Block.Code.ToString());
        Assert.Null(Be(p, 19, 1, 10));
        Assert.Null(Be(p, 21, 1, 10));
        Assert.Equal("game:air", p.Game.Server.HWorld.GetBlock(new BlockPos(21, 1, 10)).Code.ToString());
    }

    [Fact]
    public void PlanNeedsThePlanInHandAndFreeCells()
    {
        // Slot 1 is empty, so the Place request fails and nothing is placed.
        var p = Plan(false, "select 1", "click \"Place\"");
        Assert.Contains("notice evrorex-stall: Hold the counter plan in your hand", p.Run("chat"));
        Assert.Null(Be(p, 9, 1, 10));

        // A soil block in one of the three cells blocks placing, and the plan stays in the
        // inventory.
        p.Run("give game:soil", "select 0", "held 10 0 10 up", "place game:soil 11 1 10", "click \"Place\"");
        Assert.Contains("notice evrorex-stall: The counter's cells are not free", p.Run("chat"));
        Assert.Null(Be(p, 9, 1, 10));
        Assert.Contains("1 evrorex:counterplan", p.Run("inv"));
    }

    [Fact]
    public void FrameTakesMaterialsThenStrikesOfTheStageTool()
    {
        // width 1 with a sign: frame 3 planks, 1 nail strip, 6 saw strikes; sign 1 plank, 4 hammer strikes
        var p = Plan(false, "click 1", "click 1", "click \"Place\"", "chat");
        // Planks go to slot 0, nails to 1, the saw to 2 and the hammer to 3, the slots the later
        // select commands use.
        p.Run("give game:plank-oak 5", "give game:metalnailsandstrips-iron 2", "give game:saw-copper", "give game:hammer-copper");
        // Using the site with an empty hand only lists what the frame still needs.
        Assert.Contains("notice evrorex-stall: Frame: still needed: Oak planks ×3, Nails and strips ×1", p.Run("select 9", "use 10 1 10", "chat"));
        // Handing in the nails and then the planks takes just the amounts needed: 3 of the 5
        // planks and 1 of the 2 strips.
        p.Run("select 1", "use 10 1 10", "select 0", "use 10 1 10");
        Assert.Contains("Frame: all materials are in. Now 6 strikes with the saw.", p.Run("chat"));
        Assert.Contains("notice evrorex-stall: You need a saw in hand", p.Run("select 1", "use 10 1 10", "chat"));
        // Strikes need a gap between them: the second comes at once and does not count, so only 1
        // of 6 is recorded.
        p.Run("select 2", "use 10 1 10", "use 10 1 10");   // the second strike comes too soon
        Assert.Contains("Saw strikes: 1/6", p.Run("info 10 1 10"));
        p.Run("tick 0.3");
        // After the 0.3 s pause the five remaining saw strikes, 0.3 s apart, finish the frame
        // stage.
        p.Run(Strikes(5, 2, "10 1 10"));
        Assert.Contains("Stage 1 of 2 done. Next: Sign", p.Run("chat"));
        // The sign stage takes 1 more plank, leaving the 1 plank checked below out of the 5 given.
        p.Run("select 0", "use 10 1 10");
        p.Run(Strikes(4, 3, "10 1 10"));
        var o = p.Run("chat", "inv");
        Assert.Contains("The counter frame is finished.", o);
        Assert.Contains("1 game:plank-oak", o);
        Assert.Contains("1 game:saw-copper {durability=244}", o);
        // For width 1 the base, and so the built flag, is at the target block itself.
        Assert.True(((BECounter)Be(p, 10, 1, 10)).Built);
    }

    [Fact]
    public void CellsAreOrderedBuiltCancelledAndRemoved()
    {
        var p = Plan(true, "click \"Build at once\"");
        var g = p.Run("use 9 1 10", "gui");
        Assert.Contains("COUNTER CELLS", g);
        p.Run("click \"Scales\"", "click \"Order\"");
        Assert.Contains("Cell 1: Scales (buying) ordered.", p.Run("chat", "close"));
        // The plan is not used up in creative, so the planks, the nails and the hammer fill slots
        // 1 to 3 and hammer strikes come from slot 3.
        p.Run("give game:plank-oak 4", "give game:metalnailsandstrips-iron", "give game:hammer-copper",
            "select 1", "use 9 1 10", "select 2", "use 9 1 10");
        p.Run(Strikes(4, 3, "9 1 10"));
        Assert.Contains("Cell 1: Scales (buying) is built", p.Run("chat"));
        // Done lists the finished cells by zero-based index, so cell 1 appears as 0.
        Assert.Equal(new[] { 0 }, ((BECounter)Be(p, 9, 1, 10)).Done);

        // cancel: the handed-in planks drop above the block
        Cell(p, 1);
        // Handing planks in at the middle block goes to the counter's open order, here the crates
        // of cell 2.
        p.Run("click \"Crates\"", "click \"Order\"", "close", "select 1", "use 10 1 10");
        var info = p.Run("info 10 1 10");
        Assert.Contains("Cell 2: Crates", info);
        Assert.Contains("· Oak planks: 3/4", info);   // one plank went into the scales
        g = Cell(p, 1);
        // Cancelling needs a hold rather than a tap; the 3 planks already handed in to this order
        // drop on the ground.
        var o = p.Run("hold " + Tap(g, "Cancel the order"), "chat", "ground");
        Assert.Contains("Cell 2: order cancelled", o);
        Assert.Contains("ground 3 game:plank-oak", o);
        Assert.DoesNotContain("Cell 2", p.Run("close", "info 10 1 10"));   // a free cell: only the hint

        // remove: the goods of the cell go back to the owner
        Cell(p, 2);
        // A shift-use with sticks at the third block puts them on display in the crates of cell 3.
        p.Run("click \"Crates\"", "click \"Build at once\"", "close", "give game:stick 6", "select 1", "use 11 1 10 at 0.5 0.6 0.5 shift");
        Assert.NotNull(((BECounter)Be(p, 9, 1, 10)).Goods[0]);
        g = Cell(p, 2);
        // Tearing down with a hold gives the cell's 6 sticks back to the owner and empties Goods.
        o = p.Run("hold " + Tap(g, "Tear the cell down"), "chat", "inv");
        Assert.Contains("Cell 3: Crates torn down", o);
        Assert.Contains("6 game:stick", o);
        Assert.Empty(((BECounter)Be(p, 9, 1, 10)).Goods);
    }

    [Fact]
    public void ScalesSellToABuyOrderOnlyWithCashInTheTill()
    {
        // In creative, both the counter and the scales cell are built at once; 100 coppers are
        // given, and a buy order for stick is typed in field 2 on the Buying tab.
        var p = Plan(true, "click \"Build at once\"", "use 9 1 10", "click \"Scales\"", "click \"Build at once\"",
            "give evrorex:coin-copper 100", "click \"Buying (0)\"", "type 2 stick", "tick 0.3");
        p.Run("click " + Tap(p.Run("gui"), "ADD AN ORDER"), "tick 1", "close");
        // bob, standing on the customer side, offers 5 sticks while the till is still empty.
        p.Run("join bob", "give game:stick 5", "tp 10 1 7", "select 0", "use 9 1 10");
        Assert.Contains("The till cannot pay for this", p.Run("chat"));
        // A refused sale leaves bob's sticks in his hand.
        Assert.Equal(5, p.Game.Server.Players["bob"].Inv.ActiveHotbarSlot.StackSize);

        // alice's top-up puts cash in the till, and after it the same offer goes through and pays
        // bob 5 coppers.
        p.Run("as alice", "use 9 1 10", "click \"Top up\"", "tick 1", "close", "as bob", "use 9 1 10");
        var o = p.Run("chat", "inv");
        Assert.Contains("You sold 5", o);
        Assert.Contains("5 evrorex:coin-copper", o);
    }

    [Fact]
    public void BreakingLeavesNoPartInAnyRowAndDropsThePlanAndSalvage()
    {
        // width 2 (base 10 1 10), cloth canopy, trestle: 3 rows; 9 planks handed in to the frame
        var p = Plan(false, "click 1", "click \"None ›\"", "click \"On the ground ›\"", "click \"Place\"");
        Assert.Equal(3, ((BECounter)Be(p, 10, 1, 10)).Layout.Height);
        Assert.IsType<BEBigStallPart>(Be(p, 11, 3, 10));
        // All 9 planks go into the frame, and the salvage check below is measured against them.
        p.Run("give game:plank-oak 9", "select 0", "use 10 1 10");
        p.Run("join bob", "tp 10 1 7");
        // A player who does not own the counter cannot break it and only gets the not-yours
        // notice.
        Assert.Contains("no progress", p.Run("break 10 1 10"));
        Assert.Contains("notice evrorex-stall-notyours", p.Run("chat"));

        // Breaking as the owner drops the plan and 5 planks of salvage.
        var o = p.Run("as alice", "break 10 1 10", "ground");
        Assert.Contains("ground 1 evrorex:counterplan", o);
        Assert.Contains("ground 5 game:plank-oak", o);
        var w = p.Game.Server.HWorld;
        // Every block of the 2 × 3 footprint must be air, so no part is left behind in any row.
        for (int x = 10; x <= 11; x++)
            for (int y = 1; y <= 3; y++)
                Assert.Equal("game:air", w.GetBlock(new BlockPos(x, y, 10)).Code.ToString());
    }

    [Fact]
    public void ReloadKeepsTheCounterAndTheClientCopyMatches()
    {
        var p = Plan(true, "click \"Build at once\"", "use 9 1 10", "click \"Scales\"", "click \"Build at once\"");
        p.Run("click " + Tiles(p.Run("gui"))[1], "click \"Crates\"", "click \"Order\"", "close",
            "give game:plank-oak 2", "select 1", "use 10 1 10");
        // Read before reload, as the baseline the reloaded counter must match line for line.
        var before = p.Run("info 10 1 10");
        Assert.Contains("Cell 2: Crates", before);   // the client copy knows the built counter
        Assert.Contains("· Oak planks: 2/4", before);
        p.Run("reload");
        Assert.Equal(before, p.Run("info 10 1 10"));
        var be = (BECounter)Be(p, 9, 1, 10);
        Assert.True(be.Built);
        Assert.Equal(new[] { "scales", "crates", "" }, be.Layout.Cells);
        Assert.Equal(new[] { 0 }, be.Done);
        // Paid comes back empty after the reload.
        Assert.Equal("", be.Paid);

        // salvage of the 2 handed-in planks only, no plank refund for a missing payment record
        var o = p.Run("break 9 1 10", "ground");
        Assert.Contains("ground 1 game:plank-oak", o);
        Assert.DoesNotContain("ground 3 game:plank-oak", o);
    }

    [Fact]
    public void AnOldSaveDropsTheGoodsOfTheOldScalesPlaces()
    {
        var p = Plan(true, "click \"Build at once\"", "use 9 1 10", "click \"Scales\"", "click \"Build at once\"");
        // The save is written with cell 1 as scales and cell 2 as crates, both already built.
        p.Run("click " + Tiles(p.Run("gui"))[1], "click \"Crates\"", "click \"Build at once\"", "close", "save");
        // the old save: no "ctrv2", the scales cell held places 0 and 1, the crates place 2
        var file = Path.Combine(p.Game.SaveDir, "world.dat");
        var world = TreeAttribute.CreateFromBytes(File.ReadAllBytes(file));
        var blocks = world.GetTreeAttribute("blocks");
        var sw = p.Game.Server.HWorld;
        // Only block entities that carry the ctrv2 marker are rewritten: marker removed, three
        // goods places, sticks in place 0 and rope in place 2.
        foreach (var k in blocks.Keys)
            if (blocks.GetTreeAttribute(k).GetTreeAttribute("be") is ITreeAttribute t && t.HasAttribute("ctrv2"))
            {
                t.RemoveAttribute("ctrv2");
                t.SetInt("n", 3);
                t.SetItemstack("g0", new ItemStack(sw.GetItem(new AssetLocation("game:stick")), 3));
                t.SetItemstack("g2", new ItemStack(sw.GetItem(new AssetLocation("game:rope")), 1));
            }
        File.WriteAllBytes(file, world.ToBytes());
        // The player leaves and the server is disposed and built again from the edited save, so
        // the counter loads through its save-reading path.
        p.Game.Leave("alice");
        p.Game.Server.Dispose();
        p.Game.Server = new Host.ServerSide(p.Game);
        p.Game.Server.LoadFrom(p.Game.SaveDir);
        p.Game.Join("alice", false, true);

        // On the first tick the sticks from the old scales place drop to the ground, and only the
        // rope is kept as goods.
        Assert.Contains("ground 3 game:stick", p.Run("tick 0.3", "ground"));
        var be = (BECounter)Be(p, 9, 1, 10);
        Assert.Single(be.Goods);
        Assert.Equal("game:rope", be.Goods[0].Collectible.Code.ToString());
    }

    [Fact]
    public void LayoutRules()
    {
        // Normalizing clamps width 12 to 8, pads Cells to the width, blanks the unknown "foo",
        // turns the unknown wood into oak, sets Legs to false and fills in trestle as the stand.
        var l = new CounterLayout { Width = 12, Cells = new[] { "crates", "foo" }, Legs = true, Under = "sacks", Wood = "teak" }.Normalize();
        Assert.Equal(8, l.Width);
        Assert.Equal(new[] { "crates", "", "", "", "", "", "", "" }, l.Cells);
        Assert.Equal(("trestle", "sacks", "oak", false), (l.Stand, l.Under, l.Wood, l.Legs));
        // With a stone stand, Under is reset to none; width 0 is raised to 1.
        Assert.Equal("none", new CounterLayout { Width = 0, Stand = "stone", Under = "sacks" }.Normalize().Under);
        Assert.Equal(1, new CounterLayout { Width = 0 }.Normalize().Width);
        // A cloth canopy makes the layout 3 rows high, while the default layout is 1 row.
        Assert.Equal(3, new CounterLayout { Canopy = "cloth", Stand = "stone" }.Normalize().Height);
        Assert.Equal(1, new CounterLayout().Normalize().Height);

        // A trestle layout has a single carcass stage, the frame: 12 and 4 materials, 20 saw
        // strikes.
        var st = new CounterLayout { Stand = "trestle" }.Normalize().CarcassStages();
        var frame = Assert.Single(st);
        Assert.Equal((12, 4, 20, "saw"), (frame.Materials[0].Qty, frame.Materials[1].Qty, frame.Strikes, frame.Tool));

        // The pots cell needs one material, any stone matching the wildcard code, 10 of it, then
        // 10 hammer strikes.
        var pots = new CounterLayout().Normalize().CellStage("pots");
        var stones = Assert.Single(pots.Materials);
        Assert.Equal(("game:stone-*", 10, 10, "hammer"), (stones.Code, stones.Qty, pots.Strikes, pots.Tool));
    }
}
