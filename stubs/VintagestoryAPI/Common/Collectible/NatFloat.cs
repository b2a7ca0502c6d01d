// Stand-in for the game's API (Vintagestory.API.MathTools): a random value around an average ("avg", "var" in JSON), as particle descriptions use it.
namespace Vintagestory.API.MathTools
{
    public class NatFloat
    {
        public float avg;
        public float var;

        public NatFloat() { }

        public NatFloat(float averagevalue, float variance)
        {
            avg = averagevalue;
            var = variance;
        }

        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance);

        public NatFloat Clone() => new NatFloat(avg, var);
    }
}
