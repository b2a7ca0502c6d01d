// Fireplaces, long hearths and their heat through the stand-in game: building and lighting, cooking
// and serving, the padlock, warmth from afar, and multi-cell long hearths with their parts.
using LorriVel.Decor;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class FireplaceTests
{
    // alice, a granite wall at 5 1 4 and a fireplace in front of it at 5 1 5
    static Play Fireplace(params string[] then)
    {
        var p = new Play();
        p.Run("join alice", "give game:rock-granite", "place game:rock-granite 5 1 4",
            "give lorravia:fireplace-north", "place lorravia:fireplace-north 5 1 5");
        p.Run(then);
        return p;
    }

    // the fireplace with `logs` firewood in its fuel slot, lit; the firestarter stays in hand
    static Play Burning(int logs) => Fireplace(
        new[] { $"give game:firewood {logs}" }.Concat(Enumerable.Repeat("use 5 1 5 shift", logs))
            .Concat(new[] { "give game:firestarter", "select 0", "held 5 1 5" }).ToArray());

    // `inv` prints the near heat when there is any
    static double NearHeat(string o) =>
        double.Parse(o.Split('\n').LastOrDefault(l => l.StartsWith("nearheat "))?.Substring(9) ?? "0", System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void FireplaceIsFuelledLitAndBurns()
    {
        var p = Fireplace("give game:firewood 4");
        var o = p.Run("use 5 1 5 shift", "use 5 1 5 shift", "be 5 1 5");
        Assert.Contains("0 = 2 game:firewood", o);
        o = p.Run("give game:firestarter", "select 1", "held 5 1 5", "tick 2", "be 5 1 5", "mesh 5 1 5");
        Assert.Contains("canIgniteFuel = True", o);
        Assert.Contains("furnaceTemperature = 700", o);
        Assert.Contains("0 = 1 game:firewood", o);
        Assert.Contains("cached lhhearth-flit-lorravia:fireplace-north", o);
        Assert.Contains("light 7 7 18", o);
    }

    [Fact]
    public void FireplaceWithoutWallIsRefused()
    {
        var p = new Play();
        var o = p.Run("join alice", "give lorravia:fireplace-north", "place lorravia:fireplace-north 5 1 5", "chat");
        Assert.Contains("place refused: requireswall", o);
        Assert.Contains("error: This needs a solid wall behind it.", o);
    }

    [Fact]
    public void FireShapeFollowsTheFire()
    {
        var p = Fireplace("give game:firewood", "use 5 1 5 shift");
        Assert.Contains("cached lhhearth-fcold-lorravia:fireplace-north", p.Run("mesh 5 1 5"));
        p.Run("give game:firestarter", "select 0", "held 5 1 5");
        // one log burns 40 s; then the fire is out: extinct for two hours, ash afterwards
        var o = p.Run("tick 42", "mesh 5 1 5");
        Assert.Contains("cached lhhearth-fextinct-lorravia:fireplace-north", o);
        Assert.DoesNotContain("light 7 7 18", o);
        Assert.Contains("cached lhhearth-fash-lorravia:fireplace-north", p.Run("days 0.1", "mesh 5 1 5"));
    }

    [Fact]
    public void FireplaceCooksAndServes()
    {
        var p = Fireplace("give game:claypot-blue-cooked 1 quantityServings=2 recipeCode=porridge", "select 5", "use 5 1 5");
        var o = p.Run("gui");
        Assert.Contains("(GuiDialogBlockEntityInventory) \"Fireplace\"", o);
        // the pot from hotbar 0 into the input slot, then a bowl from a stack of two is served
        p.Run("slot 4", "slot 2", "close", "give game:bowl-blue-fired 2", "select 0");
        o = p.Run("use 5 1 5", "inv", "be 5 1 5", "tick 1", "mesh 5 1 5");
        Assert.Contains("hotbar 0: 1 game:bowl-blue-fired", o);
        Assert.Contains("game:bowl-blue-meal {contents={}, recipeCode=porridge, quantityServings=1}", o);
        Assert.Contains("1 = 1 game:claypot-blue-cooked {quantityServings=1", o);
        // the fire pit's renderer draws the contents, wrapped by the hearth's
        Assert.Contains("renderer HearthContentsRenderer Opaque\n  wraps FirepitContentsRenderer, frames drawn 1", o.Replace("\r", ""));
        Assert.DoesNotContain("renderer FirepitContentsRenderer", o);

        // a smelting vessel goes into an empty input, with its place sound
        p.Run("give game:rock-granite", "place game:rock-granite 7 1 4", "give lorravia:fireplace-north", "place lorravia:fireplace-north 7 1 5");
        o = p.Run("give game:crucible-smelting", "select 2", "use 7 1 5", "be 7 1 5");
        Assert.Contains("sound game:sounds/block/ceramicplace 7 1 5", o);
        Assert.Contains("1 = 1 game:crucible-smelting", o);
    }

    [Fact]
    public void PadlockedFireplaceRefusesOthers()
    {
        var p = Fireplace("give game:plumbandsquare", "give game:padlock-iron", "select 0", "hit 5 1 5", "select 1", "use 5 1 5 shift");
        var o = p.Run("join bob", "use 5 1 5", "chat", "gui");
        Assert.Contains("notice locked: This is locked", o);
        Assert.Contains("(no dialogs)", o);
        Assert.Contains("(GuiDialogBlockEntityInventory)", p.Run("as alice", "select 5", "use 5 1 5", "gui"));
    }

    [Fact]
    public void BurningFireplaceWarmsFromAfar()
    {
        var p = Burning(1);
        Assert.Equal(1.17, NearHeat(p.Run("tp 5 1 11", "tick 1", "inv")), 2);
        // out after its one log: only the game's own (none) counts
        Assert.Equal(0, NearHeat(p.Run("tick 41", "inv")));
    }

    [Fact]
    public void FarHeatKeepsToItsRange()
    {
        // the source sits at 5.5 1.6 5.6: within 3.5 blocks on every axis the game's own search
        // decides (here it misses the fire), beyond heatRadius 12 nothing is added
        var p = Burning(2);
        Assert.Equal(0, NearHeat(p.Run("tp 5 1 9", "tick 1", "inv")));
        Assert.True(NearHeat(p.Run("tp 5 1 9.2", "tick 1", "inv")) > 2);
        Assert.True(NearHeat(p.Run("tp 5 1 17", "tick 1", "inv")) > 0);
        Assert.Equal(0, NearHeat(p.Run("tp 5 1 18", "tick 1", "inv")));
        // a broken fireplace gives no heat
        p.Run("tp 5 1 11", "select 5");
        Assert.Contains("broke lorravia:fireplace-north", p.Run("break 5 1 5"));
        Assert.Equal(0, NearHeat(p.Run("tick 1", "inv")));
    }

    [Fact]
    public void LongHearthFillsAndLinksItsPartAndRoutesToIt()
    {
        var p = new Play();
        p.Run("join alice", "give lorravia:longhearth-cold-north", "place lorravia:longhearth-cold-north 8 1 5", "tick 2");
        var o = p.Run("be 9 1 5");
        Assert.Contains("BEHearthPart lorravia:longhearthfire-cold", o);
        Assert.Contains("lhLinked = True", o);
        Assert.Contains("lhCx = -1", o);
        o = p.Run("give game:firewood 4", "use 9 1 5 shift", "be 9 1 5", "be 8 1 5");
        Assert.Contains("BEHearthPart lorravia:longhearthfire-cold\n  posx = 9\n  posy = 1\n  posz = 5\n  blockCode = lorravia:longhearthfire-cold\n  inventory:\n    qslots = 3\n    slots:\n      0 = 1 game:firewood", o.Replace("\r", ""));
        Assert.DoesNotContain("game:firewood", o[o.IndexOf("BEDecorHearth")..]);
        // the part lights and turns into its lit state
        o = p.Run("give game:firestarter", "select 1", "held 9 1 5", "tick 2", "be 9 1 5", "mesh 9 1 5");
        Assert.Contains("BEHearthPart lorravia:longhearthfire-lit", o);
        Assert.Contains("cached lhhearth-flit-lorravia:longhearthfire-lit", o);
        // breaking the part breaks the whole hearth
        o = p.Run("break 9 1 5", "be 8 1 5");
        Assert.Contains("no block entity at 8 1 5 (game:air)", o);
    }

    [Fact]
    public void RouteTakesTheNearestOwnSpotAndRemovalSparesOthersParts()
    {
        var p = new Play();
        p.Run("join alice creative", "place lorravia:longhearth-cold-north 8 1 5", "tick 2");
        var w = p.Game.Server.HWorld;
        BlockPos a = new(8, 1, 5), part = new(9, 1, 5);
        Assert.Equal(part, BlockDecorHearth.Route(w, a, new Vec3d(1.2, 0, 0.4)));
        Assert.Equal(a, BlockDecorHearth.Route(w, a, new Vec3d(0.9, 0, 0.4)));
        // a south-facing hearth at 10 1 5 has its second spot at 9 1 5 and takes that part over
        p.Run("place lorravia:longhearth-cold-south 10 1 5", "tick 2");
        Assert.Contains("lhCx = 1", p.Run("be 9 1 5"));
        Assert.Equal(a, BlockDecorHearth.Route(w, a, new Vec3d(1.2, 0, 0.4)));
        // removing the first hearth leaves the other's part; removing its own controller takes it
        Assert.Contains("BEHearthPart", p.Run("break 8 1 5", "tick 5", "be 9 1 5"));
        Assert.Contains("no block entity at 9 1 5 (game:air)", p.Run("break 10 1 5", "be 9 1 5"));
    }

    [Fact]
    public void PartWithoutControllerBreaksItself()
    {
        var p = new Play();
        p.Run("join alice creative", "place lorravia:longhearthfire-cold 20 1 20", "tick 3");
        Assert.Contains("BEHearthPart", p.Run("be 20 1 20"));
        Assert.Contains("no block entity at 20 1 20 (game:air)", p.Run("tick 2", "be 20 1 20"));
    }
}
