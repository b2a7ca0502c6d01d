// Stand-in for the game's base content (Vintagestory.GameContent): the decor behaviour, which puts a block
// on a face of the clicked block as a decor instead of into the cell.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockBehaviorDecor : BlockBehavior
    {
        public BlockBehaviorDecor(Block block) : base(block) { }

        /// <summary>The decor goes on the clicked face of the block behind the placing position; that face must be solid and free.</summary>
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            handling = EnumHandling.PreventDefault;
            BlockFacing face = blockSel.Face;
            BlockPos on = blockSel.DidOffset ? blockSel.Position.AddCopy(face.Opposite) : blockSel.Position;
            Block under = world.BlockAccessor.GetBlock(on);
            if (under == null || under.Id == 0 || !under.SideSolid[face.Index] || world.BlockAccessor.GetDecor(on, face.Index) != null)
            {
                failureCode = "notreplaceable";
                return false;
            }
            return world.BlockAccessor.SetDecor(block, on, face);
        }
    }
}
