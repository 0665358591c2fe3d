/*
 * Stores a shape key as sparse per-vertex differences between a base mesh and a second mesh loaded
 * from a file. Load reads the target as OBJ when the path ends in .obj and through Assimp
 * otherwise, then records only the vertices that changed. GetData and SetData write and read the
 * same count-prefixed layout.
 */
using Microsoft.Xna.Framework;
using PriraVio.IO;
using PriraVio.Utility;

namespace JALVOTRO.M3D;

public class ModelShapeKeys
{
    public string Name { get; private set; }
	public string Path { get; private set; }

	public uint[] Ids { get; private set; }
	public Vector3[] Vertices { get; private set; }
	public Vector3[] Normals { get; private set; }
	public Vector3[] Tangents { get; private set; }
    public Vector2[] Textcoords { get; private set; }

    /// <summary>
    /// Sets only the name and path; the delta arrays stay unset until Load runs.
    /// </summary>
    public ModelShapeKeys(string name, string path)
    {
		Name = name;
        Path = path;
    }

	public ModelShapeKeys(ReadingStream stream)
	{
		SetData(stream);
    }

	public void Load(Model3DBase model)
	{
		if (Path.EndsWith(".obj"))
		{
            Model3DBig obj = OBJIO.Get(Path);
            GetShapeKeys(model, obj);
        }
		else
		{
            Assimp assimp = new Assimp(Path);
            Model3DBase obj = assimp.GetModel();
			assimp.Dispose();
            GetShapeKeys(model, obj);
        }
    }

    private void GetShapeKeys(Model3DBase from, Model3DBase to)
    {
        // Both meshes must match vertex for vertex, because the deltas are paired by index.
        if (from.Vertices.Length != to.Vertices.Length)
        {
            throw new Exception("Invalid shape key \"" + Name + "\".");
        }

        GrowArray<uint> indices = new GrowArray<uint>(from.Vertices.Length);
		for (uint i = 0; i < from.Vertices.Length; i++)
		{
            // A vertex counts as changed when its position, normal or texture coordinate differs.
            // Tangents are not compared, but their difference is still stored.
            if (from.Vertices[i] != to.Vertices[i] || from.Normals[i] != to.Normals[i] || from.Textcoords[i] != to.Textcoords[i])
			{
				indices.Add(i);
            }
        }

		Ids = indices.ToArray();
		Vertices = new Vector3[Ids.Length];
		Normals = new Vector3[Ids.Length];
		Tangents = new Vector3[Ids.Length];
		Textcoords = new Vector2[Ids.Length];

		for (int i = 0; i < Ids.Length; i++)
		{
            uint index = Ids[i];

            // Each delta is target minus base: a vertex at (0, 1, 0) moved to (0, 1.5, 0) stores
            // (0, 0.5, 0).
            Vertices[i] = to.Vertices[index] - from.Vertices[index];
            Normals[i] = to.Normals[index] -from.Normals[index];
            Tangents[i] = to.Tangents[index] - from.Tangents[index];
            Textcoords[i] = to.Textcoords[index] - from.Textcoords[index];
        }
    }

	public void GetData(SavingStream stream)
	{
		// The layout is the entry count, then for each entry the vertex id and eleven floats
		// covering position, normal, tangent and texture coordinate.
		stream += Ids.Length;
		for (int i = 0; i < Ids.Length; i++)
		{
            stream += Ids[i];
            stream += Vertices[i].X;
            stream += Vertices[i].Y;
            stream += Vertices[i].Z;
            stream += Normals[i].X;
            stream += Normals[i].Y;
            stream += Normals[i].Z;
            stream += Tangents[i].X;
            stream += Tangents[i].Y;
            stream += Tangents[i].Z;
            stream += Textcoords[i].X;
            stream += Textcoords[i].Y;
        }
    }

	private void SetData(ReadingStream stream)
	{
        Ids = new uint[(int)stream];
        Vertices = new Vector3[Ids.Length];
        Normals = new Vector3[Ids.Length];
        Tangents = new Vector3[Ids.Length];
        Textcoords = new Vector2[Ids.Length];
        for (int i = 0; i < Ids.Length; i++)
        {
            Ids[i] = (uint)stream;
            Vertices[i] = new Vector3((float)stream, (float)stream, (float)stream);
            Normals[i] = new Vector3((float)stream, (float)stream, (float)stream);
            Tangents[i] = new Vector3((float)stream, (float)stream, (float)stream);
            Textcoords[i] = new Vector2((float)stream, (float)stream);
        }
    }
}
