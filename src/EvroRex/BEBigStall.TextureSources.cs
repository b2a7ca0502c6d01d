/*
 * Texture sources that map a shape's texture codes to atlas positions when stall parts are drawn.
 * Each one wraps either another texture source or fixed atlas positions, and answers the indexer
 * by choosing among them. The nested types share no state, and each is built for one drawing pass.
 * AtlasSize comes from the wrapped source, or from the client's block atlas when the positions are
 * fixed. The lantern source tries overrides, the source's own texture, then an extra dictionary,
 * so a lantern's metal and glass can be swapped while its other parts keep their own textures.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace EvroRex;

public partial class BEBigStall : BEStall, IStallMulti
{
    private partial class DressTex : ITexPositionSource
    {
        /// <summary>
        /// One shared asset location for the transparent block texture, built once for every
        /// instance.
        /// </summary>
        private static readonly AssetLocation Transparent = new AssetLocation("block/transparent");
    }

    /// <summary>
    /// Crate faces: the inside and sides take the wood's own crate textures, everything else the frame.
    /// </summary>
    private class CrateTex : ITexPositionSource
    {
        /// <summary>
        /// The source that holds the wood-specific crate entries and the frame entry.
        /// </summary>
        private readonly ITexPositionSource block;
        /// <summary>
        /// Wood name appended to the "crin-" and "crate-" prefixes.
        /// </summary>
        private readonly string             wood;

        public CrateTex(ITexPositionSource block, string wood)
        {
            this.block = block;
            this.wood = wood;
        }

        public Size2i AtlasSize
        {
            get { return block.AtlasSize; }
        }

        /// <summary>
        /// With wood "oak", "inside" reads block["crin-oak"], "sides" reads block["crate-oak"], and
        /// any other code reads block["cframe"].
        /// </summary>
        public TextureAtlasPosition this[string code]
        {
            get
            {
                if (code == "inside")
                {
                    return block["crin-" + wood];
                }
                if (code == "sides")
                {
                    return block["crate-" + wood];
                }
                return block["cframe"];
            }
        }
    }

    /// <summary>
    /// Every texture code answers with the same atlas position.
    /// </summary>
    private class OneTex : ITexPositionSource
    {
        private readonly ICoreClientAPI       capi;
        private readonly TextureAtlasPosition tp;

        public OneTex(ICoreClientAPI capi, TextureAtlasPosition tp)
        {
            this.capi = capi;
            this.tp = tp;
        }

        /// <summary>
        /// Always reports the block texture atlas's size, whatever tp was taken from.
        /// </summary>
        public Size2i AtlasSize
        {
            get { return capi.BlockTextureAtlas.Size; }
        }

        public TextureAtlasPosition this[string code]
        {
            get { return tp; }
        }
    }

    /// <summary>
    /// A sign: the "face" code shows the sign face, the rest comes from the wood.
    /// </summary>
    private class SignTex : ITexPositionSource
    {
        private readonly ITexPositionSource   wood;
        private readonly TextureAtlasPosition face;

        public SignTex(ITexPositionSource wood, TextureAtlasPosition face)
        {
            this.wood = wood;
            this.face = face;
        }

        public Size2i AtlasSize
        {
            get { return wood.AtlasSize; }
        }

        public TextureAtlasPosition this[string code]
        {
            // Only the exact code "face" is redirected; for example "wood" or "side" is looked up
            // in the wood source unchanged.
            get { return code == "face" ? face : wood[code]; }
        }
    }

    /// <summary>
    /// A lantern: metal, glass, deco and grid override their codes, and anything else falls back
    /// to the source's own texture (ignoring the unknown placeholder), then the extra dictionary.
    /// </summary>
    private class LanternTex : ITexPositionSource
    {
        private readonly ICoreClientAPI                            capi;
        private readonly ITexPositionSource                        src;
        /// <summary>
        /// Each override may be null, which sends that code on down the fallback chain.
        /// </summary>
        private readonly TextureAtlasPosition?                     metal;
        private readonly TextureAtlasPosition?                     glass;
        private readonly TextureAtlasPosition?                     deco;
        private readonly TextureAtlasPosition?                     grid;
        /// <summary>
        /// Position that src returns for a texture it lacks; Own treats it as a miss.
        /// </summary>
        private readonly TextureAtlasPosition?                     unknown;
        /// <summary>
        /// Extra code-to-position map, consulted only after src fails.
        /// </summary>
        private readonly Dictionary<string, TextureAtlasPosition>? own;

        public LanternTex(ICoreClientAPI capi, ITexPositionSource src, TextureAtlasPosition? metal, TextureAtlasPosition? glass, TextureAtlasPosition? deco, TextureAtlasPosition? grid, Dictionary<string, TextureAtlasPosition>? own, TextureAtlasPosition? unknown)
        {
            this.capi = capi;
            this.src = src;
            this.metal = metal;
            this.glass = glass;
            this.deco = deco;
            this.grid = grid;
            this.own = own;
            this.unknown = unknown;
        }

        public Size2i AtlasSize
        {
            get { return capi.BlockTextureAtlas.Size; }
        }

        /// <summary>
        /// Example: for "deco" with deco null and metal set, the answer is metal; with both null it
        /// is Own("deco"). For an unlisted code the order reverses, Own first and metal second. The
        /// result is null when every step in the chain is null.
        /// </summary>
        public TextureAtlasPosition this[string code]
        {
            get
            {
                switch (code)
                {
                case "material":
                case "lining":
                    return (metal ?? Own(code))!;
                case "glass":
                    return (glass ?? Own(code))!;
                case "material-deco":
                case "deco":
                    return (deco ?? metal ?? Own(code))!;
                case "material-grid":
                case "material-diamond":
                    return (grid ?? metal ?? Own(code))!;
                default:
                    return (Own(code) ?? metal)!;
                }
            }
        }

        /// <summary>
        /// Answers from src unless src returns null or the unknown placeholder, then from the own
        /// dictionary; null when neither has the code.
        /// </summary>
        private TextureAtlasPosition? Own(string code)
        {
            TextureAtlasPosition found = src[code];
            // ReferenceEquals compares identity, so only the very same object as unknown is
            // rejected, not an equal-looking position.
            if (found != null && !ReferenceEquals(found, unknown))
            {
                return found;
            }
            if (own == null || !own.TryGetValue(code, out TextureAtlasPosition? mapped))
            {
                return null;
            }
            return mapped;
        }
    }
}
