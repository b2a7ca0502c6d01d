// Stand-in for the game's API (Vintagestory.API.Common): enums of blocks, items and their handling.
namespace Vintagestory.API.Common
{
    public enum EnumItemClass { Block, Item }

    public enum EnumTool
    {
        Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel,
        Scythe, Sling, Wrench, Probe, Meter, Drill, Javelin, Club, Mace, Halberd, Pike, Polearm,
        Poleaxe, Staff, Shield, Lance, Whip, Flail
    }

    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }

    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }

    public enum EnumBlastType { RockBlast, OreBlast, EntityBlast }

    public enum EnumItemUseCancelReason { ReleasedMouse, ChangeSlot, Destroyed, MovedAway, Death, Obstructed }

    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Convert, Ripen, Melt, Harden, None }

    public enum EnumFoodCategory { NoNutrition = -1, Fruit, Vegetable, Protein, Grain, Dairy, Unknown }

    /// <summary>
    /// Only some of the game's draw types are listed, so the numbers behind these names differ from
    /// the game's, where more values come between them.
    /// </summary>
    public enum EnumDrawType { Empty, Cube, JSON, JSONAndWater, Transparent, Liquid, SurfaceLayer, Crossed }

    public enum EnumMergePriority { AutoMerge, DirectMerge, ConfirmedMerge }

    // Block entity packet ids the game uses for container dialogs.
    public enum EnumBlockEntityPacketId { Open = 1000, Close = 1001 }
}
