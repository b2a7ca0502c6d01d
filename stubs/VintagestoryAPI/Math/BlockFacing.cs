// Stand-in for the game's API (Vintagestory.API.MathTools): the six block faces.
using System;

namespace Vintagestory.API.MathTools
{
    public enum EnumAxis
    {
        X,
        Y,
        Z
    }

    /// <summary>One of the six faces of a block; instances are the static singletons below.</summary>
    public class BlockFacing
    {
        public const int indexNORTH = 0;
        public const int indexEAST = 1;
        public const int indexSOUTH = 2;
        public const int indexWEST = 3;
        public const int indexUP = 4;
        public const int indexDOWN = 5;

        public static readonly BlockFacing NORTH = new BlockFacing("north", indexNORTH, 1, new Vec3i(0, 0, -1), EnumAxis.Z);
        public static readonly BlockFacing EAST = new BlockFacing("east", indexEAST, 0, new Vec3i(1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing SOUTH = new BlockFacing("south", indexSOUTH, 3, new Vec3i(0, 0, 1), EnumAxis.Z);
        public static readonly BlockFacing WEST = new BlockFacing("west", indexWEST, 2, new Vec3i(-1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing UP = new BlockFacing("up", indexUP, -1, new Vec3i(0, 1, 0), EnumAxis.Y);
        public static readonly BlockFacing DOWN = new BlockFacing("down", indexDOWN, -1, new Vec3i(0, -1, 0), EnumAxis.Y);

        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        /// <summary>Horizontal faces by angle index: east (0°), north (90°), west (180°), south (270°).</summary>
        public static readonly BlockFacing[] HORIZONTALS_ANGLEORDER = { EAST, NORTH, WEST, SOUTH };

        public string Code { get; }
        public int Index { get; }
        /// <summary>0 east, 1 north, 2 west, 3 south; -1 for up/down.</summary>
        public int HorizontalAngleIndex { get; }
        public Vec3i Normali { get; }
        public Vec3f Normalf { get; }
        public EnumAxis Axis { get; }
        public bool IsHorizontal => Index < 4;
        public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : (Index == indexUP ? indexDOWN : indexUP)];

        private BlockFacing(string code, int index, int hAngleIndex, Vec3i normal, EnumAxis axis)
        {
            Code = code;
            Index = index;
            HorizontalAngleIndex = hAngleIndex;
            Normali = normal;
            Normalf = new Vec3f(normal.X, normal.Y, normal.Z);
            Axis = axis;
        }

        /// <summary>Clockwise seen from above: north → east → south → west.</summary>
        public BlockFacing GetCW() => IsHorizontal ? HORIZONTALS[(Index + 1) % 4] : this;
        public BlockFacing GetCCW() => IsHorizontal ? HORIZONTALS[(Index + 3) % 4] : this;

        public static BlockFacing FromCode(string code)
        {
            if (code == null) return null;
            string c = code.ToLowerInvariant();
            foreach (BlockFacing f in ALLFACES)
                if (f.Code == c) return f;
            return null;
        }

        /// <summary>Face whose horizontal angle (radians, east 0, counter-clockwise) is nearest.</summary>
        public static BlockFacing HorizontalFromAngle(float radians)
        {
            int i = GameMath.Mod((int)Math.Round(radians / GameMath.PIHALF), 4);
            return HORIZONTALS_ANGLEORDER[i];
        }

        public override string ToString() => Code;
    }
}
