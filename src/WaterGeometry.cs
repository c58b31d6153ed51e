/*
 * Supplies vertices and triangle indices for a water mesh. Readable meshes give their own arrays.
 * Unreadable ones are matched against geometry parsed once from the embedded water.csv by vertex
 * count and bounds. An unmatched mesh gets a warning and empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace CalneNia;

internal static class WaterGeometry {
	sealed class Entry {
		internal int count;
		internal Bounds bounds;
		internal Tuple<Vector3[], int[]> triangles;
	}

	static readonly List<Entry> entries = new List<Entry>();

	internal static Tuple<Vector3[], int[]> Read(Mesh mesh) {
		if (mesh.isReadable)
			return Tuple.Create(mesh.vertices, mesh.triangles);
		// The parse runs only while the cache is empty, so a CSV with no rows is re-read on every
		// call.
		if (entries.Count == 0) {
			foreach (var parts in Embedded.Csv("water.csv", false)) {
				// The CSV holds invariant-culture decimals.
				Func<int, float> number = (int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
				// Column 1 is the vertex count and columns 2–7 are the centre and extents. The
				// extents are doubled because Bounds takes a size. Vertex xyz triples follow from
				// column 8.
				var entry = new Entry {
					count = int.Parse(parts[1]),
					bounds = new Bounds(
					new Vector3(number(2), number(3), number(4)),
					new Vector3(number(5), number(6), number(7)) * 2f)
				};
				var vertices = new Vector3[(parts.Length - 8) / 3];
				// Indices are 0…n-1, so each three consecutive vertices form one triangle; nine
				// values after column 8 give one triangle.
				var triangles = new int[vertices.Length];
				for (int i = 0; i < vertices.Length; i++) {
					vertices[i] = new Vector3(number(8 + i * 3), number(9 + i * 3), number(10 + i * 3));
					triangles[i] = i;
				}
				entry.triangles = Tuple.Create(vertices, triangles);
				entries.Add(entry);
			}
		}
		// A squared-distance limit of 0.00001 allows about 0.003 units of difference in centre and
		// in extents.
		foreach (var entry in entries)
			if (entry.count == mesh.vertexCount &&
				(entry.bounds.center - mesh.bounds.center).sqrMagnitude < 0.00001f &&
				(entry.bounds.extents - mesh.bounds.extents).sqrMagnitude < 0.00001f)
				return entry.triangles;
		Plugin.Log.LogWarning("Unrecognized unreadable boat-water mesh: " + mesh.name +
			". This surface cannot be sampled.");
		return Tuple.Create(new Vector3[0], new int[0]);
	}
}
