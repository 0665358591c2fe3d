using JALVOTRO.Drawing.FreeType;
using JALVOTRO.M3D;
using Microsoft.Xna.Framework;

namespace Tests;

/// <summary>
/// The engine's FreeType font and Assimp importer, running on the replacements in stubs/ over
/// Debian's libfreetype6 and libassimp5.
/// </summary>
public class StubLibraryTests
{
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    [Fact]
    public void FreeFont_RendersAGlyphWithFreeTypesSizeAndAdvance_FromAPathAndFromBytes()
    {
        Assert.True(FreeFontSystem.TryLoadFreeType6());

        using var font = new FreeFont(DejaVuSans, 16);
        FreeGlyph glyph = font.GetGlyph('A');

        // Size 16 at 100 dpi is 22 pixels to the em. DejaVu Sans draws 'A' with an advance of
        // 1401/2048 em (15 px) and a cap height of 1493/2048 em (16 px), from the baseline up.
        Assert.Equal(15f, glyph.Horizontal_advance);
        Assert.Equal(16, glyph.Height - 2 * glyph.Epxanded);
        Assert.Equal(glyph.Height - 2 * glyph.Epxanded, glyph.Horizontal_y_bearing);
        Assert.True(font.Scalable);

        // The border of one pixel is empty, and the rendered coverage reaches every edge inside it.
        int w = glyph.Width, h = glyph.Height;
        for (int x = 0; x < w; x++)
            Assert.True(glyph.Data[x] == 0 && glyph.Data[x + (h - 1) * w] == 0);
        for (int y = 0; y < h; y++)
            Assert.True(glyph.Data[y * w] == 0 && glyph.Data[w - 1 + y * w] == 0);
        Assert.Contains(glyph.Data.Skip(w).Take(w), v => v > 0);
        Assert.Contains(glyph.Data.Skip((h - 2) * w).Take(w), v => v > 0);
        Assert.Contains(Enumerable.Range(1, h - 2), y => glyph.Data[1 + y * w] > 0);
        Assert.Contains(Enumerable.Range(1, h - 2), y => glyph.Data[w - 2 + y * w] > 0);

        using var from_bytes = new FreeFont(File.ReadAllBytes(DejaVuSans), 16);
        FreeGlyph same = from_bytes.GetGlyph('A');
        Assert.Equal(glyph.Width, same.Width);
        Assert.Equal(glyph.Data, same.Data);

        // A character the font has no glyph for gives none.
        Assert.Null(font.GetGlyph('\uE000'));
    }

    [Fact]
    public void Assimp_LoadsAModelsVerticesAndIndices()
    {
        string path = Path.Combine(Path.GetTempPath(), $"quad-{Guid.NewGuid():N}.obj");
        File.WriteAllText(path,
            "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\n" +
            "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n" +
            "vn 0 0 1\n" +
            "f 1/1/1 2/2/1 3/3/1\nf 1/1/1 3/3/1 4/4/1\n");
        try
        {
            using var assimp = new JALVOTRO.M3D.Assimp(path);
            Assert.Equal(1, assimp.Meshes);

            var model = Assert.IsType<Model3DBig>(assimp.GetModels()[0]);
            // Two triangles; every face corner is its own vertex, as no vertices are joined.
            Assert.Equal(6, model.Vertices.Length);
            Assert.Equal(new uint[] { 0, 1, 2, 3, 4, 5 }, model.Indices);
            // (x, y, z) becomes (x, z, -y), so the normal along +Z turns to +Y, and V is flipped.
            Assert.Equal(new Vector3(1, 0, -1), model.Vertices[2]);
            Assert.Equal(new Vector3(0, 0, -1), model.Vertices[5]);
            Assert.Equal(new Vector3(0, 1, 0), model.Normals[0]);
            Assert.Equal(new Vector2(1, 0), model.Textcoords[2]);
            Assert.Equal(new Vector3(1, 0, 0), model.Tangents[0]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
