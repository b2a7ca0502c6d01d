// Stand-in for the game's base content (Vintagestory.GameContent): the block entity of chests and
// the like: an openable container with the block's "quantitySlots" slots (16 when not given).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityGenericTypedContainer : BlockEntityOpenableContainer
    {
        InventoryGeneric inventory;

        // Made on first use: the block is known by then (before the tree is read or Initialize runs).
        public override InventoryBase Inventory
            => inventory ??= new InventoryGeneric(Block?.Attributes?["quantitySlots"].AsInt(16) ?? 16, null, null);

        public override string InventoryClassName => "chest";
    }
}
