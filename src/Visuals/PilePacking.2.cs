/*
 * Chooses where copies of an item mesh go inside a round container of the given diameter so that
 * their top-down outlines cover the floor, and returns one pose per accepted copy. The floor is
 * sampled by grid cells inside the circle, and each cell counts how many placed outlines cover it.
 * Each copy is fitted and its outline reduced to a convex hull. Up to 145 candidate shifts on
 * rings around the centre are then scored by newly covered cells, with rim cells worth more and
 * already covered cells penalised. The winner updates the shared counts before the next copy, so
 * earlier copies shape later ones, and copies that add nothing are dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals
{
    internal static class PilePacking
    {
        internal static List<PilePose> Create(PileLayout layout, float diameter, ItemVisualTemplate template, float scale, uint seed)
        {
            List<PilePose> poses         = new List<PilePose>();
            List<Vector3>  placedOffsets = new List<Vector3>();
            List<PlacedSilhouette> placedSilhouettes = new List<PlacedSilhouette>();
            // The radius sits just inside half the diameter. A 25 by 25 grid spans the enclosing
            // square and keeps only cells whose centres lie in the circle; for diameter 1 the
            // radius is 0.495 and each cell is 0.0396 wide.
            float   radius         = diameter * 0.495f;
            const int GridResolution = 25;
            const int CandidateCount = 145;
            List<Vector3> coverageCells = new List<Vector3>();
            float   cellSize       = radius * 2f / GridResolution;
            for (int z = 0; z < GridResolution; z++)
                for (int x = 0; x < GridResolution; x++)
                {
                    Vector3 cell = new Vector3((x + 0.5f) * cellSize - radius, 0f, (z + 0.5f) * cellSize - radius);
                    if (cell.sqrMagnitude <= radius * radius) coverageCells.Add(cell);
                }
            int[] coverageCounts = new int[coverageCells.Count];
            Vector3 sourceOffset   = new Vector3(-template.Bounds.center.x, -template.Bounds.min.y, -template.Bounds.center.z);

            for (int index = 0; index < layout.Copies + layout.EdgeUnderlayCopies; index++)
            {
                // Indices from Copies on are underlay copies. They are sunk lower, penalised less
                // for overlap, and kept even when their score is not positive.
                bool  underlay             = index >= layout.Copies;
                float copyScale            = layout.CopyScale(index, seed);
                Quaternion packedRotation   = layout.PackedRotation(index, seed, template.Bounds);
                Vector3[] profile          = PileGeometry.TransformVertices(
                    template.MeshVertices, template.MeshPartBounds, template.Bounds,
                    sourceOffset, Matrix4x4.Rotate(packedRotation), scale * copyScale);
                float projectedHeight      = PileGeometry.Measure(profile).size.y;
                float targetSurface        = layout.PackedSurface(diameter, index, seed, 1f);
                float underlayPlacement    = underlay ? Mathf.Min(projectedHeight * 0.42f, diameter * 0.17f) : 0f;
                PileFit bestPlacement      = PileGeometry.Fit(profile, Vector3.zero, radius, targetSurface, 0f);
                float placedHeight         = projectedHeight * bestPlacement.ScaleFactor;
                float matchedSurface       = layout.MeshSurface(diameter, index, seed, 1f, placedHeight);
                // Swaps the surface height the fit used for MeshSurface's value at the fitted mesh
                // height, keeping Position.y consistent with targetSurface.
                bestPlacement.Position.y  += matchedSurface - targetSurface;
                targetSurface              = matchedSurface;
                List<Vector2> polygon2D    = new List<Vector2>();
                foreach (Vector3 point in profile) polygon2D.Add(new Vector2(point.x, point.z) * bestPlacement.ScaleFactor);
                // The footprint is the convex hull of the scaled profile in x and z, relative to
                // the fitted position. footprintPoints3 is the same hull moved to that position
                // for EdgeDistance.
                List<Vector2> footprint    = ConvexHull(polygon2D);
                Vector3[] footprintPoints3 = new Vector3[footprint.Count];
                for (int i = 0; i < footprint.Count; i++) footprintPoints3[i] = new Vector3(footprint[i].x + bestPlacement.Position.x, 0f, footprint[i].y + bestPlacement.Position.z);
                PileFit chosenPlacement    = bestPlacement;
                float bestScore            = float.MinValue;
                int bestNewCoverage        = 0;
                for (int candidate = 0; candidate < CandidateCount; candidate++)
                {
                    // Candidate 0 is ring 0, and candidates 1 to 144 form six rings of 24: 1 to 24
                    // are ring 1 and 121 to 144 are ring 6. The first RimFirstCopies copies try
                    // only ring 6.
                    int ring               = candidate == 0 ? 0 : (candidate - 1) / 24 + 1;
                    if (index < layout.Tuning.RimFirstCopies && ring < 6) continue;
                    Vector2 jitter         = layout.CandidateJitter(index, candidate, seed);
                    float normalizedRing   = ring == 0 ? Mathf.Abs(jitter.x) : ring / 6f + jitter.x;
                    float radialDistance   = radius * Mathf.Clamp01(normalizedRing);
                    // Within a ring the 24 candidates are 15 degrees apart. Each copy turns the
                    // pattern 7 degrees further, and jitter.y adds that fraction of a full turn.
                    // jitter.x shifts the ring fraction before it is clamped to 0..1.
                    float angle            = ((candidate - 1) % 24 * 15f + index * 7f + jitter.y * 360f) * Mathf.Deg2Rad;
                    Vector3 displacement   = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radialDistance;
                    Vector3 direction      = radialDistance > 0f ? displacement / radialDistance : Vector3.right;
                    float boundaryDistance = PileGeometry.EdgeDistance(footprintPoints3, direction, radius);
                    // The shift is boundaryDistance scaled by the ring fraction; with zero jitter,
                    // ring 3 moves half of it and ring 6 all of it.
                    PileFit candidatePlacement = new PileFit
                    {
                        ScaleFactor        = bestPlacement.ScaleFactor,
                        Position           = bestPlacement.Position + direction * boundaryDistance * (radialDistance / radius)
                    };
                    Vector3 candidateOffset = candidatePlacement.Position - bestPlacement.Position;
                    bool overlaps          = false;
                    foreach (Vector3 placed in placedOffsets)
                    {
                        // Rejects a shift closer than 0.05 × diameter to one already stored, by
                        // comparing squared lengths with diameter² × 0.0025.
                        if ((placed - candidateOffset).sqrMagnitude < diameter * diameter * .0025f)
                        {
                            overlaps = true;
                            break;
                        }
                    }
                    if (overlaps) continue;
                    // When MaximumProjectionOverlap is below 1, a candidate is also rejected if
                    // its hull overlaps any placed hull by more than that fraction.
                    if (layout.Tuning.MaximumProjectionOverlap < 1f)
                    {
                        Vector2 candidateProjection = new Vector2(candidatePlacement.Position.x, candidatePlacement.Position.z);
                        bool projectionOverlaps = false;
                        foreach (PlacedSilhouette placed in placedSilhouettes)
                            if (OverlapFraction(footprint, candidateProjection, placed.Hull, placed.Offset) > layout.Tuning.MaximumProjectionOverlap)
                            {
                                projectionOverlaps = true;
                                break;
                            }
                        if (projectionOverlaps) continue;
                    }
                    float score            = 0f;
                    int newCoverage        = 0;
                    for (int sample = 0; sample < coverageCells.Count; sample++)
                    {
                        Vector3 point      = coverageCells[sample] - candidatePlacement.Position;
                        if (!Contains(footprint, new Vector2(point.x, point.z))) continue;
                        // A covered cell still below CoverageLayers adds up to 1, scaled by 1 +
                        // 0.5 × distance/radius. Every covered cell also costs its count times the
                        // penalty, which is 0.04 for underlays. Example: with CoverageLayers 2, a
                        // rim cell covered once gives 1.5 − penalty.
                        float newWeight    = Mathf.Clamp01(layout.Tuning.CoverageLayers - coverageCounts[sample]);
                        if (newWeight > 0f) { newCoverage++; score += newWeight * (1f + coverageCells[sample].magnitude / radius * .5f); }
                        score             -= (underlay ? .04f : layout.Tuning.OverlapPenalty) * coverageCounts[sample];
                    }
                    // Strict comparison keeps the earliest candidate on ties.
                    if (score > bestScore)
                    {
                        bestScore          = score;
                        bestNewCoverage    = newCoverage;
                        chosenPlacement    = candidatePlacement;
                    }
                }
                // A copy is dropped when no candidate survived or none adds new coverage. A normal
                // copy is also dropped when its best score is not positive. Dropped copies leave
                // no pose, so fewer poses than copies can come back.
                if (bestNewCoverage == 0 || !underlay && bestScore <= 0f) continue;
                for (int sample = 0; sample < coverageCells.Count; sample++)
                {
                    Vector3 point          = coverageCells[sample] - chosenPlacement.Position;
                    if (Contains(footprint, new Vector2(point.x, point.z))) coverageCounts[sample]++;
                }
                Vector3 storedOffset       = chosenPlacement.Position - bestPlacement.Position;
                placedOffsets.Add(storedOffset);
                if (layout.Tuning.MaximumProjectionOverlap < 1f)
                    placedSilhouettes.Add(new PlacedSilhouette { Hull = footprint, Offset = new Vector2(chosenPlacement.Position.x, chosenPlacement.Position.z) });
                // The final height uses MeshSurface at the copy's normalised distance from the
                // centre in place of the centre value added earlier. Underlays go lower by the
                // smaller of 42% of their height and 17% of the diameter.
                chosenPlacement.Position.y += layout.MeshSurface(diameter, index, seed, storedOffset.magnitude / radius, placedHeight) - targetSurface - underlayPlacement;
                poses.Add(new PilePose { Position = chosenPlacement.Position, Rotation = packedRotation, ScaleFactor = chosenPlacement.ScaleFactor * copyScale });
            }
            return poses;
        }
        private sealed class PlacedSilhouette
        {
            internal List<Vector2> Hull;
            internal Vector2 Offset;
        }
        /// <summary>
        /// Separating-axis test on the edge normals of both hulls. Any axis with no shared span
        /// returns 0. Otherwise the result is the smallest, over all axes, of the shared projected
        /// length divided by the shorter hull's projected length, capped at 1; for example, spans
        /// 0..2 and 1..4 share 1 of the shorter 2, giving 0.5. Axes are not normalised, but the
        /// ratio does not depend on their length.
        /// </summary>
        internal static float OverlapFraction(List<Vector2> first, Vector2 firstOffset, List<Vector2> second, Vector2 secondOffset)
        {
            float overlap           = 1f;
            for (int polygon = 0; polygon < 2; polygon++)
            {
                List<Vector2> points = polygon == 0 ? first : second;
                for (int edge = 0; edge < points.Count; edge++)
                {
                    Vector2 side    = points[(edge + 1) % points.Count] - points[edge];
                    Vector2 axis    = new Vector2(-side.y, side.x);
                    if (axis.sqrMagnitude < 1E-10f) continue;
                    Project(first, firstOffset, axis, out float firstMinimum, out float firstMaximum);
                    Project(second, secondOffset, axis, out float secondMinimum, out float secondMaximum);
                    float intersection = Mathf.Min(firstMaximum, secondMaximum) - Mathf.Max(firstMinimum, secondMinimum);
                    if (intersection <= 0f) return 0f;
                    float smaller      = Mathf.Min(firstMaximum - firstMinimum, secondMaximum - secondMinimum);
                    overlap            = Mathf.Min(overlap, intersection / Mathf.Max(smaller, 1E-8f));
                }
            }
            return overlap;
        }
        private static void Project(List<Vector2> hull, Vector2 offset, Vector2 axis, out float minimum, out float maximum)
        {
            minimum = float.PositiveInfinity;
            maximum = float.NegativeInfinity;
            foreach (Vector2 point in hull)
            {
                float projection = (point.x + offset.x) * axis.x + (point.y + offset.y) * axis.y;
                minimum = Mathf.Min(minimum, projection);
                maximum = Mathf.Max(maximum, projection);
            }
        }
        /// <summary>
        /// Monotone-chain hull that sorts the caller's list in place by x, then y, and builds the
        /// lower chain, then the upper. A cross product of 0 also pops, so collinear and repeated
        /// points drop out. The closing repeat of the first point is removed, leaving vertices that
        /// turn left (positive Cross); one input point yields a one-point hull.
        /// </summary>
        private static List<Vector2> ConvexHull(List<Vector2> points)
        {
            points.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            List<Vector2> hull       = new List<Vector2>();
            foreach (Vector2 point in points)
            {
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0f) hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            int lowerLimit           = hull.Count;
            for (int index = points.Count - 2; index >= 0; index--)
            {
                Vector2 point        = points[index];
                while (hull.Count > lowerLimit && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0f) hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            if (hull.Count > 1) hull.RemoveAt(hull.Count - 1);
            return hull;
        }
        /// <summary>
        /// A point is inside unless it lies right of some edge by more than 1E-6. A hull of fewer
        /// than 3 points contains nothing, so such a footprint covers no cell.
        /// </summary>
        private static bool Contains(List<Vector2> hull, Vector2 point)
        {
            if (hull.Count < 3) return false;
            for (int index = 0; index < hull.Count; index++) if (Cross(hull[index], hull[(index + 1) % hull.Count], point) < -1E-6f) return false;
            return true;
        }
        /// <summary>
        /// Twice the signed area of triangle a, b, c: positive when c lies left of the line from a
        /// to b.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }
}
