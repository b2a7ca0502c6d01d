// Stand-in for the game's API (Vintagestory.API.MathTools): axis-aligned boxes.
using System;

namespace Vintagestory.API.MathTools
{
    /// <summary>Float box from (X1,Y1,Z1) to (X2,Y2,Z2), in block units.</summary>
    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { Set(x1, y1, z1, x2, y2, z2); }
        public Cuboidf(Vec3f start, Vec3f end) { Set(start.X, start.Y, start.Z, end.X, end.Y, end.Z); }

        public static Cuboidf Default() => new Cuboidf(0, 0, 0, 1, 1, 1);

        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public float Length => Z2 - Z1;

        public Cuboidf Set(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
            return this;
        }

        public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);
        public Cuboidf OffsetCopy(float dx, float dy, float dz) => new Cuboidf(X1 + dx, Y1 + dy, Z1 + dz, X2 + dx, Y2 + dy, Z2 + dz);
        public Cuboidf OffsetCopy(Vec3f d) => OffsetCopy(d.X, d.Y, d.Z);

        public override bool Equals(object obj) => obj is Cuboidf c && c.X1 == X1 && c.Y1 == Y1 && c.Z1 == Z1 && c.X2 == X2 && c.Y2 == Y2 && c.Z2 == Z2;
        public override int GetHashCode() => HashCode.Combine(X1, Y1, Z1, X2, Y2, Z2);
        public override string ToString() => $"({X1}, {Y1}, {Z1}) - ({X2}, {Y2}, {Z2})";
    }

    /// <summary>Double box (world coordinates).</summary>
    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidd() { }
        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }

        public bool Intersects(Cuboidd o) => X2 > o.X1 && X1 < o.X2 && Y2 > o.Y1 && Y1 < o.Y2 && Z2 > o.Z1 && Z1 < o.Z2;
    }
}
