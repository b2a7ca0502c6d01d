// Dialogs through the stand-in game: a block dialog and a free dialog open, list their widgets, and a tap reaches the mod.
namespace LorriVel.Tests;

public class DialogTests
{
    [Fact]
    public void BlockDialogOpensAndATapReachesItsHandler()
    {
        var p = new Play();
        var o = p.Run("join root admin creative", "give evrorex:moneychanger", "place evrorex:moneychanger 5 1 5",
            "give evrorex:coin-copper 200", "use 5 1 5", "gui");
        Assert.Contains("dialog syrilorchanger \"Money changer\"", o);
        Assert.Contains("[13] Arrow \"‹ 0\"", o);
        // "All" under the shilling sets the count the stepper shows
        o = p.Run("click 15", "gui");
        Assert.Contains("[13] Arrow \"‹ 200\"", o);
        o = p.Run("close", "gui");
        Assert.Contains("closed syrilorchanger\n(no dialogs)", o);
    }

    [Fact]
    public void FreeDialogOpensFromAnItemAndATapReachesItsHandler()
    {
        var p = new Play();
        var o = p.Run("join alice", "give evrorex:stallplan", "select 0", "held 5 0 5", "gui");
        Assert.Contains("dialog lhstall-plan", o);
        Assert.Contains("Plate \"Well stall\" quiet", o);
        o = p.Run("click \"Well stall\"", "gui");
        Assert.Contains("Plate \"Well stall\" selected", o);
        Assert.Contains("Plate \"Standard stall\" quiet", o);
    }
}
