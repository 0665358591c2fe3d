/*
 * Builds a per-instance tree that mirrors a GameModel and its child models, with each node holding
 * its own offset, scale, rotation, colour and shader parameters. GetMatrix walks the tree twice.
 * The first pass composes scale and rotation from parent to child and derives the normal matrices.
 * The second pass adds each node's translation, placed through its parent's finished matrix.
 * AddModel then sorts drawable nodes into opaque and transparent lists with a camera distance that
 * Smaller compares. A colour or parameter set on a node is pushed to its whole subtree.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.M3D;
using PriraVio.Utility;

namespace JALVOTRO.Engine
{
    public class InstanceModel
    {
        public GameModel model;
        public Vector3 offset, scale;
        public Quaternion rotation;
        public GrowArray<InstanceModel> children;
        public GrowArray<InstanceParameter> parameters;

        public Color albedo;
        public float mettalic, roughness, sort;

        public Matrix Transform { get; private set; }
        public Matrix Normals { get; private set; }


        public InstanceModel(GameModel model, Vector3 offset, Vector3 scale, Quaternion rotation)
        {
            this.model = model;
            this.offset = offset;
            this.scale = scale;
            this.rotation = rotation;
            albedo = Color.White;
            parameters = new GrowArray<InstanceParameter>(2);


            // A node without a model still gets an empty child list, so the recursive walks can
            // pass over it.
            if(model is null)
            {
                children = new GrowArray<InstanceModel>(2);
                return;
            }
            children = new GrowArray<InstanceModel>(model.Children.Length != 0 ? model.Children.Length : 2);
            for (int i = 0; i < model.Children.Length; i++) children.Add(new InstanceModel(model.Children[i]));
        }
        /// <summary>
        /// The main constructor first runs with zero values, and the decomposed scale, rotation and
        /// offset then replace them. Children still come from the model.
        /// </summary>
        public InstanceModel(GameModel model, Matrix matrix) : this(model, default, default, default)
        {
            matrix.Decompose(out Vector3 matrixScale, out Quaternion matrixRotation, out Vector3 matrixOffset);
            scale = matrixScale;
            rotation = matrixRotation;
            offset = matrixOffset;
        }
        public InstanceModel(GameModel model) : this(model, Vector3.Zero, Vector3.One, Quaternion.Identity) { }
        public InstanceModel(GameModel model, Vector3 offset) : this(model, offset, Vector3.One, Quaternion.Identity) { }
        public InstanceModel(GameModelChild model) : this(model.Model, model.Offset, model.Scale, model.Rotation) { }


        public void AddParameter(InstanceParameter parameter)
        {
            parameters.Add(parameter);
            for (int i = 0; i < children.Count; i++) children[i].AddParameter(parameter);
        }
        public void SetAlbedo(Color color)
        {
            albedo = color;
            for (int i = 0; i < children.Count; i++) children[i].SetAlbedo(color);
        }


        /// <summary>
        /// Orders nodes by ascending camera distance.
        /// </summary>
        public static bool Smaller(InstanceModel a, InstanceModel b)
        {
            return a.sort < b.sort;
        }


        /// <summary>
        /// The order matters, because GetTransform appends translation to the matrix GetNormals has
        /// just built. For example, take a parent scaled 2 with offset (1,0,0) and a child with
        /// offset (1,0,0): the child's offset maps through the parent to (3,0,0).
        /// </summary>
        public void GetMatrix()
        {
            GetNormals(Matrix.Identity);
            GetTransform(Matrix.Identity);
        }
        void GetNormals(Matrix matrix)
        {
            Transform = Matrix.Multiply(matrix, Matrix.CreateScale(scale));
            Transform = Matrix.Multiply(Transform, Matrix.CreateFromQuaternion(rotation));

            // This is taken before any translation is added. The inverse transpose keeps normals
            // perpendicular to surfaces under non-uniform scale.
            Normals = Matrix.Transpose(Matrix.Invert(Transform));

            // Children receive only the parent's scale and rotation, since no translation has been
            // added yet.
            for (int i = 0; i < children.Count; i++) children[i].GetNormals(Transform);
        }
        void GetTransform(Matrix offset)
        {
            Vector3 vec = Vector3.Transform(this.offset, offset);
            Transform = Matrix.Multiply(Transform, Matrix.CreateTranslation(vec));

            for (int i = 0; i < children.Count; i++) children[i].GetTransform(Transform);
        }

        public bool AddModel(GrowArray<InstanceModel> opaque, GrowArray<InstanceModel> transparent, Camera3D camera)
        {
            bool any = false;
            for (int i = 0; i < children.Count; i++) any |= children[i].AddModel(opaque, transparent, camera);

            // Children are gathered first, so a node with no mesh or with zero alpha still lets
            // its descendants be drawn.
            if (model == null || model.Mesh == null)
                return any;

            if (albedo.A == 0)
                return any;


            // The distance uses the local offset, not the transformed position.
            sort = Vector3.Distance(offset, camera.Position);
            // Any alpha below 255 sends the node to the transparent list, even when the model
            // itself is opaque.
            if (model.Transparent || albedo.A < 255) transparent.Add(this);
            else opaque.Add(this);

            return true;

        }
    }
}
