/*
 * Turns an equirectangular HDR tif into a lit-environment cube map with a prefiltered mip chain
 * and a small irradiance cube, and caches the result in a compressed ".dath" file beside the
 * source. EndLoad queues TryGenerate as a graphics task, which either keeps a fresh cache or
 * renders everything on the GPU through the "shader_hdri" effect and saves it. GetTexture and
 * GetIrradiance call Load, which lazily reads the cache or a saved section into GPU textures. Save
 * and Load share one layout: six faces of level 0, then five smaller mip levels, then the
 * irradiance cube, each texel stored as three floats.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.IO;
using System;
using System.IO;
using Color = Microsoft.Xna.Framework.Color;
using ReadingStream = PriraVio.IO.ReadingStream;
using SavingStream = JALVOTRO.Utility.SavingStream;

namespace JALVOTRO.Engine
{
    /// <summary>
    /// Loads a tif image, generates a cubeMap from it and propagates roughness into mipmaps
    /// </summary>
    public class GameHDRI : ILoadData, IDisposable, IDataSave, INamedData
    {
        /// <summary>
        /// Number of mip levels beyond level 0 that are prefiltered, saved and loaded; with a 1024
        /// cube these are 512, 256, 128, 64 and 32.
        /// </summary>
        public const int Mipmaps = 5;
        /// <summary>
        /// Edge length of every irradiance cube face, fixed regardless of Size.
        /// </summary>
        private const int Size_irradiance = 32;
        public int ID { get; set; }
        public string Name { get; private set; }
        public int Size { get; private set; }
        public string Saving_section { get => "Hdri"; }
        public string Type_name => "hdri";
        /// <summary>
        /// Holds the source tif path after Load, but TryGenerate rewrites it to the ".dath" cache
        /// path, which Save, GetStream and GetData then use.
        /// </summary>
        private string path;
        private TextureCube? texture;
        private TextureCube? irradiance;
        /// <summary>
        /// Set only by SetData; when present, data comes from the saved section and no generation
        /// is queued.
        /// </summary>
        private DataSavingSection section;
        private int section_id;

        public GameHDRI() { }

        /// <summary>
        /// Both accessors may block on first use while Load reads the cache and uploads every
        /// level.
        /// </summary>
        public TextureCube GetTexture(GameEngine engine)
        {
            Load(engine);
            return texture;
        }

        public TextureCube GetIrradiance(GameEngine engine)
        {
            Load(engine);
            return irradiance;
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;
            // Size defaults to 1024 but is overwritten by the value stored in the cache header
            // when Load runs.
            Size = definition.GetInt("size", 1024);
            path = data.Engine.Data_path + definition.GetPathString("path", null);
        }

        private void TryGenerate(GameEngineData data)
        {
            // The cache counts as fresh only if it is newer than the tif, so editing the tif
            // forces a rebuild on the next run.
            string source_path = path;
            path = path.Replace(".tif", ".dath");

            if (File.Exists(path) && File.GetLastWriteTime(path) > File.GetLastWriteTime(source_path))
            {
                // Size 0 in the definition is replaced by the value read from the cache header.
                if (Size == 0) GetSizeInfo();
                return;
            }

            // Generation leaves texture and irradiance filled, so a later Load call returns at
            // once instead of rereading the file just saved.
            GpuGenerateData(LoadTiff(source_path, data.Engine), data.Engine);
            Save();
        }

        public Texture2D LoadTiff(string from, GameEngine engine)
        {
            RgbaVector[] data;
            int width, height;
            using (Image<RgbaVector> image = SixLabors.ImageSharp.Image.Load<RgbaVector>(from))
            {
                width = image.Width;
                height = image.Height;
                // Pixels are copied row by row into one flat array; a 2048x1024 image gives
                // 2,097,152 entries and 8,388,608 floats below.
                data = new RgbaVector[image.Width * image.Height];
                image.CopyPixelDataTo(data);
            }

            float[] converted = new float[width * height * 4];

            for (int i = 0; i < data.Length; i++)
            {
                converted[i * 4] = data[i].R;
                converted[i * 4 + 1] = data[i].G;
                converted[i * 4 + 2] = data[i].B;
                converted[i * 4 + 3] = data[i].A;
            }

            // SurfaceFormat.Vector4 keeps full float range, so HDR values above 1 survive; no mip
            // chain is made for this source.
            Texture2D texture = new Texture2D(engine.Device, width, height, false, SurfaceFormat.Vector4);
            texture.SetData(converted);

            return texture;
        }

        private void GpuGenerateData(Texture2D texture, GameEngine engine)
        {
            // Order matters: mips are filtered from the finished level 0, irradiance samples the
            // finished cube, and the source is freed once the cube exists.
            GenerateCubeMap(texture, engine);
            texture.Dispose();
            GenerateMipMaps(engine);
            GenerateIrradiance(engine);
            // Restores the back buffer as the target after the offscreen passes.
            engine.Device.SetRenderTarget(null);
        }

        private void GenerateIrradiance(GameEngine engine)
        {
            irradiance = new TextureCube(engine.Device, Size_irradiance, false, SurfaceFormat.Vector4);
            // The "Irradiance" pass samples the full cube and writes only level 0 of the 32-sized
            // cube.
            GenerateCubeMap(irradiance, texture, engine, "Irradiance");
        }

        private void GenerateCubeMap(Texture2D from, GameEngine engine)
        {
            var target = new RenderTarget2D(engine.Device, Size, Size, false, SurfaceFormat.Vector4, DepthFormat.None);
            // Created with a mip chain so GenerateMipMaps can fill levels 1 to Mipmaps.
            texture = new TextureCube(engine.Device, Size, true, SurfaceFormat.Vector4);
            GenerateCubeMap(texture, from, engine, "ToCubeMap");
        }

        private void GenerateMipMaps(GameEngine engine)
        {
            // Level 1 is half the base size; size halves again after each render target is made,
            // so level i+1 uses Size >> (i+1).
            int size = texture.Size / 2;
            // A 90 degree square frustum from the origin covers exactly one cube face per view.
            Matrix matrix_project = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(90), 1, 0.1f, 10);
            Matrix[] views = GetCubeViews();
            Effect effect = engine.Data.GetShader("shader_hdri").Effect;
            effect.Parameters["MatrixProjection"].SetValue(matrix_project);
            effect.Parameters["HDRICube"].SetValue(texture);

            engine.Device.DepthStencilState = DepthStencilState.None;
            engine.Device.BlendState = BlendState.Opaque;
            engine.Device.RasterizerState = RasterizerState.CullNone;

            for (int i = 0; i < Mipmaps; i++)
            {
                var target = new RenderTarget2D(engine.Device, size, size, false, SurfaceFormat.Vector4, DepthFormat.None);
                engine.Device.SetRenderTarget(target);

                float[] pixels = new float[target.Width * target.Height * 4];
                size /= 2;

                for (int j = 0; j < views.Length; j++)
                {
                    effect.Parameters["MatrixView"].SetValue(views[j]);
                    // Roughness runs evenly from 0 at level 1 to 1 at the last level; with 5
                    // mipmaps the values are 0, 0.25, 0.5, 0.75 and 1.
                    effect.Parameters["roughness"].SetValue(i / (float)(Mipmaps - 1));
                    effect.Techniques["HDRI"].Passes["Prefilter"].Apply();
                    engine.Device.Clear(Color.Transparent);
                    RenderCube(engine);

                    // Each face is read back to the CPU and written into the cube's level i+1,
                    // reusing one pixel buffer for all six faces.
                    target.GetData(pixels);
                    texture.SetData((CubeMapFace)j, i + 1, null, pixels, 0, pixels.Length);
                }

                target.Dispose();
            }
        }

        /// <summary>
        /// Renders the six faces of level 0 of cube from either a 2D panorama or another cube,
        /// choosing the shader parameter by the runtime type of from.
        /// </summary>
        private static void GenerateCubeMap(TextureCube cube, object from, GameEngine engine, string pass)
        {
            var target = new RenderTarget2D(engine.Device, cube.Size, cube.Size, false, SurfaceFormat.Vector4, DepthFormat.None);
            Matrix matrix_project = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(90), 1, 0.1f, 10);
            Matrix[] views = GetCubeViews();
            Effect effect = engine.Data.GetShader("shader_hdri").Effect;
            effect.Parameters["MatrixProjection"].SetValue(matrix_project);

            if (from is Texture2D tex2d) effect.Parameters["HDRI"].SetValue(tex2d);
            else if (from is TextureCube texCube) effect.Parameters["HDRICube"].SetValue(texCube);

            // No depth test, opaque blending and no culling let the inside of the unit cube fill
            // the whole target.
            engine.Device.DepthStencilState = DepthStencilState.None;
            engine.Device.BlendState = BlendState.Opaque;
            engine.Device.RasterizerState = RasterizerState.CullNone;
            engine.Device.SetRenderTarget(target);

            float[] pixels = new float[target.Width * target.Height * 4];

            for (int i = 0; i < views.Length; i++)
            {
                effect.Parameters["MatrixView"].SetValue(views[i]);
                effect.Techniques["HDRI"].Passes[pass].Apply();
                engine.Device.Clear(Color.Transparent);
                RenderCube(engine);
                target.GetData(pixels);
                // The loop index is cast straight to CubeMapFace, so views must stay in that
                // enum's face order.
                cube.SetData((CubeMapFace)i, 0, null, pixels, 0, pixels.Length);
            }

            target.Dispose();
        }

        /// <summary>
        /// The six look-at matrices from the origin, one per face in CubeMapFace order, each with
        /// its own up vector.
        /// </summary>
        private static Matrix[] GetCubeViews()
        {
            return new Matrix[]
            {
                Matrix.CreateLookAt(Vector3.Zero, new Vector3(1, 0, 0), new Vector3(0, -1, 0)),
                Matrix.CreateLookAt(Vector3.Zero, new Vector3(-1, 0, 0), new Vector3(0, -1, 0)),
                Matrix.CreateLookAt(Vector3.Zero, new Vector3(0, -1, 0), new Vector3(0, 0, -1)),
                Matrix.CreateLookAt(Vector3.Zero, new Vector3(0, 1, 0), new Vector3(0, 0, 1)),
                Matrix.CreateLookAt(Vector3.Zero, new Vector3(0, 0, 1), new Vector3(0, -1, 0)),
                Matrix.CreateLookAt(Vector3.Zero, new Vector3(0, 0, -1), new Vector3(0, -1, 0))
            };
        }

        private void SaveTiff(string path, Texture2D texture)
        {
            // Reads RGBA floats back and writes an image with alpha forced to 1.
            float[] data = new float[texture.Width * texture.Height * 4];
            texture.GetData(data);
            RgbaVector[] converted = new RgbaVector[texture.Width * texture.Height];

            for (int i = 0; i < converted.Length; i++)
                converted[i] = new RgbaVector(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], 1);

            SaveFile(path, converted, texture.Width, texture.Height);
        }

        /// <summary>
        /// Draws 36 vertices, 12 triangles forming a cube from -1 to 1 around the origin, where
        /// every capture camera sits.
        /// </summary>
        private static void RenderCube(GameEngine engine)
        {
            var vertices = new VertexPosition[]
            {
                new VertexPosition(new Vector3(-1, -1, -1)),
                new VertexPosition(new Vector3(1, 1, -1)),
                new VertexPosition(new Vector3(1, -1, -1)),
                new VertexPosition(new Vector3(1, 1, -1)),
                new VertexPosition(new Vector3(-1, -1, -1)),
                new VertexPosition(new Vector3(-1, 1, -1)),

                new VertexPosition(new Vector3(-1, -1, 1)),
                new VertexPosition(new Vector3(1, -1, 1)),
                new VertexPosition(new Vector3(1, 1, 1)),
                new VertexPosition(new Vector3(1, 1, 1)),
                new VertexPosition(new Vector3(-1, 1, 1)),
                new VertexPosition(new Vector3(-1, -1, 1)),

                new VertexPosition(new Vector3(-1, 1, 1)),
                new VertexPosition(new Vector3(-1, 1, -1)),
                new VertexPosition(new Vector3(-1, -1, -1)),
                new VertexPosition(new Vector3(-1, -1, -1)),
                new VertexPosition(new Vector3(-1, -1, 1)),
                new VertexPosition(new Vector3(-1, 1, 1)),

                new VertexPosition(new Vector3(1, 1, 1)),
                new VertexPosition(new Vector3(1, -1, -1)),
                new VertexPosition(new Vector3(1, 1, -1)),
                new VertexPosition(new Vector3(1, -1, -1)),
                new VertexPosition(new Vector3(1, 1, 1)),
                new VertexPosition(new Vector3(1, -1, 1)),

                new VertexPosition(new Vector3(-1, -1, -1)),
                new VertexPosition(new Vector3(1, -1, -1)),
                new VertexPosition(new Vector3(1, -1, 1)),
                new VertexPosition(new Vector3(1, -1, 1)),
                new VertexPosition(new Vector3(-1, -1, 1)),
                new VertexPosition(new Vector3(-1, -1, -1)),

                new VertexPosition(new Vector3(-1, 1, -1)),
                new VertexPosition(new Vector3(1, 1, 1)),
                new VertexPosition(new Vector3(1, 1, -1)),
                new VertexPosition(new Vector3(1, 1, 1)),
                new VertexPosition(new Vector3(-1, 1, -1)),
                new VertexPosition(new Vector3(-1, 1, 1))
            };

            engine.Device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length / 3, VertexPosition.VertexDeclaration);
        }

        private void SaveFile(string path, RgbaVector[] data, int width, int height)
        {
            using (Image<RgbaVector> image = SixLabors.ImageSharp.Image.LoadPixelData<RgbaVector>(data, width, height))
            {
                // Writing to a ".temp" file first and then moving it keeps an existing file intact
                // if encoding throws.
                using (FileStream stream = new FileStream(path + ".temp", FileMode.Create))
                    image.SaveAsTiff(stream);
            }

            if (File.Exists(path))
                File.Delete(path);

            File.Move(path + ".temp", path);
        }

        /// <summary>
        /// Reads only the eight bytes after the first eight bytes of the cache stream and converts
        /// them to Size through ReadingStream.
        /// </summary>
        private void GetSizeInfo()
        {
            byte[] source = new byte[8];

            using (Stream stream = GetStream())
            {
                stream.Position += 8;
                stream.Read(source, 0, 8);
            }

            ReadingStream reader = new ReadingStream(source);
            Size = (int)reader;
        }

        private Stream GetStream()
        {
            // Data restored from a saved section is read from there by its stored file ID;
            // otherwise from the cache file on disk.
            if (section != null)
                return section.GetStream(section_id);
            return GameEngineData.GetStream(path);
        }

        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
            // Data restored from a section already exists, so only definitions loaded from files
            // trigger generation, run as a graphics task.
            if (section == null) GraphicsWrap.AddTask(() => TryGenerate(data), true);
        }

        public void Dispose()
        {
            // texture and irradiance are always created together, so one null check covers both.
            if (texture == null) return;

            texture.Dispose();
            irradiance.Dispose();
            texture = null;
            irradiance = null;
        }

        private void Save()
        {
            // Initial capacity: 4 bytes per float, 3 channels, 6 faces, times 2; for Size 1024
            // that is 150,994,944.
            SavingStream save = new SavingStream(Size * Size * 4 * 3 * 6 * 2);
            WriteData(texture, save, 0, texture.Size);

            // Sizes follow the same halving as GenerateMipMaps and Load, so the three must change
            // together.
            int size = Size;

            for (int i = 0; i < Mipmaps; i++)
            {
                size /= 2;
                WriteData(texture, save, i + 1, size);
            }

            WriteData(irradiance, save, 0, irradiance.Size);

            // Size is stored in the header and is what Load and GetSizeInfo recover.
            Compressor.Save(path, save, [Size]);
        }

        /// <summary>
        /// Writes the faces of one level in the fixed order +X, -X, +Y, -Y, +Z, -Z that GetData
        /// reads back.
        /// </summary>
        private static void WriteData(TextureCube cube, SavingStream stream, int level, int size)
        {
            float[] data = new float[size * size * 4];

            cube.GetData(CubeMapFace.PositiveX, level, null, data, 0, data.Length);
            WriteData(data, stream);

            cube.GetData(CubeMapFace.NegativeX, level, null, data, 0, data.Length);
            WriteData(data, stream);

            cube.GetData(CubeMapFace.PositiveY, level, null, data, 0, data.Length);
            WriteData(data, stream);

            cube.GetData(CubeMapFace.NegativeY, level, null, data, 0, data.Length);
            WriteData(data, stream);

            cube.GetData(CubeMapFace.PositiveZ, level, null, data, 0, data.Length);
            WriteData(data, stream);

            cube.GetData(CubeMapFace.NegativeZ, level, null, data, 0, data.Length);
            WriteData(data, stream);
        }

        private static void WriteData(float[] data, SavingStream stream)
        {
            // Only RGB is written, three floats per texel; ReadData restores alpha as 1.
            for (int i = 0; i < data.Length; i += 4)
            {
                stream += data[i];
                stream += data[i + 1];
                stream += data[i + 2];
                //Data shouldn't have any transparency
            }
        }

        public void Load(GameEngine engine)
        {
            // The lock keeps two callers from reading the stream and creating textures twice; the
            // null check makes later calls free.
            lock (this)
            {
                if (texture != null) return;
                int[] info = new int[1];
                Stream source = GetStream();
                ReadingStream stream = Compressor.Load(source, info);
                // The stored Size replaces the definition's, so the texture matches what was
                // saved.
                Size = info[0];
                source.Dispose();
                texture = new TextureCube(engine.Device, Size, true, SurfaceFormat.Vector4);
                irradiance = new TextureCube(engine.Device, Size_irradiance, false, SurfaceFormat.Vector4);

                GetData(texture, stream, 0, Size);

                int size = Size;

                for (int i = 0; i < Mipmaps; i++)
                {
                    size /= 2;
                    // Must use the same level order and sizes as Save, or every later face would
                    // read misaligned floats.
                    GetData(texture, stream, i + 1, size);
                }

                // Irradiance comes last in the stream, at its fixed 32 size.
                GetData(irradiance, stream, 0, irradiance.Size);
            }
        }

        private static void GetData(TextureCube cube, ReadingStream stream, int level, int size)
        {
            float[] data = new float[size * size * 4];

            // Each call consumes size*size*3 floats from the stream for one face.
            ReadData(data, stream);
            cube.SetData(CubeMapFace.PositiveX, level, null, data, 0, data.Length);

            ReadData(data, stream);
            cube.SetData(CubeMapFace.NegativeX, level, null, data, 0, data.Length);

            ReadData(data, stream);
            cube.SetData(CubeMapFace.PositiveY, level, null, data, 0, data.Length);

            ReadData(data, stream);
            cube.SetData(CubeMapFace.NegativeY, level, null, data, 0, data.Length);

            ReadData(data, stream);
            cube.SetData(CubeMapFace.PositiveZ, level, null, data, 0, data.Length);

            ReadData(data, stream);
            cube.SetData(CubeMapFace.NegativeZ, level, null, data, 0, data.Length);
        }

        private static void ReadData(float[] data, ReadingStream stream)
        {
            for (int i = 0; i < data.Length; i += 4)
            {
                data[i] = (float)stream;
                data[i + 1] = (float)stream;
                data[i + 2] = (float)stream;
                data[i + 3] = 1;
            }
        }

        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            // Name and Size are written first, then the path relative to Data_path, in the order
            // SetData reads them back.
            SavingStream save = section.S_Stream + Name + Size;
            string save_path = path.Replace(header.Engine.Data_path, "");
            // The + operator writes the path as on the line above; its returned stream is
            // discarded.
            _ = save + save_path;
            // At this point path is the ".dath" cache, so the section carries the generated data
            // rather than the tif.
            section.WriteFile(save_path);
        }

        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            JALVOTRO.Utility.ReadingStream rstream = section.R_Stream;
            Name = (string)rstream;
            Size = (int)rstream;
            path = (string)rstream;
            // Storing the section and its file ID makes GetStream read from it and EndLoad skip
            // generation.
            section_id = section.ReadFileID();
            this.section = section;
        }
    }
}
