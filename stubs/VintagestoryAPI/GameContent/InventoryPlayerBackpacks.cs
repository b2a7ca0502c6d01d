// Stand-in for the game (Vintagestory.Common): the player's backpack inventory (bag slots plus the slots inside the bags).
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Common
{
    /// <summary>
    /// The first slots hold the bags; after them come the slots of the bags' contents, rebuilt by
    /// BagInventory.ReloadBagInventory whenever a bag slot changes.
    /// </summary>
    public class InventoryPlayerBackpacks : InventoryBasePlayer
    {
        private ItemSlot[] bagSlots;
        private BagInventory bagInv;

        public InventoryPlayerBackpacks(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            bagSlots = new ItemSlot[4];
            for (int i = 0; i < bagSlots.Length; i++) bagSlots[i] = new ItemSlotBackpack(this);
            bagInv = new BagInventory(api, bagSlots);
        }

        public override int Count => bagSlots.Length + bagInv.Count;

        public override ItemSlot this[int slotId]
        {
            get
            {
                if (slotId < 0 || slotId >= Count) return null;
                return slotId < bagSlots.Length ? bagSlots[slotId] : bagInv[slotId - bagSlots.Length];
            }
            set
            {
                if (slotId < 0 || slotId >= Count) return;
                if (slotId < bagSlots.Length) bagSlots[slotId] = value;
                else bagInv[slotId - bagSlots.Length] = value;
            }
        }

        public override void LateInitialize(string inventoryID, ICoreAPI api)
        {
            base.LateInitialize(inventoryID, api);
            bagInv = new BagInventory(api, bagSlots);
            ReloadBags();
        }

        void ReloadBags() => bagInv.ReloadBagInventory(this, bagSlots);

        /// <summary>A changed bag slot rebuilds the content slots; a changed content slot is written back into its bag.</summary>
        public override void OnItemSlotModified(ItemSlot slot)
        {
            if (slot is ItemSlotBagContent content) bagInv.SaveSlotIntoBag(content);
            else ReloadBags();
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            bagSlots = SlotsFromTreeAttributes(tree, bagSlots);
            ReloadBags();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            bagInv.SaveSlotsIntoBags();
            SlotsToTreeAttributes(bagSlots, tree);
        }

        protected override ItemSlot NewSlot(int i) => new ItemSlotBackpack(this);
    }
}
