using System;
using StandIn;
using UnityEngine;
using VanillaBarrelPlus.Visuals;
using Xunit;

namespace VanillaBarrelPlus.Tests;

public class VisualsTests : WorldTest
{
    /// <summary>
    /// Reports a fixed size to the cache and records whether the cache disposed it.
    /// </summary>
    private sealed class Value(long size) : IDisposable
    {
        internal readonly long Size = size;
        internal bool Disposed;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void TheCacheReusesKeepsLeasedValuesAndEvictsTheLongestIdle()
    {
        var cache = new SharedResourceCache<Value>(100, 2, value => value.Size);
        var first = new Value(60);
        var lease = cache.Acquire("a", () => first);
        var again = cache.Acquire("a", () => throw new InvalidOperationException());
        Assert.Same(first, again.Value);
        Assert.Null(cache.Acquire("none", () => null));

        // Disposing one lease twice must release only one reference: the second lease on "a" still
        // holds it, so nothing is idle.
        lease.Dispose();
        lease.Dispose();
        Assert.Equal(0, cache.IdleBytes);
        var second = cache.Acquire("b", () => new Value(60));
        Assert.Equal(120, cache.RetainedBytes);
        again.Dispose();
        Assert.False(first.Disposed);
        // With a alone idle at 60 bytes it survives under the 100 limit; once b goes idle too, 120
        // idle bytes exceed it and a, idle longest, is disposed, leaving 60.
        second.Dispose();
        Assert.True(first.Disposed);
        Assert.Null(cache.TryAcquire("a"));
        Assert.Equal(60, cache.IdleBytes);
    }

    [Fact]
    public void ClearDisposesIdleValuesAtOnceAndLeasedOnesWithTheirLastLease()
    {
        var cache = new SharedResourceCache<Value>(1000, 10, value => value.Size);
        var idle = new Value(1);
        var leased = new Value(1);
        cache.Acquire("idle", () => idle).Dispose();
        var lease = cache.Acquire("leased", () => leased);

        cache.Clear();
        Assert.True(idle.Disposed);
        Assert.False(leased.Disposed);
        lease.Dispose();
        Assert.True(leased.Disposed);
        Assert.Null(cache.TryAcquire("leased"));
    }

    [Fact]
    public void AnUnreadableItemMeshStillGivesPartBoundsVerticesAndTriangles()
    {
        GameObject prefab = World.Item("Stone");
        // UploadMeshData(true) frees the CPU copy, making the mesh unreadable; 8 vertices and 36
        // indices are a box's corners and twelve triangles.
        prefab.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.UploadMeshData(true);

        Assert.True(ItemVisualTemplate.TryCreate(prefab, out ItemVisualTemplate template));

        Assert.Equal(new Vector3(0.12f, 0.08f, 0.1f), template.MeshPartBounds[0].size);
        Assert.Equal(8, template.MeshVertices[0].Length);
        Assert.Equal(36, template.MeshTriangles[0].Length);
        Assert.False(ItemVisualTemplate.TryCreate(new GameObject("empty"), out _));
    }

    [Fact]
    public void TheLidGivesTheMouthAndABarrelWithoutLidHasNoSurface()
    {
        Container barrel = World.SpawnBarrel();
        var lid = new BarrelLidVisual(barrel);
        Assert.Equal(0.8f, lid.MouthDiameter, 4);
        Assert.Equal(new Vector3(0f, 0.98f, 0f), lid.Anchor);
        // Hiding twice and restoring once must still show the lid again.
        lid.Hide();
        lid.Hide();
        lid.Restore();
        Assert.True(LidShown(barrel));

        Assert.False(new BarrelLidVisual(World.Spawn(World.Chest).GetComponent<Container>()).HasSurface);
    }
}
