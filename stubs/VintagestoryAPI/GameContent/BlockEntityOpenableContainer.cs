// Stand-in for the game's base content (Vintagestory.GameContent): containers a player opens, with the open/close packets and the open-dialog data.
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// A container block entity with a dialog. Client packet 1000 opens the inventory for the player,
    /// 1001 closes it, ids below 1000 are slot packets. Server packet 5000 (BlockEntityContainerOpen
    /// data) opens a dialog on the client, 1001 closes it.
    /// </summary>
    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        protected GuiDialogBlockEntity invDialog;
        /// <summary>Entity ids of the players that have the container open.</summary>
        public HashSet<long> LidOpenEntityId = new HashSet<long>();

        public virtual string DialogTitle => Block == null ? InventoryClassName : Block.GetPlacedBlockName(Api?.World, Pos);

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.OnInventoryClosed += OnInvClosed;
            Inventory.OnInventoryOpened += OnInvOpened;
        }

        protected virtual void OnInvOpened(IPlayer player)
        {
            if (player?.Entity != null) LidOpenEntityId.Add(player.Entity.EntityId);
        }

        protected virtual void OnInvClosed(IPlayer player)
        {
            if (player?.Entity != null) LidOpenEntityId.Remove(player.Entity.EntityId);
            if (invDialog?.IsOpened() == true) invDialog.TryClose();
            invDialog = null;
        }

        /// <summary>Opens the inventory dialog on the client; the server only says it was handled.</summary>
        public virtual bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            // This stub gives OnPlayerRightClick a body, which opens a four-column inventory
            // dialog on the client and returns true on both sides. In the game's content this base
            // method is abstract, and each container class supplies its own right-click handling.
            if (Api.Side == EnumAppSide.Client)
            {
                toggleInventoryDialogClient(byPlayer, () =>
                    new GuiDialogBlockEntityInventory(DialogTitle, Inventory, Pos, 4, Api as ICoreClientAPI));
            }
            return true;
        }

        /// <summary>Opens the dialog (and tells the server, packet 1000) or closes it when it is open.</summary>
        protected void toggleInventoryDialogClient(IPlayer byPlayer, Func<GuiDialogBlockEntity> onCreateDialog)
        {
            var capi = Api as ICoreClientAPI;
            if (capi == null) return;
            if (invDialog == null)
            {
                invDialog = onCreateDialog();
                var dlg = invDialog;
                dlg.OnClosed += () =>
                {
                    if (invDialog == dlg) invDialog = null;
                    capi.Network.SendBlockEntityPacket(Pos, 1001, null);
                    capi.Network.SendPacketClient(Inventory.Close(byPlayer));
                };
                dlg.TryOpen();
                capi.Network.SendPacketClient(Inventory.Open(byPlayer));
                capi.Network.SendBlockEntityPacket(Pos, 1000, null);
            }
            else
            {
                invDialog.TryClose();
            }
        }

        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            if (packetid < 1000)
            {
                Inventory.InvNetworkUtil?.HandleClientPacket(player, packetid, data);
                MarkDirty(false);
                return;
            }
            if (packetid == 1001)
            {
                player.InventoryManager?.CloseInventory(Inventory);
            }
            if (packetid == 1000)
            {
                player.InventoryManager?.OpenInventory(Inventory);
            }
            base.OnReceivedClientPacket(player, packetid, data);
        }

        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            var capi = Api as ICoreClientAPI;
            if (packetid == 5000 && capi != null)
            {
                if (invDialog != null)
                {
                    if (invDialog.IsOpened()) invDialog.TryClose();
                    invDialog = null;
                    return;
                }
                BlockEntityContainerOpen open = BlockEntityContainerOpen.FromBytes(data);
                if (open.Tree != null) Inventory.FromTreeAttributes(open.Tree);
                Inventory.ResolveBlocksOrItems();
                invDialog = new GuiDialogBlockEntityInventory(open.DialogTitle, Inventory, Pos, open.Columns, capi);
                var dlg = invDialog;
                dlg.OnClosed += () =>
                {
                    if (invDialog == dlg) invDialog = null;
                    capi.Network.SendBlockEntityPacket(Pos, 1001, null);
                    capi.Network.SendPacketClient(Inventory.Close(capi.World.Player));
                };
                dlg.TryOpen();
                capi.World.Player.InventoryManager.OpenInventory(Inventory);
            }
            if (packetid == 1001 && capi != null)
            {
                capi.World.Player?.InventoryManager?.CloseInventory(Inventory);
                invDialog?.TryClose();
                invDialog = null;
            }
            base.OnReceivedServerPacket(packetid, data);
        }

        public override void OnBlockRemoved()
        {
            if (invDialog?.IsOpened() == true) invDialog.TryClose();
            invDialog?.Dispose();
            invDialog = null;
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            if (invDialog?.IsOpened() == true) invDialog.TryClose();
            invDialog?.Dispose();
            invDialog = null;
            base.OnBlockUnloaded();
        }
    }

    /// <summary>The data of server packet 5000: which dialog to open, its title, columns and the inventory's contents.</summary>
    public class BlockEntityContainerOpen
    {
        public string DialogName;
        public string DialogTitle;
        public byte Columns;
        public TreeAttribute Tree;

        public static byte[] ToBytes(string dialogClassName, string dialogTitle, byte columns, InventoryBase inventory)
        {
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            writer.Write(dialogClassName ?? "");
            writer.Write(dialogTitle ?? "");
            writer.Write(columns);
            var tree = new TreeAttribute();
            inventory?.ToTreeAttributes(tree);
            tree.ToBytes(writer);
            writer.Flush();
            return ms.ToArray();
        }

        public static BlockEntityContainerOpen FromBytes(byte[] data)
        {
            var open = new BlockEntityContainerOpen();
            using var ms = new MemoryStream(data ?? new byte[0]);
            using var reader = new BinaryReader(ms);
            open.DialogName = reader.ReadString();
            open.DialogTitle = reader.ReadString();
            open.Columns = reader.ReadByte();
            open.Tree = new TreeAttribute();
            open.Tree.FromBytes(reader);
            return open;
        }
    }
}
