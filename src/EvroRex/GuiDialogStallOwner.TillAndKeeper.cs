/*
 * Builds pieces of the stall owner's window from the block entity `be`: the cash row, the warnings
 * above the goods table, the charter bar, the keeper view and the tiles for building slots. Every
 * widget is rebuilt from the current state of `be`. Button handlers act on `be` by depositing,
 * taking cash or sending a message code, and then play a sound and fire `poke`. Typed text
 * (`depositText`, `lotText`) and selection fields (`sel`, `cell`, `structSel`, `structPick` and
 * the tab flags) belong to the rest of the partial class. Changes made here are read back on the
 * next build.
 */
using System;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Input;
using Gui.Rendering;
using System.Linq;
using System.Collections.Generic;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using LHCore.Ui;

namespace EvroRex
{
    /// <summary>Окно владельца лавки.</summary>
    public partial class GuiDialogStallOwner : LhBlockDialog
    {
        /// <summary>Ряд «деньги лавки»: касса, сколько нужно на скупку,
        /// внести своими и забрать свободное.</summary>
        Widget CashRow(bool cashRight, long free)
        {
            // Adds up what the open buy orders would cost. `Want / LotN` is integer division, so a
            // partial lot is dropped: Price 5, Want 23, LotN 10 gives 2 lots and `perLot` = 10,
            // and then the buy tax from `TaxBp` at `BuyBp` is added on top.
            long need = 0;
            foreach (var o in be.Orders)
                if (o.Want > 0 && o.Price > 0)
                {
                    long perLot = (long)o.Price * (o.Want / o.LotN);
                    need += perLot + BEStall.TaxBp(perLot, be.BuyBp);
                }
            long cash = be.Cash;
            // A crown stall never shows a shortfall. Otherwise the shortfall is the need minus the
            // till, clamped at zero: need 120 with cash 80 gives 40.
            long short_ = be.Crown ? 0 : Math.Max(0, need - cash);
            long mine = SyriLor.Count(capi.World.Player);
            string noRight = Lang.Get("evrorex:partner-noright", Lang.Get("evrorex:right-cash"));
            // A positive number in the deposit field overrides the shortfall, so the put button
            // deposits exactly that amount. Otherwise it tops up the shortfall. When both are
            // zero, `putAmt` is 0 and the button is disabled.
            bool doDep = StallPrice.TryParse(depositText, out int dep) && dep > 0;
            long putAmt = doDep ? dep : short_;
            var cashRow = new List<Widget>
            {
                W.Txt(Lang.Get("evrorex:stall-till"), T.Body(15, Pal.ParchmentDim)),
                W.Txt(cash > 0 ? SyriLor.Format(cash) : "—", T.Num(17, cash > 0 ? Pal.Money : Pal.Muted))
            };
            // This line is null when nothing is needed or the stall is a crown stall.
            Widget needRow = need > 0 && !be.Crown
                ? W.Row(6,
                    W.Txt(Lang.Get("evrorex:cash-need"), T.OneLine(T.Caption(14, Pal.ParchmentDim))),
                    W.Txt(SyriLor.Format(need), T.OneLine(T.Num(14, Pal.Money))),
                    W.Txt(short_ > 0 ? Lang.Get("evrorex:cash-short", SyriLor.Format(short_))
                        : Lang.Get("evrorex:cash-enough"),
                        T.OneLine(T.Caption(14, short_ > 0 ? Pal.Danger : Pal.Good))))
                : null;
            // The put button is enabled only when the player has the cash right, the amount is
            // positive and the player's own money covers it. The disabled hint names the first
            // failed condition, in the order no right, no amount, not enough money. The take
            // button takes min(typed, free) when a number is typed and all free cash otherwise.
            var buttons = W.Row(8,
                Field("dep", depositText, 80, v => depositText = v, 24),
                new Plate(!doDep && short_ > 0 ? Lang.Get("evrorex:cash-topup", SyriLor.Format(short_)) : Lang.Get("evrorex:cash-put"), () =>
                {
                    // An invalid state returns before `poke` fires. A successful deposit clears
                    // the field and saves. A failed deposit only plays the deny sound.
                    if (!Valid()) { Sfx.Deny(); return; }
                    else if (putAmt > 0)
                        { SendPut(putAmt); Save(); }
                    else Sfx.Deny();
                    poke.Fire();
                }, cashRight && putAmt > 0 && mine >= putAmt,
                    !cashRight ? noRight
                        : putAmt <= 0 ? Lang.Get("evrorex:cash-put-how")
                        : Lang.Get("evrorex:fund-mine-low", SyriLor.Format(mine)),
                    Lang.Get("evrorex:fund-mine", SyriLor.Format(mine)), 140, 30, 14),
                new Plate(free <= 0 ? Lang.Get("evrorex:stall-withdraw")
                    : Lang.Get("evrorex:stall-take-free", SyriLor.Format(doDep ? Math.Min(dep, free) : free)), () =>
                {
                    // Follows the same pattern as the put button. The amount is computed again
                    // from `dep` and `free`, so it matches the button label.
                    if (!Valid()) { Sfx.Deny(); return; }
                    else if (free > 0) { SendDeposit(doDep, dep, free); Save(); }
                    else Sfx.Deny();
                    poke.Fire();
                }, free > 0 && cashRight,
                    !cashRight ? noRight
                        : be.Cash > 0 ? Lang.Get("evrorex:cash-all-reserved")
                        : Lang.Get("evrorex:stall-cash-none"),
                    Lang.Get("evrorex:cash-take-hint"), 140, 30, 14, false, null, !(free > 0 && cashRight)));
            // The till and need lines sit in a fixed 402-wide box to the left of the buttons.
            return W.Row(8, W.Box(402, null, W.Col(2, W.Row(6, cashRow.ToArray()), needRow)), buttons);
        }

        /// <summary>Предупреждения над таблицей: лот больше, чем есть
        /// товара, и товар без цены.</summary>
        Widget Problems()
        {
            // Crown stalls show no warnings at all.
            if (be.Crown) return null;
            var rows = new List<Widget>();
            var seenAt = new List<int>();
            int extra = 0, noprice = 0, first = -1;
            for (int i = 0; i < be.Places; i++)
            {
                var s = be.Goods[i];
                if (s == null) continue;
                // `noprice++ == 0` is true only for the first unpriced cell, so `first` keeps the
                // lowest unpriced index for the go-to button. Unpriced cells skip the lot checks.
                if (be.Price[i] <= 0) { if (noprice++ == 0) first = i; continue; }
                if (be.IsLiquidPlace(i)) continue;
                // Cells that share an offer with a cell already checked are skipped, so an offer
                // spread over several cells warns once. Only priced, non-liquid cells enter
                // `seenAt`.
                if (seenAt.Exists(j => be.SameOffer(i, j))) continue;
                seenAt.Add(i);
                // A lot below 1 counts as 1. A warning is raised only when the stock available for
                // the offer is smaller than one lot.
                int k = Math.Max(1, be.Lot[i]);
                int avail = be.AvailableOffer(i);
                if (avail >= k) continue;
                // At most two lot warnings get rows, and the rest are only counted. Five short
                // offers give 2 rows and a "more" line showing 3.
                if (rows.Count >= 2) { extra++; continue; }
                // The copy is needed because all iterations of a C# `for` loop share `i`. Without
                // it, the lambdas would see its final value.
                int at = i;
                // The fix button appears only when some stock exists, and it sets the lot to
                // exactly the amount available.
                rows.Add(WarnRow(Lang.Get("evrorex:warn-lot", s.GetName(), avail, k),
                    avail > 0 ? new Plate(Lang.Get("evrorex:warn-lot-fix", avail), () => FixLot(at, avail), true, null, null, 96, 26, 13) : null,
                    new Plate(Lang.Get("evrorex:warn-goto"), () => GoTo(at), true, null, null, 96, 26, 13, false, null, true)));
            }
            // All unpriced goods share one summary row, and its go-to button jumps to the first of
            // them.
            if (noprice > 0)
                rows.Add(WarnRow(Lang.Get("evrorex:warn-noprice", noprice), null,
                    new Plate(Lang.Get("evrorex:warn-goto"), () => GoTo(first), true, null, null, 96, 26, 13, false, null, true)));
            if (extra > 0) rows.Add(W.Txt(Lang.Get("evrorex:warn-more", extra),
                T.Caption(13, Pal.Danger)));
            // Null tells the caller there is nothing to warn about.
            if (rows.Count == 0) return null;
            return W.Col(4, rows.ToArray());
        }

        /// <summary>
        /// When `a` is null, an empty 96-wide box takes its place, the same width as the fix
        /// buttons, so the go-to buttons line up across rows.
        /// </summary>
        Widget WarnRow(string text, Widget a, Widget b)
        {
            return new Surface(Looks.Well,
                W.Pad(EdgeInsets.Symmetric(4, 10),
                    W.Row(8,
                        new Surface(new Look { Fill = Pal.Danger, Radius = 4 }, null, 8, 8),
                        W.Box(534, null, W.Txt(text, T.Body(14, Pal.Parchment))),
                        a ?? W.Box(96, 1),
                        b)),
                FullW);
        }

        /// <summary>Ставит лот товара и всех клеток того же предложения,
        /// пересобирает поля и сохраняет.</summary>
        void FixLot(int k, int lot)
        {
            // Writes the new lot into the text of cell `k` and of every cell sharing its offer.
            // The loop also stops at the length of `lotText`.
            for (int i = 0; i < be.Places && i < lotText.Length; i++)
                if (be.Goods[i] != null && (i == k || be.SameOffer(k, i)))
                    lotText[i] = lot.ToString();
            // Bumping `gen` and clearing `ctls` drops the existing input controls, so they are
            // built again from the changed `lotText`.
            gen++; ctls.Clear();
            // The text changes stay in place even when validation fails. Only the save is skipped.
            if (Valid()) Save(); else Sfx.Deny();
        }

        /// <summary>Закрывает закладки и выбирает клетку товара.</summary>
        void GoTo(int k)
        {
            // Pending edits are saved before the view changes.
            AutoSave();
            stockTab = ordersTab = bookTab = structTab = keeperTab = false;
            // A negative index, such as `first` when no cell is unpriced, only closes the tabs and
            // leaves the selection alone.
            if (k >= 0) { sel = k; cell = int.MinValue; }
            Sfx.Toggle(); poke.Fire();
        }

        /// <summary>Полоска устава: рынок, подпись, ставки и налог
        /// к выдаче.</summary>
        Widget CharterBar()
        {
            // The headline is picked by the first case that holds: outside a market, own market,
            // unsigned, revoked, not fitting this market, and otherwise valid with rates. `ch` is
            // dereferenced only where `signed` is true, so a null charter is safe to show here.
            var ch = be.CharterOf;
            string me = capi.World.Player.PlayerUID;
            // `stamped` is all tax recorded at the stall. `mine` is the part due to the current
            // player, and the take button appears only when it is positive.
            long stamped = be.TaxTotal, mine = be.TaxFor(me);
            bool signed = ch != null && ch.Signed;
            string midText = be.InMarket
                ? Lang.Get("evrorex:market-in", be.MarketOwner)
                : Lang.Get("evrorex:market-out");
            Widget info;
            if (!be.InMarket)
                info = W.Col(2,
                    W.Txt(signed ? Lang.Get("evrorex:charter-bar-outside", ch.SignerName)
                        : Lang.Get("evrorex:charter-bar-free"),
                        T.OneLine(T.Strong(15, null))),
                    W.Txt(midText, T.OneLine(T.Caption(14, null))));
            else if (be.OwnMarket)
                info = W.Col(2,
                    W.Txt(Lang.Get("evrorex:charter-bar-own"), T.OneLine(T.Strong(15, null))),
                    W.Txt(midText, T.OneLine(T.Caption(14, null))));
            else if (!signed)
                info = W.Col(2,
                    W.Txt(Lang.Get("evrorex:charter-bar-none"), T.Strong(15, Pal.Danger)),
                    W.Txt(midText + " · " + Lang.Get("evrorex:charter-bar-how"), T.Caption(14, null)));
            else if (ch.Revoked)
                info = W.Col(2,
                    W.Txt(Lang.Get("evrorex:charter-bar-revoked", ch.SignerName), T.OneLine(T.Strong(15, Pal.Danger))),
                    W.Txt(midText + " · " + Lang.Get("evrorex:charter-bar-revoked-how"), T.Caption(14, null)));
            else if (!be.CharterFits)
                info = W.Col(2,
                    W.Txt(Lang.Get("evrorex:charter-bar-foreign", ch.SignerName), T.OneLine(T.Strong(15, Pal.Danger))),
                    W.Txt(midText + " · " + Lang.Get("evrorex:charter-bar-foreign-how", be.MarketOwner), T.Caption(14, null)));
            else
            {
                string rates = ch.Rates();
                // The keeper's discount is appended only while a keeper is hired.
                if (be.Keeper != null)
                    rates += " · " + Lang.Get("evrorex:keeper-discount-short", Pct(be.KeeperDiscountBp));
                info = W.Col(2,
                    W.Txt(Lang.Get("evrorex:charter-bar", ch.SignerName), T.OneLine(T.Strong(15, null))),
                    W.Txt(rates + (string.IsNullOrEmpty(ch.Holder) ? ""
                        : " · " + Lang.Get("evrorex:charter-holder", ch.Holder)),
                        T.OneLine(T.Caption(14, null))));
            }
            var row = new List<Widget>();
            // The box shows the charter stack when one is in the slot and a "+" otherwise. A click
            // goes to `TapCharter`.
            var iconBox = new Surface(be.Charter != null ? Looks.Selected : Looks.Slot,
                W.Mid(be.Charter != null
                    ? new ItemStackDisplay(be.Charter, 36, 36, 48)
                    : (Widget)W.Txt("+", T.Caption(18, Pal.Muted))), 48, 48);
            row.Add(Clickable(iconBox, 48, 48, TapCharter,
                Lang.Get(be.Charter != null ? "evrorex:charter-slot-full" : "evrorex:charter-slot-empty")));
            row.Add(W.Box(438, null, info));
            if (stamped > 0)
                row.Add(W.Tip(Chip(Lang.Get("evrorex:tax-chip"), SyriLor.Format(stamped), true),
                    Lang.Get("evrorex:tax-chip-hint")));
            if (mine > 0)
                row.Add(new Plate(Lang.Get("evrorex:tax-take"), () =>
                {
                    Sfx.Commit();
                    // This sends a message code with no payload. The window changes nothing
                    // locally.
                    be.Send(BEStall.PktTaxTake, null);
                }, true, null, null, 130, 32, 15, true));
            return W.Well(W.Row(12, row.ToArray()), 6, FullW);
        }

        // --- ДОЛЖНОСТЬ ---------------

        /// <summary>Базисные пункты в проценты.</summary>
        internal static string Pct(int bp) => (bp / 100.0).ToString("0.##") + " %";

        /// <summary>
        /// Has two states. With no keeper, it shows the perks at levels 1 and 5 and a hire button
        /// costing `wage` × `days`. With a keeper, it shows status, progress and actions. Haggle
        /// chances are fractions turned into basis points for `Pct`: 0.125 becomes 1250, shown as
        /// "12.5 %".
        /// </summary>
        Widget KeeperView()
        {
            var k = be.Keeper;
            int wage = be.KeeperWage, days = be.KeeperHireDays;
            var col = new List<Widget>();
            if (k == null)
            {
                // The cast to long keeps a large wage times many days from overflowing int.
                long prepay = (long)wage * days;
                col.Add(W.Txt(Lang.Get("evrorex:keeper-intro"), T.Body(15)));
                col.Add(W.Txt(Lang.Get("evrorex:keeper-perks",
                    Pct(StallKeeper.DiscountBp(1)),
                    Pct(StallKeeper.DiscountBp(5)),
                    Pct((int)Math.Round(StallKeeper.HaggleChance(5) * 10000))),
                    T.Body(15, Pal.ParchmentDim)));
                col.Add(W.Txt(Lang.Get("evrorex:keeper-wage", SyriLor.Format(wage), days, SyriLor.Format(prepay)),
                    T.Body(15, Pal.ParchmentDim)));
                if (!string.IsNullOrEmpty(be.KeeperNote))
                    col.Add(W.Txt(be.KeeperNote, T.Italic(15, Pal.Danger)));
                col.Add(new Plate(Lang.Get("evrorex:keeper-hire", SyriLor.Format(prepay)), () =>
                {
                    Sfx.Commit(); be.Send(BEStall.PktKeeperHire, null);
                }, true, null, Lang.Get("evrorex:keeper-hire-hint"), 220, 34, 15, true));
                return W.Col(10, col.ToArray());
            }
            // This is the number of days left before the paid time runs out. The chip shows whole
            // days rounded down and shows "—" once nothing is left. Its last argument is true when
            // under 2 days remain, which includes overdue.
            double paid = k.PaidUntil - capi.World.Calendar.TotalDays;
            int lvl = k.Level;
            // A positive `NextXp` means another level exists. The XP still missing is clamped at
            // zero, and a value of 0 or less shows the max-level text. The level is shown out of
            // 5.
            long next = k.NextXp;
            col.Add(W.Row(10,
                W.Txt(Lang.Get("evrorex:keeper-name", k.Name), T.OneLine(T.Strong(16, null))),
                Chip(Lang.Get("evrorex:keeper-level"), lvl + " / " + 5, true),
                Chip(Lang.Get("evrorex:keeper-xp"), SyriLor.Format(k.Xp), false),
                Chip(Lang.Get("evrorex:keeper-paid"), paid > 0 ? Lang.Get("evrorex:keeper-days", Math.Max(0, (int)Math.Floor(paid))) : "—", paid < 2)));
            col.Add(W.Txt(next > 0
                ? Lang.Get("evrorex:keeper-next", SyriLor.Format(Math.Max(0, next - k.Xp)), lvl + 1)
                : Lang.Get("evrorex:keeper-max"), T.Caption(14)));
            col.Add(W.Txt(Lang.Get("evrorex:keeper-now",
                Pct(StallKeeper.DiscountBp(lvl)),
                Pct((int)Math.Round(StallKeeper.HaggleChance(lvl) * 10000))), T.Body(15)));
            if (!be.InMarket)
                col.Add(W.Txt(Lang.Get("evrorex:keeper-outside"), T.Italic(14, Pal.Muted)));
            col.Add(W.Txt(Lang.Get("evrorex:keeper-wage-on", SyriLor.Format(wage), SyriLor.Format(k.WagesPaid)),
                T.Body(15, Pal.ParchmentDim)));
            // Prepaying always covers a fixed 7 days, so it costs seven daily wages.
            long pay = (long)wage * 7;
            col.Add(W.Row(10,
                new Plate(Lang.Get("evrorex:keeper-prepay", 7, SyriLor.Format(pay)), () =>
                {
                    Sfx.Commit(); be.Send(BEStall.PktKeeperPrepay, null);
                }, true, null, Lang.Get("evrorex:keeper-prepay-hint"), 220, 32, 15),
                new Plate(Lang.Get("evrorex:keeper-dress"), () => { Sfx.Press(); be.Send(BEStall.PktKeeperDress, null); },
                    true, null, Lang.Get("evrorex:keeper-dress-hint"), 140, 32, 15, false, null, true),
                new Plate(Lang.Get("evrorex:keeper-fire"), () => { Sfx.Press(); be.Send(BEStall.PktKeeperFire, null); },
                    true, null, Lang.Get("evrorex:keeper-fire-hint"), 140, 32, 15) { Danger = true }));
            return W.Col(10, col.ToArray());
        }

        /// <summary>Устав в руке -- подписанный кладём в лавку. Пустая
        /// рука при уставе в слоте -- снять его. Иной предмет -- сказать,
        /// что в слот годится только устав.</summary>
        void TapCharter()
        {
            // There are three cases, decided by the stack on the mouse. A signed charter is sent
            // to the stall. An empty hand with a charter in the slot takes it out, with a one-byte
            // payload. Any other item gets a notice. An unsigned charter gets a notice and returns
            // before `poke` fires.
            var hand = Mouse;
            bool tap = hand?.Itemstack?.Collectible is ItemMarketCharter;
            if (tap)
            {
                var info = CharterInfo.Of(hand.Itemstack);
                if (info == null || !info.Signed)
                {
                    LHNotice.Show(capi, "unsigned", Lang.Get("evrorex:charter-unsigned"), null);
                    return;
                }
                be.Send(BEStall.PktCharterPut, null); Sfx.Write();
            }
            else if ((hand == null || hand.Empty) && be.Charter != null)
            {
                be.Send(BEStall.PktCharterOut, new byte[] { 1 });
                Sfx.Press();
            }
            else if (hand != null && !hand.Empty)
                LHNotice.Show(capi, "notcharter", Lang.Get("evrorex:charter-slot-only"), null);
            // This also runs when the hand is empty and the slot holds nothing, in which case no
            // message is sent.
            poke.Fire();
        }

        /// <summary>Стопка устава для иконки, создаётся один раз.</summary>
        internal static ItemStack CharterIcon(ICoreClientAPI capi)
        {
            // The stack is cached in a static field. If the item lookup fails, the field stays
            // null and the lookup is tried again on the next call.
            if (charterIcon == null)
            {
                var item = capi.World.GetItem(new AssetLocation("evrorex:marketcharter"));
                if (item != null) charterIcon = new ItemStack(item, 1);
            }
            return charterIcon;
        }

        /// <summary>Пиктограмма модуля одной краской.</summary>
        static Widget Icon(string module, float size, Vector4 tint)
            => new PixelImage(Kit.Tex(StallLayout.IconOf(module)), size, size, tint, true);

        /// <summary>Поверхность в одну клетку. kind: 0 -- пусто;
        /// 1 -- модуль задан, но не построен; 2 -- построен.</summary>
        Widget TileFace(string module, int kind, bool on, float w, float h, bool plus = false)
        {
            // Selection overrides state. Built tiles use the slot look, and empty or unbuilt tiles
            // use the well look.
            var look = on ? Looks.Selected
                : kind == 2 ? Looks.Slot : Looks.Well;
            // The icon is 14 smaller than the shorter side, capped at 22: 30×30 gives 16, and
            // 48×40 gives 22.
            float icon = Math.Min(22, Math.Min(w, h) - 14);
            // An empty tile shows "+" only when `plus` is set and otherwise has no content.
            // Assigned tiles tint the icon parchment when built and brass when not yet built.
            Widget mark = kind == 0
                ? (plus ? W.Txt("+", T.OneLine(T.Caption(14, Pal.Muted))) : null)
                : Icon(module, icon, kind == 2 ? Pal.Parchment : Pal.Brass);
            return new Surface(look, mark == null ? null
                : W.Box(w - 4, h - 4, W.Mid(mark)), w, h);
        }

        Widget StructTile(BEBigStall big, string slot, float w, float h)
        {
            var lay = big.Layout;
            // An empty key means no module is assigned. That maps to kind 0 unless the slot is
            // built, and an assigned but unbuilt slot is kind 1.
            string key = lay.SlotModule(slot);
            bool built = big.SlotBuilt(slot);
            bool needs = key != "" && !built;
            bool on = slot == structSel;
            bool plus = StallLayout.IsSide(slot) || slot == "yard";
            var face = TileFace(StallLayout.IconModule(slot, key),
                built ? 2 : (needs ? 1 : 0), on, w, h, plus);
            string fit = built ? Lang.Get("evrorex:struct-chip-done")
                : needs ? Lang.Get("evrorex:struct-state-pegs") : Lang.Get("evrorex:struct-state-free");
            // The tooltip is the slot title, then the module name when one is assigned, then the
            // build state.
            string tip = lay.SlotTitle(slot) + " — "
                + (key == "" ? fit : Lang.Get(lay.ModuleKey(slot, key)) + ", " + fit);
            return Clickable(face, w, h, () =>
            {
                // Clicking the selected tile clears the selection. Any click resets `structPick`,
                // so a pick never carries over to another slot.
                structSel = on ? null : slot;
                structPick = null;
                Sfx.Toggle(); poke.Fire();
            }, tip);
        }
    }
}
