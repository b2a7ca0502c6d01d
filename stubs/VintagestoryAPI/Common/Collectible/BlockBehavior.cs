// Stand-in for the game's API (Vintagestory.API.Common): block behaviors, asked by the block before its own logic.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockBehavior
    {
        public Block block;

        protected BlockBehavior(Block block)
        {
            this.block = block;
        }

        // Reads the behavior's JSON properties.
        public virtual void Initialize(JsonObject properties)
        {
        }

        public virtual void OnLoaded(ICoreAPI api)
        {
        }

        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            return true;
        }

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            return false;
        }

        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        {
        }
    }
}
