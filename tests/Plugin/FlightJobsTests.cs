/*
 * Plays whole flight sessions through the host runner. Each test sends a script of frames, clicks,
 * typing, key presses and mouse moves, then checks the runner's printed screen messages and GUI
 * dumps. Where the script saves, the test also reads the written save file. Scripts that save
 * write into fresh folders from Disk.Dir, so no test reads another test's files.
 */
using System.IO;
using System.Linq;
using ColonyAddonCreator;
using Xunit;

// Issue 6: found, build, remove, undo, manage, the tech window and the Add-ons panel, played through the host runner.
public class FlightJobsTests
{
    // The runner's example: a Science game, Jebediah landed on the Mun at 0.1, -74.5, Bill in a pod on Kerbin.
    public static readonly string Example = File.ReadAllText(KspRun.Repo + "/stubs/KspHost/example.sfs");
    /// <summary>
    /// Found opens the toolbar, clicks the founding button and waits frames for the colony to
    /// appear. Place is one click at the current mouse position, used to place or pick a building.
    /// </summary>
    const string Found = "frames 3\ntoolbar 1\nclick Found colony here\nframes 6\n";
    const string Place = "mouse down\nmouse up\n";

    public static string Run(string sfs, string script, string root = null) => KspRun.Run(sfs, "FLIGHT", script, root);

    /// <summary>
    /// Loads the save file at the given path and returns every VESSEL node under GAME/FLIGHTSTATE.
    /// </summary>
    static ConfigNode[] Vessels(string sfs) => ConfigNode.Load(sfs).GetNode("GAME").GetNode("FLIGHTSTATE").GetNodes("VESSEL");

    [Fact]
    public void FoundAColony()
    {
        string saved = Path.Combine(Disk.Dir(), "s.sfs");
        // Founds a colony named Tranquility and saves. It then lands a Rover nearby and switches
        // to it, so the founding button is shown for a second site within range.
        string o = Run(Example, "frames 3\ntoolbar 1\ntype Colony name = Tranquility\nclick Found colony here\nframes 6\nclick What the colony*\ngui\nsave " + saved
            + "\nland Rover at Mun 0.186 -74.5\nswitch Rover\nmouse 1336 288\n" + Place + "gui\n");

        Assert.Contains("[screen] Colony founded: Tranquility", o);
        Assert.Contains(" Material Kits   300 / 500 u", o);
        // Founding also adds to the save a vessel named after the colony, made of a flag part.
        Assert.Contains(Vessels(saved), v => v.GetValue("name") == "Tranquility" && v.GetNode("PART").GetValue("name") == "flag");
        Assert.Contains("Button \"Found colony here\" (disabled)", o);
        Assert.Contains("Too close to Tranquility (300 m). The zones would overlap.", o);
    }

    [Fact]
    public void BuildPaysAndUndoGivesAllBack()
    {
        // Turns the example into a career game and adds a Funding scenario holding 10000 funds, so
        // building costs funds as well as kits.
        string career = Example.Replace("SCIENCE_SANDBOX", "CAREER").Replace("\tSCENARIO\n", "\tSCENARIO\n\t{\n\t\tname = Funding\n\t\tfunds = 10000\n\t}\n\tSCENARIO\n");
        string dir = Disk.Dir();
        // The Greenhouse is refused for missing tech and the Supply Cache for the colony's limit.
        // Two Habitats are then built, the first turned with E and W, and both are undone, one
        // with the Undo button and one with Ctrl+Z.
        string o = Run(career, Found + "click Construction mode*\nclick Life support\nclick Greenhouse*\nmouse over Mun 0.1057 -74.5\n" + Place
            + "gui\nclick Storage\nclick Supply Cache*\n" + Place + "gui\n"
            + "type ConstellationColonies_PartSearch = hab\nclick Habitat*\nkey Escape\nclick Grid*\nkey E\nkey W\n" + Place
            + "click Habitat (R*\nmouse over Mun 0.1037 -74.5\n" + Place + "frames 6\nclick What the colony*\ngui\nsave " + dir + "/a.sfs\n"
            + "click Undo\nkey ctrl+Z\nframes 6\ngui\nsave " + dir + "/b.sfs\n");

        Assert.Contains("Greenhouse needs General Construction researched in the R&D building.", o);
        Assert.Contains("Mun Colony 1 already has 1 Supply Cache, the most a colony can have.", o);
        // Two Habitats at 100 kits and 4000 funds each take kits from 300 to 100 and funds from
        // 10000 to 2000.
        Assert.Contains("Built Habitat for Kits 100, 4,000 funds.", o);
        Assert.Contains(" Material Kits   100 / 500 u", o);
        ConfigNode a = ConfigNode.Load(dir + "/a.sfs").GetNode("GAME");
        Assert.Equal("2000", KspRun.Scenario(a, "Funding").GetValue("funds"));
        ConfigNode hab = a.GetNodes("SCENARIO").SelectMany(n => n.GetNodes("OBJECT")).First(n => n.GetValue("shape") == "Structure.Habitat");
        // The first Habitat in the save is the one turned by E and W; its heading and pitch round
        // to 90.
        Assert.Equal(new[] { 90d, 90d }, new[] { "heading", "pitch" }.Select(k => System.Math.Round(double.Parse(hab.GetValue(k)))));
        Assert.Contains("Undid Habitat. Got back Kits 100, 4,000 funds.", o);
        Assert.Contains(" Material Kits   300 / 500 u", o);
        // Undoing both builds restores the full 10000 funds.
        Assert.Contains("funds = 10000", File.ReadAllText(dir + "/b.sfs"));
    }

    [Fact]
    public void RemoveGivesHalfBackButNotWithCrewInside()
    {
        string saved = Path.Combine(Disk.Dir(), "s.sfs");
        // Builds two Habitats and saves them; neither has crew yet.
        Run(Example, Found + "click Construction mode*\nclick Life support\nclick Habitat*\nmouse over Mun 0.1057 -74.5\n" + Place
            + "click Habitat (R*\nmouse over Mun 0.1057 -74.495\n" + Place + "frames 6\nsave " + saved + "\n");
        string crewed = File.ReadAllText(saved);
        // Puts Bill Kerman into the first Habitat by inserting a crew line before its shape line
        // in the save text.
        crewed = crewed.Insert(crewed.IndexOf("shape = Structure.Habitat"), "crew = Bill Kerman\n");

        // Tries to remove the crewed Habitat first, which must be refused, then removes the empty
        // one.
        string o = Run(crewed, "frames 3\ntoolbar 1\nclick Construction mode*\nclick Remove\nmouse over Mun 0.1057 -74.5\n" + Place
            + "gui\nmouse over Mun 0.1057 -74.495\n" + Place + "frames 6\nclick What the colony*\ngui\n");

        Assert.Contains("Move the crew out of the Habitat first", o);
        Assert.Contains("Removed Habitat and its cables and wires. Got back Kits 50.", o);
        // Kits start at 300, the two Habitats cost 200, and removal returns half of 100, so 100 +
        // 50 = 150.
        Assert.Contains(" Material Kits   150 / 500 u", o);
    }

    [Fact]
    public void RenameAndAbandon()
    {
        string dir = Disk.Dir();
        // Renames the colony through the dialog, then switches to the colony's vessel, where
        // abandoning is refused. It switches back to the lander and abandons with confirmation.
        string o = Run(Example, Found + "click Rename or abandon*\nclick Rename\ntype Mun Colony 1 = Tranquility\nclick OK\nsave " + dir + "/a.sfs\n"
            + "switch Tranquility\ngui\nswitch Mun Lander\nclick Abandon colony...\ngui\nclick Yes, abandon\nframes 2\ngui\nsave " + dir + "/b.sfs\n");

        Assert.Contains("Renamed Mun Colony 1 to Tranquility.", o);
        Assert.Contains(Vessels(dir + "/a.sfs"), v => v.GetValue("name") == "Tranquility");
        Assert.Contains("To abandon this colony, switch to another vessel first.", o);
        Assert.Contains("Abandon Tranquility and remove all 1 parts?", o);
        Assert.Contains("Abandoned Tranquility.", o);
        // After abandoning, the save holds no COLONY node and no vessel with the colony's name.
        Assert.DoesNotContain("COLONY", File.ReadAllText(dir + "/b.sfs"));
        Assert.DoesNotContain(Vessels(dir + "/b.sfs"), v => v.GetValue("name") == "Tranquility");
    }

    [Fact]
    public void TechWindowShowsBothTreesAndNodeDetails()
    {
        string tech = Found + "click Open the tech tree*\nmouse 864 290\n" + Place + "gui\nclick Save Tech Tree\nmouse 920 355\n" + Place + "gui\n";
        // The same script runs in a science game and in a sandbox game; only the sandbox locks the
        // save toggle, while the building list shows in both.
        string o = Run(Example, tech), sandbox = Run(Example.Replace("SCIENCE_SANDBOX", "SANDBOX"), tech);

        Assert.Contains("Label \"Buildings that will need it: Greenhouse\"", o);
        Assert.Contains("Toggle \"Save Tech Tree\" = True", o);
        Assert.Contains("Read-only. Researched 1 of 7 nodes;", o);
        Assert.Contains("Label \"Locked: needs Engineering 101   (id generalConstruction)\"", o);
        Assert.Contains("Toggle \"Save Tech Tree (locked)\" = False (disabled)", sandbox);
        Assert.Contains("Label \"Buildings that will need it: Greenhouse\"", sandbox);
    }

    [Fact]
    public void AddonFromTheCreatorShowsInPanelsAndTechWindow()
    {
        // Builds an add-on with the creator into a fresh game folder. The add-on has a resource, a
        // structure whose input names an undefined resource, a Warehouse reskin at scale 2, and a
        // tech under an existing parent. Its minimum core version is set above the installed one.
        string root = KspRun.Root();
        var p = new AddonProject { FolderPath = root + "/GameData/MunPack", Title = "Mun Pack", Version = "1.2", Author = "Ann", MinCoreVersion = "0.30" };
        p.Resources.Add(new ResourceDef { Name = "MunPack_Regolith", StartingAmount = 40, StartingCapacity = 100 });
        var s = new StructureDef { Name = "MunPack_Sifter", Title = "Regolith Sifter", Category = "Mining", Part = "oreTank" };
        s.Inputs.Add(new Flow("MunPack_Dust", 1));
        p.Structures.Add(s);
        p.Reskins.Add(new ReskinDef { Structure = "Warehouse", Scale = 2 });
        p.Techs.Add(new TechDef { Id = "MunPack_Sifting", Title = "Regolith Sifting", Parents = "oreProcessing" });
        p.Save(null);

        // The host is started on that folder, so the Add-ons panel, the construction categories
        // and the tech window all list the add-on.
        string o = Run(Example, "frames 3\ntoolbar 1\nclick Installed add-ons\nclick Add-ons:*\ngui\nclick Found a colony here\nclick Found colony here\nframes 6\n"
            + "click What the colony*\nclick Construction mode*\nclick Mun Pack\ngui\nclick Core\nclick Warehouses\nclick Open the tech tree*\ngui\n", root);

        Assert.Contains("Label \"Constellation Colonies Core  v0.28.1\"", o);
        Assert.Contains("Label \"Mun Pack  v1.2  by Ann\"", o);
        // Both problems appear as warnings, while the add-on's resource, structure, reskin and
        // tech still load.
        Assert.Contains("! Needs Constellation Colonies 0.30 or newer (this is 0.28.1).", o);
        Assert.Contains("! Regolith Sifter uses 'MunPack_Dust', which no COLONY_RESOURCE defines", o);
        Assert.Contains(" MunPack_Regolith   40 / 100 u", o);
        Assert.Contains("Label \"Regolith Sifter\"", o);
        Assert.Contains("Toggle \"Warehouse\n2.5 x 2.5 m", o);
        Assert.Contains("Label \"Regolith Sifting\"", o);
    }
}
