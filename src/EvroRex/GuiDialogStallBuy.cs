/*
 * Builds the buyer's side of a stall. It reads offers, prices, limits, discounts and buy orders
 * from the stall entity and redraws the whole body each time the shared poke fires. Identical
 * offers on several places are merged into one tile and sorted. The tiles can be filtered by
 * sector, and the focused group gets a detail panel where the quantity is chosen in whole lots. A
 * second tab lists the stall's buy orders for the player to fill. Purchases, pours and sales go
 * out through be.Send, and the stall's Synced event fires poke again, so the view follows the
 * server. The constructor subscribes to Synced and OnGuiClosed unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LHCore.Ui;
using Gui;
using Gui.Widgets.Controls;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EvroRex
{
    /// Bando del venditore per il pubblico: cosa si vende, a quale prezzo e per quanto altro.
    /// Si acquista in lotti di pezzi interi (mai pezzi rotti): con la quantità si scelgono
    /// quanti lotti. Quanto il compratore ne può prendere lo dice il banco — raccolta,
    /// finestra dei turni, budget.
    public class GuiDialogStallBuy : LhBlockDialog
    {
        /// <summary>
        /// Shared redraw signal, handed to the Live body. Every click handler changes a field and
        /// then fires it, and so does every sync from the stall.
        /// </summary>
        private readonly Poke poke = new Poke();
        private readonly BEStall be;
        /// <summary>
        /// Place index of the offer to show. It may name any place of a merged group. BuildBody
        /// moves it to the first group's representative when it points at an empty or out-of-range
        /// place.
        /// </summary>
        private int focus;
        private int page = -1;
        private bool ordersTab;
        /// <summary>
        /// Chosen count per place, in lots and not in pieces. BuildBody resizes it to be.Places and
        /// raises every entry to at least 1.
        /// </summary>
        private int[] lots = Array.Empty<int>();
        /// Un campo di testo per offerta (pezzi), per chiave.
        private readonly Dictionary<int, TextEditingController> qtyCtl = new Dictionary<int, TextEditingController>();

        /// <summary>
        /// Width shared by the sector bar wrap, the rules, the charter notice and the order rows.
        /// </summary>
        private const float RowW = 800;
        protected override double InteractionRange { get { return be.DialogRange(capi); } }
        /// Contenitore scelto per versare (indice assoluto), -1 = il primo idoneo.
        private int pourPick = -1;
        /// <summary>
        /// Sector filters for the goods tab and the orders tab. "all" means no filter, and each
        /// falls back to "all" once its sector has nothing left.
        /// </summary>
        private string cat = "all";
        private string ocat = "all";

        public override string DialogCode { get { return "lhstall-buy"; } }
        protected override string Title { get { return Lang.Get("evrorex:stall-buy-title", string.IsNullOrEmpty(be.OwnerName) ? "?" : be.OwnerName); } }

        /// <summary>
        /// A duplicate dialog returns before subscribing, so only the window that really opened
        /// listens for syncs.
        /// </summary>
        public GuiDialogStallBuy(BEStall be, ICoreClientAPI capi, int focus, bool orders = false) : base(be.Pos, null, capi)
        {
            this.be = be; this.focus = focus; this.ordersTab = orders;
            if (IsDuplicate) return;
            be.Synced += OnSynced;
        }

        /// Apre sulla bacheca degli ordini o su un obiettivo in vendita.
        public void Focus(int at, bool orders = false)
        {
            focus = at; page = -1; ordersTab = orders;
            poke.Fire();
        }
        void OnSynced() { poke.Fire(); }
        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            // Detaches from the stall so that later syncs stop redrawing a closed window.
            be.Synced -= OnSynced;
        }

        /// <summary>
        /// The pcs value is used only when the controller is first made. After that the text
        /// changes only through SetQty or the user.
        /// </summary>
        private TextEditingController QtyCtl(int k, int pcs)
        {
            if (!qtyCtl.TryGetValue(k, out var c)) { c = new TextEditingController(pcs.ToString()); qtyCtl[k] = c; }
            return c;
        }
        /// <summary>
        /// Writes the lot count and mirrors it into the field as pieces, e.g. lot 4 and 3 lots give
        /// "12". The text is set only when it differs, so an equal value is not rewritten.
        /// </summary>
        private void SetQty(int k, int newLots, int lot)
        {
            lots[k] = newLots;
            var c = QtyCtl(k, newLots * lot);
            var s = (newLots * lot).ToString();
            if (c.Text != s) c.Text = s;
            poke.Fire();
        }

        /// Settore del commercio di un'offerta.
        private string CatOf(int i)
        {
            // Liquid places never look at the Goods stack; they always count as pottery.
            if (!be.IsLiquidPlace(i)) return CatOfStack(be.Goods[i]);
            return "pottery";  // il liquido è sempre vasellame
        }
        private string CatOfStack(ItemStack st)
        {
            // The first matching flag wins, in the order written. A stack flagged both Tool and
            // Weapon lands in "tools", and Bulk food lands in "bulk" before "food".
            var g = StallGoods.Of(capi.World, st);
            if ((g & Goods.Tool) != 0) return "tools";
            if ((g & (Goods.Weapon | Goods.Long | Goods.Shield)) != 0) return "weapons";
            if ((g & (Goods.Clothes | Goods.Armor)) != 0) return "clothes";
            if ((g & Goods.Bulk) != 0) return "bulk";
            if ((g & (Goods.Food | Goods.Produce | Goods.Meat | Goods.Meal | Goods.Carcass)) != 0) return "food";
            if ((g & (Goods.Textile | Goods.Hide)) != 0) return "hides";
            if ((g & (Goods.Liquid | Goods.Pottery)) != 0) return "pottery";
            if ((g & Goods.Build) != 0) return "build";
            return "other";
        }
        /// <summary>
        /// Button order of the sector bar, with "all" first. Sectors missing here never get a
        /// button.
        /// </summary>
        private static readonly string[] Cats = { "all", "food", "bulk", "tools", "weapons", "clothes", "hides", "pottery", "build", "other" };
        /// Scorciatoie di settore, a capo se non stanno in riga.
        private Widget CatBar(Dictionary<string, int> catN, int all, string current, Action<string> pick)
        {
            // Solo i settori con qualcosa da vedere; con un settore solo la barra non serve.
            if (catN.Count <= 1) return null;
            var rows = new List<Widget>();
            var row = new List<Widget>();
            float rowW = 0;
            foreach (var id in Cats)
            {
                int n = id == "all" ? all : (catN.TryGetValue(id, out var c) ? c : 0);
                if (n == 0) continue;
                var lbl = Lang.Get("evrorex:buy-cat-" + id) + "  " + n;
                var w = 24 + lbl.Length * 8.4f;
                if (rowW + w > RowW && row.Count > 0)
                {
                    rows.Add(W.Row(6, row.ToArray()));
                    row = new List<Widget>();
                    rowW = 0;
                }
                // Each button captures its own sector id, and clicking it hands the id to the pick
                // callback before the redraw.
                var k = id;
                bool on = current == k;
                row.Add(new Plate(lbl, () => { pick(k); Sfx.Toggle(); poke.Fire(); },
                    width: w, height: 28, fontSize: 14, selected: on));
                rowW += w + 6;
            }
            if (row.Count > 0) rows.Add(W.Row(6, row.ToArray()));
            return W.Col(6, rows.ToArray());
        }
        /// Nome corto per la vetrina (il dettaglio resta sulla scheda).
        private static string TileName(string name)
        {
            // Names up to 28 characters stay whole. A longer name is cut before " (" if that
            // starts within the first 28 characters, otherwise at 27 characters plus an ellipsis.
            if (name.Length <= 28) return name;
            // "Tre uova d'anatra e bantam (3 Teglie in ceramica grezza)" → "Tre uova d'anatra e bantam"
            int p = name.IndexOf(" (", StringComparison.Ordinal);
            if (p > 0 && p <= 28) return name.Substring(0, p);
            return name.Substring(0, 27).TrimEnd() + "…";
        }

        protected override Widget Body()
        {
            // The body is a Live widget built by BuildBody, given 500 and the shared poke.
            return new Live(BuildBody, 500, poke);
        }

        /// <summary>
        /// Runs on every redraw, and its steps keep this order. It syncs lots to the place count,
        /// groups and sorts the offers, settles the focus and the panel, builds the sector bar and
        /// tile grid, builds the detail panel, and then returns the goods or orders layout.
        /// </summary>
        private Widget BuildBody()
        {
            int cnt = be.Places;
            // Un numero di lotti per banco, almeno uno.
            if (lots.Length != cnt)
            {
                // Array.Resize keeps the counts of places that still exist, and only the new zero
                // entries are raised to 1.
                Array.Resize(ref lots, cnt);
                for (int i = 0; i < cnt; i++) if (lots[i] < 1) lots[i] = 1;
            }
            // Player's money, used by the panel's money check and by the credits line.
            long have = SyriLor.Count(capi.World.Player);

            // Merce da prendere, raggruppata: due uova d'anatra e una di bantam sono la
            // stessa offerta con due banchi — il compratore vede una riga sola con quanto
            // c'è in tutto.
            var idx = new List<int>();
            for (int i = 0; i < cnt; i++)
                if (be.Goods[i] != null) idx.Add(i);

            // Merges places quadratically. The lowest place index of each offer becomes its
            // representative, and the group's stock is be.AvailableOffer of that representative.
            var groups = new List<(int rep, int stock)>();
            foreach (var k in idx)
            {
                if (groups.Exists(x => be.SameOffer(x.rep, k))) continue;
                groups.Add((rep: k, stock: be.AvailableOffer(k)));
            }
            // Prima ciò che si può comprare, poi i lotti incompleti, poi ciò che non ha
            // prezzo; a parità, per nome.
            int us((int rep, int stock) x) => be.Price[x.rep] > 0
                ? (be.IsLiquidPlace(x.rep) || be.Crown || x.stock >= Math.Max(1, be.Lot[x.rep]) ? 0 : 1) : 2;
            // Equal ranks are ordered by display name, ignoring case under the current culture.
            groups.Sort((a, b) =>
            {
                int c = us(a).CompareTo(us(b));
                return c != 0 ? c : string.Compare(be.Goods[a.rep].GetName(), be.Goods[b.rep].GetName(),
                    StringComparison.CurrentCultureIgnoreCase);
            });
            // Index into groups of the panel's offer. A focus on any member of a group selects
            // that group. Without a valid focus the first group is used and focus moves to its
            // representative. With no groups the panel stays -1 and there is no detail panel.
            int panel = -1;
            if (focus >= 0 && focus < cnt && be.Goods[focus] != null)
                for (int i = 0; i < groups.Count; i++)
                    if (groups[i].rep == focus || SameGroup(groups[i].rep, focus)) { panel = i; break; }
            if (panel < 0 && groups.Count > 0) { panel = 0; focus = groups[0].rep; }

            // Settori: la bancarella non è più un'unica lista cronologica.
            var catN = new Dictionary<string, int>();
            var gcat = new string[groups.Count];
            for (int gi = 0; gi < groups.Count; gi++)
            {
                gcat[gi] = CatOf(groups[gi].rep);
                catN[gcat[gi]] = catN.TryGetValue(gcat[gi], out var a) ? a + 1 : 1;
            }
            // Filtro salvato ma sparito (l'ultima offerta del settore è andata via):
            // torna a "tutto".
            if (cat != "all" && !catN.ContainsKey(cat)) cat = "all";
            // The "all" button shows the number of groups.
            var catBar = CatBar(catN, groups.Count, cat, c => cat = c);

            var tiles = new List<Widget>();
            for (int gi = 0; gi < groups.Count; gi++)
            {
                // The filter hides tiles only. The focused panel stays open even when its group is
                // filtered out of the grid.
                if (cat != "all" && gcat[gi] != cat) continue;
                var (i, poolStock) = groups[gi];
                var st = be.Goods[i];
                int k = i;
                int price = be.Price[i];
                int lot = Math.Max(1, be.Lot[i]);
                bool liquid = be.IsLiquidPlace(i);
                // Il prezzo della pagina può essere più onesto di quello esposto.
                bool priced = price > 0;
                int d0 = priced ? be.DiscountFor(capi.World.Player, i, out _) : 0;
                // A priced, non-liquid offer on a non-crown stall with less than one lot in the
                // pool. Its tile is drawn at 0.4 opacity with the "none" tag. For example, lot 6
                // with stock 4 qualifies.
                bool fullLot = !liquid && !be.Crown && priced && poolStock < Math.Max(1, be.Lot[i]);
                string price50 = SyriLor.Format(BEStall.DiscPrice(price, d0));
                // The discounted price is used. When its formatted text runs past 8 characters,
                // StallPrice.ToText is used instead.
                string priceText = price50.Length <= 8 ? price50 : StallPrice.ToText(BEStall.DiscPrice(price, d0));
                // The lot size is shown only when it is above 1 and the place is not a liquid.
                string lotText = liquid ? "" : (lot > 1 ? lot.ToString() : "");

                var tile = new Surface(gi == panel ? Looks.Selected : fullLot ? Looks.Well : Looks.Slot,
                    new Opacity(fullLot ? 0.4f : 1, W.Mid(new ItemStackDisplay(st, 36, 36, 48, true))), 48, 48);
                var layers = new List<Widget> { tile };
                // Pezzi per lotto, in basso a destra.
                if (lotText.Length > 0)
                    layers.Add(new Positioned(right: 4, bottom: 1,
                        child: W.Txt(lotText, T.Num(13, Pal.Parchment))));
                // Sconto, in alto a destra.
                if (d0 > 0)
                    layers.Add(new Positioned(top: 1, right: 3,
                        child: W.Txt(Lang.Get("evrorex:disc-tile", d0), T.Num(12, Pal.Good))));
                var priceW = fullLot ? W.Tag(Lang.Get("evrorex:stall-tile-none"), quiet: true)
                    : priced ? W.Tag(priceText) : W.Tag("—", quiet: true);
                // The icon is wrapped in a Stack only when there are overlays on top of it.
                var tileW = W.Box(66, 72, W.ColC(3, layers.Count > 1 ? new Stack(layers.ToArray()) : tile, priceW));
                // Clicking a tile focuses the group's representative place.
                tiles.Add(GuiDialogStallOwner.Clickable(tileW,
                    66, 72, () => { focus = k; Sfx.Toggle(); poke.Fire(); }));
            }
            var grid = new List<Widget>();
            // Filtrata o vuota — la stessa risposta.
            for (int i2 = 0; i2 < tiles.Count; i2 += 7)
                grid.Add(W.Row(6, tiles.GetRange(i2, Math.Min(7, tiles.Count - i2)).ToArray()));
            var leftCol = tiles.Count == 0
                ? (Widget)new SizedBox(width: 504, child: W.Txt(Lang.Get("evrorex:stall-nothing"), T.Body(15, Pal.Muted)))
                : grid.Count <= 4 ? W.Col(6, grid.ToArray()) : new ScrollWell(W.Col(6, grid.ToArray()), 512, 348);

            // ---- Scheda dell'obiettivo ----
            Widget panelW = null;
            if (panel >= 0)
            {
                // The panel always works on the representative place, and k is the copy its
                // closures keep.
                int i = groups[panel].rep;
                int k = i;
                var st = be.Goods[i];
                int price = be.Price[i];
                int lot = Math.Max(1, be.Lot[i]);
                int stock = be.AvailableOffer(i);
                // left is how many pieces the buyer may still take, and wait comes with it for the
                // limit text. int.MaxValue counts as no limit, which is how the limit line is
                // chosen below.
                int left = be.LimitLeft(capi.World.Player.PlayerUID, i, out double wait);
                int d0 = be.DiscountFor(capi.World.Player, i, out string disc);
                // prF keeps the listed price for the discount line and the overprice check. From
                // here on, price is the discounted one used for the total.
                int prF = price;
                price = BEStall.DiscPrice(price, d0);
                // Whole lots the buyer may take, kept between 1 and 1000. With stock 10, left 7
                // and lot 3 it is 7/3 = 2. When nothing can be taken it is still 1, and the why
                // text disables the button.
                int maxLots = Math.Clamp(Math.Min(stock, left) / lot, 1, 1000);
                // A sync can shrink stock or the limit below the stored choice, so the choice is
                // cut down to fit.
                if (lots[i] > maxLots) lots[i] = maxLots;
                // The product is taken as long so that a large price times many lots cannot
                // overflow int.
                long total = (long)price * lots[i];
                bool liquid = be.IsLiquidPlace(i);

                // First reason that blocks a purchase, checked in this order: liquid, no price,
                // stock under a lot, limit, money. Null enables the buy button.
                var why = liquid ? Lang.Get("evrorex:stall-needvessel-short")
                    : price <= 0 ? Lang.Get("evrorex:stall-notforsale-short")
                    : stock < lot ? Lang.Get("evrorex:stall-notenough-short")
                    : left < lot ? (left <= 0
                        ? Lang.Get("evrorex:stall-limit-reached-short", BEStall.WaitText(wait, null))
                        : Lang.Get("evrorex:stall-limit-lot", left, lot))
                    : have < total ? Lang.Get("evrorex:stall-nomoney-short", SyriLor.Format(total - have))
                    : null;

                // Minus stops at 1 lot and plus stops at maxLots. Both go through SetQty, so the
                // field shows the new piece count.
                var qty = new Stepper(Lang.Get("evrorex:stall-pcs"),
                    () => SetQty(k, Math.Max(1, lots[k] - 1), lot),
                    () => SetQty(k, Math.Min(maxLots, lots[k] + 1), lot));
                // Quantità in pezzi, editabile: si arrotonda a lotti interi.
                var qn = new SizedBox(width: 64, child:
                    new TextField(QtyCtl(k, lots[i] * lot), style: null, onSubmit: null, onChanged: t =>
                    {
                        // solo cifre: il campo accetta tutto, la misura no
                        var sb = new System.Text.StringBuilder();
                        // Keeps at most six digits and drops the rest, e.g. "12a5" becomes "125".
                        // With lot 4 that is 125/4 = 31 lots, clamped to maxLots. The field keeps
                        // the typed text, and only lots[k] and the total change. Empty input
                        // leaves the count as it was.
                        foreach (char c in t ?? "") if (char.IsDigit(c) && sb.Length < 6) sb.Append(c);
                        string s = sb.ToString();
                        if (s.Length > 0 && int.TryParse(s, out int n)) lots[k] = Math.Clamp(n / lot, 1, maxLots);
                        poke.Fire();
                    }), key: new ValueKey<string>("q" + k));
                var head = W.Row(10, new Surface(Looks.Slot,
                    W.Mid(new ItemStackDisplay(st, 50, 50, 48, true)),
                    width: 64, height: 64),
                    W.Box(width: 206, child:
                        W.Col(2, W.Txt(liquid ? be.LiquidName(i) : st.GetName(), T.Body(17)),
                            W.Txt(liquid ? Lang.Get("evrorex:stall-liquid-how")
                                : be.Crown ? Lang.Get("evrorex:crown-instock") : Lang.Get("evrorex:stall-instock", stock),
                                T.Caption(14)))));
                // Versare o servire: per i liquidi e per il cibo da servire in ciotola.
                string bMod = liquid ? null : be.ModuleOf(i);
                // Food offers on a "food" module are served into a bowl, and liquids are poured.
                // Both use PourPicker in place of the quantity row and the buy button.
                bool isFood = !liquid && bMod == "food";
                Widget pourW = liquid || isFood ? PourPicker(i, k, liquid, price, 280) : null;
                // Each conditional entry is null when its line does not apply to this offer. The
                // discount line compares against the undiscounted prF.
                panelW = W.Box(width: 280, child: W.Col(8,
                    head,
                    price > 0 && !liquid ? W.Txt(BEStall.PriceLine(price, lot), T.Num(18, Pal.Money)) : null,
                        // lo sconto si paga al banco, e qui si dice quanto fa
                        d0 > 0 && !liquid && prF > 0
                            ? new SizedBox(width: 280, child: W.Txt(
                                Lang.Get("evrorex:disc-line", d0, SyriLor.Format(prF), disc),
                                T.Caption(14, Pal.Good))) : null,
                    // Tetto d'acquisto del bando, e quanto ne resta.
                    be.Limited(i) ? new SizedBox(width: 280, child: W.Txt(
                        left == int.MaxValue ? be.LimitLine(i)
                        : Lang.Get("evrorex:stall-limit-left", be.LimitLine(i), Math.Max(0, left)),
                        T.Caption(14, Pal.ParchmentDim))) : null,
                        // Limite del bando: non si vende a prezzo da capogiro.
                        liquid || be.Overprice(i, prF, lot) <= 0 ? null : new SizedBox(width: 280,
                            child: W.Txt(be.OverText(i, prF, lot), T.Caption(14, Pal.Danger))),
                        pourW,
                    (liquid || isFood) ? null : W.Row(8, W.Txt(Lang.Get("evrorex:buy-qty"), T.Body(15, Pal.ParchmentDim)), qn, qty),
                    (liquid || isFood) ? null : new Plate(price > 0 ? Lang.Get("evrorex:buy-for", SyriLor.Format(total))
                        : Lang.Get("evrorex:stall-buy"), () =>
                        {
                            Sfx.Commit();
                            focus = k;   // la scheda resta su questa offerta
                            // lots[k] is read when the click happens, not when the panel is built,
                            // so the latest stepper or field value is sent. Setting focus first
                            // keeps the panel on this offer after the sync.
                            be.Send(BEStall.PktBuy, new StallBuyPacket { At = k, Lots = lots[k] });
                        }, enabled: why == null, reason: why, width: 280, selected: why == null),
                    (liquid || isFood) || why == null ? null : new SizedBox(width: 280, child: W.Txt(why, T.Caption(14, Pal.Danger)))));
            }

            // Open orders for the tab label, counting only those that still want something at a
            // positive price.
            int orders = 0;
            foreach (var o in be.Orders)
                if (o.Want > 0 && o.Price > 0) orders++;
            var tabs = W.Row(6,
                new LeatherTab(Lang.Get("evrorex:buy-tab-goods", groups.Count), !ordersTab,
                    () => { ordersTab = false; Sfx.Toggle(); poke.Fire(); }),
                new LeatherTab(Lang.Get("evrorex:buy-tab-orders", orders), ordersTab,
                    () => { ordersTab = true; Sfx.Toggle(); poke.Fire(); }));
            // Crediti: del giocatore, e — se c'è — l'incasso del titolare per le tue vendite.
            long haveY = be.Crown ? 0 : be.TaxFor(capi.World.Player.PlayerUID);
            var credits = W.Row(8,
                W.Txt(Lang.Get("evrorex:buy-yourmoney"), T.Body(15, Pal.ParchmentDim)),
                W.Txt(SyriLor.Format(have), T.Num(17, Pal.Money)),
                be.Keeper != null && !be.Crown
                    ? W.Txt(Lang.Get("evrorex:keeper-buyer-short", be.Keeper.Name), T.OneLine(T.Caption(14, Pal.Muted))) : null);
            // Con un incasso da riscuotere: i crediti a sinistra, l'incasso e il tasto a destra.
            var taxLine = haveY <= 0 ? null : W.Row(8, W.Box(492, 30, credits), W.Box(300, 30,
                W.Row(8, W.Tip(W.Txt(Lang.Get("evrorex:buy-tax-line"), T.Body(15, Pal.ParchmentDim)),
                        Lang.Get("evrorex:tax-bar-hint", be.OwnerName)),
                    W.Txt(SyriLor.Format(haveY), T.Num(17, Pal.Money)),
                    new Plate(Lang.Get("evrorex:tax-take"), () => { Sfx.Commit(); be.Send(BEStall.PktTaxTake, null); },
                        width: 90, height: 28, fontSize: 14))));
            var top = taxLine ?? (Widget)credits;
            // The goods tab and the orders tab share the credits line, the charter bar and the
            // tabs. They differ only below the rule.
            if (!ordersTab)
                return W.Col(10,
                    top,                 // crediti del giocatore e l'incasso del titolare
                    BuyCharterBar(),
                    tabs,
                    W.Rule(RowW),
                    catBar,
                    W.RowTop(16, leftCol, panelW));
            // The help text depends on the stall kind: a big stall with a buyer table, a counter
            // with buyer scales, or neither.
            var hint = Lang.Get(((object)be as BEBigStall)?.HasBuyerTable == true ? "evrorex:sell-help-table"
                : ((object)be as BECounter)?.HasBuyerScales == true ? "evrorex:sell-help-scales" : "evrorex:sell-help");
            return W.Col(10,
                top,
                BuyCharterBar(),
                tabs,
                W.Rule(RowW),
                OrdersFor(orders),
                new SizedBox(width: RowW, child: W.Txt(hint, T.Caption(14))));
        }
        /// Scelta del contenitore, dalla cintura o dallo zaino, in cui versare il liquido
        /// o servire il cibo.
        private Widget PourPicker(int i, int k, bool liquid, int price, float width)
        {
            var inv0 = capi.World.Player.InventoryManager.GetOwnInventory("hotbar");
            var bag = capi.World.Player.InventoryManager.GetOwnInventory("backpack");

            var cands = new List<(int code, ItemSlot slot)>();
            void scan(IInventory inv, int baseCode, int from)
            {
                if (inv == null) return;
                for (int s = from; s < inv.Count; s++)
                {
                    var st = inv[s]?.Itemstack;
                    if (st == null) continue;
                    bool ok = liquid
                        ? st.Collectible is BlockLiquidContainerBase
                        : BEStall.IsEmptyBowl(st);
                    if (ok) cands.Add((baseCode + s, inv[s]));
                }
            }
            scan(inv0, 0, 0);
            scan(bag, 1000, 4);

            if (cands.Count == 0)
                return new SizedBox(width: width, child: W.Txt(Lang.Get(liquid ? "evrorex:pour-need-vessel" : "evrorex:pour-need-bowl"),
                    T.Body(15, Pal.Danger)));
            // A remembered choice that is no longer among the candidates, such as an emptied slot,
            // falls back to the first candidate.
            if (!cands.Exists(c => c.code == pourPick)) pourPick = cands[0].code;

            var tiles = new List<Widget>();
            foreach (var (code, slot) in cands)
            {
                var cc = code;
                var tile = new Surface(cc == pourPick ? Looks.Selected : Looks.Slot,
                    W.Mid(new ItemStackDisplay(slot.Itemstack, 36, 36, 48, true)), 48, 48);
                tiles.Add(GuiDialogStallOwner.Clickable(tile, 48, 48,
                    () => { pourPick = cc; Sfx.Toggle(); poke.Fire(); }, slot.Itemstack.GetName()));
                // At most ten containers are shown, five per row.
                if (tiles.Count >= 10) break;
            }
            var grid = new List<Widget>();
            for (int s = 0; s < tiles.Count; s += 5)
                grid.Add(W.Row(4, tiles.GetRange(s, Math.Min(5, tiles.Count - s)).ToArray()));

            string doLbl = liquid ? Lang.Get("evrorex:pour-do", SyriLor.Format(price))
                : Lang.Get("evrorex:serve-do", SyriLor.Format(price));
            return W.Col(6,
                W.Caps(Lang.Get(liquid ? "evrorex:pour-into" : "evrorex:serve-into")),
                W.Col(4, grid.ToArray()),
                new Plate(doLbl, () =>
                {
                    Sfx.Commit();
                    focus = k;
                    // The code is decoded back into inventory and slot, so 1007 sends Bag true and
                    // Slot 7. The button is enabled only when the offer has a price.
                    be.Send(BEStall.PktPour, new StallPourPacket
                    {
                        At = k,
                        Bag = pourPick >= 1000,
                        Slot = pourPick % 1000
                    });
                }, enabled: price > 0, reason: Lang.Get("evrorex:stall-notforsale-short"),
                    width: width, selected: price > 0),
                !liquid ? null : new SizedBox(width: width, child: W.Txt(Lang.Get("evrorex:pour-hint"), T.Caption(14))));
        }

        /// Due banchi con la stessa offerta.
        private bool SameGroup(int a, int b) { return be.SameOffer(a, b); }

        private Widget BuyCharterBar()
        {
            // Bancarella della corona: niente contratto, solo lo stemma; per chi amministra
            // anche il tasto di gestione.
            if (be.Crown)
            {
                // The admin badge is narrower (600 instead of RowW) to leave room for the manage
                // button.
                bool adm = BlockStall.IsCrownAdmin(capi.World.Player);
                var name = GuiDialogStallOwner.CrownBadge(adm ? 600 : RowW);
                // Solo l'amministratore arriva qui: settaggio diretto, niente domande.
                return !adm ? (Widget)name : W.Row(8, name, new Plate(Lang.Get("evrorex:crown-manage"),
                    () => { be.OpenCrownDesk(); Sfx.Press(); }, width: 180, height: 32, fontSize: 14));
            }
            // Non-crown stalls show a notice only when a charter is needed and is missing,
            // unsigned, revoked or foreign to the market. Otherwise the bar is null. The revoked
            // check runs only after the first test has failed, so ch is known to be non-null
            // there.
            var ch = be.CharterOf;
            var msg = new List<Widget>();
            if (be.CharterNeeded && (ch == null || !ch.Signed))
                msg.Add(W.Txt(Lang.Get("evrorex:charter-closed"), T.Strong(15, Pal.Danger)));
            else if (be.CharterNeeded && ch.Revoked)
                msg.Add(W.Txt(Lang.Get("evrorex:charter-closed"), T.Strong(15, Pal.Danger)));
            else if (be.CharterNeeded && !be.CharterFits)
                msg.Add(W.Txt(Lang.Get("evrorex:charter-foreign", be.MarketOwner), T.Strong(15, Pal.Danger)));
            // L'incasso da riscuotere è già nella riga dei crediti, con il suo tasto.
            return msg.Count == 0 ? null : W.Well(W.Col(6, msg.ToArray()), 6, width: RowW);
        }

        /// Bacheca degli ordini: in cima le righe che il giocatore può servire
        /// (ha già in tasca ciò che chiedono).
        private Widget OrdersFor(int open)
        {
            var rows = new List<Widget>();
            if (open == 0)
                return new SizedBox(width: RowW,
                    child: W.Txt(Lang.Get("evrorex:sell-none"), T.Body(15, Pal.Muted)));

            // Settori: con i molti ordini salvati una lista sola era un muro.
            var catN = new Dictionary<string, int>();
            int allN = 0;
            var ocats = new string[be.Orders.Count];
            for (int oi = 0; oi < be.Orders.Count; oi++)
            {
                var o = be.Orders[oi];
                // Orders with no price still show on a crown stall while their crown buy is
                // active.
                if (o.Want <= 0 || (o.Price <= 0 && !(be.Crown && CrownBuy.Active(o)))) continue;
                var c = o.Block ? (CollectibleObject)capi.World.GetBlock(new AssetLocation(o.Code))
                    : capi.World.GetItem(new AssetLocation(o.Code));
                if (c == null) continue;
                ocats[oi] = CatOfStack(new ItemStack(c, 1));
                allN++;
                catN[ocats[oi]] = catN.TryGetValue(ocats[oi], out var a) ? a + 1 : 1;
            }
            if (ocat != "all" && !catN.ContainsKey(ocat)) ocat = "all";
            var catBar = CatBar(catN, allN, ocat, c => ocat = c);

            // Quello che posso servire ora, in cima.
            var order = new List<int>();
            for (int i = 0; i < be.Orders.Count; i++) order.Add(i);
            // Orders the player holds something for go first. List.Sort is not stable, so the
            // order inside each half is not guaranteed.
            order.Sort((a, b) =>
                (BEStall.CountHas(capi.World.Player, be.Orders[b]) > 0 ? 1 : 0)
                    .CompareTo(BEStall.CountHas(capi.World.Player, be.Orders[a]) > 0 ? 1 : 0));

            foreach (var i in order)
            {
                var o = be.Orders[i];
                if (o.Want <= 0 || (o.Price <= 0 && !(be.Crown && CrownBuy.Active(o)))) continue;
                if (ocats[i] == null) continue;            // oggetto di mod assente
                if (ocat != "all" && ocats[i] != ocat) continue;
                int idx = i;
                var col = o.Block ? (CollectibleObject)capi.World.GetBlock(new AssetLocation(o.Code))
                    : capi.World.GetItem(new AssetLocation(o.Code));
                if (col == null) continue;
                var want = new ItemStack(col, 1);
                int has = BEStall.CountHas(capi.World.Player, o);
                int afford = be.OrderAfford(o);
                // Si consegnano solo lotti interi.
                int lotN = o.LotN;
                int dayLeft = o.DayLeft((int)capi.World.Calendar.TotalDays + 1);
                // La corona compra fino al suo tetto; un mercante fino a quanto chiede il bando.
                bool royal = be.Crown && CrownBuy.Active(o);
                // An active crown buy takes up to its Max minus Stock, or nothing while halted.
                // Any other order on a crown stall has a fixed room of 100000, and a merchant
                // takes what the order wants.
                int canWant = royal ? (o.Halted ? 0 : Math.Max(0, o.Max - o.Stock))
                    : be.Crown ? 100000 : o.Want;
                // Pieces that can be delivered now, rounded down to whole lots. With has 17, room
                // 20, afford 12, day room 30 and lotN 5 this is 12/5×5 = 10.
                int can = Math.Min(Math.Min(Math.Min(has, canWant), afford), dayLeft) / lotN * lotN;
                // A merchant pays one price per lot. For a crown buy, PayableLots gives the pay
                // and may lower the number of lots, and can is trimmed to match.
                long pay = royal ? 0 : (long)(can / lotN) * (long)o.Price;
                if (royal && can >= lotN)
                {
                    int lots = CrownBuy.PayableLots(o, can / lotN, out pay);
                    can = lots * lotN;
                }
                // First reason the player cannot sell, in order: holds nothing, crown buy halted
                // with room left, crown buy full, closed, day limit, no money, less than one lot.
                // Null enables the sell buttons.
                string why = has <= 0 ? Lang.Get("evrorex:order-nothing-short")
                    : royal && o.Halted && o.Stock < o.Max ? Lang.Get("evrorex:order-crown-resume")
                    : royal && (o.Halted || canWant < lotN) ? Lang.Get("evrorex:order-crown-max")
                    : o.Price <= 0 ? Lang.Get("evrorex:order-closed")
                    : dayLeft < lotN ? Lang.Get("evrorex:order-day-short")
                    : afford <= 0 ? Lang.Get("evrorex:order-nocash-short")
                    : has < lotN ? Lang.Get("evrorex:order-lot-short", lotN) : null;
                // Voglio “in chiaro”: cosa serve, quanto pagano, quanto ne hai.
                int wantShow = be.Crown ? canWant : o.Want;
                // Status after "you have". It repeats a crown or day-limit reason, or names the
                // day or cash limit when that is what binds. Otherwise it shows the deliverable
                // count and its pay.
                string sub = has <= 0 ? Lang.Get("evrorex:sell-status-none")
                    : why != null && (royal && (o.Halted || canWant < lotN) || dayLeft < lotN) ? why
                    : dayLeft < Math.Min(has, wantShow) && dayLeft <= afford
                        ? Lang.Get("evrorex:sell-status-day", dayLeft)
                    : afford < Math.Min(has, wantShow)
                        ? Lang.Get("evrorex:sell-status-cash", afford)
                        : Lang.Get("evrorex:sell-status-ok", can, SyriLor.Format(pay));
                // Room shown for a crown buy is min(room, day room) in whole lots. Other crown
                // orders show an open notice, and a merchant shows how many the order wants.
                string ask = royal ? Lang.Get("evrorex:sell-crown-room",
                        Math.Max(0, Math.Min(canWant, dayLeft) / lotN * lotN))
                    : be.Crown ? Lang.Get("evrorex:sell-crown-open")
                    : Lang.Get("evrorex:sell-wants", o.Want);
                var info = W.Col(2,
                    W.Txt(want.GetName(), T.OneLine(T.Strong(15))),
                    W.Row(14,
                        W.Txt(Lang.Get("evrorex:sell-pays", BEStall.PriceLine(o.Price, lotN)), T.Num(16, Pal.Money)),
                            W.Txt(ask + (o.DayMax > 0
                                    ? "  ·  " + Lang.Get("evrorex:sell-perday", o.DayMax) : "")
                                + (!o.Worn && BEStall.HasDurability(col)
                                    ? "  ·  " + Lang.Get("evrorex:sell-wholeonly") : ""),
                                T.Caption(14))),
                    W.Txt(Lang.Get("evrorex:sell-youhave", has) + "  ·  " + sub, T.Caption(14,
                        has > 0 && why == null ? Pal.ParchmentDim : Pal.Muted)));
                // "Sell all" sends the precomputed can and is enabled only when it is above 0. The
                // second button always sends exactly one lot.
                var actions = W.Col(4,
                    new Plate(Lang.Get("evrorex:order-sellall", Math.Max(0, can)), () =>
                    {
                        Sfx.Commit();
                        be.Send(BEStall.PktSell, new StallSellPacket { Order = idx, Qty = can });
                    }, enabled: why == null && can > 0, reason: why, width: 190, height: 30, selected: why == null && can > 0),
                    new Plate(lotN > 1 ? Lang.Get("evrorex:order-sell-lot", lotN)
                        : Lang.Get("evrorex:order-sell1"), () =>
                    {
                        Sfx.Commit();
                        be.Send(BEStall.PktSell, new StallSellPacket { Order = idx, Qty = lotN });
                    }, enabled: why == null, reason: why, width: 190, height: 30, fontSize: 14, quiet: true));
                var row = W.Row(12,
                    new Surface(Looks.Slot, W.Mid(new ItemStackDisplay(want, 58, 58, 48, true)), 66, 66),
                    W.Box(width: 496, child: info),
                    actions);
                // Rows the player can serve right now are drawn in a well, and the others only
                // padded.
                rows.Add(has > 0 && why == null ? W.Well(row, 6, width: RowW) : W.Pad(6, row));
            }
            // Bacheca alta al più una pagina, poi si scorre.
            var list = new ScrollWell(W.Col(6, rows.ToArray()), RowW,
                Math.Min(420, rows.Count * 84 + 12));
            // The sector bar sits above the list only when CatBar returned one.
            return catBar != null ? (Widget)W.Col(8, catBar, list) : list;
        }
    }
}
