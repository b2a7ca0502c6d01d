// Stand-in for the game's API (Vintagestory.API.Common): property classes of collectibles (fuel, food, liquids, transitions).
namespace Vintagestory.API.Common
{
    // Burning and melting values of a collectible ("combustibleProps" in JSON).
    public class CombustibleProperties
    {
        public int BurnTemperature;
        public float BurnDuration;
        public int MeltingPoint;
        public float MeltingDuration;
    }

    // Food values of a collectible ("nutritionProps" in JSON).
    public class FoodNutritionProperties
    {
        public EnumFoodCategory FoodCategory = EnumFoodCategory.Unknown;
        public float Satiety;
        public float Health;
    }

    // How a liquid sits in a container ("waterTightContainerProps" attribute).
    public class WaterTightContainableProps
    {
        public CompositeTexture Texture;
        public float ItemsPerLitre = 1f;
        public int GlowLevel;
        public string ClimateColorMap;
    }

    // One transition of a collectible ("transitionableProps" in JSON), e.g. perishing.
    public class TransitionableProperties
    {
        public EnumTransitionType Type;
        public float FreshHours = 24f;
        public float TransitionHours = 24f;
        public JsonItemStack TransitionedStack;
        public float TransitionRatio = 1f;
    }

    // A stack as written in JSON (type, code, quantity); Resolve finds its block or item.
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public ItemStack ResolvedItemstack;

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging = null, bool printWarningOnError = true)
        {
            CollectibleObject c = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : (CollectibleObject)resolver.GetItem(Code);
            if (c == null) return false;
            ResolvedItemstack = new ItemStack(c, StackSize);
            return true;
        }
    }
}
