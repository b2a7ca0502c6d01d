// Stand-in for the game's API (Vintagestory.API.Common): generic, dummy, player and bag inventories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    /// <summary>A fixed number of slots, made by an optional slot factory.</summary>
    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;
        protected Func<int, InventoryGeneric, ItemSlot> onNewSlot;

        public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null)
            : base(className, instanceId, api)
        {
            this.onNewSlot = onNewSlot;
            slots = GenEmptySlots(quantitySlots);
        }

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null)
            : base(invId, api)
        {
            this.onNewSlot = onNewSlot;
            slots = GenEmptySlots(quantitySlots);
        }

        /// <summary>Perish speed factors by the food category of a stack.</summary>
        public Dictionary<EnumFoodCategory, float> PerishableFactorByFoodCategory;

        public override int Count => slots.Length;

        public override float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack)
        {
            float mul = base.GetTransitionSpeedMul(transType, stack);
            if (transType == EnumTransitionType.Perish && PerishableFactorByFoodCategory != null && stack?.Collectible != null)
            {
                var props = stack.Collectible.GetNutritionProperties(Api?.World, stack, null);
                if (props != null && PerishableFactorByFoodCategory.TryGetValue(props.FoodCategory, out float factor)) mul *= factor;
            }
            return mul;
        }

        public override ItemSlot this[int slotId]
        {
            get { return slotId < 0 || slotId >= slots.Length ? null : slots[slotId]; }
            set
            {
                if (slotId < 0 || slotId >= slots.Length) throw new ArgumentOutOfRangeException(nameof(slotId));
                slots[slotId] = value ?? throw new ArgumentNullException(nameof(value));
            }
        }

        protected ItemSlot[] GenEmptySlots(int quantity)
        {
            var made = new ItemSlot[quantity];
            for (int i = 0; i < quantity; i++)
            {
                made[i] = NewSlot(i);
            }
            return made;
        }

        protected override ItemSlot NewSlot(int i) => onNewSlot != null ? onNewSlot(i, this) : new ItemSlotSurvival(this);

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            slots = SlotsFromTreeAttributes(tree, slots);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            SlotsToTreeAttributes(slots, tree);
        }
    }

    /// <summary>An inventory that belongs to nothing, e.g. to give loose stacks an inventory context.</summary>
    public class DummyInventory : InventoryBase
    {
        private ItemSlot[] slots;

        public DummyInventory(ICoreAPI api, int quantitySlots = 1) : base("dummy", "inv", api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++)
            {
                slots[i] = new ItemSlotSurvival(this);
            }
        }

        public override int Count => slots.Length;

        public override ItemSlot this[int slotId]
        {
            get { return slotId < 0 || slotId >= slots.Length ? null : slots[slotId]; }
            set { slots[slotId] = value; }
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            slots = SlotsFromTreeAttributes(tree, slots);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            SlotsToTreeAttributes(slots, tree);
        }
    }

    /// <summary>An inventory owned by a player; its id is "class-playeruid".</summary>
    public abstract class InventoryBasePlayer : InventoryBase
    {
        protected string playerUID;

        public InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            this.playerUID = playerUID;
        }

        public InventoryBasePlayer(string inventoryID, ICoreAPI api) : base(inventoryID, api)
        {
            playerUID = instanceID;
        }

        public string PlayerUID => playerUID;

        public IPlayer Player => Api?.World?.PlayerByUid(playerUID);

        /// <summary>Only the owner may open or use it.</summary>
        public override bool HasOpened(IPlayer player) => player?.PlayerUID == playerUID || base.HasOpened(player);
    }

    /// <summary>
    /// The slots inside the bags of a backpack inventory. A bag is a stack whose item has the attribute
    /// "backpack" with "quantitySlots" and optional "storageFlags"; its contents are kept in the bag
    /// stack's attributes under "backpack/slots".
    /// </summary>
    public class BagInventory : IReadOnlyCollection<ItemSlot>
    {
        protected ICoreAPI Api;
        protected List<ItemSlot> bagContents = new List<ItemSlot>();
        protected ItemSlot[] bagSlots = new ItemSlot[0];

        public BagInventory(ICoreAPI api, ItemSlot[] bagSlots)
        {
            Api = api;
            this.bagSlots = bagSlots ?? new ItemSlot[0];
        }

        public ItemSlot[] BagSlots => bagSlots;

        public int Count => bagContents.Count;

        public ItemSlot this[int slotId]
        {
            get { return slotId < 0 || slotId >= bagContents.Count ? null : bagContents[slotId]; }
            set { bagContents[slotId] = value; }
        }

        /// <summary>Makes an ItemSlotBagContent for each slot of each bag, filled from the bag's stored stacks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReloadBagInventory(InventoryBase parentinv, ItemSlot[] bagSlots)
        {
            this.bagSlots = bagSlots ?? new ItemSlot[0];
            bagContents.Clear();

            for (int bagIndex = 0; bagIndex < this.bagSlots.Length; bagIndex++)
            {
                ItemStack bagstack = this.bagSlots[bagIndex]?.Itemstack;
                JsonObject bagAttr = bagstack?.ItemAttributes?["backpack"];
                if (bagAttr == null || !bagAttr.Exists) continue;

                int quantitySlots = bagAttr["quantitySlots"].AsInt(0);
                var flags = (EnumItemStorageFlags)bagAttr["storageFlags"].AsInt((int)EnumItemStorageFlags.General);
                ITreeAttribute stored = bagstack.Attributes?.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");

                for (int j = 0; j < quantitySlots; j++)
                {
                    var slot = new ItemSlotBagContent(parentinv, bagIndex, j, flags);
                    ItemStack content = stored?.GetItemstack("slot-" + j);
                    if (content != null && Api?.World != null && !content.ResolveBlockOrItem(Api.World)) content = null;
                    slot.Itemstack = content;
                    bagContents.Add(slot);
                }
            }
        }

        /// <summary>Writes the slot's stack back into its bag's attributes.</summary>
        public void SaveSlotIntoBag(ItemSlotBagContent slot)
        {
            if (slot == null || slot.BagIndex < 0 || slot.BagIndex >= bagSlots.Length) return;
            ItemStack bagstack = bagSlots[slot.BagIndex]?.Itemstack;
            if (bagstack == null) return;
            if (bagstack.Attributes == null) bagstack.Attributes = new TreeAttribute();

            ITreeAttribute stored = bagstack.Attributes.GetOrAddTreeAttribute("backpack").GetOrAddTreeAttribute("slots");
            string key = "slot-" + slot.SlotIndex;
            if (slot.Itemstack == null) stored.RemoveAttribute(key);
            else stored.SetItemstack(key, slot.Itemstack.Clone());
        }

        public void SaveSlotsIntoBags()
        {
            foreach (ItemSlot slot in bagContents)
            {
                SaveSlotIntoBag(slot as ItemSlotBagContent);
            }
        }

        public IEnumerator<ItemSlot> GetEnumerator() => bagContents.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
