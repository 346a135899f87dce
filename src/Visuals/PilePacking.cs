/*
 * Computes where copies of an item lie in a round container so that, seen from above, they cover
 * its floor. The disc is sampled as cells. Each copy is rotated, scaled and fitted once at the
 * centre, then moved to whichever candidate offset adds the most coverage. The cells under its
 * convex footprint then gain occupancy, which steers later copies. Copies run in ranges by index,
 * with occupancy optionally reset between them, and a final pass can enlarge every pose. All
 * working state is local to each call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals;

internal static class PilePacking
{
    internal static List<PilePose> Create(PileLayout layout, float diameter, ItemVisualTemplate template, float scale, uint seed)
    {
        var poses = new List<PilePose>();
        var occupied = new List<Vector3>();
        var placed = new List<PlacedSilhouette>();
        // All placement stays inside 99% of the half diameter; e.g. diameter 1 gives an inner
        // radius of 0.495.
        float innerRadius = diameter * 0.495f;
        var cells = new List<Vector3>();
        // A 25 by 25 grid spans the inner disc's bounding square and only cell centres inside the
        // disc are kept. cellCount marks where any rim cells appended next begin.
        float cellSize = innerRadius * 2f / 25f;
        for (int z = 0; z < 25; z++)
        {
            for (int x = 0; x < 25; x++)
            {
                Vector3 candidate = new((x + 0.5f) * cellSize - innerRadius, 0f, (z + 0.5f) * cellSize - innerRadius);
                if (candidate.sqrMagnitude <= innerRadius * innerRadius) cells.Add(candidate);
            }
        }
        int cellCount = cells.Count;
        // Mesh coverage adds three rings of 72 rim cells: first at 98.5% of the radius, then at
        // 90% and 95% rotated half a step. The first ring also supplies the unit directions for
        // rim candidates 145 to 216 below, so it must stay first.
        if (layout.Tuning.UseMeshCoverage)
        {
            for (int index = 0; index < 72; index++)
            {
                float angle = index * Mathf.PI * 2f / 72f;
                cells.Add(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (innerRadius * 0.985f));
            }
            foreach (float rim in new[] { 0.9f, 0.95f })
            {
                for (int index = 0; index < 72; index++)
                {
                    float angle = (index + 0.5f) * Mathf.PI * 2f / 72f;
                    cells.Add(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (innerRadius * rim));
                }
            }
        }
        // occupancy counts accepted copies covering each cell. graduallyCovered, when enabled,
        // marks cells covered by non-underlay copies and feeds the gap fill bonus.
        var occupancy = new int[cells.Count];
        bool[] graduallyCovered = layout.Tuning.FillUpperGaps ? new bool[cells.Count] : null;
        // Shifts the template so its bounds are centred on the vertical axis and its lowest point
        // sits at height zero.
        var correction = new Vector3(-template.Bounds.center.x, -template.Bounds.min.y, -template.Bounds.center.z);
        int underlayCopies = layout.Copies + layout.EdgeUnderlayCopies;
        // Indices below Copies are main copies, and indices up to underlayCopies are underlay. The
        // next ExtraUnderlayCopies are flagged gapFill and are also underlay. The final
        // GapFillCopies run as plain underlay and stop once no cell has zero occupancy.
        for (int index = 0; index < underlayCopies + layout.Tuning.ExtraUnderlayCopies + layout.Tuning.GapFillCopies; index++)
        {
            bool gapFill = index >= underlayCopies && index < underlayCopies + layout.Tuning.ExtraUnderlayCopies;
            if (index >= underlayCopies + layout.Tuning.ExtraUnderlayCopies && Array.IndexOf(occupancy, 0) < 0) break;
            bool underlay = index >= layout.Copies;
            // Occupancy, offsets and footprints reset when underlay starts (if SeparateUnderlay)
            // and when the gapFill range starts, so those copies score against an empty floor.
            if ((underlay && index == layout.Copies && layout.Tuning.SeparateUnderlay) || (gapFill && index == underlayCopies))
            {
                Array.Clear(occupancy, 0, occupancy.Length);
                occupied.Clear();
                placed.Clear();
            }
            // gapFill copies sample the surface by their position within that range; others ask
            // the layout.
            int sample = gapFill ? index - underlayCopies : layout.SurfaceSampleIndex(index);
            float localScale = layout.CopyScale(index, seed);
            if (gapFill) localScale *= 0.74f;
            // Rim-first copies, and under mesh coverage any copy once the interior is almost fully
            // covered, take the rim scale multiplier.
            if (sample < layout.Tuning.RimFirstCopies || (layout.Tuning.UseMeshCoverage && InteriorCovered(cells, occupancy, innerRadius)))
                localScale *= layout.Tuning.RimScaleMultiplier;
            var rotation = layout.PackedRotation(index, seed, template.Bounds);
            var worldVertices = PileGeometry.TransformVertices(template.MeshVertices, template.MeshPartBounds, template.Bounds, correction, Matrix4x4.Rotate(rotation), scale * localScale);
            // With mesh coverage, fitting uses only vertices referenced by triangles, falling back
            // to all vertices when the helper returns null.
            var fittingVertices = layout.Tuning.UseMeshCoverage
                ? PileGeometry.ReferencedVertices(worldVertices, template.MeshVertices, template.MeshTriangles) ?? worldVertices
                : worldVertices;
            float height = PileGeometry.Measure(fittingVertices).size.y;
            // The fit is made at the centre against the surface for ratio 1. Its height is then
            // moved from that surface to the mesh surface for the displayed height.
            float surface = layout.PackedSurface(diameter, sample, seed, 1f);
            float underlayDrop = gapFill ? Mathf.Min(height * 0.2f, diameter * 0.035f) : underlay ? layout.UnderlayDrop(height, diameter) : 0f;
            var fit = PileGeometry.Fit(fittingVertices, Vector3.zero, innerRadius, surface, 0f);
            float displayedHeight = height * fit.ScaleFactor;
            float meshSurface = layout.MeshSurface(diameter, sample, seed, 1f, displayedHeight);
            fit.Position.y += meshSurface - surface;
            surface = meshSurface;
            // The footprint is the fitted top-down outline relative to the copy's origin, reduced
            // to a convex hull; ConvexHull sorts this list in place.
            var silhouette = new List<Vector2>(fittingVertices.Length);
            foreach (var point in fittingVertices) silhouette.Add(new Vector2(point.x, point.z) * fit.ScaleFactor);
            var hull = ConvexHull(silhouette);
            var triangles = layout.Tuning.UseMeshCoverage
                ? PileGeometry.ProjectTriangles(worldVertices, template.MeshVertices, template.MeshTriangles, fit.ScaleFactor)
                : null;
            // worldHull is the hull at the centred position, used to measure how far it can move
            // toward the rim.
            var worldHull = new Vector3[hull.Count];
            for (int point = 0; point < hull.Count; point++)
                worldHull[point] = new Vector3(hull[point].x + fit.Position.x, 0f, hull[point].y + fit.Position.z);

            // best stays the centred fit until a candidate is accepted. bestNewCoverage starts at
            // -1 so that, under mesh coverage, the first accepted candidate wins even with no new
            // cells.
            PileFit best = fit;
            float bestScore = float.MinValue;
            int bestCoverage = 0;
            int bestNewCoverage = -1;
            Vector3[] rimScratch = layout.Tuning.UseMeshCoverage ? new Vector3[hull.Count] : null;
            // Candidates 0 to 144 are a centre point plus six rings of 24 directions; mesh
            // coverage adds 72 rim candidates, one per outermost rim cell.
            int candidateCount = layout.Tuning.UseMeshCoverage ? 217 : 145;
            for (int candidate = 0; candidate < candidateCount; candidate++)
            {
                PileFit candidateFit;
                if (candidate < 145)
                {
                    // Candidate 0 is ring 0, candidates 1 to 24 form ring 1, and so on up to 121
                    // to 144 on ring 6. Rim-first copies try only ring 6.
                    int ring = candidate == 0 ? 0 : (candidate - 1) / 24 + 1;
                    if (sample < layout.Tuning.RimFirstCopies && ring < 6) continue;
                    Vector2 jitter = layout.CandidateJitter(index, candidate, seed);
                    // The ring fraction plus jitter, clamped to 0..1, sets the radius; e.g. ring 3
                    // with jitter 0.02 gives 0.52 of the inner radius. The angle steps 15 degrees
                    // per slot, turns 7 degrees per copy index, and adds a jittered rotation.
                    float ratio = ring == 0 ? Mathf.Abs(jitter.x) : ring / 6f + jitter.x;
                    float candidateRadius = innerRadius * Mathf.Clamp01(ratio);
                    float angle = ((candidate - 1) % 24 * 15f + index * 7f + jitter.y * 360f) * Mathf.Deg2Rad;
                    Vector3 candidatePosition = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * candidateRadius;
                    Vector3 candidateDirection = candidateRadius > 0f ? candidatePosition / candidateRadius : Vector3.right;
                    // The hull moves along the direction by EdgeDistance scaled by the radius
                    // fraction, so ring 6 uses the full distance and ring 3 half of it.
                    float candidateOverhang = PileGeometry.EdgeDistance(worldHull, candidateDirection, innerRadius);
                    candidateFit = new PileFit { ScaleFactor = fit.ScaleFactor, Position = fit.Position + candidateDirection * candidateOverhang * (candidateRadius / innerRadius) };
                }
                else
                {
                    // Dividing a rim cell by its ring radius gives a unit direction. Hulls that
                    // cannot fit against the wall that way are skipped.
                    Vector3 direction = cells[cellCount + candidate - 145] / (innerRadius * 0.985f);
                    if (!TryFitRimVertex(hull, direction, innerRadius, fit, rimScratch, out candidateFit)) continue;
                }
                Vector3 candidateOffset = candidateFit.Position - fit.Position;
                // A candidate is rejected if its offset from the centred fit lies within 5% of the
                // diameter of an earlier copy's offset; e.g. diameter 2 rejects anything closer
                // than 0.1.
                bool tooClose = false;
                foreach (var other in occupied)
                {
                    if ((other - candidateOffset).sqrMagnitude < diameter * diameter * 0.0025f) { tooClose = true; break; }
                }
                if (tooClose) continue;
                // When overlap is limited, a candidate is rejected if its footprint overlaps any
                // earlier footprint by more than the allowed fraction.
                if (layout.Tuning.MaximumProjectionOverlap < 1f)
                {
                    var candidateProjection = new Vector2(candidateFit.Position.x, candidateFit.Position.z);
                    bool overlaps = false;
                    foreach (var other in placed)
                    {
                        if (OverlapFraction(hull, candidateProjection, other.Hull, other.Offset) > layout.Tuning.MaximumProjectionOverlap)
                        {
                            overlaps = true;
                            break;
                        }
                    }
                    if (overlaps) continue;
                }

                // Each cell inside the footprint, and inside the projected triangles when present,
                // scores by how far it is below CoverageLayers, weighted up to 1.5 times toward
                // the rim. For example, an empty cell at half radius with two layers scores 1 ×
                // 1.25 = 1.25. Gap fill adds four times the target for cells not yet covered by a
                // main copy. Every existing layer under the footprint costs a penalty, small for
                // underlay.
                float score = 0f;
                int coverage = 0;
                int newCoverage = 0;
                for (int c = 0; c < cells.Count; c++)
                {
                    Vector3 local = cells[c] - candidateFit.Position;
                    var local2 = new Vector2(local.x, local.z);
                    if (!Contains(hull, local2)) continue;
                    if (triangles != null && !PileGeometry.Covers(triangles, local2)) continue;
                    float target = Mathf.Clamp01(layout.Tuning.CoverageLayers - occupancy[c]);
                    if (target > 0f)
                    {
                        coverage++;
                        if (occupancy[c] == 0) newCoverage++;
                        score += target * (1f + cells[c].magnitude / innerRadius * 0.5f);
                        if (gapFill && graduallyCovered is not null && !graduallyCovered[c]) score += target * 4f;
                    }
                    score -= (underlay ? 0.04f : layout.Tuning.OverlapPenalty) * occupancy[c];
                }
                // Under mesh coverage the candidate adding the most never-covered cells wins and
                // score only breaks ties; otherwise the highest score wins.
                bool better = triangles is not null
                    ? newCoverage > bestNewCoverage || (newCoverage == bestNewCoverage && score > bestScore)
                    : score > bestScore;
                if (!better) continue;
                bestScore = score;
                bestCoverage = coverage;
                bestNewCoverage = newCoverage;
                best = candidateFit;
            }
            // A copy whose best candidate covers no needed cell is dropped. A main copy with a
            // non-positive score is also dropped, unless mesh coverage shows it adds new cells.
            if (bestCoverage == 0) continue;
            if (!underlay && bestScore <= 0f && (triangles is null || bestNewCoverage <= 0)) continue;
            var mainTriangles = graduallyCovered is not null && !underlay
                ? PileGeometry.ProjectTriangles(worldVertices, template.MeshVertices, template.MeshTriangles, fit.ScaleFactor)
                : null;
            // Commits the chosen footprint: each covered cell gains a layer. Main copies also mark
            // cells gradually covered where the projected mesh covers them.
            for (int c = 0; c < cells.Count; c++)
            {
                Vector3 local = cells[c] - best.Position;
                var local2 = new Vector2(local.x, local.z);
                if (!Contains(hull, local2)) continue;
                if (triangles != null && !PileGeometry.Covers(triangles, local2)) continue;
                occupancy[c]++;
                if (!underlay && graduallyCovered is not null && !graduallyCovered[c] && (mainTriangles is null || PileGeometry.Covers(mainTriangles, local2)))
                    graduallyCovered[c] = true;
            }
            // The offset from the centred fit is kept for the spacing test, and the absolute
            // footprint for the overlap test.
            Vector3 offset = best.Position - fit.Position;
            occupied.Add(offset);
            if (layout.Tuning.MaximumProjectionOverlap < 1f)
                placed.Add(new PlacedSilhouette { Hull = hull, Offset = new Vector2(best.Position.x, best.Position.z) });
            // The height is re-read from the mesh surface at the copy's radius fraction, replacing
            // the centre height used for fitting, then lowered by the underlay drop.
            best.Position.y += layout.MeshSurface(diameter, sample, seed, offset.magnitude / innerRadius, displayedHeight) - surface - underlayDrop;
            poses.Add(new PilePose { Position = best.Position, Rotation = rotation, ScaleFactor = best.ScaleFactor * localScale });
        }
        // Enlargement happens after packing, so coverage was decided at the smaller size.
        if (layout.Tuning.VisualScaleMultiplier > 1f)
        {
            for (int index = 0; index < poses.Count; index++)
            {
                PilePose pose = poses[index];
                var vertices = PileGeometry.TransformVertices(template.MeshVertices, template.MeshPartBounds, template.Bounds,
                    correction, Matrix4x4.Rotate(pose.Rotation), scale * pose.ScaleFactor);
                PileFit enlarged = PileGeometry.Enlarge(vertices, pose.Position, innerRadius, layout.Tuning.VisualScaleMultiplier);
                pose.Position = enlarged.Position;
                pose.ScaleFactor *= enlarged.ScaleFactor;
                poses[index] = pose;
            }
        }
        return poses;
    }

    /// <summary>
    /// True when at least 99% of cells inside 85% of the radius are occupied, with at least one gap
    /// allowed; 0.7225 is 0.85 squared. For example, 400 interior cells tolerate 4 empty ones.
    /// False when no cell is interior.
    /// </summary>
    private static bool InteriorCovered(List<Vector3> cells, int[] occupied, float radius)
    {
        int total = 0;
        int uncovered = 0;
        float interiorRadius = radius * radius * 0.7225f;
        for (int index = 0; index < cells.Count; index++)
        {
            if (cells[index].sqrMagnitude >= interiorRadius) continue;
            total++;
            if (occupied[index] == 0) uncovered++;
        }
        return total > 0 && uncovered <= Mathf.Max(1, total / 100);
    }

    /// <summary>
    /// Slides the hull along a unit direction until it meets the circle, keeping the original
    /// height and scale. The hull point farthest along the direction is the anchor. For each point
    /// p relative to it, the offsets t with |t·direction + p| ≤ radius form an interval. Taking the
    /// upper end of their intersection pushes the anchor outward as far as the whole hull still
    /// fits. Fails when a point is farther than radius from the line or the intervals do not meet;
    /// scratch must hold hull.Count entries.
    /// </summary>
    private static bool TryFitRimVertex(List<Vector2> hull, Vector3 direction, float radius, PileFit origin, Vector3[] scratch, out PileFit fit)
    {
        fit = default;
        Vector2 anchor = hull[0];
        float bestProjection = anchor.x * direction.x + anchor.y * direction.z;
        foreach (var point in hull)
        {
            float projection = point.x * direction.x + point.y * direction.z;
            if (projection <= bestProjection) continue;
            anchor = point;
            bestProjection = projection;
        }
        for (int index = 0; index < hull.Count; index++) scratch[index] = new Vector3(hull[index].x - anchor.x, 0f, hull[index].y - anchor.y);

        float lower = float.NegativeInfinity;
        float upper = float.PositiveInfinity;
        foreach (var point in scratch)
        {
            float projection = point.x * direction.x + point.z * direction.z;
            float tangentSquared = Mathf.Max(0f, point.x * point.x + point.z * point.z - projection * projection);
            if (tangentSquared > radius * radius) return false;
            float span = Mathf.Sqrt(Mathf.Max(0f, radius * radius - tangentSquared));
            lower = Mathf.Max(lower, -projection - span);
            upper = Mathf.Min(upper, -projection + span);
        }
        if (lower > upper) return false;
        fit = new PileFit { Position = direction * upper - new Vector3(anchor.x, 0f, anchor.y) + new Vector3(0f, origin.Position.y, 0f), ScaleFactor = origin.ScaleFactor };
        return true;
    }

    /// <summary>
    /// Separating-axis test on two convex hulls using every edge normal; any axis without overlap
    /// returns 0. Otherwise the result is the smallest overlap length divided by the shorter
    /// projected extent. For example, extents 0 to 2 and 1 to 4 overlap by 1, giving 1/2 = 0.5.
    /// Degenerate edges are skipped, and if every edge is skipped the result stays 1.
    /// </summary>
    internal static float OverlapFraction(List<Vector2> first, Vector2 firstOffset, List<Vector2> second, Vector2 secondOffset)
    {
        float fraction = 1f;
        for (int shape = 0; shape < 2; shape++)
        {
            var edges = shape == 0 ? first : second;
            for (int index = 0; index < edges.Count; index++)
            {
                var edge = edges[(index + 1) % edges.Count] - edges[index];
                var axis = new Vector2(-edge.y, edge.x);
                if (axis.sqrMagnitude < 0.0000000001f) continue;
                Project(first, firstOffset, axis, out float firstMinimum, out float firstMaximum);
                Project(second, secondOffset, axis, out float secondMinimum, out float secondMaximum);
                float amount = Mathf.Min(firstMaximum, secondMaximum) - Mathf.Max(firstMinimum, secondMinimum);
                if (amount <= 0f) return 0f;
                float size = Mathf.Min(firstMaximum - firstMinimum, secondMaximum - secondMinimum);
                fraction = Mathf.Min(fraction, amount / Mathf.Max(size, 0.00000001f));
            }
        }
        return fraction;
    }

    /// <summary>
    /// Axes are not normalised, but the overlap and the extent scale by the same axis length, so
    /// their ratio is unaffected.
    /// </summary>
    private static void Project(List<Vector2> hull, Vector2 offset, Vector2 axis, out float minimum, out float maximum)
    {
        minimum = float.PositiveInfinity;
        maximum = float.NegativeInfinity;
        foreach (var point in hull)
        {
            float value = (point.x + offset.x) * axis.x + (point.y + offset.y) * axis.y;
            minimum = Mathf.Min(minimum, value);
            maximum = Mathf.Max(maximum, value);
        }
    }

    /// <summary>
    /// Monotone chain: builds the lower and then the upper hull over points sorted by x then y,
    /// dropping collinear points and giving counterclockwise order. The closing repeat of the first
    /// point is removed. The input list is sorted in place.
    /// </summary>
    private static List<Vector2> ConvexHull(List<Vector2> points)
    {
        points.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        var hull = new List<Vector2>();
        foreach (var point in points)
        {
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0f) hull.RemoveAt(hull.Count - 1);
            hull.Add(point);
        }
        int count = hull.Count;
        for (int index = points.Count - 2; index >= 0; index--)
        {
            var point = points[index];
            while (hull.Count > count && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0f) hull.RemoveAt(hull.Count - 1);
            hull.Add(point);
        }
        if (hull.Count > 1) hull.RemoveAt(hull.Count - 1);
        return hull;
    }

    /// <summary>
    /// A point is inside when it is not right of any edge, which relies on counterclockwise order;
    /// a small tolerance keeps boundary points in. Hulls with fewer than three points contain
    /// nothing.
    /// </summary>
    private static bool Contains(List<Vector2> hull, Vector2 point)
    {
        if (hull.Count < 3) return false;
        for (int index = 0; index < hull.Count; index++)
        {
            if (Cross(hull[index], hull[(index + 1) % hull.Count], point) < -0.000001f) return false;
        }
        return true;
    }

    /// <summary>
    /// Positive when c lies left of the line from a to b, zero when collinear.
    /// </summary>
    private static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

    /// <summary>
    /// Hull in the copy's local frame, paired with its absolute floor position.
    /// </summary>
    private sealed class PlacedSilhouette
    {
        internal List<Vector2> Hull;
        internal Vector2 Offset;
    }

}
