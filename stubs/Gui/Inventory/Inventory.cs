// Stand-in for the outside widget library (Gui.Widgets.Inventory): item icons, slots and the slot/inventory glue.
using System;
using System.Collections.Generic;
using Gui.Widgets.Framework;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Gui.Widgets.Inventory
{
    static class StackText
    {
        public static string Of(ItemStack stack)
            => stack == null ? "(empty)" : (stack.Collectible?.Code?.ToString() ?? "?") + " x" + stack.StackSize;
    }

    /// <summary>An item's icon (with its count when asked) inside a box; drawing is not rebuilt.</summary>
    public class ItemStackDisplay : Widget
    {
        public readonly ItemStack Stack;
        public readonly float? Width, Height;
        public readonly float RenderSize;
        public readonly bool ShowCount;

        public ItemStackDisplay(ItemStack stack, float? width = null, float? height = null, float renderSize = 48, bool showCount = false, Key key = null) : base(key)
        {
            Stack = stack; Width = width; Height = height; RenderSize = renderSize; ShowCount = showCount;
        }

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children) => new WidgetSize(Width ?? RenderSize, Height ?? RenderSize);
        public override string Describe() => "ItemStackDisplay " + StackText.Of(Stack);
    }

    /// <summary>
    /// Glue between slot widgets and inventories: watches inventories for changes and turns a slot
    /// click into what the game's slot click does (the move with the mouse slot on the client, the
    /// packet to the server).
    /// </summary>
    public class SlotController : IDisposable
    {
        readonly ICoreClientAPI capi;
        readonly List<IInventory> watched = new List<IInventory>();
        readonly List<Action<int>> handlers = new List<Action<int>>();

        /// <summary>Fired after a slot of a watched inventory changed.</summary>
        public event Action<IInventory, int> Changed;

        public SlotController(ICoreClientAPI capi) { this.capi = capi; }

        public IReadOnlyList<IInventory> Watched => watched;

        public void WatchInventory(IInventory inventory)
        {
            if (inventory == null || watched.Contains(inventory)) return;
            Action<int> h = id => Changed?.Invoke(inventory, id);
            watched.Add(inventory);
            handlers.Add(h);
            inventory.SlotModified += h;
        }

        /// <summary>Left click (with shift: move the stack away) on the slot with the player's mouse slot.</summary>
        public void Click(ItemSlot slot, bool shift = false, EnumMouseButton button = EnumMouseButton.Left)
        {
            var inv = slot?.Inventory;
            var player = capi.World.Player;
            if (inv == null || player == null) return;
            int slotId = inv.GetSlotId(slot);
            if (slotId < 0) return;
            var op = new ItemStackMoveOperation(capi.World, button, shift ? EnumModifierKey.SHIFT : 0, EnumMergePriority.AutoMerge, slot.StackSize);
            op.ActingPlayer = player;
            object packet = inv.ActivateSlot(slotId, player.InventoryManager.MouseItemSlot, ref op);
            if (packet != null) capi.Network.SendPacketClient(packet);
        }

        /// <summary>Stops watching: unsubscribes from every inventory.</summary>
        public void Dispose()
        {
            for (int i = 0; i < watched.Count; i++) watched[i].SlotModified -= handlers[i];
            watched.Clear();
            handlers.Clear();
        }
    }

    /// <summary>One inventory slot on screen; a click goes through the controller.</summary>
    public class ItemSlotView : Widget, ISlotTarget
    {
        public readonly SlotController Controller;
        public readonly float SlotSize;

        public ItemSlotView(ItemSlot slot, SlotController controller, float size = 48, Key key = null) : base(key)
        {
            Slot = slot; Controller = controller; SlotSize = size;
        }

        public ItemSlot Slot { get; }

        public void Click(bool shift) => Controller?.Click(Slot, shift);

        public override WidgetSize Measure(IReadOnlyList<WidgetSize> children) => new WidgetSize(SlotSize, SlotSize);
        public override string Describe() => "Slot " + StackText.Of(Slot?.Itemstack);
    }
}
