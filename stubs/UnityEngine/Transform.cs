/*
 * Stand-in for the Unity engine's Transform and RectTransform, written from this project's calls:
 * a parent and children, local position, rotation and scale, the matrices between local and world
 * space, and the rectangle layout (anchors, pivot, anchored position, size, offsets) that the
 * checkbox code sets and reads back.
 */
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform _parent;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => _parent;
    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];

    public Matrix4x4 localToWorldMatrix =>
        (_parent != null ? _parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Quaternion rotation => _parent != null ? _parent.rotation * localRotation : localRotation;

    public Vector3 position
    {
        get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
        set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
    }

    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

    /// <summary>
    /// Keeping the world pose keeps position and rotation; scale stays local.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        Vector3 world = position;
        Quaternion worldRotation = rotation;
        bool was = gameObject.activeInHierarchy;
        _parent?.Children.Remove(this);
        _parent = parent;
        parent?.Children.Add(this);
        if (worldPositionStays)
        {
            position = world;
            localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * worldRotation : worldRotation;
        }
        GameObject.ActiveChanged(gameObject, was);
    }

    /// <summary>
    /// A path of child names separated by '/'.
    /// </summary>
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current.Children.Find(child => child.name == part);
            if (current == null) return null;
        }
        return current;
    }
}

public sealed class RectTransform : Transform
{
    private Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f), _pivot = new(0.5f, 0.5f), _sizeDelta = new(100f, 100f);

    public Vector2 anchorMin { get => _anchorMin; set => Keep(() => _anchorMin = value); }
    public Vector2 anchorMax { get => _anchorMax; set => Keep(() => _anchorMax = value); }
    public Vector2 pivot { get => _pivot; set => Keep(() => _pivot = value); }
    public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

    /// <summary>
    /// The pivot's place relative to the point the anchors give inside the parent's rectangle.
    /// </summary>
    public Vector2 anchoredPosition
    {
        get => (Vector2)localPosition - AnchorPoint();
        set
        {
            Vector2 point = AnchorPoint() + value;
            localPosition = new Vector3(point.x, point.y, localPosition.z);
        }
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Mul(_sizeDelta, _pivot);
        set
        {
            Vector2 max = offsetMax;
            SetOffsets(value, max);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Mul(_sizeDelta, Vector2.one - _pivot);
        set
        {
            Vector2 min = offsetMin;
            SetOffsets(min, value);
        }
    }

    public Rect rect
    {
        get
        {
            Vector2 size = Size();
            return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>
    /// Bottom left, top left, top right, bottom right, in world space.
    /// </summary>
    public void GetWorldCorners(Vector3[] corners)
    {
        Rect r = rect;
        Matrix4x4 matrix = localToWorldMatrix;
        corners[0] = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
        corners[1] = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
        corners[2] = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
        corners[3] = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
    }

    internal void CopyLayout(RectTransform source)
    {
        _anchorMin = source._anchorMin; _anchorMax = source._anchorMax; _pivot = source._pivot; _sizeDelta = source._sizeDelta;
    }

    private void SetOffsets(Vector2 min, Vector2 max)
    {
        _sizeDelta = max - min;
        anchoredPosition = min + Mul(_sizeDelta, _pivot);
    }

    private Rect ParentRect() => parent is RectTransform r ? r.rect : new Rect(0f, 0f, 0f, 0f);

    private Vector2 Size()
    {
        Rect p = ParentRect();
        return _sizeDelta + Mul(_anchorMax - _anchorMin, new Vector2(p.width, p.height));
    }

    private Vector2 AnchorPoint()
    {
        Rect p = ParentRect();
        Vector2 anchor = _anchorMin + Mul(_anchorMax - _anchorMin, _pivot);
        return new Vector2(p.x + anchor.x * p.width, p.y + anchor.y * p.height);
    }

    /// <summary>
    /// Changing anchors or pivot keeps the anchored position, as the engine does.
    /// </summary>
    private void Keep(System.Action change)
    {
        Vector2 anchored = anchoredPosition;
        change();
        anchoredPosition = anchored;
    }

    private static Vector2 Mul(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
}
