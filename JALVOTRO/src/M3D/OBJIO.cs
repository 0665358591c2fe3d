using Microsoft.Xna.Framework;
using PriraVio.Utility;

namespace JALVOTRO.M3D;

// Wavefront .obj file support
public class OBJIO
{
    // string pathway: IndexToFace/Index{Seperated by comma if multiple}/Seperated by slash
    private GrowArray<Vector3> vertices = new GrowArray<Vector3>(8);
    private GrowArray<Vector3> normals = new GrowArray<Vector3>(8);
    private GrowArray<Vector2> textcoords = new GrowArray<Vector2>(8);
    private GrowArray<Face> faces = new GrowArray<Face>(8);

    private OBJIO(string path)
    {
        Read(path);
    }

    public static Model3DBig Get(string path) => new OBJIO(path).Construct();

    #region loading

    private void Read(string path)
    {
        // Lines are split on spaces and tabs, and empty tokens are dropped.
        string[] data = File.ReadAllLines(path);
        string key;

        // can't think of a good variable name, sorry guys
        string[] index;

        // go through each line in the text file
        for (int i = 0; i < data.Length; i++)
        {
            // skip empty lines
            if (data[i] == string.Empty)
            {
                continue;
            }

            // split the current line up by spaces (literally what is between "" in this comment)
            index = data[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // there is no data, so move on
            if (index.Length <= 1)
            {
                continue;
            }

            // the first term in index is the type of data it is
            key = index[0];
            if (key == "v")
            {
                GetVertex(index);
                continue;
            }
            else if (key == "vt")
            {
                GetTextcoord(index);
                continue;
            }
            else if (key == "vn")
            {
                GetNormal(index);
                continue;
            }
            else if (key != "f")
            {
                continue;
            }

            // we find faces later
            // no data stored in this first step
            // it will be for recombining the stuff we found together
            int indexOffset = 1;
            // Each face token is stored unchanged; polygons with more than three corners are not
            // triangulated.
            while (indexOffset < index.Length)
            {
                faces.Add(new Face(index[indexOffset].Split('/')));
                indexOffset++;
            }
        }
    }

    private static float GetFloat(string text) => EquationParser.GetFloat(text);

    private static int GetInt(string text) => EquationParser.GetInt(text);

    private void GetVertex(string[] parts)
    {
        vertices.Add(parts.Length > 3 ? new Vector3(GetFloat(parts[1]), GetFloat(parts[2]), GetFloat(parts[3])) : Vector3.Zero);
    }

    private void GetTextcoord(string[] parts)
    {
        // V is flipped so the texture origin moves from bottom-left to top-left.
        textcoords.Add(parts.Length > 2 ? new Vector2(GetFloat(parts[1]), 1f - GetFloat(parts[2])) : Vector2.Zero);
    }

    private void GetNormal(string[] parts)
    {
        normals.Add(parts.Length > 3 ? new Vector3(GetFloat(parts[1]), GetFloat(parts[2]), GetFloat(parts[3])) : Vector3.Zero);
    }

    #endregion

    #region model auto generation

    private struct Face
    {
        public int v;
        public int vt;
        public int vn;

        /// <summary>
        /// OBJ indices are 1-based; subtracting 1 makes them 0-based. Negative relative indices are
        /// not handled.
        /// </summary>
        public Face(string[] parts)
        {
            if (parts.Length == 1)
            {
                v = vn = GetInt(parts[0]) - 1;
                vt = -1;
            }
            else if (parts.Length == 2)
            {
                // With two parts the second is the texcoord index, and the normal reuses the
                // vertex index.
                v = vn = GetInt(parts[0]) - 1;
                vt = GetInt(parts[1]) - 1;
            }
            else if (parts.Length > 2)
            {
                v = GetInt(parts[0]) - 1;
                vt = GetInt(parts[1]) - 1;
                vn = GetInt(parts[2]) - 1;
            }
            else
            {
                // Empty splits give -1 for vt, which Construct treats as no texcoord.
                v = vt = vn = 0;
            }
        }

        public static bool Compare(Face a, Face b)
        {
            return a.v == b.v && a.vt == b.vt && a.vn == b.vn;
        }
    }

    // create a true model from a Obj file
    private Model3DBig Construct()
    {
        GrowArray<Vector3> vertices = new GrowArray<Vector3>(faces.Count);
        GrowArray<Vector3> normals = new GrowArray<Vector3>(faces.Count);
        GrowArray<Vector2> textcoords = new GrowArray<Vector2>(faces.Count);
        uint[] indices = new uint[faces.Count];

        for (int i = 0; i < faces.Count; i++)
        {
            // put a uint to the indices
            indices[i] = (uint)vertices.Count;

            // put vertex data to the vertices array
            vertices.Add(this.vertices[faces[i].v]);

            // put normal data to the normals array
            normals.Add(this.normals.Count > 0 ? this.normals[faces[i].vn] : Vector3.Zero);

            // put texture coordinates to the texture's array (if given)
            textcoords.Add(faces[i].vt >= 0 ? this.textcoords[faces[i].vt] : Vector2.Zero);
        }

        return new Model3DBig(vertices.ToArray(), normals.ToArray(), textcoords.ToArray(), indices);
    }

    #endregion
}
