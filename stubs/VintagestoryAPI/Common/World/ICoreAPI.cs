// Stand-in for the game's API (Vintagestory.API.Common): the core API handed to mod systems.
using System;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    /// <summary>Makes a mountable (seat) from its saved tree, for reload.</summary>
    public delegate IMountableSeat GetMountableDelegate(IWorldAccessor world, TreeAttribute tree);

    /// <summary>One side's API; the stand-in game implements it.</summary>
    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        INetworkAPI Network { get; }
        IChatCommandApi ChatCommands { get; }
        IAssetManager Assets { get; }
        IModLoader ModLoader { get; }
        ILogger Logger { get; }
        /// <summary>Shared cache for objects built once per side (meshes, lists...).</summary>
        Dictionary<string, object> ObjectCache { get; }

        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterItemClass(string itemClassName, Type itemType);
        void RegisterEntity(string className, Type entity);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterEntityBehaviorClass(string className, Type entityBehavior);
        void RegisterMountable(string className, GetMountableDelegate mountableInstancer);

        /// <summary>A folder under the game's data folder, created when missing.</summary>
        string GetOrCreateDataPath(string foldername);
        /// <summary>Reads ModConfig/filename as JSON; null when the file is missing.</summary>
        T LoadModConfig<T>(string filename);
        /// <summary>Writes the object as JSON to ModConfig/filename.</summary>
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }
}
