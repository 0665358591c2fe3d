/*
 * Holds a mesh with 16-bit indices that saves and loads through the base class's vertex layout and
 * builds a GPU index buffer from its indices.
 */
using PriraVio.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.M3D;

public class Model3D : Model3DBase
{
	public ushort[] Indices { get; private set; }

    public Model3D(Vector3[] vertices, Vector3[] normals, Vector2[] textcoords, ushort[] indices) : base(vertices, normals, textcoords)
    {
		Indices = indices;
    }

	public Model3D(Vector3[] vertices, Vector3[] normals, Vector3[] tangents, Vector2[] textcoords, ushort[] indices) : base(vertices, normals, tangents, textcoords)
    {
		Indices = indices;
    }

	public override void Save(PriraVio.IO.SavingStream stream)
	{
		// Type tag 1 tells the loading constructor to read each index back as a ushort.
		stream += 1;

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
		IndexBuffer index = new IndexBuffer(device, IndexElementSize.SixteenBits, Indices.Length, BufferUsage.WriteOnly);
		index.SetData(Indices);
		return index;
	}

	public static Model3D Load(string path) => new Model3D(PriraVio.IO.Compressor.Load(path));

	public static Model3D Load(byte[] data) => new Model3D(PriraVio.IO.Compressor.Decode(data));

	/// <summary>
	/// Reads the tag first, then the shared vertex data, then the index count. Tag 0 reads each
	/// index as an int and tag 2 as a uint, both cast to ushort, while any other tag reads ushorts
	/// directly.
	/// </summary>
	public Model3D(ReadingStream stream)
	{
		int type = (int)stream;

		LoadBase(stream);

		Indices = new ushort[(int)stream];
		if (type == 0)
		{
			for (int i = 0; i < Indices.Length; i++)
			{
				Indices[i] = (ushort)(int)stream;
            }
        }
		else if (type == 2)
		{
			for (int i = 0; i < Indices.Length; i++)
			{
				Indices[i] = (ushort)(uint)stream;
            }
        }
		else
		{
			for (int i = 0; i < Indices.Length; i++)
			{
				Indices[i] = (ushort)stream;
            }
        }
    }
}
