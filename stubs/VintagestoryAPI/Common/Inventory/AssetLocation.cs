// Stand-in for the game's API (Vintagestory.API.Common): asset locations ("domain:path").
using System;

namespace Vintagestory.API.Common
{
    /// <summary>A domain and a path; the domain defaults to "game".</summary>
    public class AssetLocation : IEquatable<AssetLocation>, IComparable<AssetLocation>
    {
        public const string GameDomain = "game";

        private string domain;
        private string path;

        public AssetLocation() { }

        public AssetLocation(string domainAndPath)
        {
            if (domainAndPath == null) return;
            int colon = domainAndPath.IndexOf(':');
            if (colon >= 0)
            {
                domain = colon > 0 ? domainAndPath.Substring(0, colon).ToLowerInvariant() : null;
                // The path keeps its letter case here while the domain is lowercased; the game's
                // AssetLocation lowercases the path too, so "Block/Foo" and "block/foo" are equal
                // there but not in this stub.
                path = domainAndPath.Substring(colon + 1);
            }
            else
            {
                path = domainAndPath;
            }
        }

        public AssetLocation(string domain, string path)
        {
            this.domain = string.IsNullOrEmpty(domain) ? null : domain.ToLowerInvariant();
            this.path = path;
        }

        public static AssetLocation Create(string domainAndPath, string defaultDomain = GameDomain)
        {
            if (domainAndPath == null) return null;
            if (domainAndPath.IndexOf(':') < 0) return new AssetLocation(defaultDomain, domainAndPath);
            return new AssetLocation(domainAndPath);
        }

        public string Domain
        {
            get { return domain ?? GameDomain; }
            set { domain = string.IsNullOrEmpty(value) ? null : value.ToLowerInvariant(); }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public bool HasDomain() => domain != null;

        public bool Valid => !string.IsNullOrEmpty(path) && path.IndexOf(':') < 0;

        public bool IsWildCard => path != null && (path.Contains('*') || path.StartsWith("@"));

        /// <summary>Code part by index when the path is split at '-'.</summary>
        public string FirstCodePart(int index = 0)
        {
            if (path == null) return null;
            string[] parts = path.Split('-');
            return index < parts.Length ? parts[index] : null;
        }

        public string FirstPathPart(int index = 0)
        {
            if (path == null) return null;
            string[] parts = path.Split('/');
            return index < parts.Length ? parts[index] : null;
        }

        public bool BeginsWith(string domain, string partialPath) => Domain == domain && path != null && path.StartsWith(partialPath);

        public bool PathStartsWith(string partialPath) => path != null && path.StartsWith(partialPath);

        public bool EndsWith(string ending) => path != null && path.EndsWith(ending);

        public virtual AssetLocation Clone() => new AssetLocation(domain, path);

        public AssetLocation CopyWithPath(string newPath) => new AssetLocation(domain, newPath);

        public AssetLocation CopyWithPathPrefixAndAppendix(string prefix, string appendix) => new AssetLocation(domain, prefix + path + appendix);

        public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix) => Clone().WithPathPrefixOnce(prefix).WithPathAppendixOnce(appendix);

        // The With... methods change this location and return it, as the game does.
        public AssetLocation WithPath(string newPath) { path = newPath; return this; }

        public AssetLocation WithPathPrefix(string prefix) { path = prefix + path; return this; }

        public AssetLocation WithPathPrefixOnce(string prefix)
        {
            if (path == null || !path.StartsWith(prefix)) path = prefix + path;
            return this;
        }

        public AssetLocation WithPathAppendix(string appendix) { path = path + appendix; return this; }

        public AssetLocation WithPathAppendixOnce(string appendix)
        {
            if (path == null || !path.EndsWith(appendix)) path = path + appendix;
            return this;
        }

        public AssetLocation WithoutPathAppendix(string appendix)
        {
            if (path != null && path.EndsWith(appendix)) path = path.Substring(0, path.Length - appendix.Length);
            return this;
        }

        public AssetLocation WithDomain(string newDomain) { Domain = newDomain; return this; }

        /// <summary>Matches a location whose path may hold '*' wildcards (or a regex after '@').</summary>
        public bool WildCardMatch(AssetLocation other)
        {
            if (other == null) return false;
            if (this == other) return true;
            if (Domain != other.Domain || path == null || other.path == null) return false;
            return WildMatch(path, other.path);
        }

        public bool WildCardMatch(AssetLocation other, string pathAsRegex)
        {
            if (other == null || Domain != other.Domain || other.path == null) return false;
            return System.Text.RegularExpressions.Regex.IsMatch(other.path, "^" + pathAsRegex + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static bool WildMatch(string pattern, string text)
        {
            if (pattern.StartsWith("@"))
            {
                return System.Text.RegularExpressions.Regex.IsMatch(text, "^" + pattern.Substring(1) + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            if (!pattern.Contains('*')) return string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase);
            string rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public string ToShortString() => Domain == GameDomain ? path : Domain + ":" + path;

        public override string ToString() => Domain + ":" + path;

        public bool Equals(AssetLocation other)
        {
            if (other is null) return false;
            return Domain == other.Domain && path == other.path;
        }

        public override bool Equals(object obj) => obj is AssetLocation other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Domain, path);

        public int CompareTo(AssetLocation other) => string.CompareOrdinal(ToString(), other?.ToString());

        public static bool operator ==(AssetLocation a, AssetLocation b)
        {
            if (a is null) return b is null;
            return a.Equals(b);
        }

        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);

        public static implicit operator AssetLocation(string s) => s == null ? null : new AssetLocation(s);
    }

    /// <summary>An asset location that also names where it was asked for.</summary>
    public class AssetLocationAndSource : AssetLocation
    {
        public string Source;

        public AssetLocationAndSource(string domainAndPath) : base(domainAndPath) { }

        public AssetLocationAndSource(AssetLocation loc) : base(loc?.Domain, loc?.Path) { }

        public AssetLocationAndSource(AssetLocation loc, string source) : base(loc?.Domain, loc?.Path) { Source = source; }

        public override AssetLocation Clone() => new AssetLocationAndSource(this, Source);
    }
}
