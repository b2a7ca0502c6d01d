// Stand-in for the game's API (Vintagestory.API.MathTools): the decor position of a block face.
namespace Vintagestory.API.MathTools
{
    /// <summary>Decor slot of a block; here plainly the index of the face the decor sits on.</summary>
    public struct DecorBits
    {
        private readonly int value;

        public DecorBits(BlockFacing face) { value = face.Index; }

        public static implicit operator int(DecorBits bits) => bits.value;
    }
}
