// Stand-in game (the host): reads block, item and entity type files from the asset folders and
// expands them as the game does: variant groups multiply into codes, "…ByType" keys pick the
// first entry whose wildcard matches the code, and "{group}" in strings takes the variant's state.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Host;

public class TypeVariant
{
    public string Domain;
    public string Code;                       // path part, e.g. "stall-tray-north"
    public Dictionary<string, string> Variant = new();
    public JObject Json;                      // resolved: no ByType keys left
    public string Full => Domain + ":" + Code;
}

public static class AssetTypes
{
    static readonly JsonLoadSettings LoadSettings = new() { CommentHandling = CommentHandling.Ignore };

    public static JToken ReadJson(string file) => JToken.Parse(File.ReadAllText(file), LoadSettings);

    /// <summary>Every resolved variant of every type file under domain/folder.</summary>
    public static List<TypeVariant> Load(string domainDir, string domain, string folder)
    {
        var list = new List<TypeVariant>();
        var dir = Path.Combine(domainDir, folder);
        if (!Directory.Exists(dir)) return list;
        foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var tok = ReadJson(f);
            foreach (var o in tok is JArray a ? a.OfType<JObject>() : new[] { (JObject)tok })
                if (o["enabled"]?.Value<bool>() != false) list.AddRange(Expand(o, domain));
        }
        return list;
    }

    public static IEnumerable<TypeVariant> Expand(JObject type, string domain)
    {
        string baseCode = type["code"]!.Value<string>();
        var combos = new List<List<(string group, string state)>> { new() };
        if (type["variantgroups"] is JArray groups)
            foreach (JObject g in groups)
            {
                var gcode = g["code"]!.Value<string>();
                var states = (g["states"] as JArray)?.Select(s => s.Value<string>()).ToList() ?? new List<string>();
                combos = combos.SelectMany(c => states.Select(s => c.Append((gcode, s)).ToList())).ToList();
            }
        var skip = (type["skipVariants"] as JArray)?.Select(s => s.Value<string>()).ToList();
        var allow = (type["allowedVariants"] as JArray)?.Select(s => s.Value<string>()).ToList();
        foreach (var c in combos)
        {
            var code = baseCode + string.Concat(c.Select(p => "-" + p.state));
            if (skip != null && skip.Any(w => Match(w, code))) continue;
            if (allow != null && !allow.Any(w => Match(w, code))) continue;
            var v = new TypeVariant { Domain = domain, Code = code };
            foreach (var p in c) v.Variant[p.group] = p.state;
            var json = (JObject)type.DeepClone();
            json.Remove("variantgroups");
            v.Json = (JObject)Resolve(json, code, v.Variant);
            v.Json["code"] = code;
            yield return v;
        }
    }

    /// <summary>Picks ByType entries for this code and fills "{group}" placeholders, at any depth.</summary>
    static JToken Resolve(JToken t, string code, Dictionary<string, string> variant)
    {
        switch (t)
        {
            case JObject o:
                var res = new JObject();
                foreach (var p in o.Properties().ToList())
                {
                    if (p.Name.EndsWith("ByType") && p.Value is JObject byType)
                    {
                        var hit = byType.Properties().FirstOrDefault(e => Match(e.Name, code));
                        if (hit != null) res[p.Name[..^6]] = Resolve(hit.Value, code, variant);
                        continue;
                    }
                    if (!res.ContainsKey(p.Name)) res[p.Name] = Resolve(p.Value, code, variant);
                }
                return res;
            case JArray a:
                return new JArray(a.Select(x => Resolve(x, code, variant)));
            case JValue v when v.Type == JTokenType.String:
                var s = v.Value<string>();
                return s.Contains('{') ? new JValue(Regex.Replace(s, @"\{(\w+)\}", m => variant.TryGetValue(m.Groups[1].Value, out var st) ? st : m.Value)) : v.DeepClone();
            default:
                return t.DeepClone();
        }
    }

    /// <summary>Wildcard match of a (domain-less) code: '*' matches any run; "@regex" is a regex.</summary>
    public static bool Match(string pattern, string code)
    {
        var i = pattern.IndexOf(':');
        if (i >= 0) pattern = pattern[(i + 1)..];
        if (pattern.StartsWith('@')) return Regex.IsMatch(code, "^" + pattern[1..] + "$");
        return Regex.IsMatch(code, "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$");
    }
}
