/*
 * Adds a splash to a barrel's destruction effects when the barrel breaks while holding something
 * liquid. On the owner, BeforeDestroy builds a new list from the barrel's own effects plus the
 * enabled splash entries from the fermenter prefab's destruction effects, swaps it in, and returns
 * the original in a State. Restore puts the original back. A null State means nothing was changed,
 * and Restore then does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VanillaBarrelPlus.Visuals;

namespace VanillaBarrelPlus.Barrel;

/// <summary>
/// Amends only the server-consumed vanilla barrel destruction list dynamically.
/// No prefab registry or ZNetScene prefab is added.
/// </summary>
internal static class BarrelLiquidEffects
{
    /// <summary>
    /// True when any non-empty stack is "Honey", "BarleyWineBase", starts with "MeadBase", or has a
    /// liquid profile that spills on break.
    /// </summary>
    internal static bool HasSpill(Inventory inventory)
    {
        if (inventory == null) return false;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null || item.m_stack <= 0) continue;
            string id = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name;
            if (!string.Equals(id, "Honey", StringComparison.OrdinalIgnoreCase)
                && LiquidProfile.For(id)?.SpillsOnBreak != true
                && id?.StartsWith("MeadBase", StringComparison.OrdinalIgnoreCase) != true
                && !string.Equals(id, "BarleyWineBase", StringComparison.OrdinalIgnoreCase))
                continue;
            return true;
        }
        return false;
    }

    internal static bool IsSplash(string name)
        => string.Equals(name, "vfx_watersplash_bathtub", StringComparison.OrdinalIgnoreCase);

    internal static State BeforeDestroy(WearNTear piece)
    {
        try
        {
            if (!Plugin.IsEnabled) return null;
            Container container = piece.GetComponent<Container>();
            // Only the owner changes the list, and only for an exact vanilla barrel holding
            // something that spills.
            if (!BarrelIdentity.IsVanillaBarrel(container) || !BarrelIdentity.GetNetworkView(container).IsOwner() || !HasSpill(container.GetInventory())) return null;
            GameObject fermenter = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fermenter") : null;
            WearNTear source = fermenter != null ? fermenter.GetComponent<WearNTear>() : null;
            if (source == null || source.m_destroyedEffect == null) return null;
            List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
            if (piece.m_destroyedEffect?.m_effectPrefabs != null) effects.AddRange(piece.m_destroyedEffect.m_effectPrefabs);
            // Counted before the additions, so an unchanged count afterwards means no new splash
            // was found.
            int originalCount = effects.Count;
            foreach (EffectList.EffectData effect in source.m_destroyedEffect.m_effectPrefabs)
            {
                if (effect.m_prefab == null || !effect.m_enabled || !IsSplash(effect.m_prefab.name)) continue;
                // Skips splash prefabs the barrel already lists, so no effect is added twice.
                bool duplicate = false;
                foreach (EffectList.EffectData existing in effects)
                    if (existing.m_prefab == effect.m_prefab) { duplicate = true; break; }
                if (!duplicate) effects.Add(effect);
            }
            if (effects.Count == originalCount) return null;
            State state = new State { Original = piece.m_destroyedEffect };
            // Assigns a new list instead of editing the existing one, so the original object stays
            // unchanged for Restore.
            piece.m_destroyedEffect = new EffectList { m_effectPrefabs = effects.ToArray() };
            return state;
        }
        catch (Exception exception)
        {
            // Any failure leaves the barrel's effects untouched and returns null.
            VisualDiagnostics.WarnOnce("liquid-break-effect", "Liquid splash could not be prepared: " + exception.Message);
            return null;
        }
    }

    internal static void Restore(WearNTear piece, State state)
    {
        if (state != null) piece.m_destroyedEffect = state.Original;
    }

    internal sealed class State { internal EffectList Original; }
}
