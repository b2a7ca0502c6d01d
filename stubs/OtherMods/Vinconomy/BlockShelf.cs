// Stand-in for the outside trade mod (Vinconomy): the shelf block, whose use writes the held stack as its stock.
using Vintagestory.API.Common;

namespace Commercially.Vinconomy
{
    /// <summary>Right-click with something in hand puts it on sale in slot 0 (server side).</summary>
    public class BlockShelf : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEShelf be) return false;
            ItemStack held = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
            if (held == null) return false;
            if (world.Side == EnumAppSide.Server) be.SetStock(held);
            return true;
        }
    }

    /// <summary>The shelf's block entity: hands its stock to the mod's database.</summary>
    public class BEShelf : BlockEntity
    {
        public void SetStock(ItemStack stack)
        {
            Api.ModLoader.GetModSystem<VinconomyModSystem>()?.Database?.UpdateOrInsertStock(this, 0, stack);
        }
    }
}
