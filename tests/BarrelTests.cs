/*
 * These tests check which spawned containers get a BarrelContentsDisplay, and when a missing one
 * is attached again. They also check that a barrel whose network data holds only another display
 * key counts as ticked. A display-state request from a peer that does not own the barrel must
 * still end with BarrelDisplayState.ZdoKey set. Barrels come from World.Spawn, which hands an
 * optional ZDO to the new network view through ZNetView.Pending.
 */
using HarmonyLib;
using StandIn;
using UnityEngine;
using VanillaBarrelPlus.Barrel;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaBarrelPlus.Tests;

public class BarrelTests : WorldTest
{
    [Fact]
    public void OnlyExactVanillaBarrelsGetADisplay()
    {
        var ship = new GameObject("ship");
        ship.AddComponent<Ship>();

        Container barrel = World.SpawnBarrel();
        Container chest = World.Spawn(World.Chest).GetComponent<Container>();
        // The barrel is spawned under an object that carries a Ship component, and the test
        // expects it to get no display.
        Container onShip = World.Spawn(World.Barrel, ship.transform).GetComponent<Container>();
        // Passing a ZDO of its own makes World.Spawn set ZNetView.Pending to it for this one
        // instantiation, so the barrel starts with that data instead of a fresh one.
        Container otherPrefab = World.Spawn(World.Barrel, zdo: new ZDO(123)).GetComponent<Container>();

        Assert.NotNull(barrel.GetComponent<BarrelContentsDisplay>());
        Assert.Null(chest.GetComponent<BarrelContentsDisplay>());
        Assert.Null(onShip.GetComponent<BarrelContentsDisplay>());
        Assert.Null(otherPrefab.GetComponent<BarrelContentsDisplay>());
    }

    [Fact]
    public void LoadingOrChangingABarrelAttachesAMissingDisplay()
    {
        Container barrel = World.SpawnBarrel();
        Object.Destroy(barrel.GetComponent<BarrelContentsDisplay>());
        // Harmony's Traverse runs Container's Load by reflection, and the bool it returns is
        // thrown away. Only the display that comes back afterwards is checked.
        Traverse.Create(barrel).Method("Load").GetValue<bool>();
        Assert.NotNull(barrel.GetComponent<BarrelContentsDisplay>());

        Object.Destroy(barrel.GetComponent<BarrelContentsDisplay>());
        barrel.GetInventory().AddItem(World.Item("Stone"), 1);
        Assert.NotNull(barrel.GetComponent<BarrelContentsDisplay>());

        Object.Destroy(barrel.GetComponent<BarrelContentsDisplay>());
        // Once m_wagon is set, the same kind of inventory change must no longer attach a display,
        // which is what the last assertion expects.
        barrel.m_wagon = new GameObject("wagon").AddComponent<Wagon>();
        barrel.GetInventory().AddItem(World.Item("Stone"), 1);
        Assert.Null(barrel.GetComponent<BarrelContentsDisplay>());
    }

    [Theory]
    [InlineData("VanillaBarrelsPlus_ShowBarrelContents")]
    [InlineData("NewMod_ShowBarrelContents")]
    public void ABarrelWithOnlyAnOlderKeyReadsAsTicked(string key)
    {
        Container barrel = World.SpawnBarrel();
        barrel.GetInventory().AddItem(World.Item("Raspberry"), 30);
        // The key is written straight onto the barrel's ZDO, and Frames then has to turn it into a
        // pile.
        barrel.GetComponent<ZNetView>().GetZDO().Set(key, true);
        Frames();
        Assert.NotNull(Pile(barrel));
    }

    [Fact]
    public void APeerThatIsNotTheOwnerAsksTheOwnerByRpc()
    {
        Container barrel = World.SpawnBarrel();
        ZDO zdo = barrel.GetComponent<ZNetView>().GetZDO();
        // World.Build sets ZDOMan.Session to 1, so handing ownership to 2 leaves the local peer as
        // a non-owner.
        zdo.SetOwner(2);

        barrel.GetComponent<BarrelContentsDisplay>().RequestDisplayState(true);

        // This is checked right after the call, with no Frames in between, so the request has to
        // reach the ZDO within RequestDisplayState.
        Assert.True(zdo.GetBool(BarrelDisplayState.ZdoKey));
    }
}
