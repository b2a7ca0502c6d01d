/*
 * The second half of StoreView: one placed copy of a stored item. The item's own mesh is measured,
 * a grip point is found from its tool-rack transform when it has one, and StorePose turns, scales
 * and moves it onto its place, or onto the place shifted by an extra copy's offset.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorriVel.Decor
{
    public static partial class StoreView
    {
        /// <summary>
        /// One placed copy of a stored item: the raw mesh posed by StorePose.Matrix from its bounds,
        /// turned with the block by yaw. extra, when given, moves this copy by that offset from the
        /// place's P. Null when the item gives no mesh.
        /// </summary>
        static MeshData PlacedItem(ICoreClientAPI capi, BEDecorStore be, ItemStack st, StorePlace place, float yaw, float[] extra)
        {
            MeshData mesh = RawMesh(capi, be, st);
            if (mesh == null || mesh.VerticesCount == 0) return null;
            float[] lo = { float.MaxValue, float.MaxValue, float.MaxValue };
            float[] hi = { float.MinValue, float.MinValue, float.MinValue };
            for (int i = 0; i < mesh.VerticesCount; i++)
                for (int a = 0; a < 3; a++)
                {
                    float v = mesh.xyz[i * 3 + a];
                    if (v < lo[a]) lo[a] = v;
                    if (v > hi[a]) hi[a] = v;
                }
            // The grip is where the tool rack holds the piece, which decides which way a long or
            // flat piece faces; without a tool-rack transform the piece has none.
            float[] grip = null;
            ModelTransform rack = st.Collectible.Attributes?["toolrackTransform"]?.AsObject<ModelTransform>(null);
            if (rack != null)
            {
                rack.EnsureDefaultValues();
                grip = StorePose.Grip(new[] { rack.Translation.X, rack.Translation.Y, rack.Translation.Z },
                    new[] { rack.Rotation.X, rack.Rotation.Y, rack.Rotation.Z },
                    new[] { rack.Origin.X, rack.Origin.Y, rack.Origin.Z }, rack.ScaleXYZ.X);
            }
            float[] at = extra == null || extra.Length < 3 ? null
                : new[] { place.P[0] + extra[0], place.P[1] + extra[1], place.P[2] + extra[2] };
            mesh.MatrixTransform(StorePose.Matrix(lo, hi, grip, place, yaw, at));
            return mesh;
        }
    }
}
