/*
 * Builds the body of the stall owner's window from the stall's state on every redraw. The active
 * tab flags pick one view: sell, stock with the bought-goods shelf, buy orders, sales ledger, or
 * shop management. The player inventory grid sits under the sell and stock views. Shop management
 * has its own sub-menu chosen by shopSub. Buttons send numbered requests through be.Send or the
 * "lhtorg" channel, and then fire poke to rebuild the window. The smaller helpers keep draft order
 * rows and their quote caches in step, parse numeric input, and track which crown-admin sections
 * are folded open or highlighted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace EvroRex;

public partial class GuiDialogStallOwner : LHCore.Ui.LhBlockDialog
{
    Widget BuildBody()
    {
        int n = be.Places;
        // The per-place price texts must match the stall's place count, so they are reloaded
        // whenever Places has changed since the last Load.
        if (priceText.Length != n) Load();
        bool keeper = be.IsMainOwner(capi.World.Player);
        bool viewCash = be.Can(capi.World.Player, StallRight.Cash);
        long freeCash = be.CashFree;
        Widget st = CashRow(viewCash, freeCash);
        // Ceiling division by the ten columns, so 23 bag slots need 3 rows. The well is sized to
        // fit one or two rows (52 each) and caps at 126 with scrolling beyond that.
        int invRows = (bag.Count + 9) / 10;
        Widget body = W.Col(6,
            W.Row(10, W.Caps(Lang.Get("evrorex:stall-yourinv")), W.Txt(Lang.Get("evrorex:stall-inv-hint"), T.Caption())),
            W.Grid(hotbar, 10, slots), bag.Count > 0 ? new LHCore.Ui.ScrollWell(W.Grid(bag, 10, slots), InvW, invRows <= 2 ? invRows * 52f : 126f) : null);
        int goodCount = 0;
        // Clamped to Stock.Count so the loop below and StockView never index past the stock list.
        int shelfShown = Math.Min(be.StockShown, be.Stock.Count);
        for (int i = 0; i < shelfShown; i++) if (!be.Stock[i].Empty) goodCount++;
        // The sell tab has no flag of its own and counts as active when no other tab flag is set.
        bool onSale = !stockTab && !ordersTab && !bookTab && !structTab;
        Widget tabs = W.Row(6,
            new LHCore.Ui.LeatherTab(Lang.Get("evrorex:stall-tab-sell"), onSale, () => ShowTab(0)),
            new LHCore.Ui.LeatherTab(Lang.Get("evrorex:stall-tab-stock", goodCount, shelfShown), stockTab, () => ShowTab(1)),
            new LHCore.Ui.LeatherTab(Lang.Get("evrorex:stall-tab-buy", be.Orders.Count), ordersTab, () => ShowTab(2)),
            new LHCore.Ui.LeatherTab(Lang.Get("evrorex:stall-tab-book"), bookTab, () => ShowTab(3)),
            new LHCore.Ui.LeatherTab(Lang.Get("evrorex:stall-tab-shop"), structTab, () => ShowTab(4)));

        Widget head = W.Col(8, CharterLine(), st, Problems(), tabs, W.Rule(FullW));
        if (structTab) return W.Col(10, head, ShopView(keeper));
        if (bookTab) return W.Col(10, head, BookView(viewCash));
        if (ordersTab) return W.Col(10, head, OrdersView());
        if (stockTab) return W.Col(10, head, W.RowTop(20, BoughtView(), StockView(shelfShown)), W.Rule(FullW), body);
        return W.Col(10, head, W.RowTop(16, Showcase(), W.Box(300, null, Selected())), W.Rule(FullW), body);
    }

    Widget BoughtView()
    {
        var shelf = new List<ItemSlot>();
        // The bought shelf is a window of at most 50 slots starting at BoughtStart, clipped to the
        // end of the stock list.
        for (int i = be.BoughtStart; i < Math.Min(be.Stock.Count, be.BoughtStart + 50); i++) shelf.Add(be.Stock[i]);
        int used = be.BoughtUsed;
        return W.Col(8,
            W.Box(156, 30, W.Row(8, W.Caps(Lang.Get("evrorex:stall-bought-shelf", used, 50)), Info(Lang.Get("evrorex:stall-bought-hint")))),
            new LHCore.Ui.ScrollWell(W.Grid(shelf, 3, slots, null, 48f), 172f, 224f),
            new LHCore.Ui.Plate(Lang.Get("evrorex:stall-bought-take"), () => be.Send(BEStall.PktBoughtTake, null), used > 0,
                Lang.Get("evrorex:stall-bought-empty"), null, 156f, 28f, 14f));
    }

    Widget BookView(bool cashRight)
    {
        Widget C(float w, string txt, TextStyle st) =>
            string.IsNullOrEmpty(txt) ? W.Box(w, 1, null) : W.Box(w, null, W.Txt(txt, T.OneLine(st)));
        float bw = FullW;
        const float keepW = 44f, buyW = 150f, moneyW = 110f;          // day · buyer · the two sums
        // The description column takes whatever width remains after the 24 margin, day, buyer and
        // both sum columns: bw minus 24, 44, 150 and 220.
        float whatW = bw - 24f - keepW - buyW - 2 * moneyW;           // …and what changed hands
        var head = new List<Widget>
        {
            W.Row(0, C(keepW, Lang.Get("evrorex:book-day"), T.Label(12, LHCore.Ui.Pal.Light.Muted)),
                C(buyW, Lang.Get("evrorex:book-who"), T.Label(12, LHCore.Ui.Pal.Light.Muted)),
                C(whatW, Lang.Get("evrorex:book-what"), T.Label(12, LHCore.Ui.Pal.Light.Muted)),
                C(moneyW, Lang.Get("evrorex:book-in"), T.Right(T.Label(12, LHCore.Ui.Pal.Light.Muted))),
                C(moneyW, Lang.Get("evrorex:book-out"), T.Right(T.Label(12, LHCore.Ui.Pal.Light.Muted)))),
            W.Rule(bw - 24),
        };
        var page = head;
        long sold = 0, bought = 0;
        StallSale newestSale = be.Log.Count > 0 ? be.Log[0] : null;
        // The signature combines the log count with the newest entry's fields, so any new entry
        // changes it. The server is then queried only once per change, not on every redraw.
        string signature = be.Log.Count + "|" + (newestSale is null
            ? "" : newestSale.Day + newestSale.Who + newestSale.Sum + newestSale.What);
        if (signature != salesAsked)
        {
            salesAsked = signature;
            capi.Network.GetChannel("lhtorg").SendPacket(new StallJournalQuery
            {
                X = be.Pos.X, Y = be.Pos.Y, Z = be.Pos.Z, Sales = true
            });
        }
        // The server's cached sales list is used only when it holds at least as many entries as
        // the stall's own log. Otherwise the local log is shown, so a stale cache never hides
        // newer sales.
        List<StallSale> allLog = salesCache.TryGetValue(SalesPos(be.Pos), out List<StallSale> cached)
            && cached.Count >= be.Log.Count ? cached : be.Log;
        foreach (StallSale e in allLog)
        {
            // Entries whose What starts with ⇄ are purchases and go to the bought total. All
            // others count as sales. Both totals cover the whole log, not just the shown page.
            if ((e.What ?? "").StartsWith("⇄")) bought += e.Sum; else sold += e.Sum;
        }
        // Ceiling division into pages of 12, with at least one page, so 25 entries give 3 pages
        // and an empty log gives 1. logLeaf is clamped because the log may have shrunk since the
        // page was chosen.
        int pages = Math.Max(1, (allLog.Count + 12 - 1) / 12);
        logLeaf = Math.Clamp(logLeaf, 0, pages - 1);
        foreach (StallSale e in allLog.Skip(logLeaf * 12).Take(12))
        {
            bool got = (e.What ?? "").StartsWith("⇄");
            // The ⇄ marker and any following spaces are stripped before the text is localized and
            // shown.
            string what = got ? e.What.TrimStart('⇄', ' ') : e.What;
            if (!string.IsNullOrEmpty(e.Code)) what = MarketBoard.Localize(capi.World, what, e.Code, e.Base);
            string text = got ? Lang.Get("evrorex:book-bought", what, e.Qty) : Lang.Get("evrorex:book-sold", what, e.Qty);
            if (!string.IsNullOrEmpty(e.Note)) text += " · " + e.Note;
            // A sale shows its sum in the green "in" column. A purchase shows it in the red "out"
            // column, matching the totals row.
            page.Add(W.Row(0, C(44, e.Day.ToString(), LHCore.Ui.T.Body(15, LHCore.Ui.Pal.Light.Muted)),
                C(150, e.Who, LHCore.Ui.T.Body(15, LHCore.Ui.Pal.Light.Parchment)),
                C(whatW, text, LHCore.Ui.T.Body(15, LHCore.Ui.Pal.Light.Parchment)),
                C(moneyW, got ? "" : SyriLor.Format(e.Sum), LHCore.Ui.T.Right(LHCore.Ui.T.Body(15, LHCore.Ui.Pal.Light.Good))),
                C(moneyW, got ? SyriLor.Format(e.Sum) : "", LHCore.Ui.T.Right(LHCore.Ui.T.Body(15, LHCore.Ui.Pal.Light.Danger)))));
        }
        if (allLog.Count == 0) page.Add(W.Txt(Lang.Get("evrorex:stall-log-empty"), LHCore.Ui.T.Body(15, LHCore.Ui.Pal.Light.Muted)));
        else
        {
            page.Add(W.Rule(bw - 24));
            page.Add(W.Row(0, C(keepW + buyW + whatW, Lang.Get("evrorex:book-total", allLog.Count), LHCore.Ui.T.Strong(15, LHCore.Ui.Pal.Light.Parchment)),
                C(moneyW, SyriLor.Format(sold), LHCore.Ui.T.Right(LHCore.Ui.T.Strong(15, LHCore.Ui.Pal.Light.Good))),
                C(moneyW, SyriLor.Format(bought), LHCore.Ui.T.Right(LHCore.Ui.T.Strong(15, LHCore.Ui.Pal.Light.Danger)))));
        }
        var bar = new List<Widget>();
        // The page stepper appears only when there is more than one page. Its buttons clamp
        // logLeaf within 0..pages-1 and rebuild the window.
        Widget stepper = pages <= 1 ? null : new LHCore.Ui.Stepper(Lang.Get("evrorex:book-leaf", logLeaf + 1, pages),
            () => { logLeaf = Math.Max(0, logLeaf - 1); LHCore.Ui.Sfx.Page(); poke.Fire(); },
            () => { logLeaf = Math.Min(pages - 1, logLeaf + 1); LHCore.Ui.Sfx.Page(); poke.Fire(); }, 200);
        bar.Add(stepper);
        bar.AddRange(new Widget[] {
            new LHCore.Ui.Plate(Lang.Get("evrorex:journal-open"), () => { LHCore.Ui.Sfx.Press(); GuiDialogStallJournal.Ask(capi, be.Pos); }, true, null,
                Lang.Get("evrorex:journal-help"), 150f, 30f, 14f),
            W.Box(Math.Max(1, bw - 150 - 230 - 20 - (stepper == null ? 0 : 210)), 1, null) });
        // Withdrawing the till needs the cash right and a positive balance. It is a hold button
        // with a 900 hold time and is marked as danger.
        if (cashRight && be.Cash > 0)
            bar.Add(new LHCore.Ui.HoldPlate(Lang.Get("evrorex:stall-take-all", SyriLor.Format(be.Cash)), () => be.Send(BEStall.PktWithdraw, new byte[] { 1 }), true, null,
                Lang.Get("evrorex:stall-take-all-hint"), 230f, 900) { Danger = true });
        Widget strip = W.Row(10f, bar.ToArray());
        return W.Col(10, W.Page(W.Col(4, page.ToArray()), bw, 12), strip);
    }

    Widget ShopView(bool main)
    {
        var menu = new List<(string name, Func<Widget> build)>();
        // Only the big stall and the counter get a structure sub-view. Any other stall type starts
        // its menu at the keeper entry.
        if (be is BEBigStall) menu.Add((Lang.Get("evrorex:shop-sub-struct"), StructView));
        else if (be is BECounter co) menu.Add((Lang.Get("evrorex:shop-sub-struct"),
            () => CounterStructView(co)));
        menu.Add((be.Keeper != null ? Lang.Get("evrorex:stall-tab-keeper-on", be.Keeper.Name) : Lang.Get("evrorex:stall-tab-keeper"), KeeperView));
        menu.Add((Lang.Get("evrorex:shop-sub-people", be.Partners.Count), () => PeopleView(main)));
        // The menu can shrink between redraws, so an out-of-range shopSub falls back to the first
        // entry.
        if (shopSub >= menu.Count) shopSub = 0;
        Widget flag = BlockStall.IsCrownAdmin(capi.World.Player) ? CrownRow() : null;
        var chips = new List<Widget>();
        for (int i = 0; i < menu.Count; i++)
        {
            // The loop variable is copied because the lambdas would otherwise all capture the same
            // i and select the last entry.
            int k = i;
            // Unsaved edits are saved before the sub-view switches, so input in the view being
            // left is not lost.
            chips.Add(new LHCore.Ui.Plate(menu[i].name, () => { AutoSave(); shopSub = k; LHCore.Ui.Sfx.Toggle(); poke.Fire(); }, true,
                null, null, 0f, 28f, 14f, shopSub == i, null, shopSub != i));
        }
        return W.Col(10, flag, W.Row(6, chips.ToArray()), menu[shopSub].build());
    }

    Widget PeopleView(bool main)
    {
        // The trimmed name both decides whether the transfer button is enabled and is the exact
        // UTF-8 payload sent with the transfer request.
        string xn = (xferName ?? "").Trim();
        var row = new List<Widget>
        {
            new LHCore.Ui.Plate(Lang.Get("evrorex:journal-open"), () => { LHCore.Ui.Sfx.Press(); GuiDialogStallJournal.Ask(capi, be.Pos); }, true, null,
                Lang.Get("evrorex:journal-help"), 150f, 30f, 14f),
            W.Box(20, 1, null),
            new LHCore.Ui.Plate(Lang.Get("evrorex:charter-out"), () => { LHCore.Ui.Sfx.Press(); be.Send(BEStall.PktCharterOut, null); }, be.Charter is not null,
                Lang.Get("evrorex:charter-out-none"), Lang.Get("evrorex:charter-out-hint"), 140f, 30f, 14f) { Danger = true },
        };
        // Only the main owner can name a new owner and transfer the shop.
        if (main)
        {
            row.Add(Field("xfer", xferName, 180f, v => xferName = v, 32));
            if (xn.Length != 0)
                row.Add(new LHCore.Ui.HoldPlate(Lang.Get("evrorex:transfer-do"), () => { AutoSave(); be.Send(BEStall.PktTransfer, System.Text.Encoding.UTF8.GetBytes(xn)); }, true, null,
                    Lang.Get("evrorex:transfer-hint", xn), 170f, 900) { Danger = true });
            else
                row.Add(new LHCore.Ui.Plate(Lang.Get("evrorex:transfer-do"), () => LHCore.Ui.Sfx.Deny(), false,
                    Lang.Get("evrorex:transfer-needname"), null, 170f, 30f, 14f));
        }
        return W.Col(10, PartnersPanel(main), W.Rule(FullW), W.Row(8, row.ToArray()),
            W.Txt(Lang.Get("evrorex:stall-danger-note"), T.Caption()));
    }

    Widget StockView(int n)
    {
        var shown = new List<ItemSlot>();
        for (int i = 0; i < n; i++) shown.Add(be.Stock[i]);
        // The grid has nine columns, and its height follows the row count up to four rows of 56.
        // So 20 slots give 3 rows (168) and 50 slots cap at 224 with scrolling.
        float height = Math.Min(4, (n + 8) / 9) * 56;
        return W.Col(8,
            W.Row(8,
                W.Box(350, 30, W.Caps(Lang.Get("evrorex:stall-stock-title2", shown.FindAll(s => !s.Empty).Count, n))),
                new LHCore.Ui.Plate(Lang.Get("evrorex:stall-autofill-all"), () => { be.Send(BEStall.PktAutoFill, BitConverter.GetBytes(-999)); LHCore.Ui.Sfx.Write(); }, true, null,
                    Lang.Get("evrorex:stall-autofill-all-hint"), 150f, 28f, 14f)),
            new LHCore.Ui.ScrollWell(W.Grid(shown, 9, slots, null, 48f), 508f, height),
            W.Txt(Lang.Get("evrorex:stall-stock-hint2"), T.Caption()));
    }

    static List<(CollectibleObject item, string name, string low)> AllNames(ICoreClientAPI capi)
    {
        // The list is static and built once from the world's collectibles, then reused by every
        // dialog instance.
        if (allNames != null) return allNames;
        var list = new List<(CollectibleObject item, string name, string low)>();
        foreach (CollectibleObject obj in capi.World.Collectibles)
        {
            // Entries without a code or with Id 0 are skipped, as are this mod's own coin
            // collectibles.
            if (obj?.Code == null || obj.Id == 0) continue;
            if (obj.Code.Domain == "evrorex" && obj.Code.Path.StartsWith("coin")) continue;
            string name;
            // A collectible whose name lookup throws is skipped rather than aborting the whole
            // list.
            try { name = new ItemStack(obj, 1).GetName(); }
            catch (Exception) { continue; }
            // Empty names and names containing a colon are dropped. A lowercased copy of each name
            // is stored as the third element.
            if (!string.IsNullOrEmpty(name) && !name.Contains(":")) list.Add((obj, name, name.ToLowerInvariant()));
        }
        list.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase));
        return allNames = list;
    }

    CollectibleObject Resolve(BuyOrder o)
    {
        // The Block flag chooses the block registry or the item registry for the same asset code.
        if (!o.Block) return capi.World.GetItem(new AssetLocation(o.Code));
        return capi.World.GetBlock(new AssetLocation(o.Code));
    }

    void AddOrderRow()
    {
        orderRows.Add(new OrderText { Price = "1", Want = "64", Lot = "1", Base = "1" });
    }

    void DropOrderRow(int k)
    {
        // An out-of-range index is ignored. The draft may be shorter than the rows, and then there
        // is no code to clear.
        if (k < 0 || k >= orderRows.Count) return;
        string code = k < draft.Count ? draft[k].Code : "";
        orderRows.RemoveAt(k);
        if (!string.IsNullOrEmpty(code))
        {
            // All quote caches keyed by the removed row's item code are cleared together, so none
            // of them outlives the row.
            quoteAsked.Remove(code);
            quoteLine.Remove(code);
            quotePrice.Remove(code);
            quoteFar.Remove(code);
            quoteHold.Remove(code);
        }
    }

    static int Num(string t)
    {
        // A failed parse leaves v at 0, and negatives are clamped, so "abc" and "-5" both give 0.
        int.TryParse(t, out int v);
        return Math.Max(0, v);
    }

    bool CrownFoldOpen(string key, int which)
    {
        // An empty key or a key with no stored state reads as closed. which values 0–2 choose a
        // section, and anything else means receiving limits.
        if (string.IsNullOrEmpty(key) || !crownFolds.TryGetValue(key, out CrownFoldState fold)) return false;
        return which switch
        {
            0 => fold.PricesExpanded,
            1 => fold.PriceRegulationExpanded,
            2 => fold.StockManagementExpanded,
            _ => fold.ReceivingLimitsExpanded,
        };
    }

    void CrownFoldToggle(string key, int which)
    {
        if (string.IsNullOrEmpty(key)) return;
        // When the key has no entry, fold starts from its default value, and only the chosen
        // section is flipped.
        crownFolds.TryGetValue(key, out CrownFoldState fold);
        switch (which)
        {
            case 0: fold.PricesExpanded = !fold.PricesExpanded; break;
            case 1: fold.PriceRegulationExpanded = !fold.PriceRegulationExpanded; break;
            case 2: fold.StockManagementExpanded = !fold.StockManagementExpanded; break;
            default: fold.ReceivingLimitsExpanded = !fold.ReceivingLimitsExpanded; break;
        }
        // The state is stored back only while fold.Any holds. Otherwise the key is removed from
        // crownFolds.
        if (fold.Any) crownFolds[key] = fold;
        else crownFolds.Remove(key);
        LHCore.Ui.Sfx.Toggle();
        poke.Fire();
    }

    void CrownHot(string id, bool on)
    {
        // Turning a highlight on bumps the tick, which cancels any pending clear. Redrawing is
        // skipped if the same id is already hot.
        if (on)
        {
            crownHotTick++;
            if (crownHot == id) return;
            crownHot = id;
            hotPoke.Fire();
            return;
        }
        // Turning off is delayed by 40. The callback clears only if no later CrownHot call changed
        // the tick and the same id is still hot. For example, off at tick 5 then on again within
        // 40 makes the tick 6, so the pending clear does nothing.
        int tick = ++crownHotTick;
        capi.Event.RegisterCallback(_ =>
        {
            if (tick != crownHotTick || crownHot != id) return;
            crownHot = null;
            hotPoke.Fire();
        }, 40);
    }
}
