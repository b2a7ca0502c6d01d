// Stand-in for the game's API (Vintagestory.API.Common): assets and the asset manager.
using Newtonsoft.Json;
using Vintagestory.API.Client;

namespace Vintagestory.API.Common
{
    /// <summary>A loaded asset file; the stand-in game implements it.</summary>
    public interface IAsset
    {
        /// <summary>The file parsed as JSON.</summary>
        T ToObject<T>(JsonSerializerSettings settings = null);
        /// <summary>The file decoded as an image.</summary>
        BitmapExternal ToBitmap(ICoreClientAPI capi);
    }

    /// <summary>Finds assets by location; the stand-in game implements it.</summary>
    public interface IAssetManager
    {
        bool Exists(AssetLocation location);
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
    }
}
