/*
 * Measures a barrel's lid once and hides it while contents are shown. The lid is every renderer
 * under the container whose object name contains "lid", ignoring case. Their combined bounds in
 * the container's local space give MouthDiameter, the smaller of the x and z sizes, and Anchor,
 * the centre of their underside, where the pile and the liquid are placed. Hide disables the lid
 * renderers that are enabled and remembers them; Restore enables those again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VanillaBarrelPlus.Visuals;

internal sealed class BarrelLidVisual
{
    private readonly List<Renderer> _lid = new();
    /// <summary>
    /// Renderers Hide disabled and Restore has not yet enabled again.
    /// </summary>
    private readonly List<Renderer> _hidden = new();

    internal BarrelLidVisual(Component container)
    {
        Bounds lid = default;
        bool measured = false;
        foreach (Renderer renderer in container.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.name.IndexOf("lid", StringComparison.OrdinalIgnoreCase) < 0) continue;
            _lid.Add(renderer);
            if (!MeshBounds.TryGet(renderer, container.transform, out Bounds bounds)) continue;
            if (measured) lid.Encapsulate(bounds);
            else lid = bounds;
            measured = true;
        }
        MouthDiameter = Mathf.Min(lid.size.x, lid.size.z);
        Anchor = new Vector3(lid.center.x, lid.min.y, lid.center.z);
        HasSurface = measured && MouthDiameter > 0f;
    }

    /// <summary>
    /// False when no lid renderer could be measured or the mouth has no width; Hide then does
    /// nothing.
    /// </summary>
    internal bool HasSurface { get; }
    internal float MouthDiameter { get; }
    /// <summary>
    /// In the container's local space.
    /// </summary>
    internal Vector3 Anchor { get; }

    /// <summary>
    /// Already disabled renderers are skipped, so a second call keeps what the first one hid.
    /// </summary>
    internal void Hide()
    {
        if (!HasSurface) return;
        foreach (Renderer renderer in _lid)
        {
            if (!renderer.enabled) continue;
            renderer.enabled = false;
            _hidden.Add(renderer);
        }
    }

    internal void Restore()
    {
        foreach (Renderer renderer in _hidden)
            if (renderer != null) renderer.enabled = true;
        _hidden.Clear();
    }
}
