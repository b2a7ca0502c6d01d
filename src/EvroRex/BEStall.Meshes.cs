/*
 * Builds the meshes for the goods shown on a stall block and hands them to the chunk mesher. Each
 * slot builder (carcasses on hooks, blocks on pallets, barrel contents, pots, shelf and rack
 * items) gets a mesh from the item's own mesh source or a fallback. It measures the mesh with
 * Bounds, turns it so its long side runs the wanted way, and centres and shrinks it to its room.
 * It then places it at the slot point pts[i], turned by the stall rotation and, for some builders,
 * the slot's own angle prm[i][0]. OnTesselation adds the meshes held in meshes, plus the extra,
 * decor and order meshes, to the terrain pool and skips any goods mesh whose texture is not in the
 * block atlas. The shape, snapshot and rug texture caches are static, so every stall shares them.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace EvroRex
{
    /// <summary>
    /// Лавка торговца: товары рисуются отдельными сетками поверх блока.
    /// </summary>
    public partial class BEStall : BlockEntity
    {
        // Туша на крюке: висит низом вниз от точки подвеса, по центру ячейки.
        private MeshData CarcassOnHook(ICoreClientAPI capi, ItemStack st, int i, float rot)
        {
            // A missing or empty carcass mesh yields null, so nothing is drawn on this hook.
            var mesh = StallCompat.CarcassMesh(capi, st);
            if (mesh == null || mesh.VerticesCount == 0) return null;
            StallCompat.Bounds(mesh, out var mn, out var mx);
            // If the carcass is deeper along Z than wide along X, it is turned a quarter around Y
            // so its longer side runs along X; the bounds are measured again because the turn
            // changed them.
            if (mx.Z - mn.Z > mx.X - mn.X)
            {
                mesh.Rotate(new Vec3f(.5f, .5f, .5f), 0, GameMath.PIHALF, 0);
                StallCompat.Bounds(mesh, out mn, out mx);
            }
            // Moves the top centre to the origin: the hook point becomes the top of the carcass
            // and everything hangs below y=0.
            mesh.Translate(-(mn.X + mx.X) / 2, -mx.Y, -(mn.Z + mx.Z) / 2);
            var pt = pts[i];
            var hh = mx.Y - mn.Y; var w = mx.X - mn.X;
            // k never exceeds 1, so carcasses only shrink. It is limited by the drop below the
            // hook (pt.Y less .04) over the height and by .96 over the width; sizes under .01 are
            // skipped to avoid dividing by near zero. Example: a hook at Y .9 and a carcass 1.2
            // tall give k = .86/1.2 ≈ .72.
            var k = Math.Min(1f, Math.Min(hh > .01f ? (pt.Y - .04f) / hh : 1f, w > .01f ? .96f / w : 1f));
            // HangRoom can narrow the room further; by default it is .96 wide and at least .20
            // deep.
            var (roomW, roomH) = HangRoom(i);
            if (w > .01f) k = Math.Min(k, roomW / w);
            if (hh > .01f) k = Math.Min(k, roomH / hh);
            // Scaling about the origin keeps the top centre pinned to the hook point.
            if (k < 1f) mesh.Scale(new Vec3f(0, 0, 0), k, k, k);
            // Averages the points of every slot in the same module and cell. The carcass is
            // centred in its cell horizontally, while its height still comes from its own hook.
            float sumX = 0, sumZ = 0; int count = 0;
            for (int j = 0; j < pts.Length; j++)
            {
                if (ModuleOf(j) == ModuleOf(i) && CellOf(j) == CellOf(i))
                {
                    sumX += pts[j].X; sumZ += pts[j].Z; count++;
                }
            }
            // Guards the division if no slot matched.
            if (count == 0) { sumX = pt.X; sumZ = pt.Z; count = 1; }
            // The matrix steps act on the mesh in reverse order: first the turn by the slot angle
            // prm[i][0], then the stall rotation, then the move to the cell centre at hook height.
            mesh.MatrixTransform(new Matrixf().Translate(sumX / count, pt.Y, sumZ / count).RotateYDeg(rot).RotateYDeg(prm[i][0]).Values);
            return mesh;
        }

        // Блок на поддоне: своя сетка, иначе сетка контейнера, иначе обычная сетка блока.
        private MeshData BlockOnPallet(ICoreClientAPI capi, ItemStack st, int i, float rot)
        {
            // Only blocks go on pallets; items yield null.
            if (st.Block == null) return null;
            MeshData mesh = null;
            // Quarry slabs get their own mesh first; each later fallback runs only if the earlier
            // ones gave nothing.
            if (StallCompat.IsQuarrySlab(st)) mesh = StallCompat.SlabMesh(capi, st);
            if (mesh == null)
            {
                // The block's contained-mesh source may throw; any failure just falls through to
                // the next source.
                try { mesh = st.Collectible.GetCollectibleInterface<IContainedMeshSource>()?.GenMesh(new DummySlot(st), capi.BlockTextureAtlas, Pos); }
                catch (Exception) { mesh = null; }
            }
            if (mesh == null) mesh = StallCompat.ContainerMesh(capi, st);
            if (mesh == null)
            {
                mesh = capi.TesselatorManager.GetDefaultBlockMesh(st.Block)?.Clone();
                // When every UV of the default mesh lies in the unknown-texture tile, a block
                // whose code path contains barrel uses the plain game barrel mesh instead; any
                // other block draws nothing.
                if (mesh != null && Untextured(capi, mesh))
                {
                    var barrel = st.Block.Code.Path.Contains("barrel") ? capi.World.GetBlock(new AssetLocation("game:barrel")) : null;
                    mesh = barrel == null ? null : capi.TesselatorManager.GetDefaultBlockMesh(barrel)?.Clone();
                }
            }
            if (mesh == null || mesh.VerticesCount == 0) return null;
            StallCompat.Bounds(mesh, out var mn, out var mx);
            // In place mode 10 with a Halves layout, a block more than 1.2 times wider than deep
            // is turned a quarter around its own centre, so its long side runs along Z.
            if (PlaceMode(i) == 10)
            {
                if (LayoutAt(i, st).GetValueOrDefault() == EnumShelvableLayout.Halves && mx.X - mn.X > (mx.Z - mn.Z) * 1.2f)
                {
                    mesh.Rotate(new Vec3f((mn.X + mx.X) / 2, 0, (mn.Z + mx.Z) / 2), 0, GameMath.PIHALF, 0);
                    StallCompat.Bounds(mesh, out mn, out mx);
                }
            }
            // Centres the mesh on X and Z and puts its base at y=0, so the block stands on the
            // display point.
            mesh.Translate(-(mn.X + mx.X) / 2, -mn.Y, -(mn.Z + mx.Z) / 2);
            // Anything larger than one block in any dimension is shrunk to fit, and only such
            // shrunken blocks get a pedestal, which also lifts them by PedTop.
            var k = BlockClamp(mesh);
            if (k < 1f)
            {
                mesh.Scale(new Vec3f(0, 0, 0), k, k, k);
                var pedestal = PedestalUnder(capi, mesh, 0, 0);
                if (pedestal != null) mesh.AddMeshData(pedestal);
            }
            // The transform order is the same as for carcasses: slot angle, then stall rotation,
            // then the move to ShowPoint.
            var at = ShowPoint(i);
            mesh.MatrixTransform(new Matrixf().Translate(at.X, at.Y, at.Z).RotateYDeg(rot).RotateYDeg(prm[i][0]).Values);
            return mesh;
        }

        /// <summary>
        /// True only when every vertex's UV lies inside the unknown-texture tile, with a tolerance
        /// of 0.0001; one vertex outside makes it false. Missing UVs, an empty mesh or no unknown
        /// tile also give false.
        /// </summary>
        protected static bool Untextured(ICoreClientAPI capi, MeshData m)
        {
            var un = capi.BlockTextureAtlas.UnknownTexturePosition;
            if (un == null || m.Uv == null || m.VerticesCount == 0) return false;
            for (int i = 0; i < m.VerticesCount; i++)
            {
                var u = m.Uv[i * 2]; var v = m.Uv[i * 2 + 1];
                if (u < un.x1 - 0.0001f || u > un.x2 + 0.0001f || v < un.y1 - 0.0001f || v > un.y2 + 0.0001f) return false;
            }
            return true;
        }

        /// <summary>
        /// Wood code for the pedestal planks; subclasses may override it.
        /// </summary>
        protected virtual string WoodCode => "oak";

        // Миски, тарелки и кружки ставятся стопкой до пяти штук.
        private static MeshData Stacked(MeshData m, ItemStack st, int avail)
        {
            var path = st.Collectible.Code.Path;
            // Only stackable goods whose code path starts with bowl or contains plate, cup or mug
            // are stacked; everything else is returned unchanged.
            if (st.Collectible.MaxStackSize <= 1 || !path.StartsWith("bowl") && !path.Contains("plate") && !path.Contains("cup") && !path.Contains("mug")) return m;
            // The copy count stays between 1 and 5 whatever avail says, so zero or negative counts
            // give a single piece.
            var count = Math.Clamp(avail, 1, 5);
            if (count == 1) return m;
            Bounds(m, out var mn, out var mx);
            // Each copy rises by 42% of the mesh height, at least .02, so the copies overlap. A
            // mesh .1 tall gives a step of .042.
            var step = Math.Max(.02f, (mx.Y - mn.Y) * .42f);
            var stack = m.Clone();
            for (int n = 1; n < count; n++)
            {
                var copy = m.Clone();
                // Each copy is turned a further .6 radians about the block's vertical centre line,
                // so the copies do not line up exactly; the original mesh m is left as it was.
                copy.Rotate(new Vec3f(.5f, 0, .5f), 0, n * .6f, 0);
                copy.Translate(0, step * n, 0);
                stack.AddMeshData(copy);
            }
            return stack;
        }

        // Содержимое бочки: жидкость или сыпучее, на высоте наполнения.
        private MeshData BarrelContents(ICoreClientAPI capi, ItemStack st, int i, float rot)
        {
            ItemStack content;
            ITexPositionSource texSource;
            float fill;
            string shapePath;
            WaterTightContainableProps props = null;
            // Liquid containers show their liquid; any other barrel shows its solid stack.
            if (st.Collectible is BlockLiquidContainerBase)
            {
                content = LiquidOf(st);
                props = content == null ? null : BlockLiquidContainerBase.GetContainableProps(content);
                // Without a liquid or a liquid texture, nothing is drawn.
                if (props?.Texture == null) return null;
                texSource = new ContainerTextureSource(capi, content, props.Texture);
                // Maps litres to fill height: 50 litres or more is full, at 10/16 of a block.
                // Example: 25 litres gives .5 × .625 = .3125.
                fill = Math.Min(1f, LitresAt(i) / 50f) * 10f / 16f;
                // Liquids whose waterTightContainerProps mark them isopaque use the opaque
                // contents shape.
                shapePath = content.ItemAttributes?["waterTightContainerProps"]?["isopaque"]?.AsBool(false) ?? false
                    ? "game:shapes/block/wood/barrel/opaqueliquidcontents.json"
                    : "game:shapes/block/wood/barrel/liquidcontents.json";
            }
            else
            {
                content = st.Clone();
                // The shown stack size is what the slot has available, kept between 1 and the max
                // stack size; getContentTexture reports the fill from this stack.
                content.StackSize = Math.Max(1, Math.Min(Available(i), st.Collectible.MaxStackSize));
                texSource = BlockBarrel.getContentTexture(capi, content, out fill);
                if (texSource == null) return null;
                // Solid contents show at least .3 high, even when the barrel is nearly empty.
                fill = Math.Max(fill, .3f);
                shapePath = "game:shapes/block/wood/barrel/contents.json";
            }
            var shape = StallShapes.Get(capi, shapePath);
            if (shape == null) return null;
            // Glow comes from the liquid's props; solid contents get 0.
            capi.Tesselator.TesselateShape("lhstall-barrel", shape, out MeshData mesh, texSource, null, props != null ? props.GlowLevel : 0);
            if (mesh == null) return null;
            // Lifts the contents shape to the fill height.
            mesh.Translate(0, fill, 0);
            // Liquids with a climate colour map are tinted by the climate at this block: each
            // vertex channel, alpha included, is multiplied by the tint byte over 255.
            if (props != null && props.ClimateColorMap != null)
            {
                var tint = ColorUtil.ToBGRABytes(capi.World.ApplyColorMapOnRgba(props.ClimateColorMap, null, -1, Pos.X, Pos.Y, Pos.Z, false));
                for (int n = 0; n < mesh.Rgba.Length; n += 4)
                {
                    mesh.Rgba[n] = (byte)(mesh.Rgba[n] * tint[0] / 255);
                    mesh.Rgba[n + 1] = (byte)(mesh.Rgba[n + 1] * tint[1] / 255);
                    mesh.Rgba[n + 2] = (byte)(mesh.Rgba[n + 2] * tint[2] / 255);
                    mesh.Rgba[n + 3] = (byte)(mesh.Rgba[n + 3] * tint[3] / 255);
                }
            }
            var pt = pts[i];
            // The height is the slot point less prm[i][8] and a further 1/32 of a block.
            var y = pt.Y - prm[i][8] - 0.03125f;
            // The contents shape spans a whole block, so it is shifted by -.5 on X and Z to turn
            // about its centre, then turned with the stall and moved to the slot point; the slot
            // angle is not applied.
            mesh.MatrixTransform(new Matrixf().Translate(pt.X, y, pt.Z).RotateYDeg(rot).Translate(-.5f, 0, -.5f).Values);
            return mesh;
        }

        // Сетка товара на полке: с его преобразованием для полки и выровненная по центру блока.
        private MeshData ShelfMesh(ICoreClientAPI capi, ItemStack st)
        {
            MeshData mesh = null;
            // The fallback chain is the item's contained-mesh source, then for blocks the
            // container mesh or default block mesh, and for items a tesselation with
            // ShelfTexSource.
            try { mesh = st.Collectible.GetCollectibleInterface<IContainedMeshSource>()?.GenMesh(new DummySlot(st), capi.BlockTextureAtlas, Pos); }
            catch (Exception) { mesh = null; }
            if (mesh == null)
            {
                if (st.Class == EnumItemClass.Block)
                {
                    var blockMesh = StallCompat.ContainerMesh(capi, st);
                    if (blockMesh == null) blockMesh = capi.TesselatorManager.GetDefaultBlockMesh(st.Block)?.Clone();
                    mesh = blockMesh;
                }
                else
                {
                    capi.Tesselator.TesselateItem(st.Item, out mesh, new LorriVel.Decor.ShelfTexSource(capi, st.Item));
                }
            }
            if (mesh == null) return null;
            ModelTransform transform = null;
            // The transform comes from the IShelvable interface, then from the onshelfTransform
            // attribute, then from onDisplayTransform; a failure in the interface call falls
            // through to the attributes.
            try { transform = st.Collectible.GetCollectibleInterface<IShelvable>()?.GetOnShelfTransform(st); }
            catch (Exception) { }
            if (transform == null)
            {
                var attrTransform = st.Collectible.Attributes?["onshelfTransform"]?.AsObject<ModelTransform>(null);
                if (attrTransform == null) attrTransform = st.Collectible.Attributes?["onDisplayTransform"]?.AsObject<ModelTransform>(null);
                transform = attrTransform;
            }
            if (transform != null)
            {
                // EnsureDefaultValues fills unset fields before the transform is applied.
                transform.EnsureDefaultValues();
                mesh.ModelTransform(transform);
            }
            // Flat item sprites (no shape, or VoxelizeTexture set) are tipped a quarter around X,
            // shrunk to a third and lowered by 0.46875.
            if (st.Class == EnumItemClass.Item && (st.Item.Shape == null || st.Item.Shape.VoxelizeTexture))
            {
                mesh.Rotate(GameMath.PIHALF, 0, 0);
                mesh.Scale(.33f, .33f, .33f);
                mesh.Translate(0, -0.46875f, 0);
            }
            // Recentres only when off by more than .06 on X or Z, or by more than .03 in height,
            // each axis on its own. Example: a centre X of .58 gives dx = -.08, which is applied;
            // .53 gives -.03, which is left.
            Bounds(mesh, out var mn, out var mx);
            var dx = .5f - (mn.X + mx.X) / 2;
            var dz = .5f - (mn.Z + mx.Z) / 2;
            var dy = -mn.Y;
            if (Math.Abs(dx) > .06f || Math.Abs(dz) > .06f || Math.Abs(dy) > .03f)
            {
                mesh.Translate(Math.Abs(dx) > .06f ? dx : 0, Math.Abs(dy) > .03f ? dy : 0, Math.Abs(dz) > .06f ? dz : 0);
            }
            return mesh;
        }

        // Сетка для стойки с инструментом: лёжа вдоль X, низом на полу.
        private MeshData RackMesh(ICoreClientAPI capi, ItemStack st)
        {
            MeshData mesh = null;
            try { mesh = st.Collectible.GetCollectibleInterface<IContainedMeshSource>()?.GenMesh(new DummySlot(st), capi.BlockTextureAtlas, Pos); }
            catch (Exception) { mesh = null; }
            if (mesh == null)
            {
                if (st.Class == EnumItemClass.Block) mesh = capi.TesselatorManager.GetDefaultBlockMesh(st.Block)?.Clone();
                else capi.Tesselator.TesselateItem(st.Item, out mesh, new LorriVel.Decor.ShelfTexSource(capi, st.Item));
            }
            if (mesh == null) return null;
            // Only the toolrackTransform attribute is used here; the shelf interface is not
            // consulted.
            var transform = st.Collectible.Attributes?["toolrackTransform"]?.AsObject<ModelTransform>(null);
            if (transform != null)
            {
                transform.EnsureDefaultValues();
                mesh.ModelTransform(transform);
            }
            var c = new Vec3f(.5f, .5f, .5f);
            // Scales about the block centre: to .33 for voxelized sprites and to .6 otherwise.
            var s = st.Class == EnumItemClass.Item && (st.Item.Shape == null || st.Item.Shape.VoxelizeTexture) ? .33f : .6f;
            mesh.Scale(c, s, s, s);
            Bounds(mesh, out var mn, out var mx);
            var w = mx.X - mn.X; var hh = mx.Y - mn.Y; var d = mx.Z - mn.Z;
            // If height is the largest side, the mesh is rolled a quarter around Z to lay it along
            // X; otherwise, if it is deeper than wide, it is turned around Y so the long side runs
            // along X.
            if (hh >= w && hh >= d)
            {
                mesh.Rotate(c, 0, 0, GameMath.PIHALF);
                Bounds(mesh, out mn, out mx);
            }
            else if (d > w)
            {
                mesh.Rotate(c, 0, GameMath.PIHALF, 0);
                Bounds(mesh, out mn, out mx);
            }
            // If it is still deeper than tall, a quarter turn about X swaps depth and height.
            if (mx.Z - mn.Z > mx.Y - mn.Y)
            {
                mesh.Rotate(c, GameMath.PIHALF, 0, 0);
                Bounds(mesh, out mn, out mx);
            }
            // Centres on the block's X and Z and puts the lowest point at y=0.
            mesh.Translate(.5f - (mn.X + mx.X) / 2, -mn.Y, .5f - (mn.Z + mx.Z) / 2);
            return mesh;
        }

        // Горшок в лунке: сетка товара, иначе обожжённый глиняный горшок.
        private MeshData PotInWell(ICoreClientAPI capi, ItemStack st, int i, float rot)
        {
            MeshData mesh = null;
            // A null stack or collectible goes straight to the default pot.
            if (st?.Collectible != null)
            {
                try { mesh = st.Collectible.GetCollectibleInterface<IContainedMeshSource>()?.GenMesh(new DummySlot(st), capi.BlockTextureAtlas, Pos); }
                catch (Exception) { mesh = null; }
                if (mesh == null && st.Class == EnumItemClass.Block) mesh = capi.TesselatorManager.GetDefaultBlockMesh(st.Block)?.Clone();
            }
            if (mesh == null)
            {
                // The fallback is the fired brown clay pot, or else the first fired clay pot of
                // any colour found.
                var pot = capi.World.GetBlock(new AssetLocation("game:claypot-brown-fired"));
                if (pot == null)
                {
                    var candidates = capi.World.SearchBlocks(new AssetLocation("game:claypot-*-fired"));
                    if (candidates.Length > 0) pot = candidates[0];
                }
                mesh = pot == null ? null : capi.TesselatorManager.GetDefaultBlockMesh(pot)?.Clone();
            }
            if (mesh == null) return null;
            var pt = pts[i];
            // Centres on the block, turns with the stall and moves to the slot point; the slot
            // angle is not applied.
            mesh.MatrixTransform(new Matrixf().Translate(pt.X, pt.Y, pt.Z).RotateYDeg(rot).Translate(-.5f, 0, -.5f).Values);
            return mesh;
        }

        // Лёжа: длинной стороной вдоль X, если ряд это позволяет; возвращает масштаб.
        private static float FitLying(MeshData m, float s, float fx, float fz, float h, float rowRoom = 99f)
        {
            // Turns a quarter around Y when depth exceeds width by more than 15%, so the long side
            // lies along X.
            Bounds(m, out var mn, out var mx);
            if (mx.Z - mn.Z > (mx.X - mn.X) * 1.15f)
            {
                m.Rotate(new Vec3f(.5f, .5f, .5f), 0, GameMath.PIHALF, 0);
                Bounds(m, out mn, out mx);
            }
            // If that length, with a 10% margin, exceeds rowRoom and is still 15% over the depth,
            // the mesh is turned back. Example: rowRoom .45 and width .6 > .5 turns it; the
            // default of 99 never does.
            if (mx.X - mn.X > rowRoom / .9f && mx.X - mn.X > (mx.Z - mn.Z) * 1.15f)
            {
                m.Rotate(new Vec3f(.5f, .5f, .5f), 0, GameMath.PIHALF, 0);
                Bounds(m, out mn, out mx);
            }
            var w = mx.X - mn.X; var hh = mx.Y - mn.Y; var d = mx.Z - mn.Z;
            m.Translate(.5f - (mn.X + mx.X) / 2, -mn.Y, .5f - (mn.Z + mx.Z) / 2);
            // Returns the smallest of s, fx over width, fz over depth and h over height, ignoring
            // sizes under .01; the mesh itself is only moved, not scaled. Example: s 1, fx .5 and
            // width .8 give .625.
            if (w > .01f) s = Math.Min(s, fx / w);
            if (d > .01f) s = Math.Min(s, fz / d);
            if (hh > .01f) s = Math.Min(s, h / hh);
            return s;
        }

        /// <summary>
        /// Stands a mesh on its long side: one flattest in height is tipped a quarter around X,
        /// then one wider than tall is rolled around Z. Mode 2 puts the base at y=0, mode 3 the
        /// top, and any other mode the middle; the new height is returned.
        /// </summary>
        private static float Upright(MeshData m, int mode)
        {
            var c = new Vec3f(.5f, .5f, .5f);
            Bounds(m, out var mn, out var mx);
            var w = mx.X - mn.X; var hh = mx.Y - mn.Y; var d = mx.Z - mn.Z;
            if (hh <= w && hh <= d) { m.Rotate(c, GameMath.PIHALF, 0, 0); Bounds(m, out mn, out mx); w = mx.X - mn.X; hh = mx.Y - mn.Y; d = mx.Z - mn.Z; }
            if (w > hh) { m.Rotate(c, 0, 0, GameMath.PIHALF); Bounds(m, out mn, out mx); }
            m.Translate(.5f - (mn.X + mx.X) / 2, mode == 2 ? -mn.Y : mode == 3 ? -mx.Y : -(mn.Y + mx.Y) / 2, .5f - (mn.Z + mx.Z) / 2);
            return mx.Y - mn.Y;
        }

        // Постамент под товаром: чуть шире его основания, товар поднимается на высоту постамента.
        protected MeshData PedestalUnder(ICoreClientAPI capi, MeshData m, float cx, float cz)
        {
            // The pedestal's footprint is 8% larger than the goods on X and Z, at least .12, and
            // keeps the shape's height. The shape is centred on the origin, stretched, then moved
            // under the goods' centre at their lowest point.
            Bounds(m, out var mn, out var mx);
            var shape = StallShapes.Get(capi, "evrorex:shapes/block/stall/pedestal.json");
            // A missing shape or a failed tesselation returns null and leaves m unmoved, since m
            // is lifted only at the end.
            if (shape == null) return null;
            capi.Tesselator.TesselateShape("lhstall-ped", shape, out MeshData pedestal, new PlankTex(capi, WoodCode));
            if (pedestal == null) return null;
            var sx = Math.Max(.12f, (mx.X - mn.X) * 1.08f);
            var sz = Math.Max(.12f, (mx.Z - mn.Z) * 1.08f);
            pedestal.Translate(-.5f, 0, -.5f);
            pedestal.Scale(new Vec3f(0, 0, 0), sx, 1f, sz);
            pedestal.Translate((mn.X + mx.X) / 2, mn.Y, (mn.Z + mx.Z) / 2);
            // The goods mesh is lifted by PedTop in place; the caller must add the returned
            // pedestal itself.
            m.Translate(0, PedTop, 0);
            return pedestal;
        }

        /// <summary>
        /// True only for the crates and grainsacks modules.
        /// </summary>
        private static bool HeapOnly(string module) => module == "crates" || module == "grainsacks";

        /// <summary>
        /// Gives the factor that fits the largest dimension into one block: a mesh 2 long gives .5,
        /// and anything within one block gives 1.
        /// </summary>
        private static float BlockClamp(MeshData m)
        {
            Bounds(m, out var mn, out var mx);
            var span = Math.Max(mx.X - mn.X, Math.Max(mx.Y - mn.Y, mx.Z - mn.Z));
            return span > 1f ? 1f / span : 1f;
        }

        /// <summary>
        /// The default returns false with zero offsets; subclasses may override it.
        /// </summary>
        protected virtual (bool, float, float) HangSide(int i) => (false, 0f, 0f);

        /// <summary>
        /// Turns slot point i about the block centre by RotY degrees in the horizontal plane,
        /// keeping Y. Sine and cosine are rounded to six places, so quarter turns give exactly 0
        /// and 1. Example: RotY 90 maps (.8, y, .5) to (.5, y, .8).
        /// </summary>
        protected Vec3f ModelAt(int i) { var p=pts[i]; var rad=RotY*Math.PI/180; var co=Math.Round(Math.Cos(rad),6); var si=Math.Round(Math.Sin(rad),6); var x=p.X-0.5; var z=p.Z-0.5; return new Vec3f((float)(0.5+x*co-z*si), p.Y, (float)(0.5+x*si+z*co)); }

        /// <summary>
        /// Room for a hanging carcass: .96 wide, and the drop below the hook less .04, but never
        /// under .20.
        /// </summary>
        protected virtual (float reach, float down) HangRoom(int i) => (.96f, Math.Max(.20f, pts[i].Y - .04f));

        /// <summary>
        /// By default there is no limit on upright height.
        /// </summary>
        protected virtual float UprightTop(int i) => 99f;

        /// <summary>
        /// Axis-aligned box over all vertices; an empty mesh gives two zero vectors instead of the
        /// max/min start values.
        /// </summary>
        protected static void Bounds(MeshData m, out Vec3f lo, out Vec3f hi)
        {
            lo = new Vec3f(float.MaxValue, float.MaxValue, float.MaxValue);
            hi = new Vec3f(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < m.VerticesCount; i++)
            {
                var x = m.xyz[i * 3]; var y = m.xyz[i * 3 + 1]; var z = m.xyz[i * 3 + 2];
                if (x < lo.X) lo.X = x;
                if (y < lo.Y) lo.Y = y;
                if (z < lo.Z) lo.Z = z;
                if (x > hi.X) hi.X = x;
                if (y > hi.Y) hi.Y = y;
                if (z > hi.Z) hi.Z = z;
            }
            if (m.VerticesCount == 0)
            {
                lo = new Vec3f();
                hi = new Vec3f();
            }
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // ExtraMesh and ExtraMesh2 are added first, then each goods mesh, then the decor and
            // order meshes.
            var extra = ExtraMesh();
            if (extra != null) mesher.AddMeshData(extra, 1);
            var extra2 = ExtraMesh2();
            if (extra2 != null) mesher.AddMeshData(extra2, 1);
            // Reads meshes into a local once, so the null check and the loop see the same array.
            var goods = meshes;
            var capi = Api as ICoreClientAPI;
            if (goods != null)
            {
                foreach (var mesh in goods)
                {
                    if (mesh == null) continue;
                    // сетка не из атласа блоков сломала бы сборку чанка
                    if (capi != null && !StallHeap.InBlockAtlas(capi, mesh))
                    {
                        // The warning is logged only while badAtlasTold is unset; later bad meshes
                        // are skipped without a message.
                        if (!badAtlasTold)
                        {
                            badAtlasTold = true;
                            capi.Logger.Warning("[evrorex] лавка {0}: сетка товара не из атласа блоков — не рисую, чтобы чанк собрался", Pos);
                        }
                    }
                    else
                    {
                        mesher.AddMeshData(mesh, 1);
                    }
                }
            }
            if (decorMesh != null) mesher.AddMeshData(decorMesh, 1);
            if (orderMesh != null) mesher.AddMeshData(orderMesh, 1);
            // Returning false lets the block's own default mesh be drawn as well.
            return false;
        }

        public static readonly string[] Decors = { "none", "scales", "abacus", "ledger", "candle", "ink" };

        /// <summary>
        /// Decor codes drawn from game assets; each maps to an asset code, where * matches any
        /// variant, plus two numbers.
        /// </summary>
        private static readonly Dictionary<string, (string, float, float)> VanillaDecor = new()
        {
            ["ledger"] = ("game:book-normal-*", .75f, 0), ["candle"] = ("game:candle", .7f, 0), ["ink"] = ("game:inkandquill", .8f, 0),
        };

        private static readonly Dictionary<string, Shape> decorShapes = new();

        /// <summary>
        /// Snapshots are keyed by four ints and shared by all stalls; snapOrder holds the keys in
        /// the order they were queued.
        /// </summary>
        private static readonly Dictionary<(int, int, int, int), MeshSnap> snaps = new();
        private static readonly Queue<(int, int, int, int)> snapOrder = new();

        static readonly float[] ClassW = { .25f, .5f, 1f };

        private static readonly Dictionary<AssetLocation, AssetLocation> rugTex = new();

        /// <summary>
        /// Translates key with the arguments a into b.lang when that is set, otherwise into the
        /// current language.
        /// </summary>
        /// <summary>What te translates into: a language code, or null for the current language.</summary>
        struct jd { public string lang; }

        static string te(string key, object[] a, ref jd b) => b.lang != null ? Lang.GetL(b.lang, key, a) : Lang.Get(key, a);

        /// <summary>
        /// Snapshot stored in snaps: the built meshes together with the stacks, numbers and strings
        /// kept beside them.
        /// </summary>
        protected class MeshSnap
        {
            public MeshSnap()
            {
            }

            public int BlockId;
            public MeshData[] Meshes;
            public ItemStack[] KeySt;
            public int[] KeyN;
            public float[] KeyL;
            public string Places, Order, Decor; public MeshData Vanilla, OrderM, DecorM; public object Extra;
        }

        protected class OrderRun
        {
            public float X0;
            public float X1;
            public float Y;
            public float ZFront;
            public float ZBack;
            public float ScaleZ;
            public float Tilt;
            public float ZRef;

            /// <summary>
            /// Height of the run at depth z: flat when Tilt is 0; otherwise it rises by tan(Tilt)
            /// for each unit that z lies below ZRef. Example: Tilt 45, ZRef .8 and z .6 give Y +
            /// .2.
            /// </summary>
            public float YAt(float z) => Tilt != 0f ? Y + (ZRef - z) * MathF.Tan(Tilt * MathF.PI / 180f) : Y;

            /// <summary>
            /// Starts as NaN, unlike the other fields, which start at 0.
            /// </summary>
            public float ScaleX = float.NaN;
        }

        private class RugTex : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly AssetLocation loc;

            public RugTex(ICoreClientAPI capi, AssetLocation loc)
            {
                this.capi = capi;
                this.loc = loc;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            /// <summary>
            /// Every texture code maps to the single texture at loc, or to the unknown texture if
            /// loc is not in the block atlas.
            /// </summary>
            public TextureAtlasPosition this[string code] => capi.BlockTextureAtlas[loc] ?? capi.BlockTextureAtlas.UnknownTexturePosition;
        }

        private class RodTex : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;

            public RodTex(ICoreClientAPI capi)
            {
                this.capi = capi;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            /// <summary>
            /// Every code maps to the tarnished iron texture, with the unknown texture as the
            /// fallback.
            /// </summary>
            public TextureAtlasPosition this[string code] => capi.BlockTextureAtlas[new AssetLocation("game:block/metal/tarnished/iron")] ?? capi.BlockTextureAtlas.UnknownTexturePosition;
        }

        private partial class PlankTex : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly string wood;

            public PlankTex(ICoreClientAPI capi, string wood)
            {
                this.capi = capi;
                // A null wood falls back to oak.
                this.wood = wood ?? "oak";
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
        }
    }
}
