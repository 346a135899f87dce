/*
 * Shares prepared item templates and computed pile poses through leased caches with idle byte
 * budgets, and remembers the prepared-food check per name. Templates are keyed by prefab instance
 * ID. Poses are keyed by prefab, source, seed and exact diameter and scale. Clear drops every
 * cache, including the mesh vertex reader's, together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals;

internal static class VisualCache
{
    internal const long TemplateIdleBudget = 8L * 1024 * 1024;
    internal const long PoseIdleBudget = 2L * 1024 * 1024;

    internal static SharedResourceCache<ItemVisualTemplate>.Lease Acquire(GameObject prefab)
    {
        // The factory returns null when no template can be built and logs payload sizes only on
        // success.
        string key = prefab.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        return Templates.Acquire(key, delegate
        {
            if (!ItemVisualTemplate.TryCreate(prefab, out var template)) return null;
            Plugin.Log?.LogInfo($"Cached {prefab.name}: vertex/bounds payload={template.RetainedGeometryBytes} bytes, template objects={template.HierarchyObjectCount}");
            return template;
        });
    }

    internal static bool IsPreparedFood(string name)
    {
        if (PreparedFoods.TryGetValue(name, out bool cached)) return cached;
        cached = PileLayout.IsPreparedFood(name);
        // The answer is stored only once ObjectDB and ZNetScene both exist; calls before then
        // recompute it every time.
        if (ObjectDB.instance != null && ZNetScene.instance != null) PreparedFoods[name] = cached;
        return cached;
    }

    /// <summary>
    /// Floats enter the key by bit pattern, so keys match only for identical values and do not vary
    /// with number formatting.
    /// </summary>
    internal static string PoseKey(string prefab, int sourceId, uint seed, float diameter, float scale) =>
        prefab + ":" + sourceId.ToString() + ":" + seed.ToString() + ":" +
        BitConverter.SingleToInt32Bits(diameter).ToString() + ":" +
        BitConverter.SingleToInt32Bits(scale).ToString();

    internal static SharedResourceCache<PoseSnapshot>.Lease TryPositions(string key) => Positions.TryAcquire(key);

    /// <summary>
    /// The snapshot holds the passed list itself, and disposing the snapshot clears that list.
    /// </summary>
    internal static SharedResourceCache<PoseSnapshot>.Lease StorePositions(string key, List<PilePose> poses) =>
        Positions.Acquire(key, () => new PoseSnapshot(poses));

    internal static string MemorySummary =>
        $"template payload={Templates.RetainedBytes} bytes (idle={Templates.IdleBytes}), pose payload={Positions.RetainedBytes} bytes; native Unity objects and shared game assets are not included";

    internal static void Clear()
    {
        Templates.Clear();
        Positions.Clear();
        PreparedFoods.Clear();
        MeshVertexReader.Clear();
    }

    private static readonly SharedResourceCache<ItemVisualTemplate> Templates =
        new(TemplateIdleBudget, 16, value => value.RetainedGeometryBytes);
    /// <summary>
    /// Each list slot is counted as eight floats (position, rotation, scale), using Capacity so
    /// that spare slots count too.
    /// </summary>
    private static readonly SharedResourceCache<PoseSnapshot> Positions =
        new(PoseIdleBudget, 512, value => value.Poses.Capacity * (long)(3 * sizeof(float) + 4 * sizeof(float) + sizeof(float)));
    /// <summary>
    /// Names compare case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, bool> PreparedFoods = new(StringComparer.OrdinalIgnoreCase);

    internal sealed class PoseSnapshot(List<PilePose> poses) : IDisposable
    {
        internal readonly List<PilePose> Poses = poses;

        public void Dispose() => Poses.Clear();
    }
}
