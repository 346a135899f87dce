/*
 * These tests cover the plug-in's load and unload and its settings. WorldTest is given load:
 * false, so each test calls Load itself, and a barrel can be placed before the plug-in starts. The
 * tests check displays attached at load, the Container.Awake patch, the mead splash added only for
 * the breaking barrel, and the Enabled and UseFirstSlotItem settings. They also check that
 * destroying Manager leaves no patches, displays or retained template bytes.
 */
using System.Linq;
using HarmonyLib;
using StandIn;
using UnityEngine;
using VanillaBarrelPlus.Barrel;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaBarrelPlus.Tests;

public class PluginTests() : WorldTest(load: false)
{
    [Fact]
    public void LoadAttachesDisplaysToBarrelsAlreadyInTheScene()
    {
        Container barrel = Barrel(("Raspberry", 30));
        Assert.Null(barrel.GetComponent<BarrelContentsDisplay>());

        Load();
        Frames();

        Assert.NotNull(barrel.GetComponent<BarrelContentsDisplay>());
        Assert.Equal("VBP_Raspberry_Visual", PileItem(barrel));
        // Harmony must list Container.Awake among the methods it has patched.
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.Name == "Awake" && method.DeclaringType == typeof(Container));
    }

    [Fact]
    public void BreakingABarrelOfMeadAddsTheSplashOnlyWhileItBreaks()
    {
        Load();
        Container mead = Barrel(("MeadBaseTasty", 5));
        Container stone = Barrel(("Stone", 5));
        WearNTear piece = mead.GetComponent<WearNTear>();
        EffectList own = piece.m_destroyedEffect;

        piece.Destroy();

        // The barrel's own break effect has to play first. It is followed by
        // vfx_watersplash_bathtub, the prefab that World.Build put in the fermenter's
        // destroyed-effect list.
        Assert.Equal(["vfx_barrel_break", "vfx_watersplash_bathtub"], World.PlayedEffects());
        // The piece must keep its own EffectList object after breaking.
        Assert.Same(own, piece.m_destroyedEffect);
        // The effects played so far are removed first, so that the next PlayedEffects call sees
        // only what the stone barrel plays.
        foreach (GameObject effect in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                     .Where(t => t.name.StartsWith("vfx_")).Select(t => t.gameObject)) Object.Destroy(effect);
        stone.GetComponent<WearNTear>().Destroy();
        Assert.Equal(["vfx_barrel_break"], World.PlayedEffects());
    }

    [Fact]
    public void EnabledSettingRemovesAndAttachesDisplaysAndOtherSettingsRefresh()
    {
        Load();
        Container barrel = Barrel(("Raspberry", 30), ("Stone", 40));
        // The window is opened for this barrel so that, after disabling, the test can check that
        // no Toggle exists anywhere, inactive ones included.
        InventoryGui.instance.Show(barrel);
        Frames();
        Assert.NotNull(Pile(barrel));

        Set("Enabled", false);
        Assert.Null(barrel.GetComponent<BarrelContentsDisplay>());
        Assert.Null(Pile(barrel));
        Assert.True(LidShown(barrel));
        Assert.Null(GameObject.FindObjectsByType<UnityEngine.UI.Toggle>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault());

        Set("Enabled", true);
        Frames();
        // Stone has 40 against Raspberry's 30, so the default choice of the most abundant item
        // must show stone.
        Assert.Equal("VBP_Stone_Visual", PileItem(barrel));

        Set("UseFirstSlotItem", true);
        EngineLoop.Step(0.1f);
        // With UseFirstSlotItem on, the pile must switch to Raspberry, the first stack added,
        // after a 0.1 s step.
        Assert.Equal("VBP_Raspberry_Visual", PileItem(barrel));
    }

    [Fact]
    public void UnloadRemovesPatchesDisplaysAndCaches()
    {
        Load();
        Container barrel = Barrel(("Raspberry", 30));
        Frames();

        // Destroying the Manager object is what unloads the plug-in here.
        Object.Destroy(Manager);

        Assert.Null(barrel.GetComponent<BarrelContentsDisplay>());
        Assert.True(LidShown(barrel));
        Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
        Assert.Null(World.SpawnBarrel().GetComponent<BarrelContentsDisplay>());
        // Traverse reads VisualCache's Templates field and its RetainedBytes, which must have
        // dropped to 0.
        Assert.Equal(0, HarmonyLib.Traverse.Create(typeof(VanillaBarrelPlus.Visuals.VisualCache)).Field("Templates").Property<long>("RetainedBytes").Value);
    }
}
