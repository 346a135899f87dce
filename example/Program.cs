/*
 * Does the host's part, as the loader, the game and a player would: loads the plug-in, sets the
 * given settings, builds the stand-in world with one vanilla barrel holding the given stacks,
 * opens its window and ticks the checkbox, runs a second of frames, prints what the barrel shows,
 * breaks it and prints the effects that played, then unloads the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VanillaBarrelPlus;
using VanillaBarrelPlus.Barrel;
using ItemType = ItemDrop.ItemData.ItemType;
using Object = UnityEngine.Object;

var settings = new List<string[]>();
var stacks = new List<(string Name, int Count, ItemType Type)>();
foreach (string arg in args)
{
    if (arg.Contains('='))
    {
        string[] setting = arg.Split('=', 2)[0].Split('.');
        if (setting.Length != 2) return Usage();
        settings.Add([setting[0], setting[1], arg.Split('=', 2)[1]]);
        continue;
    }
    string[] parts = arg.Split(':');
    int count = 1;
    ItemType type = ItemType.Material;
    if (parts.Length > 3 || parts[0] == "" || (parts.Length > 1 && (!int.TryParse(parts[1], out count) || count < 0))
        || (parts.Length > 2 && !Enum.TryParse(parts[2], true, out type)))
        return Usage();
    stacks.Add((parts[0], count, type));
}
if (stacks.Count == 0) return Usage();

// 1. The loader creates the plug-in on its manager object, then the settings are set.
var manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
Plugin plugin = manager.AddComponent<Plugin>();
foreach (string[] setting in settings)
{
    try { plugin.Config[setting[0], setting[1]].SetSerializedValue(setting[2]); }
    catch (Exception e) when (e is KeyNotFoundException or FormatException) { return Usage(); }
}

// 2. The world, and a barrel holding the stacks in slot order.
World.Build();
Container barrel = World.SpawnBarrel();
foreach (var stack in stacks) barrel.GetInventory().AddItem(World.Item(stack.Name, stack.Type), stack.Count);

// 3. The player opens the barrel's window.
InventoryGui.instance.Show(barrel);
Toggle toggle = Object.FindObjectsByType<Toggle>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
if (toggle == null) Console.WriteLine("No checkbox.");
else
{
    string label = toggle.GetComponentsInChildren<TMP_Text>(true)[0].text;
    Console.WriteLine($"Checkbox \"{label}\": {(toggle.isOn ? "ticked" : "not ticked")}, {(toggle.interactable ? "clickable" : "not clickable")}");
    if (toggle.interactable && !toggle.isOn)
    {
        toggle.isOn = true;
        Console.WriteLine("Clicked the checkbox.");
    }
}

// 4. A second of frames, then what the barrel shows.
for (int frame = 0; frame < 10; frame++) EngineLoop.Step(0.1f);
BarrelContentsDisplay display = barrel.GetComponent<BarrelContentsDisplay>();
string shown = display != null ? Traverse.Create(display).Field<string>("_renderedPrefab").Value : null;
Transform pile = barrel.transform.Find("VBP_BarrelContentsPile");
Transform liquid = barrel.transform.Find("VBP_LiquidContents");
MeshRenderer lid = barrel.transform.Find("lid").GetComponent<MeshRenderer>();
if (pile != null)
{
    float mouth = lid.GetComponent<MeshFilter>().sharedMesh.bounds.size.x * 0.5f;
    var copies = Enumerable.Range(0, pile.childCount).Select(i => pile.GetChild(i).localPosition).ToList();
    bool inside = copies.All(p => Mathf.Sqrt(p.x * p.x + p.z * p.z) <= mouth);
    Console.WriteLine($"Pile of {shown}: {copies.Count} copies, {(inside ? "all inside the mouth" : "not all inside the mouth")}, " +
        $"lowest {copies.Min(p => p.y):F3}, highest {copies.Max(p => p.y):F3}");
}
else if (liquid != null)
{
    Material material = liquid.GetComponent<MeshRenderer>().sharedMaterial;
    Color colour = material.HasProperty("_ColorTop") ? material.GetColor("_ColorTop") : material.GetColor("_Color");
    Console.WriteLine($"Liquid surface of {shown}: colour {colour}");
}
else Console.WriteLine("The barrel shows nothing.");
Console.WriteLine(lid.enabled ? "The lid is shown." : "The lid is hidden.");

// 5. Close the window, break the barrel.
InventoryGui.instance.CloseContainer();
barrel.GetComponent<WearNTear>().Destroy();
Console.WriteLine("Effects played: " + string.Join(", ", World.PlayedEffects()));

// 6. Unload.
Object.Destroy(manager);
return 0;

static int Usage()
{
    Console.Error.WriteLine("usage: dotnet run --project example -- [Section.Key=value ...] ITEM[:COUNT[:TYPE]] ...");
    return 2;
}
