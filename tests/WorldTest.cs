/*
 * The base of the tests: each test builds a new stand-in world and loads the plug-in as the loader
 * does; Dispose unloads it. The engine stand-in keeps one scene, so tests run one at a time.
 */
using System;
using StandIn;
using UnityEngine;
using VanillaBarrelPlus;
using VanillaBarrelPlus.Barrel;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VanillaBarrelPlus.Tests;

public abstract class WorldTest : IDisposable
{
    protected GameObject Manager;
    protected Plugin Plugin;

    protected WorldTest(bool load = true)
    {
        World.Build();
        if (load) Load();
    }

    protected void Load()
    {
        Manager = new GameObject("BepInEx_Manager");
        Plugin = Manager.AddComponent<Plugin>();
    }

    protected void Set(string key, bool value) => Plugin.Config["General", key].SetSerializedValue(value.ToString());

    public void Dispose()
    {
        if (Manager != null) Object.Destroy(Manager);
        World.Build();
    }

    /// <summary>
    /// A second of game time in ten frames.
    /// </summary>
    protected static void Frames()
    {
        for (int frame = 0; frame < 10; frame++) EngineLoop.Step(0.1f);
    }

    /// <summary>
    /// A vanilla barrel holding the stacks, its checkbox ticked.
    /// </summary>
    protected static Container Barrel(params (string Name, int Count)[] stacks)
    {
        Container barrel = World.SpawnBarrel();
        foreach (var (name, count) in stacks) barrel.GetInventory().AddItem(World.Item(name), count);
        barrel.GetComponent<ZNetView>().GetZDO().Set(BarrelDisplayState.ZdoKey, true);
        return barrel;
    }

    protected static Transform Pile(Container barrel) => barrel.transform.Find("VBP_BarrelContentsPile");
    protected static Transform Liquid(Container barrel) => barrel.transform.Find("VBP_LiquidContents");
    protected static bool LidShown(Container barrel) => barrel.transform.Find("lid").GetComponent<MeshRenderer>().enabled;

    /// <summary>
    /// The item name the pile's copies show.
    /// </summary>
    protected static string PileItem(Container barrel) => Pile(barrel)?.GetChild(0).GetChild(0).name;
}
