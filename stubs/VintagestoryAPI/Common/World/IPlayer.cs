// Stand-in for the game's API (Vintagestory.API.Common): players, their world data and groups.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    /// <summary>A player on either side; the stand-in game implements it.</summary>
    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
        PlayerGroupMembership[] Groups { get; }
        BlockSelection CurrentBlockSelection { get; }
        EntitySelection CurrentEntitySelection { get; }
        PlayerGroupMembership GetGroup(int groupId);
        bool HasPrivilege(string privilegeCode);
    }

    /// <summary>A player's per-world state.</summary>
    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
        bool FreeMove { get; set; }
        /// <summary>How far the player can reach (blocks).</summary>
        float PickingRange { get; set; }
    }

    /// <summary>A player's membership in a group.</summary>
    public class PlayerGroupMembership
    {
        public int GroupUid;
        public string GroupName;
    }
}
