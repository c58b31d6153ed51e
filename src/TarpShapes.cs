/*
 * The plane geometry of a canvas tarp. Ordered puts the tied corners in outline order, choosing
 * among the orders through Rules.TarpClaim: the largest top area wins, the order they were given
 * in is preferred on a tie, then the shorter outline. Area and Inside measure a top outline, and
 * Lay turns three or four ordered corners into the Layout the cloth is built from: a grid of
 * points across the corners, its triangles, the texture coordinates, and how far each point may
 * sag (nothing at the corners, where the knots hold it).
 */
namespace CalneNia {
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    internal static class TarpShapes {
        /// <summary>
        /// Grid cells are about CellSize across, with between MinCells and MaxCells on a side.
        /// SagShare of the mean side length is how far the middle of the canvas may sag.
        /// </summary>
        internal const float CellSize = 0.25f, SagShare = 0.08f;
        internal const int MinCells = 4, MaxCells = 16;

        // One cloth: its points (local to the cloth), triangles, texture coordinates and caps.
        internal sealed class Layout {
            internal Vector3[] points;
            internal int[] triangles;
            internal Vector2[] uv;
            /// <summary>
            /// Per point: the cloth's maxDistance, how far the point may move from where it is laid.
            /// </summary>
            internal float[] cap;
        }

        // The corners in outline order, starting from the first; only the top view (x, z) counts.
        internal static IEnumerable<Vector3> Ordered(Vector3[] corners) {
            if (corners.Length < 4) return corners;
            // Every order that keeps the first corner first is a candidate: its top area, whether
            // it is the order given, and its outline length.
            List<int[]> orders = Orders(Enumerable.Range(1, corners.Length - 1).ToList())
                .Select(rest => new[] { 0 }.Concat(rest).ToArray()).ToList();
            var candidates = orders.Select(o => {
                Vector2[] top = o.Select(i => new Vector2(corners[i].x, corners[i].z)).ToArray();
                float outline = top.Select((p, i) => Vector2.Distance(p, top[(i + 1) % top.Length])).Sum();
                return (Mathf.Abs(Area(top)), o.SequenceEqual(Enumerable.Range(0, o.Length)), outline);
            }).ToList();
            return orders[Rules.TarpClaim(candidates)].Select(i => corners[i]);
        }

        // Every order of the given indices.
        private static IEnumerable<List<int>> Orders(List<int> rest) {
            if (rest.Count <= 1) { yield return rest; yield break; }
            foreach (int first in rest)
                foreach (List<int> tail in Orders(rest.Where(i => i != first).ToList()))
                    yield return new List<int> { first }.Concat(tail).ToList();
        }

        // Signed shoelace area: positive when the outline runs counter-clockwise.
        internal static float Area(Vector2[] polygon) {
            float twice = 0f;
            for (int i = 0; i < polygon.Length; i++) {
                Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                twice += a.x * b.y - b.x * a.y;
            }
            return twice / 2f;
        }

        // Even-odd rule: a ray from p towards +x crosses the outline an odd number of times.
        internal static bool Inside(Vector2[] polygon, Vector2 p) {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++) {
                Vector2 a = polygon[i], b = polygon[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        // The cloth over three or four corners already in outline order.
        internal static Layout Lay(Vector3[] ordered) {
            int n = ordered.Length;
            // Counter-clockwise seen from above, so the canvas faces up: otherwise walk the outline
            // the other way round from the same first corner.
            if (Area(ordered.Select(p => new Vector2(p.x, p.z)).ToArray()) < 0f)
                ordered = new[] { ordered[0] }.Concat(ordered.Skip(1).Reverse()).ToArray();
            float span = ordered.Select((p, i) => Vector3.Distance(p, ordered[(i + 1) % n])).Average();
            int cells = Mathf.Clamp(Mathf.CeilToInt(ordered.Select((p, i) => Vector3.Distance(p, ordered[(i + 1) % n])).Max() / CellSize),
                                    MinCells, MaxCells);
            var points = new List<Vector3>();
            var uv = new List<Vector2>();
            var cap = new List<float>();
            var triangles = new List<int>();
            // A point may sag more the further it is from the nearest corner, up to the full sag
            // half a side away.
            float Sag(Vector2 at, Vector2[] knots) =>
                SagShare * span * Mathf.Min(1f, 2f * knots.Min(k => Vector2.Distance(at, k)));
            if (n == 3) {
                // A triangular grid: row j holds cells - j + 1 points.
                Vector2[] knots = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f) };
                var index = new int[cells + 1, cells + 1];
                for (int j = 0; j <= cells; j++)
                    for (int i = 0; i + j <= cells; i++) {
                        Vector2 at = new Vector2((float)i / cells, (float)j / cells);
                        index[i, j] = points.Count;
                        points.Add(ordered[0] + (ordered[1] - ordered[0]) * at.x + (ordered[2] - ordered[0]) * at.y);
                        uv.Add(at);
                        cap.Add(Sag(at, knots));
                    }
                for (int j = 0; j < cells; j++)
                    for (int i = 0; i + j < cells; i++) {
                        triangles.AddRange(new[] { index[i, j], index[i, j + 1], index[i + 1, j] });
                        if (i + j + 1 < cells) triangles.AddRange(new[] { index[i + 1, j], index[i, j + 1], index[i + 1, j + 1] });
                    }
            } else {
                // A square grid spread between the four corners.
                Vector2[] knots = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                for (int j = 0; j <= cells; j++)
                    for (int i = 0; i <= cells; i++) {
                        float u = (float)i / cells, v = (float)j / cells;
                        points.Add((1 - u) * (1 - v) * ordered[0] + u * (1 - v) * ordered[1] + u * v * ordered[2] + (1 - u) * v * ordered[3]);
                        uv.Add(new Vector2(u, v));
                        cap.Add(Sag(new Vector2(u, v), knots));
                    }
                for (int j = 0; j < cells; j++)
                    for (int i = 0; i < cells; i++) {
                        int a = j * (cells + 1) + i, b = a + 1, c = a + cells + 1, d = c + 1;
                        triangles.AddRange(new[] { a, c, b, b, c, d });
                    }
            }
            return new Layout { points = points.ToArray(), triangles = triangles.ToArray(), uv = uv.ToArray(), cap = cap.ToArray() };
        }
    }
}
