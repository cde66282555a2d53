/*
 * Stand-in for part of the game engine's client API (not the real engine): rendering, shaders,
 * uploaded meshes, tesselation, texture sources and the texture atlas, with the small data
 * classes the mod fills or reads (BakedBitmap, TextureAtlasPosition, ItemRenderInfo). The stand-in
 * client implements the interfaces; nothing here draws.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface IRenderAPI
{
    IShaderProgram CurrentActiveShader { get; }
    IStandardShaderProgram StandardShader { get; }
    float[] CurrentModelviewMatrix { get; }
    float[] CurrentProjectionMatrix { get; }
    float[] CameraMatrixOriginf { get; }
    Vec4f AmbientColor { get; }
    Vec4f FogColor { get; }
    float FogMin { get; }
    float FogDensity { get; }
    void GlDisableCullFace();
    void GlEnableCullFace();
    MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
    void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName);
}

public interface IShaderProgram
{
    void Use();
    void Stop();
    void Uniform(string uniformName, int value);
    void Uniform(string uniformName, float value);
    void Uniform(string uniformName, float x, float y, float z);
    void Uniform(string uniformName, float x, float y, float z, float w);
    void Uniform(string uniformName, Vec4f value);
    void UniformMatrix(string uniformName, float[] matrix);
}

public interface IStandardShaderProgram : IShaderProgram { }

/* A mesh uploaded by IRenderAPI.UploadMultiTextureMesh; Dispose frees it once. */
public class MultiTextureMeshRef : IDisposable
{
    public bool Disposed { get; private set; }
    public void Dispose() => Disposed = true;
}

public enum EnumChunkRenderPass { Opaque, OpaqueNoCull }

public interface ITerrainMeshPool
{
    void AddMeshData(MeshData data);
}

public interface ITesselatorAPI
{
    void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null);
    void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource);
    ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0);
    ITexPositionSource GetTextureSource(Item item);
}

public interface ITesselatorManager
{
    MeshData GetDefaultBlockMesh(Block block);
}

public interface ITexPositionSource
{
    Size2i AtlasSize { get; }
    TextureAtlasPosition this[string textureCode] { get; }
}

/* Makes the bitmap for an atlas insert; called only when the location is not in the atlas yet. */
public delegate BakedBitmap CreateTextureDelegate();

public interface ITextureAtlasAPI
{
    Size2i Size { get; }
    TextureAtlasPosition UnknownTexturePosition { get; }
    bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null);
    bool FreeTextureSpace(AssetLocationAndSource loc);
    void RegenMipMaps(int atlasNumber);
}

public interface IBlockTextureAtlasAPI : ITextureAtlasAPI { }

/* Where a texture sits: which atlas texture, and its corners in atlas UV space. */
public class TextureAtlasPosition
{
    public int atlasNumber;
    public float x1, y1, x2, y2;
}

/* An in-memory bitmap: Width × Height ARGB pixels, row by row. */
public class BakedBitmap
{
    public int Width;
    public int Height;
    public int[] TexturePixels;
}

/* What an item or block stack is drawn with; OnBeforeRender may swap the model. */
public class ItemRenderInfo
{
    public MultiTextureMeshRef ModelRef;
    public bool CullFaces = true;
}
