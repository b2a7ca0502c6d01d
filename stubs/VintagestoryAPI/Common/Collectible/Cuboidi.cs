// Stand-in for the game's API (Vintagestory.API.MathTools): an integer box (an attachment area of a block face, in 1/16 units).
namespace Vintagestory.API.MathTools
{
    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidi() { }

        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2)
        {
            X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
        }
    }
}
