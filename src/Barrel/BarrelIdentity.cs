/*
 * Decides whether a Container is the stock barrel piece and, if so, attaches a component that
 * swaps the barrel's lid for a pile of copies of one stored item's mesh. BarrelContentsDisplay
 * polls on unscaled time: Update calls Refresh, which picks an item, asks the Visuals helpers for
 * a template, lid measurements and poses, builds the pile under a child root and hides the lid.
 * ClearPile undoes all of that and runs whenever any condition stops holding. BarrelDisplayState
 * holds the per-barrel show flag in the barrel's ZDO. The owner writes the flag directly and other
 * peers send it by RPC. Shutdown on destroy releases the pile, the template and the RPC
 * registration.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace VanillaBarrelPlus.Barrel
{
    internal static class BarrelIdentity
    {
        /// <summary>
        /// Compared with the GameObject name after the clone suffix is removed, and through its
        /// stable hash with the prefab id stored in the ZDO.
        /// </summary>
        internal const string BarrelPrefabName = "piece_chest_barrel";

        /// <summary>
        /// Returns true only when every check passes in turn: an inventory, no wagon, no Ship
        /// parent, a valid network view that owns this same Container and a Piece, a matching name
        /// and ZDO prefab, and a registered prefab carrying a Container.
        /// </summary>
        internal static bool IsVanillaBarrel(Container container)
        {
            if (container == null || container.GetInventory() == null || container.m_wagon != null || container.GetComponentInParent<Ship>() != null) return false;
            var view = GetNetworkView(container);
            if (view == null || !view.IsValid() || view.GetComponent<Container>() != container || view.GetComponent<Piece>() == null) return false;
            var name = view.gameObject.name;
            // Unity appends the seven-character "(Clone)" to instantiated objects, so
            // "piece_chest_barrel(Clone)" becomes "piece_chest_barrel" before comparison.
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            if (name != BarrelPrefabName || view.GetZDO().GetPrefab() != BarrelPrefabName.GetStableHashCode()) return false;
            // While ZNetScene.instance is null, original stays null and the method returns false,
            // so no display attaches before the scene exists.
            var scene = ZNetScene.instance;
            var original = scene != null ? scene.GetPrefab(BarrelPrefabName) : null;
            return original != null && original.GetComponent<Container>() != null;
        }

        internal static ZNetView GetNetworkView(Container container)
        {
            if (container == null) return null;
            // Reads the private m_nview field by reflection and falls back to GetComponent when
            // that field is null.
            return Traverse.Create(container).Field<ZNetView>("m_nview").Value ?? container.GetComponent<ZNetView>();
        }
    }

    internal sealed class BarrelContentsDisplay : MonoBehaviour
    {
        private const string PileRootName = "VBP_BarrelContentsPile";
        /// <summary>
        /// Seconds between polls in Update. RequestRefresh zeroes the deadline so the next frame
        /// refreshes at once.
        /// </summary>
        private const float RefreshInterval = 0.75f;

        private Container _container;
        private BarrelDisplayState _state;
        private Visuals.BarrelLidVisual _lid;
        private Visuals.ItemVisualTemplate _template;
        private GameObject _pile;
        /// <summary>
        /// Holds the prefab currently shown, so an unchanged item skips the rebuild.
        /// </summary>
        private string _renderedPrefab;
        /// <summary>
        /// Together with _retryAfter, limits retries for a prefab whose visual could not be built
        /// to one attempt every five seconds.
        /// </summary>
        private string _failedPrefab;
        private float _retryAfter;
        private float _nextRefresh;
        /// <summary>
        /// Set once by Shutdown. After that, Update, Refresh and RequestDisplayState do nothing.
        /// </summary>
        private bool _disposed;

        internal static void TryAttach(Container container)
        {
            if (!Plugin.IsEnabled || !BarrelIdentity.IsVanillaBarrel(container)) return;
            // Adds at most one display per container, so repeated calls for the same barrel add
            // nothing.
            if (container.GetComponent<BarrelContentsDisplay>() == null) container.gameObject.AddComponent<BarrelContentsDisplay>();
        }

        internal static void AttachToExistingBarrels()
        {
            // Inactive objects are included, so barrels that are not currently active also get a
            // display.
            foreach (var container in FindObjectsByType<Container>(FindObjectsInactive.Include, FindObjectsSortMode.None)) TryAttach(container);
        }

        internal static void RemoveAllDisplays()
        {
            foreach (var display in FindObjectsByType<BarrelContentsDisplay>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Shutdown runs before Destroy so the lid and state are released immediately. The
                // later OnDestroy call to Shutdown returns early because _disposed is already set.
                display.Shutdown();
                Destroy(display);
            }
        }

        internal static void RequestAllRefreshes()
        {
            foreach (var display in FindObjectsByType<BarrelContentsDisplay>(FindObjectsInactive.Include, FindObjectsSortMode.None)) display.RequestRefresh();
        }

        /// <summary>
        /// Either the per-barrel ZDO flag or the global always-display option, and false after
        /// shutdown.
        /// </summary>
        internal bool IsDisplayEnabled => !_disposed && _state != null && _state.Read();

        private void Awake()
        {
            _container = GetComponent<Container>();
            // Without a Container, _state stays null, so IsDisplayEnabled is false and Refresh
            // only clears.
            if (_container != null) _state = new BarrelDisplayState(_container);
        }

        private void OnEnable()
        {
            RequestRefresh();
        }

        private void OnDisable()
        {
            // Removes the pile and restores the lid, but keeps the state and its RPC registration
            // so that re-enabling can rebuild.
            ClearPile();
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void Update()
        {
            // Unscaled time keeps polling going when Time.timeScale is zero.
            if (_disposed || Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            Refresh();
        }

        internal void RequestRefresh()
        {
            _nextRefresh = 0f;
        }

        internal void RequestDisplayState(bool value)
        {
            if (_disposed || _state == null) return;
            _state.Write(value);
            // Refreshes without waiting for the next poll. For a non-owner, Write only sends an
            // RPC, so this refresh still reads the flag from the unchanged local ZDO.
            Refresh();
        }

        private void Refresh()
        {
            try
            {
                // Each disqualifying condition, including headless batch mode, removes any pile
                // and restores the lid.
                if (!Plugin.IsEnabled || _disposed || _container == null || !BarrelIdentity.IsVanillaBarrel(_container) || !IsDisplayEnabled || Application.isBatchMode) { ClearPile(); return; }
                var item = Plugin.UseFirstSlotItem ? FirstOccupiedSlot(_container.GetInventory()) : MostAbundantItem(_container.GetInventory());
                if (item == null) { ClearPile(); return; }
                var prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                // Items without a drop prefab cannot be looked up. The warning key is fixed, so
                // this case logs only once.
                if (string.IsNullOrEmpty(prefabName)) { ClearPile(); Visuals.VisualDiagnostics.WarnOnce("missing-prefab-name", "An item has no prefab reference; leaving the vanilla barrel visible."); return; }
                var prepared = Visuals.PileLayout.IsPreparedFood(prefabName);
                var layout = item.m_shared != null ? Visuals.PileLayout.For(prefabName, item.m_shared.m_itemType, prepared) : null;
                if (layout == null) { ClearPile(); return; }
                // The same prefab is already shown, so the pile is kept and only the lid hiding is
                // reapplied.
                if (_pile != null && _renderedPrefab == prefabName) { _lid.Hide(); return; }
                ClearPile();
                if (_failedPrefab == prefabName && Time.unscaledTime < _retryAfter) return;
                _failedPrefab = prefabName;
                _retryAfter = Time.unscaledTime + 5f;
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                // The item table is tried first, then the scene's networked prefabs.
                if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null || !Visuals.ItemVisualTemplate.TryCreate(prefab, out _template))
                {
                    Visuals.VisualDiagnostics.WarnOnce("missing-visual:" + prefabName, "No supported visual mesh for " + prefabName + "; leaving the vanilla barrel visible.");
                    // _failedPrefab stays set here, so this prefab is not tried again for five
                    // seconds.
                    return;
                }
                // The lid is measured once per display and reused across rebuilds.
                if (_lid == null) _lid = new Visuals.BarrelLidVisual(_container);
                if (!_lid.HasSurface) { ClearPile(); Visuals.VisualDiagnostics.WarnOnce("barrel-surface", "Barrel surface could not be measured safely; no pile created."); return; }
                BuildPile(prefabName, layout);
                _renderedPrefab = prefabName;
                _failedPrefab = null;
                _lid.Hide();
            }
            catch (Exception exception)
            {
                // The warning key includes the exception type and message, so each distinct error
                // logs once rather than on every poll.
                ClearPile();
                Visuals.VisualDiagnostics.WarnOnce("pile-error:" + exception.GetType().FullName + ":" + exception.Message, "Barrel visual display skipped: " + exception.Message);
            }
        }

        /// <summary>
        /// Picks the positive stack with the smallest y, then the smallest x. For example, an item
        /// at (x3, y0) beats one at (x0, y1).
        /// </summary>
        internal static ItemDrop.ItemData FirstOccupiedSlot(Inventory inventory)
        {
            ItemDrop.ItemData first = null;
            if (inventory == null) return null;
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_stack <= 0) continue;
                if (first == null || item.m_gridPos.y < first.m_gridPos.y || (item.m_gridPos.y == first.m_gridPos.y && item.m_gridPos.x < first.m_gridPos.x)) first = item;
            }
            return first;
        }

        /// <summary>
        /// Sums stacks per identity, ignoring case, and returns the earliest-slot item of the group
        /// with the largest total. Example: wood 10 at (0,0) and wood 20 at (2,1) total 30, which
        /// beats stone 25 at (1,0), so the wood at (0,0) is returned.
        /// </summary>
        internal static ItemDrop.ItemData MostAbundantItem(Inventory inventory)
        {
            if (inventory == null) return null;
            var totals = new System.Collections.Generic.Dictionary<string, ItemTotal>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_stack <= 0) continue;
                var identity = ItemIdentity(item);
                if (string.IsNullOrEmpty(identity)) continue;
                if (!totals.TryGetValue(identity, out var total))
                {
                    total = new ItemTotal { Representative = item };
                }
                else if (IsEarlierSlot(item, total.Representative))
                {
                    total.Representative = item;
                }
                total.Count += item.m_stack;
                // ItemTotal is a struct, so the modified copy must be written back to the
                // dictionary.
                totals[identity] = total;
            }

            var winner = default(ItemTotal);
            var found = false;
            foreach (var total in totals.Values)
            {
                // The found flag lets the first group win outright. Later groups need a larger
                // count, or an equal count with an earlier slot.
                if (!found ||
                    total.Count > winner.Count ||
                    (total.Count == winner.Count && IsEarlierSlot(total.Representative, winner.Representative)))
                {
                    winner = total;
                    found = true;
                }
            }

            return found ? winner.Representative : null;
        }

        private static string ItemIdentity(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name)) return item.m_dropPrefab.name;
            // Items without a prefab are still grouped by their shared name. If such an item wins,
            // Refresh rejects it for having no prefab name.
            return item.m_shared != null ? item.m_shared.m_name : null;
        }

        private static bool IsEarlierSlot(ItemDrop.ItemData left, ItemDrop.ItemData right)
        {
            // A null right counts as later, so any item beats an absent representative.
            return right == null || left.m_gridPos.y < right.m_gridPos.y ||
                (left.m_gridPos.y == right.m_gridPos.y && left.m_gridPos.x < right.m_gridPos.x);
        }

        private void BuildPile(string prefabName, Visuals.PileLayout layout)
        {
            var bounds = _template.Bounds;
            // The size factor comes from the template's bounds and the measured mouth diameter.
            var scale = layout.Scale(bounds, _lid.MouthDiameter);
            _pile = new GameObject(PileRootName);
            // The root stays inactive while copies are added and is activated once they are
            // complete.
            _pile.SetActive(false);
            _pile.transform.SetParent(transform, false);
            _pile.transform.localPosition = _lid.Anchor;
            // The template root is parented under the pile, so copies are instantiated from it and
            // it goes away with the pile.
            _template.Root.transform.SetParent(_pile.transform, false);
            // Offset that moves the bottom centre of the mesh bounds to the holder origin. For
            // example, center (0.1, 0.5, 0) with min.y 0.2 gives (-0.1, -0.2, 0).
            var sourceCenterBottom = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
            var prefabHash = prefabName.GetStableHashCode();
            var nview = BarrelIdentity.GetNetworkView(_container);
            var uid = nview.GetZDO().m_uid;
            // The seed combines the barrel's ZDO id with the prefab's stable hash, so a given
            // barrel and item always feed the same inputs.
            var instanceSeed = Visuals.PileLayout.CreateSeed(uid.UserID, uid.ID, prefabHash);
            instanceSeed = layout.VariantSeed(instanceSeed);
            // outerMin and outerMax track the radius range of the outer ring, which only the
            // calibration log uses.
            var outerMin = float.MaxValue;
            var outerMax = 0f;
            var totalVertices = 0; foreach (var vertices in _template.MeshVertices) totalVertices += vertices.Length;
            // Calibrated tuning uses the packing pose list and returns early. Otherwise per-index
            // poses are used, plus underlay copies.
            if (layout.Tuning.Calibrated)
            {
                var poses = Visuals.PilePacking.Create(layout, _lid.MouthDiameter, _template, scale, instanceSeed);
                for (var index = 0; index < poses.Count; index++) AddVisualCopy(prefabName, index, poses[index], scale, sourceCenterBottom);
                Visuals.VisualDiagnostics.InfoOnce("packed:" + prefabName, "Packed " + prefabName + ": copies=" + poses.Count + ", scale=" + scale.ToString("F3") + ", bounds=" + bounds.size);
                _pile.SetActive(true);
                return;
            }
            for (var index = 0; index < layout.Copies; index++)
            {
                var pose = layout.Pose(index, _lid.MouthDiameter, bounds, _template.MeshVertices, _template.MeshPartBounds, scale, prefabHash, instanceSeed);
                if (index < layout.OuterRingCount)
                {
                    // Horizontal distance from the pile centre. For example, position (0.3, y,
                    // 0.4) gives 0.5.
                    var radius = Mathf.Sqrt(pose.Position.x * pose.Position.x + pose.Position.z * pose.Position.z);
                    outerMin = Mathf.Min(outerMin, radius);
                    outerMax = Mathf.Max(outerMax, radius);
                }
                AddVisualCopy(prefabName, index, pose, scale, sourceCenterBottom);
            }
            for (var index = 0; index < layout.EdgeUnderlayCopies; index++)
            {
                var pose = layout.EdgeUnderlayPose(index, _lid.MouthDiameter, bounds, _template.MeshVertices, _template.MeshPartBounds, scale, prefabHash, instanceSeed);
                // Underlay indices continue after the upper copies, so holder names do not repeat.
                AddVisualCopy(prefabName, layout.Copies + index, pose, scale, sourceCenterBottom);
            }
            Visuals.VisualDiagnostics.InfoOnce(
                "pile-calibration:" + prefabName,
                "Pile calibration " + prefabName + ": mouth=" + _lid.MouthDiameter.ToString("F3") +
                ", scale=" + scale.ToString("F3") +
                ", sourceBounds=" + bounds.size +
                ", upperCopies=" + layout.Copies +
                ", edgeUnderlayCopies=" + layout.EdgeUnderlayCopies +
                ", meshVertices=" + totalVertices +
                ", outerCenterRadius=" + outerMin.ToString("F3") + ".." + outerMax.ToString("F3"));
            _pile.SetActive(true);
        }

        private void AddVisualCopy(string prefabName, int index, Visuals.PilePose pose, float scale, Vector3 centerBottom)
        {
            var holder = new GameObject("VBP_PileItem_" + index);
            holder.transform.SetParent(_pile.transform, false);
            holder.transform.localPosition = pose.Position;
            holder.transform.localRotation = pose.Rotation;
            // The pile scale is multiplied by the per-copy factor, for example 0.4 × 1.1 = 0.44.
            holder.transform.localScale = Vector3.one * (scale * pose.ScaleFactor);
            var visual = Instantiate(_template.Root, holder.transform, false);
            visual.name = "VBP_" + prefabName + "_Visual";
            // The visual is reset to the bounds offset, so placement comes from the holder alone.
            visual.transform.localPosition = centerBottom;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            _template.ApplyVisualOverrides(visual);
            visual.SetActive(true);
        }


        /// <summary>
        /// Restores the lid before removing the pile. Further calls only restore the lid again once
        /// the pile and template are null.
        /// </summary>
        private void ClearPile()
        {
            _lid?.Restore();
            _renderedPrefab = null;
            if (_pile != null)
            {
                _pile.SetActive(false);
                Destroy(_pile);
                _pile = null;
            }
            _template?.Dispose();
            _template = null;
        }

        private void Shutdown()
        {
            // Guards against the second call that comes from OnDestroy after RemoveAllDisplays.
            if (_disposed) return;
            _disposed = true;
            ClearPile();
            _state?.Dispose();
            _state = null;
        }

        private struct ItemTotal
        {
            internal int Count;
            internal ItemDrop.ItemData Representative;
        }
    }

    /// <summary>
    /// Per-barrel show flag backed by ZDO keys, with an RPC channel so that non-owners can request
    /// a change.
    /// </summary>
    internal sealed class BarrelDisplayState : IDisposable
    {
        internal const string ZdoKey = "VanillaBarrelPlus_ShowBarrelContents";
        /// <summary>
        /// Read falls back from the current key to this one and then to the legacy key. Write sets
        /// only the current key.
        /// </summary>
        private const string PreviousZdoKey = "VanillaBarrelsPlus_ShowBarrelContents";
        private const string LegacyZdoKey = "NewMod_ShowBarrelContents";
        private const string RpcName = "VanillaBarrelPlus_SetBarrelContentsDisplay";
        private readonly Container _container;
        private readonly ZNetView _view;

        internal BarrelDisplayState(Container container)
        {
            _container = container;
            _view = BarrelIdentity.GetNetworkView(container);
            // The RPC is registered only if the view is valid at construction.
            if (_view != null && _view.IsValid()) _view.Register<bool>(RpcName, OnSetDisplayRpc);
        }

        internal bool Read()
        {
            if (Plugin.AlwaysDisplayContents) return true;
            if (_view == null || !_view.IsValid()) return false;
            var zdo = _view.GetZDO();
            // Nested defaults: if only the legacy key is true and the newer keys are absent, the
            // result is true.
            return zdo.GetBool(ZdoKey, zdo.GetBool(PreviousZdoKey, zdo.GetBool(LegacyZdoKey)));
        }

        internal void Write(bool value)
        {
            // Writes are ignored while the global always-display option is on, because Read would
            // return true regardless.
            if (_view == null || !_view.IsValid() || Plugin.AlwaysDisplayContents || !Plugin.IsEnabled || !BarrelIdentity.IsVanillaBarrel(_container)) return;
            // Only the owner writes the ZDO. Any other peer asks the owner through the RPC.
            if (_view.IsOwner()) _view.GetZDO().Set(ZdoKey, value);
            else _view.InvokeRPC(RpcName, value);
        }

        private void OnSetDisplayRpc(long sender, bool value)
        {
            // Only the owning peer applies the request. Non-owners that receive it ignore it.
            if (Plugin.IsEnabled && _view != null && _view.IsValid() && _view.IsOwner() && BarrelIdentity.IsVanillaBarrel(_container)) _view.GetZDO().Set(ZdoKey, value);
        }

        public void Dispose()
        {
            // Removes the handler registered in the constructor.
            if (_view != null) _view.Unregister(RpcName);
        }
    }
}
