// Stand-in for the game's API (Vintagestory.API.MathTools): math helpers and colour packing.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float PIHALF = (float)(Math.PI / 2);
        public const float TWOPI = (float)(Math.PI * 2);
        public const float DEG2RAD = (float)(Math.PI / 180);
        public const float RAD2DEG = (float)(180 / Math.PI);

        public static float Sin(float rad) => (float)Math.Sin(rad);
        public static float Cos(float rad) => (float)Math.Cos(rad);
        public static double Sin(double rad) => Math.Sin(rad);
        public static double Cos(double rad) => Math.Cos(rad);

        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
        public static long Clamp(long val, long min, long max) => val < min ? min : val > max ? max : val;

        public static int Max(params int[] values)
        {
            int m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }

        public static float Max(params float[] values)
        {
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }

        public static double Max(params double[] values)
        {
            double m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }

        /// <summary>Modulo that is never negative for a positive divisor.</summary>
        public static int Mod(int k, int n) => ((k % n) + n) % n;
        public static float Mod(float k, float n) => ((k % n) + n) % n;
        public static double Mod(double k, double n) => ((k % n) + n) % n;

        /// <summary>Deterministic hash of three ints (MurmurHash3 mixing), reduced to 0..mod-1.</summary>
        public static int MurmurHash3Mod(int x, int y, int z, int mod)
        {
            uint h = 0;
            h = Mix(h, (uint)x);
            h = Mix(h, (uint)y);
            h = Mix(h, (uint)z);
            h ^= 12;
            h ^= h >> 16;
            h *= 0x85ebca6b;
            h ^= h >> 13;
            h *= 0xc2b2ae35;
            h ^= h >> 16;
            return (int)(h % (uint)mod);
        }

        private static uint Mix(uint h, uint k)
        {
            k *= 0xcc9e2d51;
            k = (k << 15) | (k >> 17);
            k *= 0x1b873593;
            h ^= k;
            h = (h << 13) | (h >> 19);
            return h * 5 + 0xe6546b64;
        }
    }

    public static class ColorUtil
    {
        public const int WhiteArgb = unchecked((int)0xFFFFFFFF);

        /// <summary>Packs r, g, b, a (0..255) into one int with r in the lowest byte.</summary>
        public static int ColorFromRgba(int r, int g, int b, int a) => (r & 0xff) | (g & 0xff) << 8 | (b & 0xff) << 16 | (a & 0xff) << 24;

        /// <summary>The four bytes of a packed colour, lowest byte first.</summary>
        public static byte[] ToBGRABytes(int color) => new[] { (byte)color, (byte)(color >> 8), (byte)(color >> 16), (byte)(color >> 24) };
    }
}
