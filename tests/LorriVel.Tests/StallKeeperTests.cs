// The stall keeper on a creative-built counter (hire, prepay, dress, fire, wages, talk) and the
// charter refusals of the stall; driven as the console does.
using System.Text.RegularExpressions;
using EvroRex;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Tests;

public class StallKeeperTests
{
    static readonly BlockPos At = new(9, 1, 10);

    /// <summary>seller (creative) builds a width-3 counter at once on 9..11 1 10, facing north, and stands in front of it.</summary>
    static Play Counter(params string[] more)
    {
        typeof(GuiDialogCounterPlan).GetField("last", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        var p = new Play();
        p.Run("join seller creative", "give evrorex:counterplan", "select 0", "tp 10 1 13", "held 10 0 10 up", "click \"Build at once\"", "chat");
        p.Run(more);
        return p;
    }

    static BEStall Be(Play p) => p.Game.Server.HWorld.GetBlockEntity(At) as BEStall;
    static long Purse(Play p, string who) => SyriLor.Count(p.Game.Server.Players[who]);
    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);
    static EntityStallKeeper[] Figures(Play p) => p.Game.Server.HWorld.Entities.Values.OfType<EntityStallKeeper>().ToArray();
    static double Now(Play p) => p.Game.Calendar.TotalDays;

    static void Set(Play p, Action<BEStall> change)
    {
        change(Be(p));
        Be(p).MarkDirty(true);
        p.Run("tick 0.4");
    }

    /// <summary>Opens the owner window's keeper view.</summary>
    static void KeeperView(Play p)
    {
        p.Run("use 9 1 10", $"click \"{L("stall-tab-shop")}\"");
        p.Run("click " + Regex.Match(p.Run("gui"), @"\[(\d+)\] Plate ""Keeper").Groups[1].Value);
    }

    [Fact]
    public void KeeperIsHiredPrepaidDressedAndFiredAtACounter()
    {
        var p = Counter();
        KeeperView(p);
        p.Run($"click \"{L("keeper-hire", SyriLor.Format(70))}\"");
        Assert.Contains(L("keeper-nomoney", SyriLor.Format(70), SyriLor.Format(0)), p.Run("chat"));
        Assert.Null(Be(p).Keeper);
        Assert.Empty(Figures(p));

        p.Run("give evrorex:coin-copper 150", $"click \"{L("keeper-hire", SyriLor.Format(70))}\"");
        var k = Be(p).Keeper;
        Assert.Contains(L("keeper-hired", k.Name, SyriLor.Format(70), 7), p.Run("chat"));
        Assert.Equal(80, Purse(p, "seller"));
        Assert.Contains($"evrorex:stallkeeper {L("keeper-nametag", k.Name)} at 10.5 1 9.5", p.Run("entities"));
        var gear = Figures(p).Single().GetBehavior<EntityBehaviorSeraphInventory>().Inventory;
        Assert.Equal(k.Outfit.OrderBy(c => c), gear.Where(s => !s.Empty).Select(s => s.Itemstack.Collectible.Code.ToString()).OrderBy(c => c));

        // prepay a week: the till's 40 first, the rest from the wallet; dress keeps the figure clothed
        p.Run("type 1 40", $"click \"{L("cash-put")}\"");
        double paid = k.PaidUntil;
        p.Run($"click \"{L("keeper-prepay", 7, SyriLor.Format(70))}\"", $"click \"{L("keeper-dress")}\"");
        Assert.Equal(paid + 7, Be(p).Keeper.PaidUntil);
        Assert.Equal(0, Be(p).Cash);
        Assert.Equal(10, Purse(p, "seller"));
        Assert.Equal(3, Figures(p).Single().GetBehavior<EntityBehaviorSeraphInventory>().Inventory.Count(s => !s.Empty));

        // no more than 60 days ahead
        Set(p, b => b.Keeper.PaidUntil = Now(p) + 55);
        p.Run($"click \"{L("keeper-prepay", 7, SyriLor.Format(70))}\"");
        Assert.Contains(L("keeper-prepaid-max", 60), p.Run("chat"));
        Assert.Equal(10, Purse(p, "seller"));

        // dismissal refunds the two whole unpaid days to the till and takes the figure away
        Set(p, b => b.Keeper.PaidUntil = Now(p) + 2.5);
        p.Run($"click \"{L("keeper-fire")}\"");
        Assert.Null(Be(p).Keeper);
        Assert.Equal(20, Be(p).Cash);
        Assert.Empty(Figures(p));
        Assert.Contains(L("keeper-fired", k.Name), p.Run("chat"));
        var acts = Be(p).JournalRead().Select(e => e.Act).ToArray();
        Assert.Equal(new[] { "keeperfire", "keeperprepay" }, acts.Take(2));
        Assert.Equal("keeperhire", acts[^1]);
    }

    [Fact]
    public void KeeperTakesWagesTalksForTheStallAndLeavesUnpaid()
    {
        var p = Counter("give evrorex:coin-copper 200");
        KeeperView(p);
        p.Run($"click \"{L("keeper-hire", SyriLor.Format(70))}\"", "type 1 100", $"click \"{L("cash-put")}\"", "close");
        var name = Be(p).Keeper.Name;
        p.Run("days 10");
        Assert.Equal(70, Be(p).Cash);
        Assert.Contains(L("keeper-line", name, 1), p.Run("info 9 1 10"));

        // the figure opens the owner window for the owner, the buy window for anyone else
        long id = Figures(p).Single().EntityId;
        Assert.Contains("dialog lhstall-owner", p.Run($"entity {id}", "gui"));
        Assert.Contains("dialog lhstall-buy", p.Run("close", "join buyer", "tp 10 1 13", $"entity {id}", "gui"));

        // the watch (first 13 s after hiring, then every 10 s) takes the wage of each day gone and puts a lost figure back
        p.Game.Calendar.Add(47);   // two days less an hour: two wages
        p.Game.Server.HWorld.DespawnEntity(Figures(p).Single(), new EntityDespawnData());
        p.Run("tick 13");
        Assert.Equal(50, Be(p).Cash);
        Assert.Single(Figures(p));

        // the till runs dry: the keeper leaves, with a note in the keeper view
        p.Game.Calendar.Add(24 * 6);
        p.Run("tick 10");
        Assert.Null(Be(p).Keeper);
        Assert.Empty(Figures(p));
        Assert.Equal(0, Be(p).Cash);
        Assert.Contains(L("keeper-left-wage", name), p.Run("as seller", "chat"));
        KeeperView(p);
        Assert.Contains(L("keeper-left-wage", name), p.Run("gui"));
    }

    [Fact]
    public void StallRefusesARevokedOrForeignCharter()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5", "tp 5.5 1 4", "give game:rope 20",
            "use 5 1 5 up at 0.25 0.6 0.3 shift", "give evrorex:marketcharter 1 lhcharter/signer=other lhcharter/signerName=other", "select 0", "use 5 1 5");
        var stall = (BEStall)p.Game.Server.HWorld.GetBlockEntity(new BlockPos(5, 1, 5));
        Assert.Contains(L("charter-put", "other", 0, 0), p.Run("chat"));
        stall.Price[0] = 5;
        stall.MarkDirty(true);

        // a market cross of signer around the stall: other's charter no longer opens trade
        p.Run("join signer", "tp 6.5 1 4", "give evrorex:marketcross", "place evrorex:marketcross 10 1 10",
            "join buyer", "give evrorex:coin-copper 50", "tp 5.5 1 4", "use 5 1 5");
        ((BEStall)p.Game.Clients["buyer"].HWorld.GetBlockEntity(new BlockPos(5, 1, 5))).Send(BEStall.PktBuy, new StallBuyPacket { At = 0, Lots = 1 });
        Assert.Contains(L("charter-foreign", "signer"), p.Run("chat"));
        Assert.Equal(20, stall.Goods[0].StackSize);

        // a charter whose book entry is gone counts as revoked; one of another signer is foreign
        p.Run("close", "as seller", "give evrorex:marketcharter 1 lhcharter/signer=signer lhcharter/signerName=signer lhcharter/book=gone lhcharter/n=1",
            "give evrorex:marketcharter 1 lhcharter/signer=third lhcharter/signerName=third", "select 0", "use 5 1 5", "select 1", "use 5 1 5");
        var chat = p.Run("chat");
        Assert.Contains(L("charter-revoked"), chat);
        Assert.Contains(L("charter-foreign", "signer"), chat);
        Assert.Equal("other", CharterInfo.Of(stall.Charter).SignerUid);
        Assert.Equal(2, p.Game.Server.Players["seller"].Inv.Hotbar.Count(s => !s.Empty));
    }
}
