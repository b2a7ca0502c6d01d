/*
 * Builds the stall owner's panel for the selected slot, the base-price field for buy orders with
 * its market quote, and the crown and charter lines. The slot panel checks the typed text in
 * priceText, lotText, limText and limDaysText, and every edit calls Rebuild so the error and saved
 * markers follow the text. Market quotes are requested in AskMarket, arrive later in OnQuote, and
 * are cached by item code in quoteLine, quotePrice and quoteFar. BaseQuote only reads those
 * caches, and TakeMarket copies a cached price into the field.
 */
using System;
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Typography;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace EvroRex;

public partial class GuiDialogStallOwner : LhBlockDialog
{
    Widget Selected()
    {
        // A sel outside the slot range, including a negative one, shows a placeholder instead of
        // indexing be.Goods.
        if (sel<0 || sel>=be.Places) return W.Txt(Lang.Get("evrorex:stall-sel-none2"), T.Body(15, Pal.Muted)).SizedBox(300, null);
        // The edit lambdas below capture i rather than sel, so they still write to the slot that
        // was shown if sel changes later.
        int i=sel;
        // Liquid slots also count as food, so they use per-serving pricing and skip the lot and
        // limit rows.
        ItemStack it=be.Goods[sel]; bool food=(be.ModuleOf(sel)=="food")||be.IsLiquidPlace(sel), liq=be.IsLiquidPlace(sel);
        bool okP= StallPrice.TryParse(priceText[sel], out int pv);
        // The lot must be from 1 to the item's max stack size. With a max stack of 64, "64" passes
        // while "0" and "65" fail.
        bool okL= int.TryParse(lotText[sel], out int lv) && lv>=1 && lv<=(it?.Collectible?.MaxStackSize??1000);
        bool okLim=LimOk(limText[sel]);
        bool okDays=LimDaysOk(limDaysText[sel]);
        int cap=it!=null?StallGoods.Capacity(it):0;
        // The over-price warning is computed only when price and lot both parse and the price is
        // positive. Otherwise it stays empty and its row is dropped.
        string over= okP && okL && pv > 0 ? be.OverText(sel, pv, lv) : "";
        var row= W.Row(10, new Surface(Looks.Slot, it!=null?W.Mid(new ItemStackDisplay(it, 50, 50, 48)):null, 64, 64),
            W.Col(2, W.Txt(it!=null?it.GetName():Lang.Get("evrorex:stall-place-empty"), T.Body(17, it!=null?Pal.Parchment:Pal.Muted)),
                W.Txt(it!=null&&be.Crown?Lang.Get("evrorex:crown-endless"):it!=null?Lang.Get("evrorex:stall-stock", it.StackSize, cap)+(be.Available(sel)>it.StackSize?" · "+Lang.Get("evrorex:stall-fromstock", be.Available(sel)-it.StackSize):""):Lang.Get(StallGoods.HintKey(be.ModuleOf(sel))), T.Caption(14)))
                .SizedBox(226, null));
        // An empty slot shows only the header row, with no price, limit or take-back controls.
        if (it==null) return W.Col(10, row);
        // Null entries are rows left out by their condition. The saved marker shows only when all
        // four inputs are valid and Dirty is false. The per-piece price uses integer division
        // clamped to at least 1, so price 10 with lot 4 shows 2.
        return W.Col(8, row,
                W.Caps(Lang.Get(liq?"evrorex:stall-col-litre":food?"evrorex:stall-col-serving":"evrorex:stall-col-price")),
                W.Row(6, Pouch(i, okP, pv, 0), Pouch(i, okP, pv, 1), Pouch(i, okP, pv, 2), Pouch(i, okP, pv, 3), Info(Lang.Get("evrorex:stall-ch-about"))),
                food ? null : W.Row(6, W.Txt(Lang.Get("evrorex:stall-inlot"), T.Body(15, Pal.ParchmentDim)), Field("l"+sel, lotText[sel], 48, v=>{lotText[i]=v;Rebuild();}, 4), W.Txt(Lang.Get("evrorex:stall-pcs"), T.Body(15, Pal.ParchmentDim))),
                W.Row(6, W.Txt(!okP?Lang.Get("evrorex:stall-badprice"):pv<=0?Lang.Get("evrorex:stall-notforsale-short"):"= "+SyriLor.Format(pv)+(!food&&okL&&lv>1?" · "+Lang.Get("evrorex:stall-perpiece", SyriLor.Format(Math.Max(1,pv/lv))):""), T.Body(15, !okP?Pal.Danger:Pal.Parchment)), !(okP&&okL&&okLim&&okDays)||Dirty?null:W.Txt(Lang.Get("evrorex:stall-saved-dot"), T.Caption(13, Pal.Good)))
                 .SizedBox(300, null),
                (okL&&okLim&&okDays) ? null : W.Txt(!okL?Lang.Get("evrorex:stall-badlot"):!okLim?Lang.Get("evrorex:stall-badlimit", 100000):Lang.Get("evrorex:stall-badlimitdays", 365), T.Caption(14, Pal.Danger)).SizedBox(300, null),
                (sel < be.RefUnit.Length && be.RefUnit[sel] > 0f && !food)
                    ? W.Txt(Lang.Get("evrorex:stall-market-usual", SyriLor.Format((long)Math.Round(be.RefUnit[sel] * Math.Max(1, okL ? lv : 1)))), T.Caption(14)).SizedBox(300, null)
                    : null,
                (!food ? W.Row(6, W.Caps(Lang.Get("evrorex:stall-col-limit")), W.Txt(Lang.Get("evrorex:stall-limit-empty"), T.Caption(13))) : null),
                (!food ? W.Row(6, Field("m"+sel, limText[sel], 60, v=>{limText[i]=v;Rebuild();}, 6), W.Txt(Lang.Get("evrorex:stall-limit-for"), T.Body(15, Pal.ParchmentDim)), Field("d"+sel, limDaysText[sel], 40, v=>{limDaysText[i]=v;Rebuild();}, 3), W.Txt(Lang.Get("evrorex:stall-days-short"), T.Body(15, Pal.ParchmentDim))) : null),
                over.Length > 0 ? W.Txt(over, T.Body(14, Pal.Danger)).SizedBox(300, null) : null,
                DiscountsPanel(sel),
                new Plate(Lang.Get("evrorex:stall-takeback"), ()=>be.Send(BEStall.PktTake, BitConverter.GetBytes(i)), true, null, null, 120, 30, 14));
    }
    /// <summary>
    /// Draws the label upper-cased above its value, and the value turns brass when accent is set.
    /// </summary>
    Widget Chip(string label, string value, bool accent=false) =>
        new Surface(Looks.Well, W.Pad(EdgeInsets.Symmetric(4, 10), W.Col(0,
            W.Txt(label.ToUpperInvariant(), T.Label(12, Pal.Muted)),
            W.Txt(value, T.Num(16, accent?Pal.Brass:Pal.Parchment)))));

    /// <summary>
    /// Draws a small "i" badge whose tooltip holds the text.
    /// </summary>
    internal static Widget Info(string text) =>
        W.Tip(new Surface(Looks.Well, W.Mid(W.Txt("i", T.OneLine(T.Strong(15, Pal.Brass)))), 24, 24), text);

    /// <summary>
    /// Caches a display stack and a name per order code, and the first call for a code wins. If the
    /// code cannot be resolved, a null stack is stored and the name falls back to the raw code.
    /// </summary>
    void Remember(BuyOrder o)
    {
        if (o==null || string.IsNullOrEmpty(o.Code) || orderShown.ContainsKey(o.Code)) return;
        var it=Resolve(o);
        orderShown[o.Code]= it==null ? null : new ItemStack(it, 1);
        orderNames[o.Code]=orderShown[o.Code]?.GetName() ?? o.Code;
    }

    /// <summary>
    /// Returns null when at is outside either orderRows or draft. Admins get an editable field and
    /// a market button; other players see read-only text, or "—" when the field is empty.
    /// </summary>
    Widget BaseQuote(int at, float w, bool admin)
    {
        if (at<0 || at>=orderRows.Count || at>=draft.Count) return null;
        string code=draft[at].Code ?? "";
        // HashSet.Add returns false for a code already seen, so each code is queried only once.
        if (admin && code.Length>0 && quoteAsked.Add(code)) AskMarket(at);   // ask the world once
        quoteLine.TryGetValue(code, out string line);
        quotePrice.TryGetValue(code, out int marketPx);
        // The far-price warning shows until a first press in TakeMarket puts the code into
        // quoteHold.
        bool far= quoteFar.TryGetValue(code, out bool hit) && hit && !quoteHold.Contains(code);
        // With w = 300 the field gets 300 − 112 − 6 = 182, which leaves room for the 112-wide
        // button and the 6 gap. It never goes below 80.
        float fieldW= admin ? Math.Max(80f, w-112f-6) : w;
        var box= admin
            ? Field("cb"+at, orderRows[at].Base, fieldW, v=>{orderRows[at].Base=v; SoonSaveOrders();}, 24)
            : W.Box(w, 22, W.Txt(string.IsNullOrEmpty(orderRows[at].Base)?"—":orderRows[at].Base, T.OneLine(T.Body(15))));
        var field= !admin ? box : W.Row(6, box,
            new Plate(Lang.Get("evrorex:quote-mkt-btn"), ()=>TakeMarket(at), true, null, Lang.Get("evrorex:quote-mkt-hint"), 112, 28, 13, false, null, marketPx<=0));
        return W.Col(2,
            W.Col(2, W.Row(4, W.Txt(Lang.Get("evrorex:crown-f-base"), T.Caption(12, Pal.Muted)).SizedBox(w-28), Info(Lang.Get("evrorex:crown-h-base"))), field),
            (admin && !string.IsNullOrEmpty(line)) ? W.Txt(line, T.Caption(13, Pal.ParchmentDim)).SizedBox(w) : null,
            (admin && far) ? W.Txt(Lang.Get("evrorex:quote-mkt-far"), T.Caption(13, Pal.Danger)).SizedBox(w) : null);
    }

    void TakeMarket(int at)
    {
        if (at<0 || at>=orderRows.Count || at>=draft.Count) { Sfx.Deny(); return; }
        string code=draft[at].Code ?? "";
        if (!quotePrice.TryGetValue(code, out int px) || px<=0) { Sfx.Deny(); return; }
        // Twice is the warning.
        if (quoteFar.TryGetValue(code, out bool hit) && hit && quoteHold.Add(code)) { Sfx.Deny(); poke.Fire(); return; }
        // After the guards, a far quote needs two presses. The first press adds the code to
        // quoteHold and is denied. The second press finds the code already held, Add returns
        // false, and the copy goes ahead.
        string text= StallPrice.ToText(px);
        orderRows[at].Base=text;
        // The text is also written into the live field control, if one exists, so it matches
        // orderRows.
        if (ctls.TryGetValue("cb"+at, out var c)) c.Text=text;
        // Clearing the flag hides the far warning for this code until the next quote reply.
        quoteFar[code]=false;
        SoonSaveOrders();
        Sfx.Press();
    }

    // Asked of the world, one order at a time. The answer is remembered by code.
    void AskMarket(int at)
    {
        if (at<0 || at>=draft.Count) return;
        // A failed TryParse sets lot to 0, which overwrites the initial 1. Math.Max then restores
        // 1 for unparsable or non-positive lots.
        int lot= 1; int.TryParse(orderRows[at].Lot, out lot);
        be.Send(BEStall.PktQuote, new QuotePacket { Buy=true, At=at, Pct=0, Lot=Math.Max(1,lot), Code=draft[at].Code ?? "" });
    }

    /// <summary>
    /// Ignores replies that are not for buy orders. A reply without a code falls back to the code
    /// of the draft order at r.At.
    /// </summary>
    internal void OnQuote(QuoteReply r)
    {
        if (r==null || !r.Buy) return;
        string code=r.Code ?? "";
        if (code.Length==0 && r.At>=0 && r.At<draft.Count) code=draft[r.At].Code ?? "";
        if (code.Length==0) return;
        string text="";
        // With no key the line stays empty and BaseQuote hides it. A price of zero passes an empty
        // string into the text.
        if (!string.IsNullOrEmpty(r.Key))
            text= Lang.Get(r.Key, r.Price>0 ? SyriLor.Format(r.Price) : "", r.Deals, r.Shops);
        quoteLine[code]=text;
        quotePrice[code]=r.Price;
        quoteFar[code]=r.Far;
        poke.Fire();
    }

    /// <summary>
    /// The charter bar appears only for non-crown stalls that are in a market, have a charter, or
    /// carry a tax total.
    /// </summary>
    Widget Charter() => W.Col(6, CrownRow(), (!be.Crown && (be.InMarket || be.Charter!=null || be.TaxTotal>0)) ? CharterBar() : null);

    internal static Widget CrownBadge(float width)
    {
        var seal= Looks.Selected;
        // The inner width is width − 24, which matches the 12 units of horizontal padding on each
        // side.
        return new Surface(seal, W.Pad(EdgeInsets.Symmetric(6, 12), new SizedBox(width-24, null, W.Col(1,
            W.Caps(Lang.Get("evrorex:crown-title"), Pal.Brass),
            W.Txt(Lang.Get("evrorex:crown-line"), T.Caption(14, Pal.ParchmentDim))))), width);
    }

    Widget CrownRow()
    {
        // Non-admins see only the badge, and only when the stall is crown.
        if (!BlockStall.IsCrownAdmin(capi.World.Player)) return be.Crown ? CrownBadge(FullW) : null;
        // Sends one byte holding the opposite of the current crown state: 0 to turn it off, 1 to
        // turn it on.
        var toggle= new Plate(Lang.Get(be.Crown?"evrorex:crown-off":"evrorex:crown-on"), ()=>{ be.Send(BEStall.PktCrown, new[]{(byte)(be.Crown?0:1)}); Sfx.Toggle(); }, true,
            null, Lang.Get("evrorex:crown-hint"), 190, 32, 15, !be.Crown, null, be.Crown);
        return W.Row(10,
            be.Crown ? CrownBadge(586f) : W.Txt(Lang.Get("evrorex:crown-admin"), T.Caption(14, Pal.Muted)),
            toggle);
    }

    Widget CharterLine()
    {
        if (be.Crown) return CrownBadge(FullW);
        var c=be.CharterOf; bool signed= c!=null && c.Signed;
        // && binds tighter than ||, so the bar shows either inside another owner's market with an
        // unsigned, revoked or unfitting charter, or whenever this player owes tax. c.Revoked is
        // read only after signed is true, so c is never null there.
        if (be.InMarket && !be.OwnMarket && (!signed || c.Revoked || !be.CharterFits) || be.TaxFor(capi.World.Player.PlayerUID)>0)
            return CharterBar();
        string market= be.InMarket ? Lang.Get("evrorex:market-in", be.MarketOwner) : Lang.Get("evrorex:market-out");
        // Inside another owner's market this line is reached only with a signed charter, so c is
        // not null here.
        string charter= !be.InMarket ? (signed ? Lang.Get("evrorex:charter-bar-outside", c.SignerName) : Lang.Get("evrorex:charter-bar-free")) : be.OwnMarket ? Lang.Get("evrorex:charter-bar-own") : Lang.Get("evrorex:charter-bar", c.SignerName)+" · "+c.Rates();
        if (be.TaxTotal>0) charter+=" · "+Lang.Get("evrorex:tax-chip")+" "+SyriLor.Format(be.TaxTotal);
        return W.Txt(market+" · "+charter, T.Caption(14, Pal.Muted)).SizedBox(FullW);
    }
}
