/*
 * These tests call the display rules directly, with no scene cycle. They cover which items may
 * pile and with what tuning, and how the displayed stack is chosen from an inventory. They also
 * cover the geometry that fits and places pile copies, and the decoding of raw vertex and index
 * buffers. Liquid profiles, the liquid surface mesh and translation lookups are tested last. Items
 * come from World.Item, and Set changes a plug-in setting before a case runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using VanillaBarrelPlus.Barrel;
using VanillaBarrelPlus.Localization;
using VanillaBarrelPlus.Visuals;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace VanillaBarrelPlus.Tests;

public class RulesTests : WorldTest
{
    [Theory]
    [InlineData("")]
    [InlineData("DragonEgg")]
    [InlineData("TrophyDeer")]
    [InlineData("Iron")]
    [InlineData("MeadBaseTasty")]
    [InlineData("Sausages", true)]
    public void PileLayoutRefusesExcludedNamesAndPreparedFood(string name, bool prepared = false)
        => Assert.Null(PileLayout.For(name, ItemType.Material, prepared));

    [Theory]
    [InlineData("Wood", false)]
    [InlineData("RoundLog", false)]
    [InlineData("FishRaw", true)]
    [InlineData("RawMeat", true)]
    [InlineData("Oat", true)]
    [InlineData("Honey", true)]
    public void PileLayoutAllowsWoodFishAndPlainPreparedFood(string name, bool prepared)
    {
        // Honey only piles while HoneyAsLiquid is off, as LiquidProfileForNamesInTheTable shows,
        // so the setting is cleared before any case runs.
        Set("HoneyAsLiquid", false);
        Assert.NotNull(PileLayout.For(name, ItemType.Material, prepared));
    }

    [Theory]
    [InlineData("Resin", ItemType.Consumable, true)]
    [InlineData("ArrowWood", ItemType.OneHandedWeapon, false)]
    [InlineData("Resin", ItemType.Ammo, false)]
    [InlineData("ArrowWood", ItemType.Ammo, true)]
    [InlineData("FishingBaitOcean", ItemType.Misc, true)]
    [InlineData("TurretBolt", ItemType.Trophy, true)]
    public void PileLayoutTypeRules(string name, ItemType type, bool piled) =>
        Assert.Equal(piled, PileLayout.For(name, type, false) != null);

    [Theory]
    [InlineData("Snowberries", 16, 12, 3)]
    [InlineData("MushroomJotunPuffs", 16, 12, 3)]
    [InlineData("Resin", 20, 14, 4)]
    public void PileLayoutDefaultCountsAreCompactForBerriesAndMushrooms(string name, int copies, int outer, int middle)
    {
        PileLayout layout = PileLayout.For(name, ItemType.Material, false);
        // Berries and mushrooms expect 16 copies, 12 in the outer ring and 3 in the middle,
        // against 20, 14 and 4 for Resin. EdgeUnderlayCopies is expected to equal the outer ring
        // count.
        Assert.Equal((copies, outer, middle, outer), (layout.Copies, layout.OuterRingCount, layout.MiddleRingCount, layout.EdgeUnderlayCopies));
    }

    [Theory]
    [InlineData("tinore", 10, 5, 0.66f)]
    [InlineData("CopperOre", 10, 5, 0.73f)]
    [InlineData("FlametalOreNew", 10, 5, 0.73f)]
    [InlineData("TrollHide", 12, 6, 0.48f)]
    [InlineData("LoxPelt", 12, 6, 0.48f)]
    [InlineData("IronScrap", 14, 8, 0.52f)]
    [InlineData("FineWood", 80, 0, 0.48f)]
    [InlineData("ArrowFire", 64, 24, 0.5f)]
    [InlineData("HareMeat", 10, 5, 0.93f)]
    [InlineData("Resin", null, null, 0.46f)]
    [InlineData(null, null, null, 0.46f)]
    public void PileItemTuningResolvesExactNamesThenFamilies(string name, int? upper, int? edge, float footprint)
    {
        PileItemTuning tuning = PileItemTuning.For(name);
        // Exact names are looked up before families, and "tinore" still matches even though it is
        // all lower case. Copper and flametal ore share 0.73. Resin and null both fall through to
        // no copy counts and a footprint of 0.46.
        Assert.Equal((upper, edge, footprint), (tuning.UpperCopies, tuning.EdgeCopies, tuning.MaximumFootprint));
    }

    private static ItemDrop.ItemData Put(Inventory inventory, string name, int count, int x, int y)
    {
        // AddItem chooses its own slot, so the grid position is overwritten to put the stack
        // exactly where the test wants it.
        ItemDrop.ItemData item = inventory.AddItem(World.Item(name), count);
        item.m_gridPos = new Vector2i(x, y);
        return item;
    }

    [Fact]
    public void MostAbundantItemAddsStacksIgnoringCaseAndKeepsTheEarliestSlot()
    {
        var inventory = new Inventory(6);
        Put(inventory, "Stone", 20, 4, 1);
        Put(inventory, "Wood", 50, 1, 0);
        ItemDrop.ItemData earliest = Put(inventory, "STONE", 20, 2, 0);
        Put(inventory, "stone", 20, 5, 2);
        // The three stone stacks differ only in case and add up to 60, which beats Wood's 50.
        // Among them the stack at (2, 0) is returned, because row 0 comes before (4, 1) and (5,
        // 2).
        Assert.Same(earliest, BarrelContentsDisplay.MostAbundantItem(inventory));
    }

    [Theory]
    [InlineData(0, 1, 5, 0)]
    [InlineData(3, 0, 1, 0)]
    public void MostAbundantItemBreaksTiesByRowThenColumn(int laterX, int laterY, int earlierX, int earlierY)
    {
        var inventory = new Inventory(6);
        // Both stacks hold 30. In the first case Stone at (5, 0) beats Wood at (0, 1) because its
        // row is lower. In the second, Stone at (1, 0) beats Wood at (3, 0) on column. The winner
        // is always the stack added second, so insertion order cannot be what decides.
        Put(inventory, "Wood", 30, laterX, laterY);
        ItemDrop.ItemData earlier = Put(inventory, "Stone", 30, earlierX, earlierY);
        Assert.Same(earlier, BarrelContentsDisplay.MostAbundantItem(inventory));
    }

    [Fact]
    public void FirstOccupiedSlotTakesLowestRowThenColumnAndSkipsEmptyStacks()
    {
        var inventory = new Inventory(6);
        Put(inventory, "Stone", 10, 0, 1);
        Put(inventory, "Wood", 10, 5, 0);
        Put(inventory, "Resin", 0, 0, 0);
        ItemDrop.ItemData coal = Put(inventory, "Coal", 10, 2, 0);
        // Resin at (0, 0) is skipped because it holds 0. Coal at (2, 0) then wins over Wood at (5,
        // 0) and Stone at (0, 1).
        Assert.Same(coal, BarrelContentsDisplay.FirstOccupiedSlot(inventory));
    }

    [Fact]
    public void NoItemForNullInventoryOrOnlyEmptyStacks()
    {
        var empty = new Inventory(6);
        Put(empty, "Resin", 0, 0, 0);
        Assert.Null(BarrelContentsDisplay.MostAbundantItem(null));
        Assert.Null(BarrelContentsDisplay.FirstOccupiedSlot(null));
        Assert.Null(BarrelContentsDisplay.MostAbundantItem(empty));
        Assert.Null(BarrelContentsDisplay.FirstOccupiedSlot(empty));
    }

    [Theory]
    [InlineData(2f, 0.35355339f)]
    [InlineData(0.1f, 1f)]
    public void FitShrinksOnlyWidePropsAndKeepsThemInside(float half, float factor)
    {
        var offset = new Vector3(3f, 0.5f, -1f);
        Vector3[] square = [new(-half, 0, -half), new(half, 0, -half), new(-half, 1, half), new(half, 1, half)];
        Vector3[] vertices = square.Select(v => v + offset).ToArray();
        // With half = 2 the farthest corner sits 2√2 ≈ 2.8284 from the square's centre, so the
        // expected factor is 1 / 2.8284 ≈ 0.35355. With half = 0.1 the prop is not enlarged, so
        // the factor stays 1.
        PileFit fit = PileGeometry.Fit(vertices, new Vector3(5f, 0f, 0f), 1f, 2f, 0f);
        Assert.Equal(factor, fit.ScaleFactor, 5);
        // In both cases the farthest vertex, once scaled and moved by fit.Position, must end up at
        // horizontal distance 1.
        float reach = vertices.Max(v => Flat(v * fit.ScaleFactor + fit.Position));
        Assert.InRange(reach, 0.999f, 1.0001f);
    }

    /// <summary>
    /// This is the horizontal distance from the y axis; y is ignored.
    /// </summary>
    private static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    [Theory]
    [InlineData(0.6f, 0f, 0.4f)]
    [InlineData(0f, 0.6f, 0.8f)]
    [InlineData(1.5f, 0f, 0f)]
    public void EdgeDistanceIsTheSlideToTheCircle(float x, float z, float expected) =>
        Assert.Equal(expected, PileGeometry.EdgeDistance([new Vector3(x, 0f, z)], Vector3.right, 1f), 5);

    [Fact]
    public void ReferencedVerticesAndProjectTrianglesReadEachMeshSlice()
    {
        Vector3[] flat = [new(0, 0, 0), new(1, 0, 0), new(0, 0, 1)];
        Vector3[] wall = [new(0, 0, 0), new(1, 0, 0), new(1, 1, 0)];
        Vector3[] points = [.. flat, .. wall];
        Vector3[][] meshes = [flat, wall];
        // Each index list reads its own mesh's slice of points. The first list [2, 0, 2, 1] yields
        // flat[2], flat[0] and flat[1] in order of first use, with the repeated 2 dropped. Its
        // length of 4 is accepted here.
        Assert.Equal([flat[2], flat[0], flat[1], wall[0], wall[1], wall[2]],
            PileGeometry.ReferencedVertices(points, meshes, [[2, 0, 2, 1], [0, 1, 2]]));
        // The wall triangle has no area when seen from above, so only the flat one is expected to
        // remain. Its B = (1, 0, 0) is scaled by 2 and read as x and z, which gives (2, 0).
        List<PileTriangle> triangles = PileGeometry.ProjectTriangles(points, meshes, [[0, 1, 2], [0, 1, 2]], 2f);
        Assert.Equal(new Vector2(2f, 0f), Assert.Single(triangles).B);
        Assert.Null(PileGeometry.ProjectTriangles(wall, [wall], [[0, 1, 2]], 1f));
    }

    [Theory]
    [InlineData(0, 1, 3)]
    [InlineData(0, -1, 2)]
    [InlineData(0, 1, 2, 0, 1, 2)]
    [InlineData(0, 1)]
    public void ReferencedVerticesAndProjectTrianglesRefuseBadIndices(params int[] indices)
    {
        Vector3[] mesh = [new(0, 0, 0), new(1, 0, 0), new(0, 0, 1)];
        // The six-index case becomes two lists for a single mesh. The other cases in turn give
        // index 3 past the end of the mesh, a negative index, and a partial triple.
        int[][] lists = indices.Length == 6 ? [indices[..3], indices[3..]] : [indices];
        // ReferencedVertices does not need whole triples; ProjectTriangles does.
        Assert.Equal(indices.Length % 3 == 0, PileGeometry.ReferencedVertices(mesh, [mesh], lists) == null);
        Assert.Null(PileGeometry.ProjectTriangles(mesh, [mesh], lists, 1f));
    }

    [Theory]
    [InlineData("Stone", false)]
    [InlineData("LeatherScraps", true)]
    public void PilePackingKeepsEveryCopyInsideTheMouthAndRepeats(string name, bool meshCoverage)
    {
        PileLayout layout = PileLayout.For(name, ItemType.Material, false);
        Assert.Equal(meshCoverage, layout.Tuning.UseMeshCoverage);
        using var lease = VisualCache.Acquire(World.Item(name));
        ItemVisualTemplate template = lease.Value;
        float scale = layout.Scale(template.Bounds, 0.8f);
        List<PilePose> poses = PilePacking.Create(layout, 0.8f, template, scale, 12345u);
        Assert.NotEmpty(poses);
        // This shifts the template so that its bounds are centred on x and z and its lowest point
        // sits at y 0, before rotation and scale are applied.
        var correction = new Vector3(-template.Bounds.center.x, -template.Bounds.min.y, -template.Bounds.center.z);
        foreach (PilePose pose in poses)
        {
            Vector3[] copy = PileGeometry.TransformVertices(template.MeshVertices, template.MeshPartBounds, template.Bounds,
                correction, Matrix4x4.Rotate(pose.Rotation), scale * pose.ScaleFactor);
            // The 1e-4 allows for float rounding above the 0.396 limit.
            Assert.All(copy, v => Assert.True(Flat(v + pose.Position) <= 0.396f + 1e-4f));
        }
        // The same seed, 12345, must give exactly the same poses again.
        Assert.Equal(poses, PilePacking.Create(layout, 0.8f, template, scale, 12345u));
    }

    private static byte[] Floats(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
    /// <summary>
    /// Each value becomes 2 bytes, in the order BitConverter uses.
    /// </summary>
    private static byte[] Shorts(params int[] values) => values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();

    [Fact]
    public void DecodeReadsFloatPositionsAtStrideAndOffset()
    {
        byte[] bytes = Floats(9, 1, 2, 3, 9, 9, 4, 5, 6, 9);
        // The bytes hold 10 floats. With a stride of 20 bytes (5 floats) and an offset of 4,
        // vertex 0 reads floats 1 to 3, giving (1, 2, 3). Vertex 1 reads floats 6 to 8, giving (4,
        // 5, 6).
        Assert.Equal([new Vector3(1, 2, 3), new Vector3(4, 5, 6)], MeshVertexReader.Decode(bytes, 2, 20, 4, false));
    }

    [Fact]
    public void DecodeReadsHalfFloatsIncludingNegativeAndSubnormal()
    {
        // In IEEE half precision, 0x3C00 is 1, 0xC000 is -2 and 0x0001 is the smallest subnormal,
        // 2^-24.
        Assert.Equal([new Vector3(1f, -2f, MathF.Pow(2, -24))], MeshVertexReader.Decode(Shorts(0x3C00, 0xC000, 0x0001), 1, 6, 0, true));
    }

    [Theory]
    [InlineData(1, 11, 0, 12)]
    [InlineData(1, 16, 8, 16)]
    [InlineData(2, 12, 0, 23)]
    [InlineData(-1, 12, 0, 12)]
    public void DecodeRejectsBadLayouts(int count, int stride, int offset, int length) =>
        Assert.Throws<ArgumentException>(() => MeshVertexReader.Decode(new byte[length], count, stride, offset, false));

    [Fact]
    public void DecodeRejectsNonFiniteValues()
    {
        Assert.Throws<ArgumentException>(() => MeshVertexReader.Decode(Floats(0, float.NaN, 0), 1, 12, 0, false));
        // 0x7C00 is half-precision infinity.
        Assert.Throws<ArgumentException>(() => MeshVertexReader.Decode(Shorts(0, 0, 0x7C00), 1, 6, 0, true));
    }

    [Fact]
    public void DecodeTrianglesAppliesStartAndBaseVertexAndReadsWideIndices()
    {
        // Start 3 and count 3 read the shorts 3, 4 and 5, and base vertex 10 turns them into 13,
        // 14 and 15, all below the 20 vertices.
        Assert.Equal([13, 14, 15], MeshVertexReader.DecodeTriangles(Shorts(0, 1, 2, 3, 4, 5), false, 3, 3, 10, 20));
        byte[] wide = new[] { 70000u, 1u, 2u }.SelectMany(BitConverter.GetBytes).ToArray();
        // 70000 does not fit in 16 bits. With 32-bit indices and 70001 vertices it is still in
        // range.
        Assert.Equal([70000, 1, 2], MeshVertexReader.DecodeTriangles(wide, true, 0, 3, 0, 70001));
    }

    [Theory]
    [InlineData(0, 3, 0, 5)]
    [InlineData(0, 3, -1, 10)]
    [InlineData(0, 4, 0, 10)]
    [InlineData(3, 6, 0, 10)]
    public void DecodeTrianglesRejectsOutOfBoundsIndicesAndBadLayouts(int start, int count, int baseVertex, int vertexCount) =>
        Assert.Throws<ArgumentException>(() => MeshVertexReader.DecodeTriangles(Shorts(0, 1, 5, 2, 3, 4, 0, 1), false, start, count, baseVertex, vertexCount));

    [Fact]
    public void UnreadableMeshIsReadThroughTheGpuBuffers()
    {
        Mesh mesh = World.Box(new Vector3(1f, 2f, 3f));
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        // In Unity, UploadMeshData(true) makes the mesh unreadable from the CPU. The vertices and
        // triangles are therefore copied out before it is called and compared after.
        mesh.UploadMeshData(true);
        Assert.Equal(vertices, MeshVertexReader.Read(mesh));
        Assert.Equal(triangles, MeshVertexReader.ReadTriangles(mesh));
    }

    [Theory]
    [InlineData("MeadBaseTasty", true, true)]
    [InlineData("barleywinebase", true, true)]
    [InlineData("Honey", true, false)]
    [InlineData("Honey", false, null)]
    [InlineData("Resin", true, null)]
    [InlineData(null, true, null)]
    public void LiquidProfileForNamesInTheTable(string name, bool honeyAsLiquid, bool? useItemTexture)
    {
        Set("HoneyAsLiquid", honeyAsLiquid);
        LiquidProfile profile = LiquidProfile.For(name);
        Assert.Equal(useItemTexture, profile?.UseItemTexture);
        // The mead bases use the item's texture. Honey gets a liquid with UseItemTexture false
        // only while HoneyAsLiquid is on. Resin and null get no profile, and every profile that
        // exists must spill on break.
        if (profile != null) Assert.True(profile.SpillsOnBreak);
    }

    [Fact]
    public void LiquidSurfaceHasItsFixedMeshWithIndicesInRange()
    {
        LiquidContentsVisual.SurfaceData surface = LiquidContentsVisual.CreateSurface(0.8f, 7u);
        Assert.Equal(241, surface.Vertices.Length);
        Assert.Equal(1296, surface.Triangles.Length);
        // 1296 indices make 432 triangles, and every index must address one of the 241 vertices.
        Assert.All(surface.Triangles, index => Assert.InRange(index, 0, 240));
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(-1f)]
    [InlineData(float.NaN)]
    [InlineData(float.PositiveInfinity)]
    public void LiquidSurfaceRejectsBadDiameters(float diameter) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => LiquidContentsVisual.CreateSurface(diameter, 0u));

    [Fact]
    public void TranslateFindsKeysWithOrWithoutDollarAndPassesOthersThrough()
    {
        Assert.Equal("Display contents", LocalizationManager.Translate("vbp_display_contents"));
        Assert.Equal("Display contents", LocalizationManager.Translate("$vbp_display_contents"));
        Assert.Equal("$vbp_unknown", LocalizationManager.Translate("$vbp_unknown"));
        // An unknown key comes back unchanged, "$" included, while a string of only whitespace
        // gives an empty string.
        Assert.Equal("", LocalizationManager.Translate("  "));
    }

    [Fact]
    public void TranslateUsesTheSelectedLanguage()
    {
        // The game's Localization is switched to Chinese_Trad, and Translate must then return that
        // language's text for the same key.
        global::Localization.instance.SetLanguage("Chinese_Trad");
        Assert.Equal("顯示內容", LocalizationManager.Translate("$vbp_display_contents"));
    }
}
