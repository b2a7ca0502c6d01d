/*
 * Runs the server side of a market stall. Buy sells whole lots from a shelf slot (Goods), topping
 * up from the hidden stock inventory and from other slots holding the same offer, and charges the
 * buyer first. It then moves the goods, refunds any shortfall and records the sale in the log, the
 * market board and chat. OnReceivedClientPacket is the single entry point for client packets: it
 * checks reach, then dispatches by packet id to handlers for prices, cash, goods, orders,
 * charters, keepers, partners, taxes, pouring, buying and transfer. Nearly every handler checks a
 * StallRight through Allow first, and mutating paths end with MarkDirty. TransferTo resolves a
 * nickname to a uid and rewrites the owner fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace EvroRex;

public partial class BEStall
{
    // --- Покупка ---
    private void Buy(IServerPlayer sp, int at, int lots)
    {
        // A null player or an out-of-range slot is dropped silently, and the owner can never buy
        // from their own stall.
        if (sp == null || at < 0 || at >= Goods.Length) return;
        if (IsOwnerHere(sp)) return;              // своё не покупает
        if (Closed(sp, true)) return;             // закрытый режим
        ItemStack g = Goods[at];
        if (g == null) { Err(sp, "evrorex:stall-empty"); return; }
        // Food and liquid slots are sold only through packet 7327, into the buyer's bowl or
        // vessel, so a direct purchase is refused here.
        if (ModuleOf(at) == "food") { Err(sp, "evrorex:stall-needbowl"); return; }
        if (IsLiquidPlace(at)) { Err(sp, "evrorex:stall-needvessel"); return; }
        int price = Price[at];
        // The lot is forced to at least 1, so the divisions by lot below never divide by zero.
        int lot = Math.Max(1, Lot[at]);
        if (price <= 0) { Err(sp, "evrorex:stall-notforsale"); return; }
        // Скидка постоянного покупателя.
        int disc = DiscountFor(sp, at, out string discFrom);
        // From here on price is the discounted price of one lot; the total and any refund are both
        // computed from it.
        price = DiscPrice(price, disc);

        // Та же вещь в других местах этого прилавка — тот же лот.
        List<int> same = new List<int>();
        // Other slots offering the same thing count toward availability, and they are drained
        // after this slot and the stock.
        for (int i = 0; i < Goods.Length; i++)
            if (i != at && SameOffer(at, i)) same.Add(i);
        // A crown stall counts only CrownStock and its shelf is never consumed. Otherwise
        // availability is the shelf stack plus matching stock plus the matching slots.
        int have = Crown ? CrownStock : g.StackSize + StockCount(g);
        if (!Crown) foreach (int i in same) have += Goods[i].StackSize;
        // Example: have 25, lot 10, 5 lots requested gives min(5, 2) = 2. Math.Max keeps lots at 1
        // even when have is below one lot, which the next line rejects.
        lots = Math.Max(1, Math.Min(lots, have / lot));   // столько лотов — не больше наличного
        if (have < lot) { Err(sp, "evrorex:stall-notenough"); return; }
        PruneTakes();
        // LimitLeft returns int.MaxValue when no limit applies to this slot; every limit check
        // below tests for that value.
        int left = LimitLeft(sp.PlayerUID, at, out double leftSec);
        // A key is made only for limited slots, so only those purchases are recorded through
        // AddTake.
        string limitKey = left != int.MaxValue ? TakeKey(g) : null;
        int limitDays = LimitDays[at];
        if (left != int.MaxValue)
        {
            if (left < lot)
            {
                if (left <= 0) Err(sp, "evrorex:stall-limit-reached", Limit[at], LimitDays[at], WaitText(leftSec, sp.LanguageCode));
                else Err(sp, "evrorex:stall-limit-lot", left, lot);
                return;
            }
            // Example: left 25, lot 10 caps the purchase at 2 lots, even if 5 were affordable and
            // in stock.
            lots = Math.Min(lots, left / lot);
        }
        // The total is held in a long because MaxPrice times up to 1000 lots can exceed an int.
        long total = (long)price * lots;
        // Money is taken before any goods move. If the goods later run short, the undelivered part
        // is paid back below.
        if (!SyriLor.TryPay(sp, total, out _))
        { Err(sp, "evrorex:stall-nomoney", SyriLor.Format(total), SyriLor.Format(SyriLor.Count(sp))); return; }

        int count = lot * lots;
        ItemStack handed = g.Clone();
        handed.StackSize = count;
        // On a crown stall the whole count is treated as taken from the shelf without decreasing
        // it, so rest is 0 and nothing is drawn from stock or other slots.
        int fromSlot = Crown ? count : Math.Min(count, g.StackSize);   // казённая — витрина не убывает
        if (!Crown) g.StackSize -= fromSlot;
        int rest = count - fromSlot;
        // TakeFromStock returns how many it removed, and that amount is subtracted from what is
        // still owed.
        if (rest > 0) rest -= TakeFromStock(g, rest);   // остаток — из запаса
        foreach (int i in same)
        {
            if (rest <= 0) break;
            if (Crown) break;                      // казённая: запас витрине не нужен
            ItemStack s = Goods[i];
            if (s == null) continue;
            int t = Math.Min(rest, s.StackSize);
            s.StackSize -= t;
            rest -= t;
            // Matching slots that are emptied are cleared to null, so they no longer show as
            // offers.
            if (s.StackSize <= 0) Goods[i] = null;
        }
        if (!Crown && g.StackSize <= 0)                // витрина опустела — вытаскиваем стопку из запаса
        {
            // An emptied shelf is refilled with up to one full stack from stock. If none is left,
            // the slot is cleared.
            int pull = TakeFromStock(g, g.Collectible.MaxStackSize);
            if (pull > 0) g.StackSize = pull; else Goods[at] = null;
        }
        // Товара не хватило: отдаём то, что есть, а за недостающее возвращаем деньги.
        if (rest > 0)
        {
            int delivered = count - rest;
            // The charge is rounded up per delivered item. Example: lot price 10, lot 4, 3
            // delivered gives ceil(7.5) = 8, so total minus 8 is refunded.
            long sum = delivered <= 0 ? 0 : (long)Math.Ceiling((double)price * delivered / lot);
            long back = total - sum;
            Api.World.Logger.Warning("[evrorex] лавка {0}: при покупке не хватило {1} шт. — выдано {2}, возвращено {3}", Pos, rest, delivered, back);
            if (back > 0) SyriLor.Give(sp, back);
            total = sum; count = delivered; handed.StackSize = delivered;
            // If nothing was delivered, the whole payment has already been returned; the stall is
            // still marked dirty before leaving.
            if (delivered <= 0) { Err(sp, "evrorex:stall-notenough"); MarkDirty(); return; }
        }
        // The limit record uses the count actually delivered, not the count that was requested.
        if (limitKey != null) AddTake(sp.PlayerUID, limitKey, limitDays, count);
        Give(sp, handed, sp.Entity.Pos.XYZ);
        // Earn credits the stall with the final total, and its result is combined with the
        // discount into the log note.
        string note = DiscNote(Earn(total, sp), disc, discFrom);
        string handedName = handed.GetName();
        MarketBoard.Sale(this, handed.Collectible?.Code?.ToShortString() ?? handedName, handedName, count, total, false, sp.PlayerUID);
        // The log is kept newest first. Day is counted from 1 by adding 1 to the whole days of the
        // world calendar.
        Log.Insert(0, new StallSale
        {
            Who = sp.PlayerName, What = handedName, Qty = count, Sum = total, Day = (int)Api.World.Calendar.TotalDays + 1, Note = note,
            Code = handed.Collectible?.Code?.ToShortString() ?? "", Base = MarketBoard.BaseName(Api.World, handed.Collectible?.Code?.ToShortString()) });
        // NotifySale reads Log[0], so it must run after the insert above.
        NotifySale(Log[0], sp);
        SaleLogged();
        Sound("game:sounds/player/coin*", sp);
        sp.SendMessage(GlobalConstants.GeneralChatGroup,
            Lang.GetL(sp.LanguageCode, "evrorex:stall-bought", count, handedName, SyriLor.Format(total)),
            EnumChatType.Notification);
        // The owner is told only when online, fully in game and not the buyer themselves.
        if (Api.World.PlayerByUid(OwnerUid) is IServerPlayer owner && owner.ConnectionState == EnumClientState.Playing && owner != sp)
            owner.SendMessage(GlobalConstants.GeneralChatGroup,
                Lang.GetL(owner.LanguageCode, "evrorex:stall-sold", sp.PlayerName, count, handedName, SyriLor.Format(total), Pos.X, Pos.Y, Pos.Z),
                EnumChatType.Notification);
        MarkDirty();
    }

    private void Sound(string path, IPlayer p)
    {
        // The sound plays at the block centre with a hearing range of 12, so anyone near the stall
        // hears it.
        Api.World.PlaySoundAt(new AssetLocation(path), Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 12);
    }

    // Ошибки покупки — во всплывающий низ экрана, не в чат: чат забивается, а
    // «здесь нет лота / полка пуста» — реплика, которой место на мгновение.
    private static void Err(IPlayer p, string key, params object[] args)
    {
        // Errors for players who are not server players are dropped.
        if (p is IServerPlayer sp) LHCore.Ui.LHNotice.Send(sp, "evrorex-stall", key, args);
    }

    // --- Пакеты интерфейса ---
    public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
        base.OnReceivedClientPacket(player, packetid, data);

        // The close packet is handled before the reach check, so a player who walked away still
        // has the stock window closed.
        if (packetid == (int)EnumBlockEntityPacketId.Close)
        {
            player?.InventoryManager?.CloseInventory(stock);
            return;
        }

        // Every other packet is ignored beyond 8 blocks plus StallReach from the block centre.
        if (player?.Entity == null || player.Entity.Pos.DistanceTo(Pos.ToVec3d().Add(0.5, 0.5, 0.5)) > 8f + StallReach)
            return;

        // Ids below 1000 belong to the stock inventory. Goods are snapshotted before and journaled
        // after, so every move made through the window is recorded.
        if (packetid < 1000)
        {
            // Положить в запас / взять из него — право Запас.
            if (!Allow(player, StallRight.Goods)) return;
            var gb = GoodsSnapshot();
            stock.InvNetworkUtil.HandleClientPacket(player, packetid, data);
            JournalGoods(player, gb);
            return;
        }

        // Only players with the Goods right can open the stock window.
        if (packetid == 1000)
        {
            if (Can(player, StallRight.Goods)) player.InventoryManager.OpenInventory(stock);
            return;       // Запас открывает только право Запас
        }

        IServerPlayer sp = player as IServerPlayer;
        // An exception in any handler is logged with the packet id and stops only that packet.
        try
        {
            switch (packetid)
            {
                case PktConfig: // цены
                {
                    if (!Allow(player, StallRight.Prices)) return;
                    StallConfigPacket pkt = JsonConvert.DeserializeObject<StallConfigPacket>(System.Text.Encoding.UTF8.GetString(data));
                    if (pkt == null) return;
                    FitLimits();
                    // These copies of the old values exist so that only the slots that actually
                    // changed are written to the journal.
                    int[] oldPrice = (int[])Price.Clone();
                    int[] oldLot = (int[])Lot.Clone();
                    string nameBefore = ShopName;
                    int[] oldLimit = (int[])Limit.Clone(), oldDays = (int[])LimitDays.Clone();
                    for (int i = 0; i < Price.Length; i++)
                    {
                        // Values missing from the packet leave the current entries untouched. The
                        // lot is clamped to the item's max stack size, or to 1000 for an empty
                        // slot.
                        if (pkt.Price != null && i < pkt.Price.Length) Price[i] = Math.Clamp(pkt.Price[i], 0, MaxPrice);
                        if (pkt.Lot != null && i < pkt.Lot.Length) Lot[i] = Math.Clamp(pkt.Lot[i], 1, Goods[i]?.Collectible?.MaxStackSize ?? 1000);
                        if (pkt.Limit != null && i < pkt.Limit.Length && i < Limit.Length) Limit[i] = Math.Clamp(pkt.Limit[i], 0, MaxLimit);
                        if (pkt.LimitDays != null && i < pkt.LimitDays.Length && i < LimitDays.Length) LimitDays[i] = Math.Clamp(pkt.LimitDays[i], 1, MaxLimitDays);
                    }
                    for (int i = 0; i < Limit.Length && i < oldLimit.Length; i++)
                        if ((Limit[i] != oldLimit[i] || (Limit[i] > 0 && LimitDays[i] != oldDays[i])) && Goods[i] != null)
                            Journal(player, "limit", SafeName(Goods[i]), 0, 0, LimitText(oldLimit[i], oldDays[i]) + " → " + LimitText(Limit[i], LimitDays[i]));
                    // Only a decor listed in Decors is accepted; the default decor and unknown
                    // values are both stored as an empty string.
                    Decor = Array.IndexOf(Decors, pkt.Decor) >= 0 ? pkt.Decor : "";
                    if (Decor == DefaultDecor) Decor = "";
                    if (pkt.Name != null) ShopName = CleanShopName(pkt.Name);
                    for (int i = 0; i < Price.Length && i < oldPrice.Length; i++)
                        if ((Price[i] != oldPrice[i] || Lot[i] != oldLot[i]) && Goods[i] != null)
                            Journal(player, "price", SafeName(Goods[i]), 0, 0, PriceLine(oldPrice[i], oldLot[i]) + " → " + PriceLine(Price[i], Lot[i]));
                    if (ShopName != nameBefore) Journal(player, "name", ShopName);
                    // The market board is re-registered after every price save, so it reflects the
                    // new names and prices.
                    MarketBoard.Register(this);
                    RefreshRefs();
                    MarkDirty();
                    break;
                }

                case PktWithdraw: // снять выручку — право Выручка: пакет {1} — всю, иначе только свободную
                {
                    if (!Allow(player, StallRight.Cash) || Cash <= 0 || sp == null) return;
                    long amount = CashFree;
                    // A single byte 1 withdraws all Cash, reserved money included. An 8-byte
                    // payload caps the amount: with CashFree 500, a request for 200 gives 200 and
                    // a request for 900 gives 500.
                    if (data != null && data.Length == 1 && data[0] == 1) amount = Cash;
                    if (data != null && data.Length == 8)
                        amount = Math.Min(amount, Math.Clamp(BitConverter.ToInt64(data, 0), 0L, 100_000_000L));
                    // The amount is 0 when everything is reserved or the request was 0 or
                    // negative.
                    if (amount <= 0) { Err(sp, "evrorex:cash-all-reserved"); return; }
                    Cash -= amount;
                    Journal(player, "withdraw", "", 0, amount);
                    SyriLor.Give(sp, amount);
                    EconJournal.Note(Api, player, "withdraw", OwnerUid, null, 0, amount, Pos, SignName);
                    Sound("game:sounds/player/coin*", player);
                    MarkDirty();
                    break;
                }

                case PktTake: // взять лот из полки — право Запас (прямым пакетом — без открытого запаса)
                {
                    if (!Allow(player, StallRight.Goods)) return;
                    // The slot index arrives as a raw 4-byte integer.
                    int idx = BitConverter.ToInt32(data, 0);
                    if (idx >= 0 && idx < Goods.Length && Goods[idx] != null)
                    {
                        var gb = GoodsSnapshot();
                        TakeBack(idx, player);
                        JournalGoods(player, gb);
                    }
                    break;
                }

                case PktPutMouse: // убрать из мыши в полку (пакет даёт только право Запас)
                {
                    if (!Allow(player, StallRight.Goods)) return;
                    int idx = BitConverter.ToInt32(data, 0);
                    ItemSlot mouse = player.InventoryManager?.MouseItemSlot;
                    // Nothing happens unless the cursor holds something and the index names a
                    // shelf slot.
                    if (idx >= 0 && idx < Goods.Length && mouse != null && !mouse.Empty)
                    {
                        var gb = GoodsSnapshot();
                        PutGoods(idx, mouse, player);
                        mouse.MarkDirty();
                        JournalGoods(player, gb);
                    }
                    break;
                }

                case PktOrders: // заказы — право Заказы
                {
                    if (sp == null) return;
                    // On a crown stall only crown admins may set orders, and only that case
                    // reports an error; otherwise the Orders right is required.
                    if (Crown ? !BlockStall.IsCrownAdmin(player) : !Allow(player, StallRight.Orders))
                    { if (Crown) Err(sp, "evrorex:crown-orders-view"); return; }
                    Journal(player, "orders");
                    SetOrders(sp, JsonConvert.DeserializeObject<StallOrdersPacket>(System.Text.Encoding.UTF8.GetString(data)));
                    break;
                }

                case PktCrownStock: // казённая: срезать долю с лота полки (цикл — на клиенте)
                {
                    if (sp == null || !Crown || !BlockStall.IsCrownAdmin(player)) { if (sp != null) Err(sp, "evrorex:crown-orders-view"); return; }
                    CrownCut(sp, JsonConvert.DeserializeObject<CrownStockPacket>(System.Text.Encoding.UTF8.GetString(data ?? Array.Empty<byte>())));
                    break;
                }

                case PktQuote: // цены по игрокам: запрос/сохранение/сброс/список — PlayerPrices.Handle
                    PlayerPrices.Handle(this, sp, data);
                    break;

                case PktTakeOrder: // забрать продажу из полки заказа — право Заказы (прямым пакетом)
                {
                    if (!Allow(player, StallRight.Orders) || sp == null) return;
                    int oi = BitConverter.ToInt32(data, 0);
                    var od = oi >= 0 && oi < Orders.Count ? Orders[oi] : null;
                    // Received items are counted before and after TakeOrder, so only what actually
                    // left the order is journaled.
                    int before = 0; if (od != null) foreach (var s in od.Recv) before += s.StackSize;
                    string oname = od is { Recv.Count: > 0 } ? SafeName(od.Recv[0]) : od?.Code ?? "";
                    TakeOrder(sp, oi);
                    int after = 0; if (od != null) foreach (var s in od.Recv) after += s.StackSize;
                    if (before > after) Journal(player, "ordertake", oname, before - after);
                    break;
                }

                case PktDeposit: // положить в кассу — право Выручка
                {
                    if (!Allow(player, StallRight.Cash) || sp == null) return;
                    // A deposit is clamped to 0..100,000,000, and zero or negative amounts are
                    // ignored.
                    long amount = Math.Clamp(BitConverter.ToInt64(data, 0), 0L, 100_000_000L);
                    if (amount <= 0) return;
                    // The player pays first; the stall's cash grows only after a successful
                    // payment.
                    if (!SyriLor.TryPay(sp, amount, out _))
                    { Err(sp, "evrorex:stall-nomoney", SyriLor.Format(amount), SyriLor.Format(SyriLor.Count(sp))); return; }
                    Cash += amount;
                    Journal(player, "deposit", "", 0, amount);
                    EconJournal.Note(Api, player, "deposit", OwnerUid, null, 0, amount, Pos, SignName);
                    Sound("game:sounds/player/coin*", player);
                    MarkDirty();
                    break;
                }

                case PktSell: // продать по заявке
                {
                    var pkt = JsonConvert.DeserializeObject<StallSellPacket>(System.Text.Encoding.UTF8.GetString(data));
                    // The quantity is clamped to 1..MaxLimit before selling into the order.
                    if (pkt != null) SellToOrder(sp, pkt.Order, Math.Clamp(pkt.Qty, 1, MaxLimit));
                    break;
                }

                case PktAutoFill: // уложить товар из сундука автомата — право Запас, в его запас
                {
                    if (!Allow(player, StallRight.Goods) || sp == null) return;
                    var gb = GoodsSnapshot();
                    AutoFill(sp, BitConverter.ToInt32(data, 0));
                    JournalGoods(player, gb);
                    break;
                }

                case PktCharterOut: // грамота — право Грамота
                {
                    if (!Allow(player, StallRight.Charter) || Charter == null || sp == null) return;
                    Journal(player, "charterout");
                    // Charter is cleared before the item is handed over, so the stall and the
                    // player never both hold it.
                    var taken = Charter; Charter = null;
                    var mouse = player.InventoryManager?.MouseItemSlot;
                    // Payload byte 1 with an empty cursor puts the charter on the cursor;
                    // otherwise it is given at the player's position.
                    if (data != null && data.Length > 0 && data[0] == 1 && mouse != null && mouse.Empty)
                    { mouse.Itemstack = taken; mouse.MarkDirty(); }
                    else Give(sp, taken, sp.Entity.Pos.XYZ);
                    Sound("game:sounds/effect/latch", player);
                    MarkDirty();
                    break;
                }

                case PktKeeperHire: // нанять работника — право Работник
                {
                    if (!Allow(player, StallRight.Keeper) || sp == null) return;
                    HireKeeper(sp);
                    if (Keeper != null) Journal(player, "keeperhire", Keeper.Name);
                    break;
                }

                case PktKeeperFire: // уволить — работника: с расчётом за отработанное
                {
                    if (!Allow(player, StallRight.Keeper) || sp == null || Keeper == null) return;
                    // Wages are settled first. Keeper is checked again afterwards, and the refund
                    // and departure run only if a keeper remains.
                    SettleKeeper();
                    if (Keeper != null)
                    {
                        Journal(player, "keeperfire", Keeper.Name);
                        RefundKeeper();
                        KeeperLeaves("evrorex:keeper-fired");
                    }
                    break;
                }

                case PktKeeperDress: // привести работника в порядок — право Работник
                {
                    if (!Allow(player, StallRight.Keeper) || Keeper == null) return;
                    RedressKeeper();
                    break;
                }

                case PktKeeperPrepay: // внести аванс — право Работник
                {
                    if (!Allow(player, StallRight.Keeper) || sp == null) return;
                    PrepayKeeper(sp);
                    Journal(player, "keeperprepay", Keeper?.Name ?? "");
                    break;
                }

                case PktSlot: // заявка на слот / снять слот / отмена — право Постройки
                {
                    if (!Allow(player, StallRight.Build) || sp == null || data == null) return;
                    StallSlotPacket pkt = JsonConvert.DeserializeObject<StallSlotPacket>(System.Text.Encoding.UTF8.GetString(data));
                    if (pkt == null) return;
                    var gb = GoodsSnapshot();
                    OnSlotPacket(pkt, sp);
                    // Remove takes precedence over Cancel when choosing the journal entry.
                    Journal(player, pkt.Remove ? "slotremove" : pkt.Cancel ? "slotcancel" : "slotorder", pkt.Slot ?? "", 0, 0, pkt.Module ?? "");
                    JournalGoods(player, gb);
                    break;
                }

                case PktTransfer: // передать лавку — только хозяину или админу (на сервере)
                {
                    if (sp == null || data == null) return;
                    TransferTo(sp, System.Text.Encoding.UTF8.GetString(data));
                    break;
                }

                case PktPartner: // партнёр — права (Uid+Rights), снять (Remove) или добавить (Add = имя)
                {
                    if (sp == null || data == null) return;
                    StallPartnerPacket pp = JsonConvert.DeserializeObject<StallPartnerPacket>(System.Text.Encoding.UTF8.GetString(data));
                    if (pp == null) return;
                    // Rights are set when Rights is non-negative and Uid is given. Otherwise
                    // Remove removes a partner, and only when neither applies is Add treated as a
                    // name.
                    if (pp.Rights >= 0 && !string.IsNullOrEmpty(pp.Uid)) SetRights(sp, pp.Uid, pp.Rights);
                    else if (!string.IsNullOrEmpty(pp.Remove)) RemovePartner(sp, pp.Remove);
                    else AddPartner(sp, pp.Add);
                    break;
                }

                case PktDiscount: // скидка своим — выдать игроку/гильдии или снять по id
                {
                    if (data != null) OnDiscountPacket(sp, JsonConvert.DeserializeObject<StallDiscountPacket>(System.Text.Encoding.UTF8.GetString(data)));
                    break;
                }

                case PktCharterPut: // вложить грамоту — право Грамота
                {
                    if (!Allow(player, StallRight.Charter) || sp == null) return;
                    ItemSlot mouse = player.InventoryManager?.MouseItemSlot;
                    if (!(mouse?.Itemstack?.Collectible is ItemMarketCharter)) return;
                    PutCharter(mouse, sp, true);
                    Journal(player, "charterin");
                    break;
                }

                case PktBoughtTake: // забрать всё из полки куплено — право Заказы
                {
                    if (!Allow(player, StallRight.Orders) || sp == null) return;
                    int taken = 0;
                    Vec3d dr = Pos.ToVec3d().Add(0.5, 1, 0.5);
                    // The bought section starts at BoughtStart and spans at most 50 slots, bounded
                    // by the stock size; items are handed out just above the stall.
                    for (int i = BoughtStart; i < Math.Min(stock.Count, BoughtStart + 50); i++)
                    {
                        if (stock[i].Empty) continue;
                        ItemStack one = stock[i].Itemstack;
                        stock[i].Itemstack = null; stock[i].MarkDirty();
                        taken += one.StackSize;
                        Give(sp, one, dr);
                    }
                    if (taken > 0) { Journal(player, "boughttake", "", taken); MarkDirty(); }
                    break;
                }

                case PktTaxTake: // забрать пай налога — любому из плательщиков
                {
                    if (sp == null) return;
                    // The player's tax share is paid out, and all of their tax records are removed
                    // first, so the same share cannot be collected twice.
                    long pay = TaxFor(player.PlayerUID);
                    if (pay <= 0) { Err(sp, "evrorex:tax-none"); return; }
                    Taxes.RemoveAll(t => t.Uid == player.PlayerUID);
                    SyriLor.Give(sp, pay);
                    MarketBoard.TaxCollected(sp.PlayerUID, pay, SignName);   // поступление в книгу (15.5.11)
                    EconJournal.Note(Api, sp, "tax", OwnerUid, null, 0, pay, Pos, SignName);
                    Sound("game:sounds/player/coin*", player);
                    sp.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(sp.LanguageCode, "evrorex:tax-taken", SyriLor.Format(pay), OwnerName), EnumChatType.Notification);
                    MarkDirty();
                    break;
                }

                case PktExchange: // размен у лавки отключён — пакет только отмечается в логе
                {
                    // This packet changes nothing and only leaves a log line.
                    if (sp != null)
                        Api.Logger.Notification("[evrorex] размен у лавки отключён (14.11) — пакет от {0} пропущен", sp.PlayerName);
                    break;
                }

                case PktPack: // упаковка
                {
                    if (sp == null) return;
                    OnPackPacket(sp);
                    break;
                }

                case PktResize: // переложить стопку
                {
                    if (sp == null || data == null) return;
                    OnResizePacket(sp, System.Text.Encoding.UTF8.GetString(data));
                    break;
                }

                case PktCrown: // казённая лавка — только из субсидии (админ)
                {
                    if (!BlockStall.IsCrownAdmin(player) || data == null || data.Length < 1) return;
                    // The flag is written and journaled only when it actually flips.
                    if (Crown != (data[0] == 1))
                    {
                        Crown = data[0] == 1;
                        Api.Logger.Notification("[evrorex] лавка {0}: казённая — {1} ({2})", Pos, Crown ? "да" : "нет", player.PlayerName);
                        Journal(player, Crown ? "crown-on" : "crown-off");
                        MarkDirty();
                    }
                    break;
                }

                case PktPour: // продать жидкость или порцию в посуду покупателя
                {
                    StallPourPacket pkt = JsonConvert.DeserializeObject<StallPourPacket>(System.Text.Encoding.UTF8.GetString(data));
                    if (pkt == null || sp?.Entity == null || pkt.At < 0 || pkt.At >= Goods.Length) return;
                    // This extra check limits pouring to 10 blocks from the stall centre.
                    if (player.Entity.Pos.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5) > 10 * 10) return;
                    // The vessel or bowl is taken from the player's backpack or hotbar, as the
                    // packet chooses.
                    IInventory inv = player.InventoryManager.GetOwnInventory(pkt.Bag ? "backpack" : "hotbar");
                    if (inv == null || pkt.Slot < 0 || pkt.Slot >= inv.Count) return;
                    ItemSlot s = inv[pkt.Slot];
                    if (s?.Itemstack == null) return;
                    // A liquid slot needs a liquid container and a food slot needs an empty bowl;
                    // any other pairing does nothing.
                    if (IsLiquidPlace(pkt.At) && s.Itemstack.Collectible is BlockLiquidContainerBase)
                        SellLiquid(sp, pkt.At, s);
                    else if (ModuleOf(pkt.At) == "food" && IsEmptyBowl(s.Itemstack))
                        SellServing(sp, pkt.At, s);
                    break;
                }

                case PktBuy: // покупка
                {
                    StallBuyPacket pkt = JsonConvert.DeserializeObject<StallBuyPacket>(System.Text.Encoding.UTF8.GetString(data));
                    // The requested number of lots is clamped to 1..1000; Buy reduces it further
                    // to what stock and limits allow.
                    if (pkt != null) Buy(sp, pkt.At, Math.Clamp(pkt.Lots, 1, 1000));
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Api.Logger.Warning("[evrorex] прилавок {0}: пакет {1}: {2}", Pos, packetid, ex.Message);
        }
    }

    // --- Передача владения (хозяин или админ) ---

    /// <summary>Передать лавку другому игроку по нику (в сети или офлайн). Может хозяин
    /// лавки или админ; передача записывается в журнал лавки.</summary>
    public bool TransferTo(IServerPlayer by, string name)
    {
        // Ownership changes only on the server; a null caller fails at once.
        if (by == null || Api?.Side != EnumAppSide.Server) return false;
        // Only the current owner, when one is set, or an admin may transfer the stall.
        if (!(!string.IsNullOrEmpty(OwnerUid) && by.PlayerUID == OwnerUid) && !BlockStall.IsAdmin(by))
        { Err(by, "evrorex:transfer-denied"); return false; }
        name = (name ?? "").Trim();
        // An empty name or one longer than 64 characters is refused before any lookup.
        if (name.Length == 0 || name.Length > 64) { Err(by, "evrorex:transfer-noplayer", name); return false; }

        // Ник → uid: сначала среди игроков в сети, иначе по последнему известному имени.
        string uid = null, nick = null;
        // Online players are matched by name, ignoring case, and the first match wins.
        foreach (var pl in Api.World.AllOnlinePlayers)
            if (string.Equals(pl?.PlayerName, name, StringComparison.OrdinalIgnoreCase))
            { uid = pl.PlayerUID; nick = pl.PlayerName; break; }
        if (uid == null)
        {
            try
            {
                // The offline lookup goes by last known name; if it throws, the player counts as
                // not found.
                var pd = (Api as ICoreServerAPI)?.PlayerData?.GetPlayerDataByLastKnownName(name);
                if (pd != null) { uid = pd.PlayerUID; nick = pd.LastKnownPlayername; }
            }
            catch (Exception) { /* офлайн-поиск недоступен — дальше отказ */ }
        }
        if (string.IsNullOrEmpty(uid)) { Err(by, "evrorex:transfer-noplayer", name); return false; }
        // Handing the stall to its current owner is refused.
        if (uid == OwnerUid) { Err(by, "evrorex:transfer-same", nick); return false; }

        string was = string.IsNullOrEmpty(OwnerName) ? "?" : OwnerName;
        // The previous owner's open stock window is closed, so they stop seeing it once ownership
        // moves.
        if (Api.World.PlayerByUid(OwnerUid) is IServerPlayer prev)
        {
            // Прежнему хозяину закрываем открытый запас.
            try { prev.InventoryManager?.CloseInventory(stock); } catch (Exception) { }
        }
        // The transfer is journaled before OwnerUid changes.
        Journal(by, "transfer", nick ?? name);
        OwnerUid = uid; OwnerName = nick ?? name;
        // If the new owner was a partner, that entry is removed, so they are not both owner and
        // partner.
        Partners.RemoveAll(x => x.Uid == uid);   // новый хозяин не остаётся в партнёрах

        Api.Logger.Notification("[evrorex] лавка {0}: {1} → {2} (передал {3})", Pos, was, OwnerName, by.PlayerName);
        by.SendMessage(GlobalConstants.GeneralChatGroup,
            Lang.GetL(by.LanguageCode, "evrorex:transfer-done", OwnerName),
            EnumChatType.Notification);
        // Новому хозяину — сообщение, если он в игре.
        if (Api.World.PlayerByUid(uid) is IServerPlayer now && now.ConnectionState == EnumClientState.Playing && now.PlayerUID != by.PlayerUID)
            now.SendMessage(GlobalConstants.GeneralChatGroup,
                Lang.GetL(now.LanguageCode, "evrorex:transfer-got", by.PlayerName, Pos.X, Pos.Y, Pos.Z),
                EnumChatType.Notification);
        Sound("game:sounds/effect/latch", by);
        MarkDirty();
        return true;
    }
}
