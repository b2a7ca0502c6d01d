/*
 * Builds the owner-side panels of a stall dialog: the partners list with add, remove and resign
 * buttons, the discount groups of one ware, and the counter's build board with a menu for the
 * picked cell. Every action sends a packet through be.Send, plays a sound and fires poke; the
 * panels are rebuilt from be's state rather than edited in place. Typed text lives in partName,
 * discName, discPct and shopName, and the board's selection lives in structSel (a slot string) and
 * structPick (the chosen type). CounterStructView fixes up structSel, lays out CounterTile for
 * every cell, and hands the picked cell to CounterCellMenu, whose buttons go through
 * ConfirmStruct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace EvroRex
{
    public partial class GuiDialogStallOwner : LhBlockDialog
    {
        /// <summary>The partners' list, with a little hand at the end — for the owner
        /// (removing), for the partners themselves (resigning).</summary>
        Widget PartnersPanel(bool main)
        {
            // Each partner adds two entries, a name row and a rights row, so the list is empty
            // only when there are no partners.
            var items = new List<Widget>();
            string me = capi.World.Player?.PlayerUID;
            foreach (var pt in be.Partners)
            {
                var p = pt;
                // In the owner's view (main) this is always false. Elsewhere only the player's own
                // row gets a button, which lets them resign; other partners' rows get none.
                var mine = !main && p.Uid == me;
                HoldPlate btn = mine
                    ? new HoldPlate(Lang.Get("evrorex:partner-leave"),
                        () => { be.Send(BEStall.PktPartner, new StallPartnerPacket { Remove = p.Uid }); Sfx.Press(); },
                        true, null, Lang.Get("evrorex:partner-leave-hint"), 120f, 900)
                    : main ? new HoldPlate(Lang.Get("evrorex:partner-remove"),
                        () => { be.Send(BEStall.PktPartner, new StallPartnerPacket { Remove = p.Uid }); Sfx.Press(); },
                        true, null, Lang.Get("evrorex:partner-remove-hint", p.Name), 120f, 900)
                    { Danger = true }
                    : null;
                items.Add(W.Row(10, W.Box(220, null, W.Txt(p.Name, T.OneLine(T.Body(15)))), btn));
                items.Add(RightsRow(p, main));
            }
            // The placeholder goes in only when no partner added a row.
            if (items.Count == 0) items.Add(W.Txt(Lang.Get("evrorex:partner-empty"), T.Italic(14)));
            var col = new List<Widget>
            {
                W.Row(10, W.Caps(Lang.Get("evrorex:partner-label")),
                          Info(Lang.Get("evrorex:partner-rights"))),
                W.Col(4, items.ToArray()),
            };
            if (main)
            {
                // pn is read once per build, so the add button sends the trimmed name as it stood
                // at the last rebuild.
                var pn = (partName ?? "").Trim();
                // Eight partners is the cap; once it is reached the add button is disabled and its
                // reason switches from asking for a name to the limit message.
                bool room = be.Partners.Count < 8;
                col.Add(W.Row(10,
                    Field("partner", partName, 220, v => partName = v, 32),
                    new Plate(Lang.Get("evrorex:partner-add"),
                        () => {
                            // Clears the stored name, drops the field's cached control under its
                            // "partner" key and bumps gen after sending, so the next build shows
                            // an empty field.
                            be.Send(BEStall.PktPartner, new StallPartnerPacket { Add = pn }); partName = ""; ctls.Remove("partner"); gen++;
                            Sfx.Commit(); poke.Fire();
                        }, pn.Length > 0 && room, room ? Lang.Get("evrorex:transfer-needname") : Lang.Get("evrorex:partner-max", 8),
                        null, 140, 32f, 15f, pn.Length > 0 && room, null, false)));
            }
            else
                col.Add(W.Txt(Lang.Get("evrorex:partner-owner", string.IsNullOrEmpty(be.OwnerName) ? "?" : be.OwnerName), T.Caption()));
            return W.Col(6, col.ToArray());
        }

        /// <summary>The discounts hub of one ware: a badge for it on the shelf, spent at
        /// the till by whoever holds the group.</summary>
        Widget DiscountsPanel(int i)
        {
            // Prices: the power user who has taken on running the shop
            bool has = be.Can(capi.World.Player, StallRight.Prices);
            var rows = new List<Widget>();
            var list = be.DiscountsAt(i);
            foreach (var d0 in list)
            {
                var d = d0;
                rows.Add(W.Row(8,
                    W.Box(150, null, W.Txt(d.Name, T.OneLine(T.Body(14)))),
                    W.Box(56, null, W.Txt("−" + d.Pct + " %", T.OneLine(T.Num(14, Pal.Brass)))),
                    has ? new Plate(Lang.Get("evrorex:disc-remove"), () => { be.Send(BEStall.PktDiscount, new StallDiscountPacket { At = i, Remove = d.Gid }); Sfx.Press(); }, true, null, null, 70, 26f, 13f, false, null, true) : null));
            }
            if (rows.Count == 0) rows.Add(W.Txt(Lang.Get("evrorex:disc-empty"), T.Italic(14)));
            var col = new List<Widget>
            {
                W.Row(10, W.Caps(Lang.Get("evrorex:disc-label")), Info(Lang.Get("evrorex:disc-help", 50))),
                W.Col(3, rows.ToArray()),
            };
            if (has)
            {
                var name = (discName ?? "").Trim();
                // The percentage must parse as an integer from 1 to 50. Empty text, "0", "51" or
                // "x" all leave pctOk false.
                bool pctOk = int.TryParse((discPct ?? "").Trim(), out int pct) && pct >= 1 && pct <= 50;
                // Despite its name, hasOne is true only when the ware already holds 8 discounts
                // and the typed name, compared case-insensitively, is not among them. At the cap a
                // new group is refused, but an existing group's name can still be sent.
                bool hasOne = list.Count >= 8 && !list.Exists(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                // The reason is picked in order: missing name, then bad percent, then the cap. The
                // cap text only matters when go is false for that cause, for example 8 entries
                // with "Guild" not among them.
                string why = name.Length == 0 ? Lang.Get("evrorex:disc-needgroup")
                    : !pctOk ? Lang.Get("evrorex:disc-badpct", 50)
                    : Lang.Get("evrorex:disc-max", 8);
                bool go = name.Length > 0 && pctOk && !hasOne;
                // The closure captures name and pct from this build, so the packet carries the
                // values checked above.
                col.Add(W.Row(8,
                    Field("discname", discName, 150, v => discName = v, 32), Field("discpct", discPct, 44, v => discPct = v.Trim(), 2),
                    new Plate(Lang.Get("evrorex:disc-add"),
                        () => { be.Send(BEStall.PktDiscount, new StallDiscountPacket { At = i, Add = name, Pct = pct }); discName = ""; ctls.Remove("discname"); gen++; Sfx.Commit(); poke.Fire(); }, go, why, null, 80, 30f, 14f, go, null, false)));
                // The groups one can name, in one click — the common way.
                var quick = new List<Widget>();
                // Any exception while reading the player's groups leaves mine null, and then no
                // quick buttons appear.
                PlayerGroupMembership[] mine = null; try { mine = capi.World.Player?.Groups; } catch { }
                foreach (var g in mine ?? Array.Empty<PlayerGroupMembership>())
                {
                    if (g == null || string.IsNullOrEmpty(g.GroupName)) continue;
                    string gname = g.GroupName;
                    // A quick button only fills in the group name and rebuilds; the discount is
                    // still added through the add button.
                    quick.Add(new Plate(gname, () => { discName = gname; ctls.Remove("discname"); gen++; Sfx.Toggle(); poke.Fire(); }, true, null, null, 0, 24f, 12f, false, null, true));
                    // At most four group buttons are shown.
                    if (quick.Count >= 4) break;
                }
                if (quick.Count > 0)
                {
                    // The caption is prepended only when at least one group button exists, so no
                    // label is left dangling alone.
                    quick.Insert(0, W.Txt(Lang.Get("evrorex:disc-mine"), T.OneLine(T.Caption(13))));
                    col.Add(W.Row(4, quick.ToArray()));
                }
            }
            return W.Col(6, col.ToArray());
        }

        /// <summary>
        /// Encodes a cell index as the slot key "c" plus the index; cell 3 becomes "c3".
        /// </summary>
        static string CtrSlot(int c) => "c" + c;
        /// <summary>
        /// Decodes a slot key back to its index. "c3" gives 3, while null, "c", "x3" or "cx" give
        /// -1.
        /// </summary>
        static int CtrCell(string slot) => slot != null && slot.Length > 1 && slot[0] == 'c' && int.TryParse(slot.Substring(1), out var c) ? c : -1;

        /// <summary>One cell as a tile of the structure: free, its order on the bench, or
        /// done — clickable.</summary>
        Widget CounterTile(BECounter ctr, int c, float w, float h)
        {
            CounterLayout lay = ctr.Layout;
            // m is the ordered type, or "" when the cell has no order.
            var m = lay.Ordered(c) ? lay.Cells[c] : "";
            bool built = ctr.CellBuilt(c), ordered = m != "" && !built;
            bool sel = CtrSlot(c) == structSel;
            // The type sign as the icon; the state still tells them apart (order vs done).
            var tile = TileFace(CounterLayout.IconModule(m), built ? 2 : ordered ? 1 : 0, sel, w, h, false);
            string tip = built ? Lang.Get("evrorex:struct-chip-done")
                      : ordered ? Lang.Get("evrorex:struct-state-pegs") : Lang.Get("evrorex:struct-state-free");
            // A free cell's hint reads "title — tip", while an ordered or built one reads "title —
            // type, tip".
            var hint = CounterLayout.SlotTitle(c) + " — " + (m == "" ? tip : Lang.Get(CounterLayout.ModuleKey(m)) + ", " + tip);
            // Clicking the picked tile clears structSel; the board then reselects the first
            // unbuilt cell on its next build. Any click also drops structPick.
            return Clickable(tile, w, h, () => { structSel = sel ? null : CtrSlot(c); structPick = null; Sfx.Toggle(); poke.Fire(); }, hint);
        }

        /// <summary>The counter's structure as one board: every cell with its state
        /// (free / ordered / done), the counts above, the sign name below, and the
        /// picked cell's menu beside it.</summary>
        Widget CounterStructView(BECounter ctr)
        {
            CounterLayout lay = ctr.Layout;
            if (structSel != null)
            {
                int s = CtrCell(structSel);
                // A stale slot that is unparsable or outside the layout's width is dropped before
                // anything reads it.
                if (s < 0 || s >= lay.Width) structSel = null;
            }
            // free counts cells with no order. Ordered cells are split into built and not yet
            // built (can).
            int free = 0, can = 0, built = 0;
            for (int c = 0; c < lay.Width; c++)
                if (!lay.Ordered(c)) free++;
                else if (ctr.CellBuilt(c)) built++; else can++;
            var hint = W.Row(10,
                W.Caps(Lang.Get("evrorex:counter-struct-scheme")),
                Info(Lang.Get("evrorex:counter-struct-help")),
                W.Txt(Lang.Get("evrorex:struct-count", built, can, free),
                      T.OneLine(T.Caption(14, Pal.Muted))));
            // No cell picked → the first unbuilt one is in hand; the menu is never empty.
            if (structSel == null && lay.Width > 0)
            {
                // If every cell is built, first stays 0 and cell 0 is picked.
                int first = 0;
                for (int c = 0; c < lay.Width; c++) if (!ctr.CellBuilt(c)) { first = c; break; }
                structSel = CtrSlot(first);
            }
            // The left column is the scheme's width plus 28 of padding, but never narrower than
            // 380. The menu takes what remains of FullW after a 16 gap.
            var menuW = Math.Max(CounterScheme.WidthFor(lay, 442f, false) + 28, 380);
            // The shop-name row exists only when the layout has a sign. Its field is 150 narrower
            // than the column to leave room for the caption and info icon.
            Widget signRow = !lay.Sign ? null : W.Row(10,
                W.Caps(Lang.Get("evrorex:stall-signname")),
                Field("shopname", shopName, menuW - 150f, v => shopName = v, 24), Info(Lang.Get("evrorex:stall-signname-hint", be.OwnerName ?? "")));
            var left = W.Col(10, hint, new Surface(Looks.Well,
                W.Pad(14, CounterScheme.Build(lay, 442f,
                    (c, w, h) => CounterTile(ctr, c, w, h), false)), menuW), LegendRow(), signRow != null ? W.Box(menuW, 12f, null) : null, signRow);
            float menuW2 = FullW - menuW - 16;
            // The Rise widget's key includes the picked slot, so it changes whenever the selection
            // does.
            Widget menu = new Rise(CounterCellMenu(ctr, CtrCell(structSel), menuW2), 8f, 220, new ValueKey<string>("menu-" + structSel));
            return W.RowTop(16f, W.Box(menuW, null, left), W.Box(menuW2, null, menu));
        }

        /// <summary>The picked cell as a form: its title as the header; free → the types
        /// to pick, their cost and the order; ordered → the progress and cancelling;
        /// built → the count and tearing down.</summary>
        Widget CounterCellMenu(BECounter ctr, int c, float MW)
        {
            CounterLayout lay = ctr.Layout;
            string slot = CtrSlot(c), curM = lay.Ordered(c) ? lay.Cells[c] : "";
            var head = W.Col(2, W.Txt(CounterLayout.SlotTitle(c), T.OneLine(T.Strong(15, Pal.Parchment))),
                W.Txt(curM == "" ? Lang.Get("evrorex:struct-state-free") : Lang.Get(CounterLayout.ModuleKey(curM)),
                      T.OneLine(T.Caption(14, curM == "" ? Pal.Muted : Pal.Brass))));
            // States are checked in order built, then ordered, then free. A built cell shows its
            // count and a tear-down button.
            if (ctr.CellBuilt(c))
            {
                int built = 0;
                // The count is how many of be.Places map back to this cell through CellOf.
                for (int s = 0; s < be.Places; s++) if (ctr.CellOf(s) == c) built++;
                return W.Col(8, head, W.Rule(MW),
                    W.Row(10, W.Box(MW - 34, null, W.Txt(Lang.Get("evrorex:struct-built", built), T.Body(15, Pal.ParchmentDim))),
                          Info(Lang.Get("evrorex:counter-struct-built-hint"))),
                    new HoldPlate(Lang.Get("evrorex:counter-struct-remove"), () => ConfirmStruct(slot, "", false), true, null, Lang.Get("evrorex:counter-struct-remove-hint"), 200, 900) { Danger = true });
            }
            if (curM != "")
            {
                // gathered picks between the "work" and "bring materials" texts. done and tot fill
                // the strikes line.
                var prog = ctr.CellProgress(c, out var done, out var tot, out var gathered);
                return W.Col(8, head, W.Rule(MW),
                    new SizedBox(MW, null, W.Txt(Lang.Get(gathered ? "evrorex:struct-pegs-work" : "evrorex:struct-pegs-bring"), T.Body(15, Pal.ParchmentDim))),
                    new SizedBox(MW, null, W.Txt(Lang.Get("evrorex:struct-pegs-mats", prog), T.Caption(14))),
                    new SizedBox(MW, null, W.Txt(Lang.Get("evrorex:struct-pegs-strikes", done, tot), T.Caption(14))),
                    new HoldPlate(Lang.Get("evrorex:struct-cancel-order"), () => ConfirmStruct(slot, "", false), true, null, Lang.Get("evrorex:counter-struct-cancel-hint"), 200, 900),
                    Creative ? new Plate(Lang.Get("evrorex:struct-finish-instant"),
                        () => ConfirmStruct(slot, curM, true), true, null, Lang.Get("evrorex:struct-build-instant-hint"), 200, 32, 15, false, null, false) : null);
            }
            var cells = new List<Widget>();
            // The types use the width — two columns each; as many rows as the shapes ask.
            float cellW = (MW - 6) / 2;
            // Labels show beside the pieces only when each half-width cell keeps at least 190
            // after 38 for the piece. For example, MW of 462 gives cellW 228, and 228 − 38 = 190.
            bool full = cellW - 38 >= 190; // legend unless it fits
            var mods = CounterLayout.Modules;
            for (int r = 0; r < mods.Length; r += 2)
            {
                // The types render as the scheme's own pieces; the words go once, below.
                cells.Add(W.Row(6,
                    ModuleCell(mods[r], cellW, full), r + 1 < mods.Length ? ModuleCell(mods[r + 1], cellW, full) : W.Box(cellW, 28, null)));
            }
            Widget need = null;
            if (structPick != null)
            {
                var tierOf = lay.CellStage(structPick);
                var matsBit = new StringBuilder();
                // The stage's materials are joined as "name ×qty" with ", ". A missing stage gives
                // an empty list and 0 strikes.
                foreach (var mt in tierOf?.Materials ?? Array.Empty<StallSiteMaterial>())
                    matsBit.Append((matsBit.Length > 0 ? ", " : "") + Lang.Get(mt.Name) + " ×" + mt.Qty);
                need = new SizedBox(MW, null, W.Txt(Lang.Get("evrorex:struct-cost", matsBit.ToString(), tierOf?.Strikes ?? 0), T.Caption(14)));
            }
            return W.Col(8, head, W.Rule(MW), W.Caps(Lang.Get("evrorex:counter-struct-choose")), W.Col(3, cells.ToArray()), need,
                W.Row(8, new Plate(Lang.Get("evrorex:struct-confirm"), () => ConfirmStruct(slot), structPick != null, Lang.Get("evrorex:counter-struct-pick-first"), null, Creative ? (MW - 8) / 2 : MW, 32f, 15f, structPick != null, null, false),
                    Creative ? new Plate(Lang.Get("evrorex:struct-build-instant"), () => ConfirmStruct(slot, instant: true), structPick != null, Lang.Get("evrorex:counter-struct-pick-first"), Lang.Get("evrorex:struct-build-instant-hint"), (MW - 8) / 2, 32f, 15f, false, null, false) : null));
        }

        /// <summary>Whether the local player is in creative mode — it offers the instant
        /// build buttons.</summary>
        bool Creative => capi.World.Player is IClientPlayer me && me.WorldData?.CurrentGameMode == Vintagestory.API.Common.EnumGameMode.Creative;

        /// <summary>One cell's order to the server with the picked type.</summary>
        void ConfirmSlot(string slot, bool instant = false)
        {
            // Nothing is sent without both a slot and a picked type.
            if (string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(structPick)) return;
            be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Module = structPick, Instant = instant });
            Sfx.Commit();
            // Clearing the pick after sending puts the free-cell form back to its no-choice state,
            // with confirm disabled and no cost line.
            structPick = null;
            poke.Fire();
        }

        /// <summary>
        /// A counter cell's order to the server (7319). Without a module the picked type is
        /// ordered, as ConfirmSlot does; an empty module tears a built cell down or cancels its
        /// order; a module with instant finishes the cell's standing order at once.
        /// </summary>
        void ConfirmStruct(string slot, string module = null, bool instant = false)
        {
            if (module == null) { ConfirmSlot(slot, instant); return; }
            if (string.IsNullOrEmpty(slot)) return;
            bool built = be is BECounter ctr && ctr.CellBuilt(CtrCell(slot));
            // The server finishes a standing order only when no module comes with the request.
            if (instant) { be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Instant = true }); Sfx.Commit(); }
            else
            {
                // Removal hands the cell's goods back, so pending edits go first and the selection
                // is dropped, as SlotRemove does.
                AutoSave();
                be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Remove = built, Cancel = !built });
                if (built) sel = -1;
                Sfx.Press();
            }
            structPick = null;
            poke.Fire();
        }
    }
}
