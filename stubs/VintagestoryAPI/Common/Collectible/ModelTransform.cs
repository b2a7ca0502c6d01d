// Stand-in for the game's API (Vintagestory.API.Common): a model's placement (translation, rotation in degrees, scale about an origin).
using Newtonsoft.Json;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class ModelTransform
    {
        public Vec3f Translation;
        public Vec3f Rotation;
        public Vec3f Origin;
        public Vec3f ScaleXYZ;

        // A uniform scale ("scale" in JSON).
        [JsonProperty]
        public float Scale
        {
            get { return ScaleXYZ?.X ?? 1f; }
            set { ScaleXYZ = new Vec3f(value, value, value); }
        }

        // Fills the parts not given: no move or turn, origin at the centre, scale 1.
        public ModelTransform EnsureDefaultValues()
        {
            if (Translation == null) Translation = new Vec3f();
            if (Rotation == null) Rotation = new Vec3f();
            if (Origin == null) Origin = new Vec3f(0.5f, 0.5f, 0.5f);
            if (ScaleXYZ == null) ScaleXYZ = new Vec3f(1f, 1f, 1f);
            return this;
        }
    }
}
