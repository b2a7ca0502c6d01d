// Stand-in for the game's API (Vintagestory.API.Common): things that can be lit and things that give off heat.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumIgniteState
    {
        NotIgnitable,
        NotIgnitablePreventDefault,
        Ignitable,
        IgniteNow
    }

    /// <summary>A block that a held igniter can light (and that can light a held stack).</summary>
    public interface IIgnitable
    {
        EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting);
        EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting);
        void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling);
    }

    /// <summary>A block or block entity that warms entities near it.</summary>
    public interface IHeatSource
    {
        float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos);
    }
}
