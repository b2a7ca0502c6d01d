// Stand-in for the game's base content (Vintagestory.GameContent): block reinforcement and padlocks (kept by the server, sent to the clients).
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    /// <summary>The reinforcement of one block: who owns it, its strength, and its lock.</summary>
    [ProtoContract]
    public class BlockReinforcement
    {
        [ProtoMember(1)] public int Strength;
        [ProtoMember(2)] public string PlayerUID;
        [ProtoMember(3)] public string LastPlayername;
        [ProtoMember(4)] public int GroupUid;
        [ProtoMember(5)] public string LastGroupname;
        [ProtoMember(6)] public bool Locked;
        [ProtoMember(7)] public string LockedByItemCode;
    }

    [ProtoContract]
    public class BlockReinforcementEntry
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public int Dim;
        [ProtoMember(5)] public BlockReinforcement Reinforcement;
    }

    /// <summary>All reinforcements of the world (server to client, and in the save).</summary>
    [ProtoContract]
    public class BlockReinforcementPacket
    {
        [ProtoMember(1)] public List<BlockReinforcementEntry> Entries = new List<BlockReinforcementEntry>();
    }

    /// <summary>
    /// Keeps block reinforcements by position. The server changes them and sends the whole list to
    /// the clients after each change and on join; it is saved with the world.
    /// </summary>
    public class ModSystemBlockReinforcement : ModSystem
    {
        const string ChannelName = "blockreinforcement";
        const string SaveKey = "blockreinforcements";

        ICoreAPI api;
        ICoreServerAPI sapi;
        IServerNetworkChannel serverChannel;
        readonly Dictionary<BlockPos, BlockReinforcement> reinforcements = new Dictionary<BlockPos, BlockReinforcement>();

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            api.Network.RegisterChannel(ChannelName).RegisterMessageType<BlockReinforcementPacket>();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            serverChannel = api.Network.GetChannel(ChannelName);
            api.Event.SaveGameLoaded += () => FromPacket(Deserialize(api.WorldManager.SaveGame.GetData(SaveKey)));
            api.Event.GameWorldSave += () => api.WorldManager.SaveGame.StoreData(SaveKey, Serialize(ToPacket()));
            // sent once the player's client is there to receive it
            api.Event.PlayerNowPlaying += player => serverChannel.SendPacket(ToPacket(), player);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            ((IClientNetworkChannel)api.Network.GetChannel(ChannelName)).SetMessageHandler<BlockReinforcementPacket>(FromPacket);
        }

        public BlockReinforcement GetReinforcment(BlockPos pos)
        {
            return pos != null && reinforcements.TryGetValue(pos, out var r) ? r : null;
        }

        public bool IsReinforced(BlockPos pos) => GetReinforcment(pos)?.Strength > 0;

        /// <summary>Locked and neither owned by the player nor shared with one of the player's groups.</summary>
        public bool IsLockedForInteract(BlockPos pos, IPlayer forPlayer)
        {
            BlockReinforcement r = GetReinforcment(pos);
            if (r == null || !r.Locked) return false;
            if (forPlayer == null) return true;
            if (r.PlayerUID != null && r.PlayerUID == forPlayer.PlayerUID) return false;
            if (r.GroupUid != 0 && forPlayer.GetGroup(r.GroupUid) != null) return false;
            return true;
        }

        /// <summary>Adds strength to a block for the player (new reinforcements belong to the player).</summary>
        public bool StrengthenBlock(BlockPos pos, IPlayer byPlayer, int strength, int forGroupUid = 0)
        {
            if (api.Side != EnumAppSide.Server || pos == null) return false;
            BlockReinforcement r = GetReinforcment(pos);
            if (r == null)
            {
                r = new BlockReinforcement { PlayerUID = byPlayer?.PlayerUID, LastPlayername = byPlayer?.PlayerName, GroupUid = forGroupUid };
                reinforcements[pos.Copy()] = r;
            }
            else if (r.PlayerUID != byPlayer?.PlayerUID && (r.GroupUid == 0 || byPlayer?.GetGroup(r.GroupUid) == null))
            {
                return false;
            }
            r.Strength += strength;
            Changed();
            return true;
        }

        /// <summary>Locks a reinforced block owned by the player.</summary>
        public bool TryLock(BlockPos pos, IPlayer byPlayer, string itemCode)
        {
            BlockReinforcement r = GetReinforcment(pos);
            if (r == null || r.Locked) return false;
            if (r.PlayerUID != byPlayer?.PlayerUID && (r.GroupUid == 0 || byPlayer?.GetGroup(r.GroupUid) == null)) return false;
            r.Locked = true;
            r.LockedByItemCode = itemCode;
            Changed();
            return true;
        }

        /// <summary>Takes strength away; at zero the reinforcement (and its lock) is gone.</summary>
        public void ConsumeStrength(BlockPos pos, int byAmount)
        {
            BlockReinforcement r = GetReinforcment(pos);
            if (r == null) return;
            r.Strength -= byAmount;
            if (r.Strength <= 0) reinforcements.Remove(pos);
            Changed();
        }

        public void ClearReinforcement(BlockPos pos)
        {
            if (pos != null && reinforcements.Remove(pos)) Changed();
        }

        void Changed()
        {
            if (sapi == null) return;
            var players = new List<IServerPlayer>();
            foreach (IPlayer p in sapi.World.AllOnlinePlayers) if (p is IServerPlayer sp) players.Add(sp);
            if (players.Count > 0) serverChannel.SendPacket(ToPacket(), players.ToArray());
        }

        BlockReinforcementPacket ToPacket()
        {
            var packet = new BlockReinforcementPacket();
            foreach (var kv in reinforcements)
                packet.Entries.Add(new BlockReinforcementEntry { X = kv.Key.X, Y = kv.Key.Y, Z = kv.Key.Z, Dim = kv.Key.dimension, Reinforcement = kv.Value });
            return packet;
        }

        void FromPacket(BlockReinforcementPacket packet)
        {
            reinforcements.Clear();
            if (packet?.Entries == null) return;
            foreach (var e in packet.Entries)
                if (e.Reinforcement != null) reinforcements[new BlockPos(e.X, e.Y, e.Z, e.Dim)] = e.Reinforcement;
        }

        static byte[] Serialize(BlockReinforcementPacket packet)
        {
            using var ms = new System.IO.MemoryStream();
            Serializer.Serialize(ms, packet);
            return ms.ToArray();
        }

        static BlockReinforcementPacket Deserialize(byte[] data)
        {
            if (data == null) return null;
            using var ms = new System.IO.MemoryStream(data);
            return Serializer.Deserialize<BlockReinforcementPacket>(ms);
        }
    }

    /// <summary>A padlock item (locking is done by whoever reads the held padlock).</summary>
    public class ItemPadlock : Item
    {
    }

    /// <summary>
    /// The plumb and square: a left click on a block reinforces it for the player (server side),
    /// by the item's "strength" attribute (default 10).
    /// </summary>
    public class ItemPlumbAndSquare : Item
    {
        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
            if (blockSel == null) return;
            handling = EnumHandHandling.PreventDefault;
            if (byEntity.World.Side != EnumAppSide.Server) return;
            IPlayer player = (byEntity as EntityPlayer)?.Player;
            var bre = byEntity.World.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
            if (bre != null && bre.StrengthenBlock(blockSel.Position, player, Attributes?["strength"]?.AsInt(10) ?? 10))
                byEntity.World.PlaySoundAt(new AssetLocation("game", "sounds/tool/reinforce"), blockSel.Position.X + 0.5, blockSel.Position.Y + 0.5, blockSel.Position.Z + 0.5, null);
            else (player as IServerPlayer)?.SendIngameError("cantreinforce");
        }
    }
}
