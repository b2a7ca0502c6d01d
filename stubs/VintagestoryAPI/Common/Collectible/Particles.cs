// Stand-in for the game's API (Vintagestory.API.Common): particle descriptions that blocks hand to the particle manager.
using Newtonsoft.Json;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    // What the particle manager spawns from.
    public interface IParticlePropertiesProvider
    {
        float Quantity { get; }
    }

    // Particles as described in JSON: random values around an average, placed around basePos.
    public class AdvancedParticleProperties : IParticlePropertiesProvider
    {
        public NatFloat Quantity = NatFloat.createUniform(1, 0);
        // Offsets on x, y and z from basePos.
        public NatFloat[] PosOffset = { NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0) };
        [JsonIgnore] public Vec3d basePos = new Vec3d();
        [JsonIgnore] public float WindAffectednesAtPos;

        float IParticlePropertiesProvider.Quantity => Quantity?.avg ?? 0f;

        public AdvancedParticleProperties Clone()
        {
            var c = (AdvancedParticleProperties)MemberwiseClone();
            c.Quantity = Quantity?.Clone();
            c.PosOffset = new NatFloat[PosOffset.Length];
            for (int i = 0; i < PosOffset.Length; i++) c.PosOffset[i] = PosOffset[i]?.Clone();
            c.basePos = new Vec3d(basePos.X, basePos.Y, basePos.Z);
            return c;
        }
    }
}
