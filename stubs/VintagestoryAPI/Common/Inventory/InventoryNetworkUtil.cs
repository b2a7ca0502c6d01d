// Stand-in for the game's API (Vintagestory.API.Common): slot packets between client and server.
using System;
using System.Collections.Generic;
using System.IO;

namespace Vintagestory.API.Common
{
    /// <summary>An inventory packet: id (below 1000) and its bytes; sent e.g. as a block-entity packet.</summary>
    public class InventoryPacket
    {
        public int PacketId;
        public byte[] Data;
        /// <summary>The inventory the packet is for; the server finds it among the player's own and opened ones.</summary>
        public string InventoryId;
    }

    /// <summary>
    /// The client makes a packet for a slot click or swap; the server applies it to the same
    /// inventory with the sending player's mouse slot (ItemStackMoveOperation.ActingPlayer is set).
    /// </summary>
    public class InventoryNetworkUtil
    {
        public const int ActivateSlotPacketId = 7;
        public const int FlipSlotsPacketId = 8;

        public InventoryBase Inventory;
        public ICoreAPI Api;

        public InventoryNetworkUtil(InventoryBase inventory, ICoreAPI api)
        {
            Inventory = inventory;
            Api = api;
        }

        /// <summary>A click on slotId (button, keys, quantity as in op; the source is the mouse slot).</summary>
        public InventoryPacket GetActivateSlotPacket(int slotId, ItemStackMoveOperation op)
        {
            return Make(ActivateSlotPacketId, w =>
            {
                w.Write(slotId);
                w.Write((int)op.MouseButton);
                w.Write((int)op.Modifiers);
                w.Write((int)op.CurrentPriority);
                w.Write(op.RequestedQuantity);
                w.Write(op.WheelDir);
            });
        }

        /// <summary>A swap of targetSlotId with a slot of one of the player's own inventories (by class name, e.g. "hotbar").</summary>
        public InventoryPacket GetFlipSlotsPacket(IInventory sourceInventory, int sourceSlotId, int targetSlotId)
        {
            return Make(FlipSlotsPacketId, w =>
            {
                w.Write(sourceInventory.ClassName ?? "");
                w.Write(sourceSlotId);
                w.Write(targetSlotId);
            });
        }

        /// <summary>Applies a packet from the client; false if it is not an inventory packet or cannot apply.</summary>
        public virtual bool HandleClientPacket(IPlayer player, int packetId, byte[] data)
        {
            if (player == null || data == null) return false;
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
            {
                switch (packetId)
                {
                    case ActivateSlotPacketId:
                    {
                        int slotId = r.ReadInt32();
                        var button = (EnumMouseButton)r.ReadInt32();
                        var modifiers = (EnumModifierKey)r.ReadInt32();
                        var priority = (EnumMergePriority)r.ReadInt32();
                        int quantity = r.ReadInt32();
                        int wheel = r.ReadInt32();
                        if (slotId < 0 || slotId >= Inventory.Count) return false;

                        ItemSlot mouse = player.InventoryManager?.MouseItemSlot;
                        var op = new ItemStackMoveOperation(Api?.World, button, modifiers, priority, quantity)
                        {
                            WheelDir = wheel,
                            ActingPlayer = player,
                        };
                        Inventory.ActivateSlot(slotId, mouse, ref op);
                        return true;
                    }
                    case FlipSlotsPacketId:
                    {
                        string sourceInvClass = r.ReadString();
                        int sourceSlotId = r.ReadInt32();
                        int targetSlotId = r.ReadInt32();
                        IInventory sourceInv = player.InventoryManager?.GetOwnInventory(sourceInvClass);
                        ItemSlot source = sourceInv?[sourceSlotId];
                        ItemSlot target = Inventory[targetSlotId];
                        if (source == null || target == null) return false;
                        return target.TryFlipWith(source);
                    }
                }
            }
            return false;
        }

        private InventoryPacket Make(int id, Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms))
                {
                    write(w);
                }
                return new InventoryPacket { PacketId = id, Data = ms.ToArray(), InventoryId = Inventory?.InventoryID };
            }
        }
    }
}
