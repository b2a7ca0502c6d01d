// Stand-in for the game's API (Vintagestory.API.Common): item slots and the slot click logic.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Config;

namespace Vintagestory.API.Common
{
    /// <summary>One place for a stack in an inventory.</summary>
    public class ItemSlot
    {
        protected ItemStack itemstack;
        protected InventoryBase inventory;

        /// <summary>Icon name drawn in an empty slot.</summary>
        public string BackgroundIcon;
        public string HexBackgroundColor;

        public ItemSlot(InventoryBase inventory)
        {
            this.inventory = inventory;
        }

        public ItemStack Itemstack
        {
            get { return itemstack; }
            set { itemstack = value; }
        }

        public InventoryBase Inventory => inventory;

        public int StackSize => itemstack?.StackSize ?? 0;

        public virtual bool Empty => itemstack == null;

        public virtual int MaxSlotStackSize => 999999;

        public virtual EnumItemStorageFlags StorageType { get; set; } =
            EnumItemStorageFlags.General | EnumItemStorageFlags.Agriculture | EnumItemStorageFlags.Alchemy
            | EnumItemStorageFlags.Jewellery | EnumItemStorageFlags.Metallurgy | EnumItemStorageFlags.Outfit;

        public virtual bool DrawUnavailable { get; set; }

        /// <summary>How many of the stack still fit (slot size and the item's stack size). Every merge asks it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int GetRemainingSlotSpace(ItemStack forItemstack)
        {
            int max = MaxSlotStackSize;
            var coll = forItemstack?.Collectible;
            if (coll != null) max = Math.Min(max, Math.Max(1, coll.MaxStackSize));
            return Math.Max(0, max - StackSize);
        }

        /// <summary>The item's storage flags fit this slot, and the inventory allows it.</summary>
        public virtual bool CanHold(ItemSlot sourceSlot)
        {
            if (inventory != null && inventory.PutLocked) return false;
            var stack = sourceSlot?.Itemstack;
            if (stack?.Collectible == null) return false;
            if ((stack.Collectible.StorageFlags & StorageType) == 0) return false;
            return inventory == null || inventory.CanContain(this, sourceSlot);
        }

        public virtual bool CanTake()
        {
            if (inventory != null && inventory.TakeLocked) return false;
            return itemstack != null;
        }

        /// <summary>Something of the source's stack may be put or merged into this slot.</summary>
        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        {
            if (inventory != null && inventory.PutLocked) return false;
            var stack = sourceSlot?.Itemstack;
            if (stack?.Collectible == null) return false;
            if ((stack.Collectible.StorageFlags & StorageType) == 0) return false;
            if (inventory != null && !inventory.CanContain(this, sourceSlot)) return false;
            if (itemstack != null && !itemstack.Equals(inventory?.Api?.World, stack, GlobalConstants.IgnoredStackAttributes)) return false;
            return GetRemainingSlotSpace(stack) > 0;
        }

        /// <summary>Takes up to quantity off the stack; the slot is emptied when nothing is left.</summary>
        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) return TakeOutWhole();
            ItemStack split = itemstack.GetEmptyClone();
            split.StackSize = quantity;
            itemstack.StackSize -= quantity;
            if (itemstack.StackSize <= 0) itemstack = null;
            return split;
        }

        public virtual ItemStack TakeOutWhole()
        {
            if (itemstack == null) return null;
            ItemStack stack = itemstack.Clone();
            itemstack.StackSize = 0;
            itemstack = null;
            return stack;
        }

        /// <summary>Moves up to quantity into the sink slot; returns how many moved.</summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            var op = new ItemStackMoveOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.DirectMerge, quantity);
            TryPutInto(sinkSlot, ref op);
            return op.MovedQuantity;
        }

        /// <summary>Puts or merges op.RequestedQuantity of this slot's stack into the sink slot.</summary>
        public virtual void TryPutInto(ItemSlot sinkSlot, ref ItemStackMoveOperation op)
        {
            if (sinkSlot == null || sinkSlot == this || itemstack == null) return;
            if (!CanTake() || !sinkSlot.CanTakeFrom(this, op.CurrentPriority)) return;

            int want = Math.Min(op.RequestedQuantity, itemstack.StackSize);
            int q = Math.Min(sinkSlot.GetRemainingSlotSpace(itemstack), want);
            if (q > 0)
            {
                if (sinkSlot.itemstack == null)
                {
                    sinkSlot.itemstack = TakeOut(q);
                }
                else
                {
                    sinkSlot.itemstack.StackSize += q;
                    itemstack.StackSize -= q;
                    if (itemstack.StackSize <= 0) itemstack = null;
                }
                op.MovedQuantity += q;
            }
            op.NotMovableQuantity += want - Math.Max(0, q);
            if (q <= 0) return;

            sinkSlot.OnItemSlotModified(sinkSlot.itemstack);
            OnItemSlotModified(sinkSlot.itemstack);
        }

        /// <summary>Swaps the two stacks if each slot may hold and give up what it gets. Every swap goes through here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryFlipWith(ItemSlot itemSlot)
        {
            if (itemSlot == null || itemSlot == this) return false;
            if (itemSlot.StackSize > MaxSlotStackSize || StackSize > itemSlot.MaxSlotStackSize) return false;

            bool canHoldHis = itemSlot.Empty || CanHold(itemSlot);
            bool canIGive = Empty || CanTake();
            bool canHoldMine = Empty || itemSlot.CanHold(this);
            bool canHeGive = itemSlot.Empty || itemSlot.CanTake();
            if (!(canHoldHis && canIGive && canHoldMine && canHeGive)) return false;

            FlipWith(itemSlot);
            itemSlot.OnItemSlotModified(itemSlot.itemstack);
            OnItemSlotModified(itemstack);
            return true;
        }

        protected virtual void FlipWith(ItemSlot withSlot)
        {
            ItemStack mine = itemstack;
            itemstack = withSlot.itemstack;
            withSlot.itemstack = mine;
        }

        /// <summary>A click on this slot with the mouse slot as source: left takes, puts, merges or swaps all; right one or half.</summary>
        public virtual void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (sourceSlot == null || (Empty && sourceSlot.Empty)) return;
            switch (op.MouseButton)
            {
                case EnumMouseButton.Left:
                    ActivateSlotLeftClick(sourceSlot, ref op);
                    return;
                case EnumMouseButton.Middle:
                    ActivateSlotMiddleClick(sourceSlot, ref op);
                    return;
                case EnumMouseButton.Right:
                    ActivateSlotRightClick(sourceSlot, ref op);
                    return;
            }
        }

        protected virtual void ActivateSlotLeftClick(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (Empty)
            {
                // Put the whole source stack here (as much as fits).
                if (!CanHold(sourceSlot)) return;
                op.RequestedQuantity = sourceSlot.StackSize;
                sourceSlot.TryPutInto(this, ref op);
                return;
            }

            if (sourceSlot.Empty)
            {
                // Take the whole stack.
                op.RequestedQuantity = StackSize;
                TryPutInto(sourceSlot, ref op);
                return;
            }

            if (itemstack.Equals(op.World, sourceSlot.Itemstack, GlobalConstants.IgnoredStackAttributes))
            {
                // Same thing: merge the source into this slot.
                op.RequestedQuantity = sourceSlot.StackSize;
                sourceSlot.TryPutInto(this, ref op);
                return;
            }

            if (TryFlipWith(sourceSlot)) op.MovedQuantity = StackSize;
        }

        protected virtual void ActivateSlotRightClick(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (Empty)
            {
                // Put one.
                if (!CanHold(sourceSlot)) return;
                op.RequestedQuantity = 1;
                sourceSlot.TryPutInto(this, ref op);
                return;
            }

            if (sourceSlot.Empty)
            {
                // Take half (rounded up).
                op.RequestedQuantity = (StackSize + 1) / 2;
                TryPutInto(sourceSlot, ref op);
                return;
            }

            if (itemstack.Equals(op.World, sourceSlot.Itemstack, GlobalConstants.IgnoredStackAttributes))
            {
                op.RequestedQuantity = 1;
                sourceSlot.TryPutInto(this, ref op);
                return;
            }

            if (TryFlipWith(sourceSlot)) op.MovedQuantity = StackSize;
        }

        /// <summary>Creative pick: a full copy of this stack into an empty source slot.</summary>
        protected virtual void ActivateSlotMiddleClick(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (Empty || !sourceSlot.Empty) return;
            if (op.ActingPlayer?.WorldData?.CurrentGameMode != EnumGameMode.Creative) return;
            sourceSlot.itemstack = itemstack.Clone();
            sourceSlot.itemstack.StackSize = Math.Max(1, itemstack.Collectible?.MaxStackSize ?? 1);
            op.MovedQuantity = sourceSlot.itemstack.StackSize;
            sourceSlot.OnItemSlotModified(sourceSlot.itemstack);
        }

        /// <summary>Tells the inventory that this slot changed (sync, save, SlotModified).</summary>
        public virtual void MarkDirty()
        {
            inventory?.DidModifyItemSlot(this);
        }

        public virtual void OnItemSlotModified(ItemStack sinkStack)
        {
            inventory?.DidModifyItemSlot(this, sinkStack);
        }

        public virtual string GetStackName() => itemstack?.GetName();

        public override string ToString()
        {
            return (inventory?.InventoryID ?? "-") + " slot " + (inventory?.GetSlotId(this) ?? -1) + ": " + (itemstack?.ToString() ?? "empty");
        }
    }

    /// <summary>An ordinary slot of a survival inventory.</summary>
    public class ItemSlotSurvival : ItemSlot
    {
        public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { }
    }

    /// <summary>A slot of a bag worn in the backpack inventory; takes what the bag's flags allow.</summary>
    public class ItemSlotBagContent : ItemSlotSurvival
    {
        public int BagIndex;
        public int SlotIndex;

        public ItemSlotBagContent(InventoryBase inventory, int bagIndex, int slotIndex, EnumItemStorageFlags storageType) : base(inventory)
        {
            BagIndex = bagIndex;
            SlotIndex = slotIndex;
            StorageType = storageType;
        }
    }

    /// <summary>A slot that holds a bag (backpack) itself.</summary>
    public class ItemSlotBackpack : ItemSlot
    {
        public ItemSlotBackpack(InventoryBase inventory) : base(inventory)
        {
            StorageType = EnumItemStorageFlags.Backpack;
        }
    }

    /// <summary>A slot outside any inventory, e.g. to hand a stack to a method that wants a slot.</summary>
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) : base(null)
        {
            itemstack = stack;
        }

        public DummySlot(ItemStack stack, InventoryBase inv) : base(inv)
        {
            itemstack = stack;
        }
    }
}
