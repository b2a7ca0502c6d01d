// Ladder help on the client, the padlocked shutter and the hanging decor's mesh, through the stand-in game.
namespace LorriVel.Tests;

public class LadderTests
{
    // a plank platform at 5 3 5 (standing at y 4), a ladder 6 1..3 5 against its north side, a plank at 6 3 4 beside its top
    static Play Ladder()
    {
        var p = new Play();
        p.Run("join alice creative", "place game:planks-oak 5 3 5", "place lorravia:ladder-north 6 1 5", "place game:planks-oak 6 3 4");
        return p;
    }

    [Fact]
    public void LadderHelpStepsOntoHugsAndClimbsOut()
    {
        var p = Ladder();
        // sneaking at the platform's east edge toward the ladder top below: pushed over; away from it: nothing
        Assert.Contains("motion 0.022 0 0 onground", p.Run("tp 5.8 4 5.5", "walk 1 0 shift"));
        Assert.Contains("motion 0 0 0 onground", p.Run("walk -1 0 shift"));
        // sneaking on the ladder without walking: pressed toward its boards (north)
        Assert.Contains("motion 0 0 -0.012 climbing", p.Run("tp 6.5 2.3 5.5", "walk 0 0 shift"));
        // walking at the top toward the plank beside: lifted and pushed out; lower down it is out of reach
        Assert.Contains("motion 0 0.08 -0.03 climbing", p.Run("tp 6.5 3.2 5.5", "walk 0 -1"));
        Assert.Contains("motion 0 0 0 climbing", p.Run("tp 6.5 2.5 5.5", "walk 0 -1"));
    }

    [Fact]
    public void LadderHelpNotInFreeMoveMountedOrInWater()
    {
        var p = Ladder();
        p.Run("tp 6.5 3.2 5.5", "key fly");
        Assert.Contains("motion 0 0 0 climbing", p.Run("walk 0 -1"));
        Assert.Contains("motion 0 0.08 -0.03", p.Run("key fly", "walk 0 -1"));
        p.Run("place lorravia:bench-north 9 1 5", "use 9 1 5 at 0.5 0.5 0.5", "tp 6.5 3.2 5.5");
        Assert.Contains("motion 0 0 0 climbing", p.Run("walk 0 -1"));
        // above the ladder top with a plank ahead: helped, but not with the feet in water
        p.Run("key sneak", "place game:planks-oak 6 4 4", "tp 6.5 4.2 5.5");
        Assert.Contains("motion 0 0.08 -0.03", p.Run("walk 0 -1"));
        Assert.Contains("motion 0 0 0 inliquid", p.Run("place game:water 6 4 5", "walk 0 -1"));
    }

    [Fact]
    public void PadlockedShutterIsLockedForOthers()
    {
        var p = new Play();
        p.Run("join alice", "give lorravia:shutter-closed-north", "give game:plumbandsquare", "give game:padlock-iron",
            "tp 5.5 1 7.5", "place lorravia:shutter-closed-north 5 1 5", "select 1", "hit 5 1 5", "select 2");
        Assert.Contains("sound game:sounds/tool/padlock", p.Run("use 5 1 5 south shift"));
        var o = p.Run("join guest", "tp 5.5 1 7.5", "use 5 1 5 south", "chat", "be 5 1 5");
        Assert.Contains("notice locked: This is locked", o);
        Assert.Contains("(lorravia:shutter-closed-north)", o);
        Assert.Contains("sound game:sounds/block/door", p.Run("as alice", "select 5", "use 5 1 5 south"));
    }

    [Fact]
    public void HangingMeshMovesToItsSupportAndTurns()
    {
        var p = new Play();
        p.Run("join alice creative", "place game:planks-oak 8 3 8", "place lorravia:lantern-hanging 8 2 8",
            "place lorravia:ladder-north 12 3 12", "place lorravia:lantern-hanging 12 2 12");
        Assert.Contains("block mesh: vertices 24 from -0.07 0 -0.07 to 1.07 1 1.07", p.Run("mesh 8 2 8"));      // turned in place
        Assert.Contains("block mesh: vertices 24 from -0.1 0 -0.53 to 1.1 1 0.66", p.Run("mesh 12 2 12"));    // under the ladder's boards
    }
}
