/*
 * Stand-in for the game engine's mesh data (not the real engine): vertex positions (xyz, 3 floats a
 * vertex), texture coordinates (Uv, 2 floats a vertex), triangle indices, and one render pass per
 * face. The transforms change the positions in place and return the mesh.
 */
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public class MeshData
{
    public float[] xyz = Array.Empty<float>();
    public float[] Uv = Array.Empty<float>();
    public int[] Indices = Array.Empty<int>();
    public short[] RenderPassesAndExtraBits = Array.Empty<short>();
    public int VerticesCount, IndicesCount, RenderPassCount;

    /* Appends the other mesh; its indices are shifted past this mesh's vertices. */
    public MeshData AddMeshData(MeshData data)
    {
        int baseV = VerticesCount;
        xyz = Cat(xyz, VerticesCount * 3, data.xyz, data.VerticesCount * 3);
        Uv = Cat(Uv, VerticesCount * 2, data.Uv, data.VerticesCount * 2);
        var idx = new int[data.IndicesCount];
        for (int i = 0; i < idx.Length; i++) idx[i] = data.Indices[i] + baseV;
        Indices = Cat(Indices, IndicesCount, idx, idx.Length);
        RenderPassesAndExtraBits = Cat(RenderPassesAndExtraBits, RenderPassCount, data.RenderPassesAndExtraBits, data.RenderPassCount);
        VerticesCount += data.VerticesCount;
        IndicesCount += data.IndicesCount;
        RenderPassCount += data.RenderPassCount;
        return this;
    }

    static T[] Cat<T>(T[] a, int na, T[] b, int nb)
    {
        var r = new T[na + nb];
        Array.Copy(a, r, na);
        Array.Copy(b, 0, r, na, nb);
        return r;
    }

    public MeshData Clone()
    {
        var m = (MeshData)MemberwiseClone();
        m.xyz = (float[])xyz.Clone();
        m.Uv = (float[])Uv.Clone();
        m.Indices = (int[])Indices.Clone();
        m.RenderPassesAndExtraBits = (short[])RenderPassesAndExtraBits.Clone();
        return m;
    }

    public MeshData Translate(float x, float y, float z)
    {
        for (int i = 0; i < VerticesCount * 3; i += 3) { xyz[i] += x; xyz[i + 1] += y; xyz[i + 2] += z; }
        return this;
    }

    public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
    {
        for (int i = 0; i < VerticesCount * 3; i += 3)
        {
            xyz[i] = origin.X + (xyz[i] - origin.X) * scaleX;
            xyz[i + 1] = origin.Y + (xyz[i + 1] - origin.Y) * scaleY;
            xyz[i + 2] = origin.Z + (xyz[i + 2] - origin.Z) * scaleZ;
        }
        return this;
    }

    /* Rotates about origin by radians, around X first, then Y, then Z. */
    public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
    {
        float cx = MathF.Cos(radX), sx = MathF.Sin(radX), cy = MathF.Cos(radY), sy = MathF.Sin(radY);
        float cz = MathF.Cos(radZ), sz = MathF.Sin(radZ);
        for (int i = 0; i < VerticesCount * 3; i += 3)
        {
            float x = xyz[i] - origin.X, y = xyz[i + 1] - origin.Y, z = xyz[i + 2] - origin.Z;
            (y, z) = (y * cx - z * sx, y * sx + z * cx);
            (x, z) = (x * cy + z * sy, -x * sy + z * cy);
            (x, y) = (x * cz - y * sz, x * sz + y * cz);
            xyz[i] = x + origin.X; xyz[i + 1] = y + origin.Y; xyz[i + 2] = z + origin.Z;
        }
        return this;
    }
}
