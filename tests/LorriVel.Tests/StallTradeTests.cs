// The plain market stall: placing, goods, prices, buying, serving, buy orders, spoilage and meshes.
using System.Text.RegularExpressions;
using EvroRex;

namespace LorriVel.Tests;

/// <summary>
/// Each test builds its own Play from text commands, apart from the last two, which call static
/// helpers directly. It then checks the plain text that Run returns: gui listings, chat, inventory
/// or the stall's block entity dump.
/// </summary>
public class StallTradeTests
{
    // seller's tray at 5 1 5 with 20 rope on place 0
    static Play Tray(params string[] more)
    {
        // The seller places a tray at 5 1 5. Shift-using it at point 0.25 0.6 0.3 puts the 20 rope
        // onto place 0, and the later tests read this back as "g0 = 20 game:rope". Other tests use
        // 0.75 0.6 0.3 to reach place 1.
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5",
            "give game:rope 20", "select 0", "use 5 1 5 up at 0.25 0.6 0.3 shift");
        // Extra commands run after the setup, still as the seller. For example, Tray("use 5 1 5")
        // returns with the owner window already open.
        p.Run(more);
        return p;
    }

    // number of the nth "[N] KIND" (or "{N} KIND", "<N> KIND") line of the gui listing after the line showing `after`
    static int Nth(Play p, string kind, int nth = 0, string after = null)
    {
        // The gui listing is read fresh on each call, so indices always refer to the window as it
        // is now and not as it was when an earlier element was typed into.
        var g = p.Run("gui");
        // If `after` is not in the listing, IndexOf gives -1 and the range throws
        // ArgumentOutOfRangeException, so the test fails instead of silently searching the whole
        // listing.
        if (after != null) g = g[g.IndexOf(after, StringComparison.Ordinal)..];
        // `kind` is put into the pattern as it is, so regex characters in it take effect. Asking
        // for an nth match past the end of the collection throws, so a missing element fails
        // loudly.
        return int.Parse(Regex.Matches(g, @"[\[\{<](\d+)[\]\}>] " + kind)[nth].Groups[1].Value);
    }

    // the seller opens the window, selects place `tile` and types into the fields under PRICE
    // (ducat, thaler, groat, shilling, lot, limit, days); null leaves a field; the window stays open
    static void Price(Play p, int tile, params string[] fields)
    {
        // "as seller" switches the acting player back, which matters after a buyer has joined.
        p.Run("as seller", "use 5 1 5");
        // Clicking the tile-th GestureDetector selects that place, so the PRICE fields that follow
        // belong to it.
        p.Run($"click {Nth(p, "GestureDetector", tile)}");
        // Field indices are counted from the "PRICE" heading, so the array position picks the
        // field. For example, fields[3] = "5" lands in the shilling field and fields[4] in the lot
        // field.
        for (int i = 0; i < fields.Length; i++)
            if (fields[i] != null) p.Run($"type {Nth(p, "TextField", i, "PRICE")} {fields[i]}");
    }

    /// <summary>
    /// The dump has lines such as g0 (good on place 0), p0 (price), l0 (lot), lim0 and limd0 (cap
    /// and its days), plus cash and orders.
    /// </summary>
    static string Be(Play p) => p.Run("be 5 1 5");

    [Fact]
    public void PlacedStallIsOwnedAndNeedsSupport()
    {
        var p = Tray();
        Assert.Contains("owner = seller", Be(p));
        Assert.Contains("ownerName = seller", Be(p));
        // "n = 4" is the number of places on a tray. The buyer's hover text later reports "Goods
        // on 1 of 4 places".
        Assert.Contains("n = 4", Be(p));
        // A second tray at height 3 would rest on nothing, so placing it is refused with a support
        // message.
        Assert.Contains("needsupport", p.Run("give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 3 5"));
    }

    [Fact]
    public void OwnerAndBuyerOpenTheirWindows()
    {
        var p = Tray("use 5 1 5");
        Assert.Contains("dialog lhstall-owner \"Market tray\"", p.Run("gui"));
        Assert.Contains("stock:", Be(p));
        // A buyer's shift-use with firewood in hand opens the buy window instead of putting the
        // goods down, so no g1 appears.
        p.Run("join buyer", "give game:firewood 5", "use 5 1 5 up at 0.75 0.6 0.3 shift");
        Assert.Contains("dialog lhstall-buy \"Stall of seller\"", p.Run("gui"));
        Assert.DoesNotContain("g1 =", Be(p));
    }

    [Fact]
    public void PuttingGoodsChecksWhatThePlaceTakes()
    {
        var p = Tray("give evrorex:coin-copper 5", "give game:axe-copper", "give game:firewood 4");
        Assert.Contains("g0 = 20 game:rope", Be(p));
        // Coins and the axe are tried on place 1 and the firewood on place 0, which still holds
        // rope. Each attempt fails with its own chat message.
        p.Run("select 0", "use 5 1 5 up at 0.75 0.6 0.3 shift", "select 1", "use 5 1 5 up at 0.75 0.6 0.3 shift",
            "select 2", "use 5 1 5 up at 0.25 0.6 0.3 shift");
        var chat = p.Run("chat");
        Assert.Contains("Coins are not goods", chat);
        Assert.Contains("This place does not take that. Food, bulk and small goods", chat);
        Assert.Contains("Another good already lies here", chat);
        Assert.DoesNotContain("g1 =", Be(p));
        // a hammer is a tool, not ham for the food tray
        p.Run("give game:hammer-copper", "select 3", "use 5 1 5 up at 0.75 0.6 0.3 shift");
        Assert.DoesNotContain("g1 =", Be(p));
    }

    [Fact]
    public void GoodsComeBackByHandAndByTheTakeBackPlate()
    {
        // empty hand: shift-use on the place
        var p = Tray("select 5", "use 5 1 5 up at 0.25 0.6 0.3 shift");
        Assert.DoesNotContain("g0 =", Be(p));
        Assert.Contains("20 game:rope", p.Run("inv"));
        // the selected tile's "take back" (sends 7304)
        p.Run("select 0", "use 5 1 5 up at 0.25 0.6 0.3 shift", "use 5 1 5");
        p.Run($"click {Nth(p, "GestureDetector", 0)}", "click \"Take back\"");
        Assert.DoesNotContain("g0 =", Be(p));
        Assert.Contains("20 game:rope", p.Run("inv"));
    }

    [Fact]
    public void StockTakesOnlyGoodsShownOnAPlace()
    {
        var p = Tray("give game:rope 40", "give game:firewood 30", "use 5 1 5", "click \"Stock (0/18)\"");
        // stock0 is the first slot under the "GOODS 0 OF 18" heading, so the bag and stock grids,
        // which both list slots, are told apart.
        int bag = Nth(p, "Slot game:rope"), fw = Nth(p, "Slot game:firewood"), stock0 = Nth(p, "Slot", 0, "GOODS 0 OF 18");
        // A shift-click moves all 40 rope into stock, since rope is already shown on a place. The
        // firewood is picked onto the mouse, and dropping it on the stock is refused.
        p.Run($"slot {bag} shift", $"slot {fw}", $"slot {stock0}");
        var be = Be(p);
        Assert.Contains("0 = 40 game:rope", be);
        Assert.DoesNotContain("firewood", be);
        Assert.Contains("30 game:firewood", p.Run("inv"));   // still on the mouse
        // clicks on the stock's own slots reach the stall, which journals them
        p.Run($"slot {fw}", $"slot {stock0}", $"slot {stock0}");
        // The journal is read straight from the server's block entity. This checks the exact
        // entries and their order, not just the dump text.
        var at = new Vintagestory.API.MathTools.BlockPos(5, 1, 5);
        Assert.Equal(new[] { "stockput 40", "stocktake 40" },
            ((BEStall)p.Game.Server.HWorld.GetBlockEntity(at)).JournalRead().Select(e => e.Act + " " + e.Qty));
        // the place sells display plus stock
        Assert.Contains("Rope × 60", p.Run("join buyer", "info 5 1 5 at 0.25 0.6 0.3"));
    }

    [Fact]
    public void AutoFillTakesFromTheBagsOrSaysNothing()
    {
        var p = Tray("use 5 1 5");
        // With nothing suitable in the bags, "Fill all" only posts a chat message and changes no
        // place.
        p.Run("click \"Fill all\"");
        Assert.Contains("Nothing to fill in", p.Run("chat"));
        // Once firewood is carried, the fill puts all 30 onto place 1, because place 0 already
        // holds rope.
        p.Run("close", "give game:firewood 30", "use 5 1 5", "click \"Fill all\"");
        Assert.Contains("g1 = 30 game:firewood", Be(p));
    }

    [Fact]
    public void TypedPriceLotAndCapAreSaved()
    {
        var p = Tray();
        // 1 thaler plus 5 shilling gives p0 = 105, matching the unit scale where "1d 5t" is 10500,
        // so a thaler is 100.
        Price(p, 0, null, "1", null, "5", "4", "8", "2");
        p.Run("close");
        var be = Be(p);
        Assert.Contains("p0 = 105", be);
        Assert.Contains("l0 = 4", be);
        Assert.Contains("lim0 = 8", be);
        Assert.Contains("limd0 = 2", be);
        // a bad lot shows under the field and nothing is sent; too many days likewise
        Price(p, 0, null, null, null, null, "0");
        Assert.Contains("A lot is 1 or more", p.Run("gui"));
        p.Run("close");
        Assert.Contains("l0 = 4", Be(p));
        // 400 is past the 1 to 365 range for days, so limd0 stays 2.
        Price(p, 0, null, null, null, null, null, null, "400");
        Assert.Contains("Days are 1 to 365", p.Run("gui"));
        p.Run("close");
        Assert.Contains("limd0 = 2", Be(p));
    }

    [Fact]
    public void ProblemsBarWarnsOfShortLotsAndMissingPrices()
    {
        var p = Tray("give game:firewood 5", "use 5 1 5 up at 0.75 0.6 0.3 shift");
        // A lot of 30 against only 20 rope raises the first warning. The firewood on place 1 has
        // no price, which raises the second.
        Price(p, 0, null, null, null, "5", "30");
        p.Run("close", "use 5 1 5");
        var g = p.Run("gui");
        Assert.Contains("Rope: 20 left, less than a lot of 30", g);
        Assert.Contains("1 places have no price", g);
        // The button's count is the stock left. Pressing it lowers the lot to 20.
        p.Run("click \"fix (20)\"", "close");
        Assert.Contains("l0 = 20", Be(p));
    }

    [Fact]
    public void GroupDiscountLowersThePriceForMembers()
    {
        var p = Tray("join buyer", "give evrorex:coin-copper 200", "as seller", "/group create traders", "/group add traders buyer");
        Price(p, 0, null, null, null, "5", "4");
        // Field 7 under PRICE holds the group name and field 8 the percent. An unknown group is
        // refused in chat and nothing is stored.
        p.Run($"type {Nth(p, "TextField", 7, "PRICE")} nobody", "click \"Add\"");
        Assert.Contains("No group named nobody", p.Run("chat"));
        p.Run($"type {Nth(p, "TextField", 7, "PRICE")} traders", $"type {Nth(p, "TextField", 8, "PRICE")} 20", "click \"Add\"");
        Assert.Contains("\"Name\":\"traders\",\"Pct\":20", Be(p));
        p.Run("close", "as buyer", "use 5 1 5");
        var g = p.Run("gui");
        // DiscPrice(5, 20) takes 5 × 20 / 100 = 1 off, so members pay 4 instead of 5.
        Assert.Contains("-20%: 5 shilling (traders)", g);
        p.Run("click \"Buy for 4 shilling\"");
        Assert.Contains("cash = 4", Be(p));
        Assert.Contains("discount 20% (traders)", Be(p));
    }

    [Fact]
    public void HoverInfoDiffersForOwnerAndBuyer()
    {
        var p = Tray();
        Price(p, 0, null, null, null, "5", "4", "8", "2");
        p.Run("close");
        var own = p.Run("info 5 1 5 at 0.25 0.6 0.3");
        Assert.Contains("Your stall", own);
        Assert.Contains("Takes: Food, bulk and small goods", own);
        Assert.Contains("help: Take goods back [Right+shift]", own);
        var buy = p.Run("join buyer", "info 5 1 5 at 0.25 0.6 0.3");
        Assert.Contains("Stall of seller", buy);
        Assert.Contains("Rope × 20", buy);
        // The price is shown per lot: 5 shilling buys 4 rope.
        Assert.Contains("5 shilling per 4", buy);
        Assert.Contains("at most 8 per 2 days", buy);
        Assert.Contains("help: Look at the goods", buy);
        // The point at 0.5 0.05 0.05 hits the tray body, not a place, so the whole-stall summary
        // is shown.
        Assert.Contains("Goods on 1 of 4 places", p.Run("info 5 1 5 at 0.5 0.05 0.05"));
    }

    [Fact]
    public void BuyingPaysTheOwnerAndRespectsTheCap()
    {
        var p = Tray();
        // A lot of 4 with a cap of 4 per 2 days means one purchase uses the whole allowance.
        Price(p, 0, null, null, null, "5", "4", "4", "2");
        p.Run("close", "join buyer", "give evrorex:coin-copper 200", "use 5 1 5");
        p.Run("click \"Buy for 5 shilling\"");
        Assert.Contains("You bought 4 × Rope for 5 shilling", p.Run("chat"));
        Assert.Contains("4 game:rope", p.Run("inv"));
        var be = Be(p);
        Assert.Contains("cash = 5", be);
        Assert.Contains("g0 = 16 game:rope", be);
        Assert.Contains("buyer bought 4 × Rope", p.Run("as seller", "chat"));
        // After 4 more ticks, the seller gets a second notice with a "Your stall:" prefix.
        Assert.Contains("Your stall: buyer bought 4 × Rope", p.Run("tick 4", "chat"));
        // the cap of 4 per 2 days is used up
        p.Run("as buyer", "close", "use 5 1 5");
        Assert.Contains("Limit reached, wait 2 days", p.Run("gui"));
    }

    [Fact]
    public void BuyButtonIsOffWithoutMoney()
    {
        var p = Tray();
        Price(p, 0, null, "1");
        p.Run("close", "join buyer", "give evrorex:coin-copper 30", "use 5 1 5");
        // The price is 1 thaler = 100 shilling against 30 copper, so the buyer is 70 short.
        Assert.Contains("Short by 70 shilling", p.Run("gui"));
    }

    [Fact]
    public void EqualOffersOnTwoPlacesMergeIntoOne()
    {
        var p = Tray("give game:rope 10", "use 5 1 5 up at 0.75 0.6 0.3 shift");
        Price(p, 0, null, null, null, "3");
        p.Run($"click {Nth(p, "GestureDetector", 1)}");
        // Place 1 gets the same 3-shilling price with the default lot, so both places offer the
        // same thing and show as one good with 20 + 10 = 30 in stock.
        p.Run($"type {Nth(p, "TextField", 3, "PRICE")} 3", "close", "join buyer", "give evrorex:coin-copper 200", "use 5 1 5");
        var g = p.Run("gui");
        Assert.Contains("Goods (1)", g);
        Assert.Contains("30 in stock", g);
        // buying 25 empties place 0, then takes 5 from place 1
        p.Run($"type {Nth(p, "TextField")} 25", "click \"Buy for 75 shilling\"");
        var be = Be(p);
        Assert.DoesNotContain("g0 =", be);
        Assert.Contains("g1 = 5 game:rope", be);
        Assert.Contains("25 game:rope", p.Run("inv"));
    }

    [Fact]
    public void FoodIsServedIntoBowlsAndThePotRefills()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-food-north", "place evrorex:stall-food-north 5 1 5",
            "give game:claypot-blue-cooked 1 quantityServings=2", "select 0", "use 5 1 5 up at 0.5 0.6 0.5 shift",
            "give game:claypot-blue-cooked 1 quantityServings=4");
        Price(p, 0, null, null, null, "3");
        // The second pot, with 4 servings, goes into stock and refills the display when the first
        // pot runs dry.
        p.Run("click \"Stock (0/18)\"");
        p.Run($"slot {Nth(p, "Slot game:claypot")} shift", "close");
        p.Run("join buyer", "give evrorex:coin-copper 50", "use 5 1 5");
        Assert.Contains("Hold an empty bowl", p.Run("gui"));
        // Two servings cost 2 × 3 = 6 shilling. They empty the 2-serving pot, which is swapped
        // with the full stocked pot, and the emptied pot lands in stock slot 0.
        p.Run("close", "give game:bowl-blue-fired 5", "use 5 1 5", "click \"Serve for 3 shilling\"", "click \"Serve for 3 shilling\"");
        Assert.Contains("Served Pot of food for 3 shilling", p.Run("chat"));
        Assert.Contains("2 game:bowl-blue-meal", p.Run("inv"));
        var be = Be(p);
        Assert.Contains("g0 = 1 game:claypot-blue-cooked {quantityServings=4}", be);
        Assert.Contains("0 = 1 game:claypot-blue-fired", be);
        Assert.Contains("cash = 6", be);
    }

    [Fact]
    public void EmptyPotServesNothing()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-food-north", "place evrorex:stall-food-north 5 1 5",
            "give game:claypot-blue-cooked 1 quantityServings=1", "select 0", "use 5 1 5 up at 0.5 0.6 0.5 shift");
        Price(p, 0, null, null, null, "3");
        p.Run("close", "join buyer", "give evrorex:coin-copper 50", "give game:bowl-blue-fired 2", "use 5 1 5",
            "click \"Serve for 3 shilling\"", "chat", "click \"Serve for 3 shilling\"");
        Assert.Contains("No full serving left", p.Run("chat"));
        Assert.Contains("g0 = 1 game:claypot-blue-fired", Be(p));
        Assert.Contains("47 evrorex:coin-copper", p.Run("inv"));
    }

    [Fact]
    public void LiquidIsPouredAndPaidPerLitre()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-barrel-north", "place evrorex:stall-barrel-north 5 1 5",
            "give game:woodbucket 1 contents/0=@game:waterportion*1000", "select 0", "use 5 1 5 up at 0.5 0.6 0.5 shift");
        Price(p, 0, null, null, null, "2");
        p.Run("close", "join buyer", "give evrorex:coin-copper 50");
        Assert.Contains("2 shilling per litre", p.Run("info 5 1 5 at 0.5 0.6 0.5"));
        p.Run("use 5 1 5");
        Assert.Contains("Hold an empty vessel to pour into", p.Run("gui"));
        // Ten litres at 2 shilling each give 20. The buyer keeps 30 of 50 coins and the stall's
        // cash becomes 20.
        p.Run("close", "give game:woodbucket 1", "use 5 1 5", "click \"Pour for 2 shilling\"");
        Assert.Contains("game:woodbucket {contents={0=[1000 game:waterportion]}}", p.Run("inv"));
        Assert.Contains("30 evrorex:coin-copper", p.Run("inv"));
        var be = Be(p);
        Assert.Contains("cash = 20", be);
        Assert.Contains("\"Qty\":10,", be);
    }

    // seller posts an order for firewood (price 1, lot 2) and puts 100 in the till
    static Play Orders(bool fund = true)
    {
        var p = Tray("use 5 1 5", "click \"Buying (0)\"");
        // Half a tick lets the search list fill before a suggestion is clicked.
        p.Run($"type {Nth(p, "TextField", 1)} firew", "tick 0.5");
        // Field 1 under GOODS is the lot, set to 2 here. The price of 1 and the wanted 64 are what
        // the new row is given without typing.
        p.Run($"click {Nth(p, "GestureDetector", 0, "ADD AN ORDER")}", "tick 1");
        p.Run($"type {Nth(p, "TextField", 1, "GOODS")} 2", "tick 1");
        // Typing 100 into element 1 and clicking element 1 puts the coins into the till.
        // SellingIntoAnOrderPaysFromTheTill later sees cash fall from 100 to 95.
        if (fund) p.Run("give evrorex:coin-copper 100", "type 1 100", "click 1");
        p.Run("close");
        return p;
    }

    [Fact]
    public void OrdersArePostedFromTheOrdersTab()
    {
        var p = Orders();
        var be = Be(p);
        Assert.Contains("\"Code\":\"game:firewood\"", be);
        Assert.Contains("\"Price\":1,\"Want\":64", be);
        Assert.Contains("\"Lot\":2", be);
        Assert.Contains("Firewood for 1 shilling per 2, wants 64", p.Run("join buyer", "info 5 1 5 at 0.5 0.05 0.05"));
        // a bad row is not sent
        p.Run("as seller", "use 5 1 5", "click \"Buying (1)\"");
        // A lot of 0 marks the row as bad, so the save is withheld and the stored lot stays 2.
        p.Run($"type {Nth(p, "TextField", 1, "GOODS")} 0", "tick 1");
        Assert.Contains("Fix the marked rows first", p.Run("gui"));
        Assert.Contains("\"Lot\":2", Be(p));
    }

    [Fact]
    public void PartnerWithoutTheOrdersRightPostsNoOrders()
    {
        var p = Tray("join helper", "as seller", "/torg partner add helper");
        var be = (BEStall)p.Game.Server.HWorld.GetBlockEntity(new Vintagestory.API.MathTools.BlockPos(5, 1, 5));
        // All the partner's rights are kept except the orders bit. Adding a row as this partner is
        // then refused and the list stays empty.
        be.Partners[0].Rights = (int)StallRight.All & ~(int)StallRight.Orders;
        p.Run("as helper", "use 5 1 5", "click \"Buying (0)\"");
        p.Run($"type {Nth(p, "TextField", 1)} firew", "tick 0.5");
        p.Run($"click {Nth(p, "GestureDetector", 0, "ADD AN ORDER")}", "tick 1");
        Assert.Contains("You lack the right: orders", p.Run("chat"));
        Assert.Contains("orders = []", Be(p));
    }

    [Fact]
    public void SellingIntoAnOrderPaysFromTheTill()
    {
        var p = Orders();
        // 11 firewood with a lot of 2 sells only whole lots: 5 lots make 10 pieces, and one piece
        // stays with the buyer.
        p.Run("join buyer", "give game:firewood 11", "use 5 1 5", "click 2");
        Assert.Contains("Sell 10 for 5 shilling", p.Run("gui"));
        p.Run("click \"Sell all (10)\"");
        Assert.Contains("You sold 10", p.Run("chat"));
        Assert.Contains("1 game:firewood", p.Run("inv"));
        var be = Be(p);
        // The till pays 5 × 1 = 5 of its 100. Want drops from 64 to 54, and the goods wait in slot
        // 18.
        Assert.Contains("cash = 95", be);
        Assert.Contains("\"Want\":54,\"Got\":10", be);
        Assert.Contains("18 = 10 game:firewood", be);
        // The "{0}" placeholder is removed from the seller's chat before matching.
        Assert.Contains("buyer sold you 10", p.Run("as seller", "chat").Replace("{0}", ""));
    }

    [Fact]
    public void SellButtonsAreOffWithNothingOrAShortTill()
    {
        var p = Orders(fund: false);
        // Rope matches no order, so the firewood order shows "You have none".
        p.Run("join buyer", "give game:rope 3", "use 5 1 5", "click 2");
        Assert.Contains("You have none", p.Run("gui"));
        p.Run("close", "give game:firewood 4", "use 5 1 5", "click 2");
        // With an unfunded till, even 4 firewood (2 lots, 2 shilling) cannot be paid for, and the
        // sell-all button is not active.
        Assert.Contains("The till is short", p.Run("gui"));
        Assert.DoesNotContain("Sell all (4)\" selected", p.Run("gui"));
    }

    [Fact]
    public void BoughtGoodsAreCollected()
    {
        var p = Orders();
        p.Run("join buyer", "give game:firewood 10", "use 5 1 5", "click 2", "click \"Sell all (10)\"");
        p.Run("as seller", "use 5 1 5", "click \"Stock (\"");
        // Taking the bought goods clears slot 18 into the seller's bags, and the stock view then
        // says the shelf is empty.
        p.Run("click \"Take\"");
        Assert.DoesNotContain("18 = ", Be(p));
        Assert.Contains("10 game:firewood", p.Run("inv"));
        p.Run("click \"Stock (\"");
        Assert.Contains("The bought shelf is empty", p.Run("gui"));
    }

    [Fact]
    public void OrdersPacketDropsDuplicatesUnknownCodesAndCoins()
    {
        var p = Tray();
        // The block entity is taken from the seller's client world, so Send goes out as a client
        // packet and the server decides what to keep.
        var be = (BEStall)p.Game.Clients["seller"].HWorld.GetBlockEntity(new Vintagestory.API.MathTools.BlockPos(5, 1, 5));
        var pk = new StallOrdersPacket();
        // There are five rows: a good code, an unknown code, a coin, a code without domain and a
        // zero price. Every row has Lot 0.
        foreach (var (code, price) in new[] { ("game:firewood", 2), ("game:nosuchthing", 1), ("evrorex:coin-copper", 1), ("firewood", 3), ("game:rope", 0) })
            pk.Orders.Add(new BuyOrder { Code = code, Price = price, Want = 5, Lot = 0 });
        be.Send(7307, pk);
        // A tick of 0.1 lets the packet reach the server before the dump is read.
        var orders = Regex.Match(p.Run("tick 0.1", "be 5 1 5"), "orders = (.*)").Groups[1].Value;
        Assert.Equal(2, Regex.Matches(orders, "\"Code\"").Count);
        Assert.Contains("\"Code\":\"game:firewood\",\"Block\":false,\"Worn\":false,\"Halted\":false,\"Price\":2", orders);
        Assert.Contains("\"Code\":\"game:rope\"", orders);
        // Only firewood and rope survive, and neither keeps Lot 0.
        Assert.DoesNotContain("\"Lot\":0", orders);
    }

    [Fact]
    public void TakeNAfterAnUnsavedRemovalNamesItsOwnOrder()
    {
        var p = Tray("use 5 1 5", "click \"Buying (0)\"");
        foreach (var q in new[] { "rope", "firew" })
        {
            p.Run($"type {Nth(p, "TextField", 1)} {q}", "tick 0.5");
            p.Run($"click {Nth(p, "GestureDetector", 0, "ADD AN ORDER")}", "tick 1");
        }
        // The till is funded with 100, so the buyer's 10 firewood is paid for, as in the
        // single-order test.
        p.Run("give evrorex:coin-copper 100", "type 1 100", "click 1", "close");
        p.Run("join buyer", "give game:firewood 10", "use 5 1 5", "click 2", "click \"Sell all (10)\"");
        Assert.Contains("\"Want\":54,\"Got\":10", Be(p));
        // the seller removes the rope row and, before it is saved, takes the firewood's 10
        p.Run("as seller", "use 5 1 5", "click \"Buying (2)\"", "click \"✕\"", "click \"Take 10\"");
        Assert.Contains("\"Want\":54,\"Got\":0", Be(p));
    }

    [Fact]
    public void EachStallKindTakesItsOwnGoods()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-food-north", "place evrorex:stall-food-north 5 1 5",
            "give evrorex:stall-barrel-north", "place evrorex:stall-barrel-north 7 1 5", "give game:rope 5", "select 0",
            "use 5 1 5 up at 0.5 0.6 0.5 shift", "use 7 1 5 up at 0.5 0.6 0.5 shift");
        var chat = p.Run("chat");
        Assert.Contains("This place does not take that. Cooked meals", chat);
        Assert.Contains("This place does not take that. Liquids", chat);
        // The cooked pot is refused by the barrel but accepted by the food stall.
        p.Run("give game:claypot-blue-cooked 1 quantityServings=4", "select 1", "use 7 1 5 up at 0.5 0.6 0.5 shift");
        Assert.Contains("This place does not take that. Liquids", p.Run("chat"));
        p.Run("use 5 1 5 up at 0.5 0.6 0.5 shift");
        Assert.Contains("g0 = 1 game:claypot-blue-cooked", Be(p));
    }

    [Fact]
    public void DisplayedGoodsPerishSlower()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5",
            "give game:vegetable-carrot 10", "select 0", "use 5 1 5 up at 0.25 0.6 0.3 shift", "give game:vegetable-carrot 10",
            "tick 70", "days 10");
        double Done(string s) => double.Parse(Regex.Match(s, @"transitioned0=([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        double shown = Done(Be(p)), carried = Done(p.Run("inv"));
        // The shown stack's progress is about a tenth of the carried one's, within 0.09 to 0.11.
        Assert.InRange(shown / carried, 0.09, 0.11);
    }

    [Fact]
    public void GoodsAndDefaultDecorAreDrawnAndKeptAfterASave()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5", "tick 1");
        // A fresh tray draws one mesh, its default candle.
        Assert.Contains("meshes 1 ", p.Run("mesh 5 1 5"));   // the candle
        p.Run("give game:rope 20", "select 0", "use 5 1 5 up at 0.25 0.6 0.3 shift", "tick 1");
        Assert.Contains("meshes 2 ", p.Run("mesh 5 1 5"));
        p.Run("use 5 1 5");
        // Typing "1" into element 5 of the place's window and closing it must leave decor empty
        // rather than storing a value.
        p.Run($"click {Nth(p, "GestureDetector", 0)}", "type 5 1", "close", "tick 1");
        Assert.Contains("decor = \n", Be(p));                  // not overwritten with "none"
        Assert.Contains("meshes 2 ", p.Run("mesh 5 1 5"));
        // Taking the rope back with an empty hand drops the goods mesh, leaving only the candle.
        p.Run("select 5", "use 5 1 5 up at 0.25 0.6 0.3 shift", "tick 1");
        Assert.Contains("meshes 1 ", p.Run("mesh 5 1 5"));
    }

    [Fact]
    public void PriceTextParsesUnitsAndRejectsJunk()
    {
        new Play();
        // From these results, d = 10000, t = 100 and g = 10, and a bare number is shillings. So
        // "1d 2.5t" = 10000 + 250 and "3g 4" = 30 + 4. The empty text means 0.
        Assert.True(StallPrice.TryParse("1d 2.5t", out int v)); Assert.Equal(10250, v);
        Assert.True(StallPrice.TryParse("3g 4", out v)); Assert.Equal(34, v);
        Assert.True(StallPrice.TryParse("", out v)); Assert.Equal(0, v);
        // An unknown unit, a comma between parts, or a total too large such as 2000 ducats makes
        // parsing fail.
        Assert.False(StallPrice.TryParse("5x", out _));
        Assert.False(StallPrice.TryParse("5t, 3s", out _));
        Assert.False(StallPrice.TryParse("2000d", out _));
        // ToText writes only non-zero units, so 0 gives "". Reading back the text of 10507 returns
        // the same number.
        Assert.Equal("1d 5t", StallPrice.ToText(10500));
        Assert.True(StallPrice.TryParse(StallPrice.ToText(10507), out v)); Assert.Equal(10507, v);
        Assert.Equal("", StallPrice.ToText(0));
    }

    [Fact]
    public void DiscountIsCappedAtHalfAndTruncated()
    {
        // The discount amount is truncated: 7 × 15 / 100 = 1.05 becomes 1, giving 6. A discount of
        // 80% is held to half, so 100 becomes 50.
        Assert.Equal(6, BEStall.DiscPrice(7, 15));
        Assert.Equal(50, BEStall.DiscPrice(100, 80));
        Assert.Equal(7, BEStall.DiscPrice(7, 0));
    }

    [Fact]
    public void LimitWindowStartsAtTheFirstTakeAndExpires()
    {
        var takes = new Dictionary<string, Dictionary<string, StallTake>>();
        // Arguments after the code appear to be days, quantity and hour: 6 at hour 10, then 2 at
        // hour 20 in the same 2-day window.
        StallLimits.Add(takes, "u", "rope", 2, 6, 10);
        StallLimits.Add(takes, "u", "rope", 2, 2, 20);
        // With a cap of 10 and 8 taken, 2 are left. The window opened at hour 10 and lasts 48
        // hours, so 28 remain at hour 30.
        Assert.Equal(2, StallLimits.Left(takes, "u", "rope", 10, 2, 30, out double h));
        Assert.Equal(28, h);                                  // 10 + 48 - 30
        // At hour 58 the window has closed, so the full 10 is back.
        Assert.Equal(10, StallLimits.Left(takes, "u", "rope", 10, 2, 58, out _));
        // A take after expiry opens a new window holding only its own 3, so 7 are left.
        StallLimits.Add(takes, "u", "rope", 2, 3, 60);        // a new window
        Assert.Equal(7, StallLimits.Left(takes, "u", "rope", 10, 2, 61, out _));
        // Zero days still give a 24-hour window.
        Assert.Equal(24, StallLimits.WindowHours(0));
    }
}
