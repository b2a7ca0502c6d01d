/*
 * Builds pieces of the stall owner's dialog and turns its buttons and fields into requests sent
 * through be.Send, each one a numbered message carrying a byte array or a packet. Typed values
 * wait in dialog state (lotText, depositText, partName, xferName and the orderRows figures) until
 * a send. Alongside them, ctls caches field controls by key, and gen, sel, structSel, structPick
 * and logLeaf hold the view state. Most handlers end with a sound and poke.Fire, and those that
 * resize the stall, remove a slot or hand it over call AutoSave before sending. The dynamic
 * pricing blocks build one captioned field per figure of order row k, editable only for an admin
 * and saved through SoonSaveOrders; an admin also gets a switch-off plate, plus a note when
 * CrownBuy.Active is false for the order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Gui.Rendering;
using Gui.Widgets;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Widget = Gui.Widgets.Framework.Widget;

namespace EvroRex
{
    public partial class GuiDialogStallOwner : LhBlockDialog {
        #region Page
        /// <summary>one coin kind's pouch in order row i: a solid chip in the kind's own
        ///  colour, its amount field (the order's part of the price when it has one) and
        ///  the kind's unit name.</summary>
        Widget Pouch(int i, bool okP, int pv, int idx) => W.Row(3f,
            new Surface(new Look { Fill = Pal.Hex(CoinHex[idx]), Radius = 5f }, null, 10f, 10f),
            Field("c" + idx + "-" + i, okP ? "" + CoinPart(pv, idx) : "0", 38f,
                v => SetCoin(i, idx, v), 4),
            W.Txt(Lang.Get("evrorex:stall-unit-" + CoinU[idx]), T.Body(14f, Pal.ParchmentDim)));

        /// <summary>the order row's typed lot, limit and limit-days, kept trimmed.</summary>
        void SetLot(int i, string v) => lotText[i] = v.Trim();
        /// <summary>
        /// Limits are trimmed like the lot; the deposit and transfer name setters further down keep
        /// the raw text.
        /// </summary>
        void SetLim(int i, string v) => limText[i] = v.Trim();
        void SetLimDays(int i, string v) => limDaysText[i] = v.Trim();

        /// <summary>sends order row i to the server.</summary>
        void SendGive(int i)
        {
            // Only the row index goes out, as the four bytes of an int; the row's figures are not
            // part of this message.
            Sfx.Press();
            be.Send(BEStall.PktTake, BitConverter.GetBytes(i));
        }
        #endregion
        #region Stock

        /// <summary>a grow plate for one side of the stall: live only on the main block while
        ///  it can still grow, otherwise greyed with the reason.</summary>
        Widget GrowPlate(string how, string key, bool main, bool canGrow, string deny, string cost, float bw) =>
            new Plate(Lang.Get(key), () => {
                    // Growing saves pending edits first but leaves sel as it is, unlike shrinking
                    // and reset.
                    AutoSave();
                    be.Send(BEStall.PktResize, Encoding.UTF8.GetBytes(how));
                    Sfx.Commit();
                }, main && canGrow, deny ?? Lang.Get("evrorex:resize-max"), cost, bw, 30f, 14f, false, null, false, null);

        /// <summary>a shrink plate for one side of the stall: held down to confirm, or a
        ///  greyed plate with the reason when the stall cannot shrink.</summary>
        Widget ShrinkPlate(string how, string key, bool main, bool canShrink, string deny, float bw)
        {
            // The plate is live only on the main block while it can shrink; otherwise clicking
            // just plays the deny sound, and the reason falls back to the resize-min text.
            if (!(main && canShrink))
                return new Plate(Lang.Get(key), () => Sfx.Deny(), false, deny ?? Lang.Get("evrorex:resize-min"), null, bw, 30f, 14f, false, null, false, null);
            // The live plate is a HoldPlate, so the request fires only after the press is held,
            // and the hint names the side from how being "-l" or not.
            return new HoldPlate(Lang.Get(key), () => {
                    AutoSave();
                    be.Send(BEStall.PktResize, Encoding.UTF8.GetBytes(how));
                    // Shrinking drops any selection, because the slot it pointed at may be gone
                    // afterwards.
                    sel = -1;
                    Sfx.Press();
                }, true, null, Lang.Get(how == "-l" ? "evrorex:resize-shrink-l-hint" : "evrorex:resize-shrink-r-hint"), bw, 900, null);
        }

        /// <summary>
        /// Grows ("+l", "+r") or shrinks ("-l", "-r") the stall by one cell on that edge; shrinking
        /// drops the selection, as the shrink plate does.
        /// </summary>
        void Resize(string edge)
        {
            AutoSave();
            be.Send(BEStall.PktResize, Encoding.UTF8.GetBytes(edge));
            if (edge.StartsWith("-")) { sel = -1; Sfx.Press(); }
            else Sfx.Commit();
        }

        /// <summary>asks the server to reset the stall's size.</summary>
        void ResizeReset()
        {
            AutoSave();
            // Reset carries no payload.
            be.Send(BEStall.PktPack, null);
            sel = -1;
            Sfx.Press();
        }

        /// <summary>slot actions: remove, cancel a pending change, finish it at once.</summary>
        void SlotRemove(string slot)
        {
            AutoSave();
            // Removal saves edits and clears sel; cancel and instant below do neither and send
            // only their flag on the same 7319 message.
            be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Remove = true });
            sel = -1;
            Sfx.Press();
        }

        void SlotCancel(string slot)
        {
            be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Cancel = true });
            Sfx.Press();
        }

        void SlotInstant(string slot)
        {
            be.Send(BEStall.PktSlot, new StallSlotPacket { Slot = slot, Instant = true });
            Sfx.Commit();
        }

        /// <summary>drops the structure selection and its picked module.</summary>
        void StructClear()
        {
            // Clearing both fields also unlights every module cell, since a cell is lit only while
            // structPick equals its own module.
            structSel = null;
            structPick = null;
            Sfx.Press();
            poke.Fire();
        }

        /// <summary>one module cell of the structure picker: its icon and name, lit when picked.</summary>
        Widget ModuleCell(string cm, float cellW, bool full)
        {
            // The name box is cellW less 38: the 20 px icon, the 6 px row gap and 6 px of padding
            // on each side, so a 150 px cell leaves 112 px for text.
            bool on = structPick == cm;
            return Clickable(new Surface(on ? Looks.Selected : Looks.Well,
                    W.Pad(EdgeInsets.Symmetric(0f, 6f), W.Row(6f,
                        W.Box(20f, 26f, W.Mid(Icon(CounterLayout.IconModule(cm), 16f, on ? Pal.Brass : Pal.ParchmentDim))),
                        W.Box(cellW - 38f, 26f, W.Txt(Lang.Get(CounterLayout.ModuleKey(cm) + (full ? "" : "-short")),
                            T.OneLine(T.Body(14f, on ? Pal.Parchment : Pal.ParchmentDim)))))),
                    cellW, 28f),
                cellW, 28f, () => {
                    // Picking a module keeps structSel, so only the picked module changes.
                    structPick = cm;
                    Sfx.Press();
                    poke.Fire();
                },
                Lang.Get(CounterLayout.ModuleKey(cm)) + ": " + Lang.Get(CounterLayout.ModuleKey(cm) + "-hint"));
        }
        #endregion
        #region Bank

        /// <summary>puts the given amount and clears the deposit field.</summary>
        void SendPut(long amt)
        {
            // The amount goes out as the eight bytes of a long.
            be.Send(BEStall.PktDeposit, BitConverter.GetBytes(amt));
            depositText = "";
            // gen is bumped and every cached control dropped, not just the deposit field, together
            // with emptying the typed text.
            gen++;
            ctls.Clear();
            Sfx.Commit();
            poke.Fire();
        }

        void SetDeposit(string v) => depositText = v;

        /// <summary>deposits the typed amount, capped by the free room; without a valid
        ///  amount the server is asked with no figure.</summary>
        void SendDeposit(bool okDep, int dep, long free)
        {
            // The sound plays even when no amount was valid.
            Sfx.Commit();
            if (okDep)
            {
                // Math.Min caps the typed amount at the free room, and the long result is sent as
                // eight bytes: typing 500 with 300 free sends 300.
                be.Send(BEStall.PktWithdraw, BitConverter.GetBytes(Math.Min(dep, free)));
                depositText = "";
                gen++;
                ctls.Clear();
                poke.Fire();
                return;
            }
            // Without a valid amount the same message goes out with no payload, so 7302 carries
            // three shapes: eight bytes, none, or the single byte from SendDepositFlag.
            be.Send(BEStall.PktWithdraw, null);
        }

        void SendDepositFlag() => be.Send(BEStall.PktWithdraw, new byte[] { 1 });

        /// <summary>partner roster: remove one by uid, add one by name.</summary>
        void PartnerRemove(StallPartner who)
        {
            // Partners are removed by Uid but added by the typed name.
            be.Send(BEStall.PktPartner, new StallPartnerPacket { Remove = who.Uid });
            Sfx.Press();
        }

        void PartnerAdd(string pn)
        {
            be.Send(BEStall.PktPartner, new StallPartnerPacket { Add = pn });
            partName = "";
            // Only the "partner" control is dropped here, where SendPut and SendDeposit clear the
            // whole cache.
            ctls.Remove("partner");
            gen++;
            Sfx.Commit();
            poke.Fire();
        }

        /// <summary>log paging, clamped to the pages there are.</summary>
        void LogPrev()
        {
            // Stepping back stops at page 0.
            logLeaf = Math.Max(0, logLeaf - 1);
            Sfx.Page();
            poke.Fire();
        }

        void LogNext(int pages)
        {
            // Stepping forward stops at pages - 1: with 5 pages and logLeaf at 4, it stays at 4.
            logLeaf = Math.Min(pages - 1, logLeaf + 1);
            Sfx.Page();
            poke.Fire();
        }

        void OpenJournal()
        {
            Sfx.Press();
            // The journal opens as its own dialog for this stall's position; nothing is sent from
            // here.
            GuiDialogStallJournal.Ask(capi, be.Pos);
        }

        void SendSettle()
        {
            Sfx.Press();
            // Settle carries no payload.
            be.Send(BEStall.PktCharterOut, null);
        }

        /// <summary>hands the stall to the named player.</summary>
        void SetXferName(string v) => xferName = v;

        void SendTransfer(string xn)
        {
            // The name is sent as UTF-8 bytes exactly as typed, since SetXferName keeps it
            // untrimmed.
            AutoSave();
            be.Send(BEStall.PktTransfer, Encoding.UTF8.GetBytes(xn));
        }
        #endregion
        #region Money and orders

        /// <summary>width of one of n cells across the span, 8px apart.</summary>
        static float Split(float span, int n) => (span - 8f * (n - 1)) / n;

        /// <summary>one captioned field of a buy order's dynamic price: editable for an
        ///  admin (money fields keep their spacing), a plain line for everyone else.</summary>
        Widget CrownField(int k, bool admin, string cap, string hint, string key, string text, float w, Action<string> set, int max, bool money) =>
            Captioned(cap, hint, w, admin
                ? Field("c" + key + k, text, w, v => {
                    set(money ? v : v.Trim());
                    // Money fields keep their raw text while the other figures are trimmed, and
                    // every change queues a save of the orders.
                    SoonSaveOrders();
                }, max)
                : W.Box(w, 22f, W.Txt(string.IsNullOrEmpty(text) ? "—" : text, T.OneLine(T.Body(15f)))));

        /// <summary>the base block: the switch-off plate for an admin, the note when
        ///  dynamic pricing is off, then base quote, minimum, step and interval.</summary>
        Widget CrownDynBase(int k, BuyOrder view, float span, float w2, bool admin) => W.Col(6f,
            admin ? W.Row(8f,
                W.Box(120f, 28f, W.Txt(Lang.Get("evrorex:crown-dyn-name"), T.OneLine(T.Body(15f)))),
                new Plate(Lang.Get("evrorex:crown-dyn-off"), () => ClearCrownDyn(k), true, null, Lang.Get("evrorex:crown-dyn-off-hint"), TileH, 28f, 13f, false, null, true, null)) : null,
            !admin || CrownBuy.Active(view) ? null
                : new SizedBox(span, null, W.Txt(Lang.Get("evrorex:crown-dyn-off-note"), T.Caption(13f, Pal.ParchmentDim)), null),
            W.Row(8f,
                BaseQuote(k, w2, admin),
                CrownField(k, admin, Lang.Get("evrorex:crown-f-min"), Lang.Get("evrorex:crown-h-min"), "n", orderRows[k].Min, w2, v => orderRows[k].Min = v, 24, true)),
            W.Row(8f,
                CrownField(k, admin, Lang.Get("evrorex:crown-f-step"), Lang.Get("evrorex:crown-h-step"), "s", orderRows[k].Step, w2, v => orderRows[k].Step = v, 24, true),
                CrownField(k, admin, Lang.Get("evrorex:crown-f-every"), Lang.Get("evrorex:crown-h-every"), "e", orderRows[k].Every, w2, v => orderRows[k].Every = v, 5, false)));

        /// <summary>switches dynamic pricing off: every dynamic figure and its field emptied.</summary>
        void ClearCrownDyn(int k)
        {
            var r = orderRows[k];
            // All nine dynamic figures of the row are set to the empty string in one chained
            // assignment.
            r.Min = r.Step = r.Every = r.Calm = r.Aim = r.Max = r.Resume = r.Decay = r.DecayEvery = "";
            // These suffixes match the keys the CrownField calls use, "c" plus suffix plus k; a
            // key with no cached control, such as when the fields were never built as editable, is
            // skipped.
            foreach (var f in new[] { "n", "s", "e", "c", "t", "m", "r", "d", "de" })
                if (ctls.TryGetValue("c" + f + k, out var c))
                    c.Text = "";
            Sfx.Toggle();
            // The emptied figures go through the same save path as a typed edit.
            SoonSaveOrders();
            poke.Fire();
        }

        /// <summary>the calm and target figures.</summary>
        Widget CrownDynCalm(int k, float w2, bool admin) => W.Col(6f,
            W.Row(8f,
                CrownField(k, admin, Lang.Get("evrorex:crown-f-calm"), Lang.Get("evrorex:crown-h-calm"), "c", orderRows[k].Calm, w2, v => orderRows[k].Calm = v, 7, false),
                CrownField(k, admin, Lang.Get("evrorex:crown-f-target"), Lang.Get("evrorex:crown-h-target"), "t", orderRows[k].Aim, w2, v => orderRows[k].Aim = v, 7, false)));

        /// <summary>the stock block: what is held now, the cap and resume level, then decay.</summary>
        Widget CrownDynStock(int k, BuyOrder view, float w2, bool admin) => W.Col(6f,
            W.Row(8f,
                Captioned(Lang.Get("evrorex:crown-f-now"), Lang.Get("evrorex:crown-h-now"), w2,
                    W.Box(w2, 22f, W.Txt(Lang.Get("evrorex:crown-got-n", view.Stock), T.OneLine(T.Body(15f)))))),
            W.Row(8f,
                CrownField(k, admin, Lang.Get("evrorex:crown-f-max"), Lang.Get("evrorex:crown-h-max"), "m", orderRows[k].Max, w2, v => orderRows[k].Max = v, 7, false),
                CrownField(k, admin, Lang.Get("evrorex:crown-f-resume"), Lang.Get("evrorex:crown-h-resume"), "r", orderRows[k].Resume, w2, v => orderRows[k].Resume = v, 7, false)),
            W.Row(8f,
                CrownField(k, admin, Lang.Get("evrorex:crown-f-decay"), Lang.Get("evrorex:crown-h-decay"), "d", orderRows[k].Decay, w2, v => orderRows[k].Decay = v, 7, false),
                CrownField(k, admin, Lang.Get("evrorex:crown-f-decayevery"), Lang.Get("evrorex:crown-h-decayevery"), "de", orderRows[k].DecayEvery, w2, v => orderRows[k].DecayEvery = v, 5, false)));
        #endregion
    }
}
