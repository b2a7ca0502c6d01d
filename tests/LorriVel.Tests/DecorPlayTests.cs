// Decor to play with, through the stand-in game: garlands between hooks, the archery target, the
// training dummy, the war table's map and the wall charts of map sheets.
using LorriVel.Decor;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace LorriVel.Tests;

public class DecorPlayTests
{
    static Play Start(params string[] lines)
    {
        var p = new Play();
        p.Run("join alice");
        p.Run(lines);
        return p;
    }

    static int Count(string text, string part) => text.Split(part).Length - 1;

    // ---- garlands ----

    // planks at 5 1 5 and 9 1 5, two festive garlands in hand
    static Play Garland(params string[] more)
    {
        var p = Start("give game:planks-oak 2", "place game:planks-oak 5 1 5", "place game:planks-oak 9 1 5", "give lorravia:garland-festive 2");
        p.Run(more);
        return p;
    }

    [Fact]
    public void GarlandIsStrungBetweenTwoHooks()
    {
        var p = Garland();
        var o = p.Run("held 5 1 5 up at 0.3 1 0.6", "inv", "chat", "be 5 2 5");
        Assert.Contains("{lhgAx=5, lhgAy=2, lhgAz=5}", o);
        Assert.Contains("within 12 blocks", o);
        Assert.Contains("BEGarland lorravia:garlandhook-down", o);
        Assert.Contains("ancx = 0.3", o);
        Assert.Contains("ancy = 0.02", o);
        Assert.Contains("BEGarland lorravia:garlandhook-down", p.Run("held 9 1 5 up", "be 9 2 5"));
        o = p.Run("be 5 2 5", "inv", "chat", "mesh 5 2 5");
        Assert.Contains("n = 1", o);
        Assert.Contains("dx0 = 4", o);
        Assert.Contains("st0 = festive", o);
        Assert.Contains("hotbar 0: 1 lorravia:garland-festive", o);
        Assert.DoesNotContain("lhgAx", o);
        Assert.Contains("Garland strung", o);
        // the generated hook, rope and pennants stand for the block's mesh: more than the lone far hook's
        Assert.Contains("(own mesh only)", o);
        int Vertices(string m) => int.Parse(System.Text.RegularExpressions.Regex.Match(m, @"vertices (\d+)").Groups[1].Value);
        Assert.True(Vertices(o) > 4 * Vertices(p.Run("mesh 9 2 5")));
    }

    [Fact]
    public void GarlandSpansFallWhenTheirHooksGo()
    {
        var p = Garland("give game:planks-oak", "place game:planks-oak 5 1 9",
            "held 5 1 5 up", "held 9 1 5 up", "held 5 2 5 up", "held 5 1 9 up");
        // both far hooks stand: the check keeps the spans
        var o = p.Run("tick 3", "be 5 2 5", "ground");
        Assert.Contains("n = 2", o);
        Assert.DoesNotContain("ground 1", o);
        // a hook loses its support and breaks; the next check drops its span
        o = p.Run("break 9 1 5", "be 9 2 5", "tick 3", "be 5 2 5");
        Assert.Contains("no block entity at 9 2 5", o);
        Assert.Contains("n = 1", o);
        Assert.Contains("dz0 = 4", o);
        o = p.Run("ground");
        Assert.Contains("ground 1 lorravia:garland-festive at 5.5 2.5 5.5", o);
        Assert.DoesNotContain("garlandhook", o);
        // breaking the first hook drops every span it holds at once
        o = p.Run("break 5 1 5", "ground");
        Assert.Equal(2, Count(o, "lorravia:garland-festive"));
    }

    [Fact]
    public void GarlandRefusesBadPointsAndForgetsOnShift()
    {
        var p = Garland("held 5 1 5 up", "chat");
        var o = p.Run("held 5 2 5 up", "held 18 0 5 up", "give game:planks-oak", "place game:planks-oak 7 1 5", "held 7 0 5 up", "chat", "be 5 2 5");
        Assert.Contains("notice lhgarland: That is the garland's first point", o);
        Assert.Contains("notice lhgarland: Too far: a garland spans at most 12 blocks", o);
        Assert.Contains("notice lhgarland: A garland hook cannot go there", o);
        Assert.Contains("n = 0", o);
        o = p.Run("held 9 1 5 up shift", "chat", "inv", "held 9 1 5 up", "be 9 2 5", "be 5 2 5");
        Assert.Contains("First garland point forgotten", o);
        Assert.Contains("hotbar 0: 2 lorravia:garland-festive\n", o.Replace("\r", ""));
        // after the reset the click starts anew: a lone hook, no span from the old one
        Assert.Contains("BEGarland lorravia:garlandhook-down", o);
        Assert.DoesNotContain("dx0", o);
    }

    // ---- archery target ----

    // a target at 5 1 5 facing the player (north), ticked once; a bow and arrows in hand (slot 0)
    static Play Target()
    {
        var p = Start("give lorravia:archerytarget-north", "place lorravia:archerytarget-north 5 1 5", "tick 1",
            "give game:bow-simple", "give game:arrow-flint 9");
        return p;
    }

    [Fact]
    public void ArcheryTargetScoresAShot()
    {
        var p = Target();
        var o = p.Run("held 5 1 5 north at 0.5 0.59375 0", "tick 1", "chat", "info 5 1 5", "be 5 1 5", "inv");
        Assert.Contains("spawned entity 2 game:arrow-flint at 5.5 1.59 5", o);
        Assert.Contains("Hit for 10 points. Series: 1 shots, 10 points", o);
        Assert.Contains("Last series: 1 shots, 10 points", o);
        Assert.Contains("shots = 1", o);
        Assert.Contains("sum = 10", o);
        Assert.Contains("8 game:arrow-flint", o);
    }

    [Fact]
    public void ArcheryTargetRingsSeriesAndUncountedArrows()
    {
        var p = Start("give lorravia:archerytarget-north", "place lorravia:archerytarget-north 5 1 5",
            "give game:bow-simple", "give game:arrow-flint 9");
        // an arrow already stuck at the first tick is never counted
        var o = p.Run("held 5 1 5 north at 0.5 0.59375 0", "tick 1", "tick 1", "chat");
        Assert.DoesNotContain("Series", o);
        // 3 px off the centre is the second ring; deeper than 13 px is not counted
        o = p.Run("held 5 1 5 north at 0.5 0.78 0", "held 5 1 5 north at 0.5 0.59375 0.9", "tick 1", "chat");
        Assert.Contains("Hit for 8 points. Series: 1 shots, 8 points", o);
        Assert.Equal(1, Count(o, "Series"));
        // within 60 s the series goes on (a corner is a miss); after it a new one starts
        o = p.Run("tick 50", "held 5 1 5 north at 0.05 0.05 0", "tick 1", "chat");
        Assert.Contains("Miss. Series: 2 shots, 8 points", o);
        o = p.Run("tick 61", "held 5 1 5 north at 0.45 0.59375 0", "tick 1", "chat");
        Assert.Contains("Hit for 10 points. Series: 1 shots, 10 points", o);
    }

    // ---- training dummy ----

    [Fact]
    public void TrainingDummyTakesHitsAndReports()
    {
        var p = Start("give lorravia:creature-trainingdummy");
        var o = p.Run("held 5 0 8 up");
        Assert.Contains("spawned entity 2 lorravia:trainingdummy at 5.5 1 8.5", o);
        o = p.Run("give game:sword-copper", "attack 2", "attack 2", "chat");
        Assert.Contains("attacked Training dummy", o);
        Assert.Contains("Hit for 4 damage. Series: 1 hits, 4 damage, best 4", o);
        Assert.Contains("Hit for 4 damage. Series: 2 hits, 8 damage, best 4", o);
        var dummy = p.Game.Server.HWorld.GetEntityById(2);
        // set back to full before each hit, so two hits leave it one hit down
        Assert.Equal(16f, dummy.GetBehavior<EntityBehaviorHealth>().Health);
        Assert.True(dummy.Alive);
    }

    [Fact]
    public void TrainingDummySeriesEndsAfterTenSecondsAndIgnoresHitsWithoutAPlayer()
    {
        var p = Start("give lorravia:creature-trainingdummy", "held 5 0 8 up", "give game:sword-copper", "attack 2", "chat");
        var o = p.Run("tick 9", "attack 2", "tick 11", "attack 2", "chat");
        Assert.Contains("Series: 2 hits, 8 damage", o);
        Assert.Contains("Series: 1 hits, 4 damage", o);
        // a hit with nobody behind it: capped below the full health, not reported
        var dummy = p.Game.Server.HWorld.GetEntityById(2);
        dummy.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Fall }, 35);
        Assert.Equal(1f, dummy.GetBehavior<EntityBehaviorHealth>().Health, 3);
        Assert.True(dummy.Alive);
        Assert.DoesNotContain("Hit", p.Run("chat"));
    }

    // ---- war table ----

    [Fact]
    public void WarTableOpensTheWorldMap()
    {
        var p = Start("give lorravia:wartable-north", "place lorravia:wartable-north 5 1 5");
        var o = p.Run("use 5 1 5", "gui");
        Assert.Contains("sound game:sounds/block/cloth", o);
        Assert.Contains("dialog worldmap (GuiDialogWorldMap)", o);
        o = p.Run("use 5 1 5", "gui");
        Assert.Contains("(no dialogs)", o);
        // a held item is used as itself, unless with shift
        o = p.Run("give game:planks-oak", "use 5 1 5", "gui");
        Assert.Contains("(no dialogs)", o);
        Assert.DoesNotContain("cloth", o);
        o = p.Run("use 5 1 5 shift", "gui", "close");
        Assert.Contains("dialog worldmap", o);
        o = p.Run("/worldconfig allowMap false", "use 5 1 5 shift", "gui", "chat");
        Assert.Contains("(no dialogs)", o);
        Assert.Contains("error: The world map is turned off in this world", o);
    }

    // ---- wall charts ----

    [Fact]
    public void WallChartHangsPaintsAndGivesBackASheet()
    {
        var p = Start("give lorravia:wallchart-north", "place lorravia:wallchart-north 5 1 4", "/ncchart new 64");
        var o = p.Run("use 5 1 4", "be 5 1 4", "inv");
        Assert.Contains("sound game:sounds/effect/writing", o);
        Assert.Contains("n = 1", o);
        Assert.Contains("chart0 = 1 nullcartography:chart {nc_chart=1}", o);
        Assert.DoesNotContain("hotbar", o);
        o = p.Run("give game:pigment-ochre 3", "use 5 1 4", "chat", "info 5 1 4", "inv");
        Assert.Contains("The charts are now painted with: ochre", o);
        Assert.Contains("Painted with: ochre", o);
        Assert.Contains("hotbar 0: 2 game:pigment-ochre", o);
        o = p.Run("select 1", "use 5 1 4", "be 5 1 4");
        Assert.Contains("use lorravia:wallchart-north: handled", o);
        Assert.Contains("n = 1", o);
        o = p.Run("use 5 1 4 shift", "be 5 1 4", "inv");
        Assert.Contains("sound game:sounds/effect/clothrip", o);
        Assert.Contains("n = 0", o);
        Assert.Contains("hotbar 1: 1 nullcartography:chart {nc_chart=1, lhpaint=1}", o);
    }

    // a 2×2 panel at 5 1 4 with the sheet of chart 1 at 10,20 (scale 1) hung
    static Play Panel(params string[] start)
    {
        var p = Start(start);
        p.Run("give lorravia:wallchartbig-north", "place lorravia:wallchartbig-north 5 1 4", "/ncchart new 32 10 20 1", "use 5 1 4", "chat");
        return p;
    }

    [Fact]
    public void WallChartPanelTakesOnlyFittingBoundSheets()
    {
        var p = Panel();
        var o = p.Run("/ncchart new 32 10 20 1", "use 5 1 4",
            "/ncchart new 32 11 20 2", "select 1", "use 5 1 4",
            "/ncchart new 32 12 20 1", "select 2", "use 5 1 4",
            "give nullcartography:chart", "select 3", "use 5 1 4", "chat", "be 5 1 4");
        Assert.Contains("notice lhwallchart-same: That sheet already hangs here", o);
        Assert.Contains("notice lhwallchart-scale: All sheets on this panel must be of one scale", o);
        Assert.Contains("notice lhwallchart-far: That sheet does not fit beside the others", o);
        Assert.Contains("notice lhwallchart-notbound: This chart shows no map yet", o);
        Assert.Contains("n = 1", o);
        // the sheet beside it hangs, its place from the record
        o = p.Run("/ncchart new 32 11 21 1", "select 4", "use 5 1 4", "be 5 1 4", "info 5 1 4");
        Assert.Contains("sx1 = 11", o);
        Assert.Contains("sz1 = 21", o);
        Assert.Contains("Sheets: 2 of 4", o);
        // a one-sheet wall is full with one
        o = p.Run("give lorravia:wallchart-north", "place lorravia:wallchart-north 7 1 4", "select 0", "use 7 1 4",
            "select 1", "use 7 1 4", "chat", "be 7 1 4");
        Assert.Contains("notice lhwallchart-full: There is no room for another sheet", o);
        Assert.Contains("n = 1", o);
    }

    [Fact]
    public void WallChartPaintingRules()
    {
        var p = Panel();
        var o = p.Run("give game:pigment-ochre", "give lorravia:wallchart-north", "place lorravia:wallchart-north 7 1 4", "select 0", "use 7 1 4", "chat");
        Assert.Contains("notice lhwallchart-empty: There is no chart to paint", o);
        o = p.Run("give game:pigment-grey", "select 1", "use 5 1 4", "chat");
        Assert.Contains("notice lhwallchart-notpaint: This pigment gives no chart colour", o);
        // three sheets, one pigment: one painted, the rest told
        p.Run("/ncchart new 32 11 20 1", "select 2", "use 5 1 4", "/ncchart new 32 10 21 1", "select 2", "use 5 1 4");
        o = p.Run("select 0", "use 5 1 4", "chat", "be 5 1 4");
        Assert.Contains("notice lhwallchart-paintfew: The pigment was enough for 1 sheets only", o);
        Assert.Equal(1, Count(o, "lhpaint=1"));
        Assert.DoesNotContain("pigment-ochre", p.Run("inv"));
        // a creative player paints the rest for free
        o = p.Run("join bob creative", "give game:pigment-ochre", "use 5 1 4", "chat", "be 5 1 4", "inv");
        Assert.Equal(3, Count(o, "lhpaint=1"));
        Assert.Contains("hotbar 0: 1 game:pigment-ochre", o);
        o = p.Run("use 5 1 4", "chat");
        Assert.Contains("notice lhwallchart-already: Every chart already has this colour", o);
    }

    [Fact]
    public void WallChartSheetIsDrawnAndFollowsTheRecord()
    {
        var p = Start("give lorravia:wallchart-north", "place lorravia:wallchart-north 5 1 4", "/ncchart new 64", "use 5 1 4");
        // frame 1 asks the server, frame 2 renders on a worker and uploads, frame 3 draws
        var o = p.Run("tick 1", "tick 1", "tick 1", "mesh 5 1 4");
        Assert.Matches(@"drew texture \d+ \(uploads 1\)", o);
        Assert.Contains("lorravia-wallchart WallChartData server->alice", p.Game.Packets);
        o = p.Run("/ncchart ink 1 3 3 200", "tick 1", "tick 1", "mesh 5 1 4");
        Assert.Matches(@"drew texture \d+ \(uploads 2\)", o);
        // the record is removed: the subscriber is told, the sheet is no longer drawn
        o = p.Run("/ncchart remove 1", "tick 1", "tick 1", "mesh 5 1 4");
        Assert.DoesNotContain("drew texture", o);
    }

    [Fact]
    public void WallChartServerAnswersOnlyNearWallsThatHoldTheSheet()
    {
        var p = Start("give lorravia:wallchart-north", "place lorravia:wallchart-north 5 1 4", "/ncchart new 64", "/ncchart new 64", "use 5 1 4", "tp 60 1 4");
        var o = p.Run("tick 1", "tick 6", "tick 1", "mesh 5 1 4");
        Assert.DoesNotContain("drew texture", o);
        Assert.Equal(2, p.Game.Packets.Count(x => x == "lorravia-wallchart WallChartRequest alice->server"));
        Assert.DoesNotContain("lorravia-wallchart WallChartData server->alice", p.Game.Packets);
        // near again: a sheet the wall does not hold is still refused
        p.Run("tp 5 1 6");
        p.Game.Clients["alice"].Net.Channels["lorravia-wallchart"].SendPacket(new WallChartRequest { ChartId = 2, X = 5, Y = 1, Z = 4 });
        Assert.DoesNotContain("lorravia-wallchart WallChartData server->alice", p.Game.Packets);
        o = p.Run("tick 5", "tick 1", "tick 1", "mesh 5 1 4");
        Assert.Matches(@"drew texture \d+", o);
    }

    [Fact]
    public void WallChartWithoutNullCartography()
    {
        var p = new Play("nullcartography");
        p.Run("join alice", "give lorravia:wallchartbig-north", "place lorravia:wallchartbig-north 5 1 4", "give nullcartography:chart 1 nc_chart=3");
        var o = p.Run("use 5 1 4", "chat", "be 5 1 4");
        Assert.Contains("notice lhwallchart-nonc: The chart records cannot be read", o);
        Assert.Contains("n = 0", o);
        // a one-sheet wall hangs it, but the sheet is Missing: asked again only after 30 s
        p.Run("give lorravia:wallchart-north", "place lorravia:wallchart-north 7 1 4", "select 0", "use 7 1 4");
        o = p.Run("tick 1", "tick 28", "mesh 7 1 4");
        Assert.DoesNotContain("drew texture", o);
        Assert.Equal(1, p.Game.Packets.Count(x => x.Contains("WallChartRequest")));
        Assert.Contains("lorravia-wallchart WallChartData server->alice", p.Game.Packets);
        p.Run("tick 3");
        Assert.Equal(2, p.Game.Packets.Count(x => x.Contains("WallChartRequest")));
    }
}
