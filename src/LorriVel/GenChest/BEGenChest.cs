/*
 * Runs a chest that fills its slots from configured rules on a schedule. On the server, a listener
 * fires once a second. It asks GenSchedule how many runs each enabled rule owes, then runs each
 * one: items are picked, chances rolled, quantities capped and stacks inserted into the first
 * Cfg.Slots slots, with leftovers discarded or dropped. The config arrives from the placed item's
 * attribute, from admin packets (save, run now, reset) and, on clients, from tree sync. That sync
 * also carries the server clock and UTC offset for the client's timer text. Counters and next-run
 * times live inside Cfg, so every change to them is followed by MarkDirty.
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
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using LHCore;
using LHCore.Ui;

namespace LorriVel.GenChest
{
    /// <summary>
    /// Блок-сущность сундука-генератора: по расписанию правил выдаёт предметы в свои слоты.
    /// </summary>
    public class BEGenChest : LhContainerBE
    {
        /// <summary>
        /// Same key on the placed item stack and in this block entity's tree; in both places the
        /// value is the config as JSON.
        /// </summary>
        public const string AttrCfg = "lhgencfg";
        /// <summary>
        /// The save packet carries the whole config JSON as UTF-8. Run-now and reset carry only the
        /// rule Id as UTF-8 text.
        /// </summary>
        public const int PacketSave = 6101, PacketRunNow = 6102, PacketReset = 6103;

        /// <summary>
        /// Replaced as a whole by OnBlockPlaced, ApplyConfig and FromTreeAttributes rather than
        /// edited in place by them.
        /// </summary>
        public GenConfig Cfg = new GenConfig();
        /// <summary>
        /// Single random source for the tick offset, GenSchedule arming, item picks, chance rolls
        /// and quantities.
        /// </summary>
        readonly Random rnd = new Random();

        /// <summary>
        /// The cast holds because CreateInventory always builds an InventoryGenChest.
        /// </summary>
        InventoryGenChest inv => (InventoryGenChest)Inventory;
        public override string InventoryClassName => "lhgenchest";
        protected override InventoryBase CreateInventory(int slots) =>
            new InventoryGenChest(slots, null, null) { Be = this };
        /// <summary>
        /// Always 36 physical slots; Cfg.Slots decides how many of them are used, counted and
        /// shown.
        /// </summary>
        protected override int SlotsFor(Block block) => 36;
        /// <summary>Часовой пояс сервера (мин), сервер кладёт его в дерево атрибутов при синхронизации.</summary>
        public int ServerTzMin { get; private set; }
        /// <summary>
        /// Invoked only on the client, after a synced tree has been applied.
        /// </summary>
        public event Action ConfigSynced;
        /// <summary>Серверное время (мс) при последней синхронизации и тик клиента в этот момент.</summary>
        long syncSrvMs, syncTick;
        /// <summary>
        /// Wall-clock UTC milliseconds; NextReal and LastRunReal are stored in this unit.
        /// </summary>
        public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// On a client after a sync, this is the stamped server time plus local ticks elapsed since
        /// then. A stamp of 1,000,000 taken at tick 500 and read at tick 2,500 gives 1,002,000.
        /// Otherwise it is local UTC now.
        /// </summary>
        public long ServerNowMs => Api?.Side == EnumAppSide.Client && syncSrvMs > 0
            ? syncSrvMs + (Environment.TickCount64 - syncTick) : NowMs;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side != EnumAppSide.Server) return;
            // Only rules without a schedule are armed, so a reloaded chest keeps its pending
            // times. The listener below first fires after a random 0–999 ms and then every 1000
            // ms.
            ArmAll(false);
            // Только на сервере: раз в секунду проверяются правила.
            RegisterGameTickListener(LHTicks.W("GenChest:252 OnGenTick", OnGenTick), 1000, rnd.Next(1000));
        }

        /// <summary>Конфигурация берётся из атрибута поставленного предмета.</summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            // Only the server adopts a config parsed from the item; clients receive it through the
            // tree sync that MarkDirty(true) triggers.
            var cfg = GenConfig.FromJson(byItemStack?.Attributes?.GetString(AttrCfg, null));
            if (cfg != null && Api?.Side == EnumAppSide.Server)
            {
                cfg.Sanitize();
                // Writes the same blank schedule values ConfigForItem uses, so ArmAll counts from
                // the moment of placing.
                foreach (var r in cfg.Rules) { r.NextReal = 0; r.NextGame = -1; }
                Cfg = cfg;
                ArmAll(false);
                MarkDirty(true);
            }
        }

        /// <summary>Конфигурация копии предмета: без прогонов и без расписания — так один и тот же бланк работает на нескольких
        /// сундуках, не делясь отсчётом, и не протаскивает в копию устаревшее «точно по расписанию» время.</summary>
        public string ConfigForItem()
        {
            // Counters and next times are blanked on the result of Cfg.Copy() before serializing
            // for an item.
            var cfg = Cfg.Copy();
            foreach (var r in cfg.Rules) { r.NextReal = 0; r.NextGame = -1; r.Runs = 0; r.LastRunReal = 0; }
            return cfg.ToJson();
        }

        /// <summary>
        /// Hours per in-game day, 24 without a calendar; NowH below is total in-game hours, 0
        /// without one.
        /// </summary>
        double Hpd => Api.World.Calendar?.HoursPerDay ?? 24f;
        double NowH => Api.World.Calendar?.TotalHours ?? 0;

        /// <summary>Назначает следующее срабатывание правилам без расписания, а при force — всем.</summary>
        void ArmAll(bool force)
        {
            // With force false every armed rule keeps its pending time; with true all rules are
            // rescheduled from now.
            foreach (var r in Cfg.Rules)
                if (force || !GenSchedule.Armed(r))
                    GenSchedule.Arm(r, NowMs, NowH, Hpd, Cfg.Tz, rnd);
        }

        void OnGenTick(float dt)
        {
            // While paused, nothing is armed or run; ApplyConfig re-arms every rule when the pause
            // is lifted.
            if (Cfg.Paused || Cfg.Rules.Count == 0) return;
            bool dirty = false;
            try
            {
                long now = NowMs;
                double h = NowH, hpd = Hpd;
                foreach (var r in Cfg.Rules)
                {
                    if (!r.Enabled) continue;
                    if (!GenSchedule.Armed(r))
                    {
                        // расписания не было — назначаем, не накапливая «упущенные» выдачи
                        GenSchedule.Arm(r, now, h, hpd, Cfg.Tz, rnd);
                        dirty = true;
                        continue;
                    }
                    // Snapshot the next times so any rescheduling done inside Due is persisted
                    // even when no run results.
                    long bf = r.NextReal; double bg = r.NextGame;
                    // Due gives the number of owed runs; each is executed as a separate Run with
                    // its own rolls.
                    int due = GenSchedule.Due(r, now, h, hpd, Cfg.Tz, rnd);
                    if (bf != r.NextReal || bg != r.NextGame) dirty = true;
                    // A rule with no items still has its schedule advanced but produces nothing.
                    if (r.Items.Count == 0) continue;
                    for (int i = 0; i < due; i++) Run(r, null);
                }
            }
            catch (System.Exception ex) { Api.Logger.Error("[lorrivel] сундук-генератор {0}: {1}", Pos, ex); }
            // Plain MarkDirty here; Run already marks dirty itself after each run.
            if (dirty) MarkDirty();
        }

        /// <summary>Один прогон правила. Возвращает список того, что выдали («3× битум, 1× вилка»).</summary>
        string Run(GenRule r, IPlayer by)
        {
            var world = Api.World;
            // Used slots are Cfg.Slots capped by the real inventory size.
            int slots = Math.Min(inv.Count, Cfg.Slots);
            // Visible slots are emptied even if the entries below end up giving nothing.
            if (r.ClearBefore)
                for (int i = 0; i < slots; i++)
                    if (!inv[i].Empty) { inv[i].Itemstack = null; inv[i].MarkDirty(); }

            var done = new List<string>();
            // Each picked entry rolls its chance separately: with Chance 30, rolls in [30,100)
            // skip it, so about 30% pass; 100 or more always passes.
            foreach (var e in GenSchedule.Pick(r, rnd))
            {
                if (e.Chance < 100 && rnd.NextDouble() * 100 >= e.Chance) continue;
                var stack = MakeStack(world, e, rnd);
                // A code that resolves to nothing is warned about once and skipped; other entries
                // still run.
                if (stack == null) { Warn($"нет предмета «{e.Code}» (правило «{r.Name}»)"); continue; }
                // Uniform in Min..Max inclusive: Min 2, Max 5 gives 2 + Next(4), so 2–5. Max at or
                // below Min gives exactly Min.
                int qty = e.Min + (e.Max > e.Min ? rnd.Next(e.Max - e.Min + 1) : 0);
                // Cap bounds the total of like items in the chest: Cap 10 with 7 present trims qty
                // to 3; at or over the cap qty drops to zero or below and the entry is skipped.
                if (e.Cap > 0) qty = Math.Min(qty, e.Cap - CountLike(world, e, stack));
                if (qty <= 0) continue;

                int left = Insert(world, stack, qty, slots);
                int got = qty - left;
                // In Drop mode, what did not fit spawns above the chest in stacks no larger than
                // the max stack size and counts as given. Otherwise it is lost and only inserted
                // items are reported. Example: qty 150, max stack 64, room for 20 leaves 130,
                // dropped as 64, 64 and 2.
                if (left > 0 && r.Full == GenFull.Drop)
                {
                    int mss = Math.Max(1, stack.Collectible.MaxStackSize);
                    while (left > 0)
                    {
                        var drop = stack.Clone(); drop.StackSize = Math.Min(mss, left); left -= drop.StackSize;
                        world.SpawnItemEntity(drop, Pos.ToVec3d().Add(0.5, 1.1, 0.5), null); got += drop.StackSize;
                    }
                }
                if (got > 0) done.Add(got + "× " + stack.GetName());
            }
            // The run is counted and stamped even when nothing was given.
            r.Runs++;
            r.LastRunReal = NowMs;
            MarkDirty();
            // Null means nothing was given: no sound, no announcement, and run-now reports the
            // "none" message.
            if (done.Count == 0) return null;
            string list = string.Join(", ", done);
            if (Cfg.Sound)
                world.PlaySoundAt(new AssetLocation("game:sounds/effect/latch"),
                    Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 16, 0.6f);
            Announce(r, list);
            return list;
        }

        /// <summary>Сообщение, если задано: вместо переменных подставляются имя сундука, правило и то, что реально выпало.</summary>
        void Announce(GenRule r, string list)
        {
            // Radius 0 disables messages; a negative radius reaches every playing player; a
            // positive one is a block distance from the chest centre.
            if (r.Radius == 0 || string.IsNullOrWhiteSpace(r.Message) || Api is not ICoreServerAPI api) return;
            // Falls back to the placed block's name when the chest has no name.
            string chest = string.IsNullOrWhiteSpace(Cfg.Name) ? Block.GetPlacedBlockName(Api.World, Pos) : Cfg.Name;
            // Each placeholder is replaced everywhere it occurs in the message.
            string msg = r.Message.Replace("{chest}", chest).Replace("{items}", list).Replace("{rule}", r.Name);
            var pos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
            foreach (IServerPlayer pl in api.World.AllOnlinePlayers)
            {
                if (pl?.Entity == null || pl.ConnectionState != EnumClientState.Playing) continue;
                if (r.Radius > 0 && pl.Entity.Pos.DistanceTo(pos) > r.Radius) continue;
                pl.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
            }
        }

        /// <summary>
        /// Static for all chests: the key is position plus text, so each distinct warning is logged
        /// once per position for the life of the process.
        /// </summary>
        static readonly HashSet<string> warned = new();
        /// <summary>
        /// Static cache of wildcard search results keyed by the full pattern; only ResetCache
        /// empties it.
        /// </summary>
        static readonly Dictionary<string, CollectibleObject[]> wildCache = new();
        void Warn(string what)
        {
            // Locked because the set is shared by all instances.
            lock (warned)
                if (!warned.Add(Pos + what)) return;
            Api.Logger.Warning("[lorrivel] сундук-генератор {0}: {1}", Pos, what);
        }
        public static void ResetCache() { lock (wildCache) wildCache.Clear(); }

        /// <summary>
        /// Предмет по коду. Block и Item — разные классы; если запись указывает тип неверно,
        /// ищем в другом, иначе игрок видит «кусок лавы», которого не существует.
        /// </summary>
        public static ItemStack MakeStack(IWorldAccessor world, GenEntry e, Random rnd)
        {
            if (string.IsNullOrWhiteSpace(e.Code)) return null;
            var al = new AssetLocation(e.Code.Trim());
            CollectibleObject obj = null;
            // A '*' or '?' in the path makes a wildcard: items and blocks matching it are searched
            // once, cached, and one is picked at random on every call.
            if (al.Path.Contains('*') || al.Path.Contains('?'))
            {
                CollectibleObject[] many;
                lock (wildCache)
                    if (!wildCache.TryGetValue(al.ToString(), out many))
                    {
                        var items = world.SearchItems(al) ?? Array.Empty<Item>();
                        var blocks = world.SearchBlocks(al) ?? Array.Empty<Block>();
                        many = items.Cast<CollectibleObject>().Concat(blocks).Where(c => c?.Code != null).ToArray();
                        wildCache[al.ToString()] = many;
                    }
                if (many.Length == 0) return null;
                // A null rnd falls back to a fresh Random.
                obj = many[(rnd ?? new Random()).Next(many.Length)];
            }
            else
            {
                // An exact code is looked up first in the collection IsBlock names.
                obj = e.IsBlock ? (CollectibleObject)world.GetBlock(al) : world.GetItem(al);
                // другая коллекция, если с типом ошиблись
                obj ??= e.IsBlock ? (CollectibleObject)world.GetItem(al) : world.GetBlock(al);
            }
            // Unknown codes and blocks with Id 0 yield null, which Run reports as a missing item.
            if (obj == null || obj.Code == null || (obj is Block b && b.Id == 0)) return null;
            var st = new ItemStack(obj, 1);
            // Attr holds the base64 tree bytes written by FillFromStack. Undecodable data is
            // ignored and the stack keeps default attributes.
            if (!string.IsNullOrEmpty(e.Attr))
                try { st.Attributes = (ITreeAttribute)TreeAttribute.CreateFromBytes(Convert.FromBase64String(e.Attr)); }
                catch (System.Exception) { }
            return st;
        }
        /// <summary>Записывает в запись правила образец: код, тип (блок или предмет) и атрибуты стопки.</summary>
        public static void FillFromStack(GenEntry e, ItemStack st)
        {
            // The inverse of MakeStack: the code, block/item kind and attributes stored here are
            // what it rebuilds from.
            e.Code = st.Collectible.Code.ToString();
            e.IsBlock = st.Class == EnumItemClass.Block;
            e.Attr = null;
            // Empty attributes leave Attr null, so MakeStack skips restoring them.
            if (st.Attributes != null && st.Attributes.Count > 0)
                try
                {
                    using var ms = new System.IO.MemoryStream();
                    using (var w = new System.IO.BinaryWriter(ms)) st.Attributes.ToBytes(w);
                    e.Attr = Convert.ToBase64String(ms.ToArray());
                }
                catch (System.Exception) { e.Attr = null; }
        }

        /// <summary>Сколько в сундуке уже таких же.</summary>
        int CountLike(IWorldAccessor world, GenEntry e, ItemStack proto)
        {
            // A wildcard entry counts every stack whose code matches, whatever its attributes, so
            // its Cap bounds the whole matching family. An exact entry counts only stacks equal to
            // the prototype under the ignored attributes.
            bool wild = e.Code.Contains('*') || e.Code.Contains('?');
            var pattern = wild ? new AssetLocation(e.Code.Trim()) : null;
            int n = 0;
            for (int i = 0; i < Math.Min(inv.Count, Cfg.Slots); i++)
            {
                var st = inv[i].Itemstack; if (st?.Collectible == null) continue;
                bool same = wild ? WildcardUtil.Match(pattern, st.Collectible.Code) : st.Equals(world, proto, GlobalConstants.IgnoredStackAttributes);
                if (same) n += st.StackSize;
            }
            return n;
        }

        /// <summary>Складывает стопку в слоты; возвращает остаток (0 — всё влезло).</summary>
        int Insert(IWorldAccessor world, ItemStack proto, int qty, int slots)
        {
            // Two passes: first top up matching partial stacks, then fill empty slots. With max
            // stack 64, a slot holding 60 and qty 10, four go into that slot and six start the
            // first empty one.
            int mss = Math.Max(1, proto.Collectible.MaxStackSize);
            for (int i = 0; i < slots && qty > 0; i++)
            {
                var st = inv[i].Itemstack;
                if (st == null || st.StackSize >= mss) continue;
                if (!st.Equals(world, proto, GlobalConstants.IgnoredStackAttributes)) continue;
                int add = Math.Min(qty, mss - st.StackSize);
                st.StackSize += add; qty -= add; inv[i].MarkDirty();
            }
            for (int i = 0; i < slots && qty > 0; i++)
            {
                if (!inv[i].Empty) continue;
                var st = proto.Clone();
                st.StackSize = Math.Min(mss, qty); qty -= st.StackSize;
                inv[i].Itemstack = st; inv[i].MarkDirty();
            }
            return qty;
        }

        /// <summary>Слоты, скрытые после уменьшения их числа: вещи не пропадают, складываются в видимые или сыплются.</summary>
        void SqueezeHidden()
        {
            // Stacks in slots at index Cfg.Slots or above are lifted out and reinserted into
            // visible slots; whatever does not fit is dropped above the chest.
            for (int i = Cfg.Slots; i < inv.Count; i++)
            {
                var st = inv[i].Itemstack; if (st == null) continue;
                inv[i].Itemstack = null; inv[i].MarkDirty();
                int left = Insert(Api.World, st, st.StackSize, Cfg.Slots);
                if (left > 0) { st.StackSize = left; Api.World.SpawnItemEntity(st, Pos.ToVec3d().Add(0.5, 1.1, 0.5), null); }
            }
        }

        void ApplyConfig(IPlayer by, GenConfig nw)
        {
            // Sanitized before comparison so the schedule keys compare normalized values.
            nw.Sanitize();
            var old = Cfg;
            long now = NowMs; double h = NowH, hpd = Hpd;
            // перевооружение: для новых и изменённых правил — первый отсчёт по новому расписанию
            bool wasPausedOff = old.Paused && !nw.Paused;
            foreach (var r in nw.Rules)
            {
                // Rules are matched across old and new configs by Id; matched rules inherit
                // counters and next times, so saving does not reset progress.
                var p = old.Rules.FirstOrDefault(x => x.Id == r.Id);
                // Re-arm when the rule is new, the chest was just unpaused, the rule was just
                // enabled, or its schedule key differs. Each key uses its own config's Tz, so a
                // time-zone change also counts.
                bool changed = p == null || wasPausedOff || (r.Enabled && !p.Enabled)
                    || p.ScheduleKey(old.Tz) != r.ScheduleKey(nw.Tz);
                if (p != null)
                {
                    r.Runs = p.Runs; r.LastRunReal = p.LastRunReal; r.NextReal = p.NextReal; r.NextGame = p.NextGame;
                }
                // Arming after the carry-over means the fresh schedule replaces the inherited
                // times.
                if (changed) GenSchedule.Arm(r, now, h, hpd, nw.Tz, rnd);
            }
            Cfg = nw;
            // Runs after Cfg is replaced, because SqueezeHidden reads the new slot count.
            if (Cfg.Slots < old.Slots) SqueezeHidden();
            Api.Logger.Audit("{0} настроил сундук-генератор {1} «{2}»: правил {3}", by?.PlayerName, Pos, Cfg.Name, Cfg.Rules.Count);
            MarkDirty(true);
        }

        /// <summary>Пакеты настройки принимаются только от администраторов; открытие можно закрыть для остальных.</summary>
        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            if (packetid == PacketSave || packetid == PacketRunNow || packetid == PacketReset)
            {
                // Admin packets from non-admins are dropped without reply.
                if (!GenChestSystem.IsAdmin(player)) return;
                if (packetid == PacketSave)
                {
                    var cfg = GenConfig.FromJson(data == null ? null : Encoding.UTF8.GetString(data));
                    if (cfg != null) ApplyConfig(player, cfg);
                    return;
                }
                // An unparsable payload or unknown rule Id is ignored.
                if (!int.TryParse(data == null ? "" : Encoding.UTF8.GetString(data), out int id)) return;
                var r = Cfg.Rules.FirstOrDefault(x => x.Id == id);
                if (r == null) return;
                if (packetid == PacketRunNow)
                {
                    string what = Run(r, player);
                    (player as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                        what == null ? GenFmt.L(player, "lorrivel:genchest-run-none") : GenFmt.L(player, "lorrivel:genchest-run-done", what), EnumChatType.Notification);
                }
                else
                {
                    // Reset clears counters and schedules from now, even while paused.
                    r.Runs = 0; r.LastRunReal = 0;
                    GenSchedule.Arm(r, NowMs, NowH, Hpd, Cfg.Tz, rnd);
                    MarkDirty(true);
                }
                return;
            }
            // Packets at or below 1000, including the 1000 the client sends when its dialog opens,
            // are refused for non-admins on admin-only chests.
            if ((packetid == 1000 || packetid < 1000) && Cfg.AdminOnlyOpen && !GenChestSystem.IsAdmin(player)) return;
            base.OnReceivedClientPacket(player, packetid, data);
            // Checked after base handling: the open sound plays only for the first opener, the
            // close sound only when the last one leaves.
            if (Api is ICoreServerAPI && packetid == 1000 && inv.openedByPlayerGUIds.Count == 1)
                Api.World.PlaySoundAt(new AssetLocation("game", "sounds/block/chestopen"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, player, true, 32, 1f);
            if (Api is ICoreServerAPI && packetid == 1001 && inv.openedByPlayerGUIds.Count == 0)
                Api.World.PlaySoundAt(new AssetLocation("game", "sounds/block/chestclose"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, player, true, 32, 1f);
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // With DropOnBreak off, slots are emptied on the server before the base break runs, so
            // the contents leave nothing behind.
            if (Api?.Side == EnumAppSide.Server && !Cfg.DropOnBreak)
                for (int i = 0; i < inv.Count; i++) inv[i].Itemstack = null;
            CloseDialogs();
            base.OnBlockBroken(byPlayer);
        }
        public override void OnBlockUnloaded() { CloseDialogs(); base.OnBlockUnloaded(); }
        public override void OnBlockRemoved() { CloseDialogs(); base.OnBlockRemoved(); }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Every save and sync also stamps the server's UTC ms and its local UTC offset in
            // minutes, read back as syncSrvMs and ServerTzMin.
            tree.SetString(AttrCfg, Cfg.ToJson());
            tree.SetLong("lhgennow", NowMs);
            tree.SetInt("lhgentz", (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes);
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            // A missing or unparsable config leaves the current one in place.
            var cfg = GenConfig.FromJson(tree.GetString(AttrCfg, null));
            if (cfg != null) Cfg = cfg;
            base.FromTreeAttributes(tree, worldForResolving);
            // Pairs the server stamp with the local tick so ServerNowMs can extrapolate.
            syncSrvMs = tree.GetLong("lhgennow", 0); syncTick = Environment.TickCount64;
            ServerTzMin = tree.GetInt("lhgentz", 0);
            if (Api?.Side == EnumAppSide.Client) ConfigSynced?.Invoke();
        }

        /// <summary>Когда выдаст ближайшее задание — по всем правилам или одного правила. Игровые часы для сравнения переводятся в реальное время.</summary>
        public string NextText(GenRule only = null)
        {
            if (Cfg.Paused) return Lang.Get("lorrivel:genchest-paused");
            double best = double.MaxValue; double bestGameH = -1;
            long now = ServerNowMs; double h = NowH, hpd = Hpd;
            // Real ms per game hour: the fallbacks 60 and 1 give 60,000, so a rule due in 2 game
            // hours ranks as 120,000 ms.
            double ghPerRealMs = 3_600_000.0 / Math.Max(1e-6, (Api.World.Calendar?.SpeedOfTime ?? 60f) * (Api.World.Calendar?.CalendarSpeedMul ?? 1f));
            foreach (var r in only == null ? Cfg.Rules : new List<GenRule> { only })
            {
                // Disabled, empty and exhausted rules are never shown as upcoming.
                if (!r.Enabled || r.Items.Count == 0 || (r.MaxRuns > 0 && r.Runs >= r.MaxRuns)) continue;
                if (r.IsGame)
                {
                    // Negative NextGame means the game rule has no pending time.
                    if (r.NextGame < 0) continue;
                    double inRealMs = (r.NextGame - h) * ghPerRealMs;
                    // Rules are ranked in real ms; a game-clock winner is shown in game hours,
                    // never negative.
                    if (inRealMs < best) { best = inRealMs; bestGameH = Math.Max(0, r.NextGame - h); }
                }
                else if (r.NextReal != 0 && r.NextReal != long.MaxValue)
                {
                    double inMs = r.NextReal - now;
                    if (inMs < best) { best = inMs; bestGameH = -1; }
                }
            }
            // Null when no rule is pending; GetBlockInfo then adds no line.
            if (best == double.MaxValue) return null;
            return bestGameH < 0 ? Lang.Get("lorrivel:genchest-next-real", GenFmt.Real(best)) : Lang.Get("lorrivel:genchest-next-game", GenFmt.Game(bestGameH, hpd));
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            // Не-администратор видит таймер, только если он разрешён в настройке
            bool admin = GenChestSystem.IsAdmin(forPlayer);
            int filled = 0;
            // Only the visible slots are counted.
            for (int i = 0; i < Math.Min(inv.Count, Cfg.Slots); i++) if (!inv[i].Empty) filled++;
            dsc.AppendLine(Lang.Get("lorrivel:genchest-info-slots", filled, Cfg.Slots));
            if (admin || Cfg.ShowTimer) { string next = NextText(); if (next != null) dsc.AppendLine(next); }
            if (admin) dsc.AppendLine(Lang.Get("lorrivel:genchest-info-rules", Cfg.Rules.Count(r => r.Enabled), Cfg.Rules.Count));
        }

        GuiDialogGenChest invDlg;
        GuiDialogGenChestSetup setupDlg;

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            // The server does nothing here; dialogs and packets start on the client.
            if (Api.Side != EnumAppSide.Client) return true;
            var c = (ICoreClientAPI)Api;
            bool admin = GenChestSystem.IsAdmin(byPlayer);
            // An admin holding shift gets the setup dialog instead of the inventory.
            if (admin && byPlayer.Entity.Controls.ShiftKey) { OpenSetup(); return true; }
            if (Cfg.AdminOnlyOpen && !admin)
            {
                LHNotice.Show(c, "lhgenchest-locked", Lang.Get("lorrivel:genchest-locked"), null);
                return true;
            }
            // Clicking again while the inventory dialog is open closes it.
            if (invDlg != null) { invDlg.TryClose(); return true; }
            var d = new GuiDialogGenChest(this, c);
            if (d.IsDuplicate) return true;
            invDlg = d;
            // The field is cleared only if it still holds this dialog, so a newer dialog is never
            // forgotten.
            d.OnClosed += () => { if (invDlg == d) invDlg = null; UpdateLid(); };
            d.TryOpen();
            // Opens the inventory, sends block packet 1000 (the opening the server gates and plays
            // a sound for), then updates the lid.
            c.Network.SendPacketClient(Inventory.Open(byPlayer));
            c.Network.SendBlockEntityPacket(Pos, 1000, null);
            UpdateLid();
            return true;
        }

        public void OpenSetup()
        {
            if (Api is not ICoreClientAPI c) return;
            // An open setup dialog is focused instead of duplicated; opening setup closes the
            // inventory dialog.
            if (setupDlg != null && setupDlg.IsOpened()) { setupDlg.Focus(); return; }
            invDlg?.TryClose();
            var d = new GuiDialogGenChestSetup(this, c);
            setupDlg = d;
            d.OnClosed += () => { if (setupDlg == d) setupDlg = null; };
            d.TryOpen();
        }
        void CloseDialogs()
        {
            // Dialogs exist only on the client.
            if (Api?.Side != EnumAppSide.Client) return;
            invDlg?.TryClose(); setupDlg?.TryClose();
        }

        /// <summary>Крышка открыта, пока открыт диалог или есть открывшие (LidOpenEntityId).</summary>
        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            // Server packet 1001 closes the local inventory dialog before base handling.
            if (packetid == 1001) invDlg?.TryClose();
            base.OnReceivedServerPacket(packetid, data);
            // 5001 — крышку синхронизировать
            if (packetid == 5001) UpdateLid();
        }

        /// <summary>
        /// Null when the block has no animatable behavior.
        /// </summary>
        BlockEntityAnimationUtil AnimUtil => GetBehavior<BEBehaviorAnimatable>()?.animUtil;

        void UpdateLid()
        {
            if (Api is not ICoreClientAPI c) return;
            // Open while this client's dialog is open or any opener is listed.
            bool open = invDlg != null || (LidOpenEntityId?.Count ?? 0) > 0;
            // Initialization is attempted once per block entity; if it fails, the lid stays still
            // from then on.
            if (!animTried)
            {
                animTried = true;
                try
                {
                    var au = AnimUtil;
                    // Builds the shape path from the block's base shape with the "shapes/" prefix
                    // and ".json"; a missing shape or one without animations leaves no animator.
                    var shape = (Block?.Shape?.Base?.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json")) is AssetLocation loc ? Shape.TryGet(c, loc) : null;
                    if (au != null && shape?.Animations != null && shape.Animations.Length > 0)
                    {
                        au.InitializeAnimator("lhgenchest-" + Block.Code.ToShortString(), shape, c.Tesselator.GetTextureSource(Block), new Vec3f(0, RotY, 0));
                        animReady = au.animator != null;
                    }
                }
                catch (Exception ex) { c.Logger.Debug("[lorrivel] крышка сундука-генератора: {0}", ex.Message); }
            }
            var anim = AnimUtil;
            if (!animReady || anim == null) return;
            if (open)
            {
                // Started only when not already running, so repeated updates don't restart the
                // animation.
                if (!anim.activeAnimationsByAnimCode.ContainsKey("lidopen"))
                    anim.StartAnimation(new AnimationMetaData { Animation = "lidopen", Code = "lidopen", AnimationSpeed = 1.8f, EaseOutSpeed = 6, EaseInSpeed = 15 });
            }
            else if (anim.activeAnimationsByAnimCode.ContainsKey("lidopen")) anim.StopAnimation("lidopen");
        }
        bool animTried, animReady;
        /// <summary>
        /// Rotation from the "side" variant: east 270, south 180, west 90, anything else 0.
        /// </summary>
        float RotY => Block?.Variant?["side"] switch { "east" => 270f, "south" => 180f, "west" => 90f, _ => 0f };
    }
}
