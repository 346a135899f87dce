/*
 * Stand-in for the Unity engine's rendering types, written from this project's calls. Nothing is
 * drawn. A Mesh keeps CPU arrays and computes its bounds; once made unreadable it answers the
 * vertex and index buffer calls from packed float32 positions and 16-bit (or 32-bit) indices, as a
 * GPU-only mesh would. Materials hold named float, colour and texture properties and keywords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position }
    public enum VertexAttributeFormat { Float32, Float16 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles, Lines }

    public sealed class GraphicsBuffer : IDisposable
    {
        private readonly byte[] _data;
        internal GraphicsBuffer(byte[] data) => _data = data;
        public void GetData(Array data) => Buffer.BlockCopy(_data, 0, data, 0, Math.Min(_data.Length, Buffer.ByteLength(data)));
        public void Dispose() { }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private int[] _triangles = Array.Empty<int>();

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Fixed at 1 in this stub, unlike Unity, where subMeshCount can be set and reports the
        /// mesh's actual number of submeshes.
        /// </summary>
        public int subMeshCount => 1;
        /// <summary>
        /// Derived from the vertex count in this stub, unlike Unity, where indexFormat is a
        /// settable property that defaults to UInt16. In Unity, assigning more than 65535 vertices
        /// under UInt16 is an error rather than a switch to 32-bit indices.
        /// </summary>
        public IndexFormat indexFormat => _vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;

        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])_vertices.Clone() : Array.Empty<Vector3>();
            set => _vertices = (Vector3[])value.Clone();
        }

        public int[] triangles
        {
            get => isReadable ? (int[])_triangles.Clone() : Array.Empty<int>();
            set => _triangles = (int[])value.Clone();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Normals and tangents are not kept: nothing reads them back.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        /// <summary>
        /// With markNoLongerReadable the CPU arrays can no longer be read, only the GPU buffers.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

        public SubMeshDescriptor GetSubMesh(int index) =>
            new() { indexStart = 0, indexCount = _triangles.Length, baseVertex = 0, topology = MeshTopology.Triangles };

        public bool HasVertexAttribute(VertexAttribute attribute) => attribute == VertexAttribute.Position && _vertices.Length > 0;
        /// <summary>
        /// These always describe a single position-only stream of 12-byte vertices. In Unity they
        /// report the mesh's real layout, and once the mesh has normals the positions share stream
        /// 0 with them, so the stride grows.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attribute) => 3;
        public int GetVertexAttributeStream(VertexAttribute attribute) => 0;
        public int GetVertexAttributeOffset(VertexAttribute attribute) => 0;
        public int GetVertexBufferStride(int stream) => 12;

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            var data = new float[_vertices.Length * 3];
            for (int i = 0; i < _vertices.Length; i++)
            {
                data[i * 3] = _vertices[i].x; data[i * 3 + 1] = _vertices[i].y; data[i * 3 + 2] = _vertices[i].z;
            }
            return new GraphicsBuffer(Bytes(data));
        }

        public GraphicsBuffer GetIndexBuffer() => new(indexFormat == IndexFormat.UInt32
            ? Bytes(_triangles.Select(i => (uint)i).ToArray())
            : Bytes(_triangles.Select(i => (ushort)i).ToArray()));

        private static byte[] Bytes(Array values)
        {
            var bytes = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new() { name = "UnityWhite" };
    }

    /// <summary>
    /// A shader's properties are the names given when the material is made; a copy has the same.
    /// </summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _properties;
        private readonly HashSet<string> _keywords;

        public Material(string name, params string[] properties)
        {
            this.name = name;
            _properties = properties.ToDictionary(p => p, p => (object)null);
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
        }

        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetColor(string name, Color value) => Set(name, value);
        public Color GetColor(string name) => _properties.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => _properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        private void Set(string name, object value)
        {
            if (HasProperty(name)) _properties[name] = value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
