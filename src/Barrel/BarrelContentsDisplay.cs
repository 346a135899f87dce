/*
 * Shows a barrel's main item in its open top. TryAttach puts one component on each exact vanilla
 * barrel, and Update polls every 0.75 seconds of unscaled time to run Refresh. Refresh picks an
 * item from the inventory, then keeps the current visual, clears it, or calls BuildContents.
 * BuildContents makes either a liquid surface or a pile of copies from a leased template and
 * cached poses. ClearPile undoes a build and restores the lid, and Shutdown runs it once and
 * releases the shared display state; a failed item is not rebuilt for five seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VanillaBarrelPlus.Visuals;

namespace VanillaBarrelPlus.Barrel;

/// <summary>
/// One lightweight runtime display component owns the vanilla barrel and its eligible visual copies.
/// </summary>
internal sealed class BarrelContentsDisplay : MonoBehaviour
{
    /// <summary>
    /// Seconds of unscaled time between polls. RequestRefresh zeroes _nextRefresh so the next
    /// Update polls at once.
    /// </summary>
    private const float StateCheckInterval = 0.75f;
    private Container _container;
    private BarrelDisplayState _state;
    private BarrelLidVisual _lid;
    /// <summary>
    /// Held while a pile is shown so the shared template lives as long as its copies; released in
    /// ClearPile.
    /// </summary>
    private SharedResourceCache<ItemVisualTemplate>.Lease _templateLease;
    private GameObject _pile;
    private LiquidContentsVisual _liquid;
    /// <summary>
    /// Prefab name now shown, or null. Refresh compares it to skip rebuilding an unchanged display.
    /// </summary>
    private string _renderedPrefab;
    /// <summary>
    /// Last key that threw during Refresh. Together with _retryAfter it blocks rebuilding that same
    /// item until five seconds have passed.
    /// </summary>
    private string _failedPrefab;
    private float _retryAfter;
    private float _nextRefresh;
    /// <summary>
    /// Set once by Shutdown; polls and state writes check it, so a shut-down component does nothing
    /// more.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Adds at most one display per container, and only while the plugin is on and the container
    /// passes the exact barrel check.
    /// </summary>
    internal static void TryAttach(Container container)
    {
        if (!Plugin.IsEnabled || !BarrelIdentity.IsVanillaBarrel(container)) return;
        if (container.GetComponent<BarrelContentsDisplay>() == null)
            container.gameObject.AddComponent<BarrelContentsDisplay>();
    }

    /// <summary>
    /// Includes inactive objects, so barrels already in the scene get a display whether they are
    /// active or not.
    /// </summary>
    internal static void AttachToExistingBarrels()
    {
        foreach (Container container in FindObjectsByType<Container>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            TryAttach(container);
    }

    internal static void RemoveAllDisplays()
    {
        foreach (BarrelContentsDisplay display in FindObjectsByType<BarrelContentsDisplay>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Shutdown runs before Destroy so the lid, pile, leases and RPC registration are
            // released now; the _disposed guard turns the later OnDestroy call into a no-op.
            display.Shutdown();
            Destroy(display);
        }
    }

    internal static void RequestAllRefreshes()
    {
        foreach (BarrelContentsDisplay display in FindObjectsByType<BarrelContentsDisplay>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            display.RequestRefresh();
    }

    /// <summary>
    /// False after Shutdown or when Awake found no Container; otherwise it is the shared setting,
    /// which reads true whenever the plugin forces display.
    /// </summary>
    internal bool IsDisplayEnabled => !_disposed && _state != null && _state.Read();

    private void Awake()
    {
        _container = GetComponent<Container>();
        if (_container != null) _state = new BarrelDisplayState(_container);
    }

    /// <summary>
    /// Enabling forces an immediate poll. Disabling only removes the visual and keeps the state, so
    /// it can be rebuilt later. Destruction releases everything.
    /// </summary>
    private void OnEnable() => RequestRefresh();
    private void OnDisable() => ClearPile();
    private void OnDestroy() => Shutdown();

    private void Update()
    {
        if (_disposed || Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + StateCheckInterval;
        Refresh();
    }

    internal void RequestRefresh() => _nextRefresh = 0f;

    /// <summary>
    /// Writes the setting and refreshes at once instead of waiting for a poll. On a non-owner the
    /// write is an RPC, so this Refresh may still read the old value; the zeroed timer makes the
    /// next Update poll again.
    /// </summary>
    internal void RequestDisplayState(bool value)
    {
        if (_disposed || _state == null) return;
        _state.Write(value);
        RequestRefresh();
        Refresh();
    }

    private void Refresh()
    {
        // Declared outside the try so the catch can record which prefab failed.
        string key = null;
        try
        {
            // Batch mode, the plugin being off, or the barrel's setting being false all leave the
            // barrel showing nothing.
            if (!Plugin.IsEnabled || _disposed || _container == null || !IsDisplayEnabled || Application.isBatchMode)
            {
                ClearPile();
                return;
            }
            // A plugin setting chooses between two rules. Both skip empty stacks and return null
            // for a missing inventory or an empty barrel.
            ItemDrop.ItemData item = Plugin.UseFirstSlotItem ? FirstOccupiedSlot(_container.GetInventory()) : MostAbundantItem(_container.GetInventory());
            key = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(key)) { ClearPile(); return; }
            LiquidProfile liquid = LiquidProfile.For(key);
            // Nothing to do when the same prefab is already shown in the same form, liquid or
            // pile.
            if (key == _renderedPrefab && ((liquid != null) == (_liquid != null))) return;
            ClearPile();
            // ClearPile runs before this check, so a failed item shows nothing until _retryAfter.
            // The block covers only that key, so switching to another item retries at once.
            if (key == _failedPrefab && Time.unscaledTime < _retryAfter) return;
            // Liquids need no pile layout. A null layout means the item has no pile form, so the
            // barrel stays empty and this is worked out again on every poll.
            PileLayout layout = liquid == null ? PileLayout.For(key, item.m_shared.m_itemType, VisualCache.IsPreparedFood(key)) : null;
            if (liquid == null && layout == null) return;
            BuildContents(key, layout, liquid);
        }
        catch (Exception e)
        {
            // A throw here or in BuildContents leaves nothing shown and records the key. If the
            // throw came before an item was chosen, the key is null and the next poll is not
            // blocked.
            ClearPile();
            _failedPrefab = key;
            _retryAfter = Time.unscaledTime + 5f;
            VisualDiagnostics.WarnOnce("refresh:" + e.GetType().Name + ":" + e.Message, "Barrel contents update skipped: " + e.Message);
        }
    }

    /// <summary>
    /// Builds into locals and moves them into fields only after every step has succeeded. The
    /// finally block disposes whatever a local still holds, so a throw midway leaves no half-built
    /// pile, lease or liquid visual, and the fields keep the cleared state Refresh gave them.
    /// </summary>
    private void BuildContents(string name, PileLayout layout, LiquidProfile liquid)
    {
        SharedResourceCache<ItemVisualTemplate>.Lease leaseCandidate = null;
        SharedResourceCache<VisualCache.PoseSnapshot>.Lease poseLease = null;
        GameObject built = null;
        LiquidContentsVisual liquidBuilt = null;
        int builtCopies = 0;
        try
        {
            // The item database is tried first, then the scene's prefab list.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) throw new InvalidOperationException("Prefab is not available");
            // Created once per component and reused; Hide and Restore act on this instance.
            if (_lid == null) _lid = new BarrelLidVisual(_container);
            if (!_lid.HasSurface) throw new InvalidOperationException("Barrel surface is not available");
            ZDOID id = BarrelIdentity.GetNetworkView(_container).GetZDO().m_uid;
            // The seed combines the barrel's ZDO id with the hash of the prefab name, so the
            // arrangement depends on both the barrel and the item.
            uint seed = PileLayout.CreateSeed(id.UserID, id.ID, name.GetStableHashCode());
            if (liquid != null)
            {
                if (!LiquidContentsVisual.TryCreate(transform, _lid, liquid, prefab, seed, out liquidBuilt))
                    throw new InvalidOperationException("No liquid visual could be created");
                // Counts as a single copy, used only in the log line.
                builtCopies = 1;
            }
            else
            {
                leaseCandidate = VisualCache.Acquire(prefab);
                if (leaseCandidate == null) throw new InvalidOperationException("No supported item meshes");
                ItemVisualTemplate template = leaseCandidate.Value;
                Bounds bounds = template.Bounds;
                float scale = layout.Scale(bounds, _lid.MouthDiameter);
                seed = layout.VariantSeed(seed);
                // Poses are cached by name, prefab instance id, seed, mouth diameter and scale, so
                // barrels that match on all of these share one computed arrangement.
                string poseKey = VisualCache.PoseKey(name, prefab.GetInstanceID(), seed, _lid.MouthDiameter, scale);
                poseLease = VisualCache.TryPositions(poseKey);
                if (poseLease == null)
                {
                    List<PilePose> poses;
                    // Calibrated layouts are packed by PilePacking. Others add Copies poses, then
                    // EdgeUnderlayCopies extra poses, through the per-index pose methods.
                    if (layout.Tuning.Calibrated)
                    {
                        poses = PilePacking.Create(layout, _lid.MouthDiameter, template, scale, seed);
                    }
                    else
                    {
                        poses = new List<PilePose>();
                        for (int index = 0; index < layout.Copies; index++)
                            poses.Add(layout.Pose(index, _lid.MouthDiameter, bounds, template.MeshVertices, template.MeshPartBounds, scale, name.GetStableHashCode(), seed));
                        for (int index = 0; index < layout.EdgeUnderlayCopies; index++)
                            poses.Add(layout.EdgeUnderlayPose(index, _lid.MouthDiameter, bounds, template.MeshVertices, template.MeshPartBounds, scale, name.GetStableHashCode(), seed));
                    }
                    poseLease = VisualCache.StorePositions(poseKey, poses);
                }
                built = new GameObject("VBP_BarrelContentsPile");
                // Kept inactive while copies are added, so all of them appear together when it is
                // activated after the handover.
                built.SetActive(false);
                built.transform.SetParent(transform, false);
                built.transform.localPosition = _lid.Anchor;
                // Moves the model so the bottom centre of its bounds sits at the holder's origin.
                // For example, a bounds centre of (0.1, 0.3, 0) with min y 0.05 gives (-0.1,
                // -0.05, 0).
                Vector3 bottom = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
                foreach (PilePose pose in poseLease.Value.Poses)
                    AddVisualCopy(built.transform, template, name, builtCopies++, pose, scale, bottom);
            }
            // Handover of ownership: nulling each local stops the finally block from disposing or
            // destroying it.
            _pile = built; built = null;
            _liquid = liquidBuilt; liquidBuilt = null;
            _templateLease = leaseCandidate; leaseCandidate = null;
            _renderedPrefab = name; _failedPrefab = null;
            if (_pile != null) _pile.SetActive(true);
            // The lid is hidden only after a successful build, and ClearPile restores it.
            _lid.Hide(); VisualDiagnostics.InfoOnce("built:" + name, "Built " + name + ": copies=" + builtCopies + "; " + VisualCache.MemorySummary);
        }
        finally
        {
            // The pose lease is released every time. The template lease and the built objects are
            // released here only when the handover above did not happen.
            poseLease?.Dispose();
            leaseCandidate?.Dispose();
            liquidBuilt?.Dispose();
            if (built != null) { Destroy(built); }
        }
    }

    /// <summary>
    /// Each copy is a holder carrying the pose, with the template instantiated as a child shifted
    /// by bottom. Its final scale is the layout scale times the pose factor, e.g. 0.4 × 1.25 = 0.5.
    /// </summary>
    private static void AddVisualCopy(Transform root, ItemVisualTemplate template, string name, int index, PilePose pose, float scale, Vector3 bottom)
    {
        GameObject holder = new GameObject("VBP_PileItem_" + index);
        holder.transform.SetParent(root, false);
        holder.transform.localPosition = pose.Position;
        holder.transform.localRotation = pose.Rotation;
        holder.transform.localScale = Vector3.one * (scale * pose.ScaleFactor);
        GameObject visual = Instantiate(template.Root, holder.transform, false);
        visual.name = "VBP_" + name + "_Visual";
        visual.transform.localPosition = bottom;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;
        template.ApplyVisualOverrides(visual);
        visual.SetActive(true);
    }

    /// <summary>
    /// The lowest row wins, then the lowest column. When two items have the same position, the one
    /// enumerated first is kept.
    /// </summary>
    internal static ItemDrop.ItemData FirstOccupiedSlot(Inventory inventory)
    {
        ItemDrop.ItemData best = null;
        if (inventory == null) return null;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null || item.m_stack <= 0) continue;
            if (best == null || item.m_gridPos.y < best.m_gridPos.y || (item.m_gridPos.y == best.m_gridPos.y && item.m_gridPos.x < best.m_gridPos.x)) best = item;
        }
        return best;
    }

    /// <summary>
    /// Adds up stack sizes per item identity, ignoring case, so three stacks of 20 (60) beat a
    /// single stack of 50. Each group is represented by its earliest slot, and equal totals go to
    /// the earlier representative: 30 Wood at row 1 against 30 Stone at row 0 picks Stone.
    /// </summary>
    internal static ItemDrop.ItemData MostAbundantItem(Inventory inventory)
    {
        if (inventory == null) return null;
        Dictionary<string, ItemTotal> totals = new Dictionary<string, ItemTotal>(StringComparer.OrdinalIgnoreCase);
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null || item.m_stack <= 0) continue;
            string key = ItemIdentity(item);
            if (string.IsNullOrEmpty(key)) continue;
            if (!totals.TryGetValue(key, out ItemTotal total)) total = new ItemTotal { Representative = item };
            else if (IsEarlierSlot(item, total.Representative)) total.Representative = item;
            total.Count += item.m_stack;
            // ItemTotal is a struct, so the changed copy must be written back into the dictionary.
            totals[key] = total;
        }
        ItemTotal best = default;
        bool found = false;
        foreach (ItemTotal candidate in totals.Values)
        {
            if (!found || candidate.Count > best.Count || (candidate.Count == best.Count && IsEarlierSlot(candidate.Representative, best.Representative)))
            {
                best = candidate;
                found = true;
            }
        }
        return found ? best.Representative : null;
    }

    /// <summary>
    /// Uses the prefab name when there is one, otherwise the shared item name. A null result leaves
    /// the item out of the totals.
    /// </summary>
    private static string ItemIdentity(ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name)) return item.m_dropPrefab.name;
        return item.m_shared != null ? item.m_shared.m_name : null;
    }

    /// <summary>
    /// A null right side counts as later, so any item beats no item.
    /// </summary>
    private static bool IsEarlierSlot(ItemDrop.ItemData left, ItemDrop.ItemData right)
        => right == null || left.m_gridPos.y < right.m_gridPos.y || (left.m_gridPos.y == right.m_gridPos.y && left.m_gridPos.x < right.m_gridPos.x);

    /// <summary>
    /// Each part is null-checked and then nulled, so calling this again with nothing shown only
    /// restores the lid.
    /// </summary>
    private void ClearPile()
    {
        _renderedPrefab = null;
        _lid?.Restore();
        _liquid?.Dispose();
        _liquid = null;
        // Deactivated first because Destroy takes effect at the end of the frame; this way the
        // pile disappears at once.
        if (_pile != null) { _pile.SetActive(false); Destroy(_pile); _pile = null; }
        _templateLease?.Dispose();
        _templateLease = null;
    }

    private void Shutdown()
    {
        if (_disposed) return;
        _disposed = true;
        ClearPile();
        _state?.Dispose();
        _state = null;
    }

    /// <summary>
    /// A running total for one item identity, plus the stack in the earliest slot that stands for
    /// it.
    /// </summary>
    private struct ItemTotal
    {
        internal int Count;
        internal ItemDrop.ItemData Representative;
    }
}
