/*
 * Keeps one barrel's display setting as a bool on its networked ZDO, so all players see the same
 * value. The plugin's always-display option overrides reads and blocks writes. Write sets the ZDO
 * when this peer owns the barrel; otherwise the owner applies it through an RPC after checking
 * again. The constructor registers the RPC handler and Dispose unregisters it, so each instance is
 * disposed when its display shuts down.
 */
using System;
using UnityEngine;

namespace VanillaBarrelPlus.Barrel;

/// <summary>
/// Persists the display setting on the specific vanilla barrel ZNetView.
/// Non-owning clients send an owner RPC; only the current owner writes ZDO.
/// </summary>
internal sealed class BarrelDisplayState : IDisposable
{
    internal const string ZdoKey = "VanillaBarrelPlus_ShowBarrelContents";
    // Earlier development name; read only to preserve a barrel's saved preference.
    private const string PreviousZdoKey = "VanillaBarrelsPlus_ShowBarrelContents";
    // Earlier development name; read only to preserve a barrel's saved preference.
    private const string LegacyZdoKey = "NewMod_ShowBarrelContents";
    private const string RpcName = "VanillaBarrelPlus_SetBarrelContentsDisplay";
    private readonly Container _container;
    private readonly ZNetView _view;

    internal BarrelDisplayState(Container container)
    {
        _container = container;
        _view = BarrelIdentity.GetNetworkView(container);
        if (_view != null && _view.IsValid()) _view.Register<bool>(RpcName, OnSetDisplayRpc);
    }

    internal bool Read()
    {
        if (Plugin.AlwaysDisplayContents) return true;
        if (_view == null || !_view.IsValid()) return false;
        ZDO zdo = _view.GetZDO();
        // The nested defaults set the order: current key, then previous key, then legacy key, then
        // false. A barrel with only the legacy key set to true reads true until the current key is
        // written.
        return zdo.GetBool(ZdoKey, zdo.GetBool(PreviousZdoKey, zdo.GetBool(LegacyZdoKey, false)));
    }

    internal void Write(bool value)
    {
        // Skipped while display is forced, so the stored preference stays unchanged.
        if (_view == null || !_view.IsValid() || Plugin.AlwaysDisplayContents || !Plugin.IsEnabled || !BarrelIdentity.IsVanillaBarrel(_container)) return;
        if (_view.IsOwner()) _view.GetZDO().Set(ZdoKey, value);
        else _view.InvokeRPC(RpcName, value);
    }

    private void OnSetDisplayRpc(long sender, bool value)
    {
        // Applied only if this peer still owns the object and the barrel still qualifies;
        // otherwise the request is dropped.
        if (Plugin.IsEnabled && _view != null && _view.IsValid() && _view.IsOwner() && BarrelIdentity.IsVanillaBarrel(_container))
            _view.GetZDO().Set(ZdoKey, value);
    }

    public void Dispose()
    {
        if (_view != null) _view.Unregister(RpcName);
    }
}

/// <summary>
/// Exact identity helpers for the unchanged vanilla barrel.
/// </summary>
internal static class BarrelIdentity
{
    internal const string BarrelPrefabName = "piece_chest_barrel";

    /// <summary>
    /// Every check must pass: a real inventory; not on a wagon or ship; the container sits directly
    /// on its ZNetView alongside a Piece; the object name without "(Clone)" (7 characters) equals
    /// the barrel prefab name; the ZDO prefab hash matches; and the scene has that prefab with a
    /// Container.
    /// </summary>
    internal static bool IsVanillaBarrel(Container container)
    {
        if (container == null || container.GetInventory() == null || container.m_wagon != null || container.GetComponentInParent<Ship>() != null)
            return false;
        ZNetView view = GetNetworkView(container);
        if (view == null || !view.IsValid() || view.GetComponent<Container>() != container || view.GetComponent<Piece>() == null)
            return false;
        string name = view.gameObject.name;
        if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
        if (name != BarrelPrefabName || view.GetZDO().GetPrefab() != BarrelPrefabName.GetStableHashCode())
            return false;
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene != null ? scene.GetPrefab(BarrelPrefabName) : null;
        return prefab != null && prefab.GetComponent<Container>() != null;
    }

    /// <summary>
    /// Reads the container's private m_nview through Harmony's Traverse. If that is null, it falls
    /// back to a ZNetView on the same object.
    /// </summary>
    internal static ZNetView GetNetworkView(Container container)
    {
        if (container == null) return null;
        return HarmonyLib.Traverse.Create(container).Field<ZNetView>("m_nview").Value
            ?? container.GetComponent<ZNetView>();
    }
}
