/*
 * The owner's window for a stall, rebuilt from cached text for each display place (price, lot,
 * daily cap, cap days), decor and shop name, plus a detached draft copy of the buy orders. Load
 * copies block-entity state into these strings and snapshots them with State and OrdersState, so
 * Dirty and OrdersDirty are plain string comparisons. Sync events reload everything only when
 * nothing is unsaved or the place count changed; otherwise they merge server progress into the
 * draft. Sales reports come in through the static OnSales into a cache keyed by position, and a
 * static event tells open windows to redraw. Closing saves with AutoSave and then unhooks both
 * events.
 */
using System;
using System.Collections.Generic;
using Gui;
using Gui.Rendering;
using Gui.Widgets.Animation;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Gradient;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using LHCore.Ui;
using Newtonsoft.Json;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace EvroRex
{
    public partial class GuiDialogStallOwner : LHCore.Ui.LhBlockDialog
    {
        /// <summary>
        /// The stall being edited; place count, goods, prices, lots, limits and orders are all read
        /// from it.
        /// </summary>
        readonly BEStall be;
        /// <summary>
        /// Firing this makes the Live body from Body() rebuild, so every edit, sync or sales
        /// arrival ends with poke.Fire().
        /// </summary>
        readonly LHCore.Ui.Poke poke = new LHCore.Ui.Poke();
        readonly LHCore.Ui.Poke hotPoke = new LHCore.Ui.Poke();
        /// <summary>
        /// Text controllers keyed by field name, reused across rebuilds so typed text survives
        /// redraws; Load clears them so reloaded values take effect.
        /// </summary>
        readonly Dictionary<string, TextEditingController> ctls = new Dictionary<string, TextEditingController>();
        readonly List<ItemSlot> hotbar = new List<ItemSlot>();
        readonly List<ItemSlot> bag = new List<ItemSlot>();
        SlotController slots;
        bool xferOpen;
        bool partOpen;
        /// <summary>
        /// These four arrays hold one string per place, aligned by index with be.Price, be.Lot and
        /// the limit arrays, and are reallocated by Load to be.Places.
        /// </summary>
        string[] priceText = new string[0];
        string[] lotText = new string[0];
        string[] limText = new string[0];
        string[] limDaysText = new string[0];
        string decor = "";
        string saved = "";
        string shopName = "";
        /// <summary>
        /// Bumped on each Load and built into every field's ValueKey, so fields are recreated
        /// together with the cleared controllers.
        /// </summary>
        int gen;
        string xferName = "";
        string partName = "";
        string discName = "";
        string discPct = "10";
        /// <summary>
        /// Index of the selected place, or -1 for none; Load resets it when it falls outside the
        /// current place count.
        /// </summary>
        int sel = -1;
        bool ordersTab;
        bool stockTab;
        bool keeperTab;
        bool structTab;
        bool bookTab;
        int shopSub;
        int logLeaf;
        List<BuyOrder> draft = new List<BuyOrder>();
        string ordersSaved = "";
        string search = "";
        string depositText = "";
        string salesAsked = null;
        /// <summary>
        /// Shared by all instances; ResetStatic sets it back to null.
        /// </summary>
        static List<(CollectibleObject st, string low, string max)> allNames;
        readonly HashSet<string> quoteAsked = new HashSet<string>();
        readonly Dictionary<string, string> quoteLine = new Dictionary<string, string>();
        readonly Dictionary<string, int> quotePrice = new Dictionary<string, int>();
        readonly Dictionary<string, bool> quoteFar = new Dictionary<string, bool>();
        readonly HashSet<string> quoteHold = new HashSet<string>();
        string searchQ = "";
        string foundQ;
        readonly List<(CollectibleObject st, string code, ItemStack shown)> foundHits = new List<(CollectibleObject st, string code, ItemStack shown)>();
        int searchGen;
        public const int PageSize = 8;
        List<OrderText> orderRows = new List<OrderText>();
        readonly Dictionary<string, ItemStack> orderShown = new Dictionary<string, ItemStack>();
        readonly Dictionary<string, string> orderNames = new Dictionary<string, string>();
        readonly Dictionary<string, CrownFoldState> crownFolds = new Dictionary<string, CrownFoldState>();
        string ordersNow = "";
        string crownHot;
        int crownHotTick;
        /// <summary>
        /// int.MinValue marks no cell chosen; Showcase replaces any value that is not one of the
        /// stall's cells.
        /// </summary>
        int cell = int.MinValue;
        const float ShowW = 470f, ShowH = 300f, SideW = 300f, Tile = 64f, FullW = 470f + 16f + 300f;
        const int PerRow = 6;
        const float TileW = 66f, TileH = 72f;
        const float InvW = 524f;
        static ItemStack charterIcon;
        string structSel;
        string structPick;
        const float SchemeW = 470f;
        int saveGen;

        public GuiDialogStallOwner(BEStall be, ICoreClientAPI capi) : base(be.Pos, be.Stock, capi)
        {
            this.be = be;
            // For a duplicate window nothing below runs: no slot watching, no loaded text and no
            // event hooks.
            if (IsDuplicate) return;
            slots = new SlotController(capi);
            slots.WatchInventory(be.Stock);
            IPlayer p = capi.World.Player;
            IPlayerInventoryManager man = p.InventoryManager;
            IInventory hot = man.GetOwnInventory(GlobalConstants.hotBarInvClassName);
            IInventory bp = man.GetOwnInventory(GlobalConstants.backpackInvClassName);
            if (hot != null)
            {
                slots.WatchInventory(hot);
                // At most the first ten hotbar slots are listed.
                for (int i = 0; i < Math.Min(10, hot.Count); i++) hotbar.Add(hot[i]);
            }
            if (bp != null)
            {
                slots.WatchInventory(bp);
                // Backpack slots are taken from index 4 onward, skipping null entries.
                for (int i = 4; i < bp.Count; i++) if (bp[i] != null) bag.Add(bp[i]);
            }
            // Load runs before the tab checks so the text arrays exist before any body is built.
            Load();
            BEBigStall ky = be as BEBigStall;
            // The window opens on the structure tab when a big stall, or a built counter, has an
            // empty Done list.
            if (ky != null && ky.Done.Count == 0) structTab = true;
            BECounter km = be as BECounter;
            if (km != null && km.Built && km.Done.Count == 0) structTab = true;
            // Both handlers are removed again in OnGuiClosed.
            be.Synced += OnSynced;
            SalesArrived += OnSalesArrived;
        }

        /// <summary>
        /// Builds the "x,y,z" key, e.g. position (10, 64, -3) gives "10,64,-3"; it must match the
        /// key OnSales builds from the report, or OnSalesArrived never matches.
        /// </summary>
        static string SalesPos(BlockPos p) { return p.X + "," + p.Y + "," + p.Z; }
        public static void OnSales(StallJournalState s)
        {
            List<StallSale> l;
            // Malformed JSON drops the report without touching the cache; a null or empty payload
            // ends up as an empty list.
            try { l = JsonConvert.DeserializeObject<List<StallSale>>(s.Json ?? "") ?? new List<StallSale>(); }
            catch (Exception) { return; }
            string k = s.X + "," + s.Y + "," + s.Z;
            salesCache[k] = l;
            // The delegate is copied to a local so an unsubscribe between the null check and the
            // call cannot leave it null.
            Action<string> a = SalesArrived;
            if (a != null) a(k);
        }
        static event Action<string> SalesArrived;
        /// <summary>
        /// Only the window whose stall sits at the reported position redraws.
        /// </summary>
        void OnSalesArrived(string k) { if (k == SalesPos(be.Pos)) poke.Fire(); }
        internal static void ResetStatic() { allNames = null; }

        public override void OnGuiClosed()
        {
            // A failing save is swallowed so the base close and the unhooking below always run.
            try { AutoSave(); } catch (Exception) { }
            base.OnGuiClosed();
            be.Synced -= OnSynced;
            SalesArrived -= OnSalesArrived;
        }

        protected override double InteractionRange { get { return be.DialogRange(capi); } }
        public override string DialogCode { get { return "lhstall-owner"; } }
        protected override string Title { get { return Lang.Get("evrorex:stall-title-" + be.Kind); } }

        void Load()
        {
            // Limit and LimitDays are read with length guards, so places beyond those arrays show
            // a blank cap and one day.
            int n = be.Places;
            priceText = new string[n]; lotText = new string[n];
            limText = new string[n]; limDaysText = new string[n];
            for (int i = 0; i < n; i++)
            {
                priceText[i] = StallPrice.ToText(be.Price[i]);
                lotText[i] = be.Lot[i].ToString();
                int lim = i < be.Limit.Length ? be.Limit[i] : 0;
                limText[i] = lim > 0 ? lim.ToString() : "";
                // Cap days never show below 1, e.g. a stored 0 shows as "1".
                limDaysText[i] = (i < be.LimitDays.Length ? Math.Max(1, be.LimitDays[i]) : 1).ToString();
            }
            decor = be.DecorShown;
            shopName = be.ShopName ?? "";

            // Each order is copied field by field, so editing the draft never touches be.Orders
            // until it is saved.
            draft = new List<BuyOrder>();
            foreach (BuyOrder o in be.Orders)
                draft.Add(new BuyOrder { Code = o.Code, Block = o.Block, Price = o.Price, Want = o.Want, Got = o.Got, Worn = o.Worn, Lot = o.LotN, DayMax = o.DayMax, Base = o.Base, Min = o.Min, Step = o.Step, StepEvery = o.StepEvery, Stock = o.Stock, Calm = o.Calm, Target = o.Target, Max = o.Max, Resume = o.Resume, Decay = o.Decay, DecayEvery = o.DecayEvery, Halted = o.Halted, Day = o.Day, DayGot = o.DayGot });
            orderRows = new List<OrderText>();
            orderShown.Clear();
            quoteAsked.Clear();
            quoteLine.Clear();
            quotePrice.Clear();
            quoteFar.Clear();
            quoteHold.Clear();
            foreach (BuyOrder o in draft)
            {
                // When any smoothing field is set, Calm and Resume are shown even at zero;
                // otherwise both stay blank.
                bool smooths = o.Max > 0 || o.Target > 0 || o.Calm > 0 || o.Min > 0 || o.Step > 0 || o.Decay > 0 || o.Resume > 0 || o.StepEvery > 0 || o.DecayEvery > 0;
                // A negative Base shows the current Price as the base.
                orderRows.Add(new OrderText { Price = StallPrice.ToText(o.Price), Want = o.Want.ToString(), Lot = o.LotN.ToString(), Day = o.DayMax > 0 ? o.DayMax.ToString() : "", Base = StallPrice.ToText(o.Base < 0 ? o.Price : o.Base), Min = o.Min > 0 ? StallPrice.ToText(o.Min) : "", Step = o.Step > 0 ? StallPrice.ToText(o.Step) : "", Every = o.StepEvery > 0 ? o.StepEvery.ToString() : "", Calm = smooths ? o.Calm.ToString() : "", Aim = o.Target > 0 ? o.Target.ToString() : "", Max = o.Max > 0 ? o.Max.ToString() : "", Resume = smooths ? o.Resume.ToString() : "", Decay = o.Decay > 0 ? o.Decay.ToString() : "", DecayEvery = o.DecayEvery > 0 ? o.DecayEvery.ToString() : "" });
                Remember(o);
            }
            // Both snapshots start equal, so OrdersDirty is false right after a load.
            ordersNow = ordersSaved = OrdersState();
            saved = State();
            // Controllers are cleared and gen bumped so every field is rebuilt with the freshly
            // loaded text.
            ctls.Clear();
            gen++;
            if (sel >= n) sel = -1;
        }

        /// <summary>
        /// Joins the place arrays with "|" and the groups with "#", e.g. prices "5","0" and lots
        /// "1","2" start "5|0#1|2#"; Dirty compares this string with the one saved by Load.
        /// </summary>
        string State() { return string.Join("|", priceText) + "#" + string.Join("|", lotText) + "#" + string.Join("|", limText) + "#" + string.Join("|", limDaysText) + "#" + decor + "#" + shopName; }
        /// <summary>
        /// A blank cap means no cap; otherwise it must be a whole number from 0 to 100000.
        /// </summary>
        static bool LimOk(string t) { int v; return string.IsNullOrWhiteSpace(t) || (int.TryParse(t, out v) && v >= 0 && v <= 100000); }
        /// <summary>
        /// Cap days must be a whole number from 1 to 365; blank is rejected.
        /// </summary>
        static bool LimDaysOk(string t) { int v; return int.TryParse(t, out v) && v >= 1 && v <= 365; }
        /// <summary>
        /// Unparsable text counts as 0 and values are clamped to 0..100000.
        /// </summary>
        static int LimOf(string t) { int v; return int.TryParse(t, out v) ? Math.Clamp(v, 0, 100000) : 0; }
        static bool MoneyOk(string t) { int ign; return StallPrice.TryParse(t, out ign); }
        /// <summary>
        /// An empty field or any non-negative whole number passes.
        /// </summary>
        static bool CountOk(string t) { int v; return t.Length == 0 || (int.TryParse(t, out v) && v >= 0); }
        /// <summary>
        /// One segment per order: its code, then the fourteen row texts joined by ":", ":w" when
        /// worn, ending in "|"; orderRows must be index-aligned with draft.
        /// </summary>
        string OrdersState()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < draft.Count; i++) sb.Append(draft[i].Code).Append(':').Append(orderRows[i].Price).Append(':').Append(orderRows[i].Want).Append(':').Append(orderRows[i].Lot).Append(':').Append(orderRows[i].Day).Append(':').Append(orderRows[i].Base).Append(':').Append(orderRows[i].Min).Append(':').Append(orderRows[i].Step).Append(':').Append(orderRows[i].Every).Append(':').Append(orderRows[i].Calm).Append(':').Append(orderRows[i].Aim).Append(':').Append(orderRows[i].Max).Append(':').Append(orderRows[i].Resume).Append(':').Append(orderRows[i].Decay).Append(':').Append(orderRows[i].DecayEvery).Append(draft[i].Worn ? ":w" : "").Append('|');
            return sb.ToString();
        }
        bool Dirty { get { return State() != saved; } }
        bool OrdersDirty { get { return ordersNow != ordersSaved; } }
        void NoteOrders() { ordersNow = OrdersState(); }

        // progress ticks go straight into the open list; everything the
        // owner typed is left alone until they save it
        void OnSynced()
        {
            // With no unsaved edits, or a changed place count that would misalign the arrays, a
            // full reload is taken; otherwise only server-driven progress fields are merged into
            // draft orders matched by Code, and the row texts the owner typed stay as they are.
            if ((!Dirty && !OrdersDirty) || priceText.Length != be.Places) { Load(); poke.Fire(); return; }
            for (int i = 0; i < draft.Count; i++)
            {
                BuyOrder o = be.Orders.Find(x => x.Code == draft[i].Code);
                if (o != null) { draft[i].Got = o.Got; draft[i].Stock = o.Stock; draft[i].Price = o.Price; draft[i].Halted = o.Halted; draft[i].Day = o.Day; draft[i].DayGot = o.DayGot; draft[i].Base = o.Base; }
            }
            poke.Fire();
        }

        /// <summary>
        /// BuildBody runs again each time poke fires.
        /// </summary>
        protected override Widget Body() { return new LHCore.Ui.Live(BuildBody, 300, poke); }

        TextEditingController Ctl(string key, string init)
        {
            TextEditingController c;
            // The controller is created only once per key, so init is used only on first use;
            // later text comes from the controller itself.
            if (!ctls.TryGetValue(key, out c)) { c = new TextEditingController(init ?? ""); ctls[key] = c; }
            return c;
        }

        Widget Field(string key, string init, float width, Action<string> changed, int max)
        {
            // Over-long input is cut to max characters and written back to the controller before
            // the change callback and redraw.
            return new SizedBox(width, default(float?), new TextField(Ctl(key, init), null, default(TextFieldStyle?), null, text => {
                string t = text ?? "";
                if (t.Length > max) { t = t.Substring(0, max); Ctl(key, t).Text = t; }
                changed?.Invoke(t); poke.Fire();
            }), new ValueKey<string>("f" + gen + "-" + key));
        }

        ItemSlot Mouse { get { return capi.World.Player?.InventoryManager?.MouseItemSlot; } }

        /// <summary>
        /// The face ignores the pointer so a near-transparent box stacked on top catches taps and
        /// shows the link cursor over the whole area.
        /// </summary>
        internal static Widget Clickable(Widget face, float w, float h, Action tap, string tip = null)
        {
            return LHCore.Ui.W.Tip(new Stack(new Widget[] {
                new IgnorePointer(true, face),
                new MouseRegion(new GestureDetector(
                    new SizedBox(w, h, new Container(new BoxStyle { Color = LHCore.Ui.Pal.A(LHCore.Ui.Pal.Ink, 0.004f) })),
                    _ => tap(), null, null, null, null, null, null, null, null),
                null, null, null, MouseCursor.LinkSelect) }), tip);
        }

        void TapPlace(int i)
        {
            // With an item on the cursor, the place index is sent to the stall as a packet; with
            // an empty cursor, pending edits are saved before the selection moves.
            if (Mouse != null && !Mouse.Empty)
            { be.Send(BEStall.PktPutMouse, BitConverter.GetBytes(i)); LHCore.Ui.Sfx.Write(); }
            else { AutoSave(); sel = i; LHCore.Ui.Sfx.Press(); }
            poke.Fire();
        }
        Widget TileFor(int i)
        {
            ItemStack s = be.Goods[i];
            bool on = i == sel;
            // a crown has no amount to speak of, so its own label is shown
            // in place of the count
            int have = be.Available(i);
            // Counts over 999 show in thousands, e.g. 2500 shows "2k"; a count of 1 or less shows
            // nothing.
            string amt = s == null ? "" : be.Crown ? Lang.Get("evrorex:crown-tile") : (have > 999 ? (have / 1000).ToString() + "k" : (have > 1 ? have.ToString() : ""));
            Widget item = new LHCore.Ui.Surface(on ? LHCore.Ui.Looks.Selected : LHCore.Ui.Looks.Slot, s == null ? null : LHCore.Ui.W.Mid(new ItemStackDisplay(s, 36f, 36f, 48)), 48f, 48f);
            if (amt.Length > 0)
                item = new Stack(new Widget[] { item, new Positioned(null, null, 4f, 1f, null, null, LHCore.Ui.W.Txt(amt, LHCore.Ui.T.Num(13f, LHCore.Ui.Pal.Parchment))) });
            Widget cost = s == null
                ? (Widget)LHCore.Ui.W.Box(1f, 18f, null)
                : (be.Price[i] > 0 ? LHCore.Ui.W.Tag(StallPrice.ToText(be.Price[i])) : LHCore.Ui.W.Tag(Lang.Get("evrorex:tile-noprice"), true));
            Widget card = LHCore.Ui.W.Box(TileW, TileH, LHCore.Ui.W.ColC(3f, item, cost));
            // An empty place shows its module's hint; a filled one shows name, amount, the share
            // from stock, e.g. 70 held with stack size 64 notes 6 from stock, and the price line.
            string tip = s == null
                ? Lang.Get(StallGoods.HintKey(be.ModuleOf(i)))
                : s.GetName() + (be.Crown ? " · " + Lang.Get("evrorex:crown-instock") : " × " + have.ToString()) + (!be.Crown && have > s.StackSize ? " (" + Lang.Get("evrorex:stall-fromstock", have - s.StackSize) + ")" : "") + "\n" + BEStall.PriceLine(be.Price[i], be.Lot[i]);
            return Clickable(card, TileW, TileH, () => TapPlace(i), tip);
        }

        /// <summary>Redraws the window now, so error and saved markers follow the typed text.</summary>
        void Rebuild() => poke.Fire();

        /// <summary>
        /// The place tiles of one section, as many to a row as fit the width, rows wrapping.
        /// </summary>
        Widget Grid(List<int> places, float width, float gap, float cell)
        {
            int per = Math.Max(1, (int)((width + gap) / (cell + gap)));
            List<Widget> rows = new List<Widget>();
            for (int at = 0; at < places.Count; at += per)
                rows.Add(LHCore.Ui.W.Row(gap, places.GetRange(at, Math.Min(per, places.Count - at)).ConvertAll(TileFor).ToArray()));
            return LHCore.Ui.W.Col(gap, rows.ToArray());
        }

        /// <summary>Fills every empty place of the stall from stock and pockets (7306 with -999).</summary>
        void AutoFillAll() { AutoSave(); be.Send(BEStall.PktAutoFill, BitConverter.GetBytes(-999)); LHCore.Ui.Sfx.Write(); }

        /// <summary>
        /// Fills the empty places of one section; the server fills by cell, so the cell of the
        /// section's first place is sent.
        /// </summary>
        void AutoFillItems(List<int> places)
        {
            if (places.Count == 0) return;
            AutoSave();
            be.Send(BEStall.PktAutoFill, BitConverter.GetBytes(be.CellOf(places[0])));
            LHCore.Ui.Sfx.Write();
        }

        static Widget TierBusy()
        {
            return LHCore.Ui.W.Tip(LHCore.Ui.W.Box(TileW, TileH,
                LHCore.Ui.W.ColC(3f,
                    new LHCore.Ui.Surface(LHCore.Ui.Looks.Well,
                        LHCore.Ui.W.Mid(LHCore.Ui.W.Txt("—", LHCore.Ui.T.Caption(14f, LHCore.Ui.Pal.Muted))), 48f, 48f))),
                Lang.Get("evrorex:rack-tier-busy"));
        }

        // Cells side by side above the wares
        Widget CellTabs(List<int> cells)
        {
            List<Widget> ch = new List<Widget>();
            foreach (int c in cells)
            {
                int n = c;
                (string head, string sub) = be.CellTitle(c);
                // Counts all places in this cell and the filled ones, shown in the tip as
                // have/total.
                int total = 0, have = 0;
                for (int i = 0; i < be.Places; i++)
                    if (be.CellOf(i) == c) { total++; if (be.Goods[i] != null) have++; }
                bool on = c == cell;
                // Tabs share the row with 4px gaps and are capped at 150, e.g. three cells give
                // (470 - 8) / 3 = 154, so 150.
                float tw = Math.Min(150f, (ShowW - 4f * (cells.Count - 1)) / Math.Max(1, cells.Count));
                bool unpriced = false;
                for (int i = 0; i < be.Places; i++) if (be.CellOf(i) == c && be.Goods[i] != null && be.Price[i] <= 0) unpriced = true;
                Widget card = new LHCore.Ui.Surface(on ? LHCore.Ui.Looks.Selected : LHCore.Ui.Looks.Well,
                    LHCore.Ui.W.Pad(EdgeInsets.Symmetric(0, 6f), LHCore.Ui.W.Box(tw - 12f, 30f, LHCore.Ui.W.Row(5f,
                        LHCore.Ui.W.Txt(head, LHCore.Ui.T.Num(15f, on ? LHCore.Ui.Pal.Brass : LHCore.Ui.Pal.Muted)),
                        LHCore.Ui.W.Box(tw - 40f, null, LHCore.Ui.W.Txt(sub, LHCore.Ui.T.OneLine(LHCore.Ui.T.Body(14f, on ? LHCore.Ui.Pal.Parchment : LHCore.Ui.Pal.ParchmentDim))))))), tw, 32f);
                // A small danger dot marks a cell where any filled place has no price.
                if (unpriced) card = new Stack(new Widget[] { card, new Positioned(null, 4f, 4f, null, null, null, new LHCore.Ui.Surface(new LHCore.Ui.Look { Fill = LHCore.Ui.Pal.Danger, Radius = 3f }, null, 6f, 6f)) });
                // n is a per-iteration copy so each tab's tap selects its own cell; switching also
                // saves edits and clears the selection.
                ch.Add(Clickable(card, tw, 32f, () => { AutoSave(); cell = n; sel = -1; LHCore.Ui.Sfx.Toggle(); poke.Fire(); }, sub + " · " + have + "/" + total));
            }
            return LHCore.Ui.W.Row(4f, ch.ToArray());
        }

        Widget Showcase()
        {
            int n = be.Places;
            List<int> cells = new List<int>();
            // Distinct cells of all places, sorted so tab order is stable.
            for (int i = 0; i < n; i++) { int c = be.CellOf(i); if (!cells.Contains(c)) cells.Add(c); }
            cells.Sort();
            if (cells.Count == 0)
                return LHCore.Ui.W.Box(ShowW, ShowH, LHCore.Ui.W.Mid(LHCore.Ui.W.Txt(Lang.Get("evrorex:stall-noplaces"), LHCore.Ui.T.Italic(15f))));
            // Falls back to the selected place's cell, otherwise to the first cell.
            if (!cells.Contains(cell)) cell = sel >= 0 && sel < n ? be.CellOf(sel) : cells[0];
            float rw = ShowW - 20f;
            List<Widget> sections = new List<Widget>();
            string cur = null; List<int> items = new List<int>();
            string curMod = null;
            // Places of the current cell are grouped into consecutive runs with the same
            // GroupLabel; a label that returns after another becomes a separate section.
            for (int i = 0; i < n; i++)
            {
                if (be.CellOf(i) != cell) continue;
                string label = be.GroupLabel(i);
                if (label != cur) { Flush(); cur = label; curMod = be.ModuleOf(i); }
                items.Add(i);
            }
            Flush();
            return LHCore.Ui.W.Col(10f,
                cells.Count > 1 ? CellTabs(cells) : null,
                new LHCore.Ui.Surface(LHCore.Ui.Looks.Well, LHCore.Ui.W.Pad(10f, LHCore.Ui.W.Box(rw, default(float?), LHCore.Ui.W.Col(14f, sections.ToArray()))), ShowW, default(float?)),
                new LHCore.Ui.Plate(Lang.Get("evrorex:stall-autofill-all"), () => AutoFillAll(), true, null, Lang.Get("evrorex:stall-autofill-all-hint"), 150f, 30f, 14f));

            void Flush()
            {
                if (items.Count == 0) return;
                // The run is copied so this section's autofill button keeps its own list after
                // items is replaced.
                List<int> show = new List<int>(items);
                LHCore.Ui.Plate fill = new LHCore.Ui.Plate(Lang.Get("evrorex:stall-autofill-section"), () => AutoFillItems(show), true, null, Lang.Get("evrorex:stall-autofill-hint"), 140f, 26f, 13f);
                sections.Add(new LhSection(cur, LhPalette.Parch, null,
                    LHCore.Ui.W.Row(LInvGap, fill),
                    LHCore.Ui.W.Wrap(new LHCore.Ui.Surface(LHCore.Ui.Looks.Slot, LHCore.Ui.W.Mid(new Gui.Widgets.Basic.Text(Lang.Get(BEStall.NamesKey(curMod)), LhTextStyles.Meta(13f))), rw, 26f)),
                    LHCore.Ui.W.Wrap(LHCore.Ui.W.Txt(Lang.Get(BEStall.HintsKey(curMod)), LHCore.Ui.T.Italic(14f))),
                    Grid(show, width: rw, gap: LInvGap, cell: TileW), LhGap.S));
                items = new List<int>();
            }
        }

        void SetCoin(int i, int idx, string v)
        {
            // Replaces one coin group of the current price: the old group value times CoinK[idx]
            // is removed and the new digits times CoinK[idx] added, in long arithmetic, then
            // clamped to 0..10000000; negative or unparsable input counts as 0.
            int p; StallPrice.TryParse(priceText[i], out p);
            int n = CoinPart(p, idx); int parsed;
            int dig = int.TryParse((v ?? "").Trim(), out parsed) ? Math.Max(0, parsed) : 0;
            long next = p - (long)n * CoinK[idx] + (long)dig * CoinK[idx];
            priceText[i] = StallPrice.ToText((int)Math.Clamp(next, 0L, 10000000L));
        }
        static int CoinPart(int v, int idx)
        {
            // Splits a price into groups, e.g. 12345 gives 1, 23, 4 and 5 for indexes 0 to 3.
            switch (idx)
            {
                case 0: return v / 10000;
                case 1: return v % 10000 / 100;
                case 2: return v % 100 / 10;
                default: return v % 10;
            }
        }
    }
}
