/*
 * Builds the owner's stall panel: a plan of module tiles on the left and, on the right, a menu for
 * the selected slot or a legend. StructView keeps structSel valid, counts slot states and hands
 * the chosen slot to SlotMenu. SlotMenu takes one of three paths: built, ordered but still in
 * progress, or empty with module choices. Clicks store picks in structPick and call poke.Fire() to
 * rebuild. Slot changes go out as packet 7319, partner rights as 7321 and packing as ResizePack,
 * with AutoSave called before remove and pack.
 */
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using static LHCore.Ui.T;

namespace EvroRex
{
    public partial class GuiDialogStallOwner : LhBlockDialog
    {
        private Widget StructView()
        {
            StallLayout l;
            int canBuild, needMat, built;
            string moduleTxt;
            // Only a BEBigStall has a plan; any other stall gets an empty caption, and everything
            // below relies on big.
            if (!(be is BEBigStall big)) return W.Txt("", Caption(14));
            l = big.Layout;
            // Drops a selection whose slot is no longer in the layout, for example after a shrink,
            // so SlotMenu is never built for a missing slot.
            if (structSel != null && !l.SlotExists(structSel)) structSel = null;
            canBuild = 0; needMat = 0; built = 0;
            // Each slot falls into exactly one count. With 5 slots, 2 unordered, 1 ordered and
            // built, and 2 ordered but unbuilt, this gives built 1, needMat 2, canBuild 2.
            foreach (string sid in l.Slots())
            {
                if (!l.SlotOrdered(sid)) canBuild++;
                else if (big.SlotBuilt(sid)) built++;
                else needMat++;
            }
            // The standard layout type gets its own legend text key; every other type shares the
            // general one.
            moduleTxt = Lang.Get("evrorex:struct-help", Lang.Get("evrorex:type-" + l.Type)) + "\n"
                + Lang.Get(l.Type == "standard" ? "evrorex:stallplan-legend-std" : "evrorex:stallplan-legend");
            // no slot picked yet: open the first one
            if (structSel == null)
            {
                // Takes the first slot in enumeration order and stops; if the layout has no slots,
                // structSel stays null and StructLegend fills the right column.
                foreach (string sid in l.Slots()) { structSel = sid; break; }
            }
            // The resize box appears only once the stall is built, and the sign name field only
            // when the layout has a sign; the slot menu is keyed by the selected slot id, so the
            // key changes whenever another slot is chosen.
            return W.RowTop(16f,
                W.Col(10f,
                    W.Row(10f,
                        W.Caps(Lang.Get("evrorex:struct-scheme")),
                        Info(moduleTxt),
                        W.Txt(Lang.Get("evrorex:struct-count", built, needMat, canBuild), OneLine(Caption(14, Pal.Muted)))),
                    new Surface(Looks.Well, W.Pad(14, StallScheme.Build(l, 442, (s, w, h) => StructTile(big, s, w, h), true, 50, false)), 470),
                    LegendRow(),
                    big.Built ? ResizeBox(big, 470) : null,
                    l.Sign ? W.Row(10, W.Caps(Lang.Get("evrorex:stall-signname")), Field("shopname", shopName, 260, v => shopName = v, 24), Info(Lang.Get("evrorex:stall-signname-hint", be.OwnerName ?? ""))) : null),
                W.Box(300, null, structSel == null ? StructLegend(big) : new Rise(SlotMenu(big, structSel), 8, 220, new ValueKey<string>("menu-" + structSel))));
        }

        // tile legend: 0 is free, 1 is pegs, 2 is done
        private Widget StructLegend(BEBigStall big = null)
        {
            // A counter module face serves as the sample tile for all three states.
            return W.Col(10,
                W.Caps(Lang.Get("evrorex:struct-menu-none")),
                new SizedBox(300, null, W.Txt(Lang.Get("evrorex:struct-menu-none-hint"), T.Body(15, Pal.ParchmentDim))),
                W.Rule(300),
                Item("counter", 0, Lang.Get("evrorex:struct-legend-free")),
                Item("counter", 1, Lang.Get("evrorex:struct-legend-pegs")),
                Item("counter", 2, Lang.Get("evrorex:struct-legend-done")));
            // Draws one 40 by 40 sample tile in the given state beside its label.
            Widget Item(string module, int kind, string label)
            { return W.Row(10, TileFace(module, kind, false, 40f, 40f, false), new SizedBox(250, null, W.Txt(label, Caption(14, Pal.ParchmentDim)))); }
        }

        // the resize controls plus the pack button
        private Widget ResizeBox(BEBigStall big, float width)
        {
            StallLayout l = big.Layout;
            // Admins get the same resize and pack rights as the main owner; partners get the
            // denial text.
            bool main = be.IsMainOwner(capi.World.Player) || BlockStall.IsAdmin(capi.World.Player);
            string deny = main ? null : Lang.Get("evrorex:partner-denied");
            // Four buttons share the width after 20 of padding and three 8-wide gaps; a width of
            // 470 gives (470 - 44) / 4 = 106.5 each.
            float bw = (width - 20 - 8 - 8 - 8) / 4f;
            // Resized gives null when no bigger or smaller layout exists; only the right edge is
            // probed, and the flags it sets also cover the left-edge buttons.
            bool canGrow = BEBigStall.Resized(l, "+r") != null, canShrink = BEBigStall.Resized(l, "-r") != null;
            // bigger parts charge the difference
            StallLayout target = BEBigStall.Resized(l, "+r");
            // Shows the maximum-size text when no bigger layout exists, the free text in creative
            // mode, and otherwise the material difference between the current and grown layout,
            // which also depends on big.YardBuilt.
            string cost = target == null ? Lang.Get("evrorex:resize-max") : Creative ? Lang.Get("evrorex:resize-cost-free") : Lang.Get("evrorex:resize-cost", BEBigStall.MatsText(BEBigStall.CostDiff(l, target, big.YardBuilt)));
            // The grow buttons are enabled only for the main owner or an admin while growing is
            // possible; the hold hint is passed only when there is no denial text.
            Widget WEdge(string edge, string tl) => new HoldPlate(Lang.Get(tl), () => Resize(edge), main && canGrow, deny, deny == null ? Lang.Get("evrorex:resize-hold") : null, bw, 900);
            Widget Shrink(string edge, string tl) => new HoldPlate(Lang.Get(tl), () => Resize(edge), main && canShrink, deny, deny == null ? Lang.Get("evrorex:resize-hold") : null, bw, 900) { Danger = true };
            // Pack saves first, then sends an empty StallSlotPacket under ResizePack; anyone else
            // gets a disabled plate that only plays the deny sound.
            return new Surface(Looks.Well, W.Pad(10, W.Col(8,
                W.Row(10, W.Caps(Lang.Get("evrorex:resize-title")), W.Txt(StallLayout.WidthText(l.Width), OneLine(Caption(14, Pal.Muted)))),
                new SizedBox(width - 20, null, W.Txt(cost, Caption(14))),
                W.Row(8, WEdge("+l", "evrorex:resize-grow-l"), WEdge("+r", "evrorex:resize-grow-r"), Shrink("-l", "evrorex:resize-shrink-l"), Shrink("-r", "evrorex:resize-shrink-r")),
                main
                    ? (Widget)new HoldPlate(Lang.Get("evrorex:pack-button"), () => { AutoSave(); be.Send(BEStall.PktPack, new StallSlotPacket()); Sfx.Commit(); }, true, null, Lang.Get("evrorex:pack-hint"), width - 20, 900) { Danger = true }
                    : new Plate(Lang.Get("evrorex:pack-button"), () => Sfx.Deny(), false, deny, null, width - 20))), width);
        }

        // the key: what each built-tile look means
        private Widget LegendRow()
        {
            // The same three sample faces as the legend, at 24 by 24, in one row under the plan.
            return W.Row(16, W.Row(6, TileFace("counter", 0, false, 24f, 24f, false), W.Txt(Lang.Get("evrorex:legend-free"), OneLine(Caption(13)))),
                W.Row(6, TileFace("counter", 1, false, 24f, 24f, false), W.Txt(Lang.Get("evrorex:legend-pegs"), OneLine(Caption(13)))),
                W.Row(6, TileFace("counter", 2, false, 24f, 24f, false), W.Txt(Lang.Get("evrorex:legend-done"), OneLine(Caption(13)))));
        }

        #region structure : the stall plan - one module tile per slot

        // the slot's menu: what is there, materials ticking in (empty) or the strike progress (order in flight)
        private Widget SlotMenu(BEBigStall big, string slot)
        {
            StallLayout l = big.Layout;
            // An empty string means no module has been ordered for this slot.
            string inPlace = l.SlotModule(slot);
            Widget head = W.Col(2, W.Txt(l.SlotTitle(slot), OneLine(Strong(15, Pal.Parchment))),
                W.Txt(inPlace == "" ? Lang.Get("evrorex:struct-state-free") : Lang.Get(l.ModuleKey(slot, inPlace)), OneLine(Caption(14, inPlace == "" ? Pal.Muted : Pal.Brass))));
            // The built check comes before the ordered check, so a built slot always shows the
            // remove view, even though it also has a module.
            if (big.SlotBuilt(slot))
            {
                int pegs = 0;
                // Counts the places whose PlaceSlot is this slot, out of be.Places.
                for (int i = 0; i < be.Places; i++) if (big.PlaceSlot(i) == slot) pegs++;
                // Only IsMainOwner may remove, without the admin check that resize uses. Remove
                // saves, sends 7319 with Remove set, and resets sel to -1.
                return W.Col(8, head, W.Rule(300),
                    W.Row(10, W.Box(266, null, W.Txt(Lang.Get("evrorex:struct-built", pegs), T.Body(15, Pal.ParchmentDim))), Info(Lang.Get("evrorex:struct-built-hint"))),
                    be.IsMainOwner(capi.World.Player)
                        ? (Widget)new HoldPlate(Lang.Get("evrorex:struct-remove"), () => { AutoSave(); be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Remove = true }); sel = -1; Sfx.Press(); }, true, null, Lang.Get("evrorex:struct-remove-hint"), 200, 900) { Danger = true }
                        : new Plate(Lang.Get("evrorex:struct-remove"), () => Sfx.Deny(), false, Lang.Get("evrorex:partner-denied"), null, 200));
            }
            // Ordered but not yet built: shows progress in place of the choices.
            if (inPlace != "")
            {
                // Returns the text of the materials still missing and gives strikes done, strikes
                // needed and whether work is under way.
                string left = big.SlotProgress(slot, out int strikes, out int max, out bool working);
                // Cancelling an order sends 7319 with Cancel set and has no owner check here; the
                // instant finish plate appears only in creative mode.
                return W.Col(8, head, W.Rule(300),
                    new SizedBox(300, null, W.Txt(Lang.Get(working ? "evrorex:struct-pegs-work" : "evrorex:struct-pegs-bring"), T.Body(15, Pal.ParchmentDim))),
                    new SizedBox(300, null, W.Txt(Lang.Get("evrorex:struct-pegs-mats", left), Caption(14))),
                    new SizedBox(300, null, W.Txt(Lang.Get("evrorex:struct-pegs-strikes", strikes, max), Caption(14))),
                    new HoldPlate(Lang.Get("evrorex:struct-cancel-order"), () => { be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Cancel = true }); Sfx.Press(); }, true, null, Lang.Get("evrorex:struct-cancel-order-hint"), 200, 900),
                    Creative ? (Widget)new Plate(Lang.Get("evrorex:struct-finish-instant"), () => { be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Instant = true }); Sfx.Commit(); }, true, null, Lang.Get("evrorex:struct-build-instant-hint"), 200) : null);
            }
            // Empty slot: each choice this slot allows becomes a clickable row.
            string[] choices = l.SlotChoices(slot);
            var options = new List<Widget>();
            foreach (string id in choices)
            {
                string go = id;
                bool on = structPick == id;
                // icon row, highlighted on pick
                Surface o = new Surface(on ? Looks.Selected : Looks.Well, W.Pad(EdgeInsets.Symmetric(0, 8), W.Row(10, W.Box(22, 30, W.Mid(Icon(StallLayout.IconModule(slot, id), 20, on ? Pal.Brass : Pal.ParchmentDim))), W.Box(244, 30, W.Txt(Lang.Get(l.ModuleKey(slot, id)), OneLine(T.Body(15, on ? Pal.Parchment : Pal.ParchmentDim)))))), 300, 32);
                // A click stores the pick and calls poke.Fire(), so the rebuilt rows show the new
                // highlight; each module's hint key is its module key plus "-hint".
                options.Add(Clickable(o, 300, 32, () => { structPick = go; Sfx.Press(); poke.Fire(); }, Lang.Get(l.ModuleKey(slot, id) + "-hint")));
            }
            Widget needs = null;
            if (structPick != null)
            {
                // When no stage is found, the cost line shows no materials and 0 strikes.
                StallSiteStage st = l.SlotStageFor(slot, structPick);
                var mats = new StringBuilder();
                // Joins the materials with commas, so two materials read "name ×4, name ×2".
                foreach (StallSiteMaterial m in st?.Materials ?? Array.Empty<StallSiteMaterial>()) { if (mats.Length > 0) mats.Append(", "); mats.Append(Lang.Get(m.Name)).Append(" ×").Append(m.Qty); }
                needs = W.Col(2, new SizedBox(300, null, W.Txt(Lang.Get("evrorex:struct-cost", mats.ToString(), st != null ? st.Strikes : 0), Caption(14))));
            }
            // Confirm stays disabled until a module is picked. Cancel clears both the slot and the
            // pick, but the next StructView reselects the first slot whenever the layout has any.
            return W.Col(8, head, W.Rule(300), W.Caps(Lang.Get("evrorex:struct-choose")), W.Col(3, options.ToArray()), needs,
                W.Row(8, new Plate(Lang.Get("evrorex:struct-confirm"), () => ConfirmSlot(slot, false), structPick != null, Lang.Get("evrorex:struct-pick-first"), null, 150, 32, 15, structPick != null),
                    Creative ? (Widget)new Plate(Lang.Get("evrorex:struct-build-instant"), () => ConfirmSlot(slot, true), structPick != null, Lang.Get("evrorex:struct-pick-first"), Lang.Get("evrorex:struct-build-instant-hint"), 150) : null,
                    new Plate(Lang.Get("evrorex:struct-cancel"), () => { structSel = null; structPick = null; Sfx.Press(); poke.Fire(); }, true, null, null, 100, 32, 15, false, null, true)));
        }

        #endregion

        #region partners : the owner's work card - rights per partner

        /// <summary>
        /// Builds one chip per right in RightOrder; the partner's rights form a bit mask, one bit
        /// per StallRight.
        /// </summary>
        private Widget RightsRow(StallPartner who, bool main)
        {
            var chips = new List<Widget>();
            foreach (StallRight r in RightOrder)
            {
                StallRight rr = r;
                bool on = (who.Rights & (int)rr) != 0;
                // A partner who is not the main owner sees read-only tick or cross labels instead
                // of toggles.
                if (!main) { chips.Add(W.Txt((on ? "✓ " : "✗ ") + Lang.Get("evrorex:right-" + rr.ToString().ToLowerInvariant()), OneLine(Caption(13, on ? Pal.Brass : Pal.Muted)))); continue; }
                chips.Add(new Plate(Lang.Get("evrorex:right-" + rr.ToString().ToLowerInvariant()), () =>
                {
                    // Clears the bit if it is set and sets it if not; with Rights 5 and a right
                    // worth 4 that is on, the result is 1.
                    int v = on ? (who.Rights & ~(int)rr) : (who.Rights | (int)rr);
                    // The local copy is updated before sending, so the rebuild fired below already
                    // shows the new state.
                    who.Rights = v;
                    be.Send(BEStall.PktPartner, new StallPartnerPacket { Uid = who.Uid, Rights = v });
                    Sfx.Toggle(); poke.Fire();
                }, true, null, Lang.Get("evrorex:right-" + rr.ToString().ToLowerInvariant() + "-hint"), 0, 26, 13, on, null, !on));
            }
            // Indents the chip row by 12 on the left so it sits under its partner's entry.
            return W.Pad(EdgeInsets.Only(12, 0, 0, 0), W.Row(4, chips.ToArray()));
        }
        #endregion
    }
}
