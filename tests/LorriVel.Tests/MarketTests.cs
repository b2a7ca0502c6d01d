// The market cross, the exchange window, /torg prices, the market board's records, player prices
// and the crown quote; driven as the console does.
using System.Text.RegularExpressions;
using EvroRex;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class MarketTests
{
    /// <summary>
    /// Expected texts come from the evrorex: language keys, so the asserts follow whichever
    /// translation is loaded.
    /// </summary>
    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);
    /// <summary>
    /// The server's record of placed crosses, which the tests read after placing, reloading and
    /// breaking.
    /// </summary>
    static List<MarketCrossRec> Crosses() => TorgSystem.Instance.Get<MarketCrosses>(MarketZone.Key).List;
    /// <summary>
    /// Stalls in these tests stand at x 1 5; as yields null if another kind of block entity is
    /// there.
    /// </summary>
    static BEStall Be(Play p, int x) => p.Game.Server.HWorld.GetBlockEntity(new BlockPos(x, 1, 5)) as BEStall;
    /// <summary>
    /// TotalDays starts at 0, so adding 1 gives the day number that price records carry in D.
    /// </summary>
    static int Today(Play p) => (int)p.Game.Calendar.TotalDays + 1;

    /// <summary>A fresh world; with player prices on (PlayerPriceMin 1) through the config file and a restart.</summary>
    static Play World(bool playerPrices = false)
    {
        var p = new Play();
        // Player prices are switched on through the mod config file and a reload, so the setting
        // goes through the normal load.
        if (!playerPrices) return p;
        File.WriteAllText(Path.Combine(p.Game.SaveDir, "ModConfig", "evrorex-torg.json"), "{\"PlayerPrices\": true, \"PlayerPriceMin\": 1}");
        p.Run("reload");
        return p;
    }

    /// <summary>`who` sets a tray at X 1 5 with 20 flint at 8 shilling a lot of 4 on place 0.</summary>
    static void Stall(Play p, string who, int x)
    {
        // The shift-use at the tray's top puts the selected flint on place 0, and the plain use
        // opens the stall dialog.
        p.Run($"join {who}", "give evrorex:stall-tray-north", $"place evrorex:stall-tray-north {x} 1 5",
            "give game:flint 20", "select 0", $"use {x} 1 5 up at 0.25 0.6 0.3 shift", $"use {x} 1 5");
        // Tap finds the row that reads 20 no price; field 5 takes the price 8 and field 6 the lot
        // size 4.
        p.Run($"click {Tap(p, "20 no price")}", "type 5 8", "type 6 4", "close");
    }

    /// <summary>A world where seller's stall at 5 1 5 sold one lot: 4 flint for 8 to buyer.</summary>
    static Play Sold()
    {
        var p = World();
        Stall(p, "seller", 5);
        // The buyer stands in front of the stall with 200 copper and buys one lot.
        p.Run("join buyer", "give evrorex:coin-copper 200", "tp 5.5 1 4", "use 5 1 5", "click \"Buy for\"", "close");
        return p;
    }

    /// <summary>Number of the first tappable in the listing whose line holds the text.</summary>
    static int Tap(Play p, string text)
    {
        foreach (var line in p.Run("gui").Split('\n'))
        {
            // A tappable shows its number in square brackets; the first line holding both a number
            // and the text wins, otherwise the method throws.
            var m = Regex.Match(line, @"\[(\d+)\]");
            if (m.Success && line.Contains(text)) return int.Parse(m.Groups[1].Value);
        }
        throw new Exception("no tappable shows " + text);
    }

    [Fact]
    public void CrossIsOwnedGuardedAndKeptAcrossReload()
    {
        var p = World();
        Assert.Contains(L("cross-placed", 200), p.Run("join gov", "give evrorex:marketcross", "place evrorex:marketcross 20 1 20", "chat"));
        // The cross is recorded with its placer as owner.
        Assert.Equal("gov", Assert.Single(Crosses()).Uid);
        Assert.Contains(L("cross-info", "gov", 200), p.Run("info 20 1 20"));

        // Another player's break makes no progress, the owner-only notice is sent and the record
        // stays.
        Assert.Contains("no progress", p.Run("join pete", "break 20 1 20"));
        Assert.Contains(L("cross-notyours"), p.Run("chat"));
        Assert.Single(Crosses());

        // The record survives save and reload with its position kept.
        p.Run("save", "reload");
        Assert.Equal(20, Assert.Single(Crosses()).X);
        // The owner's break removes the record.
        p.Run("as gov", "break 20 1 20");
        Assert.Empty(Crosses());
    }

    [Fact]
    public void PricesTabShowsTheSaleAndFiltersLocally()
    {
        var p = World();
        p.Run("join gov", "give evrorex:marketcross", "place evrorex:marketcross 20 1 20", "use 20 1 20");
        // Before any sale the prices tab says there are none.
        Assert.Contains(L("prices-none"), p.Run("gui"));

        p = Sold();
        p.Run("give evrorex:marketcross", "place evrorex:marketcross 20 1 20", "use 20 1 20");
        var g = p.Run("gui");
        Assert.Contains("dialog lhmarket", g);
        // The row reads per piece: 8 for a lot of 4 is 2 shilling, with 4 sold.
        Assert.Matches("(?s)Text \"Flint\".*?Text \"2 shilling\".*?Text \"4\"", g);
        // Typing into field 1 filters the rows: fli keeps Flint, while zzz leaves none and shows
        // the nothing message.
        Assert.Contains("Flint", p.Run("type 1 fli", "gui"));
        g = p.Run("type 1 zzz", "gui");
        Assert.DoesNotContain("Flint", g);
        Assert.Contains(L("market-nothing"), g);
    }

    [Fact]
    public void FindTabListsStockedStallsWithWhereAndDirection()
    {
        var p = World();
        Stall(p, "seller", 5);
        Stall(p, "other", 45);
        // the cross stands far off, so neither stall lies in someone else's market
        p.Run("join buyer", "give evrorex:marketcross", "place evrorex:marketcross 300 1 300", "use 300 1 300", "tp 5.5 1 4",
            $"click \"{L("market-tab-find")}\"", "type 1 flint", $"click \"{L("market-find-go")}\"");
        var g = p.Run("gui");
        // The buyer at 5.5 1 4 stands by seller's stall, so it reads as here; other's stall at x
        // 45 is given as a block count to the east.
        Assert.Contains("seller · " + L("where-here"), g);
        Assert.Matches("other · \\d+ blocks " + L("dir-e") + "\"", g);
        // Offers show the lot price: 8 shilling per 4.
        Assert.Contains("8 shilling per 4", g);
        Assert.Contains(L("market-find-none"), p.Run("type 1 zzz", $"click \"{L("market-find-go")}\"", "gui"));
    }

    [Fact]
    public void TorgPricesListsTheSalesOrSaysNone()
    {
        var p = Sold();
        var o = p.Run("/torg prices", "chat");
        Assert.Contains(L("prices-head"), o);
        // The line's arguments are the name, the unit price 2, 4 sold, a dash for no buying, and
        // the 7-day window.
        Assert.Contains(L("prices-line", "Flint", "2 shilling", 4, "—", 7), o);
        // A filter argument narrows the list; one with no match gives the none message.
        Assert.Contains(L("prices-line", "Flint", "2 shilling", 4, "—", 7), p.Run("/torg prices fli", "chat"));
        Assert.Contains(L("prices-none"), p.Run("/torg prices rope", "chat"));
    }

    [Fact]
    public void PricesUseTheWeekOrSixtyDaysForIdleItems()
    {
        var p = World();
        p.Run("days 20");
        int d = Today(p);
        var items = TorgSystem.Instance.Get<MarketPrices>(MarketBoard.PricesKey).Items;
        items["game:flint"] = new PriceItem { Name = "Flint",
            Sell = { new() { D = d - 10, Q = 5, S = 500 }, new() { D = d - 6, Q = 2, S = 5 }, new() { D = d, Q = 4, S = 8 } },
            Buy = { new() { D = d, Q = 2, S = 6 } } };
        items["game:rope"] = new PriceItem { Name = "Rope", Sell = { new() { D = d - 30, Q = 1, S = 7 } } };
        items["game:stick"] = new PriceItem { Name = "Stick", Sell = { new() { D = d - 60, Q = 1, S = 7 } } };

        var rows = MarketBoard.Prices(p.Game.Server);
        // Stick's only sale is 60 days old and falls outside even the 60-day window, so only Flint
        // and Rope are listed.
        Assert.Equal(new[] { "Flint", "Rope" }, rows.Select(r => r.Name));
        var f = rows[0];
        // Flint has sales this week, so the 7-day window applies and the sale from 10 days back
        // (500 for 5) is left out: 2 + 4 = 6 sold for 5 + 8 = 13, an average of 13/6; the one buy
        // of 2 for 6 averages 3.
        Assert.Equal((7, 6, 2, 13.0 / 6, 3.0), (f.Days, f.Qty, f.QtyBuy, f.Avg, f.AvgBuy));
        // Two deals: per piece, 8/4 = 2 is the low, and 5/2 = 2.5 shows as the high of 3.
        Assert.Equal((2, 2L, 3L), (f.Deals, f.Min, f.Max));
        // Rope has nothing this week, so its window widens to 60 days and catches the one sale
        // from 30 days back.
        Assert.Equal((60, 1, 7.0), (rows[1].Days, rows[1].Qty, rows[1].Avg));

        // 12.4 shows as 12 shilling, while 2.5 keeps its fraction through prices-frac.
        Assert.Equal("12 shilling", MarketBoard.FormatUnit(12.4));
        Assert.Equal(L("prices-frac", "2.5"), MarketBoard.FormatUnit(2.5));
    }

    [Fact]
    public void RefUnitLeavesTheAskingStallOutAndFallsBackToTheFamily()
    {
        var p = World();
        var cards = TorgSystem.Instance.Get<StallCards>(MarketBoard.CardsKey).By;
        // Two cards offer granite: 8 for 4 is 2 a piece, and 4 for 1 is 4.
        cards["1,1,1"] = new StallCard { Offers = { new() { Code = "game:stone-granite", Price = 8, Lot = 4 } } };
        cards["2,1,1"] = new StallCard { Offers = { new() { Code = "game:stone-granite", Price = 4, Lot = 1 } } };
        // Called after the cards are edited directly, before RefUnit reads them.
        MarketBoard.RefsDirty();
        var api = p.Game.Server;
        // From a position with no card, both offers count: (2 + 4) / 2 = 3.
        Assert.Equal(3, MarketBoard.RefUnit(api, "game:stone-granite", new BlockPos(9, 1, 9), out bool similar));
        Assert.False(similar);
        // Asking from 1,1,1 leaves that stall's own offer out, so only 4 is left.
        Assert.Equal(4, MarketBoard.RefUnit(api, "game:stone-granite", new BlockPos(1, 1, 1), out _));
        // another rock of the same family: the family average, marked as similar
        Assert.Equal(3, MarketBoard.RefUnit(api, "game:stone-basalt", null, out similar));
        Assert.True(similar);
        // Flint has no offers and no family match, so the result is 0 and not similar.
        Assert.Equal(0, MarketBoard.RefUnit(api, "game:flint", null, out similar));
        Assert.False(similar);

        // With two shops required, 1,1,1 sees only one other shop and gets 0, while 9,1,9 sees
        // both and gets 3.
        TorgConfig.Current.OverpriceMinShops = 2;
        Assert.Equal(0, MarketBoard.RefUnit(api, "game:stone-granite", new BlockPos(1, 1, 1), out _));
        Assert.Equal(3, MarketBoard.RefUnit(api, "game:stone-granite", new BlockPos(9, 1, 9), out _));
    }

    [Fact]
    public void SaleRecordsOnlyRealServerDeals()
    {
        var p = World();
        Stall(p, "seller", 5);
        var be = Be(p, 5);
        var items = TorgSystem.Instance.Get<MarketPrices>(MarketBoard.PricesKey).Items;
        // Quantity 0, a sum of 0, and a stall read from a client's world each leave the records
        // empty.
        MarketBoard.Sale(be, "game:flint", "Flint", 0, 10, false, "buyer");
        MarketBoard.Sale(be, "game:flint", "Flint", 3, 0, false, "buyer");
        MarketBoard.Sale(p.Game.Clients["seller"].HWorld.GetBlockEntity(be.Pos) as BEStall, "game:flint", "Flint", 3, 9, false, "buyer");
        Assert.Empty(items);

        // a buy at the scales goes to the buy side and is no turnover of the stall
        MarketBoard.Sale(be, "game:flint", "Flint", 3, 9, true, "buyer");
        MarketBoard.Sale(be, "game:flint", "Flint", 2, 8, false, "buyer");
        var it = items["game:flint"];
        // The scales buy lands in Buy and the plain sale in Sell.
        Assert.Equal((3, 9L, 2, 8L), (it.Buy[0].Q, it.Buy[0].S, it.Sell[0].Q, it.Sell[0].S));
        // Only the plain sale shows in the stall's turnover, as one entry with Q 1 and S 8.
        var turn = Assert.Single(TorgSystem.Instance.Get<StallCards>(MarketBoard.CardsKey).By["5,1,5"].Turn);
        Assert.Equal((1, 8L), (turn.Q, turn.S));
    }

    [Fact]
    public void PlayerPricesSkipOwnerPartnerCrownAndPortions()
    {
        var p = World();
        Stall(p, "seller", 5);
        p.Run("join helper", "join buyer", "as seller", "/torg partner add helper");
        var be = Be(p, 5);
        TorgConfig.Current.PlayerPrices = true;
        // Deals with the owner, with the partner seller added, or with a portion: code are not
        // noted.
        PlayerPrices.Note(be, "game:flint", 2, 6, true, "seller");
        PlayerPrices.Note(be, "game:flint", 2, 6, true, "helper");
        PlayerPrices.Note(be, "portion:game:flint", 2, 6, true, "buyer");
        var book = TorgSystem.Instance.Get<PlayerPriceBook>(PlayerPrices.Key).Items;
        Assert.Empty(book);

        // The buyer's two deals on the same day merge into one row, 2 + 1 = 3 pieces for 6 + 3 =
        // 9; the deal at the crown stall is left out.
        PlayerPrices.Note(be, "game:flint", 2, 6, true, "buyer");
        PlayerPrices.Note(be, "game:flint", 1, 3, true, "buyer");
        be.Crown = true;
        PlayerPrices.Note(be, "game:flint", 5, 50, true, "buyer");
        var row = Assert.Single(book["flint"].Buy);   // the normalised code
        // O holds the stall owner and C the other party.
        Assert.Equal((Today(p), 3, 9L, "seller", "buyer"), (row.D, row.Q, row.S, row.O, row.C));
    }

    /// <summary>
    /// S is the total for q pieces at the unit price, kept as long.
    /// </summary>
    static PlayerPriceDeal Deal(int unit, int q) => new() { Q = q, S = (long)unit * q };

    [Fact]
    public void PieceMedianCutsTheEdgesOfFiveRowsAndApplyRounds()
    {
        // ten pieces, cut one each side: the lone 1 and 50 fall away
        Assert.Equal(10, PlayerPrices.PieceMedian(new() { Deal(50, 1), Deal(10, 4), Deal(1, 1), Deal(10, 3), Deal(10, 1) }));
        Assert.Equal(25, PlayerPrices.PieceMedian(new() { Deal(50, 1), Deal(10, 4), Deal(1, 1), Deal(10, 4) }));

        // 13 × 4 = 52; 10 percent up gives 57.2, rounded to 57, and down gives 46.8, rounded to
        // 47.
        Assert.Equal(57, PlayerPrices.Apply(13, 4, 10, true));
        Assert.Equal(47, PlayerPrices.Apply(13, 4, 10, false));
        Assert.Equal(0, PlayerPrices.Apply(0, 4, 0, true));
        // 5,000,000 × 2 = 10,000,000 is still returned, but one more per piece goes past it and
        // gives 0.
        Assert.Equal(10_000_000, PlayerPrices.Apply(5_000_000, 2, 0, true));
        Assert.Equal(0, PlayerPrices.Apply(5_000_001, 2, 0, true));
    }

    /// <summary>
    /// seller's player stall at 5 1 5 buys flint at 3 a piece; buyer sells it one; crown (evrorex.crown)
    /// has a crown stall at 10 1 5 with a flint order (price 1) and opens its price section.
    /// </summary>
    static Play Crown(bool playerPrices)
    {
        var p = World(playerPrices);
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5");
        // The seller's stall gets 100 cash and a flint order at 3; MarkDirty(true) sends the
        // change to clients, and tick 0.4 lets it arrive.
        Be(p, 5).Cash = 100;
        Be(p, 5).Orders.Add(new BuyOrder { Code = "game:flint", Price = 3, Want = 64 });
        Be(p, 5).MarkDirty(true);
        // The buyer sells one flint to that order, which is the deal the crown quote later reads
        // when player prices are on.
        p.Run("tick 0.4", "join buyer", "give game:flint 5", "tp 5.5 1 4", "use 5 1 5", "click 2", "click \"Sell one\"", "close");
        // crown is granted evrorex.crown before placing the stall that is then marked as a crown
        // stall with its own flint order at 1.
        p.Run("join crown", "/player crown privilege grant evrorex.crown", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 10 1 5");
        Be(p, 10).Crown = true;
        Be(p, 10).Orders.Add(new BuyOrder { Code = "game:flint", Price = 1, Want = 64 });
        Be(p, 10).MarkDirty(true);
        p.Run("tick 0.4", "tp 10.5 1 4", "use 10 1 5", "click \"Buying (1)\"");
        // The price section is opened through Tap, with a tick for the reply.
        p.Run($"click {Tap(p, L("crown-g-price"))}", "tick 0.5");
        return p;
    }

    [Fact]
    public void CrownOrderCardQuotesWhatPlayersPaid()
    {
        var p = Crown(true);
        var g = p.Run("gui");
        // The quote shows the player price of 3 against the order's 1.
        Assert.Contains(L("quote-mkt", "3 shilling", 1, 1), g);
        // 3 is more than twice the price of 1: the take button needs a second press
        Assert.Contains(L("quote-mkt-far"), g);
        // The first press only arms the take and the second applies it, so 3 becomes the order's
        // Base.
        p.Run($"click \"{L("quote-mkt-btn")}\"", $"click \"{L("quote-mkt-btn")}\"", "tick 1");
        Assert.DoesNotContain(L("quote-mkt-far"), p.Run("gui"));
        Assert.Equal(3, Be(p, 10).Orders[0].Base);
    }

    [Fact]
    public void CrownQuoteIsOffOrRefused()
    {
        var p = Crown(false);
        // With player prices off, the section shows quote-off.
        Assert.Contains(L("quote-off"), p.Run("gui"));

        // An ask naming rope, while the crown stall's order is for flint, is answered with
        // quote-moved.
        var ask = new QuotePacket { Buy = true, At = 0, Lot = 1, Code = "game:rope" };
        (p.Game.Clients["crown"].HWorld.GetBlockEntity(new BlockPos(10, 1, 5)) as BEStall).Send(7329, ask);
        Assert.Contains(L("quote-moved"), p.Run("chat"));
        // pete lacks evrorex.crown, so the same ask is refused with the orders-view notice.
        p.Run("join pete", "tp 10.5 1 4");
        (p.Game.Clients["pete"].HWorld.GetBlockEntity(new BlockPos(10, 1, 5)) as BEStall).Send(7329, ask);
        Assert.Contains(L("crown-orders-view"), p.Run("chat"));
    }
}
