/*
 * Runs face-to-face trades between two nearby players, with the server holding all deal state and
 * the client only proposing, acting and displaying. A hotkey sends a proposal, and the server
 * stores an invite keyed by the invitee. A matching proposal back within the invite window opens a
 * Deal that is registered under both player UIDs. Each action packet changes one Side, clears both
 * agreements, starts a pause and broadcasts fresh state, while a once-a-second watcher closes
 * deals whose players left, drifted apart or became unfree, and trims offers whose slots changed.
 * Commit first rehearses the whole swap on cloned slots, touches real inventories and money only
 * if everything fits, then bumps a watched counter that clients turn into a handshake animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvroRex.Ui;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace EvroRex
{
    // Договор двух игроков обмениваться предметами и монетами,
    // ГДЕ ТЫ СТОИШЬ, а не на столе. Клавиша вблизи человека - пригласить; встречное нажатие - принять.
    // Обмен двусторонний, и те же правила что у Revalidate: лежащее в сделке не исчезнет.
    public class DealSystem : ModSystem
    {
        public const string Channel = "lhdeal";
        public const string HotKey = "lhdealoffer";
        public const string ShakeKey = "lhdealShake"; // сделка сыграна - у обоих машет рукой
        public static int LockMsCfg = 2000;            // окно после правки, глаза смотрят отданное
        public const int MaxItems = 8;
        public const int LockMs = 2000;  // окно после любой правки: всё ли глаза увидели как есть
        public const int InviteMs = 20000;
        public const float OfferRange = 3.5f;   // отвернулся - приглашения нет
        public const float KeepRange = 6f;      // отошёл сам - сделка закрыта
        /// <summary>
        /// Action codes carried in DealActPacket.Kind; OnAct ignores any other value without
        /// resetting the deal.
        /// </summary>
        public const int ActAdd = 1, ActRemove = 2, ActQty = 3, ActMoney = 4,
            ActAsk = 5, ActAgree = 6, ActUnagree = 7, ActCancel = 8, ActDeed = 9, ActTakeAsk = 10;
        // Кости руки, которые машут при рукопожатии.
        static readonly string[] ShakeBones = { "UpperArmR", "LowerArmR", "ItemAnchor" };
        /// <summary>
        /// Set in StartServerSide and cleared in Dispose only while it still points at this
        /// instance.
        /// </summary>
        public static DealSystem Instance;

        // --- сервер ---
        ICoreServerAPI sapi;
        IServerNetworkChannel sch;
        /// <summary>
        /// One Deal per participant UID: a two-player deal is stored under both UIDs, a self deal
        /// under one, so walking Values needs Distinct.
        /// </summary>
        readonly Dictionary<string, Deal> byPlayer = new Dictionary<string, Deal>();
        readonly Dictionary<string, Invite> invites = new Dictionary<string, Invite>(); // subj -> кого ждёт
        /// <summary>
        /// Key is sender UID, '&gt;' and target UID; value is the time in milliseconds of the last
        /// invite sent for that pair.
        /// </summary>
        readonly Dictionary<string, long> lastOffer = new Dictionary<string, long>();    // от игрока - кому, когда
        int nextId = 1;
        /// <summary>
        /// Tick listener id; 0 means no listener is registered, and both EnsureWatcher and Watch
        /// rely on that.
        /// </summary>
        long watcher;
        class Deal
        {
            public int Id;
            /// <summary>
            /// Side 0 is the player whose invite was answered, side 1 the one who answered it.
            /// </summary>
            public Side[] S = new Side[2];
            /// <summary>
            /// World time in milliseconds before which an agreement is refused; set by Reset.
            /// </summary>
            public long LockUntil;
            public bool Self => S[0].P == S[1].P; // сделка с собой
        }
        class Side
        {
            public IServerPlayer P;
            public List<Item> Items = new List<Item>();
            /// <summary>
            /// Money is what this side pays; Ask is a price requested from the other side, which it
            /// can pay in one step with ActTakeAsk.
            /// </summary>
            public long Money, Ask;
            /// <summary>
            /// Deed from either side is enough for both sides to receive a record.
            /// </summary>
            public bool Agreed, Deed;
        }
        class Item
        {
            public string Inv;
            /// <summary>
            /// Slot is an index inside the named inventory; Qty can be smaller than the stack in
            /// that slot.
            /// </summary>
            public int Slot, Qty;
            public ItemStack Snap; // что лежало, когда положили; что уже не лежит - снимется
        }
        class Invite
        {
            public string From;
            public long Until;
        }
        class Sim
        {
            /// <summary>
            /// Real slots that can receive items; St holds index-aligned clones that Commit edits
            /// instead of the real stacks.
            /// </summary>
            public List<ItemSlot> Slots;
            public ItemStack[] St;
        }

        // --- клиент ---
        ICoreClientAPI capi;
        IClientNetworkChannel cch;
        GuiDialogDeal dlg;
        string inviteFrom;
        long inviteUntil;
        /// <summary>
        /// Last handshake counter seen per entity id, compared on every ShakeTick.
        /// </summary>
        readonly Dictionary<long, int> shakeSeen = new Dictionary<long, int>();
        // Тест: обе стороны на этом сервере
        public int TestStart(IServerPlayer a, IServerPlayer b) { StartDeal(a, b); return byPlayer[a.PlayerUID].Id; }
        public void TestAct(IServerPlayer p, DealActPacket a) => OnAct(p, a);
        public bool InDeal(IPlayer p) => p != null && byPlayer.ContainsKey(p.PlayerUID);
        public override bool ShouldLoad(EnumAppSide side) => true;

        /// <summary>
        /// Registers the same packet types and the deed item class on both sides, since both the
        /// client and the server send and receive on this channel.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            api.Network.RegisterChannel(Channel)
                .RegisterMessageType<DealProposePacket>().RegisterMessageType<DealInvitePacket>()
                .RegisterMessageType<DealItemData>().RegisterMessageType<DealSideData>().RegisterMessageType<DealStatePacket>()
                .RegisterMessageType<DealActPacket>().RegisterMessageType<DealClosedPacket>();
            api.RegisterItemClass("EvroRex.Deed", typeof(ItemDeed));
        }

        public override void Dispose()
        {
            if (Instance == this) Instance = null;
        }

        // --- сервер ---

        public override void StartServerSide(ICoreServerAPI api)
        {
            // The server instance becomes the shared Instance; the client never sets it.
            sapi = api; Instance = this;
            sch = api.Network.GetChannel(Channel);
            sch.SetMessageHandler<DealProposePacket>(OnPropose);
            sch.SetMessageHandler<DealActPacket>(OnAct);
            // Leaving closes the deal and drops an invite waiting for this player; invites this
            // player sent run out in Watch.
            api.Event.PlayerDisconnect += p => {
                if (byPlayer.TryGetValue(p.PlayerUID, out var d)) Close(d, "evrorex:deal-closed-left", p.PlayerName);
                invites.Remove(p.PlayerUID);
            };
            api.Event.PlayerDeath += (p, _) => { if (byPlayer.TryGetValue(p.PlayerUID, out var d)) Close(d, "evrorex:deal-closed-gone", p.PlayerName); };
        }

        // Сделка с собой: только для тестера.
        public string StartSelf(IServerPlayer p)
        {
            if (!TorgSystem.IsTester(p)) return Lang.Get("evrorex:deal-self-needtester");
            if (byPlayer.ContainsKey(p.PlayerUID)) return Lang.Get("evrorex:deal-busy-you");
            StartDeal(p, p);
            return null; // сделка открыта, окно придёт пакетом Deal.Send
        }

        // Связанный, оглушённый или мёртвый сделку не ведёт.
        static bool Unfree(Entity e) => e == null || !e.Alive || (LHKeys.IsBound(e) || LHKeys.IsKnockedOut(e));

        void Tell(IServerPlayer p, string key, params object[] args) =>
            p.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(p.LanguageCode, key, args), EnumChatType.Notification);

        void OnPropose(IServerPlayer from, DealProposePacket pk)
        {
            // The target comes from an entity id sent by the client; anything that is not a
            // connected player, or is the sender, is dropped silently.
            var other = sapi.World.GetEntityById(pk.EntityId) as EntityPlayer;
            var subj = other?.Player as IServerPlayer;
            if (subj == null || subj == from || subj.ConnectionState != EnumClientState.Playing) return;
            // Allows half a block beyond the client's own check, so up to 4 blocks here.
            if (from.Entity.Pos.XYZ.DistanceTo(other.Pos.XYZ) > OfferRange + 0.5f) { Tell(from, "evrorex:deal-toofar"); return; }
            if (Unfree(from.Entity)) return; // закованный не приглашает
            if (Unfree(other)) { Tell(from, "evrorex:deal-cannot", subj.PlayerName); return; }
            // A sender already in a deal is ignored without a message.
            if (byPlayer.ContainsKey(from.PlayerUID)) return;
            if (byPlayer.ContainsKey(subj.PlayerUID)) { Tell(from, "evrorex:deal-busy", subj.PlayerName); return; }

            var now = sapi.World.ElapsedMilliseconds;
            // Invites are keyed by the invitee, so if the sender holds a live invite from this
            // target, this proposal is the answer and the deal opens with the original inviter as
            // side 0.
            if (invites.TryGetValue(from.PlayerUID, out var back) && back.From == subj.PlayerUID && back.Until > now)
            { // встречное приглашение - сделка есть
                invites.Remove(from.PlayerUID); StartDeal(subj, from); return;
            }
            var key = from.PlayerUID + ">" + subj.PlayerUID;
            // Repeats for the same pair within 5000 ms are dropped: presses at 10000 and 13000 ms
            // send one invite.
            if (lastOffer.TryGetValue(key, out var prev) && now - prev < 5000) return;
            // Stale pairs are pruned only when the map grows past 64 entries, removing those older
            // than 5000 ms.
            if (lastOffer.Count > 64) foreach (var kv in lastOffer.Where(kv => now - kv.Value >= 5000).Select(kv => kv.Key).ToList()) lastOffer.Remove(kv);
            lastOffer[key] = now;
            // One entry per invitee, so a newer invite from someone else replaces the older one.
            invites[subj.PlayerUID] = new Invite { From = from.PlayerUID, Until = now + InviteMs };
            sch.SendPacket(new DealInvitePacket { From = from.PlayerName }, subj);
            Tell(from, "evrorex:deal-offered", subj.PlayerName);
            EnsureWatcher();
        }

        void StartDeal(IServerPlayer a, IServerPlayer b)
        {
            var d = new Deal { Id = nextId++ };
            d.S[0] = new Side { P = a }; d.S[1] = new Side { P = b };
            // In a self deal both assignments write the same key.
            byPlayer[a.PlayerUID] = d; byPlayer[b.PlayerUID] = d;
            // Clears the invite panel on both clients before the deal window arrives.
            foreach (var p in Players(d)) sch.SendPacket(new DealInvitePacket { Clear = true }, p);
            EnsureWatcher();
            Send(d);
        }

        /// <summary>
        /// A self-deal player is yielded once, so packets and messages are not doubled.
        /// </summary>
        static IEnumerable<IServerPlayer> Players(Deal d) { yield return d.S[0].P; if (!d.Self) yield return d.S[1].P; }

        // Сторож: приглашение засыпает, сделка следит что люди живы, рядом и ничего не исчезло из-под рук
        void EnsureWatcher()
        {
            if (watcher != 0) return;
            watcher = sapi.Event.RegisterGameTickListener(LHTicks.W("Deal:watch", Watch), 1000);
        }
        /// <summary>
        /// Runs every 1000 ms while any invite or deal exists.
        /// </summary>
        void Watch(float dt)
        {
            var now = sapi.World.ElapsedMilliseconds;
            foreach (var k in invites.Where(k => k.Value.Until <= now).ToList()) // приглашения сами протухают
            {
                invites.Remove(k.Key);
                if (sapi.World.PlayerByUid(k.Key) is IServerPlayer p) sch.SendPacket(new DealInvitePacket { Clear = true }, p);
            }
            // Distinct because two-player deals are stored twice; ToList because Close removes
            // entries during the loop.
            foreach (var d in byPlayer.Values.Distinct().ToList())
            {
                var a = d.S[0].P; var b = d.S[1].P;
                if (a.ConnectionState != EnumClientState.Playing || b.ConnectionState != EnumClientState.Playing)
                { Close(d, "evrorex:deal-closed-left", "?"); continue; }
                // A self deal has one body, so distance is skipped.
                if (!d.Self && a.Entity.Pos.XYZ.DistanceTo(b.Entity.Pos.XYZ) > KeepRange)
                { Close(d, "evrorex:deal-closed-far"); continue; }
                var bad = d.S.FirstOrDefault(s => Unfree(s.P.Entity));
                if (bad != null) { Close(d, "evrorex:deal-closed-gone", bad.P.PlayerName); continue; }
                // Trimmed offers also cost both agreements, like any edit.
                if (Revalidate(d)) { Reset(d); Send(d, "evrorex:deal-note-changed"); }
            }
            // The listener removes itself when idle; the next invite or deal registers it again
            // through EnsureWatcher.
            if (byPlayer.Count == 0 && invites.Count == 0 && watcher != 0) { sapi.Event.UnregisterGameTickListener(watcher); watcher = 0; }
        }

        // --- правила сделки ---

        static IInventory Inv(IServerPlayer p, string inv) =>
            p.InventoryManager.GetOwnInventory(inv == "hotbar" ? GlobalConstants.hotBarInvClassName : GlobalConstants.backpackInvClassName);

        // хотбар - слоты 0..9, рюкзак - с 4-го (первые четыре - сами сумки)
        static ItemSlot SlotOf(IServerPlayer p, string inv, int i)
        {
            // Only these two names are tradable; anything else sent by a client yields null and
            // the action is dropped.
            if (inv != "hotbar" && inv != "backpack") return null;
            var v = Inv(p, inv);
            if (v == null || i < 0 || i >= v.Count) return null;
            if (inv == "hotbar" && i > 9) return null;      // за пределами хотбара (0..9) не торгуется
            // Backpack slots 0 to 3 hold the bags themselves.
            if (inv == "backpack" && i < 4) return null;
            return v[i];
        }

        // Куда ляжет присланное: хотбар (0..9) и рюкзак (4..), не сами сумки.
        static List<ItemSlot> Receivable(IServerPlayer p)
        {
            // Hotbar first, then backpack: Place fills slots in this order.
            var s = new List<ItemSlot>();
            var a = Inv(p, GlobalConstants.hotBarInvClassName);
            if (a != null) for (int i = 0; i < Math.Min(10, a.Count); i++) if (a[i] != null) s.Add(a[i]);
            var b = Inv(p, GlobalConstants.backpackInvClassName);
            if (b != null) for (int i = 4; i < b.Count; i++) if (b[i] != null) s.Add(b[i]);
            return s;
        }

        /// <summary>
        /// Same collectible and equal apart from the ignored stack attributes; a null on either
        /// side never matches.
        /// </summary>
        bool Same(ItemStack a, ItemStack b) =>
            a != null && b != null && a.Collectible == b.Collectible && a.Equals(sapi.World, b, GlobalConstants.IgnoredStackAttributes);

        // Всё ли лежит как вложено. Не лежит или сдвинулось - true, согласия снимаются,
        // сделка не берёт то, чего нет.
        bool Revalidate(Deal d)
        {
            var off = false;
            foreach (var s in d.S)
                for (int i = s.Items.Count - 1; i >= 0; i--)
                {
                    // Walks backwards so RemoveAt does not skip the next entry.
                    var it = s.Items[i]; var sl = SlotOf(s.P, it.Inv, it.Slot);
                    if (sl?.Itemstack == null || !Same(sl.Itemstack, it.Snap)) { s.Items.RemoveAt(i); off = true; continue; } // вещь ушла из слота - из сделки
                    // Self-deal example: slot holds 10, the other side offers 7 from it, this side
                    // offered 5, so left is 3 and Qty is cut to 3.
                    var other = OtherQty(d, s, it);
                    var left = sl.StackSize - other;
                    if (left <= 0) { s.Items.RemoveAt(i); off = true; } // отдать больше нечего
                    else if (it.Qty > left) { it.Qty = left; off = true; } // доля съежилась, предлагай что осталось
                }
            // Money is checked against the live count on every pass.
            var d0 = SyriLor.Count(d.S[0].P);
            // Self-deal example: count 100, side 0 offers 60, so side 1 may offer at most 40.
            var d1 = d.Self ? d0 - d.S[0].Money : SyriLor.Count(d.S[1].P); // один счёт - две доли
            // When side 0 is cut in a self deal, side 1's limit is recomputed from what is left.
            if (d.S[0].Money > d0) { d.S[0].Money = Math.Max(0, d0); off = true; d1 = d.Self ? d0 - d.S[0].Money : d1; }
            if (d.S[1].Money > d1) { d.S[1].Money = Math.Max(0, d1); off = true; }
            return off;
        }

        // Сделка с собой: сколько из того же слота уже отдано другой стороной - больше чем лежит не отдать
        static int OtherQty(Deal d, Side s, Item it) => d.Self
            ? ((d.S[0] == s ? d.S[1] : d.S[0]).Items.Where(x => x.Inv == it.Inv && x.Slot == it.Slot).Sum(x => x.Qty)) : 0;

        // Правка сбрасывает обоим «согласен» и ставит паузу: пусть глаза увидят новое.
        void Reset(Deal d)
        {
            // Clears both flags even when only one side edited, so neither can agree to something
            // they did not see.
            d.S[0].Agreed = d.S[1].Agreed = false;
            d.LockUntil = sapi.World.ElapsedMilliseconds + LockMsCfg;
        }

        void OnAct(IServerPlayer p, DealActPacket a)
        {
            // Packets for another or an old deal id are ignored.
            if (!byPlayer.TryGetValue(p.PlayerUID, out var d) || d.Id != a.Id) return;
            // In a self deal the client chooses the side; otherwise the side follows the sender
            // and a.Side is ignored.
            int side = d.Self ? Math.Clamp(a.Side, 0, 1) : (d.S[0].P == p ? 0 : 1);
            var me = d.S[side]; var other = d.S[1 - side];
            string note = null; string[] noteArgs = null;
            switch (a.Kind)
            {
                case ActCancel: Close(d, "evrorex:deal-closed-refused", p.PlayerName); return;
                case ActAgree:
                    // Agreement during the pause is refused and nothing is reset.
                    if (sapi.World.ElapsedMilliseconds < d.LockUntil) { Send(d, "evrorex:deal-note-wait"); return; } // ждём пока глаза увидят
                    if (Revalidate(d)) { Reset(d); Send(d, "evrorex:deal-note-changed"); return; } // лежавшее исчезло - уже картина другая
                    // At least one side must put in items or money.
                    if (me.Items.Count == 0 && me.Money == 0 && other.Items.Count == 0 && other.Money == 0)
                    { Send(d, "evrorex:deal-note-empty"); return; }                 // пустую сделку не подписать
                    me.Agreed = true;
                    if (me.Agreed && other.Agreed) Commit(d);
                    else Send(d); return;
                case ActUnagree: me.Agreed = false; Send(d); break;
                case ActDeed: me.Deed = a.Value != 0; Send(d); break;
                case ActAdd:
                    // Out-of-range or empty slots are ignored without a reset.
                    var sl = SlotOf(me.P, a.Inv, a.Slot); if (sl?.Itemstack == null) return;
                    // Coin items are not listed; their value goes to Money, capped by what the
                    // player owns.
                    var v0 = SyriLor.ValueOf(sl.Itemstack);
                    if (v0 > 0)
                    {
                        // In a self deal the other side's money comes from the same purse, so it
                        // is subtracted first.
                        var cash = Math.Max(0, SyriLor.Count(me.P) - (d.Self ? other.Money : 0));
                        me.Money = Math.Min(cash, me.Money + v0); note = "evrorex:deal-note-coins";
                    }
                    else
                    {
                        var ex = me.Items.FirstOrDefault(x => x.Inv == a.Inv && x.Slot == a.Slot);
                        int left = sl.StackSize - OtherQty(d, me, new Item { Inv = a.Inv, Slot = a.Slot });
                        if (left <= 0) return;
                        // Qty of 0 or less means the whole stack. Example: stack 20, other side of
                        // a self deal holds 15 of it, left 5, so a request of 0 gives clamp(20, 1,
                        // 5) = 5.
                        int q = Math.Clamp(a.Qty <= 0 ? sl.StackSize : a.Qty, 1, left);
                        // Adding the same slot again replaces its quantity and snapshot instead of
                        // making a second line.
                        if (ex != null) { ex.Qty = q; ex.Snap = sl.Itemstack.Clone(); }
                        else
                        {
                            // The MaxItems limit applies only to new lines.
                            if (me.Items.Count >= MaxItems) { Send(d, "evrorex:deal-note-full", MaxItems.ToString()); return; }
                            me.Items.Add(new Item { Inv = a.Inv, Slot = a.Slot, Qty = q, Snap = sl.Itemstack.Clone() });
                        }
                    }
                    break;
                case ActRemove:
                    // A bad index is ignored without a reset.
                    if (a.Index < 0 || a.Index >= me.Items.Count) return;
                    me.Items.RemoveAt(a.Index); break;
                case ActQty:
                    if (a.Index < 0 || a.Index >= me.Items.Count) return;
                    var it = me.Items[a.Index]; var sq = SlotOf(me.P, it.Inv, it.Slot); if (sq?.Itemstack == null) return;
                    // Quantity is bounded by the stack minus what the other side of a self deal
                    // takes from the same slot.
                    int room = sq.StackSize - OtherQty(d, me, it);
                    int nq = Math.Clamp(a.Qty, 0, Math.Max(0, room));
                    // Setting quantity to 0 removes the line.
                    if (nq == 0) me.Items.RemoveAt(a.Index); else it.Qty = nq;
                    break;
                case ActMoney:
                    // Example: purse 100, self deal with the other side paying 30, so cap is 70
                    // and a request of 90 becomes 70 with a nomoney note.
                    var cap = Math.Max(0, SyriLor.Count(me.P) - (d.Self ? other.Money : 0));
                    var want = Math.Clamp(a.Value, 0L, cap);
                    if (a.Value > cap) { note = "evrorex:deal-note-nomoney"; noteArgs = new[] { SyriLor.Format(cap) }; }
                    // Re-sending the current amount keeps both agreements.
                    if (want == me.Money && note == null) return; // ничего не изменилось - согласие не сбрасываем
                    me.Money = want; break;
                // Ask is not capped by anyone's money; only negatives are raised to 0.
                case ActAsk: me.Ask = Math.Max(0, a.Value); break;
                case ActTakeAsk: // заплатить, сколько просит другая сторона
                    // Taking the ask pays exactly the other side's Ask and clears it; if the purse
                    // is short, nothing changes and a note says how much is there.
                    var head2 = Math.Max(0, SyriLor.Count(me.P) - (d.Self ? other.Money : 0));
                    if (other.Ask > head2) { Send(d, "evrorex:deal-note-nomoney", SyriLor.Format(head2)); return; }
                    me.Money = Math.Min(other.Ask, head2); other.Ask = 0; break;
                default: return;
            }
            // Every case that breaks out of the switch lands here: both agreements are cleared,
            // the pause restarts, and both windows get the new state and any note.
            Reset(d); Send(d, note, noteArgs);
        }

        // Обмен: всё или ничего.
        void Commit(Deal d)
        {
            var w = sapi.World;
            // Before anything moves, money is checked against live counts; a self deal needs both
            // shares from one purse, so a purse of 100 with 60 and 50 fails.
            var dm0 = d.S[0].Money; var dm1 = d.S[1].Money; // монеты в долях, сделка их сама разносит
            // денег должно хватить; у сделки с собой - на обе доли сразу
            if (d.Self ? SyriLor.Count(d.S[0].P) < dm0 + dm1 : (SyriLor.Count(d.S[0].P) < dm0 || SyriLor.Count(d.S[1].P) < dm1))
            { Reset(d); Send(d, "evrorex:deal-note-changed"); return; }

            // Всё или ничего - считают на копиях слотов. Сделка с собой - одни руки: общие слоты тоже
            // только копии. Не влезло - ни деньги, ни вещи не тронуты, стороне говорим почему.
            var sims = new Dictionary<IServerPlayer, Sim>();
            // Cached per player, so a self deal shares one Sim and both sides' removals and
            // arrivals hit the same copies; St is cloned from a second Receivable call in the same
            // order.
            Sim SimOf(IServerPlayer ch) => sims.TryGetValue(ch, out var s) ? s
                : sims[ch] = new Sim { Slots = Receivable(ch), St = Receivable(ch).Select(x => x.Itemstack?.Clone()).ToArray() };
            foreach (var s in d.S)
                foreach (var it in s.Items)
                {
                    var sm = SimOf(s.P);
                    // Index of the giving slot among the giver's receivable slots; missing or
                    // already empty means the offer changed.
                    int idx = sm.Slots.IndexOf(SlotOf(s.P, it.Inv, it.Slot));
                    if (idx < 0 || sm.St[idx] == null) { Reset(d); Send(d, "evrorex:deal-note-changed"); return; }
                    // Givings are subtracted first, so space they free counts when placing what
                    // comes in.
                    sm.St[idx].StackSize -= it.Qty;
                    if (sm.St[idx].StackSize <= 0) sm.St[idx] = null;
                }
            // Бумага о сделке - если хоть одна сторона попросила; каждой стороне по копии.
            ItemStack deed = (d.S[0].Deed || d.S[1].Deed) ? MakeDeed(d) : null;
            // pieces[r] lists what receiver r gets, each piece with the slot plan Place computed.
            var pieces = new List<(int from, ItemStack s, List<(int idx, int n)> plan)>[] { new(), new() };
            for (int r = 0; r < 2; r++)
            {
                // Receiver r gets what side 1 - r gives.
                var give = d.S[1 - r];
                var sm = SimOf(d.S[r].P);
                // Each piece is the current stack in the giving slot, cloned and sized to the
                // offered Qty.
                var list = give.Items.Select(it => { var s = SlotOf(give.P, it.Inv, it.Slot).Itemstack.Clone(); s.StackSize = it.Qty; return s; }).ToList();
                // Every receiver gets its own deed copy.
                if (deed != null) list.Add(deed.Clone());
                int nospace = 0;
                foreach (var s in list)
                {
                    var plan = Place(sm, s, w);
                    // A piece whose plan places fewer than its StackSize counts as not fitting.
                    if (plan.Sum(x => x.n) < s.StackSize) nospace++;
                    pieces[r].Add((1 - r, s, plan));
                }
                // The first receiver without room stops the commit; no real slot or money has
                // changed yet.
                if (nospace > 0) { Reset(d); Send(d, "evrorex:deal-note-nospace", d.S[r].P.PlayerName, nospace.ToString()); return; }
            }

            // Всё в реальные слоты: проверили - берём
            foreach (var s in d.S)
                foreach (var it in s.Items) { var sl = SlotOf(s.P, it.Inv, it.Slot); sl.TakeOut(it.Qty); sl.MarkDirty(); }
            // Pieces go to the real slots behind the same Sim, so plan indexes match them.
            for (int r = 0; r < 2; r++)
            {
                var sm = SimOf(d.S[r].P);
                foreach (var (from, s, plan) in pieces[r])
                    foreach (var (idx, n) in plan)
                    {
                        var sl = sm.Slots[idx];
                        // An empty target gets a fresh clone sized to n; otherwise n is added to
                        // the stack already there.
                        if (sl.Itemstack == null) { var c = s.Clone(); c.StackSize = n; sl.Itemstack = c; }
                        else sl.Itemstack.StackSize += n;
                        sl.MarkDirty();
                    }
            }
            // Money moves after the items; a failed payment is logged as a warning and the other
            // side receives nothing for it.
            if (dm0 > 0) { if (SyriLor.TryPay(d.S[0].P, dm0, out _)) SyriLor.Give(d.S[1].P, dm0); else sapi.Logger.Warning("[evrorex] сделка: у {0} не взялось {1}", d.S[0].P.PlayerName, dm0); }
            if (dm1 > 0) { if (SyriLor.TryPay(d.S[1].P, dm1, out _)) SyriLor.Give(d.S[0].P, dm1); else sapi.Logger.Warning("[evrorex] сделка: у {0} не взялось {1}", d.S[1].P.PlayerName, dm1); }
            // Рукопожатие обоих игроков: договор состоялся, и оба слышат об этом
            foreach (var p in Players(d))
            {
                // The counter only grows; clients react to any change they see in it.
                var e = p.Entity; e.WatchedAttributes.SetInt(ShakeKey, e.WatchedAttributes.GetInt(ShakeKey) + 1);
                e.WatchedAttributes.MarkPathDirty(ShakeKey);
            }
            w.PlaySoundAt(new AssetLocation("game:sounds/player/coin*"), d.S[0].P.Entity, null, true, 16, 0.8f);
            var q0 = Qm(d.S[0]); var q1 = Qm(d.S[1]);
            sapi.Logger.Notification("[evrorex] сделка: {0} отдал {1}; {2} отдал {3}", d.S[0].P.PlayerName, q0, d.S[1].P.PlayerName, q1);
            // One journal entry per side, with the first item's code and the total count of all
            // lines; a self deal writes one.
            for (int r = 0; r < (d.Self ? 1 : 2); r++)
            {
                var s = d.S[r]; var partner = d.S[1 - r];
                // одна запись в журнал на сторону: код первой вещи, всего штук в Qty
                var head = s.Items.FirstOrDefault();
                EconJournal.Note(sapi, s.P, "deal", d.Self ? null : partner.P.PlayerUID,
                    head?.Snap?.Collectible?.Code?.ToString(), s.Items.Sum(it => it.Qty), s.Money,
                    s.P.Entity?.Pos.AsBlockPos, r == 0 ? q0 : q1);
            }
            // Each side hears its own giving first.
            Tell(d.S[0].P, "evrorex:deal-done", q0, q1);
            if (!d.Self) Tell(d.S[1].P, "evrorex:deal-done", q1, q0);
            // done marks success, so clients play the commit sound and show no cancel message.
            Close(d, null, done: true);
        }

        // Раскладка на копиях: сначала докладываем к таким же стопкам, потом в пустые слоты.
        static List<(int idx, int n)> Place(Sim sm, ItemStack piece, IWorldAccessor world)
        {
            // Collects (slot index, count) pairs while editing the Sim copies.
            var plan = new List<(int, int)>();
            int left = piece.StackSize;
            // MaxStackSize is taken as at least 1.
            int max = Math.Max(1, piece.Collectible.MaxStackSize);
            // DummySlot lets CanHold check whether a slot accepts this piece.
            var dummy = new DummySlot(piece);
            // First pass tops up matching stacks. Example: piece of 50, max 64, a copy holding 40
            // takes 24, leaving 26.
            for (int i = 0; i < sm.Slots.Count && left > 0; i++)
            {
                var s = sm.St[i]; if (s == null || s.Collectible != piece.Collectible || s.StackSize >= max) continue;
                if (!s.Equals(world, piece, GlobalConstants.IgnoredStackAttributes) || !sm.Slots[i].CanHold(dummy)) continue;
                int n = Math.Min(left, max - s.StackSize); s.StackSize += n; left -= n; plan.Add((i, n));
            }
            // Second pass fills empty slots, up to max per slot; with 26 left, one empty slot
            // takes 26.
            for (int i = 0; i < sm.Slots.Count && left > 0; i++)
                if (sm.St[i] == null && sm.Slots[i].CanHold(dummy))
                { int n = Math.Min(left, max); var c = piece.Clone(); c.StackSize = n; sm.St[i] = c; left -= n; plan.Add((i, n)); }
            // Placed counts may sum to less than StackSize; Commit treats that as no room.
            return plan;
        }

        // Бумага о сделке: дата, место, кто и что отдал
        ItemStack MakeDeed(Deal d)
        {
            // Without the deed item, null is returned and the deal goes ahead with no record.
            var col = sapi.World.GetItem(new AssetLocation("evrorex:deed"));
            if (col == null) return null;
            var stack = new ItemStack(col, 1);
            var attr = stack.Attributes.GetOrAddTreeAttribute("lhdeed");
            attr.SetString("date", sapi.World.Calendar.PrettyDate());
            var pos = d.S[0].P.Entity.Pos;
            // Integer X and Z of side 0's position.
            attr.SetString("place", ((int)pos.X) + ", " + ((int)pos.Z));
            for (int i = 0; i < 2; i++)
            {
                var s = d.S[i];
                attr.SetString("name" + i, s.P.PlayerName);
                // Each line is the snapshot's name, with the quantity added when it is more than
                // 1.
                var parts = s.Items.Select(it => it.Snap.GetName() + (it.Qty > 1 ? " ×" + it.Qty : "")).ToList();
                if (s.Money > 0) parts.Add(SyriLor.Format(s.Money));
                attr.SetString("gave" + i, string.Join("; ", parts));
            }
            return stack;
        }

        // --- пакеты состояния ---

        // Снимок стороны для пакета состояния.
        DealItemData Data(Item it) => new DealItemData { Inv = it.Inv, Slot = it.Slot, Qty = it.Qty, Stack = it.Snap.ToBytes() };
        /// <summary>
        /// Items carry their snapshot as bytes, so the client shows what was put in, not what is in
        /// the slot now.
        /// </summary>
        DealSideData Data(Side s) => new DealSideData { Name = s.P.PlayerName, Items = s.Items.Select(Data).ToList(),
            Money = s.Money, Ask = s.Ask, Agreed = s.Agreed, Deed = s.Deed };
        void Send(Deal d, string noteKey = null, params string[] args)
        {
            // Remaining pause in milliseconds, never negative, for the client countdown.
            int lock2 = (int)Math.Max(0, d.LockUntil - sapi.World.ElapsedMilliseconds);
            // A self deal gets one window, showing side 0 as Mine and side 1 as Theirs.
            for (int r = 0; r < (d.Self ? 1 : 2); r++) // себе одно окно
                sch.SendPacket(new DealStatePacket { Id = d.Id, Self = d.Self, Mine = Data(d.S[r]), Theirs = Data(d.S[1 - r]),
                    LockMs = lock2, NoteKey = noteKey, NoteArgs = args ?? new string[0] }, d.S[r].P);
        }

        void Close(Deal d, string key, params string[] args) => Close(d, key, false, args);
        /// <summary>
        /// Removes only entries still pointing at this deal, then tells each online participant,
        /// with send errors swallowed.
        /// </summary>
        void Close(Deal d, string key, bool done, params string[] args)
        {
            foreach (var s in d.S) if (byPlayer.TryGetValue(s.P.PlayerUID, out var x) && x == d) byPlayer.Remove(s.P.PlayerUID);
            foreach (var p in Players(d))
                try { if (p.ConnectionState == EnumClientState.Playing) sch.SendPacket(new DealClosedPacket { Id = d.Id, Done = done, Key = key, Args = args ?? new string[0] }, p); }
                catch (Exception) { } // игрок мог уже отключиться
        }

        // --- клиент ---

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            cch = api.Network.GetChannel(Channel);
            cch.SetMessageHandler<DealInvitePacket>(OnInvite);
            cch.SetMessageHandler<DealStatePacket>(OnState);
            cch.SetMessageHandler<DealClosedPacket>(OnClosed);
            // F3 by default, bound as a character control.
            api.Input.RegisterHotKeyFirst(HotKey, Lang.Get("evrorex:deal-hotkey"), GlKeys.F3, HotkeyType.CharacterControls);
            api.Input.SetHotKeyHandler(HotKey, OnHotKey);
            LHCore.Ui.LhHud.Add(api, InvitePanel, 3d);
            api.Event.RegisterGameTickListener(LHTicks.W("Deal:shake", ShakeTick), 200);
        }

        bool OnHotKey(KeyCombination kc)
        {
            var me = capi.World.Player; if (me?.Entity == null) return false;
            // While a focused dialog is open, false leaves the key to that dialog.
            foreach (var d in capi.Gui.OpenedGuis) // в открытом окне клавиша нужна для ввода
                if (d.DialogType == EnumDialogType.Dialog && d.Focused) return false;
            if (!(me.CurrentEntitySelection?.Entity is EntityPlayer other) || other == me.Entity) return false;
            // The client checks the exact OfferRange; the server allows half a block more.
            if (me.Entity.Pos.XYZ.DistanceTo(other.Pos.XYZ) > OfferRange)
            { LHCore.Ui.LHNotice.Show(capi, "lhdeal-far", Lang.Get("evrorex:deal-toofar")); return true; }
            cch.SendPacket(new DealProposePacket { EntityId = other.EntityId });
            Sfx.Press(); return true;
        }

        void OnInvite(DealInvitePacket p)
        {
            if (p.Clear) { inviteFrom = null; return; }
            // The client runs its own 20000 ms countdown from when the packet arrives.
            inviteFrom = p.From; inviteUntil = capi.World.ElapsedMilliseconds + InviteMs;
            Sfx.Play("game:sounds/player/coin*", 0.35f, 1.1f, 0.05f);
        }

        Gui.Widgets.Framework.Widget InvitePanel()
        {
            if (inviteFrom == null || capi.World.ElapsedMilliseconds > inviteUntil) return null;
            // Seconds are rounded up: 12300 ms left shows 13.
            int sec = (int)Math.Ceiling((inviteUntil - capi.World.ElapsedMilliseconds) / 1000.0);
            return HudPanel.Action(W.Col(4,
                HudPanel.Line(Lang.Get("evrorex:deal-invite-title", inviteFrom), HudPanel.Title(), 420),
                HudPanel.Line(Lang.Get("evrorex:deal-invite-hint", sec), HudPanel.Note(), 420)));
        }

        void OnState(DealStatePacket p)
        {
            // Any deal state hides the invite panel.
            inviteFrom = null;
            // The same deal updates the open window; a different id or a closed window gets a new
            // one.
            if (dlg != null && dlg.IsOpened() && dlg.DealId == p.Id) dlg.Update(p);
            else { dlg?.CloseSilently(); (dlg = new GuiDialogDeal(capi, this, p)).TryOpen(); }
        }

        void OnClosed(DealClosedPacket p)
        {
            if (dlg != null && dlg.DealId == p.Id) { dlg.CloseSilently(); dlg = null; }
            if (p.Done) { Sfx.Commit(); return; } // состоялась - без «Сделка отменена»
            // A cancel with a key shows the translated reason in chat with a deny sound.
            if (p.Key != null) { capi.ShowChatMessage(Lang.Get(p.Key, p.Args ?? new string[0])); Sfx.Deny(); }
        }

        /// <summary>
        /// Client-side shortcut that packs one action; the server decides which fields each Kind
        /// uses.
        /// </summary>
        public void Act(int id, int kind, int side = 0, string inv = null, int slot = 0, int qty = 0, long value = 0, int index = 0) =>
            cch.SendPacket(new DealActPacket { Id = id, Kind = kind, Side = side, Inv = inv, Slot = slot, Qty = qty, Value = value, Index = index });

        // Раз в 200 мс: счётчик рукопожатий изменился - играем анимацию
        void ShakeTick(float dt)
        {
            // Every 200 ms, checks each online player's handshake counter.
            foreach (var p in capi.World.AllOnlinePlayers)
            {
                var e = p?.Entity; if (e?.AnimManager == null) continue;
                int n = e.WatchedAttributes.GetInt(ShakeKey);
                // The first sighting only records a baseline, so players seen for the first time
                // do not wave.
                if (!shakeSeen.TryGetValue(e.EntityId, out int prev)) { shakeSeen[e.EntityId] = n; continue; }
                if (n == prev) continue;
                shakeSeen[e.EntityId] = n;
                e.AnimManager.StartAnimation(ShakeMeta());
                // The animation is stopped after 1700 ms.
                capi.Event.RegisterCallback(_ => e.AnimManager?.StopAnimation(ShakeAnim), 1700);
            }
        }

        public const string ShakeAnim = "lhdeal-shake";
        AnimationMetaData ShakeMeta()
        {
            var m = new AnimationMetaData { Code = ShakeAnim, Animation = ShakeAnim, BlendMode = EnumAnimationBlendMode.Average,
                EaseInSpeed = 8, EaseOutSpeed = 6, AnimationSpeed = 1 };
            // Only these bones carry the animation, at weight 200, so the rest of the body keeps
            // its own pose.
            foreach (var code in ShakeBones) { m.ElementWeight[code] = 200; m.ElementBlendMode[code] = EnumAnimationBlendMode.Average; }
            return m;
        }

        /// <summary>
        /// Summary for messages and the log: snapshot names with quantities above 1, then money; an
        /// empty side gives a dash.
        /// </summary>
        static string Qm(Side s)
        {
            var parts = s.Items.Select(it => it.Snap.GetName() + (it.Qty > 1 ? " ×" + it.Qty : "")).ToList();
            if (s.Money > 0) parts.Add(SyriLor.Format(s.Money));
            return parts.Count == 0 ? "—" : string.Join(", ", parts);
        }
    }
}
