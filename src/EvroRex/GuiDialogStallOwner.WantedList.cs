/*
 * Builds and saves the owner's side of a stall: the wanted-list tab, the item search that adds to
 * it, and the price and config save for the stock rows. OrdersView rebuilds every row on each
 * redraw from two lists kept index for index: draft holds each order's item and Worn flag, and
 * orderRows holds its text as typed. Edits go through SoonSaveOrders, which waits for a quiet
 * stretch. SaveOrders then parses the text into a packet, sends it to the block entity and redraws
 * through poke. ShowTab and AutoSave push any pending valid edits before the view changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Rendering.Text;
using OpenTK.Mathematics;
using Newtonsoft.Json;
using LHCore.Ui;

namespace EvroRex;

public partial class GuiDialogStallOwner : LhBlockDialog
{
    private Widget OrdersView()
    {
        // Crown stalls get a separate view, so everything below only builds a player stall's list.
        if (be.Crown) return CrownOrdersView();
        List<Widget> rows = new List<Widget>
        {
            W.Row(8,
                W.Box(44, 16, null),
                W.Box(166, 16, W.Caps(Lang.Get("evrorex:order-col-goods"))),
                W.Box(110, 16, W.Caps(Lang.Get("evrorex:order-col-price"))),
                W.Box(56, 16, W.Caps(Lang.Get("evrorex:order-col-lot"))),
                W.Box(80, 16, W.Caps(Lang.Get("evrorex:order-col-want"))),
                W.Box(70, 16, W.Tip(W.Caps(Lang.Get("evrorex:order-col-day")), Lang.Get("evrorex:order-day-hint"))),
                W.Box(130, 16, W.Caps(Lang.Get("evrorex:order-col-got"))))
        };
        // Row p reads draft[p] and orderRows[p] together. OrdersValid refuses to save if the two
        // lists ever differ in length.
        for (int p = 0; p < draft.Count; p++)
        {
            // The for variable is shared by every pass, so the closures below capture this copy;
            // capturing p would make every row act on the last index.
            int k = p;
            BuyOrder o = draft[p];
            CollectibleObject item = Resolve(o);
            // An item code that no longer resolves gives no stack, so the row shows "?" and the
            // raw code as its name.
            ItemStack stack = item == null ? null : new ItemStack(item, 1);
            string name = stack?.GetName() ?? o.Code;
            // The worn toggle only appears for items with durability. It flips the draft entry
            // directly, and SoonSaveOrders sends it.
            Widget worn = !BEStall.HasDurability(item) ? null : Clickable(
                W.Box(166, 18, W.Txt(Lang.Get(o.Worn ? "evrorex:order-worn-on" : "evrorex:order-worn-off"), T.OneLine(T.Caption(13, o.Worn ? Pal.Brass : Pal.Muted)))),
                166, 18,
                () => { o.Worn = !o.Worn; Sfx.Toggle(); SoonSaveOrders(); poke.Fire(); },
                Lang.Get("evrorex:order-worn-hint"));
            // What the live order can still take: short of funds first, else today's count against the day cap.
            Widget status = null;
            // The live be.Orders entry is used only when it sits at the same index with the same
            // code, because the draft may be ahead of what the server holds. For example, afford 3
            // against want 10 shows a red 3/10 shortage caption.
            if (!be.Crown && k < be.Orders.Count && be.Orders[k].Code == o.Code && be.Orders[k].Want > 0 && be.Orders[k].Price > 0)
            {
                int afford = Math.Min(be.OrderAfford(be.Orders[k]), be.Orders[k].Want);
                if (afford < be.Orders[k].Want)
                    status = W.Box(166, 16, W.Txt(Lang.Get("evrorex:fund-row-short", afford, be.Orders[k].Want), T.OneLine(T.Caption(13, Pal.Danger))));
            }
            // The day-cap line is shown only when no shortage line is; a DayMax of 0 means no cap
            // and shows nothing.
            if (status == null && k < be.Orders.Count && be.Orders[k].Code == o.Code && be.Orders[k].DayMax > 0)
            {
                BuyOrder live = be.Orders[k];
                // The whole calendar day plus one: TotalDays 4.7 gives 5. DayGot counts only when
                // the live order's Day matches, so a count from an earlier day shows as 0.
                int today = (int)capi.World.Calendar.TotalDays + 1;
                int gotToday = live.Day == today ? live.DayGot : 0;
                status = W.Box(166, 16, W.Txt(Lang.Get("evrorex:order-day-today", gotToday, live.DayMax), T.OneLine(T.Caption(13, gotToday >= live.DayMax ? Pal.Danger : Pal.Muted))));
            }
            // Field keys are built from the row index, so they shift meaning when a row is
            // removed.
            rows.Add(W.Row(8,
                new Surface(Looks.Slot, W.Mid(stack != null ? new ItemStackDisplay(stack, 32, 32, 48, true, null) : W.Txt("?", T.Caption(14))), 44, 44, 0, null, null),
                W.Box(166, null, W.Col(2, W.Tip(W.Box(166, null, W.Txt(name, T.OneLine(T.Body(15)))), name), status, worn)),
                Field("op" + p, orderRows[p].Price, 110, v => { orderRows[k].Price = v; SoonSaveOrders(); }, 24),
                Field("ol" + p, orderRows[p].Lot, 56, v => { orderRows[k].Lot = v.Trim(); SoonSaveOrders(); }, 5),
                Field("ow" + p, orderRows[p].Want, 80, v => { orderRows[k].Want = v.Trim(); SoonSaveOrders(); }, 6),
                Field("od" + p, orderRows[p].Day, 70, v => { orderRows[k].Day = v.Trim(); SoonSaveOrders(); }, 6),
                W.Box(130, null, o.Got > 0
                    ? new Plate(Lang.Get("evrorex:order-take", o.Got), () => { be.Send(BEStall.PktTakeOrder, BitConverter.GetBytes(be.Orders.FindIndex(x => x.Code == o.Code))); Sfx.Press(); }, true, null, null, 130, 30, 14, false, null, false, null)
                    : W.Txt("—", T.Caption(13))),
                new Plate("✕", () =>
                {
                    // Text row and draft entry are removed at the same index to keep the lists
                    // aligned. Bumping gen and emptying ctls makes the next build start fresh for
                    // the renumbered rows.
                    DropOrderRow(k);
                    draft.RemoveAt(k);
                    gen++;
                    ctls.Clear();
                    // A removal that leaves a valid list is sent at once, without waiting, and
                    // SaveOrders redraws by itself. Otherwise the view only redraws so the error
                    // note shows.
                    if (OrdersValid()) { SaveOrders(); return; }
                    poke.Fire();
                }, true, null, Lang.Get("evrorex:order-remove"), 30, 30, 15, false, null, true, null)));
        }
        if (draft.Count == 0)
            rows.Add(new SizedBox(770, null, W.Txt(Lang.Get("evrorex:order-none"), T.Italic(15)), null));

        bool valid = OrdersValid();
        bool dirty = OrdersDirty;
        // An invalid list overrides the pending-save note, so the owner sees the error first.
        string note = !valid ? Lang.Get("evrorex:stall-fixerrors") : dirty ? Lang.Get("evrorex:orders-saving") : Lang.Get("evrorex:orders-autosave");
        Widget head = W.Row(10,
            W.Caps(Lang.Get("evrorex:order-list")),
            Info(Lang.Get("evrorex:order-help")),
            W.Box(546, null, W.Txt(note, T.Right(T.Caption(13, !valid ? Pal.Danger : Pal.Muted)))));

        // The search only reruns when the settled query changes; hits are capped.
        List<Widget> tiles = new List<Widget>();
        // foundQ remembers the last query searched, so redraws reuse foundHits until the settled
        // query changes. A query under two characters clears the hits and shows no tiles.
        string q = (searchQ ?? "").Trim().ToLowerInvariant();
        if (q != foundQ)
        {
            foundQ = q;
            foundHits.Clear();
            if (q.Length >= 2)
            {
                foreach (var (hitItem, hitLabel, hitText) in AllNames(capi))
                {
                    // Ordinal match of the lower-cased query, keeping the first 45 hits in the
                    // order AllNames yields them.
                    if (!hitText.Contains(q, StringComparison.Ordinal)) continue;
                    foundHits.Add((hitItem, hitLabel, new ItemStack(hitItem, 1)));
                    if (foundHits.Count >= 45) break;
                }
            }
        }
        if (q.Length >= 2)
        {
            foreach (var (hit, label, hitStack) in foundHits)
            {
                // Whether the item is already listed is fixed when the tile is built. Clicking
                // such a tile, or any tile once 16 orders exist, only plays the deny sound.
                bool have = draft.Exists(x => x.Code == hit.Code.ToString());
                tiles.Add(Clickable(new Surface(have ? Looks.Selected : Looks.Slot, W.Mid(new ItemStackDisplay(hitStack, 32, 32, 48, true, null)), 44, 44, 0, null, null), 44, 44, () =>
                {
                    if (have || draft.Count >= 16) { Sfx.Deny(); return; }
                    // A new order starts at price 1 and wants 64. Its text row is appended right
                    // after, keeping draft and orderRows the same length.
                    draft.Add(new BuyOrder { Code = hit.Code.ToString(), Block = hit is Vintagestory.API.Common.Block, Price = 1, Want = 64 });
                    AddOrderRow();
                    Remember(draft[draft.Count - 1]);
                    Sfx.Press();
                    SoonSaveOrders();
                    poke.Fire();
                }, label));
            }
        }
        // Tiles wrap sixteen to a row: 45 hits give rows of 16, 16 and 13. Three rows go in a
        // 104-high scroll well, while two or fewer are laid out plainly.
        int perRow = 16;
        List<Widget> tileRows = new List<Widget>();
        for (int s = 0; s < tiles.Count; s += perRow)
            tileRows.Add(W.Row(4, tiles.GetRange(s, Math.Min(perRow, tiles.Count - s)).ToArray()));

        // Type-ahead: a keystroke waits out a short quiet stretch before the results redraw.
        Widget addRow = W.Row(10,
            W.Box(110, 30, W.Row(8, W.Caps(Lang.Get("evrorex:orders-add")), Info(Lang.Get("evrorex:order-find-hint") + "\n" + Lang.Get("evrorex:order-find-add")))),
            new SizedBox(666, null, new TextField(Ctl("search", search), null, null, null, t =>
            {
                search = t ?? "";
                // Each keystroke bumps searchGen. A callback acts only if no later keystroke came
                // within 250 ms and the text differs from the settled query, so typing "ir" then
                // "iro" quickly runs one search, for "iro".
                int my = ++searchGen;
                capi.Event.RegisterCallback(_ =>
                {
                    if (my != searchGen || searchQ == search) return;
                    searchQ = search;
                    poke.Fire();
                }, 250);
            }, null), new ValueKey<string>("search")));
        Widget found = q.Length < 2 ? null
            : tiles.Count == 0 ? W.Txt(Lang.Get("evrorex:order-find-none"), T.Italic(14))
            : tileRows.Count <= 2 ? W.Col(4, tileRows.ToArray())
            : new ScrollWell(W.Col(4, tileRows.ToArray()), FullW, 104, null, null);
        return W.Col(10, addRow, found, W.Rule(FullW), head, new ScrollWell(W.Pad(4, W.Col(6, rows.ToArray())), FullW, 300, null, null));
    }

    /// <summary>Saves the wanted list shortly after the last edit, if it is still open, edited and valid.</summary>
    private void SoonSaveOrders()
    {
        // The save is delayed 800 ms; a later edit bumps saveGen and silences this callback. A
        // closed dialog sends nothing, and an invalid or unchanged list only redraws so the note
        // updates.
        NoteOrders();
        int my = ++saveGen;
        capi.Event.RegisterCallback(_ =>
        {
            if (my != saveGen || !IsOpened()) return;
            if (OrdersDirty && OrdersValid()) { SaveOrders(); return; }
            poke.Fire();
        }, 800);
    }

    /// <summary>Sends the wanted list to the stall.</summary>
    private void SaveOrders()
    {
        // A Crown list is sent only by a Crown admin; anyone else's call returns silently.
        if (be.Crown && !BlockStall.IsCrownAdmin(capi.World.Player)) return;
        StallOrdersPacket packet = new StallOrdersPacket();
        for (int i = 0; i < draft.Count; i++)
        {
            // Failed int.TryParse calls leave 0, so an empty Day sends a DayMax of 0. SaveOrders
            // does not validate by itself and relies on callers that check OrdersValid.
            StallPrice.TryParse(orderRows[i].Price, out int p);
            int.TryParse(orderRows[i].Want, out int w);
            int.TryParse(orderRows[i].Lot, out int lot);
            int.TryParse(orderRows[i].Day, out int day);
            StallPrice.TryParse(orderRows[i].Base, out int b);
            StallPrice.TryParse(orderRows[i].Min, out int mn);
            StallPrice.TryParse(orderRows[i].Step, out int stp);
            int.TryParse(orderRows[i].Every, out int ev);
            int.TryParse(orderRows[i].Calm, out int claim);
            int.TryParse(orderRows[i].Aim, out int target);
            int.TryParse(orderRows[i].Max, out int ceiling);
            int.TryParse(orderRows[i].Resume, out int pause);
            int.TryParse(orderRows[i].Decay, out int dp);
            int.TryParse(orderRows[i].DecayEvery, out int dev);
            // A Crown order is priced at its Base.
            int priced = be.Crown ? b : p;
            // Lot is raised to at least 1 and DayMax to at least 0 before sending.
            packet.Orders.Add(new BuyOrder { Code = draft[i].Code, Block = draft[i].Block, Price = priced, Want = w, Worn = draft[i].Worn, Lot = Math.Max(1, lot), DayMax = Math.Max(0, day), Base = b, Min = mn, Step = stp, StepEvery = ev, Calm = claim, Target = target, Max = ceiling, Resume = pause, Decay = dp, DecayEvery = dev });
        }
        be.Send(BEStall.PktOrders, packet);
        Sfx.Write();
        // The state just sent becomes the baseline that later edits are compared against.
        ordersSaved = OrdersState();
        poke.Fire();
    }

    /// <summary>
    /// Checks the stock rows. priceText, lotText, limText and limDaysText are read at the same
    /// index, and any bad row fails the whole set.
    /// </summary>
    private bool Valid()
    {
        for (int i = 0; i < priceText.Length; i++)
        {
            if (!StallPrice.TryParse(priceText[i], out _)) return false;
            if (!int.TryParse(lotText[i], out int l) || l < 1) return false;
            if (!LimOk(limText[i]) || !LimDaysOk(limDaysText[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Each pending set is sent only if it is both changed and valid. Invalid edits stay unsent
    /// until corrected.
    /// </summary>
    private void AutoSave()
    {
        if (Dirty && Valid()) Save();
        if (OrdersDirty && OrdersValid()) SaveOrders();
    }

    private bool OrdersValid()
    {
        // A length mismatch between draft and orderRows means the text rows can't be paired with
        // the orders, so nothing may be sent.
        if (draft.Count != orderRows.Count) return false;
        for (int i = 0; i < draft.Count; i++)
        {
            OrderText r = orderRows[i];
            // Want must be 0 or more and Lot from 1 to 10000. An empty Day passes and means no
            // cap; otherwise Day must be a non-negative number.
            if (!StallPrice.TryParse(r.Price, out _) || !int.TryParse(r.Want, out int want) || want < 0
                || !int.TryParse(r.Lot, out int lot) || lot < 1 || lot > 10000
                || r.Day.Length > 0 && (!int.TryParse(r.Day, out int day) || day < 0)) return false;
            if (!MoneyOk(r.Base) || !MoneyOk(r.Min) || !MoneyOk(r.Step)) return false;
            if (!CountOk(r.Every) || !CountOk(r.Calm) || !CountOk(r.Aim) || !CountOk(r.Max) || !CountOk(r.Resume) || !CountOk(r.Decay) || !CountOk(r.DecayEvery)) return false;
            if (be.Crown)
            {
                StallPrice.TryParse(r.Base, out int b);
                StallPrice.TryParse(r.Min, out int mn);
                StallPrice.TryParse(r.Step, out int stp);
                int.TryParse(r.Every, out int ev);
                int.TryParse(r.Calm, out int calm);
                int.TryParse(r.Aim, out int target);
                int.TryParse(r.Max, out int ceiling);
                int.TryParse(r.Resume, out int pause);
                int.TryParse(r.Decay, out int dp);
                int.TryParse(r.DecayEvery, out int dev);
                // The Crown checks build a trial order priced at its Base, matching what
                // SaveOrders would send. Any non-null result from CrownBuy.Validate rejects the
                // list.
                if (CrownBuy.Validate(new BuyOrder { Price = b, Base = b, Min = mn, Step = stp, StepEvery = ev, Calm = calm, Target = target, Max = ceiling, Resume = pause, Decay = dp, DecayEvery = dev }) != null) return false;
            }
        }
        return true;
    }

    private void Save()
    {
        // An invalid set plays the deny sound and sends nothing.
        if (!Valid()) { Sfx.Deny(); return; }
        int n = priceText.Length;
        // The packet arrays are sized to the stock row count. The shop name is passed through
        // CleanShopName before sending.
        StallConfigPacket packet = new StallConfigPacket { Price = new int[n], Lot = new int[n], Limit = new int[n], LimitDays = new int[n], Decor = decor, Name = BEStall.CleanShopName(shopName) };
        for (int i = 0; i < n; i++)
        {
            StallPrice.TryParse(priceText[i], out packet.Price[i]);
            int.TryParse(lotText[i], out packet.Lot[i]);
            packet.Limit[i] = LimOf(limText[i]);
            int.TryParse(limDaysText[i], out packet.LimitDays[i]);
        }
        be.Send(BEStall.PktConfig, packet);
        Sfx.Write();
        saved = State();
        poke.Fire();
    }

    /// <summary>
    /// Static, so one cache is shared by every open stall dialog.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<StallSale>> salesCache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<StallSale>>();
    /// <summary>
    /// CoinK, CoinU and CoinHex are read together by index.
    /// </summary>
    private static readonly int[] CoinK = { 10000, 100, 10, 1 };
    private static readonly string[] CoinU = { "d", "t", "g", "s" };
    private static readonly string[] CoinHex = { "d8b04a", "cfcfc8", "b9a27a", "c27a46" };
    private static readonly StallRight[] RightOrder = { StallRight.Goods, StallRight.Prices, StallRight.Cash, StallRight.Orders, StallRight.Build, StallRight.Keeper, StallRight.Charter };
    private void SetPart(string v) => partName = v;
    /// <summary>
    /// Pending edits are saved before the tab changes. A tab number other than 1 to 4 clears every
    /// flag, and the keeper view is always closed.
    /// </summary>
    private void ShowTab(int t)
    {
        AutoSave();
        stockTab = t == 1; ordersTab = t == 2; bookTab = t == 3; structTab = t == 4; keeperTab = false;
        Sfx.Toggle(); poke.Fire();
    }

    /// <summary>A fixed-width one-line label; an empty text leaves a one-pixel spacer.</summary>
    internal static Widget LabelCell(float w, string txt, TextStyle st) => string.IsNullOrEmpty(txt)
        ? LHCore.Ui.W.Box(w, 1, null)
        : LHCore.Ui.W.Box(w, null, LHCore.Ui.W.Txt(txt, LHCore.Ui.T.OneLine(st)));
    /// <summary>A field's caption above its box, with its hint behind an info mark.</summary>
    internal static Widget Captioned(string cap, string hint, float w, Widget box) => LHCore.Ui.W.Col(2, LHCore.Ui.W.Row(4, new SizedBox(w - 28, null, LHCore.Ui.W.Txt(cap, LHCore.Ui.T.Caption(12, LHCore.Ui.Pal.Muted)), null), Info(hint)), box);

    /// <summary>
    /// Holds an order's fields as typed, one per draft entry. Lot starts at "1" so a fresh row
    /// passes the lot check.
    /// </summary>
    private sealed class OrderText
    {
        public string Price = "";
        public string Want = "";
        public string Lot = "1";
        public string Day = "";
        public string Base = "";
        public string Min = "";
        public string Step = "";
        public string Every = "";
        public string Calm = "";
        public string Aim = "";
        public string Max = "";
        public string Resume = "";
        public string Decay = "";
        public string DecayEvery = "";
        public string Cut = "";
    }

    private struct CrownFoldState
    {
        public bool PricesExpanded;
        public bool PriceRegulationExpanded;
        public bool StockManagementExpanded;
        public bool ReceivingLimitsExpanded;
        /// <summary>
        /// True when at least one section is expanded.
        /// </summary>
        public bool Any => PricesExpanded || PriceRegulationExpanded || StockManagementExpanded || ReceivingLimitsExpanded;
    }
}
