// The big stall: plan, frame, modules, slots, resize, pack, sign, break; driven as the console does.
using System.Reflection;
using System.Text.RegularExpressions;
using EvroRex;
using Host;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class BigStallTests
{
    /// <summary>
    /// The stall anchor as "x y z". Setting out with the default plan from the top of 0 0 -4 puts
    /// the server block entity here, and Be's default arguments repeat the same position as
    /// separate integers.
    /// </summary>
    const string Anchor = "-1 1 -6";

    /// <summary>
    /// Returns a world in which alice has joined (in creative mode when asked), been given one
    /// stall plan, aimed it at the top face of 0 0 -4 and clicked the plate with the given label.
    /// The default "Place" only marks out an unbuilt site. Tests that pass the instant-place label
    /// get a finished stall instead.
    /// </summary>
    static Play SetOut(bool creative = false, string plate = "Place")
    {
        var p = new Play();
        p.Run("join alice" + (creative ? " creative" : ""), "give evrorex:stallplan", "held 0 0 -4 up", $"click \"{plate}\"");
        return p;
    }

    /// <summary>Sets out and builds the default width-3 stall as a survival player (job 2's flow).</summary>
    static (Play p, string log) Built()
    {
        // Builds on a marked-out survival site. Each use of the anchor hands in whatever the
        // selected slot holds, so the hotbar order written below decides which material goes in at
        // each step.
        var p = SetOut();
        var l = new List<string> { "give game:log-placed-oak-ud 7", "give game:plank-oak 20", "give game:metalnailsandstrips-iron 6",
            "give game:linen-normal 9", "give game:rope", "give game:saw-iron", "give game:hammer-iron" };
        // hotbar: 0 logs, 1 planks, 2 nails, 3 linen, 4 rope, 5 saw, 6 hammer
        foreach (var s in new[] { 0, 1, 2 }) l.AddRange(new[] { $"select {s}", $"use {Anchor}" });
        // Slot 5 holds the saw for the frame stage. Each strike is followed by a 0.3 second tick.
        // FrameMistakesAndThrottle shows that a strike without a tick before it can go uncounted:
        // three uses with a tick only before the last leave c0 at 2.
        l.Add("select 5");
        for (int i = 0; i < 24; i++) l.AddRange(new[] { $"use {Anchor}", "tick 0.3" });
        // The "chat" and "mesh" output at this point becomes part of the returned log. BuildFrame
        // reads the first "vertices" figure from it and compares that with the one after the
        // finish.
        l.AddRange(new[] { "chat", $"mesh {Anchor}" });
        // Second stage: linen, logs, rope and planks are handed in, in that order, and then slot 6
        // strikes with the hammer 27 times.
        foreach (var s in new[] { 3, 0, 4, 1 }) l.AddRange(new[] { $"select {s}", $"use {Anchor}" });
        l.Add("select 6");
        for (int i = 0; i < 27; i++) l.AddRange(new[] { $"use {Anchor}", "tick 0.3" });
        l.AddRange(new[] { "chat", $"mesh {Anchor}" });
        // The result is the concatenated output of the whole script run in one call. Callers
        // search it for the stage messages.
        return (p, p.Run(l.ToArray()));
    }

    /// <summary>
    /// Finds the index that the "gui" dump prints in brackets before a widget whose label is text,
    /// with an optional opening quote. For example, a line "[12] HoldPlate \"Remove\"" gives 12.
    /// The test fails here if no such widget is listed.
    /// </summary>
    static int Tap(Play p, string text)
    {
        var m = Regex.Match(p.Run("gui"), @"\[(\d+)\] \w+ ""?" + Regex.Escape(text) + "\"");
        Assert.True(m.Success, "no tappable " + text);
        return int.Parse(m.Groups[1].Value);
    }

    /// <summary>
    /// Server-side lookup cast to BEBigStall. The result is null when nothing or another type sits
    /// there, and ResizeRightLeftAndMistakes relies on that after a left grow moves the anchor.
    /// </summary>
    static BEBigStall Be(Play p, int x = -1, int y = 1, int z = -6) => p.Game.Server.HWorld.GetBlockEntity(new BlockPos(x, y, z)) as BEBigStall;
    static string Code(Play p, int x, int y, int z) => p.Game.Server.HWorld.GetBlock(new BlockPos(x, y, z)).Code.ToString();

    /// <summary>Opens the owner window on shop → structure and taps the tile.</summary>
    static void Tile(Play p, string tile)
    {
        p.Run($"use {Anchor}");
        // Using the anchor opens the window. The shop tab and its structure sub-tab are clicked
        // only when the tile's tooltip is not already in the dump, so the helper works whichever
        // tab the window reopens on.
        if (!p.Run("gui").Contains("Tooltip \"" + tile + " — ")) p.Run("click \"" + Lang.Get("evrorex:stall-tab-shop") + "\"", "click \"" + Lang.Get("evrorex:shop-sub-struct") + "\"");
        var gui = p.Run("gui");
        // Matches the tooltip line "tile — …", lazily skips the following lines that hold no '[',
        // and captures the first bracketed index after them: the clickable element listed right
        // after that tooltip.
        var m = Regex.Match(gui, @"Tooltip """ + Regex.Escape(tile) + @" — [^""]*""[^\n]*\n(?:[^\[\n]*\n)*?\s*\[(\d+)\]");
        Assert.True(m.Success, "no tile " + tile + "\n" + gui);
        p.Run("click " + m.Groups[1].Value);
    }

    static void Order(Play p, string tile, string module)
    {
        Tile(p, tile);
        // The module is chosen by its visible label, the order is confirmed and the window is
        // closed, so the next Tile call opens it fresh.
        p.Run($"click \"{module}\"", "click \"" + Lang.Get("evrorex:struct-confirm") + "\"", "close");
    }

    [Fact]
    public void SetOutPlan()
    {
        var p = SetOut();
        var be = Be(p);
        Assert.Equal("evrorex:bigstall-w3-north", be.Block.Code.ToString());
        // Every BlockIds entry whose block code is the part block is counted; the default site
        // must produce exactly 26.
        Assert.Equal(26, p.Game.Server.HWorld.BlockIds.Count(kv => p.Game.Server.HWorld.GetBlock(kv.Value).Code.ToString() == "evrorex:bigstallpart"));
        Assert.Equal("evrorex:bigstallpart", Code(p, 0, 1, -4));
        var tree = p.Run($"be {Anchor}");
        Assert.Contains("owner = alice", tree);
        Assert.Contains("\"Width\":3", tree);
        Assert.Contains("cstage = 0", tree);
        Assert.DoesNotContain("stallplan", p.Run("inv"));
        Assert.Contains("The stall site is marked out", p.Run("chat"));

        // A creative placement with the instant plate yields a finished stall and leaves the plan
        // item in the inventory.
        var c = SetOut(true, Lang.Get("evrorex:stallplan-place-instant"));
        Assert.True(Be(c).Built);
        Assert.Contains("evrorex:stallplan", c.Run("inv"));

        // a block in the footprint: the window says so, the server's notice too, nothing is built
        var bad = new Play();
        // A log placed at 0 1 -5, inside the footprint, makes the target invalid before the player
        // even clicks.
        bad.Run("join alice", "give evrorex:stallplan", "give game:log-placed-oak-ud", "place game:log-placed-oak-ud 0 1 -5", "held 0 0 -4 up");
        Assert.Contains(Lang.Get("evrorex:stallplan-place-bad"), bad.Run("gui"));
        bad.Run("click \"Place\"");
        Assert.Contains("notice evrorex-stall: " + Lang.Get("game:placefailure-evrorex-bigstall-nospace"), bad.Run("chat"));
        Assert.Null(Be(bad));
    }

    [Fact]
    public void BuildFrame()
    {
        var (p, log) = Built();
        Assert.Contains("Frame: all materials are in", log);
        Assert.Contains("Stage 1 of 2 done", log);
        Assert.Contains(Lang.Get("evrorex:bigstall-finished"), log);
        // The vertex counts are taken in log order: the mesh after the frame stage, then the mesh
        // after the finish. The finished stall must have more vertices.
        var meshes = Regex.Matches(log, @"vertices (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.True(meshes[1] > meshes[0]);
        Assert.True(Be(p).Built);
        var tree = p.Run($"be {Anchor}");
        // Ledger lines record what each stage took: 18 of the 20 planks went into stage 0, and all
        // 9 linen went into stage 1.
        Assert.Contains("c0#1 = item|game:plank-oak|18", tree);
        Assert.Contains("c1#0 = item|game:linen-normal|9", tree);
    }

    [Fact]
    public void FrameMistakesAndThrottle()
    {
        var p = SetOut();
        // Rope is given first, so it sits in slot 0. Using it on a fresh site is refused, and chat
        // shows the frame's need line; the need text is built with an empty second argument and
        // trimmed so that it matches.
        p.Run("give game:rope", "select 0", $"use {Anchor}");
        Assert.Contains(Lang.Get("evrorex:bigstall-need", "Frame", "").TrimEnd(), p.Run("chat"));
        p.Run("give game:log-placed-oak-ud 5", "give game:plank-oak 18", "give game:metalnailsandstrips-iron 6", "give game:saw-iron");
        // Logs, planks and nails are handed in from slots 1 to 3. Using the rope in slot 0 again
        // then brings the message asking for the saw, because the materials are complete and only
        // the tool is missing.
        p.Run("select 1", $"use {Anchor}", "select 2", $"use {Anchor}", "select 3", $"use {Anchor}", "select 0", $"use {Anchor}");
        Assert.Contains(Lang.Get("evrorex:bigstall-site-needtool-saw"), p.Run("chat"));
        p.Run("select 4", $"use {Anchor}", $"use {Anchor}", "tick 0.3", $"use {Anchor}");
        Assert.Contains("c0 = 2", p.Run($"be {Anchor}"));
    }

    [Fact]
    public void OrderBuildCancelRemove()
    {
        var (p, _) = Built();
        Order(p, "front 2", "Counter");
        // "front 2" is the tile for Layout.Cells[1]. The dumps and LookedSlot call that cell f1.
        Assert.Equal("counter", Be(p).Layout.Cells[1]);
        Assert.Contains("Counter ordered", p.Run("chat"));
        // the counter: 12 planks, 2 nails, 1 linen, 10 hammer strikes, on its own cell
        p.Run("give game:plank-oak 12", "give game:metalnailsandstrips-iron 2", "give game:linen-normal 1");
        // Materials and strikes go to the top face of 0 1 -4, the part block in front of the
        // anchor. That face routes them to the front cell f1 instead of the stall's own stages.
        p.Run("select 0", "use 0 1 -4 up", "select 1", "use 0 1 -4 up", "select 2", "use 0 1 -4 up", "select 6");
        for (int i = 0; i < 10; i++) p.Run("use 0 1 -4 up", "tick 0.3");
        Assert.Contains("f1", Be(p).Done);
        Assert.Contains("Counter is built", p.Run("chat"));
        // A finished counter makes the stall report a positive Places count.
        Assert.True(Be(p).Places > 0);

        Order(p, "left side", "Table");
        // Ordering a side module widens the footprint at once: part blocks appear at -2 1 -6 and
        // -2 3 -4, outside the width-3 body.
        Assert.Equal("evrorex:bigstallpart", Code(p, -2, 1, -6));
        Assert.Equal("evrorex:bigstallpart", Code(p, -2, 3, -4));
        Tile(p, "left side");
        // Cancel and remove are hold plates, so they are triggered with "hold" on the tapped
        // index. Cancelling the unbuilt side order clears its extra part blocks again.
        p.Run("hold " + Tap(p, Lang.Get("evrorex:struct-cancel-order")), "close");
        Assert.Equal("game:air", Code(p, -2, 1, -6));
        Assert.Contains(Lang.Get("evrorex:struct-cancelled", "left side"), p.Run("chat"));

        Tile(p, "front 2");
        p.Run("hold " + Tap(p, Lang.Get("evrorex:struct-remove")), "close");
        Assert.Equal("", Be(p).Layout.Cells[1]);
        Assert.Contains(Lang.Get("evrorex:struct-removed", "front 2", "Counter"), p.Run("chat"));
        // Removing the built counter empties the cell and drops salvage. The two asserts together
        // require some planks on the ground, but not the full 12.
        var ground = p.Run("ground");
        Assert.Contains("game:plank-oak", ground);     // half of the 12 planks, salvaged
        Assert.DoesNotContain("12 game:plank-oak", ground);
    }

    /// <summary>
    /// Opens the window, switches to the shop tab only when the plate's label is not already shown,
    /// holds that plate, closes the window and returns the chat output for the caller to check.
    /// </summary>
    static string Hold(Play p, string key) { p.Run($"use {Anchor}"); if (!p.Run("gui").Contains(Lang.Get(key))) p.Run("click \"" + Lang.Get("evrorex:stall-tab-shop") + "\""); return p.Run("hold " + Tap(p, Lang.Get(key)), "close", "chat"); }

    [Fact]
    public void ResizeRightLeftAndMistakes()
    {
        var (p, _) = Built();
        // short: the need is listed, nothing is taken
        p.Run("give game:log-placed-oak-ud 1", "give game:plank-oak 6", "give game:metalnailsandstrips-iron 2", "give game:linen-normal 2");
        // A right grow costs one log, six planks, two nails and three linen (see the CostDiff
        // check below). With only two linen it fails, and both linen stay in the inventory.
        Assert.Contains("Not enough", Hold(p, "evrorex:resize-grow-r"));
        Assert.Contains("2 game:linen-normal", p.Run("inv"));
        p.Run("give game:linen-normal 1");
        // After the third linen the anchor block at -1 1 -6 becomes the width-4 variant, and a new
        // part column appears at x 2.
        Assert.Contains("The stall is now 4", Hold(p, "evrorex:resize-grow-r"));
        Assert.Equal("evrorex:bigstall-w4-north", Code(p, -1, 1, -6));
        Assert.Equal("evrorex:bigstallpart", Code(p, 2, 1, -4));
        Assert.DoesNotContain("linen", p.Run("inv"));
        Assert.True(Be(p).Built);

        // a left grow: the anchor moves, f0 becomes f1 and its unfinished order keeps its ledger
        var c = SetOut(true, "Build at once");
        // "Build at once" is the instant-place label written out.
        Order(c, "front 1", "Counter");
        // Five planks go to front cell f0 through -1 1 -4, leaving an order that is started but
        // unfinished.
        c.Run("give game:plank-oak 5", "give game:hammer-iron", "select 1", "use -1 1 -4 up", "select 2", "use -1 1 -4 up");
        Assert.Contains("slot:f0#0 = 5", c.Run($"be {Anchor}"));
        // A left grow moves the anchor one block west to -2 1 -6, so the old position holds no
        // stall. Every cell index shifts by one, and both the count key and the ledger key move
        // from f0 to f1.
        Hold(c, "evrorex:resize-grow-l");
        Assert.Null(Be(c));
        var moved = Be(c, -2, 1, -6);
        Assert.Equal("evrorex:bigstall-w4-north", moved.Block.Code.ToString());
        Assert.Equal("counter", moved.Layout.Cells[1]);
        var tree = c.Run("be -2 1 -6");
        Assert.Contains("slot:f1#0 = 5", tree);
        Assert.Contains("slot:f1#0 = item|game:plank-oak|5", tree);
        Assert.DoesNotContain("slot:f0", tree);
        Assert.True(moved.Built);
        // Two right shrinks take the stall from 4 to 3 cells and then from 3 to 2.
        var sh = Hold(c, "evrorex:resize-shrink-r");
        Assert.True(sh.Contains(Lang.Get("evrorex:resize-done", "3 cells")), sh);
        Hold(c, "evrorex:resize-shrink-r");
        // at width 2 the window offers no narrowing; the packet itself is refused
        c.Run($"use {Anchor}");
        // At width 2 the shrink plate is still listed, but marked off.
        Assert.Contains("HoldPlate \"" + Lang.Get("evrorex:resize-shrink-r") + "\" 900ms danger (off)", c.Run("gui"));
        var cbe = (BEBigStall)c.Game.Clients["alice"].HWorld.GetBlockEntity(new BlockPos(-2, 1, -6));
        // The request is sent straight from the client's copy with the payload "-r", past the
        // disabled plate. The server answers with the minimum-width message.
        cbe.Send(7325, System.Text.Encoding.UTF8.GetBytes("-r"));
        Assert.Contains(Lang.Get("evrorex:resize-min"), c.Run("chat"));
    }

    [Fact]
    public void NamePackSetOutAgainReloadBreak()
    {
        var p = SetOut(true, Lang.Get("evrorex:stallplan-place-instant"));
        Order(p, "front 2", "Counter");
        // The name typed with three spaces is stored as "My Shop", so runs of spaces collapse.
        p.Run($"use {Anchor}", "type 2 My   Shop", "close");
        Assert.Contains("shopName = My Shop", p.Run($"be {Anchor}"));

        // save/reload keeps every SaveExtra key; the client copy is built and opens the owner window
        p.Run("give game:plank-oak 3", "select 1", "use 0 1 -4 up");
        // The three planks in f1 put an unfinished slot count into the dump. Save and reload must
        // then reproduce the dump character for character.
        var before = p.Run($"be {Anchor}");
        p.Run("save", "reload");
        Assert.Equal(before, p.Run($"be {Anchor}"));
        // The client's copy also comes back built, with the same layout.
        var cbe = (BEBigStall)p.Game.Clients["alice"].HWorld.GetBlockEntity(new BlockPos(-1, 1, -6));
        Assert.True(cbe.Built);
        Assert.Equal("counter", cbe.Layout.Cells[1]);
        Assert.Contains("slot:f1#0 = 3", before);
        p.Run($"use {Anchor}");
        Assert.Contains("lhstall-owner", p.Run("gui"));
        p.Run("close");

        // Packing turns both the anchor and its parts into air. The plan item then carries the
        // stall as an "lhstall" attribute tree that includes the shop name.
        Hold(p, "evrorex:pack-button");
        Assert.Equal("game:air", Code(p, -1, 1, -6));
        Assert.Equal("game:air", Code(p, 0, 1, -4));
        var inv = p.Run("inv");
        Assert.Contains("lhstall={", inv);
        Assert.Contains("shopName=My Shop", inv);
        // set out again two cells farther: same layout and stage, the placer owns it
        var slot = Regex.Match(inv, @"hotbar (\d+): 1 evrorex:stallplan \{lhstall").Groups[1].Value;
        // The packed plan's hotbar slot is found in the dump, and bob joins in creative mode
        // before control returns to alice.
        p.Run("join bob creative", "as alice");
        // Aiming at 0 0 -6, two blocks farther north than before, puts the new anchor at -1 1 -8.
        p.Run("select " + slot, "held 0 0 -6 up", "click \"" + Lang.Get("evrorex:stallplan-packed-place") + "\"");
        Assert.Contains(Lang.Get("evrorex:stallplan-packed-placed"), p.Run("chat"));
        var moved = Be(p, -1, 1, -8);
        Assert.True(moved.Built);
        Assert.Equal("", moved.Layout.Cells[1]);              // the unbuilt order was refunded on packing
        // The refund is searched in the inventory captured before packing together with the
        // ground.
        Assert.Contains("3 game:plank-oak", inv + p.Run("ground"));
        Assert.Equal("My Shop", moved.ShopName);

    }

    [Fact]
    public void BreakIt()
    {
        var p = SetOut();
        // Five logs are handed in to alice's unfinished site. A hit from bob then makes no
        // progress and brings the not-yours notice.
        p.Run("give game:log-placed-oak-ud 5", $"use {Anchor}", "join bob");
        Assert.Contains("no progress", p.Run($"hit {Anchor}"));
        Assert.Contains("notice evrorex-stall-notyours", p.Run("chat"));
        p.Run("as alice");
        // Breaking the anchor also clears the part blocks. It drops the plan and part of the
        // deposited logs, fewer than all five.
        Assert.Contains("broke evrorex:bigstall-w3-north", p.Run($"break {Anchor}"));
        Assert.Equal("game:air", Code(p, 0, 1, -4));
        var ground = p.Run("ground");
        Assert.Contains("ground 1 evrorex:stallplan", ground);
        Assert.Contains("game:log-placed-oak-ud", ground);             // the deposit, salvaged
        Assert.DoesNotContain("5 game:log-placed-oak-ud", ground);
    }

    [Fact]
    public void LedgerRulesCostAndLookedSlot()
    {
        // ParseDep and AddDep are private static methods, so they are reached by reflection.
        var parse = typeof(BEBigStall).GetMethod("ParseDep", BindingFlags.NonPublic | BindingFlags.Static);
        var add = typeof(BEBigStall).GetMethod("AddDep", BindingFlags.NonPublic | BindingFlags.Static);
        // Entries are separated by ';' and read as kind|code|qty. A missing quantity takes the
        // second argument (here 5). The entries "x|y|z" (non-numeric count) and "bad" (too few
        // parts) are dropped.
        var parsed = (List<(string, string, int)>)parse.Invoke(null, new object[] { "item|a|3;block|b;x|y|z;bad", 5 });
        Assert.Equal(new List<(string, string, int)> { ("item", "a", 3), ("block", "b", 5) }, parsed);
        // Arguments are the ledger, its count, then kind, code and amount. The same kind and code
        // are summed (3 + 2 = 5), and a new pair is appended after ';'. An entry with no count
        // first takes the count argument, so "item|a" becomes "item|a|4" before "item|c|1" is
        // added.
        Assert.Equal("item|a|5", add.Invoke(null, new object[] { "item|a|3", 3, "item", "a", 2 }));
        Assert.Equal("item|a|3;block|b|1", add.Invoke(null, new object[] { "item|a|3", 3, "block", "b", 1 }));
        Assert.Equal("item|a|4;item|c|1", add.Invoke(null, new object[] { "item|a", 4, "item", "c", 1 }));

        // The cost of a right grow is the difference between a normalized default layout and the
        // same layout resized by "+r". It comes out as four wildcard or fixed material lines with
        // their quantities.
        var diff = BEBigStall.CostDiff(new StallLayout().Normalize(), BEBigStall.Resized(new StallLayout().Normalize(), "+r"), false);
        Assert.Equal(new[] { "game:log-placed-* 1", "game:plank-oak 6", "game:metalnailsandstrips-* 2", "game:linen-* 3" },
            diff.Select(m => m.Code + " " + m.Qty).ToArray());

        // LookedSlot: the front cell f1 is found the same on every side
        var p = new Play();
        p.Run("join alice creative");
        // For each side, the plan is placed at the given x and z. The face then clicked on the
        // part block in front is the opposite of the stall's side, and the hit point lies at the
        // middle of that face.
        foreach (var (side, x, z, face, hit) in new[] { ("north", 0, -4, "south", "0.5 0.5 1"), ("east", 4, 0, "west", "0 0.5 0.5"), ("south", 0, 4, "north", "0.5 0.5 0"), ("west", -4, 0, "east", "1 0.5 0.5") })
        {
            p.Run("give evrorex:stallplan", $"held {x} 0 {z} up", "click \"" + Lang.Get("evrorex:stallplan-place-instant") + "\"");
            // Single picks the stall whose side variant matches, so each loop pass must add
            // exactly one stall with a side not yet used.
            var be = p.Game.Server.HWorld.BlockEntities.Values.OfType<BEBigStall>().Single(b => b.Block.Variant["side"] == side);
            p.Run($"use {x} 1 {z} {face} at {hit}");
            // LookedSlot must name the front cell f1 whichever way the stall faces.
            Assert.Equal("f1", be.LookedSlot(p.Game.Server.Players["alice"]));
            p.Run("close");
        }
    }
}
