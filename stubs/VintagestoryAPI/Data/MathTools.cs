/*
 * Stand-in for part of the game engine's API (not the real engine): block positions, small vectors,
 * the six block faces, boxes, and the few math helpers the mod calls. North is -Z, east +X, up +Y;
 * matrices are 4x4 float[16] in column-major order.
 */
using System;
using System.Numerics;

namespace Vintagestory.API.MathTools;

public class BlockPos
{
    public int X, Y, Z;
    public int dimension;

    public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

    public BlockPos Copy() => AddCopy(0, 0, 0);
    public BlockPos AddCopy(int x, int y, int z) => new BlockPos(X + x, Y + y, Z + z) { dimension = dimension };
    public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
    public BlockPos UpCopy(int length = 1) => AddCopy(0, length, 0);
    public BlockPos DownCopy(int length) => AddCopy(0, -length, 0);
    public BlockPos SubCopy(BlockPos pos) => AddCopy(-pos.X, -pos.Y, -pos.Z);
    public Vec3i ToVec3i() => new Vec3i(X, Y, Z);
    public Vec3d ToVec3d() => new Vec3d(X, Y, Z);

    public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
    public override string ToString() => X + ", " + Y + ", " + Z;
}

public class Vec3i
{
    public int X, Y, Z;
    public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
}

public class Vec3f
{
    public float X, Y, Z;
    public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public class Vec3d
{
    public double X, Y, Z;

    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
    public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    public double SquareDistanceTo(Vec3d pos) => SquareDistanceTo(pos.X, pos.Y, pos.Z);
    public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
}

public class Vec4f
{
    public float X, Y, Z, W;
    public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

public class Size2i
{
    public int Width, Height;
    public Size2i(int width, int height) { Width = width; Height = height; }
}

/// <summary>
/// Empty in this stub, unlike the engine's Cuboidi, which holds the integer corner coordinates of a
/// box.
/// </summary>
public class Cuboidi { }

public class BlockFacing
{
    public static readonly BlockFacing NORTH = new("north", 0, new Vec3i(0, 0, -1));
    public static readonly BlockFacing EAST = new("east", 1, new Vec3i(1, 0, 0));
    public static readonly BlockFacing SOUTH = new("south", 2, new Vec3i(0, 0, 1));
    public static readonly BlockFacing WEST = new("west", 3, new Vec3i(-1, 0, 0));
    public static readonly BlockFacing UP = new("up", 4, new Vec3i(0, 1, 0));
    public static readonly BlockFacing DOWN = new("down", 5, new Vec3i(0, -1, 0));
    public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

    public string Code { get; }
    public int Index { get; }
    public Vec3i Normali { get; }
    public bool IsHorizontal => Index < 4;
    // The horizontals are in turning order, so the opposite is two steps on; up and down swap.
    public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];

    BlockFacing(string code, int index, Vec3i normal) { Code = code; Index = index; Normali = normal; }

    public static BlockFacing FromCode(string code) => Array.Find(ALLFACES, f => f.Code == code);
}

public class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;

    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
    }

    /* The box around the 8 corners turned about origin by the angles in degrees, X then Y then Z (right-handed). */
    public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        for (int i = 0; i < 8; i++)
        {
            double x = ((i & 1) == 0 ? X1 : X2) - origin.X, y = ((i & 2) == 0 ? Y1 : Y2) - origin.Y, z = ((i & 4) == 0 ? Z1 : Z2) - origin.Z;
            Turn(ref y, ref z, degX);
            Turn(ref z, ref x, degY);
            Turn(ref x, ref y, degZ);
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
        }
        return new Cuboidf(Round(minX + origin.X), Round(minY + origin.Y), Round(minZ + origin.Z),
                           Round(maxX + origin.X), Round(maxY + origin.Y), Round(maxZ + origin.Z));
    }

    static void Turn(ref double a, ref double b, float deg)
    {
        double r = deg * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r), a0 = a;
        a = a * c - b * s;
        b = a0 * s + b * c;
    }

    // Drops the trigonometry's last-digit noise, so a quarter turn of 0..1 stays exactly 0..1.
    static float Round(double v) => (float)Math.Round(v, 5);
}

public static class GameMath
{
    public const float DEG2RAD = (float)(Math.PI / 180);

    public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;

    /* MurmurHash3 (x86, 32 bit, seed 0) of the three ints, reduced to [0, mod). */
    public static int MurmurHash3Mod(int x, int y, int z, int mod)
    {
        uint h = Mix(Mix(Mix(0, x), y), z) ^ 12;
        h ^= h >> 16; h *= 0x85ebca6b; h ^= h >> 13; h *= 0xc2b2ae35; h ^= h >> 16;
        return (int)(h % (uint)mod);
    }

    static uint Mix(uint h, int k)
    {
        uint m = BitOperations.RotateLeft((uint)k * 0xcc9e2d51, 15) * 0x1b873593;
        return BitOperations.RotateLeft(h ^ m, 13) * 5 + 0xe6546b64;
    }
}

public static class ColorUtil
{
    public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);

    /* Channels 0..1 packed as ARGB, the byte order the stand-in's bitmaps use. */
    public static int ColorFromRgba(double[] rgba) =>
        Byte(rgba[3]) << 24 | Byte(rgba[0]) << 16 | Byte(rgba[1]) << 8 | Byte(rgba[2]);

    static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
}

public static class Mat4f
{
    /* output = left × right; output may be either input. */
    public static float[] Multiply(float[] output, float[] left, float[] right)
    {
        var m = new float[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                for (int k = 0; k < 4; k++)
                    m[col * 4 + row] += left[k * 4 + row] * right[col * 4 + k];
        Array.Copy(m, output, 16);
        return output;
    }
}

public class Matrixf
{
    public float[] Values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    public Matrixf Set(float[] values) { Array.Copy(values, Values, 16); return this; }
    public Matrixf Mul(float[] matrix) { Mat4f.Multiply(Values, Values, matrix); return this; }
}
