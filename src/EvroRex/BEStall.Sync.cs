/*
 * Handles the stall's client–server packets, its hover text, saving and loading, co-owner
 * management and the opening of client windows. Per-place state lives in parallel arrays indexed
 * by place (Goods, Price, Lot, Limit, LimitDays, RefUnit, RefSimilar), next to Orders, Partners
 * and the stock inventory. ToTreeAttributes writes this state under fixed keys and
 * FromTreeAttributes reads the same keys back, so the two must always change together. The server
 * save also carries market and keeper settings to the client. On the client, loading rebuilds
 * meshes, closes the owner window if the viewer lost ownership and raises Synced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Newtonsoft.Json;

using LHCore;
using static LHCore.Log;
namespace EvroRex
{
	public partial class BEStall : BlockEntity
	{
		public override void OnReceivedServerPacket(int packetid, byte[] data)
		{
			// Only quote replies are handled here, and only while the owner window is open; a
			// quote that arrives with no window falls through to the base handler.
			if (packetid == PktQuote && ownerDlg != null)
			{
				// Null data becomes an empty byte array before decoding; any decode failure is
				// logged with the stall position and swallowed, and the packet still never reaches
				// the base handler.
				try { ownerDlg.OnQuote(JsonConvert.DeserializeObject<QuoteReply>(Encoding.UTF8.GetString(data ?? Array.Empty<byte>()))); }
				catch (Exception e) { Api?.Logger.Warning("[evrorex] ответ цены {0}: {1}", Pos, e.Message); }
				return;
			}
			base.OnReceivedServerPacket(packetid, data);
		}

		/// <summary>клиент→сервер: одна команда по номеру, полезная нагрузка — JSON (или байты)</summary>
		public void Send(int id, object payload)
		{
			// On the server this is a no-op.
			if (!(Api is ICoreClientAPI capi)) return;
			// A null payload sends no body, a byte array is sent unchanged, and anything else goes
			// as UTF-8 JSON, so the receiving side must decode each command id the same way.
			byte[] bytes = payload == null ? null
				: (payload is byte[] raw ? raw : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
			capi.Network.SendBlockEntityPacket(Pos, id, bytes);
		}

		// ---------- вид (для подсказки и окна хозяина) ----------

		/// <summary>цена лота: одна штука — просто цена, лот больше — «цена за лот»</summary>
		public static string PriceLine(int price, int lot)
		{
			// Zero or negative price means not for sale; a lot of 1 or less shows the bare price,
			// while price 12 with lot 5 shows the per-lot line with 5 and the formatted 12.
			if (price <= 0) return Lang.Get("evrorex:stall-notforsale-short");
			return lot <= 1 ? SyriLor.Format(price) : Lang.Get("evrorex:stall-priceper", lot, SyriLor.Format(price));
		}

        /// <summary>что место примет — по модулю и режиму ячейки</summary>
        public virtual string SlotHint(int at)
        {
			string shelf = ModuleOf(at);
			int mode = PlaceMode(at);
			// Mode 10 is tested first, so it overrides every module; a quarter of 0.99 or more
			// picks the yard text, anything lower the platform text.
			if (mode == 10) return Lang.Get(QuarterOf(at) >= 0.99f ? "evrorex:slot-yard" : "evrorex:slot-platform");
			if (shelf == "books") return Lang.Get("evrorex:slot-books");
			// витрины по форме ячейки, а не по коду товара
			if (mode == 7 || (mode == 0 && StallGoods.ShelfLike(shelf)))
				return Lang.Get(shelf == "crockery" ? "evrorex:slot-crockery" : "evrorex:slot-shelf");
			// Mode 4 picks barrel when the module takes liquids, else sack for the sacks module,
			// else a generic container; anything unmatched falls back to the module's own hint
			// key.
			if (mode == 4) return Lang.Get(StallGoods.LiquidOk(shelf) ? "evrorex:slot-barrel"
				: shelf == "sacks" ? "evrorex:slot-sack" : "evrorex:slot-container");
			if (mode == 6) return Lang.Get("evrorex:slot-pot");
			return Lang.Get(StallGoods.HintKey(shelf));
		}

		public void Describe(IPlayer forPlayer, StringBuilder sb)
		{
			// own is true for both the main owner and co-owners; the first line tells them apart,
			// and a missing owner name shows as "?".
			bool own = IsOwnerHere(forPlayer);
			// хозяин, совладелец или чужой
			sb.AppendLine(own ? (IsMainOwner(forPlayer) ? Lang.Get("evrorex:stall-yours")
				: Lang.Get("evrorex:stall-partner-yours", string.IsNullOrEmpty(OwnerName) ? "?" : OwnerName))
				: Lang.Get("evrorex:stall-of", string.IsNullOrEmpty(OwnerName) ? "?" : OwnerName));
			if (Partners.Count > 0)
				sb.AppendLine(Lang.Get("evrorex:stall-partners", string.Join(", ", Partners.ConvertAll(x => x.Name))));

			// A negative result means no place is targeted and leads to the stall-wide goods count
			// instead.
			int slot = Pick(forPlayer);
			if (slot >= 0)
			{
				var g = Goods[slot];
				// The empty-place line is shown to everyone; owners then see what the place
				// accepts, while visitors see goods details only for a filled place.
				if (g == null) sb.AppendLine(Lang.Get("evrorex:stall-place-empty"));
				if (own)
				{
					sb.AppendLine(Lang.Get("evrorex:stall-slot-accepts", SlotHint(slot)));
				}
				else if (g != null)
				{
					if (IsLiquidPlace(slot))
					{
						// жидкость: сколько литров и почём
						var lg = LiquidOf(g);
						// Litres use invariant culture with at most one decimal, e.g. 7.54 shows
						// as "7.5" and 12.0 as "12".
						sb.AppendLine(Lang.Get("evrorex:stall-liquid-line", lg?.GetName() ?? g.GetName(), LitresAt(slot).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
						// Liquid places show a price per litre rather than a per-lot line.
						sb.AppendLine(Price[slot] > 0 ? Lang.Get("evrorex:stall-perlitre", SyriLor.Format(Price[slot])) : Lang.Get("evrorex:stall-notforsale-short"));
						if (!own) sb.AppendLine(Lang.Get("evrorex:stall-liquid-how"));
					}
					else
					{
						sb.AppendLine(g.GetName() + " × " + Available(slot));
						sb.AppendLine(PriceLine(Price[slot], Lot[slot]));
						if (Limited(slot)) sb.AppendLine(LimitLine(slot));
					}
				}
			}
			else
			{
				int stocked = 0;
				// Counts filled places against the total number of places.
				foreach (var g in Goods) if (g != null) stocked++;
				sb.AppendLine(Lang.Get("evrorex:stall-goodscount", stocked, Goods.Length));
			}
			// Takings are shown only to owners and co-owners.
			if (own && Cash > 0) sb.AppendLine(Lang.Get("evrorex:stall-cash", SyriLor.Format(Cash)));

			var ch = CharterOf;
			// Only the first matching market line is printed: outside a market, market owned by
			// this owner, no signed charter, revoked charter, charter signed for a different
			// market owner, and finally a valid charter.
			if (!InMarket) sb.AppendLine(Lang.Get("evrorex:market-free-line"));
			else if (OwnMarket) sb.AppendLine(Lang.Get("evrorex:market-own-line", MarketOwner));
			else if (ch == null || !ch.Signed) sb.AppendLine(Lang.Get(own ? "evrorex:charter-none-own" : "evrorex:charter-none"));
			else if (ch.Revoked) sb.AppendLine(Lang.Get("evrorex:charter-revoked-line", ch.SignerName));
			else if (!CharterFits) sb.AppendLine(Lang.Get("evrorex:charter-foreign-line", ch.SignerName, MarketOwner));
			else sb.AppendLine(Lang.Get("evrorex:charter-line", ch.SignerName, ch.Sell, ch.Buy));

			if (Keeper != null)
				sb.AppendLine(Lang.Get("evrorex:keeper-line", Keeper.Name, Keeper.Level));
			if (own && TaxTotal > 0) sb.AppendLine(Lang.Get("evrorex:tax-own", SyriLor.Format(TaxTotal)));
			// Any viewer sees their own tax share; a null player counts as zero.
			long mine = forPlayer == null ? 0 : TaxFor(forPlayer.PlayerUID);
			if (mine > 0) sb.AppendLine(Lang.Get("evrorex:tax-yours", SyriLor.Format(mine)));

			// число занятых товарных слотов — только хозяину
			if (own)
			{
				int used = 0;
				// The count is capped by stock.Count so that a StockShown larger than the
				// inventory cannot index past its end.
				for (int i = 0; i < Math.Min(StockShown, stock.Count); i++) if (!stock[i].Empty) used++;
				sb.AppendLine(Lang.Get("evrorex:stall-stock-info", used, StockShown));
			}

			// заказы на скупку: не больше четырёх строк; чужим — подсказка, как продать
			int shown = 0;
			// Only orders with positive want and price are listed; the first one prints the
			// heading, orders one to four print lines, and a fifth prints the ellipsis and stops.
			foreach (var o in Orders) if (o.Want > 0 && o.Price > 0)
			{
				if (shown++ == 0) sb.AppendLine(Lang.Get("evrorex:order-describe-head"));
				if (shown > 4) { sb.AppendLine("  …"); break; }
				// The code is resolved as a block or an item according to the flag; if it cannot
				// be resolved, the raw code is shown.
				var coll = o.Block ? (CollectibleObject)Api.World.GetBlock(new AssetLocation(o.Code))
					: Api.World.GetItem(new AssetLocation(o.Code));
				string name = coll != null ? new ItemStack(coll, 1).GetName() : o.Code;
				// Crown stalls omit the wanted count.
				sb.AppendLine(Crown
					? Lang.Get("evrorex:order-describe-crown", name, PriceLine(o.Price, o.LotN))
					: Lang.Get("evrorex:order-describe", name, PriceLine(o.Price, o.LotN), o.Want));
			}
			if (shown > 0 && !own) sb.AppendLine(Lang.Get("evrorex:order-describe-how"));
		}

		public override void ToTreeAttributes(ITreeAttribute tree)
		{
			base.ToTreeAttributes(tree);
			// Null strings are saved as empty strings, which load back as empty rather than null.
			tree.SetString("owner", OwnerUid ?? "");
			tree.SetString("ownerName", OwnerName ?? "");
			// Optional keys are removed when there is nothing to write, so a value left from an
			// earlier write into the same tree cannot be read back.
			if (Partners.Count > 0) tree.SetString("partners", JsonConvert.SerializeObject(Partners));
			else tree.RemoveAttribute("partners");
			tree.SetLong("cash", Cash);
			tree.SetString("decor", Decor ?? "");
			tree.SetString("shopName", ShopName ?? "");
			if (Crown) tree.SetBool("lhcrown", true); else tree.RemoveAttribute("lhcrown");
			tree.RemoveAttribute("qsell");
			tree.RemoveAttribute("qbuy");

			// n sizes every per-place array on load; each place i uses the keys g, p, l and, only
			// when its limit is positive, lim and limd.
			tree.SetInt("n", Goods.Length);
			for (int i = 0; i < Goods.Length; i++)
			{
				if (Goods[i] != null) tree.SetItemstack("g" + i, Goods[i]);
				else tree.RemoveAttribute("g" + i);
				tree.SetInt("p" + i, Price[i]); tree.SetInt("l" + i, Lot[i]);
				if (i < Limit.Length && Limit[i] > 0) { tree.SetInt("lim" + i, Limit[i]); tree.SetInt("limd" + i, LimitDays[i]); }
				else { tree.RemoveAttribute("lim" + i); tree.RemoveAttribute("limd" + i); }
			}
			if (Takes.Count > 0) tree.SetString("takes", JsonConvert.SerializeObject(Takes));
			else tree.RemoveAttribute("takes");
			if (Discounts.Count > 0) tree.SetString("discounts", JsonConvert.SerializeObject(Discounts));
			else tree.RemoveAttribute("discounts");
			tree.SetFloat("ofac", overFactorSynced);
			// The reference unit and its similar flag are saved only when positive and when i lies
			// inside RefUnit.
			for (int i = 0; i < Goods.Length; i++)
				if (i < RefUnit.Length && RefUnit[i] > 0f)
				{ tree.SetFloat("ref" + i, RefUnit[i]); tree.SetBool("refs" + i, RefSimilar[i]); }
				else { tree.RemoveAttribute("ref" + i); tree.RemoveAttribute("refs" + i); }
			tree.SetString("log", JsonConvert.SerializeObject(Log));
			tree.SetString("orders", JsonConvert.SerializeObject(Orders));
			// принятые хозяином вещи взяты у покупателя и живут только тут -
			// без этого при снятии лавки они сгорают
			var recvTree = new TreeAttribute();
			// Keys take the form order index, underscore, stack index; the loader reads k upward
			// until the first missing key, so indices must stay contiguous.
			for (int i = 0; i < Orders.Count; i++)
				for (int k = 0; k < Orders[i].Recv.Count; k++)
					recvTree.SetItemstack(i + "_" + k, Orders[i].Recv[k]);
			tree["orderRecv"] = recvTree;
			var sub = new TreeAttribute();
			stock.ToTreeAttributes(sub);
			tree["stock"] = sub;
			if (Charter != null) tree.SetItemstack("charter", Charter);
			else tree.RemoveAttribute("charter");
			tree.SetString("taxes", JsonConvert.SerializeObject(Taxes));
			if (Keeper != null) tree.SetString("keeper", JsonConvert.SerializeObject(Keeper));
			else tree.RemoveAttribute("keeper");
			tree.SetString("keeperNote", KeeperNote ?? "");
			// рынок и настройки лавочника знает только сервер - передаём их клиенту
			if (Api?.Side == EnumAppSide.Server)
			{
				tree.SetBool("inMarket", inMarketSynced);
				tree.SetString("mktOwner", marketOwnerSynced ?? "");
				tree.SetString("mktUid", marketUidSynced ?? "");
				// Config is read at save time, so a config change reaches clients on the next
				// sync.
				var kcfg = TorgConfig.Current;
				tree.SetInt("kwage", kcfg.KeeperWagePerDay);
				tree.SetInt("khire", kcfg.KeeperHireDays);
				tree.SetString("klvl", JsonConvert.SerializeObject(kcfg.KeeperLevelXp));
			}
			// Runs last; subtypes must write under their own keys so they do not clash with the
			// ones above.
			SaveExtra(tree);
		}

		/// <summary>клиентский пакет диалога; у базовой лавки нечего менять</summary>
		protected virtual void OnSlotPacket(StallSlotPacket p, IServerPlayer sp) { }

		/// <summary>расширения подтип пишет в свой ключ</summary>
		protected virtual void SaveExtra(ITreeAttribute tree) { }
		protected virtual void LoadExtra(ITreeAttribute tree, IWorldAccessor world) { }

		/// <summary>игрок по имени: сначала среди тех, кто в сети, потом по последнему известному имени</summary>
		bool FindPlayer(string name, out string uid, out string shown)
		{
			uid = null; shown = null;
			// Empty names and names longer than 64 characters are rejected before any lookup.
			name = (name ?? "").Trim();
			if (name.Length == 0 || name.Length > 64) return false;
			// Online players match case-insensitively and return their exact spelling.
			foreach (var p in Api.World.AllOnlinePlayers)
				if (string.Equals(p?.PlayerName, name, StringComparison.OrdinalIgnoreCase))
				{ uid = p.PlayerUID; shown = p.PlayerName; return true; }
			try
			{
				// The offline lookup works only on the server; failures are swallowed and leave
				// uid null.
				var data = (Api as ICoreServerAPI)?.PlayerData?.GetPlayerDataByLastKnownName(name);
				// The typed name is used when no last known name is stored.
				if (data != null) { uid = data.PlayerUID; shown = data.LastKnownPlayername ?? name; }
			}
			catch (Exception) { }
			return !string.IsNullOrEmpty(uid);
		}

		public bool AddPartner(IServerPlayer by, string name)
		{
			if (by == null || Api?.Side != EnumAppSide.Server) return false;
			// Only the main owner or an admin may add a partner; the later checks reject the
			// owner, duplicates and a ninth partner, in that order.
			if (!IsMainOwner(by) && !BlockStall.IsAdmin(by)) { Err(by, "evrorex:partner-denied"); return false; }
			if (!FindPlayer(name, out var uid, out var shown)) { Err(by, "evrorex:transfer-noplayer", (name ?? "").Trim()); return false; }
			if (uid == OwnerUid) { Err(by, "evrorex:partner-isowner", shown); return false; }
			if (IsPartner(uid)) { Err(by, "evrorex:partner-already", shown); return false; }
			if (Partners.Count >= 8) { Err(by, "evrorex:partner-max", 8); return false; }
			Partners.Add(new StallPartner { Uid = uid, Name = shown });
			Journal(by, "partneradd", shown);
			Api.Logger.Notification("[evrorex] лавка {0} ({1}): совладелец {2} (позвал {3})",
				Pos, OwnerName, shown, by.PlayerName);
			by.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(by.LanguageCode, "evrorex:partner-added", shown),
				EnumChatType.Notification);
			// The new partner is told only if online, playing, and not the same player who added
			// them.
			if (Api.World.PlayerByUid(uid) is IServerPlayer there
				&& there.ConnectionState == EnumClientState.Playing && there.PlayerUID != by.PlayerUID)
				there.SendMessage(GlobalConstants.GeneralChatGroup,
					Lang.GetL(there.LanguageCode, "evrorex:partner-got", OwnerName, Pos.X, Pos.Y, Pos.Z),
					EnumChatType.Notification);
			Sound("game:sounds/effect/latch", by);
			// MarkDirty(true) sends the new partner list to clients.
			MarkDirty(true);
			return true;
		}

		public bool RemovePartner(IServerPlayer by, string who)
		{
			if (by == null || Api?.Side != EnumAppSide.Server) return false;
			// Matches by UID first, then by trimmed, case-insensitive name.
			var p = Partners.Find(q => q.Uid == who)
				?? Partners.Find(q => string.Equals(q.Name, (who ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
			if (p == null) { Err(by, "evrorex:partner-none", who); return false; }
			// A co-owner may always remove themselves; removing someone else takes the main owner
			// or an admin.
			bool self = p.Uid == by.PlayerUID;
			if (!self && !IsMainOwner(by) && !BlockStall.IsAdmin(by)) { Err(by, "evrorex:partner-denied"); return false; }
			Partners.Remove(p);
			// ушедшему закрываем открытый склад лавки
			Journal(by, self ? "partnerleave" : "partnerdel", p.Name);
			if (Api.World.PlayerByUid(p.Uid) is IServerPlayer lost)
			{
				// Closing the stock inventory for a player who no longer holds it must not abort
				// the removal, so errors are ignored.
				try { lost.InventoryManager?.CloseInventory(stock); } catch (Exception) { }
				// A player leaving on their own is not also sent the lost-partner message.
				if (lost.ConnectionState == EnumClientState.Playing && !self)
					lost.SendMessage(GlobalConstants.GeneralChatGroup,
						Lang.GetL(lost.LanguageCode, "evrorex:partner-lost", OwnerName), EnumChatType.Notification);
			}
			Api.Logger.Notification("[evrorex] лавка {0} ({1}): {2} больше не совладелец ({3})",
				Pos, OwnerName, p.Name, by.PlayerName);
			by.SendMessage(GlobalConstants.GeneralChatGroup,
				Lang.GetL(by.LanguageCode, self ? "evrorex:partner-left" : "evrorex:partner-removed", p.Name, OwnerName),
				EnumChatType.Notification);
			MarkDirty(true);
			return true;
		}

		/// <summary>коронная лавка: её администратор открывает окно хозяина вместо окна покупки</summary>
		public void OpenCrownDesk()
		{
			// Works only on a client, for a crown stall, for a crown admin; the buy window is
			// closed first so the two windows never show together.
			if (!Crown || !(Api is ICoreClientAPI capi) || !BlockStall.IsCrownAdmin(capi.World.Player)) return;
			buyDlg?.TryClose();
			OpenOwner();
		}

		void OpenOwner()
		{
			if (!(Api is ICoreClientAPI capi)) return;
			// Calling this while the window is open closes it, so it acts as a toggle.
			if (ownerDlg?.IsOpened() == true) { ownerDlg.TryClose(); return; }
			ownerDlg = new GuiDialogStallOwner(this, capi);
			// A dialog that reports a duplicate returns before anything opens or any packet is
			// sent.
			if (ownerDlg.IsDuplicate) return;
			// Clearing the field on close lets the next call create a fresh window.
			ownerDlg.OnClosed += () => ownerDlg = null;
			ownerDlg.TryOpen();
			// Opening the stock inventory on the client yields a packet that the server needs in
			// order to open the same inventory.
			capi.Network.SendPacketClient(stock.Open(capi.World.Player));
			// просим у сервера свежие продажи
			capi.Network.SendBlockEntityPacket(Pos, 1000, null);
		}

		protected void OpenBuy(int focus, bool orders = false)
		{
			if (!(Api is ICoreClientAPI capi)) return;
			// A window that is already open is refocused instead of being opened again.
			if (buyDlg?.IsOpened() == true) { buyDlg.Focus(focus, orders); return; }
			buyDlg = new GuiDialogStallBuy(this, capi, focus, orders);
			if (buyDlg.IsDuplicate) return;
			buyDlg.OnClosed += () => buyDlg = null;
			buyDlg.TryOpen();
		}

		public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
		{
			base.FromTreeAttributes(tree, world);
			OwnerUid = tree.GetString("owner", "");
			OwnerName = tree.GetString("ownerName", "");
			// Partners are reset first, so bad or missing JSON leaves an empty list instead of old
			// entries.
			Partners = new List<StallPartner>();
			try
			{
				var rawPartners = tree.GetString("partners", null);
				if (!string.IsNullOrEmpty(rawPartners))
					Partners = JsonConvert.DeserializeObject<List<StallPartner>>(rawPartners) ?? new List<StallPartner>();
			}
			catch (Exception) { }
			Cash = tree.GetLong("cash", 0);
			Decor = tree.GetString("decor", "");
			Crown = tree.GetBool("lhcrown", false);
			ShopName = tree.GetString("shopName", "");

			int n = tree.GetInt("n", 0);
			// All per-place arrays are rebuilt at size n, so every index below n is valid even
			// when keys are missing.
			Goods = new ItemStack[n]; Price = new int[n]; Lot = new int[n]; Limit = new int[n]; LimitDays = new int[n];
			for (int i = 0; i < n; i++)
			{
				Goods[i] = tree.GetItemstack("g" + i, null);
				// Stacks that cannot be resolved against the world are dropped, leaving the place
				// empty.
				if (Goods[i] != null && (!Goods[i].ResolveBlockOrItem(world) || Goods[i].Collectible == null)) Goods[i] = null;
				Price[i] = tree.GetInt("p" + i, 0);
				// Lot is at least 1, Limit at least 0 and LimitDays at least 1, e.g. a saved lot
				// of 0 loads as 1.
				Lot[i] = Math.Max(1, tree.GetInt("l" + i, 1));
				Limit[i] = Math.Max(0, tree.GetInt("lim" + i, 0));
				LimitDays[i] = Math.Max(1, tree.GetInt("limd" + i, 1));
			}
			Discounts = new List<StallDiscount>();
			try { var raw = tree.GetString("discounts", null); if (!string.IsNullOrEmpty(raw)) Discounts = JsonConvert.DeserializeObject<List<StallDiscount>>(raw) ?? new List<StallDiscount>(); }
			catch (Exception) { }
			// With no saved value the factor defaults to 2.5.
			overFactorSynced = tree.GetFloat("ofac", 2.5f);
			RefUnit = new float[n]; RefSimilar = new bool[n];
			for (int i = 0; i < n; i++)
			{ RefUnit[i] = tree.GetFloat("ref" + i, 0f); RefSimilar[i] = tree.GetBool("refs" + i, false); }
			Takes = new Dictionary<string, Dictionary<string, StallTake>>();
			try { var raw = tree.GetString("takes", null); if (!string.IsNullOrEmpty(raw)) Takes = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, StallTake>>>(raw) ?? new(); }
			catch (Exception) { }
			// Corrupt log or orders JSON loads as an empty list.
			try { Log = JsonConvert.DeserializeObject<List<StallSale>>(tree.GetString("log", "[]")) ?? new List<StallSale>(); }
			catch (Exception) { Log = new List<StallSale>(); }
			try { Orders = JsonConvert.DeserializeObject<List<BuyOrder>>(tree.GetString("orders", "[]")) ?? new List<BuyOrder>(); }
			catch (Exception) { Orders = new List<BuyOrder>(); }
			if (Crown && world != null && world.Side == EnumAppSide.Server && world.Calendar != null)
			{
				// старые заказы приводим к новому виду и догоняем пропущенные дни
				int day = (int)world.Calendar.TotalDays + 1;
				foreach (var o in Orders) { CrownBuy.Migrate(o); CrownBuy.CatchUp(o, day); }
			}
			var recvTree = tree["orderRecv"] as ITreeAttribute;
			if (recvTree != null)
				for (int i = 0; i < Orders.Count; i++)
					for (int k = 0; recvTree.HasAttribute(i + "_" + k); k++)
					{
						var st = recvTree.GetItemstack(i + "_" + k, null);
						st?.ResolveBlockOrItem(world);
						// Stacks are appended to the Recv list of the matching loaded order;
						// stacks with no resolvable collectible are skipped.
						if (st?.Collectible != null) Orders[i].Recv.Add(st);
					}
			if (tree["stock"] is ITreeAttribute sub)
			{
				stock.FromTreeAttributes(sub);
				for (int i = 0; i < stock.Count; i++) stock[i].Itemstack?.ResolveBlockOrItem(world);
			}
			Charter = tree.GetItemstack("charter", null);
			Charter?.ResolveBlockOrItem(world);
			// A charter that cannot be resolved is discarded.
			if (Charter?.Collectible == null) Charter = null;
			try { Taxes = JsonConvert.DeserializeObject<List<TaxShare>>(tree.GetString("taxes", "[]")) ?? new List<TaxShare>(); }
			catch (Exception) { Taxes = new List<TaxShare>(); }
			var rawK = tree.GetString("keeper", null);
			try { Keeper = string.IsNullOrEmpty(rawK) ? null : JsonConvert.DeserializeObject<StallKeeper>(rawK); }
			catch (Exception) { Keeper = null; }
			KeeperNote = tree.GetString("keeperNote", "");
			inMarketSynced = tree.GetBool("inMarket", false);
			marketOwnerSynced = tree.GetString("mktOwner", "");
			marketUidSynced = tree.GetString("mktUid", "");
			// настройки лавочника клиент получает только отсюда
			if (world != null && world.Side == EnumAppSide.Client)
			{
				// Defaults are 10 and 7 when the keys are missing; a non-empty level list replaces
				// the whole client config entry.
				KeeperWageSynced = tree.GetInt("kwage", 10);
				KeeperHireSynced = tree.GetInt("khire", 7);
				try { var l = JsonConvert.DeserializeObject<int[]>(tree.GetString("klvl", "")); if (l != null && l.Length > 0) TorgConfig.Current.KeeperLevelXp = l; }
				catch (Exception) { }
			}
			LoadExtra(tree, world);
			// Places are read only once Api is set; a load that runs before initialization skips
			// this step.
			if (Api != null) ReadPlaces();
			dataVer++;
			if (Api is ICoreClientAPI capi)
			{
				// The flag is reset before the rebuild, so the stall is marked dirty only when
				// this rebuild changed meshes.
				meshesChanged = false;
				RebuildMeshes(capi);
				if (meshesChanged) MarkDirty(true);
				// лавка больше не твоя - окно хозяина закрываем (кроме администратора коронной лавки)
				if (ownerDlg != null && !IsOwnerHere(capi.World.Player)
					&& !(Crown && BlockStall.IsCrownAdmin(capi.World.Player)))
					try { ownerDlg.TryClose(); } catch (Exception) { }
				// Exceptions from Synced subscribers are swallowed so loading always completes.
				try { Synced?.Invoke(); } catch (Exception) { }
			}
		}
	}
}
