// Player-to-player deals: invite, edit, agree, hand over, cancel, the watcher, the self deal and
// the deed; driven as the console does.
using System.Reflection;
using System.Text.RegularExpressions;
using EvroRex;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace LorriVel.Tests;

/// <summary>
/// Tests dealing between players by driving joined players through the Play console, as a player
/// would. Deal and Open set up an open deal. Tap, Click, Bag and Agree find tappable elements by
/// the quoted text the gui dump shows, then click them by their bracketed number. Assertions
/// compare the gui, chat and inventory dumps with translated strings built through L, so they
/// follow the mod's own wording. A few tests go around the gui: Client and DealId send acts
/// straight from a player's client DealSystem, and Throw shrinks a server hotbar slot. The last
/// test uses reflection to read DealSystem's deal table and call Commit itself.
/// </summary>
public class DealTests
{
    /// <summary>
    /// Looks up a translation in the evrorex domain, with args filling its placeholders, so each
    /// assertion compares against exactly the text the mod shows.
    /// </summary>
    static string L(string key, params object[] args) => Lang.Get("evrorex:" + key, args);

    /// <summary>alice (with what she has) invites bob (with what he has), bob answers: the deal is open.</summary>
    static Play Deal(string alice = "game:plank-oak 10", string bob = "evrorex:coin-copper 30")
    {
        var p = new Play();
        // Both players get their wares before the invite, so the wares already sit in their
        // hotbars, and show as bag tiles, when the deal dialog opens.
        p.Run("join alice", "give " + alice, "join bob", "give " + bob);
        Open(p);
        return p;
    }

    /// <summary>
    /// alice invites, then bob looks back and presses the same key to answer. The 0.3 tick lets
    /// both dialogs arrive before either side is read.
    /// </summary>
    static void Open(Play p) => p.Run("as alice", "look bob", "key lhdealoffer", "as bob", "look alice", "key lhdealoffer", "tick 0.3",
        "chat", "as alice", "chat");

    /// <summary>Number of the tappable whose line shows this text in quotes (the last such line with last).</summary>
    static int Tap(Play p, string text, bool last = false)
    {
        // Matches dump lines shaped like [n] ... "text", escaping the text so signs such as ‹ or ×
        // match literally. For example, a line [7] Plate "Agree" yields 7 for Agree, which is the
        // number the click command takes.
        var ms = Regex.Matches(p.Run("gui"), @"\[(\d+)\] [^\n]*""" + Regex.Escape(text) + "\"");
        Assert.True(ms.Count > 0, "nothing tappable shows " + text);
        // By default the first match is used. last picks the final match, which Bag needs because
        // the bag tiles come after the deal column in the dump.
        return int.Parse(ms[last ? ms.Count - 1 : 0].Groups[1].Value);
    }

    /// <summary>
    /// more is appended after the number, so Click(p, "10", true, " shift") sends "click 7 shift"
    /// when the last tile showing 10 is number 7.
    /// </summary>
    static string Click(Play p, string text, bool last = false, string more = "") => p.Run($"click {Tap(p, text, last)}{more}");
    /// <summary>Taps the bag tile showing this count (the last tile with it).</summary>
    static string Bag(Play p, int count, bool shift = false) => Click(p, count.ToString(), true, shift ? " shift" : "");
    /// <summary>
    /// Switches the console to who before looking for the plate, so it is found in that player's
    /// own dialog. The self deal passes its left and right plate labels instead of the default.
    /// </summary>
    static void Agree(Play p, string who, string label = "deal-agree") { p.Run("as " + who); Click(p, L(label)); }
    /// <summary>
    /// The named player's client-side DealSystem, used to send acts that a disabled plate would not
    /// let through.
    /// </summary>
    static DealSystem Client(Play p, string who) => p.Game.Clients[who].GetModSystem<DealSystem>();
    /// <summary>
    /// The id of the deal in that player's open deal dialog. First throws if no deal dialog is
    /// open.
    /// </summary>
    static int DealId(Play p, string who) => p.Game.Clients[who].Gui.OpenedGuis.OfType<GuiDialogDeal>().First().DealId;

    /// <summary>Takes n from a server slot of the player, as if he had thrown it away.</summary>
    static void Throw(Play p, string who, int slot, int n)
    {
        var sp = p.Game.Server.Players[who];
        // The slot is marked dirty after TakeOut, and the player is synced, so the smaller stack
        // reaches the client as well as the server.
        sp.Inv.Hotbar[slot].TakeOut(n); sp.Inv.Hotbar[slot].MarkDirty();
        p.Game.Server.SyncPlayer(sp);
    }

    [Fact]
    public void InviteShowsThePanelAndTheAnswerOpensTheDeal()
    {
        var p = new Play();
        p.Run("join alice", "join bob", "as alice", "look bob", "key lhdealoffer");
        Assert.Contains(L("deal-offered", "bob"), p.Run("chat"));
        // Until bob answers, the invite shows to him as a hud panel, not as a dialog.
        var o = p.Run("as bob", "tick 0.3", "gui");
        Assert.Contains("hud", o);
        Assert.Contains(L("deal-invite-title", "alice"), o);
        Assert.Contains(L("deal-invite-hint", 20), o);
        // Answering replaces bob's hud with the deal dialog titled with alice, while alice's
        // dialog is titled with bob.
        o = p.Run("look alice", "key lhdealoffer", "tick 0.3", "gui");
        Assert.Contains("dialog lhdeal \"" + L("deal-title", "alice") + "\"", o);
        Assert.DoesNotContain("hud", o);
        Assert.Contains("dialog lhdeal \"" + L("deal-title", "bob") + "\"", p.Run("as alice", "gui"));
    }

    [Fact]
    public void InviteRunsOutRepeatsAreDroppedAndFarOrBusyPlayersAreRefused()
    {
        var p = new Play();
        // The tick runs long enough for alice's invite to run out, leaving bob with no dialogs at
        // all.
        p.Run("join alice", "join bob", "as alice", "look bob", "key lhdealoffer", "as bob", "tick 21");
        Assert.Equal("(no dialogs)", p.Run("gui").Trim());
        // after the invite ran out, bob's key is a new invite the other way; a repeat within 5 s is dropped
        p.Run("look alice", "key lhdealoffer", "key lhdealoffer");
        // Exactly one offer line proves that the second key press, inside the repeat window, sent
        // nothing.
        Assert.Single(Regex.Matches(p.Run("chat"), Regex.Escape(L("deal-offered", "alice"))));
        Assert.Contains(L("deal-invite-title", "bob"), p.Run("as alice", "tick 0.3", "gui"));
        // alice answers; carol asks bob from 5 blocks (the client refuses), then from 1 (bob is busy)
        p.Run("key lhdealoffer", "join carol", "tp 5 1 0", "look bob", "key lhdealoffer");
        Assert.Contains("notice lhdeal-far: " + L("deal-toofar"), p.Run("chat"));
        // From one block away the distance check passes, so the server answers that bob is busy,
        // since he is already dealing with alice.
        p.Run("tp 1 1 0", "key lhdealoffer");
        Assert.Contains(L("deal-busy", "bob"), p.Run("chat"));
        // carol's attempts leave bob's deal with alice untouched.
        Assert.Contains("dialog lhdeal \"" + L("deal-title", "alice") + "\"", p.Run("as bob", "gui"));
    }

    [Fact]
    public void EditAddsStepsAndRemovesWaresTurnsCoinsIntoMoneyAndKeepsToLimits()
    {
        var p = Deal("game:plank-oak 10", "game:stick 1");
        // The coins arrive after the deal opened. The tick lets their bag tile show.
        p.Run("give evrorex:coin-copper 30", "tick 0.3");
        Bag(p, 10);
        Click(p, "10");                        // pick the ware in the column
        // Bag puts all 10 planks in and Click selects their line. Each ‹ tap then steps the count
        // down by one, so the tap text follows the current count: ‹ 10, ‹ 9, ‹ 8, ‹ 7, leaving 6.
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
        p.Run("give game:rope", "give game:stick", "tick 0.3");
        // Slot 1 is skipped because its coins are already money. Nine wares are tried against the
        // eight-line limit.
        foreach (var slot in new[] { 0, 2, 3, 4, 5, 6, 7, 8, 9 })
        {
            // The gui is read again before every tap, because each added line shifts the tap
            // numbers that come after it.
            var taps = Regex.Matches(p.Run("gui"), @"\[(\d+)\] GestureDetector").Select(m => m.Groups[1].Value).ToList();
            p.Run("click " + taps[taps.Count - 10 + slot]);   // the bag tiles come last, one per hotbar slot
        }
        o = p.Run("gui");
        Assert.Contains(L("deal-note-full", 8), o);
        // Eight line tappables plus the ten bag tiles remain, so the ninth ware was refused.
        Assert.Equal(8 + 10, Regex.Matches(o, @"\] GestureDetector").Count);
    }

    /// <summary>alice offers 6 of her 10 planks (picked, stepped down) and asks for a deed.</summary>
    static void SixPlanksAndADeed(Play p)
    {
        p.Run("as alice");
        // The deed is asked for first. The steps then cut the picked 10 planks down to 6, as in
        // the edit test.
        Click(p, L("deal-deed-ask"));
        Bag(p, 10);
        Click(p, "10");
        for (int i = 0; i < 4; i++) Click(p, "‹ " + (10 - i));
    }

    [Fact]
    public void BothAgreeAndTheWaresMoneyAndDeedsChangeHandsWithAHandshake()
    {
        var p = Deal();
        SixPlanksAndADeed(p);
        // alice types 25 into her money field, and the ask plate requests that sum from bob.
        p.Run("type 1 25");
        Click(p, L("deal-ask"));
        p.Run("as bob");
        Click(p, L("deal-money-put"), true);  // pays what alice asks
        // Waiting 2.1 s lets the lock after the last change pass. Agreeing sooner is refused, as
        // the lock test shows.
        p.Run("tick 2.1");
        Agree(p, "bob");
        Assert.Contains(L("deal-they-agreed"), p.Run("as alice", "gui"));
        Agree(p, "alice");
        // Each player's done line names what they gave first and what they got second. alice gave
        // 6 planks for 25, and bob the reverse.
        Assert.Contains(L("deal-done", "Oak plank ×6", SyriLor.Format(25)), p.Run("chat"));
        Assert.Contains(L("deal-done", SyriLor.Format(25), "Oak plank ×6"), p.Run("as bob", "chat"));
        Assert.Equal("(no dialogs)", p.Run("gui").Trim());
        Assert.Equal("(no dialogs)", p.Run("as alice", "gui").Trim());
        var deed = "1 evrorex:deed {lhdeed={date=";
        var o = p.Run("inv");
        // alice keeps 4 of her 10 planks, gains the deed, and now counts 25 in coins.
        Assert.Contains("hotbar 0: 4 game:plank-oak", o);
        Assert.Contains(deed, o);
        Assert.Equal(25, SyriLor.Count(p.Game.Server.Players["alice"]));
        o = p.Run("as bob", "inv");
        // bob paid 25 of his 30 coins and keeps 5. The planks and the deed fill his next free
        // slots, in that order.
        Assert.Contains("hotbar 0: 5 evrorex:coin-copper\nhotbar 1: 6 game:plank-oak\nhotbar 2: " + deed, o);
        // the deed tells both sides
        o = p.Run("select 2", "iteminfo");
        Assert.Contains(L("deed-gave", "alice", "Oak plank ×6") + "\n" + L("deed-gave", "bob", SyriLor.Format(25)), o);
        // the handshake: the counter rose on both, and the clients wave for 1.7 s
        foreach (var who in new[] { "alice", "bob" }) Assert.Equal(1, p.Game.Server.Players[who].Entity.WatchedAttributes.GetInt(DealSystem.ShakeKey));
        p.Run("tick 0.3");
        var seen = p.Game.Clients["alice"].HWorld;
        // The animation is read from alice's client world, so both entities are checked as alice
        // sees them.
        bool Waves(string who) => seen.GetEntityById(p.Game.Server.Players[who].Entity.EntityId).AnimManager.IsAnimationActive(DealSystem.ShakeAnim);
        Assert.True(Waves("alice") && Waves("bob"));
        // After 2 more seconds the 1.7 s wave has ended on both.
        p.Run("tick 2");
        Assert.False(Waves("alice") || Waves("bob"));
    }

    [Fact]
    public void AgreeingWaitsOutTheLockAndAnEmptyDealIsNotSigned()
    {
        var p = Deal();
        // Agreeing to a deal with nothing on it only brings up the empty note.
        Agree(p, "alice");
        Assert.Contains(L("deal-note-empty"), p.Run("gui"));
        // Adding wares starts the lock: the agree plate turns off, and its why-text carries the
        // countdown.
        Bag(p, 10);
        Assert.Contains($"Plate \"{L("deal-agree")}\" selected why \"{L("deal-locked", 2)}\" (off)", p.Run("gui"));
        // The act is sent straight from the client, past the disabled plate, so the server's own
        // check must refuse it: the wait note shows and no agreed mark appears.
        Client(p, "alice").Act(DealId(p, "alice"), DealSystem.ActAgree);
        var o = p.Run("gui");
        Assert.Contains(L("deal-note-wait"), o);
        Assert.DoesNotContain(L("deal-agreed"), o);
    }

    [Fact]
    public void WithoutRoomNothingMovesAndAnEmptySideReadsNothingOnTheDeed()
    {
        // 640 sticks fill bob's ten hotbar slots at 64 each, leaving no room for either the planks
        // or the deed.
        var p = Deal("game:plank-oak 10", "game:stick 640");
        SixPlanksAndADeed(p);
        p.Run("tick 2.1");
        Agree(p, "bob");
        Agree(p, "alice");
        var o = p.Run("gui");
        Assert.Contains(L("deal-note-nospace", "bob", 2), o);   // the planks and the deed
        Assert.DoesNotContain(L("deal-agreed"), o);
        o = p.Run("inv");
        // Nothing moved: alice still has all 10 planks and no deed.
        Assert.Contains("hotbar 0: 10 game:plank-oak\n", o);
        Assert.DoesNotContain("deed", o);
        // bob makes room: now it goes, and bob's side of the deed reads nothing
        Throw(p, "bob", 8, 64);
        Throw(p, "bob", 9, 64);
        p.Run("tick 2.1");
        Agree(p, "bob");
        Agree(p, "alice");
        // The deed lands in slot 9, the last of the two slots bob freed.
        var deed = p.Run("as bob", "select 9", "iteminfo");
        Assert.Contains(L("deed-gave", "bob", L("deed-nothing")), deed);
        Assert.Contains(L("deed-gave", "alice", "Oak plank ×6"), deed);
        // A freshly given deed with no deal on it reads blank.
        Assert.Contains(L("deed-blank"), p.Run("as alice", "give evrorex:deed", "select 2", "iteminfo"));
    }

    [Fact]
    public void EscCancelsForBothAndAPacketForAnOldDealIsIgnored()
    {
        var p = Deal();
        // The id is kept so that a later packet can name this closed deal.
        var old = DealId(p, "bob");
        // Closing bob's dialog cancels the deal for both players, and alice is told that bob
        // refused.
        Assert.Contains("closed lhdeal", p.Run("as bob", "close"));
        var o = p.Run("as alice", "gui", "chat");
        Assert.StartsWith("(no dialogs)", o.Trim());
        Assert.Contains(L("deal-closed-refused", "bob"), o);
        // Waiting 5 s lets the repeat window pass, so the new invite in Open is not dropped.
        p.Run("tick 5");
        Open(p);
        // A cancel that names the old id must leave the new deal open.
        Client(p, "bob").Act(old, DealSystem.ActCancel);
        Assert.Contains("dialog lhdeal", p.Run("gui"));
    }

    [Fact]
    public void TheWatcherClosesOnDistanceAndLeavingAndTrimsAVanishedOffer()
    {
        var p = Deal();
        // bob moves 7 blocks away. Within 1.1 s the watcher closes the deal for both players.
        p.Run("as bob", "tp 7 1 0", "tick 1.1");
        Assert.Contains(L("deal-closed-far"), p.Run("chat"));
        Assert.Contains(L("deal-closed-far"), p.Run("as alice", "chat"));
        // bob comes back close, and the 5 s wait keeps the next invite from counting as a repeat.
        p.Run("as bob", "tp 1 1 0", "tick 5");
        Open(p);
        Bag(p, 10);
        p.Run("tick 2.1");
        Agree(p, "bob");
        // After bob has agreed, alice's 10 planks vanish from her slot 0.
        Throw(p, "alice", 0, 10);
        // Within 1.1 s the watcher trims alice's offer to nothing, shows the changed note, and
        // drops bob's agreement.
        var o = p.Run("tick 1.1", "gui");
        Assert.Contains(L("deal-note-changed"), o);
        Assert.Contains(L("deal-empty-theirs"), o);
        Assert.DoesNotContain(L("deal-agreed"), o);
        p.Run("leave");
        // After bob leaves, alice's next tick closes the deal with the left line.
        Assert.Contains(L("deal-closed-left", "bob"), p.Run("as alice", "tick 1.1", "chat"));
        Assert.Equal("(no dialogs)", p.Run("gui").Trim());
    }

    /// <summary>alice in tester mode deals with herself: 6 planks on the left, 4 on the right.</summary>
    static Play Self(params string[] more)
    {
        var p = new Play();
        p.Run("join alice", "give game:plank-oak 10");
        p.Run(more);
        // Tester mode must be on before the self deal, or the deal is refused.
        p.Run("/torg tester", "/torg deal self", "chat");
        Bag(p, 10);
        Click(p, "10");
        for (int i = 0; i < 4; i++) Click(p, "‹ " + (10 - i));
        // The shift tap adds the planks to the right side, which gets the 4 that the left side's 6
        // leave.
        Bag(p, 10, shift: true);
        return p;
    }

    [Fact]
    public void SelfDealNeedsTesterModeAndHandsOverLeftAndRight()
    {
        var p = new Play();
        // Without tester mode the command only answers with the need-tester line.
        Assert.Contains(L("deal-self-needtester"), p.Run("join alice", "/torg deal self", "chat"));
        p = Self("give evrorex:coin-copper 30");
        // Starting a second self deal while one is open is refused as busy.
        Assert.Contains(L("deal-busy-you"), p.Run("/torg deal self", "chat"));
        // The 30 coins go to the right side. The regex then needs x4 and the money to follow the
        // upper-cased right-side heading.
        Bag(p, 30, shift: true);
        var o = p.Run("gui");
        Assert.Contains("dialog lhdeal \"" + L("deal-title-self") + "\"", o);
        Assert.Matches(L("deal-side-right").ToUpperInvariant() + @"[\s\S]*x4[\s\S]*" + SyriLor.Format(30), o);
        p.Run("tick 2.1");
        // One player agrees for both sides, through the left plate and then the right plate.
        Agree(p, "alice", "deal-agree-left");
        Agree(p, "alice", "deal-agree-right");
        Assert.Contains(L("deal-done", "Oak plank ×6", "Oak plank ×4, " + SyriLor.Format(30)), p.Run("chat"));
        // Handing over to oneself leaves alice as she started: 10 planks and 30 in coins.
        Assert.Contains("hotbar 0: 10 game:plank-oak\n", p.Run("inv"));
        Assert.Equal(30, SyriLor.Count(p.Game.Server.Players["alice"]));
    }

    [Fact]
    public void RevalidateInASelfDealCutsTheFirstSideToWhatTheSecondLeaves()
    {
        var p = Self();
        Throw(p, "alice", 0, 3);     // 7 left: the left side may keep 7 - 4
        var o = p.Run("tick 1.1", "gui");
        Assert.Contains(L("deal-note-changed"), o);
        // The left side is cut from 6 to 3, and the right side keeps its 4.
        Assert.Matches(@"plank-oak x3[\s\S]*plank-oak x4", o);
    }

    [Fact]
    public void PlaceTopsUpALikeStackBeforeAnEmptySlot()
    {
        var p = Deal("game:plank-oak 10", "game:plank-oak 60");
        var bob = p.Game.Server.Players["bob"].Inv.Hotbar;
        // bob's 60 planks move from slot 0 to slot 3, so slot 0 is empty and slot 3 is a like
        // stack with room for 4 more.
        bob[3].Itemstack = bob[0].TakeOutWhole();
        p.Run("as alice");
        Bag(p, 10);
        p.Run("tick 2.1");
        Agree(p, "alice");
        Agree(p, "bob");
        // This is bob's inventory, since Agree last switched to him. Of alice's 10 planks, 4 top
        // slot 3 up to 64 and the other 6 take the empty slot 0.
        Assert.Contains("hotbar 0: 6 game:plank-oak\n", p.Run("inv"));
        Assert.Equal(64, bob[3].StackSize);
    }

    [Fact]
    public void CommitChecksASelfDealsMoneyAgainstBothShares()
    {
        var p = Self("give evrorex:coin-copper 100");
        // 60 goes to the left side. The 50 for the right side is capped at the 40 the purse has
        // left: 100 - 60.
        p.Run("type 1 60");
        Click(p, L("deal-money-put"));
        p.Run("type 2 50");
        Click(p, L("deal-money-put"), true);
        Assert.Contains(L("deal-note-nomoney", SyriLor.Format(40)), p.Run("gui"));
        // both shares past the purse (as the purse shrinks under an agreed deal): nothing moves
        var sys = DealSystem.Instance;
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        var deal = ((System.Collections.IDictionary)typeof(DealSystem).GetField("byPlayer", Any).GetValue(sys))[p.Game.Server.Players["alice"].PlayerUID];
        var right = ((Array)deal.GetType().GetField("S").GetValue(deal)).GetValue(1);
        right.GetType().GetField("Money").SetValue(right, 50L);
        typeof(DealSystem).GetMethod("Commit", Any).Invoke(sys, new[] { deal });
        Assert.Contains(L("deal-note-changed"), p.Run("gui"));
        // The commit is refused, and all 100 coins stay in hotbar 1.
        Assert.Contains("hotbar 1: 100 evrorex:coin-copper", p.Run("inv"));
    }
}
