// Charters, the charter book, tax shares and the money census, played through the stand-in game.
using System.Text.RegularExpressions;
using EvroRex;
using Vintagestory.API.Common;

namespace LorriVel.Tests;

public class CharterTests
{
    /// <summary>Number of the first tappable in the listing whose line holds the text.</summary>
    static int Tap(Play p, string text)
    {
        foreach (var line in p.Run("gui").Split('\n'))
        {
            var m = Regex.Match(line, @"\[(\d+)\]");
            if (m.Success && line.Contains(text)) return int.Parse(m.Groups[1].Value);
        }
        throw new Exception("no tappable shows " + text);
    }

    /// <summary>The value shown right after a label on a ledger tab.</summary>
    static string Value(string gui, string label) => Regex.Match(gui, Regex.Escape(label) + "\" \\d+x\\d+\\s+Text \"([^\"]+)\"").Groups[1].Value;

    /// <summary>The acting player binds a new book from hotbar slot 0 and opens it.</summary>
    static string OpenBook(Play p) => p.Run("give evrorex:charterbook", "select 0", "held", "gui");

    /// <summary>
    /// gov (admin, survival) sets a market cross and issues charter No. 1 (10 % on sales) to seller;
    /// the charter goes to seller through a chest; seller's stall at 5 1 5 sells rope at 10 under it.
    /// </summary>
    static Play Market()
    {
        var p = new Play();
        p.Run("join gov admin", "give evrorex:marketcross", "place evrorex:marketcross 20 1 20");
        OpenBook(p);
        p.Run("give game:paper-parchment", "type 1 seller", "click 8", "click \"Issue charter\"", "close",
            "give game:chest", "place game:chest 3 1 3", "use 3 1 3", "slot 18", "slot 1", "close",
            "join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5",
            "give game:rope 20", "select 0", "use 5 1 5 up at 0.25 0.6 0.3 shift",
            "use 5 1 5", "click \"20 no price\"", "type 5 10", "click \"Stock\"", "close",
            "use 3 1 3", "slot 1", "slot 18", "close", "select 1", "use 5 1 5");
        Assert.Contains("Charter of gov put in: tax 10 % on sales", p.Run("chat"));
        p.Run("join buyer", "give evrorex:coin-copper 200", "use 5 1 5", "click \"Buy for\"", "close");
        return p;
    }

    [Fact]
    public void BookBindsForGovernorsOnly()
    {
        var p = new Play();
        Assert.Contains("A blank charter book", p.Run("join gov admin", "give evrorex:charterbook", "iteminfo"));
        Assert.Contains("dialog lhcharterbook", p.Run("held", "gui"));
        Assert.Contains("Charter book of gov", p.Run("iteminfo"));
        Assert.Contains("lhbook={id=", p.Run("inv"));
        p.Run("close", "give game:chest", "place game:chest 3 1 3", "use 3 1 3", "slot 17", "slot 1", "close");

        // a plain player may bind one only after placing a market cross
        Assert.Contains("Only a market governor", p.Run("join pete", "give evrorex:charterbook", "held", "chat"));
        Assert.Contains("(no dialogs)", p.Run("gui"));
        p.Run("give evrorex:marketcross", "place evrorex:marketcross 30 1 30", "select 0", "held");
        Assert.Contains("dialog lhcharterbook", p.Run("gui"));
        Assert.Contains("Charter book of pete", p.Run("iteminfo", "close"));

        // gov's book, taken from the chest, is not pete's; a request without the book in hand fails
        p.Run("use 3 1 3", "slot 1", "slot 18", "close", "select 1", "held");
        Assert.Contains("This charter book belongs to gov.", p.Run("chat"));
        p.Run("select 0", "held", "select 2", "click \"Issue charter\"");
        Assert.Contains("Hold the charter book in your hand.", p.Run("chat"));
    }

    [Fact]
    public void IssueUsesParchmentOutsideCreative()
    {
        var p = new Play();
        p.Run("join gov admin");
        OpenBook(p);
        p.Run("type 1 alice", "click \"Issue charter\"");
        Assert.Contains("You need a sheet of parchment", p.Run("chat"));
        var outp = p.Run("give game:paper-parchment 2", "type 1 alice", "click 8", "click \"Issue charter\"");
        Assert.Contains("sound game:sounds/effect/writing", outp);
        Assert.Contains("Charter No. 1 issued: 10% on sales, 5% on purchases.", p.Run("chat"));
        var inv = p.Run("inv");
        Assert.Contains("1 game:paper-parchment", inv);
        Assert.Matches(@"evrorex:marketcharter \{lhcharter=\{signer=gov, signerName=gov, holder=alice, date=day 1, 12:00, sell=10, buy=5, book=\w+, n=1, revoked=False\}\}", inv);
        Assert.Contains("1 alice day 1, 12:00 10 % 5 %", p.Run("gui"));

        // in creative no parchment is used
        p.Run("join cre creative");
        OpenBook(p);
        p.Run("give game:paper-parchment", "click \"Issue charter\"");
        inv = p.Run("inv");
        Assert.Contains("1 game:paper-parchment", inv);
        Assert.Contains("evrorex:marketcharter {lhcharter={signer=cre", inv);
    }

    [Fact]
    public void EditRevokeRestoreAllAndTheStallFollows()
    {
        var p = new Play();
        p.Run("join gov creative");
        OpenBook(p);
        p.Run("type 1 alice", "click \"Issue charter\"", "type 1 bob", "click \"Issue charter\"");
        // pick No. 1: rename it and step its sale rate up
        p.Run($"click {Tap(p, "1 alice")}", "type 2 carl", "click \"Rename\"");
        p.Run($"click {Tap(p, "Rename") + 4}");
        Assert.Contains("1 carl day 1, 12:00 10 % 5 %", p.Run("gui"));
        p.Run($"hold {Tap(p, "HoldPlate \"Revoke\"")}");
        Assert.Contains("1 carl day 1, 12:00 revoked", p.Run("gui"));
        // "all" leaves the revoked charter's rates alone
        p.Run("click 5", "click 5", $"click {Tap(p, "Set for all")}");
        Assert.Contains("Every charter in force now takes 0% on sales and 5% on purchases.", p.Run("chat"));
        Assert.Contains("2 bob day 1, 12:00 0 % 5 %", p.Run("gui"));
        p.Run("click \"Restore\"");
        Assert.Contains("1 carl day 1, 12:00 10 % 5 %", p.Run("gui"));

        // a charter in a stall reads the live entry at the stall's next use
        p.Run("close", "place evrorex:stall-tray-north 5 1 5", "select 2", "use 5 1 5");
        Assert.Contains("Charter of gov put in: tax 0 % on sales", p.Run("chat"));
        Assert.Contains("n=2, revoked=False", p.Run("be 5 1 5"));
        p.Run("select 0", "held");
        p.Run($"click {Tap(p, "2 bob")}");
        p.Run($"hold {Tap(p, "HoldPlate \"Revoke\"")}", "close");
        // the charter in the bag keeps what was written on it
        Assert.Contains("holder=alice, date=day 1, 12:00, sell=5, buy=5", p.Run("inv"));
        Assert.Contains("n=2, revoked=False", p.Run("be 5 1 5"));
        p.Run("use 5 1 5", "close");
        Assert.Contains("n=2, revoked=True", p.Run("be 5 1 5"));
    }

    [Fact]
    public void CharterTooltipsAndStrayUse()
    {
        var p = new Play();
        p.Run("join gov creative", "give evrorex:marketcharter", "select 0");
        Assert.Contains("A blank charter: charters are issued from a charter book.", p.Run("iteminfo"));
        p.Run("held");
        Assert.Contains("notice evrorex-charter: This charter is blank", p.Run("chat"));

        p.Run("give evrorex:charterbook", "select 1", "held", "type 1 alice", "click \"Issue charter\"", "close", "select 2");
        var info = p.Run("iteminfo");
        foreach (var line in new[] { "Signed by gov on day 1, 12:00", "Holder: alice", "Tax: 5% on sales, 5% on purchases",
                     "Charter No. 1 of its book", "Right-click your stall with it" })
            Assert.Contains(line, info);
        p.Run("chat", "held");
        Assert.DoesNotContain("notice", p.Run("chat"));
    }

    [Fact]
    public void TaxSharesReachTheSignerAndTheLedger()
    {
        var p = Market();
        Assert.Contains("taxes = [{\"Sum\":1,\"Uid\":\"gov\",\"Name\":\"gov\"}]", p.Run("be 5 1 5"));

        // the ledger lists the stall gov's charter trades under; the money tab matches /torg economy
        p.Run("as gov", "select 0", "held", "click \"Treasury\"");
        var tre = p.Run("gui");
        Assert.Contains("STALLS UNDER YOUR CHARTERS: 1", tre);
        Assert.Contains("№1 · seller", tre);
        Assert.Contains("7 days: 10 shilling · tax waiting: 1 shilling", tre);
        var total = Value(p.Run("click \"Money\"", "gui"), "All money");
        Assert.Equal("2 thaler", total);
        Assert.Contains($"All money: {total}", p.Run("close", "chat", "/torg economy", "chat"));

        // gov collects once at the stall, the ledger counts it received
        p.Run("use 5 1 5", "click \"Take tax\"", "close");
        Assert.Contains("You took 1 shilling of tax from seller's stall", p.Run("chat"));
        p.Run("held", "click \"Treasury\"");
        Assert.Contains("1 shilling in 7 days, 1 shilling in 30 days, 1 shilling in all", p.Run("gui"));

        // a new share while gov is away is paid on his next join, once
        p.Run("close", "as buyer", "use 5 1 5", "click \"Buy for\"", "close", "as gov", "leave", "as seller", "break 5 1 5");
        Assert.Contains("Your tax share arrived: 1 shilling.", p.Run("join gov", "chat"));
        Assert.DoesNotContain("tax share", p.Run("leave", "join gov", "chat"));
    }

    [Fact]
    public void CensusCountsChestsOnItsOwnTick()
    {
        var p = new Play();
        p.Run("join gov admin", "give evrorex:charterbook", "give evrorex:coin-silver 3", "give game:chest",
            "place game:chest 3 1 3", "use 3 1 3", "slot 18", "slot 1", "close", "held", "click \"Treasury\"");
        Assert.Contains("No stall trades under a charter you signed.", p.Run("gui"));
        Assert.Equal("0 shilling", Value(p.Run("click \"Money\"", "gui"), "In chests and creatures (0 places)"));
        p.Run("close", "tick 5", "held", "click \"Money\"");
        Assert.Equal("3 thaler", Value(p.Run("gui"), "In chests and creatures (1 places)"));

        var eco = p.Run("close", "chat", "/torg economy", "chat");
        Assert.Contains("In chests and creatures (1 places): 3 thaler", eco);
        Assert.Contains("All coins: 3 silver", eco);
        Assert.Contains("3 thaler — Chest [chest] 3, 1, 3 · 3 silver", p.Run("/torg money", "chat"));
        Assert.Contains("Sorry, you don't have the privilege", p.Run("join pete", "/torg economy", "chat"));

        // the emptied chest's chunk keeps no record
        p.Run("as gov", "use 3 1 3", "slot 1", "slot 18", "close", "tick 2", "held", "click \"Money\"");
        Assert.Contains("In chests and creatures (0 places)", p.Run("gui"));
    }

    [Fact]
    public void CharterRules()
    {
        var p = new Play();
        p.Run("join gov creative", "give evrorex:charterbook", "select 0", "held", "close");
        var srv = p.Game.Server;
        var st = new ItemStack(srv.HWorld.GetItem(new AssetLocation("evrorex:marketcharter")));
        new CharterInfo { SignerUid = "gov", Sell = 80, Buy = -3, Book = "b1", N = 2, Revoked = true }.WriteTo(st);
        var ci = CharterInfo.Of(st);
        Assert.Equal((50, 0), (ci.Sell, ci.Buy));
        new CharterInfo { SignerUid = "gov", Sell = 7 }.WriteTo(st);
        ci = CharterInfo.Of(st);
        Assert.Equal(("b1", 2, true, 7), (ci.Book, ci.N, ci.Revoked, ci.Sell));

        CharterServer.Owe(new[] { new TaxShare { Uid = "away", Sum = 30 }, new TaxShare { Uid = "away", Sum = 20 } }, srv.HWorld);
        Assert.Equal(50L, TorgSystem.Instance.Get<CharterOwed>("charterowed").Owed["away"]);

        // the ledger of one book leaves out stalls chartered by another book, not those with no book
        var id = Regex.Match(p.Run("inv"), @"lhbook=\{id=(\w+)").Groups[1].Value;
        foreach (var (x, book) in new[] { (5, id), (7, ""), (9, "other") })
        {
            p.Run($"place evrorex:stall-tray-north {x} 1 5");
            var c = new ItemStack(st.Collectible);
            new CharterInfo { SignerUid = "gov", SignerName = "gov", Sell = 5, Book = book, N = 1 }.WriteTo(c);
            ((BEStall)srv.HWorld.GetBlockEntity(new Vintagestory.API.MathTools.BlockPos(x, 1, 5))).Charter = c;
        }
        var ts = MarketBoard.TreasuryFor(srv, srv.Players["gov"], id);
        Assert.Equal(new[] { 5, 7 }, ts.Stalls.Select(s => s.X).OrderBy(x => x));
    }
}
