// The author's core shared by the mods: its mod system, tick wrapper, journal hook and logging.
using System;
using LHCore.Ui;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHCore;

/// <summary>
/// The core's own mod system: registers the notice channel on both sides and hands the client API
/// to the UI sounds.
/// </summary>
public class LHCoreSystem : ModSystem
{
    public const string NoticeChannel = "lhnotice";

    /// <summary>Logger of the last started side, used by Log.</summary>
    internal static ILogger Logger;

    public override double ExecuteOrder() => 0.01;

    public override void Start(ICoreAPI api)
    {
        Logger = api.Logger;
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        LHNotice.Server = api.Network.RegisterChannel(NoticeChannel).RegisterMessageType<LhNoticePacket>();
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        Sfx.Capi = api;
        api.Network.RegisterChannel(NoticeChannel).RegisterMessageType<LhNoticePacket>()
            .SetMessageHandler<LhNoticePacket>(p => LHNotice.Receive(api, p));
    }
}

/// <summary>A notice sent from the server: either a lang key with its arguments or a ready text.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class LhNoticePacket
{
    public string Code;
    public string Key;
    /// <summary>The arguments as JSON, so numbers stay numbers for the client's formatting.</summary>
    public string ArgsJson;
    public string Text;
    public float Seconds;
}

/// <summary>Wraps tick handlers so that one failing handler is logged under its name instead of breaking the tick loop.</summary>
public static class LHTicks
{
    public static Action<float> W(string name, Action<float> handler)
    {
        return dt =>
        {
            try { handler(dt); }
            catch (Exception e) { Log.Error("tick " + name + " failed: " + e); }
        };
    }
}

/// <summary>Hooks other modules of the core may set; null means nobody listens.</summary>
public static class LHBridge
{
    /// <summary>Trade facts: player, kind, other player's uid, item code, quantity, sum, position, note.</summary>
    public static Action<IPlayer, string, string, string, int, long, BlockPos, string> Journal;
}

/// <summary>State of a player entity kept by other modules of the core (restraints, knock-outs).</summary>
public static class LHKeys
{
    /// <summary>True while the entity is tied up; no restraint module is part of this mod, so nobody is.</summary>
    public static bool IsBound(Entity entity) => false;

    /// <summary>True while the entity is knocked out; no knock-out module is part of this mod, so nobody is.</summary>
    public static bool IsKnockedOut(Entity entity) => false;
}

/// <summary>The core's log, written to the last started side's logger (or stderr before any start).</summary>
public static class Log
{
    public static void Error(string message)
    {
        if (LHCoreSystem.Logger != null) LHCoreSystem.Logger.Error("[lhcore] {0}", message);
        else Console.Error.WriteLine("[lhcore] " + message);
    }
}
