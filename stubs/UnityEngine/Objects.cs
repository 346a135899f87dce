/*
 * Stand-in for the Unity engine's object model, written from this project's calls: objects with
 * the engine's null (a destroyed object equals null), GameObjects with a component list and a
 * transform hierarchy, behaviour messages found by name, instantiation that copies a whole
 * hierarchy, and a frame step that advances time and runs Update then LateUpdate. It draws
 * nothing. Destroy takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None }

public class Object
{
    private static int _nextId;
    private readonly int _id = ++_nextId;
    private string _name = "";
    internal bool destroyed;

    public virtual string name { get => _name; set => _name = value; }

    public int GetInstanceID() => _id;

    public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
    public override int GetHashCode() => _id;

    private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Destruction here happens inside this call, unlike Unity, which defers it until after the
    /// current frame's update loop. Code that reads a destroyed object later in the same frame
    /// therefore sees it as null here but as live in Unity.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (Alive(target)) target.DestroyNow();
    }

    internal virtual void DestroyNow() => destroyed = true;

    /// <summary>
    /// The object's root is kept when the stand-in world starts a new scene.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) => ((target as GameObject) ?? ((Component)target).gameObject).kept = true;

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

    /// <summary>
    /// Copies a GameObject with its children and components.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
    {
        // Only a GameObject is accepted here: a component passed as original fails this cast.
        // Unity instead copies that component's whole GameObject and returns the matching
        // component of the copy.
        var source = (GameObject)(object)original;
        var map = new Dictionary<Object, Object>();
        GameObject copy = GameObject.CloneTree(source, map);
        copy.name = source.name + "(Clone)";
        if (parent != null) copy.transform.SetParent(parent, instantiateInWorldSpace);
        GameObject.FinishClone(map);
        if (copy.activeInHierarchy) GameObject.Wake(copy);
        return (T)map[original];
    }

    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in GameObject.Live.ToArray())
        {
            if (go.IsAsset || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
            if (go is T self) found.Add(self);
            foreach (Component component in go.Components) if (component is T match) found.Add(match);
        }
        return found.ToArray();
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> Components = new();
    internal bool asset, kept;
    private bool _activeSelf = true;

    public GameObject() : this("GameObject") { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Live.Add(this);
        var transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
    }

    public Transform transform { get; private set; }
    public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Prefabs of the stand-in world are assets: not part of the scene, never woken or found.
    /// </summary>
    internal bool IsAsset => asset || (transform.parent != null && transform.parent.gameObject.IsAsset);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        Attach(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy && !IsAsset) behaviour.Activate();
        return component;
    }

    private void Attach(Component component)
    {
        component.gameObject = this;
        if (component is Transform t) transform = t;
        Components.Add(component);
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.Components.OfType<T>());
        foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
    }

    /// <summary>
    /// Calls OnEnable or OnDisable down the hierarchy when the object's active state in the
    /// hierarchy changes; a behaviour first enabled is woken first.
    /// </summary>
    public void SetActive(bool value)
    {
        bool was = activeInHierarchy;
        _activeSelf = value;
        ActiveChanged(this, was);
    }

    internal static void ActiveChanged(GameObject go, bool was)
    {
        if (go.IsAsset || was == go.activeInHierarchy) return;
        if (go.activeInHierarchy) Wake(go);
        else foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.Deactivate();
    }

    internal static void Wake(GameObject go)
    {
        foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>()) behaviour.Activate();
    }

    internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name) { _activeSelf = source._activeSelf };
        copy.Components.Clear();
        map[source] = copy;
        foreach (Component component in source.Components)
        {
            var clone = (Component)Activator.CreateInstance(component.GetType(), true);
            copy.Attach(clone);
            map[component] = clone;
        }
        foreach (Transform child in source.transform.Children)
            CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
        return copy;
    }

    /// <summary>
    /// Copies the state of each cloned component: every field of the engine's own components, the
    /// public (serialized) fields of scripts, and none of a behaviour's lifecycle. References to
    /// objects inside the copied hierarchy point at their copies, as the engine does.
    /// </summary>
    internal static void FinishClone(Dictionary<Object, Object> map)
    {
        foreach (var pair in map.ToArray())
        {
            if (pair.Key is not Component source || source is Transform) continue;
            for (Type type = source.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = type.Namespace != null && (type.Namespace.StartsWith("UnityEngine") || type.Namespace == "TMPro");
                    if (type == typeof(MonoBehaviour) || !(field.IsPublic || engine)) continue;
                    object value = field.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    field.SetValue(pair.Value, value);
                }
        }
        foreach (var pair in map)
            if (pair.Key is Transform t)
            {
                var clone = (Transform)pair.Value;
                clone.localPosition = t.localPosition;
                clone.localRotation = t.localRotation;
                clone.localScale = t.localScale;
                if (t is RectTransform r) ((RectTransform)clone).CopyLayout(r);
            }
    }

    internal override void DestroyNow()
    {
        foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
        foreach (Component component in Components.ToArray()) if (component is not Transform) component.DestroyNow();
        transform.parent?.Children.Remove(transform);
        Live.Remove(this);
        transform.destroyed = true;
        destroyed = true;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal override void DestroyNow()
    {
        gameObject.Components.Remove(this);
        destroyed = true;
    }
}

public class Behaviour : Component
{
    private bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy && !gameObject.IsAsset)
            {
                if (value) behaviour.Activate();
                else behaviour.Deactivate();
            }
        }
    }
}

/// <summary>
/// Awake, OnEnable, OnDisable, OnDestroy, Update and LateUpdate are found by name, private ones
/// too, as the engine does.
/// </summary>
public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
    private bool _awake, _active;

    internal void Send(string message)
    {
        Type type = GetType();
        if (!Messages.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(type, message)] = method;
        }
        try { method?.Invoke(this, null); }
        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    /// <summary>
    /// The Start message is never sent in this stub, unlike Unity, which calls Start once before a
    /// behaviour's first Update.
    /// </summary>
    internal void Activate()
    {
        if (destroyed) return;
        if (!_awake) { _awake = true; Send("Awake"); }
        if (!_active && enabled && !destroyed && gameObject.activeInHierarchy) { _active = true; Send("OnEnable"); }
    }

    internal void Deactivate()
    {
        if (!_active) return;
        _active = false;
        Send("OnDisable");
    }

    internal bool Running => _active && !destroyed;

    internal override void DestroyNow()
    {
        Deactivate();
        if (_awake) Send("OnDestroy");
        base.DestroyNow();
    }
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
}

public static class Application
{
    /// <summary>
    /// Settable in this stub, unlike Unity, where isBatchMode is read-only and reflects whether the
    /// player was launched in batch mode.
    /// </summary>
    public static bool isBatchMode { get; set; }
}

/// <summary>
/// The frame step of the stand-in: advances time, then runs Update on every running behaviour and
/// LateUpdate after them.
/// </summary>
public static class EngineLoop
{
    public static void Step(float seconds)
    {
        Time.unscaledTime += seconds;
        foreach (string message in new[] { "Update", "LateUpdate" })
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (behaviour.Running) behaviour.Send(message);
    }
}
