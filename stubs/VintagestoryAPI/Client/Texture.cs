// Stand-in for the game's API (Vintagestory.API.Client): texture atlas positions, atlases, texture sources, bitmaps and loaded textures.
using System;
using System.Collections.Generic;
using SkiaSharp;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>Where a texture sits in an atlas, in 0..1 atlas coordinates.</summary>
    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public byte atlasNumber;
        public short reloadIteration;
        public float x1;
        public float y1;
        public float x2;
        public float y2;

        public TextureAtlasPosition Clone()
        {
            return (TextureAtlasPosition)MemberwiseClone();
        }
    }

    /// <summary>Resolves a shape's texture code to an atlas position.</summary>
    public interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
        Size2i AtlasSize { get; }
    }

    /// <summary>A texture loaded into graphics memory (the stand-in keeps only its id and size).</summary>
    public class LoadedTexture : IDisposable
    {
        protected ICoreClientAPI capi;
        public int TextureId;
        public int Width;
        public int Height;
        public bool Disposed;

        public LoadedTexture(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height)
        {
            this.capi = capi;
            TextureId = textureId;
            Width = width;
            Height = height;
        }

        public virtual void Dispose()
        {
            TextureId = 0;
            Disposed = true;
        }
    }

    /// <summary>Pixels of an image, ARGB ints (blue in the low byte), row by row.</summary>
    public interface IBitmap
    {
        int Width { get; }
        int Height { get; }
        int[] Pixels { get; }
    }

    /// <summary>A bitmap made from code: pixels, width and height.</summary>
    public class BakedBitmap : IBitmap
    {
        public int[] TexturePixels;
        public int Width;
        public int Height;

        int IBitmap.Width => Width;
        int IBitmap.Height => Height;
        public int[] Pixels => TexturePixels;

        public int GetPixel(int x, int y) => TexturePixels[y * Width + x];
    }

    /// <summary>A bitmap decoded from an image file.</summary>
    public class BitmapExternal : BitmapRef
    {
        public SKBitmap bmp;

        public BitmapExternal(SKBitmap bmp)
        {
            this.bmp = bmp;
        }

        /// <summary>Decodes png (or other image) bytes (as IAsset.ToBitmap does); an undecodable file gives a 1x1 transparent bitmap.</summary>
        public BitmapExternal(byte[] data)
        {
            bmp = data == null ? null : SKBitmap.Decode(data);
            if (bmp == null)
            {
                bmp = new SKBitmap(1, 1);
                bmp.SetPixel(0, 0, SKColors.Transparent);
            }
        }

        public override int Width => bmp.Width;
        public override int Height => bmp.Height;

        public override int[] Pixels
        {
            get
            {
                var px = new int[Width * Height];
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                        px[y * Width + x] = (int)(uint)bmp.GetPixel(x, y);
                return px;
            }
        }

        public SKColor GetPixel(int x, int y) => bmp.GetPixel(x, y);

        public override void Dispose()
        {
            bmp?.Dispose();
        }
    }

    /// <summary>A texture atlas: positions by sub id and by texture location, and insertion of new textures.</summary>
    public interface ITextureAtlasAPI
    {
        /// <summary>All atlas positions, by texture sub id.</summary>
        TextureAtlasPosition[] Positions { get; }
        /// <summary>The atlas textures in graphics memory.</summary>
        List<LoadedTexture> AtlasTextures { get; }
        /// <summary>The position of a texture already in the atlas, or null.</summary>
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        Size2i Size { get; }

        /// <summary>Inserts the texture at that location (loaded from its file) unless present; false if it could not be loaded.</summary>
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<IBitmap> onCreate = null, float alphaTest = 0f);
        /// <summary>Inserts the composite texture (with its overlays) unless present.</summary>
        bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f);
        /// <summary>Inserts a bitmap as a new texture; false if the atlas is full.</summary>
        bool InsertTexture(IBitmap bmp, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f);
        /// <summary>Loads the texture file (with its overlays) as a bitmap.</summary>
        BitmapRef LoadCompositeBitmap(AssetLocationAndSource path);
    }

    public interface IBlockTextureAtlasAPI : ITextureAtlasAPI
    {
    }

    public interface IItemTextureAtlasAPI : ITextureAtlasAPI
    {
    }

    /// <summary>An opened bitmap that must be disposed.</summary>
    public abstract class BitmapRef : IBitmap, IDisposable
    {
        public abstract int Width { get; }
        public abstract int Height { get; }
        public abstract int[] Pixels { get; }
        public virtual void Dispose() { }
    }
}
