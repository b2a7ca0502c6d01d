// The big stall's modules at work: buyer table, mannequin and armour stand, lamps, and the
// refusals of ordering, removing and setting out again; driven as the console does.
using System.Text.RegularExpressions;
using EvroRex;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class BigStallModuleTests : IDisposable
{
    // the plan window starts from the last layout set out (a client static): each test starts and ends on the default
    static readonly System.Reflection.FieldInfo LastPlan = typeof(GuiDialogStallPlan).GetField("last", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    public BigStallModuleTests() => LastPlan.SetValue(null, null);
    public void Dispose() => LastPlan.SetValue(null, null);

    const string Anchor = "-1 1 -6";

    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);
    static BEBigStall Be(Play p, int x = -1, int y = 1, int z = -6) => p.Game.Server.HWorld.GetBlockEntity(new BlockPos(x, y, z)) as BEBigStall;

    /// <summary>alice (creative) sets out the default width-3 stall built at once; more lines run first in the plan window.</summary>
    static Play Stall(params string[] plan)
    {
        var p = new Play();
        p.Run("join alice creative", "give evrorex:stallplan", "held 0 0 -4 up");
        p.Run(plan);
        p.Run($"click \"{L("stallplan-place-instant")}\"", "chat");
        return p;
    }

    static string Tap(Play p, string text)
    {
        var m = Regex.Match(p.Run("gui"), @"\[(\d+)\] \w+ (-> )?""" + Regex.Escape(text));
        Assert.True(m.Success, "no tappable " + text);
        return m.Groups[1].Value;
    }

    /// <summary>Opens the owner window on shop → structure and taps the tile.</summary>
    static void Tile(Play p, string tile)
    {
        p.Run($"use {Anchor}");
        if (!p.Run("gui").Contains("Tooltip \"" + tile + " — ")) p.Run($"click \"{L("stall-tab-shop")}\"", $"click \"{L("shop-sub-struct")}\"");
        var m = Regex.Match(p.Run("gui"), @"Tooltip """ + Regex.Escape(tile) + @" — [^""]*""[^\n]*\n(?:[^\[\n]*\n)*?\s*\[(\d+)\]");
        Assert.True(m.Success, "no tile " + tile);
        p.Run("click " + m.Groups[1].Value);
    }

    static void Order(Play p, string tile, string module, string confirm = "struct-build-instant")
    {
        Tile(p, tile);
        p.Run($"click \"{module}\"", $"click \"{L(confirm)}\"", "close");
    }

    [Fact]
    public void SellAtABuyerTable()
    {
        var p = Stall();
        Order(p, "front 1", L("stallmod-buyer"));
        Assert.Equal("buyer", Be(p).Layout.Cells[0]);
        p.Run($"use {Anchor}", "click \"Buying (0)\"", "type 2 rope", "tick 0.3");
        p.Run("click " + Tap(p, "ADD AN ORDER"), "tick 1", "close");

        // the till is empty: bob keeps his rope
        p.Run("join bob", "give game:rope 5", "use -1 1 -4 up");
        Assert.Contains(L("order-nocash"), p.Run("chat"));
        Assert.Contains("5 game:rope", p.Run("inv"));

        p.Run("as alice", "give evrorex:coin-copper 100", $"use {Anchor}", "click \"Top up\"", "tick 1", "close");
        var o = p.Run("as bob", "use -1 1 -4 up", "chat", "inv");
        Assert.Contains(L("order-sold", 5, "game:rope", SyriLor.Format(5)), o);
        Assert.Equal("hotbar 0: 5 evrorex:coin-copper", p.Run("inv").Split('\n')[0]);
        Assert.Matches(@"slots:\n\s+\d+ = 5 game:rope", p.Run($"be {Anchor}"));
        Assert.Equal(59, Be(p).Cash);
    }

    /// <summary>Taps the n-th place of a module in the sell tab (a shown good adds a tappable before them).</summary>
    static void Place(Play p, string title, int n, int count)
    {
        var gui = p.Run("gui");
        var section = gui.Substring(gui.IndexOf("LhSection \"" + title + "\""));
        var places = Regex.Matches(section.Split("LhSection")[1], @"\[(\d+)\] GestureDetector -> ""[^""]*"" 66x72").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(count, places.Count);
        p.Run("click " + places[n]);
    }

    [Fact]
    public void DressMannequinAndArmourStand()
    {
        var p = Stall();
        Order(p, "front 1", L("stallmod-mannequin"));
        // an armour stand is no menu choice: a layout loaded from JSON holds it (test set-up on the server)
        var be = Be(p);
        var l = StallLayout.FromJson(be.Layout.ToJson());
        l.Cells[1] = "armor";
        be.SetLayout(l);
        be.FinishNow();
        be.MarkDirty(true);
        p.Run("tick 0.4", "give game:clothes-upperbody-tunic", "give game:armor-head-leather", "give game:plank-oak 2", "give game:armor-head-leather");
        // hotbar 1 tunic, 2 helmet, 3 planks, 4 helmet: slots <12>..<15> below the window
        p.Run($"use {Anchor}", $"click \"{L("stall-tab-sell")}\"");
        const string mann = "front 1: Mannequin", stand = "front 2: Armor stand";
        // the tunic tapped onto the feet goes to the upper body; the helmet to the mannequin's head armour
        p.Run("slot 12"); Place(p, mann, 3, 8);
        p.Run("slot 13"); Place(p, mann, 0, 8);
        p.Run("slot 14"); Place(p, mann, 2, 8);
        Assert.Contains(L("stall-wrongmodule", ""), p.Run("chat"));
        // the second helmet tapped onto the stand's body goes to the stand's head; planks are refused there
        p.Run("slot 14", "click \"2 armor stand\"", "slot 15");
        Place(p, stand, 1, 4);
        p.Run("slot 14"); Place(p, stand, 3, 4);
        Assert.Contains(L("stall-wrongmodule", ""), p.Run("chat"));
        var g = Be(p).Goods;
        Assert.Equal("game:clothes-upperbody-tunic", g[0]?.Collectible.Code.ToString());
        Assert.Equal("game:armor-head-leather", g[5]?.Collectible.Code.ToString());
        Assert.Equal("game:armor-head-leather", g[8]?.Collectible.Code.ToString());
        Assert.Equal(3, g.Count(s => s != null));
    }

    [Fact]
    public void LampsBurnAtNight()
    {
        var p = Stall("click \"none ›\"");
        Assert.Equal("corners", Be(p).Layout.Lamp);
        string day = p.Run($"mesh {Anchor}");
        p.Run("tick 840");                                  // 12:00 → 19:00
        Assert.Contains("lampsLit = True", p.Run($"be {Anchor}"));
        Assert.NotEqual(day, p.Run($"mesh {Anchor}"));
        p.Run("tick 2040");                                 // → noon
        Assert.Contains("lampsLit = False", p.Run($"be {Anchor}"));
        Assert.Equal(day, p.Run($"mesh {Anchor}"));

        LastPlan.SetValue(null, null);
        var none = Stall();
        none.Run("tick 840");
        Assert.Contains("lampsLit = False", none.Run($"be {Anchor}"));
    }

    [Fact]
    public void SideModuleWithoutRoomIsRefused()
    {
        var p = Stall();
        p.Run("give game:log-placed-oak-ud", "place game:log-placed-oak-ud -2 1 -5");
        Order(p, "left side", L("sidemod-table"), "struct-confirm");
        Assert.Contains(L("struct-nospace"), p.Run("chat"));
        Assert.Equal("", Be(p).Layout.SideL);
        Assert.Equal("game:air", p.Game.Server.HWorld.GetBlock(new BlockPos(-2, 1, -6)).Code.ToString());
    }

    [Fact]
    public void APartnerMayNotRemoveAModule()
    {
        var p = Stall();
        Order(p, "front 2", L("stallmod-counter"));
        p.Run("join bob", "as alice", $"use {Anchor}", "close", "/torg partner add bob");
        Assert.Contains(L("partner-added", "bob"), p.Run("chat"));
        p.Run("as bob");
        Tile(p, "front 2");
        Assert.Contains($"Plate \"{L("struct-remove")}\" why \"{L("partner-denied")}\" (off)", p.Run("gui"));
        var cbe = (BEBigStall)p.Game.Clients["bob"].HWorld.GetBlockEntity(new BlockPos(-1, 1, -6));
        cbe.Send(7319, new StallSlotPacket { Slot = "f1", Remove = true });
        p.Run("tick 0.1");
        Assert.Contains("notice evrorex-stall: " + L("partner-denied"), p.Run("chat"));
        Assert.Equal("counter", Be(p).Layout.Cells[1]);
    }

    [Fact]
    public void PackedStallNeedsRoomToSetOutAgain()
    {
        var p = Stall();
        p.Run($"use {Anchor}", $"click \"{L("stall-tab-shop")}\"");
        p.Run("hold " + Tap(p, L("pack-button")), "close", "chat");
        Assert.Null(Be(p));
        var slot = Regex.Match(p.Run("inv"), @"hotbar (\d+): 1 evrorex:stallplan \{lhstall").Groups[1].Value;
        p.Run("give game:log-placed-oak-ud", "place game:log-placed-oak-ud 0 1 -5");
        p.Run("select " + slot, "held 0 0 -4 up", $"click \"{L("stallplan-packed-place")}\"");
        Assert.Contains("notice evrorex-stall: " + L("move-nospace"), p.Run("chat"));
        Assert.Null(Be(p));
        Assert.Matches(@"hotbar \d+: 1 evrorex:stallplan \{lhstall", p.Run("inv"));
    }
}
