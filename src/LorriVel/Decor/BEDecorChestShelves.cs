/*
 * The second half of the decor chest: the meshes of what stands on its shelf. Each filled shelf
 * point gets the item's own mesh, posed as the chest's display mode shows such items, laid down on
 * the points the block lists in shelfLay, turned with the chest plus the point's random yaw and
 * set on the point.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Decor
{
    public partial class BEDecorChest
    {
        /// <summary>
        /// Fills shelfMeshes, one entry per shelf stack (null where empty or meshless). The pose is
        /// the item's transform for the display mode (toolrack: toolrackTransform, displaycase:
        /// onDisplayTransform, shelf: the display category's transform, else onshelfTransform);
        /// without one, the point's shelfRot entry (x, y, z degrees and a scale) stands in, and a
        /// flat sprite is tipped upright and shrunk as on the stall shelves.
        /// </summary>
        void UpdateShelfMeshes(ICoreClientAPI capi)
        {
            var ms = new MeshData[shelfStacks.Length];
            float chestYaw = LorraViaSystem.RotYOf(Block);
            var mid = new Vec3f(0.5f, 0f, 0.5f);
            const float Deg = (float)(Math.PI / 180);
            for (int i = 0; i < ms.Length && i < shelfPts.Length; i++)
            {
                ItemStack st = shelfStacks[i];
                if (st?.Collectible == null) continue;
                try
                {
                    MeshData m = null;
                    try { m = st.Collectible.GetCollectibleInterface<IContainedMeshSource>()?.GenMesh(new DummySlot(st), capi.BlockTextureAtlas, Pos)?.Clone(); }
                    catch (Exception) { m = null; }
                    if (m == null && st.Class == EnumItemClass.Block) m = capi.TesselatorManager.GetDefaultBlockMesh(st.Block)?.Clone();
                    else if (m == null) capi.Tesselator.TesselateItem(st.Item, out m, new ShelfTexSource(capi, st.Item));
                    if (m == null) continue;

                    var attrs = st.Collectible.Attributes;
                    ModelTransform tr = DisplayMode switch
                    {
                        "toolrack" => attrs?["toolrackTransform"]?.AsObject<ModelTransform>(null),
                        "displaycase" => attrs?["onDisplayTransform"]?.AsObject<ModelTransform>(null),
                        _ => BlockBehaviorDisplay.GetDisplayableAttributes(new DummySlot(st), DisplayCat)?.Transform
                            ?? attrs?["onshelfTransform"]?.AsObject<ModelTransform>(null)
                    };
                    float[] rot = i < shelfRot.Length ? shelfRot[i] : null;
                    if (tr != null) m.ModelTransform(tr.EnsureDefaultValues());
                    else if (rot != null)
                    {
                        m.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), rot[0] * Deg, rot[1] * Deg, rot[2] * Deg);
                        if (rot[3] > 0) m.Scale(mid, rot[3], rot[3], rot[3]);
                    }
                    else if (st.Class == EnumItemClass.Item && (st.Item.Shape == null || st.Item.Shape.VoxelizeTexture))
                    {
                        m.Rotate(GameMath.PIHALF, 0, 0);
                        m.Scale(0.33f, 0.33f, 0.33f);
                        m.Translate(0, -0.46875f, 0);
                    }
                    // A lay point puts the piece on its side, its lowest point back on the shelf.
                    if (LaySlot(i))
                    {
                        m.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), GameMath.PIHALF, 0, 0);
                        float low = float.MaxValue;
                        for (int v = 0; v < m.VerticesCount; v++) low = Math.Min(low, m.xyz[v * 3 + 1]);
                        if (m.VerticesCount > 0) m.Translate(0, -low, 0);
                    }
                    float yaw = chestYaw + (i < shelfYaw.Length ? shelfYaw[i] : 0f);
                    if (yaw != 0) m.Rotate(mid, 0, yaw * Deg, 0);
                    m.Translate(shelfPts[i].X - 0.5f, shelfPts[i].Y, shelfPts[i].Z - 0.5f);
                    ms[i] = m;
                }
                catch (Exception e)
                {
                    capi.Logger.Warning("[lorravia] сундук {0}: полка {1}: {2}", Pos, i, e.Message);
                }
            }
            shelfMeshes = ms;
        }
    }
}
