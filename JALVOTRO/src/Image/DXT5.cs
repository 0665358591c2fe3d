using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;

namespace JALVOTRO.Image.DXT;

/// <summary>
/// Image that is block-compressed as DXT5 (BC3) when it becomes a texture. Pixels are written
/// uncompressed first; GetTexture compresses each 4x4 block with its colour and alpha bounds as
/// endpoints.
/// </summary>
public class DXT5
{
	private readonly Color[] pixels;

	public int Width { get; private set; }
	public int Height { get; private set; }

	public DXT5(int width, int height)
	{
		Width = width;
		Height = height;
		pixels = new Color[width * height];
	}

	/// <summary>
	/// Copies the area of the source so that its top-left corner lands on destination.
	/// </summary>
	public void Write(TextureData source, Rectangle area, Point destination)
	{
		Color[] data = source.GetData();
		for (int y = 0; y < area.Height; y++)
			Array.Copy(data, area.X + (area.Y + y) * source.Width, pixels, destination.X + (destination.Y + y) * Width, area.Width);
	}

	public Texture2D GetTexture(GraphicsDevice device)
	{
		var texture = new Texture2D(device, Width, Height, false, SurfaceFormat.Dxt5);
		texture.SetData(Compress());
		return texture;
	}

	/// <summary>
	/// 16 bytes per block, blocks row by row: alpha endpoints, 16 three-bit alpha indices, two
	/// 565 colour endpoints, 16 two-bit colour indices. Pixels past the edge repeat the edge.
	/// </summary>
	public byte[] Compress()
	{
		int blocks_x = (Width + 3) / 4, blocks_y = (Height + 3) / 4;
		byte[] result = new byte[blocks_x * blocks_y * 16];
		Color[] block = new Color[16];
		for (int by = 0; by < blocks_y; by++)
		{
			for (int bx = 0; bx < blocks_x; bx++)
			{
				for (int i = 0; i < 16; i++)
					block[i] = pixels[Math.Min(bx * 4 + i % 4, Width - 1) + Math.Min(by * 4 + i / 4, Height - 1) * Width];
				WriteBlock(block, result, (bx + by * blocks_x) * 16);
			}
		}
		return result;
	}

	private static void WriteBlock(Color[] block, byte[] output, int offset)
	{
		byte a_max = 0, a_min = 255;
		Color c_max = new Color(0, 0, 0), c_min = new Color(255, 255, 255);
		foreach (Color c in block)
		{
			a_max = Math.Max(a_max, c.A);
			a_min = Math.Min(a_min, c.A);
			c_max = new Color(Math.Max(c_max.R, c.R), Math.Max(c_max.G, c.G), Math.Max(c_max.B, c.B));
			c_min = new Color(Math.Min(c_min.R, c.R), Math.Min(c_min.G, c.G), Math.Min(c_min.B, c.B));
		}

		// Alpha palette with a_max > a_min: the two endpoints, then six steps between them.
		float[] alphas = new float[8];
		alphas[0] = a_max;
		alphas[1] = a_min;
		for (int i = 1; i < 7; i++)
			alphas[i + 1] = ((7 - i) * a_max + i * a_min) / 7f;
		output[offset] = a_max;
		output[offset + 1] = a_min;
		ulong alpha_bits = 0;
		for (int i = 0; i < 16; i++)
			alpha_bits |= (ulong)Nearest(alphas, block[i].A) << (i * 3);
		for (int i = 0; i < 6; i++)
			output[offset + 2 + i] = (byte)(alpha_bits >> (i * 8));

		ushort c0 = To565(c_max), c1 = To565(c_min);
		Vector3 e0 = From565(c0), e1 = From565(c1);
		Vector3[] colors = { e0, e1, (e0 * 2 + e1) / 3, (e0 + e1 * 2) / 3 };
		output[offset + 8] = (byte)c0;
		output[offset + 9] = (byte)(c0 >> 8);
		output[offset + 10] = (byte)c1;
		output[offset + 11] = (byte)(c1 >> 8);
		uint color_bits = 0;
		for (int i = 0; i < 16; i++)
		{
			Vector3 c = new Vector3(block[i].R, block[i].G, block[i].B);
			int best = 0;
			for (int j = 1; j < 4; j++)
				if (Vector3.DistanceSquared(colors[j], c) < Vector3.DistanceSquared(colors[best], c))
					best = j;
			color_bits |= (uint)best << (i * 2);
		}
		for (int i = 0; i < 4; i++)
			output[offset + 12 + i] = (byte)(color_bits >> (i * 8));
	}

	private static int Nearest(float[] palette, float value)
	{
		int best = 0;
		for (int i = 1; i < palette.Length; i++)
			if (Math.Abs(palette[i] - value) < Math.Abs(palette[best] - value))
				best = i;
		return best;
	}

	private static ushort To565(Color c) => (ushort)((c.R >> 3) << 11 | (c.G >> 2) << 5 | (c.B >> 3));

	private static Vector3 From565(ushort c) => new Vector3((c >> 11) * 255 / 31, ((c >> 5) & 63) * 255 / 63, (c & 31) * 255 / 31);
}
