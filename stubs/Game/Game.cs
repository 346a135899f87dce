/*
 * Stand-in for the host game's types, written from this project's calls and not from the game's
 * code: containers and their inventories, items, the networked object view and its data (one
 * process plays every peer: an RPC runs under the owner's session), the prefab registries, pieces,
 * ships and wagons, destruction effects, the inventory window and the language setting. Methods
 * that the plug-in patches with Harmony are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a over the UTF-16 code units: the same string gives the same number in every run.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return unchecked((int)hash);
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public static class ZDOMan
{
    internal static long Session = 1;
    public static long GetSessionID() => Session;
}

public class ZDO
{
    private static uint _nextId;
    private readonly int m_prefab;
    private readonly Dictionary<string, bool> m_bools = new();
    private long m_owner = ZDOMan.GetSessionID();
    public ZDOID m_uid;

    public ZDO(int prefab)
    {
        m_prefab = prefab;
        m_uid = new ZDOID(ZDOMan.GetSessionID(), ++_nextId);
    }

    public int GetPrefab() => m_prefab;
    public bool GetBool(string name, bool defaultValue = false) => m_bools.TryGetValue(name, out bool value) ? value : defaultValue;
    public void Set(string name, bool value) => m_bools[name] = value;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Set by whoever spawns the object with given data; otherwise Awake makes new data for the
    /// prefab the object's name gives.
    /// </summary>
    internal static ZDO Pending;
    private readonly Dictionary<string, Action<long, object>> m_functions = new();
    private ZDO m_zdo;

    private void Awake()
    {
        string prefab = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
        m_zdo = Pending ?? new ZDO(prefab.GetStableHashCode());
        Pending = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void Register<T>(string name, Action<long, T> handler) => m_functions[name] = (sender, value) => handler(sender, (T)value);
    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>
    /// Delivers the call to the handler of every view of this object, run as on the owner's peer.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        long sender = ZDOMan.Session;
        ZDOMan.Session = m_zdo.GetOwner();
        try
        {
            foreach (ZNetView view in FindObjectsByType<ZNetView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (view.m_zdo == m_zdo && view.m_functions.TryGetValue(method, out var handler)) handler(sender, parameters[0]);
        }
        finally { ZDOMan.Session = sender; }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new();
    public List<ItemDrop> m_creatableFood = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
    public List<ItemDrop> GetAllCreatableFood() => new(m_creatableFood);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, Ammo, Trophy, Misc }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
        }

        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public SharedData m_shared = new();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    public Action m_onChanged;

    public Inventory(int width) => m_width = width;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// One stack of the prefab's item in the first free slot, row by row.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        int slot = 0;
        while (m_inventory.Any(item => item.m_gridPos.y * m_width + item.m_gridPos.x == slot)) slot++;
        var added = new ItemDrop.ItemData
        {
            m_dropPrefab = prefab,
            m_stack = amount,
            m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
            m_gridPos = new Vector2i(slot % m_width, slot / m_width)
        };
        m_inventory.Add(added);
        m_onChanged?.Invoke();
        return added;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        m_inventory.Remove(item);
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 6;
    public Wagon m_wagon;
    private ZNetView m_nview;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_width) { m_onChanged = OnContainerChanged };
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The game saves the inventory here; the stand-in keeps it in memory only.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnContainerChanged() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load() => m_nview != null && m_nview.IsValid();
}

public class Piece : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Wagon : MonoBehaviour { }

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Instantiates each enabled prefab at the given place.
    /// </summary>
    public GameObject[] Create(Vector3 position, Quaternion rotation)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject instance = Object.Instantiate(effect.m_prefab);
            instance.transform.position = position;
            instance.transform.localRotation = rotation;
            created.Add(instance);
        }
        return created.ToArray();
    }
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new();

    /// <summary>
    /// Plays the destruction effects and removes the piece.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Object.Destroy(gameObject);
    }
}

/// <summary>
/// The player's inventory window: the container panel shows while a container is open, and
/// UpdateContainer runs each frame while it does.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    private RectTransform m_container;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_container = (RectTransform)transform.Find("root/Container");
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        transform.Find("root").gameObject.SetActive(true);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        CloseContainer();
        transform.Find("root").gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (m_container.gameObject.activeInHierarchy) UpdateContainer();
    }

    /// <summary>
    /// Closes the panel once the open container is gone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer()
    {
        if (m_currentContainer == null) CloseContainer();
    }
}

public class Localization
{
    public static Localization instance { get; private set; }
    private string m_language = "English";

    public static void Initialize() => instance = new Localization();
    public void SetLanguage(string language) => m_language = language;
    private string GetSelectedLanguage() => m_language;
}
