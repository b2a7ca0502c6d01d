// Stand-in for the game's API (Vintagestory.API.Common): model shapes (elements, textures, animations) read from shape JSON files.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public class Shape
    {
        public ShapeElement[] Elements;
        // Texture codes to texture locations; TryGet gives a location without domain the shape's domain.
        [JsonProperty(ItemConverterType = typeof(AssetLocationConverter))]
        public Dictionary<string, AssetLocation> Textures;
        public int TextureWidth = 16;
        public int TextureHeight = 16;
        public Dictionary<string, int[]> TextureSizes = new Dictionary<string, int[]>();
        public Animation[] Animations;

        // Loads a shape file (e.g. domain:shapes/block/x.json); null when missing or unreadable.
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            IAsset asset = api?.Assets?.TryGet(shapePath);
            if (asset == null) return null;
            try
            {
                Shape shape = asset.ToObject<Shape>();
                if (shape?.Textures != null)
                {
                    foreach (AssetLocation loc in shape.Textures.Values)
                    {
                        if (loc != null && !loc.HasDomain()) loc.Domain = shapePath.Domain;
                    }
                }
                return shape;
            }
            catch (Exception e)
            {
                api.Logger?.Warning("Shape {0} could not be read: {1}", shapePath, e.Message);
                return null;
            }
        }
    }

    // One box of a shape, in 1/16 block units, with its children.
    public class ShapeElement
    {
        public string Name;
        public double[] From;
        public double[] To;
        public double RotationX;
        public double RotationY;
        public double RotationZ;
        public double[] RotationOrigin;
        public ShapeElement[] Children;
        // The faces drawn, by face code (north, east, south, west, up, down); all six when null.
        public Dictionary<string, ShapeElementFace> Faces;
        [JsonIgnore] public ShapeElement ParentElement;
    }

    // One drawn face of an element: its texture code ("#name") and UV in texture pixels.
    public class ShapeElementFace
    {
        public string Texture;
        public float[] Uv;
    }

    // A shape animation: keyframes that move or turn named elements.
    public class Animation
    {
        public string Code;
        public AnimationKeyFrame[] KeyFrames;
    }

    public class AnimationKeyFrame
    {
        public Dictionary<string, AnimationKeyFrameElement> Elements;
    }

    // The change of one element at a keyframe (null where unchanged).
    public class AnimationKeyFrameElement
    {
        public double? OffsetX;
        public double? OffsetY;
        public double? OffsetZ;
        public double? RotationX;
        public double? RotationY;
        public double? RotationZ;
    }

    // Reads "domain:path" or "path" strings as asset locations (the domain left unset when not given).
    class AssetLocationConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(AssetLocation);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType != JsonToken.String) return null;
            return new AssetLocation((string)reader.Value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.ToString());
        }
    }
}
