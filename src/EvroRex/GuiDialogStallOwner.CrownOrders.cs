/*
 * Builds the crown buy-order panel of the stall owner dialog: a card per order, plus, for admins,
 * an item search that adds new orders. CrownOrdersView walks `draft` and `orderRows` together by
 * index. For each order it builds a preview `BuyOrder`: saved fields come from the draft, and for
 * admins any values typed into the row override them. The card shows a header plate and four
 * foldable sections made with CrownFold and CrownFoldHead. CrownAdd keeps `foundQ`/`foundHits` as
 * a cache of the last scanned query and appends orders to `draft`. Every change to the orders
 * calls SoonSaveOrders and then `poke.Fire()` so the whole view is rebuilt with fresh indices.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using LHCore.Ui;
using static LHCore.Ui.W;
using static LHCore.Ui.T;
using static LHCore.Ui.Pal;
using Gui.Widgets.Framework;
using Gui.Widgets.Basic;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Inventory;
using Gui.Widgets.Input;    // TextField / GestureDetector / MouseRegion / IgnorePointer

namespace EvroRex;

public partial class GuiDialogStallOwner : LhBlockDialog
{
    /// <summary>
    /// Builds a 26-pixel header bar. The visible face sits under IgnorePointer, so clicks fall
    /// through to the GestureDetector stacked over the same box. The MouseRegion's enter and exit
    /// callbacks report hover through CrownHot, which raises the fill alpha from 0.35 to 0.62.
    /// </summary>
    private Widget CrownFoldHead(
        string id,
        string title,
        float width,
        bool open,
        Action tap)
    {
        // Hover is a single id string compared for equality, so at most one header is drawn hot at
        // a time.
        bool hot = crownHot == id;
        Look look = new Look {
            Fill = Pal.A(Pal.BrassDeep, hot ? 0.62f : 0.35f), Radius = 3.0f
        };
        Widget face = new Surface(
            look,
            new Stack(new Widget[] {
                new SizedBox(
                    width,
                    26f,
                    null),
                new Positioned(
                    8,
                    (float?)4,
                    null,
                    null,
                    null,
                    null,
                    new SizedBox(Math.Max(1f, width - 36f), null, Txt(
                        title,
                        OneLine(Strong(14f, Pal.Brass)))),
                    null),
                new Positioned(
                    null,
                    (float?)4,
                    8,
                    null,
                    null,
                    null,
                    Txt(open ? "v" : ">", Strong(14f, Pal.Brass)),
                    null)
            }),
            width,
            26f,
            0f,
            null,
            null);
        return new MouseRegion(new Stack(new Widget[] {
            new IgnorePointer(true, face),
            new GestureDetector(
                new SizedBox(
                    width,
                    26f,
                    new Container(
                        new BoxStyle {
                            Color = Pal.A(Pal.Ink, 0.004f)
                        },
                        null)),
                _ => tap())
        }), _ => CrownHot(id, true), _ => CrownHot(id, false), null, MouseCursor.LinkSelect, null);
    }

    /// <summary>
    /// Returns the header alone when the section is closed, or the header with the body 4 pixels
    /// below it. The `body` delegate runs only for open sections, so closed sections build none of
    /// their fields.
    /// </summary>
    private Widget CrownFold(
        string key,
        int which,
        string title,
        float width,
        Func<Widget> body)
    {
        bool on = CrownFoldOpen(key, which);
        // The id joins key and section index, so key "abc" and section 2 give "abc:2". Each
        // section of each order therefore has its own hover state.
        string id = key + ":" + which;
        // Only the header is wrapped in Live on `hotPoke`, so hover changes rebuild the header
        // without touching the body. The `on` flag it uses is captured when this method runs.
        Widget part = new Live(
            () => CrownFoldHead(id, title, width, on, () => CrownFoldToggle(key, which)),
            0,
            hotPoke,
            null);
        if (!on) {
            return part;
        }
        return Col(
            4f,
            part,
            body());
    }

    private Widget CrownOrdersView()
    {
        bool admin = BlockStall.IsCrownAdmin(capi.World.Player);
        // Truncates the calendar and adds one, so a TotalDays of 4.7 gives day 5. This day number
        // is compared with `o.Day` to decide whether the day counters belong to today.
        int day = (int)capi.World.Calendar.TotalDays + 1;
        var cards = new List<Widget>(orderRows.Count);
        // The loop is bounded by both lists, so if their lengths ever differ it never indexes past
        // the shorter one.
        for (int at = 0; at < draft.Count && at < orderRows.Count; at++)
        {
            // A fresh `k` per iteration gives every button and field closure its own index, rather
            // than the shared loop variable.
            int k = at;
            var o = draft[k];
            // On a cache miss, Remember fills the caches and the lookup is retried. If it still
            // misses, `shown` stays null and the icon slot shows "?". A null code is looked up as
            // "".
            if (!orderShown.TryGetValue(o.Code ?? "", out var shown))
            {
                Remember(o);
                orderShown.TryGetValue(o.Code ?? "", out shown);
            }
            // Falls back to the raw code when no display name is cached.
            string name = orderNames.TryGetValue(o.Code ?? "", out var n) ? n : o.Code;
            CollectibleObject item = shown?.Collectible;
            // A Base below zero means no base was set, so the preview uses the current price
            // instead. Lot is clamped to at least 1.
            var view = new BuyOrder
            {
                Price = o.Price, Stock = o.Stock, Halted = o.Halted, Want = Num(orderRows[k].Want),
                Lot = Math.Max(1, Num(orderRows[k].Lot)), DayMax = Num(orderRows[k].Day),
                Day = o.Day, DayGot = o.DayGot, Base = o.Base < 0 ? o.Price : o.Base, Min = o.Min,
                Step = o.Step, StepEvery = o.StepEvery, Calm = o.Calm, Target = o.Target,
                Max = o.Max, Resume = o.Resume, Decay = o.Decay, DecayEvery = o.DecayEvery
            };
            // For admins, Base, Min and Step replace the saved value only when StallPrice parses
            // the text, so an invalid entry previews the old value. The remaining fields take
            // whatever Num returns.
            if (admin)
            {
                if (StallPrice.TryParse(orderRows[k].Base, out int b))
                    view.Base = b;
                if (StallPrice.TryParse(orderRows[k].Min, out int mn))
                    view.Min = mn;
                if (StallPrice.TryParse(orderRows[k].Step, out int st))
                    view.Step = st;
                view.StepEvery = Num(orderRows[k].Every);
                view.Calm = Num(orderRows[k].Calm);
                view.Target = Num(orderRows[k].Aim);
                view.Max = Num(orderRows[k].Max);
                view.Resume = Num(orderRows[k].Resume);
                view.Decay = Num(orderRows[k].Decay);
                view.DecayEvery = Num(orderRows[k].DecayEvery);
            }
            // The goal is what CrownBuy.Goal computes while the order is active; otherwise it is
            // simply the current price.
            int goal = CrownBuy.Active(view) ? CrownBuy.Goal(view) : view.Price;
            string sub = Vintagestory.API.Config.Lang.Get("evrorex:crown-order-line",
                Vintagestory.API.Config.Lang.Get(CrownBuy.StateKey(view, day)),
                Vintagestory.API.Config.Lang.Get(CrownBuy.PhaseKey(view)),
                SyriLor.Format(view.Price),
                SyriLor.Format(goal),
                view.Stock);
            const float span = 730f;
            float w2 = Split(span, 2);
            float w4 = Split(span, 4);
            // An order with an empty code is keyed by "#" plus its position, so its fold state
            // follows the position rather than an item.
            string foldKey = string.IsNullOrEmpty(o.Code) ? "#" + k : o.Code;
            bool openWant = Num(orderRows[k].Want) > 0;
            // Units received count only when the stored day equals today: with `view.Day` 4 and
            // `day` 5 this shows 0.
            int gotToday = view.Day == day ? view.DayGot : 0;
            // Admins edit the normal and start prices in a pair of fields bounded by
            // StallRules.MinPrice and MaxPrice. Other players see a read-only line that refreshes
            // on `hotPoke`.
            Widget secPrice = CrownFold(foldKey, 0, Vintagestory.API.Config.Lang.Get("evrorex:crown-g-price"), span, () => Wrap(8f,
                admin ? Int2(Vintagestory.API.Config.Lang.Get("evrorex:order-normal"), orderRows[k].Base, Vintagestory.API.Config.Lang.Get("evrorex:order-start"), w2, false, Prom(k, 0), Prom(k, 4), Manual(k), poke, StallRules.MinPrice, (long)StallRules.MaxPrice) : (Widget)new Live(() => Txt(Vintagestory.API.Config.Lang.Get("evrorex:crown-row-normal", SyriLor.Format(view.Base))), 12, hotPoke),
                Caps(Vintagestory.API.Config.Lang.Get("evrorex:order-now")),
                Txt(SyriLor.Format(view.Price), Strong(15f, Brass)),
                Info(
                    Vintagestory.API.Config.Lang.Get("evrorex:order-price-help")),
                admin ? BaseQuote(k, w2, true) : null));
            // Admins get five rows of band fields. Others get read-only summaries, where the step
            // sentence appears only when StepEvery is above 0 and the decay clause only when
            // DecayEvery is above 0; otherwise crown-band-h is shown.
            Widget secBand = CrownFold(foldKey, 1, Vintagestory.API.Config.Lang.Get("evrorex:crown-g-band"), span, () => admin
                ? Wrap(8f,
                    Caps(Vintagestory.API.Config.Lang.Get("evrorex:order-range")),
                    Int2(Vintagestory.API.Config.Lang.Get("evrorex:order-floor"), orderRows[k].Min, Vintagestory.API.Config.Lang.Get("evrorex:order-to"), w2, false, Prom(k, 1), Prom(k, 5), Manual(k), poke, StallRules.MinPrice, (long)StallRules.MaxPrice),
                    Int3(Vintagestory.API.Config.Lang.Get("evrorex:order-budge"), orderRows[k].Step, Vintagestory.API.Config.Lang.Get("evrorex:order-covers"), orderRows[k].Every, Vintagestory.API.Config.Lang.Get("evrorex:order-aka-stock"), w4, poke),
                    Int2(Vintagestory.API.Config.Lang.Get("evrorex:order-keep-under"), orderRows[k].Calm, Vintagestory.API.Config.Lang.Get("evrorex:order-aim-at"), w2, false, Prom(k, 2), Prom(k, 6), Manual(k), poke),
                    Int2(Vintagestory.API.Config.Lang.Get("evrorex:order-top-at"), orderRows[k].Max, Vintagestory.API.Config.Lang.Get("evrorex:order-back-to"), w2, false, Prom(k, 3), Prom(k, 7), Manual(k), poke),
                    Int3(Vintagestory.API.Config.Lang.Get("evrorex:order-busy-every"), orderRows[k].DecayEvery, Vintagestory.API.Config.Lang.Get("evrorex:order-easy"), orderRows[k].Decay, Vintagestory.API.Config.Lang.Get("evrorex:order-stock"), w4, poke))
                : (Widget)Col(4f,
                    new Live(() => Txt(Vintagestory.API.Config.Lang.Get("evrorex:crown-band-r", view.Min, view.Max)), 12, hotPoke),
                    new Live(() => Txt(Vintagestory.API.Config.Lang.Get("evrorex:crown-band-c", view.Calm, view.Target, view.Resume)), 12, hotPoke),
                    new Live(() => Txt(view.StepEvery > 0 ? Vintagestory.API.Config.Lang.Get("evrorex:crown-band-b", Sgn(view.Step), SyriLor.Format(Math.Abs(view.Step)), view.StepEvery, view.DecayEvery > 0 ? Vintagestory.API.Config.Lang.Get("evrorex:crown-band-d", SyriLor.Format(view.Decay), view.DecayEvery) : "") : Vintagestory.API.Config.Lang.Get("evrorex:crown-band-h")), 12, hotPoke),
                Info(
                    Vintagestory.API.Config.Lang.Get("evrorex:order-band-help"))));
            // The restock target and daily limit are bounded from 0 to int.MaxValue. The caption
            // shows LHConfig.Game.OrderSaleScale for the current price.
            Widget secStock = CrownFold(foldKey, 2, Vintagestory.API.Config.Lang.Get("evrorex:crown-g-stock"), span, () => Wrap(8f,
                Int2(Vintagestory.API.Config.Lang.Get("evrorex:order-restock-to"), orderRows[k].Want, Vintagestory.API.Config.Lang.Get("evrorex:order-in-lots"), w2, false, Prom(k, 4), Prom(k, 8), Manual(k), poke, 0L, int.MaxValue),
                Int2(Vintagestory.API.Config.Lang.Get("evrorex:order-lot-limit"), orderRows[k].Lot, Vintagestory.API.Config.Lang.Get("evrorex:order-sold-at"), w2, false, Prom(k, 5), Prom(k, 9), Manual(k), poke),
                Int2(Vintagestory.API.Config.Lang.Get("evrorex:order-limit-day"), orderRows[k].Day, Vintagestory.API.Config.Lang.Get("evrorex:order-covers"), w2, false, Prom(k, 6), Prom(k, 10), Manual(k), poke, 0L, int.MaxValue),
                Txt(Vintagestory.API.Config.Lang.Get("evrorex:crown-row-want", view.Want, LHConfig.Game.OrderSaleScale(view.Price)), Caption(13f, Muted)),
                new Live(() => Txt(Vintagestory.API.Config.Lang.Get("evrorex:crown-row-today", gotToday, view.DayMax)), 12, hotPoke),
                Info(
                    Vintagestory.API.Config.Lang.Get("evrorex:order-stock-help"))));
            Widget secTake = CrownFold(foldKey, 3, Vintagestory.API.Config.Lang.Get("evrorex:crown-g-take"), span, () => Col(8f,
                Txt(
                    Vintagestory.API.Config.Lang.Get("evrorex:items-will-sell", SyriLor.Format(view.Price)),
                    Caption(13f, Muted)),
                Txt(
                    Vintagestory.API.Config.Lang.Get("evrorex:order-only-main"),
                    Italic(15f, Muted))));
            // Shown only to admins, and only for items where BEStall.HasDurability is true.
            // Clicking flips `Worn` directly on the draft entry, sets `orderWear` to -1,
            // schedules a save and fires `poke`, so the rebuilt card shows the new flag.
            Widget wornBtn = admin && BEStall.HasDurability(item)
                ? new Plate(Vintagestory.API.Config.Lang.Get(o.Worn ? "evrorex:order-worn-on" : "evrorex:order-worn-off"), () => {
                    o.Worn = !o.Worn;
                    orderWear = -1f;
                    Sfx.Press();
                    SoonSaveOrders();
                    poke.Fire();
                }, true, null, null, 160f, 30f, 14f, false, null, !o.Worn)
                : null;
            // RemoveAt and RemoveOrderRow use the same index, keeping `draft` and `orderRows`
            // aligned. `poke.Fire()` then rebuilds every card, so closures holding now-shifted
            // indices are replaced.
            Widget remove = admin
                ? new Plate("✕",
                    () => {
                        draft.RemoveAt(k);
                        DropOrderRow(k);
                        Sfx.Press();
                        SoonSaveOrders();
                        poke.Fire();
                    },
                    true,
                    null,
                    Vintagestory.API.Config.Lang.Get("evrorex:order-remove"),
                    36f,
                    30f,
                    15f,
                    false,
                    null,
                    true)
                : null;
            // Reserves width for the buttons: 170 for the worn button (160 plus the 10 row gap)
            // and 46 for remove (36 plus 10). The name box takes what remains of FullW minus 90,
            // but never less than 80.
            float lead = (wornBtn != null ? 170f : 0f) + (remove != null ? 46f : 0f);
            var plate = new List<Widget>();
            plate.Add(new Surface(Looks.Slot, Mid(shown != null
                ? new ItemStackDisplay(shown, new float?(32f), new float?(32f), 48, true)
                : Txt("?", Caption(14f))),
                new float?(44f), new float?(44f), 0f, null));
            plate.Add(Box(
                new float?(Math.Max(80f, FullW - 90f - lead)), null, Col(
                    2f,
                    Txt(name,
                        OneLine(T.Body(16f))),
                    Txt(sub,
                        Caption(13f)))));
            if (wornBtn != null) {
                plate.Add(wornBtn);
            }
            if (remove != null) {
                plate.Add(remove);
            }
            cards.Add(Well(
                Col(
                    8f,
                    Row(10f, plate.ToArray()),
                    secPrice,
                    secBand,
                    secStock,
                    secTake),
                6f,
                new float?(FullW - 8f)));
        }
        // With no orders the list shows a single placeholder line instead of staying blank.
        if (draft.Count == 0) {
            cards.Add(new SizedBox(770f, null, Txt(Vintagestory.API.Config.Lang.Get("evrorex:order-none"), Italic(15f))));
        }
        bool ok = OrdersValid();
        // The status text is chosen in priority order: the view-only label for non-admins, then
        // the error notice while any field is invalid, then "saving" while changes are pending,
        // otherwise "autosave".
        string tag = !admin ? Vintagestory.API.Config.Lang.Get("evrorex:crown-orders-view") : !ok ? Vintagestory.API.Config.Lang.Get("evrorex:stall-fixerrors") : OrdersDirty ? Vintagestory.API.Config.Lang.Get("evrorex:orders-saving") : Vintagestory.API.Config.Lang.Get("evrorex:orders-autosave");
        Widget head = Row(
            10f,
            Caps(Vintagestory.API.Config.Lang.Get("evrorex:order-list")),
            Info(
                Vintagestory.API.Config.Lang.Get(admin ? "evrorex:crown-order-help" : "evrorex:crown-orders-view")),
            Box(
                new float?(FullW - 280f), null, Txt(tag, Right(Caption(13f, !ok ? Danger : Muted)))));
        Widget addRow = admin ? CrownAdd() : null;
        return Col(
            8f,
            addRow,
            head,
            new ScrollWell(Pad(4f, Col(8f, cards.ToArray())),
                FullW,
                360f,
                null,
                new ValueKey<string>("crown-scroll")));
    }

    private Widget CrownAdd()
    {
        var swatches = new List<Widget>();
        // Trimmed and lower-cased, so it matches the lower-cased names supplied by AllNames with
        // an ordinal Contains.
        string q = (searchQ ?? "").Trim().ToLowerInvariant();
        // Items are scanned only when the applied query changes, so later rebuilds reuse
        // `foundHits`. Queries shorter than two characters clear the hits without scanning, and a
        // scan stops at 45 hits.
        if (q != foundQ)
        {
            foundQ = q;
            foundHits.Clear();
            if (q.Length >= 2)
                foreach (var (obj, name, lower) in AllNames(capi))
                {
                    if (!lower.Contains(q, StringComparison.Ordinal))
                        continue;
                    foundHits.Add((obj, name, new ItemStack(obj, 1)));
                    if (foundHits.Count >= 45)
                        break;
                }
        }
        if (q.Length >= 2)
            foreach (var (obj, name, shown) in foundHits)
            {
                var hit = obj;
                // An item already in the draft, matched by code string, gets the Selected look.
                bool have = draft.Exists(x => x.Code == hit.Code.ToString());
                swatches.Add(Clickable(
                    new Surface(have ? Looks.Selected : Looks.Slot, Mid(new ItemStackDisplay(shown, new float?(32f), new float?(32f), 48, true)),
                        new float?(44f), new float?(44f), 0f, null),
                    44f,
                    44f,
                    () =>
                    {
                        // Adding is refused with a deny sound for a duplicate item or once 16
                        // orders exist.
                        if (have || draft.Count >= 16) {
                            Sfx.Deny();
                            return;
                        }
                        // A new order starts at price 1 with a restock target of 64. AddOrderRow
                        // then adds the matching row so the two lists stay aligned, and Remember
                        // caches its icon and name.
                        draft.Add(new BuyOrder { Code = hit.Code.ToString(), Block = hit is Block, Price = 1, Want = 64 });
                        AddOrderRow();
                        Remember(draft[^1]);
                        Sfx.Press();
                        SoonSaveOrders();
                        poke.Fire();
                    }, name));
            }
        // Swatches are split into rows of 16, so 45 hits give rows of 16, 16 and 13.
        int perRow = 16;
        var grid = new List<Widget>();
        for (int at = 0; at < swatches.Count; at += perRow)
            grid.Add(Row(4f, swatches.GetRange(at, Math.Min(perRow, swatches.Count - at)).ToArray()));
        Widget label = Box(110f, 30f,
            Row(8f, Caps(Vintagestory.API.Config.Lang.Get("evrorex:orders-add")),
                Info(Vintagestory.API.Config.Lang.Get("evrorex:order-find-hint"))));
        Widget add = Row(10f, label,
            new SizedBox(new float?(666f), null, new TextField(Ctl("csearch", search), null, null, null, t =>
            {
                search = t ?? "";
                // Each keystroke bumps `searchGen` and schedules a check 250 ms later. Only the
                // callback whose `g` still matches, meaning no key came after it, copies `search`
                // into `searchQ`, and then only if that changes it. `search` holds the live text
                // and `searchQ` the query that drives the scan.
                int g = ++searchGen;
                // Debounced: a burst of typing walks the item names once, not once per key.
                capi.Event.RegisterCallback(_ =>
                {
                    if (g != searchGen || searchQ == search)
                        return;
                    searchQ = search;
                    poke.Fire();
                }, 250);
            }, null), new ValueKey<string>("csearch")));
        // Nothing found says so.
        Widget result = q.Length < 2
            ? null
            : swatches.Count == 0
            ? Txt(Vintagestory.API.Config.Lang.Get("evrorex:order-find-none"), Italic(14f))
            : grid.Count <= 2
            ? Col(4f, grid.ToArray())
            : new ScrollWell(Col(4f, grid.ToArray()), FullW, 104f);
        return Col(6f, add, result);
    }

    /// <summary>Wear bound of a worn-goods order; -1 while unset (the worn toggle resets it).</summary>
    float orderWear = -1f;

    /// <summary>Key of crown figure i of order row k; Manual writes the figure it names.</summary>
    string Prom(int k, int i) => "cq" + i + "-" + k;

    /// <summary>
    /// Writes a typed crown figure of order row k, picked by its Prom key (0 base, 1 floor, 2 calm,
    /// 3 top, 4 restock, 5 lot, 6 day), and queues the save.
    /// </summary>
    Action<string, string> Manual(int k)
    {
        OrderText r = orderRows[k];
        Action<string>[] fig = { v => r.Base = v, v => r.Min = v, v => r.Calm = v, v => r.Max = v, v => r.Want = v, v => r.Lot = v, v => r.Day = v };
        return (key, v) =>
        {
            for (int i = 0; i < fig.Length; i++) if (key == Prom(k, i)) fig[i](v);
            SoonSaveOrders();
        };
    }

    /// <summary>
    /// One crown figure as "caption [field] tail". The field keeps its text under key and writes
    /// through set; a figure outside min..max turns the tail red (keyed by tailKey). Locked shows
    /// the figure as plain text.
    /// </summary>
    Widget Int2(string cap, string text, string tail, float w, bool locked, string key, string tailKey, Action<string, string> set, Poke p, long min = 0, long max = int.MaxValue)
    {
        bool ok = StallPrice.TryParse(text, out int v) && v >= min && v <= max;
        float fw = Math.Min(110f, w / 3f);
        Widget box = locked
            ? Box(fw, 22f, Txt(string.IsNullOrEmpty(text) ? "—" : text, OneLine(T.Body(15f))))
            : Field(key, text, fw, s => { set(key, s.Trim()); p.Fire(); }, 24);
        return Box(w, null, Row(6f, Txt(cap, OneLine(Caption(13f, Muted))), box,
            new SizedBox(null, null, Txt(tail, OneLine(Caption(13f, ok ? Muted : Danger))), new ValueKey<string>(tailKey))));
    }

    /// <summary>Two crown figures in one sentence, "caption a word b tail", shown as read.</summary>
    Widget Int3(string cap, string a, string word, string b, string tail, float w, Poke p)
        => new Live(() => Box(w * 2f, null, Row(6f, Txt(cap, OneLine(Caption(13f, Muted))), Txt(string.IsNullOrEmpty(a) ? "—" : a, OneLine(T.Body(15f))),
            Txt(word, OneLine(Caption(13f, Muted))), Txt(string.IsNullOrEmpty(b) ? "—" : b, OneLine(T.Body(15f))), Txt(tail, OneLine(Caption(13f, Muted))))), 0, p);

    /// <summary>The sign before a price step: "+" for a rise or none, "−" for a fall.</summary>
    static string Sgn(int v) => v < 0 ? "−" : "+";
}
