/*
 * Covers the stall's hired keeper, who may use it, how an aimed look picks a display place, and
 * the rules for laying goods on places. Hiring and prepaying both go through PayWage, which draws
 * on free till cash before the owner's wallet; a server tick then settles wages and respawns the
 * figure while Keeper is set. OnInteract routes owners to the owner screen or placement and
 * everyone else to buying. Placement runs AcceptsAt, then the quad-cell helpers (QuadQ, Cover,
 * QuadAnchor, CoveredBy), which all read the per-place parameter rows in prm. The static helpers
 * at the end count a player's items that satisfy a buy order.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace EvroRex
{
    public partial class BEStall : BlockEntity
    {
        // ── Найм ───────────────────────────────────────────────────────
        private void HireKeeper(IServerPlayer sp)
        {
            // Hiring is a no-op while a keeper exists, so a second hire never charges twice.
            if (Keeper != null) return;                              // уже стоит
            // Проверка места стоит до кассы: без места не платят.
            Vec3d at = KeeperSpot(out _);
            // The spot check runs before any money moves, so a stall with no room for the figure
            // charges nothing.
            if (at == null) { Err(sp, "evrorex:keeper-nospot"); return; }
            // The multiplication is done in long, so a large daily wage times the hire days cannot
            // overflow int.
            long wage = (long)TorgConfig.Current.KeeperWagePerDay * TorgConfig.Current.KeeperHireDays;
            if (!PayWage(sp, wage)) return;
            var k = new StallKeeper();
            k.Dress(Api.World, Api.World.Rand);
            k.PickName(Api.World.Rand);
            // Paid time counts from the current calendar day, so the keeper is covered for exactly
            // KeeperHireDays from now.
            k.PaidUntil = Api.World.Calendar.TotalDays + TorgConfig.Current.KeeperHireDays;
            k.WagesPaid = wage;
            Keeper = k;
            KeeperNote = "";
            // SpawnKeeper may leave no figure, for example in an unloaded chunk; the watch started
            // next puts it back later through EnsureKeeperFigure.
            SpawnKeeper();
            StartKeeperWatch();
            Sound("game:sounds/player/coin*", sp);
            sp.SendMessage(GlobalConstants.GeneralChatGroup,
                Lang.GetL(sp.LanguageCode, "evrorex:keeper-hired", k.Name, SyriLor.Format(wage),
                    TorgConfig.Current.KeeperHireDays),
                EnumChatType.Notification, null);
            MarkDirty(true);
        }

        // Деньги уходят так: сперва свободная касса лавки, остальное — из кошелька.
        private bool PayWage(IServerPlayer sp, long fee)
        {
            // A zero or negative fee succeeds at once without touching till or wallet.
            if (fee <= 0) return true;
            // Example: fee 100 with CashFree 30 takes 30 from the till and asks the wallet for 70;
            // with CashFree 150 the wallet is not asked at all.
            long fromCash = Math.Min(CashFree, fee);
            long need = fee - fromCash;
            if (need > 0 && !SyriLor.TryPay(sp, need, out _))
            {
                // The error shows the whole fee next to what the player could reach, which is
                // wallet plus the till share.
                Err(sp, "evrorex:keeper-nomoney", SyriLor.Format(fee), SyriLor.Format(SyriLor.Count(sp) + fromCash));
                return false;
            }
            // The till is reduced only after the wallet part succeeded, so a failed payment leaves
            // Cash untouched.
            Cash -= fromCash;
            EconJournal.Note(Api, sp, "keeper", OwnerUid, null, 0, fee, Pos, fromCash > 0 ? "из кассы " + fromCash : null);
            return true;
        }

        // Внести ещё неделю.
        private void PrepayKeeper(IServerPlayer sp)
        {
            if (Keeper == null) return;
            // Settling first brings PaidUntil up to date before the prepay limit is checked
            // against it.
            SettleKeeper();                       // сперва доест то, что успело случиться
            if (Keeper == null) return;           // за время подсчёта мог и уйти
            double now = Api.World.Calendar.TotalDays;
            // The limit counts paid days still ahead plus the new week. Example: paid until now+5
            // with MaxPrepaidDays 14 gives 12, allowed; paid until now+9 gives 16, refused.
            if (Keeper.PaidUntil - now + 7 > MaxPrepaidDays)
            { Err(sp, "evrorex:keeper-prepaid-max", MaxPrepaidDays); return; }
            long wage = TorgConfig.Current.KeeperWagePerDay * 7L;
            if (!PayWage(sp, wage)) return;
            // If the paid time has already run out, the week counts from now rather than from the
            // old PaidUntil, so no lapsed days are bought back.
            Keeper.PaidUntil = Math.Max(Keeper.PaidUntil, now) + 7;
            Keeper.WagesPaid += wage;
            Sound("game:sounds/player/coin*", sp);
            MarkDirty(true);
        }

        // Переодеться: новое бросается наугад, но того же набора и пола. Сам человек остаётся.
        private void RedressKeeper()
        {
            if (Keeper == null) return;
            // Set and Female are passed back in, so only the random outfit pieces change and the
            // figure keeps its look group and sex.
            Keeper.Dress(Api.World, Api.World.Rand, Keeper.Set, Keeper.Female);
            (Api.World.GetEntityById(keeperEntityId) as EntityStallKeeper)?.SetOutfit(Keeper);
            MarkDirty(true);
        }

        // ── Фигура на месте ────────────────────────────────────────────
        private void SpawnKeeper()
        {
            // Only the server spawns figures, and only while a keeper is hired.
            if (Api?.Side != EnumAppSide.Server || Keeper == null) return;
            // Any old figure is removed first, so a respawn never leaves two figures for one
            // stall.
            DespawnKeeper();
            Vec3d pos = KeeperSpot(out float yaw);
            if (pos == null) return;
            // В неподгруженном чанке фигуру не ставим.
            if (Api.World.BlockAccessor.GetChunkAtBlockPos(pos.AsBlockPos) == null) return;   // заглянем после прогрузки
            var e = EntityStallKeeper.Spawn(Api.World, pos, yaw, Pos, Keeper);
            // A failed spawn stores 0, which EnsureKeeperFigure reads as figure lost.
            keeperEntityId = e != null ? e.EntityId : 0;
        }

        private void DespawnKeeper()
        {
            // An id of 0 means no figure is tracked, so nothing is despawned.
            if (Api?.Side != EnumAppSide.Server || keeperEntityId == 0) return;
            Entity e = Api.World.GetEntityById(keeperEntityId);
            if (e != null && e.Alive) (Api.World as IServerWorldAccessor)?.DespawnEntity(e,
                new EntityDespawnData { Reason = EnumDespawnReason.Removed });
            // The id is cleared even when the entity was already gone or dead, so the stall never
            // keeps pointing at a stale entity.
            keeperEntityId = 0;
        }

        // Пока человек нанят, тик его доедает и следит, что фигура на месте.
        private void StartKeeperWatch()
        {
            // A nonzero keeperWatch means a listener is already registered, so repeated calls
            // never stack ticks.
            if (Api?.Side != EnumAppSide.Server || keeperWatch != 0) return;
            // The tick runs every 10 seconds after a 3 second initial delay.
            keeperWatch = RegisterGameTickListener(_ =>
            {
                // Once the keeper is gone the listener removes itself, so the watch ends together
                // with the hire.
                if (Keeper == null) { StopKeeperWatch(); return; }
                SettleKeeper();
                // SettleKeeper can dismiss the keeper, hence the second null check before
                // respawning.
                if (Keeper != null) EnsureKeeperFigure();    // пешком ушёл → назад
            }, 10000, 3000);
        }
        private void StopKeeperWatch()
        {
            // Resetting to 0 lets StartKeeperWatch register again later.
            if (keeperWatch != 0) { UnregisterGameTickListener(keeperWatch); keeperWatch = 0; }
        }

        // Если фигуру потеряли, а человек ещё нанят — ставим её назад.
        public void EnsureKeeperFigure()
        {
            if (Api?.Side != EnumAppSide.Server || Keeper == null) return;
            Entity e = keeperEntityId != 0 ? Api.World.GetEntityById(keeperEntityId) : null;
            // A dead or missing entity clears the id before the respawn.
            if (e == null || !e.Alive) { keeperEntityId = 0; SpawnKeeper(); }
        }
        // ── Права ──────────────────────────────────────────────────────
        public bool IsOwnerHere(IPlayer p)
        { return p != null && !string.IsNullOrEmpty(OwnerUid) && (p.PlayerUID == OwnerUid || IsPartner(p.PlayerUID)) && !TorgSystem.IsTester(p); }
        /// <summary>
        /// Unlike IsOwnerHere, partners do not pass here; both checks refuse testers even when the
        /// uid matches.
        /// </summary>
        public bool IsMainOwner(IPlayer p)
        { return p != null && !string.IsNullOrEmpty(OwnerUid) && p.PlayerUID == OwnerUid && !TorgSystem.IsTester(p); }
        // Участник по uid сидит в партнёрах.
        public bool IsPartner(string uid) => !string.IsNullOrEmpty(uid) && Partners.Exists(x => x.Uid == uid);
        // Куда смотрим, туда попадаем — если там вообще есть место.
        public int Pick(IPlayer byPlayer, bool? wantFull = null)
        {
            // Returns -1 when the stall has no places or the player has no entity.
            if (pts.Length == 0 || byPlayer?.Entity == null) return -1;
            EntityPos sp = byPlayer.Entity.SidedPos;
            Vec3d eye = sp.XYZ.Add(byPlayer.Entity.LocalEyePos);
            Vec3f L = sp.GetViewVector();
            // The view vector is normalised, so s2 below is a distance in blocks along the ray.
            double ln = Math.Sqrt(L.X * L.X + L.Y * L.Y + L.Z * L.Z);
            if (ln < 1e-6) return -1;
            double dx = L.X / ln, dy = L.Y / ln, dz = L.Z / ln;
            // bd starts at 0.3, so a place counts only when the ray passes within 0.3 blocks of
            // its point, and the closest such place wins.
            int best = -1; double bd = 0.3;                          // точку берём не дальше трети блока от луча
            for (int i = 0; i < pts.Length; i++)
            {
                // With wantFull true only occupied places are candidates, with false only empty
                // ones; null takes both.
                if (wantFull != null && (Goods[i] != null) != wantFull.Value) continue;
                Vec3f f = ShowPoint(i);
                // The target is the place's show point in world space, raised by 0.1 blocks.
                double rx = (Pos.X + f.X) - eye.X, ry = (Pos.Y + f.Y + 0.1) - eye.Y, rz = (Pos.Z + f.Z) - eye.Z;
                double s2 = rx * dx + ry * dy + rz * dz;
                // s2 is how far along the ray the point lies: negative means behind the eye, over
                // 7 means out of reach.
                if (s2 < 0 || s2 > 7.0) continue;                    // не больше семи блоков, не в спину
                // Subtracting the along-ray part leaves the perpendicular offset. Example: a point
                // 3 blocks ahead and 0.2 blocks to the side gives perp 0.2, which beats the 0.3
                // limit.
                double px = rx - s2 * dx, py = ry - s2 * dy, pz = rz - s2 * dz;
                double perp = Math.Sqrt(px * px + py * py + pz * pz);
                if (perp < bd) { bd = perp; best = i; }
            }
            return best;
        }
        private void RefreshStatus()
        {
            if (Api?.Side != EnumAppSide.Server) return;
            MarketCrossRec mk = MarketZone.Find(Pos);
            string mname = mk?.Name ?? "", muid = mk?.Uid ?? "";
            // Status is 1 inside a market zone and 0 outside; lastStatus holds the value last
            // synced.
            int status = mk != null ? 1 : 0;
            // A changed charter marks the block dirty on its own, apart from the market change
            // check.
            if (Charter != null && CharterBookServer.Refresh(Charter)) MarkDirty(true);
            // Смена рынка ловится здесь же, иначе надпись оставалась бы прежняя.
            if (status != lastStatus || mname != marketOwnerSynced || muid != marketUidSynced)
            { lastStatus = status; inMarketSynced = mk != null; marketOwnerSynced = mname; marketUidSynced = muid; MarkDirty(true); }
            RefreshRefs();
        }

        // ── Взаимодействие ─────────────────────────────────────────────
        // Хозяину — товар/грамота/открыть, чужому — купить.
        public virtual bool OnInteract(IPlayer p)
        {
            // Settling wages, checking the figure, market status and CrownCatch run on every
            // server-side use, so they also happen when the player only looks at the stall.
            if (Api.Side == EnumAppSide.Server) { SettleKeeper(); EnsureKeeperFigure(); RefreshStatus(); CrownCatch(); }   // тики живут только на сервере
            ItemSlot hand = p.InventoryManager?.ActiveHotbarSlot;
            bool shift = p.Entity?.Controls?.ShiftKey == true;
            if (IsOwnerHere(p))
            {
                // A charter in hand without shift is handed to the charter logic instead of being
                // placed as goods.
                if (hand?.Itemstack?.Collectible is ItemMarketCharter && !shift)   // грамота без шифта
                { if (Api.Side == EnumAppSide.Server) PutCharter(hand, p as IServerPlayer); return true; }
                int pick = Pick(p);
                // Plain use, or shift with no place under the look, opens the owner screen.
                if (!shift || pick < 0) { OpenOwner(); return true; }
                if (Api.Side != EnumAppSide.Server) return true;        // товар двигает один сервер
                if (hand != null && !hand.Empty) PutGoods(pick, hand, p);
                else
                {
                    // For modes 7 and 10 the good covering the aimed cell is taken back, even when
                    // its anchor is another place; elsewhere only the aimed place itself, if
                    // occupied.
                    int at = PlaceMode(pick) == 7 || PlaceMode(pick) == 10 ? CoveredBy(pick) : (Goods[pick] != null ? pick : -1);
                    if (at >= 0) TakeBack(at, p);                 // покрытый квадрат тянут целым
                }
                return true;
            }
            // A crown admin who is not an owner can open the owner screen on a crown stall with
            // shift.
            if (Crown && shift && BlockStall.IsCrownAdmin(p)) { OpenOwner(); return true; }
            if (string.IsNullOrEmpty(OwnerUid)) return true;                    // без хозяина — нечего
            // Pick with wantFull true can return -1, which is passed to OpenBuy unchanged.
            OpenBuy(Pick(p, true));                                 // только то, что стоит на продажу
            return true;
        }
        public virtual bool AcceptsAt(int at, ItemStack st)
        {
            IWorldAccessor w = Api.World;
            string m = ModuleOf(at);
            // Габариты и класс — первыми. Туша идёт только на крюки или в подвес.
            if (!StallGoods.Accepts(w, m, st, IsHeadPlace(at))) return false;
            int pm = PlaceMode(at);
            bool carcass = StallCompat.IsCarcass(st);
            if (carcass && m != "hooks" && m != "hanger") return false;
            if (m == "hooks")
            {
                // In a hooks cell a carcass must hang alone: it is refused beside other goods, and
                // other goods are refused beside a carcass.
                for (int k = 0; k < Goods.Length; k++)              // туша висит в своей ячейке одна
                    if (k != at && Goods[k] != null && ModuleOf(k) == "hooks" && CellOf(k) == CellOf(at)
                            && (carcass || StallCompat.IsCarcass(Goods[k]))) return false;
            }
            // Mode 9 takes blocks only, and among quarry slabs only the small size.
            if (pm == 9) return st.Block != null && (!StallCompat.IsQuarrySlab(st) || StallCompat.SlabSize(st) == "small");
            if (pm == 10)
            {
                if (st.Block == null) return false;
                if (StallCompat.IsQuarrySlab(st))
                {
                    (int fw, int fd) = StallCompat.SlabFoot(st);
                    // The slab footprint may be at most two quarters on each axis. Example:
                    // quarter 0.5 allows a footprint of 1 by 1; the 0.01 absorbs float rounding.
                    if (fw > 2 * QuarterOf(at) + 0.01f || fd > 2 * QuarterOf(at) + 0.01f) return false;
                }
                return QuadFits(at, st);
            }
            // Mode 4 takes heaps always, then liquids where the module allows them, otherwise
            // pieces unless the module is sacks.
            if (pm == 4) return StallHeap.IsHeap(w, st) || (StallGoods.LiquidOk(m) ? StallHeap.IsLiquid(w, st)
                               : (m != "sacks" && StallHeap.IsPiece(w, st)));    // жидкость ЛИБО куча куска
            if (pm == 6) return true;                              // ларь стоит на полу, место не делит
            if (m == "tools") return StallGoods.Rackable(st);
            // Orphan goods count as shelvable only on a general table module.
            bool orphan = StallGoods.GeneralTable(m) && StallAudit.Orphan(Api, st);
            // Ковёр, картина и образец блока на общем столе кладутся сложенными, как доска.
            bool fold = StallGoods.GeneralTable(m) && (StallGoods.IsRug(st) || StallGoods.IsPainting(st)
                                                    || StallGoods.IsBlockSample(st));
            // Mode 7 also demands that the whole covered area is free, through QuadFits.
            if (pm == 7) return (StallGoods.Shelvable(st) || orphan || fold || m == "books") && QuadFits(at, st);
            if (StallGoods.ShelfLike(m) && pm == 0) return StallGoods.Shelvable(st) || orphan || fold;
            // Places with no specific rule take anything that passed the first checks.
            return true;
        }
        private int QuadQ(int i)
        {
            // Only modes 7 and 10 with at least 8 parameters form a quad group; prm[i][5] is the
            // place's index inside the group, and -1 means a plain place.
            if ((PlaceMode(i) == 7 || PlaceMode(i) == 10) && prm[i].Length > 7) return (int)prm[i][5];
            return -1;
        }
        private EnumShelvableLayout? LayoutAt(int i, ItemStack st)
        {
            // In mode 10 the layout depends only on footprint and quarter, not on the item's shelf
            // kind.
            if (PlaceMode(i) == 10) return PlatformLayout(st, QuarterOf(i));   // подиум считает по габариту
            if (StallGoods.IsPainting(st)) return EnumShelvableLayout.SingleCenter;
            if (StallGoods.IsBlockSample(st) && StallGoods.GeneralTable(ModuleOf(i)))
            { var L = PlatformLayoutHalf(st); return L == EnumShelvableLayout.SingleCenter ? EnumShelvableLayout.Halves : L; }
            if (StallGoods.IsRug(st)) return EnumShelvableLayout.Halves;    // ковёр — всегда на половину
            EnumShelvableLayout? l = StallGoods.ShelfLayout(st);
            // Блок с нестандартным габаритом берёт больший из двух раскладов.
            if (l != null && st?.Block != null && !DefaultBoxes(st.Block))
            { var L = PlatformLayoutHalf(st); if (Rank(L) > Rank(l.Value)) l = L; }
            return l;
        }
        private static bool DefaultBoxes(Block b)
        { var bx = b.CollisionBoxes; if (bx == null || bx.Length == 0) bx = b.SelectionBoxes;
          // True when the block has no boxes at all, or exactly one box spanning 0..1 on every
          // axis.
          return bx == null || bx.Length == 0 || (bx.Length == 1 && bx[0].X1 == 0 && bx[0].Y1 == 0 && bx[0].Z1 == 0 && bx[0].X2 == 1 && bx[0].Y2 == 1 && bx[0].Z2 == 1); }
        /// <summary>
        /// Higher rank means more cells: SingleCenter 2, Halves 1, anything else 0.
        /// </summary>
        private static int Rank(EnumShelvableLayout l) { return l == EnumShelvableLayout.SingleCenter ? 2 : (l == EnumShelvableLayout.Halves ? 1 : 0); }
        protected virtual float QuarterOf(int i) => 0.5f;          // подиумная лавка переопределит
        // Расклад предмета на подиуме: плита — по своему следу, прочее — по габариту.
        private static EnumShelvableLayout PlatformLayout(ItemStack st, float quarter)
        {
            if (StallCompat.IsQuarrySlab(st))
            {
                (int fw, int fd) = StallCompat.SlabFoot(st);
                // Only the width is compared here: a slab no wider than one quarter takes a single
                // cell.
                if (fw <= quarter + 0.01f) return EnumShelvableLayout.Quadrants;
                if (fd <= quarter + 0.01f && fw <= 2 * quarter + 0.01f) return EnumShelvableLayout.Halves;
                return EnumShelvableLayout.SingleCenter;
            }
            // With a full-block quarter every non-slab item fits a single cell.
            if (quarter >= 0.99f) return EnumShelvableLayout.Quadrants;
            return PlatformLayoutHalf(st);
        }
        private static EnumShelvableLayout PlatformLayoutHalf(ItemStack st)
        {
            Cuboidf[] bx = st?.Block?.CollisionBoxes;
            if (bx == null || bx.Length == 0) bx = st?.Block?.SelectionBoxes;
            if (bx == null || bx.Length == 0) return EnumShelvableLayout.SingleCenter;
            // Starting min at 1 and max at 0 means the union of all boxes defines the extent, even
            // when boxes reach past the block.
            float x1 = 1, x2 = 0, z1 = 1, z2 = 0;
            foreach (Cuboidf b in bx)
            { if (b.X1 < x1) x1 = b.X1; if (b.X2 > x2) x2 = b.X2; if (b.Z1 < z1) z1 = b.Z1; if (b.Z2 > z2) z2 = b.Z2; }
            float w = x2 - x1, d = z2 - z1;
            // Example: a box from 0.25 to 0.75 on both axes is 0.5 by 0.5 and takes a quadrant; 0
            // to 1 by 0.3 to 0.7 is narrow on one axis only and takes a half.
            if (w <= 0.56f && d <= 0.56f) return EnumShelvableLayout.Quadrants;     // полблока и меньше
            if (Math.Min(w, d) <= 0.56f) return EnumShelvableLayout.Halves;            // узкое по одной оси
            return EnumShelvableLayout.SingleCenter;            // широкое по обеим осям — весь квадрат
        }
        /// <summary>
        /// The group's first place is this index minus its position in the group.
        /// </summary>
        private int QuadStart(int i) { int q = QuadQ(i); return q < 0 ? -1 : i - q; }
        private int QuadCols(int i) => (int)prm[i][6];
        private int QuadRows(int i) => Math.Max(1, (int)prm[i][7]);
        /// <summary>
        /// Yields every place the stack would occupy if anchored at a. Cells are numbered column by
        /// column, so cell k sits at column k / rows, row k % rows.
        /// </summary>
        private IEnumerable<int> Cover(int a, ItemStack st)
        {
            int qs = QuadStart(a);
            if (qs < 0) { yield return a; yield break; }
            int cols = QuadCols(a), rows = QuadRows(a), cells = cols * rows;
            int q = QuadQ(a);
            EnumShelvableLayout? lay = LayoutAt(a, st);
            if (lay == EnumShelvableLayout.SingleCenter) for (int k = 0; k < cells; k++) yield return qs + k;
            else if (lay == EnumShelvableLayout.Halves) { int col = q / rows; for (int r = 0; r < rows; r++) yield return qs + col * rows + r; }
            else yield return a;
        }
        /// <summary>
        /// The anchor is where a stack of this layout must sit: group start for a full square, top
        /// of the column for a half, the place itself for a quadrant.
        /// </summary>
        private int QuadAnchor(int i, ItemStack st)
        {
            int qs = QuadStart(i);
            if (qs < 0) return i;
            EnumShelvableLayout? lay = LayoutAt(i, st);
            if (lay == EnumShelvableLayout.SingleCenter) return qs;
            // Integer division rounds q down to the first cell of its column. Example: rows 2, q 3
            // gives 3 / 2 * 2 = 2.
            if (lay == EnumShelvableLayout.Halves) { int rows = QuadRows(i); return qs + QuadQ(i) / rows * rows; }
            return i;
        }
        public int CoveredBy(int i)                                  // чей товар накрывает это место
        {
            int qs = QuadStart(i);
            // Outside a quad group a place covers only itself.
            if (qs < 0) return Goods[i] != null ? i : -1;
            int n = QuadCols(i) * QuadRows(i);
            // The bound on Goods.Length guards groups whose parameters reach past the places
            // array.
            for (int q = qs; q < qs + n && q < Goods.Length; q++)
            {
                if (Goods[q] == null) continue;
                foreach (int c in Cover(q, Goods[q]))
                    if (c == i) return q;
            }
            return -1;
        }
        private bool QuadFits(int at, ItemStack st)
        {
            // Example: a half-layout item aimed at the second cell of a column fails here;
            // PutGoods first moves the target to the anchor.
            if (QuadAnchor(at, st) != at) return false;              // ставится только в своё опорное место
            foreach (int c in Cover(at, st))
            {
                if (c >= Goods.Length) return false;
                int owner = CoveredBy(c);
                // A covered cell may only be held by this very anchor with an equal stack, which
                // is what lets a stack be topped up in place.
                if (owner >= 0 && !(owner == at && Same(Api?.World, Goods[at], st))) return false;
            }
            return true;
        }
        protected (float across, float foot) PlaceFoot(int i, ItemStack st)
        {
            EnumShelvableLayout? lay = LayoutAt(i, st);                      // подиум зовёт относительно своей четверти
            float step = QuarterOf(i);
            float w = step, depth = step;
            int qs = QuadStart(i);
            // Without a quad group a 2 by 2 grid of the quarter step is assumed.
            int cols = 2, rows = 2;                                  // несоставная лавка — половинная сетка
            if (qs >= 0)
            {
                // Шаг берём по позициям мест.
                cols = Math.Max(1, QuadCols(i)); rows = QuadRows(i);
                // Cells of one column are adjacent in the index, so qs to qs+rows is one step
                // along the wall and qs to qs+1 one step toward the viewer.
                if (cols > 1 && qs + rows < pts.Length) w = D(pts[qs], pts[qs + rows]);          // шаг вдоль стены
                if (rows > 1 && qs + 1 < pts.Length) depth = D(pts[qs], pts[qs + 1]);            // шаг к зрителю
                // Steps under 0.05 come from coinciding points and fall back to the quarter step.
                if (w < 0.05f) w = step;
                if (depth < 0.05f) depth = step;
            }
            // Example with cols 2, rows 2 and points 0.5 apart: a full-square item spans 1.0
            // across, a half or quadrant 0.5.
            float across = lay == EnumShelvableLayout.SingleCenter ? cols * w : w;           // целое держит ширину квадрата
            // In the same example a quadrant item is 0.5 deep and a half or full-square item 1.0
            // deep.
            float foot = lay == EnumShelvableLayout.Quadrants ? depth : rows * depth;     // четвертное — глубина одной клетки
            return (across, foot);
        }
        /// <summary>
        /// Distance in the horizontal plane only; the Y difference is ignored.
        /// </summary>
        static float D(Vec3f a, Vec3f b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        // Точка показа накрывающего товара — середина накрытых им мест.
        protected Vec3f ShowPoint(int i)
        {
            // Empty places, places past the Goods array and plain places show at their own point.
            if (Goods == null || i >= Goods.Length || Goods[i] == null || QuadQ(i) < 0) return pts[i];
            float sx = 0, sy = 0, sz = 0; int n = 0;
            foreach (int c in Cover(i, Goods[i]))
                if (c < pts.Length) { sx += pts[c].X; sy += pts[c].Y; sz += pts[c].Z; n++; }
            // If no covered cell has a point, the place's own point is kept.
            if (n == 0) return pts[i];
            return new Vec3f(sx / n, sy / n, sz / n);
        }
        /// <summary>
        /// Out-of-range indexes and parameter rows shorter than 4 read as mode 0.
        /// </summary>
        public int PlaceMode(int at) { return at >= 0 && at < prm.Length && prm[at].Length > 3 ? (int)prm[at][3] : 0; }
        protected virtual int Redirect(int at, ItemStack st) { return at; }   // полка берёт предмет и в соседнее место своей доски
        public virtual int TierOf(int at) => -1;
        public virtual bool IsTierShield(int at) => false;
        private void PutGoods(int at, ItemSlot hand, IPlayer p)
        {
            ItemStack st = hand.Itemstack;
            // На плите вещь может накрывать несколько мест: кладём в её опорное место.
            if (st != null)
            {
                // In modes 7 and 10 the target moves to the covering good's anchor, or to the
                // anchor this stack's layout needs; an unequal good already covering the cell
                // refuses the move.
                if (PlaceMode(at) == 7 || PlaceMode(at) == 10)
                {
                    int owner = CoveredBy(at);                       // квадрат занят — то или не то
                    if (owner >= 0 && owner != at && !Same(Api.World, Goods[owner], st)) { Err(p, "evrorex:stall-covered"); return; }
                    at = owner >= 0 ? owner : QuadAnchor(at, st);
                }
                else if (!AcceptsAt(at, st))
                {
                    // The redirect is taken only when it points inside Goods; it is checked again
                    // by AcceptsAt below like any target.
                    int redirect = Redirect(at, st);                 // полка берёт предмет и в соседнее место своей доски
                    if (redirect != at && redirect >= 0 && redirect < Goods.Length) at = redirect;
                }
            }
            // Any stack from the evrorex domain that has a money value is refused.
            if (st?.Collectible?.Code?.Domain == "evrorex" && SyriLor.ValueOf(st) > 0)
            { Err(p, "evrorex:stall-nocoins"); return; }              // монеты на прилавок не кладут
            if (!AcceptsAt(at, st))
            {
                // The module hint is sent in the player's language, falling back to "ru" when the
                // player is not a server player.
                Err(p, "evrorex:stall-wrongmodule", Lang.GetL((p as IServerPlayer)?.LanguageCode ?? "ru", StallGoods.HintKey(ModuleOf(at))));
                return;
            }
            if (Goods[at] == null)                                  // пустое место: кладём сколько влезет
            {
                // Only up to Capacity leaves the hand; the rest stays in the slot.
                int max = StallGoods.Capacity(st);
                Goods[at] = hand.TakeOut(Math.Min(st.StackSize, max));
                // A cooked container keeps a clone in lastFood; any other good clears the entry
                // for this place.
                if (Goods[at]?.Collectible is BlockCookedContainerBase) lastFood[at] = Goods[at].Clone();
                else lastFood.Remove(at);
                if (Lot[at] < 1) Lot[at] = 1;                       // лот не меньше одной штуки
            }
            else if (Goods[at].Equals(Api.World, st, GlobalConstants.IgnoredStackAttributes))
            {
                // An equal stack tops up only to capacity. Example: capacity 64 with 60 shown
                // moves 4 from a hand of 10.
                int free = StallGoods.Capacity(Goods[at]) - Goods[at].StackSize;
                if (free <= 0) { Err(p, "evrorex:stall-full"); return; }
                ItemStack more = hand.TakeOut(Math.Min(free, st.StackSize));
                Goods[at].StackSize += more.StackSize;
            }
            else if (SameFood(Api.World, Goods[at], st))            // та же еда — доливаем порцию
            {
                // A matching food is added one portion at a time through PutToStock.
                ItemStack one = hand.TakeOut(1);
                ItemStack left = PutToStock(one);
                if (left != null)                                     // не влезло — возвращаем в руку
                {
                    // Whatever PutToStock returns goes back to the hand: into the empty slot, or
                    // added to the stack still there.
                    if (hand.Itemstack == null) hand.Itemstack = left;
                    if (hand.Itemstack != left) hand.Itemstack.StackSize += left.StackSize;
                    hand.MarkDirty();
                    Err(p, "evrorex:stall-full"); return;
                }
            }
            else { Err(p, "evrorex:stall-occupied"); return; }        // место занято другим
            // Reached only after goods moved; every refusal above returns before sound or save.
            hand.MarkDirty();
            Sound("game:sounds/player/build", p);
            MarkDirty(true);
        }
        /// <summary>
        /// The module comes from the block's stallModule attribute and is the same for every place
        /// unless a subclass overrides it.
        /// </summary>
        public virtual string ModuleOf(int at) { return Block?.Attributes?["stallModule"]?.AsString(); }

        // ── Оповещения на скупку ───────────────────────────────────────
        public static bool Matches(BuyOrder o, ItemStack st) { return SameCode(o, st) && (o.Worn || !IsWorn(st)); }
        private static bool SameCode(BuyOrder o, ItemStack st)
        { return st?.Collectible?.Code != null && st.Collectible.Code.ToString() == o.Code; }
        // Изношенное — где прочность хоть как-то измерена: без неё износа просто нет.
        public static bool IsWorn(ItemStack st)
        {
            CollectibleObject co = st?.Collectible;
            if (co == null) return false;
            // An item counts as worn only when its max durability is above 1 and some of it is
            // used up.
            try { int max = co.GetMaxDurability(st); return max > 1 && co.GetRemainingDurability(st) < max; }
            catch (Exception) { return false; }           // измерения нет: износа нет
        }
        // Есть ли у предмета прочность вообще.
        public static bool HasDurability(CollectibleObject co)
        {
            if (co == null) return false;
            // Probes a fresh stack of the collectible; a throwing durability lookup means no
            // durability.
            try { return co.GetMaxDurability(new ItemStack(co)) > 1; } catch (Exception) { return false; }
        }
        // Сколько такого есть в руках/инвентаре (в стопках свой размер).
        public static int CountHas(IPlayer p, BuyOrder o)
        {
            int n = 0;
            foreach (ItemSlot slot in SellSlots(p))
                if (Matches(o, slot.Itemstack)) n += slot.StackSize;
            return n;
        }
        private static IEnumerable<ItemSlot> SellSlots(IPlayer p)
        {
            IPlayerInventoryManager im = p?.InventoryManager;
            if (im == null) yield break;
            // Only the hotbar and backpack are searched, so other player inventories never count
            // toward buy orders.
            foreach (string name in new[] { "hotbar", "backpack" })
            {
                IInventory inv = im.GetOwnInventory(name);
                if (inv == null) continue;
                for (int i = 0; i < inv.Count; i++)
                    if (name != "backpack" || i >= 4)
                    {
                        ItemSlot slot = inv[i];
                        if (slot != null && !slot.Empty) yield return slot;
                    }
            }
        }
    }
}
