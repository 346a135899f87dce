/*
 * Stand-in world that the example and the tests share, made from the engine and game stand-ins:
 * the prefabs the plug-in looks up by name (a vanilla barrel with a body and a lid, a wooden chest,
 * the bathtub's water, the fermenter with its splash), item prefabs made on request by name and
 * type, the prefab registries, the inventory window and the language setting. Build starts a new
 * scene; Spawn places a prefab as the game's network scene would.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace StandIn;

public static class World
{
    public const string Barrel = "piece_chest_barrel";
    public const string Chest = "piece_chest_wood";

    /// <summary>
    /// Destroys everything but what is kept across scenes, then makes the registries, the window,
    /// the language and the prefabs.
    /// </summary>
    public static void Build()
    {
        foreach (GameObject go in GameObject.Live.ToArray())
            if (go != null && go.transform.parent == null && !go.kept) Object.Destroy(go);
        ZDOMan.Session = 1;
        Localization.Initialize();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        BuildInventoryWindow();

        GameObject barrel = Piece(Barrel, new Vector3(0.9f, 1f, 0.9f), new EffectList.EffectData { m_prefab = Asset("vfx_barrel_break") });
        Part(barrel, "lid", new Vector3(0f, 1f, 0f), new Vector3(0.8f, 0.04f, 0.8f), Plain("barrel_lid"));
        Piece(Chest, new Vector3(1.2f, 0.6f, 0.7f), new EffectList.EffectData { m_prefab = Asset("vfx_chest_break") });

        GameObject bathtub = Prefab("piece_bathtub");
        Part(bathtub, "water", new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.02f, 0.7f), new Material("bathtub_water", "_ColorTop", "_ColorBottom", "_WaveHeight", "_Color", "_Glossiness"));
        GameObject fermenter = Prefab("fermenter");
        fermenter.AddComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs =
        [
            new EffectList.EffectData { m_prefab = Asset("vfx_fermenter_break") },
            new EffectList.EffectData { m_prefab = Asset("vfx_watersplash_bathtub") }
        ];
        Item("Honey");
    }

    /// <summary>
    /// The prefab of an item, made on the first request: an item drop and a small box on a child
    /// object, registered in both registries. A cooked food is listed as creatable food.
    /// </summary>
    public static GameObject Item(string name, ItemType type = ItemType.Material, bool cookedFood = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab != null) return prefab;
        prefab = Prefab(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        var material = new Material("item_" + name, "_Color", "_Glossiness", "_MainTex");
        material.SetColor("_Color", new Color(0.7f, 0.3f, 0.2f));
        material.SetTexture("_MainTex", new Texture { name = name + "_texture" });
        Part(prefab, "model", new Vector3(0f, 0.04f, 0f), new Vector3(0.12f, 0.08f, 0.1f), material);
        ObjectDB.instance.m_items.Add(prefab);
        if (cookedFood) ObjectDB.instance.m_creatableFood.Add(drop);
        return prefab;
    }

    /// <summary>
    /// Places a copy of a registered prefab, optionally under a parent and with given network data.
    /// </summary>
    public static GameObject Spawn(string prefab, Transform parent = null, ZDO zdo = null)
    {
        ZNetView.Pending = zdo;
        GameObject spawned = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), parent, false);
        ZNetView.Pending = null;
        return spawned;
    }

    public static Container SpawnBarrel() => Spawn(Barrel).GetComponent<Container>();

    /// <summary>
    /// The effects now playing in the scene, by prefab name.
    /// </summary>
    public static List<string> PlayedEffects() => GameObject.Live
        .Where(go => !go.IsAsset && go.transform.parent == null && go.name.StartsWith("vfx_"))
        .Select(go => go.name.Replace("(Clone)", "")).ToList();

    /// <summary>
    /// A box mesh: eight corners, twelve triangles.
    /// </summary>
    public static Mesh Box(Vector3 size)
    {
        Vector3 e = size * 0.5f;
        var mesh = new Mesh { name = "box" };
        mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)).ToArray();
        mesh.triangles = [0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5];
        mesh.RecalculateBounds();
        return mesh;
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name) { asset = true };
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Asset(string name) => new(name) { asset = true };

    private static Material Plain(string name) => new(name, "_Color");

    /// <summary>
    /// A building piece with its network view, container and destruction effect, and a body.
    /// </summary>
    private static GameObject Piece(string name, Vector3 size, EffectList.EffectData effect)
    {
        GameObject piece = Prefab(name);
        piece.AddComponent<ZNetView>();
        piece.AddComponent<Piece>();
        piece.AddComponent<Container>();
        piece.AddComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs = [effect];
        Part(piece, "body", new Vector3(0f, size.y * 0.5f, 0f), size, Plain(name + "_wood"));
        return piece;
    }

    private static void Part(GameObject owner, string name, Vector3 position, Vector3 size, Material material)
    {
        var part = new GameObject(name);
        part.transform.SetParent(owner.transform, false);
        part.transform.localPosition = position;
        part.AddComponent<MeshFilter>().sharedMesh = Box(size);
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// The window: a root, the container panel with a background and a title in the game's font.
    /// </summary>
    private static void BuildInventoryWindow()
    {
        var gui = new GameObject("InventoryGui", typeof(RectTransform));
        ((RectTransform)gui.transform).sizeDelta = new Vector2(1920f, 1080f);
        RectTransform root = Rect("root", gui.transform, Vector2.zero, new Vector2(1920f, 1080f));
        root.gameObject.SetActive(false);
        RectTransform panel = Rect("Container", root, new Vector2(-200f, 100f), new Vector2(560f, 360f));
        panel.gameObject.SetActive(false);
        RectTransform background = Rect("Bkg", panel, Vector2.zero, new Vector2(560f, 360f));
        background.gameObject.AddComponent<Image>();
        RectTransform title = Rect("Title", panel, new Vector2(0f, 160f), new Vector2(300f, 30f));
        title.gameObject.AddComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "GameFont" };
        gui.AddComponent<InventoryGui>();
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }
}
