// Stand-in for the game's API (Vintagestory.API.Common): block entities and their behaviors.
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();
        public List<long> TickHandlers = new List<long>();

        // Set once the block entity is removed or unloaded: its pending callbacks no longer run.
        bool gone;

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            gone = false;
            foreach (BlockEntityBehavior bh in Behaviors) bh.Initialize(api, bh.properties);
        }

        public T GetBehavior<T>() where T : class
        {
            foreach (BlockEntityBehavior bh in Behaviors) if (bh is T t) return t;
            return null;
        }

        // ---- Ticks and callbacks through the side's event API ----

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id);
            return id;
        }

        public virtual void UnregisterGameTickListener(long listenerId)
        {
            Api.Event.UnregisterGameTickListener(listenerId);
            TickHandlers.Remove(listenerId);
        }

        /// <summary>
        /// Unlike the game, which keeps delayed-callback ids and unregisters them on removal or
        /// unload, this stub stores no ids. After removal or unload the callback still fires, but
        /// the gone flag stops it from running the action.
        /// </summary>
        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
        {
            return Api.Event.RegisterCallback(dt => { if (!gone) onDelayedCallbackTick(dt); }, millisecondInterval);
        }

        void StopTicking()
        {
            gone = true;
            if (Api == null) return;
            foreach (long id in TickHandlers) Api.Event.UnregisterGameTickListener(id);
            TickHandlers.Clear();
        }

        // ---- Sync: the game sends ToTreeAttributes to the clients, which read it in FromTreeAttributes ----

        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            if (Api?.World == null || Pos == null) return;
            Api.World.BlockAccessor.MarkBlockEntityDirty(Pos);
            if (redrawOnClient) Api.World.BlockAccessor.MarkBlockDirty(Pos, skipPlayer);
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            if (Block?.Code != null) tree.SetString("blockCode", Block.Code.ToShortString());
            foreach (BlockEntityBehavior bh in Behaviors) bh.ToTreeAttributes(tree);
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            if (tree.HasAttribute("posx"))
            {
                var p = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));
                if (Pos == null || !Pos.Equals(p)) Pos = p;
            }
            foreach (BlockEntityBehavior bh in Behaviors) bh.FromTreeAttributes(tree, worldAccessForResolve);
        }

        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            foreach (BlockEntityBehavior bh in Behaviors) bh.OnReceivedClientPacket(fromPlayer, packetid, data);
        }

        public virtual void OnReceivedServerPacket(int packetid, byte[] data)
        {
            foreach (BlockEntityBehavior bh in Behaviors) bh.OnReceivedServerPacket(packetid, data);
        }

        // ---- Life cycle ----

        public virtual void OnBlockPlaced(ItemStack byItemStack = null)
        {
            foreach (BlockEntityBehavior bh in Behaviors) bh.OnBlockPlaced(byItemStack);
        }

        public virtual void OnBlockBroken(IPlayer byPlayer = null)
        {
            foreach (BlockEntityBehavior bh in Behaviors) bh.OnBlockBroken(byPlayer);
        }

        public virtual void OnBlockRemoved()
        {
            StopTicking();
            foreach (BlockEntityBehavior bh in Behaviors) bh.OnBlockRemoved();
        }

        public virtual void OnBlockUnloaded()
        {
            StopTicking();
            foreach (BlockEntityBehavior bh in Behaviors) bh.OnBlockUnloaded();
        }

        // The block was exchanged for another (e.g. a variant) while the block entity stays.
        public virtual void OnExchanged(Block block)
        {
            Block = block;
        }

        // ---- Client ----

        // True when the block's own mesh should not be drawn.
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            bool skip = false;
            foreach (BlockEntityBehavior bh in Behaviors) skip |= bh.OnTesselation(mesher, tessThreadTesselator);
            return skip;
        }

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (BlockEntityBehavior bh in Behaviors) bh.GetBlockInfo(forPlayer, dsc);
        }
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public JsonObject properties;
        public ICoreAPI Api;

        public BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;

        protected BlockEntityBehavior(BlockEntity blockentity)
        {
            Blockentity = blockentity;
        }

        public virtual void Initialize(ICoreAPI api, JsonObject properties)
        {
            Api = api;
            this.properties = properties;
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockUnloaded() { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) { return false; }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
    }
}
