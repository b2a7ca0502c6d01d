// The market stall's owner side: till, charter, keeper, partners, transfer, crown stall, journal,
// breaking, tester mode and the audit; driven as the console does.
using System.Text.RegularExpressions;
using EvroRex;
using Host;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class StallOwnerTests
{
    static readonly BlockPos At = new(5, 1, 5);

    /// <summary>seller places the plain tray stall at 5 1 5 and stands in front of it.</summary>
    static Play Stall(params string[] more)
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5", "tp 5.5 1 4");
        p.Run(more);
        return p;
    }

    static BEStall Be(Play p) => p.Game.Server.HWorld.GetBlockEntity(At) as BEStall;
    static BEStall ClientBe(Play p, string who) => p.Game.Clients[who].HWorld.GetBlockEntity(At) as BEStall;
    static long Purse(Play p, string who) => SyriLor.Count(p.Game.Server.Players[who]);
    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);
    static string[] Acts(Play p) => Be(p).JournalRead().Select(e => e.Act).ToArray();

    /// <summary>Changes the server stall in place (test set-up) and passes it to the clients.</summary>
    static void Set(Play p, Action<BEStall> change)
    {
        change(Be(p));
        Be(p).MarkDirty(true);
        p.Run("tick 0.4");
    }

    [Fact]
    public void TillTakesMoneyOutAndPutsItIn()
    {
        var p = Stall("give evrorex:coin-copper 300", "use 5 1 5", "type 1 500");
        Assert.Contains($"Plate \"{L("cash-put")}\" why \"{L("fund-mine-low", SyriLor.Format(300))}\" (off)", p.Run("gui"));
        ClientBe(p, "seller").Send(BEStall.PktDeposit, BitConverter.GetBytes(1000L));
        Assert.Contains(L("stall-nomoney", SyriLor.Format(1000), SyriLor.Format(300)), p.Run("chat"));

        p.Run("type 1 50", $"click \"{L("cash-put")}\"");
        Assert.Equal(50, Be(p).Cash);
        Assert.Equal(250, Purse(p, "seller"));
        p.Run($"click \"{L("stall-take-free", SyriLor.Format(50))}\"");
        Assert.Equal(0, Be(p).Cash);
        Assert.Equal(300, Purse(p, "seller"));
        Assert.Equal(new[] { "withdraw", "deposit" }, Acts(p));

        // all of the till held for an order: the free take is off and refused; the book's hold takes all
        Set(p, b => { b.Cash = 80; b.Orders.Add(new BuyOrder { Code = "game:rope", Price = 10, Want = 10 }); });
        Assert.Matches($"Plate \"{L("stall-withdraw")}\" quiet why \"{L("cash-all-reserved")}\" \\(off\\)", p.Run("gui"));
        ClientBe(p, "seller").Send(BEStall.PktWithdraw, BitConverter.GetBytes(80L));
        Assert.Contains(L("cash-all-reserved"), p.Run("chat"));
        Assert.Equal(80, Be(p).Cash);
        var hold = Regex.Match(p.Run($"click \"{L("stall-tab-book")}\"", "gui"), @"\[(\d+)\] HoldPlate """ + Regex.Escape(L("stall-take-all", SyriLor.Format(80))));
        p.Run("hold " + hold.Groups[1].Value);
        Assert.Equal(0, Be(p).Cash);
        Assert.Equal(380, Purse(p, "seller"));
    }
}
