/*
 * Stand-in for part of the game engine's API (not the real engine): the attribute tree that item
 * stacks and block entities keep their state in. Values are strings, ints, bools and nested trees;
 * ToBytes / CreateFromBytes write the tree in this stand-in's own small binary format.
 */
using System.Collections.Generic;
using System.IO;

namespace Vintagestory.API.Datastructures;

public interface IAttribute
{
    object GetValue();
}

public interface ITreeAttribute : IAttribute
{
    IAttribute this[string key] { get; set; }
    bool HasAttribute(string key);
    void RemoveAttribute(string key);
    ITreeAttribute GetTreeAttribute(string key);
    string GetString(string key, string defaultValue = null);
    int GetInt(string key, int defaultValue = 0);
    bool GetBool(string key, bool defaultValue = false);
    void SetString(string key, string value);
    void SetInt(string key, int value);
    void SetBool(string key, bool value);
    ITreeAttribute Clone();
}

public class TreeAttribute : ITreeAttribute
{
    /* A single string, int or bool stored under a key. */
    sealed class ValueAttribute : IAttribute
    {
        readonly object value;
        public ValueAttribute(object value) { this.value = value; }
        public object GetValue() => value;
    }

    // Type tags of the binary format: each entry is tag, name, value; a tree is its entries, then EndTag.
    const byte EndTag = 0, StringTag = 1, IntTag = 2, BoolTag = 3, TreeTag = 4;

    readonly Dictionary<string, IAttribute> values = new();

    public IAttribute this[string key]
    {
        get => values.TryGetValue(key, out var a) ? a : null;
        set => values[key] = value;
    }

    public object GetValue() => this;
    public bool HasAttribute(string key) => values.ContainsKey(key);
    public void RemoveAttribute(string key) => values.Remove(key);
    public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;
    public string GetString(string key, string defaultValue) => this[key]?.GetValue() is string s ? s : defaultValue;
    public int GetInt(string key, int defaultValue) => this[key]?.GetValue() is int i ? i : defaultValue;
    public bool GetBool(string key, bool defaultValue) => this[key]?.GetValue() is bool b ? b : defaultValue;
    public void SetString(string key, string value) => values[key] = new ValueAttribute(value);
    public void SetInt(string key, int value) => values[key] = new ValueAttribute(value);
    public void SetBool(string key, bool value) => values[key] = new ValueAttribute(value);
    public ITreeAttribute Clone() => CreateFromBytes(ToBytes());

    public byte[] ToBytes()
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) Write(w);
        return ms.ToArray();
    }

    public static TreeAttribute CreateFromBytes(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        return Read(r);
    }

    void Write(BinaryWriter w)
    {
        foreach (var (key, a) in values)
        {
            switch (a.GetValue())
            {
                case string s: w.Write(StringTag); w.Write(key); w.Write(s); break;
                case int i: w.Write(IntTag); w.Write(key); w.Write(i); break;
                case bool b: w.Write(BoolTag); w.Write(key); w.Write(b); break;
                case TreeAttribute t: w.Write(TreeTag); w.Write(key); t.Write(w); break;
            }
        }
        w.Write(EndTag);
    }

    static TreeAttribute Read(BinaryReader r)
    {
        var t = new TreeAttribute();
        for (byte tag = r.ReadByte(); tag != EndTag; tag = r.ReadByte())
        {
            string key = r.ReadString();
            t.values[key] = tag switch
            {
                StringTag => new ValueAttribute(r.ReadString()),
                IntTag => new ValueAttribute(r.ReadInt32()),
                BoolTag => new ValueAttribute(r.ReadBoolean()),
                TreeTag => Read(r),
                _ => throw new InvalidDataException("unknown attribute tag " + tag)
            };
        }
        return t;
    }
}
