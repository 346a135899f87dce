/*
 * Renders the liquid inside an opened barrel and reads positions and triangle indices from meshes
 * whose data may exist only in GPU buffers. LiquidProfile loads colour, smoothness and emission
 * per item name from an embedded tab-separated table, once, the first time the class is used.
 * LiquidContentsVisual.TryCreate takes a profile, picks a source material (the item's own texture,
 * the bathtub's water, or honey's or the item's material), copies and tints it, and attaches a
 * procedurally built disc-and-wall mesh at the lid anchor. MeshVertexReader caches one decoded
 * result per mesh, and MeshBounds maps a renderer's mesh bounds into another transform's local
 * space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace VanillaBarrelPlus.Visuals
{
    internal struct PileTriangle
    {
        internal Vector2 A, B, C;
        /// <summary>
        /// Z component of the 3D cross product: positive when b lies counter-clockwise of a,
        /// negative when clockwise, zero when they are collinear.
        /// </summary>
        internal static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
        internal bool Contains(Vector2 point)
        {
            var ab = Cross(B - A, point - A);
            var bc = Cross(C - B, point - B);
            var ca = Cross(A - C, point - C);
            // The point is inside when all three edge tests share a sign, so either winding works
            // and points on an edge count as inside. Example A(0,0), B(1,0), C(0,1), point
            // (0.25,0.25): ab=0.25, bc=0.5, ca=0.25, all positive, so inside.
            return (ab >= 0.0f && bc >= 0.0f && ca >= 0.0f) || (ab <= 0.0f && bc <= 0.0f && ca <= 0.0f);
        }
    }

    /// <summary>
    /// One row of the liquid table, shared read-only by every barrel showing that item.
    /// </summary>
    internal sealed class LiquidProfile
    {
        internal readonly Color Color;
        internal readonly float Smoothness, Emission;
        internal readonly bool UseItemTexture;
        internal readonly bool SpillsOnBreak;
        /// <summary>
        /// Both fractions are of the mouth diameter and are used by CreateSurface. For a diameter
        /// of 0.8 the radius is 0.396 and the surface sits 0.012 above the anchor.
        /// </summary>
        internal const float RadiusFraction = 0.495f;
        internal const float SurfaceFraction = 0.015f;

        /// <summary>
        /// Expected columns: name, red, green, blue, smoothness, emission. Alpha is always 1.
        /// </summary>
        LiquidProfile(string[] columns)
        {
            // Names starting with MeadBase, or exactly BarleyWineBase, ask for the item's own
            // texture. Those rows and Honey set SpillsOnBreak.
            UseItemTexture = columns[0].StartsWith("MeadBase", StringComparison.OrdinalIgnoreCase) ||
                             columns[0].Equals("BarleyWineBase", StringComparison.OrdinalIgnoreCase);
            SpillsOnBreak = UseItemTexture || columns[0].Equals("Honey", StringComparison.OrdinalIgnoreCase);
            Color = new Color(Number(columns[1]), Number(columns[2]), Number(columns[3]), 1.0f);
            Smoothness = Number(columns[4]);
            Emission = Number(columns[5]);
        }

        /// <summary>
        /// Null means no liquid: the name is null or not in the table, or it is Honey while
        /// Plugin.HoneyAsLiquid is off.
        /// </summary>
        internal static LiquidProfile For(string prefabName)
        {
            if (!Plugin.HoneyAsLiquid && string.Equals(prefabName, "Honey", StringComparison.OrdinalIgnoreCase))
                return null;
            return prefabName != null && Profiles.TryGetValue(prefabName, out var profile) ? profile : null;
        }

        /// <summary>
        /// Invariant culture, so a value such as 0.85 parses the same under any system locale.
        /// </summary>
        static float Number(string value) { return float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// The static initializer runs Load once. A missing resource, a short row, a bad number or
        /// a repeated name makes it throw a TypeInitializationException, and the class stays
        /// unusable afterwards.
        /// </summary>
        static readonly Dictionary<string, LiquidProfile> Profiles = Load();
        static Dictionary<string, LiquidProfile> Load()
        {
            // Keys are case-insensitive, which matches the comparisons in the constructor and in
            // For.
            var result = new Dictionary<string, LiquidProfile>(StringComparer.OrdinalIgnoreCase);
            const string resourcePath = "VanillaBarrelPlus.Resources.liquid-items.tsv";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            using (var reader = new StreamReader(stream))
            {
                // Discards the header row.
                reader.ReadLine();
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var columns = line.Split('\t');
                    // Add throws on a repeated name, including names that differ only in case.
                    result.Add(columns[0], new LiquidProfile(columns));
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Owns the GameObject, mesh and material it creates. Dispose destroys all three.
    /// </summary>
    internal sealed class LiquidContentsVisual : IDisposable
    {
        internal sealed class SurfaceData
        {
            internal Vector3[] Vertices;
            internal Vector2[] Uv;
            internal int[] Triangles;
        }

        /// <summary>
        /// Segments vertices go around each ring and Rings rings go out from the centre. That gives
        /// 1 + 4*48 + 48 = 241 vertices and 1296 indices (432 triangles).
        /// </summary>
        const int Segments = 48, Rings = 4;
        GameObject _root;
        Mesh _mesh;
        Material _material;

        /// <summary>
        /// On any exception the partial visual is disposed, visual is null, a warning is logged
        /// once per item name, and false is returned.
        /// </summary>
        internal static bool TryCreate(Transform parent, BarrelLidVisual lid, LiquidProfile profile,
                                       GameObject itemPrefab, uint seed, out LiquidContentsVisual visual)
        {
            visual = new LiquidContentsVisual();
            try
            {
                // Material choice, in order: the item's textured material (only when the profile
                // asks for it), then the bathtub's water material, then honey's material (or the
                // item's own if Honey is not in ObjectDB).
                var textureSource = profile.UseItemTexture ? FindItemMaterial(itemPrefab, true) : null;
                var textured = textureSource != null;
                if (textureSource == null) textureSource = FindWaterMaterial();
                // water is true only when the bathtub material was taken. It later decides whether
                // _Color becomes white.
                var water = textureSource != null && !textured;
                if (textureSource == null) textureSource = FindItemMaterial(itemPrefab, false);
                if (textureSource == null) throw new InvalidOperationException("No suitable liquid material");

                visual._material = CreateMaterial(textureSource, profile, water, textured);
                visual._root = new GameObject("VBP_LiquidContents");
                // Kept inactive while being built, and activated only when every step has
                // succeeded.
                visual._root.SetActive(false);
                visual._root.transform.SetParent(parent, false);
                visual._root.transform.localPosition = lid.Anchor;

                var data = CreateSurface(lid.MouthDiameter, seed);
                visual._mesh = new Mesh { name = "VBP_LiquidSurface" };
                visual._mesh.vertices = data.Vertices;
                visual._mesh.uv = data.Uv;
                visual._mesh.triangles = data.Triangles;
                var colors = new Color[data.Vertices.Length];
                for (int i = 0; i < colors.Length; ++i) colors[i] = Color.white;
                visual._mesh.colors = colors;
                // Normals, tangents and bounds are computed from the vertices and triangles set
                // above, so they must follow those assignments.
                visual._mesh.RecalculateNormals();
                visual._mesh.RecalculateTangents();
                visual._mesh.RecalculateBounds();

                visual._root.AddComponent<MeshFilter>().sharedMesh = visual._mesh;
                var renderer = visual._root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = visual._material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = true;
                renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
                // Uses the world y of the root, which is only correct after the parent and the
                // anchor position have been applied.
                SetFloat(visual._material, "_WaterLevel", visual._root.transform.position.y);
                visual._root.SetActive(true);
                return true;
            }
            catch (Exception ex)
            {
                visual.Dispose(); visual = null;
                VisualDiagnostics.WarnOnce("liquid:" + itemPrefab.name,
                    "Liquid display skipped for " + itemPrefab.name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when ZNetScene is not ready or has no bathtub prefab. Otherwise it returns
        /// the first material that has all three water properties.
        /// </summary>
        static Material FindWaterMaterial()
        {
            var bathtub = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_bathtub") : null;
            if (bathtub == null) return null;
            foreach (var renderer in bathtub.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    if (material != null && material.HasProperty("_ColorTop") &&
                        material.HasProperty("_ColorBottom") && material.HasProperty("_WaveHeight"))
                        return material;
            return null;
        }

        /// <summary>
        /// When useItem is true, it searches the item and requires a non-null _MainTex. When false,
        /// it searches the Honey prefab (falling back to the item if Honey is missing) and skips
        /// the texture check.
        /// </summary>
        static Material FindItemMaterial(GameObject itemPrefab, bool useItem)
        {
            var honey = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Honey") : null;
            foreach (var renderer in (useItem || honey == null ? itemPrefab : honey).GetComponentsInChildren<MeshRenderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    if (material != null && material.HasProperty("_Color") &&
                        material.HasProperty("_Glossiness") && (!useItem ||
                        (material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null)))
                        return material;
            return null;
        }

        /// <summary>
        /// Works on a copy, so the shared source material is untouched. Every property is set only
        /// if the shader has it.
        /// </summary>
        static Material CreateMaterial(Material source, LiquidProfile profile, bool water, bool textured)
        {
            var material = new Material(source) { name = "VBP_LiquidMaterial" };
            // Textured copies keep their own colour, water is neutral white, and the remaining
            // path takes the profile colour.
            SetColor(material, "_Color", textured ? source.GetColor("_Color") : (water ? Color.white : profile.Color));
            SetFloat(material, "_Glossiness", profile.Smoothness);
            SetFloat(material, "_Metallic", 0.0f);
            SetFloat(material, "_WaveHeight", 0.0f);
            SetFloat(material, "_WaveFoam", 0.0f);
            SetFloat(material, "_FoamDepth", 0.0f);
            SetFloat(material, "_DepthFade", 0.025f);
            SetFloat(material, "_ShoreFade", 0.005f);
            SetFloat(material, "_RefractionMax", 0.002f);
            SetFloat(material, "_RefractionScale", 0.02f);
            SetFloat(material, "_NormalPower", 0.14f);
            SetColor(material, "_ColorTop", profile.Color);
            // Color times a float also scales alpha. Colour (0.8,0.6,0.2,1) gives a bottom of
            // (0.52,0.39,0.13,0.65).
            SetColor(material, "_ColorBottom", profile.Color * 0.65f);
            SetColor(material, "_ColorBottomShallow", profile.Color * 0.85f);
            SetColor(material, "_SurfaceColor", profile.Color);
            SetColor(material, "_FoamColor", new Color(0f, 0f, 0f, 0f));
            SetColor(material, "_EmissionColor", profile.Color * profile.Emission);
            // The keyword is toggled so emission is on only when the profile's Emission is above
            // zero.
            if (profile.Emission > 0.0f) material.EnableKeyword("_EMISSION");
            else material.DisableKeyword("_EMISSION");
            // On the flat-colour path, the main texture becomes white and the normal and emission
            // maps are cleared, so only the tint shows.
            if (!water && !textured)
            {
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
                material.DisableKeyword("_NORMALMAP");
            }
            return material;
        }

        static void SetFloat(Material material, string name, float value)
        {
            if (material.HasProperty(name)) material.SetFloat(name, value);
        }

        static void SetColor(Material material, string name, Color value)
        {
            if (material.HasProperty(name)) material.SetColor(name, value);
        }

        /// <summary>
        /// Builds a disc at surfaceOffset above the origin, plus a short vertical skirt hanging
        /// 0.12*diameter below its rim.
        /// </summary>
        internal static SurfaceData CreateSurface(float diameter, uint seed)
        {
            // Rejects NaN, infinite, zero and negative diameters before any array is sized.
            if (float.IsNaN(diameter) || float.IsInfinity(diameter) || diameter <= 0.0f)
                throw new ArgumentOutOfRangeException("diameter");
            var radius = diameter * LiquidProfile.RadiusFraction;
            var surfaceOffset = diameter * LiquidProfile.SurfaceFraction;
            // With 48 segments and 4 rings, the outermost ring starts at index 145 and the wall
            // ring at index 193.
            const int surfaceStart = 1 + (Rings - 1) * Segments;
            const int wallStart = 1 + Rings * Segments;
            var data = new SurfaceData
            {
                Vertices = new Vector3[1 + Rings * Segments + Segments],
                Uv = new Vector2[1 + Rings * Segments + Segments],
                Triangles = new int[(3 * Segments) + (Rings - 1) * 2 * 3 * Segments + 3 * 2 * Segments]
            };
            data.Vertices[0] = new Vector3(0.0f, surfaceOffset, 0.0f);
            data.Uv[0] = new Vector2(0.5f, 0.5f);
            // Only the low 16 bits of the seed count, mapped to 0..2π, so seeds that differ only
            // above bit 15 ripple identically.
            var phase = (seed & 65535u) / 65535.0 * Math.PI * 2.0;
            for (int ring = 1; ring <= Rings; ++ring)
            {
                for (int side = 0; side < Segments; ++side)
                {
                    var angle = side * Math.PI * 2.0 / Segments;
                    // frac takes the values 0.25, 0.5, 0.75 and 1 from the inner ring to the rim.
                    var frac = ring / (float)Rings;
                    var x = (float)Math.Cos(angle) * radius * frac;
                    var z = (float)Math.Sin(angle) * radius * frac;
                    // Amplitude is at most 0.001*diameter times (1-frac). The rim has no ripple,
                    // so it meets the wall exactly, and ring 1 varies by at most 0.00075*diameter.
                    float ripple = (float)(Math.Sin(x / diameter * 32.0 + phase)
                                         * Math.Sin(z / diameter * 27.0 - phase))
                                 * diameter * 0.001f * (1.0f - frac);
                    // Ring r, side s is stored at 1 + (r-1)*48 + s. Index 0 is the centre.
                    var index = 1 + (ring - 1) * Segments + side;
                    data.Vertices[index] = new Vector3(x, surfaceOffset + ripple, z);
                    // Planar mapping from the top. Because the radius is 0.495 of the diameter,
                    // the UVs stay within 0.005..0.995.
                    data.Uv[index] = new Vector2(x / diameter + 0.5f, z / diameter + 0.5f);
                    if (ring == Rings)
                    {
                        // The wall vertex has the rim's x and z, dropped by 0.12*diameter, and
                        // reuses the rim's UV.
                        data.Vertices[wallStart + side] = new Vector3(x, surfaceOffset - diameter * 0.12f, z);
                        data.Uv[wallStart + side] = data.Uv[index];
                    }
                }
            }
            // Each side adds 3 + 3*6 + 6 = 27 indices, and 27*48 = 1296, which fills the array
            // exactly.
            int triangle = 0;
            for (int side = 0; side < Segments; ++side)
            {
                // Wraps around, so the last segment connects back to side 0.
                var next = (side + 1) % Segments;
                // The centre fan uses the order centre, next, side. The ring and wall quads keep
                // the same order.
                data.Triangles[triangle++] = 0;
                data.Triangles[triangle++] = 1 + next;
                data.Triangles[triangle++] = 1 + side;
                for (int ring = 1; ring < Rings; ++ring)
                {
                    var inner = 1 + (ring - 1) * Segments;
                    var outer = inner + Segments;
                    data.Triangles[triangle++] = inner + side;
                    data.Triangles[triangle++] = outer + next;
                    data.Triangles[triangle++] = outer + side;
                    data.Triangles[triangle++] = inner + side;
                    data.Triangles[triangle++] = inner + next;
                    data.Triangles[triangle++] = outer + next;
                }
                // Joins the rim ring to the wall ring with two triangles per segment.
                data.Triangles[triangle++] = surfaceStart + side;
                data.Triangles[triangle++] = surfaceStart + next;
                data.Triangles[triangle++] = wallStart + side;
                data.Triangles[triangle++] = surfaceStart + next;
                data.Triangles[triangle++] = wallStart + next;
                data.Triangles[triangle++] = wallStart + side;
            }
            return data;
        }

        /// <summary>
        /// Safe to call more than once, because each field is nulled. Object.Destroy is deferred to
        /// the end of the frame, so the root is deactivated first to hide it at once.
        /// </summary>
        public void Dispose()
        {
            if (_root != null) { _root.SetActive(false); Object.Destroy(_root); _root = null; }
            if (_mesh != null) { Object.Destroy(_mesh); _mesh = null; }
            if (_material != null) { Object.Destroy(_material); _material = null; }
        }
    }

    internal static class MeshVertexReader
    {
        sealed class Cached
        {
            internal Vector3[] Points;
            internal int[] Triangles;
        }

        /// <summary>
        /// Keyed by Mesh instance without keeping meshes alive. Clear swaps in a fresh table, which
        /// forces every mesh to be read again.
        /// </summary>
        static ConditionalWeakTable<Mesh, Cached> Cache = new ConditionalWeakTable<Mesh, Cached>();
        internal static void Clear() { Cache = new ConditionalWeakTable<Mesh, Cached>(); }
        /// <summary>
        /// ReadUncached runs once per mesh. A failure is cached as an empty array and is not
        /// retried until Clear.
        /// </summary>
        internal static Vector3[] Read(Mesh mesh)
        {
            return Cache.GetValue(mesh, ReadUncached).Points;
        }

        /// <summary>
        /// Triangles are filled in lazily on the cached entry. An empty result from a failure is
        /// cached as well.
        /// </summary>
        internal static int[] ReadTriangles(Mesh mesh)
        {
            var cached = Cache.GetValue(mesh, ReadUncached);
            if (cached.Triangles != null) return cached.Triangles;
            try
            {
                if (mesh.isReadable) return cached.Triangles = mesh.triangles;
                var submeshes = new List<SubMeshDescriptor>();
                int indices = 0;
                for (int i = 0; i < mesh.subMeshCount; ++i)
                {
                    var submesh = mesh.GetSubMesh(i);
                    // Non-triangle submeshes (lines, points) are skipped and contribute no
                    // indices.
                    if (submesh.topology != MeshTopology.Triangles) continue;
                    submeshes.Add(submesh);
                    // Reads from the start of the buffer to the furthest end of any triangle
                    // submesh. For submeshes at 0+300 and 300+600 that is 900 indices, or 1800
                    // bytes in 16-bit format.
                    indices = Math.Max(indices, checked(submesh.indexStart + submesh.indexCount));
                }
                bool wide = mesh.indexFormat == IndexFormat.UInt32;
                int byteCount = checked(indices * (wide ? 4 : 2));
                // Rejects an empty read and anything above 32 MiB.
                if (byteCount <= 0 || byteCount > 32 * 1024 * 1024) throw new InvalidOperationException("Unexpected index buffer size");
                var bytes = new byte[byteCount];
                using (var indexBuffer = mesh.GetIndexBuffer())
                {
                    if (indexBuffer == null) throw new InvalidOperationException("No GPU index buffer");
                    indexBuffer.GetData(bytes);
                }
                var triangles = new List<int>();
                // Each submesh's baseVertex is applied during decoding, and the result is checked
                // against the mesh's vertexCount.
                foreach (var submesh in submeshes)
                    triangles.AddRange(DecodeTriangles(bytes, wide, submesh.indexStart, submesh.indexCount,
                                                       submesh.baseVertex, mesh.vertexCount));
                VisualDiagnostics.InfoOnce("gpu-indices:" + mesh.GetInstanceID(),
                    "Read GPU triangles for " + mesh.name + ": " + (triangles.Count / 3));
                return cached.Triangles = triangles.ToArray();
            }
            catch (Exception ex)
            {
                VisualDiagnostics.WarnOnce("mesh-triangles:" + mesh.GetInstanceID(),
                    "Using hull coverage for " + mesh.name + ": " + ex.Message);
                return cached.Triangles = Array.Empty<int>();
            }
        }

        /// <summary>
        /// start and count are in indices, not bytes. Values are read in machine byte order.
        /// </summary>
        internal static int[] DecodeTriangles(byte[] bytes, bool wide, int start, int count, int baseVertex, int vertexCount)
        {
            int width = wide ? 4 : 2;
            // The long arithmetic keeps the bounds check from overflowing. Example: 16-bit, start
            // 3, count 6 needs at least 18 bytes.
            if (start < 0 || count < 0 || count % 3 != 0 || vertexCount < 0 ||
                ((long)start + count) * width > bytes.Length) throw new ArgumentException("Invalid triangle layout");
            var result = new int[count];
            for (int i = 0; i < count; ++i)
            {
                var offset = checked((start + i) * width);
                long value = wide ? BitConverter.ToUInt32(bytes, offset) : BitConverter.ToUInt16(bytes, offset);
                value += baseVertex;
                // After baseVertex is added, every index must lie in [0, vertexCount), otherwise
                // the whole submesh fails.
                if (value < 0 || value >= vertexCount) throw new ArgumentException("Triangle vertex is out of bounds");
                result[i] = (int)value;
            }
            return result;
        }

        /// <summary>
        /// Readable meshes use the CPU copy. Otherwise positions are decoded from the GPU vertex
        /// stream that holds them.
        /// </summary>
        static Cached ReadUncached(Mesh mesh)
        {
            try
            {
                if (mesh.isReadable) return new Cached { Points = mesh.vertices };

                const VertexAttribute position = VertexAttribute.Position;
                if (!mesh.HasVertexAttribute(position)) throw new InvalidOperationException("No positions");
                var format = mesh.GetVertexAttributeFormat(position);
                // Only 32-bit or 16-bit float positions with at least three components are
                // accepted.
                bool half = format == VertexAttributeFormat.Float16;
                if ((!half && format != VertexAttributeFormat.Float32) ||
                    mesh.GetVertexAttributeDimension(position) < 3)
                    throw new InvalidOperationException("Unsupported position format: " + format);
                int stream = mesh.GetVertexAttributeStream(position);
                // stride is the size of one vertex in that stream, and offset is where the
                // position begins inside it.
                int stride = mesh.GetVertexBufferStride(stream);
                int offset = mesh.GetVertexAttributeOffset(position);
                int byteCount = checked(mesh.vertexCount * stride);
                if (byteCount <= 0 || byteCount > 32 * 1024 * 1024) throw new InvalidOperationException("Unexpected vertex buffer size");
                var bytes = new byte[byteCount];
                using (var buffer = mesh.GetVertexBuffer(stream))
                {
                    if (buffer == null) throw new InvalidOperationException("No GPU vertex buffer");
                    buffer.GetData(bytes);
                }
                var result = Decode(bytes, mesh.vertexCount, stride, offset, half);
                var bounds = mesh.bounds;
                // Bounds.Expand grows the size, so each side moves out by half the amount. A
                // diagonal of 2 gives 0.02, or 0.01 per side, and never less than 0.001 in total.
                bounds.Expand(Mathf.Max(0.001f, bounds.size.magnitude * 0.01f));
                // A single point outside the declared bounds rejects the whole read as a misread
                // layout.
                foreach (var point in result) if (!bounds.Contains(point))
                    throw new InvalidOperationException("Vertex outside declared bounds");
                VisualDiagnostics.InfoOnce("gpu-mesh:" + mesh.GetInstanceID(),
                    "Read GPU vertices for " + mesh.name + ": " + result.Length);
                return new Cached { Points = result };
            }
            catch (Exception ex)
            {
                VisualDiagnostics.WarnOnce("mesh-bounds:" + mesh.GetInstanceID(), "Using conservative bounds for " +
                    mesh.name + ": " + ex.Message);
                // Empty points mean no vertex data for this mesh, and that result stays cached.
                return new Cached { Points = Array.Empty<Vector3>() };
            }
        }

        internal static Vector3[] Decode(byte[] bytes, int count, int stride, int offset, bool half)
        {
            int width = half ? 2 : 4;
            // The stride must hold three components and the offset must leave room for them. The
            // buffer must cover count*stride bytes.
            if (count < 0 || stride < width * 3 || offset < 0 || offset > stride - width * 3 ||
                (long)count * stride > bytes.Length) throw new ArgumentException("Invalid vertex layout");
            var result = new Vector3[count];
            for (int i = 0; i < count; ++i)
            {
                // Example: float32, stride 32, offset 12. Vertex 2 has x at byte 76, y at 80 and z
                // at 84.
                int cursor = i * stride + offset;
                var point = new Vector3(ReadFloat(bytes, cursor, half),
                                        ReadFloat(bytes, cursor + width, half),
                                        ReadFloat(bytes, cursor + width * 2, half));
                // A NaN or infinite component rejects the whole decode.
                if (float.IsNaN(point.x) || float.IsInfinity(point.x) ||
                    float.IsNaN(point.y) || float.IsInfinity(point.y) ||
                    float.IsNaN(point.z) || float.IsInfinity(point.z)) throw new ArgumentException("Non-finite vertex");
                result[i] = point;
            }
            return result;
        }

        static float ReadFloat(byte[] bytes, int offset, bool half)
        {
            // Half-precision layout: sign in bit 15, a 5-bit exponent with bias 15, and a 10-bit
            // fraction.
            if (!half) return BitConverter.ToSingle(bytes, offset);
            ushort bits = BitConverter.ToUInt16(bytes, offset);
            int exponent = (bits >> 10) & 0x1f, fraction = bits & 0x3ff;
            // 0x3C00 has exponent 15 and fraction 0, giving 1.0. An exponent of 0 gives subnormals
            // of fraction*2^-24, and 31 gives infinity or NaN.
            float value = exponent == 31 ? (fraction == 0 ? float.PositiveInfinity : float.NaN)
                : exponent == 0 ? fraction * (float)Math.Pow(2.0, -24.0)
                : (float)Math.Pow(2.0, exponent - 15) * (1.0f + fraction / 1024.0f);
            return (bits & 0x8000) == 0 ? value : -value;
        }
    }

    internal static class MeshBounds
    {
        /// <summary>
        /// Transforms all eight corners and encapsulates them, so the result stays axis-aligned and
        /// can be looser than a tight fit. A unit cube turned 45° about y gets x and z extents of
        /// about 0.707 instead of 0.5.
        /// </summary>
        internal static Bounds Transform(Bounds source, Matrix4x4 matrix)
        {
            var center = source.center;
            var extents = source.extents;
            // Starts as a zero-size box at the transformed centre so that encapsulation grows from
            // there.
            var result = new Bounds(matrix.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; ++i)
            {
                // Bits 0, 1 and 2 of i choose the sign of the x, y and z extents.
                var corner = center + new Vector3((i & 1) == 0 ? -extents.x : extents.x,
                                                   (i & 2) == 0 ? -extents.y : extents.y,
                                                   (i & 4) == 0 ? -extents.z : extents.z);
                result.Encapsulate(matrix.MultiplyPoint3x4(corner));
            }
            return result;
        }

        /// <summary>
        /// A MeshFilter's mesh is used ahead of a SkinnedMeshRenderer's, and other renderers return
        /// false.
        /// </summary>
        internal static bool TryGet(Renderer renderer, Transform relativeTo, out Bounds bounds)
        {
            Mesh mesh = null;
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter != null) mesh = filter.sharedMesh;
            else if (renderer is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
            if (mesh == null) { bounds = default(Bounds); return false; }
            // Maps renderer-local space to world space, then world space into relativeTo's local
            // space.
            bounds = Transform(mesh.bounds, relativeTo.worldToLocalMatrix * renderer.transform.localToWorldMatrix);
            // bounds is still assigned when the result is false, that is, when the diagonal is
            // 0.001 or less.
            return bounds.size.sqrMagnitude > 0.000001f;
        }
    }
}
