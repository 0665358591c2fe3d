// Replacement for AssimpNet (not served): Scene, Node, Mesh, Bone, Animation and NodeAnimationChannel, managed copies of libassimp5's aiScene.
namespace Assimp;

public class Scene
{
    /// <summary>
    /// AssimpNet's Scene also carries materials, textures, lights and cameras, but this stub copies
    /// only the root node, the meshes and the animations.
    /// </summary>
    internal unsafe Scene(Native.AiScene* scene)
    {
        RootNode = scene->mRootNode == null ? null : new Node(scene->mRootNode);
        Meshes = new List<Mesh>((int)scene->mNumMeshes);
        for (int i = 0; i < scene->mNumMeshes; i++)
            Meshes.Add(new Mesh(scene->mMeshes[i]));
        Animations = new List<Animation>((int)scene->mNumAnimations);
        for (int i = 0; i < scene->mNumAnimations; i++)
            Animations.Add(new Animation(scene->mAnimations[i]));
    }

    public Node RootNode { get; }
    public List<Mesh> Meshes { get; }
    public int MeshCount => Meshes.Count;
    public List<Animation> Animations { get; }
    public int AnimationCount => Animations.Count;
}

public class Node
{
    /// <summary>
    /// Unlike AssimpNet's Node, this stub sets no Parent and no MeshIndices.
    /// </summary>
    internal unsafe Node(Native.AiNode* node)
    {
        Name = node->mName.ToString();
        Transform = node->mTransformation;
        Children = new List<Node>((int)node->mNumChildren);
        for (int i = 0; i < node->mNumChildren; i++)
            Children.Add(new Node(node->mChildren[i]));
    }

    public string Name { get; }
    /// <summary>The node's transform relative to its parent.</summary>
    public Matrix4x4 Transform { get; }
    public List<Node> Children { get; }
    public int ChildCount => Children.Count;
}

public class Mesh
{
    private int[] indices;

    /// <summary>
    /// AssimpNet's Mesh also exposes Faces, MaterialIndex, BiTangents and vertex colors, but this
    /// stub keeps only the flattened indices.
    /// </summary>
    internal unsafe Mesh(Native.AiMesh* mesh)
    {
        Name = mesh->mName.ToString();
        Vertices = Native.ToList(mesh->mVertices, mesh->mNumVertices);
        Normals = Native.ToList(mesh->mNormals, mesh->mNormals == null ? 0 : mesh->mNumVertices);
        Tangents = Native.ToList(mesh->mTangents, mesh->mTangents == null ? 0 : mesh->mNumVertices);
        TextureCoordinateChannels = new List<Vector3D>[Native.MaxNumberOfTextureCoords];
        for (int i = 0; i < TextureCoordinateChannels.Length; i++)
        {
            var channel = (Vector3D*)mesh->mTextureCoords[i];
            TextureCoordinateChannels[i] = Native.ToList(channel, channel == null ? 0 : mesh->mNumVertices);
        }

        var all = new List<int>((int)mesh->mNumFaces * 3);
        for (int i = 0; i < mesh->mNumFaces; i++)
        {
            var face = mesh->mFaces[i];
            for (int j = 0; j < face.mNumIndices; j++)
                all.Add((int)face.mIndices[j]);
        }
        indices = all.ToArray();

        Bones = new List<Bone>((int)mesh->mNumBones);
        for (int i = 0; i < mesh->mNumBones; i++)
            Bones.Add(new Bone(mesh->mBones[i]));
    }

    public string Name { get; }
    public int VertexCount => Vertices.Count;
    public List<Vector3D> Vertices { get; }
    /// <summary>Empty when the file has no normals.</summary>
    public List<Vector3D> Normals { get; }
    /// <summary>Empty unless the tangent space was calculated.</summary>
    public List<Vector3D> Tangents { get; }
    /// <summary>One list a channel, empty for channels the mesh lacks.</summary>
    public List<Vector3D>[] TextureCoordinateChannels { get; }
    public List<Bone> Bones { get; }
    public int BoneCount => Bones.Count;

    /// <summary>The vertex indices of every face, one face after another.</summary>
    public int[] GetIndices()
    {
        return (int[])indices.Clone();
    }
}

public class Bone
{
    internal unsafe Bone(Native.AiBone* bone)
    {
        Name = bone->mName.ToString();
        OffsetMatrix = bone->mOffsetMatrix;
        VertexWeights = Native.ToList(bone->mWeights, bone->mNumWeights);
    }

    public string Name { get; }
    /// <summary>Transforms from mesh space to the bone's space in bind pose.</summary>
    public Matrix4x4 OffsetMatrix { get; }
    public List<VertexWeight> VertexWeights { get; }
    public bool HasVertexWeights => VertexWeights.Count > 0;
}

public class Animation
{
    /// <summary>
    /// AssimpNet's Animation also has Name, DurationInTicks and TicksPerSecond, but this stub
    /// copies only the node channels.
    /// </summary>
    internal unsafe Animation(Native.AiAnimation* animation)
    {
        NodeAnimationChannels = new List<NodeAnimationChannel>((int)animation->mNumChannels);
        for (int i = 0; i < animation->mNumChannels; i++)
            NodeAnimationChannels.Add(new NodeAnimationChannel(animation->mChannels[i]));
    }

    public List<NodeAnimationChannel> NodeAnimationChannels { get; }
    public int NodeAnimationChannelCount => NodeAnimationChannels.Count;
}

public class NodeAnimationChannel
{
    internal unsafe NodeAnimationChannel(Native.AiNodeAnim* channel)
    {
        NodeName = channel->mNodeName.ToString();
        PositionKeys = Native.ToList(channel->mPositionKeys, channel->mNumPositionKeys);
        RotationKeys = Native.ToList(channel->mRotationKeys, channel->mNumRotationKeys);
        ScalingKeys = Native.ToList(channel->mScalingKeys, channel->mNumScalingKeys);
    }

    /// <summary>The name of the node this channel moves.</summary>
    public string NodeName { get; }
    public List<VectorKey> PositionKeys { get; }
    public int PositionKeyCount => PositionKeys.Count;
    public List<QuaternionKey> RotationKeys { get; }
    public List<VectorKey> ScalingKeys { get; }
}
