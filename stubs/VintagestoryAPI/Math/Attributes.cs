// Stand-in for the game's API (Vintagestory.API.Datastructures): the attribute values a tree holds.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    /// <summary>One value in a tree attribute; knows its binary form and its JSON form.</summary>
    public interface IAttribute
    {
        int GetAttributeId();
        object GetValue();
        void ToBytes(BinaryWriter stream);
        void FromBytes(BinaryReader stream);
        IAttribute Clone();
        string ToJsonToken();
        bool Equals(IWorldAccessor worldForResolve, IAttribute attr);
    }

    /// <summary>Attribute ids of the binary format (one byte before each key).</summary>
    internal static class AttributeIds
    {
        public const int End = 0, Int = 1, Long = 2, Double = 3, Float = 4, String = 5, Tree = 6, Itemstack = 7,
            Bytes = 8, Bool = 9, LongArray = 10;

        /// <summary>
        /// This stub knows only these ten kinds, and any other id throws. The game's own tree
        /// attributes also have array kinds, such as string, int and float arrays, so bytes the
        /// game writes with those cannot be read back here.
        /// </summary>
        public static IAttribute Create(int id)
        {
            switch (id)
            {
                case Int: return new IntAttribute();
                case Long: return new LongAttribute();
                case Double: return new DoubleAttribute();
                case Float: return new FloatAttribute();
                case String: return new StringAttribute();
                case Tree: return new TreeAttribute();
                case Itemstack: return new ItemstackAttribute();
                case Bytes: return new ByteArrayAttribute();
                case Bool: return new BoolAttribute();
                case LongArray: return new LongArrayAttribute();
                default: throw new InvalidDataException("Unknown attribute id " + id);
            }
        }
    }

    /// <summary>Shared base of the scalar attributes: a public <c>value</c> field.</summary>
    public abstract class ScalarAttribute<T> : IAttribute
    {
        public T value;

        public abstract int GetAttributeId();
        public object GetValue() => value;
        public abstract void ToBytes(BinaryWriter stream);
        public abstract void FromBytes(BinaryReader stream);
        public abstract IAttribute Clone();
        public virtual string ToJsonToken() => JsonConvert.ToString(value);
        public virtual bool Equals(IWorldAccessor worldForResolve, IAttribute attr) =>
            attr is ScalarAttribute<T> o && Equals(o.value, value);
        public override string ToString() => value?.ToString() ?? "";
    }

    public class IntAttribute : ScalarAttribute<int>
    {
        public IntAttribute() { }
        public IntAttribute(int value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.Int;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadInt32();
        public override IAttribute Clone() => new IntAttribute(value);
        public override string ToJsonToken() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class LongAttribute : ScalarAttribute<long>
    {
        public LongAttribute() { }
        public LongAttribute(long value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.Long;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadInt64();
        public override IAttribute Clone() => new LongAttribute(value);
        public override string ToJsonToken() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class DoubleAttribute : ScalarAttribute<double>
    {
        public DoubleAttribute() { }
        public DoubleAttribute(double value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.Double;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadDouble();
        public override IAttribute Clone() => new DoubleAttribute(value);
    }

    public class FloatAttribute : ScalarAttribute<float>
    {
        public FloatAttribute() { }
        public FloatAttribute(float value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.Float;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadSingle();
        public override IAttribute Clone() => new FloatAttribute(value);
    }

    public class BoolAttribute : ScalarAttribute<bool>
    {
        public BoolAttribute() { }
        public BoolAttribute(bool value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.Bool;
        public override void ToBytes(BinaryWriter stream) => stream.Write(value);
        public override void FromBytes(BinaryReader stream) => value = stream.ReadBoolean();
        public override IAttribute Clone() => new BoolAttribute(value);
        public override string ToJsonToken() => value ? "true" : "false";
    }

    public class StringAttribute : ScalarAttribute<string>
    {
        public StringAttribute() { }
        public StringAttribute(string value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.String;
        public override void ToBytes(BinaryWriter stream)
        {
            stream.Write(value != null);
            if (value != null) stream.Write(value);
        }
        public override void FromBytes(BinaryReader stream) => value = stream.ReadBoolean() ? stream.ReadString() : null;
        public override IAttribute Clone() => new StringAttribute(value);
        public override string ToJsonToken() => value == null ? "null" : JsonConvert.ToString(value);
    }

    public class ByteArrayAttribute : ScalarAttribute<byte[]>
    {
        public ByteArrayAttribute() { }
        public ByteArrayAttribute(byte[] value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.Bytes;
        public override void ToBytes(BinaryWriter stream)
        {
            byte[] v = value ?? new byte[0];
            stream.Write(v.Length);
            stream.Write(v);
        }
        public override void FromBytes(BinaryReader stream) => value = stream.ReadBytes(stream.ReadInt32());
        public override IAttribute Clone() => new ByteArrayAttribute(value == null ? null : (byte[])value.Clone());
        public override string ToJsonToken() => JsonConvert.ToString(Convert.ToBase64String(value ?? new byte[0]));
        public override bool Equals(IWorldAccessor worldForResolve, IAttribute attr) =>
            attr is ByteArrayAttribute o && (value ?? new byte[0]).SequenceEqual(o.value ?? new byte[0]);
    }

    public class LongArrayAttribute : ScalarAttribute<long[]>
    {
        public LongArrayAttribute() { value = new long[0]; }
        public LongArrayAttribute(long[] value) { this.value = value; }
        public override int GetAttributeId() => AttributeIds.LongArray;
        public override void ToBytes(BinaryWriter stream)
        {
            long[] v = value ?? new long[0];
            stream.Write(v.Length);
            foreach (long l in v) stream.Write(l);
        }
        public override void FromBytes(BinaryReader stream)
        {
            value = new long[stream.ReadInt32()];
            for (int i = 0; i < value.Length; i++) value[i] = stream.ReadInt64();
        }
        public override IAttribute Clone() => new LongArrayAttribute(value == null ? null : (long[])value.Clone());
        public override string ToJsonToken() => JsonConvert.SerializeObject(value ?? new long[0]);
        public override bool Equals(IWorldAccessor worldForResolve, IAttribute attr) =>
            attr is LongArrayAttribute o && (value ?? new long[0]).SequenceEqual(o.value ?? new long[0]);
    }

    /// <summary>An item stack inside a tree (e.g. inventory slots, bag contents).</summary>
    public class ItemstackAttribute : IAttribute
    {
        public ItemStack value;

        public ItemstackAttribute() { }
        public ItemstackAttribute(ItemStack value) { this.value = value; }

        public int GetAttributeId() => AttributeIds.Itemstack;
        public object GetValue() => value;

        public void ToBytes(BinaryWriter stream)
        {
            stream.Write(value == null);
            if (value != null) value.ToBytes(stream);
        }

        public void FromBytes(BinaryReader stream)
        {
            value = stream.ReadBoolean() ? null : new ItemStack(stream);
        }

        public IAttribute Clone() => new ItemstackAttribute(value?.Clone());

        public string ToJsonToken()
        {
            if (value == null) return "null";
            return "{ \"type\": " + JsonConvert.ToString(value.Class == EnumItemClass.Block ? "block" : "item")
                + ", \"code\": " + JsonConvert.ToString(value.Collectible?.Code?.ToString())
                + ", \"stacksize\": " + value.StackSize
                + (value.Attributes != null && value.Attributes.Count > 0 ? ", \"attributes\": " + value.Attributes.ToJsonToken() : "")
                + " }";
        }

        public bool Equals(IWorldAccessor worldForResolve, IAttribute attr)
        {
            if (attr is not ItemstackAttribute o) return false;
            if (value == null || o.value == null) return value == null && o.value == null;
            return value.StackSize == o.value.StackSize && value.Equals(worldForResolve, o.value);
        }
    }
}
