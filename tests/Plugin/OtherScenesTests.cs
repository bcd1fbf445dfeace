/*
 * Runs the host in the Tracking Station, the flight map view, the debug window and the Space
 * Centre against one save of three colonies. It checks the GUI dumps, the saves and the files the
 * host writes. One test drives the cheats menu in-process instead. Tests that reuse a root folder
 * across two runs check what the first run leaves for the next.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ConstellationColonies;
using KspStandIn;
using UnityEngine;
using Xunit;

// Issue 9: the Tracking Station window, map icons, cheats, the building reference and settings, through the runner.
public class OtherScenesTests
{
    // Moonbase (with a Supply Cache) and Zenith on opposite sides of the Mun, Homestead on Kerbin; a lander by Moonbase is active.
    const string Save = @"GAME
{
	Mode = SANDBOX
	SCENARIO
	{
		name = ColonyScenario
		COLONY
		{
			id = c1
			name = Moonbase
			body = Mun
			lat = 0.1
			lon = -74.5
			radius = 100
			storage = 3
		}
		COLONY
		{
			id = c2
			name = Zenith
			body = Mun
			lat = 0
			lon = 105.5
			radius = 100
			storage = 3
		}
		COLONY
		{
			id = c3
			name = Homestead
			body = Kerbin
			lat = 0
			lon = -74
			radius = 100
			storage = 3
		}
		OBJECT
		{
			id = o1
			colony = c1
			shape = Structure.SupplyCache
			body = Mun
			lat = 0.1
			lon = -74.5
			RESOURCES
			{
				RESOURCE
				{
					name = Ore
					amount = 20
					capacity = 1000
				}
			}
		}
	}
	FLIGHTSTATE
	{
		UT = 10
		VESSEL
		{
			name = Lander
			sit = LANDED
			lat = 0.2
			lon = -74.5
			ORBIT
			{
				REF = 2
			}
			PART
			{
				name = mk1pod
			}
		}
	}
}";

    [Fact]
    public void TrackingStationListsShowsAndManagesColonies()
    {
        // Clicking Manage opens the colony in flight with its vessel active, which both the scene
        // line and the persistent save then show.
        string root = KspRun.Root();
        // The first Show is Homestead's (Kerbin comes first); once it reads Shown, the next is Moonbase's.
        string output = KspRun.Run(Save, "TRACKSTATION", "toolbar 1\nclick Show\nclick Show\ngui\nclick Manage\nframes 2\n", root);

        // Each [^>]* gap stops at the next '>' character, so these labels must appear in this
        // order within one stretch of output with no other '>' between them.
        Assert.Matches("Label \"Kerbin\"[^>]*Label \"Homestead\"[^>]*Label \"Mun\"[^>]*Label \"> Moonbase\"[^>]*Label \" Ore   2\\d+ / [^>]*Label \"Zenith\"", output);
        // The map camera looks at the Mun: Moonbase's icon is on screen with its selection label.
        Assert.Contains("Label \"Moonbase\nMun  0.10°, -74.50°", output);
        Assert.Contains("[scene] FLIGHT, active vessel Homestead", output);
        // Single requires exactly one persistent.sfs anywhere under saves.
        Assert.Contains("name = Homestead", File.ReadAllText(Directory.GetFiles(root + "/saves", "persistent.sfs", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void MapIconsShowLabelsOnHoverAndSelectOnClick()
    {
        string output = KspRun.Run(Save, "FLIGHT", "map on\nmouse 10 10\ngui\nmouse over Mun 0.1 -74.5\ngui\nmouse down\nmouse up\ngui\n", KspRun.Root());
        // Splitting on the dump header leaves the text before the first dump in guis[0]. guis[1]
        // to guis[3] are then the three dumps in script order: mouse away, mouse over Moonbase,
        // and after the click.
        string[] guis = output.Split(new[] { "--- GUI" }, System.StringSplitOptions.None);

        // Away from the mouse, the icon is drawn as a blank button with no name; hovering adds the
        // name, and clicking adds the body and coordinates.
        Assert.Contains("Button \"\" at 948,529 24x24", guis[1]);
        Assert.DoesNotContain("Moonbase", guis[1]);
        Assert.Contains("Label \"Moonbase\" at", guis[2]);
        Assert.Contains("Label \"Moonbase\nMun  0.10°", guis[3]);
        // Zenith's icon, behind the Mun under the mouse, is never drawn.
        Assert.DoesNotContain("Zenith", output);
    }

    [Fact]
    public void CheatRowTogglesInfiniteResourcesAndIsSaved()
    {
        string saved = Path.Combine(Disk.Dir(), "out.sfs");
        // debug opens the debug window, where the cheat row sits next to the Infinite Electricity
        // toggle.
        string output = KspRun.Run(Save, "FLIGHT", "debug\nframes 5\ngui\nclick Infinite Colony Resources\nframes 5\nsave " + saved + "\n", KspRun.Root());

        Assert.Contains("Toggle \"Infinite Electricity\" = False at 40,126 300x24\n  Toggle \"Infinite Colony Resources\" = False", output);
        Assert.Contains("[screen] Infinite colony resources on", output);
        ConfigNode colonies = KspRun.Scenario(ConfigNode.Load(saved).GetNode("GAME"), "ColonyScenario");
        Assert.Equal("True", colonies.GetValue("cheatInfiniteResources"));
        ConfigNode ore = colonies.GetNode("OBJECT").GetNode("RESOURCES").GetNode("RESOURCE");
        // With the cheat on, the saved Ore stock is full: amount equals capacity.
        Assert.Equal(ore.GetValue("capacity"), ore.GetValue("amount"));
    }

    [Fact]
    public void FallbackWindowTogglesTheCheatWhenTheRowCantBeMade()
    {
        var menu = new GameObject("cheats").AddComponent<ColonyCheatsMenu>();
        // Sets the private fallback field by reflection so the menu draws its own Colony cheats
        // window instead of a row in the debug window.
        typeof(ColonyCheatsMenu).GetField("fallback", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(menu, true);
        try
        {
            ColonyCheats.InfiniteResources = false;
            DebugWindow.Open();
            Engine.Frame(0.5f);
            // The first frame lets the window draw before the click, and the second lets the
            // toggle take effect; the clicked label starts with a space.
            Assert.True(HostInput.Click(" Infinite Colony Resources"));
            Engine.Frame(0.1f);
            Assert.True(ColonyCheats.InfiniteResources);
            Assert.Contains(GuiRecord.Items, i => i.Kind == GuiKind.Window && i.Text == "Colony cheats");
        }
        finally
        {
            // Closes the window, destroys the menu and clears the static cheat, so later tests
            // start with the cheat off.
            DebugWindow.Close();
            Object.DestroyImmediate(menu.gameObject);
            ColonyCheats.InfiniteResources = false;
        }
    }

    [Fact]
    public void SpaceCentreWritesTheBuildingReference()
    {
        string root = KspRun.Root();
        KspRun.Run(Save, "SPACECENTER", "frames 1\n", root);
        string text = File.ReadAllText(root + "/GameData/ConstellationColonies/PluginData/BuildingReference.txt");

        // Collects every name line from Structures.cfg and requires a block for each one in the
        // reference: a bracketed header, a look line with a scale, a size line, one or more node
        // lines and a does line.
        var names = Regex.Matches(File.ReadAllText(root + "/GameData/ConstellationColonies/Structures.cfg"), @"^\s*name = (\w+)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value);
        foreach (string name in names)
            Assert.Matches(@"\[" + name + @"\] .*\n  look:  .+, scale [\d.]+\n  size:  [\d.]+ x [\d.]+ x [\d.]+ m\n(  node \w+ +at .+facing .+\n)+  does:  .+", text);
    }

    [Fact]
    public void WindowPositionAndOpenPanelComeBackInTheNextRun()
    {
        string root = KspRun.Root();
        // The first run opens the Add-ons panel in flight, then drags the Colonies window in the
        // Tracking Station. The second run reuses the same root, so the window position and open
        // panel can only come from what the first run stored there.
        KspRun.Run(Save, "FLIGHT", "toolbar 1\nclick Installed add-ons\nscene TRACKSTATION\ntoolbar 1\nmouse 1600 130\nmouse down\nmouse 1000 300\nmouse up\n", root);
        string output = KspRun.Run(Save, "TRACKSTATION", "toolbar 1\ngui\nscene FLIGHT\ntoolbar 1\ngui\n", root);

        Assert.Contains("Window \"Colonies\" at 940,290", output);
        Assert.Contains("Toggle \"Installed add-ons\" = True", output);
    }
}
