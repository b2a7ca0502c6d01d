/*
 * An arrow slit: a wall block with openings cut through it. The block's `slit` attribute lists
 * depth layers and the rectangles cut out of each; SlitGeom turns what is left into boxes and lays
 * them onto the side the `side` variant names. Those boxes are the block's selection and
 * collision, and its block entity tesselates them with the block's own texture, as shape JSON the
 * way the arch does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LorriVel.Decor
{
    /// <summary>A wall block with slits cut through it, facing its `side` variant.</summary>
    public class BlockArrowSlit : Block
    {
        Cuboidf[] boxes;

        /// <summary>
        /// The solid parts of the slit in block units, turned to the side variant; built once per
        /// block, empty when the block has no slit layers.
        /// </summary>
        public Cuboidf[] SlitBoxes
        {
            get
            {
                if (boxes != null) return boxes;
                var side = BlockFacing.FromCode(Variant?["side"]) ?? BlockFacing.NORTH;
                var list = new List<Cuboidf>();
                foreach (var b in SlitGeom.Boxes(SlitGeom.Layers(Attributes?["slit"])))
                {
                    SlitGeom.ToWorld(b, side, out float x1, out float y1, out float z1, out float x2, out float y2, out float z2);
                    list.Add(new Cuboidf(x1 / 16f, y1 / 16f, z1 / 16f, x2 / 16f, y2 / 16f, z2 / 16f));
                }
                return boxes = list.ToArray();
            }
        }

        /// <summary>The slit's own boxes; a block without slit layers keeps its plain box.</summary>
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
            => SlitBoxes.Length > 0 ? SlitBoxes : base.GetSelectionBoxes(blockAccessor, pos);

        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
            => SlitBoxes.Length > 0 ? SlitBoxes : base.GetCollisionBoxes(blockAccessor, pos);
    }

    /// <summary>Draws the arrow slit from its block's boxes.</summary>
    public class BEArrowSlit : BlockEntity
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>Built on the first tesselation; the geometry only changes with the block.</summary>
        MeshData mesh;

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Without slit boxes the block's own model is drawn.
            if (!(Block is BlockArrowSlit slit) || slit.SlitBoxes.Length == 0) return base.OnTesselation(mesher, tessThreadTesselator);
            if (mesh == null)
            {
                try { mesh = Build(tessThreadTesselator, slit); }
                catch (Exception ex)
                {
                    Api.Logger.Error("[lorravia] бойница, меш: {0}", ex.Message);
                    return base.OnTesselation(mesher, tessThreadTesselator);
                }
            }
            mesher.AddMeshData(mesh);
            return true;
        }

        /// <summary>
        /// One shape element per box, every face textured with the block's first texture code and
        /// given the UV of its own place on the tile, so the stone runs on across the boxes.
        /// </summary>
        static MeshData Build(ITesselatorAPI tess, BlockArrowSlit slit)
        {
            string code = "all";
            if (slit.Textures != null) foreach (var k in slit.Textures.Keys) { code = k; break; }
            var sb = new StringBuilder("{\"textureWidth\":16,\"textureHeight\":16,\"textures\":{\"")
                .Append(code).Append("\":\"game:unknown\"},\"elements\":[");
            var boxes = slit.SlitBoxes;
            for (int i = 0; i < boxes.Length; i++)
            {
                var b = boxes[i];
                float x1 = b.X1 * 16, y1 = b.Y1 * 16, z1 = b.Z1 * 16, x2 = b.X2 * 16, y2 = b.Y2 * 16, z2 = b.Z2 * 16;
                string side = Uv(x1, 16 - y2, x2, 16 - y1), end = Uv(z1, 16 - y2, z2, 16 - y1), flat = Uv(x1, z1, x2, z2);
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":\"s").Append(i).Append("\",\"from\":[").Append(F(x1)).Append(',').Append(F(y1)).Append(',').Append(F(z1))
                    .Append("],\"to\":[").Append(F(x2)).Append(',').Append(F(y2)).Append(',').Append(F(z2)).Append("],\"faces\":{")
                    .Append(Face("north", side)).Append(',').Append(Face("south", side)).Append(',')
                    .Append(Face("east", end)).Append(',').Append(Face("west", end)).Append(',')
                    .Append(Face("up", flat)).Append(',').Append(Face("down", flat)).Append("}}");
            }
            sb.Append("]}");
            var shape = JsonUtil.FromString<Shape>(sb.ToString());
            tess.TesselateShape("lhslit", shape, out MeshData m, tess.GetTextureSource(slit));
            return m;

            string Face(string f, string uv) => "\"" + f + "\":{\"texture\":\"#" + code + "\",\"uv\":" + uv + "}";
        }

        static string Uv(float u1, float v1, float u2, float v2) => "[" + F(u1) + "," + F(v1) + "," + F(u2) + "," + F(v2) + "]";

        /// <summary>Rounds to four decimals without trailing zeros, as the arch writes its JSON.</summary>
        static string F(double x) => Math.Round(x, 4).ToString("0.####", CI);
    }
}
