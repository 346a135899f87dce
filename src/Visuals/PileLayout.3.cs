/*
 * Decides which item prefabs get a pile visual, then computes a deterministic layout for each copy
 * in the pile: copy counts, scale, rotations, ring positions and surface heights. For screens
 * prefabs by name and item type, using name sets loaded from embedded resources when the type is
 * first used, and the constructor takes copy counts from PileItemTuning or from defaults. Callers
 * then use Scale and Pose or EdgeUnderlayPose, which combine Position or EdgeUnderlayPosition,
 * RotationAngles and PileGeometry fitting. All variation comes from hashing a pile seed with the
 * copy index and a per-purpose salt, so the same seed always yields the same pile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using static ItemDrop.ItemData;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals;

internal sealed class PileLayout
{
    /// <summary>
    /// Case-insensitive names loaded once at type initialization; IsExcludedName consults this set
    /// only after its allow-list checks.
    /// </summary>
    private static readonly HashSet<string> ExcludedItems =
        LoadItems("item-exclusions.txt");
    /// <summary>
    /// A prefab in this set is never excluded by the name rules, even though names containing
    /// "wood" or "log" otherwise are.
    /// </summary>
    private static readonly HashSet<string> WoodItems =
        LoadItems("wood-items.txt");
    /// <summary>
    /// In Scale, caps a copy's height at 0.78 of the mouth diameter.
    /// </summary>
    private const float MaxHeightFraction = 0.78f;
    /// <summary>
    /// Placement radius as a fraction of diameter, shared by Position, EdgeUnderlayPosition and
    /// FitPose.
    /// </summary>
    private const float InnerEdgeRadiusFraction = 0.495f;
    /// <summary>
    /// The outer ring is placed between 0.992 and 1.0 of the placement radius.
    /// </summary>
    private const float OuterEdgeBandInnerFraction = 0.992f;
    /// <summary>
    /// Also serves as the floor for divisors in Scale, so a zero bound size cannot divide by zero.
    /// </summary>
    private const float OuterEdgeBandJitterFraction = 0.001f;
    /// <summary>
    /// Peak height of the mound in Position, as a fraction of diameter.
    /// </summary>
    private const float MoundPeakFraction = 0.035f;
    /// <summary>
    /// Total upper copies across all three rings; the innermost ring gets whatever the outer and
    /// middle rings leave.
    /// </summary>
    private readonly int _copies;
    private readonly int _outerRingCount;
    private readonly int _middleRingCount;
    private readonly int _edgeUnderlayCopies;
    private readonly PileItemTuning _tuning;
    internal PileItemTuning Tuning => _tuning;

    /// <summary>
    /// Reads the embedded resource named "VanillaBarrelPlus.Resources." plus fileName, one name per
    /// line, trimming each and skipping blank lines; names differing only in case collapse to one
    /// entry.
    /// </summary>
    private static HashSet<string> LoadItems(string fileName)
    {
        var items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("VanillaBarrelPlus.Resources." + fileName))
        using (var reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    items.Add(line.Trim());
            }
        }
        return items;
    }
    internal int Copies => _copies;
    internal int OuterRingCount => _outerRingCount;
    internal int MiddleRingCount => _middleRingCount;
    internal int EdgeUnderlayCopies => _edgeUnderlayCopies;
    /// <summary>
    /// Each count comes from tuning when set. Otherwise compact piles default to 16/12/3 and others
    /// to 20/14/4, and the underlay count follows the outer ring. For example, an untuned
    /// non-compact pile has 14 outer, 4 middle and 2 centre copies.
    /// </summary>
    private PileLayout(string prefabName, bool compactPile)
    {
        _tuning = PileItemTuning.For(prefabName);
        _copies = _tuning.UpperCopies ?? (compactPile ? 16 : 20);
        _outerRingCount = _tuning.OuterCopies ?? (compactPile ? 12 : 14);
        _middleRingCount = _tuning.MiddleCopies ?? (compactPile ? 3 : 4);
        _edgeUnderlayCopies = _tuning.EdgeCopies ?? _outerRingCount;
    }

    /// <summary>
    /// Returns null when no pile should be drawn. Prepared food qualifies only as plain meat or a
    /// fish portion. FishingBait and TurretBolt prefixes qualify at any item type, but Arrow only
    /// as Ammo, and all three get the non-compact layout. Remaining prefabs qualify only as
    /// Material or Consumable, compact for berries and mushrooms.
    /// </summary>
    internal static PileLayout For(string prefabName, ItemType itemType, bool preparedFood)
    {
        if (string.IsNullOrEmpty(prefabName) || IsExcludedName(prefabName))
            return null;
        if (preparedFood && !IsPlainMeat(prefabName) && !IsFishPortion(prefabName))
            return null;

        if (prefabName.StartsWith("FishingBait", StringComparison.OrdinalIgnoreCase) ||
            prefabName.StartsWith("TurretBolt", StringComparison.OrdinalIgnoreCase) ||
            (prefabName.StartsWith("Arrow", StringComparison.OrdinalIgnoreCase) && itemType == ItemType.Ammo))
            return new PileLayout(prefabName, false);

        if (itemType == ItemType.Material || itemType == ItemType.Consumable)
            return new PileLayout(prefabName, IsBerryOrMushroom(prefabName));
        return null;
    }

    /// <summary>
    /// Returns false until both ObjectDB and ZNetScene instances exist, then does a linear,
    /// case-insensitive scan of creatable food by game object name.
    /// </summary>
    internal static bool IsPreparedFood(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null || ZNetScene.instance == null)
            return false;

        var foods = ObjectDB.instance.GetAllCreatableFood();
        if (foods == null)
            return false;

        foreach (var food in foods)
        {
            if (food != null && food.gameObject != null &&
                string.Equals(food.gameObject.name, prefabName,
                              StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static bool IsBerryOrMushroom(string prefabName)
    {
        // Any name ending in berry or berries counts, plus the exact mushroom names below; a match
        // makes For choose the compact copy counts.
        var name = prefabName.ToLowerInvariant();
        if (name.EndsWith("berry") || name.EndsWith("berries"))
            return true;
        switch (name)
        {
            case "mushroom":
            case "mushroomyellow":
            case "mushroomblue":
            case "mushroomjotunpuffs":
            case "mushroommagecap":
            case "mushroombzerker":
            case "mushroomsmokepuff":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The allow-list comes first because the broad substring rules below would otherwise catch
    /// these names; "FishRaw" would match the fish prefix rule, but IsFishPortion returns false
    /// here first. Any other name starting with fish, or containing log, wood, idol and so on, is
    /// excluded.
    /// </summary>
    private static bool IsExcludedName(string prefabName)
    {
        var lower = prefabName.ToLowerInvariant();
        if (lower.StartsWith("fishingbait") || lower.StartsWith("turretbolt") ||
            lower.StartsWith("arrow") || IsWoodResource(prefabName) ||
            IsFishPortion(prefabName))
            return false;
        return ExcludedItems.Contains(prefabName) ||
               lower.StartsWith("staminaupgrade_") ||
               lower.StartsWith("healthupgrade_") ||
               lower.Contains("wood") || lower.Contains("log") || lower.Contains("bark") ||
               lower.Contains("branch") || lower.Contains("trophy") ||
               lower.Contains("flour") || lower.Contains("idol") ||
               lower.Contains("totem") || lower.Contains("feast") ||
               (lower.StartsWith("fish") && !lower.StartsWith("fishingbait")) ||
               lower.StartsWith("mead") || lower.StartsWith("barleywine") ||
               lower == "sap" || IsIngot(lower) || IsTechnicalPart(lower);
    }

    /// <summary>
    /// Expects an already lowercased name and mixes prefix, substring and exact matches.
    /// </summary>
    private static bool IsTechnicalPart(string name) =>
        name.EndsWith("uncooked") || name.StartsWith("mold") ||
        name.StartsWith("upgrader") || name.StartsWith("axehead") ||
        name.Contains("bladefragment") || name.Contains("hiltfragment") ||
        name.Contains("tipfragment") || name.Contains("handle") ||
        name == "shieldcore" || name == "orbfrostfire" ||
        name == "orbthunderblood" || name == "chain" || name == "eitr" ||
        name == "faderdrop" || name.Contains("ribcage") ||
        name.StartsWith("fireworks") || name == "hook" || name == "ironpit" ||
        name.StartsWith("pot_shard");

    /// <summary>
    /// Exact, case-insensitive match against a fixed list; null or empty gives false.
    /// </summary>
    internal static bool IsPlainMeat(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
            return false;
        switch (prefabName.ToLowerInvariant())
        {
            case "rawmeat":
            case "loxmeat":
            case "bugmeat":
            case "cookedmeat":
            case "rottenmeat":
            case "boarjerky":
            case "bjornmeat":
            case "wolfjerky":
            case "moosemeat":
            case "deermeat":
            case "wolfmeat":
            case "haremeat":
            case "necktail":
            case "cookeddeermeat":
            case "cookedwolfmeat":
            case "cookedharemeat":
            case "cookedloxmeat":
            case "cookedbugmeat":
            case "chickenmeat":
            case "asksvinmeat":
            case "volturemeat":
            case "serpentmeat":
            case "cookedchickenmeat":
            case "cookedasksvinmeat":
            case "cookedvolturemeat":
            case "serpentmeatcooked":
            case "cookedbjornmeat":
            case "cookedmoosemeat":
            case "necktailgrilled":
            case "bonemawserpentmeat":
            case "cookedbonemawserpentmeat":
                return true;
            default:
                return false;
        }
    }

    internal static bool IsFishPortion(string prefabName)
    {
        // string.Equals accepts null, so a null name simply yields false.
        return string.Equals(prefabName, "FishRaw", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(prefabName, "FishAnglerRaw", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(prefabName, "FishCooked", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for null; otherwise a case-insensitive lookup in the embedded wood list.
    /// </summary>
    internal static bool IsWoodResource(string prefabName) =>
        prefabName != null && WoodItems.Contains(prefabName);

    /// <summary>
    /// Exact match only, on a name the caller has already lowercased.
    /// </summary>
    private static bool IsIngot(string name)
    {
        switch (name)
        {
            case "copper":
            case "silver":
            case "bronze":
            case "tin":
            case "iron":
            case "gold":
            case "blackmetal":
            case "flametal":
            case "flametalnew":
                return true;
            default:
                return false;
        }
    }

    internal float Scale(Bounds sourceBounds, float mouthDiameter)
    {
        // A preserved preferred scale bypasses every size limit.
        if (_tuning.PreservePreferredScale)
            return _tuning.PreferredScale;

        if (_tuning.Calibrated)
        {
            // Calibrated items are measured after BaseRotation, so the limits apply to the pose
            // the copy is actually shown in; footprint is the larger horizontal extent.
            var orientedBounds = MeshBounds.Transform(
                sourceBounds, Matrix4x4.Rotate(BaseRotation(sourceBounds)));
            var footprint = Mathf.Max(orientedBounds.size.x, orientedBounds.size.z);
            var preferredScale = _tuning.PreferredScale;
            if (_tuning.RelativeScale > 0f)
            {
                // Fits the unrotated source to 46% of mouth width and 0.78 of mouth height, never
                // above 1, then applies RelativeScale. For mouth 1 and size 0.5×0.2×0.5 with
                // RelativeScale 0.8, this gives min(1, 0.92, 3.9) × 0.8 = 0.736.
                preferredScale = Mathf.Min(1f,
                    Mathf.Min(mouthDiameter * 0.46f /
                              Mathf.Max(sourceBounds.size.x, sourceBounds.size.z),
                              mouthDiameter * MaxHeightFraction / sourceBounds.size.y)) *
                    _tuning.RelativeScale;
            }
            // Whatever the preferred scale, the result is capped so the rotated footprint and
            // height stay within the tuning's fractions of the mouth.
            return Mathf.Min(
                preferredScale,
                Mathf.Min(mouthDiameter * _tuning.MaximumFootprint /
                              Mathf.Max(OuterEdgeBandJitterFraction, footprint),
                          mouthDiameter * _tuning.MaximumHeight /
                              Mathf.Max(OuterEdgeBandJitterFraction, orientedBounds.size.y)));
        }

        // Uncalibrated path: with mouth 1, size 0.5×0.2×0.5 and MaximumFootprint 0.3, the limits
        // are 0.6 and 3.9, so the result is 0.6 unless MaximumScale or ScaleMultiplier is smaller.
        var s = sourceBounds.size;
        var baseDimension = Mathf.Max(
            OuterEdgeBandJitterFraction, Mathf.Max(s.x, s.z));
        var height = Mathf.Max(OuterEdgeBandJitterFraction, s.y);
        return Mathf.Min(Mathf.Min(mouthDiameter * _tuning.MaximumFootprint / baseDimension,
                                   mouthDiameter * MaxHeightFraction / height),
                         Mathf.Min(_tuning.MaximumScale, _tuning.ScaleMultiplier));
    }

    internal Quaternion BaseRotation(Bounds bounds)
    {
        // A LayFlat item that is tallest along y is tipped so that axis points along z.
        if (_tuning.LayFlat && bounds.size.y > bounds.size.x && bounds.size.y > bounds.size.z)
            return Quaternion.FromToRotation(Vector3.up, Vector3.forward);
        if (!_tuning.Upright)
            return _tuning.RotationOffset == Vector3.zero
                ? Quaternion.identity : Quaternion.Euler(_tuning.RotationOffset);
        var s = bounds.size;
        // Picks x only when it beats both other axes, then z if it beats y, otherwise y. Size
        // (0.1, 0.3, 0.2) keeps y and so needs no rotation.
        var axis = s.x > s.z && s.x > s.y ? Vector3.right : s.z > s.y ? Vector3.forward : Vector3.up;
        return Quaternion.FromToRotation(axis, Vector3.up);
    }

    /// <summary>
    /// Applies BaseRotation first, then a 180° flip about x for odd indices when
    /// AlternatingVertical is set, then spins by angles.y about up and tilts by angles.x around a
    /// horizontal axis whose direction comes from angles.z.
    /// </summary>
    internal Quaternion PackedRotation(int index, uint seed, Bounds bounds)
    {
        var angles = PackedAngles(index, seed);
        var azimuth = angles.z * Mathf.Deg2Rad;
        var tilt = Quaternion.AngleAxis(
            angles.x,
            new Vector3(Mathf.Cos(azimuth), 0f, Mathf.Sin(azimuth))) *
            Quaternion.AngleAxis(angles.y, Vector3.up);
        var orientation = _tuning.AlternatingVertical && (index & 1) != 0
            ? Quaternion.Euler(180f, 0f, 0f) : Quaternion.identity;
        return tilt * orientation * BaseRotation(bounds);
    }

    internal Vector3 PackedAngles(int index, uint seed)
    {
        // A TiltBias above 1 skews tilts toward zero: a draw of 0.5 with bias 2 and PackedTilt 30
        // gives 7.5°. Each component uses its own salt, so the three draws differ for the same
        // index.
        var tilt = Mathf.Pow(Sample(seed, index, 0xA511E9B3u), _tuning.TiltBias) *
                   _tuning.PackedTilt;
        var azimuth = Sample(seed, index, 0x63D83595u) * 360f;
        var spin = Sample(seed, index, 0xB8D9F1E7u) * 360f;
        return new Vector3(tilt, azimuth, spin);
    }
    internal float PackedSurface(float diameter, int index, uint seed, float radialFraction)
    {
        // The mound term falls off with the square of the radial fraction: full MoundHeight at the
        // centre, none at the rim. Jitter is added after HeightFactor, so it is not scaled by it.
        var edge = Mathf.Clamp01(radialFraction);
        var footprintNormalizedHeight =
            _tuning.SurfaceHeight + _tuning.SurfaceLift +
            _tuning.MoundHeight * (1f - edge * edge);
        return diameter * footprintNormalizedHeight * _tuning.HeightFactor +
               HeightJitter(index, seed, diameter);
    }

    internal float MeshSurface(float diameter, int index, uint seed,
                               float radialFraction, float meshHeight)
    {
        var packed = PackedSurface(diameter, index, seed, radialFraction);
        // Without AnchorToBottom this matches PackedSurface exactly.
        if (!_tuning.AnchorToBottom)
            return packed;

        var edge = Mathf.Clamp01(radialFraction);
        // Measures from the mesh height upward, and HeightFactor scales only the mound term.
        // Taking the minimum means anchoring can lower the surface but never raise it.
        var bottomNormalizedSurface = meshHeight + diameter *
            (_tuning.BottomHeight + _tuning.MoundHeight * (1f - edge * edge) * _tuning.HeightFactor) +
            HeightJitter(index, seed, diameter);
        return Mathf.Min(packed, bottomNormalizedSurface);
    }
    /// <summary>
    /// Uniform in 1 ± ScaleVariation; with 0.1, copies range from 0.9 to 1.1.
    /// </summary>
    internal float CopyScale(int index, uint seed) =>
        1f + (Sample(seed, index, 0x91E10DA5u) * 2f - 1f) * _tuning.ScaleVariation;

    internal Vector2 CandidateJitter(int index, int candidate, uint seed)
    {
        // Mixing the candidate number into the salt gives each retry for the same copy a fresh
        // offset in [-1, 1] × PositionVariation per axis.
        var salt = index * 193 + candidate;
        return new Vector2(
            Sample(seed, salt, 0x6C8E9CF5u) * 2f - 1f,
            Sample(seed, salt, 0xB545F491u) * 2f - 1f) * _tuning.PositionVariation;
    }

    /// <summary>
    /// A zero salt returns the seed unchanged; any other salt rehashes it, so different tuning
    /// variants lay out differently from the same pile seed.
    /// </summary>
    internal uint VariantSeed(uint seed) =>
        _tuning.VariantSalt == 0u ? seed : Mix(seed ^ _tuning.VariantSalt);

    internal static uint CreateSeed(long barrelUserId, uint barrelId, int prefabSeed)
    {
        // The cast reinterprets negative ids. Both 32-bit halves, the barrel id and the prefab
        // seed are each folded in through Mix, so changing any of them changes the seed.
        var userId = (ulong)barrelUserId;
        return Mix(Mix(Mix(Mix((uint)(userId ^ 0x9E3779B9UL)) ^
                           (uint)(userId >> 32)) ^ barrelId) ^ (uint)prefabSeed);
    }

    internal Vector3 RotationJitter(int index, uint pileSeed)
    {
        // The index is multiplied in unchecked int arithmetic and wraps, so large indices still
        // hash deterministically.
        var state = Mix(pileSeed ^ unchecked((uint)(index * unchecked((int)0x9E3779B9))));
        // Yields x in ±8°, y in ±12° and z in 0–60°, scaled per axis by RotationJitterScale,
        // before the constant and per-copy offsets are added.
        return Vector3.Scale(
            new Vector3(
                SignedUnit(Mix(state ^ 0xA511E9B3u)) * 8f,
                SignedUnit(Mix(state ^ 0x63D83595u)) * 12f,
                UnsignedUnit(Mix(state ^ 0xB8D9F1E7u)) * 60f),
            _tuning.RotationJitterScale) + _tuning.RotationOffset +
               _tuning.CopyRotationOffset(index);
    }

    internal float HeightJitter(int index, uint pileSeed, float diameter)
    {
        var state = Mix(pileSeed ^ unchecked((uint)(index * unchecked((int)0x9E3779B9))));
        // Bounded by ±diameter × HeightVariation; diameter 0.8 with variation 0.02 stays within
        // ±0.016.
        return SignedUnit(Mix(state ^ 0xD17C36A5u)) * diameter * _tuning.HeightVariation;
    }

    /// <summary>
    /// Hashes the seed with the index, then hashes again with the salt, so different salts give
    /// separate streams for the same copy.
    /// </summary>
    private static float Sample(uint pileSeed, int index, uint salt) =>
        UnsignedUnit(Mix(Mix(pileSeed ^ unchecked((uint)(index * unchecked((int)0x9E3779B9)))) ^ salt));

    /// <summary>
    /// Keeps the low 24 bits, which a float holds exactly, and divides by 2^24−1, so both 0 and 1
    /// are reachable.
    /// </summary>
    private static float UnsignedUnit(uint sample) =>
        (sample & 0x00FFFFFFu) / 16777215f;

    private static float SignedUnit(uint sample) =>
        UnsignedUnit(sample) * 2f - 1f;

    /// <summary>
    /// Alternating xor-shifts and multiplications in unsigned 32-bit arithmetic, where overflow
    /// wraps, spread every input bit across the output.
    /// </summary>
    private static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352Du;
        value ^= value >> 15;
        value *= 0x846CA68Bu;
        return value ^ (value >> 16);
    }

    internal PilePose Pose(int index, float diameter, Bounds sourceBounds,
                           IList<Vector3[]> meshVertices,
                           IList<Bounds> meshPartBounds, float scale,
                           int prefabSeed, uint pileSeed)
    {
        // Upper copies use a zero footprint, so the ring radius is the full placement radius, plus
        // the tuning's per-copy offset.
        var target = Position(index, diameter, 0f, prefabSeed, pileSeed);
        return FitPose(index, diameter, sourceBounds, meshVertices, meshPartBounds,
                       scale, prefabSeed, pileSeed, target,
                       _tuning.UpperPositionOffset(index, diameter), false);
    }

    internal PilePose EdgeUnderlayPose(int index, float diameter, Bounds sourceBounds,
                                       IList<Vector3[]> meshVertices,
                                       IList<Bounds> meshPartBounds, float scale,
                                       int prefabSeed, uint pileSeed)
    {
        var target = EdgeUnderlayPosition(index, diameter, 0f, prefabSeed, pileSeed);
        // Offsetting the index by _copies keeps underlay draws and yaw from repeating those of the
        // upper copy with the same index. The underlay flag passes an extra 0.055 × diameter to
        // Fit.
        return FitPose(_copies + index, diameter, sourceBounds, meshVertices,
                       meshPartBounds, scale, prefabSeed, pileSeed, target,
                       _tuning.EdgePositionOffset(index, diameter), true);
    }

    private PilePose FitPose(int deterministicIndex, float diameter, Bounds sourceBounds,
                             IList<Vector3[]> meshVertices,
                             IList<Bounds> meshPartBounds, float scale,
                             int prefabSeed, uint pileSeed, Vector3 target,
                             Vector3 offset, bool underlay)
    {
        // Yaw starts from the low 10 bits of prefabSeed in 1024 steps around the circle, then adds
        // 137.50777° per index. PrefabSeed 1280 gives 256 → 90°, and index 2 adds 275.0°, which
        // Euler wraps.
        var yaw = (prefabSeed & 1023) * (360f / 1024f) +
                  deterministicIndex * 137.50777f;
        var angles = RotationAngles(deterministicIndex, pileSeed, yaw);
        var rotation = Quaternion.Euler(angles.x, angles.y, angles.z);
        // Shifts the mesh so its horizontal centre sits on the origin and its lowest point at y =
        // 0 before rotating and scaling.
        var center = new Vector3(-sourceBounds.center.x, -sourceBounds.min.y,
                                 -sourceBounds.center.z);
        var posed = PileGeometry.TransformVertices(
            meshVertices, meshPartBounds, sourceBounds, center,
            Matrix4x4.Rotate(rotation), scale);

        var centerRadius = diameter * InnerEdgeRadiusFraction;
        var notchCenter = new Vector3(
            target.x + offset.x, 0f, target.z + offset.z);
        var maxSurface = diameter * _tuning.SurfaceHeight;
        var tiltAllowance = diameter * 0.135f;
        // Starts from the lower of SurfaceHeight × diameter and 0.135 × diameter plus 55% of the
        // posed height, then lifts by the target and offset heights. Diameter 1, SurfaceHeight 0.3
        // and posed height 0.2 give min(0.3, 0.245) = 0.245.
        var solveBaseY = Mathf.Min(
            maxSurface,
            tiltAllowance + PileGeometry.Measure(posed).size.y * 0.55f) +
                             target.y + offset.y;
        var fit = PileGeometry.Fit(posed, notchCenter, centerRadius, solveBaseY,
                                   underlay ? diameter * 0.055f : 0f);
        // The rotation is returned as chosen; only position and scale factor come from the fit.
        return new PilePose { Position = fit.Position, Rotation = rotation,
                              ScaleFactor = fit.ScaleFactor };
    }

    internal Vector3 RotationAngles(int deterministicIndex, uint pileSeed, float yaw)
    {
        var rotation = RotationJitter(deterministicIndex, pileSeed);
        if (_tuning.AlternatingVertical)
            rotation.x += (deterministicIndex & 1) == 0 ? 90f : -90f;
        rotation.y += yaw;
        return rotation;
    }
    internal Vector3 EdgeUnderlayPosition(int index, float diameter,
                                          float footprint, int prefabSeed,
                                          uint pileSeed)
    {
        // Underlay copies sit evenly on one circle at y = 0, half a step past the shared start
        // angle. Each is jittered by up to ±8% of the step; with 14 copies the step is about
        // 25.71° and the jitter at most about 2.06°.
        var underlayRadius = Mathf.Max(
            0f, diameter * InnerEdgeRadiusFraction - footprint * 0.5f);
        var start = (prefabSeed & 1023) * (360f / 1024f);
        var step = 360f / _edgeUnderlayCopies;
        var jitter = SignedUnit(Mix(
            unchecked((uint)(index * unchecked((int)0x9E3779B9))) ^
            pileSeed ^ 0x3C6EF372u)) * step * 0.08f;
        var angle = (start + (index + 0.5f) * step + jitter) * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(angle) * underlayRadius, 0f,
                           Mathf.Sin(angle) * underlayRadius);
    }
    internal Vector3 Position(int index, float diameter, float footprint,
                              int prefabSeed, uint pileSeed)
    {
        var start = (prefabSeed & 1023) * (360f / 1024f);
        var radius = Mathf.Max(0f, diameter * InnerEdgeRadiusFraction - footprint * 0.5f);
        (int, int, int) ring;
        // The first outer-count indices form ring 0, the next middle-count indices ring 1, and the
        // rest ring 2. With 20/14/4, index 15 is ring 1, slot 1 of 4, and index 19 is ring 2, slot
        // 1 of 2.
        if (index < _outerRingCount)
            ring = (0, index, _outerRingCount);
        else if (index < _outerRingCount + _middleRingCount)
            ring = (1, index - _outerRingCount, _middleRingCount);
        else
            ring = (2, index - _outerRingCount - _middleRingCount,
                    _copies - _outerRingCount - _middleRingCount);

        var ringIndex = ring.Item1;
        var ringOrder = ring.Item2;
        var ringCount = ring.Item3;
        var minimumRadius = ringIndex == 0 ? 0.55f :
                            ringIndex == 1 ? 0.42f : 0f;
        var maximumRadius = ringIndex == 0 ? 0.66f :
                            ringIndex == 1 ? 0.58f : 0.16f;
        var seedFraction = Sample(pileSeed, index, 0x045D9F3Bu);
        var tightRadius = radius * Mathf.Lerp(
            minimumRadius, maximumRadius, seedFraction);
        // Ring 0 is pushed into the 0.992–1.0 band of the radius, while inner rings use their own
        // range, for example 42–58% for ring 1.
        var outerEdgeRadius = ringIndex == 0
            ? radius * Mathf.Lerp(OuterEdgeBandInnerFraction, 1f, seedFraction)
            : tightRadius;
        // Ring 0 may only move inward, by up to 0.1% of the radius, while the other rings wander
        // ±1.8%. After RadialSpread the result is clamped to [0, radius].
        var boundaryAllowance = ringIndex == 0
            ? -UnsignedUnit(Mix(
                  unchecked((uint)(index * unchecked((int)0x9E3779B9))) ^
                  pileSeed ^ 0x7F4A7C15u)) *
                  radius * OuterEdgeBandJitterFraction
            : SignedUnit(Mix(
                  unchecked((uint)(index * unchecked((int)0x9E3779B9))) ^
                  pileSeed ^ 0x7F4A7C15u)) * radius * 0.018f;
        var ringRadius = Mathf.Clamp(
            (outerEdgeRadius + boundaryAllowance) * _tuning.RadialSpread,
            0f, radius);
        // Each ring is rotated by ringIndex × 180/ringCount degrees, and each slot gets up to ±11%
        // of its width; 14 outer slots of 25.71° allow about ±2.83°.
        var ringStart = ringIndex * (180f / ringCount);
        var fairShareJitter = (Sample(pileSeed, index, 0xB5297A4Du) - 0.5f) *
                              (360f / ringCount) * 0.22f;
        var angle = (start + ringStart + ringOrder * (360f / ringCount) +
                     fairShareJitter) * Mathf.Deg2Rad;
        // A near-zero radius counts as the rim, so the slope term becomes zero.
        var edge = radius > 0.0001f
            ? Mathf.Clamp01(ringRadius / radius)
            : 1f;
        var slopeFactor = 1f - edge;
        var peakY = diameter * MoundPeakFraction;
        // Height falls from the centre peak as (1 − edge)^1.35. At diameter 1 and edge 0.5, that
        // gives 0.035 × 0.392 ≈ 0.0137 before jitter.
        var slopeY = peakY * Mathf.Pow(slopeFactor, 1.35f);
        slopeY += HeightJitter(index, pileSeed, diameter);
        var yCap = peakY + diameter * 0.012f;
        // Clamping keeps jittered copies between the floor and a little above the peak; rim copies
        // whose jitter is negative end at 0.
        slopeY = Mathf.Clamp(slopeY, 0f, yCap);
        return new Vector3(Mathf.Cos(angle) * ringRadius, slopeY,
                           Mathf.Sin(angle) * ringRadius);
    }
}
