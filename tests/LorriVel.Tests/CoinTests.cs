// Coins, purse and the money changer, driven as the console does.
using System.Text;
using EvroRex;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class CoinTests
{
    /// <summary>
    /// Looks the coin item up in the server world by metal name, so tests can build stacks that no
    /// console command hands out.
    /// </summary>
    static Item Coin(Play p, string metal) => p.Game.Server.HWorld.GetItem(new AssetLocation("evrorex:coin-" + metal));

    [Fact]
    public void StartListsCoinsAndMintGivesThemToAdminsOnly()
    {
        var p = new Play();
        p.Run("join alice admin");
        // The denominations are listed from the largest coin to the smallest, and the mint and the
        // swap results below come out in this same order.
        Assert.Equal(new[] { "evrorex:coin-gold", "evrorex:coin-silver", "evrorex:coin-halfthaler", "evrorex:coin-groat", "evrorex:coin-copper" },
            SyriLor.Denoms.Select(d => d.item.Code.ToString()));
        // Minting 12345 shilling matches Format's split of 1 ducat 23 thaler 45 shilling: 1 gold,
        // 23 silver, then no halfthaler because 45 is under 50, leaving 4 groats and 5 coppers.
        var o = p.Run("/torg mint 12345", "inv", "chat");
        Assert.Contains("hotbar 0: 1 evrorex:coin-gold\nhotbar 1: 23 evrorex:coin-silver\nhotbar 2: 4 evrorex:coin-groat\nhotbar 3: 5 evrorex:coin-copper\n", o);
        Assert.Contains("1 ducat 23 thaler 45 shilling", o);
        // A player joined without admin gets only an error back, and nothing is minted into the
        // hotbar.
        o = p.Run("join bob", "/torg mint 5", "inv", "chat");
        Assert.Contains("error: ", o);
        Assert.DoesNotContain("hotbar", o);
    }

    [Fact]
    public void CoinInHandIsInspectedWithoutShift()
    {
        var p = new Play();
        var o = p.Run("join alice", "give evrorex:coin-silver 3", "select 0", "held");
        // Without shift the coin's own handler takes the interaction and plays the inspect
        // animation.
        Assert.Contains("held: PreventDefaultAction\nanimation lhcoin-inspect", o);
        // With shift the coin leaves it unhandled, so the default static interaction plays
        // instead.
        o = p.Run("held shift");
        Assert.Contains("held: NotHandled\nanimation interactstatic", o);
        Assert.Contains("Thaler\nhelp: Inspect the coin [Right]", p.Run("iteminfo"));
    }

    [Fact]
    public void OrdinarySlotsCapCoinsAtHundredAndRefuseABiggerSwap()
    {
        var p = new Play();
        var o = p.Run("join alice", "give evrorex:coin-copper 250", "give evrorex:coin-silver 3", "inv");
        // Ordinary slots hold at most 100 coins, so 250 coppers spread over three slots as 100,
        // 100 and 50 before the silver gets its own slot.
        Assert.Contains("hotbar 0: 100 evrorex:coin-copper\nhotbar 1: 100 evrorex:coin-copper\nhotbar 2: 50 evrorex:coin-copper\nhotbar 3: 3 evrorex:coin-silver", o);
        var inv = p.Game.Server.Players["alice"].Inv;
        var mouse = inv.MouseItemSlot;
        // A 150-coin stack on the mouse is larger than the 100 cap of an ordinary slot.
        mouse.Itemstack = new ItemStack(Coin(p, "copper"), 150);
        // The flip is refused as a whole rather than partly done; both the mouse stack and the
        // slot's 3 silver stay as they were.
        Assert.False(inv.Hotbar[3].TryFlipWith(mouse));
        Assert.Equal(150, mouse.StackSize);
        Assert.Equal("evrorex:coin-silver", inv.Hotbar[3].Itemstack.Collectible.Code.ToString());
        Assert.Equal(3, inv.Hotbar[3].StackSize);
    }

    [Fact]
    public void WornPurseAddsUncappedCurrencySlotsUntilTakenOff()
    {
        var p = new Play();
        // The first 5 coppers land in the hotbar before the purse is worn; the 250 given
        // afterwards all go into one currency slot, because purse slots have no cap.
        var o = p.Run("join alice", "give evrorex:coin-copper 5", "give evrorex:purse", "wear evrorex:purse", "give evrorex:coin-copper 250", "inv");
        Assert.Contains("backpack 4: 250 evrorex:coin-copper\nbackpack 5: (empty Currency)", o);
        var sp = p.Game.Server.Players["alice"];
        var cp = p.Game.Clients["alice"].Me;
        // Both the server and the client inventory see the same 8 backpack slots, so the purse
        // patch runs on each side.
        Assert.Equal(8, sp.Inv.Backpack.Count);
        Assert.Equal(8, cp.Inv.Backpack.Count);
        // currency slots pay first: the hotbar's shillings stay
        o = p.Run("/torg pay 7", "inv");
        Assert.Contains("hotbar 0: 5 evrorex:coin-copper\nbackpack 4: 243 evrorex:coin-copper\n", o);
        // leaving and joining again keeps the purse slots (each side unpatches only its own prefix)
        o = p.Run("leave", "join alice", "inv");
        Assert.Contains("backpack 4: 243 evrorex:coin-copper\nbackpack 5: (empty Currency)", o);
        sp = p.Game.Server.Players["alice"];
        cp = p.Game.Clients["alice"].Me;
        var gear = sp.Inv.Own["character"];
        // Emptying the worn purse slot and marking it dirty takes the purse off; the backpack
        // falls back to 4 slots on both sides and no backpack line is listed any more.
        gear[0].TakeOutWhole();
        gear[0].MarkDirty();
        o = p.Run("inv");
        Assert.DoesNotContain("backpack", o);
        Assert.Equal(4, sp.Inv.Backpack.Count);
        Assert.Equal(4, cp.Inv.Backpack.Count);
    }

    [Fact]
    public void MoneyCountsOwnCoinsAndPayGivesChangeOrRefuses()
    {
        var p = new Play();
        p.Run("join alice", "give evrorex:coin-groat 1");
        var o = p.Run("/torg money", "/torg pay 7", "inv", "chat");
        // One groat is worth 10 shilling, so paying 7 returns 3 coppers as change.
        Assert.Equal("hotbar 0: 3 evrorex:coin-copper\nYou have 10 shilling.\nPaid 7 shilling; change 3 shilling.\n", o);
        o = p.Run("/torg pay 700", "inv", "chat");
        // A payment larger than the purse fails with an error, and the inventory stays exactly as
        // it was.
        Assert.Contains("hotbar 0: 3 evrorex:coin-copper\nerror: Not enough money: you have 3 shilling.", o);
    }

    [Fact]
    public void FormatFeeAndSwapResult()
    {
        var p = new Play();
        Assert.Equal("0 shilling", SyriLor.Format(0));
        // A ducat is 10000 shilling and a thaler 100, so 10005 is 1 ducat 5 shilling and units
        // that come to zero are left out.
        Assert.Equal("1 ducat 5 shilling", SyriLor.Format(10005));
        Assert.Equal("1 ducat 23 thaler 45 shilling", SyriLor.Format(12345));
        // Fees are in basis points: 200 is the 2 % shown on the changer, and a rate of 0 costs
        // nothing.
        Assert.Equal(0, SyriLor.ExchangeFee(1000, 0));
        // The fee is rounded up: 10 at 2 % is 0.2 and costs 1, and 201 at 2 % is 4.02 and costs 5.
        Assert.Equal(1, SyriLor.ExchangeFee(10, 200));
        Assert.Equal(5, SyriLor.ExchangeFee(201, 200));
        // 257 shilling into silver (100 each) gives 2 silver; the 57 left over is paid as 1
        // halfthaler and 7 coppers, since it is too small for another silver.
        var r = SyriLor.SwapResult(257, Coin(p, "silver"));
        Assert.Equal(new[] { "coin-silver 2", "coin-halfthaler 1", "coin-copper 7" }, r.Select(x => x.item.Code.Path + " " + x.qty));
    }

    // ---- the money changer ----

    const string At = "5 1 5";

    /// <summary>root (admin, creative) places a changer; bob stands by it with 200 shillings, its dialog open.</summary>
    static Play Changer()
    {
        var p = new Play();
        // bob stands two blocks south of the changer, within reach, and opening it leaves the
        // dialog up for the tests' clicks.
        p.Run("join root admin creative", "give evrorex:moneychanger", $"place evrorex:moneychanger {At}",
            "join bob", "give evrorex:coin-copper 200", "tp 5 1 7", $"use {At}");
        return p;
    }

    /// <summary>
    /// bob's client-side copy of the changer; sending through it lets a test put packets to the
    /// server that the dialog itself would never send.
    /// </summary>
    static BEMoneyChanger ClientBe(Play p, string who) => (BEMoneyChanger)p.Game.Clients[who].HWorld.GetBlockEntity(new BlockPos(5, 1, 5));

    [Fact]
    public void OnlyAnAdminPlacesTheChanger()
    {
        var p = new Play();
        var o = p.Run("join bob", "give evrorex:moneychanger", $"place evrorex:moneychanger {At}", "chat");
        Assert.Contains("place refused: evrorex-changer-adminonly\nerror: Only an admin can place a money changer.", o);
        // The block info shows the fee as 2 % while the entity stores it as 200 basis points.
        o = p.Run("join root admin creative", "give evrorex:moneychanger", $"place evrorex:moneychanger {At}", $"info {At}", $"be {At}");
        Assert.Contains("placed evrorex:moneychanger", o);
        Assert.Contains("Exchange fee: 2 %", o);
        Assert.Contains("feeBp = 200", o);
    }

    [Fact]
    public void SwapKeepsTheFeeAndBadRequestsChangeNothing()
    {
        var p = Changer();
        // 200 shillings (All) into thalers (the second target)
        var o = p.Run("click 15", "click 17", "click \"Change\"", "chat", "inv", $"be {At}");
        Assert.Contains("sound game:sounds/player/coin*", o);
        Assert.Contains("Coins changed; the changer kept a fee of 4 shilling.", o);
        Assert.Contains("hotbar 0: 1 evrorex:coin-silver\nhotbar 1: 1 evrorex:coin-halfthaler\nhotbar 2: 4 evrorex:coin-groat\nhotbar 3: 6 evrorex:coin-copper\n", o);
        Assert.Contains("fees = 4", o);
        // 6 shillings do not make a groat (fourth target) after the fee
        o = p.Run("click 14", "click 14", "click 14", "click 14", "click 14", "click 14", "click 19", "gui");
        // After the fee, 6 shillings are short of one 10-shilling groat, so the Change plate is
        // disabled and shows the reason.
        Assert.Contains("Plate \"Change\" why \"After the fee, too little for one coin of 10 shilling.\" (off)", o);
        // the server checks again: coins not held, and a request from afar
        ClientBe(p, "bob").Send(BEMoneyChanger.PktSwap, new ChangerSwapPacket { Give = new() { ["evrorex:coin-copper"] = 500 }, Target = "evrorex:coin-groat" });
        o = p.Run("chat", "tp 5 1 20");
        Assert.Contains("notice evrorex-changer: You do not have those coins.", o);
        // Sent after bob has moved 15 blocks away, this request is dropped without a notice, and
        // bob's coins and the changer's fees stay the same.
        ClientBe(p, "bob").Send(BEMoneyChanger.PktSwap, new ChangerSwapPacket { Give = new() { ["evrorex:coin-copper"] = 6 }, Target = "evrorex:coin-copper" });
        o = p.Run("chat", "inv", $"be {At}");
        Assert.DoesNotContain("notice", o);
        Assert.Contains("hotbar 3: 6 evrorex:coin-copper", o);
        Assert.Contains("fees = 4", o);
    }

    [Fact]
    public void AdminSetsTheFeeAndTakesTheFees()
    {
        var p = Changer();
        p.Run("click 15", "click 17", "click \"Change\"", "close", "chat");
        // bob's fee packets do nothing
        ClientBe(p, "bob").Send(BEMoneyChanger.PktFee, BitConverter.GetBytes(0));
        ClientBe(p, "bob").Send(BEMoneyChanger.PktTakeFees, null);
        var o = p.Run($"be {At}", "as root", "tp 5 1 7", $"use {At}", "type 1 25", "gui");
        Assert.Contains("feeBp = 200\n", o);
        Assert.Contains("fees = 4\n", o);
        // 25 % is outside the allowed 0 to 20 %, so Set fee is disabled with that reason.
        Assert.Contains("Plate \"Set fee\" why \"The fee must be between 0 and 20 %.\" (off)", o);
        o = p.Run("type 1 0", "click \"Set fee\"", "click \"Take fees\"", "chat", "inv", $"be {At}");
        Assert.Contains("You took 4 shilling of fees from the changer.", o);
        Assert.Contains("4 evrorex:coin-copper", o);
        Assert.Contains("feeBp = 0\n", o);
        Assert.Contains("fees = 0\n", o);
        // at no fee a swap sends no chat
        p.Run("as bob", $"use {At}", "click 9", "click 19", "click \"Change\"");
        o = p.Run("chat", "inv");
        Assert.DoesNotContain("Coins changed", o);
        Assert.Contains("hotbar 2: 9 evrorex:coin-groat", o);
        Assert.DoesNotContain("halfthaler", o);
    }

    [Fact]
    public void OnlyAnAdminBreaksTheChangerAndGetsItsFees()
    {
        var p = Changer();
        p.Run("click 15", "click 17", "click \"Change\"", "close");
        var o = p.Run($"break {At}", "chat");
        Assert.Contains("break evrorex:moneychanger: no progress", o);
        // The break attempt sends the admin-only notice exactly four times.
        Assert.Equal(4, o.Split("notice evrorex-changer-adminonly: Only an admin can place or break a money changer.").Length - 1);
        o = p.Run("as root", $"break {At}", "inv");
        Assert.Contains("broke evrorex:moneychanger", o);
        // Breaking as an admin pays the 4 stored shillings of fees to root.
        Assert.Contains("4 evrorex:coin-copper", o);
    }
}
