// Stand-in for the game's API (Vintagestory.API.MathTools): 2D/3D sizes.
namespace Vintagestory.API.MathTools
{
    public class Size2i
    {
        public int Width;
        public int Height;

        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
        public Size2i Clone() => new Size2i(Width, Height);
        public override string ToString() => Width + "x" + Height;
    }

    public class Size3f
    {
        public float Width;
        public float Height;
        public float Length;

        public Size3f() { }
        public Size3f(float width, float height, float length) { Width = width; Height = height; Length = length; }
        public Size3f Clone() => new Size3f(Width, Height, Length);
        public override string ToString() => Width + "x" + Height + "x" + Length;
    }
}
