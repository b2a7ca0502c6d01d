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
    /// <summary>
    /// The server and client lookups, and the journal key checked after breaking, all refer to this
    /// stall position.
    /// </summary>
    static readonly BlockPos At = new(5, 1, 5);

    /// <summary>seller places the plain tray stall at 5 1 5 and stands in front of it.</summary>
    static Play Stall(params string[] more)
    {
        var p = new Play();
        // The seller places the north-facing tray and stands in front of it; the extra lines then
        // run in that state.
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5", "tp 5.5 1 4");
        p.Run(more);
        return p;
    }

    /// <summary>
    /// The server block entity, which the assertions read; ClientBe reads a client's synced copy,
    /// through which tests send packets as that player.
    /// </summary>
    static BEStall Be(Play p) => p.Game.Server.HWorld.GetBlockEntity(At) as BEStall;
    static BEStall ClientBe(Play p, string who) => p.Game.Clients[who].HWorld.GetBlockEntity(At) as BEStall;
    /// <summary>
    /// A player's money as SyriLor counts it, in the same units as the till.
    /// </summary>
    static long Purse(Play p, string who) => SyriLor.Count(p.Game.Server.Players[who]);
    /// <summary>
    /// Looks up a localized evrorex text, so assertions match what the game prints.
    /// </summary>
    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);
    /// <summary>
    /// Journal act names, newest first, as the order asserts show.
    /// </summary>
    static string[] Acts(Play p) => Be(p).JournalRead().Select(e => e.Act).ToArray();

    /// <summary>Changes the server stall in place (test set-up) and passes it to the clients.</summary>
    static void Set(Play p, Action<BEStall> change)
    {
        change(Be(p));
        Be(p).MarkDirty(true);
        // MarkDirty(true) queues a sync, and the short tick lets it reach the clients so their
        // dialogs see the change.
        p.Run("tick 0.4");
    }

    [Fact]
    public void TillTakesMoneyOutAndPutsItIn()
    {
        // Asking to put 500 with only 300 in the purse greys out the button and gives the reason.
        var p = Stall("give evrorex:coin-copper 300", "use 5 1 5", "type 1 500");
        Assert.Contains($"Plate \"{L("cash-put")}\" why \"{L("fund-mine-low", SyriLor.Format(300))}\" (off)", p.Run("gui"));
        // A raw deposit packet of 1000, sent as the 8 bytes of a long, is still refused by the
        // server, which names the purse amount.
        ClientBe(p, "seller").Send(BEStall.PktDeposit, BitConverter.GetBytes(1000L));
        Assert.Contains(L("stall-nomoney", SyriLor.Format(1000), SyriLor.Format(300)), p.Run("chat"));

        // 50 goes in and the free take brings it all back, leaving the purse at 300.
        p.Run("type 1 50", $"click \"{L("cash-put")}\"");
        Assert.Equal(50, Be(p).Cash);
        Assert.Equal(250, Purse(p, "seller"));
        p.Run($"click \"{L("stall-take-free", SyriLor.Format(50))}\"");
        Assert.Equal(0, Be(p).Cash);
        Assert.Equal(300, Purse(p, "seller"));
        // Both moves are journalled, newest first.
        Assert.Equal(new[] { "withdraw", "deposit" }, Acts(p));

        // all of the till held for an order: the free take is off and refused; the book's hold takes all
        Set(p, b => { b.Cash = 80; b.Orders.Add(new BuyOrder { Code = "game:rope", Price = 10, Want = 10 }); });
        Assert.Matches($"Plate \"{L("stall-withdraw")}\" quiet why \"{L("cash-all-reserved")}\" \\(off\\)", p.Run("gui"));
        // The raw withdraw packet is refused for the same reason.
        ClientBe(p, "seller").Send(BEStall.PktWithdraw, BitConverter.GetBytes(80L));
        Assert.Contains(L("cash-all-reserved"), p.Run("chat"));
        Assert.Equal(80, Be(p).Cash);
        // The book tab offers a hold-to-take of the whole 80, which works despite the order's
        // hold.
        var hold = Regex.Match(p.Run($"click \"{L("stall-tab-book")}\"", "gui"), @"\[(\d+)\] HoldPlate """ + Regex.Escape(L("stall-take-all", SyriLor.Format(80))));
        p.Run("hold " + hold.Groups[1].Value);
        Assert.Equal(0, Be(p).Cash);
        Assert.Equal(380, Purse(p, "seller"));
    }

    static int Tap(Play p, string kind, string text)
    {
        // Finds an element by kind and exact text in the gui dump and returns its index for click
        // or hold; the test fails with a message when none matches.
        var m = Regex.Match(p.Run("gui"), @"\[(\d+)\] " + kind + @" """ + Regex.Escape(text) + "\"");
        Assert.True(m.Success, "no " + kind + " " + text);
        return int.Parse(m.Groups[1].Value);
    }

    /// <summary>Opens the owner window's shop tab on its people view.</summary>
    static void People(Play p, int partners) =>
        p.Run("use 5 1 5", $"click \"{L("stall-tab-shop")}\"", $"click \"{L("shop-sub-people", partners)}\"");

    [Fact]
    public void PartnersGetTheOwnerWindowWithTheirRights()
    {
        // seller adds helper by command while looking at the stall; helper is told the stall's
        // position.
        var p = Stall("join buyer", "join helper", "give game:rope 5", "tp 5.5 1 4", "as seller", "/torg partner add helper");
        Assert.Contains(L("partner-added", "helper"), p.Run("chat"));
        Assert.Contains(L("partner-got", "seller", 5, 1, 5), p.Run("as helper", "chat"));
        // Adding an existing partner, the owner himself or an unknown name each gets its own
        // refusal.
        p.Run("as seller", "/torg partner add helper", "/torg partner add seller", "/torg partner add nobody");
        var chat = p.Run("chat");
        Assert.Contains(L("partner-already", "helper"), chat);
        Assert.Contains(L("partner-isowner", "seller"), chat);
        Assert.Contains(L("transfer-noplayer", "nobody"), chat);

        // the goods chip off: helper's drop from the mouse onto a place is refused
        People(p, 1);
        // Clicking the goods chip clears that one right and leaves helper every other right.
        p.Run("click " + Tap(p, "Plate", L("right-goods")));
        Assert.Equal((int)StallRight.All & ~(int)StallRight.Goods, Be(p).Partners[0].Rights);
        Assert.Equal("rights", Acts(p)[0]);
        // helper still gets the owner window, but dropping goods from the mouse onto a place is
        // refused and the place stays empty.
        p.Run("close", "as helper", "use 5 1 5", "slot 11", "click 9");
        Assert.Contains("dialog lhstall-owner", p.Run("gui"));
        Assert.Contains(L("partner-noright", L("right-goods")), p.Run("chat"));
        Assert.Null(Be(p).Goods[0]);

        // a partner may not remove another, only leave; the owner removes by holding
        Set(p, b => b.Partners.Add(new StallPartner { Uid = "buyer", Name = "buyer" }));
        // A partner's remove command is denied; he may only leave.
        p.Run("/torg partner remove buyer");
        Assert.Contains(L("partner-denied"), p.Run("chat"));
        p.Run("close");
        People(p, 2);
        // helper leaves by holding the leave plate, which takes a hold rather than a click.
        p.Run("hold " + Tap(p, "HoldPlate", L("partner-leave")));
        Assert.Contains(L("partner-left", "helper", "seller"), p.Run("chat"));
        p.Run("as seller");
        People(p, 1);
        // The owner removes buyer by holding, and the removed player is told.
        p.Run("hold " + Tap(p, "HoldPlate", L("partner-remove")));
        Assert.Empty(Be(p).Partners);
        Assert.Contains(L("partner-removed", "buyer"), p.Run("chat"));
        Assert.Contains(L("partner-lost", "seller"), p.Run("as buyer", "chat"));
        // Four acts, newest first: removal, leave, rights change, add.
        Assert.Equal(new[] { "partnerdel", "partnerleave", "rights", "partneradd" }, Acts(p));

        // a ninth partner is refused; a player looking at no stall gets transfer-look
        Set(p, b => { for (int i = 0; i < 8; i++) b.Partners.Add(new StallPartner { Uid = "u" + i, Name = "u" + i }); });
        // With eight partners set directly, a ninth add is refused.
        p.Run("as seller", "/torg partner add buyer");
        Assert.Contains(L("partner-max", 8), p.Run("chat"));
        // A player looking at no stall is asked to look at one.
        Assert.Contains(L("transfer-look"), p.Run("as buyer", "/torg partner add seller", "chat"));
    }

    [Fact]
    public void OwnerHandsTheStallOver()
    {
        // buyer, not the owner, tries a transfer and is denied; seller then tries himself and an
        // unknown name.
        var p = Stall("join buyer", "tp 5.5 1 4", "info 5 1 5", "/torg transfer seller");
        Assert.Contains(L("transfer-denied"), p.Run("as buyer", "chat"));
        p.Run("as seller", "/torg transfer seller", "/torg transfer ghost");
        var chat = p.Run("chat");
        Assert.Contains(L("transfer-same", "seller"), chat);
        Assert.Contains(L("transfer-noplayer", "ghost"), chat);

        Set(p, b => b.Partners.Add(new StallPartner { Uid = "buyer", Name = "buyer" }));
        People(p, 1);
        // Field 3 names the new owner; the transfer takes a hold.
        p.Run("type 3 buyer");
        p.Run("hold " + Tap(p, "HoldPlate", L("transfer-do")));
        // The new owner takes over, the partner list is cleared and the old owner's window closes.
        Assert.Equal("buyer", Be(p).OwnerUid);
        Assert.Empty(Be(p).Partners);
        Assert.DoesNotContain("lhstall-owner", p.Run("gui"));
        Assert.Contains(L("transfer-done", "buyer"), p.Run("chat"));
        Assert.Contains(L("transfer-got", "seller", 5, 1, 5), p.Run("as buyer", "chat"));
        Assert.Equal("transfer", Acts(p)[0]);

        // the command hands it on to a player who is offline, found by the last known name
        p.Run("join carol", "leave", "as buyer", "info 5 1 5", "/torg transfer Carol");
        Assert.Equal("carol", Be(p).OwnerUid);
    }

    [Fact]
    public void CrownStallSellsFromAnEndlessShelfAndItsAdminKeepsTheDesk()
    {
        var p = Stall();
        // Given evrorex.crown, the seller turns the stall into a crown stall from the shop tab.
        p.Run("give game:rope 20", "use 5 1 5 up at 0.25 0.6 0.3 shift", "/player seller privilege grant evrorex.crown", "use 5 1 5", $"click \"{L("stall-tab-shop")}\"", $"click \"{L("crown-on")}\"");
        Assert.True(Be(p).Crown);
        Assert.Equal("crown-on", Acts(p)[0]);
        Assert.Contains(L("crown-tile"), p.Run($"click \"{L("stall-tab-sell")}\"", "gui"));

        // a plain owner sees only the badge; his order edits are refused
        p.Run("close", "/player seller privilege revoke evrorex.crown", "use 5 1 5", $"click \"{L("stall-tab-shop")}\"");
        // With the privilege revoked, the owner keeps the window but sees only the crown badge,
        // and a raw order edit is refused.
        var gui = p.Run("gui");
        Assert.Contains(L("crown-title").ToUpperInvariant(), gui);
        Assert.DoesNotContain(L("crown-off"), gui);
        ClientBe(p, "seller").Send(BEStall.PktOrders, System.Text.Encoding.UTF8.GetBytes("{\"Orders\":[]}"));
        Assert.Contains(L("crown-orders-view"), p.Run("chat"));

        // a buyer buys without emptying the shelf, with no charter and no wage
        Set(p, b => b.Price[0] = 5);
        p.Run("close", "join buyer", "give evrorex:coin-copper 50", "tp 5.5 1 4", "use 5 1 5");
        Assert.Contains(L("crown-title").ToUpperInvariant(), p.Run("gui"));
        p.Run($"click \"{L("buy-for", SyriLor.Format(5))}\"");
        // The buyer pays 5 yet the shelf still holds 20; no charter or wage is asked.
        Assert.Equal(20, Be(p).Goods[0].StackSize);
        Assert.Equal(45, Purse(p, "buyer"));

        // a player with only evrorex.crown reaches the desk and keeps it across a sync
        p.Run("close", "join crownie", "/player crownie privilege grant evrorex.crown", "tp 5.5 1 4", "use 5 1 5", $"click \"{L("crown-manage")}\"");
        Assert.Contains("dialog lhstall-owner", p.Run("gui"));
        Set(p, b => b.Price[0] = 6);
        Assert.Contains("dialog lhstall-owner", p.Run("gui"));
        p.Run("close", "use 5 1 5 shift");
        Assert.Contains("dialog lhstall-owner", p.Run("gui"));
    }

    [Fact]
    public void JournalAndSalesBookAreKeptAcrossReload()
    {
        var p = Stall();
        // Deposits of 30 and 20 go in, and a sale to buyer then fills the sales book.
        p.Run("give game:rope 20", "give evrorex:coin-copper 100", "use 5 1 5 up at 0.25 0.6 0.3 shift", "use 5 1 5", "type 1 30", $"click \"{L("cash-put")}\"", "type 1 20", $"click \"{L("cash-put")}\"");
        Set(p, b => b.Price[0] = 5);
        p.Run("close", "join buyer", "give evrorex:coin-copper 50", "tp 5.5 1 4", "use 5 1 5", $"click \"{L("buy-for", SyriLor.Format(5))}\"", "close");
        // a stranger, and the owner beyond 16 blocks, get no journal
        GuiDialogStallJournal.Ask(p.Game.Clients["buyer"], At);
        p.Run("as seller", "tp 5.5 1 25");
        GuiDialogStallJournal.Ask(p.Game.Clients["seller"], At);
        // Both Asks above are answered with nothing, so no journal dialog appears.
        Assert.DoesNotContain("lhstalljournal", p.Run("gui"));

        // After save and reload the sales book still lists the rope sold.
        p.Run("tp 5.5 1 4", "save", "reload", "as seller", "use 5 1 5", $"click \"{L("stall-tab-book")}\"");
        Assert.Contains(L("book-sold", "Rope", 1), p.Run("gui"));
        var gui = p.Run($"click \"{L("journal-open")}\"", "gui");
        Assert.Contains("dialog lhstalljournal", gui);
        // the two deposits within the hour are one row
        Assert.Contains(L("jr-deposit", "", 0, SyriLor.Format(50), ""), gui);
        Assert.Single(Be(p).JournalRead(), e => e.Act == "deposit");
    }

    [Fact]
    public void OwnerBreaksTheStallAndAStrangerCannot()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-tray-east", "place evrorex:stall-tray-east 5 1 5", "give game:rope 20", "tp 5.5 1 4",
            "use 5 1 5 up at 0.7 0.6 0.25 shift");
        // Till money and a tax share are set so that breaking must drop their coins.
        Set(p, b => { b.Cash = 150; b.Taxes.Add(new TaxShare { Uid = "signer", Name = "signer", Sum = 7 }); });
        // A stranger's break makes no progress, and the stall stays.
        Assert.Contains("no progress", p.Run("join buyer", "tp 5.5 1 4", "break 5 1 5"));
        Assert.Contains(L("stall-notyours"), p.Run("chat"));
        Assert.NotNull(Be(p));

        Assert.Contains("broke evrorex:stall-tray-east", p.Run("as seller", "break 5 1 5"));
        var ground = p.Run("ground");
        // The drops are the stall item, the 20 rope and the coins from till and tax.
        foreach (var drop in new[] { "1 evrorex:stall-tray-north", "20 game:rope", "1 evrorex:coin-silver", "1 evrorex:coin-halfthaler" })
            Assert.Contains("ground " + drop + " ", ground);
        // Breaking also deletes the stall's journal under its position key.
        Assert.Empty(TorgSystem.Instance.Get<StallJournals>(BEStall.JournalKey).By.Keys.Where(k => k == "5,1,5"));
    }

    [Fact]
    public void TesterModeMakesTheOwnerAStranger()
    {
        var p = Stall("give game:rope 20", "give evrorex:coin-copper 20", "use 5 1 5 up at 0.25 0.6 0.3 shift");
        Set(p, b => b.Price[0] = 5);
        // Tester mode makes the owner's own use open the buy window, and a purchase takes one of
        // the 20 rope.
        Assert.Contains(L("torg-tester-on"), p.Run("/torg tester", "chat"));
        Assert.Contains("dialog lhstall-buy", p.Run("use 5 1 5", "gui"));
        Assert.Contains(L("stall-of", "seller"), p.Run("info 5 1 5"));
        p.Run($"click \"{L("buy-for", SyriLor.Format(5))}\"", "close");
        Assert.Equal(19, Be(p).Goods[0].StackSize);
        Assert.Contains(L("torg-tester-off"), p.Run("/torg tester", "chat"));
        // Turning it off brings the owner window back.
        Assert.Contains("dialog lhstall-owner", p.Run("use 5 1 5", "gui"));
    }

    [Fact]
    public void AuditWritesItsReportForAnAdminOnly()
    {
        var p = new Play();
        // An admin's audit replies with the report's path in the save's ModData folder, and the
        // file exists.
        p.Run("join boss admin", "/torg audit");
        var line = p.Run("chat").Trim();
        var file = Path.Combine(p.Game.SaveDir, "ModData", "evrorex-stall-audit.txt");
        Assert.EndsWith(file, line);
        Assert.True(File.Exists(file));
        // A non-admin gets an error instead.
        Assert.Contains("error: ", p.Run("join pleb", "/torg audit", "chat"));
    }

    [Fact]
    public void KeeperNeedsASpotIsPaidDailyFromTheTillAndSells()
    {
        var p = Stall();
        // The plain tray has no spot for a keeper, so hiring is refused and nothing is charged.
        p.Run("give evrorex:coin-copper 200", "use 5 1 5", $"click \"{L("stall-tab-shop")}\"", $"click \"{L("keeper-hire", SyriLor.Format(70))}\"");
        Assert.Contains(L("keeper-nospot"), p.Run("chat"));
        Assert.Null(Be(p).Keeper);
        Assert.Equal(200, Purse(p, "seller"));

        // a keeper paid up to half a day ahead: three days take three wages, whole unpaid days come back on dismissal
        double now = p.Game.Calendar.TotalDays;
        // Paid half a day ahead, the keeper takes three daily wages of 10 over three days: 100
        // becomes 70.
        Set(p, b => { b.Cash = 100; b.Keeper = new StallKeeper { Name = "Hans", PaidUntil = now + 0.5 }; });
        p.Run("close", "days 3", "use 5 1 5");
        Assert.Equal(70, Be(p).Cash);
        Assert.Contains(L("keeper-line", "Hans", 1), p.Run("info 5 1 5"));
        // 2.7 days paid ahead gives back the two whole days, 20, on dismissal: 70 becomes 90.
        Set(p, b => b.Keeper.PaidUntil = p.Game.Calendar.TotalDays + 2.7);
        p.Run($"click \"{L("stall-tab-shop")}\"", $"click \"{L("keeper-fire")}\"");
        Assert.Equal(90, Be(p).Cash);
        Assert.Null(Be(p).Keeper);
        Assert.Contains(L("keeper-fired", "Hans"), p.Run("chat"));
        Assert.Equal("keeperfire", Acts(p)[0]);

        // sold while the owner is away: the keeper's note, experience and level
        Set(p, b => { b.Keeper = new StallKeeper { Name = "Hans", PaidUntil = p.Game.Calendar.TotalDays + 5 }; b.Goods[0] = new ItemStack(p.Game.Server.Collectible("game:rope"), 5); b.Price[0] = 600; });
        // While seller is away, buyer buys rope for 600; the keeper logs a note and gains enough
        // experience for level 2.
        p.Run("close", "/torg away", "join buyer", "give evrorex:coin-copper 600", "tp 5.5 1 4", "use 5 1 5", $"click \"{L("buy-for", SyriLor.Format(600))}\"");
        Assert.Equal(L("keeper-note-sold"), Be(p).Log[0].Note);
        Assert.Equal(2, Be(p).Keeper.Level);
        Assert.Contains(L("keeper-levelup", "Hans", 2), p.Run("as seller", "chat"));

        // the till cannot pay: the keeper leaves with a note in the keeper view
        Set(p, b => { b.Cash = 15; b.Keeper.PaidUntil = p.Game.Calendar.TotalDays; });
        p.Run("/torg away", "days 2", "use 5 1 5");
        Assert.Null(Be(p).Keeper);
        Assert.Equal(5, Be(p).Cash);
        Assert.Contains(L("keeper-left-wage", "Hans"), p.Run("chat"));
        Assert.Contains(L("keeper-left-wage", "Hans"), p.Run($"click \"{L("stall-tab-shop")}\"", "gui"));
    }

    [Fact]
    public void RightsTaxesMoneyLevelsAndJournalMerging()
    {
        var p = Stall("join helper", "join buyer", "as seller");
        var sp = p.Game.Server.Players;
        // helper holds only the goods and cash rights.
        Set(p, b => b.Partners.Add(new StallPartner { Uid = "helper", Name = "helper", Rights = (int)(StallRight.Goods | StallRight.Cash) }));
        var be = Be(p);
        Assert.True(be.Can(sp["helper"], StallRight.Cash));
        // Can needs every asked right: goods with cash passes, goods with prices fails.
        Assert.True(be.Can(sp["helper"], StallRight.Goods | StallRight.Cash));
        Assert.False(be.Can(sp["helper"], StallRight.Goods | StallRight.Prices));
        // The owner holds every right, and a stranger fails even when no right is asked.
        Assert.True(be.Can(sp["seller"], StallRight.All));
        Assert.False(be.Can(sp["buyer"], StallRight.None));
        // The assertions fix how masks read: 255 as all, 5 as goods then cash, 128 as none.
        Assert.Equal(L("right-all"), BEStall.RightsText(255, "en"));
        Assert.Equal(L("right-goods") + ", " + L("right-cash"), BEStall.RightsText(5, "en"));
        Assert.Equal(L("right-none"), BEStall.RightsText(128, "en"));

        Assert.Equal(8, BEStall.TaxOf(250, 3));
        Assert.Equal(0, BEStall.TaxOf(250, 0));
        Assert.Equal(26, BEStall.TaxBp(1020, 250));
        Assert.Equal(0, BEStall.TaxBp(-5, 250));
        // Free is the till less what orders hold, floored at zero: 100 with 30 held leaves 70,
        // with 130 held leaves 0.
        Assert.Equal(0, StallMoney.Free(100, 130));
        Assert.Equal(70, StallMoney.Free(100, 30));
        // Levels rise with experience: 500 reaches level 2, and level 5 caps even very large
        // values.
        foreach (var (xp, level) in new[] { (0L, 1), (499L, 1), (500L, 2), (15000L, 5), (9999999L, 5) })
            Assert.Equal(level, new StallKeeper { Xp = xp }.Level);

        // repeats by one player within the hour merge; text, another act or an hour later start a new row
        be.Journal(sp["seller"], "put", "Rope", 3);
        // Calendar.Add counts hours here, so half an hour later the second put merges: 3 + 2 = 5.
        p.Game.Calendar.Add(0.5f);
        be.Journal(sp["seller"], "put", "Rope", 2);
        Assert.Equal(5, be.JournalRead()[0].Qty);
        // 1.1 hours on, the next put starts a new row, and one with a note starts another; rows
        // read newest first.
        p.Game.Calendar.Add(1.1f);
        be.Journal(sp["seller"], "put", "Rope", 1);
        be.Journal(sp["seller"], "put", "Rope", 1, 0, "note");
        Assert.Equal(new[] { 1, 1, 5 }, be.JournalRead().Select(e => e.Qty));
    }

    static int TapAfter(Play p, string marker)
    {
        var gui = p.Run("gui");
        // Matches the marker, the rest of its line, then as few whole lines without a bracket as
        // needed before the first bracketed index.
        var m = Regex.Match(gui, Regex.Escape(marker) + @"[^\n]*\n(?:[^\[\n]*\n)*?\s*\[(\d+)\]");
        Assert.True(m.Success, "nothing tappable after " + marker + "\n" + gui);
        return int.Parse(m.Groups[1].Value);
    }

    /// <summary>signer (owner of a market cross around the stall) issues a charter for seller and hands it over in a deal.</summary>
    static void HandCharter(Play p)
    {
        // signer issues a charter naming seller from the book on parchment; then both look at each
        // other and press the deal key to open a deal.
        p.Run("as signer", "give evrorex:charterbook", "give game:paper-parchment", "held", "type 1 seller", $"click \"{L("charterbook-issue")}\"", "close",
            "look seller", "key lhdealoffer", "as seller", "look signer", "key lhdealoffer", "as signer");
        // signer offers the charter, waits 2.5 seconds, and both sides agree.
        p.Run("click " + TapAfter(p, "ItemStackDisplay evrorex:marketcharter"), "tick 2.5", $"click \"{L("deal-agree")}\"", "as seller", $"click \"{L("deal-agree")}\"");
    }

    [Fact]
    public void CharterOpensTradeInAMarketAndItsSignerTakesTheTax()
    {
        var p = Stall();
        // A charter given plainly carries no signature, and the stall refuses it later.
        p.Run("give game:rope 20", "use 5 1 5 up at 0.25 0.6 0.3 shift", "give evrorex:marketcharter");
        Set(p, b => b.Price[0] = 100);
        // signer's market cross around the stall closes trade until a charter is in place.
        p.Run("join signer", "tp 6.5 1 4", "give evrorex:marketcross", "place evrorex:marketcross 10 1 10", "join buyer", "give evrorex:coin-copper 300", "tp 5.5 1 4", "use 5 1 5");
        Assert.Contains(L("charter-closed"), p.Run("gui"));
        // A raw buy packet is refused as well, and no rope leaves the shelf.
        ClientBe(p, "buyer").Send(BEStall.PktBuy, new StallBuyPacket { At = 0, Lots = 1 });
        Assert.Contains(L("charter-closed"), p.Run("chat"));
        Assert.Equal(20, Be(p).Goods[0].StackSize);

        p.Run("close", "as seller", "select 0", "use 5 1 5");
        Assert.Contains(L("charter-unsigned"), p.Run("chat"));
        HandCharter(p);
        // The second hotbar slot now holds the charter from the deal, and putting it in opens
        // trade.
        p.Run("select 1", "use 5 1 5");
        Assert.Contains(L("charter-put", "signer", 5, 5), p.Run("chat"));
        Assert.Contains(L("charter-line", "signer", 5, 5), p.Run("info 5 1 5"));

        // a sale credits the signer's share; the signer takes it from the buy window
        p.Run("as buyer", "use 5 1 5", $"click \"{L("buy-for", SyriLor.Format(100))}\"", "close");
        // The sale of 100 leaves 95 in the till and credits 5 to signer as tax.
        Assert.Equal(95, Be(p).Cash);
        Assert.Equal(5, Be(p).TaxFor("signer"));
        // signer takes his share from the buy window; a second take finds none.
        p.Run("as signer", "close", "tp 5.5 1 4", "use 5 1 5", $"click \"{L("tax-take")}\"");
        Assert.Equal(5, Purse(p, "signer"));
        Assert.Empty(Be(p).Taxes);
        Assert.Contains(L("tax-taken", SyriLor.Format(5), "seller"), p.Run("chat"));
        ClientBe(p, "signer").Send(BEStall.PktTaxTake, null);
        Assert.Contains(L("tax-none"), p.Run("chat"));

        // out through the people view, back in from the mouse onto the charter box
        p.Run("close", "as seller");
        People(p, 0);
        // The charter comes out through the people view and goes back when carried on the mouse
        // onto the empty charter box.
        p.Run($"click \"{L("charter-out")}\"");
        Assert.Null(Be(p).Charter);
        p.Run("close", "select 2", "use 5 1 5");
        // Picks the hotbar slot holding the charter by its index in the gui dump.
        p.Run("slot " + Regex.Match(p.Run("gui"), @"<(\d+)> hotbar \d: 1 evrorex:marketcharter {lhcharter").Groups[1].Value);
        p.Run("click " + TapAfter(p, $"Tooltip \"{L("charter-slot-empty")}\""));
        Assert.NotNull(Be(p).Charter);
        Assert.Equal(new[] { "charterin", "charterout" }, Acts(p).Take(2));
    }
}
