/*
 * The stand-in game (not the real game): client drawing, plain. The tesselator turns a shape into a
 * MeshData with one quad per element face, asking the texture source for each face's texture; the
 * block atlas runs an insert's factory once per location and keeps the bitmap; uploads hand out mesh
 * refs; render calls and shader uniforms are recorded, nothing is drawn. Each tick the client
 * tesselates the cells marked dirty again, through their entities' OnTesselation; RenderStack draws
 * a stack as a hand or slot does. The wind is one vector the game holds; the rain map is the top
 * non-air block of each column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace StandIn;

public partial class StandInGame
{
    public Vec3d Wind = new(0, 0, 0);
}

public partial class ClientApi
{
    GameTesselator tesselator;
    GameAtlas atlas;
    GameRender render;
    public ITesselatorAPI Tesselator => tesselator ??= new GameTesselator(this);
    public IBlockTextureAtlasAPI BlockTextureAtlas => atlas ??= new GameAtlas(Game.Assets);
    public IRenderAPI Render => render ??= new GameRender();
    public GameAtlas Atlas => (GameAtlas)BlockTextureAtlas;
    public GameRender Renderer => (GameRender)Render;
    // Each block's chunk mesh, as last tesselated.
    public readonly Dictionary<BlockPos, MeshData> TerrainMeshes = new();

    // A client frame tesselates again the cells marked dirty since the last one.
    public void TesselateDirty()
    {
        var ba = World.BlockAccessor;
        foreach (var pos in ba.DirtyBlocks.ToList())
        {
            var pool = new GameMeshPool();
            ba.GetBlockEntity(pos)?.OnTesselation(pool, Tesselator);
            if (ba.GetBlock(pos).Id == 0) TerrainMeshes.Remove(pos); else TerrainMeshes[pos] = pool.Mesh;
        }
        ba.DirtyBlocks.Clear();
    }

    public ItemRenderInfo RenderStack(ItemStack stack, EnumItemRenderTarget target)
    {
        var info = new ItemRenderInfo();
        stack.Collectible.OnBeforeRender(this, stack, target, ref info);
        if (info.ModelRef != null) Render.RenderMultiTextureMesh(info.ModelRef, "tex");
        return info;
    }
}

public partial class GameBlockAccessor
{
    public int GetRainMapHeightAt(BlockPos pos)
        => chunks.Values.SelectMany(c => c.Blocks.Keys).Where(p => p.X == pos.X && p.Z == pos.Z).Select(p => p.Y).DefaultIfEmpty(0).Max();

    public Vec3d GetWindSpeedAt(BlockPos pos) => new(world.Api.Game.Wind.X, world.Api.Game.Wind.Y, world.Api.Game.Wind.Z);
}

public class GameMeshPool : ITerrainMeshPool
{
    public readonly MeshData Mesh = new();
    public void AddMeshData(MeshData data) => Mesh.AddMeshData(data);
}

public partial class GameTesselator : ITesselatorAPI
{
    readonly ClientApi capi;

    public GameTesselator(ClientApi capi) { this.capi = capi; }

    // Per face: the axis it faces along, whether it sits at the element's far end, and its name.
    static readonly (string name, int axis, bool far)[] Faces =
        { ("north", 2, false), ("east", 0, true), ("south", 2, true), ("west", 0, false), ("up", 1, true), ("down", 1, false) };

    public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null)
    {
        modeldata = new MeshData();
        foreach (var e in shapeBase.Elements ?? Array.Empty<ShapeElement>()) AddElement(modeldata, e, new double[3], texSource);
        if (meshRotationDeg != null)
            modeldata.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), meshRotationDeg.X * GameMath.DEG2RAD, meshRotationDeg.Y * GameMath.DEG2RAD, meshRotationDeg.Z * GameMath.DEG2RAD);
    }

    // Coordinates are in sixteenths, children relative to their parent's From; an element turns, with its
    // children, about its RotationOrigin.
    void AddElement(MeshData into, ShapeElement e, double[] offset, ITexPositionSource texSource)
    {
        var from = e.From.Select((v, i) => (float)((v + offset[i]) / 16)).ToArray();
        var to = e.To.Select((v, i) => (float)((v + offset[i]) / 16)).ToArray();
        var mesh = new MeshData();
        foreach (var (name, axis, far) in Faces)
        {
            if (e.Faces == null || !e.Faces.TryGetValue(name, out var face)) continue;
            var tex = texSource[face.Texture?.TrimStart('#')] ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            int a = (axis + 1) % 3, b = (axis + 2) % 3;
            var quad = new MeshData { xyz = new float[12], Indices = new[] { 0, 1, 2, 0, 2, 3 }, RenderPassesAndExtraBits = new short[1] };
            quad.Uv = new[] { tex.x1, tex.y1, tex.x2, tex.y1, tex.x2, tex.y2, tex.x1, tex.y2 };
            for (int v = 0; v < 4; v++)
            {
                quad.xyz[v * 3 + axis] = far ? to[axis] : from[axis];
                quad.xyz[v * 3 + a] = v is 1 or 2 ? to[a] : from[a];
                quad.xyz[v * 3 + b] = v >= 2 ? to[b] : from[b];
            }
            quad.VerticesCount = 4; quad.IndicesCount = 6; quad.RenderPassCount = 1;
            mesh.AddMeshData(quad);
        }
        foreach (var child in e.Children ?? Array.Empty<ShapeElement>())
            AddElement(mesh, child, e.From.Select((v, i) => v + offset[i]).ToArray(), texSource);
        if (e.RotationOrigin != null)
            mesh.Rotate(new Vec3f((float)((e.RotationOrigin[0] + offset[0]) / 16), (float)((e.RotationOrigin[1] + offset[1]) / 16), (float)((e.RotationOrigin[2] + offset[2]) / 16)),
                (float)e.RotationX * GameMath.DEG2RAD, (float)e.RotationY * GameMath.DEG2RAD, (float)e.RotationZ * GameMath.DEG2RAD);
        into.AddMeshData(mesh);
    }

    public ITexPositionSource GetTextureSource(Block block, int altTextureNumber) => new GameTextureSource(capi, new());
    public ITexPositionSource GetTextureSource(Item item) => new GameTextureSource(capi, item.Textures ?? new());
}

// A collectible's own textures, inserted into the block atlas on first use; unknown codes get the unknown texture.
public class GameTextureSource : ITexPositionSource
{
    readonly ClientApi capi;
    readonly Dictionary<string, CompositeTexture> textures;

    public GameTextureSource(ClientApi capi, Dictionary<string, CompositeTexture> textures) { this.capi = capi; this.textures = textures; }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            if (textureCode == null || !textures.TryGetValue(textureCode, out var tex) || tex?.Base == null) return capi.BlockTextureAtlas.UnknownTexturePosition;
            capi.BlockTextureAtlas.GetOrInsertTexture(tex.Base, out _, out var pos);
            return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
        }
    }
}

// Textures sit in rows left to right; freed space is not reused.
public partial class GameAtlas : IBlockTextureAtlasAPI
{
    readonly GameAssets assets;
    int x, y, rowHeight;
    public Size2i Size { get; } = new(2048, 2048);
    public TextureAtlasPosition UnknownTexturePosition { get; }
    public readonly Dictionary<AssetLocation, (TextureAtlasPosition Pos, BakedBitmap Bitmap)> Textures = new();
    // The atlas numbers whose mip levels were regenerated, in order.
    public readonly List<int> MipRegens = new();

    public GameAtlas(GameAssets assets)
    {
        this.assets = assets;
        UnknownTexturePosition = Place(new BakedBitmap { Width = 16, Height = 16, TexturePixels = new int[256] });
    }

    TextureAtlasPosition Place(BakedBitmap bmp)
    {
        if (x + bmp.Width > Size.Width) { x = 0; y += rowHeight; rowHeight = 0; }
        if (bmp.Width > Size.Width || y + bmp.Height > Size.Height) return null;
        var pos = new TextureAtlasPosition
        {
            x1 = (float)x / Size.Width, y1 = (float)y / Size.Height,
            x2 = (float)(x + bmp.Width) / Size.Width, y2 = (float)(y + bmp.Height) / Size.Height
        };
        x += bmp.Width;
        rowHeight = Math.Max(rowHeight, bmp.Height);
        return pos;
    }

    // Without a factory the texture is the PNG asset textures/<path>.png of the location's domain (a
    // location that already is that full asset path is taken as it is).
    public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate)
    {
        textureSubId = 0;
        if (Textures.TryGetValue(path, out var hit)) { texPos = hit.Pos; return true; }
        onCreate ??= () => assets.TryGet(path.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png")) is { } asset
            ? Baked(asset.ToBitmap(null)) : null;
        var bmp = onCreate();
        texPos = bmp == null ? null : Place(bmp);
        if (texPos == null) return false;
        Textures[path.Clone()] = (texPos, bmp);
        return true;
    }

    static BakedBitmap Baked(BitmapExternal b)
    {
        using (b) return new BakedBitmap { Width = b.Width, Height = b.Height, TexturePixels = b.Pixels };
    }

    public bool FreeTextureSpace(AssetLocationAndSource loc) => Textures.Remove(loc);
    public void RegenMipMaps(int atlasNumber) => MipRegens.Add(atlasNumber);
}

public partial class GameRender : IRenderAPI
{
    public IShaderProgram CurrentActiveShader { get; set; }
    public IStandardShaderProgram StandardShader { get; }
    public float[] CurrentModelviewMatrix { get; } = Identity();
    public float[] CurrentProjectionMatrix { get; } = Identity();
    public float[] CameraMatrixOriginf { get; } = Identity();
    public Vec4f AmbientColor { get; } = new(1, 1, 1, 1);
    public Vec4f FogColor { get; } = new(1, 1, 1, 1);
    public float FogMin => 0;
    public float FogDensity => 0;
    public bool CullFace = true;
    public readonly Dictionary<MultiTextureMeshRef, MeshData> Uploaded = new();
    // Each draw: the mesh, its sampler name and whether faces were culled.
    public readonly List<(MultiTextureMeshRef Mesh, string Sampler, bool Culled)> Rendered = new();

    public GameRender() { StandardShader = new GameShader(this); }

    static float[] Identity() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    public void GlDisableCullFace() => CullFace = false;
    public void GlEnableCullFace() => CullFace = true;

    public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
    {
        var mmr = new MultiTextureMeshRef();
        Uploaded[mmr] = data.Clone();
        return mmr;
    }

    // A freed mesh can no longer be drawn.
    public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName)
    {
        if (mmr.Disposed) throw new ObjectDisposedException(nameof(MultiTextureMeshRef));
        Rendered.Add((mmr, textureSampleName, CullFace));
    }
}

// Keeps the last value of each uniform; setting one needs the program in use.
public partial class GameShader : IStandardShaderProgram
{
    readonly GameRender render;
    public readonly Dictionary<string, object> Uniforms = new();

    public GameShader(GameRender render) { this.render = render; }

    public void Use() => render.CurrentActiveShader = this;
    public void Stop() { if (render.CurrentActiveShader == this) render.CurrentActiveShader = null; }

    void Set(string name, object value)
    {
        if (render.CurrentActiveShader != this) throw new InvalidOperationException("Uniform " + name + " set on a shader not in use");
        Uniforms[name] = value;
    }

    public void Uniform(string uniformName, int value) => Set(uniformName, value);
    public void Uniform(string uniformName, float value) => Set(uniformName, value);
    public void Uniform(string uniformName, float x, float y, float z) => Set(uniformName, new[] { x, y, z });
    public void Uniform(string uniformName, float x, float y, float z, float w) => Set(uniformName, new[] { x, y, z, w });
    public void Uniform(string uniformName, Vec4f value) => Set(uniformName, new[] { value.X, value.Y, value.Z, value.W });
    public void UniformMatrix(string uniformName, float[] matrix) => Set(uniformName, (float[])matrix.Clone());
}
