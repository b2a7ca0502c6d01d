// Player-to-player deals: invite, edit, agree, hand over, cancel, the watcher, the self deal and
// the deed; driven as the console does.
using System.Reflection;
using System.Text.RegularExpressions;
using EvroRex;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace LorriVel.Tests;

public class DealTests
{
    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);

    /// <summary>alice (with what she has) invites bob (with what he has), bob answers: the deal is open.</summary>
    static Play Deal(string alice = "game:plank-oak 10", string bob = "evrorex:coin-copper 30")
    {
        var p = new Play();
        p.Run("join alice", "give " + alice, "join bob", "give " + bob);
        Open(p);
        return p;
    }

    static void Open(Play p) => p.Run("as alice", "look bob", "key lhdealoffer", "as bob", "look alice", "key lhdealoffer", "tick 0.3",
        "chat", "as alice", "chat");

    /// <summary>Number of the tappable whose line shows this text in quotes (the last such line with last).</summary>
    static int Tap(Play p, string text, bool last = false)
    {
        var ms = Regex.Matches(p.Run("gui"), @"\[(\d+)\] [^\n]*""" + Regex.Escape(text) + "\"");
        Assert.True(ms.Count > 0, "nothing tappable shows " + text);
        return int.Parse(ms[last ? ms.Count - 1 : 0].Groups[1].Value);
    }

    static string Click(Play p, string text, bool last = false, string more = "") => p.Run($"click {Tap(p, text, last)}{more}");
    /// <summary>Taps the bag tile showing this count (the last tile with it).</summary>
    static string Bag(Play p, int count, bool shift = false) => Click(p, count.ToString(), true, shift ? " shift" : "");
    static void Agree(Play p, string who, string label = "deal-agree") { p.Run("as " + who); Click(p, L(label)); }
    static DealSystem Client(Play p, string who) => p.Game.Clients[who].GetModSystem<DealSystem>();
    static int DealId(Play p, string who) => p.Game.Clients[who].Gui.OpenedGuis.OfType<GuiDialogDeal>().First().DealId;

    /// <summary>Takes n from a server slot of the player, as if he had thrown it away.</summary>
    static void Throw(Play p, string who, int slot, int n)
    {
        var sp = p.Game.Server.Players[who];
        sp.Inv.Hotbar[slot].TakeOut(n); sp.Inv.Hotbar[slot].MarkDirty();
        p.Game.Server.SyncPlayer(sp);
    }

    [Fact]
    public void InviteShowsThePanelAndTheAnswerOpensTheDeal()
    {
        var p = new Play();
        p.Run("join alice", "join bob", "as alice", "look bob", "key lhdealoffer");
        Assert.Contains(L("deal-offered", "bob"), p.Run("chat"));
        var o = p.Run("as bob", "tick 0.3", "gui");
        Assert.Contains("hud", o);
        Assert.Contains(L("deal-invite-title", "alice"), o);
        Assert.Contains(L("deal-invite-hint", 20), o);
        o = p.Run("look alice", "key lhdealoffer", "gui");
        Assert.Contains("dialog lhdeal \"" + L("deal-title", "alice") + "\"", o);
        Assert.DoesNotContain("hud", o);
        Assert.Contains("dialog lhdeal \"" + L("deal-title", "bob") + "\"", p.Run("as alice", "gui"));
    }

    [Fact]
    public void InviteRunsOutRepeatsAreDroppedAndFarOrBusyPlayersAreRefused()
    {
        var p = new Play();
        p.Run("join alice", "join bob", "as alice", "look bob", "key lhdealoffer", "as bob", "tick 21");
        Assert.Equal("(no dialogs)", p.Run("gui").Trim());
        // after the invite ran out, bob's key is a new invite the other way; a repeat within 5 s is dropped
        p.Run("look alice", "key lhdealoffer", "key lhdealoffer");
        Assert.Single(Regex.Matches(p.Run("chat"), Regex.Escape(L("deal-offered", "alice"))));
        Assert.Contains(L("deal-invite-title", "bob"), p.Run("as alice", "tick 0.3", "gui"));
        // alice answers; carol asks bob from 5 blocks (the client refuses), then from 1 (bob is busy)
        p.Run("key lhdealoffer", "join carol", "tp 5 1 0", "look bob", "key lhdealoffer");
        Assert.Contains("notice lhdeal-far: " + L("deal-toofar"), p.Run("chat"));
        p.Run("tp 1 1 0", "key lhdealoffer");
        Assert.Contains(L("deal-busy", "bob"), p.Run("chat"));
        Assert.Contains("dialog lhdeal \"" + L("deal-title", "alice") + "\"", p.Run("as bob", "gui"));
    }

    [Fact]
    public void EditAddsStepsAndRemovesWaresTurnsCoinsIntoMoneyAndKeepsToLimits()
    {
        var p = Deal("game:plank-oak 10", "game:stick 1");
        p.Run("give evrorex:coin-copper 30");
        Bag(p, 10);
        Click(p, "10");                        // pick the ware in the column
        for (int i = 0; i < 4; i++) Click(p, "‹ " + (10 - i));
        var o = p.Run("gui");
        Assert.Contains("ItemStackDisplay game:plank-oak x6", o);
        Assert.Contains("ItemStackDisplay game:plank-oak x6", p.Run("as bob", "gui"));
        p.Run("as alice");
        Click(p, L("deal-money-clear"));      // the stepper's remove plate
        Assert.Contains(L("deal-empty-mine"), p.Run("gui"));
        // coins become money, the note says so
        Bag(p, 30);
        o = p.Run("gui");
        Assert.Contains(SyriLor.Format(30), o);
        Assert.Contains(L("deal-note-coins"), o);
        // a typed amount over the purse is capped; one that does not parse disables the money plates
        p.Run("type 1 1t");
        Click(p, L("deal-money-put"));
        Assert.Contains(L("deal-note-nomoney", SyriLor.Format(30)), p.Run("gui"));
        p.Run("type 1 abc");
        Assert.Contains($"Plate \"{L("deal-money-put")}\" why \"{L("deal-money-bad")}\" (off)", p.Run("gui"));
        // eight lines at most: the hotbar holds planks, coins and eight single wares
        foreach (var w in new[] { "birch", "pine", "larch", "walnut", "ebony", "purpleheart" }) p.Run("give game:plank-" + w);
        p.Run("give game:rope", "give game:stick");
        foreach (var slot in new[] { 0, 2, 3, 4, 5, 6, 7, 8, 9 })
        {
            var taps = Regex.Matches(p.Run("gui"), @"\[(\d+)\] GestureDetector").Select(m => m.Groups[1].Value).ToList();
            p.Run("click " + taps[taps.Count - 10 + slot]);   // the bag tiles come last, one per hotbar slot
        }
        o = p.Run("gui");
        Assert.Contains(L("deal-note-full", 8), o);
        Assert.Equal(8 + 10, Regex.Matches(o, @"\] GestureDetector").Count);
    }
}
