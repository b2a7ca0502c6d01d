// Stand-in for the game's API (Vintagestory.API.Client.Tesselation): neighbour offsets in the extended chunk block array.
namespace Vintagestory.API.Client.Tesselation
{
    /// <summary>
    /// Tesselation hands blocks an extended chunk array: a 32-wide chunk plus a one block border,
    /// 34 x 34 x 34, index = (y * 34 + z) * 34 + x. MoveIndex[face] is the index step to the
    /// neighbour on that side, by BlockFacing index (north, east, south, west, up, down).
    /// </summary>
    public static class TileSideEnum
    {
        public const int ExtChunkSize = 34;

        public static readonly int[] MoveIndex = new int[]
        {
            -ExtChunkSize,
            1,
            ExtChunkSize,
            -1,
            ExtChunkSize * ExtChunkSize,
            -ExtChunkSize * ExtChunkSize
        };
    }
}
