// Stand-in for the game's API (Vintagestory.API.Config): translations, global constants, runtime settings.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Util;

namespace Vintagestory.API.Config
{
    /// <summary>
    /// Translations per language code; keys are stored as "domain:key". A key asked for without a domain
    /// is looked up in "game". Missing keys return the key itself.
    /// </summary>
    public static class Lang
    {
        private static readonly Dictionary<string, Dictionary<string, string>> byLang = new Dictionary<string, Dictionary<string, string>>();

        public static string CurrentLocale { get; set; } = "en";
        public const string DefaultLocale = "en";

        /// <summary>Loads one lang file of a domain: keys with a domain prefix keep it, others get the file's domain.</summary>
        public static void Load(string lang, string domain, IDictionary<string, string> entries)
        {
            if (!byLang.TryGetValue(lang, out Dictionary<string, string> dict)) byLang[lang] = dict = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in entries)
                dict[kv.Key.Contains(':') ? kv.Key : (domain ?? "game") + ":" + kv.Key] = kv.Value;
        }

        /// <summary>Loads entries whose keys already carry their domain ("game" where they do not).</summary>
        public static void Load(string lang, IDictionary<string, string> entries) => Load(lang, "game", entries);

        /// <summary>Forgets every loaded translation.</summary>
        public static void Clear() => byLang.Clear();

        private static string FullKey(string key) => key.Contains(':') ? key : "game:" + key;

        private static string Lookup(string lang, string key)
        {
            if (key == null) return null;
            string full = FullKey(key);
            if (lang != null && byLang.TryGetValue(lang, out Dictionary<string, string> d) && d.TryGetValue(full, out string v)) return v;
            if (lang != DefaultLocale && byLang.TryGetValue(DefaultLocale, out d) && d.TryGetValue(full, out v)) return v;
            return null;
        }

        private static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0) return text;
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }

        public static string Get(string key, params object[] args) => GetL(CurrentLocale, key, args);

        public static string GetL(string langcode, string key, params object[] args) => Format(Lookup(langcode, key) ?? key, args);

        public static string GetIfExists(string key, params object[] args)
        {
            string v = Lookup(CurrentLocale, key);
            return v == null ? null : Format(v, args);
        }

        /// <summary>Like GetL, but also tries lang keys holding '*' wildcards when there is no exact key.</summary>
        public static string GetMatchingL(string langcode, string key, params object[] args)
        {
            string v = Lookup(langcode, key) ?? FindWildcard(langcode, key);
            return Format(v ?? key, args);
        }

        public static bool HasTranslation(string key, bool findWildcarded = true)
        {
            if (Lookup(CurrentLocale, key) != null) return true;
            return findWildcarded && FindWildcard(CurrentLocale, key) != null;
        }

        private static string FindWildcard(string lang, string key)
        {
            if (key == null) return null;
            string full = FullKey(key);
            foreach (string l in new[] { lang, DefaultLocale }.Distinct())
            {
                if (l == null || !byLang.TryGetValue(l, out Dictionary<string, string> d)) continue;
                foreach (KeyValuePair<string, string> kv in d)
                    if (kv.Key.Contains('*') && WildcardUtil.Match(kv.Key, full)) return kv.Value;
            }
            return null;
        }
    }

    public static class GlobalConstants
    {
        public const string DefaultDomain = "game";

        public const int GeneralChatGroup = 0;
        public const int InfoLogChatGroup = -2;

        public const string characterInvClassName = "character";
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
        public const string mousecursorInvClassName = "mouse";
        public const string creativeInvClassName = "creative";

        /// <summary>Stack attributes that do not make two stacks different.</summary>
        public static string[] IgnoredStackAttributes = { "temperature", "toolMode", "renderVariant" };
    }

    public static class RuntimeEnv
    {
        public static float GUIScale = 1f;
    }
}
