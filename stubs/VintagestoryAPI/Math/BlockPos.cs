// Stand-in for the game's API (Vintagestory.API.MathTools): integer block positions.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.MathTools
{
    /// <summary>A block position; the dimension is carried along but worlds here have only dimension 0.</summary>
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X;
        public int Y;
        public int Z;
        public int dimension;

        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
        public BlockPos(Vec3i v) : this(v.X, v.Y, v.Z) { }

        public int Dimension { get => dimension; set => dimension = value; }
        /// <summary>
        /// Gives Y alone, with no dimension offset; the game's BlockPos adds an offset for the
        /// dimension to InternalY, so the two agree only in dimension 0.
        /// </summary>
        public int InternalY => Y;

        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Set(double x, double y, double z) { X = (int)x; Y = (int)y; Z = (int)z; return this; }
        public BlockPos Set(BlockPos p) { X = p.X; Y = p.Y; Z = p.Z; dimension = p.dimension; return this; }
        public BlockPos Set(Vec3d v) { X = (int)v.X; Y = (int)v.Y; Z = (int)v.Z; return this; }
        public BlockPos SetDimension(int dim) { dimension = dim; return this; }

        public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public BlockPos Add(float dx, float dy, float dz) { X += (int)dx; Y += (int)dy; Z += (int)dz; return this; }
        public BlockPos Add(BlockPos p) { X += p.X; Y += p.Y; Z += p.Z; return this; }
        public BlockPos Add(Vec3i v) { X += v.X; Y += v.Y; Z += v.Z; return this; }
        public BlockPos Add(BlockFacing f, int length = 1) { X += f.Normali.X * length; Y += f.Normali.Y * length; Z += f.Normali.Z * length; return this; }
        public BlockPos Offset(BlockFacing f) => Add(f);

        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(int d) => new BlockPos(X + d, Y + d, Z + d, dimension);
        public BlockPos AddCopy(float dx, float dy, float dz) => new BlockPos(X + (int)dx, Y + (int)dy, Z + (int)dz, dimension);
        public BlockPos AddCopy(Vec3i v) => new BlockPos(X + v.X, Y + v.Y, Z + v.Z, dimension);
        public BlockPos AddCopy(BlockPos p) => new BlockPos(X + p.X, Y + p.Y, Z + p.Z, dimension);
        public BlockPos AddCopy(BlockFacing f) => new BlockPos(X + f.Normali.X, Y + f.Normali.Y, Z + f.Normali.Z, dimension);
        public BlockPos AddCopy(BlockFacing f, int length) => new BlockPos(X + f.Normali.X * length, Y + f.Normali.Y * length, Z + f.Normali.Z * length, dimension);
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);

        public BlockPos Up(int dy = 1) { Y += dy; return this; }
        public BlockPos Down(int dy = 1) { Y -= dy; return this; }
        public BlockPos North(int d = 1) { Z -= d; return this; }
        public BlockPos South(int d = 1) { Z += d; return this; }
        public BlockPos East(int d = 1) { X += d; return this; }
        public BlockPos West(int d = 1) { X -= d; return this; }
        public BlockPos UpCopy(int dy = 1) => new BlockPos(X, Y + dy, Z, dimension);
        public BlockPos DownCopy(int dy = 1) => new BlockPos(X, Y - dy, Z, dimension);
        public BlockPos NorthCopy(int d = 1) => new BlockPos(X, Y, Z - d, dimension);
        public BlockPos SouthCopy(int d = 1) => new BlockPos(X, Y, Z + d, dimension);
        public BlockPos EastCopy(int d = 1) => new BlockPos(X + d, Y, Z, dimension);
        public BlockPos WestCopy(int d = 1) => new BlockPos(X - d, Y, Z, dimension);

        /// <summary>Position relative to the world's default spawn in X and Z (as shown to players).</summary>
        public Vec3i ToLocalPosition(ICoreAPI api)
        {
            EntityPos spawn = api.World.DefaultSpawnPosition;
            return new Vec3i(X - (int)spawn.X, Y, Z - (int)spawn.Z);
        }

        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);
        public Vec3i ToVec3i() => new Vec3i(X, Y, Z);

        public float DistanceTo(BlockPos p) => (float)Math.Sqrt(SquareDistanceTo(p));
        public float DistanceTo(double x, double y, double z) { double dx = X - x, dy = Y - y, dz = Z - z; return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz); }
        public int SquareDistanceTo(BlockPos p) { int dx = X - p.X, dy = Y - p.Y, dz = Z - p.Z; return dx * dx + dy * dy + dz * dz; }
        public int SquareDistanceTo(int x, int y, int z) { int dx = X - x, dy = Y - y, dz = Z - z; return dx * dx + dy * dy + dz * dz; }
        public int ManhattenDistance(BlockPos p) => Math.Abs(X - p.X) + Math.Abs(Y - p.Y) + Math.Abs(Z - p.Z);
        public int ManhattenDistance(int x, int y, int z) => Math.Abs(X - x) + Math.Abs(Y - y) + Math.Abs(Z - z);

        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
        public bool Equals(int x, int y, int z) => X == x && Y == y && Z == z;
        public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
        public override int GetHashCode() => ((17 * 31 + X) * 31 + Y) * 31 + Z + dimension * 1000003;
        public static bool operator ==(BlockPos a, BlockPos b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
        public static bool operator !=(BlockPos a, BlockPos b) => !(a == b);
        public static BlockPos operator +(BlockPos a, BlockPos b) => new BlockPos(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.dimension);
        public static BlockPos operator -(BlockPos a, BlockPos b) => new BlockPos(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.dimension);

        public override string ToString() => X + ", " + Y + ", " + Z + (dimension != 0 ? " : " + dimension : "");
    }
}
