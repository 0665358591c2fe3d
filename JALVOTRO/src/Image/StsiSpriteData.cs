/*
 * Reads a sprite sheet description from a stream and turns each frame's source rectangle into
 * placement bounds and normalized texture coordinates. Entries are stored per frame and direction,
 * so each lookup uses the same number to index Rectangles and Offsets.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using Microsoft.Xna.Framework;

namespace JALVOTRO.Image;

public class StsiSpriteData
{
	public int Frames { get; private set; }
	public int Directions { get; private set; }
	public float Scale { get; private set; }
	public Rectangle[] Rectangles { get; private set; }
	public Vector2[] Offsets { get; private set; }

	public StsiSpriteData(Stream stream) : this(new ReadingStream(stream)) { }
	
	public StsiSpriteData(ReadingStream stream)
	{
		Load(stream);
    }

	public VectorRectangle GetBounds(int frame)
	{
		VectorRectangle result = new VectorRectangle(Rectangles[frame].Width, Rectangles[frame].Height);
		result.Offset(Offsets[frame].X, Offsets[frame].Y);

		return result;
	}

	/// <summary>
	/// Divides the rectangle by the texture size: a 16x16 frame at (32, 0) in a 64x32 texture gives
	/// 0.5, 0, 0.25 and 0.5.
	/// </summary>
	public VectorRectangle GetUV(float width, float height, int frame)
	{
		return new VectorRectangle(Rectangles[frame].X / width, Rectangles[frame].Y / height, Rectangles[frame].Width / width, Rectangles[frame].Height / height);
	}

	private void Load(ReadingStream stream)
	{
		// type in
		_ = (int)stream;
		_ = (string)stream;

		Frames = (int)stream;
		Directions = (int)stream;
		Scale = (float)stream;

		// Holds one entry for each frame and direction pair, and each entry is read as four ints
		// followed by two floats.
		Offsets = new Vector2[Frames * Directions];
		Rectangles = new Rectangle[Offsets.Length];
		for (int i = 0; i < Offsets.Length; i++)
		{
			Rectangles[i] = new Rectangle((int)stream, (int)stream, (int)stream, (int)stream);
			Offsets[i] = new Vector2((float)stream, (float)stream);
		}
	}
}
