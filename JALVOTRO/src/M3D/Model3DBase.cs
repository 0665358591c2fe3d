/*
 * Holds the per-vertex arrays shared by both index sizes and provides loading, merging, plane
 * generation and tangent generation around them. The static loaders peek at the vertex count to
 * choose between the 16-bit and 32-bit index mesh, then rewind so the chosen constructor rereads
 * the whole header. Each array-taking constructor checks that vertices, normals, tangents and
 * texture coordinates have equal lengths. Saving and loading write and read these arrays in one
 * fixed order.
 */
using PriraVio.IO;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.M3D;

public abstract class Model3DBase
{
	public Vector3[] Vertices { get; private set; }
	public Vector3[] Normals { get; private set; }
	public Vector3[] Tangents { get; private set; }
	public Vector2[] Textcoords { get; private set; }

	public abstract void Save(SavingStream stream);

	public abstract IndexBuffer GetIndexBuffer(GraphicsDevice device);

    public Model3DBase(Vector3[] vertices, Vector3[] normals, Vector2[] textcoords)
    {
		Vertices = vertices;
		Normals = normals;
		Textcoords = textcoords;

		GenerateTangents();

		ValidateData();
    }

	public Model3DBase(Vector3[] vertices, Vector3[] normals, Vector3[] tangents, Vector2[] textcoords)
    {
		Vertices = vertices;
		Normals = normals;
		Tangents = tangents;
		Textcoords = textcoords;

		ValidateData();
    }

	protected Model3DBase() { }

	public static Model3DBase Load(ReadingStream stream)
	{
		// Skips the type tag to reach the vertex count. The rewind that follows is needed because
		// the constructors read the tag themselves.
		_ = (int)stream;

		int vertices = (int)stream;

		stream.pos = 0;

		// Counts of ushort.MaxValue or more load as Model3DBig, and smaller ones as Model3D.
		if (vertices >= ushort.MaxValue)
		{
			return new Model3DBig(stream);
		}

		return new Model3D(stream);
    }

	public static Model3DBase Load(byte[] data)
	{
		ReadingStream stream = Compressor.Decode(data);

		// type
		_ = (int)stream;

		int vertices = (int)stream;

		stream.pos = 0;

		if (vertices >= ushort.MaxValue)
		{
			return new Model3DBig(stream);
		}

		return new Model3D(stream);
    }

	public static Model3DBase ImportOBJ(string path) => OBJIO.Get(path);

	public static Model3DBase CombineModels(ModelObject model)
	{
		GrowArray<Vector3> vertices = new GrowArray<Vector3>(8);
		GrowArray<Vector3> normals = new GrowArray<Vector3>(8);
		GrowArray<Vector3> tangents = new GrowArray<Vector3>(8);
		GrowArray<Vector2> textcoords = new GrowArray<Vector2>(8);
		GrowArray<uint> indices = new GrowArray<uint>(8);

		int vertexOffset = 0;

		for (int i = 0; i < model.Count; i++)
		{
			Model3DBase current = model.GetModel(i);
			// Shifts each part's indices by the number of vertices before it: with parts of 4 and
			// 6 vertices, the second part's index 0 becomes 4.
			int baseVertex = vertexOffset;
			vertexOffset += current.Vertices.Length;
			vertices.Add(current.Vertices);
			normals.Add(current.Normals);
			tangents.Add(current.Tangents);
			textcoords.Add(current.Textcoords);

			// Parts of both index sizes contribute indices, offset by earlier vertex counts.
			uint[] shifted;
			if (current is Model3DBig big)
			{
				shifted = Array.ConvertAll(big.Indices, index => index + (uint)baseVertex);
			}
			else if (current is Model3D small)
			{
				shifted = Array.ConvertAll(small.Indices, index => index + (uint)baseVertex);
			}
			else
			{
				continue;
			}

			indices.Add(shifted);
        }

		return new Model3DBig(vertices.ToArray(), normals.ToArray(), tangents.ToArray(), textcoords.ToArray(), indices.ToArray());
    }

	// based on: https://learnopengl.com/Advanced-Lighting/Normal-Mapping
	// i should REALLY rewatch the 3d course...
	private void GenerateTangents()
	{
		// Treats the vertices as unindexed groups of three, one triangle each. For each corner, a
		// and b pick the other two corners of its group: corner 0 uses +1 and +2, corner 1 uses +1
		// and -1, and corner 2 uses -2 and -1.
		Tangents = new Vector3[Vertices.Length];

		for (int position = 0; position < Tangents.Length; position++)
		{
			int a = 1;
			int b = 2;

			if (position % 3 == 1)
			{
				a = 1;
				b = -1;
			}
			else if (position % 3 == 2)
			{
				a = -2;
				b = -1;
			}

			// don't actually need to normalize
			Vector3 edge_a = Vector3.Normalize(Vertices[position + a] - Vertices[position]);
			Vector3 edge_b = Vector3.Normalize(Vertices[position + b] - Vertices[position]);

			Vector2 uv_a = Vector2.Normalize(Textcoords[position + a] - Textcoords[position]);
			Vector2 uv_b = Vector2.Normalize(Textcoords[position + b] - Textcoords[position]);

			// just a clean up (the model I'm using for the tests, the UVs were fucky wucky)
			if (Textcoords[position + a] == Textcoords[position] || Textcoords[position + b] == Textcoords[position])
			{
				uv_a = new Vector2(1f, 0);
				uv_b = new Vector2(0, 1f);
			}

			// Takes the inverse of the 2x2 UV determinant; the tangent is the edge combination
			// weighted by the UV V components.
			float division = 1f / (uv_a.X * uv_b.Y - uv_b.X * uv_a.Y);
			Tangents[position] = new Vector3(uv_b.Y * edge_a.X - uv_a.Y * edge_b.X, uv_b.Y * edge_a.Y - uv_a.Y * edge_b.Y, uv_b.Y * edge_a.Z - uv_a.Y * edge_b.Z) * division;
		}
	}

	private void ValidateData()
	{
		if (Vertices.Length != Normals.Length || Vertices.Length != Textcoords.Length || Vertices.Length != Tangents.Length)
		{
			throw new Exception("Bad model, BAD!");
		}
	}

	public static Model3DBig GetPlane(float size, int resolution = 2)
	{
		// Resolution counts vertices per side and is clamped to at least 2, so the plane has at
		// least one quad.
		if (resolution < 2)
		{
			resolution = 2;
        }

		Vector3[] vertices = new Vector3[resolution * resolution];
		Vector3[] normals = new Vector3[vertices.Length];
		Vector3[] tangents = new Vector3[vertices.Length];
		Vector2[] textcoords = new Vector2[vertices.Length];
		uint[] indices = new uint[(resolution - 1) * (resolution - 1) * 2 * 3];

		float steps = size / (resolution - 1);

		for (int i = 0; i < vertices.Length; i++)
		{
			int x = i % resolution;
			int y = i / resolution;

			// Builds a grid centered on the origin in the XZ plane: size 2 at resolution 3 gives
			// steps of 1 and coordinates -1, 0 and 1 along each axis, with UVs running from 0 to
			// 1.
			vertices[i] = new Vector3(-size * 0.5f + steps * x, 0, -size * 0.5f + steps * y);
			normals[i] = new Vector3(0, 1f, 0);
			tangents[i] = new Vector3(1f, 0, 0);
			textcoords[i] = new Vector2((float)x / (resolution - 1), (float)y / (resolution - 1));
		}

		for (int i = 0; i < indices.Length; i += 6)
		{
			int vert_pos = i / 6;

			// vert_pos counts quads. Adding the row number y skips the last vertex of each row,
			// because rows have one more vertex than quads: at resolution 3, quad 2 starts at
			// vertex 3.
			int y = vert_pos / (resolution - 1);

			// Makes two triangles per quad that share the top-left and the opposite diagonal
			// corner.
			indices[i] = (uint)(vert_pos + y);
			indices[i+1] = (uint)(vert_pos + y + 1 + resolution);
			indices[i+2] = (uint)(vert_pos + y + 1);

			indices[i+3] = (uint)(vert_pos + y);
			indices[i+4] = (uint)(vert_pos + y + resolution);
			indices[i+5] = (uint)(vert_pos + y + 1 + resolution);
		}

		return new Model3DBig(vertices, normals, tangents, textcoords, indices);
	}

	/// <summary>
	/// Writes the vertex count once, then all positions, normals, tangents and texture coordinates
	/// as float components. LoadBase reads them in the same order and sizes every array from that
	/// single count.
	/// </summary>
	protected void GetBase(SavingStream stream)
	{
		// save vertices
		stream += Vertices.Length;
		for (int i = 0; i < Vertices.Length; i++)
		{
			stream += Vertices[i].X;
			stream += Vertices[i].Y;
			stream += Vertices[i].Z;
		}

		// save normals
		for (int i = 0; i < Normals.Length; i++)
		{
			stream += Normals[i].X;
			stream += Normals[i].Y;
			stream += Normals[i].Z;
		}

		// save tangents
		for (int i = 0; i < Tangents.Length; i++)
		{
			stream += Tangents[i].X;
			stream += Tangents[i].Y;
			stream += Tangents[i].Z;
		}

		// save textcoords
		for (int i = 0; i < Textcoords.Length; i++)
		{
			stream += Textcoords[i].X;
			stream += Textcoords[i].Y;
		}
	}

	protected void LoadBase(ReadingStream stream)
	{
		// load vertices
		Vertices = new Vector3[(int)stream];
		for (int i = 0; i < Vertices.Length; i++)
		{
			Vertices[i] = new Vector3((float)stream, (float)stream, (float)stream);
		}

		// load normals
		Normals = new Vector3[Vertices.Length];
		for (int i = 0; i < Normals.Length; i++)
		{
			Normals[i] = new Vector3((float)stream, (float)stream, (float)stream);
		}

		// load tangents
		Tangents = new Vector3[Vertices.Length];
		for (int i = 0; i < Tangents.Length; i++)
		{
			Tangents[i] = new Vector3((float)stream, (float)stream, (float)stream);
		}

		// load textcoords
		Textcoords = new Vector2[Vertices.Length];
		for (int i = 0; i < Textcoords.Length; i++)
		{
			Textcoords[i] = new Vector2((float)stream, (float)stream);
		}
	}
}
