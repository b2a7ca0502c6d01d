// Stand-in for the game's API (Vintagestory.API.Client): interaction help entries and tool-mode items.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    /// <summary>One line of the interaction help shown when looking at a block or entity.</summary>
    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public string[] HotKeyCodes;
        public ItemStack[] Itemstacks;
        public bool RequireFreeHand;
        /// <summary>When set, the entry shows only if it answers true.</summary>
        public Func<WorldInteraction, BlockSelection, EntitySelection, bool> ShouldApply;
        /// <summary>When set, gives the stacks to show instead of Itemstacks.</summary>
        public Func<WorldInteraction, BlockSelection, EntitySelection, ItemStack[]> GetMatchingStacks;
    }

    /// <summary>One choice of a tool-mode dialog.</summary>
    public class SkillItem : IDisposable
    {
        public AssetLocation Code;
        public string Name;
        public string Description;
        public object Data;
        /// <summary>Draws the icon (context, x, y, width, height, rgba); painting is not rebuilt in the stand-in.</summary>
        public Action<Cairo.Context, int, int, float, float, double[]> DrawIcon;

        public SkillItem WithIcon(ICoreClientAPI capi, Action<Cairo.Context, int, int, float, float, double[]> onDrawIcon)
        {
            DrawIcon = onDrawIcon;
            return this;
        }

        /// <summary>Frees the icon; the stand-in holds no texture, so it only drops the drawer.</summary>
        public void Dispose()
        {
            DrawIcon = null;
        }

        public override string ToString() => Name ?? Code?.ToString();
    }
}
