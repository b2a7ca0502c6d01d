/*
 * Finds the in-game coins, totals them and moves them between player inventories, using item
 * attributes and greedy arithmetic over the denomination list. Init must run first: it fills
 * Denoms, largest value first, and every method that hands out coins walks that list in order.
 * CoinSlots sets the order in which coins are searched; Count, Holdings, TryPay, Break, Combine
 * and Swap all read from those slots. Removal always happens through ItemSlot.TakeOut plus
 * MarkDirty, and change goes back through TryGiveItemstack, with a dropped item entity at the
 * player for whatever does not fit. PlayerSpot instead walks every own inventory and the contents
 * of bags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace EvroRex
{
    /// <summary>
    /// Schillings and money counting. All money lives in "evrorex" items with an
    /// item attribute "lhvalue" (for the shilling the value is 1).
    /// </summary>
    public static class SyriLor
    {
        /// <summary>Money denominations, from largest to smallest.</summary>
        public static List<(Item item, long value)> Denoms = new();

        /// <summary>
        /// Rebuilds Denoms from every loaded item, so it must run after items are registered and
        /// before any payment, change or swap call.
        /// </summary>
        public static void Init(ICoreAPI api)
        {
            // Keeps only evrorex items whose lhvalue parses to a positive number, then sorts them
            // descending. GiveBelow, ToStacks and SwapResult rely on this order for their greedy
            // largest-coin-first split.
            Denoms = api.World.Items
                .Where(i => i?.Code != null && i.Code.Domain == "evrorex" && (i.Attributes?["lhvalue"].Exists ?? false))
                .Select(i => (i, value: (long)i.Attributes!["lhvalue"].AsInt(0)))
                .Where(d => d.value > 0)
                .OrderByDescending(d => d.value)
                .ToList();
        }

        /// <summary>Value of one stack in this exact stack (stackSize * lhvalue).
        /// Returns 0 for any other item, even one that has an lhvalue attribute.</summary>
        public static long ValueOf(ItemStack? stack)
        {
            // The domain check makes an lhvalue attribute on a foreign item count as zero. A null
            // stack or a null collectible also gives zero here.
            if (stack?.Collectible?.Code?.Domain != "evrorex") return 0;
            // A stack of 12 coins with lhvalue 100 yields 1200. The product is taken in long so
            // large stacks do not overflow int.
            return (long)(stack.Collectible.Attributes?["lhvalue"].AsInt(0) ?? 0) * stack.StackSize;
        }

        /// <summary>Coin slots in the backpack bags (currency slots first), then in the hotbar</summary>
        public static IEnumerable<ItemSlot> CoinSlots(IPlayer? player)
        {
            // Without an inventory manager the sequence is simply empty, so Count returns 0 and
            // TryPay fails for any positive amount.
            if (player?.InventoryManager == null) yield break;
            var backpack = player.InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName);
            var hotbar = player.InventoryManager.GetOwnInventory(GlobalConstants.hotBarInvClassName);
            var order = new List<ItemSlot>();
            if (backpack != null)
                foreach (var slot in backpack)
                    if (slot is ItemSlotBagContent && ValueOf(slot.Itemstack) > 0) order.Add(slot);
            // The sort key is 0 for slots flagged as Currency storage and 1 for the rest. OrderBy
            // is stable, so currency bag slots come first and keep their backpack order.
            foreach (var slot in order.OrderBy(s => (s.StorageType & EnumItemStorageFlags.Currency) == 0 ? 1 : 0)) yield return slot;
            // Hotbar coins always come after all bag coins, so payments and swaps touch them last.
            if (hotbar != null) foreach (var slot in hotbar) if (ValueOf(slot.Itemstack) > 0) yield return slot;
        }

        /// <summary>Total of the money in the coin slots</summary>
        public static long Count(IPlayer? player)
            => CoinSlots(player).Sum(s => ValueOf(s.Itemstack));

        /// <summary>
        /// Total money in the stack and in every stack stored inside it, bags
        /// inside bags up to 3 levels deep.
        /// </summary>
        public static long DeepValue(IWorldAccessor? world, ItemStack? stack, int depth = 0)
        {
            // A null stack is worth nothing and stops the recursion.
            if (stack == null) return 0;
            if (stack.Collectible == null && world != null)
            {
                // A stack read from attributes may lack its collectible. If resolving it throws,
                // the whole stack and its contents count as zero instead of aborting the total.
                try { stack.ResolveBlockOrItem(world); }
                catch (Exception) { return 0; }
            }
            long sum = ValueOf(stack);
            // Depth starts at 0, so the stack plus up to three nested levels are summed before
            // recursion stops.
            if (depth >= 3) return sum;
            var slots = stack.Attributes?.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");
            // Nested contents are read from the stack's "backpack" then "slots" tree attributes.
            // Only entries holding an actual item stack add to the sum.
            if (slots != null) foreach (var kv in slots) if (kv.Value is ItemstackAttribute isa && isa.value != null) sum += DeepValue(world, isa.value, depth + 1);
            return sum;
        }

        /// <summary>Total of all money in the player's own inventories, including bags</summary>
        public static long CountAll(IPlayer? player) => PlayerSpot(player).S;

        /// <summary>
        /// Full list of money of THIS player: every own inventory (backpack, hotbar,
        /// character slots) and the bags in it, with their contents.
        /// </summary>
        public static MoneySpot PlayerSpot(IPlayer? player)
        {
            // A collects every stack found below and produces the result at the end.
            var A = new MoneyAcc();
            var man = player?.InventoryManager;
            var world = player?.Entity?.World;
            if (man?.Inventories != null)
            {
                var backpack = man.GetOwnInventory(GlobalConstants.backpackInvClassName);
                foreach (var inv in man.Inventories.Values)
                {
                    // The creative inventory is skipped so its items never count as money.
                    if (inv == null || inv.ClassName == GlobalConstants.creativeInvClassName) continue;
                    // Only inventories whose ID is the class name joined to this player's UID are
                    // read, which excludes inventories the player merely has open. The
                    // null-forgiving operator is sound here because man is non-null only when
                    // player is.
                    if (inv.InventoryID != inv.ClassName + "-" + player!.PlayerUID) continue;
                    bool isBag   = inv.ClassName == GlobalConstants.backpackInvClassName;
                    bool isChar  = inv.ClassName == GlobalConstants.characterInvClassName;
                    string box   = "@" + inv.ClassName;
                    foreach (var s in inv)
                    {
                        if (s?.Itemstack == null) continue;
                        // Character slots and the backpack's own bag slots are passed to A.Coin.
                        // Hotbar stacks and bag contents go to A.Deep, which also receives the
                        // world.
                        if (isChar) A.Coin(s.Itemstack, box);
                        else if (isBag && s is not ItemSlotBagContent) A.Coin(s.Itemstack, box);
                        else
                        {
                            string bag = box;
                            if (s is ItemSlotBagContent bc)
                            {
                                // BagIndex points at the backpack slot holding the bag. An
                                // out-of-range index or a missing backpack leaves owner null, so
                                // the label falls back to the inventory label.
                                var owner = (bc.BagIndex >= 0 && backpack != null && bc.BagIndex < backpack.Count) ? backpack[bc.BagIndex]?.Itemstack : null;
                                bag = owner?.Collectible?.Code?.ToString() ?? box;
                            }
                            A.Deep(world, s.Itemstack, bag);
                        }
                    }
                }
            }
            var spot = A.Spot("player", player?.PlayerName ?? "", player?.PlayerUID ?? "");
            var pos = player?.Entity?.Pos;
            // The position is floored to whole block coordinates; a player without an entity keeps
            // the default coordinates.
            if (pos != null) { spot.X = (int)Math.Floor(pos.X); spot.Y = (int)Math.Floor(pos.Y); spot.Z = (int)Math.Floor(pos.Z); }
            return spot;
        }

        /// <summary>
        /// Take money from the player's coin slots, smallest denominations first.
        /// Whatever was paid over the amount goes back as change. Returns true if paid in full.
        /// </summary>
        public static bool TryPay(IServerPlayer player, long amount, out long paid)
        {
            paid = 0;
            // Zero or negative amounts succeed immediately without touching the inventory, and
            // paid stays 0.
            if (amount <= 0) return true;
            var slots = CoinSlots(player).ToList();
            // This early check avoids any partial removal when the player cannot cover the amount.
            if (slots.Sum(s => ValueOf(s.Itemstack)) < amount) return false;
            var take = new List<(ItemSlot slot, int n)>();
            long got = 0;
            foreach (var s in slots.OrderBy(s => (long)s.Itemstack!.Collectible.Attributes!["lhvalue"].AsInt(0)))
            {
                if (got >= amount) break;
                long one = (long)s.Itemstack!.Collectible.Attributes!["lhvalue"].AsInt(0);
                // Ceiling division takes just enough coins of this value to reach the amount,
                // possibly overshooting. Example: amount 7, three coins of 1 and two of 5. The 1s
                // give n = min(3, 7) = 3, so got = 3. The 5s give n = min(2, (4 + 4) / 5) = 1, so
                // got = 8.
                int n = (int)Math.Min(s.StackSize, (amount - got + one - 1) / one);
                if (n <= 0) continue;
                take.Add((s, n));
                got += (long)n * one;
            }
            if (got < amount) return false;
            for (int i = 0; i < take.Count; i++)
            {
                long one = (long)take[i].slot.Itemstack!.Collectible.Attributes!["lhvalue"].AsInt(0);
                // The second pass returns coins that the overshoot alone would cover, smallest
                // first. Continuing the example: r = min(3, (8 - 7) / 1) = 1, so only two 1-coins
                // are taken and got becomes 7, leaving no change.
                int r = (int)Math.Min(take[i].n, (got - amount) / one);
                if (r > 0) { take[i] = (take[i].slot, take[i].n - r); got -= (long)r * one; }
            }
            foreach (var (slot, n) in take)
            {
                if (n <= 0) continue;
                slot.TakeOut(n);
                slot.MarkDirty();
            }
            paid = got;
            // Any remaining overshoot is handed back through Give in the largest denominations;
            // paid reports the gross coins removed.
            Give(player, got - amount);
            return true;
        }

        // ---- API for exchange and the on-screen display (by code, not links) ----
        private static bool Same(ItemStack? st, Item? item)
            => st?.Collectible?.Code != null && item?.Code != null && st.Collectible.Code.Equals(item.Code);
        /// <summary>
        /// Unlike ValueOf, Unit does not check the domain and ignores stack size. It returns the
        /// lhvalue of one item, or 0.
        /// </summary>
        private static long Unit(ItemStack? st) => st?.Collectible?.Attributes?["lhvalue"].AsInt(0) ?? 0;

        /// <summary>
        /// How much the player holds: the count of exactly this denomination and
        /// the value of all lower denominations as one total.
        /// </summary>
        public static (int exact, long lower) Holdings(IPlayer? player, Item? item)
        {
            // An item without lhvalue gives one = 0, so no coin is lower and lower stays 0.
            long one = item?.Attributes?["lhvalue"].AsInt(0) ?? 0;
            int exact = 0; long lower = 0;
            foreach (var s in CoinSlots(player))
            {
                if (Same(s.Itemstack, item)) exact += s.StackSize;
                else if (Unit(s.Itemstack) < one) lower += ValueOf(s.Itemstack);
            }
            return (exact, lower);
        }

        /// <summary>
        /// Break qty coins of a denomination into lower denominations of the same total value.
        /// </summary>
        public static bool Break(IServerPlayer player, Item? from, int qty)
        {
            long one = from?.Attributes?["lhvalue"].AsInt(0) ?? 0;
            // Shillings, or anything with lhvalue of 1 or less, cannot be broken. Ownership is
            // checked before removing any coin.
            if (one <= 1 || qty <= 0 || Holdings(player, from).exact < qty) return false;
            int left = qty;
            foreach (var s in CoinSlots(player).ToList())
            {
                if (left <= 0) break;
                if (!Same(s.Itemstack, from)) continue;
                int t = Math.Min(left, s.StackSize);
                s.TakeOut(t); s.MarkDirty(); left -= t;
            }
            // The full value is reissued below the broken denomination. For example, with
            // denominations 100 and 10, breaking 2 coins of 100 gives 20 coins of 10.
            GiveBelow(player, one * qty, one);
            return true;
        }

        /// <summary>
        /// Combine qty coins of the target denomination from all lower denominations.
        /// Fails if qty is not positive or there is not enough lower money.
        /// </summary>
        public static bool Combine(IServerPlayer player, Item? to, int qty)
        {
            long one = to?.Attributes?["lhvalue"].AsInt(0) ?? 0;
            long need = one * qty;
            // The check sums every lower coin, so removal below cannot run short.
            if (one <= 0 || qty <= 0 || Holdings(player, to).lower < need) return false;
            long taken = 0;
            foreach (var s in CoinSlots(player).Where(s => Unit(s.Itemstack) < one).OrderBy(s => Unit(s.Itemstack)).ToList())
            {
                if (taken >= need) break;
                long u = Unit(s.Itemstack);
                // Lower coins are consumed smallest first with ceiling division. For need 100,
                // with five 1-coins and twenty 10-coins, this takes 5, then (95 + 9) / 10 = 10
                // tens, for taken = 105.
                int t = (int)Math.Min(s.StackSize, (need - taken + u - 1) / u);
                if (t <= 0) continue;
                s.TakeOut(t); s.MarkDirty(); taken += (long)t * u;
            }
            var give = new ItemStack(to!, qty);
            player.InventoryManager.TryGiveItemstack(give, true);
            if (give.StackSize > 0)
                player.Entity.World.SpawnItemEntity(give, player.Entity.Pos.XYZ);
            // The overshoot, 5 in that example, is returned in denominations below the target.
            GiveBelow(player, taken - need, one);
            return true;
        }

        /// <summary>
        /// How many coins of which denomination would be given back for the amount: the target first,
        /// the remainder in lower denominations. Empty if the amount is less than one target coin.
        /// </summary>
        public static List<(Item item, long qty)> SwapResult(long amount, Item target)
        {
            var res = new List<(Item, long)>();
            long one = target?.Attributes?["lhvalue"].AsInt(0) ?? 0;
            // An unknown target or an amount below one target coin returns an empty list, which
            // Swap treats as failure.
            if (one <= 0 || amount < one) return res;
            res.Add((target!, amount / one));
            // After the target coins only the remainder is split. For example, with denominations
            // 100, 10 and 1, an amount of 257 gives 2 of 100, then 5 of 10 and 7 of 1.
            amount %= one;
            foreach (var (item, value) in Denoms)
            {
                // Denominations at or above the target are skipped, so the remainder never
                // produces more target coins.
                if (value >= one || amount <= 0) continue;
                long n = amount / value;
                amount -= n * value;
                if (n > 0) res.Add((item, n));
            }
            return res;
        }

        /// <summary>
        /// Exchange fee: ceil(sum * feeBp / 10000), at least 1 shilling when both
        /// feeBp and sum are positive, otherwise 0.
        /// </summary>
        public static long ExchangeFee(long sum, int feeBp) =>
            feeBp > 0 && sum > 0 ? Math.Max(1, (sum * feeBp + 9999) / 10000) : 0;
        /// <summary>
        /// Swap without a fee.
        /// </summary>
        public static bool Swap(IServerPlayer player, Dictionary<string, int>? give, Item? target, out string why, out string log)
            => Swap(player, give, target, 0, out _, out why, out log);

        /// <summary>
        /// Swap the given coins for the target denomination. With <paramref name="feeBp"/> &gt; 0 the
        /// <paramref name="fee"/> (see ExchangeFee) is kept; the remainder below the target
        /// is paid in lower denominations.
        /// </summary>
        public static bool Swap(IServerPlayer player, Dictionary<string, int>? give, Item? target, int feeBp, out long fee, out string why, out string log)
        {
            why = "evrorex:exch-nocoins"; log = ""; fee = 0;
            // why carries a language key for the player, and log carries diagnostic text. More
            // than 32 entries in the give dictionary is rejected outright.
            if (give == null || target?.Code == null || give.Count > 32) { why = "evrorex:exch-pick"; log = "нет цели или пустой список"; return false; }
            // The target must be a known denomination, not just any item with a code.
            var tgt = Denoms.Find(d => d.item.Code.Equals(target.Code));
            if (tgt.item == null) { why = "evrorex:exch-pick"; log = "цель " + target.Code + " — не монета (номиналов " + Denoms.Count + ")"; return false; }
            long sum = 0;
            var pays = new List<(Item item, int qty)>();
            foreach (var kv in give)
            {
                if (kv.Value <= 0) continue;
                // Dictionary keys are matched against the full item code string of each
                // denomination.
                var d = Denoms.Find(x => x.item.Code.ToString() == kv.Key);
                if (d.item == null) { log = "неизвестная монета " + kv.Key; return false; }
                int have = Holdings(player, d.item).exact;
                // Each entry is capped at 100000 coins and must be covered by coins of exactly
                // that denomination. All entries are validated before anything is removed.
                if (kv.Value > 100000 || have < kv.Value) { log = kv.Key + " ×" + kv.Value + " — у игрока " + have + " (ячеек с монетами " + CoinSlots(player).Count() + ")"; return false; }
                sum += d.value * kv.Value;
                pays.Add((d.item, kv.Value));
            }
            fee = ExchangeFee(sum, feeBp);
            // The fee is never paid out: only sum - fee is converted. If the fee eats the whole
            // sum, the result is empty.
            var res = sum > fee ? SwapResult(sum - fee, tgt.item) : new List<(Item, long)>();
            // On failure fee is reset to 0, so callers never report a fee for a swap that did not
            // happen.
            if (res.Count == 0) { why = fee > 0 ? "evrorex:exch-low-fee" : "evrorex:exch-low0"; log = "сумма " + sum + " шил. (пошлина " + fee + ") меньше монеты " + tgt.value; fee = 0; return false; }
            foreach (var (item, need) in pays)
            {
                int left = need;
                foreach (var s in CoinSlots(player).ToList())
                {
                    if (left <= 0) break;
                    if (!Same(s.Itemstack, item)) continue;
                    int t = Math.Min(left, s.StackSize);
                    s.TakeOut(t); s.MarkDirty(); left -= t;
                }
            }
            foreach (var (item, n) in res)
            {
                long left = n;
                while (left > 0)
                {
                    // Coins are issued in stacks of at most MaxStackSize. The Math.Max guard keeps
                    // a zero stack size from looping forever.
                    int q = (int)Math.Min(left, Math.Max(1, item.MaxStackSize));
                    var st = new ItemStack(item, q);
                    player.InventoryManager.TryGiveItemstack(st, true);
                    if (st.StackSize > 0)
                        player.Entity.World.SpawnItemEntity(st, player.Entity.Pos.XYZ);
                    left -= q;
                }
            }
            return true;
        }

        /// <summary>Give the amount in coins of denominations less than <paramref name="limit"/>.</summary>
        private static void GiveBelow(IServerPlayer player, long amount, long limit)
        {
            foreach (var (item, value) in Denoms)
            {
                // The limit keeps change strictly below the denomination being broken or combined.
                // Any remainder smaller than the smallest denomination produces no coins.
                if (value >= limit || amount <= 0) continue;
                long n = amount / value;
                amount -= n * value;
                while (n > 0)
                {
                    int q = (int)Math.Min(n, Math.Max(1, item.MaxStackSize));
                    var st = new ItemStack(item, q);
                    player.InventoryManager.TryGiveItemstack(st, true);
                    if (st.StackSize > 0)
                        player.Entity.World.SpawnItemEntity(st, player.Entity.Pos.XYZ);
                    n -= q;
                }
            }
        }

        /// <summary>Hand out the amount as coins, largest denominations first</summary>
        public static void Give(IServerPlayer player, long amount)
        {
            // Change is always created as item stacks. If it does not fit into backpack/hotbar,
            // drop it at the player instead of silently losing payment money.
            foreach (var stack in ToStacks(amount))
            {
                // TryGiveItemstack lowers StackSize by what it placed, so a positive size
                // afterwards is the part that is dropped.
                player.InventoryManager.TryGiveItemstack(stack, true);
                if (stack.StackSize > 0)
                    player.Entity.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
            }
        }

        /// <summary>Break up the amount into coin stacks (for change/income).</summary>
        public static List<ItemStack> ToStacks(long amount)
        {
            var list = new List<ItemStack>();
            foreach (var (item, value) in Denoms)
            {
                // Greedy split from the largest denomination. Every value is positive, because
                // Init filters out the rest, so the division is defined.
                long n = amount / value;
                amount -= n * value;
                while (n > 0)
                {
                    int q = (int)Math.Min(n, Math.Max(1, item.MaxStackSize));
                    list.Add(new ItemStack(item, q));
                    n -= q;
                }
            }
            return list;
        }
        /// <summary>
        /// Uses fixed display steps of 10000, 100 and 1, not Denoms. For example, 12345 becomes 1
        /// ducat, 23 thaler and 45 shilling, each with its localized short label.
        /// </summary>
        public static string Format(long amount)
        {
            if (amount == 0) return "0 " + Lang.Get("evrorex:money-shilling-short");
            var parts = new List<string>();
            foreach (var (value, key) in new[] { ((long)10000, "ducat"), ((long)100, "thaler"), ((long)1, "shilling") })
            {
                long n = amount / value;
                amount -= n * value;
                // Only positive counts are listed, so a zero step such as 10005 gives "1 ducat 5
                // shilling" with no thaler part.
                if (n > 0) parts.Add(n + " " + Lang.Get("evrorex:money-" + key + "-short"));
            }
            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// One place with money: total S, coin counts C and optional parts In.
    /// </summary>
    public class MoneyPart { public long S; public string W = ""; public Dictionary<string, int> C = new(); }
    /// <summary>
    /// PlayerSpot sets X, Y and Z to the floored block position of the player, and CountAll reads S
    /// as the player's total.
    /// </summary>
    public class MoneySpot
    {
        public int X, Y, Z, D;
        public string K = "", Code = "", Name = "", Id = "";
        public long S;
        public bool Off;
        public Dictionary<string, int> C = new();
        public List<MoneyPart>? In;
    }
}
