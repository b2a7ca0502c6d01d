// Stand-in for the game's base content (Vintagestory.GameContent): what shelves and displays read from an item (layout, transform, size).
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumShelvableLayout
    {
        Quadrants,
        Halves,
        SingleCenter
    }

    /// <summary>A collectible that tells shelves how it sits on them.</summary>
    public interface IShelvable
    {
        EnumShelvableLayout? GetShelvableType(ItemStack stack);
        ModelTransform GetOnShelfTransform(ItemStack stack);
    }

    /// <summary>A shelf block entity; here only the layout lookup the game's shelf uses.</summary>
    public class BlockEntityShelf
    {
        /// <summary>
        /// How a stack sits on a shelf: the collectible's own answer (IShelvable), else its "shelvable"
        /// attribute (true = quadrants, or a layout name); null when a shelf does not take it.
        /// </summary>
        public static EnumShelvableLayout? GetShelvableLayout(ItemStack stack)
        {
            if (stack?.Collectible == null) return null;
            var shelvable = stack.Collectible.GetCollectibleInterface<IShelvable>();
            if (shelvable != null) return shelvable.GetShelvableType(stack);
            JsonObject attr = stack.Collectible.Attributes?["shelvable"];
            if (attr == null || !attr.Exists) return null;
            string s = attr.AsString();
            if (s != null && Enum.TryParse(s, true, out EnumShelvableLayout layout)) return layout;
            return attr.AsBool(false) ? EnumShelvableLayout.Quadrants : null;
        }
    }

    /// <summary>How an item shows in a display of one category (read from the item's "displayable" attribute).</summary>
    public class DisplayableAttributes
    {
        public ModelTransform Transform;
        public Size3f Size;
        public int RandYRotAngle;
        public float Rotation;
    }

    /// <summary>The display block behaviour; here only the lookup of an item's display attributes.</summary>
    public class BlockBehaviorDisplay : BlockBehavior
    {
        public BlockBehaviorDisplay(Block block) : base(block) { }

        /// <summary>The item's attributes.displayable.{category}, or null when it is not displayable there.</summary>
        public static DisplayableAttributes GetDisplayableAttributes(ItemSlot slot, string category)
        {
            CollectibleObject c = slot?.Itemstack?.Collectible;
            JsonObject attr = c?.Attributes?["displayable"]?[category];
            if (attr == null || !attr.Exists) return null;
            var da = attr.AsObject<DisplayableAttributes>(null, c.Code.Domain);
            da?.Transform?.EnsureDefaultValues();
            return da;
        }
    }
}
