/*
 * Builds the client-side mesh that shows a stall slot's goods. GoodsMesh reads the slot's kind
 * code from prm[i][3] and tests special cases in a fixed order: pots, carcasses, hanging goods,
 * pallets, ingot piles, liquid contents, mounds, counted rows, rugs, paintings, block samples,
 * paper, shelf goods and tool racks. Anything left over falls through to the item's own mesh,
 * which is then fitted and placed. The helpers below it work in block-local space, with the base
 * at y=0 and x/z centred on 0.5, and finish with the same translate–rotate–recentre matrix built
 * from ShowPoint or pts[i], rot and prm[i][0..1].
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
namespace EvroRex
{
public partial class BEStall : BlockEntity
{
private MeshData GoodsMesh(ICoreClientAPI capi, ItemStack st, int i, float rot)
{
// The kind code comes from the fourth slot parameter; a slot with three or fewer parameters counts
// as kind 0.
int k = prm[i].Length > 3 ? (int)prm[i][3] : 0;
// Kinds 5 and 8 never draw goods.
if (k == 5 || k == 8) return null;
Vec3f pt = pts[i];
if (k == 6) return PotInWell(capi, st, i, rot);
if (StallCompat.IsCarcass(st)) return CarcassOnHook(capi, st, i, rot);
// a hanged thing with a hang anchor drops by the anchor's height and gets a rod up to the hook
if (k == 3)
{
float? hang = StallCompat.HangAnchor(st);
if (hang != null)
{
float drop = hang.Value;
MeshData dressed = StallCompat.DressMesh(capi, st);
if (dressed != null)
{
// The good sinks by the anchor height below the point and turns by rot + prm[i][0] plus a quarter
// turn; the final -0.5 translate moves the block-centred mesh onto the point.
dressed.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y - drop, pt.Z).RotateYDeg(rot + prm[i][0] + 90).Translate(-0.5f, 0, -0.5f).Values);
// A rod is added only when the hook height prm[i][5] lies above the point, and its length is the
// gap between them.
if (prm[i].Length > 5 && prm[i][5] > pt.Y)
{
MeshData low = Rod(capi, prm[i][5] - pt.Y);
if (low != null)
{
// Rod already has its origin on its own axis, so no -0.5 recentre follows here.
low.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z).RotateYDeg(rot).Values);
dressed.AddMeshData(low);
}
}
return dressed;
}
}
}
if (k == 9 || k == 10) return BlockOnPallet(capi, st, i, rot);
// ingots lie in a pile: on a heap place sunk into its foot, elsewhere at the slot's show point
if (StallIngots.Is(st) && k != 1 && k != 2 && k != 3)
{
MeshData row;
Vec3f spot;
if (IsHeapPlace(i) && prm[i].Length > 8)
{
// The depth extent comes from prm[i][6] when prm[i][5] is 1, and otherwise from prm[i][7].
float cw = prm[i][6], cn = (int)prm[i][5] == 1 ? prm[i][6] : prm[i][7];
// Pile sides are 94% of twice the half-extent, capped at one block; cw 0.3 gives 0.564. A heap
// place also caps the count at MaxOrders.
row = StallIngots.Pile(capi, st, Math.Min(Available(i), MaxOrders), Math.Min(1f, 2 * cw * 0.94f), Math.Min(1f, 2 * cn * 0.94f));
float rise = 0.125f;
if (row != null) { Vec3f ra, rb; Bounds(row, out ra, out rb); rise = rb.Y - ra.Y; }
// The pile sinks into the heap by its own height plus 0.015, but never deeper than prm[i][8] -
// 0.01. With no pile mesh, the height defaults to 0.125.
spot = new Vec3f(pt.X, pt.Y - Math.Min(prm[i][8] - 0.01f, rise + 0.015f), pt.Z);
}
else
{
(float cw, float cn) = PlaceFoot(i, st);
row = StallIngots.Pile(capi, st, Available(i), cw, cn);
spot = ShowPoint(i);
}
if (row != null)
return row.MatrixTransform(new Matrixf().Translate(spot.X, spot.Y, spot.Z).RotateYDeg(rot).RotateYDeg(prm[i][0]).RotateXDeg(prm[i][1]).Translate(-0.5f, 0, -0.5f).Values);
}
// liquid containers on a liquid module: an empty one draws nothing, a filled one its contents
if (IsHeapPlace(i) && StallGoods.LiquidOk(ModuleOf(i)))
{
// A liquid container holding no liquid draws nothing at all rather than falling through to the
// other cases.
if (st.Collectible is BlockLiquidContainerBase && LiquidOf(st) == null) return null;
MeshData cask = BarrelContents(capi, st, i, rot);
if (cask != null) return cask;
}
// loose heaped goods sit as mounds on their place
if (IsHeapPlace(i) && (StallHeap.IsHeap(capi.World, st) || HeapOnly(ModuleOf(i))))
{
int full = Math.Max(1, st.Collectible.MaxStackSize) * 2; // two stacks is a full mound
// Fill is stock over two stacks, never below 0.45. With MaxStackSize 64 and 32 in stock, 32/128 =
// 0.25, which is raised to 0.45.
float frac = Math.Max(0.45f, (float)Available(i) / full);
var heap = StallHeap.Mesh(capi, st, (int)prm[i][5], prm[i][6], prm[i][7], prm[i][8], frac,
unchecked(Pos.GetHashCode() * 31 + i));
if (heap != null)
return heap.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z)
.RotateYDeg(rot).RotateYDeg(prm[i][0]).RotateXDeg(prm[i][1]).Values);
}
// counted pieces stand in rows on planks; produce uses its own mesh, at most 48 pieces
{
if (IsHeapPlace(i) && StallHeap.IsPiece(capi.World, st))
{
bool garden = (StallGoods.Of(capi.World, st) & EvroRex.Goods.Produce) != 0;
// Mesh choice falls back in order: the produce mesh (produce only), then the shelf mesh, then the
// item's source mesh.
MeshData item = (garden ? StallHeap.ProduceMesh(capi, st) : null) ?? ShelfMesh(capi, st) ?? SourceMesh(capi, st, out _, out _);
var plank = capi.BlockTextureAtlas[new AssetLocation("game:block/wood/planks/" + WoodCode + "1")];
MeshData rows = StallHeap.Objects(capi, item, (int)prm[i][5], prm[i][6], prm[i][7], prm[i][8],
Math.Min(Available(i), 48), plank, unchecked(Pos.GetHashCode() * 31 + i), garden);
if (rows != null)
return rows.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z)
.RotateYDeg(rot).RotateYDeg(prm[i][0]).RotateXDeg(prm[i][1]).Values);
}
}
// Kind 4 is drawn exactly like kind 0 from here on.
if (k == 4) k = 0;
string mod = ModuleOf(i);
if (k == 7 || k == 0)
if (StallGoods.IsRug(st))
{
MeshData roll = RugRolls(capi, st, i, rot);
if (roll != null) return roll; // rugs are shown as rolled piles
}
if (k == 7 || k == 0)
if (StallGoods.IsPainting(st))
{
MeshData picture = PaintingMesh(capi, st, i, rot);
if (picture != null) return picture;
}
if (k == 7 || k == 0)
if (StallGoods.GeneralTable(mod) && StallGoods.IsBlockSample(st))
{
MeshData solid = BlockSample(capi, st, i, rot);
if (solid != null) return solid;
}
// books and papers lie flat
if (mod == "books" && StallGoods.IsPaper(st))
{
MeshData page = PaperMesh(capi, st, i, rot);
if (page != null) return page;
}
// shelvable goods stand upright, shrunk onto a pedestal where they are too big
if (k == 7 || k == 0 && StallGoods.ShelfLike(mod))
if (StallGoods.Shelvable(st))
{
MeshData shelf = ShelfMesh(capi, st);
MeshData belt = null;
// BlockClamp below 1 means the model overflows; it is shrunk uniformly about the base centre, and
// a pedestal is built under the shrunk mesh.
if (shelf != null) { float bs = BlockClamp(shelf); if (bs < 1f) { shelf.Scale(new Vec3f(0.5f, 0, 0.5f), bs, bs, bs); belt = PedestalUnder(capi, shelf, 0.5f, 0.5f); } }
// The pedestal is added after Stacked, so only the goods are repeated by stock.
if (shelf != null) shelf = Stacked(shelf, st, Available(i));
if (shelf != null && belt != null) shelf.AddMeshData(belt);
if (shelf != null)
{
Vec3f sp = ShowPoint(i);
return shelf.MatrixTransform(new Matrixf().Translate(sp.X, sp.Y, sp.Z).RotateYDeg(rot).RotateYDeg(prm[i][0])
.RotateXDeg(prm[i][1]).Translate(-0.5f, 0, -0.5f).Values);
}
}
if (k == 7) k = 0; // a shelf tag holding nothing the shelf has a model for: lay it on its foot like any other good
if (mod == "tools")
{
MeshData rack = RackMesh(capi, st); // tools stand in a rack
if (rack != null)
return rack.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z).RotateYDeg(rot).RotateYDeg(prm[i][0]).Translate(-0.5f, 0, -0.5f).Values);
}
// Fallback for everything above: the item's own mesh, fitted below. With no mesh the slot draws
// nothing.
MeshData m = SourceMesh(capi, st, out bool hasFit, out _);
if (m == null) return null;
float s = 1.0f;
bool standing = k == 1 || k == 2 || k == 3; // "Stand" poses stand the good on its foot; otherwise it is laid down
float lift = 0.0f;
float rodH = 0.0f;
if (standing)
{
float uTop = Upright(m, k);
if (k == 3)
{
// a hanged good is fitted to the room the slot has and, in a turned hall, kept clear of the wall
var (turn, wallAt, depth) = HangSide(i);
var (roomW, roomH) = HangRoom(i);
// A quarter turn about the vertical axis puts the good's depth along x for a turned hall before
// its bounds are measured.
if (turn) m.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, (float)System.Math.PI / 2, 0); // a left/right hall: depth is its x
Vec3f lo, hi; Bounds(m, out lo, out hi);
float spanA = hi.X - lo.X, spanB = hi.Y - lo.Y, spanC = hi.Z - lo.Z;
// A turned hall limits the z span to its depth; otherwise the room width limits the x span. Height
// always limits the y span.
if (turn) { if (spanC > 0.01f) s = Math.Min(s, depth / spanC); }
else if (spanA > 0.01f) s = Math.Min(s, roomW / spanA);
if (spanB > 0.01f) s = Math.Min(s, roomH / spanB);
uTop *= s;
if (turn)
{
// Scaled position of the mesh's near z edge; if it falls short of wallAt, the mesh moves by the
// gap divided by s, because the scale applies after this translate.
float shift = ModelAt(i).Z + (lo.Z - 0.5f) * s;
if (shift < wallAt) m.Translate(0, 0, (wallAt - shift) / s);
}
}
// The lift raises the good so its scaled top sits 0.06 above the point, but stops 0.06 short of
// the hook height rodH; both ends are clamped at zero.
if (k == 3 && prm[i].Length > 5 && prm[i][5] > pt.Y) { rodH = prm[i][5]; lift = Math.Clamp(uTop + 0.06f - pt.Y, 0, Math.Max(0, rodH - 0.06f - pt.Y)); }
}
else
{
FitLying(m, 1f, 99, 99, 99, fit[i][0]);
}

// a standing good is kept below the slot's top
if (standing && k != 3)
{
float top = UprightTop(i);
Vec3f lo, hi; Bounds(m, out lo, out hi);
float b = hi.Y - lo.Y;
// For kind 1 only half the height counts against the top.
float bottom = k == 1 ? b / 2 : b;
// A top of 90 or more means no ceiling. Example: top 0.9, point 0.3, height 0.8 gives s = 0.75; s
// never drops below 0.2.
if (top < 90 && bottom > 0.01f) s = Math.Min(s, Math.Max(0.2f, (top - pt.Y) / bottom));
}
// a lying good that reaches past the block or the slot's fit is shrunk and set on a pedestal
MeshData prop = null;
if (!standing)
{
float cap = BlockClamp(m);
// The block clamp is tightened by the slot's fit extents fit[i][0] along x and fit[i][1] along z.
if (cap < 1f && i < fit.Length)
{
Vec3f lo, hi; Bounds(m, out lo, out hi);
float dx = hi.X - lo.X, dz = hi.Z - lo.Z;
if (dx > 0.01f) cap = Math.Min(cap, fit[i][0] / dx);
if (dz > 0.01f) cap = Math.Min(cap, fit[i][1] / dz);
}
if (cap < s)
{
s = cap;
// The shrink goes straight into the mesh and s returns to 1, so the move matrix does not scale it
// a second time.
m.Scale(new Vec3f(0.5f, 0, 0.5f), s, s, s);
s = 1f;
prop = PedestalUnder(capi, m, 0.5f, 0.5f);
}
}

var move = new Matrixf().Translate(pt.X, pt.Y + lift, pt.Z).RotateYDeg(rot).RotateYDeg(prm[i][0]).RotateXDeg(prm[i][1]);
if (!standing && StallHeap.IsHeap(capi.World, st))
{
// a small heap is repeated in clusters of one, three or five as the stock grows
Vec3f fa, fb; Bounds(m, out fa, out fb);
float fw = fb.X - fa.X, fd = fb.Z - fa.Z, fh = fb.Y - fa.Y;
if (Math.Max(fw, fd) <= 0.34f && fh > 0.005f)
{
int avail = Available(i);
int boost = Math.Max(1, st.Collectible.MaxStackSize);
// With MaxStackSize 64: 128 or more in stock gives five clusters, 16 or more gives three, and less
// gives one. With stack size 1, two or more in stock already gives five.
int clusters = avail >= boost * 2 ? 5 : avail >= Math.Max(2, boost / 4) ? 3 : 1;
float ox = fw * 0.55f, oz = fd * 0.55f;
float[][] at = clusters == 5
? new[] { new float[]{ -ox, 0, -oz, 0 }, new float[]{ ox, 0, -oz, 70 }, new float[]{ -ox, 0, oz, 140 },
new float[]{ ox, 0, oz, 215 }, new float[]{ 0, fh * 0.62f, 0, 35 } }
: clusters == 3
? new[] { new float[]{ -ox, 0, -oz * 0.5f, 0 }, new float[]{ ox, 0, -oz * 0.5f, 95 }, new float[]{ 0, 0, oz * 0.7f, 200 } }
: new[] { new float[] { 0, 0, 0, 0 } };
MeshData stack = null;
foreach (var at2 in at)
{
var piece = m.Clone();
// Each copy spins by its listed angle in degrees, converted to radians, about the base centre.
piece.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, at2[3] * 0.017453292f, 0);
piece.Translate(at2[0], at2[1], at2[2]);
if (stack == null) stack = piece; else stack.AddMeshData(piece);
}
m = stack;
}
}
// Scale comes after the rotations and before the recentring translate, so shrinking keeps the good
// on its point.
move.Scale(s, s, s).Translate(-0.5f, 0, -0.5f);
// The pedestal joins the mesh before the transform, so it moves and scales with the good.
if (prop != null) m.AddMeshData(prop);
m.MatrixTransform(move.Values);
if (rodH > 0) // continuous rod from the good up to the hook
{
// The rod starts at the lifted good and runs up to the hook.
MeshData rod = Rod(capi, rodH - (pt.Y + lift));
if (rod != null) { rod.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y + lift, pt.Z).RotateYDeg(rot).Values); m.AddMeshData(rod); }
}

return m;
}
static bool IsBook(ItemStack st)
{
// True only when the attribute exists and is true; a null anywhere along the chain yields false.
return st?.Collectible?.Attributes?["bookshelveable"]?.AsBool(false) == true;
}
/// <summary>Quarter turn about the block center on one world axis: y spins, x/z tip (mesh already built).</summary>
static void Turn90(MeshData m, char axis)
{
const float h = (float)(Math.PI / 2);
// Only the named axis gets a quarter turn; any other character leaves the mesh unturned.
m.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), axis == 'x' ? h : 0, axis == 'y' ? h : 0, axis == 'z' ? h : 0);
}
/// <summary>Settle a mesh: center x/z, base y=0. Returns its (x,y,z) size.</summary>
static Vec3f Settle(MeshData m)
{
Bounds(m, out Vec3f lo, out Vec3f hi);
m.Translate(0.5f - (lo.X + hi.X) / 2, -lo.Y, 0.5f - (lo.Z + hi.Z) / 2);
return new Vec3f(hi.X - lo.X, hi.Y - lo.Y, hi.Z - lo.Z);
}
/// <summary>A page or book laid flat on its slot, scaled to the foot; books spread side by side, other pages stack up.</summary>
MeshData PaperMesh(ICoreClientAPI capi, ItemStack st, int i, float rot)
{
MeshData m = SourceMesh(capi, st, out _, out _);
if (m == null || m.VerticesCount == 0) return null;
// a tilted slot keeps its pages as they are
bool still = prm[i].Length > 1 && Math.Abs(prm[i][1]) > 0.5f;
bool book = !still && IsBook(st);
Vec3f s = Settle(m);
if (book)
{
// thinnest side up
if (s.Z <= s.X && s.Z <= s.Y) Turn90(m, 'y');
else if (s.Y <= s.X && s.Y <= s.Z) Turn90(m, 'z');
s = Settle(m);
// The turns above put the thinnest extent along x; swapping y and z where z is larger makes the
// book stand tall, so copies line up along x.
if (s.Z > s.Y) { Turn90(m, 'x'); s = Settle(m); }
}
else
{
// a page lies flat, its longer side across unless it is nearly square
if (s.X <= s.Y && s.X <= s.Z) { Turn90(m, 'z'); s = Settle(m); }
else if (s.Z <= s.Y && s.Z <= s.X) { Turn90(m, 'x'); s = Settle(m); }
// If the long side is at least 2.2 times the short one, it is turned to run along x; otherwise z
// is made the larger side. A 0.3×0.1 page lies along x, while a 0.3×0.2 page gets z = 0.3.
if (System.Math.Max(s.X, s.Z) >= 2.2f * System.Math.Max(0.01f, System.Math.Min(s.X, s.Z)) ? s.Z > s.X : s.X > s.Z) { Turn90(m, 'y'); s = Settle(m); }
}
int n = System.Math.Max(1, Available(i));
const float gap = 0.012f;
(float capW, float capN) = PlaceFoot(i, st);
// Pages and books on a counter that is not tilted get a shallower foot of 0.28; elsewhere the foot
// is 0.42.
capN = System.Math.Min(capN, still ? 0.42f : (this is BECounter ? 0.28f : 0.42f));
float scale = 1f;
if (s.X > 0.01f) scale = System.Math.Min(scale, capW * 0.9f / s.X);
if (s.Z > 0.01f) scale = System.Math.Min(scale, capN * 0.9f / s.Z);
// Book height is further capped at 0.34.
if (book && s.Y > 0.01f) scale = System.Math.Min(scale, 0.34f / s.Y);
if (scale < 1f)
{
m.Scale(new Vec3f(0.5f, 0, 0.5f), scale, scale, scale);
s = new Vec3f(s.X * scale, s.Y * scale, s.Z * scale);
}
float wMax = s.X + gap;
// Copies that fit across the foot, from one to three. With capW 0.8 and wMax 0.25, (int)3.04 = 3,
// so five books show three.
int fit = System.Math.Clamp(n, 1, System.Math.Max(1, System.Math.Min(3, (int)(capW * 0.95f / wMax)))); // book: one foot, at most three
MeshData stack = m;
if (book && fit > 1)
{
// books side by side along the foot
stack = null;
for (int h = 0; h < fit; h++)
{
MeshData b = m.Clone();
b.Translate(((h - (fit - 1) / 2f)) * wMax, 0, h % 2 == 0 ? 0 : 0.012f);
if (stack == null) stack = b; else stack.AddMeshData(b);
}
}
else if (!book && !still && n > 1)
{
// a held stack rises, up to three pages, each turned a little
int n2 = System.Math.Min(3, n);
// Each page rises by 92% of its thickness (at least 0.008) and alternates ±4° of turn.
float rise = System.Math.Max(0.008f, s.Y * 0.92f);
stack = m.Clone();
for (int h = 1; h < n2; h++)
{
MeshData b = m.Clone();
b.Rotate(new Vec3f(0.5f, 0, 0.5f), 0, (float)((h % 2 == 0 ? -1 : 1) * 4 * Math.PI / 180), 0);
b.Translate(0, rise * h, 0);
stack.AddMeshData(b);
}
}
stack.Translate(0, 0.5f / 256, 0); // not embedded in the slab
Vec3f sp = ShowPoint(i);
return stack.MatrixTransform(new Matrixf().Translate(sp.X, sp.Y, sp.Z).RotateYDeg(rot).RotateYDeg(prm[i][0])
.RotateXDeg(prm[i][1]).Translate(-0.5f, 0, -0.5f).Values);
}
/// <summary>Rod of the given length up to the hook, stretched from the hook rod shape.</summary>
static MeshData Rod(ICoreClientAPI capi, float len)
{
// Gaps under 0.02 get no rod.
if (len < 0.02f) return null;
var shape = StallShapes.Get(capi, "evrorex:shapes/block/stall/hookrod.json");
if (shape == null) return null;
capi.Tesselator.TesselateShape("lhstall-rod", shape, out MeshData m, new RodTex(capi));
if (m == null) return null;
// The stretch is about the base, so the rod grows upward from y=0 to len.
m.Scale(new Vec3f(0.5f, 0, 0.5f), 1f, len, 1f); // local y: stretching the shape stretches the rod
m.Translate(-0.5f, 0, -0.5f);
return m;
}
/// <summary>Up to three rolled rugs on the slot's foot, in the rug's own texture.</summary>
MeshData RugRolls(ICoreClientAPI capi, ItemStack st, int i, float rot)
{
AssetLocation diffuse = RugTexture(capi, st?.Block);
if (diffuse == null) return null;
var shape = StallShapes.Get(capi, "evrorex:shapes/block/stall/rugroll.json");
if (shape == null) return null;
capi.Tesselator.TesselateShape("lhstall-rugroll", shape, out MeshData m, new RugTex(capi, diffuse));
if (m == null || m.VerticesCount == 0) return null;
(float cw, float cn) = PlaceFoot(i, st);
int n = System.Math.Clamp(Available(i), 1, 3);
float s = System.Math.Min(1f, cw * 0.9f);
// One roll needs 0.21875 of depth and two side by side need 0.4375. The scale keeps that depth
// within 90% of the foot and the width within 90% of cw, never above 1.
s = System.Math.Min(s, cn * 0.9f / (n > 1 ? 0.4375f : 0.21875f));
m.Scale(new Vec3f(0.5f, 0, 0.5f), s, s, s);
float step = 0.21875f * s;
MeshData stack = null;
for (int c = 0; c < n; c++)
{
MeshData roll = m.Clone();
// The first two rolls sit half a step either side in z; a third rests on them, 0.82 of a step up.
if (n > 1) roll.Translate(c == 2 ? 0.02f * s : (c == 0 ? -0.01f : 0.01f) * s, c == 2 ? step * 0.82f : 0, c == 2 ? 0 : (c == 0 ? -step / 2 : step / 2));
if (stack == null) stack = roll; else stack.AddMeshData(roll);
}
stack.Translate(0, 0.5f / 256, 0); // not embedded in the slab
Vec3f pt = ShowPoint(i);
return stack.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z).RotateYDeg(rot).RotateYDeg(prm[i][0])
.RotateXDeg(prm[i][1]).Translate(-0.5f, 0, -0.5f).Values);
}
/// <summary>A painting upright on its slot, resting on its base and tilted back.</summary>
MeshData PaintingMesh(ICoreClientAPI capi, ItemStack st, int i, float rot)
{
var block = st.Block;
Block side = null;
// A block with a side variant is swapped for its north variant so the face points a known way; a
// failed lookup falls back to the block itself.
try { if (block?.Variant != null && block.Variant.ContainsKey("side")) side = capi.World.GetBlock(block.CodeWithVariant("side", "north")); } catch (System.Exception) { side = null; }
MeshData cube = capi.TesselatorManager.GetDefaultBlockMesh(side ?? block)?.Clone();
if (cube == null || cube.VerticesCount == 0) return null;
const float tilt = 0.17453292f; // 10 degrees back
Bounds(cube, out Vec3f lo, out Vec3f hi);
float w = hi.X - lo.X, h = hi.Y - lo.Y;
if (w < 0.01f || h < 0.01f) return null;
cube.Translate(0.5f - (lo.X + hi.X) / 2, -lo.Y, 0.5f - (lo.Z + hi.Z) / 2); // base on its foot point, centered both ways
(float cw, float cn) = PlaceFoot(i, st);
Vec3f pt = ShowPoint(i);
// Tilted back 10°, the top moves back by about h·sin 10° ≈ 0.174h.
float depth = hi.Z - lo.Z + h * 0.174f; // what actually juts out once tilted back
// Width is capped at 92% of the foot and height at 0.9.
float s = System.Math.Min(cw * 0.92f / w, 0.9f / h);
if (depth > 0.01f) s = System.Math.Min(s, cn * 0.9f / depth);
// kept below the slot's top
float top = UprightTop(i);
// Keeps 0.03 under the slot's top, with scale never below 0.1.
if (top < 90) s = System.Math.Min(s, System.Math.Max(0.1f, (top - pt.Y - 0.03f) / h));
cube.Scale(new Vec3f(0.5f, 0, 0.5f), s, s, s);
cube.Rotate(new Vec3f(0.5f, 0, 0.5f), -tilt, 0, 0);
cube.Translate(0, 0.5f / 256, 0); // not embedded in the counter
return cube.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z).RotateYDeg(rot).RotateYDeg(prm[i][0])
.RotateXDeg(prm[i][1]).Translate(-0.5f, 0, -0.5f).Values);
}

/// <summary>A block drawn at its slot, scaled to the room the slot has and set on a pedestal when shrunk.
/// Falls back to the item's own mesh when the block mesh has no textures; null when there is none.</summary>
MeshData BlockSample(ICoreClientAPI capi, ItemStack st, int i, float rot)
{
var block = st.Block;
Block side = null;
try { if (block?.Variant != null && block.Variant.ContainsKey("side")) side = capi.World.GetBlock(block.CodeWithVariant("side", "north")); } catch (System.Exception) { side = null; }
MeshData m = null;
try { m = capi.TesselatorManager.GetDefaultBlockMesh(side ?? block)?.Clone(); } catch (System.Exception) { m = null; }
// An untextured block mesh falls back to the item's source mesh.
if (m == null || m.VerticesCount == 0 || Untextured(capi, m))
{
m = SourceMesh(capi, st, out _, out _);
}
if (m == null || m.VerticesCount == 0) return null;
Bounds(m, out Vec3f lo, out Vec3f hi);
float w = System.Math.Max(0.02f, hi.X - lo.X), v = System.Math.Max(0.02f, hi.Y - lo.Y), d = System.Math.Max(0.02f, hi.Z - lo.Z);
m.Translate(0.5f - (lo.X + hi.X) / 2, -lo.Y, 0.5f - (lo.Z + hi.Z) / 2);
(float cw, float cn) = PlaceFoot(i, st);
Vec3f pt = ShowPoint(i);
float avail = 0.9f;
float top = UprightTop(i);
// Height room is 0.9, or the clearance to the top less 0.03 (at least 0.15). Top 0.8 over a point
// at 0.4 gives 0.37.
if (top < 90) avail = System.Math.Min(avail, System.Math.Max(0.15f, top - pt.Y - 0.03f));
float fit = System.Math.Min(1f, System.Math.Min(cw * 0.9f / w, System.Math.Min(cn * 0.9f / d, avail / v)));
// Only a shrink of more than 3% adds a pedestal.
if (fit < 0.97f)
{
fit = System.Math.Min(fit, System.Math.Max(0.05f, (avail - PedTop) / v)); // leave room for the pedestal
m.Scale(new Vec3f(0.5f, 0, 0.5f), fit, fit, fit);
var ped = PedestalUnder(capi, m, 0.5f, 0.5f);
if (ped != null) m.AddMeshData(ped);
}
m.Translate(0, 0.5f / 256, 0);
return m.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z).RotateYDeg(rot).RotateYDeg(prm[i][0])
.RotateXDeg(prm[i][1]).Translate(-0.5f, 0, -0.5f).Values);
}

// The texture a rug block's shape draws with, cached per block code: a rug or tapestry texture of the shape
// if it has one, else its first texture, else the block's own first texture.
static AssetLocation RugTexture(ICoreClientAPI capi, Block b)
{
if (b?.Code == null) return null;
// rugTex is static and shared, so lookups and writes are locked; a null result is cached too and
// never retried.
lock (rugTex)
{
if (rugTex.TryGetValue(b.Code, out var hit)) return hit;
AssetLocation diffuse = null;
try
{
var bs = b.Shape?.Base;
if (bs != null)
{
var sh = StallShapes.Get(capi, bs.Domain + ":shapes/" + bs.Path + ".json");
if (sh?.Textures != null)
foreach (var t in sh.Textures)
{
if (t.Value == null) continue;
// The first texture is kept as a fallback; a rug or tapestry path replaces it and ends the search.
diffuse ??= t.Value;
if (t.Value.Path.Contains("/rug/") || t.Value.Path.Contains("/tapestry/")) { diffuse = t.Value; break; }
}
}
if (diffuse == null && b.Textures != null)
foreach (var t in b.Textures) { diffuse = t.Value?.Base; if (diffuse != null) break; }
}
catch (System.Exception) { diffuse = null; }
rugTex[b.Code] = diffuse;
return diffuse;
}
}
}
}
