/*
 * Checks the validator against the shared test install. A ready add-on gets only tips, and the
 * GameData tip depends on where the folder sits. Unset names are reported, not thrown, and every
 * rule gives its message at its level. Check writes the extra files plus a ColonyAddon.cfg made of
 * Head and the given nodes into a fresh folder named Mine, then loads and validates it.
 */
using System.Collections.Generic;
using System.Linq;
using ColonyAddonCreator;
using Xunit;

public class ValidatorTests
{
    const string Head = "COLONY_ADDON { title = Mine\n version = 1\n minCoreVersion = 0.27 }\n";
    /// <summary>
    /// The structure is left open: each row adds its own keys and the closing brace.
    /// </summary>
    const string Dome = "COLONY_STRUCTURE { name = Mine_D\n part = big_tank\n";

    // Checks an add-on folder named Mine holding Head and the given nodes.
    static List<Issue> Check(string nodes, params string[] files)
    {
        // The extra files are written first, then the main file, into the same folder.
        string dir = Disk.Write(Disk.Write(Disk.Dir("Mine"), files), "ColonyAddon.cfg", Head + nodes);
        return Validator.Check(AddonProject.Load(dir), Disk.Game);
    }

    [Fact]
    public void AReadyAddonHasOnlyTips()
    {
        List<Issue> issues = Check("COLONY_RESOURCE { name = Mine_Ore\n abbreviation = MO\n startingCapacity = 10 }\n"
            + "COLONY_STRUCTURE { name = Mine_Dome\n title = Dome\n model = Mine/Models/dome\n colonyTech = hydroponics\n techRequired = advConstruction\n"
            + " INPUT { resource = Mine_Ore\n rate = 1 }\n COST { resource = MaterialKits\n amount = 5 }\n SPAWN_POINT { name = pad } }\n"
            + "COLONY_TECH { id = Mine_T\n title = T\n parent = hydroponics\n parent = Other_Tech }\n"
            + "COLONY_RESKIN { structure = Workshop\n part = big_tank }",
            "Models/dome.mu", "");
        // The summary comes first. The level is padded to nine characters, so "Tip" is followed by
        // six spaces and "ERROR" by four.
        Assert.Equal("Tip      No errors. The add-on is ready to try in the game.", issues[0].ToString());
        Assert.All(issues, i => Assert.Equal(IssueLevel.Tip, i.Level));
        // The test folder isn't under the install's GameData, so an install tip is still given.
        Assert.Contains(issues, i => i.Text.Contains("isn't in KSP's GameData"));
    }

    [Fact]
    public void TheInstallTipGoesOnceTheFolderIsInGameData()
    {
        // The returned folder becomes the install root, and the add-on is loaded from its
        // GameData/Mine.
        GameCatalog game = new GameCatalog { KspPath = Disk.Write(Disk.Dir(), "GameData/Mine/ColonyAddon.cfg", Head) };
        AddonProject p = AddonProject.Load(System.IO.Path.Combine(game.GameDataPath, "Mine"));
        Assert.DoesNotContain(Validator.Check(p, game), i => i.Text.Contains("GameData"));
    }

    [Fact]
    public void AnUnsetNameOrIdIsReportedNotThrown()
    {
        AddonProject p = AddonProject.Load(Disk.Write(Disk.Dir("Mine"), "ColonyAddon.cfg", Head));
        // These Defs are added straight to the lists, with no parsing in between.
        p.Structures.Add(new StructureDef { Name = null, Part = "big_tank" });
        p.Techs.Add(new TechDef { Id = null });
        List<Issue> issues = Validator.Check(p, Disk.Game);
        // With the name unset, the label shows empty parentheses.
        Assert.Contains(issues, i => i.Text.Contains("(): the name should only use"));
        Assert.Contains(issues, i => i.Text.Contains("(): the id should only use"));
    }

    [Theory]
    // The add-on
    [InlineData("", IssueLevel.Warning, "has no structures, resources")]
    [InlineData("COLONY_ADDON { title = }", IssueLevel.Error, "Give the add-on a title")]
    [InlineData("COLONY_ADDON { title = x }", IssueLevel.Warning, "Give the add-on a version")]
    [InlineData("COLONY_ADDON { title = x\n version = 1\n minCoreVersion = 0.9 }\nCOLONY_RESKIN { structure = Workshop\n scale = 2 }", IssueLevel.Warning, "0.20 features")]
    // Resources
    [InlineData("COLONY_RESOURCE { name = Mine Ore }", IssueLevel.Error, "the name should only use")]
    [InlineData("COLONY_RESOURCE { name = Mine_A }\nCOLONY_RESOURCE { name = Mine_A }", IssueLevel.Error, "is used twice")]
    [InlineData("COLONY_RESOURCE { name = Other_Gas }", IssueLevel.Error, "already defined by GameData/Other")]
    [InlineData("COLONY_RESOURCE { name = Mine_A }", IssueLevel.Warning, "has no abbreviation")]
    [InlineData("COLONY_RESOURCE { name = Mine_A\n startingAmount = 5 }", IssueLevel.Warning, "more than its starting capacity")]
    [InlineData("COLONY_RESOURCE { name = Mine_A }", IssueLevel.Tip, "has no starting capacity")]
    // Structures
    [InlineData("COLONY_STRUCTURE { name = Mine_D }", IssueLevel.Error, "set a Part")]
    [InlineData("COLONY_STRUCTURE { name = Mine_D\n part = no_such }", IssueLevel.Error, "no part named 'no_such'")]
    [InlineData(Dome + "model = Mine/none }", IssueLevel.Error, "the model 'Mine/none' isn't")]
    [InlineData(Dome + "scale = 0 }", IssueLevel.Error, "scale must be above 0")]
    [InlineData(Dome + "rotation = 90, 0 }", IssueLevel.Error, "rotation should be three numbers")]
    [InlineData(Dome + "INPUT { resource = Nope\n rate = 1 } }", IssueLevel.Error, "the input 'Nope' isn't a colony resource")]
    [InlineData(Dome + "COST { resource = Other_Gas } }", IssueLevel.Error, "the cost of Other_Gas needs an amount")]
    [InlineData("COLONY_STRUCTURE { name = Workshop\n part = big_tank }", IssueLevel.Error, "already used by GameData/Core")]
    [InlineData("COLONY_STRUCTURE { name = Dome\n part = big_tank }", IssueLevel.Tip, "start the name with your add-on's name (e.g. Mine_Dome)")]
    [InlineData(Dome + "techRequired = nope }", IssueLevel.Error, "no tech-tree node with the id 'nope'")]
    [InlineData(Dome + "colonyTech = nope }", IssueLevel.Warning, "no colony tech node with the id 'nope'")]
    [InlineData(Dome + "tag = pad! }", IssueLevel.Error, "the tag 'pad!'")]
    [InlineData(Dome + "}", IssueLevel.Tip, "free to build")]
    [InlineData(Dome + "SPAWN_POINT { name = a }\n SPAWN_POINT { name = a } }", IssueLevel.Error, "two spawn points are named 'a'")]
    [InlineData(Dome + "SPAWN_POINT { name = a\n direction = 0, 0, 0 } }", IssueLevel.Error, "spawn point 'a' has no direction")]
    [InlineData(Dome + "SPAWN_POINT { name = a\n position = 0, 1.5, 0 } }", IssueLevel.Warning, "spawn point 'a' is outside")]
    [InlineData(Dome + "node = 0, 1, 0, 0, 0, 0 }", IssueLevel.Error, "an attach node has no direction")]
    // Reskins
    [InlineData("COLONY_RESKIN { scale = 2 }", IssueLevel.Error, "doesn't say which building")]
    [InlineData("COLONY_RESKIN { structure = Nope\n scale = 2 }", IssueLevel.Error, "no installed building")]
    [InlineData("COLONY_RESKIN { structure = Workshop\n scale = 2 }\nCOLONY_RESKIN { structure = Workshop\n scale = 3 }", IssueLevel.Error, "more than once")]
    [InlineData("COLONY_RESKIN { structure = Workshop }", IssueLevel.Warning, "doesn't change anything")]
    // Tech nodes
    [InlineData("COLONY_TECH { id = Mine_T\n parent = nope }", IssueLevel.Error, "the parent 'nope' isn't")]
    [InlineData("COLONY_TECH { id = Mine_T\n parent = Mine_T }", IssueLevel.Error, "names itself")]
    [InlineData("COLONY_TECH { id = Mine_A\n parent = Mine_B }\nCOLONY_TECH { id = Mine_B\n parent = Mine_A }", IssueLevel.Error, "(a loop)")]
    [InlineData("COLONY_TECH { id = Other_Tech }", IssueLevel.Error, "already used by GameData/Other")]
    [InlineData("COLONY_TECH { id = Mine_T\n position = 0, 0 }", IssueLevel.Warning, "sits on top of 'hydroponics'")]
    [InlineData("COLONY_TECH { id = Mine_T\n position = -1, 0 }", IssueLevel.Warning, "below 0")]
    public void EachRuleReportsItsProblem(string nodes, IssueLevel level, string text)
    {
        // A row passes if any one issue matches both its level and its text. For example,
        // minCoreVersion 0.9 counts as below 0.20, so versions are compared part by part, not as
        // decimals.
        Assert.Contains(Check(nodes), i => i.Level == level && i.Text.Contains(text));
    }
}
