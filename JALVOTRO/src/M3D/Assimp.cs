/*
 * Imports a model file through Assimp, with triangulation, generated tangents and flipped UVs, and
 * turns its meshes into engine models. Each position, normal and tangent is moved from Z-up to
 * Y-up axes. GetModelWithAnimation also builds a bone tree, starting at the scene node named after
 * the mesh's first bone. ConstructBones walks that node's subtree depth-first and attaches
 * keyframes from the first animation channel whose name matches. It also records the mesh's bones
 * in visit order, and their vertex weights then become the links of an ArmatureBind. The imported
 * scene stays in memory so that later calls can read from it.
 */
using Microsoft.Xna.Framework;

using JALVOTRO.Engine;

using Assimp;
using PriraVio.Utility;

using Quaternion = Microsoft.Xna.Framework.Quaternion;
using Scene = Assimp.Scene;

namespace JALVOTRO.M3D;

/// <summary>
/// Holds one importer context and one imported scene for its whole lifetime, and every public
/// method reads from that scene.
/// </summary>
public class Assimp : IDisposable
{
    AssimpContext contenxt;
    Scene scene;

    public int Meshes => scene.MeshCount;

    public Assimp(string path)
    {
        contenxt = new AssimpContext();
        // Triangulate gives every face three indices, which GetModel passes on unchanged as a
        // triangle list. CalculateTangentSpace fills the tangents that GetModel reads, and FlipUVs
        // flips the V coordinate.
        scene = contenxt.ImportFile(path, PostProcessSteps.CalculateTangentSpace | PostProcessSteps.Triangulate | PostProcessSteps.FlipUVs);
    }

    public Model3DBase GetModelWithAnimation(int id, GameMesh mesh, out Armature armature, out ArmatureBind bind)
    {
        // id indexes the scene's mesh list directly, so an id outside 0..MeshCount-1 throws.
        var m = scene.Meshes[id];
        var model = GetModel(m);
        armature = null;

        // ConstructBones fills this array only for the nodes it visits that match a mesh bone, in
        // depth-first order. Slots it never reaches stay null and are skipped by the weight loop
        // below.
        ArmatureBone[] bones = new ArmatureBone[m.Bones.Count];
        GrowArray<ArmatureBoneLink> links = new(8);
        if(m.BoneCount > 0)
        {
            var node = GetNode(m.Bones[0].Name);
            int a = 0;
            var armature_bone = ConstructBones(node, m, bones, ref a);
            // The -90° turn about X re-applies the Z-up to Y-up conversion that GetOffset's +90°
            // turn strips from each bone. The worked example is at GetOffset.
            armature = new Armature(m.Name + "armature", armature_bone, Matrix.CreateRotationX(MathHelper.ToRadians(-90)));
        }

        for(int i = 0; i < m.Bones.Count; i++)
        {
            if(bones[i] == null)
                continue;
            var bone = GetBone(m, bones[i].Name);

            if(bone != null && bone.HasVertexWeights)
            {
                uint[] vertices = new uint[bone.VertexWeights.Count];
                float[] weights = new float[bone.VertexWeights.Count];

                for(int j = 0; j < bone.VertexWeights.Count; j++)
                {
                    var a = bone.VertexWeights[j];
                    weights[j] = a.Weight;
                    vertices[j] = (uint)a.VertexID;
                }

                links.Add(new ArmatureBoneLink(bones[i], vertices, weights));
            }
        }

        // A mesh without bones returns its model with both armature and bind set to null.
        if(armature != null)
            bind = new ArmatureBind(armature, mesh, links.ToArray());
        else
            bind = null;

        return model;
    }
    public Model3DBase[] GetModels()
    {
        Model3DBase[] models = new Model3DBase[scene.MeshCount];

        for(int i = 0; i < models.Length; i++)
        {
            var mesh = scene.Meshes[i];
            models[i] = GetModel(mesh);
        }

        return models;
    }
    public Model3DBase GetModel()
    {
        return Model3DBase.CombineModels(new ModelObject(GetModels()));
    }

    public void Dispose()
    {
        contenxt.Dispose();
    }

    /// <summary>
    /// Searches every animation in scene order and returns the first channel whose node name
    /// matches, so channels for the same node in later animations are never used. Returns null when
    /// no channel matches.
    /// </summary>
    private NodeAnimationChannel GetBoneAnimation(string name)
    {
        for(int i = 0; i < scene.AnimationCount; i++)
        {
            for(int j = 0; j < scene.Animations[i].NodeAnimationChannelCount; j++)
            {
                if(scene.Animations[i].NodeAnimationChannels[j].NodeName == name)
                    return scene.Animations[i].NodeAnimationChannels[j];
            }
        }
        return null;
    }
    private AnimationItems GetAnimation(NodeAnimationChannel channel, Matrix default_matrix)
    {
        if(channel == null)
            return null;

        // The key count comes from the position keys. A channel with fewer scaling or rotation
        // keys holds its last one.
        AnimationItems result = new(channel.PositionKeyCount);

        for(int i = 0; i < channel.PositionKeyCount; i++)
        {
            result.position[i] = new Vector3(channel.PositionKeys[i].Value.X, channel.PositionKeys[i].Value.Y, channel.PositionKeys[i].Value.Z);
            // Key times are ignored and frames are matched by index. For example, with 4 position
            // keys and 2 rotation keys, frames 0 and 1 use rotation keys 0 and 1, and frames 2 and
            // 3 both use rotation key 1.
            var s = channel.ScalingKeys[Math.Min(i, channel.ScalingKeys.Count - 1)].Value;
            var r = channel.RotationKeys[Math.Min(i, channel.RotationKeys.Count - 1)].Value;
            result.scale[i] = new Vector3(s.X, s.Y, s.Z);
            result.rotation[i] = new Quaternion(r.X, r.Y, r.Z, r.W);
        }

        return result;
    }

    private Model3DBase GetModel(Mesh mesh)
    {
        Vector3[] positions = new Vector3[mesh.VertexCount];
        Vector3[] normals = new Vector3[mesh.VertexCount];
        Vector3[] tangents = new Vector3[mesh.VertexCount];
        Vector2[] uvs = new Vector2[mesh.VertexCount];

        var a = mesh.TextureCoordinateChannels[0];

        for(int i = 0; i < mesh.VertexCount; i++)
        {
            // Maps (x, y, z) to (x, z, -y), which turns Z-up into Y-up. For example, the Assimp up
            // vector (0, 0, 1) becomes (0, 1, 0).
            positions[i] = new Vector3(mesh.Vertices[i].X, mesh.Vertices[i].Z, -mesh.Vertices[i].Y);
            normals[i] = new Vector3(mesh.Normals[i].X, mesh.Normals[i].Z, -mesh.Normals[i].Y);
            // Tangents and UVs stay zero when the mesh has none. Only the first texture-coordinate
            // channel is read.
            if(mesh.Tangents.Count > 0)
                tangents[i] = new Vector3(mesh.Tangents[i].X, mesh.Tangents[i].Z, -mesh.Tangents[i].Y);
            if(a.Count > 0)
                uvs[i] = new Vector2(a[i].X, a[i].Y);
        }

        // Assimp returns the indices as ints, and they are copied one by one into the unsigned
        // array that Model3DBig takes.
        var indices = mesh.GetIndices();
        uint[] indices2 = new uint[indices.Length];
        for(int i = 0; i < indices2.Length; i++)
        {
            indices2[i] = (uint)indices[i];
        }

        return new Model3DBig(positions, normals, tangents, uvs, indices2);
    }
    /// <summary>
    /// XNA row i receives Assimp column i, which transposes the matrix. This moves it from Assimp's
    /// column-vector convention to XNA's row-vector one.
    /// </summary>
    private Matrix GetMatrix(Matrix4x4 matrix)
    {
        return new(
            matrix.A1, matrix.B1, matrix.C1, matrix.D1,
            matrix.A2, matrix.B2, matrix.C2, matrix.D2,
            matrix.A3, matrix.B3, matrix.C3, matrix.D3,
            matrix.A4, matrix.B4, matrix.C4, matrix.D4
            );
    }
    /// <summary>
    /// With row vectors, the +90° X turn is applied to a vertex before the offset matrix, and it
    /// undoes GetModel's axis swap. For example, the stored (x, z, -y) turns into (x, -(-y), z) =
    /// (x, y, z). The armature's -90° turn later maps (x, y, z) back to (x, z, -y).
    /// </summary>
    private Matrix GetOffset(Matrix4x4 matrix)
    {
        return Matrix.Multiply(Matrix.CreateRotationX(MathHelper.ToRadians(90)), GetMatrix(matrix));
    }
    private Node GetNode(string name)
    {
        return GetNode(scene.RootNode, name);
    }
    /// <summary>
    /// Searches depth-first in pre-order and returns the first node with that name, or null.
    /// </summary>
    private Node GetNode(Node node, string name)
    {
        if(node.Name == name)
            return node;

        for(int i = 0; i < node.Children.Count; i++)
        {
            var a = GetNode(node.Children[i], name);
            if(a != null)
                return a;
        }

        return null;
    }
    private Bone GetBone(Mesh mesh, string name)
    {
        for(int i = 0; i < mesh.Bones.Count; i++)
        {
            if(mesh.Bones[i].Name == name)
                return mesh.Bones[i];
        }
        return null;
    }

    /// <summary>
    /// Nodes that match a mesh bone get that bone's offset and take the next slot in bones. Other
    /// nodes get an identity offset and stay only in the tree. The node's Transform is the
    /// rest-pose local matrix, and keyframes replace it only when a channel exists.
    /// </summary>
    private ArmatureBone ConstructBones(Node node, Mesh mesh, ArmatureBone[] bones, ref int offset)
    {
        var bone = GetBone(mesh, node.Name);
        var a = GetAnimation(GetBoneAnimation(node.Name), GetMatrix(node.Transform));
        ArmatureBone result;

        if(bone != null)
        {
            if(a == null)
                result = new ArmatureBone(bone.Name, GetMatrix(node.Transform), GetOffset(bone.OffsetMatrix));
            else
                result = new ArmatureBone(bone.Name, GetMatrix(node.Transform), GetOffset(bone.OffsetMatrix), a.position, a.rotation, a.scale);
            bones[offset++] = result;
        }
        else
        {
            if(a == null)
                result = new ArmatureBone(node.Name, GetMatrix(node.Transform), Matrix.Identity);
            else
                result = new ArmatureBone(node.Name, GetMatrix(node.Transform), Matrix.Identity, a.position, a.rotation, a.scale);
        }

        // The array is handed to the bone before it is filled. Because the bone holds the same
        // array, the children built by the loop end up in the bone.
        ArmatureBone[] children = new ArmatureBone[node.ChildCount];
        result.SetChildren(children);

        for(int i = 0; i < node.ChildCount; i++)
            children[i] = ConstructBones(node.Children[i], mesh, bones, ref offset);

        return result;
    }

    private class AnimationItems
    {
        public Vector3[] position;
        public Quaternion[] rotation;
        public Vector3[] scale;

        public AnimationItems(int count)
        {
            position = new Vector3[count];
            rotation = new Quaternion[count];
            scale = new Vector3[count];
        }
    }
}
