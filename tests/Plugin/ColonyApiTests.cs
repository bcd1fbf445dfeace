/*
 * Drives the colony API from two sides. The example plug-in runs once in the host runner, and each
 * theory case looks for its own lines in that shared output. A second test loads a small save
 * in-process and calls the API with missing ids, nulls and stocks too small for the request. Each
 * theory case checks order only among its own lines, and every case searches from the start, so
 * different cases may match overlapping stretches of the output. The in-process test relies on
 * ColonyAPI finding the scenario it has just loaded, so the load must come before any API call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConstellationColonies;
using UnityEngine;
using Xunit;

// Issue 10 (K16): ColonyAPI, ColonyEvents and ColonyUI as another plug-in uses them: the example plug-in (examples/) in
// the host runner with the README's script, and the API's error paths in-process.
public class ColonyApiTests
{
    /// <summary>
    /// Lazy runs the host once, on the first case that reads Value, and every later case reuses the
    /// same output string; if the run throws, the exception is cached and shows up in every case
    /// that reads it.
    /// </summary>
    static readonly Lazy<string> Run = new Lazy<string>(() => KspRun.Run(File.ReadAllText(KspRun.Repo + "/stubs/KspHost/example.sfs"), "FLIGHT",
        File.ReadAllText(KspRun.Repo + "/examples/example.txt"), ExampleRoot()));

    // A KSP folder with the plug-in's folder and the example's, as the README's example run has them.
    static string ExampleRoot()
    {
        // Starts from the folder KspRun.Root returns and copies the example's GameData folder into
        // it, so the host loads the example next to the colonies plug-in.
        string root = KspRun.Root();
        KspRun.Copy(KspRun.Repo + "/examples/GameData/ExamplePlugin", root + "/GameData/ExamplePlugin");
        return root;
    }

    // Each purpose: the lines the run must print, in this order.
    [Theory]
    [InlineData("queries", "asked Colonies: Mun Colony 1 on Mun; GetColony(", "): Mun Colony 1; BodyOf: Mun; ColonyAt its site: Mun Colony 1, near the active vessel: Mun Colony 1",
        "asked Buildings: 2, named ExampleHut: 1, tagged example: Structure.ExampleHut here, 1 in all; GetBuilding: Structure.ExampleHut, HasTag example: True, efficiency 1",
        "asked Structures: 9, tagged example: 1; Example Hut costs MaterialKits 20, another: yes",
        "asked MaterialKits: 280 / 550 in the colony, 0 / 50 here (Material Kits)")]
    [InlineData("adding", "added 7 Ore: 7 stored, 3 MaterialKits here: 3", "now 7 Ore")]
    [InlineData("spending and paying", "spent 10 MaterialKits: True, 1 here: True, 1e6: False",
        "shortfall of 5 MaterialKits: none; paid: yes; 1e6: needs 1000k Material Kits (has 267); now 7 Ore, 267 MaterialKits")]
    [InlineData("poses and spawn points", "asked pose: True at (53450.1, 349.1, -192725.7) turned (270.1, 344.5, 0.0)",
        "asked spawn point door: (53450.5, 349.1, -192724.9), lat 0.1000 lon -74.4991", "asked spawn point door: True")]
    [InlineData("crew", "asked crew: Jebediah Kerman (2 seats)")]
    [InlineData("colony events", "heard ColonyFounded Mun Colony 1", "heard ColonyAbandoning Mun Colony 1", "heard BuildingRemoved Structure.ExampleHut",
        "heard ColonyAbandoned Mun Colony 1")]
    [InlineData("building events", "heard BuildingPlaced Structure.SupplyCache in Mun Colony 1", "heard BuildingPlaced Structure.ExampleHut in Mun Colony 1",
        "heard BeforeBuildingRemove Structure.SupplyCache", "refused it", "heard BeforeBuildingRemove Structure.SupplyCache",
        "heard BuildingRemoved Structure.SupplyCache from Mun Colony 1")]
    [InlineData("reskins", "heard StructureReskinned SupplyCache by ExamplePlugin")]
    [InlineData("resources changed", "heard ResourcesChanged Mun Colony 1: MaterialKits 280")]
    [InlineData("crew moved", "heard CrewMoved Jebediah Kerman from a vessel to Structure.ExampleHut",
        "heard CrewMoved Jebediah Kerman from Structure.ExampleHut to a vessel")]
    [InlineData("recycling", "heard BeforeRecycle Junk", "refused it", "[screen] Can't recycle Junk: the example plug-in said no.",
        "heard BeforeRecycle Junk", "heard VesselRecycled Junk in Mun Colony 1: MaterialKits 10, Ore 50")]
    [InlineData("section", "Button \"▼  Example plug-in\"", "Toggle \"Example: refuse removals and recycling\" = False", "Label \"Example: 2 buildings, MaterialKits 267 / 550\"")]
    [InlineData("building action", "Window \"Example Hut\"", "Button \"Example: ask about it\"", "> click Example: ask about it", "asked Colonies")]
    [InlineData("info line", "Label \"Example Hut\"", "Label \"Example: 1 of 2 crew\"", "Label \"Right-click: Example: ask about it\"")]
    public void ExamplePluginInTheRunner(string purpose, params string[] lines)
    {
        // The lines are searched as an ordered sequence: at moves past the end of each match, so a
        // line counts only if it starts after the previous one ends. For the recycling case, the
        // second "heard BeforeRecycle Junk" must be a separate occurrence that comes after
        // "refused it". The search is ordinal, so symbols such as ▼ and ° must match exactly.
        int at = 0;
        foreach (string line in lines)
        {
            int found = Run.Value.IndexOf(line, at, StringComparison.Ordinal);
            Assert.True(found >= 0, purpose + ": no \"" + line + "\" after position " + at + " in\n" + Run.Value);
            at = found + line.Length;
        }
    }

    /// <summary>
    /// One colony with Ore in two stocks: o1 holds 20 of 100 and o2 holds 30 of 100, so the colony
    /// holds 50 in all; o1's body names no real world.
    /// </summary>
    const string Save = @"
COLONY
{
	id = c1
	name = Moonbase
	body = Mun
}
OBJECT
{
	id = o1
	colony = c1
	shape = Structure.SupplyCache
	body = Nowhere
	RESOURCES { RESOURCE { name = Ore
amount = 20
capacity = 100 } }
}
OBJECT
{
	id = o2
	colony = c1
	shape = Cube
	RESOURCES { RESOURCE { name = Ore
amount = 30
capacity = 100 } }
}";

    [Fact]
    public void NothingThereGivesNothingAndShortStocksTakeNothing()
    {
        // Clears any game a previous test left current, so this load runs with no current game.
        HighLogic.CurrentGame = null;
        var s = new GameObject("scenario").AddComponent<ColonyScenario>();
        s.OnLoad(ConfigNode.Parse(Save));
        ColonyData c = ColonyAPI.GetColony("c1");
        PlacedObjectData o1 = ColonyAPI.GetBuilding("o1");

        // Unknown ids and nulls.
        Assert.Null(ColonyAPI.GetColony("c9"));
        Assert.Null(ColonyAPI.GetColony(null));
        Assert.Null(ColonyAPI.GetBuilding("o9"));
        Assert.Null(ColonyAPI.ColonyOf(null));
        Assert.Null(ColonyAPI.DefinitionOf(null));
        Assert.Empty(ColonyAPI.Buildings(null));
        Assert.Empty(ColonyAPI.CostOf(null));
        // Missing inputs give zero for amounts, capacities, added amounts and crew room, but
        // Efficiency gives -1.
        Assert.Equal(new double[] { 0, 0, 0, 0, -1 }, new[] { ColonyAPI.Amount((ColonyData)null, "Ore"), ColonyAPI.Capacity(c, "Unobtainium"),
            ColonyAPI.Add((PlacedObjectData)null, "Ore", 5), ColonyAPI.CrewCapacity(null), ColonyAPI.Efficiency(null) });
        Assert.False(ColonyAPI.TrySpend((ColonyData)null, "Ore", 1));
        Assert.False(ColonyAPI.TrySpend(c, (IDictionary<string, double>)null));
        // TryPay reports failure as text rather than false, and a null colony yields "no colony".
        Assert.Equal("no colony", ColonyAPI.TryPay(null, null, 0, TransactionReasons.None));
        Assert.False(ColonyAPI.TryGetPose(null, out _, out _));
        Assert.False(ColonyAPI.TryGetSpawnPoint(null, "door", out _));
        Assert.Empty(ColonyAPI.CrewOf(null));

        // Short stocks: refused, and nothing taken.
        ColonyCheats.InfiniteResources = false;
        // This request has enough Ore but also asks for an unknown resource, so the whole spend
        // must fail; the Amount check below shows that the 10 Ore was not taken either.
        var tooMuch = new Dictionary<string, double> { { "Ore", 10 }, { "Unobtainium", 1 } };
        Assert.False(ColonyAPI.TrySpend(c, tooMuch));
        // 51 is one more than the 20 + 30 held across both stocks. A single building can spend
        // only from its own stock, so asking o1 for 21 fails, and a negative amount is refused.
        Assert.False(ColonyAPI.TrySpend(c, "Ore", 51));
        Assert.False(ColonyAPI.TrySpend(o1, "Ore", 21));
        Assert.False(ColonyAPI.TrySpend(o1, "Ore", -1));
        // The message names the shortfall: 60 needed against the 50 held.
        Assert.Equal("needs 60 Ore (has 50)", ColonyAPI.TryPay(c, new Dictionary<string, double> { { "Ore", 60 } }, 0, TransactionReasons.None));
        // A NaN amount adds nothing and reports 0 added.
        Assert.Equal(0, ColonyAPI.Add(c, "Ore", double.NaN));
        // None of the refused calls above changed the 50 Ore.
        Assert.Equal(50, ColonyAPI.Amount(c, "Ore"));
        // Enough: taken from the fullest stock first.
        Assert.True(ColonyAPI.TrySpend(c, "Ore", 35));
        // Spending 35 takes from the fullest stock first: o2's 30 is emptied, then the remaining 5
        // come from o1, leaving 15 and 0.
        Assert.Equal(new double[] { 15, 0 }, new[] { ColonyAPI.Amount(o1, "Ore"), ColonyAPI.Amount(ColonyAPI.GetBuilding("o2"), "Ore") });
    }
}
