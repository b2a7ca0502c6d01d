// Stand-in for the game's API (Vintagestory.API.Common): block accessors and chunks.
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>Reads and writes blocks of one side's world; the stand-in game implements it.</summary>
    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);

        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void ExchangeBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f);

        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void MarkBlockEntityDirty(BlockPos pos);

        /// <summary>The decor on a face (decorPosition: a face index or packed DecorBits).</summary>
        Block GetDecor(BlockPos pos, int decorPosition);
        bool SetDecor(Block blockToPlace, BlockPos pos, BlockFacing onFace);
        bool BreakDecor(BlockPos pos, BlockFacing side = null, int? decorIndex = null);

        Vec4f GetLightRGBs(BlockPos pos);
        void RemoveBlockLight(byte[] oldLightHsV, BlockPos pos);

        /// <summary>The chunk holding the position, null when it is not loaded.</summary>
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    }

    /// <summary>A block accessor for many writes at once.</summary>
    public interface IBulkBlockAccessor : IBlockAccessor
    {
    }

    /// <summary>A loaded chunk (32³ blocks).</summary>
    public interface IWorldChunk
    {
        Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
        Entity[] Entities { get; }
        int EntitiesCount { get; }
    }
}
