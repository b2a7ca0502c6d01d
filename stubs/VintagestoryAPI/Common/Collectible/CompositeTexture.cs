// Stand-in for the game's API (Vintagestory.API.Common): texture and shape references of blocks and items.
namespace Vintagestory.API.Common
{
    // A texture as named in JSON ("base"), and what the atlas made of it once baked.
    public class CompositeTexture
    {
        public AssetLocation Base;
        public BakedCompositeTexture Baked;
    }

    // A shape as named in JSON: its file and how it is turned and moved.
    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX;
        public float rotateY;
        public float rotateZ;
        public float offsetX;
        public float offsetY;
        public float offsetZ;
        public float Scale = 1f;
        public bool VoxelizeTexture;
    }
}
