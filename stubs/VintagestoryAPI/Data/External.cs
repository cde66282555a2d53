/*
 * Stand-in for the one type of OpenTK's math library that the files touch (not the real library,
 * which the package registry does not serve): a four-float vector, used as an RGBA colour.
 */
namespace OpenTK.Mathematics;

public struct Vector4
{
    public float X, Y, Z, W;

    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}
