// Stand-in for the game's API (Vintagestory.API.Common): items.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public class Item : CollectibleObject
    {
        // Filled by the game from the JSON type file.
        public int ItemId;
        public CompositeShape Shape;
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();

        public override int Id => ItemId;
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }
}
