// Stand-in for the game's API (Vintagestory.API.Client): the tesselator, the default block meshes, the chunk mesh pool and shape texture sources.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>Turns shapes, blocks and items into meshes.</summary>
    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateItem(Item item, out MeshData modeldata);
        void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource);

        /// <summary>Tesselates a shape with the collectible's own textures.</summary>
        void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
        /// <summary>Tesselates a shape with the given texture source; meshRotationDeg turns it about the block centre.</summary>
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);
        void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata);

        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
        ITexPositionSource GetTextureSource(Item item, bool returnNullWhenMissing = false);
    }

    /// <summary>Cached default meshes of blocks.</summary>
    public interface ITesselatorManager
    {
        MeshData GetDefaultBlockMesh(Block block);
    }

    /// <summary>Everything that steers one TesselateShape call.</summary>
    public class TesselationMetaData
    {
        public ITexPositionSource TexSource;
        public string TypeForLogging;
        public Vec3f MeshRotationDeg;
        public int GeneralGlowLevel;
        public byte ClimateColorMapId;
        public byte SeasonColorMapId;
        public int? QuantityElements;
        /// <summary>Only these elements (by name, "*" suffix = with children) are tesselated.</summary>
        public string[] SelectiveElements;
        /// <summary>These elements (by name) are left out.</summary>
        public string[] IgnoreElements;
        public Dictionary<string, int[]> TexturesSizes;
        public bool WithJointIds;
        public bool WithDamageEffect;
    }

    /// <summary>Climate and season colour map of a mesh.</summary>
    public struct ColorMapData
    {
        public byte ClimateMapIndex;
        public byte SeasonMapIndex;

        public ColorMapData(byte climateMapIndex, byte seasonMapIndex)
        {
            ClimateMapIndex = climateMapIndex;
            SeasonMapIndex = seasonMapIndex;
        }
    }

    /// <summary>The chunk tesselator's collector of block entity meshes.</summary>
    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodLevel = 1);
        /// <summary>Adds the mesh transformed by a column-major 4x4 matrix.</summary>
        void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1);
        void AddMeshData(MeshData data, ColorMapData colorMapData, int lodLevel = 1);
    }

    /// <summary>Texture source for a shape's own textures (Shape.Textures), inserted into the block atlas on demand.</summary>
    public class ShapeTextureSource : ITexPositionSource
    {
        readonly ICoreClientAPI capi;
        readonly Shape shape;
        readonly string filenameForLogging;
        public Dictionary<string, CompositeTexture> textures = new Dictionary<string, CompositeTexture>();

        public ShapeTextureSource(ICoreClientAPI capi, Shape shape, string filenameForLogging)
        {
            this.capi = capi;
            this.shape = shape;
            this.filenameForLogging = filenameForLogging;
        }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                AssetLocation loc = null;
                if (textures.TryGetValue(textureCode, out var ct)) loc = ct.Base;
                else if (shape?.Textures != null && shape.Textures.TryGetValue(textureCode, out var l)) loc = l;
                if (loc == null)
                {
                    capi.Logger.Warning("Shape {0} has no texture {1}", filenameForLogging, textureCode);
                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }
                var pos = capi.BlockTextureAtlas[loc];
                if (pos == null) capi.BlockTextureAtlas.GetOrInsertTexture(loc, out _, out pos);
                return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
    }
}
