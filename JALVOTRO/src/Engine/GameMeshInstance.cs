/*
 * Gives one user of a shared GameMesh its own shape-key weights, animation value and armature
 * bind, and its own vertex buffer built from the shared geometry. The constructor registers the
 * instance with its mesh, and Dispose unregisters it. Changing a weight or the animation, or
 * calling ForceSetDirt, marks the buffer dirty, and the next GetVertexBuffer call refills it. To
 * build the vertices, the base geometry is copied, weighted shape-key offsets are added, and, when
 * a bind is set, the armature replaces positions and normals.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PriraVio.Utility;
using PriraVio.IO;
using JALVOTRO.Drawing;
using JALVOTRO.M3D;
using JALVOTRO.Utility;

namespace JALVOTRO.Engine {
    public class GameMeshInstance : IDisposable {
        public GameMesh Original { get; private set; }
        public ArmatureBind Armature { get; private set; }
        /// <summary>
        /// Compared with == in SetAnimation, so setting the same value again does not cause a
        /// refill.
        /// </summary>
        public float Animation { get; private set; }
        private Model3DBase Mesh { get => Original.Mesh; }
        private VertexBuffer vertices;
        private VertexType last_type;
        private float[] shape_keys;
        private bool dirty;
        /// <summary>
        /// Fixed at construction to the mesh's shape-key count at that time.
        /// </summary>
        public int Shape_keys { get => shape_keys.Length; }

        public GameMeshInstance(GameMesh original) {
            Original = original;
            shape_keys = new float[original.Shape_keys.Length];
            Original.Register(this);
        }

        /// <summary>
        /// Forces a reset when the mesh is gotten
        /// </summary>
        public void ForceSetDirt() {
            dirty = true;
        }

        /// <summary>
        /// Sets the current animation id used for the armature
        /// </summary>
        public void SetAnimation(float animation) {
            if (Animation == animation)
                return;
            Animation = animation;
            dirty = true;
        }

        /// <summary>
        /// Saves the armature if needed for this mesh
        /// </summary>
        public void GetArmature(Armature armature = null) {
            // Null when the mesh has no matching bind; the fill methods then skip skinning.
            Armature = Original.GetBind(armature);
        }

        public VertexBuffer GetVertexBuffer(GameEngine engine, VertexType type = VertexType.PositionNormalTexture) {
            // Makes sure the shared mesh is loaded again if it was disposed after an earlier call.
            Original.Load();
            // An existing buffer of the same vertex type is reused and refilled only when dirty.
            // Asking for a different type throws the old buffer away and creates one sized to the
            // current vertex count.
            if (vertices != null && last_type == type) {
                if (dirty) {
                    dirty = false;
                    if (type == VertexType.PositionNormalTangentTexture)
                        FillVertexPositionNormalTangentTextureData();
                    else
                        FillVertexPositionNormalTextureData();
                }
                return vertices;
            }
            vertices?.Dispose();
            last_type = type;
            if (type == VertexType.PositionNormalTangentTexture)
                GetVertexPositionNormalTangentTextureData(engine);
            else
                GetVertexPositionNormalTextureData(engine);
            return vertices;
        }

        public IndexBuffer GetIndexBuffer(GameEngine engine) {
            return Original.GetIndexBuffer(engine);
        }

        public void Dispose() {
            Original.Unregister(this);
            vertices?.Dispose();
            vertices = null;
            Original = null;
        }

        /// <summary>
        /// Linear search by name; the first match is used and an unknown name does nothing.
        /// </summary>
        public void SetShapeKey(string name, float amount) {
            for(int i = 0; i < shape_keys.Length; i++)
                if(Original.Shape_keys[i].Name == name) {
                    SetShapeKey(i, amount);
                    return;
                }
        }

        /// <summary>
        /// The id indexes the weight array directly, so an id outside 0 to Shape_keys-1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void SetShapeKey(int id, float amount) {
            shape_keys[id] = amount;
            dirty = true;
        }

        private void GetVertexPositionNormalTangentTextureData(GameEngine engine) {
            vertices = new VertexBuffer(engine.Device, VertexPositionNormalTangentTexture.VertexDeclaration, Mesh.Vertices.Length, BufferUsage.WriteOnly);
            FillVertexPositionNormalTangentTextureData();
        }

        private void FillVertexPositionNormalTangentTextureData() {
            VertexPositionNormalTangentTexture[] vert = new VertexPositionNormalTangentTexture[Mesh.Vertices.Length];
            for (int i = 0; i < vert.Length; i++) {
                vert[i] = new VertexPositionNormalTangentTexture(Mesh.Vertices[i], Mesh.Normals[i], Mesh.Tangents[i], Mesh.Textcoords[i]);
            }

            // Keys with weight 0 are skipped. Each key lists vertex ids with matching offsets,
            // scaled by the weight; for example, weight 0.5 and offset (0,2,0) on vertex 7 raise
            // its position by 1.
            for (int i = 0; i < shape_keys.Length; i++) {
                if (shape_keys[i] != 0) {
                    for (int j = 0; j < Original.Shape_keys[i].Ids.Length; j++) {
                        uint id = Original.Shape_keys[i].Ids[j];
                        vert[id].Position += Original.Shape_keys[i].Vertices[j] * shape_keys[i];
                        vert[id].Normal += Original.Shape_keys[i].Normals[j] * shape_keys[i];
                        vert[id].Tangent += Original.Shape_keys[i].Tangents[j] * shape_keys[i];
                        vert[id].TextureCoordinate += Original.Shape_keys[i].Textcoords[j] * shape_keys[i];
                    }
                }
            }

            // Apply writes skinned positions and normals into separate arrays that then replace
            // the vertex values; tangents and texture coordinates keep their shape-key values.
            if (Armature != null) {
                Vector3[] pos = new Vector3[vert.Length];
                Vector3[] nor = new Vector3[vert.Length];
                Armature.Apply(vert, pos, nor, Animation);
                for (int i = 0; i < vert.Length; i++) {
                    vert[i].Position = pos[i];
                    vert[i].Normal = nor[i];
                }
            }

            // The whole array is uploaded each time, replacing the buffer's contents.
            vertices.SetData(vert);
        }

        private void GetVertexPositionNormalTextureData(GameEngine engine) {
            vertices = new VertexBuffer(engine.Device, VertexPositionNormalTexture.VertexDeclaration, Mesh.Vertices.Length, BufferUsage.WriteOnly);
            FillVertexPositionNormalTextureData();
        }

        /// <summary>
        /// Same steps as the tangent version, for a vertex format without tangents.
        /// </summary>
        private void FillVertexPositionNormalTextureData() {
            VertexPositionNormalTexture[] vert = new VertexPositionNormalTexture[Mesh.Vertices.Length];
            for (int i = 0; i < vert.Length; i++)
                vert[i] = new VertexPositionNormalTexture(Mesh.Vertices[i], Mesh.Normals[i], Mesh.Textcoords[i]);
            for (int i = 0; i < shape_keys.Length; i++) {
                if (shape_keys[i] != 0) {
                    for (int j = 0; j < Original.Shape_keys[i].Ids.Length; j++) {
                        uint id = Original.Shape_keys[i].Ids[j];
                        vert[id].Position += Original.Shape_keys[i].Vertices[j] * shape_keys[i];
                        vert[id].Normal += Original.Shape_keys[i].Normals[j] * shape_keys[i];
                        vert[id].TextureCoordinate += Original.Shape_keys[i].Textcoords[j] * shape_keys[i];
                    }
                }
            }

            if (Armature != null) {
                Vector3[] pos = new Vector3[vert.Length];
                Vector3[] nor = new Vector3[vert.Length];
                Armature.Apply(vert, pos, nor, Animation);
                for (int i = 0; i < vert.Length; i++) {
                    vert[i].Position = pos[i];
                    vert[i].Normal = nor[i];
                }
            }

            vertices.SetData(vert);
        }

        public enum VertexType {
            PositionNormalTexture,
            PositionNormalTangentTexture,
        }
    }
}
