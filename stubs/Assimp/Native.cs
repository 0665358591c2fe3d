// Replacement for AssimpNet (not served): the aiImportFile calls and the C structs of the scene they return, over Debian's libassimp5 through P/Invoke.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Assimp;

/// <summary>
/// libassimp's C API. The structs follow assimp 5.2's headers field for field (ai_real is float, the
/// armature populate step is built in, so aiBone has mArmature and mNode) up to the last field read.
/// </summary>
internal static unsafe class Native
{
    public const string LibraryName = "libassimp.so.5";

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern AiScene* aiImportFile([MarshalAs(UnmanagedType.LPUTF8Str)] string file, uint flags);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void aiReleaseImport(AiScene* scene);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr aiGetErrorString();

    public const int MaxNumberOfColorSets = 8;
    public const int MaxNumberOfTextureCoords = 8;

    [InlineArray(8)]
    public struct Pointers8
    {
        private IntPtr element;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiString
    {
        public uint length;
        public fixed byte data[1024];

        public override string ToString()
        {
            fixed (byte* bytes = data)
                return Encoding.UTF8.GetString(bytes, (int)length);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiScene
    {
        public uint mFlags;
        public AiNode* mRootNode;
        public uint mNumMeshes;
        public AiMesh** mMeshes;
        public uint mNumMaterials;
        public IntPtr mMaterials;
        public uint mNumAnimations;
        public AiAnimation** mAnimations;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiNode
    {
        public AiString mName;
        public Matrix4x4 mTransformation;
        public AiNode* mParent;
        public uint mNumChildren;
        public AiNode** mChildren;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiFace
    {
        public uint mNumIndices;
        public uint* mIndices;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiMesh
    {
        public uint mPrimitiveTypes;
        public uint mNumVertices;
        public uint mNumFaces;
        public Vector3D* mVertices;
        public Vector3D* mNormals;
        public Vector3D* mTangents;
        public Vector3D* mBitangents;
        public Pointers8 mColors;
        public Pointers8 mTextureCoords;
        public fixed uint mNumUVComponents[MaxNumberOfTextureCoords];
        public AiFace* mFaces;
        public uint mNumBones;
        public AiBone** mBones;
        public uint mMaterialIndex;
        public AiString mName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiBone
    {
        public AiString mName;
        public uint mNumWeights;
        public AiNode* mArmature;
        public AiNode* mNode;
        public VertexWeight* mWeights;
        public Matrix4x4 mOffsetMatrix;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiAnimation
    {
        public AiString mName;
        public double mDuration;
        public double mTicksPerSecond;
        public uint mNumChannels;
        public AiNodeAnim** mChannels;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AiNodeAnim
    {
        public AiString mNodeName;
        public uint mNumPositionKeys;
        public VectorKey* mPositionKeys;
        public uint mNumRotationKeys;
        public QuaternionKey* mRotationKeys;
        public uint mNumScalingKeys;
        public VectorKey* mScalingKeys;
    }

    /// <summary>Copies count items of a native array into a list; a null array gives an empty list.</summary>
    public static List<T> ToList<T>(T* items, uint count) where T : unmanaged
    {
        var list = new List<T>((int)count);
        if (items != null)
            list.AddRange(new ReadOnlySpan<T>(items, (int)count));
        return list;
    }
}
