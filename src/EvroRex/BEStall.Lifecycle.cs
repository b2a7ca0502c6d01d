/*
 * Handles the stall's lifecycle on both sides. When the block is broken or emptied on the server,
 * it spills or hands over goods, hidden stock, received order items, cash as coin stacks and the
 * charter, settles the keeper and passes the tax list to CharterServer.Owe. Partner rights are bit
 * flags checked through Can and Allow. The journal and the sales record live in TorgSystem
 * registries keyed by PosKey, so a move needs JournalCopy and SalesCopy first, then JournalPut,
 * SalesPut, LoadMoved and AfterMoved at the new place. On the client, built meshes go into a
 * static snapshot table keyed by position and dimension when the block unloads, and are reused
 * when a block with the same id loads there again; otherwise the build is queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace EvroRex
{
    public partial class BEStall : BlockEntity
    {
        #region Lifecycle

        /// <summary>
        /// Runs only on the server: everything drops at the block's centre, with goods and stock
        /// going through SpawnSplit and cash becoming coin stacks. The base call runs on both sides
        /// after the spill.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.Side == EnumAppSide.Server)
            {
                Vec3d at = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
                foreach (ItemStack st in Goods)
                    if (st != null) SpawnSplit(st, at);
                // Each stock slot is cleared as its stack is spilled, so the slots end up empty.
                for (int i = 0; i < stock.Count; i++)
                {
                    if (!stock[i].Empty)
                    {
                        SpawnSplit(stock[i].Itemstack, at);
                        stock[i].Itemstack = null;
                    }
                }
                foreach (BuyOrder o in Orders)
                    foreach (ItemStack st in o.Recv) SpawnSplit(st, at);
                // SettleKeeper and RefundKeeper run first and may clear Keeper themselves, which
                // is why Keeper is checked again before the watch stops and the figure despawns.
                if (Keeper != null)
                {
                    SettleKeeper();
                    RefundKeeper();
                    if (Keeper != null)
                    {
                        Keeper = null;
                        StopKeeperWatch();
                        DespawnKeeper();
                    }
                }
                if (Cash > 0L)
                    foreach (ItemStack coin in SyriLor.ToStacks(Cash)) Api.World.SpawnItemEntity(coin, at, null);
                // Goods is replaced with a fresh all-null array of the same length, so the number
                // of goods places stays the same.
                Goods = new ItemStack[Goods.Length];
                Cash = 0L;
                if (Charter != null)
                {
                    Api.World.SpawnItemEntity(Charter, at, null);
                    Charter = null;
                }
                // The taxes are passed to CharterServer.Owe with the world, then cleared so they
                // are not passed a second time.
                CharterServer.Owe(Taxes, Api.World);
                Taxes.Clear();
                OnBrokenExtra(at);
            }
            base.OnBlockBroken(byPlayer);
        }

        /// <summary>
        /// Empty by default; OnBlockBroken calls it only on the server, after the base contents are
        /// spilled, with the same drop point.
        /// </summary>
        protected virtual void OnBrokenExtra(Vec3d at) { }

        /// <summary>
        /// Unloading keeps the stall's records: the client snapshots its meshes for reuse, open
        /// dialogs close and the keeper figure despawns, but the journal, the sales record and the
        /// market board entry stay.
        /// </summary>
        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            if (Api?.Side == EnumAppSide.Client) SnapStore();
            ownerDlg?.TryClose();
            buyDlg?.TryClose();
            DespawnKeeper();
        }

        /// <summary>
        /// Unlike unloading, removal drops the mesh snapshot, the journal and sales record kept
        /// under this PosKey, and the market board entry.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            if (Api?.Side == EnumAppSide.Client) SnapDrop();
            ownerDlg?.TryClose();
            buyDlg?.TryClose();
            DespawnKeeper();
            JournalDrop();
            MarketBoard.Forget(this);
        }

        /// <summary>
        /// Packet hooks left empty here for subclasses; sp is the player the packet came from.
        /// </summary>
        protected virtual void OnPackPacket(IServerPlayer sp) { }

        protected virtual void OnResizePacket(IServerPlayer sp, string how) { }

        /// <summary>Hands everything the stall holds to the player: goods, stock, received orders, cash and the charter.</summary>
        protected void EmptyTo(IServerPlayer sp)
        {
            // Give receives this point, half a block above the player's position, along with each
            // stack.
            Vec3d at = sp.Entity.Pos.XYZ.Add(0d, 0.5, 0d);
            for (int i = 0; i < Goods.Length; i++)
            {
                if (Goods[i] != null)
                {
                    // The slot is cleared before Give, so the stall no longer holds the stack
                    // while it is handed over.
                    ItemStack st = Goods[i];
                    Goods[i] = null;
                    Give(sp, st, at);
                }
            }
            for (int i = 0; i < stock.Count; i++)
            {
                if (!stock[i].Empty)
                {
                    ItemStack st = stock[i].Itemstack;
                    stock[i].Itemstack = null;
                    stock[i].MarkDirty();
                    Give(sp, st, at);
                }
            }
            foreach (BuyOrder o in Orders)
            {
                foreach (ItemStack st in o.Recv) Give(sp, st, at);
                // Received items are cleared after handing over, so a second emptying gives
                // nothing twice.
                o.Recv.Clear();
            }
            if (Keeper != null)
            {
                SettleKeeper();
                RefundKeeper();
                if (Keeper != null)
                {
                    Keeper = null;
                    StopKeeperWatch();
                    DespawnKeeper();
                }
            }
            if (Cash > 0L)
            {
                // Cash is paid out as coin stacks from SyriLor.ToStacks and zeroed, but only when
                // it is positive.
                foreach (ItemStack coin in SyriLor.ToStacks(Cash)) Give(sp, coin, at);
                Cash = 0L;
            }
            if (Charter != null)
            {
                ItemStack ch = Charter;
                Charter = null;
                Give(sp, ch, at);
            }
            CharterServer.Owe(Taxes, Api.World);
            Taxes.Clear();
        }

        /// <summary>
        /// Returns a shallow copy of this position's journal, or null when none exists; because it
        /// is a separate list, it survives JournalDrop until JournalPut stores it under the new
        /// PosKey.
        /// </summary>
        protected List<StallJournalEntry> JournalCopy()
        {
            List<StallJournalEntry> l = JournalList(false);
            return l != null ? new List<StallJournalEntry>(l) : null;
        }

        /// <summary>
        /// Works only on the server; a null list or a missing system is ignored, and an existing
        /// list under the same key is replaced.
        /// </summary>
        protected void JournalPut(List<StallJournalEntry> l)
        {
            TorgSystem sys = TorgSystem.Instance;
            if (sys != null && l != null && Api?.Side == EnumAppSide.Server)
            {
                sys.Get<StallJournals>(JournalKey).By[PosKey] = l;
                sys.MarkDirty(JournalKey);
            }
        }

        /// <summary>
        /// Runs after a move: it rereads the places, registers with MarketBoard at the new
        /// position, reattaches the keeper figure and watch, and resends the block.
        /// </summary>
        protected void AfterMoved()
        {
            ReadPlaces();
            MarketBoard.Register(this);
            if (Keeper != null)
            {
                SettleKeeper();
                EnsureKeeperFigure();
                StartKeeperWatch();
            }
            MarkDirty(true);
        }

        /// <summary>Loads saved state while keeping this block's own position and block code.</summary>
        protected void LoadMoved(ITreeAttribute saved)
        {
            // The saved tree is cloned so the caller's tree stays unchanged.
            ITreeAttribute tree = saved.Clone();
            TreeAttribute own = new TreeAttribute();
            // The block's present attributes supply its own position and block code.
            ToTreeAttributes(own);
            foreach (string key in new[] { "posx", "posy", "posz", "posdimension", "blockCode" })
            {
                // A key the block itself lacks is removed, so no position from the old place
                // survives.
                if (own.HasAttribute(key)) tree[key] = own[key].Clone();
                else tree.RemoveAttribute(key);
            }
            FromTreeAttributes(tree, Api.World);
        }

        #endregion

        #region Partners

        public string PosKey
        {
            // Only X, Y and Z joined by commas, e.g. "12,110,-40"; unlike SnapKey, it leaves out
            // the dimension.
            get { return Pos.X.ToString() + "," + Pos.Y.ToString() + "," + Pos.Z.ToString(); }
        }

        public StallPartner PartnerOf(string uid)
        {
            // Returns null for a null or empty uid; otherwise the first partner whose Uid matches.
            if (string.IsNullOrEmpty(uid)) return null;
            return Partners.Find(x => x.Uid == uid);
        }

        public bool Can(IPlayer p, StallRight r)
        {
            // Players who fail IsOwnerHere are always refused, before the main owner check. A
            // partner needs every bit of r: Rights 5 with r 4 gives 5 & 4 = 4, allowed; with r 2
            // it gives 0, denied.
            if (!IsOwnerHere(p)) return false;
            if (IsMainOwner(p)) return true;
            StallPartner partner = PartnerOf(p.PlayerUID);
            return partner != null && (partner.Rights & (int)r) == (int)r;
        }

        private bool Allow(IPlayer p, StallRight r)
        {
            // Like Can, but a player who passes IsOwnerHere is told which right is missing, named
            // in their language, or in "ru" when they are not a server player.
            if (Can(p, r)) return true;
            if (IsOwnerHere(p))
                Err(p, "evrorex:partner-noright", new object[] { Lang.GetL((p as IServerPlayer)?.LanguageCode ?? "ru", "evrorex:right-" + r.ToString().ToLowerInvariant()) });
            return false;
        }

        public bool SetRights(IServerPlayer by, string uid, int rights)
        {
            if (by == null || Api?.Side != EnumAppSide.Server) return false;
            // Only the main owner or an admin may change rights, and only on the server.
            if (!IsMainOwner(by) && !BlockStall.IsAdmin(by))
            {
                Err(by, "evrorex:partner-denied", Array.Empty<object>());
                return false;
            }
            StallPartner partner = PartnerOf(uid);
            if (partner == null)
            {
                Err(by, "evrorex:partner-none", new object[] { uid });
                return false;
            }
            int was = partner.Rights;
            // Rights are masked to the low seven bits, e.g. 200 & 127 = 72.
            partner.Rights = rights & 127;
            // An unchanged value still returns true but writes no journal entry and does not mark
            // the block dirty.
            if (was == partner.Rights) return true;
            Journal(by, "rights", partner.Name, 0, 0L, partner.Rights.ToString(), null);
            MarkDirty(true);
            return true;
        }

        public static string RightsText(int rights, string lang)
        {
            // When all seven low bits are set, the text reads as "all", e.g. 255 & 127 = 127.
            // Otherwise each enum member overlapping rights is named, skipping None and All, and
            // no match reads as "none".
            if ((rights & 127) == 127) return Lang.GetL(lang, "evrorex:right-all");
            List<string> names = new List<string>();
            foreach (StallRight r in Enum.GetValues(typeof(StallRight)))
            {
                if (r == StallRight.None || r == StallRight.All) continue;
                if ((rights & (int)r) != 0) names.Add(Lang.GetL(lang, "evrorex:right-" + r.ToString().ToLowerInvariant()));
            }
            return names.Count != 0 ? string.Join(", ", names) : Lang.GetL(lang, "evrorex:right-none");
        }

        #endregion

        #region Customers

        /// <summary>
        /// Returns null when there is no system, or when the list is missing and create is false;
        /// with create, a missing list is added empty under PosKey.
        /// </summary>
        private List<StallJournalEntry> JournalList(bool create)
        {
            TorgSystem sys = TorgSystem.Instance;
            if (sys == null) return null;
            StallJournals reg = sys.Get<StallJournals>(JournalKey);
            List<StallJournalEntry> l;
            if (!reg.By.TryGetValue(PosKey, out l) && create)
                reg.By[PosKey] = l = new List<StallJournalEntry>();
            return l;
        }

        /// <summary>Adds an entry to the stall's journal, folding it into the latest one when the same person repeats the same act within the hour.</summary>
        public void Journal(IPlayer who, string act, string what = "", int qty = 0, long sum = 0L, string text = "", string code = null) {
            if (Api?.Side != EnumAppSide.Server || who == null) return;
            List<StallJournalEntry> l = JournalList(true);
            if (l == null) return;
            IGameCalendar cal = Api.World.Calendar;
            double now = cal.TotalHours;
            // Only the newest entry, at index 0, can absorb a repeat; the list is kept newest
            // first.
            StallJournalEntry first = l.Count > 0 ? l[0] : null;
            // A merge needs the same player name, act and what, less than one game hour since that
            // entry's last update, a nonzero qty or sum, and no text. E.g. "put" 3 and then "put"
            // 2 by one player 20 minutes apart become one entry with Qty 5.
            if (first != null && first.Who == who.PlayerName && first.Act == act && first.What == (what ?? "") && now - first.H < 1d && (qty != 0 || sum != 0L) && string.IsNullOrEmpty(text)) {
                first.Qty += qty;
                first.Sum += sum;
                // H moves forward, so a run of repeats keeps merging as long as each comes within
                // an hour of the one before.
                first.H = now;
            } else {
                // D is the day counted from 1, and Hr is the hour within the day: TotalHours 50.5
                // with 24 hours per day gives Hr 2.
                l.Insert(0, new StallJournalEntry{D = (int)cal.TotalDays + 1, Hr = (int)(now % cal.HoursPerDay), H = now, Who = who.PlayerName, Act = act, What = what ?? "", Qty = qty, Sum = sum, Text = text ?? "", Code = code ?? "", Base = MarketBoard.BaseName(Api.World, code)});
                // The list is trimmed to JournalSize from the end, so the oldest entries go.
                if (l.Count > JournalSize) l.RemoveRange(JournalSize, l.Count - JournalSize);
            }
            // The registry is marked dirty after a merge too, since the merged entry changed in
            // place.
            TorgSystem.Instance.MarkDirty(JournalKey);
        }

        /// <summary>The stall's sales record kept by the system; when created, it starts from the block's own log.</summary>
        private List<StallSale> SalesList(bool create) {
            TorgSystem sys = TorgSystem.Instance;
            if (sys == null) return null;
            StallSalesReg reg = sys.Get<StallSalesReg>(SalesKey);
            List<StallSale> l;
            if (!reg.By.TryGetValue(PosKey, out l) && create) {
                reg.By[PosKey] = l = new List<StallSale>();
                // Seeding skips Log[0] because SaleLogged inserts that newest sale itself right
                // after creating the list, so it is not added twice.
                if (Log.Count > 1) l.AddRange(Log.GetRange(1, Log.Count - 1));
            }
            return l;
        }

        /// <summary>Copies the newest sale into the sales record and trims the block's log to twelve entries.</summary>
        void SaleLogged() {
            // Expects the newest sale to be at Log[0] already.
            if (Log.Count > 0 && Api?.Side == EnumAppSide.Server) {
                List<StallSale> l = SalesList(true);
                if (l != null) {
                    l.Insert(0, Log[0]);
                    if (l.Count > SalesMax) l.RemoveRange(SalesMax, l.Count - SalesMax);
                    TorgSystem.Instance.MarkDirty(SalesKey);
                }
            }
            // The log is trimmed on both sides, even when no record is kept.
            if (Log.Count > 12) Log.RemoveRange(12, Log.Count - 12);
        }

        /// <summary>What the stall sold, newest first; the block's own log when there is no record.</summary>
        public List<StallSale> SalesRead()
        {
            // Never returns null: with no record it gives a copy of the block's log, while an
            // existing record is returned as the registry's own list.
            return SalesList(false) ?? new List<StallSale>(Log);
        }

        protected List<StallSale> SalesCopy()
        {
            List<StallSale> l = SalesList(false);
            return l != null ? new List<StallSale>(l) : null;
        }

        /// <summary>
        /// Mirrors JournalPut for the sales record: server only, and a null list is ignored.
        /// </summary>
        protected void SalesPut(List<StallSale> l)
        {
            TorgSystem sys = TorgSystem.Instance;
            if (sys != null && l != null && Api?.Side == EnumAppSide.Server)
            {
                sys.Get<StallSalesReg>(SalesKey).By[PosKey] = l;
                sys.MarkDirty(SalesKey);
            }
        }

        /// <summary>The register's own log for its present place - empty until something has happened there.</summary>
        public List<StallJournalEntry> JournalRead() { return JournalList(false) ?? new List<StallJournalEntry>(); }

        /// <summary>Forgets the journal and the sales record kept for this place.</summary>
        protected void JournalDrop() {
            TorgSystem sys = TorgSystem.Instance;
            if (sys == null || Api?.Side != EnumAppSide.Server) return;
            // Each registry is marked dirty only when an entry was actually removed.
            if (sys.Get<StallJournals>(JournalKey).By.Remove(PosKey)) sys.MarkDirty(JournalKey);
            if (sys.Get<StallSalesReg>(SalesKey).By.Remove(PosKey)) sys.MarkDirty(SalesKey);
        }

        #endregion

        #region Dialogues

        /// <summary>
        /// Every stack on the tabletop and behind the counter, by readable name, so the
        /// journal can show what went where.
        /// </summary>
        private (Dictionary<string,int>, Dictionary<string,int>) GoodsSnapshot() {
            var due = new Dictionary<string,int>();
            // Stacks with the same readable name are summed, e.g. stacks of 4 and 6 give 10 under
            // one key.
            foreach (ItemStack st in Goods) if (st != null) {
                string n = SafeName(st);
                due[n] = due.GetValueOrDefault(n) + st.StackSize;
                NoteCode(n, st);
            }
            var back = new Dictionary<string,int>();
            foreach (ItemSlot sl in stock) if (sl?.Itemstack != null) {
                string n = SafeName(sl.Itemstack);
                back[n] = back.GetValueOrDefault(n) + sl.StackSize;
                NoteCode(n, sl.Itemstack);
            }
            return (due, back);
        }

        /// <summary>
        /// When two codes share a name, the one seen last is kept.
        /// </summary>
        private void NoteCode(string name, ItemStack s) {
            string cc = s.Collectible?.Code?.ToShortString();
            if (cc != null) nameCodes[name] = cc;
        }

        /// <summary>GetName can throw for some stacks; the code stands in for the name then.</summary>
        private static string SafeName(ItemStack s) {
            try { return s.GetName(); } catch (Exception) { return s.Collectible?.Code?.ToShortString() ?? "?"; }
        }

        /// <summary>Journals what changed on the tabletop and in stock since the snapshot was taken.</summary>
        private void JournalGoods(IPlayer who, (Dictionary<string,int>, Dictionary<string,int>) was) {
            // Compares before and after over the union of names, counting a missing name as zero:
            // 5 before and 2 after journals take 3, and 0 before and 4 after journals put 4.
            void Diff(Dictionary<string,int> a, Dictionary<string,int> i, string put, string take) {
                var names = new HashSet<string>(a.Keys); names.UnionWith(i.Keys);
                foreach (string n in names) {
                    int d = i.GetValueOrDefault(n) - a.GetValueOrDefault(n);
                    string code = nameCodes.GetValueOrDefault(n);
                    if (d > 0) Journal(who, put, n, d, 0L, "", code);
                    else if (d < 0) Journal(who, take, n, -d, 0L, "", code);
                }
            }
            // The earlier snapshot comes from the caller; the new one is taken here, and the
            // tabletop and stock are compared separately under their own acts.
            if (who == null || Api?.Side != EnumAppSide.Server) return;
            var now = GoodsSnapshot();
            Diff(was.Item1, now.Item1, "put", "take");
            Diff(was.Item2, now.Item2, "stockput", "stocktake");
        }

        public static string JournalLine(StallJournalEntry e)
        {
            string text = e.Text;
            // Rights entries keep the bit value as text, which is shown here as right names in the
            // current locale.
            if (e.Act == "rights" && int.TryParse(text, out int rbits)) text = RightsText(rbits, Lang.CurrentLocale);
            string act = Lang.Get("evrorex:jr-" + e.Act, e.What, e.Qty, SyriLor.Format(e.Sum), text);
            return Lang.Get("evrorex:jr-line", e.D, e.Hr.ToString("00"), e.Who, act);
        }

        #endregion

        #region Decorations

        /// <summary>
        /// Clears the static shape cache that all stalls share.
        /// </summary>
        internal static void ResetStatic() { decorShapes.Clear(); }

        /// <summary>Extra meshes drawn with the stall: the vanilla blocks it carries.</summary>
        protected virtual MeshData ExtraMesh()
        {
            return vanillaMesh;
        }

        private void BuildVanilla(ICoreClientAPI capi) {
            vanillaMesh = null;
            JsonObject kit = Block?.Attributes?["stallVanillaBlocks"];
            // A block without a stallVanillaBlocks attribute draws no extra mesh.
            if (kit == null || !kit.Exists) return;
            double th = RotY * Math.PI / 180;
            // Rounding to six places makes right angles exact, so RotY 90 gives a cos of 0 rather
            // than a tiny remainder.
            double c = Math.Round(Math.Cos(th), 6), sn = Math.Round(Math.Sin(th), 6);
            foreach (JsonObject el in kit.AsArray())
            {
                // A missing code falls back to game:barrel; an unknown block or a missing mesh is
                // skipped.
                Block blk = capi.World.GetBlock(new AssetLocation(el["code"].AsString("game:barrel")));
                MeshData mesh = blk == null ? null : capi.TesselatorManager.GetDefaultBlockMesh(blk);
                if (mesh == null) continue;
                float x = el["x"].AsFloat(0.5f), y = el["y"].AsFloat(0f), z = el["z"].AsFloat(0.5f);
                // Spun about the block's centre with the stall, so the part keeps its place on it.
                double dx = x - 0.5, dz = z - 0.5;
                // The offset from the centre is rotated: with RotY 90 (c 0, sn 1), x 0.8 and z 0.5
                // (dx 0.3, dz 0) become tx 0.5 and tz 0.2.
                float tx = (float)(0.5 + c * dx + sn * dz), tz = (float)(0.5 - sn * dx + c * dz);
                // A clone is transformed so the default block mesh is not changed; the part is
                // moved to its place and turned by RotY about its own centre through the -0.5
                // shift.
                MeshData m = mesh.Clone().MatrixTransform(new Matrixf().Translate(tx, y, tz).RotateYDeg(RotY).Translate(-0.5f, 0f, -0.5f).Values);
                if (vanillaMesh == null) vanillaMesh = m;
                else vanillaMesh.AddMeshData(m);
            }
        }

        /// <summary>The mesh of a stack at a goods place, turned with the stall.</summary>
        protected MeshData GoodsMeshAt(ICoreClientAPI capi, ItemStack st, int i)
        {
            return GoodsMesh(capi, st, i, RotY);
        }

        /// <summary>Where a goods place stands.</summary>
        protected Vec3f PlaceAt(int i) { return pts[i]; }

        /// <summary>One place's resolved shape, null = generic.</summary>
        protected float[] ParamsAt(int i) {
            // An out-of-range index gives null, the same as a generic place.
            return i >= 0 && i < prm.Length ? prm[i] : null;
        }

        #endregion

        #region Repaint

        /// <summary>Forces the client meshes to rebuild and redraws the block.</summary>
        public void RedrawClient() {
            // Only on the client; on the server it does nothing.
            if (Api is ICoreClientAPI capi) { forceMeshes = true; RebuildMeshes(capi); MarkDirty(true); }
        }

        #endregion

        #region MinDef

        /// <summary>
        /// The rebuild-trigger string: the backing geometry AND the appearance - a
        /// re-carved selection must reach the shelf without a reload.
        /// </summary>
        private string PlacesKey()
        {
            // Broader than pts alone: prm and fit shape the mesh too.
            var sb = new System.Text.StringBuilder(pts.Length * 48);
            // Invariant culture with the round-trip format keeps the key exact and the same in
            // every locale, so the smallest change to a place alters it.
            var iv = System.Globalization.CultureInfo.InvariantCulture;
            for (int i = 0; i < pts.Length; i++)
            {
                Vec3f v = pts[i];
                sb.Append(v.X.ToString("R", iv)).Append(',').Append(v.Y.ToString("R", iv)).Append(',').Append(v.Z.ToString("R", iv));
                // Shape parameters and fit values are added only where they exist, and each place
                // ends with ';'.
                if (i < prm.Length) foreach (float k in prm[i]) sb.Append(',').Append(k.ToString("R", iv));
                if (i < fit.Length && fit[i] != null) foreach (float k in fit[i]) sb.Append(',').Append(k.ToString("R", iv));
                sb.Append(';');
            }
            // Decoration values are prefixed with 'd', so they cannot be read as place data.
            if (decAt != null)
                foreach (float v in decAt) sb.Append('d').Append(v.ToString("R", iv));
            return sb.ToString();
        }

        #endregion

        #region Meshes

        /// <summary>
        /// Clears the snapshot table and its order queue together.
        /// </summary>
        internal static void ResetSnaps() { snaps.Clear(); snapOrder.Clear(); }

        /// <summary>Where this block stood, dimension included.</summary>
        private (int, int, int, int) SnapKey { get { return (Pos.X, Pos.InternalY, Pos.Z, Pos.dimension); } }

        /// <summary>Keeps the built meshes when the block unloads, so the same block coming back can reuse them. Bounded to SnapMax entries, oldest first.</summary>
        private void SnapStore()
        {
            // Nothing is kept while no meshes have been built or the block is unknown.
            if (meshes == null || meshKeySt == null || Block == null) return;
            (int, int, int, int) k = SnapKey;
            // Only new keys are queued, so a stored key keeps its first place in the removal
            // order.
            if (!snaps.ContainsKey(k)) snapOrder.Enqueue(k);
            snaps[k] = new MeshSnap { BlockId = Block.Id, Meshes = meshes, KeySt = meshKeySt, KeyN = meshKeyN, KeyL = meshKeyL, Places = meshKeyPlaces, Order = orderKey, Decor = decorKey, Vanilla = vanillaMesh, OrderM = orderMesh, DecorM = decorMesh, Extra = SaveMeshExtra() };
            while (snaps.Count > SnapMax && snapOrder.Count > 0) snaps.Remove(snapOrder.Dequeue());
            // Restores and drops remove keys only from the table, so old keys gather in the queue;
            // past 2048, the queue is rebuilt from the table's current keys.
            if (snapOrder.Count > 2048) { snapOrder.Clear(); foreach (var dk in snaps.Keys) snapOrder.Enqueue(dk); }
        }

        private bool SnapRestore()
        {
            (int, int, int, int) k = SnapKey;
            if (!snaps.TryGetValue(k, out MeshSnap t)) return false;
            snaps.Remove(k);
            // A snapshot is used at most once: it is removed before the block id check, so a
            // different block at the same spot discards it.
            if (Block == null || t.BlockId != Block.Id) return false;
            meshes = t.Meshes; meshKeySt = t.KeySt; meshKeyN = t.KeyN; meshKeyL = t.KeyL; meshKeyPlaces = t.Places; orderKey = t.Order; decorKey = t.Decor; vanillaMesh = t.Vanilla; orderMesh = t.OrderM; decorMesh = t.DecorM;
            LoadMeshExtra(t.Extra);
            return true;
        }

        /// <summary>Forgets the kept meshes of a removed block.</summary>
        private void SnapDrop() { snaps.Remove(SnapKey); }

        /// <summary>Subclass state that the mesh snapshots must carry across unloads.</summary>
        protected virtual object SaveMeshExtra() { return null; }

        protected virtual void LoadMeshExtra(object o) { }

        private bool PlaceSame(int i, ItemStack st, int n, float l) {
            // A place matches its last built key when n is equal, l is within 0.001, and both
            // stacks are null or both are equal with the same size; without key stacks, nothing
            // matches.
            if (meshKeySt == null || i >= meshKeySt.Length || meshKeyN[i] != n || Math.Abs(meshKeyL[i] - l) > 0.001f) return false;
            ItemStack k = meshKeySt[i];
            return k == null || st == null ? k == null && st == null : k.StackSize == st.StackSize && k.Equals(Api.World, st);
        }

        /// <summary>Restores kept meshes when there are any, otherwise queues the build.</summary>
        protected void InitMeshesClient(ICoreClientAPI capi)
        {
            if (SnapRestore())
            {
                // After a restore, meshesChanged is cleared and RebuildMeshes runs at once.
                meshesChanged = false;
                RebuildMeshes(capi);
                return;
            }
            // Without a snapshot, the build is deferred through StallMeshQueue; BuildQueued runs
            // it later.
            meshPending = true;
            StallMeshQueue.Enqueue(this);
        }

        /// <summary>Builds the queued meshes, unless the block is gone meanwhile.</summary>
        internal void BuildQueued(ICoreClientAPI capi) {
            // meshPending lets one queued entry build only once.
            if (!meshPending) return;
            meshPending = false;
            // The entity at Pos must still be this one, so a replaced or unloaded block is
            // skipped.
            if (Api == null || capi.World.BlockAccessor.GetBlockEntity(Pos) != this) return; // unloaded (or gone) meanwhile
            RebuildMeshes(capi);
            MarkDirty(true);
        }

        #endregion
    }
}
