// Stand-in for the game's API (Vintagestory.API.Common): slot move operations and their enums.
using System;

namespace Vintagestory.API.Common
{
    /// <summary>One move of items between slots: who, how (button, keys) and how many.</summary>
    public class ItemStackMoveOperation
    {
        public IWorldAccessor World;
        public EnumMouseButton MouseButton;
        public EnumModifierKey Modifiers;
        public EnumMergePriority CurrentPriority;
        public EnumMergePriority? RequiredPriority;
        public int WheelDir;
        public int RequestedQuantity;
        public int MovedQuantity;
        public int NotMovableQuantity;
        public IPlayer ActingPlayer;

        public ItemStackMoveOperation(IWorldAccessor world, EnumMouseButton mouseButton, EnumModifierKey modifiers, EnumMergePriority currentPriority, int requestedQuantity = 0)
        {
            World = world;
            MouseButton = mouseButton;
            Modifiers = modifiers;
            CurrentPriority = currentPriority;
            RequestedQuantity = requestedQuantity;
        }

        public bool ShiftDown => (Modifiers & EnumModifierKey.SHIFT) != 0;

        public bool CtrlDown => (Modifiers & EnumModifierKey.CTRL) != 0;

        public bool AltDown => (Modifiers & EnumModifierKey.ALT) != 0;

        /// <summary>What is still to move.</summary>
        public int ToMoveQuantity => Math.Max(0, RequestedQuantity - MovedQuantity);
    }

    [Flags]
    public enum EnumModifierKey
    {
        CTRL = 1,
        SHIFT = 2,
        ALT = 4,
    }

    public enum EnumMouseButton
    {
        Left = 0,
        Middle = 1,
        Right = 2,
        Button4 = 3,
        Button5 = 4,
        None = 255,
        Wheel = 256,
    }

    /// <summary>What a slot stores, and what a collectible may be stored in.</summary>
    [Flags]
    public enum EnumItemStorageFlags
    {
        General = 1,
        Backpack = 2,
        Metallurgy = 4,
        Jewellery = 8,
        Alchemy = 16,
        Agriculture = 32,
        Currency = 64,
        Outfit = 128,
        Offhand = 256,
        Arrow = 512,
        Skill = 1024,
        Machine = 2048,
        Custom1 = 4096,
        Custom2 = 8192,
        Custom3 = 16384,
        Custom4 = 32768,
        Custom5 = 65536,
        Custom6 = 131072,
        Custom7 = 262144,
        Custom8 = 524288,
        Custom9 = 1048576,
        Custom10 = 2097152,
    }
}
