// Stand-in for the game's API (Vintagestory.API.Common): the sounds of a block (placing, breaking).
namespace Vintagestory.API.Common
{
    public class BlockSounds
    {
        public AssetLocation Place;
        public AssetLocation Break;
    }
}
