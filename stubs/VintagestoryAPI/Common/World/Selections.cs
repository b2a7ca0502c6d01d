// Stand-in for the game's API (Vintagestory.API.Common): what a player aims at (block or entity).
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>An aimed-at block: its position, face and block-local hit point.</summary>
    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        /// <summary>Hit point relative to the block's origin (0..1 inside the block).</summary>
        public Vec3d HitPosition;
        public int SelectionBoxIndex;
        /// <summary>True when the placement was moved off the clicked block onto its face neighbour.</summary>
        public bool DidOffset;
        public Block Block;

        public BlockSelection()
        {
        }

        public BlockSelection(BlockPos pos, BlockFacing face, Block block)
        {
            Position = pos;
            Face = face;
            Block = block;
        }

        public BlockSelection Clone()
        {
            return new BlockSelection
            {
                Position = Position?.Copy(),
                Face = Face,
                HitPosition = HitPosition?.Clone(),
                SelectionBoxIndex = SelectionBoxIndex,
                DidOffset = DidOffset,
                Block = Block
            };
        }
    }

    /// <summary>An aimed-at entity.</summary>
    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public int SelectionBoxIndex;

        public EntitySelection Clone()
        {
            return new EntitySelection
            {
                Entity = Entity,
                Position = Position?.Clone(),
                Face = Face,
                HitPosition = HitPosition?.Clone(),
                SelectionBoxIndex = SelectionBoxIndex
            };
        }
    }
}
