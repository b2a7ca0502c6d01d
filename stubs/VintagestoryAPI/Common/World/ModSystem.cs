// Stand-in for the game's API (Vintagestory.API.Common): mod systems and mods.
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>A mod's entry point; the game calls the start methods in order.</summary>
    public abstract class ModSystem
    {
        /// <summary>The mod that holds this system; set by the loader.</summary>
        public Mod Mod { get; set; }

        public virtual bool ShouldLoad(EnumAppSide forSide) => true;

        public virtual double ExecuteOrder() => 0.1;

        public virtual void StartPre(ICoreAPI api) { }

        public virtual void Start(ICoreAPI api) { }

        public virtual void AssetsLoaded(ICoreAPI api) { }

        public virtual void AssetsFinalize(ICoreAPI api) { }

        public virtual void StartServerSide(ICoreServerAPI api) { }

        public virtual void StartClientSide(ICoreClientAPI api) { }

        public virtual void Dispose() { }
    }

    /// <summary>modinfo.json contents that code reads.</summary>
    public class ModInfo
    {
        public string ModID;
        public string Name;
        public string Version;
        public EnumAppSide Side = EnumAppSide.Universal;
    }

    /// <summary>A loaded mod.</summary>
    public class Mod
    {
        public ModInfo Info { get; set; }
        public ILogger Logger { get; set; }
        public Assembly Assembly { get; set; }
    }

    /// <summary>Access to loaded mods and their systems.</summary>
    public interface IModLoader
    {
        IEnumerable<ModSystem> Systems { get; }
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }
}
