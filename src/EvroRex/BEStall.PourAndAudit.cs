/*
 * Pours liquid from containers into a sale portion, and audits which collectibles have a place on
 * the big stall and the counter. Transfuse takes one container at a time through a getter and
 * setter pair and adds what it pours to a ref stack. StallAudit builds a list of spots from the
 * bigstall block's attributes, an extra config asset and the counter block's counterPlaces. Fits
 * tests an item against one spot, Orphan caches a per-item answer under a lock, and Run walks
 * every collectible to write the report. ResetStatic clears the orphan cache and the spot list so
 * both are rebuilt on next use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace EvroRex;

public partial class BEStall : BlockEntity
{
	/// <summary>Текстура доски нужной породы: «db» — окорённое дерево, остальное — доски; запасная — дубовые доски.</summary>
	private partial class PlankTex : ITexPositionSource
	{
		/// <summary>
		/// The code "db" picks the debarked texture of the wood held in the field wood, and any
		/// other code picks its planks texture with suffix "1". If the atlas lacks it, oak planks
		/// are used, then the atlas's unknown texture.
		/// </summary>
		public TextureAtlasPosition this[string code] => ((ITextureAtlasAPI)capi.BlockTextureAtlas)[new AssetLocation(code == "db" ? "game:block/wood/debarked/" + wood : "game:block/wood/planks/" + wood + "1")] ?? ((ITextureAtlasAPI)capi.BlockTextureAtlas)[new AssetLocation("game:block/wood/planks/oak1")] ?? ((ITextureAtlasAPI)capi.BlockTextureAtlas).UnknownTexturePosition;
	}

	/// <summary>Сливает жидкость liq из сосудов, что дают get/set, пока не наберётся need; налитое копится в poured.
	/// Отлитые и опустевшие сосуды уходят в запас, а что не влезло — на землю.</summary>
	private void Transfuse(System.Func<ItemStack> get, System.Action<ItemStack> set, ItemStack liq, ref int need, ref ItemStack poured)
	{
		// The loop also stops when the slot is empty, holds a different liquid, or the container
		// gives nothing back.
		while (need > 0)
		{
			ItemStack src = get();
			if (src == null || !SameLiquid(LiquidOf(src), liq)) break;
			BlockLiquidContainerBase from = (BlockLiquidContainerBase)src.Collectible;
			ItemStack take = src;
			// One container is split off a multi-container stack and the rest is written back
			// first, so only the split copy is poured and sent to stock. For example, 3 jugs leave
			// 2 in the slot and pour 1.
			if (src.StackSize > 1)
			{
				take = src.Clone(); take.StackSize = 1;
				src.StackSize--; set(src);
			}
			int had = LiquidOf(take)?.StackSize ?? 0;
			// At most min(need, had) is drawn. With need 5 and had 3, 3 is taken, need drops to 2,
			// and the next pass reads the slot again for another container.
			ItemStack got = from.TryTakeContent(take, Math.Min(need, had));
			if (got == null || got.StackSize <= 0) break;
			need -= got.StackSize;
			// The first draw becomes poured itself, so later draws only raise its size and poured
			// keeps the first draw's attributes.
			if (poured == null) poured = got; else poured.StackSize += got.StackSize;
			// A split-off container goes to stock whether or not it still holds liquid. Anything
			// stock refuses is spawned above the block's centre.
			if (take != src)
			{
				ItemStack back = PutToStock(take);
				if (back != null) Api.World.SpawnItemEntity(back, Pos.ToVec3d().Add(0.5, 1, 0.5));
				continue;
			}
			// An emptied single container clears the slot, goes to stock and ends the method. If
			// it still holds liquid, need has reached zero, so writing it back with set ends the
			// loop.
			if (LiquidOf(take) == null) { set(null); ItemStack back = PutToStock(take); if (back != null) Api.World.SpawnItemEntity(back, Pos.ToVec3d().Add(0.5, 1, 0.5)); return; }
			set(take);
		}
	}
}

/// <summary>Аудит ассортимента лавки: для каждого предмета проверяет, есть ли ему место на полках лавки и прилавка, и пишет отчёт.</summary>
public static class StallAudit
{
	/// <summary>
	/// Raw is one place row. Index 6 is read as the mode and index 8 as the slot, and both default
	/// to 0 when the row is shorter.
	/// </summary>
	private record Spot(string Module, string Where, float[] Raw)
	{
		public int Mode => Raw.Length > 6 ? (int)Raw[6] : 0;
		public int Slot => Raw.Length > 8 ? (int)Raw[8] : 0;
	}

	/// <summary>
	/// Built lazily inside orphanLocked and cleared by ResetStatic; Run builds its own list
	/// instead.
	/// </summary>
	private static List<Spot> spots;

	/// <summary>Кэш по Id предмета: сирота ли он.</summary>
	private static readonly Dictionary<int, bool> orphans = new();

	/// <summary>Сирота — предмет, которому нет места ни на одной полке, кроме общих столов.</summary>
	public static bool Orphan(ICoreAPI api, ItemStack st)
	{
		// These early returns are not cached, so blocks and shelvable stacks are never stored in
		// orphans.
		if (api == null || st?.Collectible == null || st.Class != EnumItemClass.Item || StallGoods.Shelvable(st)) return false;
		int key = st.Collectible.Id;
		// The same lock guards the dictionary and the lazy build of spots.
		lock (orphans) return orphanLocked(api, st, key);
	}

	private static bool orphanLocked(ICoreAPI api, ItemStack st, int key)
	{
		// The key is only the collectible Id, so stack attributes never change a cached answer.
		if (orphans.TryGetValue(key, out bool cached)) return cached;
		if (spots == null) spots = Spots(api);
		bool sirota = true;
		foreach (var s in spots)
		{
			// Общие столы берут что угодно — они не в счёт.
			if (StallGoods.GeneralTable(s.Module)) continue;
			if (s.Mode == 10 || s.Mode == 9) continue;
			bool fits;
			// Any exception from Fits counts as not fitting.
			try { fits = Fits(api.World, s, st); } catch { fits = false; }
			if (fits) { sirota = false; break; }
		}
		// Оружие и одежда — не сироты: у них свои места (mode 8/5).
		if ((StallGoods.Of(api.World, st) & (Goods.Weapon | Goods.Long | Goods.Clothes | Goods.Armor)) != 0 && (StallGoods.Of(api.World, st) & Goods.Tool) == 0) sirota = false;
		// General tables are skipped above, so Fits never calls back into Orphan from this loop.
		orphans[key] = sirota;
		return sirota;
	}

	private static List<Spot> Spots(ICoreAPI api)
	{
		var list = new List<Spot>();
		// Tries the exact evrorex:bigstall code first, then the first evrorex block whose path
		// starts with bigstall but not bigstallpart.
		var bs0 = api.World.GetBlock(new AssetLocation("evrorex", "bigstall")) ?? api.World.Blocks.FirstOrDefault(b => b?.Code?.Domain == "evrorex" && b.Code.Path.StartsWith("bigstall") && !b.Code.Path.StartsWith("bigstallpart"));
		var bs = bs0;
		var places = new Dictionary<string, float[][]>();
		try
		{
			// Block places load first and keys from the extra asset overwrite them. A parse
			// failure is swallowed and keeps whatever was already loaded.
			var fromBlock = bs?.Attributes?["bigstallPlaces"]?.AsObject<Dictionary<string, float[][]>>(null);
			if (fromBlock != null) foreach (var kv in fromBlock) places[kv.Key] = kv.Value;
		} catch { }
		try
		{
			var extra = api.Assets.TryGet(new AssetLocation("evrorex", "config/bigstall-places-extra.json"))?.ToObject<Dictionary<string, float[][]>>();
			if (extra != null) foreach (var kv in extra) places[kv.Key] = kv.Value;
		} catch { }

		var menus = new HashSet<string>(BigStallMenus());
		foreach (var kv in places)
		{
			string key = kv.Key; string part;
			// backyard- keys always map to side-yard. side- keys are kept only when listed in the
			// menus. Other keys lose their last dash suffix, so "rack-3" becomes "rack".
			if (key.StartsWith("backyard-")) part = "side-yard";
			else if (key.StartsWith("side-"))
			{
				part = key;
				if (!menus.Contains(key)) continue;
			}
			else
			{
				int dash = key.LastIndexOf('-'); part = dash > 0 ? key.Substring(0, dash) : key;
				if (part == "clothes") part = "mannequin"; // старое имя модуля одежды
				if (!menus.Contains(part)) continue;
				// The counter part becomes a null module. Run files it under "" and reports it as
				// "стол".
				if (part == "counter") part = null;
			}
			if (kv.Value == null) continue;
			int i = 0;
			foreach (var r0 in kv.Value)
			{
				// Rows shorter than 3 are skipped and do not advance i.
				if (r0 == null || r0.Length < 3) continue;
				// Every fifth kept row of a rack (i = 4, 9, …) becomes the rack-shield module.
				string modId = part == "rack" && i % 5 == 4 ? "rack-shield" : part;
				list.Add(new Spot(modId, "лавка: " + key, r0));
				i++;
			}
			// The mannequin's first row, when it has more than 8 values, is cloned three times
			// with index 8 set to 5, 6 and 7. This adds one spot per slot.
			if (part == "mannequin" && kv.Value.Length > 0 && kv.Value[0]?.Length > 8)
				for (int c = 5; c <= 7; c++)
				{
					var c0 = (float[])kv.Value[0].Clone();
					c0[8] = c; // слот
					list.Add(new Spot(part, "лавка: " + key, c0));
				}
		}

		// Takes the first evrorex block whose path starts with counter and that has counterPlaces.
		var counter = api.World.Blocks.FirstOrDefault(b => b?.Code?.Domain == "evrorex" && b.Code.Path.StartsWith("counter") && (b.Attributes?["counterPlaces"]?.Exists ?? false));
		try
		{
			var ctr = counter?.Attributes?["counterPlaces"]?.AsObject<Dictionary<string, float[][]>>(null);
			if (ctr != null) foreach (var kv in ctr)
			{
				// The suffix after the last dash is dropped and the rest is mapped through
				// CounterLayout.GoodsModule. The "прилавок" prefix on Where is how Run tells
				// counter spots apart.
				int dash = kv.Key.LastIndexOf('-'); string part = dash > 0 ? kv.Key.Substring(0, dash) : kv.Key;
				foreach (var p in kv.Value ?? Array.Empty<float[]>())
					if (p != null && p.Length >= 3) list.Add(new Spot(CounterLayout.GoodsModule(part), "прилавок: " + kv.Key, p));
			}
		} catch { }
		return list;
	}

	/// <summary>Полки большой лавки: MenuFront, MenuBack и боковые модули с приставкой side-.</summary>
	private static IEnumerable<string> BigStallMenus()
	{
		// Side modules get the "side-" prefix so they match the side- keys in the places
		// dictionary.
		foreach (var m in StallLayout.MenuFront) yield return m;
		foreach (var m in StallLayout.MenuBack) yield return m;
		foreach (var m in StallLayout.SideModules) yield return "side-" + m;
	}

	/// <summary>Встаёт ли вещь на это место — без проверки, свободно ли оно.</summary>
	private static bool Fits(IWorldAccessor w, Spot s, ItemStack st)
	{
		// Modes 8 and 5 are decided before StallGoods.Accepts, so those spots ignore the module's
		// own accept rules.
		string mod = s.Module; int mode = s.Mode;
		// In mode 8 the stand slot must equal the spot's slot, and the item must not be Long.
		if (mode == 8) return BEBigStall.StandSlotOf(st) == s.Slot && (StallGoods.Of(w, st) & Goods.Long) == 0;
		// In mode 5 the item must be clothes or armor, and its category's slot must equal the
		// spot's slot.
		if (mode == 5) return (StallGoods.Of(w, st) & (Goods.Clothes | Goods.Armor)) != 0 && BEBigStall.SlotOfCategory(BEBigStall.CategoryOf(st)) == s.Slot;
		if (!StallGoods.Accepts(w, mod, st, false)) return false;
		// Carcasses are accepted only by the hooks and hanger modules.
		if (StallCompat.IsCarcass(st) && mod != "hooks" && mod != "hanger") return false;
		// In mode 9 only blocks are accepted, and a quarry slab only when its size is "small".
		if (mode == 9) return st.Block != null && (!StallCompat.IsQuarrySlab(st) || StallCompat.SlabSize(st) == "small");
		if (mode == 10)
		{
			if (st.Block == null) return false;
			// Outside side-yard, a quarry slab whose footprint exceeds 1.01 in x or z is refused.
			if (StallCompat.IsQuarrySlab(st) && mod != "side-yard") { var (x, z) = StallCompat.SlabFoot(st); if (x > 1.01f || z > 1.01f) return false; }
			return true;
		}
		if (mode == 4)
		{
			// A heap always fits in mode 4. Otherwise modules that allow liquids need a liquid,
			// and all others except sacks need a piece.
			if (!StallHeap.IsHeap(w, st))
				return StallGoods.LiquidOk(mod) ? StallHeap.IsLiquid(w, st) : (mod != "sacks" && StallHeap.IsPiece(w, st));
			return true;
		}
		if (mode == 6) return true;
		if (mod == "tools") return StallGoods.Rackable(st);
		// Orphan is reached only for general tables, and its own loop skips those, so the
		// recursion ends after one level.
		bool orphan = StallGoods.GeneralTable(mod) && Orphan(w.Api, st);
		bool rug = StallGoods.GeneralTable(mod) && (StallGoods.IsRug(st) || StallGoods.IsPainting(st) || StallGoods.IsBlockSample(st)); // только общим столам
		// Mode 7 needs a shelvable item, an orphan or a rug-like item. Otherwise only shelf-like
		// modules at mode 0 require this, and every other spot accepts.
		return mode == 7 ? StallGoods.Shelvable(st) || orphan || rug
			: (!StallGoods.ShelfLike(mod) || mode != 0 || StallGoods.Shelvable(st) || orphan || rug);
	}

	/// <summary>
	/// Both fields are cleared under the same lock, so the next Orphan call rebuilds spots and
	/// recomputes every answer.
	/// </summary>
	internal static void ResetStatic()
	{
		lock (orphans) { orphans.Clear(); spots = null; }
	}

	public static string Run(ICoreServerAPI api, string file = null)
	{
		IServerWorldAccessor world = api.World;
		// A fresh spot list is built here, so the report reflects current assets and not the
		// cache.
		var spots = Spots(api);
		var modules = spots.Select(s => s.Module).Distinct().ToList();
		var counts = new Dictionary<string, int>();
		int total = 0, refused = 0, visible = 0;
		var counterRefused = new SortedDictionary<string, List<string>>();
		var yardOnly = new SortedDictionary<string, List<string>>();
		int shelfless = 0, yardless = 0;
		var domainOk = new Dictionary<string, int>();
		var domainRefused = new SortedDictionary<string, List<string>>();
		foreach (var p in world.Collectibles)
		{
			// Entries with a null code or Id 0, and the air block, are never counted.
			if (p?.Code == null || p.Id == 0) continue;
			if (p is Block blCheck && (blCheck.Id == 0 || p.Code.Path == "air")) continue;
			ItemStack st;
			// A collectible whose stack cannot be built is skipped without being counted.
			try { st = new ItemStack(p); } catch { continue; }
			// Свои сорта с ценой — деньги, а не товар.
			if (p.Code.Domain == "evrorex" && SyriLor.ValueOf(st) > 0) continue;
			// Only items shown in a creative tab or creative stacks go to the counter and yard
			// lists and to the visible count.
			bool tabbed = (p.CreativeInventoryTabs != null && p.CreativeInventoryTabs.Length > 0) || (p.CreativeInventoryStacks != null && p.CreativeInventoryStacks.Length > 0);
			total++;
			var mods = new HashSet<string>();
			bool shelfHit = false, yardHit = false;
			foreach (var s in spots)
			{
				// shelfHit records that a counter spot fits. yardHit records that a stall spot
				// other than side-yard fits. A spot is skipped only when its module is already
				// counted and the spot could not change the flag it would set.
				bool shelfS = s.Where.StartsWith("прилавок"), yardS = s.Module == "side-yard";
				if (mods.Contains(s.Module ?? "") && (shelfS ? shelfHit : yardS || yardHit)) continue;
				bool ok; try { ok = Fits(world, s, st); } catch { ok = false; }
				if (ok) { mods.Add(s.Module ?? ""); if (shelfS) shelfHit = true; else if (!yardS) yardHit = true; }
			}
			// A tabbed item that fits somewhere but on no counter spot goes to counterRefused. One
			// with no fitting stall spot outside the yard goes to yardOnly. An item can land in
			// both.
			if (mods.Count > 0 && tabbed) { var dom1 = p.Code.Domain; string meta1 = $"{p.Code} [{(p is Block ? "блок" : "предмет")}, {StallGoods.Of(world, st)}, полка {(StallGoods.Shelvable(st) ? "да" : "нет")}, класс {p.GetType().Name}]"; if (!shelfHit) { shelfless++; (counterRefused.TryGetValue(dom1, out var l1) ? l1 : counterRefused[dom1] = new List<string>()).Add(meta1); } if (!yardHit) { yardless++; (yardOnly.TryGetValue(dom1, out var l3) ? l3 : yardOnly[dom1] = new List<string>()).Add(meta1); } }
			foreach (var m in mods) counts[m] = counts.TryGetValue(m, out int c) ? c + 1 : 1;
			string dom = p.Code.Domain;
			if (mods.Count > 0) domainOk[dom] = domainOk.TryGetValue(dom, out int o) ? o + 1 : 1;
			else
			{
				refused++;
				if (tabbed) visible++;
				if (!domainRefused.TryGetValue(dom, out var l)) domainRefused[dom] = l = new List<string>();
				var g = StallGoods.Of(world, st);
				l.Add($"{(tabbed ? "" : "(скрыт) ")}{p.Code} [{(p is Block ? "блок" : "предмет")}, стопка {p.MaxStackSize}, {g}, полка {(StallGoods.Shelvable(st) ? "да" : "нет")}, инстр. {p.Tool?.ToString() ?? "-"}, класс {p.GetType().Name}]");
			}
		}
		var sb = new System.Text.StringBuilder();
		sb.AppendLine($"Аудит прилавка {DateTime.Now:yyyy-MM-dd HH:mm}: вещей {total}, некуда положить {refused} (из них в творческом {visible}). Мест в каталоге: {spots.Count}, модулей {modules.Count}.");
		// The empty key comes from the counter's null module.
		sb.AppendLine("Модули и сколько вещей принимают: " + string.Join(", ", counts.OrderByDescending(kv => kv.Value).Select(kv => (kv.Key == "" ? "стол" : kv.Key) + " " + kv.Value)));
		// Domains starting with "lh" are listed first and in full. Others follow by descending
		// count, each showing its first 10 entries alphabetically.
		void Part(string title, int cnt, SortedDictionary<string, List<string>> dict)
		{
			sb.AppendLine(); sb.AppendLine($"######## {title}: {cnt} (в творческом). Наши моды (lh*) — списком, прочие — число и 10 примеров");
			foreach (var kv in dict.OrderBy(kv => kv.Key.StartsWith("lh") ? 0 : 1).ThenByDescending(kv => kv.Value.Count))
			{
				bool full = kv.Key.StartsWith("lh");
				sb.AppendLine($"== {kv.Key} ({kv.Value.Count})");
				foreach (var m in kv.Value.OrderBy(x => x).Take(full ? int.MaxValue : 10)) sb.AppendLine("  " + m);
			}
		}
		sb.AppendLine(); sb.AppendLine("По доменам (ок / некуда):");
		// Takes the union of both domain maps and shows 0 where a domain is missing from one.
		foreach (var dom in domainOk.Keys.Union(domainRefused.Keys).OrderBy(x => x)) sb.AppendLine($"  {dom}: {(domainOk.TryGetValue(dom, out int o) ? o : 0)} / {(domainRefused.TryGetValue(dom, out var l) ? l.Count : 0)}");
		sb.AppendLine();
		foreach (var kv in domainRefused)
		{
			sb.AppendLine($"== {kv.Key} ({kv.Value.Count})");
			foreach (var m in kv.Value.OrderBy(x => x)) sb.AppendLine("  " + m);
		}
		Part("НА ПРИЛАВКЕ НЕКУДА", shelfless, counterRefused);
		Part("В ЛАВКЕ ТОЛЬКО ВО ДВОР", yardless, yardOnly);
		// With no file given, the report goes to evrorex-stall-audit.txt under the ModData folder.
		if (file == null) file = Path.Combine(api.GetOrCreateDataPath("ModData"), "evrorex-stall-audit.txt");
		File.WriteAllText(file, sb.ToString());
		api.Logger.Notification("[evrorex] аудит прилавка: вещей {0}, некуда {1} → {2}", total, refused, file);
		return $"Вещей {total}, некуда положить {refused} (в творческом {visible}), на прилавке некуда {shelfless}, в лавке только во двор {yardless}. Отчёт: {file}";
	}

	/// <summary>Включается переменной LH_STALL_AUDIT с путём отчёта: после загрузки пишет отчёт туда и останавливает сервер.</summary>
	public static void Hook(ICoreServerAPI api)
	{
		// Nothing is registered unless the variable is set and non-empty.
		string file = Environment.GetEnvironmentVariable("LH_STALL_AUDIT");
		if (string.IsNullOrEmpty(file)) return;
		api.Event.ServerRunPhase(EnumServerRunPhase.RunGame, () =>
		{
			try { Run(api, file); }
			catch (Exception e) { File.WriteAllText(file, "ОШИБКА аудита: " + e); }
			// The server shuts down whether the audit succeeded or its exception was written to
			// the file.
			api.Server.ShutDown();
		});
	}
}
