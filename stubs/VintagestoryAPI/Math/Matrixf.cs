// Stand-in for the game's API (Vintagestory.API.MathTools): a 4x4 float matrix.
using System;

namespace Vintagestory.API.MathTools
{
    /// <summary>
    /// 4x4 matrix in column-major order (OpenGL style: element row r, column c is Values[c * 4 + r]).
    /// Each operation multiplies on the right, so a chain applies to a vertex from its last call back to its first.
    /// </summary>
    public class Matrixf
    {
        public float[] Values;

        public Matrixf() { Values = new float[16]; Identity(); }
        public Matrixf(float[] values) { Values = (float[])values.Clone(); }

        public static Matrixf Create() => new Matrixf();

        public Matrixf Identity()
        {
            Array.Clear(Values, 0, 16);
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Set(float[] values) { Array.Copy(values, Values, 16); return this; }
        public Matrixf Clone() => new Matrixf(Values);

        /// <summary>this = this * other.</summary>
        public Matrixf Mul(float[] other)
        {
            float[] r = new float[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                {
                    float s = 0;
                    for (int k = 0; k < 4; k++) s += Values[k * 4 + row] * other[c * 4 + k];
                    r[c * 4 + row] = s;
                }
            Values = r;
            return this;
        }

        public Matrixf Mul(Matrixf other) => Mul(other.Values);

        public Matrixf Translate(float x, float y, float z)
        {
            float[] t = IdentityValues();
            t[12] = x; t[13] = y; t[14] = z;
            return Mul(t);
        }

        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
        public Matrixf Translate(Vec3f v) => Translate(v.X, v.Y, v.Z);

        public Matrixf Scale(float x, float y, float z)
        {
            float[] s = IdentityValues();
            s[0] = x; s[5] = y; s[10] = z;
            return Mul(s);
        }

        public Matrixf RotateX(float rad)
        {
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            float[] m = IdentityValues();
            m[5] = c; m[6] = s; m[9] = -s; m[10] = c;
            return Mul(m);
        }

        public Matrixf RotateY(float rad)
        {
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            float[] m = IdentityValues();
            m[0] = c; m[2] = -s; m[8] = s; m[10] = c;
            return Mul(m);
        }

        public Matrixf RotateZ(float rad)
        {
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            float[] m = IdentityValues();
            m[0] = c; m[1] = s; m[4] = -s; m[5] = c;
            return Mul(m);
        }

        public Matrixf RotateXDeg(float deg) => RotateX(deg * GameMath.DEG2RAD);
        public Matrixf RotateYDeg(float deg) => RotateY(deg * GameMath.DEG2RAD);
        public Matrixf RotateZDeg(float deg) => RotateZ(deg * GameMath.DEG2RAD);

        /// <summary>Rotations in radians, applied to a vertex X first, then Y, then Z.</summary>
        public Matrixf Rotate(float radX, float radY, float radZ) => RotateZ(radZ).RotateY(radY).RotateX(radX);
        public Matrixf Rotate(Vec3f rad) => Rotate(rad.X, rad.Y, rad.Z);
        public Matrixf RotateDeg(Vec3f deg) => Rotate(deg.X * GameMath.DEG2RAD, deg.Y * GameMath.DEG2RAD, deg.Z * GameMath.DEG2RAD);

        /// <summary>Returns this * vec for a 4-component vector.</summary>
        public float[] TransformVector(float[] vec)
        {
            float[] r = new float[4];
            float w = vec.Length > 3 ? vec[3] : 1;
            for (int row = 0; row < 4; row++)
                r[row] = Values[row] * vec[0] + Values[4 + row] * vec[1] + Values[8 + row] * vec[2] + Values[12 + row] * w;
            return r;
        }

        public Vec3f TransformVector(Vec3f v)
        {
            float[] r = TransformVector(new[] { v.X, v.Y, v.Z, 1f });
            return new Vec3f(r[0], r[1], r[2]);
        }

        private static float[] IdentityValues() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    }
}
