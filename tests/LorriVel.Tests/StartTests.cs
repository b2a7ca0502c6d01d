/*
 * Starts a game with one joined client, then checks the server and that client in turn. For each
 * side, every concrete ModSystem in the EvroRex assembly whose ShouldLoad accepts that side must
 * be in the side's system list. No entry in any class registry may map to a null type. The stall
 * block and the keeper entity classes must be registered.
 */
using Host;
using Vintagestory.API.Common;

namespace LorriVel.Tests;

public class StartTests
{
    [Fact]
    public void EveryModSystemStartsOnBothSides()
    {
        var play = new Play();
        var output = play.Run("join alice");
        Assert.Contains("joined alice", output);
        Assert.DoesNotContain("exception", play.Out.ToString());
        Assert.DoesNotContain("error", play.Out.ToString());
        var mod = typeof(EvroRex.EvroRexSystem).Assembly;
        var client = play.Game.Clients["alice"];
        foreach (var side in new SideApi[] { play.Game.Server, client })
        {
            // The expected set is built by creating each concrete ModSystem with its parameterless
            // constructor and asking ShouldLoad for this side. A system without such a constructor
            // would throw here.
            var expected = mod.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract)
                .Where(t => ((ModSystem)Activator.CreateInstance(t)).ShouldLoad(side.Side)).ToList();
            Assert.NotEmpty(expected);
            foreach (var t in expected) Assert.Contains(side.SystemList, s => s.GetType() == t);
            foreach (var reg in new[] { side.BlockClasses, side.BlockEntityClasses, side.ItemClasses, side.EntityClasses, side.BlockBehaviorClasses, side.BlockEntityBehaviorClasses, side.EntityBehaviorClasses })
                foreach (var (name, type) in reg) Assert.True(type != null, name);
        }
        Assert.Contains("EvroRex.Stall", client.BlockClasses.Keys);
        Assert.Contains("EvroRex.StallKeeper", play.Game.Server.EntityClasses.Keys);
    }
}
