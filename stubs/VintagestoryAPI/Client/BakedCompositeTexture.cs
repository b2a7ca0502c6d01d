// Stand-in for the game's API (Vintagestory.API.Common): a composite texture after it went into the atlas.

namespace Vintagestory.API.Common
{
    /// <summary>A texture (with its overlays, alternates and tiles) baked into the block atlas.</summary>
    public class BakedCompositeTexture
    {
        /// <summary>Index into the atlas positions.</summary>
        public int TextureSubId;
        public AssetLocation BakedName;
        public AssetLocation[] TextureFilenames;
        /// <summary>Alternate textures, picked per position.</summary>
        public BakedCompositeTexture[] BakedVariants;
        /// <summary>Tiles of a tiled texture, picked per position and face.</summary>
        public BakedCompositeTexture[] BakedTiles;

        /// <summary>Picks a tile for that block position and face: a stable hash, not a random number (the caller reduces it modulo the count).</summary>
        public static int GetTiledTexturesSelector(BakedCompositeTexture[] tiles, int faceIndex, int posX, int posY, int posZ)
        {
            unchecked
            {
                int h = posX * 73856093 ^ posY * 19349663 ^ posZ * 83492791 ^ faceIndex * 2654435;
                h ^= h >> 13;
                h *= 0x5bd1e995;
                h ^= h >> 15;
                return tiles == null || tiles.Length == 0 ? 0 : (int)((uint)h % (uint)tiles.Length);
            }
        }
    }
}
