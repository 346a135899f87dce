/*
 * The plug-in's start, created by the BepInEx loader. Awake binds the four settings, loads the
 * localization table, applies every Harmony patch of this assembly and attaches a display to each
 * vanilla barrel already in the scene. Turning Enabled off removes the checkbox and every display,
 * turning it on attaches them again, and any other setting refreshes every barrel. OnDestroy, when
 * the plug-in is unloaded, removes the patches, the checkbox, the displays and the caches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using VanillaBarrelPlus.Barrel;
using VanillaBarrelPlus.Localization;
using VanillaBarrelPlus.UI;
using VanillaBarrelPlus.Visuals;

namespace VanillaBarrelPlus;

[BepInPlugin(Guid, "VanillaBarrelPlus", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "vanillabarrelplus";
    private static ConfigEntry<bool> _enabled, _alwaysDisplayContents, _useFirstSlotItem, _honeyAsLiquid;
    private Harmony _harmony;

    internal static ManualLogSource Log { get; private set; }
    internal static bool IsEnabled => _enabled?.Value == true;
    internal static bool AlwaysDisplayContents => _alwaysDisplayContents?.Value == true;
    internal static bool UseFirstSlotItem => _useFirstSlotItem?.Value == true;
    internal static bool HoneyAsLiquid => _honeyAsLiquid?.Value == true;

    private void Awake()
    {
        Log = Logger;
        _enabled = Config.Bind("General", "Enabled", true, "Show barrel contents and the Display contents checkbox.");
        _alwaysDisplayContents = Config.Bind("General", "AlwaysDisplayContents", false, "Show the contents of every vanilla barrel, whatever its checkbox says.");
        _useFirstSlotItem = Config.Bind("General", "UseFirstSlotItem", false, "Show the item in the first occupied slot instead of the most abundant one.");
        _honeyAsLiquid = Config.Bind("General", "HoneyAsLiquid", true, "Show honey as a liquid surface instead of a pile.");
        _enabled.SettingChanged += (_, _) => OnEnabledChanged();
        _alwaysDisplayContents.SettingChanged += (_, _) => BarrelContentsDisplay.RequestAllRefreshes();
        _useFirstSlotItem.SettingChanged += (_, _) => BarrelContentsDisplay.RequestAllRefreshes();
        _honeyAsLiquid.SettingChanged += (_, _) => BarrelContentsDisplay.RequestAllRefreshes();
        LocalizationManager.Register();
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        if (IsEnabled) BarrelContentsDisplay.AttachToExistingBarrels();
        Log.LogInfo("Loaded.");
    }

    private static void OnEnabledChanged()
    {
        if (IsEnabled)
        {
            BarrelContentsDisplay.AttachToExistingBarrels();
            return;
        }
        BarrelDisplayToggle.Clear();
        BarrelContentsDisplay.RemoveAllDisplays();
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchAll(_harmony.Id);
        BarrelDisplayToggle.Clear();
        BarrelContentsDisplay.RemoveAllDisplays();
        VisualCache.Clear();
        Log.LogInfo("Unloaded.");
    }
}
