/*
 * Skeletal animation for meshes. An Armature holds a root transform and a tree of ArmatureBone
 * nodes, and each bone keeps a rest matrix, an offset matrix, optional keyframes and its children.
 * Each frame, ArmatureBind.Apply first runs CalculateMatrix down the tree to get pose matrices,
 * then runs CalculateOffset to fold every bone's offset into Calculated. After that, each
 * ArmatureBoneLink adds weighted, transformed positions and normals into the caller's arrays. Save
 * and Load write and read the armature in one fixed order: name, transform, bone tree, then an
 * optional list of binds whose links name their bones.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.Utility;

namespace JALVOTRO.M3D;

public class Armature
{
    public string Name { get; private set; } 
    public ArmatureBone Origin { get; private set; }
    public Matrix Transform { get; private set; }

    public Armature(string name, ArmatureBone origin, Matrix transform)
    {
        Name = name;
        Origin = origin;
        Transform = transform;
    }
    public Armature(ReadingStream stream)
    {
        SetData(stream);
    }
    public override string ToString()
        => Name;

    /// <summary>
    /// The file name is the given path with "_armature.dat" appended. If the file is missing, both
    /// the armature and binds are null.
    /// </summary>
    public static Armature Load(string path, GameMesh mesh, out ArmatureBind[] binds)
    {
        path += "_armature.dat";

        binds = null;
        if(!File.Exists(path))
            return null;

        var stream = new ReadingStream(path);
        var armature = new Armature(stream);

        // Reads the flag that Save writes. When it is true, a count follows and then that many
        // binds, each resolved against the armature just read.
        if(stream)
        {
            binds = new ArmatureBind[stream];
            for(int i = 0; i < binds.Length; i++)
                binds[i] = new ArmatureBind(armature, mesh, stream);
        }

        return armature;
    }
    /// <summary>
    /// Writes the name, the transform, the bone tree in pre-order, then a flag, and, when binds are
    /// given, their count followed by each bind.
    /// </summary>
    public void Save(string path, ArmatureBind[] binds)
    {
        path += "_armature.dat";

        SavingStream stream = new(16);

        GetData(stream);

        if(binds != null)
        {
            stream += true;
            stream += binds.Length;
            for(int i = 0; i < binds.Length; i++)
                binds[i].GetData(stream);
        }
        else
        {
            stream += false;
        }
        File.WriteAllBytes(path, stream.GetBytes());
    }

    public ArmatureBone GetBone(string name)
        => Origin.GetBone(name);
    /// <summary>
    /// Draws mesh_bone once per bone at its pose matrix, on top of everything because depth testing
    /// is off. CalculateOffset is not called, so bones show at their joints, not as skinning
    /// matrices. An animation value of -1 draws the rest pose.
    /// </summary>
    public void DrawBones(Matrix matrix, Camera3D camera, RenderTarget2D render_target, GameEngine engine, float scale = 1, float animation = -1)
    {
        GameMesh bone = engine.Data.GetMesh("mesh_bone");
        Effect shader = engine.Data.GetShader("shader_flat").Effect;

        engine.Device.SetRenderTarget(render_target);
        engine.Device.RasterizerState = RasterizerState.CullClockwise;
        engine.Device.BlendState = BlendState.AlphaBlend;
        engine.Device.DepthStencilState = DepthStencilState.None;

        shader.Parameters["CameraViewProj"]?.SetValue(camera.GetMatrix(new Point(render_target.Width, render_target.Height)));
        shader.Parameters["camera_position"]?.SetValue(camera.Position);
        shader.Parameters["color"].SetValue(Color.Violet.ToVector4() * .5f);

        Origin.CalculateMatrix(Transform, animation);
        Origin.Draw(matrix, bone, shader, engine, scale);
    }

    public void GetData(SavingStream stream)
    {
        stream += Name;
        stream += Transform;
        Origin.GetData(stream);
    }
    private void SetData(ReadingStream stream)
    {
        Name = stream;
        Transform = stream;
        Origin = new ArmatureBone(stream);
    }
}
public class ArmatureBind
{
    public Armature Armature { get; private set; }
    public GameMesh Mesh { get; private set; }
    public ArmatureBoneLink[] Links { get; private set; }

    public ArmatureBind(Armature armature, GameMesh mesh, ArmatureBoneLink[] links)
    {
        Armature = armature;
        Mesh = mesh;
        Links = links;
    }
    public ArmatureBind(Armature armature, GameMesh mesh, PriraVio.IO.ReadingStream stream)
    {
        Armature = armature;
        Mesh = mesh;
        SetData(stream);
    }

    /// <summary>
    /// CalculateOffset must run exactly once after each CalculateMatrix, because running it again
    /// would apply the offsets twice. The links add into positions and normals with +=, so the
    /// caller must zero those arrays first, and the summed normals are not normalized.
    /// </summary>
    public void Apply(VertexPositionNormalTangentTexture[] items, Vector3[] positions, Vector3[] normals, float animation = -1)
    {
        Armature.Origin.CalculateMatrix(Armature.Transform, animation);
        Armature.Origin.CalculateOffset();

        for(int i = 0; i < Links.Length; i++)
            Links[i].Apply(items, positions, normals);
    }
    /// <summary>
    /// The default here is 0, which poses the first keyframe. The other overload defaults to -1,
    /// which gives the rest pose.
    /// </summary>
    public void Apply(VertexPositionNormalTexture[] items, Vector3[] positions, Vector3[] normals, float animation = 0)
    {
        Armature.Origin.CalculateMatrix(Armature.Transform, animation);
        Armature.Origin.CalculateOffset();

        for(int i = 0; i < Links.Length; i++)
            Links[i].Apply(items, positions, normals);
    }

    /// <summary>
    /// Only the links are written. Load passes the armature and mesh back in when it reads them.
    /// </summary>
    public void GetData(PriraVio.IO.SavingStream stream)
    {
        stream += Links.Length;
        for(int i = 0; i < Links.Length; i++)
            Links[i].GetData(stream);
    }
    private void SetData(PriraVio.IO.ReadingStream stream)
    {
        Links = new ArmatureBoneLink[stream];
        for(int i = 0; i < Links.Length; i++)
            Links[i] = new ArmatureBoneLink(Armature, stream);
    }
}

public class ArmatureBone
{
    public string Name { get; private set; }
    /// <summary>
    /// Holds the armature-space pose after CalculateMatrix, and the skinning matrix once
    /// CalculateOffset has folded Offset in.
    /// </summary>
    public Matrix Calculated { get; private set; }
    public Matrix Matrix { get; private set; }
    public Matrix Offset { get; private set; }
    public Vector3[] Animation_position { get; private set; }
    public Quaternion[] Animation_rotation { get; private set; }
    public Vector3[] Animation_scale { get; private set; }
    public ArmatureBone[] Children { get; private set; }

    /// <summary>
    /// Bones built with this constructor or the next one have no Children until SetChildren is
    /// called, and every tree walk here reads Children.
    /// </summary>
    public ArmatureBone(string name, Matrix matrix, Matrix offset)
    {
        Name = name;
        Matrix = matrix;
        Offset = offset;

        Animation_position = new Vector3[0];
        Animation_rotation = new Quaternion[0];
        Animation_scale = new Vector3[0];
    }
    public ArmatureBone(string name, Matrix matrix, Matrix offset, Vector3[] animation_position, Quaternion[] animation_rotation, Vector3[] animation_scale)
    {
        Name = name;
        Matrix = matrix;
        Offset = offset;

        Animation_position = animation_position;
        Animation_rotation = animation_rotation;
        Animation_scale = animation_scale;
    }
    public ArmatureBone(ReadingStream stream)
    {
        SetData(stream);
    }

    public void CalculateMatrix(Matrix parent, float animation)
    {
        // Animation is a fractional frame index. A negative value, or a bone without keyframes,
        // uses the rest Matrix instead.
        if(animation >= 0 && Animation_position.Length != 0)
        {
            // For example, with 3 keys and animation 4.25, a is 1, b is 2 and c is 0.25, which
            // gives 75% of key 1 and 25% of key 2. At 5.5, b wraps to 0, so the animation loops.
            int a = (int)animation % Animation_position.Length;
            int b = (a + 1) % Animation_position.Length;
            float c = animation % 1;

            Vector3 position = Animation_position[a] * (1 - c) + Animation_position[b] * c;
            Quaternion rotation = Quaternion.Lerp(Animation_rotation[a], Animation_rotation[b], c);
            Matrix scale = Matrix.CreateScale(Animation_scale[a] * (1 - c) + Animation_scale[b] * c);

            // Under the row-vector convention this order is scale, then rotate, then translate.
            // The result replaces the rest Matrix as the bone's local transform.
            Matrix translation = scale;
            translation = Matrix.Multiply(translation, Matrix.CreateFromQuaternion(rotation));
            translation = Matrix.Multiply(translation, Matrix.CreateTranslation(position));

            Calculated = Matrix.Multiply(translation, parent);
        }
        else
        {
            Calculated = Matrix.Multiply(Matrix, parent);
        }

        for(int i = 0; i < Children.Length; i++)
            Children[i].CalculateMatrix(Calculated, animation);
    }
    /// <summary>
    /// Calculated becomes Offset × Calculated: a vertex first goes through the offset matrix, then
    /// through the bone's posed matrix.
    /// </summary>
    public void CalculateOffset()
    {
        for(int i = 0; i < Children.Length; i++)
            Children[i].CalculateOffset();
        Calculated = Matrix.Multiply(Offset, Calculated);
    }
    public void SetChildren(ArmatureBone[] children)
    {
        Children = children;
    }

    public override string ToString()
        => Name;
    /// <summary>
    /// Searches depth-first in pre-order and returns the first bone with that name, or null.
    /// </summary>
    public ArmatureBone GetBone(string name)
    {
        if(Name == name)
            return this;

        for(int i = 0; i < Children.Length; i++)
        {
            var result = Children[i].GetBone(name);
            if(result != null)
                return result;
        }

        return null;
    }

    internal void Draw(Matrix matrix, GameMesh mesh, Effect shader, GameEngine engine, float scale)
    {
        // The per-bone scale is applied first, then the bone's pose, then the caller's matrix.
        shader.Parameters["WorldViewProj"].SetValue(Matrix.Multiply(Matrix.CreateScale(Vector3.One * scale), Matrix.Multiply(Calculated, matrix )));
        var ib = mesh.GetIndexBuffer(engine);
        engine.Device.Indices = ib;
        var vt = GameMeshInstance.VertexType.PositionNormalTangentTexture;
        engine.Device.SetVertexBuffer(mesh.GetInstance().GetVertexBuffer(engine, vt));
        shader.Techniques[0].Passes[0].Apply();
        engine.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, ib.IndexCount / 3);

        for(int i = 0; i < Children.Length; i++)
            Children[i].Draw(matrix, mesh, shader, engine, scale);
    }

    public void GetData(SavingStream stream)
    {
        stream += Name;
        stream += Matrix;
        stream += Offset;

        // The position array's length is written once and used for all three keyframe arrays, so
        // rotation and scale must be at least that long.
        stream += Animation_position.Length;
        for(int i = 0; i < Animation_position.Length; i++)
        {
            stream += Animation_position[i];
            stream += Animation_rotation[i].X;
            stream += Animation_rotation[i].Y;
            stream += Animation_rotation[i].Z;
            stream += Animation_rotation[i].W;
            stream += Animation_scale[i];
        }

        stream += Children.Length;
        for(int i = 0; i < Children.Length; i++)
            Children[i].GetData(stream);
    }
    private void SetData(ReadingStream stream)
    {
        Name = stream;
        Matrix = stream;
        Offset = stream;

        Animation_position = new Vector3[stream];
        Animation_rotation = new Quaternion[Animation_position.Length];
        Animation_scale = new Vector3[Animation_position.Length];

        for(int i = 0; i < Animation_position.Length; i++)
        {
            Animation_position[i] = stream;
            // C# evaluates arguments left to right, so the four reads fill X, Y, Z and W in the
            // order GetData wrote them.
            Animation_rotation[i] = new Quaternion(stream, stream, stream, stream);
            Animation_scale[i] = stream;
        }

        Children = new ArmatureBone[stream];
        for(int i = 0; i < Children.Length; i++)
            Children[i] = new ArmatureBone(stream);
    }
}
public class ArmatureBoneLink
{
    public ArmatureBone Bone { get; private set; }
    public uint[] Vertices { get; private set; }
    public float[] Amounts { get; private set; }

    public ArmatureBoneLink(ArmatureBone bone, uint[] vertices, float[] amounts)
    {
        Bone = bone;
        Vertices = vertices;
        Amounts = amounts;
    }
    public ArmatureBoneLink(Armature armature, PriraVio.IO.ReadingStream stream)
    {
        SetData(armature, stream);
    }

    /// <summary>
    /// Reads rest-pose data from items and adds this bone's share into positions and normals.
    /// </summary>
    public void Apply(VertexPositionNormalTangentTexture[] items, Vector3[] positions, Vector3[] normals)
    {
        for(int i = 0; i < Vertices.Length; i++)
        {
            uint id = Vertices[i];

            Vector3 position = Vector3.Transform(items[id].Position, Bone.Calculated);
            // Transforming the point position + normal and subtracting the transformed position
            // cancels the translation, which leaves only the rotated and scaled normal.
            Vector3 normal = Vector3.Transform(items[id].Normal + items[id].Position, Bone.Calculated) - position;
            // Weights from all links add up. For example, weights of 0.6 and 0.4 from two bones
            // give 0.6·P1 + 0.4·P2, and the vertex keeps full size only if its weights sum to 1.
            positions[id] += position * Amounts[i];
            normals[id] += normal * Amounts[i];
        }
    }
    public void Apply(VertexPositionNormalTexture[] items, Vector3[] positions, Vector3[] normals)
    {
        for(int i = 0; i < Vertices.Length; i++)
        {
            uint id = Vertices[i];

            Vector3 position = Vector3.Transform(items[id].Position, Bone.Calculated);
            Vector3 normal = Vector3.Transform(items[id].Normal + items[id].Position, Bone.Calculated) - position;
            positions[id] += position * Amounts[i];
            normals[id] += normal * Amounts[i];
        }
    }

    public void GetData(PriraVio.IO.SavingStream stream)
    {
        stream += Bone.Name;
        stream += Vertices.Length;
        for(int i = 0; i < Vertices.Length; i++)
        {
            stream += Vertices[i];
            stream += Amounts[i];
        }
    }
    private void SetData(Armature armature, PriraVio.IO.ReadingStream stream)
    {
        string name = stream;
        // The link finds its bone by name with the armature's pre-order search. When bone names
        // repeat, the first match wins, and a name that is not in the tree leaves Bone null.
        Bone = armature.GetBone(name);
        Vertices = new uint[stream];
        Amounts = new float[Vertices.Length];

        for(int i = 0; i < Vertices.Length; i++)
        {
            Vertices[i] = stream;
            Amounts[i] = stream;
        }
    }
}
