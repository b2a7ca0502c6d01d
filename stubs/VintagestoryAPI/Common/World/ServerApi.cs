// Stand-in for the game's API (Vintagestory.API.Server): the server API and its managers.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Server
{
    /// <summary>The server side's API; the stand-in game implements it.</summary>
    public interface ICoreServerAPI : ICoreAPI
    {
        IServerAPI Server { get; }
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        IWorldManagerAPI WorldManager { get; }
        IPermissionManager Permissions { get; }
        IGroupManager Groups { get; }
        IPlayerDataManager PlayerData { get; }
    }

    /// <summary>The running server.</summary>
    public interface IServerAPI
    {
        /// <summary>Stops the server.</summary>
        void ShutDown();
    }

    /// <summary>The server's world.</summary>
    public interface IServerWorldAccessor : IWorldAccessor
    {
        /// <summary>Removes the entity from the world (and from every client).</summary>
        void DespawnEntity(Entity entity, EntityDespawnData reason);
    }

    /// <summary>A player as the server sees it.</summary>
    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        string LanguageCode { get; }
        /// <summary>Sends a chat line to the player.</summary>
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        /// <summary>Shows an error on the player's screen.</summary>
        void SendIngameError(string code, string message = null, params object[] langparams);
        /// <summary>Sends the player's data (inventories, game mode) to the clients again.</summary>
        void BroadcastPlayerData(bool sendInventory = false);
    }

    /// <summary>Chunks and the save game.</summary>
    public interface IWorldManagerAPI
    {
        /// <summary>Loaded chunks by chunk index.</summary>
        Dictionary<long, IServerChunk> AllLoadedChunks { get; }
        ISaveGame SaveGame { get; }
    }

    /// <summary>A loaded chunk on the server.</summary>
    public interface IServerChunk : IWorldChunk
    {
    }

    /// <summary>Mod data stored with the world.</summary>
    public interface ISaveGame
    {
        byte[] GetData(string name);
        void StoreData(string name, byte[] value);
    }

    public interface IPermissionManager
    {
        void RegisterPrivilege(string code, string shortdescription, bool adminAutoGrant = true);
    }

    /// <summary>A player group.</summary>
    public class PlayerGroup
    {
        public int Uid;
        public string Name;
    }

    public interface IGroupManager
    {
        PlayerGroup GetPlayerGroupByName(string name);
    }

    /// <summary>Stored data of a player who ever joined.</summary>
    public interface IServerPlayerData
    {
        string PlayerUID { get; }
        string LastKnownPlayername { get; }
    }

    public interface IPlayerDataManager
    {
        /// <summary>Everyone who ever joined, by uid.</summary>
        Dictionary<string, IServerPlayerData> PlayerDataByUid { get; }
        IServerPlayerData GetPlayerDataByLastKnownName(string playername);
    }
}
