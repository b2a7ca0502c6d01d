/*
 * Counts coins lying in the world chunk by chunk and reports where they are. Each chunk scan
 * produces a CensusRec of sums, spots and a fingerprint, and Put keeps it under the chunk key in
 * data fetched from TorgSystem. Step runs every second and works through a snapshot of loaded
 * chunk keys, Budget at a time. ScanAll rescans everything at most once per FullScanMinMs and is
 * called before the text reports. AllSpots merges the stored chunk spots with live player purses,
 * saved offline purses and stall tills and taxes, and WhereText and Summary format the results
 * with localized names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace EvroRex
{
	// Перепись монет мира: в каких местах (лавки, банкоматы, хранилища, земля, существа) и сколько лежит.
	// Копится по чанкам: за тик обходится часть загруженных чанков, снимок каждого хранится по ключу чанка.
	public class CensusRec
	{
		public long Chests, Ground, Changers; // суммы по видам мест
		public int Places, D;                  // число мест; день снимка
		public long H;                        // отпечаток содержимого
		/// <summary>
		/// Every spot with a positive sum found in the chunk, in scan order; Places equals its
		/// count.
		/// </summary>
		public List<MoneySpot> L = new List<MoneySpot>();
	}
	/// <summary>
	/// One record per chunk key. Chunks with no coins have no entry, and entries stay after their
	/// chunk unloads.
	/// </summary>
	public class MoneyCensusData { public Dictionary<long, CensusRec> By = new Dictionary<long, CensusRec>(); }

	public static class MoneyCensus
	{
		public const string Key = "moneycensus";
		/// <summary>
		/// With 1000 loaded chunks, a full pass takes three ticks (400, 400, 200), and the fourth
		/// tick refills the queue.
		/// </summary>
		private const int Budget = 400; // чанков за тик — главный поток

		// полный обход — не чаще раза в минуту
		private const int FullScanMinMs = 60000;
		public const int SendMax = 1500;

		private static ICoreServerAPI sapi;
		private static long tickId;
		private static TorgSystem Torg { get { return TorgSystem.Instance; } }
		private static readonly List<long> queue = new List<long>();
		private static int  cursor;

		public static void Start(ICoreServerAPI api)
		{
			sapi = api; queue.Clear(); cursor = 0; lastFullMs = long.MinValue;
			// Runs Step every 1000 ms after an initial 3000 ms delay; the returned id is what Stop
			// unregisters.
			tickId = api.Event.RegisterGameTickListener(delegate (float dt) { Step(); }, 1000, 3000);
		}
		public static void Stop()
		{
			try { if (sapi != null && tickId != 0L) { sapi.Event.UnregisterGameTickListener(tickId); } } catch (Exception) { }
			sapi = null; tickId = 0L; queue.Clear(); cursor = 0;
		}

		// За тик — до Budget чанков из очереди; когда очередь пройдена — новый круг по загруженным чанкам.
		private static void Step()
		{
			if (sapi == null || Torg == null) { return; }
			try
			{
				var all = sapi.WorldManager.AllLoadedChunks;
				// Refills only once the previous snapshot is used up, so chunks loaded mid-pass
				// wait for the next pass.
				if (cursor >= queue.Count) { queue.Clear(); queue.AddRange(all.Keys); cursor = 0; }
				MoneyCensusData data = Torg.Get<MoneyCensusData>(Key);
				// Adding 1 means a stored day of 0 can only mean "not yet counted": a TotalDays of
				// 4.7 gives day 5.
				int today = (int)sapi.World.Calendar.TotalDays + 1; // 0 — «ещё не считан»
				bool dirty = false;
				for (int n = 0; n < Budget && cursor < queue.Count; n++, cursor++)
				{
					long k = queue[cursor];
					// A chunk that unloaded since the snapshot is skipped, but its stored record
					// is kept.
					if (!all.TryGetValue(k, out IServerChunk ch) || ch == null) { continue; }
					dirty |= Put(data, k, ScanChunk(ch, today), today);
				}
				// Marks the data dirty only when some chunk's record really changed, so unchanged
				// passes cause no write.
				if (dirty) { Torg.MarkDirty(Key); }
			}
			catch (Exception ex) { sapi.Logger.Warning("[evrorex] перепись монет: {0}", ex.Message); }
		}
		// Время последнего полного обхода; long.MinValue — обхода ещё не было.
		private static long lastFullMs = long.MinValue;

		// Полный обход всех загруженных чанков, не чаще раза в FullScanMinMs.
		public static void ScanAll(ICoreServerAPI api)
		{
			if (Torg == null) { return; }
			long now = api.World.ElapsedMilliseconds;
			// The first call always runs, because long.MinValue means no scan has happened; after
			// that, calls within 60000 ms of the last scan return at once.
			if (lastFullMs != long.MinValue && now - lastFullMs < FullScanMinMs) { return; }
			lastFullMs = now;
			MoneyCensusData data = Torg.Get<MoneyCensusData>(Key);
			int today = (int)api.World.Calendar.TotalDays + 1;
			bool dirty = false;
			foreach (KeyValuePair<long, IServerChunk> kv in api.WorldManager.AllLoadedChunks)
			{
				if (kv.Value == null) { continue; }
				dirty |= Put(data, kv.Key, ScanChunk(kv.Value, today), today);
			}
			if (dirty) { Torg.MarkDirty(Key); }
		}

		public static CensusTotal Total()
		{
			var t = new CensusTotal();
			if (Torg == null) { return t; }
			foreach (CensusRec r in Torg.Get<MoneyCensusData>(Key).By.Values)
			{
				// Chunks counts stored records, meaning only chunks that held coins.
				t.Chests += r.Chests; t.Ground += r.Ground; t.Changers += r.Changers; t.Places += r.Places; t.Chunks++;
			}
			return t;
		}

		// Все места с монетами: снимки чанков, кошельки игроков, кассы и налоги прилавков.
		public static List<MoneySpot> AllSpots(ICoreServerAPI api)
		{
			var r = new List<MoneySpot>();
			TorgSystem t = Torg;
			if (t == null) { return r; }
			int today = (int)api.World.Calendar.TotalDays + 1;
			foreach (CensusRec rec in t.Get<MoneyCensusData>(Key).By.Values)
			{
				if (rec.L == null) { continue; }
				// Sets the day on the stored spot objects themselves before returning them.
				foreach (MoneySpot s in rec.L) { s.D = rec.D; r.Add(s); }
			}
			// Игроки в сети — по тому, что при них сейчас; прочие — по сохранённому кошельку.
			var online = new HashSet<string>();
			foreach (IPlayer pl in api.World.AllOnlinePlayers)
			{
				var sp = pl as IServerPlayer;
				// Players still connecting are skipped here and are then reported from their saved
				// purse below.
				if (sp == null || sp.ConnectionState != EnumClientState.Playing) { continue; }
				online.Add(sp.PlayerUID);
				MoneySpot ms = SyriLor.PlayerSpot(sp); ms.D = today;
				if (ms.S > 0L) { r.Add(ms); }
			}
			foreach (KeyValuePair<string, PurseRec> kv in t.Get<Treasury>("treasury").Purses)
			{
				if (online.Contains(kv.Key) || kv.Value.Sum <= 0L) { continue; }
				// An offline purse without a saved spot becomes a bare player spot with no
				// position, so its coordinates stay zero.
				MoneySpot ms = kv.Value.Spot ?? new MoneySpot { K = "player", Name = kv.Value.Name, Id = kv.Key, S = kv.Value.Sum };
				ms.Off = true; ms.D = kv.Value.D; ms.Name = kv.Value.Name; ms.Id = kv.Key;
				r.Add(ms);
			}
			// Кассы прилавков и отложенный налог — тоже места, где лежат деньги.
			foreach (StallCard card in t.Get<StallCards>("stallcards").By.Values)
			{
				string name = string.IsNullOrEmpty(card.Shop) ? card.Owner : card.Shop;
				// The till and pending tax are separate spots at the stall's position. The tax
				// spot's Id is the signer, not the owner.
				if (card.Cash > 0L) { r.Add(new MoneySpot { K = "cash", Name = name, Id = card.Owner, X = card.X, Y = card.Y, Z = card.Z, S = card.Cash, D = today }); }
				if (card.TaxPending > 0L) { r.Add(new MoneySpot { K = "tax", Name = name, Id = card.Signer, X = card.X, Y = card.Y, Z = card.Z, S = card.TaxPending, D = today }); }
			}
			return r;
		}

		// true — снимок чанка изменился (отпечатки сравниваются без учёта даты)
		private static bool Put(MoneyCensusData data, long k, CensusRec r, int today)
		{
			// An empty scan removes the chunk's record. It returns true only if a record existed,
			// so the data is marked dirty just for that deletion.
			if (r.Chests == 0L && r.Ground == 0L && r.Changers == 0L) { return data.By.Remove(k); }
			// Two records count as the same set only when both the fingerprint and the spot count
			// match. The day is not part of the fingerprint.
			if (data.By.TryGetValue(k, out CensusRec cur) && cur.H == r.H && cur.L != null && cur.L.Count == r.L.Count)
			{
				cur.D = today; return false; // тот же набор — обновили только дату, в файл не пишем
			}
			r.D = today; data.By[k] = r; return true;
		}

		private static void Add(CensusRec r, MoneySpot s, BlockPos p)
		{
			// Zero or negative sums are never recorded, so they add nothing to Places or to the
			// fingerprint.
			if (s.S <= 0L) { return; }
			s.X = p.X; s.Y = p.Y; s.Z = p.Z;
			r.L.Add(s); r.Places++;
			// Mixes the sum, position, coin counts and inner parts into one value. Since + binds
			// tighter than ^, the sum and X terms are added before the XORs. string.GetHashCode
			// differs between .NET process runs, so fingerprints only match within one run.
			long h = s.S * 31L + s.X * 73856093L ^ s.Y * 19349663L ^ s.Z * 83492791L;
			foreach (KeyValuePair<string, int> c in s.C) { h = h * 17L + c.Key.GetHashCode() * 7 + c.Value; }
			if (s.In != null) { foreach (MoneyPart pt in s.In) { h = h * 13L + pt.W.GetHashCode() + pt.S; } }
			// Chaining by multiplication makes the fingerprint depend on the order of spots as
			// well as their content.
			r.H = r.H * 1000003L + h;
		}

		// Банкоматы, прилавки, хранилища на земле и прочие контейнеры; затем предметы на земле и существа.
		private static CensusRec ScanChunk(IServerChunk ch, int today)
		{
			var r = new CensusRec();
			IServerWorldAccessor w = sapi.World;
			Dictionary<BlockPos, BlockEntity> bes = ch.BlockEntities;
			if (bes != null)
			{
				// банкомат — по накопленной комиссии
				foreach (BlockEntity be in bes.Values)
				{
					if (be == null) { continue; }
					try
					{
						string code = "" + be.Block?.Code;
						var acc = new MoneyAcc();
						MoneySpot s;
						// Only the first matching branch runs, so changers, stalls and ground
						// storage must be tested before the general container case. A changer
						// counts only its fees, clamped at zero.
						if (be is BEMoneyChanger ch1) { s = new MoneySpot { K = "changer", Code = code, S = Math.Max(0L, ch1.Fees) }; r.Changers += s.S; }
						else if (be is BEStall ch2) { if (ch2.Goods != null) { foreach (ItemStack it in ch2.Goods) { acc.Deep(w, it, "@goods"); } } if (ch2.Stock != null) { foreach (ItemSlot sl in ch2.Stock) { if (sl?.Itemstack != null) { acc.Deep(w, sl.Itemstack, sl is ItemSlotStallBought ? "@bought" : "@stock"); } } } s = acc.Spot("stall", ch2.SignName, code); r.Chests += s.S; }
						else if (be is BlockEntityGroundStorage ch4) { acc.Inv(w, ch4.Inventory, ""); s = acc.Spot("ground", "", code); r.Ground += s.S; }
						else if (be is IBlockEntityContainer ch5) { acc.Inv(w, ch5.Inventory, ""); s = acc.Spot("chest", "", code); r.Chests += s.S; }
						else { s = null; }
						if (s != null) { Add(r, s, be.Pos); }
					}
					catch (Exception) { }
				}
			}

			// Обходим не больше EntitiesCount записей массива существ чанка
			Entity[] es = ch.Entities;
			// Reads only the first EntitiesCount slots, and never past the array's end.
			int en = Math.Min(ch.EntitiesCount, es != null ? es.Length : 0);
			for (int i = 0; i < en; i++)
			{
				Entity e = es[i];
				// Players are left out here because AllSpots counts them from their purses.
				if (e == null || !e.Alive || e is EntityPlayer) { continue; }
				try
				{
					var acc = new MoneyAcc();
					MoneySpot sp;
					if (e is EntityItem ei)
					{
						acc.Deep(w, ei.Itemstack, "");
						sp = acc.Spot("drop", "", ei.Itemstack?.Collectible?.Code?.ToString() ?? "");
						// Dropped items add to Ground, while creatures below add to Chests.
						r.Ground += sp.S;
					}
					else
					{
						// инвентари существа, затем предметы в руках
						var seen = new HashSet<IInventory>();
						if (e.SidedProperties?.Behaviors != null)
						{
							foreach (EntityBehavior bh in e.SidedProperties.Behaviors)
							{
								// The set keeps an inventory shared by several behaviours from
								// being counted twice.
								if (!(bh is EntityBehaviorContainer bc) || bc.Inventory == null || !seen.Add(bc.Inventory)) { continue; }
								// The first distinct inventory is counted as direct contents, and
								// later ones as "@gear".
								acc.Inv(w, bc.Inventory, seen.Count == 1 ? "" : "@gear");
							}
						}
						if (e is EntityAgent ag)
						{
							if (ag.LeftHandItemSlot?.Itemstack != null) { acc.Deep(w, ag.LeftHandItemSlot.Itemstack, "@hands"); }
							if (ag.RightHandItemSlot?.Itemstack != null) { acc.Deep(w, ag.RightHandItemSlot.Itemstack, "@hands"); }
						}
						// A creature's nametag, if it has one, becomes the spot name.
						string name = e.WatchedAttributes?.GetTreeAttribute("nametag")?.GetString("name");
						sp = acc.Spot("entity", name ?? "", "" + e.Code);
						r.Chests += sp.S;
					}
					Add(r, sp, e.Pos.AsBlockPos);
				}
				catch (Exception) { }
			}
			return r;
		}

		public static string PlaceName(IWorldAccessor w, MoneySpot s, string lang = null)
		{
			string code = CodeName(w, s, lang);
			// Player spots show only the stored name, even when a kind name exists.
			if (s.K == "player") { return s.Name; }
			// Without a name, the kind name is used, or the raw code if that is empty. With both,
			// you get a form like Chest «North».
			return string.IsNullOrEmpty(s.Name) ? (code.Length > 0 ? code : s.Code) : (code.Length > 0 ? code + " «" + s.Name + "»" : s.Name);
		}
		// Только вид места, без имени
		public static string CodeName(IWorldAccessor w, MoneySpot s, string lang = null)
		{
			// Tills, taxes and purses have no block code, so their kind name comes straight from
			// the language file.
			if (s.K == "cash" || s.K == "tax" || s.K == "player") { return Lang.GetL(lang ?? Lang.CurrentLocale, "evrorex:where-k-" + s.K); }
			if (string.IsNullOrEmpty(s.Code)) { return ""; }
			if (s.K == "entity")
			{
				try
				{
					var ac = new AssetLocation(s.Code);
					// "game:wolf" becomes the key "game:item-creature-wolf". If the lookup returns
					// the key itself, no translation exists and the bare path "wolf" is used.
					string mk = ac.Domain + ":item-creature-" + ac.Path;
					string vn = Lang.GetMatchingL(lang ?? Lang.CurrentLocale, mk);
					return vn != mk ? vn : ac.Path;
				}
				catch (Exception) { return s.Code; }
			}
			string nm = MarketBoard.BaseName(w, s.Code);
			return nm.Length > 0 ? nm : s.Code;
		}
		// Монеты по номиналам, прочее — «код ×число»
		public static string CoinsText(Dictionary<string, int> c, string lang = null)
		{
			if (c == null || c.Count == 0) { return ""; }
			var parts = new List<string>();
			// Known denominations come first in this fixed order. {copper:3, silver:1, x:2} lists
			// silver, then copper, then "x ×2".
			foreach (string[] k in new[] { new[] { "gold" }, new[] { "silver" }, new[] { "halfthaler" }, new[] { "groat" }, new[] { "copper" } })
			{
				string key = k[0]; int n;
				if (c.TryGetValue(key, out n) && n > 0) { parts.Add(Lang.GetL(lang ?? Lang.CurrentLocale, "evrorex:where-coin-" + key, n)); }
			}
			foreach (KeyValuePair<string, int> x in c)
			{
				// Any other code is listed in dictionary order. Zero and negative counts are
				// always left out.
				if (Array.IndexOf(new[] { "gold", "silver", "halfthaler", "groat", "copper" }, x.Key) >= 0 || x.Value <= 0) { continue; }
				parts.Add(x.Key + " ×" + x.Value);
			}
			return string.Join(", ", parts);
		}
		// Отсек внутри места: «@слот» — именованный отсек, прочее — код вещи, в которой лежат монеты
		public static string PartName(IWorldAccessor w, string where, string lang = null)
		{
			if (lang == null) { lang = Lang.CurrentLocale; }
			if (string.IsNullOrEmpty(where)) { return Lang.GetL(lang, "evrorex:where-in-direct"); }
			if (where[0] == '@')
			{
				// "@bought" looks up "evrorex:where-in-bought" and falls back to "bought" if
				// there is no translation.
				string key2 = "evrorex:where-in-" + where.Substring(1);
				string one = Lang.GetMatchingL(lang, key2);
				return one != key2 ? one : where.Substring(1);
			}
			string nm = MarketBoard.BaseName(w, where);
			return nm.Length > 0 ? nm : where;
		}

		public static string Summary(ICoreServerAPI api, IServerPlayer sp)
		{
			// Refreshes the census first, subject to the once-a-minute limit, so the totals read
			// below are as current as allowed.
			ScanAll(api);
			TreasuryState s = MarketBoard.TreasuryFor(api, sp, null);
			var c = new StringBuilder();
			c.AppendLine(Lang.Get("evrorex:money-total") + ": " + SyriLor.Format(s.Total));
			c.AppendLine("  " + Lang.Get("evrorex:money-online", s.Players) + ": " + SyriLor.Format(s.Online));
			c.AppendLine("  " + Lang.Get("evrorex:money-offline-all", s.PlayersOffline) + ": " + SyriLor.Format(s.Offline));
			c.AppendLine("  " + Lang.Get("evrorex:money-stalls", s.StallsAll) + ": " + SyriLor.Format(s.InStalls));
			c.AppendLine("  " + Lang.Get("evrorex:money-taxes") + ": " + SyriLor.Format(s.TaxesAll));
			c.AppendLine("  " + Lang.Get("evrorex:money-chests", s.Places) + ": " + SyriLor.Format(s.Chests));
			c.AppendLine("  " + Lang.Get("evrorex:money-ground") + ": " + SyriLor.Format(s.Ground));
			c.AppendLine("  " + Lang.Get("evrorex:money-changers") + ": " + SyriLor.Format(s.Changers));
			if (s.Coins != null && s.Coins.Count > 0)
			{
				c.AppendLine(Lang.Get("evrorex:where-coins-all") + ": " + CoinsText(s.Coins));
			}
			c.Append(Lang.Get("evrorex:money-census-note", s.Chunks));
			return c.ToString();
		}
		public static string WhereText(ICoreServerAPI api, IServerPlayer sp, int max, string kind)
		{
			ScanAll(api);
			// Without a player, the text is built in "ru".
			string lang = sp?.LanguageCode ?? "ru";
			List<MoneySpot> all = AllSpots(api).Where(delegate (MoneySpot s) { return string.IsNullOrEmpty(kind) || s.K == kind; })
				.OrderByDescending(delegate (MoneySpot s) { return s.S; }).ToList();
			if (all.Count == 0) { return Lang.GetL(lang, "evrorex:where-none"); }
			var c = new StringBuilder();
			c.AppendLine(Lang.GetL(lang, "evrorex:where-head", all.Count, SyriLor.Format(all.Sum(delegate (MoneySpot s) { return s.S; }))));
			// The listing shows between 1 and 500 entries, whatever is requested. Larger sums come
			// first because of the sort above.
			int shown = Math.Clamp(max, 1, 500);
			foreach (MoneySpot s in all.Take(shown))
			{
				Vec3i p = new BlockPos(s.X, s.Y, s.Z).ToLocalPosition(api);
				string kindName = Lang.GetL(lang, "evrorex:where-kind-" + s.K);
				c.Append(SyriLor.Format(s.S)).Append(" — ").Append(PlaceName(api.World, s, lang)).Append(" [").Append(kindName).Append("] ");
				// Player spots with X and Z both zero get no coordinates. All other spots show
				// coordinates relative to the world via ToLocalPosition.
				if (s.K != "player" || s.X != 0 || s.Z != 0) { c.Append(p.X).Append(", ").Append(p.Y).Append(", ").Append(p.Z); }
				if (s.Off) { c.Append(" · ").Append(Lang.GetL(lang, "evrorex:money-offline")); }
				string cf = CoinsText(s.C, lang);
				if (cf.Length > 0) { c.Append(" · ").Append(cf); }
				// Each inner part goes on its own indented line with its coin breakdown.
				if (s.In != null) { foreach (MoneyPart pt in s.In) { c.Append("\n    ").Append(PartName(api.World, pt.W, lang)).Append(": ").Append(CoinsText(pt.C, lang)); } }
				c.AppendLine();
			}
			if (all.Count > shown) { c.Append(Lang.GetL(lang, "evrorex:where-more", all.Count - shown)); }
			// Trims the line break left after the last entry when nothing follows it.
			return c.ToString().TrimEnd();
		}
	}

	// Запрос размена монет в банкомате.
	public class ChangerSwapPacket
	{
		public Dictionary<string, int> Give; // монеты, отданные в размен
		public string Target;                // во что разменять
	}
}
