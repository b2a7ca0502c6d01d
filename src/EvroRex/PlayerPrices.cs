/*
 * Keeps a server-wide book of what players paid at non-crown stalls, per normalised item code and
 * per side, and turns it into a quantity-weighted unit price. Note is called after each trade: it
 * skips the owner's and partners' trades, folds the deal into a per-day row through Merge and
 * DropOld, trims the whole book on every 32nd call and marks the book dirty. Read, TryMedian and
 * WorthText read only rows inside the configured day window and share the same deal and shop
 * thresholds. Handle serves a crown admin's price button for a buy order: it finds the order
 * again, drops fast repeats, and Answer prices the order's lot from TryMedian and Apply before
 * Reply sends the result to the client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace EvroRex
{
    // Цены, которые платили игроки: сделки копятся в TorgSystem;
    // медиана сделок честнее цены лавки.
    public class QuotePacket
    {
        public bool Buy;
        public string Code = "";
        public int At;
        public int Pct;
        public int Lot;
    }

    // Ответ сервера на кнопку «цена игроков»: заявка и лоты уже подставлены к цене.
    public class QuoteReply
    {
        public bool Buy;
        public string Code = "";
        public int At;
        public int Price;
        public int Deals;
        public int Shops;
        public bool Far;
        public string Key = "";
    }

    // Цены игроков: запись сделок, медиана и ответ на кнопку цены.
    public static class PlayerPrices
    {
        public const string Key = "playerprices";

        /// <summary>
        /// Most rows kept per side of one item; DropOld and TrimList drop the earliest rows beyond
        /// it.
        /// </summary>
        const int Cap = 120;
        /// <summary>
        /// Most item codes kept in the whole book; Evict enforces it after a trim.
        /// </summary>
        const int CodeCap = 5000;

        /// <summary>
        /// Counter shared by all stalls and kept only in memory; it only paces the periodic full
        /// trim in Note.
        /// </summary>
        static int notes;

        // Запись общая с покупкой и прилавком: qty и sum → unit = sum/qty
        public static void Note(BEStall be, string code, int qty, long sum, bool buy, string who)
        {
            // Nothing is recorded while the feature is off, so the window simply empties as rows
            // age out.
            if (!TorgConfig.Current.PlayerPrices) return;
            if (be == null || be.Crown) return;
            if (qty <= 0 || sum <= 0 || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(who)) return;
            // Порции и литры внутренней еды несут дробную сумму, они не настоящая цена экземпляра.
            if (code.StartsWith("portion:") || code.StartsWith("litre:")) return;
            string owner = be.OwnerUid ?? "";
            if (who == owner || be.IsPartner(who)) return; // товарооборот хозяина не цена

            TorgSystem ts = TorgSystem.Instance;
            // Recording happens only on the server, where the book lives.
            if (ts == null || be.Api == null || be.Api.Side != EnumAppSide.Server) return;
            try
            {
                // Codes go to AssetLocation short form so equivalent spellings share one key; a
                // code that fails to parse is kept as given.
                code = Norm(code);
                if (code.Length == 0) return;
                PlayerPriceBook bk = ts.Get<PlayerPriceBook>(Key);
                PlayerPriceItem it;
                if (!bk.Items.TryGetValue(code, out it)) bk.Items[code] = it = new PlayerPriceItem();
                // Day numbers count from 1: a TotalDays of 19.4 gives day 20.
                int day = (int)be.Api.World.Calendar.TotalDays + 1;
                Merge(buy ? it.Buy : it.Sell, day, qty, sum, owner, who);
                // Every 32nd recorded deal sweeps the whole book, so items nobody trades any more
                // are also emptied and removed.
                if (++notes % 32 == 0) TrimBook(bk, day);
                ts.MarkDirty(Key);
            }
            catch (Exception ex) { be.Api.Logger.Warning("[evrorex] цена игроков: {0}", ex.Message); }
        }

        // Чистка всей книги цен от старых сделок.
        public static void Trim(ICoreAPI api)
        {
            TorgSystem ts = TorgSystem.Instance;
            if (api == null || ts == null || !ts.Holds(Key)) return;
            // The book is marked dirty only when the sweep actually changed it.
            if (TrimBook(ts.Get<PlayerPriceBook>(Key), (int)api.World.Calendar.TotalDays + 1)) ts.MarkDirty(Key);
        }

        public static void Handle(BEStall be, IServerPlayer sp, byte[] data)
        {
            if (be == null || sp == null) return;
            // Only crown stalls answer the button, and only for crown admins; everyone else gets
            // an error message.
            if (!be.Crown || !BlockStall.IsCrownAdmin(sp)) { Fail(sp, "evrorex:crown-orders-view"); return; }
            QuotePacket p;
            // Malformed or missing packet data is ignored without a reply.
            try { p = JsonConvert.DeserializeObject<QuotePacket>(Encoding.UTF8.GetString(data ?? Array.Empty<byte>())); }
            catch (Exception) { return; }
            if (p == null) return;
            // Only buy orders are priced; a sell request gets the quote-off key back.
            if (!p.Buy) { Reply(be, sp, p, 0, 0, 0, false, "evrorex:quote-off"); return; }
            long now = Environment.TickCount64;
            int at = OrderAt(be, p.At, p.Code);
            if (at < 0) { Fail(sp, "evrorex:quote-moved"); return; }
            // The reply carries the order's current index, which may differ from the one the
            // client sent.
            p.At = at;
            int key = at + 100000;
            // Повторный запрос по той же заявке в пределах 400 мс пропускается.
            if (be.QuoteKey == key && now - be.QuoteTick < 400) return;
            be.QuoteKey = key;
            be.QuoteTick = now;
            try { Answer(be, sp, p); }
            catch (Exception ex) { be.Api.Logger.Warning("[evrorex] кнопка цены {0}: {1}", be.Pos, ex.Message); }
        }

        static void Answer(BEStall be, IServerPlayer sp, QuotePacket p)
        {
            if (!TorgConfig.Current.PlayerPrices) { Reply(be, sp, p, 0, 0, 0, false, "evrorex:quote-off"); return; }
            string code; int lot;
            // An order index out of range, or an order whose code normalises to empty, answers
            // with the quote-food key.
            if (!CodeOf(be, p, out code, out lot)) { Reply(be, sp, p, 0, 0, 0, false, "evrorex:quote-food"); return; }
            int unit, deals, shops;
            if (!TryMedian(be.Api, code, true, out unit, out deals, out shops))
            { Reply(be, sp, p, 0, deals, shops, false, "evrorex:quote-mkt-none"); return; }
            // A lot size from the packet wins; otherwise the order's own LotN is used.
            int lotN = p.Lot > 0 ? p.Lot : lot;
            // The percent is 0, so the price is plain unit times lot, rounded.
            int price = Apply(unit, lotN, 0, true);
            BuyOrder o = p.At >= 0 && p.At < be.Orders.Count ? be.Orders[p.At] : null;
            // The order's Base is preferred when it is zero or more; otherwise its current Price
            // is the reference.
            int baseP = o == null ? 0 : o.Base >= 0 ? o.Base : o.Price;
            // The quote is flagged when it is more than double or less than half the reference:
            // with a reference of 100, 201 or 49 is flagged, while 200 or 50 is not.
            bool far = baseP > 0 && price > 0 && (price > (long)baseP * 2 || price * 2 < baseP);
            // Apply returns 0 when the product falls outside 1..10,000,000, and that case is
            // answered with the quote-low key.
            Reply(be, sp, p, price, deals, shops, far, price > 0 ? "evrorex:quote-mkt" : "evrorex:quote-low");
        }

        static bool CodeOf(BEStall be, QuotePacket p, out string code, out int lot)
        {
            code = ""; lot = 1;
            if (p.At < 0 || p.At >= be.Orders.Count) return false;
            BuyOrder o = be.Orders[p.At];
            code = Norm(o.Code); lot = o.LotN;
            return code.Length > 0;
        }

        // Где сейчас эта заявка: код из кнопки сначала, индекс — запасной путь.
        public static int OrderAt(BEStall be, int index, string code)
        {
            if (be == null) return -1;
            if (string.IsNullOrEmpty(code))
                return index >= 0 && index < be.Orders.Count ? index : -1;
            // The sent index is trusted only if the order there still has the same code; otherwise
            // the first order with that code is used, or -1 if none is left.
            if (index >= 0 && index < be.Orders.Count && be.Orders[index].Code == code) return index;
            return be.Orders.FindIndex(x => x.Code == code);
        }

        public struct WorthSide
        {
            /// <summary>
            /// Deals counts rows inside the window, Shops counts distinct stall owners, Pieces is
            /// the total quantity.
            /// </summary>
            public int Deals, Shops, Pieces;
            public int Median, Low, High;
            /// <summary>
            /// LastAgo is whole days since the newest row; LastQty and LastUnit come from that same
            /// row.
            /// </summary>
            public int LastAgo, LastQty, LastUnit;
            public bool Ready;
        }

        // Только чтение: сделки, лавки, медиана, разброс и последняя сделка
        public static WorthSide Read(ICoreAPI api, string code, bool buy)
        {
            WorthSide w = default(WorthSide);
            TorgSystem ts = TorgSystem.Instance;
            code = Norm(code);
            if (api == null || ts == null || code.Length == 0) return w;
            if (!ts.Get<PlayerPriceBook>(Key).Items.TryGetValue(code, out PlayerPriceItem it) || it == null) return w;
            int day = (int)api.World.Calendar.TotalDays + 1;
            int from = day - Math.Max(1, TorgConfig.Current.PlayerPriceDays) + 1;
            List<PlayerPriceDeal> src = buy ? it.Buy : it.Sell;
            List<PlayerPriceDeal> keep = new List<PlayerPriceDeal>();
            HashSet<string> who = new HashSet<string>();
            PlayerPriceDeal last = null;
            for (int i = 0; i < src.Count; i++)
            {
                PlayerPriceDeal d = src[i];
                if (d == null || d.D < from || d.Q <= 0 || d.S <= 0) continue;
                keep.Add(d);
                w.Pieces += d.Q;
                if (!string.IsNullOrEmpty(d.O)) who.Add(d.O);
                // With >=, a later row from the same day replaces an earlier one as the last deal.
                if (last == null || d.D >= last.D) last = d;
            }
            w.Deals = keep.Count;
            w.Shops = who.Count;
            if (keep.Count > 0)
            {
                List<PlayerPriceDeal> ord = new List<PlayerPriceDeal>(keep);
                // PieceMedian sorts ord by unit price in place, which is why its first and last
                // rows give Low and High.
                w.Median = PieceMedian(ord);
                w.Low = UnitOf(ord[0]);
                w.High = UnitOf(ord[ord.Count - 1]);
            }
            if (last != null)
            {
                w.LastAgo = Math.Max(0, day - last.D);
                w.LastQty = last.Q;
                w.LastUnit = UnitOf(last);
            }
            int need = Math.Max(1, TorgConfig.Current.PlayerPriceMin);
            int people = Math.Max(1, TorgConfig.Current.PlayerPriceMinShops);
            // Same thresholds as TryMedian, so Ready matches whether a quote would be given.
            w.Ready = w.Deals >= need && w.Shops >= people && w.Median >= 1;
            return w;
        }

        // Цена предмета в руке, текстом для игрока
        public static string WorthText(IServerPlayer sp)
        {
            string lang = sp?.LanguageCode ?? "ru";
            ItemStack st = sp?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            if (st?.Collectible == null) return Lang.GetL(lang, "evrorex:worth-empty");
            string code = Norm(st.Collectible.Code.ToShortString());
            // Always reads the buy side of the held item.
            WorthSide w = Read(sp.Entity?.Api, code, true);
            int need = Math.Max(1, TorgConfig.Current.PlayerPriceMin);
            int people = Math.Max(1, TorgConfig.Current.PlayerPriceMinShops);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(st.GetName());
            // When the feature is off, the stored data is still shown, under a notice.
            if (!TorgConfig.Current.PlayerPrices) sb.AppendLine(Lang.GetL(lang, "evrorex:worth-off"));
            if (w.Deals == 0 || w.Median < 1)
                sb.Append(Lang.GetL(lang, "evrorex:worth-none"));
            else
            {
                // Below the threshold a count is shown as "have of need" through the worth-of key.
                string deals = w.Deals < need ? Lang.GetL(lang, "evrorex:worth-of", w.Deals, need) : w.Deals.ToString();
                string shops = w.Shops < people ? Lang.GetL(lang, "evrorex:worth-of", w.Shops, people) : w.Shops.ToString();
                sb.Append(Lang.GetL(lang, "evrorex:worth-line", deals, shops, SyriLor.Format(w.Median)));
            }
            return sb.ToString().TrimEnd();
        }

        // Медиана за единицу по свежим сделкам; мало данных — false, цена не задаётся.
        public static bool TryMedian(ICoreAPI api, string code, bool buy, out int unit)
        { int d, s; return TryMedian(api, code, buy, out unit, out d, out s); }

        // То же, плюс число сделок и лавок.
        public static bool TryMedian(ICoreAPI api, string code, bool buy, out int unit, out int deals, out int shops)
        {
            unit = deals = shops = 0;
            TorgSystem ts = TorgSystem.Instance;
            code = Norm(code);
            if (api == null || ts == null || code.Length == 0) return false;
            // Returns false while an item has no rows; the out values are then all 0.
            if (!ts.Get<PlayerPriceBook>(Key).Items.TryGetValue(code, out PlayerPriceItem it)) return false;
            int day = (int)api.World.Calendar.TotalDays + 1;
            int from = day - Math.Max(1, TorgConfig.Current.PlayerPriceDays) + 1;
            List<PlayerPriceDeal> src = buy ? it.Buy : it.Sell;
            List<PlayerPriceDeal> keep = new List<PlayerPriceDeal>();
            HashSet<string> who = new HashSet<string>();
            for (int i = 0; i < src.Count; i++)
            {
                PlayerPriceDeal d = src[i];
                if (d == null || d.D < from || d.Q <= 0 || d.S <= 0) continue;
                keep.Add(d);
                if (!string.IsNullOrEmpty(d.O)) who.Add(d.O);
            }
            deals = keep.Count;
            shops = who.Count;
            if (deals < Math.Max(1, TorgConfig.Current.PlayerPriceMin)) return false;
            if (shops < Math.Max(1, TorgConfig.Current.PlayerPriceMinShops)) return false;
            // keep is a fresh list, so the sort inside PieceMedian leaves the stored row order
            // untouched.
            unit = PieceMedian(keep);
            return unit >= 1;
        }

        // Цена за штуку с весом по количеству: сделки сортируются по цене за единицу,
        // при пяти и более сделках с краёв отсекается по 10% экземпляров.
        public static int PieceMedian(List<PlayerPriceDeal> rows)
        {
            if (rows == null || rows.Count == 0) return 0;
            rows.Sort((a, b) => UnitOf(a).CompareTo(UnitOf(b)));
            long total = 0;
            for (int i = 0; i < rows.Count; i++) total += rows[i].Q;
            // Example: five deals of 10 pieces each with units 1 to 5 give 50 pieces and a cut of
            // 5, so lo 5 lands in the first deal (unit 1) and hi 44 in the last (unit 5), and the
            // result is 3.
            long cut = rows.Count >= 5 ? total / 10 : 0;
            if (cut > 0 && cut * 2 >= total) cut = 0;
            long lo = cut, hi = total - cut - 1;
            // With fewer than five deals nothing is cut: units 10×3, 20×1, 30×1 give lo 0 and hi
            // 4, so the result is (10+30)/2 = 20.
            if (hi < lo) return 0;
            int a1 = PieceAt(rows, lo), a2 = PieceAt(rows, hi);
            if (a1 < 1 || a2 < 1) return 0;
            // Среднее двух крайних экземпляров после отсечения.
            return (a1 + a2) / 2;
        }

        /// <summary>
        /// Walks the rows in their sorted order, adding up quantities, and returns the unit of the
        /// row that holds the index-th piece, counting from 0.
        /// </summary>
        static int PieceAt(List<PlayerPriceDeal> rows, long index)
        {
            long acc = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                acc += rows[i].Q;
                if (index < acc) return UnitOf(rows[i]);
            }
            return 0;
        }

        // Цена за экземпляр с округлением до ближайшего
        static int UnitOf(PlayerPriceDeal d)
        { return d == null || d.Q <= 0 || d.S <= 0 ? 0 : (int)Math.Min(int.MaxValue, (d.S + d.Q / 2) / d.Q); }

        // Лот = unit × лот × (100 ± %) / 100; покупают дороже, продают дешевле.
        public static int Apply(int unit, int lot, int pct, bool markup)
        {
            // When a unit price is unknown or below 1, the result is 0 with no lot price.
            if (unit < 1) return 0;
            lot = Math.Clamp(lot, 1, 10000);
            // The sell-side discount stops at 99%, so the factor never reaches zero.
            pct = Math.Clamp(pct, 0, markup ? 1000 : 99);
            long f = markup ? 100 + pct : 100 - pct;
            // Rounds to nearest: a unit of 13, a lot of 4 and a markup of 10% give
            // (13·4·110+50)/100 = 57.
            long v = ((long)unit * lot * f + 50) / 100;
            return v < 1 || v > 10000000 ? 0 : (int)v;
        }

        // Сделки одной пары за один день схлопываются в строку: иначе каждая партия копила бы свою строку
        static void Merge(List<PlayerPriceDeal> l, int day, int qty, long sum, string owner, string who)
        {
            for (int i = 0; i < l.Count; i++)
            {
                PlayerPriceDeal d = l[i];
                // A row matches only when the day, the stall owner and the buyer all match; any
                // other pair or day gets a new row.
                if (d != null && d.D == day && d.O == owner && d.C == who)
                {
                    d.Q += qty; d.S += sum;
                    // Ageing and the cap run on every write, so a list never grows beyond Cap
                    // between full sweeps.
                    DropOld(l, day);
                    return;
                }
            }
            l.Add(new PlayerPriceDeal { D = day, Q = qty, S = sum, O = owner ?? "", C = who ?? "" });
            DropOld(l, day);
        }

        // Старше окна — долой; сверх потолка уходят самые ранние строки.
        static void DropOld(List<PlayerPriceDeal> l, int day)
        {
            int from = day - Math.Max(1, TorgConfig.Current.PlayerPriceDays) + 1;
            int n = 0;
            for (int i = 0; i < l.Count; i++)
                if (l[i] != null && l[i].D >= from) l[n++] = l[i];
            if (n < l.Count) l.RemoveRange(n, l.Count - n);
            if (l.Count > Cap) l.RemoveRange(0, l.Count - Cap);
        }

        static bool TrimBook(PlayerPriceBook book, int today)
        {
            if (book?.Items == null || book.Items.Count == 0) return false;
            int from = today - Math.Max(1, TorgConfig.Current.PlayerPriceDays) + 1;
            List<string> empty = new List<string>();
            bool changed = false;
            foreach (var kv in book.Items)
            {
                // Null entries are removed along with items whose lists both became empty.
                if (kv.Value == null) { empty.Add(kv.Key); continue; }
                if (TrimList(kv.Value.Sell, from)) changed = true;
                if (TrimList(kv.Value.Buy, from)) changed = true;
                if (kv.Value.Sell.Count == 0 && kv.Value.Buy.Count == 0) empty.Add(kv.Key);
            }
            for (int i = 0; i < empty.Count; i++) { book.Items.Remove(empty[i]); changed = true; }
            // Потолок кодов общий на сервер: сверх него выселяются самые давние.
            if (book.Items.Count > CodeCap && Evict(book)) changed = true;
            return changed;
        }

        static bool TrimList(List<PlayerPriceDeal> l, int from)
        {
            if (l == null) return false;
            int n = 0;
            for (int i = 0; i < l.Count; i++)
                if (l[i] != null && l[i].D >= from) l[n++] = l[i];
            // Ничего не выпало и потолок не превышен — список не менялся.
            if (n == l.Count && l.Count <= Cap) return false;
            if (n < l.Count) l.RemoveRange(n, l.Count - n);
            if (l.Count > Cap) l.RemoveRange(0, l.Count - Cap);
            return true;
        }

        // Сверх потолка удаляются коды с самой давней последней сделкой.
        static bool Evict(PlayerPriceBook book)
        {
            bool any = false;
            while (book.Items.Count > CodeCap)
            {
                string pick = null;
                // Each pass scans every item once and removes the one whose newest row is oldest;
                // on ties the first one met is removed.
                int pickDay = int.MaxValue;
                foreach (var kv in book.Items)
                {
                    int d = LastDay(kv.Value);
                    if (d < pickDay) { pickDay = d; pick = kv.Key; }
                }
                // The loop stops if nothing could be removed.
                if (pick == null || !book.Items.Remove(pick)) break;
                any = true;
            }
            return any;
        }

        static int LastDay(PlayerPriceItem it)
        {
            // An item with no rows reports day 0, so it is evicted first.
            int d = 0;
            if (it == null) return 0;
            for (int i = 0; i < it.Sell.Count; i++) if (it.Sell[i] != null && it.Sell[i].D > d) d = it.Sell[i].D;
            for (int i = 0; i < it.Buy.Count; i++) if (it.Buy[i] != null && it.Buy[i].D > d) d = it.Buy[i].D;
            return d;
        }

        static string Norm(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            try { return new AssetLocation(code).ToShortString(); }
            catch (Exception) { return code; }
        }

        static void Reply(BEStall be, IServerPlayer sp, QuotePacket p, int price, int deals, int shops, bool far, string key)
        {
            // Replies go out only through the server API; on any other side nothing is sent.
            if (!(be.Api is ICoreServerAPI sapi)) return;
            QuoteReply rep = new QuoteReply
            { Buy = p.Buy, At = p.At, Price = price, Deals = deals, Shops = shops,
              Far = far, Code = p.Code ?? "", Key = key ?? "" };
            sapi.Network.SendBlockEntityPacket(sp, be.Pos, BEStall.PktQuote,
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rep)));
        }

        /// <summary>
        /// Errors show up as in-game error text in the player's own language.
        /// </summary>
        static void Fail(IServerPlayer sp, string key)
        { sp.SendIngameError("evrorex-stall", Lang.GetL(sp.LanguageCode, key)); }
    }
}
