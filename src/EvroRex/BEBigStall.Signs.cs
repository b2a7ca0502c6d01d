/*
 * Builds the client-side meshes for a stall that spans several cells: hanging goods boards, a name
 * board, and parts trimmed where neighbours join. AddSigns collects icons from Orders and Goods
 * and hands each group to Board. Board sizes an icon grid, stretches a cloned sign shape around it
 * and puts a generated paint texture from SignFace on it. NameSign stretches its board in the same
 * way and gets its lettered face from NameFace, which draws with cairo through SignLine. JoinsOf
 * decides which sides join, and JoinedShape or JoinedPart reshape the part for those sides. Faces
 * and joined shapes are cached in dictionaries keyed by kind, size, text or sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using LorriVel;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace EvroRex;

public partial class BEBigStall : BEStall, IStallMulti
{
	/// <summary>
	/// Draws one buying board per span from BuyerCells and one selling board per cell that has
	/// goods. A board that throws is logged and skipped, so the other boards still draw.
	/// </summary>
	private void AddSigns(ICoreClientAPI capi, ITexPositionSource bt, Action<MeshData> add)
	{
		var l = Layout;
		var n = l.Width;
		var hang = GetShape(capi, l.HasAwning ? "evrorex:shapes/block/stall/edgesign.json" : "evrorex:shapes/block/stall/postsign.json");
		if (hang == null) return;
		// Depth and hang height are model units divided by 16 to give block units, while the board
		// top stays in model units; the awning and post variants differ in all three.
		var Z = (l.HasAwning ? 52.55f : 48.6f) / 16f; // поверхность доски: свес от стены
		var y = l.HasAwning ? 25.8f / 16f : 0f;
		var top = l.HasAwning ? 4.8f : 19f;
		var goods = new List<ItemStack>();
		foreach (var o in Orders)
		{
			// Orders with no wanted amount or no price are skipped, and codes that resolve to null
			// or id 0 are dropped.
			if (o.Want <= 0 || o.Price <= 0) continue;
			CollectibleObject c = o.Block ? capi.World.GetBlock(new AssetLocation(o.Code)) : capi.World.GetItem(new AssetLocation(o.Code));
			if (c != null && c.Id != 0) goods.Add(new ItemStack(c, 1));
		}
		var spans = new List<(int cell, float a, float b)>(BuyerCells());
		var currency = capi.World.GetItem(new AssetLocation("evrorex:coin-silver"));
		for (var k = 0; k < spans.Count; k++)
		{
			var part = new List<ItemStack>();
			// Goods are dealt round-robin over the spans: with 5 goods and 2 spans, span 0 gets
			// goods 0, 2, 4 and span 1 gets 1, 3. The coin is added only after the empty check, so
			// a span with no goods gets no board.
			for (var i = k; i < goods.Count; i += spans.Count) part.Add(goods[i]);
			if (part.Count == 0) continue;
			if (currency != null) part.Add(new ItemStack(currency, 1));
			try { Board(capi, bt, hang, add, (spans[k].a + spans[k].b) / 2f, spans[k].b - spans[k].a, y, Z, top, part, true); }
			catch (Exception e) { capi.Logger.Warning("[evrorex] вывеска скупки: {0}", e.Message); }
		}
		for (var cell = 0; cell < n; cell++)
		{
			if (l.Cells[cell] == "buyer" || l.Cells[cell] == "empty") continue; // скупка — отдельная вывеска выше
			// The outer ends of the first and last cells are pulled in by 3.4/16: for width 3,
			// cell 0 runs 0.2125–1 and cell 2 runs 2–2.7875.
			var a = cell + (cell == 0 ? 3.4f / 16f : 0f);
			var b = cell + 1 - (cell == n - 1 ? 3.4f / 16f : 0f);
			var part = new List<ItemStack>();
			var shown = new HashSet<string>();
			// Only indexes below both Places and Goods.Length are read.
			for (var p = 0; p < Places && p < Goods.Length; p++)
			{
				var s = Goods[p];
				if (s?.Collectible == null || CellOf(p) != cell) continue;
				if (s.Collectible is BlockLiquidContainerBase && LiquidOf(s) == null) continue;
				// A stack whose StallIcons.Key is null is skipped, and stacks sharing a key give
				// one icon.
				if (StallIcons.Key(s) is { } key && shown.Add(key)) part.Add(s);
			}
			if (part.Count == 0) continue; // пустой частице вывеска ни к чему
			try { Board(capi, bt, hang, add, (a + b) / 2f, b - a, y, Z, top, part, false); }
			catch (Exception e) { capi.Logger.Warning("[evrorex] вывеска: {0}", e.Message); }
		}
	}

	/// <summary>Доска с иконками товаров: сетка иконок подбирается под ширину пролёта, каждая иконка —
	/// свой кубик чуть перед доской со своей текстурой.</summary>
	private void Board(ICoreClientAPI capi, ITexPositionSource bt, Shape hang, Action<MeshData> add,
		float x, float span, float y, float Z, float top, List<ItemStack> items, bool buy)
	{
		// Icons that StallIcons.Get cannot supply are dropped, so n and icons[k] below count only
		// drawable icons.
		var icons = new List<TextureAtlasPosition>();
		foreach (var g in items) if (StallIcons.Get(capi, g, Pos) is { } t) icons.Add(t);
		if (icons.Count == 0) return;
		// Size is the board width in model units, capped at 14: one cell without awning gives 16 −
		// 3.6 = 12.4. Anything under 6 is not drawn.
		var size = Math.Min(14f, span * 16f - (Layout.HasAwning ? 2f : 3.6f));
		if (size < 6f) return;
		// сначала крупные иконки в два ряда, затем мельче в три
		const int Inset = 1;
		var cells = size - 2f * Inset;
		var n = icons.Count;
		var cell = 0f;
		var cols = 1;
		var rows = 1;
		// Trace for size 12.4 (cells 10.4) and 5 icons: 4.6 gives 2 columns and 3 rows (too many),
		// 3.8 gives 2 columns and 3 rows (too many), 3 gives 3 columns and 2 rows, so cell = 3.
		foreach (var c in new[] { 4.6f, 3.8f, 3f, 2.4f })
		{
			cols = Math.Max(1, (int)Math.Floor((cells + 0.6f) / (c + 0.6f)));
			rows = (n + cols - 1) / cols;
			if (rows <= (c >= 3.8f ? 2 : 3)) { cell = c; break; }
		}
		// No size fitted, so cols stays at the 2.4 result: for cells 10.4 that is 3 columns, at
		// most 9 icons.
		if (cell == 0f)
		{
			cell = 2.4f;
			rows = 3;
			n = Math.Min(n, cols * rows); // лишние иконки просто не ставим
		}
		var used = Math.Min(n, cols);

		// With 3 columns, 2 rows and cell 3: width = 3·3.6 + 2.6 = 13.4 and height = 9.8. The
		// board is centred on 8, so x0 = 1.3, x1 = 14.7, shiftL = −0.7 and shiftR = 0.7.
		var width = Math.Max(6f, used * (cell + 0.6f) + 0.6f + 2f * Inset);
		var height = rows * (cell + 0.6f) + 0.6f + 2f * Inset;
		var x0 = 8f - width / 2f;
		var x1 = 8f + width / 2f;
		var shiftL = x0 - 2f;
		var shiftR = x1 - 14f;
		// The clone is edited, so the shape passed in stays unchanged for later boards.
		var sign0 = LHDeepClone.Clone(hang);
		ShapeElement board = null;
		foreach (var e in sign0.Elements)
			if (e?.From != null && e.To != null)
				if (e.Name == "Board")
				{
					board = e;
					// The board hangs down from top by its height and keeps its original depth.
					e.From = new[] { x0, top - height, e.From[2] };
					e.To = new[] { x1, top, e.To[2] };
				}
				else if (e.Name == "Cap")
				{
					e.From = new[] { x0 - 0.4, e.From[1], e.From[2] };
					e.To = new[] { x1 + 0.4, e.To[1], e.To[2] };
				}
				else
				{
					// Other parts follow the nearer board edge: parts centred left of 8 move with
					// x0 relative to 2, the rest with x1 relative to 14.
					var shift = (e.From[0] + e.To[0]) / 2 < 8 ? shiftL : shiftR;
					e.From = new[] { e.From[0] + shift, e.From[1], e.From[2] };
					e.To = new[] { e.To[0] + shift, e.To[1], e.To[2] };
				}
		// Without a "Board" element there is no surface to place icons on, so nothing is added.
		if (board == null) return;
		// The face is requested at two pixels per unit: 13.4 × 9.8 gives 27 × 20.
		var face = SignFace(capi, buy, (int)Math.Round(width * 2), (int)Math.Round(height * 2));
		if (face == null) return;
		// Applied to vertices right to left, a board centred at 8/16 lands centred at x along the
		// stall (for example 1.5 for the middle of cell 1), at height y and depth Z. The whole
		// sign is then turned by Rot about the block centre.
		var mat = new Matrixf().Translate(0.5f, 0, 0.5f).RotateYDeg(Rot).Translate(x - 0.5f, y, Z - 0.5f).Translate(-0.5f, 0, -0.5f);
		capi.Tesselator.TesselateShape("evrorex-sign", sign0, out var md, new SignTex(new TexSource(bt, Layout.Wood), face));
		if (md == null) return;
		// Each icon box spans 0.03 more than the board in depth on both sides, so its faces show
		// in front of the board.
		var from = board.From[2] - 0.03; var to = board.To[2] + 0.03; // чуть вынести перед доской
		for (var k = 0; k < n; k++)
		{
			var row = k / cols;
			var col = k % cols;
			// A short last row is centred on its own width: with n = 5 and 3 columns, row 1 holds
			// 2 icons, w = 6.6 and dx starts at 4.7.
			var inRow = Math.Min(cols, n - row * cols);
			var w = inRow * cell + (inRow - 1) * 0.6f;
			var dx = 8 - w / 2 + col * (cell + 0.6f);
			// Rows run downward from top, leaving the 1-unit inset plus a 0.6 gap above the first
			// row.
			var dy = top - 1 - 0.6f - cell - row * (cell + 0.6f);
			var el = LHDeepClone.Clone(board);
			el.Name = "Icon" + k;
			el.From = new[] { dx, dy, from };
			el.To = new[] { dx + cell, dy + cell, to };
			var s = new Shape { Elements = new[] { el }, Textures = sign0.Textures, TextureWidth = sign0.TextureWidth, TextureHeight = sign0.TextureHeight, TextureSizes = sign0.TextureSizes };
			capi.Tesselator.TesselateShape("evrorex-signicon", s, out var sub, new OneTex(capi, icons[k]));
			if (sub == null) continue;
			md.AddMeshData(sub);
		}
		// The transform is applied once, after the icons are merged, so the icons move with the
		// board.
		md.MatrixTransform(mat.Values);
		add(md);
	}

	/// <summary>Лицо доски вывески: краска с шумом, зелёная у скупки и красно-коричневая у продажи, светлая
	/// рамка, тёмные пятна у краёв и тёмная поперечная полоса. Ключ по виду и размеру.</summary>
	private static TextureAtlasPosition SignFace(ICoreClientAPI capi, bool buy, int W, int H)
	{
		// The key uses the clamped size and the seed uses only kind and size, so a given key
		// always gets the same pattern.
		W = Math.Clamp(W, 8, 64);
		H = Math.Clamp(H, 6, 64);
		var key = (buy ? "paint-buy-" : "paint-sell-") + W + "x" + H;
		if (signFaces.TryGetValue(key, out var have) && have != null) return have;
		TextureAtlasPosition pos = null;
		try
		{
			var rng = new Random((buy ? 7331 : 1377) + W * 31 + H);
			var mud = buy ? new[] { 0.22f, 0.36f, 0.27f } : new[] { 0.47f, 0.19f, 0.13f };
			var rim = new[] { 0.70f, 0.55f, 0.27f };
			var dark = new[] { 0.40f, 0.29f, 0.18f };
			var pix = new int[W * H];
			// построчный тон доски
			var shear = new float[H];
			// Each row gets a tone factor of 0.92–1.04, and each pixel multiplies it by a further
			// 0.94–1.04.
			for (var y2 = 0; y2 < H; y2++) shear[y2] = 0.92f + (float)rng.NextDouble() * 0.12f;
			for (var y = 0; y < H; y++)
				for (var x = 0; x < W; x++)
				{
					// The outer ring is the paint colour at 55%, the second ring is the rim
					// colour, and the rest is paint.
					var edge = x == 0 || y == 0 || x == W - 1 || y == H - 1;
					var near = !edge && (x == 1 || y == 1 || x == W - 2 || y == H - 2); // рамка из двух клеток
					var basis = edge ? new[] { mud[0] * 0.55f, mud[1] * 0.55f, mud[2] * 0.55f } : near ? rim : mud;
					var n = shear[y] * (0.94f + (float)rng.NextDouble() * 0.1f);
					// Dark-speck chance is 5%, plus 6% in the bottom three rows and 5% in the
					// three columns at each side; an inner bottom-left pixel gets 16%. The outer
					// ring is never specked.
					var sp = 0.05 + (y >= H - 3 ? 0.06 : 0d) + (x <= 2 || x >= W - 3 ? 0.05 : 0d);
					if (!edge && rng.NextDouble() < sp) basis = dark;
					var r = Math.Clamp(basis[0] * n, 0f, 1f);
					var g = Math.Clamp(basis[1] * n, 0f, 1f);
					var b = Math.Clamp(basis[2] * n, 0f, 1f);
					// Packed as an ARGB int with full alpha.
					pix[y * W + x] = unchecked((int)0xFF000000) | ((int)(r * 255) << 16) | ((int)(g * 255) << 8) | (int)(b * 255);
				}
			// One row gy in 2..H−3 is darkened to 60% from gx0 for len pixels, stopping before the
			// last two columns. For W = 27, gx0 is 2–10 and len is 6–11.
			var gy = 2 + rng.Next(Math.Max(1, H - 4)); // тёмная поперечная полоса
			var gx0 = 2 + rng.Next(Math.Max(1, W / 3));
			var len = W / 4 + rng.Next(Math.Max(1, W / 4));
			for (var x = gx0; x < Math.Min(W - 2, gx0 + len); x++)
			{
				var i = gy * W + x;
				var c = pix[i];
				var r = ((c >> 16) & 0xff) * 6 / 10;
				var g = ((c >> 8) & 0xff) * 6 / 10;
				var b = (c & 0xff) * 6 / 10;
				pix[i] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
			}
			var baked = new BakedBitmap { TexturePixels = pix, Width = W, Height = H };
			capi.BlockTextureAtlas.GetOrInsertTexture(new AssetLocation("evrorex", "stallsign/" + key), out _, out pos, () => baked);
		}
		catch (Exception e) { capi.Logger.Warning("[evrorex] вывеска лавки: {0}", e.Message); }
		signFaces[key] = pos; // неудача запоминается пустой: без этого каждая перерисовка лавки давила бы ошибку заново
		return pos;
	}

	/// <summary>Доска с названием лавки и именем: доска и её рамка растягиваются под ширину пролёта,
	/// при неудаче ставится обычная часть вывески.</summary>
	private MeshData NameSign(ICoreClientAPI capi, ITexPositionSource bt, bool ridge, float cellX, int span)
	{
		// Returns the plain part from Part when the named shape, its Board or the face is missing,
		// and returns null only if tesselation gives no mesh.
		var part = ridge ? "ridge-sign" : "sign";
		var name = part + "-named";
		var sign = GetShape(capi, name);
		if (sign == null) return Part(capi, bt, part, cellX);
		var line = SignName;
		if (string.IsNullOrWhiteSpace(line)) line = capi.World?.Player?.PlayerName ?? "";
		// Board width: one cell gives 11, two cells give min(27, 30) = 27, three or more give 30.
		// The ridge board is 7.5 tall from width 20 up; the other kind is always 5.8.
		var sh = span <= 1 ? 11f : Math.Min(span * 16f - 5, 30f);
		var bh = sh >= 20 ? 7.5f : 5.6f;
		var sign0 = LHDeepClone.Clone(sign);
		ShapeElement board = null;
		foreach (var e in sign0.Elements) if (e?.Name == "Board") board = e;
		if (board?.From == null || board.To == null) return Part(capi, bt, part, cellX);
		var bx0 = board.From[0]; var bx1 = board.To[0];
		var by0 = board.From[1]; var by1 = board.To[1];
		var m0 = 8 - sh / 2;
		var m1 = 8 + sh / 2;
		if (!ridge) bh = 5.8f;
		var y1 = board.From[1] + bh;
		var y0 = board.From[1];
		// The non-ridge board drops every element whose name starts with "Hang".
		if (!ridge) sign0.Elements = sign0.Elements.Where(e => e == null || e.Name == null || !e.Name.StartsWith("Hang")).ToArray();
		foreach (var e in sign0.Elements)
			if (e?.From != null && e.To != null)
			{
				var from = (double[])e.From.Clone();
				var to = (double[])e.To.Clone();
				switch (e.Name)
				{
					case "Board":
						from[0] = m0; to[0] = m1; from[1] = y0; to[1] = y1;
						break;
					case "FrT":
						// Frame bars keep how far they overhung the original board on each side,
						// and move by the change in the board's top or bottom.
						from[0] = m0 - (bx0 - e.From[0]); to[0] = m1 + (e.To[0] - bx1); from[1] += y1 - by1; to[1] += y1 - by1;
						break;
					case "FrB":
						from[0] = m0 - (bx0 - e.From[0]); to[0] = m1 + (e.To[0] - bx1); from[1] += y0 - by0; to[1] += y0 - by0;
						break;
					case "FrL":
						from[0] = m0 - (bx0 - e.From[0]); to[0] = m0 + (e.To[0] - bx0); from[1] = y0; to[1] = y1;
						break;
					case "FrR":
						from[0] = m1 - (bx1 - e.From[0]); to[0] = m1 + (e.To[0] - bx1); from[1] = y0; to[1] = y1;
						break;
					default:
						// Other parts move with the nearer board edge; on the non-ridge board they
						// also rise with the new top.
						var shift = (e.From[0] + e.To[0]) / 2 < 8 ? m0 - bx0 : m1 - bx1;
						from[0] += shift; to[0] += shift;
						if (!ridge) { from[1] += y1 - by1; to[1] += y1 - by1; }
						break;
				}
				e.From = from; e.To = to;
			}
		// Ten texture pixels per unit, clamped to 80–320, with height kept to the board's aspect:
		// width 27 and height 7.5 give 270 × 75.
		var tw = Math.Clamp((int)Math.Round(sh * 10), 80, 320);
		var th = Math.Max(24, (int)Math.Round(tw * bh / sh));
		var face = NameFace(capi, Lang.Get("evrorex:sign-shop"), line, tw, th);
		if (face == null) return Part(capi, bt, part, cellX);
		capi.Tesselator.TesselateShape("evrorex-bigstall", sign0, out var md, new SignTex(new TexSource(bt, Layout.Wood), face));
		if (md == null) return null;
		// Placed via CellMat at cellX.
		md.MatrixTransform(CellMat(new StallLayout.SlotXf(cellX, 0, 0, 0), 0).Values);
		return md;
	}

	/// <summary>Лицо доски под надпись: тёмная плашка с полосами и латунной рамкой, первая строка
	/// сверху помельче, вторая ниже крупнее. Ключ по размерам и словам: одинаковые надписи
	/// делят одну текстуру атласа.</summary>
	internal static TextureAtlasPosition NameFace(ICoreClientAPI capi, string line1, string line2, int W, int H)
	{
		// The key includes both text lines, so boards with the same size and words share one atlas
		// texture. The atlas name uses the key's hash.
		var key = W + "x" + H + "|" + line1 + "|" + line2;
		if (nameFaces.TryGetValue(key, out var have) && have != null) return have;
		TextureAtlasPosition pos = null;
		try
		{
			using var surf = new ImageSurface(Format.Argb32, W, H);
			using (var ctx = new Context(surf))
			{
				ctx.SetSourceRGB(0.25, 0.10, 0.07);
				ctx.Rectangle(0, 0, W, H);
				ctx.Fill(); // однотонная плашка под буквы
				ctx.SetSourceRGB(0.46, 0.19, 0.13);
				ctx.Rectangle(3, 3, W - 6, H - 6);
				ctx.Fill();
				// The stripe alphas are seeded by size alone, so same-size boards get the same
				// stripes whatever the text.
				var rg = new Random(W * 31 + H);
				for (var y = 3; y < H - 3; y += 2)
				{
					ctx.SetSourceRGBA(0, 0, 0, 0.03 + rg.NextDouble() * 0.07); // тёмные полосы
					ctx.Rectangle(3, y, W - 6, 1);
					ctx.Fill();
				}
				ctx.SetSourceRGB(0.70, 0.55, 0.27);
				ctx.LineWidth = 2;
				ctx.Rectangle(6, 6, W - 12, H - 12);
				ctx.Stroke();
				var y0 = 8.0;
				var h = H - 2.0 * y0;
				var line1Y1 = y0 + h * 0.36;
				if (!string.IsNullOrWhiteSpace(line2))
				{
					SignLine(ctx, line1, W / 2.0, y0, line1Y1 - 1, W - 2 * y0 - 8, new[] { 0.86, 0.68, 0.32, 1.0 }, false);
					SignLine(ctx, line2, W / 2.0, line1Y1 + 1, H - y0, W - 2 * y0 - 4, new[] { 0.95, 0.89, 0.74, 1.0 }, true);
				}
				else SignLine(ctx, line1, W / 2.0, y0, H - y0, W - 2 * y0 - 8, new[] { 0.95, 0.89, 0.74, 1.0 }, true);
			}
			// Flush makes the drawn pixels readable in Data.
			surf.Flush();
			var pix = new int[W * H];
			var data = surf.Data;
			var stride = surf.Stride;
			for (var y = 0; y < H; y++)
				for (var x = 0; x < W; x++)
					pix[y * W + x] = BitConverter.ToInt32(data, y * stride + x * 4) | unchecked((int)0xFF000000); // непрозрачно
			var baked = new BakedBitmap { TexturePixels = pix, Width = W, Height = H };
			capi.BlockTextureAtlas.GetOrInsertTexture(new AssetLocation("evrorex", "stallname/" + W + "x" + H + "-" + (uint)key.GetHashCode()), out _, out pos, () => baked);
		}
		catch (Exception e) { capi.Logger.Warning("[evrorex] надпись вывески: {0}", e.Message); }
		nameFaces[key] = pos;
		return pos;
	}

	/// <summary>Строка по центру полосы: шрифт уменьшается, пока текст не влезет по ширине и высоте;
	/// под текстом тёмная тень.</summary>
	private static void SignLine(Context ctx, string text, double cx, double y0, double y1, double maxW, double[] rgba, bool bold)
	{
		if (string.IsNullOrEmpty(text)) return;
		// The start size is 1.25 × the band height divided by the GUI scale (floored at 0.01). It
		// then shrinks 7% per pass for at most 60 passes (about 1.3% of the start), after which
		// the text is drawn at that size even if it still overflows.
		var gs = Math.Max(0.01, RuntimeEnv.GUIScale);
		var font = new CairoFont((y1 - y0) * 1.25 / gs, GuiStyle.DecorativeFontName, rgba);
		if (bold) font.WithWeight(FontWeight.Bold);
		font.SetupContext(ctx);
		var fit = 0;
		var e = ctx.TextExtents(text);
		while ((e.Width > maxW || e.Height > y1 - y0) && fit++ < 60)
		{
			font.UnscaledFontsize *= 0.93;
			font.SetupContext(ctx);
			e = ctx.TextExtents(text);
		}
		// The bearings centre the inked box, not the text origin, in the band.
		var x = cx - e.Width / 2 - e.XBearing;
		var y = (y0 + y1) / 2 - e.Height / 2 - e.YBearing;
		// тень
		ctx.SetSourceRGBA(0.12, 0.05, 0.03, 0.85);
		// The shadow is drawn 1.5 down-right first, so the coloured text covers it.
		ctx.MoveTo(x + 1.5, y + 1.5);
		ctx.ShowText(text);
		ctx.SetSourceRGBA(rgba[0], rgba[1], rgba[2], rgba[3]);
		ctx.MoveTo(x, y);
		ctx.ShowText(text);
	}

	/// <summary>Есть ли слева и справа построенный сосед с <b>тем же</b> модулем и тем же поворотом;
	/// только для передних и задних слотов, повёрнутых на 0° или 180°.</summary>
	private (bool left, bool right) JoinsOf(string slot, string m, StallLayout.SlotXf xf)
	{
		var L = Layout;
		// Only slots whose name starts with 'f' or 'b' and has at least two characters can join;
		// buyer and empty modules never join.
		if (m == "buyer" || m == "" || slot.Length < 2 || (slot[0] != 'f' && slot[0] != 'b')) return (false, false);
		// Turn is normalised to 0–359: −90 becomes 270.
		var turn = ((int)Math.Round(xf.Turn) % 360 + 360) % 360;
		bool Same(int n)
		{
			var s = slot[0] + n.ToString();
			if (n < 0 || n >= L.Width || !L.SlotExists(s) || !SlotBuilt(s) || L.SlotModule(s) != m) return false;
			// A neighbour counts only if it is in range, exists, is built, has the same module and
			// has the same normalised turn.
			return (((int)Math.Round(L.XfOf(s).Turn) % 360) + 360) % 360 == turn;
		}
		if (turn is not (0 or 180)) return (false, false);
		var i = StallLayout.Num(slot);
		if (i < 0) return (false, false);
		var a = Same(i - 1);
		var b = Same(i + 1);
		// At 180° the neighbours are returned swapped.
		return turn == 0 ? (a, b) : (b, a);
	}

	/// <summary>Форма части со стыками: детали у стыкуемого края убираются, сквозные бруски
	/// дотягиваются до границы клетки.</summary>
	private Shape JoinedShape(ICoreClientAPI capi, string comp, bool jl, bool jr)
	{
		var sh = GetShape(capi, comp);
		// Without joins the shared shape is returned unchanged; joined variants are cached per
		// part and side.
		if (sh?.Elements == null || !jl && !jr) return sh;
		var key = comp + "|" + (jl ? "L" : "") + (jr ? "R" : "");
		if (joinedShapes.TryGetValue(key, out var have)) return have;
		var s = LHDeepClone.Clone(sh);
		var keep = new List<ShapeElement>();
		foreach (var e in s.Elements)
		{
			if (e?.From == null || e.To == null || e.Children is { Length: > 0 }) { keep.Add(e); continue; } // группу-узел не трогаем
			if (e.RotationY != 0 || e.RotationZ != 0)
			{
				var (ex0, ex1) = RotatedX(e);
				// For elements rotated about Y or Z, the rotated X bounds decide which are dropped
				// at a joined edge.
				if (!(jl && ex1 <= JoinBand) && !(jr && ex0 >= 13.4)) keep.Add(e);
				continue;
			}
			var x0 = Math.Min(e.From[0], e.To[0]);
			var x1 = Math.Max(e.From[0], e.To[0]);
			var innerLeft = x1 <= JoinBand;
			var innerRight = x0 >= 13.4;
			// Tall, narrow pieces (over 6 high, under 3 wide) at the right edge survive a right
			// join unchanged.
			var dropLip = Math.Abs(e.To[1] - e.From[1]) > 6 && x1 - x0 < 3;
			if (jl && innerLeft || jr && innerRight && !dropLip) continue;
			if (jr && innerRight) { keep.Add(e); continue; }
			var f = (double[])e.From.Clone();
			var t = (double[])e.To.Clone();
			// From and To may be reversed, so the lower-X end is found before stretching: with a
			// right join, a bar from 2 to 15 becomes 2 to 16.
			var dir = e.From[0] <= e.To[0];
			var lc = dir ? f : t;
			var rc = dir ? t : f;
			if (jl && lc[0] < JoinBand) lc[0] = 0;
			if (jr && rc[0] > 13.4) rc[0] = 16;
			e.From = f; e.To = t;
			keep.Add(e);
		}
		s.Elements = keep.ToArray();
		joinedShapes[key] = s;
		return s;
	}

	/// <summary>Пределы по X повёрнутого элемента: все восемь углов поворачиваются вокруг его центра вращения.</summary>
	private static (double min, double max) RotatedX(ShapeElement e)
	{
		// A missing RotationOrigin counts as 0. Corners are rotated about X, then Y, then Z, and
		// only X is tracked: x 2..4 and z 0..1 with origin 0 and RotationY 90 gives 0..1.
		var ox = e.RotationOrigin?[0] ?? 0;
		var oy = e.RotationOrigin?[1] ?? 0;
		var oz = e.RotationOrigin?[2] ?? 0;
		var ax = e.RotationX * Math.PI / 180;
		var ay = e.RotationY * Math.PI / 180;
		var az = e.RotationZ * Math.PI / 180;
		var min = double.MaxValue;
		var max = double.MinValue;
		for (var corner = 0; corner < 8; corner++)
		{
			var px = ((corner & 1) == 0 ? e.From[0] : e.To[0]) - ox;
			var py = ((corner & 2) == 0 ? e.From[1] : e.To[1]) - oy;
			var pz = ((corner & 4) == 0 ? e.From[2] : e.To[2]) - oz;
			var ry = py * Math.Cos(ax) - pz * Math.Sin(ax);
			var rz = py * Math.Sin(ax) + pz * Math.Cos(ax);
			px = px * Math.Cos(ay) + rz * Math.Sin(ay);
			px = px * Math.Cos(az) - ry * Math.Sin(az);
			min = Math.Min(min, px + ox);
			max = Math.Max(max, px + ox);
		}
		return (min, max);
	}

	private MeshData JoinedPart(ICoreClientAPI capi, ITexPositionSource bt, string comp, StallLayout.SlotXf xf, bool jl, bool jr, string cloth = null)
	{
		// Without joins this uses the ordinary Part path; otherwise it returns null when there is
		// no shape or mesh.
		if (!jl && !jr) return Part(capi, bt, comp, xf, cloth);
		var out0 = JoinedShape(capi, comp, jl, jr);
		if (out0 == null) return null;
		capi.Tesselator.TesselateShape("evrorex-bigstall", out0, out var md, new TexSource(bt, Layout.Wood, cloth));
		md?.MatrixTransform(CellMat(xf, 0).Values);
		return md;
	}

	/// <summary>
	/// The frame and module mesh of the big stall, from parts named after the layout. Before the
	/// first stage only the site stakes ("stakes-site" per cell). Then per cell the frame
	/// ("frame-{type}-{l|m|r}"), the end walls ("end-{type}-{open|closed}-{l|r}", not on wells) and
	/// the props ("prop-{type}"). Once built: the awning or roof per cell ("awning-{cloth|gable}" or
	/// "roof-{type}", its pattern and "edge-{edge}"), the back cloth, the name sign, the lamps,
	/// bunting and bench; each ordered slot as its component, joined to like neighbours, or as
	/// "stakes" while unbuilt; the base game's crates, barrels, bowls and reeds on their modules; the
	/// buyer scales, the goods boards and a crown stall's flags. Parts whose shape is missing are
	/// left out.
	/// </summary>
	private MeshData BuildFrame(ICoreClientAPI capi)
	{
		ITexPositionSource bt = capi.Tesselator.GetTextureSource(Block, 0);
		MeshData all = null;
		// The first non-null part becomes the base mesh, and later parts are appended to it.
		void Add(MeshData m) { if (m == null) return; if (all == null) all = m; else all.AddMeshData(m); }
		StallLayout L = Layout;
		int w = L.Width;
		if (Stage == 0)
		{
			for (int c = 0; c < w; c++) Add(Part(capi, bt, "stakes-site", c));
			return all;
		}
		for (int c = 0; c < w; c++) Add(Part(capi, bt, "frame-" + L.Type + "-" + L.CellVar(c), c));
		if (L.Type != "well")
		{
			Add(Part(capi, bt, "end-" + L.Type + (L.EntryEnd == 0 ? "-open" : "-closed") + "-l", 0));
			Add(Part(capi, bt, "end-" + L.Type + (L.EntryEnd == 1 ? "-open" : "-closed") + "-r", w - 1));
		}
		// A long stall carries its props in the frame, a standard one only under its awning.
		if (L.Type == "long" || Built && L.HasAwning)
			foreach (int p in L.Props) Add(Part(capi, bt, "prop-" + L.Type, p));
		if (!Built) return all;

		if (L.HasAwning)
		{
			string awn = L.Type == "standard" ? "awning-" + L.Awning : "roof-" + L.Type;
			for (int c = 0; c < w; c++)
			{
				string v = L.CellVar(c);
				Add(Part(capi, bt, awn + "-" + v, c, L.Color));
				if (L.Pattern != "plain") Add(Part(capi, bt, awn + "-" + L.Pattern + "-" + v, c, L.Color2));
				Add(Part(capi, bt, "edge-" + L.Edge + (L.Type == "standard" ? "" : "-" + L.Type), c, L.Color2));
			}
		}
		if (L.BackCloth)
			for (int c = 0; c < w; c++) Add(Part(capi, bt, "backcloth-" + L.CellVar(c), c, L.Color));
		// The name board hangs over the middle; under a gable or a roof it sits on the ridge.
		if (L.Sign) Add(NameSign(capi, bt, L.Awning == "gable" || L.Type != "standard" && L.HasAwning, (w - 1) / 2f, w));
		if (L.Bunting)
			for (int c = 0; c < w; c++) Add(Part(capi, bt, "bunting-" + L.CellVar(c), c, c % 2 == 0 ? L.Color : L.Color2));
		if (L.Bench) Add(Part(capi, bt, "bench", (w - 1) / 2f));
		if (L.HasLamps)
		{
			// Corner lamps hang at the front posts, eave lamps under the front edge of the awning.
			if (L.LampsCorner) { Add(Lamp(0.15f, 2.2f, 2.05f)); Add(Lamp(w - 0.15f, 2.2f, 2.05f)); }
			float ey = L.Type == "standard" ? 1.95f : 2.25f;
			for (int c = 0; c < w; c++) if (L.EaveLampAt(c)) Add(Lamp(c + (w > 2 ? 0.5f : 1f), ey, 2.9f));
		}

		foreach (string slot in L.Slots())
		{
			string m = L.SlotModule(slot);
			if (m == "") continue;
			bool done = SlotBuilt(slot);
			if (slot == StallLayout.YardSlot)
			{
				// The yard lies in front of the stall, one part per bay.
				foreach (var (st, bays) in L.YardBays)
					if (done) Add(Part(capi, bt, "backyard-" + bays, st));
					else for (int x = st; x < st + bays; x++) Add(Part(capi, bt, "stakes", x, null, -3f));
				continue;
			}
			if (!done) { Add(Part(capi, bt, "stakes", L.StakesXf(slot))); continue; }
			StallLayout.SlotXf xf = L.XfOf(slot);
			var (jl, jr) = JoinsOf(slot, m, xf);
			Add(JoinedPart(capi, bt, L.CompOf(slot), xf, jl, jr, L.Color));
			// The middle of the slot's cell on the front row, carried to where the slot stands.
			StallLayout.Apply(xf, 0.5f, 2.5f, out float mx, out float mz);
			switch (m)
			{
				case "crates": Add(CrateAt(capi, bt, mx, 0f, mz, xf.Turn)); break;
				case "barrels": Add(VanillaBlockAt(capi, "game:barrel", mx, 0f, mz)); break;
				case "food": Add(VanillaAt(capi, "game:bowl-fired", mx, 0.73f, mz, 3)); break;
				case "baskets": Add(VanillaItemAt(capi, "game:*tops", mx, 0.72f, mz, 0.6f)); break;
			}
		}
		AddBuyerScales(capi, bt, Add);
		AddSigns(capi, bt, Add);
		if (Crown) { Add(Part(capi, bt, "crown-flag-l", 0)); Add(Part(capi, bt, "crown-flag-r", w - 1)); }
		return all;

		// A lamp at a model point: the base game's lantern, and its flame while the lamps are lit.
		MeshData Lamp(float x, float y, float z)
		{
			MeshData lamp = LanternMesh(capi)?.Clone();
			if (lampsLit && GetShape(capi, "lamp-flame") is Shape fl)
			{
				capi.Tesselator.TesselateShape("evrorex-bigstall", fl, out MeshData flame, bt);
				if (flame != null) { if (lamp == null) lamp = flame; else lamp.AddMeshData(flame); }
			}
			lamp?.MatrixTransform(new Matrixf().Translate(0.5f, 0f, 0.5f).RotateYDeg(Rot).Translate(x - 0.5f, y, z - 0.5f)
				.Scale(0.6f, 0.6f, 0.6f).Translate(-0.5f, 0f, -0.5f).Values);
			return lamp;
		}
	}

	/// <summary>
	/// The base game's lantern, textured through LanternTex with iron and plain glass where the
	/// block has them. Built once and shared by every stall; null when the game has no lantern.
	/// </summary>
	private static MeshData LanternMesh(ICoreClientAPI capi)
	{
		if (vanillaLanternTried) return vanillaLantern;
		vanillaLanternTried = true;
		Block lb = capi.World.GetBlock(new AssetLocation("game:lantern-up"));
		AssetLocation loc = lb?.Shape?.Base?.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
		Shape sh = loc == null ? null : Shape.TryGet(capi, loc);
		if (sh == null || lb.Textures == null) return null;
		var a = new hl { keys = lb.Textures.Keys, src = capi.Tesselator.GetTextureSource(lb), unknown = capi.BlockTextureAtlas.UnknownTexturePosition };
		var tex = new LanternTex(capi, a.src,
			FirstResolved(new[] { "material-iron", "iron", "material" }, ref a),
			FirstResolved(new[] { "glass-plain", "glass-quartz", "glass" }, ref a),
			FirstResolved(new[] { "material-deco", "deco" }, ref a),
			FirstResolved(new[] { "material-grid", "grid" }, ref a), null, a.unknown);
		capi.Tesselator.TesselateShape("evrorex-lantern", sh, out vanillaLantern, tex);
		return vanillaLantern;
	}

	/// <summary>Меш полностью построенной лавки по раскладке, без блока в мире.</summary>
	public static MeshData PreviewMesh(ICoreClientAPI capi, Block block, StallLayout layout)
	{
		// The entity has no world behind it. Stage is set to the count of Stages, as for a fully
		// built stall, so BuildFrame draws every stage.
		var e = new BEBigStall { Layout = layout.Normalize(), Block = block };
		e.Stage = e.Stages.Count;
		return e.BuildFrame(capi);
	}
}
