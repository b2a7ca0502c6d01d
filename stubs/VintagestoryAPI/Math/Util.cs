// Stand-in for the game's API (Vintagestory.API.Util, Vintagestory.API.Common): wildcards, the object cache, JSON helpers, array helpers.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>'*' matches any run of characters; a pattern starting with '@' is a regular expression.</summary>
        public static bool Match(string pattern, string text)
        {
            if (pattern == null || text == null) return false;
            if (pattern.StartsWith("@")) return Regex.IsMatch(text, "^" + pattern.Substring(1) + "$", RegexOptions.IgnoreCase);
            if (!pattern.Contains('*')) return string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase);
            return Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>Domains must be equal; the path may hold wildcards.</summary>
        public static bool Match(AssetLocation pattern, AssetLocation inCode)
        {
            if (pattern == null || inCode == null) return false;
            if (pattern.Domain != inCode.Domain) return false;
            return Match(pattern.Path, inCode.Path);
        }
    }

    public delegate T CreateCachableObjectDelegate<T>();

    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, CreateCachableObjectDelegate<T> createHandler)
        {
            if (api.ObjectCache.TryGetValue(key, out object obj) && obj is T t) return t;
            T made = createHandler();
            api.ObjectCache[key] = made;
            return made;
        }

        public static T TryGet<T>(ICoreAPI api, string key)
        {
            return api.ObjectCache.TryGetValue(key, out object obj) && obj is T t ? t : default;
        }

        public static void Delete(ICoreAPI api, string key)
        {
            if (key != null) api.ObjectCache.Remove(key);
        }
    }

    public static class ArrayExtensions
    {
        public static void Fill<T>(this T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }
}

namespace Vintagestory.API.Common
{
    public static class JsonUtil
    {
        public static T FromString<T>(string text) => JsonConvert.DeserializeObject<T>(text);
        public static string ToString<T>(T obj) => JsonConvert.SerializeObject(obj);
        public static T FromBytes<T>(byte[] data) => FromString<T>(Encoding.UTF8.GetString(data));
        public static byte[] ToBytes<T>(T obj) => Encoding.UTF8.GetBytes(ToString(obj));
    }
}
