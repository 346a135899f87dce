/*
 * Decides whether a stored item gets a heaped pile inside a barrel, then works out each copy's
 * scale, rotation and position from hashed seeds, so the same barrel and item always give the same
 * pile. For picks an item by name and type and builds a layout whose copy counts come from
 * PileItemTuning or from compact or full defaults. Scale sizes the mesh, then Pose places each
 * upper copy and EdgeUnderlayPose each rim copy: both pick a point on a ring, build a rotation and
 * pass the transformed vertices to PileGeometry.Fit. Every random-looking value comes from Mix
 * over the pile seed, the copy index and a fixed salt, and no field changes after construction.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals;

internal sealed class PileLayout
{
    /// <summary>
    /// Fractions of the mouth diameter: the tallest a non-calibrated copy may be scaled to, the
    /// usable ring radius, the inner edge of the outer ring's band, that ring's inward jitter (also
    /// used in Scale as a floor against dividing by zero sizes), and the central mound's peak
    /// height.
    /// </summary>
    private const float MaxHeightFraction = 0.78f;
    private const float InnerEdgeRadiusFraction = 0.495f;
    private const float OuterEdgeBandInnerFraction = 0.992f;
    private const float OuterEdgeBandJitterFraction = 0.001f;
    private const float MoundPeakFraction = 0.035f;
    /// <summary>
    /// Number of upper copies, how many of them sit on the outer and middle rings (the rest form
    /// the centre ring), and the number of rim underlay copies.
    /// </summary>
    private readonly int _copies;
    private readonly int _outerRingCount;
    private readonly int _middleRingCount;
    private readonly int _edgeUnderlayCopies;
    private readonly PileItemTuning _tuning;
    internal PileItemTuning Tuning => _tuning;
    /// <summary>
    /// Both name lists load once, when the class is first used, from resources embedded in this
    /// assembly.
    /// </summary>
    private static readonly HashSet<string> ExcludedItems = LoadItems("item-exclusions.txt");
    private static readonly HashSet<string> WoodItems = LoadItems("wood-items.txt");
    /// <summary>
    /// Reads one name per line, trimming each and skipping blank lines; lookups ignore case, so
    /// 'Wood' and 'wood' match the same entry.
    /// </summary>
    private static HashSet<string> LoadItems(string fileName)
    {
        HashSet<string> items = new(System.StringComparer.OrdinalIgnoreCase);
        using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("VanillaBarrelPlus.Resources." + fileName);
        using StreamReader reader = new(resource);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!string.IsNullOrWhiteSpace(line))
                items.Add(line.Trim());
        }
        return items;
    }
    internal int Copies => _copies;
    internal int OuterRingCount => _outerRingCount;
    internal int MiddleRingCount => _middleRingCount;
    internal int EdgeUnderlayCopies => _edgeUnderlayCopies;
    /// <summary>
    /// Tuning values win over defaults. A compact pile (berries and mushrooms) uses 16 copies, 12
    /// of them outer and 3 middle, which leaves 1 for the centre; a full pile uses 20, 14 and 4,
    /// which leaves 2. Underlay copies default to one per outer-ring slot.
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
    /// Returns null when the item gets no pile: empty names, liquids, excluded names, prepared
    /// foods other than plain meat, fish portions, oat foods and honey, and any type other than
    /// Material or Consumable.
    /// </summary>
    internal static PileLayout For(string prefabName, ItemDrop.ItemData.ItemType itemType, bool preparedFood)
    {
        if (string.IsNullOrEmpty(prefabName)
            || LiquidProfile.For(prefabName) != null
            || IsExcludedName(prefabName))
            return null;
        if (preparedFood
            && !IsPlainMeat(prefabName)
            && !IsFishPortion(prefabName)
            && !IsOatFood(prefabName)
            && !string.Equals(prefabName, "Honey", System.StringComparison.OrdinalIgnoreCase))
            return null;

        // Because && binds tighter than ||, the Ammo check applies only to Arrow names; bait and
        // bolts get a full pile whatever their type, before the type switch runs.
        if (prefabName.StartsWith("FishingBait", System.StringComparison.OrdinalIgnoreCase)
            || prefabName.StartsWith("TurretBolt", System.StringComparison.OrdinalIgnoreCase)
            || prefabName.StartsWith("Arrow", System.StringComparison.OrdinalIgnoreCase)
                && itemType == ItemDrop.ItemData.ItemType.Ammo)
            return new PileLayout(prefabName, false);

        // Only berries and mushrooms get the compact counts.
        return itemType switch
        {
            ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Consumable => new PileLayout(
                prefabName, IsBerryOrMushroom(prefabName)),
            _ => null
        };
    }
    /// <summary>
    /// Scans the game's creatable food list one entry at a time, ignoring case. It returns false
    /// until both ObjectDB and ZNetScene exist, so early calls treat every item as unprepared.
    /// </summary>
    internal static bool IsPreparedFood(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)
            || ObjectDB.instance == null
            || ZNetScene.instance == null)
            return false;
        List<ItemDrop> foods = ObjectDB.instance.GetAllCreatableFood();
        if (foods == null)
            return false;

        foreach (ItemDrop food in foods)
        {
            if (food == null || food.gameObject == null)
                continue;
            if (string.Equals(
                food.gameObject.name,
                prefabName,
                System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
    internal static bool IsOatFood(string prefabName)
    {
        return string.Equals(prefabName, "Oat", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(
                prefabName,
                "OatmealLingonberryJam",
                System.StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Matches names ending in berry or berries, such as 'Raspberry' and 'Blueberries', plus a
    /// fixed set of mushroom names compared after lower-casing.
    /// </summary>
    private static bool IsBerryOrMushroom(string prefabName)
    {
        string name = prefabName.ToLowerInvariant();
        if (name.EndsWith("berry") || name.EndsWith("berries"))
            return true;
        return name is "mushroom" or "mushroomyellow" or "mushroomblue"
            or "mushroomjotunpuffs" or "mushroommagecap" or "mushroombzerker"
            or "mushroomsmokepuff";
    }

    /// <summary>
    /// The allowances run first so they beat the broad substring rules below: 'FishRaw' would match
    /// the fish prefix, and a wood item may contain 'wood' or 'log', yet both return false here.
    /// Any other name is excluded if it is in the resource list or matches one of the patterns.
    /// </summary>
    private static bool IsExcludedName(string prefabName)
    {
        string name = prefabName.ToLowerInvariant();
        if (name.StartsWith("fishingbait") || name.StartsWith("turretbolt")
            || name.StartsWith("arrow")
            || IsWoodResource(prefabName) || IsFishPortion(prefabName))
            return false;
        return ExcludedItems.Contains(prefabName)
            || name.StartsWith("staminaupgrade_")
            || name.StartsWith("healthupgrade_")
            || name.Contains("wood") || name.Contains("log")
            || name.Contains("bark") || name.Contains("branch")
            || name.Contains("trophy") || name.Contains("flour")
            || name.Contains("idol") || name.Contains("totem")
            || name.Contains("feast")
            || (name.StartsWith("fish") && !name.StartsWith("fishingbait"))
            || name.StartsWith("mead") || name.StartsWith("barleywine")
            || name == "sap" || IsIngot(name) || IsTechnicalPart(name);
    }

    /// <summary>
    /// Names arrive already lower-cased; a match here makes IsExcludedName true, so the item gets
    /// no pile.
    /// </summary>
    private static bool IsTechnicalPart(string name)
    {
        return name.EndsWith("uncooked") || name.StartsWith("mold")
            || name.StartsWith("upgrader") || name.StartsWith("axehead")
            || name.Contains("bladefragment") || name.Contains("hiltfragment")
            || name.Contains("tipfragment") || name.Contains("handle")
            || name == "shieldcore" || name == "orbfrostfire"
            || name == "orbthunderblood" || name == "chain" || name == "eitr"
            || name == "faderdrop" || name.Contains("ribcage")
            || name.StartsWith("fireworks") || name == "hook"
            || name == "ironpit" || name.StartsWith("pot_shard");
    }

    /// <summary>
    /// Lower-cases once and matches exact names only; these names let For still pile raw and cooked
    /// meats that count as prepared food.
    /// </summary>
    internal static bool IsPlainMeat(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
            return false;
        switch (prefabName.ToLowerInvariant())
        {
            case "rawmeat": case "loxmeat": case "bugmeat":
            case "cookedmeat": case "rottenmeat":
            case "boarjerky": case "bjornmeat": case "wolfjerky":
            case "moosemeat": case "deermeat": case "wolfmeat":
            case "haremeat": case "necktail": case "cookeddeermeat":
            case "cookedwolfmeat": case "cookedharemeat":
            case "cookedloxmeat": case "cookedbugmeat":
            case "chickenmeat": case "asksvinmeat": case "volturemeat":
            case "serpentmeat": case "cookedchickenmeat":
            case "cookedasksvinmeat": case "cookedvolturemeat":
            case "serpentmeatcooked": case "cookedbjornmeat":
            case "cookedmoosemeat": case "necktailgrilled":
            case "bonemawserpentmeat": case "cookedbonemawserpentmeat":
                return true;
            default:
                return false;
        }
    }

    internal static bool IsFishPortion(string prefabName)
    {
        return string.Equals(prefabName, "FishRaw", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefabName, "FishAnglerRaw", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(prefabName, "FishCooked", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false on null; membership comes only from the wood-items resource, compared ignoring
    /// case.
    /// </summary>
    internal static bool IsWoodResource(string prefabName)
    {
        return prefabName != null && WoodItems.Contains(prefabName);
    }

    /// <summary>
    /// Matches exact lower-case metal names only, so 'copperore' is not treated as an ingot here.
    /// </summary>
    private static bool IsIngot(string name)
    {
        return name is "copper" or "silver" or "bronze" or "tin" or "iron"
            or "gold" or "blackmetal" or "flametal" or "flametalnew";
    }

    /// <summary>
    /// PreservePreferredScale returns the tuned scale unchanged. Calibrated items start from
    /// PreferredScale, or from a fit to the mouth times RelativeScale, and then cap both footprint
    /// and height as BaseRotation stands the item. Otherwise the result is the smallest of the
    /// footprint fit, the height fit and the tuning caps. For example, a 1.0 mouth, size (0.4, 0.2,
    /// 0.3), MaximumFootprint 0.5 and caps of 1 give min(1.25, 3.9, 1) = 1.
    /// </summary>
    internal float Scale(Bounds sourceBounds, float mouthDiameter)
    {
        if (_tuning.PreservePreferredScale)
            return _tuning.PreferredScale;

        if (_tuning.Calibrated)
        {
            Bounds upright = MeshBounds.Transform(
                sourceBounds, Matrix4x4.Rotate(BaseRotation(sourceBounds)));
            float footprint = Mathf.Max(upright.size.x, upright.size.z);
            float scale = _tuning.PreferredScale;
            // The relative fit uses the unrotated bounds: at most 46% of the mouth across and 78%
            // of it in height, never above 1, then multiplied by RelativeScale.
            if (_tuning.RelativeScale > 0f)
                scale = Mathf.Min(
                    1f,
                    Mathf.Min(
                        mouthDiameter * 0.46f
                        / Mathf.Max(sourceBounds.size.x, sourceBounds.size.z),
                        mouthDiameter * MaxHeightFraction
                        / sourceBounds.size.y)) * _tuning.RelativeScale;
            // Footprint and height caps are measured after the base rotation; the 0.001 floor
            // keeps a flat or empty bound from dividing by zero.
            return Mathf.Min(scale, Mathf.Min(
                mouthDiameter * _tuning.MaximumFootprint
                / Mathf.Max(OuterEdgeBandJitterFraction, footprint),
                mouthDiameter * _tuning.MaximumHeight
                / Mathf.Max(OuterEdgeBandJitterFraction, upright.size.y)));
        }

        Vector3 size = sourceBounds.size;
        float longestFootprint = Mathf.Max(
            OuterEdgeBandJitterFraction, Mathf.Max(size.x, size.z));
        float tallestObject = Mathf.Max(OuterEdgeBandJitterFraction, size.y);
        return Mathf.Min(
            Mathf.Min(mouthDiameter * _tuning.MaximumFootprint / longestFootprint,
                      mouthDiameter * MaxHeightFraction / tallestObject),
            Mathf.Min(_tuning.MaximumScale, _tuning.ScaleMultiplier));
    }

    /// <summary>
    /// LayFlat tips an item whose height is its longest side onto its side. Non-upright items get
    /// only the tuned offset. Upright items turn their longest axis to point up: x wins only when
    /// it is strictly longest, and a tie between z and y keeps y up.
    /// </summary>
    internal Quaternion BaseRotation(Bounds bounds)
    {
        if (_tuning.LayFlat && bounds.size.y > bounds.size.x && bounds.size.y > bounds.size.z)
            return Quaternion.FromToRotation(Vector3.up, Vector3.forward);
        if (!_tuning.Upright)
            return _tuning.RotationOffset == Vector3.zero
                ? Quaternion.identity : Quaternion.Euler(_tuning.RotationOffset);

        Vector3 axis = bounds.size.x > bounds.size.z && bounds.size.x > bounds.size.y
            ? Vector3.right
            : bounds.size.z > bounds.size.y ? Vector3.forward : Vector3.up;
        // Uses fixed quarter turns: the x axis is brought up by a turn about z, and the z axis by
        // a turn about x.
        if (_tuning.ZTiltOnly)
        {
            if (axis == Vector3.right)
                return new Quaternion(0f, 0f, 0.70710677f, 0.70710677f);
            return axis == Vector3.forward
                ? new Quaternion(-0.70710677f, 0f, 0f, 0.70710677f)
                : Quaternion.identity;
        }

        return Quaternion.FromToRotation(axis, Vector3.up);
    }

    /// <summary>
    /// Quaternions apply right to left: the base rotation first, then an optional half turn, then
    /// yaw, then tilt.
    /// </summary>
    internal Quaternion PackedRotation(int index, uint seed, Bounds bounds)
    {
        Vector3 angles = PackedAngles(index, seed);
        if (_tuning.ZTiltOnly)
        {
            // Dividing degrees by 360 instead of 180 gives the half-angle that the hand-built
            // quaternions need, so they rotate angles.x degrees about z and angles.y degrees about
            // y.
            double zAngle = angles.x * System.Math.PI / 360.0;
            double yAngle = angles.y * System.Math.PI / 360.0;
            Quaternion zTilt = new(
                0f, 0f, (float)System.Math.Sin(zAngle), (float)System.Math.Cos(zAngle));
            Quaternion yaw = new(
                0f, (float)System.Math.Sin(yAngle), 0f, (float)System.Math.Cos(yAngle));
            // When AlternatingVertical is set, odd indices are turned upside down by a half turn
            // about x.
            Quaternion orientation = _tuning.AlternatingVertical && (index & 1) != 0
                ? new Quaternion(1f, 0f, 0f, 0f) : Quaternion.identity;
            return zTilt * yaw * orientation * BaseRotation(bounds);
        }

        // The tilt axis lies in the horizontal plane at the random heading angles.z, so copies
        // lean in different directions by angles.x degrees.
        float horizontalAngle = angles.z * Mathf.Deg2Rad;
        Vector3 tilt = new(
            Mathf.Cos(horizontalAngle), 0f, Mathf.Sin(horizontalAngle));
        Quaternion tiltAndYaw = Quaternion.AngleAxis(angles.x, tilt)
            * Quaternion.AngleAxis(angles.y, Vector3.up);
        Quaternion flip = _tuning.AlternatingVertical && (index & 1) != 0
            ? Quaternion.Euler(180f, 0f, 0f) : Quaternion.identity;
        return tiltAndYaw * flip * BaseRotation(bounds);
    }

    /// <summary>
    /// x is the tilt in degrees, y the yaw over a full turn and z the heading of the lean. A
    /// TiltBias above 1 pushes most tilts toward zero; for example, a draw of 0.5 with bias 2 and
    /// PackedTilt 20 gives a 5 degree tilt. Under ZTiltOnly the same draw is mapped to -1..1 so
    /// copies lean either way, and z is fixed at 90.
    /// </summary>
    internal Vector3 PackedAngles(int index, uint seed)
    {
        float sign = Sample(seed, index, 2769414579u) * 2f - 1f;
        return new Vector3(
            _tuning.ZTiltOnly
                ? Mathf.Sign(sign) * Mathf.Pow(Mathf.Abs(sign), _tuning.TiltBias) * _tuning.PackedTilt
                : Mathf.Pow(Sample(seed, index, 2769414579u), _tuning.TiltBias) * _tuning.PackedTilt,
            Sample(seed, index, 1675113877u) * 360f,
            _tuning.ZTiltOnly ? 90f : Sample(seed, index, 3101290983u) * 360f);
    }

    /// <summary>
    /// Builds a dome over the barrel: the mound term is full at the centre and falls to zero at the
    /// rim as 1 - r². For example, diameter 1, SurfaceHeight 0.2, no lift, MoundHeight 0.1,
    /// HeightFactor 1 and r 0.5 give 0.2 + 0.075 = 0.275, plus jitter.
    /// </summary>
    internal float PackedSurface(float diameter, int index, uint seed, float radialFraction)
    {
        float radius = Mathf.Clamp01(radialFraction);
        return diameter * (_tuning.SurfaceHeight + _tuning.SurfaceLift
            + _tuning.MoundHeight * (1f - radius * radius)) * _tuning.HeightFactor
            + HeightJitter(index, seed, diameter);
    }

    /// <summary>
    /// With AnchorToBottom, the packed surface is also capped by a height measured from the mesh
    /// bottom, and the lower of the two wins.
    /// </summary>
    internal float MeshSurface(float diameter, int index, uint seed, float radialFraction, float meshHeight)
    {
        float target = PackedSurface(diameter, index, seed, radialFraction);
        if (!_tuning.AnchorToBottom)
            return target;
        float radius = Mathf.Clamp01(radialFraction);
        float bottomSurface = meshHeight + diameter * (
            _tuning.BottomHeight + _tuning.MoundHeight * (1f - radius * radius)
            * _tuning.HeightFactor) + HeightJitter(index, seed, diameter);
        return Mathf.Min(target, bottomSurface);
    }

    /// <summary>
    /// Underlay copies are indexed after the upper ones. With SeparateUnderlay they map back, so
    /// underlay index 23 in a 20-copy pile samples like upper copy 3.
    /// </summary>
    internal int SurfaceSampleIndex(int index)
    {
        return _tuning.SeparateUnderlay && index >= _copies
            ? index - _copies : index;
    }

    /// <summary>
    /// Takes a fraction of the given height, but never more than a fixed fraction of the diameter.
    /// </summary>
    internal float UnderlayDrop(float height, float diameter)
    {
        return Mathf.Min(
            height * _tuning.UnderlayDropFraction,
            diameter * _tuning.UnderlayMaxDropFraction);
    }

    /// <summary>
    /// Uniform over 1 ± ScaleVariation, for example 0.9 to 1.1 when the variation is 0.1.
    /// </summary>
    internal float CopyScale(int index, uint seed)
    {
        return 1f + (Sample(seed, index, 2447445413u) * 2f - 1f) * _tuning.ScaleVariation;
    }

    /// <summary>
    /// Each candidate of a copy gets its own salt (index × 193 + candidate), so retries land
    /// somewhere else; each axis spans ±PositionVariation.
    /// </summary>
    internal Vector2 CandidateJitter(int index, int candidate, uint seed)
    {
        int salt = index * 193 + candidate;
        return new Vector2(
            Sample(seed, salt, 1821285621u) * 2f - 1f,
            Sample(seed, salt, 3041260689u) * 2f - 1f) * _tuning.PositionVariation;
    }

    /// <summary>
    /// A zero salt leaves the seed unchanged, so items without a variant salt share their pile's
    /// random stream.
    /// </summary>
    internal uint VariantSeed(uint seed)
    {
        return _tuning.VariantSalt == 0u ? seed : Mix(seed ^ _tuning.VariantSalt);
    }

    /// <summary>
    /// Folds in the 64-bit user id as two halves, then the barrel id, then the prefab seed, mixing
    /// after each step, so the same barrel and item always give the same seed.
    /// </summary>
    internal static uint CreateSeed(long barrelUserId, uint barrelId, int prefabSeed)
    {
        ulong user = (ulong)barrelUserId;
        return Mix(Mix(Mix(Mix((uint)user ^ 2654435769u) ^ (uint)(user >> 32))
            ^ barrelId) ^ (uint)prefabSeed);
    }

    /// <summary>
    /// Works in degrees: pitch up to ±8, yaw up to ±12 and roll from 0 to 60. Each axis is scaled
    /// by RotationJitterScale, and then the tuned global and per-copy offsets are added.
    /// </summary>
    internal Vector3 RotationJitter(int index, uint pileSeed)
    {
        uint item = Mix(pileSeed ^ (uint)(index * unchecked((int)0x9E3779B9)));
        return Vector3.Scale(new Vector3(
            SignedUnit(Mix(item ^ 2769414579u)) * 8f,
            SignedUnit(Mix(item ^ 1675113877u)) * 12f,
            UnsignedUnit(Mix(item ^ 3101290983u)) * 60f), _tuning.RotationJitterScale)
            + _tuning.RotationOffset + _tuning.CopyRotationOffset(index);
    }

    /// <summary>
    /// Uses the same per-index hash as Sample with its own salt; the result spans ±diameter ×
    /// HeightVariation.
    /// </summary>
    internal float HeightJitter(int index, uint pileSeed, float diameter)
    {
        return SignedUnit(Mix(Mix(pileSeed ^ (uint)(index * unchecked((int)0x9E3779B9))) ^ 3514578597u))
            * diameter * _tuning.HeightVariation;
    }

    /// <summary>
    /// Hashes the index into the pile seed and then mixes in a salt, so each salt gives a separate,
    /// repeatable value for the same copy.
    /// </summary>
    private static float Sample(uint pileSeed, int index, uint salt)
    {
        uint item = Mix(pileSeed ^ (uint)(index * unchecked((int)0x9E3779B9)));
        return UnsignedUnit(Mix(item ^ salt));
    }

    /// <summary>
    /// Keeps the low 24 bits, which a float holds exactly, and maps them onto 0..1 inclusive;
    /// 0x00FFFFFF gives exactly 1.
    /// </summary>
    private static float UnsignedUnit(uint sample)
    {
        return (sample & 0x00FFFFFF) / 16777215f;
    }

    private static float SignedUnit(uint sample)
    {
        return UnsignedUnit(sample) * 2f - 1f;
    }

    /// <summary>
    /// Alternating shifts and odd multiplies spread every input bit across the output; it is a pure
    /// function, so equal inputs give equal outputs.
    /// </summary>
    private static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352D;
        value ^= value >> 15;
        value *= 0x846CA68B;
        return value ^ (value >> 16);
    }

    /// <summary>
    /// Places an upper copy at its ring position, computed with zero footprint, plus the tuned
    /// per-copy offset.
    /// </summary>
    internal PilePose Pose(
        int index, float diameter, Bounds sourceBounds, IList<Vector3[]> meshVertices,
        IList<Bounds> meshPartBounds, float scale, int prefabSeed, uint pileSeed)
    {
        Vector3 target = Position(index, diameter, 0f, prefabSeed, pileSeed);
        Vector3 offset = _tuning.UpperPositionOffset(index, diameter);
        return FitPose(index, diameter, sourceBounds, meshVertices,
            meshPartBounds, scale, prefabSeed, pileSeed, target, offset, false);
    }

    /// <summary>
    /// Underlay copies use index _copies + index for rotation and hashing, so they never repeat an
    /// upper copy's values; the rim slot itself still uses the plain index.
    /// </summary>
    internal PilePose EdgeUnderlayPose(
        int index, float diameter, Bounds sourceBounds, IList<Vector3[]> meshVertices,
        IList<Bounds> meshPartBounds, float scale, int prefabSeed, uint pileSeed)
    {
        Vector3 target = EdgeUnderlayPosition(index, diameter, 0f, prefabSeed, pileSeed);
        Vector3 offset = _tuning.EdgePositionOffset(index, diameter);
        return FitPose(
            _copies + index,
            diameter, sourceBounds, meshVertices, meshPartBounds,
            scale, prefabSeed, pileSeed, target, offset, true);
    }

    private PilePose FitPose(
        int deterministicIndex, float diameter, Bounds sourceBounds, IList<Vector3[]> meshVertices,
        IList<Bounds> meshPartBounds, float scale,
        int prefabSeed, uint pileSeed, Vector3 target, Vector3 offset, bool underlay)
    {
        // The starting heading comes from the low 10 bits of prefabSeed spread over 0..360 (1023 ×
        // 0.3515625 ≈ 359.65), and each index turns a further fixed step.
        float yaw = (prefabSeed & 1023) * 0.3515625f
            + deterministicIndex * 137.50777f;
        Vector3 angles = RotationAngles(deterministicIndex, pileSeed, yaw);
        // With UsePackedRotation, the rotation comes from PackedRotation instead of these Euler
        // angles.
        Quaternion rotation = _tuning.UsePackedRotation
            ? PackedRotation(deterministicIndex, pileSeed, sourceBounds) : Quaternion.Euler(angles.x, angles.y, angles.z);
        // Moves the mesh so its bottom centre sits at the origin before it is rotated and scaled.
        Vector3 bottomCenter = new(
            -sourceBounds.center.x, -sourceBounds.min.y, -sourceBounds.center.z);
        Vector3[] transformed = PileGeometry.TransformVertices(
            meshVertices, meshPartBounds, sourceBounds, bottomCenter,
            Matrix4x4.Rotate(rotation), scale);
        float footprint = diameter * InnerEdgeRadiusFraction;
        Vector3 targetCenter = new(target.x + offset.x, 0f, target.z + offset.z);
        // Height is the lower of the tuned packed surface and 0.135 × diameter plus 55% of the
        // transformed mesh height, then raised by the ring's mound height and the tuned offset.
        float packedSurface = diameter * _tuning.SurfaceHeight;
        float meshBottomSurface = diameter * 0.135f;
        float centerY = Mathf.Min(packedSurface,
                meshBottomSurface + PileGeometry.Measure(transformed).size.y * 0.55f)
            + target.y + offset.y;
        // Ring positions are computed flat, and height is passed in separately as centerY; only
        // underlay copies pass a nonzero last value, 5.5% of the diameter.
        PileFit fit = PileGeometry.Fit(
            transformed, targetCenter, footprint,
            centerY, underlay ? diameter * 0.055f : 0f);
        return new PilePose {
            Position = fit.Position,
            Rotation = rotation, ScaleFactor = fit.ScaleFactor
        };
    }

    /// <summary>
    /// With AlternatingVertical, even copies pitch +90 and odd copies -90 on top of the jitter; the
    /// caller's yaw is added to y.
    /// </summary>
    internal Vector3 RotationAngles(int deterministicIndex, uint pileSeed, float yaw)
    {
        Vector3 jitter = RotationJitter(deterministicIndex, pileSeed);
        if (_tuning.AlternatingVertical)
            jitter.x += ((deterministicIndex & 1) == 0 ? 90f : -90f);
        jitter.y += yaw;
        return jitter;
    }

    /// <summary>
    /// Spaces slots evenly on the rim at 49.5% of the diameter less half the footprint, offset by
    /// half a slot and jittered by up to 8% of a slot. For example, 14 copies give 25.71° slots, so
    /// copy 0 sits near start + 12.86°.
    /// </summary>
    internal Vector3 EdgeUnderlayPosition(
        int index, float diameter, float footprint, int prefabSeed, uint pileSeed)
    {
        float radius = System.Math.Max(
            0f, diameter * InnerEdgeRadiusFraction - footprint * 0.5f);
        float start = (prefabSeed & 1023) * 0.3515625f;
        float step = 360f / _edgeUnderlayCopies;
        float slotJitter = SignedUnit(Mix((uint)(index * unchecked((int)0x9E3779B9))
            ^ pileSeed ^ 1013904242u)) * step * 0.08f;
        float angle = (start + (index + 0.5f) * step + slotJitter) * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
    }

    /// <summary>
    /// Copies fill the rings in index order: outer first, then middle, and the centre ring takes
    /// the rest. For example, with 20 copies, 14 outer and 4 middle, index 15 is middle slot 1 of
    /// 4, and indices 18 and 19 form the centre.
    /// </summary>
    internal Vector3 Position(
        int index, float diameter, float footprint, int prefabSeed, uint pileSeed)
    {
        float start = (prefabSeed & 1023) * 0.3515625f;
        float maximumRadius = System.Math.Max(
            0f, diameter * InnerEdgeRadiusFraction - footprint * 0.5f);
        int ring;
        int ringIndex;
        int countInRing;
        if (index < _outerRingCount)
        {
            ring = 0;
            ringIndex = index;
            countInRing = _outerRingCount;
        }
        else if (index < _outerRingCount + _middleRingCount)
        {
            ring = 1;
            ringIndex = index - _outerRingCount;
            countInRing = _middleRingCount;
        }
        else
        {
            ring = 2;
            ringIndex = index - _outerRingCount - _middleRingCount;
            countInRing = _copies - _outerRingCount - _middleRingCount;
        }

        // Radius bands as fractions of the maximum radius: 42–58% for the middle ring and 0–16%
        // for the centre ring.
        float minimumFraction = ring switch
        {
            1 => 0.42f,
            0 => 0.55f,
            _ => 0f
        };
        float maximumFraction = ring switch
        {
            1 => 0.58f,
            0 => 0.66f,
            _ => 0.16f
        };
        float radial = Sample(pileSeed, index, 73244475u);
        float fraction = Mathf.Lerp(minimumFraction, maximumFraction, radial);

        // The outer ring hugs the rim between 99.2% and 100% of the maximum radius, using the same
        // draw, and then moves inward by up to 0.1%; the inner rings jitter by ±1.8% either way.
        float bandRadius = ring == 0
            ? maximumRadius * Mathf.Lerp(OuterEdgeBandInnerFraction, 1f, radial)
            : maximumRadius * fraction;
        float bandJitter = ring == 0
            ? -UnsignedUnit(Mix((uint)(index * unchecked((int)0x9E3779B9))
                ^ pileSeed ^ 2135587861u)) * maximumRadius * OuterEdgeBandJitterFraction
            : SignedUnit(Mix((uint)(index * unchecked((int)0x9E3779B9))
                ^ pileSeed ^ 2135587861u)) * maximumRadius * 0.018f;
        // RadialSpread scales the result, and the clamp keeps every copy inside the usable radius.
        float radius = Mathf.Clamp(
            (bandRadius + bandJitter) * _tuning.RadialSpread,
            0f, maximumRadius);
        // Each ring is turned by ring × half a slot, so middle copies fall between outer ones; for
        // example, a 4-copy middle ring shifts 45°. The angle jitter spans ±11% of a slot.
        float ringStart = ring * (180f / countInRing);
        float angleJitter = (Sample(pileSeed, index, 3039394381u) - 0.5f)
            * (360f / countInRing) * 0.22f;
        float angle = (start + ringStart + ringIndex * (360f / countInRing)
            + angleJitter) * Mathf.Deg2Rad;
        // How far the copy sits toward the rim, as a fraction; a zero usable radius counts as
        // being at the rim.
        float radialWeight = maximumRadius > 0.0001f
            ? Mathf.Clamp01(radius / maximumRadius) : 1f;
        float edgeDepth = 1f - radialWeight;

        // Copies nearer the centre sit higher: with diameter 1 and a radius of half the maximum,
        // edgeDepth is 0.5, giving 0.035 × 0.5^1.35 ≈ 0.0137 before jitter. The clamp keeps the
        // height between 0 and the peak plus 1.2% of the diameter.
        float moundHeight = diameter * MoundPeakFraction;
        float localMound = moundHeight * Mathf.Pow(edgeDepth, 1.35f);
        localMound += HeightJitter(index, pileSeed, diameter);
        localMound = Mathf.Clamp(localMound, 0f, moundHeight + diameter * 0.012f);

        return new Vector3(Mathf.Cos(angle) * radius, localMound,
            Mathf.Sin(angle) * radius);
    }
}
