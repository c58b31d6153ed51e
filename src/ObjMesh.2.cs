/*
 * Builds Unity meshes from Wavefront OBJ text stored as a resource embedded in this assembly. Read
 * streams the file line by line into shared pools of positions, texture coordinates and normals,
 * then turns each face corner into a vertex of the mesh currently being filled. Begin starts fresh
 * per-mesh lists and End turns them into a Mesh. When splitting, each "o" line closes the current
 * mesh and opens a new one. Shift later moves an already built mesh by a fixed offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalneNia
{
    static class ObjMesh
    {
        internal static Mesh Load(string resource, string name)
        {
            // Reads without splitting, so "o" lines are ignored and the file yields at most one
            // mesh. Read throws when that mesh is empty, so index 0 is present whenever this
            // returns.
            return Read(resource, name, false)[0];
        }

        // every "o" in the file becomes a mesh of its own.
        internal static List<Mesh> LoadAll(string resource, string name)
        {
            return Read(resource, name, true);
        }

        static List<Mesh> Read(string resource, string name, bool split)
        {
            // The v, vt and vn pools span the whole file, because face indices count from the file
            // start and not from the latest "o".
            var corners = new List<Vector3>();
            var uvsOf = new List<Vector2>();
            var normalsOf = new List<Vector3>();
            var meshes = new List<Mesh>();

            List<Vector3> positions = null, normals = null;
            List<Vector2> uvs = null;
            List<int> triangles = null;
            // Maps a face token such as "3/5/2" to a vertex index already in the current mesh, so
            // corners repeated across faces share one vertex. The key is the raw string, so
            // "3/5/2" and "3/5" make separate vertices.
            Dictionary<string, int> map = null;

            void Begin()
            {
                positions = new List<Vector3>();
                uvs = new List<Vector2>();
                normals = new List<Vector3>();
                triangles = new List<int>();
                map = new Dictionary<string, int>();
            }

            void End()
            {
                // An object with no vertices or no faces makes no mesh. The next mesh then takes
                // the index this one would have had in its name.
                if (positions.Count == 0 || triangles.Count == 0)
                {
                    return;
                }
                var mesh = new Mesh { name = split ? $"{name} {meshes.Count}" : name };
                // Above 65000 vertices the 16-bit index format can't address every vertex, so
                // 32-bit indices are used.
                if (positions.Count > 65000)
                {
                    mesh.indexFormat = IndexFormat.UInt32;
                }
                mesh.SetVertices(positions);
                mesh.SetUVs(0, uvs);
                mesh.SetNormals(normals);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                meshes.Add(mesh);
            }

            var ids = new List<int>();
            Begin();

            using (var stream = typeof(ObjMesh).Assembly.GetManifestResourceStream(resource))
            using (var reader = new StreamReader(stream ??
                throw new InvalidDataException($"Missing resource {resource}")))
            { string line;
            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                float N(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
                if (parts.Length == 0 || parts[0].StartsWith("#"))
                {
                    continue;
                }
                if (parts[0] == "o" && split)
                {
                    End();
                    Begin();
                }
                else if (parts[0] == "v")
                {
                    // X is negated to flip the OBJ's handedness into Unity's. Normals get the same
                    // flip, and the fan below reverses winding to match.
                    corners.Add(new Vector3(-N(1), N(2), N(3)));
                }
                else if (parts[0] == "vt")
                {
                    uvsOf.Add(new Vector2(N(1), N(2)));
                }
                else if (parts[0] == "vn")
                {
                    normalsOf.Add(new Vector3(-N(1), N(2), N(3)));
                }
                else if (parts[0] == "f")
                {
                    ids.Clear();
                    for (var i = 1; i < parts.Length; i++)
                    {
                        if (!map.TryGetValue(parts[i], out var id))
                        {
                            var faceParts = parts[i].Split('/');

                            // "9//9" has no texture coordinate
                            int Ix(int s, int count)
                            {
                                if (s >= faceParts.Length || faceParts[s].Length == 0)
                                {
                                    return -1;
                                }
                                var n = int.Parse(faceParts[s], CultureInfo.InvariantCulture);
                                // OBJ indices are 1-based, and negative ones count back from the
                                // end of the pool so far. With 8 positions, 3 gives 2 and -1 gives
                                // 7.
                                return n > 0 ? n - 1 : count + n;
                            }

                            var pos = Ix(0, corners.Count);
                            var tex = Ix(1, uvsOf.Count);
                            var nor = Ix(2, normalsOf.Count);
                            id = positions.Count;
                            map[parts[i]] = id;
                            positions.Add(corners[pos]);
                            // A missing texture index gives (0,0), and a missing normal index
                            // gives straight up.
                            uvs.Add(tex >= 0 ? uvsOf[tex] : Vector2.zero);
                            normals.Add(nor >= 0 ? normalsOf[nor] : Vector3.up);
                        }
                        ids.Add(id);
                    }
                    // fan
                    for (var i = 1; i + 1 < ids.Count; i++)
                    {
                        triangles.Add(ids[0]);
                        triangles.Add(ids[i + 1]);
                        triangles.Add(ids[i]);
                    }
                }
            } }
            End();
            if (meshes.Count == 0)
            {
                throw new InvalidDataException($"Empty mesh {resource}");
            }
            return meshes;
        }

        internal static void Shift(Mesh mesh, Vector3 offset)
        {
            // The vertices property returns an array that is changed here and assigned back.
            // Bounds are then recomputed because the box moves with the points. Normals are
            // unchanged.
            var corners = mesh.vertices;
            for (var i = 0; i < corners.Length; i++)
            {
                corners[i] = corners[i] + offset;
            }
            mesh.vertices = corners;
            mesh.RecalculateBounds();
        }
    }
}
