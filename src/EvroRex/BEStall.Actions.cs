/*
 * Runs the server side of a stall's trading actions: selling a player's goods into the owner's buy
 * orders, replacing the order list from a client packet, writing off crown stock, handing out
 * goods collected by an order, auto-filling shelves, taking a shelf item back, selling single food
 * servings and totalling liquid stock. Each action checks the player and index, moves item stacks
 * between player inventories, shelves, stock and order receive lists, and settles coins through
 * SyriLor. Sales are also logged, announced and reported to MarketBoard. Every action that changes
 * state ends with MarkDirty(true) so clients resync. Crown stalls route order stock and prices
 * through CrownBuy, and their sales never touch Cash or the shelves.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace EvroRex;

public partial class BEStall : BlockEntity
{
    protected void SellToOrder(IServerPlayer? sp, int idx, int qty)
    {
        // The unsigned cast rejects a negative idx and one past the end in a single comparison;
        // for example, -1 becomes 4294967295.
        if (sp == null || (uint)idx >= (uint)Orders.Count) return;
        if (IsOwnerHere(sp))   // своих же покупок не принимают
        {
            return;
        }
        if (Closed(sp, false)) return;   // закрыта — закупка заморожена наравне с продажей
        var o = Orders[idx];
        int today = GameDay();
        // Crown orders are brought up to today before any limit is read, so Stock, Halted and
        // Price below already include the catch-up.
        if (Crown) { CrownBuy.Migrate(o); CrownBuy.CatchUp(o, today); }
        bool decaying = Crown && CrownBuy.Active(o);
        if (decaying)
        {
            // The long addition keeps Stock + LotN from overflowing int. A lot that would push
            // stock past Max is refused whole. A halted order still below Max gets the resume
            // message, and any other case gets the max message.
            if (o.Halted || (long)o.Stock + o.LotN > o.Max)
            {
                Err(sp, o.Halted && o.Stock < o.Max ? "evrorex:order-crown-resume" : "evrorex:order-crown-max"); return;
            }
        }
        if (o.Want <= 0 || o.Price <= 0) { Err(sp, "evrorex:order-closed"); return; }
        // Сколько владелец вообще может заплатить
        int afford = OrderAfford(o);
        if (afford <= 0) { Err(sp, "evrorex:order-nocash"); return; }
        int left = o.DayLeft(today);
        // Дневной остаток должен вместить хотя бы одну партию целиком.
        if (left < o.LotN) { Err(sp, "evrorex:order-day-limit", o.DayMax); return; }
        // Сколько можно принять: корона — до потолка запаса, иначе — сколько заказано.
        int reach = decaying ? Math.Max(0, o.Max - o.Stock) : Crown ? qty : o.Want;
        // The accepted count is the smallest of every limit. With qty 64, left 40, reach 100,
        // afford 30 and 50 matching items held, n is 30.
        int n = Math.Min(Math.Min(Math.Min(qty, left), reach), Math.Min(afford, CountHas(sp, o)));
        if (!Crown && n > 0)
        {
            // Сколько ещё влезет на полку купленного.
            ItemStack? probe = null;
            // The first matching stack serves as the sample for BoughtRoom. If nothing matches,
            // probe stays null.
            foreach (var sSlot in SellSlots(sp)) if (Matches(o, sSlot.Itemstack)) { probe = sSlot.Itemstack; break; }
            int room = BoughtRoom(probe);
            if (room <= 0) { Err(sp, "evrorex:order-shelf-full"); return; }
            n = Math.Min(n, room);
        }
        int lot = o.LotN;
        // A decaying crown order rounds n down to the whole lots that PayableLots allows. A normal
        // order just drops the partial lot, so n 30 with lot 8 becomes 24.
        if (decaying) { if (n >= lot) { n = CrownBuy.PayableLots(o, n / lot, out _) * lot; } }
        else
        {
            // A positive count below one lot is reported instead of being rounded quietly to zero.
            if (n > 0 && n < lot) { Err(sp, "evrorex:order-lot-short", lot); return; }
            n = n / lot * lot;
        }
        if (n > 0 && n < lot) { Err(sp, "evrorex:order-lot-short", lot); return; }
        // Nothing can be taken. If the order refuses worn goods and the player holds the same
        // code, the worn rule is named as the reason.
        if (n <= 0)
        {
            // Подходящий товар есть, но закупка не берёт потёртое — так и сказать.
            bool blocked = false;
            if (!o.Worn) foreach (var ws in SellSlots(sp)) if (SameCode(o, ws.Itemstack)) { blocked = true; break; }
            Err(sp, blocked ? "evrorex:order-worn" : "evrorex:order-nothing"); return;
        }
        int give = n;
        foreach (var slot in SellSlots(sp))
        {
            if (give <= 0) break;
            if (!Matches(o, slot.Itemstack)) continue;
            // TakeOut may return fewer items than asked, so give is reduced by the amount actually
            // taken.
            var taken = slot.TakeOut(Math.Min(give, slot.StackSize));
            slot.MarkDirty();
            give -= taken.StackSize;
            // Купленное — на полку лавки; что не влезло — в Recv к такому же товару.
            if (!Crown) { var rest = PutBought(taken); if (rest != null) { var hit = o.Recv.Find(r => r.Equals(Api.World, rest, GlobalConstants.IgnoredStackAttributes) && r.StackSize + rest.StackSize <= r.Collectible.MaxStackSize); if (hit != null) hit.StackSize += rest.StackSize; else o.Recv.Add(rest); } }
        }
        // If the slots held fewer items than counted, n shrinks to what was really taken, and
        // payment uses that number.
        n -= give;
        // Normal orders pay per whole lot: n 24, LotN 8 and Price 5 give 15. Crown orders pay
        // whatever CrownBuy.Commit returns.
        long sum = decaying ? CrownBuy.Commit(o, n) : (long)(n / o.LotN) * o.Price;
        var ch = CharterOf;
        long tax = BuyTax(sum);
        // The owner pays the sum plus tax out of Cash, the tax is credited to the charter, and
        // Want drops by n.
        if (!Crown) { Cash -= sum + tax; AddTax(ch, tax); o.Want -= n; }
        o.Got += n;
        // The first sale on a new day resets DayGot before adding n.
        if (o.DayMax > 0) { if (o.Day != today) { o.Day = today; o.DayGot = 0; } o.DayGot += n; }
        SyriLor.Give(sp, sum);
        var what = o.Recv.Count > 0 ? o.Recv[0].GetName() : o.Code;
        // The new entry goes to index 0 because NotifySale reads Log[0] straight afterwards.
        Log.Insert(0, new() { Who = sp.PlayerName, What = "⇄ " + what, Qty = n, Sum = sum,
            Day = (int)Api.World.Calendar.TotalDays + 1, Code = o.Code ?? "",
            Base = MarketBoard.BaseName(Api.World, o.Code) });
        NotifySale(Log[0], sp);
        MarketBoard.Sale(this, o.Code!, what, n, sum, true, sp.PlayerUID);
        SaleLogged(); Sound("game:sounds/player/coin*", sp);
        sp.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(sp.LanguageCode, "evrorex:order-sold", n, what, SyriLor.Format(sum)), EnumChatType.Notification);
        // The owner is messaged only while connected and playing.
        var ow = Api.World.PlayerByUid(OwnerUid) as IServerPlayer;
        if (ow != null && ow.ConnectionState == EnumClientState.Playing)
            ow.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(ow.LanguageCode, "evrorex:order-bought", sp.PlayerName, n, what, SyriLor.Format(sum), Pos.X, Pos.Y, Pos.Z), EnumChatType.Notification);
        MarkDirty(true);
    }

    void SetOrders(IServerPlayer? sp, StallOrdersPacket? pk)
    {
        var np = new List<BuyOrder>();
        var seen = new HashSet<string>();
        var used = new HashSet<BuyOrder>();   // что уже присвоено — у одного товара могут быть две записи
        // A null packet acts as an empty list, which drops every order and hands out its Recv
        // goods.
        var shown = pk?.Orders ?? new();
        foreach (var o in shown)
        {
            // Entries beyond MaxOrders are ignored.
            if (np.Count >= MaxOrders) break;
            if (string.IsNullOrEmpty(o?.Code)) continue;   // пустой код пропускаем
            AssetLocation loc;
            // A code string that makes AssetLocation throw is skipped.
            try { loc = new AssetLocation(o.Code!); }
            catch (Exception) { continue; }
            CollectibleObject? def = o.Block ? Api.World.GetBlock(loc) : Api.World.GetItem(loc);
            if (def is not { Id: not 0 }) continue;   // неизвестный код отбрасываем: он не пройдёт при продаже
            // Монеты не закупают.
            if (def.Code.Domain == "evrorex" && SyriLor.ValueOf(new ItemStack(def)) > 0) continue;
            var code = def.Code + "";
            // Duplicates are detected by the resolved code, so two entries that resolve to the
            // same item keep only the first.
            if (!seen.Add(code)) continue;         // одна запись на код: дубликат схлопываем
            // The used set lets each old order pass its progress to at most one new entry.
            var prev = Orders.Find(x => x.Code == code && !used.Contains(x));
            // Values are clamped: Price 0..MaxPrice, Want 0..MaxLimit, Lot 1..10000, DayMax
            // 0..1000000. A Lot of 0 becomes 1.
            var no = new BuyOrder { Code = code, Block = def is Block,
                Price = Math.Clamp(o.Price, 0, MaxPrice), Want = Math.Clamp(o.Want, 0, MaxLimit),
                Worn = o.Worn, Lot = Math.Clamp(o.Lot, 1, 10000),
                DayMax = Math.Clamp(o.DayMax, 0, 1000000) };
            if (prev != null)
            {
                used.Add(prev);
                // The Recv list is the same object and is not copied. The cleanup loop below
                // relies on ReferenceEquals to avoid handing these goods out.
                no.Got = prev.Got; no.Recv = prev.Recv; no.DayGot = prev.DayGot; no.Day = prev.Day;
                if (Crown)
                {
                    // Crown orders keep their previous stock, decay state, Price and Base,
                    // overriding the price sent in the packet.
                    no.Stock = prev.Stock; no.Halted = prev.Halted; no.DecayDay = prev.DecayDay;
                    no.PriceDay = prev.PriceDay; no.Price = prev.Price; no.Base = prev.Base;
                }
            }
            if (Crown)
            {
                bool wasActive = prev != null && CrownBuy.Active(prev);
                string? err = CrownBuy.TryApply(no, o, GameDay(), prev == null, wasActive);
                // One rejected crown entry aborts the whole update and leaves Orders unchanged.
                // MarkDirty still resyncs the client view.
                if (err != null) { Err(sp, err); MarkDirty(true); return; }
            }
            np.Add(no);
        }
        // Закупка исчезла со списка — полученный по ней товар отдаём игроку у лавки.
        foreach (var old in Orders)
        {
            // An old order whose Recv moved to a new entry is skipped. Every other dropped order
            // gives its collected goods to the player at the stall and is emptied.
            if (used.Contains(old) || np.Exists(x => ReferenceEquals(x.Recv, old.Recv))) continue;
            foreach (var st in old.Recv) Give(sp!, st, Pos.ToVec3d().Add(0.5, 1, 0.5));
            old.Recv.Clear();
        }
        // Orders is replaced only after every entry has been accepted.
        Orders = np; MarkDirty(true);
    }

    void CrownCut(IServerPlayer? sp, CrownStockPacket? pk)
    {
        if (sp == null || pk == null || pk.Qty <= 0) return;
        // OrderAt matches both index and code. A negative result means the list changed after the
        // client saw it.
        int at = PlayerPrices.OrderAt(this, pk.Index, pk.Code);
        if (at < 0) { Err(sp, "evrorex:quote-moved"); return; }
        // The request is capped at 1000000. ApplyCut returns the amount actually written off, and
        // the shorter message is used when that is less than requested.
        var o = Orders[at]; int cut = Math.Min(pk.Qty, 1000000); int got = CrownBuy.ApplyCut(o, cut, GameDay());
        MarkDirty(true);
        sp.SendMessage(GlobalConstants.GeneralChatGroup,
            got < cut ? Lang.GetL(sp.LanguageCode, "evrorex:crown-stock-cut-short", cut, got, o.Stock) : Lang.GetL(sp.LanguageCode, "evrorex:crown-stock-cut", got, o.Stock),
            EnumChatType.Notification);
        Api.Logger.Notification("[evrorex] лавка {0}: остаток {1} списан на {2} ({3})", Pos, o.Code, got, sp.PlayerName);
    }

    void TakeOrder(IServerPlayer? sp, int idx)
    {
        if ((uint)idx >= (uint)Orders.Count) return;
        var o = Orders[idx];
        // All goods received by the order go to the player, after which Recv is emptied and Got
        // reset to zero.
        foreach (var st in o.Recv) Give(sp!, st, Pos.ToVec3d().Add(0.5, 1, 0.5));
        o.Recv.Clear();
        o.Got = 0;
        Sound("game:sounds/player/build", sp); MarkDirty(true);
    }

    /// <summary>К какой группе ячеек относится слот.</summary>
    public virtual int CellOf(int at) => 0;

    /// <summary>Подпись ячейки в окне настройки. Пустая, если группа одна.</summary>
    public virtual (string num, string title) CellTitle(int cell) => ("", Lang.Get("evrorex:stall-title-" + Kind));

    /// <summary>
    /// Fills empty shelves in three passes: from stock, then from pockets, then tops up stock for
    /// items already shown. A cell of -999 skips the group filter, so every shelf is filled.
    /// </summary>
    void AutoFill(IServerPlayer? sp, int cell)
    {
        var inv = sp!.InventoryManager;
        // Only the hotbar and backpack are searched.
        var own = new[] { inv.GetOwnInventory("hotbar"), inv.GetOwnInventory("backpack") };
        int n = 0;
        // 1) из бочки — сначала: игрок туда уже положил
        for (int i = 0; i < Goods.Length; i++)
        {
            if (Goods[i] != null) continue;
            if (cell != -999 && CellOf(i) != cell) continue;                // не та группа
            // Only the first min(StockShown, stock.Count) stock slots are used. An item already on
            // any shelf is skipped, so one item never fills two shelves. The whole stock slot
            // moves onto the shelf.
            for (int j = 0; j < Math.Min(StockShown, stock.Count) && Goods[i] == null; j++)
            {
                var s = stock[j];
                if (s.Empty || !AcceptsAt(i, s.Itemstack)) continue;
                bool dup = false;
                foreach (var g in Goods) if (Same(Api.World, g, s.Itemstack)) { dup = true; break; }
                if (dup) continue;
                Goods[i] = s.TakeOut(s.StackSize);
                // A freshly filled shelf gets a lot of at least 1.
                s.MarkDirty(); if (Lot[i] < 1) Lot[i] = 1;
                n++;
            }
        }
        // 2) остаток — из карманов
        for (int i = 0; i < Goods.Length; i++)
        {
            if (Goods[i] != null) continue;
            if (cell != -999 && CellOf(i) != cell) continue;
            foreach (var inv2 in own) if (inv2 != null && Goods[i] == null)
                for (int j = 0; j < inv2.Count && Goods[i] == null; j++)
                {
                    var s = inv2[j];
                    if (s == null || s.Empty) continue;
                    // The first four backpack slots are skipped.
                    if (inv2.ClassName == "backpack" && j < 4) continue;   // слоты сумок — не товар
                    var st = s.Itemstack;
                    if (st.Collectible?.Code?.Domain == "evrorex" && SyriLor.ValueOf(st) > 0) continue;   // монетку не выставляют на прилавок: это деньги, их нельзя ни купить, ни продать
                    if (!AcceptsAt(i, st)) continue;   // только во «свою» ячейку
                    // Не больше, чем вмещает полка.
                    Goods[i] = s.TakeOut(Math.Min(st.StackSize, StallGoods.Capacity(st)));
                    if (Lot[i] < 1) Lot[i] = 1;
                    s.MarkDirty();
                    n++;
                }
        }
        // 3) пополнить уже выставленное из карманов
        foreach (var inv2 in own) if (inv2 != null)
            for (int j = 0; j < inv2.Count; j++)
            {
                var s = inv2[j];
                if (s == null || s.Empty) continue;
                if (inv2.ClassName == "backpack" && j < 4) continue;   // слоты сумок — не товар
                bool any = false;
                for (int i = 0; i < Goods.Length; i++)
                    if (cell == -999 || CellOf(i) == cell) { if (Same(Api.World, Goods[i], s.Itemstack)) { any = true; break; } }
                if (!any) continue;
                // PutToStock сам знает свой предел.
                int was = s.StackSize;
                // PutToStock gets a clone, so the pocket is untouched until the taken count is
                // known. If 40 go in and 10 come back, 30 are removed from the pocket.
                var left = PutToStock(s.Itemstack.Clone());
                int took = was - (left?.StackSize ?? 0);
                if (took > 0) { s.TakeOut(took); s.MarkDirty(); n++; }
            }
        // n counts moves from all three passes, and zero moves produces the error.
        if (n > 0) { Sound("game:sounds/player/build", sp); MarkDirty(true); }
        else Err(sp, "evrorex:stall-autofill-none");
    }

    /// <summary>Заголовок группы слотов — имя лавки пишется один раз, а не под каждой строкой.</summary>
    public virtual string GroupLabel(int at) => Lang.Get("evrorex:stall-group-all");

    /// <summary>Lang key of the names strip over a module's section: what it takes, in short.</summary>
    public static string NamesKey(string module) => StallGoods.HintKey(module) + "-names";

    /// <summary>Lang key of the hint under a module's section; the same key an empty place's tip uses.</summary>
    public static string HintsKey(string module) => StallGoods.HintKey(module);

    /// <summary>Места под посуду с порциями — из атрибута блока <c>stallHeadPlaces</c>.</summary>
    public virtual bool IsHeadPlace(int at)
    {
        int[]? hp;
        // A missing or unreadable attribute means no head places.
        try { hp = Block?.Attributes?["stallHeadPlaces"]?.AsArray<int>(null); } catch (Exception) { hp = null; }
        return hp != null && Array.IndexOf(hp, at) >= 0;
    }

    /// <summary>Отдаёт стопку игроку пачками по <c>MaxStackSize</c>; что не влезло — падает на землю.</summary>
    protected void Give(IPlayer p, ItemStack st, Vec3d at)
    {
        // The Max(1, …) keeps the loop from spinning on a zero MaxStackSize. A stack of 100 with a
        // max of 64 is offered as 64 and then 36, and whatever is not accepted is dropped at `at`.
        int maxStack = Math.Max(1, st.Collectible.MaxStackSize);
        while (st.StackSize > 0)
        {
            var pack = st.Clone();
            pack.StackSize = Math.Min(maxStack, st.StackSize);
            st.StackSize -= pack.StackSize;
            if (!p.InventoryManager.TryGiveItemstack(pack, true) || pack.StackSize > 0)
                if (pack.StackSize > 0) Api.World.SpawnItemEntity(pack, at);
        }
    }

    /// <summary>Бросает стопку на землю пачками по <c>MaxStackSize</c>.</summary>
    protected void SpawnSplit(ItemStack? st, Vec3d at)
    {
        // A stack with no collectible or no items spawns nothing.
        if (st?.Collectible == null || st.StackSize <= 0) return;
        int maxStack = Math.Max(1, st.Collectible.MaxStackSize);
        while (st.StackSize > 0)
        {
            var pack = st.Clone();
            pack.StackSize = Math.Min(maxStack, st.StackSize);
            st.StackSize -= pack.StackSize;
            Api.World.SpawnItemEntity(pack, at);
        }
    }

    void TakeBack(int at, IPlayer p)
    {
        // The shelf is emptied before Give runs, and its food memory is dropped with it.
        var st = Goods[at]; Goods[at] = null;
        lastFood.Remove(at);   // память о блюде этой ячейки больше не нужна
        Give(p, st, Pos.ToVec3d().Add(0.5, 1, 0.5));
        Sound("game:sounds/player/build", p); MarkDirty(true);
    }

    /// <summary>Пустая посуда под порцию: по атрибуту <c>mealContainer</c> или коду <c>bowl-*</c>.</summary>
    public static bool IsEmptyBowl(ItemStack? st)
    {
        var c = st?.Collectible;
        // A meal never counts as empty, even if it has mealContainer or a bowl- code.
        if (c == null || c is BlockMeal) return false;     // блюдо — не пустая посуда
        return c.Attributes?["mealContainer"]?.AsBool(false) == true
            || c.Code!.Path.StartsWith("bowl-");
    }

    void SellServing(IServerPlayer? sp, int at, ItemSlot hand)
    {
        if (sp == null || (uint)at >= (uint)Goods.Length) return;
        if (Closed(sp, true)) return;   // закрыта — не кормит
        RefillFood(at, null);
        var st = Goods[at];
        // A serving counts only when at least 0.99 of one is present.
        if (st?.Collectible is not BlockCookedContainerBase cont || cont.GetQuantityServings(Api.World, st) < 0.99f)
        {
            // Полной порции нет — так и сказать.
            Err(sp, "evrorex:stall-nofood"); return;
        }
        int price = Price[at];
        if (price <= 0) { Err(sp, "evrorex:stall-notforsale"); return; }
        // The discount is applied before payment, and `why` later goes into the log note.
        int pct = DiscountFor(sp, at, out var why); price = DiscPrice(price, pct);
        if (!SyriLor.TryPay(sp, price, out var paid)) { Err(sp, "evrorex:stall-nomoney", SyriLor.Format(price), SyriLor.Format(SyriLor.Count(sp))); return; }
        // Only one bowl is taken from the hand; the rest stays there.
        var once = new DummySlot(hand.TakeOut(1));
        hand.MarkDirty();
        // The copy of the empty bowl is returned if serving reports success but the portion is
        // incomplete.
        var wasInBowl = once.Itemstack?.Clone();
        float was = cont.GetQuantityServings(Api.World, st);
        var give = st.Clone();
        // The clone holds exactly one serving, so at most one can reach the bowl, and the shelf
        // stack is untouched until the sale succeeds.
        cont.SetQuantityServings(Api.World, give, 1);   // покупателю — ровно одна порция
        var dst = new DummySlot(give);
        bool served; try { served = cont.ServeIntoStack(once, dst, Api.World); }
        catch (Exception e) { Api.Logger.Warning("[evrorex] раздача {0}: {1}", Pos, e.Message); served = false; }
        // `after` is 1 minus the servings left in the clone. If the full serving moved, the clone
        // holds none and `after` is 1.
        float after = 0; if (served) { after = 1 - (dst.Itemstack?.Collectible is BlockCookedContainerBase c1 ? c1.GetQuantityServings(Api.World, dst.Itemstack) : 0); }
        // On failure the price is refunded and the bowl returned: the original if serving failed,
        // or the copy if it was incomplete.
        if (!served || after < 0.99f)   // порция не доехала — денег не берём
        {
            SyriLor.Give(sp, price);
            var back = served ? wasInBowl : once.Itemstack;
            if (back != null) Give(sp, back, sp.Entity.Pos.XYZ);
            Err(sp, served ? "evrorex:stall-bowl-full" : "evrorex:stall-nofood"); return;
        }
        // Crown shelves are never reduced by a serving.
        if (!Crown)
        {
        // Three servings with `after` 1 leave 2 on the shelf, and the stack loses its sealed
        // attribute.
        float left = was - after;   // сколько осталось в посуде лавки
        if (left > 0.01f) { cont.SetQuantityServings(Api.World, st, left); st.Attributes.RemoveAttribute("sealed"); Goods[at] = st; }
        else
        {
            // Порции кончились — на полку пустую посуду; не нашли её код — остаток как есть.
            var emptyCode = ((CollectibleObject)cont).Attributes?["emptiedBlockCode"].AsString();
            // When under 0.01 remains, the shelf gets the emptiedBlockCode block if that resolves,
            // or otherwise the stack set to zero servings.
            var empty = emptyCode != null ? Api.World.GetBlock(new AssetLocation(emptyCode)) : null;
            if (empty != null) Goods[at] = new ItemStack(empty);
            else { cont.SetQuantityServings(Api.World, st, 0); Goods[at] = st; }
        }
        RefillFood(at, st);
        }
        // The filled bowl goes to the buyer.
        if (once.Itemstack != null) Give(sp, once.Itemstack, sp.Entity.Pos.XYZ);
        string food = DiscNote(Earn(price, sp), pct, why);
        var spoke = st.GetName();
        // Servings are reported to MarketBoard under "portion:" plus the food's name.
        MarketBoard.Sale(this, "portion:" + spoke, spoke, 1, price, false, sp.PlayerUID);
        Log.Insert(0, new() { Who = sp.PlayerName, What = spoke, Qty = 1, Sum = price, Day = (int)Api.World.Calendar.TotalDays + 1, Note = food });
        NotifySale(Log[0], sp);
        SaleLogged(); Sound("game:sounds/player/coin*", sp);
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/player/eat"), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 8, 0.4f);
        sp.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(sp.LanguageCode, "evrorex:stall-served", spoke, SyriLor.Format(price)), EnumChatType.Notification);
        MarkDirty(true);
    }

    /// <summary>
    /// Sells liquid from a liquid place into the buyer's own vessel, at the place's price per
    /// litre: as many whole litres as the vessel takes and the place holds, poured from the stock
    /// first and then from the shelf container. Checks, payment, earnings, log, notices and the
    /// market record follow SellServing.
    /// </summary>
    void SellLiquid(IServerPlayer? sp, int at, ItemSlot vessel)
    {
        if (sp == null || (uint)at >= (uint)Goods.Length) return;
        if (Closed(sp, true)) return;
        var liq = LiquidOf(Goods[at]);
        if (liq == null || vessel?.Itemstack?.Collectible is not BlockLiquidContainerBase into) { Err(sp, "evrorex:stall-empty"); return; }
        int price = Price[at];
        if (price <= 0) { Err(sp, "evrorex:stall-notforsale"); return; }
        // Another liquid already in the vessel, or no room for a whole litre, sells nothing.
        var have = LiquidOf(vessel.Itemstack);
        float room = into.CapacityLitres - into.GetCurrentLitres(vessel.Itemstack);
        int litres = (int)Math.Floor(Math.Min(room, LitresAt(at)) + 0.001f);
        if ((have != null && !SameLiquid(have, liq)) || litres < 1) { Err(sp, "evrorex:stall-bowl-full"); return; }
        float perLitre = BlockLiquidContainerBase.GetContainableProps(liq)?.ItemsPerLitre ?? 1f;
        int pct = DiscountFor(sp, at, out var why); int unit = DiscPrice(price, pct);
        long total = (long)unit * litres;
        if (!SyriLor.TryPay(sp, total, out _)) { Err(sp, "evrorex:stall-nomoney", SyriLor.Format(total), SyriLor.Format(SyriLor.Count(sp))); return; }
        int need = (int)Math.Round(litres * perLitre);
        ItemStack? poured = null;
        // A crown place pours without running dry.
        if (Crown) { poured = liq.Clone(); poured.StackSize = need; }
        else
        {
            for (int i = 0; i < Math.Min(StockShown, stock.Count) && need > 0; i++)
            {
                var s = stock[i];
                Transfuse(() => s.Itemstack, v => { s.Itemstack = v; s.MarkDirty(); }, liq, ref need, ref poured);
            }
            if (need > 0) Transfuse(() => Goods[at], v => Goods[at] = v, liq, ref need, ref poured);
        }
        // Only whole litres poured are charged; the rest of the payment goes back.
        int got = poured == null ? 0 : (int)Math.Floor(poured.StackSize / perLitre + 0.001f);
        if (got < litres) SyriLor.Give(sp, (long)unit * (litres - got));
        if (got < 1) { Err(sp, "evrorex:stall-empty"); MarkDirty(true); return; }
        long sum = (long)unit * got;
        // One vessel of a stack is filled and handed back; a single vessel is filled in its slot.
        var one = vessel.Itemstack.StackSize > 1 ? vessel.TakeOut(1) : vessel.Itemstack;
        into.TryPutLiquid(one, poured!, got);
        if (one != vessel.Itemstack) Give(sp, one, sp.Entity.Pos.XYZ);
        vessel.MarkDirty();
        string note = DiscNote(Earn(sum, sp), pct, why);
        var name = poured!.GetName();
        MarketBoard.Sale(this, poured.Collectible?.Code?.ToShortString() ?? name, name, got, sum, false, sp.PlayerUID);
        Log.Insert(0, new() { Who = sp.PlayerName, What = name, Qty = got, Sum = sum, Day = (int)Api.World.Calendar.TotalDays + 1, Note = note });
        NotifySale(Log[0], sp);
        SaleLogged(); Sound("game:sounds/player/coin*", sp);
        MarkDirty(true);
    }

    /// <summary>Ячейка с жидкостью в таре.</summary>
    public bool IsLiquidPlace(int at) => at >= 0 && at < Goods.Length && Goods[at]?.Collectible is BlockLiquidContainerBase && IsHeapPlace(at) && StallGoods.LiquidOk(ModuleOf(at));

    /// <summary>
    /// A slot without liquid shows the container's own name, and an empty slot shows "".
    /// </summary>
    public string LiquidName(int at) => LiquidOf(Goods[at])?.GetName() ?? Goods[at]?.GetName() ?? "";
    /// <summary>Что в таре. Кривая тара — как без жидкости.</summary>
    protected static ItemStack? LiquidOf(ItemStack? c) { try { return (c?.Collectible as BlockLiquidContainerBase)?.GetContent(c); } catch (Exception) { return null; } }
    /// <summary>Одна и та же жидкость? Сравнение без глобально игнорируемых атрибутов.</summary>
    bool SameLiquid(ItemStack? a, ItemStack? b) => a != null && b != null && a.Equals(Api.World, b, GlobalConstants.IgnoredStackAttributes);

    /// <summary>Сколько литров того же напитка в этом столбике — сумма по всем стопкам.</summary>
    public float LitresAt(int at)
    {
        // A slot with no readable liquid counts as 0 litres.
        var liq = LiquidOf(Goods[at]);
        if (liq == null) return 0;
        // Crown stalls report a fixed large amount.
        if (Crown) return 99999f;   // у короны запас без счёта
        float sum = 0;
        // Only stacks holding the same liquid count, each adding litres per container times
        // StackSize.
        void add(ItemStack c) { var l = LiquidOf(c); if (SameLiquid(l, liq)) sum += ((BlockLiquidContainerBase)c.Collectible).GetCurrentLitres(c) * c.StackSize; }
        add(Goods[at]);
        // Only the first StockShown stock slots are counted, the same window AutoFill uses.
        for (int i = 0; i < Math.Min(StockShown, stock.Count); i++) if (stock[i].Itemstack?.Collectible is BlockLiquidContainerBase) add(stock[i].Itemstack!);
        return sum;
    }
}
