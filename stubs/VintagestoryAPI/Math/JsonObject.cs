// Stand-in for the game's API (Vintagestory.API.Datastructures): a read-only view over a JSON token.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    /// <summary>Wraps a Newtonsoft token; missing members give an empty object whose As... calls return the default.</summary>
    public class JsonObject
    {
        protected JToken token;

        public JsonObject(JToken token) { this.token = token; }

        public JToken Token { get => token; set => token = value; }

        public JsonObject this[string key]
        {
            get
            {
                if (token is JObject o && o.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out JToken v)) return new JsonObject(v);
                return new JsonObject(null);
            }
        }

        public bool Exists => token != null && token.Type != JTokenType.Null && token.Type != JTokenType.Undefined;

        public bool KeyExists(string key) => token is JObject o && o.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out _);

        public bool IsArray() => token is JArray;

        public bool IsTrue(string attrName) => this[attrName].AsBool(false);

        public string AsString(string defaultValue = null)
        {
            if (!Exists) return defaultValue;
            return token is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
        }

        public int AsInt(int defaultValue = 0)
        {
            if (token is not JValue v || v.Value == null) return defaultValue;
            try { return Convert.ToInt32(v.Value is string s ? double.Parse(s, CultureInfo.InvariantCulture) : v.Value, CultureInfo.InvariantCulture); }
            catch (Exception) { return defaultValue; }
        }

        public float AsFloat(float defaultValue = 0) => (float)AsDouble(defaultValue);

        public double AsDouble(double defaultValue = 0)
        {
            if (token is not JValue v || v.Value == null) return defaultValue;
            try { return Convert.ToDouble(v.Value, CultureInfo.InvariantCulture); }
            catch (Exception) { return defaultValue; }
        }

        public bool AsBool(bool defaultValue = false)
        {
            if (token is not JValue v || v.Value == null) return defaultValue;
            if (v.Value is bool b) return b;
            if (v.Value is string s && bool.TryParse(s, out bool sb)) return sb;
            return defaultValue;
        }

        public JsonObject[] AsArray()
        {
            if (token is not JArray arr) return null;
            var res = new JsonObject[arr.Count];
            for (int i = 0; i < arr.Count; i++) res[i] = new JsonObject(arr[i]);
            return res;
        }

        /// <summary>The array as T[]; with a default domain, strings without a domain get it prefixed.</summary>
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null)
        {
            if (token is not JArray arr) return defaultValue;
            try
            {
                var res = new T[arr.Count];
                for (int i = 0; i < arr.Count; i++)
                {
                    object v = arr[i].ToObject<T>();
                    if (defaultDomain != null && v is string s && !s.Contains(':')) v = defaultDomain + ":" + s;
                    res[i] = (T)v;
                }
                return res;
            }
            catch (Exception) { return defaultValue; }
        }

        /// <summary>
        /// The domain argument is ignored in this stub; the game's JsonObject uses it when
        /// deserialising asset locations that have no domain of their own.
        /// </summary>
        public T AsObject<T>(T defaultValue = default, string domain = null)
        {
            if (!Exists) return defaultValue;
            try { return token.ToObject<T>(); }
            catch (Exception) { return defaultValue; }
        }

        public JsonObject Clone() => new JsonObject(token?.DeepClone());

        /// <summary>Converts the JSON into tree attributes (objects → trees, numbers, strings, booleans).</summary>
        public IAttribute ToAttribute() => ToAttribute(token);

        private static IAttribute ToAttribute(JToken t)
        {
            switch (t)
            {
                case JObject o:
                    var tree = new TreeAttribute();
                    foreach (KeyValuePair<string, JToken> kv in o)
                    {
                        IAttribute a = ToAttribute(kv.Value);
                        if (a != null) tree[kv.Key] = a;
                    }
                    return tree;
                case JValue v when v.Type == JTokenType.Integer:
                    long l = Convert.ToInt64(v.Value, CultureInfo.InvariantCulture);
                    return l >= int.MinValue && l <= int.MaxValue ? new IntAttribute((int)l) : new LongAttribute(l);
                case JValue v when v.Type == JTokenType.Float:
                    return new DoubleAttribute(Convert.ToDouble(v.Value, CultureInfo.InvariantCulture));
                case JValue v when v.Type == JTokenType.Boolean:
                    return new BoolAttribute((bool)v.Value);
                case JValue v when v.Type == JTokenType.String:
                    return new StringAttribute((string)v.Value);
                // Arrays, nulls and any other token kinds give null in this stub, so a tree drops
                // such members; the game's JsonObject also turns JSON arrays into array
                // attributes.
                default:
                    return null;
            }
        }

        public override string ToString() => AsString();
    }
}
