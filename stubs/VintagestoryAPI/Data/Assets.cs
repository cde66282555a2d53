/*
 * Stand-in for part of the game engine's API (not the real engine): asset locations ("domain:path"),
 * the asset manager interface, and one loaded asset whose bytes read as JSON or decode as a PNG
 * bitmap. The stand-in game makes an Asset for each file it serves.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using SkiaSharp;
using Vintagestory.API.Client;

namespace Vintagestory.API.Common
{
    /* Reads as "domain:path" from JSON (an item type's textures); a bare path means "game". */
    [JsonConverter(typeof(AssetLocationJsonConverter))]
    public class AssetLocation
    {
        public string Domain { get; set; }
        public string Path { get; set; }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath.IndexOf(':');
            Domain = i < 0 ? "game" : domainAndPath.Substring(0, i);
            Path = domainAndPath.Substring(i + 1);
        }

        public static AssetLocation Create(string locationOrPath, string defaultDomain) =>
            locationOrPath.Contains(':') ? new AssetLocation(locationOrPath) : new AssetLocation(defaultDomain, locationOrPath);

        public AssetLocation Clone() => new AssetLocation(Domain, Path);

        public AssetLocation WithPathPrefixOnce(string prefix)
        {
            if (!Path.StartsWith(prefix, StringComparison.Ordinal)) Path = prefix + Path;
            return this;
        }

        public AssetLocation WithPathAppendixOnce(string appendix)
        {
            if (!Path.EndsWith(appendix, StringComparison.Ordinal)) Path += appendix;
            return this;
        }

        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation o && o.Domain == Domain && o.Path == Path;
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public static explicit operator string(AssetLocation loc) => loc?.ToString();
    }

    sealed class AssetLocationJsonConverter : JsonConverter<AssetLocation>
    {
        public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer) =>
            reader.Value is string s ? new AssetLocation(s) : null;

        public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
    }

    /* A location handed to the texture atlas; it compares equal to the plain location. */
    public class AssetLocationAndSource : AssetLocation
    {
        public AssetLocationAndSource(AssetLocation loc) : base(loc.Domain, loc.Path) { }
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
        T ToObject<T>();
        BitmapExternal ToBitmap(ICoreClientAPI capi);
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
    }

    public class Asset : IAsset
    {
        public AssetLocation Location { get; }
        public byte[] Data { get; }

        public Asset(AssetLocation location, byte[] data) { Location = location; Data = data; }

        // Asset JSON is lenient (unquoted keys, comments); a leading byte-order mark is dropped.
        public T ToObject<T>() => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Data).TrimStart('\uFEFF'));

        public BitmapExternal ToBitmap(ICoreClientAPI capi) => new BitmapExternal(Data);
    }

    /* A decoded PNG; Pixels are ARGB ints with straight (not premultiplied) alpha. */
    public class BitmapExternal : IDisposable
    {
        readonly SKBitmap bmp;

        public BitmapExternal(byte[] png)
        {
            var info = SKBitmap.DecodeBounds(png);
            bmp = SKBitmap.Decode(png, new SKImageInfo(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        }

        public int Width => bmp.Width;
        public int Height => bmp.Height;
        public int[] Pixels => Array.ConvertAll(bmp.Pixels, c => (int)(uint)c);
        public void Dispose() => bmp.Dispose();
    }
}
