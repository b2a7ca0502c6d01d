// Stand-in game (the host): fills a block or item (or an entity type) from its resolved JSON, as the
// game's loader does: known keys by name (case-insensitive), asset locations in the file's domain,
// attributes as JsonObject, behaviours made from their registered classes.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Host;

public static class TypeLoader
{
    class AssetLocationConverter : JsonConverter
    {
        readonly string domain;
        public AssetLocationConverter(string domain) { this.domain = domain; }
        public override bool CanConvert(Type t) => t == typeof(AssetLocation);
        public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
        {
            var v = r.Value as string;
            if (v == null) return null;
            return v.Contains(':') ? new AssetLocation(v) : new AssetLocation(domain, v);
        }
        public override void WriteJson(JsonWriter w, object value, JsonSerializer s) => w.WriteValue(value?.ToString());
    }

    class JsonObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(JsonObject);
        public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s) => new JsonObject(JToken.Load(r));
        public override void WriteJson(JsonWriter w, object value, JsonSerializer s) => ((JsonObject)value).Token.WriteTo(w);
    }

    public static JsonSerializer Serializer(string domain)
    {
        var s = new JsonSerializer { MissingMemberHandling = MissingMemberHandling.Ignore };
        s.Converters.Add(new AssetLocationConverter(domain));
        s.Converters.Add(new JsonObjectConverter());
        s.Converters.Add(new StringEnumConverter());
        return s;
    }

    static readonly HashSet<string> Special = new(StringComparer.OrdinalIgnoreCase)
    {
        "code", "class", "variantgroups", "behaviors", "entityBehaviors", "collisionbox", "selectionbox",
        "collisionboxes", "selectionboxes", "attributes", "variant", "creativeinventory", "enabled", "sidesolid",
        "storageFlags", "tool", "textures", "texture", "shape", "lightHsv"
    };

    public static void Fill(SideApi side, CollectibleObject c, TypeVariant tv)
    {
        var json = tv.Json;
        var ser = Serializer(tv.Domain);
        c.Code = new AssetLocation(tv.Domain, tv.Code);
        foreach (var (k, v) in tv.Variant) c.Variant[k] = v;
        c.Attributes = json["attributes"] is JToken at ? new JsonObject(at) : new JsonObject(new JObject());
        if (json["storageFlags"] is JToken sf) c.StorageFlags = (EnumItemStorageFlags)sf.Value<int>();
        if (json["tool"] is JToken tool) c.Tool = Enum.Parse<EnumTool>(tool.Value<string>(), true);
        var members = c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
            .Concat(c.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite));
        foreach (var p in json.Properties())
        {
            if (Special.Contains(p.Name)) continue;
            var m = members.FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
            if (m == null) continue;
            var type = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
            object val;
            try { val = p.Value.ToObject(type, ser); }
            catch (Exception e) { side.Log.Warning("{0}: key {1}: {2}", tv.Full, p.Name, e.Message); continue; }
            if (m is FieldInfo fi) fi.SetValue(c, val); else ((PropertyInfo)m).SetValue(c, val);
        }
        if (c is Block b) FillBlock(side, b, tv, ser);
        if (c is Item it)
        {
            if (json["shape"] is JToken sh) it.Shape = sh.ToObject<CompositeShape>(ser);
            if (json["textures"] is JObject tx) it.Textures = tx.ToObject<Dictionary<string, CompositeTexture>>(ser);
            else if (json["texture"] is JToken t1) it.Textures["all"] = t1.ToObject<CompositeTexture>(ser);
        }
    }

    static void FillBlock(SideApi side, Block b, TypeVariant tv, JsonSerializer ser)
    {
        var json = tv.Json;
        b.EntityClass = json["entityClass"]?.Value<string>();
        if (json["shape"] is JToken sh) b.Shape = sh.ToObject<CompositeShape>(ser);
        if (json["textures"] is JObject tx) b.Textures = tx.ToObject<Dictionary<string, CompositeTexture>>(ser);
        if (json["lightHsv"] is JArray hsv) b.LightHsv = hsv.Select(x => (byte)x.Value<int>()).ToArray();
        Cuboidf[] Boxes(string one, string many)
        {
            if (json[many] is JArray arr) return arr.ToObject<Cuboidf[]>(ser);
            if (json.ContainsKey(one)) return json[one].Type == JTokenType.Null ? null : new[] { json[one].ToObject<Cuboidf>(ser) };
            return null;
        }
        if (json.ContainsKey("collisionbox") || json.ContainsKey("collisionboxes")) b.CollisionBoxes = Boxes("collisionbox", "collisionboxes");
        if (json.ContainsKey("selectionbox") || json.ContainsKey("selectionboxes")) b.SelectionBoxes = Boxes("selectionbox", "selectionboxes");
        if (json["sidesolid"] is JObject ss)
        {
            bool all = ss["all"]?.Value<bool>() ?? true;
            for (int i = 0; i < 6; i++) b.SideSolid[i] = ss[BlockFacing.ALLFACES[i].Code]?.Value<bool>() ?? all;
        }
        if (json["behaviors"] is JArray bhs)
        {
            var list = new List<BlockBehavior>();
            foreach (JObject bh in bhs)
            {
                var name = bh["name"]!.Value<string>();
                if (!side.BlockBehaviorClasses.TryGetValue(name, out var t)) { side.Log.Warning("{0}: block behavior {1} not registered", tv.Full, name); continue; }
                var inst = (BlockBehavior)Activator.CreateInstance(t, b);
                inst.Initialize(new JsonObject(bh["properties"] ?? new JObject()));
                list.Add(inst);
            }
            b.BlockBehaviors = list.ToArray();
        }
        if (json["entityBehaviors"] is JArray ebhs)
            b.BlockEntityBehaviors = ebhs.OfType<JObject>().Select(o => new BlockEntityBehaviorType { Name = o["name"]!.Value<string>(), properties = new JsonObject(o["properties"] ?? new JObject()) }).ToArray();
    }

    public static EntityProperties EntityProps(TypeVariant tv)
    {
        var json = tv.Json;
        var p = new EntityProperties
        {
            Code = new AssetLocation(tv.Domain, tv.Code),
            Class = json["class"]?.Value<string>() ?? "EntityAgent",
            Attributes = new JsonObject(json["attributes"] ?? new JObject()),
        };
        foreach (var (k, v) in tv.Variant) p.Variant[k] = v;
        p.Client.BehaviorsAsJsonObj = (json["client"]?["behaviors"] as JArray)?.Select(x => new JsonObject(x)).ToArray() ?? Array.Empty<JsonObject>();
        p.Server.BehaviorsAsJsonObj = (json["server"]?["behaviors"] as JArray)?.Select(x => new JsonObject(x)).ToArray() ?? Array.Empty<JsonObject>();
        if (json["client"]?["animations"] is JArray anims)
            foreach (JObject a in anims)
            {
                var meta = a.ToObject<AnimationMetaData>(Serializer(tv.Domain));
                if (meta?.Code != null) p.Client.AnimationsByMetaCode[meta.Code] = meta;
            }
        if (json["eyeHeight"] is JToken eh) p.EyeHeight = eh.Value<double>();
        return p;
    }
}
