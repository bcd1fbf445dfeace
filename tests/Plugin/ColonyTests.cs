/*
 * Checks loading a colony save into a fresh scenario, parsing snap-node strings, the surface
 * distance and offset maths, and the rule that keeps colony zones apart.
 */
using System.Linq;
using ConstellationColonies;
using UnityEngine;
using Xunit;

public class ColonyTests
{
    /// <summary>
    /// The crew list holds two names; the first test shows that only a name the current roster
    /// holds survives the load.
    /// </summary>
    const string Save = @"
cheatInfiniteResources = True
COLONY
{
	id = c1
	name = Moonbase // a comment
	body = Mun
	lat = 1.25
	lon = -74.5
	radius = 150
	storage = 3
}
OBJECT
{
	id = o1
	colony = c1
	shape = Structure.Hab
	body = Mun
	color = 0.5,0.25,1,1
	crew = Jebediah Kerman
	crew = Ghost Kerman
}
LINK
{
	colony = c1
	a = o1
	b = o2
	kind = Wire
	transfer = Ore,Unload
}";

    /// <summary>
    /// Each call makes a new scenario on its own GameObject and loads the node into it, so tests
    /// share no scenario instance.
    /// </summary>
    static ColonyScenario Load(ConfigNode node)
    {
        var s = new GameObject("scenario").AddComponent<ColonyScenario>();
        s.OnLoad(node);
        return s;
    }

    [Fact]
    public void LoadDropsColonistsTheRosterNoLongerHas()
    {
        // The roster holds only Jebediah, so Ghost Kerman must be dropped on load and Jebediah
        // marked Assigned; the finally block clears the current game for later tests.
        var game = new Game(new ConfigNode());
        game.CrewRoster.Add(new ProtoCrewMember(ConfigNode.Parse("KERBAL\n{\nname = Jebediah Kerman\nstate = Available\n}").GetNode("KERBAL")));
        HighLogic.CurrentGame = game;
        try
        {
            ColonyScenario s = Load(ConfigNode.Parse(Save));
            Assert.Equal(new[] { "Jebediah Kerman" }, s.Objects.Single().Crew);
            Assert.Equal(ProtoCrewMember.RosterStatus.Assigned, game.CrewRoster["Jebediah Kerman"].rosterStatus);
        }
        finally { HighLogic.CurrentGame = null; }
    }

    [Theory]
    [InlineData("1, 0.5, 0, 0, 2, 0", true)]
    [InlineData("1, 0.5, 0, 0, 2", false)]
    [InlineData("1, 0.5, 0, 0, 0, 0", false)]
    [InlineData("1, x, 0, 0, 2, 0", false)]
    public void NodeParse(string value, bool valid)
    {
        // A node is six comma-separated numbers, position then direction, and is named after the
        // index. Five numbers, a zero direction or a non-number all give null. The direction 0, 2,
        // 0 comes back as Vector3.up, so it is normalised.
        SnapNode n = ColonyNodes.Parse(value, 3);
        Assert.Equal(valid, n != null);
        if (valid)
        {
            Assert.Equal("node 3", n.Name);
            Assert.Equal(new Vector3(1f, 0.5f, 0f), n.Position);
            Assert.Equal(Vector3.up, n.Direction);
        }
    }

    static CelestialBody Body(string name, double radius)
    {
        var b = new GameObject(name).AddComponent<CelestialBody>();
        b.bodyName = name;
        b.Radius = radius;
        return b;
    }

    [Fact]
    public void SurfaceDistanceAndOffsetAgree()
    {
        CelestialBody mun = Body("Mun", 200000);
        // A quarter turn of longitude along the equator of a 200 km world is π/2 × 200000, about
        // 314159 m.
        Assert.Equal(System.Math.PI / 2 * 200000, ColonyRules.SurfaceDistance(mun, 0, 0, 0, 90), 3);
        // Heading 90 from latitude 10 moves east, so longitude grows while the great circle drifts
        // toward the equator and latitude falls; the distance back must still be 1000 m.
        ColonyRules.Offset(mun, 10, 20, 90, 1000, out double lat, out double lon);
        Assert.True(lon > 20 && lat < 10);
        Assert.Equal(1000, ColonyRules.SurfaceDistance(mun, 10, 20, lat, lon), 6);
    }

    [Theory]
    [InlineData("Mun", 150, false)]
    [InlineData("Mun", 200, true)]
    public void CanFoundKeepsZonesApart(string world, double apart, bool ok)
    {
        HighLogic.CurrentGame = null;
        CelestialBody body = Body(world, 200000);
        ColonyScenario s = Load(ConfigNode.Parse(Save));
        // The colony is moved onto the body made here and given a 100 m radius. With the third
        // argument also 100, the cases bracket 200 m: sites 150 m apart are refused, while sites
        // 200 m apart are allowed.
        s.Colonies[0].Body = world;
        s.Colonies[0].Radius = 100;
        ColonyRules.Offset(body, 1.25, -74.5, 45, apart, out double lat, out double lon);
        var v = new GameObject("lander").AddComponent<Vessel>();
        v.mainBody = body;
        v.Landed = true;
        v.latitude = lat;
        v.longitude = lon;
        Assert.Equal(ok, ColonyRules.CanFound(v, s, 100, out string reason));
        // A reason is given exactly when founding is refused.
        Assert.Equal(ok, reason == null);
    }
}
