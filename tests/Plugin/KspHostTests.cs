using System;
using System.IO;
using System.Linq;
using Xunit;

// Issue 5: the host runner (KspHost.exe, run under Mono as a player would) starts the plug-in with a save and saves it again.
public class KspHostTests
{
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
			alt = 0
			radius = 100
			founded = 5
			anchor = 14b113d3-efa6-4eb1-8e6d-2ee7cef15bb4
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
			alt = 0.5
			heading = 0
			size = 1
			color = 1,1,1,1
			modelScale = 1
			RESOURCES { RESOURCE { name = Ore
amount = 20
capacity = 1000 } }
		}
		OBJECT
		{
			id = o2
			colony = c1
			shape = Structure.Warehouse
			body = Mun
			lat = 0.1
			lon = -74.49
			alt = 0.5
			heading = 90
			size = 1
			color = 1,1,1,1
			modelScale = 1
			RESOURCES { RESOURCE { name = Ore
amount = 20
capacity = 1000 } }
		}
		OBJECT
		{
			id = o3
			colony = c1
			shape = Structure.Gone
			body = Mun
			lat = 0.1
			lon = -74.51
			alt = 500
			size = 1
			modelScale = 1
			ground = True
		}
		LINK
		{
			id = l1
			colony = c1
			kind = Wire
			a = o1
			b = o2
			transfer = Ore,Hold
		}
	}
	FLIGHTSTATE
	{
		UT = 10
		VESSEL
		{
			pid = 14b113d3efa64eb18e6d2ee7cef15bb4
			name = Moonbase
			type = Flag
			lat = 0.1005
			lon = -74.5
			ORBIT { REF = 2 }
			PART { name = flag }
		}
	}
}";

    static ConfigNode Colonies(ConfigNode sfs) => KspRun.Scenario(sfs.GetNode("GAME"), "ColonyScenario");
    static string Key(ConfigNode n) => n.name + " " + (n.GetValue("id") ?? n.GetValue("name"));

    // Every value and node of want is in got (the economy's time stamp aside).
    static void AssertHolds(ConfigNode want, ConfigNode got)
    {
        foreach (ConfigNode.Value v in want.values.Where(v => v.name != "lastUpdate")) Assert.Equal(Key(want) + ": " + v.name + " = " + v.value, Key(want) + ": " + v.name + " = " + got.GetValue(v.name));
        foreach (ConfigNode n in want.nodes)
        {
            ConfigNode g = got.nodes.FirstOrDefault(x => Key(x) == Key(n));
            Assert.True(g != null, Key(n) + " is missing in " + Key(got));
            AssertHolds(n, g);
        }
    }

    [Fact]
    public void ColonyComesBackUnchangedThroughTheRunner()
    {
        string saved = Path.Combine(Disk.Dir(), "out.sfs");
        string output = KspRun.Run(Save, "FLIGHT", "frames 30\nsave " + saved + "\n");

        Assert.True(File.Exists(saved), output);
        ConfigNode want = Colonies(ConfigNode.Parse(Save)), got = Colonies(ConfigNode.Load(saved));
        want.nodes.RemoveAll(n => n.GetValue("id") == "o3");
        AssertHolds(want, got);
        ConfigNode gone = got.GetNodes("OBJECT").Single(n => n.GetValue("id") == "o3");
        // A building flagged for grounding sits on the ground even when no add-on defines it: its grey box, 2 high on ground at 0, is centred at 1 - 0.05.
        Assert.Equal("0.95 ", gone.GetValue("alt") + " " + gone.GetValue("ground"));
    }
}
