// Stand-in for the outside widget library (Gui.Rendering): padding amounts on the four sides.
namespace Gui.Rendering
{
    public readonly struct EdgeInsets
    {
        public readonly float Left, Top, Right, Bottom;

        public EdgeInsets(float left, float top, float right, float bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public static EdgeInsets All(float v) => new EdgeInsets(v, v, v, v);
        public static EdgeInsets Symmetric(float vertical, float horizontal) => new EdgeInsets(horizontal, vertical, horizontal, vertical);
        public static EdgeInsets Only(float left = 0, float top = 0, float right = 0, float bottom = 0) => new EdgeInsets(left, top, right, bottom);

        public float Horizontal => Left + Right;
        public float Vertical => Top + Bottom;
    }
}
