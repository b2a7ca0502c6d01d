/*
 * Runs the staged construction of a large stall and of its per-slot modules. A right-click with a
 * held item first deposits missing materials through Deposit; once every material is in, Work
 * counts strikes with the stage's tool and then either advances Stage or adds the slot to Done.
 * Each deposit is recorded twice: as a count in dep and as a type|code|qty breakdown in depCode,
 * so that RefundAll, RemoveBuiltSlot and OnBrokenExtra can return exactly what was brought, in
 * full or through StallSite.Salvage. OnSlotPacket handles owner orders on the grid. BuildHelp and
 * the Describe methods turn the same counters into hints, SaveExtra stores them, and the mannequin
 * helpers map clothing categories to slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace EvroRex
{
    public partial class BEBigStall : BEStall, IStallMulti
    {
        /// <summary>Все ли материалы этапа внесены (этап без материалов считается готовым).</summary>
        private bool MaterialsDone(string key, StallSiteStage st)
        {
            // A null stage or one without materials counts as complete, so Work goes straight to
            // tool strikes.
            if (st?.Materials == null) return true;
            // Index i is the position in Materials, and Have(key, i) is read with that same index,
            // so the Materials order must not change while deposits exist.
            for (int i = 0; i < st.Materials.Length; i++)
                if (Have(key, i) < st.Materials[i].Qty) return false;
            return true;
        }

        /// <summary>Название этапа для чата и ошибок: для слота — позиция и модуль, иначе — имя этапа.</summary>
        private string StageTitle(string slot, StallSiteStage st, string lang)
            => slot != null
                ? Lang.GetL(lang, "evrorex:bigstall-slot-stage", Layout.SlotTitle(slot),
                    Lang.GetL(lang, Layout.ModuleKey(slot, Layout.SlotModule(slot))))
                : Lang.GetL(lang, st.Name);

        /// <summary>Удар инструментом по этапу. Пока материалы не внесены — попытка внести их из руки.
        /// Со слотом — достройка слота (<see cref="Done"/>), без слота — этап постройки (<see cref="Stage"/>).</summary>
        private void Work(IServerPlayer sp, string key, StallSiteStage stage, string slot)
        {
            // Returns without a message when the player or stage is missing.
            if (sp == null || stage == null) return;
            var hand = sp.InventoryManager?.ActiveHotbarSlot;
            var st = hand?.Itemstack;
            // Falls back to "ru" when the player reports no language code.
            string lang = sp.LanguageCode ?? "ru";
            // Materials come first: while any is short, a right-click tries to deposit instead of
            // striking, and no strike or durability is spent.
            if (!MaterialsDone(key, stage))
            {
                // Deposit also returns true when TakeOut gave nothing, so this error appears only
                // when the held item matches no missing material.
                if (!Deposit(key, stage, slot, hand, sp))
                    Err(sp, "evrorex:bigstall-need", StageTitle(slot, stage, lang), MissingText(key, stage, lang));
                return;
            }
            // stage.Tool is parsed case-insensitively into EnumTool; a name that does not parse
            // always fails this check, whatever is held.
            if (st?.Collectible == null || !Enum.TryParse(stage.Tool, true, out EnumTool tool) ||
                st.Collectible.Tool != tool)
            {
                Err(sp, "evrorex:bigstall-site-needtool-" + stage.Tool.ToLowerInvariant()); return;
            }
            // The throttle is kept per player entity. Because lastStrike is updated only on
            // accepted strikes, hits at 1000, 1200 and 1350 ms accept the first and the third
            // (1350 − 1000 = 350 ≥ 300) and silently drop the second.
            long now = Api.World.ElapsedMilliseconds;   // один удар — один инструмент (300 мс)
            if (lastStrike.TryGetValue(sp.Entity.EntityId, out long last) && now - last < 300L) return;
            // Pruning only starts above 16 entries; entries older than 300 ms no longer block
            // anyone, so removing them changes no outcome. ToList is needed because the dictionary
            // is modified inside the loop.
            if (lastStrike.Count > 16)                  // чистим устаревшие записи
                foreach (long stale in lastStrike.Where(kv => now - kv.Value >= 300L).Select(kv => kv.Key).ToList())
                    lastStrike.Remove(stale);
            lastStrike[sp.Entity.EntityId] = now;
            // Each accepted strike costs the held tool one durability use, even when the stage is
            // not yet finished.
            st.Collectible.DamageItem(Api.World, sp.Entity, hand);
            // Strikes are counted per stage key ("c"+index or "slot:"+slot), so several players
            // add to the same counter.
            int n = StrikesOf(key) + 1;
            strikesBy[key] = n;
            // Saws get the grinding sound and all other tools the anvil sound; the pitch is 0.7
            // for hammers or 1.0 otherwise, plus up to 0.15 at random.
            string snd = tool == EnumTool.Saw ? "game:sounds/effect/woodgrind" : "game:sounds/block/anvil1";
            Api.World.PlaySoundAt(new AssetLocation(snd),
                Pos.X + Layout.Width / 2.0, Pos.Y + 1.0, Pos.Z + 0.5, null,
                (tool == EnumTool.Hammer ? 0.7f : 1.0f) + (float)Api.World.Rand.NextDouble() * 0.15f, 24, 0.8f);
            // Reaching the required count clears the counter, so a later stage with the same key
            // starts from zero.
            if (n >= stage.Strikes)
            {
                strikesBy.Remove(key);
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/woodcreak_4"),
                    Pos.X + 0.5, Pos.Y + 1.0, Pos.Z + 0.5, null, 0.9f, 32, 1.0f);
                if (slot != null)
                {
                    // The Contains check keeps Done free of duplicates if a finished slot is
                    // struck again.
                    if (!Done.Contains(slot)) Done.Add(slot);
                    Msg(sp, "evrorex:bigstall-slot-done", StageTitle(slot, stage, lang));
                }
                else
                {
                    // The post-increment leaves the finished index in done. For example, Stage 0
                    // of 3 gives done = 0 and Stage = 1, and the chat shows stage 1 of 3 together
                    // with the name of Stages[1], the stage that comes next.
                    int done = Stage++;
                    if (Built) Msg(sp, "evrorex:bigstall-finished");
                    else Msg(sp, "evrorex:bigstall-site-stagedone", done + 1,
                               Stages.Count, Lang.GetL(lang, Stages[done + 1].Name));
                }
                Invalidate();
            }
            // Clearing helpKey makes the next BuildHelp call rebuild its hints, because a strike
            // does not change the deposit counts that the cache key is built from.
            helpKey = null;
            MarkDirty(true);
        }

        /// <summary>Вносит в этап первый подходящий недостающий материал из руки игрока.</summary>
        private bool Deposit(string key, StallSiteStage stage, string slot, ItemSlot hand, IServerPlayer sp)
        {
            var st = hand?.Itemstack;
            if (st == null) return false;
            // A stage without materials has nothing to accept, so the method returns false.
            var content = stage.Materials ?? Array.Empty<StallSiteMaterial>();
            // Only the first missing material that matches the held stack is filled, so one click
            // deposits into at most one material.
            for (int i = 0; i < content.Length; i++)
            {
                int need = content[i].Qty - Have(key, i);
                if (need <= 0) continue;
                if (!StallSite.Matches(content[i].Code, st)) continue;
                string code = st.Collectible.Code.ToString();
                string type = st.Class == EnumItemClass.Block ? "block" : "item";
                // Takes no more than is missing: with 5 needed and 12 in hand, 5 are taken and 7
                // stay in the hand.
                var did = hand.TakeOut(Math.Min(need, st.StackSize));
                hand.MarkDirty();
                // An empty take-out still counts as handled, so Work shows no "need" error.
                if (did == null) return true;
                // had is read before the update, and AddDep uses it as the quantity for any older
                // two-field entry.
                int had = Have(key, i);
                // dep holds the running total per material, while depCode records which exact item
                // or block was brought, because one material Code can be matched by different
                // stacks.
                dep[DepKey(key, i)] = had + did.StackSize;
                depCode[DepKey(key, i)] = AddDep(depCode.TryGetValue(DepKey(key, i), out string prev) ? prev : null,
                    had, type, code, did.StackSize);
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"),
                    Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, 0.8f, 16, 0.8f);
                // The completion message goes out only on the deposit that fills the last missing
                // material.
                if (MaterialsDone(key, stage))
                    Msg(sp, "evrorex:bigstall-site-matsdone", StageTitle(slot, stage, sp.LanguageCode),
                        Lang.GetL(sp.LanguageCode, "evrorex:bigstall-site-tool-" + stage.Tool.ToLowerInvariant()), stage.Strikes);
                helpKey = null;
                MarkDirty(true);
                return true;
            }
            return false;
        }

        /// <summary>Чего ещё не хватает этапу: «материал ×количество» через запятую.</summary>
        private string MissingText(string key, StallSiteStage stage, string lang)
        {
            // Lists only the shortfalls and returns an empty string when nothing is missing; a
            // material without a Name is shown by its Code.
            var sb = new StringBuilder();
            var content = stage?.Materials ?? Array.Empty<StallSiteMaterial>();
            for (int i = 0; i < content.Length; i++)
            {
                int need = content[i].Qty - Have(key, i);
                if (need <= 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(Lang.GetL(lang, content[i].Name ?? content[i].Code)).Append(" ×").Append(need);
            }
            return sb.ToString();
        }

        /// <summary>Ход достройки слота для окна: удары, готовность материалов и строка «материал внесено/нужно».</summary>
        public string SlotProgress(string slot, out int strikesDone, out int strikesAll, out bool matsDone)
        {
            // With no stage for the slot, the result is zero strikes needed, materials done and an
            // empty string.
            var stage = Layout.SlotStage(slot);
            string key = "slot:" + slot;
            strikesDone = StrikesOf(key);
            strikesAll = stage?.Strikes ?? 0;
            matsDone = MaterialsDone(key, stage);
            var sb = new StringBuilder();
            var content = stage?.Materials ?? Array.Empty<StallSiteMaterial>();
            for (int i = 0; i < content.Length; i++)
            {
                if (sb.Length > 0) sb.Append(", ");
                // The deposited amount is capped at Qty for display, so 7 deposited of 5 shows as
                // 5/5. Names come from Lang.Get in the default language, not a player's language.
                sb.Append(Lang.Get(content[i].Name ?? content[i].Code)).Append(' ').Append(Math.Min(Have(key, i), content[i].Qty)).Append('/').Append(content[i].Qty);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Errors go through LHNotice on the "evrorex-stall" channel; a null player gets nothing.
        /// </summary>
        private static void Err(IServerPlayer sp, string key, params object[] args)
        { if (sp != null) LHNotice.Send(sp, "evrorex-stall", key, args); }

        /// <summary>
        /// Plain progress messages go to general chat, translated into the player's language.
        /// </summary>
        private static void Msg(IServerPlayer sp, string key, params object[] args)
        { if (sp != null) sp.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(sp.LanguageCode, key, args), EnumChatType.OwnMessage); }

        /// <summary>Приказ по слоту (только у построенной лавки): снос готового модуля, отмена приказа,
        /// мгновенное завершение в творческом режиме или заказ нового модуля.</summary>
        protected override void OnSlotPacket(StallSlotPacket p, IServerPlayer sp)
        {
            // Slot orders are accepted only after construction is finished; a null packet or
            // player is ignored.
            if (p == null || sp == null || !Built) return;
            var L = Layout;
            // A missing slot name becomes "" and must still pass SlotExists before anything else
            // is read.
            string slot = p.Slot ?? "";
            if (!L.SlotExists(slot)) return;
            // site is null when the block is not a BlockBigStall; all world-part calls are then
            // skipped.
            var site = Block as BlockBigStall;
            if (p.Remove)  // снести модуль слота
            {
                // Removal is limited to the main owner or an admin; partners get the denial
                // notice.
                if (!IsMainOwner(sp) && !BlockStall.IsAdmin(sp))
                {
                    LHNotice.Send(sp, "evrorex-stall", "evrorex:partner-denied");
                    return;
                }
                RemoveBuiltSlot(sp, slot);
                return;
            }
            if (p.Cancel)  // отменить приказ
            {
                // Only an ordered but unfinished slot can be cancelled; a finished module has to
                // be removed instead.
                if (!L.SlotOrdered(slot) || SlotBuilt(slot)) return;
                // The module name is read before SetSlot clears it, because RemoveSlotParts needs
                // it to find the parts.
                string mod = L.SlotModule(slot);
                // A cancel returns everything that was deposited in full, unlike removal, which
                // goes through Salvage.
                RefundAll("slot:" + slot);           // внесённое — обратно
                strikesBy.Remove("slot:" + slot);
                L.SetSlot(slot, "");
                site?.RemoveSlotParts(Api.World, Pos, L, slot, mod);
                Msg(sp, "evrorex:struct-cancelled", L.SlotTitle(slot));
                Invalidate();
                MarkDirty(true);
                return;
            }
            // место покупателя ставится только в передний ряд рядом с уже заказанным местом покупателя
            if (p.Module == "buyer" && slot.Length > 1 && slot[0] == 'f')
            {
                // не рядом — переносим на ближайший свободный передний слот по соседству
                int at = StallLayout.Num(slot);
                // Cells[i] for i below Width is read as front slot "f"+i. hasStall records that
                // some buyer place already exists, and hasJoin that one sits directly next to the
                // requested index.
                bool hasStall = false, hasJoin = false;
                for (int i = 0; i < L.Width; i++)
                    if (L.Cells[i] == "buyer") { hasStall = true; if (Math.Abs(i - at) == 1) hasJoin = true; }
                // Snapping happens only when buyer places exist and none is adjacent. Example:
                // Width 6, a buyer at cell 2, request f5: free candidates are 1 and 3 at distances
                // 4 and 2, so the order moves to f3. On a tie the lower index wins, because the
                // comparison is strict.
                if (hasStall && !hasJoin)
                {
                    int best = -1;
                    for (int i = 0; i < L.Width; i++)
                    {
                        if (L.Cells[i] != "" || !L.SlotExists("f" + i)) continue;
                        if ((i > 0 && L.Cells[i - 1] == "buyer") || (i + 1 < L.Width && L.Cells[i + 1] == "buyer"))
                            if (best < 0 || Math.Abs(i - at) < Math.Abs(best - at)) best = i;
                    }
                    // Without any free front cell next to a buyer, the order is refused.
                    if (best < 0) { Err(sp, "evrorex:struct-buyer-nojoin"); return; }
                    if (best != at)
                    {
                        slot = "f" + best;      // перенос — без доп. запроса, уведомление в чат
                        Msg(sp, "evrorex:struct-buyer-snap", L.SlotTitle(slot));
                    }
                }
            }
            // A missing WorldData counts as not creative.
            bool creative = sp.WorldData?.CurrentGameMode == EnumGameMode.Creative;
            // An Instant packet with no Module means finishing an existing order, not placing a
            // new one.
            if (p.Instant && string.IsNullOrEmpty(p.Module) && L.SlotOrdered(slot) && !SlotBuilt(slot))
            {
                // мгновенное завершение уже заказанного слота — только в творческом режиме
                if (!creative) return;
                Done.Add(slot);
                strikesBy.Remove("slot:" + slot);
                Msg(sp, "evrorex:struct-ordered-instant", L.SlotTitle(slot),
                    Lang.GetL(sp.LanguageCode, L.ModuleKey(slot, L.SlotModule(slot))));
                Invalidate();
                MarkDirty(true);
                return;
            }
            // A slot that already has an order rejects new orders with the "busy" error.
            if (L.SlotOrdered(slot))
            {
                Err(sp, "evrorex:struct-busy");
                return;
            }
            // The module must be one of the slot's choices; anything else is dropped without a
            // message.
            if (System.Array.IndexOf(L.SlotChoices(slot), p.Module) < 0) return;
            // World parts are placed before the layout changes, so a failed placement leaves the
            // slot empty and shows the error key from perr.
            if (site != null && !site.TryPlaceSlotParts(Api.World, sp, Pos, L, slot, p.Module, out string perr))
            {
                Err(sp, perr);
                return;
            }
            L.SetSlot(slot, p.Module);
            // Instant outside creative mode turns into a normal order that still needs materials
            // and strikes.
            bool instant = p.Instant && creative;
            if (instant && !Done.Contains(slot)) Done.Add(slot);
            Msg(sp, instant ? "evrorex:struct-ordered-instant" : "evrorex:struct-ordered",
                L.SlotTitle(slot), Lang.GetL(sp.LanguageCode, L.ModuleKey(slot, p.Module)));
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, 0.9f, 16, 0.8f);
            Invalidate();
            MarkDirty(true);
        }

        /// <summary>Снос готового модуля: товары слота и склад, ставший невидимым, — игроку,
        /// вложенные материалы — через <see cref="StallSite.Salvage"/>.</summary>
        private void RemoveBuiltSlot(IServerPlayer sp, string slot)
        {
            var L = Layout;
            // Runs only on the server and only for a finished module.
            if (sp == null || Api == null || Api.Side != EnumAppSide.Server || !L.SlotOrdered(slot) || !SlotBuilt(slot)) return;
            string mod = L.SlotModule(slot);
            var at = Pos.ToVec3d().Add(0.5, 1.0, 0.5);
            var newGoods = new List<ItemStack>();
            var newPrice = new List<int>(); var newLot = new List<int>();
            var newLimit = new List<int>(); var newDays = new List<int>();
            // Goods placed in this slot are nulled and handed to the player, and the remaining
            // entries are compacted. Parallel arrays shorter than Goods are filled with defaults:
            // price 0, lot 1, limit 0, days 1.
            for (int i = 0; i < Goods.Length; i++)
                if (PlaceSlot(i) == slot)
                { if (Goods[i] != null) { var g = Goods[i]; Goods[i] = null; Give(sp, g, at); } }
                else
                {
                    newGoods.Add(Goods[i]);
                    newPrice.Add(i < Price.Length ? Price[i] : 0); newLot.Add(i < Lot.Length ? Lot[i] : 1);
                    newLimit.Add(i < Limit.Length ? Limit[i] : 0); newDays.Add(i < LimitDays.Length ? LimitDays[i] : 1);
                }
            Goods = newGoods.ToArray(); Price = newPrice.ToArray(); Lot = newLot.ToArray(); Limit = newLimit.ToArray(); LimitDays = newDays.ToArray();
            // Runs once the arrays are replaced, because the compaction has shifted the indices of
            // the remaining goods.
            RefreshRefs();
            Done.Remove(slot);
            // вложенное в постройку слота возвращается через StallSite.Salvage
            string key = "slot:" + slot;
            // Slot deposits are returned through StallSite.Salvage and removed; ToList is needed
            // because dep is modified inside the loop.
            foreach (string k in dep.Keys.Where(k => k.StartsWith(key + "#")).ToList())
            {
                if (depCode.TryGetValue(k, out string tc))
                    foreach (var (type, code, qty) in ParseDep(tc, dep[k]))
                        StallSite.Drop(Api.World, at, code, type, StallSite.Salvage(code, qty));
                dep.Remove(k);
                depCode.Remove(k);
            }
            strikesBy.Remove(key);
            // Uses mod read earlier, since SetSlot clears the module name.
            L.SetSlot(slot, "");
            (Block as BlockBigStall)?.RemoveSlotParts(Api.World, Pos, L, slot, mod);
            Invalidate();
            // товар из складских ячеек, что больше не показываются, — игроку
            for (int i = Math.Min(StockShown, Stock.Count); i < Stock.Count; i++)
                if (!Stock[i].Empty) { var drop = Stock[i].Itemstack; Stock[i].Itemstack = null; Stock[i].MarkDirty(); Give(sp, drop, at); }
            // Stock cells from StockShown onward are emptied into the player's hands after the
            // slot has been cleared; Math.Min guards against StockShown being larger than
            // Stock.Count.
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, 0.8f, 16, 0.8f);
            Msg(sp, "evrorex:struct-removed", L.SlotTitle(slot), Lang.GetL(sp.LanguageCode, L.ModuleKey(slot, mod)));
            MarkDirty(true);
        }

        /// <summary>Возвращает всё внесённое по ключу этапа целиком (отмена приказа).</summary>
        private void RefundAll(string key)
        {
            // Entries are matched by the stage key plus "#", and the full recorded quantities are
            // dropped above the block.
            var at = Pos.ToVec3d().Add(0.5, 1.0, 0.5);
            foreach (string k in dep.Keys.Where(k => k.StartsWith(key + "#")).ToList())
            {
                if (depCode.TryGetValue(k, out string tc))
                    foreach (var (type, code, qty) in ParseDep(tc, dep[k]))
                        StallSite.Drop(Api.World, at, code, type, qty);
                dep.Remove(k);
                depCode.Remove(k);
            }
        }

        /// <summary>Подсказки взаимодействия: пока идёт постройка — для текущего этапа, после — для слота
        /// под курсором. Что принести, а когда материалы внесены — каким инструментом работать.</summary>
        public WorldInteraction[] BuildHelp(IWorldAccessor world, IPlayer forPlayer)
        {
            string slot = null;
            StallSiteStage stage;
            string key;
            if (!Built)
            {
                // During construction, hints follow the current stage under key "c"+Stage.
                stage = Stages[Stage]; key = "c" + Stage;
            }
            else
            {
                slot = LookedSlot(forPlayer);
                // After construction, only the pegged slot under the cursor gets hints; otherwise
                // an empty array is returned.
                if (slot == null || !SlotPegged(slot)) return Array.Empty<WorldInteraction>();
                stage = Layout.SlotStage(slot); key = "slot:" + slot;
            }
            var content = stage?.Materials ?? Array.Empty<StallSiteMaterial>();
            // The cache key is the stage key plus every deposited count, for example "c1,4,0"; an
            // unchanged key returns the cached array as it is.
            var b = new StringBuilder(key);
            for (int i = 0; i < content.Length; i++) b.Append(',').Append(Have(key, i));
            string hk = b.ToString();
            if (helpCache != null && helpKey == hk) return helpCache;
            helpKey = hk;
            var list = new List<WorldInteraction>();
            if (!MaterialsDone(key, stage))
            {
                for (int i = 0; i < content.Length; i++)
                {
                    int need = content[i].Qty - Have(key, i);
                    if (need <= 0) continue;
                    // One hint per missing material, with sample stacks sized to the amount still
                    // needed.
                    list.Add(new WorldInteraction
                    {
                        ActionLangCode = Lang.Get("evrorex:bigstall-site-help-bring",
                            Lang.Get(content[i].Name ?? content[i].Code), need),
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = StallSite.Samples(world, content[i].Code, need, 8),
                    });
                }
            }
            else   // материалы внесены — осталось поработать инструментом
            {
                // Once all materials are in, the only hint is the tool, with samples from
                // stage.ToolItem.
                list.Add(new WorldInteraction
                {
                    ActionLangCode = Lang.Get("evrorex:bigstall-site-help-work-" + stage.Tool.ToLowerInvariant()),
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = StallSite.Samples(world, stage.ToolItem, 1, 8),
                });
            }
            helpCache = list.ToArray();
            return helpCache;
        }

        /// <summary>Строки описания: владелец и, пока идёт постройка, текущий этап с материалами и ударами.</summary>
        public void DescribeBuild(IPlayer forPlayer, StringBuilder sb)
        {
            // "?" stands in when no owner name is set.
            sb.AppendLine(Lang.Get("evrorex:bigstall-building", string.IsNullOrEmpty(OwnerName) ? "?" : OwnerName));
            int done = Stage;
            // After the last stage, only the owner line is written.
            if (done >= Stages.Count) return;
            var stage = Stages[done]; string key = "c" + done;
            sb.AppendLine(Lang.Get("evrorex:bigstall-site-stage", done + 1, Stages.Count, Lang.Get(stage.Name)));
            DescribeStage(sb, key, stage);
        }

        private void DescribeStage(StringBuilder sb, string key, StallSiteStage st)
        {
            var content = st.Materials ?? Array.Empty<StallSiteMaterial>();
            for (int i = 0; i < content.Length; i++)
            {
                // Capped at Qty, and a check mark is shown once a material is complete.
                int have = Math.Min(Have(key, i), content[i].Qty);
                sb.Append(have >= content[i].Qty ? "  ✓ " : "  · ").Append(Lang.Get(content[i].Name ?? content[i].Code)).Append(": ")
                  .Append(have).Append('/').Append(content[i].Qty).AppendLine();
            }
            sb.AppendLine("  " + Lang.Get("evrorex:bigstall-site-work-" + st.Tool.ToLowerInvariant(),
                StrikesOf(key), st.Strikes));
        }

        /// <summary>Строки описания слотов: сколько заказано и не достроено, сколько свободно,
        /// и ход достройки слота под курсором.</summary>
        public void DescribeSlots(IPlayer forPlayer, StringBuilder sb)
        {
            // ordered counts slots that are ordered but unfinished, and wait counts unordered
            // slots; finished modules fall into neither.
            int ordered = 0, wait = 0;
            foreach (string s in Layout.Slots())
                if (Layout.SlotOrdered(s)) { if (!SlotBuilt(s)) ordered++; }
                else wait++;
            // Starts a new line if the builder does not already end with one.
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.AppendLine();
            // The summary appears while work is pending or while nothing has been finished yet.
            if (ordered > 0 || Done.Count == 0)
                sb.AppendLine(Lang.Get("evrorex:bigstall-slots-hint", ordered, wait));
            // этап достройки слота под курсором
            string slot = LookedSlot(forPlayer);
            if (slot == null || !SlotPegged(slot)) return;
            var stage = Layout.SlotStage(slot);
            sb.AppendLine(Lang.Get("evrorex:bigstall-slot-stage", Layout.SlotTitle(slot),
                Lang.Get(Layout.ModuleKey(slot, Layout.SlotModule(slot)))));
            DescribeStage(sb, "slot:" + slot, stage);
        }

        /// <summary>
        /// Writes the layout as JSON, the stage index, Done as a comma-joined list and the lamp
        /// flag. Strike counters, deposit counts and deposit breakdowns each go into their own
        /// subtree under their dictionary keys.
        /// </summary>
        protected override void SaveExtra(ITreeAttribute tree)
        {
            tree.SetString("layout", Layout.ToJson());
            tree.SetInt("cstage", Stage);
            tree.SetString("done", string.Join(",", Done));
            tree.SetBool("lampsLit", lampsLit);
            var st = new TreeAttribute();
            foreach (var kv in strikesBy) st.SetInt(kv.Key, kv.Value);
            tree["sstr"] = st;
            var hd = new TreeAttribute();
            foreach (var kv in dep) hd.SetInt(kv.Key, kv.Value);
            tree["dep"] = hd;
            var tc = new TreeAttribute();
            foreach (var kv in depCode) tc.SetString(kv.Key, kv.Value);
            tree["depcode"] = tc;
        }

        /// <summary>
        /// Reads back what SaveExtra writes: the layout (kept when absent), the stage, Done (empty
        /// entries dropped), the lamp flag and the three ledgers, each cleared first. The caches
        /// are then dropped; places are reread by the caller.
        /// </summary>
        protected override void LoadExtra(ITreeAttribute tree, IWorldAccessor world)
        {
            var lj = tree.GetString("layout", null);
            if (!string.IsNullOrEmpty(lj)) Layout = StallLayout.FromJson(lj);
            Stage = tree.GetInt("cstage", 0);
            Done.Clear();
            Done.AddRange((tree.GetString("done", "") ?? "").Split(',').Where(s => s.Length > 0));
            lampsLit = tree.GetBool("lampsLit", false);
            strikesBy.Clear(); dep.Clear(); depCode.Clear();
            if (tree["sstr"] is ITreeAttribute st) foreach (var k in st.Keys) strikesBy[k] = st.GetInt(k);
            if (tree["dep"] is ITreeAttribute hd) foreach (var k in hd.Keys) dep[k] = hd.GetInt(k);
            if (tree["depcode"] is ITreeAttribute tc) foreach (var k in tc.Keys) depCode[k] = tc.GetString(k);
            stages = null;
            colCache.Clear(); selCache.Clear();
            helpKey = null;
        }

        /// <summary>
        /// The 3 s server timer of the lamps: they burn from dusk (hour 19 of a 24-hour day) to dawn
        /// (hour 6) on a built stall whose layout has lamps. A change is saved and sent, so the
        /// frame mesh, whose key holds lampsLit, is rebuilt on the clients.
        /// </summary>
        void LampTick(float dt)
        {
            var cal = Api?.World?.Calendar;
            if (cal == null) return;
            float hour = cal.HourOfDay * 24f / Math.Max(1f, cal.HoursPerDay);
            bool lit = Built && Layout.HasLamps && (hour >= 19f || hour < 6f);
            if (lit == lampsLit) return;
            lampsLit = lit;
            MarkDirty(true);
        }

        /// <summary>
        /// anyApi is set before base.Initialize runs.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            anyApi = api;
            base.Initialize(api);
            // лампы — серверный таймер
            if (api.Side == EnumAppSide.Server)
                RegisterGameTickListener(LampTick, 3000);
            // вклады старого формата выдаются один раз и забываются
            if (api.Side == EnumAppSide.Server && legacyDep != null)
            {
                // Each older entry has the form "total\nbreakdown". Entries without a newline or
                // with a non-numeric total are skipped; the rest are dropped in full, then cleared
                // and saved, so they are given out only once.
                var at = Pos.ToVec3d().Add(0.5, 1.0, 0.5);
                foreach (string tc in legacyDep)
                {
                    int nl = tc.IndexOf('\n');
                    if (nl >= 0 && int.TryParse(tc.Substring(0, nl), out int total))
                        foreach (var (type, code, qty) in ParseDep(tc.Substring(nl + 1), total))
                            StallSite.Drop(api.World, at, code, type, qty);
                }
                legacyDep = null;
                MarkDirty(true);
            }
        }

        /// <summary>Лавка сломана: все вклады выпадают через <see cref="StallSite.Salvage"/>.</summary>
        protected override void OnBrokenExtra(Vintagestory.API.MathTools.Vec3d at)
        {
            // Every deposit goes through Salvage, and both dictionaries are cleared so nothing is
            // dropped twice.
            foreach (var kv in dep)
                if (depCode.TryGetValue(kv.Key, out string tc))
                    foreach (var (type, code, qty) in ParseDep(tc, kv.Value))
                        StallSite.Drop(Api.World, at, code, type, StallSite.Salvage(code, qty));
            dep.Clear();
            depCode.Clear();
        }

        /// <summary>Вклады этапа: записи через <c>;</c>, каждая — <c>тип|код|количество</c>;
        /// запись из двух полей <c>тип|код</c> получает количество <paramref name="total"/>.</summary>
        internal static List<(string klass, string code, int qty)> ParseDep(string tc, int total)
        {
            // An empty string gives an empty list. "item|a|3;block|b" with total 5 gives (item, a,
            // 3) and (block, b, 5); parts with any other number of fields, or with a non-numeric
            // count, are skipped.
            var dep = new List<(string, string, int)>();
            if (string.IsNullOrEmpty(tc)) return dep;
            foreach (string part in tc.Split(';'))
            {
                var f = part.Split('|');
                if (f.Length == 2) dep.Add((f[0], f[1], total));                    // тип|код
                else if (f.Length == 3 && int.TryParse(f[2], out int q))            // тип|код|количество
                    dep.Add((f[0], f[1], q));
            }
            return dep;
        }

        /// <summary>
        /// Parses with had as the total, so an older two-field entry takes the previous count.
        /// "item|a|3" plus item a ×2 gives "item|a|5"; plus block b ×1 gives "item|a|3;block|b|1".
        /// The output always uses three fields.
        /// </summary>
        internal static string AddDep(string tc, int had, string type, string code, int qty)
        {
            var dep = ParseDep(tc, had);
            int i = dep.FindIndex(x => x.Item1 == type && x.Item2 == code);
            if (i >= 0) dep[i] = (type, code, dep[i].Item3 + qty);
            else dep.Add((type, code, qty));
            return string.Join(";", dep.Select(x => $"{x.Item1}|{x.Item2}|{x.Item3}"));
        }

        /// <summary>Шейпа <c>shapes/block/bigstall/&lt;name&gt;.json</c>; у внешних имён («домена:путь») — как есть.</summary>
        private static Shape GetShape(ICoreClientAPI capi, string name)
        {
            // Results are cached per name, null included, so a missing shape is looked up and
            // warned about only once.
            if (!shapes.TryGetValue(name, out Shape sh))
            {
                var asset = name.Contains(':') ? new AssetLocation(name)
                                               : new AssetLocation("evrorex", "shapes/block/bigstall/" + name + ".json");
                sh = Shape.TryGet(capi, asset);
                if (sh == null)
                {
                    capi.Logger.Warning("[evrorex] лавка: нет формы bigstall/{0}", name);
                    shapes[name] = null; // предупреждение — единожды
                }
                else shapes[name] = sh;
            }
            return sh;
        }

        protected override MeshData ExtraMesh() => frameMesh;
        protected override MeshData ExtraMesh2() => mannMesh;

        /// <summary>
        /// Returns p[5] only when the parameters have more than six entries and p[3] equals 5;
        /// otherwise returns -1.
        /// </summary>
        private int MannSlot(int at)
        {
            var p = ParamsAt(at);
            if (p == null || p.Length <= 6 || (int)p[3] != 5) return -1;
            return (int)p[5];
        }

        /// <summary>
        /// The item's "clothescategory" attribute is used first, and StallGoods.ArmorAttachCategory
        /// only when it is absent.
        /// </summary>
        internal static string CategoryOf(ItemStack st) =>
            st?.Collectible?.Attributes?["clothescategory"]?.AsString(null)
            ?? StallGoods.ArmorAttachCategory(st);

        /// <summary>Слот манекена для категории одежды; <c>-1</c>, если подходящего нет.</summary>
        /// <param name="cat">Категория одежды (см. <see cref="CategoryOf"/>).</param>
        internal static int SlotOfCategory(string cat)
        {
            // A null category maps to no slot; otherwise the first MannSlots row that contains the
            // category wins.
            if (cat == null) return -1;
            for (int i = 0; i < MannSlots.Length; i++)
                if (Array.IndexOf(MannSlots[i], cat) >= 0) return i;
            return -1;
        }
    }
}
