// Stand-in for the game's API (Vintagestory.API.Common / .Server): event APIs.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    /// <summary>Events and timers both sides have; the stand-in game implements it.</summary>
    public interface IEventAPI
    {
        /// <summary>Calls the handler every interval (ms) after an extra first delay; returns its id.</summary>
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        /// <summary>Calls the handler once after the delay (ms); returns its id.</summary>
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        /// <summary>Runs the action on the main thread soon.</summary>
        void EnqueueMainThreadTask(Action action, string code);
    }
}

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public delegate void PlayerDeathDelegate(IServerPlayer byPlayer, DamageSource damageSource);

    /// <summary>Server events; the stand-in game raises them.</summary>
    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event PlayerDeathDelegate PlayerDeath;
        event Action GameWorldSave;
        event Action SaveGameLoaded;
        /// <summary>Runs the action when the server reaches the phase (at once if past it).</summary>
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
    }
}
