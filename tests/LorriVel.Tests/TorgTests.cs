// The /torg admin commands, play time, the market's save sections, the config file and the
// Vinconomy fix, driven through the stand-in game as the console does.
using System.Text;
using EvroRex;
using Host;
using HarmonyLib;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace LorriVel.Tests;

public class TorgTests
{
    /// <summary>
    /// Looks up text under the evrorex language domain, so assertions follow whatever wording the
    /// language files give.
    /// </summary>
    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);
    /// <summary>
    /// The config lives at ModConfig/evrorex-torg.json inside the save directory; Restart writes it
    /// and the config test reads it back.
    /// </summary>
    static string ConfigFile(Game g) => Path.Combine(g.SaveDir, "ModConfig", "evrorex-torg.json");

    /// <summary>Puts `config` into the config file and starts the server again from its save.</summary>
    static void Restart(Play p, string config)
    {
        File.WriteAllText(ConfigFile(p.Game), config);
        p.Run("reload");
    }

    [Fact]
    public void TesterModeTogglesReachesTheClientAndEndsWithTheSession()
    {
        var p = new Play();
        p.Run("join alice");
        // Dealing with oneself is refused until tester mode is on; after the toggle, the same
        // command no longer gives that refusal.
        Assert.Contains(L("deal-self-needtester"), p.Run("/torg deal self", "chat"));
        Assert.Contains(L("torg-tester-on"), p.Run("/torg tester", "chat"));
        // Tester mode shows both in the client's flag and in the server's per-player check.
        Assert.True(TorgSystem.ClientTester);
        Assert.True(TorgSystem.IsTester(p.Game.Server.Players["alice"]));
        Assert.DoesNotContain(L("deal-self-needtester"), p.Run("/torg deal self", "chat"));
        // Leaving and joining again clears tester mode on both sides, so the next toggle turns it
        // on rather than off.
        p.Run("leave", "join alice");
        Assert.False(TorgSystem.ClientTester);
        Assert.False(TorgSystem.IsTester(p.Game.Server.Players["alice"]));
        Assert.Contains(L("torg-tester-on"), p.Run("/torg tester", "chat"));
        Assert.Contains(L("torg-tester-off"), p.Run("/torg tester", "chat"));
        Assert.False(TorgSystem.ClientTester);
        // the root needs a player: the console is refused
        Assert.Equal("requireplayer", p.Game.Server.Commands.Execute("torg tester", null).ErrorCode);
    }

    [Fact]
    public void AwayModeMakesTheOwnerAbsentUntilToggledOrGone()
    {
        var p = new Play();
        p.Run("join seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5");
        var be = (BEStall)p.Game.Server.HWorld.GetBlockEntity(new BlockPos(5, 1, 5));
        Assert.True(be.OwnerPresent);
        Assert.Contains(L("torg-away-on"), p.Run("/torg away", "chat"));
        Assert.False(be.OwnerPresent);
        Assert.Contains(L("torg-away-off"), p.Run("/torg away", "chat"));
        Assert.True(be.OwnerPresent);
        // Away mode is left on at the leave, yet the owner counts as present after rejoining, so
        // the flag does not outlive the session.
        p.Run("/torg away", "leave", "join seller");
        Assert.True(be.OwnerPresent);
    }

    [Fact]
    public void WorthShowsTheBuySideOfPlayerPrices()
    {
        var p = new Play();
        p.Run("join seller admin");
        Assert.Contains(L("worth-empty"), p.Run("/torg worth", "chat"));
        p.Run("give game:firewood", "/torg worth");
        // With player prices off, worth prints the held item's name, then the off line, then the
        // none line, one per chat line.
        Assert.Equal(new[] { "Firewood", L("worth-off"), L("worth-none") }, p.Run("chat").Trim().Split('\n').Select(l => l.Trim()));

        // switched on in the config file; one lot of one piece sold into seller's order at 1 shilling
        Restart(p, "{\"PlayerPrices\": true}");
        p.Run("as seller", "give evrorex:stall-tray-north", "place evrorex:stall-tray-north 5 1 5");
        var be = (BEStall)p.Game.Server.HWorld.GetBlockEntity(new BlockPos(5, 1, 5));
        // The stall gets 10 cash and one order wanting 10 firewood at price 1, and is marked
        // changed before the buyer opens it.
        be.Cash = 10;
        be.Orders.Add(new BuyOrder { Code = "game:firewood", Price = 1, Want = 10 });
        be.MarkDirty(true);
        p.Run("join buyer", "give game:firewood 1", "use 5 1 5", "click 2", "click \"Sell all (1)\"");
        Assert.Contains("You sold 1", p.Run("chat"));
        var text = p.Run("as seller", "select 0", "/torg worth", "chat");
        Assert.DoesNotContain(L("worth-off"), text);
        // The expected line is worth-line filled with worth-of(1, 10), the count 1 and
        // SyriLor.Format(1).
        Assert.Contains(L("worth-line", L("worth-of", 1, 10), 1, SyriLor.Format(1)), text);
    }

    [Fact]
    public void SkipDaysMovesTheCalendarForAdminsOnly()
    {
        var p = new Play();
        double days = p.Game.Calendar.TotalDays;
        Assert.Contains(L("torg-skipped", 2), p.Run("join boss admin", "/torg skipdays 2", "chat"));
        // Six decimal places absorb floating error in TotalDays; the refused non-admin attempt
        // must leave it at days + 2.
        Assert.Equal(days + 2, p.Game.Calendar.TotalDays, 6);
        Assert.Contains("error: ", p.Run("join pleb", "/torg skipdays 2", "chat"));
        Assert.Equal(days + 2, p.Game.Calendar.TotalDays, 6);
    }

    [Fact]
    public void HoursAreCountedSetAndSeeded()
    {
        var p = new Play();
        // 5400 ticks read as 1.5 hours, so one hour is 3600 ticks; the 720 ticks later read as
        // 0.2.
        p.Run("join alice admin", "tick 5400");
        Assert.Contains(L("hours-own", "1.5"), p.Run("/torg hours", "chat"));
        // a leave books bob's time; it does not grow while he is away
        p.Run("join bob", "tick 720", "leave", "join carl", "tick 720", "as alice");
        // Name lookup ignores case: BOB finds bob, and his total stays at 0.2 although carl played
        // on after he left.
        Assert.Contains(L("hours-other", "bob", "0.2"), p.Run("/torg hours BOB", "chat"));
        Assert.Contains(L("hours-set", "bob", "12.5"), p.Run("/torg sethours bob 12.5", "chat"));
        // Negative hours are rejected with an error.
        Assert.Contains("error: ", p.Run("/torg sethours bob -1", "chat"));
        // Seeding to 10 lifts carl from 0.2 to 10 but keeps bob's 12.5, as the next two lines
        // check, so it only raises lower totals.
        Assert.Contains(L("hours-seeded", 2, 3, "10"), p.Run("/torg seedhours 10", "chat"));
        Assert.Contains(L("hours-other", "carl", "10"), p.Run("/torg hours carl", "chat"));
        Assert.Contains(L("hours-other", "bob", "12.5"), p.Run("/torg hours bob", "chat"));
        Assert.Contains("error: " + L("hours-unknown", "zed"), p.Run("/torg hours zed", "chat"));
        // A non-admin may not look up another player's hours.
        Assert.Contains("error: " + L("hours-noright"), p.Run("as carl", "/torg hours alice", "chat"));
    }

    [Fact]
    public void SaveAndReloadKeepTheMarketBook()
    {
        var p = new Play();
        // Mints 50, places a market cross at x=20, takes and opens a charter book, plays 360 ticks
        // (0.1 hour) and reloads. Each section is then read back from the reloaded system.
        p.Run("join gov admin", "/torg mint 50", "give evrorex:marketcross", "place evrorex:marketcross 20 1 20",
            "give evrorex:charterbook", "select 1", "held", "close", "tick 360", "reload");
        var torg = TorgSystem.Instance;
        Assert.Equal(50, torg.Get<Treasury>(MarketBoard.TreasuryKey).Mint.Sum(m => m.S));
        Assert.Equal(20, Assert.Single(torg.Get<MarketCrosses>(MarketZone.Key).List).X);
        Assert.Equal("gov", Assert.Single(torg.Get<CharterBooks>(CharterBookServer.Key).Books).Value.OwnerName);
        Assert.Contains(L("hours-own", "0.1"), p.Run("/torg hours", "chat"));

        // a section not marked dirty is not written again; one that cannot be read starts empty
        var store = p.Game.Server.SaveData;
        // Save sections are stored under the key prefix lhtorg-; writing into the store directly
        // marks nothing dirty, so the save that follows leaves these bytes in place.
        store["lhtorg-" + CharterBookServer.Key] = Encoding.UTF8.GetBytes("{broken");
        p.Run("save");
        Assert.Equal("{broken", Encoding.UTF8.GetString(store["lhtorg-" + CharterBookServer.Key]));
        p.Run("reload");
        // The unreadable section logs an error naming its key, and the reload goes on with an
        // empty book list.
        Assert.Empty(TorgSystem.Instance.Get<CharterBooks>(CharterBookServer.Key).Books);
        Assert.Contains(p.Game.Server.Log.Lines, l => l.StartsWith("error: ") && l.Contains(CharterBookServer.Key));
    }

    [Fact]
    public void ConfigIsWrittenClampedAndRepaired()
    {
        var p = new Play();
        // A fresh start writes the file with defaults, MarketRadius 200 among them.
        Assert.Contains("\"MarketRadius\": 200", File.ReadAllText(ConfigFile(p.Game)));

        // Radius 5 comes back as 8, OverpriceFactor 0 as 2.5 and an empty KeeperLevelXp as 5
        // entries. ShopPerishMul 0.2 is written back to the file as 0.1.
        Restart(p, "{\"MarketRadius\": 5, \"ShopPerishMul\": 0.2, \"OverpriceFactor\": 0, \"KeeperLevelXp\": []}");
        Assert.Equal(8, TorgConfig.Current.MarketRadius);
        Assert.Equal(2.5f, TorgConfig.Current.OverpriceFactor);
        Assert.Equal(5, TorgConfig.Current.KeeperLevelXp.Length);
        Assert.Contains("\"ShopPerishMul\": 0.1", File.ReadAllText(ConfigFile(p.Game)));
        // A cross placed afterwards reports the adjusted radius 8.
        Assert.Contains(L("cross-placed", 8), p.Run("join gov admin", "give evrorex:marketcross", "place evrorex:marketcross 20 1 20", "chat"));

        // Truncated JSON logs a warning naming the file, falls back to the defaults and rewrites
        // the file with them.
        Restart(p, "{\"MarketRadius\": ");
        Assert.Contains(p.Game.Server.Log.Lines, l => l.StartsWith("warning: ") && l.Contains("evrorex-torg.json"));
        Assert.Equal(200, TorgConfig.Current.MarketRadius);
        Assert.Contains("\"MarketRadius\": 200", File.ReadAllText(ConfigFile(p.Game)));
    }

    [Fact]
    public void VinconomyStockWrittenTwiceKeepsOneRow()
    {
        var p = new Play();
        // Stocks the same shelf twice: 5 rope from hotbar slot 0, then 3 firewood from slot 1.
        var outp = p.Run("join vin", "give vinconomy:shelf", "place vinconomy:shelf 3 1 3",
            "give game:rope 5", "select 0", "use 3 1 3", "give game:firewood 3", "select 1", "use 3 1 3");
        Assert.DoesNotContain("error", outp);
        Assert.DoesNotContain("exception", outp);
        var db = p.Game.Server.GetModSystem<Commercially.Vinconomy.VinconomyModSystem>().Database;
        using var conn = db.GetConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT X, Y, Z, StallSlot, Item, Qty FROM Products";
        using var r = cmd.ExecuteReader();
        // Exactly one Products row must remain: stall slot 0 at 3 1 3 holding the second stock, 3
        // firewood. The second write replaced the first row instead of adding another.
        Assert.True(r.Read());
        Assert.Equal("3 1 3 0 game:firewood 3", string.Join(" ", Enumerable.Range(0, 6).Select(i => r.GetValue(i))));
        Assert.False(r.Read());
    }

    [Fact]
    public void WithoutVinconomyNothingIsPatched()
    {
        var target = AccessTools.Method(typeof(Commercially.Vinconomy.Database.VinconomyDatabase), "UpdateOrInsertStock");
        // Harmony patches are process-wide, so any left by earlier tests under this owner id are
        // removed before the game starts.
        new Harmony("test").UnpatchAll("evrorex.vinconomyfix");
        var p = new Play("vinconomy");
        // A method with no patches gives null patch info, hence the empty owner list.
        Assert.DoesNotContain("evrorex.vinconomyfix", Harmony.GetPatchInfo(target)?.Owners ?? new List<string>().AsReadOnly());
        // This game has no Vinconomy mod system, and with it absent no patch owner, warning or
        // Vinconomy log line may appear.
        Assert.Null(p.Game.Server.GetModSystem<Commercially.Vinconomy.VinconomyModSystem>());
        Assert.DoesNotContain(p.Game.Server.Log.Lines, l => l.StartsWith("warning: ") || l.Contains("Vinconomy"));
    }
}
