/*
 * Renders a physically based scene: an HDRI environment drawn as a huge cube, and model instances
 * drawn with the "shader_pbr" effect in its "Forward" technique. RenderForward binds the render
 * target and fills the shader with camera, environment, BRDF and light data, then rebuilds the
 * opaque and transparent lists from Models, sorts them and draws opaque instances before
 * transparent ones. The technique field, override_pass and hdri_exposure are shared between the
 * setup and per-instance draw steps. The background methods clear colour and depth on their target
 * and RenderForward does not, so a background must be drawn before the models on the same target
 * or it wipes them.
 */
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.M3D;
using PriraVio.Utility;
using System;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace JALVOTRO.Engine
{
    public class PBRScene
    {
        public readonly GameEngine Engine;
        public GameHDRI HDRI { get; private set; }
        public GrowArray<InstanceModel> Models { get; private set; }
        public GrowArray<LightPoint> Lights_point { get; private set; }
        public GrowArray<LightSun> Lights_sun { get; private set; }

        /// <summary>
        /// Bound to the PBR shader's BrdfTexture parameter on every forward render.
        /// </summary>
        private IGameTexture brdf;

        /// <summary>
        /// Set by RenderForward and read by Render to look up the technique, so Render depends on
        /// RenderForward having run first.
        /// </summary>
        private string technique;

        /// <summary>
        /// Per-frame buckets that SortModels clears and refills from Models on every forward
        /// render.
        /// </summary>
        private GrowArray<InstanceModel> models_opaque;
        private GrowArray<InstanceModel> models_transparent;

        /// <summary>
        /// When non-null, every instance is drawn with this pass name instead of the one GetPass
        /// picks from its textures, so it must name a pass of the Forward technique.
        /// </summary>
        public string override_pass;
        /// <summary>
        /// Feeds irradiance_amount in the PBR shader and exposure in the background shader, and
        /// starts at 1.
        /// </summary>
        public float hdri_exposure;

        public PBRScene(GameHDRI hdri, IGameTexture brdf, GameEngine engine)
        {
            Engine = engine;

            HDRI = hdri;

            hdri_exposure = 1f;

            this.brdf = brdf;

            Models = new(8);

            Lights_point = new(8);
            Lights_sun = new(8);

            models_opaque = new(8);
            models_transparent = new(8);
        }

        /// <summary>
        /// A null argument is ignored, so HDRI keeps the last valid value that the render methods
        /// read without a null check.
        /// </summary>
        public void SetHdri(GameHDRI hdri)
        {
            if (hdri != null)
                HDRI = hdri;
        }

        /// <summary>
        /// Draws the full environment map through RenderBackground, which also clears the target.
        /// </summary>
        public void RenderHDRIBackground(Camera3D camera, RenderTarget2D render_target = null)
        {
            RenderBackground(HDRI.GetTexture(Engine), camera, render_target);
        }

        /// <summary>
        /// Same as RenderHDRIBackground but draws the irradiance map instead of the full
        /// environment.
        /// </summary>
        public void RenderHDRIIrradiance(Camera3D camera, RenderTarget2D render_target = null)
        {
            RenderBackground(HDRI.GetIrradiance(Engine), camera, render_target);
        }

        /// <summary>
        /// With full false, the rasterizer, blend and depth states stay as the caller left them,
        /// and transparent models draw with whatever blend state is current.
        /// </summary>
        public void RenderForward(Camera3D camera, RenderTarget2D render_target = null, bool full = true)
        {
            Engine.Device.SetRenderTarget(render_target);

            var shader = Engine.Data.GetShader("shader_pbr").Effect;
            technique = "Forward";

            PreparePBRShader(shader, camera, render_target);

            SortModels(camera);

            if (full)
                PrepareOpaque();

            RenderOpaque(shader, camera);

            if (full)
                PrepareTransparent();

            RenderTransparent(shader, camera);
        }

        /// <summary>
        /// The projection uses the target's size, or the preferred back-buffer size when drawing to
        /// the screen, so a 1920x1080 back buffer gives a 1920x1080 aspect.
        /// </summary>
        private void PreparePBRShader(Effect shader, Camera3D camera, RenderTarget2D render_target)
        {
            if (render_target == null)
            {
                var width = Engine.Graphics.PreferredBackBufferWidth;
                var height = Engine.Graphics.PreferredBackBufferHeight;

                shader.Parameters["CameraViewProj"].SetValue(camera.GetMatrix(new(width, height)));
            }
            else
            {
                shader.Parameters["CameraViewProj"].SetValue(camera.GetMatrix(new(render_target.Width, render_target.Height)));
            }

            shader.Parameters["camera_position"].SetValue(camera.Position);

            shader.Parameters["IrradianceTexture"].SetValue(HDRI.GetIrradiance(Engine));
            shader.Parameters["irradiance_amount"].SetValue(hdri_exposure);
            shader.Parameters["HDRITexture"].SetValue(HDRI.GetTexture(Engine));

            shader.Parameters["BrdfTexture"].SetValue(brdf.Get(Engine).Texture_safe);

            // The count is sent even when it is zero, while the position and colour arrays are
            // uploaded only when there is at least one light.
            shader.Parameters["point_lights"].SetValue(Lights_point.Count);

            if (Lights_point.Count > 0)
            {
                // One array serves both uploads: it is filled with positions and uploaded, then
                // refilled with colours for the second parameter.
                var positions = new Vector3[Lights_point.Count];

                for (int i = 0; i < Lights_point.Count; i++)
                    positions[i] = Lights_point[i].position;

                shader.Parameters["point_light_positions"].SetValue(positions);

                for (int i = 0; i < Lights_point.Count; i++)
                    positions[i] = Lights_point[i].color;

                shader.Parameters["point_light_colors"].SetValue(positions);
            }

            shader.Parameters["suns"].SetValue(Lights_sun.Count);

            if (Lights_sun.Count > 0)
            {
                // Suns follow the same pattern as point lights, with one array reused for
                // positions and then colours.
                var positions = new Vector3[Lights_sun.Count];

                for (int i = 0; i < Lights_sun.Count; i++)
                    positions[i] = Lights_sun[i].position;

                shader.Parameters["suns_positions"].SetValue(positions);

                for (int i = 0; i < Lights_sun.Count; i++)
                    positions[i] = Lights_sun[i].color;

                shader.Parameters["suns_colors"].SetValue(positions);
            }
        }

        /// <summary>
        /// AddModel decides with the camera which bucket, if any, an instance joins; GetMatrix is
        /// called only for instances it accepted, and Render later reads their Normals and
        /// Transform.
        /// </summary>
        private void SortModels(Camera3D camera)
        {
            models_opaque.Clear();
            models_transparent.Clear();

            for (int i = 0; i < Models.Count; i++)
            {
                if (Models[i].AddModel(models_opaque, models_transparent, camera))
                    Models[i].GetMatrix();
            }

            // Both lists use the same comparison, and RenderTransparent walks its list backwards
            // to reverse that order.
            models_opaque.Sort(InstanceModel.Smaller);
            models_transparent.Sort(InstanceModel.Smaller);
        }

        /// <summary>
        /// Albedo, Settings and Normals must all be present for "AlbedoSettingsNormals"; an
        /// instance with Albedo and Normals but no Settings gets "Albedo", one without Albedo gets
        /// "Simple", and Masks never affects the choice.
        /// </summary>
        private string GetPass(InstanceModel instance)
        {
            if (override_pass != null)
                return override_pass;

            if (instance.model.Albedo != null &&
                instance.model.Settings != null &&
                instance.model.Normals != null)
                return "AlbedoSettingsNormals";

            if (instance.model.Albedo != null)
                return "Albedo";

            return "Simple";
        }

        private void RenderOpaque(Effect shader, Camera3D camera)
        {
            for (int i = 0; i < models_opaque.Count; i++)
                Render(models_opaque[i], shader, camera);
        }

        private void RenderTransparent(Effect shader, Camera3D camera)
        {
            // Iterates from the last sorted entry to the first, the opposite of the opaque order.
            for (int i = models_transparent.Count - 1; i >= 0; i--)
                Render(models_transparent[i], shader, camera);
        }

        /// <summary>
        /// Every texture slot is set or cleared for each instance, so no texture carries over from
        /// the previously drawn model.
        /// </summary>
        private void Render(InstanceModel instance, Effect shader, Camera3D camera)
        {
            TrySetTexture(shader, instance.model.Albedo, "AlbedoTexture");
            TrySetTexture(shader, instance.model.Settings, "SettingsTexture");
            TrySetTexture(shader, instance.model.Normals, "NormalsTexture");
            TrySetTexture(shader, instance.model.Masks, "MasksTexture");

            for (int i = 0; i < instance.parameters.Count; i++)
                instance.parameters[i].Apply(shader);
                
            // Set after the custom parameters, so these three values win over any custom parameter
            // of the same name.
            shader.Parameters["albedo"].SetValue(instance.albedo.ToVector4());
            shader.Parameters["metallic"].SetValue(instance.mettalic);
            shader.Parameters["roughness"].SetValue(instance.roughness);

            shader.Parameters["WorldNormalProj"].SetValue(instance.Normals);
            shader.Parameters["WorldViewProj"].SetValue(instance.Transform);

            var index_buffer = instance.model.Mesh.GetIndexBuffer(Engine);
            Engine.Device.Indices = index_buffer;

            // Always requests the position, normal, tangent and texture layout, whatever the pass.
            var vertex_type = GameMeshInstance.VertexType.PositionNormalTangentTexture;

            Engine.Device.SetVertexBuffer(instance.model.Mesh.GetVertexBuffer(Engine, vertex_type));

            EffectPassUtility.ApplyNew(shader.Techniques[technique].Passes[GetPass(instance)]);
            // The triangle count is the index count divided by three, so 36 indices draw 12
            // triangles.
            Engine.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, index_buffer.IndexCount / 3);
        }

        /// <summary>
        /// Returns early when the effect has no parameter of that name, so shaders without a given
        /// texture slot still work; a null texture clears the slot.
        /// </summary>
        private void TrySetTexture(Effect shader, GameTexture texture, string name)
        {
            if (shader.Parameters[name] == null)
                return;

            if (texture != null)
            {
                shader.Parameters[name].SetValue(texture.Get(Engine).Texture_safe);
                return;
            }
            else
            {
                shader.Parameters[name].SetValue((Texture2D)null);
                return;
            }
        }

        private void PrepareOpaque()
        {
            // Only the full path sets these states; PrepareTransparent later changes just the
            // blend state, keeping this culling and depth setup.
            Engine.Device.RasterizerState = RasterizerState.CullClockwise;
            Engine.Device.BlendState = BlendState.Opaque;
            Engine.Device.DepthStencilState = DepthStencilState.Default;
        }

        private void PrepareTransparent()
        {
            Engine.Device.BlendState = BlendState.AlphaBlend;
        }

        /// <summary>
        /// A new rasterizer state is built on each call, with depth clipping turned off so the
        /// oversized cube is not clipped away.
        /// </summary>
        private void RenderBackground(TextureCube texture, Camera3D camera, RenderTarget2D render_target)
        {
            var rasterizerState1 = new RasterizerState()
            {
                CullMode = CullMode.CullClockwiseFace,
                DepthClipEnable = false,
                FillMode = FillMode.Solid,
                MultiSampleAntiAlias = false,
            };
            Engine.Device.RasterizerState = rasterizerState1;
            Engine.Device.BlendState = BlendState.Opaque;
            Engine.Device.SamplerStates[0] = SamplerState.LinearWrap;
            Engine.Device.DepthStencilState = DepthStencilState.Default;

            Engine.Device.SetRenderTarget(render_target);
            Engine.Device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Microsoft.Xna.Framework.Color.Transparent, camera.z_far_plane, 0);

            var shader = Engine.Data.GetShader("shader_hdri_env").Effect;

            if (render_target == null)
            {
                var width = Engine.Graphics.PreferredBackBufferWidth;
                var height = Engine.Graphics.PreferredBackBufferHeight;

                shader.Parameters["CameraViewProj"].SetValue(camera.GetMatrix(new(width, height)));
            }
            else
            {
                shader.Parameters["CameraViewProj"].SetValue(camera.GetMatrix(new(render_target.Width, render_target.Height)));
            }

            shader.Parameters["WorldViewProj"].SetValue(Microsoft.Xna.Framework.Matrix.Identity);
            shader.Parameters["HDRITexture"].SetValue(texture);
            shader.Parameters["camera"].SetValue(camera.Position);
            shader.Parameters["exposure"].SetValue(hdri_exposure);

            // The cube half-size is the far plane times 10000, so a far plane of 1000 gives
            // corners at ±10,000,000.
            var far = camera.z_far_plane * 10000;

            // Twenty-four vertices, four per face, in the order +z, -z, +x, -x, +y, -y, so no face
            // shares vertices with another.
            VertexPosition[] vertices =
            {
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, -far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, -far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, far, far)),

                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, far, -far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, -far, -far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, -far, -far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, far, -far)),

                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, -far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, -far, -far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, far, -far)),

                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, -far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, -far, -far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, far, -far)),

                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, far, -far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, far, -far)),

                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, -far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, -far, far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(-far, -far, -far)),
                new VertexPosition(new Microsoft.Xna.Framework.Vector3(far, -far, -far)),
            };

                    
            // Two triangles per face over the 24 vertices give 36 indices, and the triangle
            // winding differs between the face groups.
            var indices = new short[]
            {
                0, 1, 2,
                0, 2, 3,

                4, 6, 5,
                4, 7, 6,

                8, 10, 9,
                8, 11, 10,

                12, 13, 14,
                12, 14, 15,

                16, 17, 18,
                16, 18, 19,

                20, 22, 21,
                20, 23, 22,
            };

            // The environment effect is drawn with its first technique and first pass, and 36 / 3
            // gives 12 triangles.
            EffectPassUtility.ApplyNew(shader.Techniques[0].Passes[0]);
            Engine.Device.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                vertices, 0, vertices.Length,
                indices, 0, indices.Length / 3);
        }
    }
}
