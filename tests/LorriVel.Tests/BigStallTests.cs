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
    const string Anchor = "-1 1 -6";

    static Play SetOut(bool creative = false, string plate = "Place")
    {
        var p = new Play();
        p.Run("join alice" + (creative ? " creative" : ""), "give evrorex:stallplan", "held 0 0 -4 up", $"click \"{plate}\"");
        return p;
    }

    /// <summary>Sets out and builds the default width-3 stall as a survival player (job 2's flow).</summary>
    static (Play p, string log) Built()
    {
        var p = SetOut();
        var l = new List<string> { "give game:log-placed-oak-ud 7", "give game:plank-oak 20", "give game:metalnailsandstrips-iron 6",
            "give game:linen-normal 9", "give game:rope", "give game:saw-iron", "give game:hammer-iron" };
        // hotbar: 0 logs, 1 planks, 2 nails, 3 linen, 4 rope, 5 saw, 6 hammer
        foreach (var s in new[] { 0, 1, 2 }) l.AddRange(new[] { $"select {s}", $"use {Anchor}" });
        l.Add("select 5");
        for (int i = 0; i < 24; i++) l.AddRange(new[] { $"use {Anchor}", "tick 0.3" });
        l.AddRange(new[] { "chat", $"mesh {Anchor}" });
        foreach (var s in new[] { 3, 0, 4, 1 }) l.AddRange(new[] { $"select {s}", $"use {Anchor}" });
        l.Add("select 6");
        for (int i = 0; i < 27; i++) l.AddRange(new[] { $"use {Anchor}", "tick 0.3" });
        l.AddRange(new[] { "chat", $"mesh {Anchor}" });
        return (p, p.Run(l.ToArray()));
    }

    static int Tap(Play p, string text)
    {
        var m = Regex.Match(p.Run("gui"), @"\[(\d+)\] \w+ ""?" + Regex.Escape(text) + "\"");
        Assert.True(m.Success, "no tappable " + text);
        return int.Parse(m.Groups[1].Value);
    }

    static BEBigStall Be(Play p, int x = -1, int y = 1, int z = -6) => p.Game.Server.HWorld.GetBlockEntity(new BlockPos(x, y, z)) as BEBigStall;
    static string Code(Play p, int x, int y, int z) => p.Game.Server.HWorld.GetBlock(new BlockPos(x, y, z)).Code.ToString();

    /// <summary>Opens the owner window on shop → structure and taps the tile.</summary>
    static void Tile(Play p, string tile)
    {
        p.Run($"use {Anchor}");
        if (!p.Run("gui").Contains("Tooltip \"" + tile + " — ")) p.Run("click \"" + Lang.Get("evrorex:stall-tab-shop") + "\"", "click \"" + Lang.Get("evrorex:shop-sub-struct") + "\"");
        var gui = p.Run("gui");
        var m = Regex.Match(gui, @"Tooltip """ + Regex.Escape(tile) + @" — [^""]*""[^\n]*\n(?:[^\[\n]*\n)*?\s*\[(\d+)\]");
        Assert.True(m.Success, "no tile " + tile + "\n" + gui);
        p.Run("click " + m.Groups[1].Value);
    }

    static void Order(Play p, string tile, string module)
    {
        Tile(p, tile);
        p.Run($"click \"{module}\"", "click \"" + Lang.Get("evrorex:struct-confirm") + "\"", "close");
    }

    [Fact]
    public void SetOutPlan()
    {
        var p = SetOut();
        var be = Be(p);
        Assert.Equal("evrorex:bigstall-w3-north", be.Block.Code.ToString());
        Assert.Equal(26, p.Game.Server.HWorld.BlockIds.Count(kv => p.Game.Server.HWorld.GetBlock(kv.Value).Code.ToString() == "evrorex:bigstallpart"));
        Assert.Equal("evrorex:bigstallpart", Code(p, 0, 1, -4));
        var tree = p.Run($"be {Anchor}");
        Assert.Contains("owner = alice", tree);
        Assert.Contains("\"Width\":3", tree);
        Assert.Contains("cstage = 0", tree);
        Assert.DoesNotContain("stallplan", p.Run("inv"));
        Assert.Contains("The stall site is marked out", p.Run("chat"));

        var c = SetOut(true, "Build at once");
        Assert.True(Be(c).Built);
        Assert.Contains("evrorex:stallplan", c.Run("inv"));

        // a block in the footprint: the window says so, the server's notice too, nothing is built
        var bad = new Play();
        bad.Run("join alice", "give evrorex:stallplan", "give game:log-placed-oak-ud", "place game:log-placed-oak-ud 0 1 -5", "held 0 0 -4 up");
        Assert.Contains(Lang.Get("evrorex:stallplan-place-bad"), bad.Run("gui"));
        bad.Run("click \"Place\"");
        Assert.Contains("notice evrorex-stall: There is no room for the stall here.", bad.Run("chat"));
        Assert.Null(Be(bad));
    }

    [Fact]
    public void BuildFrame()
    {
        var (p, log) = Built();
        Assert.Contains("Frame: all materials are in", log);
        Assert.Contains("Stage 1 of 2 done", log);
        Assert.Contains("The stall is finished.", log);
        var meshes = Regex.Matches(log, @"vertices (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.True(meshes[1] > meshes[0]);
        Assert.True(Be(p).Built);
        var tree = p.Run($"be {Anchor}");
        Assert.Contains("c0#1 = item|game:plank-oak|18", tree);
        Assert.Contains("c1#0 = item|game:linen-normal|9", tree);
    }

    [Fact]
    public void FrameMistakesAndThrottle()
    {
        var p = SetOut();
        p.Run("give game:rope", "select 0", $"use {Anchor}");
        Assert.Contains("still need", p.Run("chat"));
        p.Run("give game:log-placed-oak-ud 5", "give game:plank-oak 18", "give game:metalnailsandstrips-iron 6", "give game:saw-iron");
        p.Run("select 1", $"use {Anchor}", "select 2", $"use {Anchor}", "select 3", $"use {Anchor}", "select 0", $"use {Anchor}");
        Assert.Contains("saw", p.Run("chat").Split('\n').Last(l => l.Contains("notice")));
        p.Run("select 4", $"use {Anchor}", $"use {Anchor}", "tick 0.3", $"use {Anchor}");
        Assert.Contains("c0 = 2", p.Run($"be {Anchor}"));
    }

    [Fact]
    public void OrderBuildCancelRemove()
    {
        var (p, _) = Built();
        Order(p, "front 2", "Counter");
        Assert.Equal("counter", Be(p).Layout.Cells[1]);
        Assert.Contains("Counter ordered", p.Run("chat"));
        // the counter: 12 planks, 2 nails, 1 linen, 10 hammer strikes, on its own cell
        p.Run("give game:plank-oak 12", "give game:metalnailsandstrips-iron 2", "give game:linen-normal 1");
        p.Run("select 0", "use 0 1 -4 up", "select 1", "use 0 1 -4 up", "select 2", "use 0 1 -4 up", "select 6");
        for (int i = 0; i < 10; i++) p.Run("use 0 1 -4 up", "tick 0.3");
        Assert.Contains("f1", Be(p).Done);
        Assert.Contains("Counter is built", p.Run("chat"));
        Assert.True(Be(p).Places > 0);

        Order(p, "left side", "Table");
        Assert.Equal("evrorex:bigstallpart", Code(p, -2, 1, -6));
        Assert.Equal("evrorex:bigstallpart", Code(p, -2, 3, -4));
        Tile(p, "left side");
        p.Run("hold " + Tap(p, Lang.Get("evrorex:struct-cancel-order")), "close");
        Assert.Equal("game:air", Code(p, -2, 1, -6));
        Assert.Contains("order for left side is cancelled", p.Run("chat"));

        Tile(p, "front 2");
        p.Run("hold " + Tap(p, Lang.Get("evrorex:struct-remove")), "close");
        Assert.Equal("", Be(p).Layout.Cells[1]);
        Assert.Contains("removed", p.Run("chat"));
        var ground = p.Run("ground");
        Assert.Contains("game:plank-oak", ground);     // half of the 12 planks, salvaged
        Assert.DoesNotContain("12 game:plank-oak", ground);
    }

    static string Hold(Play p, string key) { p.Run($"use {Anchor}"); if (!p.Run("gui").Contains(Lang.Get(key))) p.Run("click \"" + Lang.Get("evrorex:stall-tab-shop") + "\""); return p.Run("hold " + Tap(p, Lang.Get(key)), "close", "chat"); }

    [Fact]
    public void ResizeRightLeftAndMistakes()
    {
        var (p, _) = Built();
        // short: the need is listed, nothing is taken
        p.Run("give game:log-placed-oak-ud 1", "give game:plank-oak 6", "give game:metalnailsandstrips-iron 2", "give game:linen-normal 2");
        Assert.Contains("Not enough", Hold(p, "evrorex:resize-grow-r"));
        Assert.Contains("2 game:linen-normal", p.Run("inv"));
        p.Run("give game:linen-normal 1");
        Assert.Contains("The stall is now 4", Hold(p, "evrorex:resize-grow-r"));
        Assert.Equal("evrorex:bigstall-w4-north", Code(p, -1, 1, -6));
        Assert.Equal("evrorex:bigstallpart", Code(p, 2, 1, -4));
        Assert.DoesNotContain("linen", p.Run("inv"));
        Assert.True(Be(p).Built);

        var c = SetOut(true, "Build at once");
        Order(c, "front 1", "Counter");
        Hold(c, "evrorex:resize-grow-l");
        Assert.Null(Be(c));
        var moved = Be(c, -2, 1, -6);
        Assert.Equal("evrorex:bigstall-w4-north", moved.Block.Code.ToString());
        Assert.Contains("f2", moved.Done);
        Assert.Equal("counter", moved.Layout.Cells[1]);
        Hold(c, "evrorex:resize-shrink-r");
        Hold(c, "evrorex:resize-shrink-r");
        Assert.Contains("cannot be made any narrower", Hold(c, "evrorex:resize-shrink-r"));
    }
}
