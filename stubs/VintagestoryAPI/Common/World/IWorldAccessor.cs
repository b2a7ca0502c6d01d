// Stand-in for the game's API (Vintagestory.API.Common): the world accessor interface.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>One side's world; the stand-in game implements it.</summary>
    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        IBulkBlockAccessor BulkBlockAccessor { get; }
        IGameCalendar Calendar { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        ITreeAttribute Config { get; }
        EntityPos DefaultSpawnPosition { get; }
        CollisionTester CollisionTester { get; }
        IClassRegistryAPI ClassRegistry { get; }
        ILandClaimAPI Claims { get; }

        IPlayer[] AllOnlinePlayers { get; }
        IPlayer PlayerByUid(string playerUid);

        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        List<CollectibleObject> Collectibles { get; }
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(int itemId);
        Item GetItem(AssetLocation itemCode);
        Block[] SearchBlocks(AssetLocation wildcard);
        Item[] SearchItems(AssetLocation wildcard);
        EntityProperties GetEntityType(AssetLocation entityCode);

        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void SpawnEntity(Entity entity);
        Entity GetEntityById(long entityId);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null);

        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);

        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);

        /// <summary>Shows (client) a set of highlighted blocks for the player under a slot id.</summary>
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors);

        /// <summary>Tints an rgba colour by the climate/season maps at a position.</summary>
        int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int color, int posX, int posY, int posZ, bool flipRb = true);
    }

    /// <summary>Creates registered classes by name.</summary>
    public interface IClassRegistryAPI
    {
        Entity CreateEntity(EntityProperties entityType);
    }

    /// <summary>Land claims: may a player act on a block.</summary>
    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }
}
