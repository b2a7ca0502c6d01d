// Stand-in for the outside widget library (Gui.Widgets.Painting): how a box is painted.
using OpenTK.Mathematics;

namespace Gui.Widgets.Painting
{
    public class BoxStyle
    {
        public Vector4 Color;
        public Vector4 BorderColor;
        public float BorderWidth;
        public float Radius;
    }
}
