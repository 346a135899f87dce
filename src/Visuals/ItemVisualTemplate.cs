/*
 * A prepared stand-in for an item prefab's look. TryCreate takes every MeshRenderer or
 * SkinnedMeshRenderer of the prefab that MeshBounds can measure and gives the inactive Root one
 * child per part, with only a MeshFilter and a MeshRenderer sharing the game's mesh and materials,
 * placed as the part sits under the prefab's root. Per part, in the same order, it keeps the
 * bounds, the vertices mapped into the prefab root's space, and the triangle indices, which pile
 * layout and packing measure. Dispose destroys only Root; meshes and materials stay the game's.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace VanillaBarrelPlus.Visuals;

internal sealed class ItemVisualTemplate : IDisposable
{
    private ItemVisualTemplate(GameObject root, Bounds bounds, List<Bounds> parts, List<Vector3[]> vertices, List<int[]> triangles)
    {
        Root = root;
        Bounds = bounds;
        MeshPartBounds = parts.AsReadOnly();
        MeshVertices = vertices.AsReadOnly();
        MeshTriangles = triangles.AsReadOnly();
    }

    /// <summary>
    /// Inactive; every copy instantiates it and activates the copy.
    /// </summary>
    internal GameObject Root { get; private set; }
    /// <summary>
    /// Encloses every part's bounds, in the prefab root's space.
    /// </summary>
    internal Bounds Bounds { get; }
    internal IList<Bounds> MeshPartBounds { get; }
    /// <summary>
    /// Empty for a part whose mesh could not be read, so PileGeometry falls back to its bounds.
    /// </summary>
    internal IList<Vector3[]> MeshVertices { get; }
    /// <summary>
    /// Indices into the same part's vertices.
    /// </summary>
    internal IList<int[]> MeshTriangles { get; }

    /// <summary>
    /// Counts 12 bytes per vertex, 4 per index and 24 per bounds, the overall Bounds included.
    /// </summary>
    internal long RetainedGeometryBytes
    {
        get
        {
            long bytes = (MeshPartBounds.Count + 1) * 24L;
            foreach (Vector3[] vertices in MeshVertices) bytes += vertices.Length * 12L;
            foreach (int[] triangles in MeshTriangles) bytes += triangles.Length * 4L;
            return bytes;
        }
    }

    /// <summary>
    /// Root and its one child per part.
    /// </summary>
    internal int HierarchyObjectCount => MeshPartBounds.Count + 1;

    /// <summary>
    /// False, with template null, when the prefab has no renderer whose mesh MeshBounds can
    /// measure.
    /// </summary>
    internal static bool TryCreate(GameObject prefab, out ItemVisualTemplate template)
    {
        template = null;
        Transform origin = prefab.transform;
        GameObject root = null;
        Bounds total = default;
        var parts = new List<Bounds>();
        var vertices = new List<Vector3[]>();
        var triangles = new List<int[]>();
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer) || !MeshBounds.TryGet(renderer, origin, out Bounds bounds)) continue;
            // Takes the mesh MeshBounds.TryGet measured: the MeshFilter's first, then the skinned
            // one.
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : ((SkinnedMeshRenderer)renderer).sharedMesh;
            // The same mapping MeshBounds.TryGet uses: part space to world, then into the
            // prefab root's space.
            Matrix4x4 toRoot = origin.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            if (root == null)
            {
                root = new GameObject("VBP_Template_" + prefab.name);
                root.SetActive(false);
            }
            var part = new GameObject(renderer.name);
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = toRoot.MultiplyPoint3x4(Vector3.zero);
            part.transform.localRotation = Quaternion.Inverse(origin.rotation) * renderer.transform.rotation;
            part.transform.localScale = new Vector3(toRoot.MultiplyVector(Vector3.right).magnitude,
                toRoot.MultiplyVector(Vector3.up).magnitude, toRoot.MultiplyVector(Vector3.forward).magnitude);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            Vector3[] source = MeshVertexReader.Read(mesh);
            var mapped = new Vector3[source.Length];
            for (int i = 0; i < source.Length; i++) mapped[i] = toRoot.MultiplyPoint3x4(source[i]);
            if (parts.Count == 0) total = bounds;
            else total.Encapsulate(bounds);
            parts.Add(bounds);
            vertices.Add(mapped);
            triangles.Add(MeshVertexReader.ReadTriangles(mesh));
        }
        if (root == null) return false;
        template = new ItemVisualTemplate(root, total, parts, vertices, triangles);
        return true;
    }

    /// <summary>
    /// Gives every renderer of a copy the settings the liquid surface uses.
    /// </summary>
    internal void ApplyVisualOverrides(GameObject copy)
    {
        foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
        }
    }

    /// <summary>
    /// Safe to call twice, because Root is nulled.
    /// </summary>
    public void Dispose()
    {
        if (Root != null) { Object.Destroy(Root); Root = null; }
    }
}
