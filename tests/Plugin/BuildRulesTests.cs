/*
 * Checks the plug-in's founding and building rules, and how its definitions read nodes. Scenario
 * loads Moonbase on the Mun with two objects, holding 50 and 30 MaterialKits out of 100 each. Hab
 * builds a structure definition with a given per-colony limit and kit cost, plus a 500 funds cost
 * and tech t. Career starts a career game with the given funds and one researched tech.
 * HighLogic.CurrentGame is static, so every test that sets it clears it in finally.
 */
using System.Linq;
using ConstellationColonies;
using UnityEngine;
using Xunit;

// Issue 6: the rules founding and building rest on, and how the registries read their nodes.
public class BuildRulesTests
{
    static ColonyScenario Scenario()
    {
        var s = new GameObject("scenario").AddComponent<ColonyScenario>();
        s.OnLoad(ConfigNode.Parse(@"
COLONY
{
	id = c1
	name = Moonbase
	body = Mun
	storage = 3
}
OBJECT
{
	id = o1
	colony = c1
	shape = Structure.Hab
	RESOURCES { RESOURCE { name = MaterialKits
amount = 50
capacity = 100 } }
}
OBJECT
{
	id = o2
	colony = c1
	shape = Structure.Store
	RESOURCES { RESOURCE { name = MaterialKits
amount = 30
capacity = 100 } }
}"));
        return s;
    }

    static StructureDefinition Hab(int max, double kits) => StructureDefinition.FromConfig(ConfigNode.Parse(
        $"name = Hab\npart = p\ntechRequired = t\nmaxPerColony = {max}\nfunds = 500\nCOST\n{{\nresource = MaterialKits\namount = {kits}\n}}"));

    static void Career(string tech, double funds) => HighLogic.CurrentGame = new Game(ConfigNode.Parse(
        $"Mode = CAREER\nSCENARIO\n{{\nname = Funding\nfunds = {funds}\n}}\nSCENARIO\n{{\nname = ResearchAndDevelopment\nTech\n{{\nid = {tech}\nstate = Available\n}}\n}}"));

    [Theory]
    [InlineData(null, "No active vessel.")]
    [InlineData("Kerbin", "Colonies can't be founded on Kerbin. Go to another world.")]
    [InlineData("Mun", "Land first. Colonies can't be founded in space or while flying.")]
    public void CanFoundRefuses(string world, string why)
    {
        HighLogic.CurrentGame = null;
        Vessel v = null;
        if (world != null)
        {
            v = new GameObject("lander").AddComponent<Vessel>();
            // Nothing marks the lander as landed, so the Mun row fails on that check.
            v.mainBody = new GameObject(world).AddComponent<CelestialBody>();
            v.mainBody.bodyName = world;
        }
        Assert.False(ColonyRules.CanFound(v, Scenario(), 100, out string reason));
        Assert.Equal(why, reason);
    }

    // The tech comes first, then the limit per colony, then resources, then funds.
    [Theory]
    [InlineData("x", 1, 90, 0, "Hab needs t researched")]
    [InlineData("t", 1, 90, 0, "Moonbase already has 1 Hab, the most")]
    [InlineData("t", 2, 90, 0, "Not enough Material")]
    [InlineData("t", 2, 80, 0, "Not enough funds: Hab costs 500.")]
    [InlineData("t", 2, 80, 500, null)]
    public void ShortfallOrder(string researched, int max, double kits, double funds, string why)
    {
        Career(researched, funds);
        try
        {
            ColonyScenario s = Scenario();
            // Rows traced: tech x leaves t unresearched. With a limit of 1, the existing
            // Structure.Hab object already fills it. A cost of 90 kits is more than the 80 held
            // (50 + 30). Zero funds is below 500. The last row passes and returns null.
            string got = ColonyCosts.Shortfall(s, s.Colonies[0], Hab(max, kits));
            Assert.True(why == null ? got == null : got.StartsWith(why), got);
        }
        finally { HighLogic.CurrentGame = null; }
    }

    [Fact]
    public void PayTakesFromTheFullestAndRefundGivesAShareBack()
    {
        Career("t", 1000);
        try
        {
            ColonyScenario s = Scenario();
            ColonyData c = s.Colonies[0];
            // The 60 kits are taken from the fullest object first: 50 from o1, then 10 from o2,
            // leaving 0 and 20. Funds go from 1000 to 500.
            ColonyCosts.Pay(s, c, Hab(0, 60));
            Assert.Equal(new[] { 0d, 20d, 500d }, new[] { s.Objects[0].Resources.Amount("MaterialKits"), s.Objects[1].Resources.Amount("MaterialKits"), Funding.Instance.Funds });
            // A 0.5 share gives back 30 kits and 250 funds. The kits go to o1, so the totals
            // become 30, 20 and 750.
            string back = ColonyCosts.Refund(s, c, Hab(0, 60), 0.5);
            Assert.Equal(new[] { 30d, 20d, 750d }, new[] { s.Objects[0].Resources.Amount("MaterialKits"), s.Objects[1].Resources.Amount("MaterialKits"), Funding.Instance.Funds });
            Assert.EndsWith(" 30, 250 funds.", back);
        }
        finally { HighLogic.CurrentGame = null; }
    }

    // Values a node leaves out get their defaults; a node without a name, or a structure without a look, is skipped.
    [Theory]
    [InlineData("name = Hab\npart = p", "Hab Hab Structures Core False p 50 2")]
    [InlineData("name = Hab\nmodel = m\ntitle = H\npack = P\ncategory = C\npriority = 5", "Hab H C P True  5 2")]
    [InlineData("name = Hab", null)]
    [InlineData("part = p", null)]
    public void StructureNode(string cfg, string want)
    {
        // Worked defaults: the title is the name, the category is Structures, the pack is Core,
        // PackSet is False, the priority is 50 and the buffer is 2 hours. With a model and no
        // part, Part is empty, which is why the expected text has two spaces. Setting pack makes
        // PackSet True. A node without a name, or without a part or model, gives null.
        StructureDefinition d = StructureDefinition.FromConfig(ConfigNode.Parse(cfg));
        Assert.Equal(want, d == null ? null : string.Join(" ", d.Name, d.Title, d.Category, d.Pack, d.PackSet, d.Part, d.Priority, d.BufferHours));
    }

    [Theory]
    [InlineData("name = Water", "Water Wat u General 100 cable")]
    [InlineData("name = ElectricCharge\ndisplayName = EC!\nabbreviation = E\nnetwork = Wire ", "EC! E u General 100 wire")]
    [InlineData("displayName = X", null)]
    public void ResourceNode(string cfg, string want)
    {
        // Worked defaults: the abbreviation is the first three letters ("Wat"), the unit is u, the
        // category is General, the sort order is 100 and the network is cable. "Wire " is trimmed
        // and lowercased, and a node without a name gives null.
        ColonyResourceDefinition r = ColonyResourceDefinition.FromConfig(ConfigNode.Parse(cfg));
        Assert.Equal(want, r == null ? null : string.Join(" ", r.DisplayName, r.Abbreviation, r.Unit, r.Category, r.SortOrder, r.Network));
    }

    // An add-on's duplicates and broken nodes are skipped and named among its problems; a tech node's title defaults to its id.
    [Fact]
    public void RegistriesSkipDuplicatesAndReportThem()
    {
        string root = KspRun.Root("GameData/Zed/Zed.cfg", @"COLONY_ADDON { name = Zed }
COLONY_ADDON { title = Other }
COLONY_RESOURCE { name = Food }
COLONY_RESOURCE { name = Zed_Dust }
COLONY_STRUCTURE { name = Habitat
 part = mk1pod }
COLONY_STRUCTURE { name = Zed_Box }
COLONY_RESKIN { structure = Nothing }
COLONY_TECH { id = hydroponics }
COLONY_TECH { title = x }
COLONY_TECH { id = Zed_T
 parent = hydroponics, Nope }");
        // The registries read their nodes inside a game run, so a short scripted run produces the
        // log that is checked.
        string o = FlightJobsTests.Run(FlightJobsTests.Example, "frames 3\ntoolbar 1\nclick Found colony here\nframes 2\nclick Open the tech tree*\ngui\n", root);

        // Counts traced: Food repeats a core resource, so only Zed_Dust counts. Habitat repeats a
        // core structure and Zed_Box has no look, so no structures count. The reskin names an
        // unknown building, so no reskins count. The hydroponics tech repeats a core id and
        // another tech has no id, so only Zed_T counts.
        Assert.Contains("Add-on Zed (GameData/Zed): 0 structures, 1 resources, 0 reskins, 1 colony techs", o);
        foreach (string problem in new[] { "More than one COLONY_ADDON node", "Resource name 'Food' is already defined by Constellation Colonies Core",
            "Structure name 'Habitat' is already used by Constellation Colonies Core", "A COLONY_STRUCTURE (Zed_Box) was skipped",
            "A COLONY_RESKIN names the building 'Nothing'", "Colony tech 'hydroponics' is defined twice", "A COLONY_TECH node has no id",
            "Colony tech 'Zed_T' names a parent 'Nope'" })
            Assert.Contains("[warn] [ConstellationColonies]   Zed: " + problem, o);
        // Zed_T has no title, so its label shows its id, and it is kept even though its parent
        // Nope is missing.
        Assert.Contains("Label \"Zed_T\"", o);
    }
}
