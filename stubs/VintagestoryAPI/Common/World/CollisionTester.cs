// Stand-in for the game's API (Vintagestory.API.Common): box-against-blocks collision test.
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>Tests whether a box placed in the world overlaps the blocks' collision boxes.</summary>
    public class CollisionTester
    {
        /// <summary>
        /// True when entityBoxRel, moved to pos, overlaps any block collision box
        /// (with alsoCheckTouch, touching counts too).
        /// </summary>
        public bool IsColliding(IBlockAccessor blockAccessor, Cuboidf entityBoxRel, Vec3d pos, bool alsoCheckTouch = true)
        {
            var box = new Cuboidd(pos.X + entityBoxRel.X1, pos.Y + entityBoxRel.Y1, pos.Z + entityBoxRel.Z1,
                                  pos.X + entityBoxRel.X2, pos.Y + entityBoxRel.Y2, pos.Z + entityBoxRel.Z2);
            int minX = (int)Math.Floor(box.X1), minY = (int)Math.Floor(box.Y1), minZ = (int)Math.Floor(box.Z1);
            int maxX = (int)Math.Floor(box.X2), maxY = (int)Math.Floor(box.Y2), maxZ = (int)Math.Floor(box.Z2);
            var bp = new BlockPos(0, 0, 0);
            for (int x = minX; x <= maxX; x++)
                for (int y = minY; y <= maxY; y++)
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        bp.Set(x, y, z);
                        Block block = blockAccessor.GetBlock(bp);
                        Cuboidf[] boxes = block?.GetCollisionBoxes(blockAccessor, bp);
                        if (boxes == null) continue;
                        foreach (Cuboidf b in boxes)
                        {
                            if (b == null) continue;
                            var wb = new Cuboidd(x + b.X1, y + b.Y1, z + b.Z1, x + b.X2, y + b.Y2, z + b.Z2);
                            if (Overlaps(box, wb, alsoCheckTouch)) return true;
                        }
                    }
            return false;
        }

        static bool Overlaps(Cuboidd a, Cuboidd b, bool touch)
        {
            if (touch)
                return a.X2 >= b.X1 && a.X1 <= b.X2 && a.Y2 >= b.Y1 && a.Y1 <= b.Y2 && a.Z2 >= b.Z1 && a.Z1 <= b.Z2;
            return a.Intersects(b);
        }
    }
}
