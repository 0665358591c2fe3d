/*
 * Loads resources embedded in the program, looking a name up first in the entry assembly and then
 * in the executing assembly. Each loader opens the resource stream, turns it into an effect, a
 * parsed definition, a texture, a font or raw bytes, and disposes the stream when it returns.
 */
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Framework.Utilities;
using SixLabors.ImageSharp.PixelFormats;
using JALVOTRO.Drawing;
using PriraVio.DefReader;
using PriraVio.Image;
using System.Reflection;

namespace JALVOTRO.Utility;

public static class AssemblyLoading
{
    public static Effect LoadEffect(string name, GraphicsDevice device)
    {
        using var stream = GetStream(name);
        var reader = new ReadingStream(stream);

        return new Effect(device, reader.GetData());
    }

    public static DefValueArray LoadDefinition(string name, bool trim)
    {
        using var stream = GetStream(name);
        using var reader = new System.IO.StreamReader(stream);

        return DefValueParser.Get(reader.ReadToEnd(), name, trim);
    }

    public static Microsoft.Xna.Framework.Graphics.Texture2D LoadTexture(string name, GraphicsDevice device)
    {
        using var stream = GetStream(name);
        // Textures are decoded on the CPU, then a Color-format texture of the same size is created
        // and filled through GraphicsWrap, so the load can be called from threads other than the
        // one GraphicsWrap was initialised on.
        var texture = new PriraVio.Image.Texture(stream);

        var result = GraphicsWrap.Get(device, texture.Width, texture.Height, SurfaceFormat.Color);
        GraphicsWrap.SetData(result, texture.Colors);

        return result;
    }

    /// <summary>
    /// name is the font descriptor resource and texture is its image resource; FontLoader.Load
    /// takes the image stream first.
    /// </summary>
    public static Font LoadFont(string name, string texture, GraphicsDevice device)
    {
        using var stream = GetStream(name);
        using var stream_texture = GetStream(texture);

        return FontLoader.Load(stream_texture, stream, device);
    }

    public static byte[] LoadFile(string name)
    {
        using var stream = GetStream(name);
        var data = new byte[stream.Length];
        stream.Read(data);
        return data;
    }

    private static System.IO.Stream GetStream(string name)
    {
        // Returns null when neither assembly has a resource with this name.
        return Assembly.GetEntryAssembly().GetManifestResourceStream(name) ?? Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }
}
