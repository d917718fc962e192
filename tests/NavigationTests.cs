using System.IO;
using System.Linq;
using Pathfinding;
using UnityEngine;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>
/// Navigation: the A* stand-in's graphs, cuts and paths in process, and the plug-in's own navigation
/// checks (route validation, gate cuts) over the built map in the stand-in game.
/// </summary>
public class NavigationTests
{
    // A flat road 40 long (x) and 20 wide (z), made of two long triangles so the graph must chop them.
    static NavMeshGraph Road(AstarPath astar, string name, float y = 0f)
    {
        var graph = astar.data.AddGraph<NavMeshGraph>();
        graph.name = name;
        graph.sourceMesh = new Mesh
        {
            vertices = new[] { new Vector3(-20, y, -10), new Vector3(20, y, -10), new Vector3(20, y, 10), new Vector3(-20, y, 10) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        };
        return graph;
    }

    // A wall's cut as GateDefense makes it: a rotated box, set up while its holder is inactive.
    static GameObject Wall(float z, float length)
    {
        var holder = new GameObject("test wall");
        holder.SetActive(false);
        holder.transform.position = new Vector3(0f, 0f, z);
        holder.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var cut = holder.AddComponent<NavmeshCut>();
        cut.type = NavmeshCut.MeshType.Box;
        cut.useRotationAndScale = true;
        cut.rectangleSize = new Vector2(length, 2.05f);
        cut.height = 6f;
        cut.center = new Vector3(0f, 1f, 0f);
        cut.radiusExpansionMode = NavmeshCut.RadiusExpansionMode.ExpandByAgentRadius;
        holder.SetActive(true);
        cut.ForceUpdate();
        AstarPath.active.navmeshUpdates.ForceUpdate();
        return holder;
    }

    [Fact]
    public void BoxCutAcrossARoadSeparatesItsEndsUntilDisabled()
    {
        var astar = new GameObject("A*").AddComponent<AstarPath>();
        var graph = Road(astar, "Enemy Units L");
        graph.navmeshCuttingCharacterRadius = 1.4f;
        astar.Scan();
        var constraint = NearestNodeConstraint.Walkable;
        constraint.graphMask = GraphMask.FromGraphName("Enemy Units L");
        bool Connected() => PathUtilities.IsPathPossible(
            astar.GetNearest(new Vector3(-15, 0, 0), constraint).node, astar.GetNearest(new Vector3(15, 0, 0), constraint).node);
        bool before = Connected();

        var wall = Wall(0f, 20f);
        bool cut = Connected(), cutLine = graph.Linecast(new Vector3(-4, 0, 3), new Vector3(4, 0, 3));
        wall.SetActive(false);
        astar.navmeshUpdates.ForceUpdate();

        Assert.True(before);
        Assert.False(cut);
        Assert.True(cutLine);
        Assert.True(Connected());
        Assert.False(graph.Linecast(new Vector3(-4, 0, 3), new Vector3(4, 0, 3)));
    }

    [Fact]
    public void SeekerPathGoesThroughTheGapLeftBesideACut()
    {
        var astar = new GameObject("A*").AddComponent<AstarPath>();
        var graph = Road(astar, "Player Units S");
        astar.Scan();
        // The wall covers z -10..4; the gap is z 4..10.
        var wall = Wall(-3f, 14f);
        var seeker = new GameObject("walker").AddComponent<Seeker>();
        seeker.gameObject.AddComponent<FunnelModifier>();
        seeker.graphMask = GraphMask.FromGraphName("Player Units S");
        PathBase result = null;
        seeker.StartPath(ABPath.Construct(new Vector3(-15, 0, -8), new Vector3(15, 0, -8)), p => result = p);
        wall.SetActive(false);

        Assert.False(result.error);
        Assert.Equal(PathCompleteState.Complete, result.CompleteState);
        Assert.True(Vector3.Distance(((ABPath)result).endPoint, new Vector3(15, 0, -8)) < 0.01f);
        Assert.Contains(result.vectorPath, p => p.z > 4f);
        for (int i = 1; i < result.vectorPath.Count; i++)
            Assert.True(Mathf.Abs(result.vectorPath[i].x) > 1f || result.vectorPath[i].z > 4f, "waypoint inside the wall: " + result.vectorPath[i]);
    }

    [Fact]
    public void NearestNodeKeepsToTheMaskedGraphAndToWalkableGround()
    {
        var astar = new GameObject("A*").AddComponent<AstarPath>();
        Road(astar, "Enemy Units S");
        var air = Road(astar, "Air", 5f);
        air.enableNavmeshCutting = false;
        astar.Scan();
        // A trunk as MapBuilder plants it: an unrotated circle around the stem.
        var trunk = new GameObject("trunk");
        trunk.SetActive(false);
        var cut = trunk.AddComponent<NavmeshCut>();
        cut.type = NavmeshCut.MeshType.Circle;
        cut.circleRadius = 1f;
        cut.height = 4.5f;
        cut.center = new Vector3(0f, 2.25f, 0f);
        cut.radiusExpansionMode = NavmeshCut.RadiusExpansionMode.ExpandByAgentRadius;
        trunk.SetActive(true);
        astar.FlushGraphUpdates();

        var ground = astar.GetNearest(Vector3.zero, new NNConstraint { graphMask = GraphMask.FromGraphName("Enemy Units S") });
        var flying = astar.GetNearest(Vector3.zero, new NNConstraint { graphMask = GraphMask.FromGraphIndex(air.graphIndex) });
        trunk.SetActive(false);

        Assert.True(ground.position.y == 0f && ground.position.magnitude > 0.5f, "ground point " + ground.position);
        Assert.True(Vector3.Distance(flying.position, new Vector3(0, 5, 0)) < 0.001f, "air point " + flying.position);
        Assert.True(Mathf.Abs(((Vector3)flying.node.position).y - 5f) < 0.001f);
    }

    [Fact]
    public void ValidateFindsEveryRouteOfTheBuiltMapConnected()
    {
        using var game = new GameRun("--ixlaza-lab");
        string report = game.Lab("validate", "validation.txt");
        Assert.Contains("connected=True", report);
        Assert.DoesNotContain("connected=False", report);
    }

    [Fact]
    public void GateCutsCloseTheRoadAndReopenItWhenTheGateFalls()
    {
        using var game = new GameRun("--ixlaza-lab");
        game.Lab("test-gates", "gate-test.txt");
        game.WaitFor("Gate proof finished");
        string report = File.ReadAllText(Path.Combine(game.DataRoot, "gate-test.txt"));
        var navigation = report.Split('\n').Where(l => l.Contains("shoulderLeaks=") && (l.StartsWith("PASS ") || l.StartsWith("FAIL "))).ToArray();
        Assert.NotEmpty(navigation);
        Assert.All(navigation, l => Assert.StartsWith("PASS ", l));
    }
}
