// Stand-in for the game's API (Vintagestory.API.MathTools): 3D and 4D vectors.
using System;

namespace Vintagestory.API.MathTools
{
    /// <summary>Integer 3D vector.</summary>
    public class Vec3i : IEquatable<Vec3i>
    {
        public static Vec3i Zero => new Vec3i();

        public int X;
        public int Y;
        public int Z;

        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }

        public BlockPos AsBlockPos => new BlockPos(X, Y, Z);
        public Vec3i Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public Vec3i Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public Vec3i AddCopy(int dx, int dy, int dz) => new Vec3i(X + dx, Y + dy, Z + dz);
        public Vec3i Clone() => new Vec3i(X, Y, Z);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);

        public bool Equals(Vec3i o) => o != null && X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vec3i v && Equals(v);
        public override int GetHashCode() => ((17 * 31 + X) * 31 + Y) * 31 + Z;
        public static bool operator ==(Vec3i a, Vec3i b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
        public static bool operator !=(Vec3i a, Vec3i b) => !(a == b);
        public static Vec3i operator +(Vec3i a, Vec3i b) => new Vec3i(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3i operator -(Vec3i a, Vec3i b) => new Vec3i(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3i operator *(Vec3i a, int f) => new Vec3i(a.X * f, a.Y * f, a.Z * f);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }

    /// <summary>Float 3D vector.</summary>
    public class Vec3f : IEquatable<Vec3f>
    {
        public static Vec3f Zero => new Vec3f();
        public static Vec3f Half => new Vec3f(0.5f, 0.5f, 0.5f);

        public float X;
        public float Y;
        public float Z;

        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f(float[] v) { X = v[0]; Y = v[1]; Z = v[2]; }

        public float this[int i]
        {
            get => i == 0 ? X : i == 1 ? Y : Z;
            set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; }
        }

        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3f Normalize() { float l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public Vec3f NormalizedCopy() => Clone().Normalize();
        public float Dot(Vec3f o) => X * o.X + Y * o.Y + Z * o.Z;
        public Vec3f Cross(Vec3f o) => new Vec3f(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public Vec3f Set(Vec3f o) { X = o.X; Y = o.Y; Z = o.Z; return this; }
        public Vec3f Add(float dx, float dy, float dz) { X += dx; Y += dy; Z += dz; return this; }
        public Vec3f Add(Vec3f o) { X += o.X; Y += o.Y; Z += o.Z; return this; }
        public Vec3f Sub(Vec3f o) { X -= o.X; Y -= o.Y; Z -= o.Z; return this; }
        public Vec3f Mul(float f) { X *= f; Y *= f; Z *= f; return this; }
        public Vec3f AddCopy(float dx, float dy, float dz) => new Vec3f(X + dx, Y + dy, Z + dz);
        public Vec3f AddCopy(Vec3f o) => new Vec3f(X + o.X, Y + o.Y, Z + o.Z);
        public Vec3f SubCopy(Vec3f o) => new Vec3f(X - o.X, Y - o.Y, Z - o.Z);
        public Vec3f MulCopy(float f) => new Vec3f(X * f, Y * f, Z * f);
        public float DistanceTo(Vec3f o) { float dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz); }
        public Vec3f Clone() => new Vec3f(X, Y, Z);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public float[] ToArray() => new[] { X, Y, Z };

        public bool Equals(Vec3f o) => o != null && X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vec3f v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public static Vec3f operator +(Vec3f a, Vec3f b) => new Vec3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3f operator -(Vec3f a, Vec3f b) => new Vec3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3f operator -(Vec3f a) => new Vec3f(-a.X, -a.Y, -a.Z);
        public static Vec3f operator *(Vec3f a, float f) => new Vec3f(a.X * f, a.Y * f, a.Z * f);
        public static Vec3f operator *(float f, Vec3f a) => new Vec3f(a.X * f, a.Y * f, a.Z * f);
        public static Vec3f operator /(Vec3f a, float f) => new Vec3f(a.X / f, a.Y / f, a.Z / f);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }

    /// <summary>Double 3D vector.</summary>
    public class Vec3d : IEquatable<Vec3d>
    {
        public static Vec3d Zero => new Vec3d();

        public double X;
        public double Y;
        public double Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double this[int i]
        {
            get => i == 0 ? X : i == 1 ? Y : Z;
            set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; }
        }

        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));

        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3d Normalize() { double l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public double Dot(Vec3d o) => X * o.X + Y * o.Y + Z * o.Z;
        public Vec3d Cross(Vec3d o) => new Vec3d(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Set(Vec3d o) { X = o.X; Y = o.Y; Z = o.Z; return this; }
        public Vec3d Add(double d) { X += d; Y += d; Z += d; return this; }
        public Vec3d Add(double dx, double dy, double dz) { X += dx; Y += dy; Z += dz; return this; }
        public Vec3d Add(Vec3d o) { X += o.X; Y += o.Y; Z += o.Z; return this; }
        public Vec3d Add(Vec3f o) { X += o.X; Y += o.Y; Z += o.Z; return this; }
        public Vec3d Add(BlockPos p) { X += p.X; Y += p.Y; Z += p.Z; return this; }
        public Vec3d Sub(Vec3d o) { X -= o.X; Y -= o.Y; Z -= o.Z; return this; }
        public Vec3d Sub(BlockPos p) { X -= p.X; Y -= p.Y; Z -= p.Z; return this; }
        public Vec3d Mul(double f) { X *= f; Y *= f; Z *= f; return this; }
        public Vec3d AddCopy(double dx, double dy, double dz) => new Vec3d(X + dx, Y + dy, Z + dz);
        public Vec3d AddCopy(Vec3d o) => new Vec3d(X + o.X, Y + o.Y, Z + o.Z);
        public Vec3d AddCopy(Vec3f o) => new Vec3d(X + o.X, Y + o.Y, Z + o.Z);
        public Vec3d AddCopy(BlockFacing f) => new Vec3d(X + f.Normali.X, Y + f.Normali.Y, Z + f.Normali.Z);
        public Vec3d SubCopy(Vec3d o) => new Vec3d(X - o.X, Y - o.Y, Z - o.Z);
        public Vec3d SubCopy(BlockPos p) => new Vec3d(X - p.X, Y - p.Y, Z - p.Z);
        public Vec3d MulCopy(double f) => new Vec3d(X * f, Y * f, Z * f);
        public double DistanceTo(Vec3d o) => Math.Sqrt(SquareDistanceTo(o));
        public double DistanceTo(double x, double y, double z) => Math.Sqrt(SquareDistanceTo(x, y, z));
        public double SquareDistanceTo(Vec3d o) => SquareDistanceTo(o.X, o.Y, o.Z);
        public double SquareDistanceTo(double x, double y, double z) { double dx = X - x, dy = Y - y, dz = Z - z; return dx * dx + dy * dy + dz * dz; }
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f((float)X, (float)Y, (float)Z);

        public bool Equals(Vec3d o) => o != null && X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vec3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3d operator -(Vec3d a) => new Vec3d(-a.X, -a.Y, -a.Z);
        public static Vec3d operator *(Vec3d a, double f) => new Vec3d(a.X * f, a.Y * f, a.Z * f);
        public static Vec3d operator *(double f, Vec3d a) => new Vec3d(a.X * f, a.Y * f, a.Z * f);
        public static Vec3d operator /(Vec3d a, double f) => new Vec3d(a.X / f, a.Y / f, a.Z / f);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }

    /// <summary>Float 4D vector (colours, tints).</summary>
    public class Vec4f
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public float R { get => X; set => X = value; }
        public float G { get => Y; set => Y = value; }
        public float B { get => Z; set => Z = value; }
        public float A { get => W; set => W = value; }

        public Vec4f Set(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; return this; }
        public Vec4f Clone() => new Vec4f(X, Y, Z, W);
        public override string ToString() => X + ", " + Y + ", " + Z + ", " + W;
    }
}
