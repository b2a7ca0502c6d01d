/*
 * Runs a market counter block entity in two build phases. First come the frame stages from
 * Layout.CarcassStages, then one stage for each ordered cell. Each stage needs its materials
 * handed in one right-click at a time, then a set number of strikes with the right tool. All
 * progress shares one string key, "c"+stage for the frame or "cell:"+index for a cell, across
 * strikesBy, dep and depCode. Any change to Layout, Stage or Done must go through Invalidate
 * before MarkDirty, so that the cached stages, boxes, places, help and mesh are rebuilt.
 * Cancelling, removing or breaking turns the handed-in materials back into drops.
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
using Vintagestory.API.Util;

namespace EvroRex
{
    /// <summary>Прилавок торговца: сначала по этапам возводится каркас, затем
    /// заказанные клетки. Удары копятся в <see cref="strikesBy"/>, сданные
    /// материалы — в <see cref="dep"/>/<see cref="depCode"/> по ключу этапа.</summary>
    public class BECounter : BEStall, IStallMulti
    {
        /// <summary>Стадия строительства каркаса.</summary>
        public int Stage;
        /// <summary>
        /// Cached frame stage list, filled lazily by Stages; Invalidate sets it back to null so a
        /// changed layout yields fresh stages.
        /// </summary>
        List<StallSiteStage> stages;
        /// <summary>
        /// Client mesh of frame and cells built by BuildFrame; it travels together with frameKey
        /// through SaveMeshExtra and LoadMeshExtra.
        /// </summary>
        MeshData frameMesh;
        /// <summary>
        /// BuildHelp result, reused while helpKey still equals the key built from the progress key
        /// and the handed-in counts.
        /// </summary>
        Vintagestory.API.Client.WorldInteraction[] helpCache;
        /// <summary>
        /// Setting this to null forces BuildHelp to rebuild its hints on the next call.
        /// </summary>
        string helpKey;
        /// <summary>
        /// Contains a colon, so GetShape takes it as a full asset path rather than a name in the
        /// counter shape folder.
        /// </summary>
        const string STAKES = "evrorex:shapes/block/bigstall/slot-stakes.json";
        /// <summary>
        /// Only FrameMesh sets this, on its preview instance, so the sign shows the previewed name
        /// instead of SignName.
        /// </summary>
        string previewName;
        string frameKey;
        /// <summary>
        /// Records separated by ';', each "class|code|qty", read by OnBrokenExtra; null means no
        /// record exists and a plank refund based on width is used instead.
        /// </summary>
        public string Paid;
        public const float SalvageShare = 0.5f;
        /// <summary>
        /// When set on the server, Initialize runs MigrateScales once before base initialization.
        /// </summary>
        bool needScalesMig;
        /// <summary>
        /// Stacks taken out of removed scales places, held until FlushMigDrop spawns them in the
        /// world.
        /// </summary>
        List<ItemStack> migDrop;
        /// <summary>
        /// MigrateScales drops this many consecutive place indices for each built scales cell.
        /// </summary>
        const int OldScalesPlaces = 2; // гнездо весов занимало 2 места

        /// <summary>
        /// Always kept normalized; SetLayout normalizes any replacement, and null becomes a default
        /// layout.
        /// </summary>
        public CounterLayout Layout = new CounterLayout().Normalize();
        /// <summary>
        /// RawPlaces walks this list in insertion order, so goods slot indices follow the order in
        /// which cells were finished, not their position. MigrateScales relies on the same order.
        /// </summary>
        public readonly List<int> Done = new List<int>();

        public override string Kind => "counter";

        /// <summary>Этапы каркаса для текущего состава.</summary>
        public List<StallSiteStage> Stages => stages ??= Layout.CarcassStages();

        /// <summary>Каркас достроен.</summary>
        public bool Built => Stage >= Stages.Count;
        /// <summary>Клетка до конца построена (пройден её этап кладки).</summary>
        public bool CellBuilt(int c) => Done.Contains(c);

        /// <summary>Клетка заказана, но ещё не построена.</summary>
        public bool CellPegged(int c) => Built && Layout.Ordered(c) && !CellBuilt(c);

        /// <summary>Место перед прилавком, где может стоять продавец, или null.</summary>
        public override Vec3d KeeperSpot(out float yawDeg)
        {
            // The yaw is set before any early return, so callers get the counter's rotation even
            // when no spot is found.
            yawDeg = RotY;
            if (!Built) return null;
            IBlockAccessor ba = Api?.World?.BlockAccessor;
            if (ba == null) return null;
            // Heights are tried in the order -1, 0, -2 at the middle of the width, half a block in
            // front. The first spot where the block and the one above it are free and the block
            // below is solid is returned.
            foreach (int y in new[] { -1, 0, -2 })
            {
                Vec3d pt = ModelToWorld(Layout.Width / 2.0, y, -0.5);
                // Model-space point floored to the block that contains it, in the counter's own
                // dimension.
                BlockPos p = new((int)Math.Floor(pt.X), (int)Math.Floor(pt.Y), (int)Math.Floor(pt.Z), Pos.dimension);
                if (Free(ba, p) && Free(ba, p.UpCopy(1)) && !Free(ba, p.DownCopy(1))) return pt;
            }
            return null;
        }

        /// <summary>Пусто или без коллизии — там можно стоять.</summary>
        private static bool Free(IBlockAccessor ba, BlockPos p)
        {
            Block b = ba.GetBlock(p);
            // Id 0 counts as empty, and so does a missing block.
            if (b == null || b.Id == 0) return true;
            // Liquids have no collision boxes, but they are rejected explicitly so a keeper is
            // never placed in water.
            if (b.IsLiquid()) return false;
            Cuboidf[] bx = b.GetCollisionBoxes(ba, p);
            return bx == null || bx.Length == 0;
        }

        protected override int StockSlots => 72;

        /// <summary>
        /// Nine slots per cell, capped at 72: a width of 3 shows 27 slots, and a width of 8 or more
        /// shows all 72.
        /// </summary>
        public override int StockShown => Math.Min(StockSlots, 9 * Layout.Width);
        protected override float StallReach => Layout.Width;
        /// <summary>
        /// The "aged" wood has no texture or item code of its own, so oak stands in wherever
        /// WoodCode is used.
        /// </summary>
        protected override string WoodCode => Layout.Wood == "aged" ? "oak" : Layout.Wood;
        float Rot => RotY;

        /// <summary>
        /// Resets the frame to stage 0 and clears all cell and strike progress. Strike and deposit
        /// records are discarded here, not dropped as items.
        /// </summary>
        public void SetLayout(CounterLayout l)
        {
            Layout = (l ?? new CounterLayout()).Normalize();
            Stage = 0; Done.Clear(); strikesBy.Clear(); dep.Clear(); depCode.Clear();
            Invalidate();
            MarkDirty(true);
        }

        /// <summary>Достроить (команда).</summary>
        public void FinishNow()
        {
            // Only ordered cells become Done; empty cells stay empty.
            Stage = Stages.Count;
            strikesBy.Clear(); dep.Clear(); depCode.Clear();
            Done.Clear();
            for (int c = 0; c < Layout.Width; c++)
                if (Layout.Ordered(c)) Done.Add(c); // незаказанную клетку не строим
            Invalidate();
            MarkDirty(true);
        }

        /// <summary>
        /// Caches are cleared first so that ReadPlaces and RebuildMeshes see the new layout.
        /// ReadPlaces needs Api, and meshes are built only on the client.
        /// </summary>
        void Invalidate()
        {
            stages = null; helpKey = null;
            colCache.Clear(); selCache.Clear();
            if (Api != null) ReadPlaces();
            if (Api is ICoreClientAPI capi) RebuildMeshes(capi);
        }

        /// <summary>
        /// Clears the per-block-code caches; the two attribute caches are locked while cleared, the
        /// shape cache is not.
        /// </summary>
        internal static void ResetStatic()
        {
            lock (placesCache) placesCache.Clear();
            lock (decorCache) decorCache.Clear();
            shapes.Clear();
        }

        // ---- места по клеткам: из атрибутов блока ----
        static readonly Dictionary<string, Dictionary<string, float[][]>> placesCache = new Dictionary<string, Dictionary<string, float[][]>>();
        static readonly Dictionary<string, Dictionary<string, float[]>> decorCache = new Dictionary<string, Dictionary<string, float[]>>();
        Dictionary<string, float[][]> PlacesOf()
        {
            string key = Block?.Code?.ToString() ?? "";
            lock (placesCache)
            {
                if (!placesCache.TryGetValue(key, out var dict))
                {
                    // A parse failure or a missing attribute is cached as an empty dictionary, so a
                    // block code is parsed only once until ResetStatic.
                    try { dict = Block?.Attributes?["counterPlaces"]?.AsObject<Dictionary<string, float[][]>>(); }
                    catch (Exception) { dict = null; }
                    placesCache[key] = dict ??= new Dictionary<string, float[][]>();
                }
                return dict;
            }
        }
        Dictionary<string, float[]> DecorOf()
        {
            string key = Block?.Code?.ToString() ?? "";
            lock (decorCache)
            {
                if (!decorCache.TryGetValue(key, out var dict))
                {
                    try { dict = Block?.Attributes?["counterDecor"]?.AsObject<Dictionary<string, float[]>>(); }
                    catch (Exception) { dict = null; }
                    decorCache[key] = dict ??= new Dictionary<string, float[]>();
                }
                return dict;
            }
        }

        /// <summary>
        /// Builds the place list and, in step with it, placeModule and placeGroup, so that index i
        /// of all three describes place i.
        /// </summary>
        protected override float[][] RawPlaces()
        {
            var mods = new List<string>(); var grps = new List<string>();
            // The fresh lists are assigned before the Built check, so an unbuilt counter reports
            // no modules or groups either.
            placeModule = mods; placeGroup = grps;
            if (!Built) return Array.Empty<float[]>();
            var dict = PlacesOf(); var list = new List<float[]>();
            foreach (int c in Done)
            {
                if (!Layout.Ordered(c)) continue;
                string code = Layout.Cells[c];
                // No entry for this module and variant means the cell adds no places.
                if (!dict.TryGetValue(code + "-" + Layout.CellVar(c), out var arr) || arr == null) continue;
                string module = CounterLayout.GoodsModule(code);
                foreach (var pl in arr)
                {
                    // Entries with fewer than three numbers are skipped because they lack x, y and
                    // z.
                    if (pl == null || pl.Length < 3) continue;
                    var p = (float[])pl.Clone();
                    // Shifted into the cell and raised by Lift: a place {0.25, 0.5, 0.4} in cell 2
                    // with Lift 0.2 becomes {2.25, 0.7, 0.4}, grouped as "2|jars".
                    p[0] += c; p[1] += Layout.Lift;
                    list.Add(p);
                    mods.Add(module);
                    grps.Add(c + "|" + code);
                }
            }
            return list.ToArray();
        }
        /// <summary>
        /// An index outside the list gives null.
        /// </summary>
        public override string ModuleOf(int at) => at < 0 || at >= placeModule.Count ? null : placeModule[at];
        /// <summary>
        /// An index outside the list or an unparsable group gives 0, the same as a real place in
        /// cell 0. RemoveBuiltCell therefore checks the index against placeGroup before calling
        /// this.
        /// </summary>
        public override int CellOf(int at)
        => at < 0 || at >= placeGroup.Count || !int.TryParse(placeGroup[at].Split('|')[0], out int c) ? 0 : c;
        /// <summary>
        /// One-based number plus the short module name; an unordered cell gets an empty name.
        /// </summary>
        public override (string num, string title) CellTitle(int cell)
            => ((cell + 1).ToString(),
                Layout.Ordered(cell) ? Lang.Get("evrorex:ctrmod-" + Layout.Cells[cell] + "-short") : "");
        /// <summary>
        /// Splits the "cell|module" group string and labels it with a one-based cell number and the
        /// module name.
        /// </summary>
        public override string GroupLabel(int at)
        {
            if (at < 0 || at >= placeGroup.Count) return "";
            string[] p = placeGroup[at].Split('|');
            return Lang.Get("evrorex:stall-group-cell", int.Parse(p[0]) + 1, Lang.Get("evrorex:ctrmod-" + p[1]));
        }

        /// <summary>Весы — своё гнездо сбоку, мимо сетки мест.</summary>
        protected override float[] RawDecor()
        {
            // Array.IndexOf takes only the first scales cell, so only that one gets the decor
            // socket.
            int sc = Array.IndexOf(Layout.Cells, "scales");
            if (sc < 0 || !Built || !CellBuilt(sc)
                || !DecorOf().TryGetValue("scales-" + Layout.CellVar(sc), out float[] d)
                || d == null || d.Length < 3)
                return null;
            // x is shifted by the cell index and y by Lift; the fourth value is optional and
            // defaults to 0.
            return new[] { d[0] + sc, d[1] + Layout.Lift, d[2], d.Length > 3 ? d[3] : 0f };
        }
        protected override bool OrdersLying => true;

        /// <summary>Ряды для выставленных ордеров на каждой построенной клетке весов:
        /// задний во всю клетку и два передних по бокам от чаши.</summary>
        protected override List<BEStall.OrderRun> OrderRuns()
        {
            // Null before the frame is built; afterwards the list may be empty when no built
            // scales cell has a decor entry.
            if (!Built) return null;
            var runs = new List<BEStall.OrderRun>();
            Dictionary<string, float[]> decor = DecorOf();
            for (int c = 0; c < Layout.Width; c++)
            {
                if (Layout.Cells[c] != "scales" || !CellBuilt(c)
                    || !decor.TryGetValue("scales-" + Layout.CellVar(c), out float[] d)
                    || d == null || d.Length < 3) continue;
                // Pan centre in counter space; the two front runs stop 0.2 short of it on each
                // side.
                float mid = c + d[0];
                float y = d[1] + Layout.Lift;
                float tilt = d.Length > 4 ? d[4] : 0f;
                // With cell 1 and d[0] = 0.5 (mid = 1.5), the back run spans 1.005 to 1.995, the
                // left run 1.005 to 1.3 and the right run 1.7 to 1.995. The tilt comes from an
                // optional fifth value.
                runs.Add(new BEStall.OrderRun { X0 = c + 0.005f, X1 = c + 0.995f, Y = y, ZFront = 0.66f, ZBack = 0.47f, Tilt = tilt, ZRef = d[2] });
                runs.Add(new BEStall.OrderRun { X0 = c + 0.005f, X1 = mid - 0.2f, Y = y, ZFront = 0.27f, ZBack = 0.03f, Tilt = tilt, ZRef = d[2] });
                runs.Add(new BEStall.OrderRun { X0 = mid + 0.2f, X1 = c + 0.995f, Y = y, ZFront = 0.27f, ZBack = 0.03f, Tilt = tilt, ZRef = d[2] });
            }
            return runs;
        }

        /// <summary>Высота бокса построенной клетки по её модулю.</summary>
        static float CellHeight(string m)
            => m switch
            {
                "tray"    => 0.5f,
                "steps"   => 0.56f,
                "board"   => 0.42f,
                "crates"  => 0.5f,
                "baskets" => 0.44f,
                "grain"   => 0.48f,
                "jars"    => 0.74f,
                "rail"    => 0.96f,
                "pegs"    => 1f,
                "scales"  => 0.42f,
                "books"   => 0.74f,
                "gear"    => 1f,
                "bread"   => 0.45f,
                "veg"     => 0.62f,
                "bin"     => 1.05f,
                "pots"    => 0.66f,
                "tubs"    => 0.45f,
                "punnets" => 0.5f,
                _ => 0.12f
            };

        /// <summary>
        /// Results are cached per offset, separately for selection and collision; Invalidate clears
        /// both caches.
        /// </summary>
        public Cuboidf[] Boxes(Vec3i offset, bool sel)
        {
            Dictionary<Vec3i, Cuboidf[]> cache = sel ? selCache : colCache;
            if (cache.TryGetValue(offset, out Cuboidf[] cb)) return cb;
            var list = new List<Cuboidf>();
            for (int c = 0; c < Layout.Width; c++)
            {
                // Unbuilt frame: 0.4 selection, 0.12 collision. Built cell: its module height.
                // Ordered but not yet built: 0.45 selection, 0.12 collision. Empty cell: 0.12.
                float top = !Built ? (sel ? 0.4f : 0.12f)
                    : CellBuilt(c) ? CellHeight(Layout.Cells[c])
                    : Layout.Ordered(c) ? (sel ? 0.45f : 0.12f)
                    : 0.12f; // пустая клетка — низкий упор
                // Lift applies only from stage 1 on, so the bare stakes at stage 0 sit on the
                // ground.
                float lift = Stage > 0 ? Layout.Lift : 0f;
                // Never lower than 0.12; inset 0.01 in x and set from 0.06 to 0.96 in z. A built
                // jars cell with Lift 0.3 reaches 1.04.
                list.Add(new Cuboidf(c + 0.01f, 0, 0.06f, c + 0.99f, Math.Max(0.12f, top) + lift, 0.96f));
            }
            // Навес — только в выделении и только у достроенного каркаса.
            if (Built && Layout.HasCanopy && sel)
                list.Add(new Cuboidf(0f, 1.3f + Layout.Lift, 0f, Layout.Width, 1.7f + Layout.Lift, 1.19f));
            // The model-space list, with rotation and offset, is handed to
            // LorriVel.Decor.BlockDecorBig.Boxes, and its result is what gets cached.
            Cuboidf[] res = LorriVel.Decor.BlockDecorBig.Boxes(list.ToArray(), Rot, offset, sel);
            cache[offset] = res;
            return res;
        }

        public override bool OnInteract(IPlayer p)
        {
            if (!Built)
            {
                // The client reports the click as handled without acting; only the server changes
                // progress.
                if (Api.Side != EnumAppSide.Server) return true;
                // Exceptions are logged and swallowed, so a broken stage definition never escapes
                // the interaction.
                try { Work(p as IServerPlayer, "c" + Stage, Stages[Stage], -1); }
                catch (Exception e) { Api.Logger.Warning("[evrorex] прилавок {0}, каркас: {1}", Pos, e); }
                return true;
            }
            // -1 when the look point falls outside the counter's width.
            int cell = LookedCell(p);
            // Заказанная клетка строится так же, как каркас; с Shift — обычное взаимодействие.
            if (cell >= 0 && CellPegged(cell) && !((p.Entity?.Controls?.ShiftKey) ?? false))
            {
                if (Api.Side != EnumAppSide.Server) return true;
                try { Work(p as IServerPlayer, "cell:" + cell, Layout.CellStage(Layout.Cells[cell]), cell); }
                catch (Exception e) { Api.Logger.Warning("[evrorex] прилавок {0}, клетка {1}: {2}", Pos, cell, e); }
                return true;
            }
            // Весы у чужого прилавка с ордерами: предмет в руке продаётся по ордеру,
            // пустая рука открывает список покупки.
            if (cell >= 0 && cell < Layout.Width && Layout.Cells[cell] == "scales" && CellBuilt(cell)
                && !IsOwnerHere(p) && !string.IsNullOrEmpty(OwnerUid) && Orders.Count > 0)
            {
                ItemSlot hand = p.InventoryManager?.ActiveHotbarSlot;
                // Picks the first order that still wants items, has a price and matches the held
                // stack; the whole hand stack size is offered to SellToOrder.
                int oi = hand?.Itemstack == null ? -1
                    : Orders.FindIndex(o => o.Want > 0 && o.Price > 0 && BEStall.Matches(o, hand.Itemstack));
                if (oi >= 0)
                {
                    if (Api.Side == EnumAppSide.Server) SellToOrder(p as IServerPlayer, oi, hand.StackSize);
                    return true;
                }
                // A held item that matches no order falls through to the normal interaction below.
                if (hand?.Itemstack == null)
                {
                    OpenBuy(-1, true);
                    return true;
                }
            }
            return base.OnInteract(p);
        }

        /// <summary>Есть ли среди построенных клеток весы.</summary>
        public bool HasBuyerScales
        {
            // Checks every cell, unlike RawDecor, which only looks at the first scales cell.
            get { for (int c = 0; c < Layout.Width; c++) if (Layout.Cells[c] == "scales" && CellBuilt(c)) return true; return false; }
        }

        /// <summary>Клетка, на которую смотрим: ближняя к взгляду (центры клеток по X).</summary>
        public int LookedCell(IPlayer p)
        {
            BlockSelection bs = p?.CurrentBlockSelection;
            // Without a position and a hit point there is no cell to pick.
            if (bs?.Position == null || bs.HitPosition == null) return -1;
            double lx = bs.Position.X + bs.HitPosition.X, lz = bs.Position.Z + bs.HitPosition.Z;
            // The hit point is pulled 0.02 back inside the surface, so a hit right on a face edge
            // counts for the block behind it.
            if (bs.Face != null) { lx -= bs.Face.Normalf.X * 0.02; lz -= bs.Face.Normalf.Z * 0.02; }
            double th = Rot * Math.PI / 180.0;
            // Rounding to six places makes right angles exact; cos 90° would otherwise be about
            // 6e-17 instead of 0.
            double cosR = System.Math.Round(Math.Cos(th), 6), sinR = System.Math.Round(Math.Sin(th), 6);
            double dxw = lx - (Pos.X + 0.5), dzw = lz - (Pos.Z + 0.5);
            // Offset from the block centre, rotated into model x; cell c spans c-0.5 to c+0.5. At
            // rotation 0, a hit 1.3 east of the centre gives floor(1.8) = 1.
            int c = (int)Math.Floor(0.5 + dxw * cosR - dzw * sinR);
            return c >= 0 && c < Layout.Width ? c : -1;
        }

        // ============================================================
        //  СТРОИТЕЛЬСТВО (стадии, удары, расход)
        // ============================================================
        readonly Dictionary<string, int> strikesBy = new Dictionary<string, int>();
        /// <summary>
        /// Handed-in counts under DepKey keys.
        /// </summary>
        readonly Dictionary<string, int> dep = new Dictionary<string, int>();
        /// <summary>
        /// Encoded record of the actual stacks handed in, built by BEBigStall.AddDep and read back
        /// by ParseDep for refunds.
        /// </summary>
        readonly Dictionary<string, string> depCode = new Dictionary<string, string>();
        /// <summary>
        /// Entity id mapped to the world time in milliseconds of that player's last accepted
        /// strike.
        /// </summary>
        readonly Dictionary<long, long> lastStrike = new Dictionary<long, long>();
        readonly Dictionary<Vec3i, Cuboidf[]> colCache = new Dictionary<Vec3i, Cuboidf[]>();
        readonly Dictionary<Vec3i, Cuboidf[]> selCache = new Dictionary<Vec3i, Cuboidf[]>();
        /// <summary>
        /// Parallel to the places returned by RawPlaces; only RawPlaces replaces these lists.
        /// </summary>
        List<string> placeModule = new List<string>();
        List<string> placeGroup = new List<string>();

        /// <summary>
        /// "cell:3#1" is the second material of cell 3; the frame's stage 0 uses "c0#0". Removal
        /// matches on key+"#", so "cell:1" never catches "cell:10#0".
        /// </summary>
        string DepKey(string key, int m) => key + "#" + m;

        int Have(string key, int m) => dep.TryGetValue(DepKey(key, m), out var v) ? v : 0;

        int StrikesOf(string key) => strikesBy.TryGetValue(key, out var v) ? v : 0;

        bool MaterialsDone(string key, StallSiteStage st)
        {
            // A null stage or one without materials counts as complete.
            if (st?.Materials == null) return true;
            for (int i = 0; i < st.Materials.Length; i++)
                if (Have(key, i) < st.Materials[i].Qty) return false;
            return true;
        }

        string StageTitle(int cell, StallSiteStage st, string lang)
            => cell >= 0
                ? Lang.GetL(lang, "evrorex:bigstall-slot-stage",
                    Lang.GetL(lang, "evrorex:counter-cell", cell + 1),
                    Lang.GetL(lang, CounterLayout.ModuleKey(Layout.Cells[cell])))
                : Lang.GetL(lang, st.Name);

        /// <summary>Одно ПКМ: кладёт подходящий предмет или бьёт инструментом.</summary>
        void Work(IServerPlayer sp, string key, StallSiteStage stage, int cell)
        {
            if (sp == null || stage == null) return;
            ItemSlot hand = sp.InventoryManager?.ActiveHotbarSlot;
            ItemStack stack = hand?.Itemstack;
            // Falls back to Russian when the player has no language code.
            string lang = sp.LanguageCode ?? "ru";

            // Materials always come first: strikes are refused until every line is handed in, and
            // each click hands in at most one line.
            if (!MaterialsDone(key, stage))
            {
                // A false result means nothing in the hand fits, so the player is told what is
                // still missing.
                if (!Deposit(key, stage, cell, hand, sp))
                    Err(sp, "evrorex:bigstall-need", StageTitle(cell, stage, lang), MissingText(key, stage, lang));
                return;
            }
            // The stage tool name is parsed case-insensitively; a held collectible of a different
            // tool type gets the tool error.
            if (stack?.Collectible == null
                || !Enum.TryParse(stage.Tool, true, out EnumTool tool)
                || stack.Collectible.Tool != tool)
            { Err(sp, "evrorex:bigstall-site-needtool-" + stage.Tool.ToLowerInvariant()); return; }

            // не чаще одного удара в 0.3 с; старые записи чистятся при переполнении
            long now = Api.World.ElapsedMilliseconds;
            // Clicks from the same entity less than 300 ms apart are ignored without a message.
            if (lastStrike.TryGetValue(sp.Entity.EntityId, out long prev) && now - prev < 300)
                return;
            // Old entries are pruned only once more than 16 players are recorded.
            if (lastStrike.Count > 16)
                foreach (long k in lastStrike.Where(kv => now - kv.Value >= 300).Select(kv => kv.Key).ToList())
                    lastStrike.Remove(k);
            lastStrike[sp.Entity.EntityId] = now;
            // Each accepted strike costs the tool one point of durability.
            stack.Collectible.DamageItem(Api.World, sp.Entity, hand, 1);
            int done = StrikesOf(key) + 1;
            strikesBy[key] = done;

            // Sound comes from the cell's centre, or from the middle of the width for frame
            // stages.
            Vec3d at = ModelToWorld(cell < 0 ? Layout.Width / 2.0 : cell + 0.5, 0.3, 0.5);
            // A saw uses the wood grind sound, any other tool the anvil; a hammer is pitched down
            // to 0.7, and every strike adds up to 0.15 random pitch.
            string snd = tool == EnumTool.Saw ? "game:sounds/effect/woodgrind" : "game:sounds/block/anvil1";
            Api.World.PlaySoundAt(new AssetLocation(snd), at.X, at.Y, at.Z, null,
                (tool == EnumTool.Hammer ? 0.7f : 1f) + (float)Api.World.Rand.NextDouble() * 0.15f, 24, 0.8f);
            // On completion the strike count is dropped; a cell joins Done, while a frame strike
            // advances Stage.
            if (done >= stage.Strikes)
            {
                strikesBy.Remove(key);
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/woodcreak_4"), at.X, at.Y, at.Z, null, 0.9f, 32);
                if (cell >= 0)
                {
                    if (!Done.Contains(cell)) Done.Add(cell);
                    Msg(sp, "evrorex:bigstall-slot-done", StageTitle(cell, stage, lang));
                }
                else
                {
                    int was = Stage; Stage++;
                    if (Built)
                        Msg(sp, "evrorex:counter-finished");
                    else
                        Msg(sp, "evrorex:bigstall-site-stagedone", was + 1, Stages.Count,
                            Lang.GetL(lang, Stages[was + 1].Name));
                }
                // Boxes, places, help and mesh must all reflect the finished stage.
                Invalidate();
            }
            // Clears the help key on every strike, so progress hints refresh even when the stage
            // did not finish.
            helpKey = null; MarkDirty(true);
        }

        /// <summary>Сдать из руки одну позицию материалов, которой ещё не хватает.</summary>
        bool Deposit(string key, StallSiteStage stage, int cell, ItemSlot hand, IServerPlayer sp)
        {
            ItemStack stack = hand?.Itemstack;
            if (stack == null) return false;
            StallSiteMaterial[] mats = stage.Materials ?? Array.Empty<StallSiteMaterial>();
            for (int i = 0; i < mats.Length; i++)
            {
                int need = mats[i].Qty - Have(key, i);
                // The first still-needed material line that the held stack matches wins; later
                // lines wait for later clicks.
                if (need <= 0 || !StallSite.Matches(mats[i].Code, stack)) continue;
                string posCode = stack.Collectible.Code.ToString();
                string klass = stack.Class == EnumItemClass.Block ? "block" : "item";
                // Takes only what is missing: with 21 planks needed and 16 in hand, 16 go in and 5
                // remain needed.
                ItemStack put = hand.TakeOut(System.Math.Min(need, stack.StackSize));
                hand.MarkDirty();
                // Nothing came out of the slot; the click still counts as handled, so no error is
                // shown.
                if (put == null) return true;
                int had = Have(key, i);
                dep[DepKey(key, i)] = had + put.StackSize;
                // Appends this stack's code and class to the record after the earlier count had,
                // so refunds return the same items that went in.
                depCode[DepKey(key, i)] = BEBigStall.AddDep(depCode.TryGetValue(DepKey(key, i), out var c) ? c : null, had, klass, posCode, put.StackSize);
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, 0.8f, 16, 0.8f);
                if (MaterialsDone(key, stage))
                    Msg(sp, "evrorex:bigstall-site-matsdone",
                        StageTitle(cell, stage, sp.LanguageCode),
                        Lang.GetL(sp.LanguageCode, "evrorex:bigstall-site-tool-" + stage.Tool.ToLowerInvariant()),
                        stage.Strikes);
                helpKey = null; MarkDirty(true);
                return true;
            }
            return false;
        }

        /// <summary>Что ещё не сдано: «Дощечка ×21, Гвоздь ×6».</summary>
        string MissingText(string key, StallSiteStage stage, string lang)
        {
            var parts = new System.Text.StringBuilder();
            foreach (StallSiteMaterial m in stage?.Materials ?? Array.Empty<StallSiteMaterial>())
            {
                // The index comes from the material's position in the stage array, matching the
                // DepKey used when depositing.
                int rest = m.Qty - Have(key, Array.IndexOf(stage.Materials, m));
                if (rest <= 0) continue;
                if (parts.Length > 0) parts.Append(", ");
                parts.Append(Lang.GetL(lang, m.Name ?? m.Code)).Append(" ×").Append(rest);
            }
            return parts.ToString();
        }

        /// <summary>Прогресс клетки: удары X из N, материалы сдано/нужно.
        /// Нет этапа клетки — пустая строка.</summary>
        public string CellProgress(int cell, out int strikesDone, out int strikesAll, out bool matsDone)
        {
            // An unordered cell has no stage: zero strikes, materials complete and an empty
            // string.
            StallSiteStage st = Layout.Ordered(cell) ? Layout.CellStage(Layout.Cells[cell]) : null;
            string key = "cell:" + cell;
            strikesDone = StrikesOf(key);
            strikesAll = st?.Strikes ?? 0;
            matsDone = MaterialsDone(key, st);
            var parts = new System.Text.StringBuilder();
            foreach (StallSiteMaterial m in st?.Materials ?? Array.Empty<StallSiteMaterial>())
            {
                if (parts.Length > 0) parts.Append(", ");
                // Counts are capped at Qty, so more than needed shows as full, e.g. "Plank 21/21".
                parts.Append(Lang.Get(m.Name ?? m.Code)).Append(' ').Append(Math.Min(Have(key, Array.IndexOf(st.Materials, m)), m.Qty)).Append('/').Append(m.Qty);
            }
            return parts.ToString();
        }

        /// <summary>Ошибка в рамке прилавка.</summary>
        static void Err(IServerPlayer sp, string key, params object[] args)
        {
            // Errors go through LHNotice on the "evrorex-stall" channel, shown in the stall
            // frame.
            if (sp != null) LHCore.Ui.LHNotice.Send(sp, "evrorex-stall", key, args);
        }
        static void Msg(IServerPlayer sp, string key, params object[] args)
        {
            // Plain messages go to general chat as notifications, translated into the player's
            // language.
            if (sp != null) sp.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(sp.LanguageCode, key, args), EnumChatType.Notification);
        }

        // ============================================================
        //  заказ, отмена и снос клетки
        // ============================================================
        protected override void OnSlotPacket(StallSlotPacket p, IServerPlayer sp)
        {
            // All slot actions are ignored until the frame is complete.
            if (p == null || sp == null || !Built) return;
            string slot = p.Slot ?? "";
            // Slot strings have the form "c" followed by the cell index, for example "c4";
            // anything else or out of range is ignored.
            if (slot.Length < 2 || slot[0] != 'c' || !int.TryParse(slot.Substring(1), out int c)
                || c < 0 || c >= Layout.Width) return;
            // Priority order: remove a built cell, cancel an order, instantly finish an order,
            // reject a busy cell, place a new order.
            if (p.Remove) { RemoveBuiltCell(sp, c); return; }
            if (p.Cancel)
            {
                // Cancelling returns the full handed-in amounts, while removing a built cell only
                // salvages them.
                if (!Layout.Ordered(c) || CellBuilt(c)) return; // построенную только сносят
                RefundAll("cell:" + c);
                strikesBy.Remove("cell:" + c);
                Layout.Cells[c] = "";
                Msg(sp, "evrorex:struct-cancelled", CounterLayout.SlotTitle(c));
                Invalidate(); MarkDirty(true);
                return;
            }
            bool creative = sp.WorldData?.CurrentGameMode == EnumGameMode.Creative;
            if (p.Instant && string.IsNullOrEmpty(p.Module) && Layout.Ordered(c) && !CellBuilt(c))
            {
                // достроить уже заказанную клетку — только в творческом режиме
                if (!creative) return;
                // Finishing instantly leaves the cell's deposit entries where they are.
                Done.Add(c);
                strikesBy.Remove("cell:" + c);
                Msg(sp, "evrorex:struct-ordered-instant", CounterLayout.SlotTitle(c),
                    Lang.GetL(sp.LanguageCode, CounterLayout.ModuleKey(Layout.Cells[c])));
                Invalidate(); MarkDirty(true);
                return;
            }
            if (Layout.Ordered(c)) // клетка уже заказана
            {
                Err(sp, "evrorex:struct-busy");
                return;
            }
            // Only modules listed in CounterLayout.Modules can be ordered.
            if (Array.IndexOf(CounterLayout.Modules, p.Module) < 0) return; // мимо списка
            Layout.Cells[c] = p.Module;
            // Outside creative mode an instant request becomes an ordinary order without any
            // message.
            bool instant = p.Instant && creative;
            if (instant && !Done.Contains(c)) Done.Add(c);
            Msg(sp, instant ? "evrorex:struct-ordered-instant" : "evrorex:struct-ordered",
                CounterLayout.SlotTitle(c), Lang.GetL(sp.LanguageCode, CounterLayout.ModuleKey(p.Module)));
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, 0.9f, 16, 0.8f);
            Invalidate();
            MarkDirty(true);
        }

        /// <summary>Снести построенную клетку: товар её мест — владельцу,
        /// сданные материалы — частью обратно.</summary>
        void RemoveBuiltCell(IServerPlayer sp, int c)
        {
            if (sp == null || Api?.Side != EnumAppSide.Server
                || !Layout.Ordered(c) || !CellBuilt(c)) return;
            string code = Layout.Cells[c];
            Vec3d at = ModelToWorld(c + 0.5, 0.5, 0.5);
            var kept = new List<ItemStack>(); var fp = new List<int>(); var fl = new List<int>();
            var fmq = new List<int>(); var fmd = new List<int>();
            // Goods in this cell's places go to the player; every other slot is kept in order, so
            // later cells' goods slide down to fill the gap.
            for (int i = 0; i < Goods.Length; i++)
            {
                // Slots past the current place list are always kept, since CellOf would report
                // them as cell 0.
                if (i < placeGroup.Count && CellOf(i) == c)
                {
                    if (Goods[i] == null) continue;
                    ItemStack g = Goods[i]; Goods[i] = null;
                    Give(sp, g, at);
                    continue;
                }
                kept.Add(Goods[i]);
                // Shorter side arrays get defaults: price 0, lot 1, limit 0, limit days 1.
                fp.Add(i < Price.Length ? Price[i] : 0);
                fl.Add(i < Lot.Length ? Lot[i] : 1);
                fmq.Add(i < Limit.Length ? Limit[i] : 0);
                fmd.Add(i < LimitDays.Length ? LimitDays[i] : 1);
            }
            // After this, every parallel array is exactly as long as the kept goods.
            Goods = kept.ToArray(); Price = fp.ToArray(); Lot = fl.ToArray();
            Limit = fmq.ToArray(); LimitDays = fmd.ToArray();
            RefreshRefs();
            // With the cell out of Done, the next RawPlaces no longer emits its places, and they
            // were contiguous, which matches the compacted slots.
            Done.Remove(c);
            string key = "cell:" + c;
            foreach (string k in dep.Keys.Where(k => k.StartsWith(key + "#")).ToList())
            {
                if (depCode.TryGetValue(k, out string code2))
                    foreach (var x in BEBigStall.ParseDep(code2, dep[k]))
                        StallSite.Drop(Api.World, at, x.code, x.klass, StallSite.Salvage(x.code, x.qty));
                dep.Remove(k); depCode.Remove(k);
            }
            strikesBy.Remove(key);
            Layout.Cells[c] = "";
            Invalidate();
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), at.X, at.Y, at.Z, null, 0.8f, 16, 0.8f);
            Msg(sp, "evrorex:struct-removed", CounterLayout.SlotTitle(c), Lang.GetL(sp.LanguageCode, CounterLayout.ModuleKey(code)));
            MarkDirty(true);
        }
        void RefundAll(string key)
        {
            // Refunds drop just above the block centre, no matter which cell was cancelled.
            Vec3d at = Pos.ToVec3d().Add(0.5, 1, 0.5);
            foreach (string k in dep.Keys.Where(k => k.StartsWith(key + "#")).ToList())
            {
                if (depCode.TryGetValue(k, out string code))
                    foreach (var x in BEBigStall.ParseDep(code, dep[k]))
                        StallSite.Drop(Api.World, at, x.code, x.klass, x.qty);
                dep.Remove(k); depCode.Remove(k);
            }
        }

        // ============================================================
        //  подсказка и описание
        // ============================================================
        public Vintagestory.API.Client.WorldInteraction[] BuildHelp(IWorldAccessor world, IPlayer forPlayer)
        {
            StallSiteStage st; string key;
            // Hints cover the current frame stage, or after the frame the ordered, unbuilt cell
            // being looked at; for anything else there are none.
            if (!Built) { st = Stages[Stage]; key = "c" + Stage; }
            else
            {
                int c = LookedCell(forPlayer);
                if (c < 0 || !CellPegged(c))
                    return Array.Empty<Vintagestory.API.Client.WorldInteraction>();
                st = Layout.CellStage(Layout.Cells[c]);
                key = "cell:" + c;
            }
            StallSiteMaterial[] mats = st?.Materials ?? Array.Empty<StallSiteMaterial>();
            var sb = new System.Text.StringBuilder(key);
            for (int i = 0; i < mats.Length; i++) sb.Append(',').Append(Have(key, i));
            // For example "cell:2,10,3": the progress key followed by the count handed in for each
            // material line.
            string helpKey = sb.ToString();
            // This local shadows the field; this.helpKey is the cached key.
            if (helpCache != null && this.helpKey == helpKey)
                return helpCache;
            this.helpKey = helpKey;
            var list = new List<Vintagestory.API.Client.WorldInteraction>();
            if (!MaterialsDone(key, st))
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    int need = mats[i].Qty - Have(key, i);
                    if (need <= 0) continue;
                    list.Add(new Vintagestory.API.Client.WorldInteraction
                    {
                        ActionLangCode = Lang.Get("evrorex:bigstall-site-help-bring", Lang.Get(mats[i].Name ?? mats[i].Code), need),
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = StallSite.Samples(world, mats[i].Code, need, 8)
                    });
                }
            }
            else
                list.Add(new Vintagestory.API.Client.WorldInteraction
                {
                    ActionLangCode = Lang.Get("evrorex:bigstall-site-help-work-" + st.Tool.ToLowerInvariant()),
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = StallSite.Samples(world, st.ToolItem, 1, 8)
                });
            helpCache = list.ToArray();
            return helpCache;
        }

        public void DescribeBuild(StringBuilder sb)
        {
            // "?" stands in when the owner has no name.
            sb.AppendLine(Lang.Get("evrorex:counter-building", string.IsNullOrEmpty(OwnerName) ? "?" : OwnerName));
            int s = Stage;
            // Once the frame is built, only the heading is written.
            if (s >= Stages.Count) return;
            StallSiteStage st = Stages[s];
            sb.AppendLine(Lang.Get("evrorex:bigstall-site-stage", s + 1, Stages.Count, Lang.Get(st.Name)));
            DescribeStage(sb, "c" + s, st);
        }
        void DescribeStage(StringBuilder sb, string key, StallSiteStage st)
        {
            foreach (StallSiteMaterial m in st.Materials ?? Array.Empty<StallSiteMaterial>())
            {
                int got = Math.Min(Have(key, Array.IndexOf(st.Materials, m)), m.Qty);
                // A check mark is shown on lines that are complete, a dot on lines still short.
                sb.Append(got >= m.Qty ? "  ✓ " : "  · ").Append(Lang.Get(m.Name ?? m.Code))
                  .Append(": ").Append(got).Append('/').Append(m.Qty).AppendLine();
            }
            // The final line gives strikes so far against the strikes needed, worded for the stage
            // tool.
            sb.AppendLine("  " + Lang.Get("evrorex:bigstall-site-work-" + st.Tool.ToLowerInvariant(),
                StrikesOf(key), st.Strikes));
        }

        public void DescribeCells(IPlayer forPlayer, StringBuilder sb)
        {
            int open = 0, total = 0;
            for (int c = 0; c < Layout.Width; c++)
            { if (!Layout.Ordered(c)) total++; else if (!CellBuilt(c)) open++; }
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.AppendLine();
            // The hint is shown while any order is pending or before any cell has been built.
            if (open > 0 || Done.Count == 0)
                sb.AppendLine(Lang.Get("evrorex:counter-cells-hint", open, total));
            int c2 = LookedCell(forPlayer);
            // Stage details are added only when the looked-at cell is ordered and unbuilt.
            if (c2 < 0 || !CellPegged(c2)) return;
            StallSiteStage st = Layout.CellStage(Layout.Cells[c2]);
            sb.AppendLine(Lang.Get("evrorex:bigstall-slot-stage", CounterLayout.SlotTitle(c2), Lang.Get(CounterLayout.ModuleKey(Layout.Cells[c2]))));
            DescribeStage(sb, "cell:" + c2, st);
        }

        // ============================================================
        //  МЕШ — сумма шейпов
        // ============================================================
        static readonly Dictionary<string, Shape> shapes = new Dictionary<string, Shape>();
        static Shape GetShape(ICoreClientAPI capi, string name)
        {
            // Null results are cached as well, so a missing shape is not looked up again until
            // ResetStatic.
            if (!shapes.TryGetValue(name, out Shape sh))
            {
                AssetLocation loc = name.Contains(':') ? new AssetLocation(name)
                    : new AssetLocation("evrorex", "shapes/block/counter/" + name + ".json");
                sh = Shape.TryGet(capi, loc); shapes[name] = sh;
            }
            return sh;
        }
        Matrixf CellMat(int c, float dy = 0, float dz = 0)
            => new Matrixf().Translate(0.5f, 0, 0.5f).RotateYDeg(Rot).Translate(c - 0.5f, dy, dz - 0.5f);

        MeshData Part(ICoreClientAPI capi, ITexPositionSource bt, string comp, int c, string cloth, float dy = 0, float dz = 0)
        {
            Shape shape = GetShape(capi, comp);
            if (shape == null) return null;
            // Tex maps the shape's texture codes to the layout's wood, cloth, rock and trim.
            capi.Tesselator.TesselateShape("evrorex-counter", shape, out MeshData m, new Tex(bt, Layout.Wood, cloth) { Rock = Layout.Rock, Trim = Layout.Trim });
            // Lift is added to every part; parts meant to stand on the ground pass -Lift to cancel
            // it.
            m?.MatrixTransform(CellMat(c, dy + Layout.Lift, dz).Values);
            return m;
        }

        /// <summary>Меш полностью построенного прилавка по составу — для превью.</summary>
        public static MeshData FrameMesh(ICoreClientAPI capi, Block block, CounterLayout L, string signName = null)
        {
            // The preview instance is never placed in the world, and Layout is set without
            // Invalidate, so the only API in use is the client passed in.
            BECounter ghost = new BECounter { Layout = L.Normalize() };
            ghost.Block = block; ghost.Stage = ghost.Stages.Count;
            for (int c = 0; c < ghost.Layout.Width; c++) if (ghost.Layout.Ordered(c)) ghost.Done.Add(c);
            ghost.previewName = signName;
            return ghost.BuildFrame(capi);
        }

        MeshData BuildFrame(ICoreClientAPI capi)
        {
            ITexPositionSource bt = capi.Tesselator.GetTextureSource(Block, 0);
            MeshData all = null;
            // The first non-null part becomes the base mesh, and later parts are appended to it.
            void Add(MeshData m) { if (m == null) return; if (all == null) all = m; else all.AddMeshData(m); }
            CounterLayout L = Layout;
            if (Stage == 0)
            {
                // до первого этапа — только колышки
                for (int c = 0; c < L.Width; c++)
                    Add(Part(capi, bt, STAKES, c, null, -L.Lift, -2));
                return all;
            }
            for (int c = 0; c < L.Width; c++)
            {
                string v = L.CellVar(c);
                Add(Part(capi, bt, "base-" + v, c, null));
                // Variants "l" and "r" get one end piece; "s" gets both.
                if (v == "l" || v == "s") Add(Part(capi, bt, "end-" + L.Ends + "-l", c, null));
                if (v == "r" || v == "s") Add(Part(capi, bt, "end-" + L.Ends + "-r", c, null));
                if (L.Stand == "stone") Add(Part(capi, bt, "stone-" + v, c, null, -L.Lift));
                if (L.Trestle)
                {
                    Add(Part(capi, bt, "legs-" + v, c, null, -L.Lift));
                    if (Built && L.Under != "none")
                        Add(Part(capi, bt, "under-" + L.Under + "-" + v + (c % 2 == 1 ? "-f" : ""), c, L.Color2, -L.Lift));
                }
                // заказанная клетка: готовая — своим шейпом, строящаяся — колышками
                if (Built && L.Ordered(c))
                {
                    if (CellBuilt(c)) Add(Part(capi, bt, L.Cells[c] + "-" + v, c, L.Color2));
                    else Add(Part(capi, bt, STAKES, c, null, 0.1f, -2));
                }
            }
            // Canopy, sign and crown flags appear only once the frame is complete.
            if (!Built) return all;
            if (L.HasCanopy)
                for (int c = 0; c < L.Width; c++)
                {
                    Add(Part(capi, bt, "canopy-" + L.CellVar(c), c, L.Color));
                    Add(Part(capi, bt, "edge", c, L.Color2));
                }
            if (L.Sign)
                Add(NameSign(capi, bt));
            if (Crown)
            { Add(Part(capi, bt, "crown-flag-l", 0, null)); Add(Part(capi, bt, "crown-flag-r", L.Width - 1, null)); }
            return all;
        }

        MeshData NameSign(ICoreClientAPI capi, ITexPositionSource bt)
        {
            Shape shape = GetShape(capi, "evrorex:shapes/block/bigstall/sign-named.json");
            if (shape == null) return null;
            string name = previewName ?? SignName; // в превью — имя из предпросмотра
            if (string.IsNullOrWhiteSpace(name))
                name = capi.World?.Player?.PlayerName ?? ""; // пусто — ник текущего игрока
            int n = Layout.Width;
            // Width in shape pixels: 12 for one cell, otherwise 16 per cell minus 10, capped at
            // 44. Two cells give 22, so with cx = 16 the board runs from x 5 to 27.
            float w = n <= 1 ? 12f : Math.Min(n * 16f - 10f, 44f);
            const float H = 5.2f;
            double cx = n * 8.0, hl = cx - w / 2, hr = cx + w / 2;
            // The board hangs 5.2 pixels down from y = 1 to y = -4.2.
            double yBot = 1, yTop = yBot - H;
            // Доска и рамка — геометрия шейпа, растянутая по ширине таблички.
            Vintagestory.API.Common.Shape shp = LorriVel.LHDeepClone.Clone(shape);
            shp.Elements = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                shp.Elements, (Vintagestory.API.Common.ShapeElement e)
                => e != null && (e.Name == "Board" || e.Name == "FrT" || e.Name == "FrB"
                                 || e.Name == "FrL" || e.Name == "FrR")));
            foreach (Vintagestory.API.Common.ShapeElement el in shp.Elements)
            {
                if (el?.From == null || el.To == null) continue;
                double[] f = (double[])el.From.Clone(), t = (double[])el.To.Clone();
                switch (el.Name)
                {
                    case "Board": f = new double[]{hl,yTop,16.1}; t = new double[]{hr,yBot,16.45}; break;
                    case "FrT": f = new double[]{hl-0.3,yBot,14.9}; t = new double[]{hr+0.3,yBot+0.5,16.65}; break;
                    case "FrB": f = new double[]{hl-0.3,yTop-0.5,16.05}; t = new double[]{hr+0.3,yTop,16.65}; break;
                    case "FrL": f = new double[]{hl-0.3,yTop,16.05}; t = new double[]{hl+0.2,yBot,16.65}; break;
                    case "FrR": f = new double[]{hr-0.2,yTop,16.05}; t = new double[]{hr+0.3,yBot,16.65}; break;
                    default: continue;
                }
                el.From = f; el.To = t;
            }
            // Texture size: 22 pixels wide gives a 220 px face, and its height is max(24,
            // round(220 × 5.2 / 22)) = 52 px.
            int bw = Math.Clamp((int)Math.Round(w * 10f), 80, 320);
            int bh = Math.Max(24, (int)Math.Round(bw * H / w));
            TextureAtlasPosition tex = BEBigStall.NameFace(capi, Lang.Get("evrorex:sign-shop"), name, bw, bh);
            // Without a face texture there is no sign mesh.
            if (tex == null) return null;
            capi.Tesselator.TesselateShape("evrorex-counter", shp, out MeshData m,
                new Tex(bt, Layout.Wood, null, tex));
            m?.MatrixTransform(CellMat(0, Layout.Lift).Values);
            return m;
        }

        protected override MeshData ExtraMesh() => frameMesh;

        protected override object SaveMeshExtra()
            => new object[] { frameKey, frameMesh };

        protected override void LoadMeshExtra(object o)
        {
            // Anything other than a two-element array is ignored, leaving the current mesh in
            // place.
            if (o is not object[] a || a.Length != 2) return;
            frameKey = a[0] as string;
            frameMesh = a[1] as MeshData;
        }

        protected override void RebuildMeshes(ICoreClientAPI capi)
        {
            // The key covers everything the frame mesh depends on; the sign name is included only
            // when a sign is drawn.
            string key = Block?.Code + "|" + Stage + "|" + string.Join(",", Done) + "|" + Layout?.ToJson()
                + "|" + (Layout?.Sign == true ? previewName ?? SignName : "") + "|" + Crown;
            if (forceMeshes || key != frameKey || frameMesh == null)
            {
                frameKey = key; meshesChanged = true;
                try { frameMesh = BuildFrame(capi); }
                catch (Exception e) { capi.Logger.Warning("[evrorex] прилавок {0}: {1}", Pos, e.Message); frameMesh = null; }
            }
            base.RebuildMeshes(capi);
        }

        /// <summary>Сломали — вернуть часть вложенного: оплату постройки и сданные материалы.</summary>
        protected override void OnBrokenExtra(Vec3d at)
        {
            if (Paid == null)
            {
                // без записи оплаты — доски по размеру прилавка
                if (Layout.Wood != "aged")
                    StallSite.Drop(Api.World, at, "game:plank-" + Layout.Wood, "item", StallSite.Salvage("game:plank-" + Layout.Wood, 3 * Layout.Width + 1));
            }
            else foreach (string rec in Paid.Split(';'))
            {
                // Records without exactly three fields or with a quantity that is not a number are
                // skipped.
                string[] pr = rec.Split('|'); if (pr.Length != 3 || !int.TryParse(pr[2], out int q)) continue;
                StallSite.Drop(Api.World, at, pr[1], pr[0], StallSite.Salvage(pr[1], q));
            }
            // An empty Paid string splits into one empty record, which is skipped, so a repeated
            // break refunds nothing a second time.
            Paid = "";
            // All handed-in materials for frame stages and cells alike are salvaged, then the
            // records are cleared.
            foreach (var d in dep)
                if (depCode.TryGetValue(d.Key, out string code))
                    foreach (var x in BEBigStall.ParseDep(code, d.Value))
                        StallSite.Drop(Api.World, at, x.code, x.klass, StallSite.Salvage(x.code, x.qty));
            dep.Clear(); depCode.Clear();
        }

        // ============================================================
        //  сохранение
        // ============================================================
        protected override void SaveExtra(ITreeAttribute tree)
        {
            tree.SetString("counter", Layout.ToJson());
            if (Paid != null) tree.SetString("paid", Paid);
            tree.SetInt("cstage", Stage);
            // This flag is written on every save.
            tree.SetBool("ctrv2", true);
            // Done is stored as a comma-separated list in its current order, which the place order
            // depends on.
            tree.SetString("done", string.Join(",", Done));
            var sstr = new TreeAttribute();
            // Strikes, deposits and deposit codes are saved as subtrees under the same progress
            // keys.
            foreach (var kv in strikesBy) sstr.SetInt(kv.Key, kv.Value);
            tree["sstr"] = sstr;
            var d = new TreeAttribute();
            foreach (var kv in dep) d.SetInt(kv.Key, kv.Value);
            tree["dep"] = d;
            var dc = new TreeAttribute();
            foreach (var kv in depCode) dc.SetString(kv.Key, kv.Value);
            tree["depcode"] = dc;
        }

        /// <summary>
        /// Reads back what SaveExtra writes and clears the caches as Invalidate does; the base
        /// FromTreeAttributes reads the places and rebuilds the meshes right after. A tree without
        /// "ctrv2" is an older save, so MigrateScales runs once in Initialize.
        /// </summary>
        protected override void LoadExtra(ITreeAttribute tree, IWorldAccessor world)
        {
            Layout = CounterLayout.FromJson(tree.GetString("counter"));
            Paid = tree.HasAttribute("paid") ? tree.GetString("paid") : null;
            Stage = tree.GetInt("cstage");
            Done.Clear();
            foreach (string s in (tree.GetString("done") ?? "").Split(','))
                if (int.TryParse(s, out int c)) Done.Add(c);
            strikesBy.Clear(); dep.Clear(); depCode.Clear();
            if (tree["sstr"] is ITreeAttribute ss) foreach (string k in ss.Keys) strikesBy[k] = ss.GetInt(k);
            if (tree["dep"] is ITreeAttribute d) foreach (string k in d.Keys) dep[k] = d.GetInt(k);
            if (tree["depcode"] is ITreeAttribute dc) foreach (string k in dc.Keys) depCode[k] = dc.GetString(k);
            needScalesMig = !tree.GetBool("ctrv2");
            stages = null; helpKey = null;
            colCache.Clear(); selCache.Clear();
        }

        /// <summary>Старое сохранение: места весов были в общей сетке мест. Их слоты
        /// убираются, лежавший там товар выпадает, остальные слоты съезжают.</summary>
        void MigrateScales()
        {
            needScalesMig = false;
            if (!Built || Goods == null) return;
            var dict = PlacesOf();
            var drop = new List<int>();
            T[] Strip<T>(T[] arr)
            {
                if (arr == null) return arr;
                var kept = new List<T>();
                for (int i = 0; i < arr.Length; i++) if (!drop.Contains(i)) kept.Add(arr[i]);
                return kept.ToArray();
            }
            // Place indices are counted again by walking Done exactly as RawPlaces does, except
            // that each scales cell takes two indices. With Done = [jars cell with 3 places,
            // scales], indices 3 and 4 are dropped.
            int at = 0;
            foreach (int c in Done)
            {
                if (!Layout.Ordered(c)) continue;
                string code = Layout.Cells[c];
                if (code == "scales") { for (int k = 0; k < OldScalesPlaces; k++) drop.Add(at + k); at += OldScalesPlaces; continue; }
                if (!dict.TryGetValue(code + "-" + Layout.CellVar(c), out var arr) || arr == null) continue;
                foreach (var pl in arr) if (pl != null && pl.Length >= 3) at++;
            }
            if (drop.Count == 0) return;
            // Goods lying in dropped places are kept aside for FlushMigDrop rather than lost.
            foreach (int d in drop) if (d < Goods.Length && Goods[d] != null) (migDrop ??= new List<ItemStack>()).Add(Goods[d]);
            Goods = Strip(Goods); Price = Strip(Price); Lot = Strip(Lot);
            Limit = Strip(Limit); LimitDays = Strip(LimitDays);
            // Every parallel array, including RefUnit and RefSimilar, is stripped at the same
            // indices so all of them stay aligned.
            RefUnit = Strip(RefUnit); RefSimilar = Strip(RefSimilar);
        }
        void FlushMigDrop()
        {
            if (migDrop == null || Api == null) return;
            // The list is detached first, so a second call spawns nothing.
            var drop = migDrop; migDrop = null;
            Vec3d pos = Pos.ToVec3d().Add(0.5, 1, 0.5);
            // Each stack is resolved against the world before being spawned at the top centre of
            // the block.
            foreach (ItemStack st in drop) { st.ResolveBlockOrItem(Api.World); SpawnSplit(st, pos); }
            MarkDirty(true);
        }

        public override void Initialize(ICoreAPI api)
        {
            // Migration runs before base.Initialize, so the base already sees the stripped arrays.
            if (needScalesMig && api.Side == EnumAppSide.Server)
            {
                // PlacesOf keys on the block code, so the block is looked up from the world if it
                // is not known yet.
                if (Block == null) Block = api.World.BlockAccessor.GetBlock(Pos);
                try { MigrateScales(); }
                catch (Exception e) { api.Logger.Warning("[evrorex] прилавок {0}, перенос мест весов: {1}", Pos, e); }
            }
            // Cleared on both sides, so the client never attempts the migration.
            needScalesMig = false;
            base.Initialize(api);
            // Spawning is delayed by 200 ms instead of happening during initialization.
            if (migDrop != null) RegisterDelayedCallback(_ => FlushMigDrop(), 200);
        }

        /// <summary>Текстуры шейпов прилавка: дерево, ткань, камень, лицо таблички.</summary>
        class Tex : ITexPositionSource
        {
            readonly ITexPositionSource block;
            readonly string wood, cloth;
            readonly TextureAtlasPosition face;
            public string Rock = "limestone", Trim = "whitemarble";
            public Tex(ITexPositionSource block, string wood, string cloth, TextureAtlasPosition face = null)
            { this.block = block; this.wood = wood; this.cloth = cloth; this.face = face; }
            public Size2i AtlasSize => block.AtlasSize;
            /// <summary>
            /// "face" becomes the sign texture, and wood keys become the key plus the wood, e.g.
            /// "pl" with oak gives "pl-oak". "linen" maps to the cloth, "lime" and "marble" to the
            /// rock and trim, and any other code passes through unchanged.
            /// </summary>
            public TextureAtlasPosition this[string code]
                => (code == "face" && face != null) ? face
                   : WoodKeys.Contains(code) ? block[code + "-" + wood]
                   : (code == "linen" && cloth != null) ? block["linen-" + cloth]
                   : code == "lime" ? block["rk-" + Rock]
                   : code == "marble" ? block["rk-" + Trim]
                   : block[code];
            /// <summary>
            /// Only these shape codes switch with the counter's wood.
            /// </summary>
            static readonly HashSet<string> WoodKeys = new HashSet<string> { "pl", "db", "bark", "crate", "crin" };
        }
    }
}
