// Stand-in for the game's API (Vintagestory.API.Client): the particle manager handed to async particle ticks.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    /// <summary>Spawns particles off the main thread.</summary>
    public interface IAsyncParticleManager
    {
        /// <summary>Block access usable from the particle thread.</summary>
        IBlockAccessor BlockAccess { get; }
        /// <summary>Spawns the particles described; returns how many were spawned.</summary>
        int Spawn(IParticlePropertiesProvider particleProperties);
    }
}
