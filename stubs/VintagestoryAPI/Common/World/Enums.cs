// Stand-in for the game's API (Vintagestory.API.Common / .Server): world, player and chat enums.
namespace Vintagestory.API.Common
{
    /// <summary>Which side code runs on.</summary>
    public enum EnumAppSide
    {
        Server = 1,
        Client = 2,
        Universal = 3
    }

    public enum EnumGameMode
    {
        Guest = 0,
        Survival = 1,
        Creative = 2,
        Spectator = 3
    }

    public enum EnumChatType
    {
        CommandSuccess,
        CommandError,
        OwnMessage,
        OthersMessage,
        Notification
    }

    [System.Flags]
    public enum EnumBlockAccessFlags
    {
        None = 0,
        BuildOrBreak = 1,
        Use = 2
    }

    public enum EnumWorldAccessResponse
    {
        Granted,
        InSpectatorMode,
        NoPrivilege,
        LandClaimed
    }

    public enum EnumClientState
    {
        Offline = 0,
        Connecting = 1,
        Playing = 3
    }

    public enum EnumCommandStatus
    {
        NoSuchCommand,
        Success,
        Error
    }

    /// <summary>
    /// Only two results in this stub; the game's EnumParseResult also has Deferred and
    /// DependsOnSubsequent, which these stub parsers never return.
    /// </summary>
    public enum EnumParseResult
    {
        Good,
        Bad
    }
}

namespace Vintagestory.API.Server
{
    /// <summary>Phases of a server start, in order.</summary>
    public enum EnumServerRunPhase
    {
        Start = 0,
        LoadGame = 6,
        WorldReady = 7,
        RunGame = 8,
        Shutdown = 9,
        Exit = 10
    }
}
