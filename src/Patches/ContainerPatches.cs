/*
 * Harmony patches that connect game container and inventory-window events to the barrel features.
 * Containers get a BarrelContentsDisplay attached when they wake, change or finish loading.
 * Destroyed pieces have barrel liquid effects captured before WearNTear.Destroy and restored after
 * it. The Display Contents checkbox is built when the inventory shows a container, resynced on
 * each container update, and removed when the container closes or the inventory hides.
 */
using HarmonyLib;
using VanillaBarrelPlus.Barrel;
using VanillaBarrelPlus.UI;

namespace VanillaBarrelPlus.Patches
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            BarrelContentsDisplay.TryAttach(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "OnContainerChanged")]
    internal static class ContainerChangedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            BarrelContentsDisplay.TryAttach(__instance);
            // TryAttach runs for every container, but only vanilla barrels get their contents
            // display refreshed on change.
            if (!BarrelIdentity.IsVanillaBarrel(__instance)) return;
            BarrelContentsDisplay display = __instance.GetComponent<BarrelContentsDisplay>();
            display?.RequestRefresh();
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class ContainerLoadPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance, bool __result)
        {
            // __result is Load's return value; nothing is attached or refreshed when loading
            // failed.
            if (!__result) return;
            BarrelContentsDisplay.TryAttach(__instance);
            BarrelContentsDisplay display = __instance.GetComponent<BarrelContentsDisplay>();
            display?.RequestRefresh();
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
    internal static class WearNTearDestroyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(WearNTear __instance, out BarrelLiquidEffects.State __state)
        {
            // Harmony hands the value assigned to __state here to the postfix of the same call.
            // This makes the state captured before destruction available to Restore afterwards.
            __state = BarrelLiquidEffects.BeforeDestroy(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance, BarrelLiquidEffects.State __state)
        {
            BarrelLiquidEffects.Restore(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryGuiShowPatch
    {
        /// <summary>
        /// Priority.Last orders this postfix after Show postfixes of higher priority.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance, Container container)
        {
            BarrelDisplayToggle.Show(__instance, container);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class InventoryGuiContainerUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            BarrelDisplayToggle.Sync(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
    internal static class InventoryGuiContainerClosePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            BarrelDisplayToggle.Clear();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class InventoryGuiHidePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            BarrelDisplayToggle.Clear();
        }
    }
}
