/*
 * Checks the frontier floor polygon and its triangulation with plain geometry, without the game.
 * Boundary and Triangles are built once for the class. Triangles holds vertex indices in threes,
 * and Triangle(offset) turns one triple into points. Each Vector2.y carries the map's z.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>The frontier floor as MapLayout builds it and MapBuilder triangulates and looks it up.</summary>
public class TopologyTests
{
    static readonly Vector2[] Boundary = MapLayout.BuildBoundary();
    static readonly int[] Triangles = MapTopology.Triangulate(Boundary);

    static Vector2[] Triangle(int offset) =>
        new[] { Boundary[Triangles[offset]], Boundary[Triangles[offset + 1]], Boundary[Triangles[offset + 2]] };

    [Fact]
    public void FloorIsClockwiseAndHoldsEveryAuthoredSite()
    {
        // A negative shoelace area means clockwise order. Every authored site must lie on the
        // floor and AirNorth outside it.
        Assert.True(MapTopology.SignedArea(Boundary) < 0f);
        Assert.All(MapLayout.Sites, site => Assert.True(MapTopology.Contains(Boundary, site.Position), site.Building));
        Assert.False(MapTopology.Contains(Boundary, MapLayout.AirNorth));
    }

    [Fact]
    public void TriangulationCoversExactlyTheFloorWithItsWinding()
    {
        Assert.Equal(0, Triangles.Length % 3);
        float area = 0f;
        for (int offset = 0; offset < Triangles.Length; offset += 3)
        {
            // Each piece must share the floor's winding. The pieces' areas must sum to the floor's
            // within a relative 1e-4, so for a floor of area -10000 the sum may be off by at most
            // 1.
            float piece = MapTopology.SignedArea(Triangle(offset));
            Assert.True(piece < 0f, "triangle " + offset / 3 + " is not clockwise");
            area += piece;
        }
        float floor = MapTopology.SignedArea(Boundary);
        Assert.True(Math.Abs(area - floor) < Math.Abs(floor) * 1e-4f, area + " != " + floor);
    }

    [Fact]
    public void LookupFindsEveryTriangleUnderABox()
    {
        var lookup = new MapTopology.TriangleLookup(Boundary, Triangles);
        // The fixed seed 7 repeats the same 300 boxes on every run. Each box has its low corner
        // inside the floor's bounding rectangle and sides of up to 30.
        var random = new System.Random(7);
        float minX = Boundary.Min(p => p.x), maxX = Boundary.Max(p => p.x), minZ = Boundary.Min(p => p.y), maxZ = Boundary.Max(p => p.y);
        for (int box = 0; box < 300; box++)
        {
            float x = minX + (float)random.NextDouble() * (maxX - minX), z = minZ + (float)random.NextDouble() * (maxZ - minZ);
            float size = (float)random.NextDouble() * 30f;
            var found = lookup.Query(x, z, x + size, z + size).ToHashSet();
            for (int offset = 0; offset < Triangles.Length; offset += 3)
            {
                var t = Triangle(offset);
                // Brute-force reference: a triangle counts when its bounding rectangle overlaps
                // the box, touching edges included. Query may return extra offsets but must not
                // miss any of these.
                bool meets = t.Min(p => p.x) <= x + size && t.Max(p => p.x) >= x && t.Min(p => p.y) <= z + size && t.Max(p => p.y) >= z;
                if (meets) Assert.Contains(offset, found);
            }
        }
    }
}
