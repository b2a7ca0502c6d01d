// Stand-in for the game's API (Vintagestory.API.Common): inventories (interface and base class).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>A list of slots with an id ("class-instance").</summary>
    public interface IInventory : IReadOnlyCollection<ItemSlot>
    {
        string ClassName { get; }
        string InventoryID { get; }
        bool TakeLocked { get; set; }
        bool PutLocked { get; set; }
        bool Empty { get; }
        ItemSlot this[int slotId] { get; set; }

        event Action<int> SlotModified;
        event Action<int> SlotNotified;
        event Action<IPlayer> OnInventoryOpened;
        event Action<IPlayer> OnInventoryClosed;

        int GetSlotId(ItemSlot slot);
        object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op);
        void MarkSlotDirty(int slotId);
        object Open(IPlayer player);
        object Close(IPlayer player);
        bool HasOpened(IPlayer player);
        WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null);
        ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot);
        ItemSlot GetAutoPullFromSlot(BlockFacing atBlockFace);
        void DropAll(Vec3d pos, int maxStackSize = 0);
        void DiscardAll();
    }

    /// <summary>A slot with a weight, the answer of GetBestSuitedSlot.</summary>
    public class WeightedSlot
    {
        public ItemSlot slot;
        public float weight;
    }

    /// <summary>The base of every inventory: id, slots, open players, dirty slots, saving to a tree.</summary>
    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        /// <summary>The block the inventory belongs to, if any.</summary>
        public BlockPos Pos;

        protected string className;
        protected string instanceID;

        /// <summary>Uids of the players that have this inventory open.</summary>
        public HashSet<string> openedByPlayerGUIds = new HashSet<string>();

        /// <summary>The inventories each player object (one per side) has open, for shift-click moves.</summary>
        private static readonly ConditionalWeakTable<IPlayer, List<InventoryBase>> openedBy = new ConditionalWeakTable<IPlayer, List<InventoryBase>>();

        /// <summary>Slots changed since the stand-in game last synced them.</summary>
        public HashSet<int> dirtySlots = new HashSet<int>();

        /// <summary>Turns slot clicks into packets (client) and applies them (server).</summary>
        public virtual InventoryNetworkUtil InvNetworkUtil { get; set; }

        public event Action<int> SlotModified;
        public event Action<int> SlotNotified;
        public event Action<IPlayer> OnInventoryOpened;
        public event Action<IPlayer> OnInventoryClosed;

        /// <summary>Multipliers for perishing and other transitions of the stacks in here.</summary>
        public event Func<EnumTransitionType, ItemStack, float, float> OnAcquireTransitionSpeed;

        public InventoryBase(string className, string instanceID, ICoreAPI api)
        {
            this.className = className;
            this.instanceID = instanceID;
            Api = api;
            InvNetworkUtil = new InventoryNetworkUtil(this, api);
        }

        public InventoryBase(string inventoryID, ICoreAPI api)
        {
            SetId(inventoryID);
            Api = api;
            InvNetworkUtil = new InventoryNetworkUtil(this, api);
        }

        private void SetId(string inventoryID)
        {
            if (inventoryID == null) return;
            int dash = inventoryID.IndexOf('-');
            if (dash < 0)
            {
                className = inventoryID;
                instanceID = null;
            }
            else
            {
                className = inventoryID.Substring(0, dash);
                instanceID = inventoryID.Substring(dash + 1);
            }
        }

        public abstract int Count { get; }

        public abstract ItemSlot this[int slotId] { get; set; }

        public virtual string ClassName => className;

        public virtual string InventoryID => instanceID == null ? className : className + "-" + instanceID;

        public virtual bool TakeLocked { get; set; }

        public virtual bool PutLocked { get; set; }

        public virtual bool Empty
        {
            get
            {
                for (int i = 0; i < Count; i++)
                {
                    if (this[i] != null && !this[i].Empty) return false;
                }
                return true;
            }
        }

        /// <summary>Sets the id and the api once the owner knows them (block entities do it in Initialize).</summary>
        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            SetId(inventoryID);
            Api = api;
            if (InvNetworkUtil == null) InvNetworkUtil = new InventoryNetworkUtil(this, api);
            else InvNetworkUtil.Api = api;
            ResolveBlocksOrItems();
        }

        /// <summary>Links every stored stack to this world's block or item; stacks of unknown things are dropped.</summary>
        public virtual void ResolveBlocksOrItems()
        {
            if (Api?.World == null) return;
            for (int i = 0; i < Count; i++)
            {
                var slot = this[i];
                if (slot?.Itemstack == null) continue;
                if (!slot.Itemstack.ResolveBlockOrItem(Api.World)) slot.Itemstack = null;
            }
        }

        public virtual ItemSlot FirstNonEmptySlot
        {
            get
            {
                for (int i = 0; i < Count; i++)
                {
                    if (this[i] != null && !this[i].Empty) return this[i];
                }
                return null;
            }
        }

        public virtual int GetSlotId(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i] == slot) return i;
            }
            return -1;
        }

        /// <summary>
        /// A click on slot slotId with the given (mouse) slot as source; with shift the slot's stack
        /// goes over to the acting player's other inventories instead. Returns the packet for the server.
        /// </summary>
        public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (slotId < 0 || slotId >= Count) return null;
            var packet = InvNetworkUtil?.GetActivateSlotPacket(slotId, op);
            if (op.ShiftDown) TryTransferAway(this[slotId], ref op);
            else this[slotId].ActivateSlot(sourceSlot, ref op);
            return packet;
        }

        /// <summary>
        /// Shift-click: moves the slot's stack into the best suited slots of the target inventories
        /// (merges first). From a player's own inventory the targets are the other inventories he has
        /// open (else hotbar and backpack swap); from any other inventory, his hotbar and backpack.
        /// </summary>
        public virtual void TryTransferAway(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (sourceSlot?.Itemstack == null || !sourceSlot.CanTake()) return;
            var targets = TransferTargets(op.ActingPlayer);
            var skip = new List<ItemSlot>();
            while (sourceSlot.Itemstack != null)
            {
                WeightedSlot best = null;
                foreach (var inv in targets)
                {
                    var ws = inv.GetBestSuitedSlot(sourceSlot, op, skip);
                    if (ws?.slot != null && (best == null || ws.weight > best.weight)) best = ws;
                }
                if (best == null) break;

                var step = new ItemStackMoveOperation(op.World, op.MouseButton, op.Modifiers, op.CurrentPriority, sourceSlot.StackSize)
                {
                    ActingPlayer = op.ActingPlayer,
                };
                sourceSlot.TryPutInto(best.slot, ref step);
                op.MovedQuantity += step.MovedQuantity;
                if (step.MovedQuantity <= 0) skip.Add(best.slot);
            }
        }

        protected virtual List<IInventory> TransferTargets(IPlayer player)
        {
            var list = new List<IInventory>();
            var mgr = player?.InventoryManager;
            if (mgr == null) return list;

            bool own = this is InventoryBasePlayer || (instanceID != null && instanceID == player.PlayerUID);
            if (!own)
            {
                foreach (string cls in new[] { "hotbar", "backpack" })
                {
                    var inv = mgr.GetOwnInventory(cls);
                    if (inv != null && inv != this) list.Add(inv);
                }
                return list;
            }

            if (openedBy.TryGetValue(player, out var opened))
            {
                foreach (var inv in opened)
                {
                    if (inv != this && !(inv is InventoryBasePlayer) && inv.instanceID != player.PlayerUID && inv.HasOpened(player)) list.Add(inv);
                }
            }
            if (list.Count == 0)
            {
                var other = mgr.GetOwnInventory(ClassName == "hotbar" ? "backpack" : "hotbar");
                if (other != null && other != this) list.Add(other);
            }
            return list;
        }

        /// <summary>Whether the stack of sourceSlot may go into sinkSlot at all.</summary>
        public virtual bool CanContain(ItemSlot sinkSlot, ItemSlot sourceSlot) => true;

        /// <summary>Where a hopper or chute pushes into this inventory.</summary>
        public virtual ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot)
        {
            return GetBestSuitedSlot(fromSlot)?.slot;
        }

        /// <summary>Where a hopper or chute pulls from this inventory.</summary>
        public virtual ItemSlot GetAutoPullFromSlot(BlockFacing atBlockFace)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i] != null && !this[i].Empty && this[i].CanTake()) return this[i];
            }
            return null;
        }

        /// <summary>
        /// The slot that fits the source stack best: a stack of the same thing with room first, then an
        /// empty slot made for the item's special storage flags, then any empty slot that may hold it.
        /// </summary>
        public virtual WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null)
        {
            var best = new WeightedSlot();
            if (sourceSlot?.Itemstack == null || PutLocked) return best;

            for (int i = 0; i < Count; i++)
            {
                var slot = this[i];
                if (slot == null || slot == sourceSlot) continue;
                if (skipSlots != null && skipSlots.Contains(slot)) continue;

                float w;
                if (slot.Empty)
                {
                    if (!slot.CanHold(sourceSlot) || slot.GetRemainingSlotSpace(sourceSlot.Itemstack) <= 0) continue;
                    w = GetSuitability(sourceSlot, slot, false);
                }
                else
                {
                    if (!slot.CanTakeFrom(sourceSlot)) continue;
                    w = GetSuitability(sourceSlot, slot, true);
                }

                if (w > best.weight)
                {
                    best.slot = slot;
                    best.weight = w;
                }
            }
            return best;
        }

        /// <summary>Merging beats an empty slot; a slot whose special flags the item has beats a plain one.</summary>
        public virtual float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge)
        {
            var flags = sourceSlot.Itemstack?.Collectible?.StorageFlags ?? EnumItemStorageFlags.General;
            var special = targetSlot.StorageType & ~EnumItemStorageFlags.General;
            bool fitsSpecial = (special & flags) != 0 && (targetSlot.StorageType & EnumItemStorageFlags.General) == 0;
            float w = isMerge ? 3 : 1;
            if (fitsSpecial) w += 2;
            return w;
        }

        public virtual float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack)
        {
            float mul = 1f;
            if (OnAcquireTransitionSpeed != null)
            {
                foreach (Func<EnumTransitionType, ItemStack, float, float> handler in OnAcquireTransitionSpeed.GetInvocationList())
                {
                    mul *= handler(transType, stack, mul);
                }
            }
            return mul;
        }

        /// <summary>Called by a slot that changed: marks it dirty and tells the listeners.</summary>
        public virtual void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null)
        {
            int slotId = GetSlotId(slot);
            if (slotId < 0) return;
            MarkSlotDirty(slotId);
            OnItemSlotModified(slot);
            SlotModified?.Invoke(slotId);
        }

        /// <summary>Hook for subclasses; runs on every slot change before SlotModified fires.</summary>
        public virtual void OnItemSlotModified(ItemSlot slot)
        {
        }

        public virtual void MarkSlotDirty(int slotId)
        {
            if (slotId < 0) return;
            dirtySlots.Add(slotId);
        }

        /// <summary>Fires SlotNotified, e.g. for a slot the stand-in game updated from the server.</summary>
        public virtual void PerformNotifySlot(int slotId)
        {
            SlotNotified?.Invoke(slotId);
        }

        /// <summary>Tells the listeners that a slot was changed from outside (e.g. by an inventory sync).</summary>
        public virtual void NotifySlotModified(int slotId)
        {
            if (slotId < 0 || slotId >= Count) return;
            OnItemSlotModified(this[slotId]);
            SlotModified?.Invoke(slotId);
        }

        public virtual void DropSlots(Vec3d pos, params int[] slotsIds)
        {
            foreach (int id in slotsIds)
            {
                if (id < 0 || id >= Count) continue;
                var slot = this[id];
                if (slot?.Itemstack == null) continue;
                Api?.World?.SpawnItemEntity(slot.Itemstack, pos);
                slot.Itemstack = null;
                slot.MarkDirty();
            }
        }

        /// <summary>Drops every stack at pos (split to maxStackSize when above 0) and empties the slots.</summary>
        public virtual void DropAll(Vec3d pos, int maxStackSize = 0)
        {
            for (int i = 0; i < Count; i++)
            {
                var slot = this[i];
                if (slot?.Itemstack == null) continue;
                var stack = slot.Itemstack;
                if (maxStackSize > 0)
                {
                    while (stack.StackSize > 0)
                    {
                        var part = stack.Clone();
                        part.StackSize = Math.Min(maxStackSize, stack.StackSize);
                        stack.StackSize -= part.StackSize;
                        Api?.World?.SpawnItemEntity(part, pos);
                    }
                }
                else
                {
                    Api?.World?.SpawnItemEntity(stack, pos);
                }
                slot.Itemstack = null;
                slot.MarkDirty();
            }
        }

        public virtual void DiscardAll()
        {
            for (int i = 0; i < Count; i++)
            {
                var slot = this[i];
                if (slot?.Itemstack == null) continue;
                slot.Itemstack = null;
                slot.MarkDirty();
            }
        }

        public virtual void OnOwningEntityDeath(Vec3d pos)
        {
            DropAll(pos);
        }

        public virtual object Open(IPlayer player)
        {
            if (player == null) return null;
            openedByPlayerGUIds.Add(player.PlayerUID);
            var opened = openedBy.GetOrCreateValue(player);
            if (!opened.Contains(this)) opened.Add(this);
            OnInventoryOpened?.Invoke(player);
            return null;
        }

        public virtual object Close(IPlayer player)
        {
            if (player == null) return null;
            openedByPlayerGUIds.Remove(player.PlayerUID);
            if (openedBy.TryGetValue(player, out var opened)) opened.Remove(this);
            OnInventoryClosed?.Invoke(player);
            return null;
        }

        public virtual bool HasOpened(IPlayer player) => player != null && openedByPlayerGUIds.Contains(player.PlayerUID);

        public abstract void FromTreeAttributes(ITreeAttribute tree);

        public abstract void ToTreeAttributes(ITreeAttribute tree);

        /// <summary>Makes the slot of index i; subclasses give their own slot types.</summary>
        protected virtual ItemSlot NewSlot(int i) => new ItemSlotSurvival(this);

        /// <summary>
        /// Reads "qslots" and the "slots" subtree (stacks by slot index) into the slots, growing or
        /// shrinking the array to qslots. Slots whose stack changed are added to modifiedSlots.
        /// </summary>
        public virtual ItemSlot[] SlotsFromTreeAttributes(ITreeAttribute tree, ItemSlot[] slots = null, List<ItemSlot> modifiedSlots = null)
        {
            if (tree == null) return slots;
            int qslots = tree.GetInt("qslots", slots?.Length ?? 0);
            if (slots == null || slots.Length != qslots)
            {
                var resized = new ItemSlot[qslots];
                for (int i = 0; i < qslots; i++)
                {
                    resized[i] = slots != null && i < slots.Length ? slots[i] : NewSlot(i);
                }
                slots = resized;
            }

            ITreeAttribute slotsTree = tree.GetTreeAttribute("slots");
            for (int i = 0; i < slots.Length; i++)
            {
                ItemStack stack = slotsTree?.GetItemstack(i.ToString());
                if (stack != null && Api?.World != null) stack.ResolveBlockOrItem(Api.World);

                ItemStack old = slots[i].Itemstack;
                bool changed = (old == null) != (stack == null)
                    || (old != null && (old.StackSize != stack.StackSize || !old.Equals(Api?.World, stack)));
                slots[i].Itemstack = stack;
                if (changed) modifiedSlots?.Add(slots[i]);
            }
            return slots;
        }

        /// <summary>Writes "qslots" and the "slots" subtree (a copy of each stack by slot index).</summary>
        public void SlotsToTreeAttributes(ItemSlot[] slots, ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            var slotsTree = new TreeAttribute();
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i]?.Itemstack == null) continue;
                slotsTree.SetItemstack(i.ToString(), slots[i].Itemstack.Clone());
            }
            tree["slots"] = slotsTree;
        }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
