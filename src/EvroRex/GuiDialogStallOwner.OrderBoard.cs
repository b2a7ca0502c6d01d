/*
 * Builds the stall owner dialog's board for each buy order and handles edits to orders. Field
 * edits write into that order's row, and most actions end by scheduling a save and firing poke to
 * redraw. Admins get an open/closed toggle and a stock cut that sends a packet through be; other
 * users see read-only boxes. Deleting an order removes its fold state, row and draft entry
 * together, then saves or just redraws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

using Fw = Gui.Widgets.Framework;
using LHCore.Ui;

namespace EvroRex
{
    public partial class GuiDialogStallOwner : LhBlockDialog
    {
        // Crown board: lot and day fields, today's count and the open toggle; admins also get the stock cut.
        Fw.Widget Crown(bool admin, int k, float w4, bool openWant, int gotToday, BuyOrder o)
        {
            var crown = W.Row(8f,
                Soldout(Lang.Get("evrorex:crown-f-lot"), Lang.Get("evrorex:crown-h-lot"), "l", orderRows[k].Lot, w4,
                    s => orderRows[k].Lot = s, 5, false),
                Soldout(Lang.Get("evrorex:crown-f-day"), Lang.Get("evrorex:crown-h-day"), "y", orderRows[k].Day, w4,
                    s => orderRows[k].Day = s, 7, false),
                Soldout(Lang.Get("evrorex:crown-f-got"), Lang.Get("evrorex:crown-h-got"), w4,
                    W.Box(w4, 22f,
                        W.Txt(Lang.Get("evrorex:crown-got-n", gotToday), T.OneLine(T.Body(15f))))),
                Soldout(Lang.Get("evrorex:crown-f-open"), Lang.Get("evrorex:crown-h-open"), w4,
                    admin
                        ? new Plate(Lang.Get(openWant ? "evrorex:crown-open-on" : "evrorex:crown-open-off"),
                            () => {
                                // Want holds the flipped state as a string: "0" when the order was
                                // open, otherwise "1". The button only reflects the openWant
                                // passed in, so poke must fire for the label to change.
                                orderRows[k].Want = openWant ? "0" : "1";
                                Sfx.Toggle();
                                SoonSaveOrders();
                                poke.Fire();
                            }, true, null, null, w4, 30f, 14f, false, null, !openWant, null)
                        : W.Box(w4, 22f,
                            W.Txt(Lang.Get(openWant ? "evrorex:crown-open-on" : "evrorex:crown-open-off"),
                                T.OneLine(T.Body(15f))))));
            return admin
                ? W.Col(6f, crown,
                    W.Row(8f,
                        Soldout(Lang.Get("evrorex:crown-f-cut"), Lang.Get("evrorex:crown-h-cut"), "x", orderRows[k].Cut, w4,
                            s => orderRows[k].Cut = s.Trim(), 7, false),
                        W.Col(2f,
                            W.Txt(" ", T.Caption(12f)),
                            new Plate(Lang.Get("evrorex:crown-cut-do"), () => {
                                    // A cut is refused while order edits are unsaved, or unless
                                    // Cut parses as a positive integer. For example, "12" sends
                                    // 12, while "0" or "abc" plays Deny. The button is also
                                    // disabled while OrdersDirty is set.
                                    if (OrdersDirty || !int.TryParse(orderRows[k].Cut, out int qty) || qty <= 0) { Sfx.Deny(); return; }
                                    // The order's Code is sent with its index, as an empty string
                                    // when null.
                                    be.Send(BEStall.PktCrownStock, new CrownStockPacket { Index = k, Qty = qty, Code = o.Code ?? "" });
                                    orderRows[k].Cut = "";
                                    // Clearing Cut alone would leave the old input showing, so the
                                    // text control keyed "cx" plus k is emptied too.
                                    if (ctls.TryGetValue("cx" + k, out var t)) { t.Text = ""; }
                                    Sfx.Press();
                                    poke.Fire();
                                }, !OrdersDirty, Lang.Get("evrorex:crown-cut-wait"), null, 140f, 30f, 14f, false, null, false, null))))
                : crown;
        }

        /// <summary>A crown order field under its caption and hint; edits go through set.</summary>
        Fw.Widget Soldout(string cap, string hint, string key, string text, float w, Action<string> save, int max, bool money)
            => Captioned(cap, hint, w, Field("c" + key, text, w, set(save, money), max));

        /// <summary>A read-only crown figure under its caption and hint.</summary>
        Fw.Widget Soldout(string cap, string hint, float w, Fw.Widget box) => Captioned(cap, hint, w, box);

        void ToggleWorn(BuyOrder o)
        {
            o.Worn = !o.Worn;
            Sfx.Toggle();
            SoonSaveOrders();
            poke.Fire();
        }

        void DeleteOrder(int k, string foldKey)
        {
            crownFolds.Remove(foldKey);
            // The row and the draft entry are removed at the same index k so they stay aligned.
            // Incrementing gen and clearing ctls then discards controls that were keyed by the old
            // indices.
            DropOrderRow(k);
            draft.RemoveAt(k);
            gen++;
            ctls.Clear();
            // The orders are saved at once only when they are valid; otherwise the dialog just
            // redraws.
            if (OrdersValid()) { SaveOrders(); } else { poke.Fire(); }
        }

        /// <summary>
        /// Wraps a field setter so each edit is trimmed, except when money is set, where the value
        /// is kept as typed. Each edit then schedules a save.
        /// </summary>
        Action<string> set(Action<string> set, bool money = false)
        {
            return v => {
                set(money ? v : v.Trim());
                SoonSaveOrders();
            };
        }
    }
}
