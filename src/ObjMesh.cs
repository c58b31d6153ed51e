/*
 * Parses OBJ text from an embedded assembly resource into Unity meshes, either one mesh for the
 * whole file or one per object. Read fills file-wide pools of positions, texture coordinates and
 * normals, then expands each face into indexed vertices and triangles. The local Begin and End
 * helpers open and close the mesh being built. Shift moves a finished mesh by a fixed offset.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CalneNia {
  // A small subset of the OBJ grammar: positions, texture coordinates, normals
  // and faces, optionally split into one mesh per object.
  internal static class ObjMesh {
    /// <summary>
    /// With split off, object lines are ignored, so the whole file becomes one mesh. Read never
    /// returns an empty list, so taking the first entry always finds a mesh.
    /// </summary>
    internal static Mesh Load(string resource, string name)
      => Read(resource, name, split: false)[0];

    internal static List<Mesh> LoadAll(string resource, string name)
      => Read(resource, name, split: true);

    private static List<Mesh> Read(string resource, string name, bool split) {
      // These pools span the whole file and are never reset, because OBJ indices count from the
      // start of the file, not from the current object.
      var source = new List<Vector3>();
      var coordinates = new List<Vector2>();
      var normalsSource = new List<Vector3>();
      var meshes = new List<Mesh>();
      List<Vector3> positions = null;
      List<Vector3> normals = null;
      List<Vector2> uvs = null;
      List<int> triangles = null;
      Dictionary<string, int> map = null;

      // OBJ keeps positions, texture coordinates and normals in three separate pools.
      // Unity's mesh has only the one index buffer, so a triangle corner has to expand
      // into a real vertex the first time it uses a new combination of the three.
      void Begin() {
        positions = new List<Vector3>();
        uvs = new List<Vector2>();
        normals = new List<Vector3>();
        triangles = new List<int>();
        map = new Dictionary<string, int>();
      }

      void End() {
        if (positions.Count == 0 || triangles.Count == 0) return;
        // With split on, meshes are numbered in the order they close, so a name of Board gives
        // Board 0, Board 1 and so on.
        var mesh = new Mesh { name = split ? name + " " + meshes.Count : name };
        // Above this vertex count the default 16-bit index buffer cannot reach every vertex, so
        // 32-bit indices are used.
        if (positions.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(positions);
        mesh.SetUVs(0, uvs);
        mesh.SetNormals(normals);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        meshes.Add(mesh);
      }

      var face = new List<int>();
      Begin();
      using (Stream stream = typeof(ObjMesh).Assembly.GetManifestResourceStream(resource))
      using (StreamReader reader = new StreamReader(stream
        ?? throw new InvalidDataException("Missing resource " + resource))) {
        string line;
        while ((line = reader.ReadLine()) != null) {
          string[] word = line.Trim().Split(new char[0], System.StringSplitOptions.RemoveEmptyEntries);
          if (word.Length == 0 || word[0].StartsWith("#")) continue;
          float Value(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
          if (word[0] == "o" && split) {
            End();
            Begin();
          } else if (word[0] == "v") {
            // X is negated to move OBJ's right-handed coordinates into Unity's left-handed space,
            // and normals get the same flip.
            source.Add(new Vector3(-Value(1), Value(2), Value(3)));
          } else if (word[0] == "vt") {
            coordinates.Add(new Vector2(Value(1), Value(2)));
          } else if (word[0] == "vn") {
            normalsSource.Add(new Vector3(-Value(1), Value(2), Value(3)));
          } else if (word[0] == "f") {
            face.Clear();
            for (int n = 1; n < word.Length; n++) {
              // The raw corner text, such as 3/1/2, is the key, so a repeated combination reuses
              // its vertex. The map is rebuilt in Begin, so separate objects never share vertices.
              if (!map.TryGetValue(word[n], out int vertex)) {
                string[] slots = word[n].Split('/');
                int Index(int slot, int count) {
                  if (slot >= slots.Length || slots[slot].Length == 0) return -1;
                  int reference = int.Parse(slots[slot], CultureInfo.InvariantCulture);
                  // OBJ indices are 1-based, and negative ones count back from the end: reference
                  // 3 gives 2, and -1 with 10 entries gives 9.
                  return reference > 0 ? reference - 1 : count + reference;
                }
                int p = Index(0, source.Count);
                int u = Index(1, coordinates.Count);
                int o = Index(2, normalsSource.Count);
                vertex = positions.Count;
                map[word[n]] = vertex;
                positions.Add(source[p]);
                uvs.Add(u >= 0 ? coordinates[u] : Vector2.zero);
                normals.Add(o >= 0 ? normalsSource[o] : Vector3.up);
              }
              face.Add(vertex);
            }
            // Fan triangulation: a face a b c d gives a c b and a d c. The corner order is
            // reversed because the X mirror flips the winding. Faces with fewer than three corners
            // add nothing.
            for (int corner = 1; corner + 1 < face.Count; corner++) {
              triangles.Add(face[0]);
              triangles.Add(face[corner + 1]);
              triangles.Add(face[corner]);
            }
          }
        }
      }

      End();
      if (meshes.Count == 0) throw new InvalidDataException("Empty mesh " + resource);
      return meshes;
    }

    /// <summary>
    /// Vertices are copied out, offset and written back, then the bounds are recomputed so they
    /// match the moved geometry.
    /// </summary>
    internal static void Shift(Mesh mesh, Vector3 offset) {
      Vector3[] vertices = mesh.vertices;
      for (int i = 0; i < vertices.Length; i++) vertices[i] += offset;
      mesh.vertices = vertices;
      mesh.RecalculateBounds();
    }
  }
}
