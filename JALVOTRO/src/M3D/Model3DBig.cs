/*
 * Holds a mesh with 32-bit indices, which Model3DBase.Load picks for 65535 or more vertices and
 * which CombineModels, GetPlane and OBJ import return. Save writes tag 2, the shared vertex
 * blocks, then the index count and values; the stream constructor reads that layout back and
 * widens indices stored under other tags.
 */
using PriraVio.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.M3D;

/// <summary>
/// Mesh with 32-bit indices; saved with type tag 2.
/// </summary>
public class Model3DBig : Model3DBase
{
	public uint[] Indices { get; private set; }

    public Model3DBig(Vector3[] vertices, Vector3[] normals, Vector2[] textcoords, uint[] indices) : base(vertices, normals, textcoords)
    {
		Indices = indices;
    }

	public Model3DBig(Vector3[] vertices, Vector3[] normals, Vector3[] tangents, Vector2[] textcoords, uint[] indices) : base(vertices, normals, tangents, textcoords)
    {
		Indices = indices;
    }

	public override void Save(SavingStream stream)
	{
		// Tag 2 makes both readers read uints; Model3D truncates them to 16 bits.
		stream += 2;

		GetBase(stream);

		stream += Indices.Length;
		for (int i = 0; i < Indices.Length; i++)
		{
			stream += Indices[i];
		}
    }

	public override IndexBuffer GetIndexBuffer(GraphicsDevice device)
	{
		// create index buffer
		IndexBuffer index = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, Indices.Length, BufferUsage.WriteOnly);
		index.SetData(Indices);
		return index;
	}

	public static Model3DBig Load(string path) => new Model3DBig(PriraVio.IO.Compressor.Load(path));

	public static Model3DBig Load(byte[] data) => new Model3DBig(PriraVio.IO.Compressor.Decode(data));

	/// <summary>
	/// Tag 0 reads ints, tag 1 reads ushorts, anything else reads uints.
	/// </summary>
	public Model3DBig(ReadingStream stream)
	{
		int type = (int)stream;

		LoadBase(stream);

		// The index count follows the blocks LoadBase consumed, so the tag and base reads must
		// come first.
		Indices = new uint[(int)stream];
		if (type == 0)
		{
			for (int i = 0; i < Indices.Length; i++)
			{
				Indices[i] = (uint)(int)stream;
            }
        }
		else if (type == 1)
		{
			for (int i = 0; i < Indices.Length; i++)
			{
				// Tag 1 files hold ushorts, which are widened to uint here.
				Indices[i] = (ushort)stream;
            }
        }
		else
		{
			for (int i = 0; i < Indices.Length; i++)
			{
				Indices[i] = (uint)stream;
            }
        }
    }
}
