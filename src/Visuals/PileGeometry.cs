/*
 * Fits pile props inside a circle in the XZ plane around the y axis. ReferencedVertices and
 * ProjectTriangles read one flat point array that holds several meshes back to back, with each
 * index list addressing its own mesh's slice. Both return null on any mismatch rather than a
 * partial result. ProjectTriangles flattens triangles to XZ so Covers can test whether a ground
 * point lies under a surface. Fit recentres a prop, shrinks it into the radius and slides it
 * outward, and Enlarge grows an already fitted prop. Both measure the prop through CenteredRadius
 * and EdgeDistance on vertices already recentred on their pivot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals;

/// Exact conservative-current geometry for fitting stable props to existing contact pads.
internal static class PileGeometry
{
    /// <summary>
    /// Returns each referenced vertex once, in order of first use; offset advances by each mesh's
    /// vertex count, so points must follow the same mesh order.
    /// </summary>
    internal static Vector3[] ReferencedVertices(Vector3[] points, IList<Vector3[]> meshes, IList<int[]> indices)
    {
        if (indices.Count != meshes.Count)
            return null;
        var result = new List<Vector3>();
        int offset = 0;
        for (int m = 0; m < meshes.Count; m++)
        {
            int n = meshes[m].Length;
            int[] tris = indices[m];
            // An empty mesh or index list, or points too short for this slice, makes the whole
            // result null.
            if (n == 0 || offset + n > points.Length || tris.Length == 0) return null;
            bool[] used = new bool[n];
            foreach (int i in tris)
            {
                if (i < 0 || i >= n) return null;
                // Repeated indices can intentionally duplicate geometry; count each source vertex once.
                if (!used[i]) { used[i] = true; result.Add(points[offset + i]); }
            }
            offset += n;
        }
        return result.Count > 0 ? result.ToArray() : null;
    }

    internal static List<PileTriangle> ProjectTriangles(Vector3[] points, IList<Vector3[]> meshes, IList<int[]> indices, float scale)
    {
        if (indices.Count != meshes.Count) return null;
        var triangles = new List<PileTriangle>();
        int offset = 0;
        for (int m = 0; m < meshes.Count; m++)
        {
            int n = meshes[m].Length;
            int[] tris = indices[m];
            // Index lists must come in whole triples, or the method returns null.
            if (n == 0 || offset + n > points.Length || tris.Length == 0 || tris.Length % 3 != 0)
                return null;
            // Every index is checked before any triangle is built, so one bad index anywhere
            // returns null.
            foreach (int i in tris)
                if (i < 0 || i >= n) return null;
            for (int t = 0; t < tris.Length; t += 3)
            {
                Vector3 a = points[offset + tris[t]] * scale;
                Vector3 b = points[offset + tris[t + 1]] * scale;
                Vector3 c = points[offset + tris[t + 2]] * scale;
                var triangle = new PileTriangle {
                    A = new Vector2(a.x, a.z), B = new Vector2(b.x, b.z), C = new Vector2(c.x, c.z)
                };
                // Triangles whose edge cross value is at most 1e-9 in XZ, such as vertical walls
                // seen from above, are skipped.
                if (Mathf.Abs(PileTriangle.Cross(triangle.B - triangle.A, triangle.C - triangle.A)) > 1e-9f)
                    triangles.Add(triangle);
            }
            offset += n;
        }
        return triangles.Count > 0 ? triangles : null;
    }

    /// <summary>
    /// An empty list always gives false.
    /// </summary>
    internal static bool Covers(List<PileTriangle> triangles, Vector2 point)
    {
        foreach (PileTriangle triangle in triangles)
            if (triangle.Contains(point)) return true;
        return false;
    }

    internal static PileFit Fit(Vector3[] vertices, Vector3 desired, float radius, float top, float underlayDropLimit)
    {
        Vector3[] fitted = (Vector3[])vertices.Clone();
        Bounds bounds = Measure(fitted);
        Vector3 pivot = new Vector3(bounds.center.x, 0, bounds.center.z);
        for (int i = 0; i < fitted.Length; i++) fitted[i] -= pivot;
        float centeredRadius = CenteredRadius(fitted);
        // Props are only shrunk, never grown: a centred radius of 2 against a radius of 1 gives a
        // factor of 0.5.
        float factor = centeredRadius > radius ? radius / centeredRadius : 1;
        for (int i = 0; i < fitted.Length; i++) fitted[i] *= factor;
        float length = Mathf.Sqrt(desired.x * desired.x + desired.z * desired.z);
        // A desired point at the centre falls back to +x, where reach is 0, so the prop stays
        // centred.
        Vector3 direction = length > 1e-5f ? desired / length : Vector3.right;
        direction.y = 0;
        float edge = EdgeDistance(fitted, direction, radius);
        float reach = Mathf.Clamp01(length / radius);
        // The top is lowered by 22% of the scaled height, capped at underlayDropLimit; a scaled
        // height of 0.2 drops it by 0.044, or by 0.03 if the limit is 0.03.
        top -= Mathf.Min(bounds.size.y * factor * 0.22f, underlayDropLimit);
        float vertical = top - bounds.max.y * factor;
        // Subtracting pivot times factor means that scaling the original vertices by factor and
        // adding Position puts the pivot at direction times edge times reach.
        return new PileFit {
            Position = direction * (edge * reach) - pivot * factor + new Vector3(0, vertical, 0),
            ScaleFactor = factor
        };
    }

    internal static Vector3[] TransformVertices(IList<Vector3[]> meshes, IList<Bounds> parts, Bounds fallback, Vector3 pivot, Matrix4x4 rotation, float scale)
    {
        var points = new List<Vector3>();
        // At least one pass runs, so with no parts the fallback box still contributes its corners.
        int count = Mathf.Max(1, parts != null ? parts.Count : 0);
        for (int i = 0; i < count; i++)
        {
            Vector3[] mesh = meshes != null && i < meshes.Count ? meshes[i] : null;
            if (mesh != null && mesh.Length > 0)
            {
                foreach (Vector3 vertex in mesh)
                    points.Add(rotation.MultiplyPoint3x4(vertex + pivot) * scale);
                continue;
            }
            Bounds bounds = parts != null && i < parts.Count ? parts[i] : fallback;
            // Bits 0, 1 and 2 of corner pick the sign of x, y and z; corner 5, binary 101, gives
            // +x, -y, +z.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = bounds.center + new Vector3(
                    (corner & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                    (corner & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                    (corner & 4) == 0 ? -bounds.extents.z : bounds.extents.z);
                points.Add(rotation.MultiplyPoint3x4(point + pivot) * scale);
            }
        }
        return points.ToArray();
    }

    /// Scales a fitted part in place up to the desired multiplier, but never past its pad or reach.
    /// Scaling happens about the part's resting-ground center and keeps its top at the same height,
    /// while the pad/reach clamps keep the scaled footprint conservative. The result is never
    /// smaller than the part it was given.
    internal static PileFit Enlarge(Vector3[] vertices, Vector3 position, float radius, float multiplier)
    {
        Bounds bounds = Measure(vertices);
        Vector3 pivot = new Vector3(bounds.center.x, 0, bounds.center.z);
        Vector3[] scaled = new Vector3[vertices.Length];
        for (int i = 0; i < scaled.Length; i++) scaled[i] = vertices[i] - pivot;
        float centeredRadius = CenteredRadius(scaled);
        // With multiplier 2 and radius 1, a centred radius of 0.4 gives min(2, 2.5) = 2, and 0.8
        // gives 1.25; the outer Max keeps the factor at least 1.
        float factor = Mathf.Max(1, Mathf.Min(multiplier, centeredRadius > 0 ? radius / centeredRadius : multiplier));
        for (int i = 0; i < scaled.Length; i++) scaled[i] *= factor;
        // Extend outward along the part's own lean so a leaning prop keeps its yaw (no degenerate
        // zero-width, world-spinning axis), then clamp the reach/pad distance to the scaled footprint.
        Vector3 anchor = new Vector3(position.x + pivot.x, 0, position.z + pivot.z);
        float anchorLength = anchor.magnitude;
        Vector3 direction = anchorLength > 1e-5f ? anchor / anchorLength : Vector3.right;
        // The outward distance is cut to what the scaled footprint allows, so it never leaves the
        // circle.
        Vector3 outward = direction * Mathf.Min(anchorLength, EdgeDistance(scaled, direction, radius));
        return new PileFit {
            Position = outward - pivot * factor + new Vector3(0, position.y + bounds.max.y * (1 - factor), 0),
            ScaleFactor = factor
        };
    }

    /// <summary>
    /// Points must be non-empty, since points[0] is read first.
    /// </summary>
    internal static Bounds Measure(Vector3[] points)
    {
        var bounds = new Bounds(points[0], Vector3.zero);
        for (int i = 1; i < points.Length; i++) bounds.Encapsulate(points[i]);
        return bounds;
    }

    /// <summary>
    /// Solves for the largest slide d, at most radius, along a unit XZ direction with every point
    /// still inside the circle; radius 1 and point (0.6, 0, 0) sliding along +x gives 0.4, and
    /// points already outside clamp to 0.
    /// </summary>
    internal static float EdgeDistance(Vector3[] points, Vector3 direction, float radius)
    {
        float distance = radius;
        foreach (Vector3 point in points)
        {
            float along = point.x * direction.x + point.z * direction.z;
            // across is the squared distance from the direction line, clamped at 0.
            float across = Mathf.Max(0, point.x * point.x + point.z * point.z - along * along);
            float hit = Mathf.Sqrt(Mathf.Max(0, radius * radius - across)) - along;
            distance = Mathf.Min(distance, hit);
        }
        return Mathf.Max(0, distance);
    }

    /// <summary>
    /// Ignores y; an empty array gives 0.
    /// </summary>
    internal static float CenteredRadius(Vector3[] points)
    {
        float maxSquared = 0;
        foreach (Vector3 point in points)
            maxSquared = Mathf.Max(maxSquared, point.x * point.x + point.z * point.z);
        return Mathf.Sqrt(maxSquared);
    }
}
