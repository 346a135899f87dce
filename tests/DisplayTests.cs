/*
 * These tests drive barrels through whole display cycles and check what ends up in the scene. They
 * check pile copies inside the barrel's mouth, the lid hidden while contents show, a liquid
 * surface for mead and honey, and a shared template between barrels holding one item. Each test
 * fills barrels and then advances the engine with Frames or EngineLoop.Step. It reads the result
 * back through the pile, lid and liquid helpers that the tests share.
 */
using System.Linq;
using HarmonyLib;
using StandIn;
using UnityEngine;
using VanillaBarrelPlus.Barrel;
using VanillaBarrelPlus.Visuals;
using Xunit;

namespace VanillaBarrelPlus.Tests;

public class DisplayTests : WorldTest
{
    /// <summary>
    /// This returns each pile child's local position and rotation in child order, so that two piles
    /// can be compared element by element.
    /// </summary>
    private static (Vector3, Quaternion)[] Copies(Container barrel)
    {
        Transform pile = Pile(barrel);
        return Enumerable.Range(0, pile.childCount).Select(i => (pile.GetChild(i).localPosition, pile.GetChild(i).localRotation)).ToArray();
    }

    [Fact]
    public void APileItemShowsTheSameHeapInsideTheMouthWithTheLidHidden()
    {
        Container barrel = Barrel(("Raspberry", 30), ("Stone", 10));
        Frames();
        var copies = Copies(barrel);

        Assert.Equal("VBP_Raspberry_Visual", PileItem(barrel));
        Assert.False(LidShown(barrel));
        // Each copy's x and z must lie within 0.4 of the pile's local origin; height is not
        // checked.
        Assert.All(copies, copy => Assert.True(new Vector2(copy.Item1.x, copy.Item1.z).magnitude <= 0.4f));

        ZDO zdo = barrel.GetComponent<ZNetView>().GetZDO();
        zdo.Set(BarrelDisplayState.ZdoKey, false);
        Frames();
        Assert.Null(Pile(barrel));
        Assert.True(LidShown(barrel));

        // The cache is cleared before the display is ticked again, so the second pile comes from a
        // newly built template. The equality check at the end expects that template to give the
        // same poses.
        VisualCache.Clear();
        zdo.Set(BarrelDisplayState.ZdoKey, true);
        Frames();
        Assert.Equal(copies, Copies(barrel));
    }

    [Fact]
    public void BarrelsOfOneItemShareItsTemplate()
    {
        Container first = Barrel(("Raspberry", 30));
        Container second = Barrel(("Raspberry", 5));
        Frames();
        // Traverse reads the display's _templateLease field and then its Value. Assert.Same then
        // demands one shared object for both barrels, not two equal ones.
        object Template(Container barrel) =>
            Traverse.Create(barrel.GetComponent<BarrelContentsDisplay>()).Field("_templateLease").Property("Value").GetValue();
        Assert.NotNull(Template(first));
        Assert.Same(Template(first), Template(second));
    }

    [Fact]
    public void NothingShowsForAnItemWithoutPileOrAnEmptyStackAndTheLidReturnsWhenEmptied()
    {
        Container trophy = Barrel(("TrophyDeer", 1));
        // A stack with count 0 is present in the inventory but must count as empty.
        Container empty = Barrel(("Raspberry", 0));
        Container emptied = Barrel(("Raspberry", 30));
        Frames();
        Assert.NotNull(Pile(emptied));

        emptied.GetInventory().RemoveItem(emptied.GetInventory().GetAllItems()[0]);
        // A single 0.1 s step after removing the only stack must be enough to bring the lid back.
        EngineLoop.Step(0.1f);

        foreach (Container barrel in new[] { trophy, empty, emptied })
        {
            Assert.Null(Pile(barrel));
            Assert.True(LidShown(barrel));
        }
    }

    [Fact]
    public void AMeadBaseShowsALiquidInItsOwnTexture()
    {
        Container barrel = Barrel(("MeadBaseTasty", 5));
        Frames();
        Assert.Null(Pile(barrel));
        Assert.False(LidShown(barrel));
        // World.Item names each item's texture after the item plus "_texture", so this asserts
        // that the liquid uses the mead item's own texture.
        Assert.Equal("MeadBaseTasty_texture", Liquid(barrel).GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex").name);
    }

    [Fact]
    public void HoneyIsALiquidOnlyWhileHoneyAsLiquidIsOn()
    {
        Container barrel = Barrel(("Honey", 5));
        Frames();
        Material water = Liquid(barrel).GetComponent<MeshRenderer>().sharedMaterial;
        // The top colour of the water material must be the colour from Honey's liquid profile.
        Assert.Equal(LiquidProfile.For("Honey").Color, water.GetColor("_ColorTop"));

        // Turning HoneyAsLiquid off must replace the liquid with a normal pile of honey copies.
        Set("HoneyAsLiquid", false);
        Frames();
        Assert.Null(Liquid(barrel));
        Assert.Equal("VBP_Honey_Visual", PileItem(barrel));
    }
}
