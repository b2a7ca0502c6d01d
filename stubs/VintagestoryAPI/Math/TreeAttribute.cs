// Stand-in for the game's API (Vintagestory.API.Datastructures): tree attributes (keyed, nested, binary-serializable).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        IAttribute[] Values { get; }
        string[] Keys { get; }

        bool HasAttribute(string key);
        void RemoveAttribute(string key);

        int GetInt(string key, int defaultValue = 0);
        int? TryGetInt(string key);
        void SetInt(string key, int value);
        long GetLong(string key, long defaultValue = 0);
        long? TryGetLong(string key);
        void SetLong(string key, long value);
        float GetFloat(string key, float defaultValue = 0);
        float? TryGetFloat(string key);
        void SetFloat(string key, float value);
        double GetDouble(string key, double defaultValue = 0);
        double? TryGetDouble(string key);
        void SetDouble(string key, double value);
        bool GetBool(string key, bool defaultValue = false);
        bool? TryGetBool(string key);
        void SetBool(string key, bool value);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
        byte[] GetBytes(string key, byte[] defaultValue = null);
        void SetBytes(string key, byte[] value);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        void SetItemstack(string key, ItemStack itemstack);
        void SetAttribute(string key, IAttribute value);

        new ITreeAttribute Clone();
        void MergeTree(ITreeAttribute sourceTree);
        byte[] ToBytes();
        void FromBytes(byte[] data);
        bool Equals(IWorldAccessor worldForResolve, IAttribute attr, params string[] ignorePaths);
    }

    /// <summary>
    /// Ordered map of key → attribute. Binary form: per entry the attribute id (byte), the key (string)
    /// and the value; a 0 byte ends the tree.
    /// </summary>
    public class TreeAttribute : ITreeAttribute
    {
        protected Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();
        protected List<string> order = new List<string>();

        public IAttribute this[string key]
        {
            get => key != null && attributes.TryGetValue(key, out IAttribute a) ? a : null;
            set => SetAttribute(key, value);
        }

        public int Count => attributes.Count;
        public IAttribute[] Values => order.Select(k => attributes[k]).ToArray();
        public string[] Keys => order.ToArray();

        public bool HasAttribute(string key) => key != null && attributes.ContainsKey(key);

        public virtual void RemoveAttribute(string key)
        {
            if (key != null && attributes.Remove(key)) order.Remove(key);
        }

        public virtual void SetAttribute(string key, IAttribute value)
        {
            if (value == null) { RemoveAttribute(key); return; }
            if (!attributes.ContainsKey(key)) order.Add(key);
            attributes[key] = value;
        }

        // Numeric getters accept any numeric attribute stored under the key.
        public int? TryGetInt(string key) => this[key] switch
        {
            IntAttribute a => a.value,
            LongAttribute a => (int)a.value,
            FloatAttribute a => (int)a.value,
            DoubleAttribute a => (int)a.value,
            _ => null
        };

        public long? TryGetLong(string key) => this[key] switch
        {
            LongAttribute a => a.value,
            IntAttribute a => a.value,
            FloatAttribute a => (long)a.value,
            DoubleAttribute a => (long)a.value,
            _ => null
        };

        public float? TryGetFloat(string key) => this[key] switch
        {
            FloatAttribute a => a.value,
            DoubleAttribute a => (float)a.value,
            IntAttribute a => a.value,
            LongAttribute a => a.value,
            _ => null
        };

        public double? TryGetDouble(string key) => this[key] switch
        {
            DoubleAttribute a => a.value,
            FloatAttribute a => a.value,
            IntAttribute a => a.value,
            LongAttribute a => a.value,
            _ => null
        };

        public bool? TryGetBool(string key) => this[key] is BoolAttribute a ? a.value : null;

        public int GetInt(string key, int defaultValue = 0) => TryGetInt(key) ?? defaultValue;
        public long GetLong(string key, long defaultValue = 0) => TryGetLong(key) ?? defaultValue;
        public float GetFloat(string key, float defaultValue = 0) => TryGetFloat(key) ?? defaultValue;
        public double GetDouble(string key, double defaultValue = 0) => TryGetDouble(key) ?? defaultValue;
        public bool GetBool(string key, bool defaultValue = false) => TryGetBool(key) ?? defaultValue;
        public string GetString(string key, string defaultValue = null) => this[key] is StringAttribute a && a.value != null ? a.value : defaultValue;
        public byte[] GetBytes(string key, byte[] defaultValue = null) => this[key] is ByteArrayAttribute a ? a.value : defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => this[key] is ItemstackAttribute a ? a.value : defaultValue;

        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (this[key] is ITreeAttribute t) return t;
            var tree = new TreeAttribute();
            SetAttribute(key, tree);
            return tree;
        }

        public void SetInt(string key, int value) => SetAttribute(key, new IntAttribute(value));
        public void SetLong(string key, long value) => SetAttribute(key, new LongAttribute(value));
        public void SetFloat(string key, float value) => SetAttribute(key, new FloatAttribute(value));
        public void SetDouble(string key, double value) => SetAttribute(key, new DoubleAttribute(value));
        public void SetBool(string key, bool value) => SetAttribute(key, new BoolAttribute(value));
        public void SetString(string key, string value) => SetAttribute(key, new StringAttribute(value));
        public void SetBytes(string key, byte[] value) => SetAttribute(key, new ByteArrayAttribute(value));
        public void SetItemstack(string key, ItemStack itemstack) => SetAttribute(key, new ItemstackAttribute(itemstack));

        /// <summary>Copies every entry of the source into this tree; sub-trees are merged key by key.</summary>
        public void MergeTree(ITreeAttribute sourceTree)
        {
            if (sourceTree == null) return;
            foreach (KeyValuePair<string, IAttribute> kv in sourceTree)
            {
                if (kv.Value is ITreeAttribute src && this[kv.Key] is ITreeAttribute dst) dst.MergeTree(src);
                else SetAttribute(kv.Key, kv.Value.Clone());
            }
        }

        public virtual TreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (string k in order) copy.SetAttribute(k, attributes[k].Clone());
            return copy;
        }

        ITreeAttribute ITreeAttribute.Clone() => Clone();
        IAttribute IAttribute.Clone() => Clone();

        public int GetAttributeId() => AttributeIds.Tree;
        public object GetValue() => this;

        public void ToBytes(BinaryWriter stream)
        {
            foreach (string k in order)
            {
                IAttribute a = attributes[k];
                stream.Write((byte)a.GetAttributeId());
                stream.Write(k);
                a.ToBytes(stream);
            }
            stream.Write((byte)AttributeIds.End);
        }

        public void FromBytes(BinaryReader stream)
        {
            attributes.Clear();
            order.Clear();
            while (true)
            {
                int id = stream.ReadByte();
                if (id == AttributeIds.End) break;
                string key = stream.ReadString();
                IAttribute a = AttributeIds.Create(id);
                a.FromBytes(stream);
                SetAttribute(key, a);
            }
        }

        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) ToBytes(w);
            return ms.ToArray();
        }

        public void FromBytes(byte[] data)
        {
            using var ms = new MemoryStream(data);
            using var r = new BinaryReader(ms);
            FromBytes(r);
        }

        public static TreeAttribute CreateFromBytes(byte[] data)
        {
            var tree = new TreeAttribute();
            if (data != null && data.Length > 0) tree.FromBytes(data);
            return tree;
        }

        public string ToJsonToken()
        {
            var sb = new StringBuilder("{ ");
            bool first = true;
            foreach (string k in order)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(Newtonsoft.Json.JsonConvert.ToString(k)).Append(": ").Append(attributes[k].ToJsonToken());
            }
            return sb.Append(" }").ToString();
        }

        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr) => Equals(worldForResolve, attr, new string[0]);

        /// <summary>Same keys and equal values, skipping the given keys (paths "a/b" reach into sub-trees).</summary>
        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr, params string[] ignorePaths)
        {
            if (attr is not ITreeAttribute other) return false;
            return SameAs(worldForResolve, this, other, "", ignorePaths ?? new string[0]);
        }

        private static bool SameAs(IWorldAccessor world, ITreeAttribute a, ITreeAttribute b, string prefix, string[] ignore)
        {
            var keys = new HashSet<string>(a.Keys);
            keys.UnionWith(b.Keys);
            foreach (string k in keys)
            {
                string path = prefix + k;
                if (ignore.Contains(path)) continue;
                IAttribute x = a[k], y = b[k];
                if (x == null || y == null) return false;
                if (x is ITreeAttribute tx && y is ITreeAttribute ty)
                {
                    if (!SameAs(world, tx, ty, path + "/", ignore)) return false;
                }
                else if (!x.Equals(world, y)) return false;
            }
            return true;
        }

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator()
        {
            foreach (string k in order.ToArray()) yield return new KeyValuePair<string, IAttribute>(k, attributes[k]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => ToJsonToken();
    }

    /// <summary>A tree whose changes are sent to the other side (entity watched attributes); dirty paths are collected here.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        public bool AllDirty;
        public readonly HashSet<string> DirtyPaths = new HashSet<string>();

        public override void SetAttribute(string key, IAttribute value)
        {
            base.SetAttribute(key, value);
            DirtyPaths.Add(key);
        }

        public override void RemoveAttribute(string key)
        {
            base.RemoveAttribute(key);
            DirtyPaths.Add(key);
        }

        /// <summary>
        /// In this stub, this only adds the path to DirtyPaths. The game's SyncedTreeAttribute also
        /// runs the modified listeners registered for that path.
        /// </summary>
        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
        public void MarkAllDirty() => AllDirty = true;
    }
}
