// Stand-in for MonoGame's content pipeline (its effect compiler needs Wine): writes the Content/*.xnb files the data names.
using System.Text;
using PriraVio.DefReader;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace EffectWriter;

/// <summary>
/// Reads every .define file of a data folder and writes, into a content folder, one .xnb per
/// shader, sound and music path that the data names, plus the two built-in effects
/// (ShaderDefault, ShaderMultiply). Effects carry a plain textured, vertex-coloured GLSL pass;
/// sounds and music are silent. With an output data folder, each vehicle_graphics definition
/// whose Generated folder has no icon.png gets blank placeholder sprites and offsets there.
/// Usage: EffectWriter DATA_FOLDER CONTENT_FOLDER [OUTPUT_DATA_FOLDER]
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: EffectWriter DATA_FOLDER CONTENT_FOLDER [OUTPUT_DATA_FOLDER]");
            return 1;
        }
        string data = args[0], content = args[1], data_out = args.Length > 2 ? args[2] : null;
        Directory.CreateDirectory(content);

        Write(content, "ShaderDefault", Xnb.Effect(Pixel.Plain));
        Write(content, "ShaderMultiply", Xnb.Effect(Pixel.Multiply));

        foreach (string file in Directory.GetFiles(data, "*.define", SearchOption.AllDirectories))
        {
            foreach (DefValueArray definition in DefValueParser.GetChildren(file, true, null, null, null, true))
            {
                string path = definition.GetString("path", "").Trim();
                switch (definition.GetString("type"))
                {
                    case "shader" when path != "":
                        // The world map's last step lays the game layer (roads, cities, vehicles) over the terrain;
                        // shader_switch_yz, as its name says, lays the world's 2D sprites and names (x, y) on the ground (x, 0, y).
                        // shader_roads' InstancedStraight pass draws each bought road or rail piece from its instance.
                        Write(content, path, Xnb.Effect(definition.Name == "shader_landmass_final" ? Pixel.Composite : Pixel.Plain, definition.Name == "shader_switch_yz", definition.Name == "shader_roads"));
                        break;
                    case "sound" when path != "":
                        Write(content, path, Xnb.Sound());
                        break;
                    case "music" when path != "":
                        Write(content, path, Xnb.Song(Path.GetFileName(path) + ".ogg"));
                        if (!File.Exists(Path.Combine(content, path + ".ogg"))) // a running game holds it open
                            File.Copy(Path.Combine(AppContext.BaseDirectory, "silent.ogg"), Path.Combine(content, path + ".ogg"));
                        break;
                    case "vehicle_graphics" when data_out != null:
                        VehicleSprites(Path.Combine(data_out, definition.GetPathString("output", "Graphics/Vehicles/" + definition.Name + "/Generated/")));
                        break;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// The files VehicleGraphicsEntity reads from its output folder once icon.png is there:
    /// icon, 180 rotations, 36 low and 180 high ones, each with its _m mask, and offsets.dat
    /// (397 offsets of two floats, all zero).
    /// </summary>
    static void VehicleSprites(string folder)
    {
        if (File.Exists(Path.Combine(folder, "icon.png"))) return;
        Directory.CreateDirectory(folder);
        var names = new List<string>();
        for (int i = 0; i < 180; i++) names.Add(i.ToString().PadLeft(3, '0'));
        for (int i = 0; i < 36; i++) names.Add("low_" + i.ToString().PadLeft(3, '0'));
        for (int i = 0; i < 180; i++) names.Add("high_" + i.ToString().PadLeft(3, '0'));
        names.Add("icon"); // last, as it marks the folder complete
        var png = new MemoryStream();
        using (var image = new Image<Rgba32>(8, 8, new Rgba32(128, 128, 128, 128)))
            image.SaveAsPng(png);
        File.WriteAllBytes(Path.Combine(folder, "offsets.dat"), new byte[names.Count * 2 * 4]);
        foreach (string name in names)
        {
            File.WriteAllBytes(Path.Combine(folder, name + "_m.png"), png.ToArray());
            File.WriteAllBytes(Path.Combine(folder, name + ".png"), png.ToArray());
        }
    }

    static void Write(string content, string asset, byte[] bytes)
    {
        string target = Path.Combine(content, asset.Replace('\\', '/') + ".xnb");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (!File.Exists(target) || !File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes)) // unchanged files stay, open or not
            File.WriteAllBytes(target, bytes);
    }
}

/// <summary>
/// The .xnb container (MonoGame 3.8, platform 'd' DesktopGL, uncompressed) and the payloads
/// that EffectReader, SoundEffectReader and SongReader read.
/// </summary>
public static class Xnb
{
    const string Effect_reader = "Microsoft.Xna.Framework.Content.EffectReader";
    const string Sound_reader = "Microsoft.Xna.Framework.Content.SoundEffectReader";
    const string Song_reader = "Microsoft.Xna.Framework.Content.SongReader";
    const string Int_reader = "Microsoft.Xna.Framework.Content.Int32Reader";

    static byte[] Container(string[] readers, Action<BinaryWriter> body)
    {
        var payload = new MemoryStream();
        using (var w = new BinaryWriter(payload, Encoding.UTF8, true))
        {
            w.Write7BitEncodedInt(readers.Length);
            foreach (string reader in readers)
            {
                w.Write(reader);
                w.Write(0); // reader version
            }
            w.Write7BitEncodedInt(0); // shared resources
            w.Write7BitEncodedInt(1); // the asset, read by reader 1
            body(w);
        }
        var file = new MemoryStream();
        using (var w = new BinaryWriter(file))
        {
            w.Write((byte)'X'); w.Write((byte)'N'); w.Write((byte)'B'); w.Write((byte)'d');
            w.Write((byte)5); // format version
            w.Write((byte)0); // flags: not compressed, not HiDef-only
            w.Write((int)(10 + payload.Length));
            w.Write(payload.ToArray());
        }
        return file.ToArray();
    }

    public static byte[] Effect(Pixel pixel, bool switch_yz = false, bool roads = false)
    {
        byte[] mgfx = Mgfx.Build(pixel, switch_yz, roads);
        return Container(new[] { Effect_reader }, w =>
        {
            w.Write(mgfx.Length);
            w.Write(mgfx);
        });
    }

    /// <summary> 0.1 s of 16-bit mono PCM silence. </summary>
    public static byte[] Sound()
    {
        const int rate = 22050;
        byte[] samples = new byte[rate / 10 * 2];
        return Container(new[] { Sound_reader }, w =>
        {
            w.Write(18); // WAVEFORMATEX
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
            w.Write((short)2); w.Write((short)16); w.Write((short)0);
            w.Write(samples.Length);
            w.Write(samples);
            w.Write(0); // loop start
            w.Write(samples.Length / 2); // loop length in samples
            w.Write(100); // duration, ms
        });
    }

    /// <summary> A song is a link to an .ogg file beside the .xnb and its duration. </summary>
    public static byte[] Song(string ogg_file)
    {
        return Container(new[] { Song_reader, Int_reader }, w =>
        {
            w.Write(ogg_file);
            w.Write7BitEncodedInt(2); // duration, read by reader 2
            w.Write(1000);
        });
    }
}

/// <summary> What the pixel shader does: sample SpriteTexture, multiply it by SpriteTexture2, or lay GameTexture over it. </summary>
public enum Pixel { Plain, Multiply, Composite }

/// <summary>
/// MonoGame's compiled effect (MGFX version 10, OpenGL profile 0): one vertex and one pixel
/// shader, GLSL written the way MojoShader emits it (vs_uniforms_vec4 constant buffer, posFixup),
/// shared by every technique and pass the code names.
/// </summary>
public static class Mgfx
{
    const int Signature = 0x5846474D; // "MGFX"

    enum Class : byte { Scalar, Vector, Matrix, Object }
    enum Type : byte { Void, Bool, Int32, Single, String, Texture, Texture1D, Texture2D, Texture3D, TextureCube }
    enum Usage : byte { Position, Color, TextureCoordinate }

    record Parameter(string Name, Class Class, Type Type, int Rows, int Columns, int Elements = 0);

    const int Light_slots = 16;

    /// <summary>
    /// Pass 0, then the passes the code asks for by name: instanced drawing, the world map's
    /// views with their parallax levels, HDRI and PBR.
    /// </summary>
    static readonly string[] passes =
    {
        "P0", "Instanced", "InstancedStraight",
        "Color", "ColorParallax", "ColorParallaxAO", "Grayscale", "GrayscaleParallax", "GrayscaleParallaxAO",
        "Demo", "DemoParallax", "DemoParallaxAO", "Region", "RegionParallax", "RegionParallaxAO",
        "ToCubeMap", "Irradiance", "Prefilter", "AlbedoSettingsNormals", "Albedo", "Simple", "WWRush", "WWRushMask",
    };

    /// <summary>
    /// Index 0..2 are the ones the pass uses; the rest are every parameter the code sets without
    /// a null check, with the class and size its SetValue call needs.
    /// </summary>
    static readonly Parameter[] parameters =
    {
        new("MatrixTransform", Class.Matrix, Type.Single, 4, 4),
        new("SpriteTexture", Class.Object, Type.Texture2D, 0, 0),
        new("SpriteTexture2", Class.Object, Type.Texture2D, 0, 0),
        new("WorldViewProj", Class.Matrix, Type.Single, 4, 4),
        new("WorldNormalProj", Class.Matrix, Type.Single, 4, 4),
        new("CameraViewProj", Class.Matrix, Type.Single, 4, 4),
        new("MatrixProjection", Class.Matrix, Type.Single, 4, 4),
        new("MatrixView", Class.Matrix, Type.Single, 4, 4),
        new("color", Class.Vector, Type.Single, 1, 4),
        new("albedo", Class.Vector, Type.Single, 1, 4),
        new("tint", Class.Vector, Type.Single, 1, 3),
        new("camera", Class.Vector, Type.Single, 1, 3),
        new("camera_position", Class.Vector, Type.Single, 1, 3),
        new("texel", Class.Vector, Type.Single, 1, 2),
        new("metallic", Class.Scalar, Type.Single, 1, 1),
        new("roughness", Class.Scalar, Type.Single, 1, 1),
        new("exposure", Class.Scalar, Type.Single, 1, 1),
        new("irradiance_amount", Class.Scalar, Type.Single, 1, 1),
        new("point_lights", Class.Scalar, Type.Single, 1, 1),
        new("suns", Class.Scalar, Type.Single, 1, 1),
        new("point_light_positions", Class.Vector, Type.Single, 1, 3, Light_slots),
        new("point_light_colors", Class.Vector, Type.Single, 1, 3, Light_slots),
        new("suns_positions", Class.Vector, Type.Single, 1, 3, Light_slots),
        new("suns_colors", Class.Vector, Type.Single, 1, 3, Light_slots),
        new("IrradianceTexture", Class.Object, Type.TextureCube, 0, 0),
        new("HDRITexture", Class.Object, Type.TextureCube, 0, 0),
        new("HDRICube", Class.Object, Type.TextureCube, 0, 0),
        new("HDRI", Class.Object, Type.Texture2D, 0, 0),
        new("BrdfTexture", Class.Object, Type.Texture2D, 0, 0),
        new("GameTexture", Class.Object, Type.Texture2D, 0, 0),
        new("instanced_color", Class.Vector, Type.Single, 1, 4),
    };

    static int Index(string name) => Array.FindIndex(parameters, p => p.Name == name);

    /// <summary> The end of each vertex shader: MonoGame's posFixup and OpenGL's depth range, as MojoShader writes them. </summary>
    const string Position_fixup_glsl =
        "\tgl_Position.y = gl_Position.y * posFixup.y;\n" +
        "\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n" +
        "\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n" +
        "}\n";

    /// <summary>
    /// A road or rail piece as RoadUser writes it: the quad's corner (Position0) and UV, then per
    /// instance the piece's middle (Position1), its angle as 1 - (atan2 / pi + 0.5) in x
    /// (TextureCoordinate1) and its half width and half length (TextureCoordinate2), in
    /// instanced_color (vs_uniforms_vec4[4]).
    /// </summary>
    const string Vertex_road_glsl =
        "uniform vec4 vs_uniforms_vec4[5];\n" +
        "uniform vec4 posFixup;\n" +
        "attribute vec4 vs_v0;\n" +
        "attribute vec4 vs_v1;\n" +
        "attribute vec4 vs_v2;\n" +
        "attribute vec4 vs_v3;\n" +
        "attribute vec4 vs_v4;\n" +
        "varying vec4 vFrontColor;\n" +
        "varying vec4 vTexCoord0;\n" +
        "void main()\n" +
        "{\n" +
        "\tfloat angle = (0.5 - vs_v3.x) * 3.14159265;\n" +
        "\tvec2 along = vec2(cos(angle), sin(angle));\n" +
        "\tvec2 across = vec2(-along.y, along.x);\n" +
        "\tvec2 p = vs_v2.xz + along * vs_v0.x * vs_v4.y + across * vs_v0.y * vs_v4.x;\n" +
        "\tvec4 world = vec4(p.x, vs_v2.y, p.y, 1.0);\n" +
        "\tgl_Position = vec4(dot(world, vs_uniforms_vec4[0]), dot(world, vs_uniforms_vec4[1]), dot(world, vs_uniforms_vec4[2]), dot(world, vs_uniforms_vec4[3]));\n" +
        "\tvFrontColor = vs_uniforms_vec4[4];\n" +
        "\tvTexCoord0 = vs_v1;\n" +
        Position_fixup_glsl;

    const string Vertex_glsl =
        "uniform vec4 vs_uniforms_vec4[4];\n" +
        "uniform vec4 posFixup;\n" +
        "attribute vec4 vs_v0;\n" +
        "attribute vec4 vs_v1;\n" +
        "attribute vec4 vs_v2;\n" +
        "attribute vec4 vs_v3;\n" +
        "varying vec4 vFrontColor;\n" +
        "varying vec4 vTexCoord0;\n" +
        "varying vec4 vTexCoord1;\n" +
        "void main()\n" +
        "{\n" +
        "\tgl_Position = vec4(dot(vs_v0, vs_uniforms_vec4[0]), dot(vs_v0, vs_uniforms_vec4[1]), dot(vs_v0, vs_uniforms_vec4[2]), dot(vs_v0, vs_uniforms_vec4[3]));\n" +
        "\tvFrontColor = vs_v1;\n" +
        "\tvTexCoord0 = vs_v2;\n" +
        "\tvTexCoord1 = vs_v3;\n" +
        Position_fixup_glsl;

    const string Pixel_glsl =
        "uniform sampler2D ps_s0;\n" +
        "varying vec4 vFrontColor;\n" +
        "varying vec4 vTexCoord0;\n" +
        "void main()\n" +
        "{\n" +
        "\tgl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;\n" +
        "}\n";

    const string Pixel_multiply_glsl =
        "uniform sampler2D ps_s0;\n" +
        "uniform sampler2D ps_s1;\n" +
        "varying vec4 vFrontColor;\n" +
        "varying vec4 vTexCoord0;\n" +
        "varying vec4 vTexCoord1;\n" +
        "void main()\n" +
        "{\n" +
        "\tgl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * texture2D(ps_s1, vTexCoord1.xy) * vFrontColor;\n" +
        "}\n";

    const string Pixel_composite_glsl =
        "uniform sampler2D ps_s0;\n" +
        "uniform sampler2D ps_s1;\n" +
        "varying vec4 vTexCoord0;\n" +
        "void main()\n" +
        "{\n" +
        "\tvec4 game = texture2D(ps_s1, vTexCoord0.xy);\n" +
        "\tgl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * (1.0 - game.a) + game;\n" + // the quad has no vertex colour
        "}\n";

    public static byte[] Build(Pixel pixel, bool switch_yz = false, bool roads = false)
    {
        var body = new MemoryStream();
        using (var w = new BinaryWriter(body, Encoding.UTF8, true))
        {
            // Constant buffers: the vertex shader's, holding MatrixTransform, and the road
            // shader's, which adds instanced_color.
            w.Write(roads ? 2 : 1);
            w.Write("vs_uniforms_vec4");
            w.Write((short)64);
            w.Write(1);
            w.Write(0); // parameter index
            w.Write((ushort)0); // offset
            if (roads)
            {
                w.Write("vs_uniforms_vec4");
                w.Write((short)80);
                w.Write(2);
                w.Write(0);
                w.Write((ushort)0);
                w.Write(Index("instanced_color"));
                w.Write((ushort)64);
            }

            // Shaders: 0 vertex, 1 pixel, 2 the road vertex shader.
            w.Write(roads ? 3 : 2);
            WriteShader(w, true, switch_yz ? Vertex_glsl.Replace("dot(vs_v0,", "dot(vs_v0.xzyw,") : Vertex_glsl, new (string, int)[0], new[]
            {
                ("vs_v0", Usage.Position, 0), ("vs_v1", Usage.Color, 0),
                ("vs_v2", Usage.TextureCoordinate, 0), ("vs_v3", Usage.TextureCoordinate, 1),
            });
            WriteShader(w, false, pixel switch { Pixel.Multiply => Pixel_multiply_glsl, Pixel.Composite => Pixel_composite_glsl, _ => Pixel_glsl },
                pixel switch { Pixel.Multiply => new[] { ("ps_s0", 1), ("ps_s1", 2) }, Pixel.Composite => new[] { ("ps_s0", 1), ("ps_s1", Index("GameTexture")) }, _ => new[] { ("ps_s0", 1) } },
                new (string, Usage, int)[0]);
            if (roads)
                WriteShader(w, true, Vertex_road_glsl, new (string, int)[0], new[]
                {
                    ("vs_v0", Usage.Position, 0), ("vs_v1", Usage.TextureCoordinate, 0), ("vs_v2", Usage.Position, 1),
                    ("vs_v3", Usage.TextureCoordinate, 1), ("vs_v4", Usage.TextureCoordinate, 2),
                }, 1);

            w.Write(parameters.Length);
            foreach (var p in parameters)
                WriteParameter(w, p);

            // Techniques: the default one first (CurrentTechnique), then the ones the code picks by
            // name. Each has every pass the code names, all running the same shaders but for
            // shader_roads' InstancedStraight.
            string[] techniques = { pixel == Pixel.Multiply ? "Multiply" : "Default", "HDRI", "Forward" };
            w.Write(techniques.Length);
            foreach (string technique in techniques)
            {
                w.Write(technique);
                w.Write(0); // annotations
                w.Write(passes.Length);
                foreach (string pass in passes)
                {
                    w.Write(pass);
                    w.Write(0); // annotations
                    w.Write(roads && pass == "InstancedStraight" ? 2 : 0); // vertex shader
                    w.Write(1); // pixel shader
                    w.Write(false); w.Write(false); w.Write(false); // no blend, depth or rasterizer state
                }
            }

            w.Write(Signature);
        }
        byte[] effect_body = body.ToArray();

        var file = new MemoryStream();
        using (var w = new BinaryWriter(file))
        {
            w.Write(Signature);
            w.Write((byte)10); // MGFX version
            w.Write((byte)0); // profile: OpenGL
            w.Write(Hash(effect_body));
            w.Write(effect_body);
        }
        return file.ToArray();
    }

    static void WriteShader(BinaryWriter w, bool vertex, string glsl, (string name, int parameter)[] samplers, (string name, Usage usage, int index)[] attributes, byte constant_buffer = 0)
    {
        byte[] code = Encoding.ASCII.GetBytes(glsl);
        w.Write(vertex);
        w.Write(code.Length);
        w.Write(code);
        w.Write((byte)samplers.Length);
        for (int i = 0; i < samplers.Length; i++)
        {
            w.Write((byte)0); // Sampler2D
            w.Write((byte)i); // texture slot
            w.Write((byte)i); // sampler slot
            w.Write(false); // no sampler state of its own
            w.Write(samplers[i].name);
            w.Write((byte)samplers[i].parameter);
        }
        if (vertex)
        {
            w.Write((byte)1);
            w.Write(constant_buffer);
        }
        else
            w.Write((byte)0);
        w.Write((byte)attributes.Length);
        foreach (var a in attributes)
        {
            w.Write(a.name);
            w.Write((byte)a.usage);
            w.Write((byte)a.index);
            w.Write((short)0);
        }
    }

    static void WriteParameter(BinaryWriter w, Parameter p)
    {
        w.Write((byte)p.Class);
        w.Write((byte)p.Type);
        w.Write(p.Name);
        w.Write(""); // semantic
        w.Write(0); // annotations
        w.Write((byte)p.Rows);
        w.Write((byte)p.Columns);
        if (p.Elements > 0)
        {
            w.Write(p.Elements);
            for (int i = 0; i < p.Elements; i++)
                WriteParameter(w, p with { Name = "", Elements = 0 });
            w.Write(0); // members
            return;
        }
        w.Write(0); // elements
        w.Write(0); // members
        if (p.Type == Type.Single)
        {
            for (int i = 0; i < p.Rows * p.Columns; i++)
                w.Write(p.Class == Class.Matrix && i % 5 == 0 ? 1f : 0f); // matrices start as identity
        }
    }

    static int Hash(byte[] data)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (byte b in data)
                hash = (hash ^ b) * 16777619;
            return hash;
        }
    }
}
