// Stand-in for the game's API (Vintagestory.API.Common): a player's inventories.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    /// <summary>The inventories of a player; the stand-in game implements it.</summary>
    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        ItemSlot MouseItemSlot { get; }
        Dictionary<string, IInventory> Inventories { get; }
        IInventory GetOwnInventory(string inventoryClassName);
        IInventory GetInventory(string inventoryId);
        object OpenInventory(IInventory inventory);
        object CloseInventory(IInventory inventory);
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }
}
