// Replacement for AssimpNet (not served): the value types of an imported scene, laid out as libassimp5's aiVector3D, aiQuaternion, aiMatrix4x4, aiVertexWeight and keys.
using System.Runtime.InteropServices;

namespace Assimp;

[StructLayout(LayoutKind.Sequential)]
public struct Vector3D
{
    public float X;
    public float Y;
    public float Z;
}

/// <summary>Stored W first, as assimp stores it.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Quaternion
{
    public float W;
    public float X;
    public float Y;
    public float Z;
}

/// <summary>Row-major: A1..A4 is the first row, and the translation sits in A4, B4, C4.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Matrix4x4
{
    public float A1, A2, A3, A4;
    public float B1, B2, B3, B4;
    public float C1, C2, C3, C4;
    public float D1, D2, D3, D4;
}

[StructLayout(LayoutKind.Sequential)]
public struct VertexWeight
{
    public int VertexID;
    public float Weight;
}

[StructLayout(LayoutKind.Sequential)]
public struct VectorKey
{
    public double Time;
    public Vector3D Value;
}

[StructLayout(LayoutKind.Sequential)]
public struct QuaternionKey
{
    public double Time;
    public Quaternion Value;
}

/// <summary>The aiPostProcessSteps flags that the importer is asked for.</summary>
[Flags]
public enum PostProcessSteps : uint
{
    CalculateTangentSpace = 0x1,
    Triangulate = 0x8,
    FlipUVs = 0x800000
}
