/*
 * Runs a stall that spans several cells and is built first in frame stages, counted by Stage, and
 * then slot by slot, with finished slots recorded in Done. Goods places, decor anchors and module
 * boxes appear only once the frame is done. RawPlaces flattens per-component place arrays into
 * model-space points and fills parallel per-place lists, which the lookup helpers, HangRoom and
 * the labels read by index. ModelBoxes builds model-space cuboids that Boxes rotates and caches
 * per offset. Invalidate clears those caches, rereads places and rebuilds meshes after any layout
 * or progress change, and OnInteract routes clicks to frame work, buyer handling, slot work or
 * base trading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorriVel.Decor;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace EvroRex;

public partial class BEBigStall : BEStall, IStallMulti
{
	/// <summary>
	/// Number of finished frame stages; it reaches Stages.Count when the frame is complete.
	/// </summary>
	public int Stage;

	private List<string> legacyDep;

	private List<StallSiteStage> stages;
	private MeshData frameMesh;
	public const float SalvageShare = 0.5f;
	public const int Depth = 3;
	private static ICoreAPI anyApi;
	private WorldInteraction[] helpCache;
	private string helpKey;
	private MeshData mannMesh;
	private MeshData standMesh;
	private string frameKey;
	private string dressKey;
	private const double JoinBand = 2.6;
	private static MeshData vanillaLantern;
	private static bool vanillaLanternTried;
	private bool lampsLit;
	public const string PackedAttr = "lhstall";

	/// <summary>
	/// Computed lazily from the layout; every layout change sets stages to null so the next read
	/// recomputes it.
	/// </summary>
	public List<StallSiteStage> Stages => stages ??= Layout.CarcassStages();

	public bool Built => Stage >= Stages.Count;

	public bool SlotBuilt(string slot) => !string.IsNullOrEmpty(slot) && Done.Contains(slot);

	/// <summary>
	/// A slot is open for its own construction only after the frame is built, only if the layout
	/// orders it, and only while it is not yet in Done.
	/// </summary>
	public bool SlotPegged(string slot) => Built && Layout.SlotOrdered(slot) && !SlotBuilt(slot);

	public override string Kind => "big";

	/// <summary>
	/// yawDeg is always set, but the position is null until built; it sits at mid-width and 1.4375
	/// deep for the standard type, 1.5 otherwise.
	/// </summary>
	public override Vintagestory.API.MathTools.Vec3d KeeperSpot(out float yawDeg)
	{
		yawDeg = RotY;
		if (!Built) return null;
		return ModelToWorld(Layout.Width / 2f, 0f, Layout.Type == "standard" ? 1.4375f : 1.5f);
	}

	private float Rot => RotY;

	/// <summary>
	/// Rotates the offset (c along the width, j along the depth) by rot degrees and rounds it to
	/// whole blocks; for rot 90, c 2 and j 0, cos is about 0 and sin is 1, so dx 0 and dz -2.
	/// </summary>
	public static BlockPos CellPos(BlockPos basePos, int c, float rot, int j = 0)
	{
		double a = rot * Math.PI / 180;
		double cs = Math.Cos(a), sn = Math.Sin(a);
		var dx = (int)Math.Round(c * cs + j * sn);
		var dz = (int)Math.Round(-c * sn + j * cs);
		return basePos.AddCopy(dx, 0, dz);
	}

	protected override int StockSlots => 162;
	public override int StockShown
	{
		get
		{
			// 18 shown slots per cell plus 9 per side, capped at 162; width 4 with two sides gives
			// 72 + 18 = 90.
			int u = 18 * Layout.Width;
			foreach (var _ in Layout.Sides) u += 9;
			return Math.Min(u, StockSlots);
		}
	}

	protected override float StallReach => Layout.Width;

	/// <summary>
	/// A null layout becomes a default one. All progress resets so building restarts at stage 0,
	/// and Invalidate runs before MarkDirty so caches and meshes match the new layout.
	/// </summary>
	public void SetLayout(StallLayout l)
	{
		Layout = (l ?? new StallLayout()).Normalize();
		stages = null;
		Stage = 0;
		Done.Clear(); strikesBy.Clear(); dep.Clear(); depCode.Clear();
		Invalidate();
		MarkDirty(true);
	}

	/// <summary>
	/// Jumps straight to fully built: every frame stage counts as done, every slot the layout
	/// orders is marked done, and pending deliveries and strike counts are dropped.
	/// </summary>
	public void FinishNow()
	{
		Stage = Stages.Count;
		strikesBy.Clear(); dep.Clear(); depCode.Clear();
		Done.Clear();
		foreach (var slot in Layout.Slots()) if (Layout.SlotOrdered(slot)) Done.Add(slot);
		Invalidate();
		MarkDirty(true);
	}

	/// <summary>
	/// Places are reread only once Api exists, and meshes are rebuilt only on the client.
	/// </summary>
	private void Invalidate()
	{
		stages = null;
		colCache.Clear(); selCache.Clear();
		helpKey = null;
		if (Api != null) ReadPlaces();
		if (Api is ICoreClientAPI cc) RebuildMeshes(cc);
	}

	/// <summary>
	/// Clears the static caches that all instances share, taking the same locks the readers use
	/// where they have one.
	/// </summary>
	internal static void ResetStatic()
	{
		lock (placesCache) placesCache.Clear();
		lock (decorCache) decorCache.Clear();
		shapes.Clear(); signFaces.Clear(); nameFaces.Clear(); joinedShapes.Clear(); vanillaLantern = null; vanillaLanternTried = false;
	}

	/// <summary>
	/// Cached per block code under a lock. Entries from the block's bigstallPlaces attribute are
	/// merged with an extra asset file, and asset keys override attribute keys. A parse failure on
	/// either source leaves that source out, and the result is cached even when empty.
	/// </summary>
	private Dictionary<string, float[][]> PlacesOf()
	{
		var code = Block?.Code?.ToString() ?? "";
		lock (placesCache)
		{
			if (placesCache.TryGetValue(code, out var got)) return got;

			Dictionary<string, float[][]> files;
			try { files = Block?.Attributes?["bigstallPlaces"]?.AsObject<Dictionary<string, float[][]>>(); }
			catch (Exception) { files = null; }
			files = files == null ? new Dictionary<string, float[][]>() : new Dictionary<string, float[][]>(files);
			try
			{
				// anyApi is the fallback when this instance has no Api yet.
				var extra = (Api ?? anyApi)?.Assets.TryGet(new AssetLocation("evrorex", "config/bigstall-places-extra.json"))?.ToObject<Dictionary<string, float[][]>>();
				if (extra != null) foreach (var kv in extra) files[kv.Key] = kv.Value;
			}
			catch (Exception) { }
			placesCache[code] = files;
			return files;
		}
	}

	/// <summary>
	/// Cached per block code; a missing or unparsable attribute gives an empty dictionary, which is
	/// cached so parsing is not retried.
	/// </summary>
	private Dictionary<string, float[]> DecorOf()
	{
		var code = Block?.Code?.ToString() ?? "";
		if (!decorCache.TryGetValue(code, out var files))
		{
			try { files = Block?.Attributes?["bigstallDecor"]?.AsObject<Dictionary<string, float[]>>(); }
			catch (Exception) { files = null; }
			decorCache[code] = files ??= new Dictionary<string, float[]>();
		}
		return files;
	}

	/// <summary>
	/// The parallel lists are rebuilt on every call so that index i in each matches point i in the
	/// result; nothing is placed before the frame is built.
	/// </summary>
	protected override float[][] RawPlaces()
	{
		placeModule = new List<string>();
		placeHead = new List<bool>();
		placeGroup = new List<string>();
		placeTurn = new List<float>();
		placeBar = new List<int>();
		int barId = 0;
		if (!Built) return Array.Empty<float[]>();

		var all = PlacesOf();
		var pts = new List<float[]>();
		// The group key is cell|slot|module, which CellOf, PlaceSlot and GroupLabel split apart
		// later.
		void AddComp(string comp, string module, StallLayout.SlotXf xf, string slot, int cell)
		{
			if (comp == null || !all.TryGetValue(comp, out var flat) || flat == null) return;
			var ext = cell + "|" + slot + "|" + Layout.SlotModule(slot);
			int k = 0;
			var src = new List<float[]>(flat);
			// A mannequin gets three extra copies of its first place, with index 8 set to 5, 6 and
			// 7.
			if (module == "mannequin" && src.Count > 0)
				for (int j = 1; j <= 3; j++)
				{
					var q = (float[])src[0].Clone();
					if (q.Length > 8) q[8] = 4 + j;
					src.Add(q);
				}
			// Each component reserves 8 bar ids, so bars of different components never match.
			// Hanger places pair up two per bar and rack places five per bar; for a rack with k 0
			// to 9 the bars are bar0 and bar0+1, and k 4 and 9 become rack-shield.
			int bar0 = barId;
			barId += 8;
			foreach (var tp in src)
			{
				if (tp == null || tp.Length < 3) continue;
				var ap = (float[])tp.Clone();
				StallLayout.Apply(xf, tp[0], tp[2], out ap[0], out ap[2]);
				// The slot's turn is added to the yaw at index 3, padding the array if it is
				// shorter. For a turn that is not a multiple of 180, indices 9 and 10 are swapped.
				if (xf.Turn != 0)
				{
					if (ap.Length < 4) Array.Resize(ref ap, 4);
					ap[3] += xf.Turn;
					if (xf.Turn % 180 != 0 && ap.Length > 10) (ap[9], ap[10]) = (ap[10], ap[9]);
				}
				pts.Add(ap);
				placeModule.Add(module == "rack" && k % 5 == 4 ? "rack-shield" : module);
				placeHead.Add(module == "armor" && k % 2 == 1);
				placeGroup.Add(ext);
				placeTurn.Add(xf.Turn);
				placeBar.Add(module == "hanger" ? bar0 + k / 2 : module == "rack" ? bar0 + k / 5 : -1);
				k++;
			}
		}
		foreach (var slot in Done)
		{
			var m = Layout.SlotModule(slot);
			if (m == "") continue;
			// The yard expands into one backyard component per bay run, named by its bay count and
			// placed at its start cell.
			if (slot == "yard")
			{
				foreach (var (st, bays) in Layout.YardBays)
					AddComp("backyard-" + bays, "side-yard", new StallLayout.SlotXf(st, 0, 0, 0), slot, st);
				continue;
			}
			var side = StallLayout.IsSide(slot);
			// Side slots get a side- prefix. Back-row shelves on the standard type keep their
			// places but get a null module.
			var mod = side
				? "side-" + m
				: slot[0] == 'b' && Layout.Type == "standard" && m == "shelves" ? null
				: m;
			AddComp(Layout.CompOf(slot), mod, Layout.XfOf(slot), slot, Layout.CellIndex(slot));
		}
		return pts.ToArray();
	}

	/// <summary>
	/// For hanger and rack places, scans the other places with the same slot and module. A place
	/// more than 0.2 lower on another bar lifts the ceiling topY. Same-bar neighbours set the
	/// reach: a rack takes the minimum of max(0.5, 2.4d) starting from 0.8, and a hanger takes
	/// max(0.3, d/0.4 - 0.15) from each neighbour in turn. Any filled same-bar neighbour halves a
	/// hanger's reach, and both results are scaled by 1.05.
	/// </summary>
	protected override (float reach, float down) HangRoom(int i)
	{
		var m = ModuleOfRaw(i);
		if (m != "hanger" && m != "rack") return base.HangRoom(i);
		var v = PlaceAt(i);
		var mine = PlaceSlot(i);
		float topY = 0.02f, reach = 0.8f;
		bool held = false;
		for (int j = 0; j < Places; j++)
		{
			if (j == i || PlaceSlot(j) != mine || ModuleOfRaw(j) != m) continue;
			var o = PlaceAt(j);
			if (o.Y < v.Y - 0.2f)
			{
				if (BarOf(j) != BarOf(i)) topY = Math.Max(topY, o.Y + 0.1f);
				continue;
			}
			if (BarOf(j) != BarOf(i)) continue;
			float d = (float)Math.Sqrt((v.X - o.X) * (v.X - o.X) + (v.Z - o.Z) * (v.Z - o.Z));
			if (m == "rack") reach = Math.Min(reach, Math.Max(0.5f, d * 2.4f));
			else { reach = Math.Max(0.3f, d / 0.4f - 0.15f); if (Goods[j] != null) held = true; }
		}
		return ((held ? reach / 2 : reach) * 1.05f, (v.Y - topY) * 1.05f);
	}

	/// <summary>
	/// Hanger, hides and bolts places hang at depth 0.21; side-rack places use -99.
	/// </summary>
	protected override (bool, float, float) HangSide(int i)
	{
		switch (ModuleOfRaw(i))
		{
			case "hanger":
			case "hides":
			case "bolts":
				return (true, 0.21f, 1f);
			case "side-rack":
				return (true, -99f, 1f);
			default:
				return (false, 0, 0);
		}
	}

	/// <summary>
	/// Returns 99 before the frame is built. A standard stall with an awning slopes from 2.8 at
	/// depth 0 to 2.02 at depth 3, with depth clamped to 0 to 3.
	/// </summary>
	protected override float UprightTop(int i)
	{
		var v = ModelAt(i);
		if (!Built) return 99;
		if (Layout.Type == "standard")
		{
			if (!Layout.HasAwning) return 2.85f;
			return 2.8f - 0.26f * Math.Clamp(v.Z, 0f, 3f);
		}
		return 2.2f;
	}

	/// <summary>
	/// Indices out of range return -1, the same value as places that are not on a bar.
	/// </summary>
	private int BarOf(int at) => at < 0 || at >= placeBar.Count ? -1 : placeBar[at];

	/// <summary>
	/// Carcasses, and items whose code path contains large or huge, count as big.
	/// </summary>
	private static bool BigHang(ItemStack st)
	{
		if (StallCompat.IsCarcass(st)) return true;
		var path = st?.Collectible?.Code?.Path ?? "";
		return path.Contains("large") || path.Contains("huge");
	}

	/// <summary>
	/// Modules listed in GeneralModules are reported as null here; ModuleOfRaw still returns them.
	/// </summary>
	public override string ModuleOf(int at) => at < 0 || at >= placeModule.Count || GeneralModules.Contains(placeModule[at] ?? "") ? null : placeModule[at];

	public string ModuleOfRaw(int at) => at < 0 || at >= placeModule.Count ? null : placeModule[at];

	public override bool IsHeadPlace(int at) => at >= 0 && at < placeHead.Count && placeHead[at];

	private float TurnOf(int at) => at < 0 || at >= placeTurn.Count ? 0 : placeTurn[at];

	/// <summary>
	/// Reads the first field of the group key; a missing or unparsable field gives 0.
	/// </summary>
	public override int CellOf(int at)
	{
		if (at < 0 || at >= placeGroup.Count) return 0;
		var head = placeGroup[at].Split('|')[0];
		return int.TryParse(head, out var c) ? c : 0;
	}

	public string PlaceSlot(int at)
	{
		if (at < 0 || at >= placeGroup.Count) return null;
		var p = placeGroup[at].Split('|');
		return p.Length > 1 ? p[1] : null;
	}

	/// <summary>
	/// A negative cell means the left side and a cell at or past the width means the right side.
	/// Other cells get a 1-based number and the short names of the built non-side modules there,
	/// joined with a middle dot.
	/// </summary>
	public override (string num, string title) CellTitle(int cell)
	{
		var lay = Layout;
		if (cell < 0) return ("◂", Lang.Get(lay.ModuleKey("sl", lay.SideL)));
		if (cell >= lay.Width) return ("▸", Lang.Get(lay.ModuleKey("sr", lay.SideR)));
		var parts = new List<string>();
		foreach (var slot in Done)
		{
			if (StallLayout.IsSide(slot) || lay.CellIndex(slot) != cell) continue;
			var m = lay.SlotModule(slot);
			if (m == "") continue;
			parts.Add(Lang.Get(lay.ModuleKey(slot, m) + "-short"));
		}
		return ((cell + 1).ToString(), string.Join(" · ", parts));
	}

	public override string GroupLabel(int at)
	{
		if (at < 0 || at >= placeGroup.Count) return "";
		var p = placeGroup[at].Split('|');
		// Needs all three key fields; side groups and slot groups use different label formats.
		if (p.Length < 3) return "";
		var mod = Lang.Get(Layout.ModuleKey(p[1], p[2]));
		return StallLayout.IsSide(p[1])
			? Lang.Get("evrorex:stall-group-side", mod)
			: Lang.Get("evrorex:stall-group-slot", Layout.SlotTitle(p[1]), mod);
	}

	/// <summary>
	/// Uses the first counter cell whose front slot is built. If the decor entry for that cell is
	/// missing or short, the result is null and later counters are not tried; the x value is
	/// shifted by the cell and a missing fourth value becomes 0.
	/// </summary>
	protected override float[] RawDecor()
	{
		if (!Built) return null;
		for (int c = 0; c < Layout.Width; c++)
		{
			if (Layout.Cells[c] != "counter" || !SlotBuilt("f" + c)) continue;
			if (!DecorOf().TryGetValue("counter-" + Layout.CellVar(c), out var ang) || ang == null || ang.Length < 3) return null;
			return new[] { ang[0] + c, ang[1], ang[2], ang.Length > 3 ? ang[3] : 0 };
		}
		return null;
	}

	/// <summary>
	/// Cached separately for selection and collision per offset; the last argument is true only
	/// when selecting at the origin block.
	/// </summary>
	public Vintagestory.API.MathTools.Cuboidf[] Boxes(Vec3i offset, bool sel)
	{
		var cache = sel ? selCache : colCache;
		if (cache.TryGetValue(offset, out var got)) return got;
		return (cache[offset] = BlockDecorBig.Boxes(ModelBoxes(sel), Rot, offset, sel && offset.X == 0 && offset.Y == 0 && offset.Z == 0));
	}

	/// <summary>
	/// Model-space boxes on the front row, depth 2 to 3. Variant l or r trims 0.2 from that edge
	/// and moves the centre to 9.7/16 or 6.3/16. Unknown modules get the default box.
	/// </summary>
	private static void ModuleBoxes(string mod, string v, List<Vintagestory.API.MathTools.Cuboidf> list)
	{
		float lx = v == "l" ? 0.2f : 0, rx = 1 - (v == "r" ? 0.2f : 0), mid = (v == "l" ? 9.7f : v == "r" ? 6.3f : 8f) / 16;
		switch (mod)
		{
			case "bins": list.Add(new(lx, 0f, 2.08f, rx, 0.72f, 2.94f)); break;
			case "barrels": list.Add(new(mid - 0.44f, 0f, 2.06f, mid + 0.44f, 1f, 2.94f)); break;
			case "crates": list.Add(new(mid - 0.47f, 0f, 2.03f, mid + 0.47f, 1.04f, 2.97f)); break;
			case "trestle": list.Add(new(lx, 0f, 2.08f, rx, 0.82f, 2.92f)); break;
			case "steps": list.Add(new(lx, 0f, 2.08f, rx, 0.4f, 2.94f)); list.Add(new(lx, 0f, 2.08f, rx, 0.77f, 2.52f)); break;
			case "sacks": list.Add(new(lx, 0f, 2.12f, rx, 0.86f, 2.88f)); break;
			case "baskets": list.Add(new(lx, 0f, 2.12f, rx, 0.72f, 2.88f)); break;
			case "armor": list.Add(new(mid - 0.4f, 0f, 2.15f, mid + 0.4f, 1.9f, 2.85f)); break;
			case "stones": list.Add(new(mid - 0.5f, 0f, 2f, mid + 0.5f, 1.1f, 3f)); break;
			case "weaponstand": list.Add(new(lx, 0f, 2.25f, rx, 1.25f, 2.75f)); break;
			case "food": list.Add(new(lx, 0f, 2.08f, rx, 0.73f, 2.94f)); break;
			case "buyer": list.Add(new(lx, 0f, 2.06f, rx, 0.86f, 2.94f)); break;
			case "grainsacks": list.Add(new(lx, 0f, 2.12f, rx, 0.8f, 2.89f)); break;
			case "counter": list.Add(new(lx, 0f, 2.06f, rx, 0.85f, 2.94f)); break;
			case "books": list.Add(new(lx, 0f, 2.06f, rx, 0.85f, 2.94f)); list.Add(new(lx, 0.85f, 2.06f, rx, 1.66f, 2.5f)); list.Add(new(lx, 0.85f, 2.5f, rx, 1.25f, 2.92f)); break;
			case "mannequin": list.Add(new(mid - 0.3f, 0f, 2.18f, mid + 0.3f, 1.9f, 2.58f)); break;
			default: list.Add(new(lx, 0f, 2.06f, rx, 0.87f, 2.94f)); break;
		}
	}

	/// <summary>
	/// An unknown side kind adds no box.
	/// </summary>
	private static void SideBoxes(string kind, List<Vintagestory.API.MathTools.Cuboidf> list)
	{
		switch (kind)
		{
			case "table": list.Add(new(0.06f, 0f, 2.08f, 0.94f, 0.78f, 2.92f)); break;
			case "barrels": list.Add(new(0.06f, 0f, 2.06f, 0.94f, 1f, 2.94f)); break;
			case "rack": list.Add(new(0.05f, 0f, 2.2f, 0.95f, 1.95f, 2.8f)); break;
			case "cart": list.Add(new(0.19f, 0f, 1.85f, 0.81f, 0.69f, 2.97f)); break;
			case "yard": list.Add(new(0.03f, 0f, 0.44f, 1.97f, 0.11f, 2.56f)); break;
		}
	}

	/// <summary>
	/// Model-space boxes with x across 0 to w and z over depth 0 to 3. At stage 0 selection covers
	/// the whole low footprint, while collision is only a tiny corner box.
	/// </summary>
	private Vintagestory.API.MathTools.Cuboidf[] ModelBoxes(bool sel)
	{
		var list = new List<Vintagestory.API.MathTools.Cuboidf>();
		var lay = Layout;
		int w = lay.Width;
		bool left = lay.Entry == "left";

		if (Stage == 0)
		{
			if (sel) list.Add(new(0.05f, 0f, 0.05f, w - 0.05f, 0.28f, 2.95f));
			else list.Add(new(0.05f, 0f, 0.05f, 0.2f, 0.28f, 0.2f));
			return list.ToArray();
		}

		switch (lay.Type)
		{
			// Posts stand at both ends, front and back. The end panel goes opposite the entry, and
			// each prop gets a thin post at both edges.
			case "long":
				foreach (var x in new[] { 0.025f, w - 0.125f })
				{
					list.Add(new(x, 0f, 0.025f, x + 0.1f, 2.36f, 0.125f));
					list.Add(new(x, 0f, 2.875f, x + 0.1f, 2.36f, 2.975f));
				}
				if (left) list.Add(new(w - 0.28f, 0f, 0.125f, w - 0.125f, 1.9f, 2.875f));
				else list.Add(new(0.125f, 0f, 0.125f, 0.28f, 1.9f, 2.875f));
				foreach (var p in lay.Props)
				{
					list.Add(new(p - 0.04f, 0f, 2.975f, p + 0.04f, 2.36f, 3f));
					list.Add(new(p - 0.04f, 0f, 0f, p + 0.04f, 2.36f, 0.025f));
				}
				break;
			case "well":
				foreach (var x in new[] { 0.025f, w - 0.125f })
					foreach (var z in new[] { 0.025f, 2.875f })
						list.Add(new(x, 0f, z, x + 0.1f, 2.36f, z + 0.1f));
				break;
			// Left entry puts two posts on the left and a full panel on the right; any other entry
			// mirrors this.
			default:
				if (left)
				{
					list.Add(new(0.025f, 0f, 0.025f, 0.125f, 2.81f, 0.125f));
					list.Add(new(0.025f, 0f, 1.9f, 0.125f, 2.5f, 2f));
				}
				else
					list.Add(new(0.025f, 0f, 0.025f, 0.2f, 2.92f, 2.95f));
				if (!left)
				{
					list.Add(new(w - 0.125f, 0f, 0.025f, w - 0.025f, 2.81f, 0.125f));
					list.Add(new(w - 0.125f, 0f, 1.9f, w - 0.025f, 2.5f, 2f));
				}
				else
					list.Add(new(w - 0.2f, 0f, 0.025f, w - 0.025f, 2.92f, 2.95f));
				list.Add(new(0f, 0f, 0.025f, (float)w, 2.92f, 0.19f));
				list.Add(new(0f, 0f, 0.19f, (float)w, 1.88f, 0.76f));
				if (Built && lay.HasAwning) foreach (var p in lay.Props) list.Add(new(p - 0.04f, 0f, 2.934f, p + 0.04f, 2.3f, 3f));
				break;
		}

		// Slot boxes appear only once the frame is built. An unbuilt slot adds only a low stakes
		// box, and only for selection.
		if (Built)
		{
			foreach (var slot in lay.Slots())
			{
				var mod = lay.SlotModule(slot);
				if (mod == "") continue;
				var bd = SlotBuilt(slot);
				if (slot == "yard")
				{
					foreach (var (st, bays) in lay.YardBays)
					{
						// Yard boxes sit at negative depth, in front of the stall.
						if (bd) list.Add(new(st + 0.03f, 0f, -1.94f, st + bays - 0.03f, 0.11f, -0.04f));
						else if (sel) list.Add(new(st + 0.1f, 0f, -0.9f, st + bays - 0.1f, 0.35f, -0.1f));
					}
					continue;
				}
				var brick = new List<Vintagestory.API.MathTools.Cuboidf>();
				if (!bd)
				{
					if (sel)
					{
						brick.Add(new(0.2f, 0f, 2.1f, 0.8f, 0.4f, 2.9f));
						foreach (var box in brick)
							list.Add(StallLayout.Apply(lay.StakesXf(slot), box));
					}
				}
				else
				{
					var ssh = StallLayout.IsSide(slot);
					if (ssh) SideBoxes(mod, brick);
					else
					{
						if (slot[0] == 'b' && lay.Type == "standard") continue;
						var comp = lay.CompOf(slot);
						// The last character of the component code is the l or r variant.
						ModuleBoxes(mod, comp.Substring(comp.Length - 1), brick);
					}
					var xf = lay.XfOf(slot);
					// Setting Lz to 0 means the slot's depth offset does not move its boxes.
					xf.Lz = 0;
					foreach (var tp in brick) list.Add(StallLayout.Apply(xf, tp));
				}
			}
		}

		if (sel && Built && lay.HasAwning)
			list.Add(lay.Type == "standard"
				? new Vintagestory.API.MathTools.Cuboidf(0f, 2.2f, 0f, (float)w, 2.95f, 3f)
				: new Vintagestory.API.MathTools.Cuboidf(0f, 2.3f, 0f, (float)w, 3.9f, 3f));

		return list.ToArray();
	}

	/// <summary>
	/// While unbuilt, a click works on the current frame stage on the server, logs any exception,
	/// and always counts as handled. Shift skips the slot work so the player can reach trading.
	/// </summary>
	public override bool OnInteract(Vintagestory.API.Common.IPlayer p)
	{
		if (!Built) { if (Api.Side == EnumAppSide.Server) try { Work(p as Vintagestory.API.Server.IServerPlayer, "c" + Stage, Stages[Stage], null); } catch (Exception e) { Api.Logger.Warning("[evrorex] лавка {0}, каркас: {1}", Pos, e); } return true; }
		if (BuyerInteract(p)) return true;
		var slot = LookedSlot(p);
		if (slot != null && SlotPegged(slot) && !(p.Entity?.Controls?.ShiftKey ?? false))
		{
			if (Api.Side == EnumAppSide.Server) try { Work(p as Vintagestory.API.Server.IServerPlayer, "slot:" + slot, Layout.SlotStage(slot), slot); } catch (Exception e) { Api.Logger.Warning("[evrorex] лавка {0}, место {1}: {2}", Pos, slot, e); }
			return true;
		}
		return base.OnInteract(p);
	}

	/// <summary>
	/// The hit point is nudged 0.02 into the struck face, made relative to the block centre, and
	/// rotated into model space. Cos and sin are rounded so 90 degrees gives exact 0 and 1; there x
	/// is 0.5 - dz and z is 0.5 + dx.
	/// </summary>
	public string LookedSlot(Vintagestory.API.Common.IPlayer p)
	{
		var sel = p?.CurrentBlockSelection;
		if (sel?.Position is null || sel.HitPosition is null) return null;
		var oabx = sel.Position.X + sel.HitPosition.X;
		var oabz = sel.Position.Z + sel.HitPosition.Z;
		if (sel.Face != null) { oabx -= sel.Face.Normalf.X * 0.02; oabz -= sel.Face.Normalf.Z * 0.02; }
		var a = Rot * Math.PI / 180;
		var cs = Math.Round(Math.Cos(a), 6);
		var sn = Math.Round(Math.Sin(a), 6);
		var dx = oabx - (Pos.X + 0.5);
		var dz = oabz - (Pos.Z + 0.5);
		return Layout.SlotAt(0.5 + dx * cs - dz * sn, 0.5 + dx * sn + dz * cs);
	}

	/// <summary>
	/// Deliveries are keyed by the work key and material index joined with #; a missing entry reads
	/// as 0.
	/// </summary>
	private string DepKey(string key, int m) => key + "#" + m;
	private int Have(string key, int m) => dep.TryGetValue(DepKey(key, m), out var v) ? v : 0;
	private int StrikesOf(string key) => strikesBy.TryGetValue(key, out var v) ? v : 0;
}
