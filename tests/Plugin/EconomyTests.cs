using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// Issue 7: the economy (K7), cables and wires (K6) and recycling (K9) through the host runner over game time.
public class EconomyTests
{
    static string Obj(string id, string shape, string lat, string lon, string more = "", string colony = "c1") =>
        $"OBJECT {{ id = {id}\ncolony = {colony}\nshape = Structure.{shape}\nbody = Mun\nlat = {lat}\nlon = {lon}\nalt = 1\nsize = 1\nmodelScale = 1\n{more}}}\n";
    static string Link(string a, string b, string kind, string colony = "c1") => $"LINK {{ colony = {colony}\nkind = {kind}\na = {a}\nb = {b} }}\n";
    static string Vessel(string name, string lat, string lon, string part, string more = "") =>
        $"VESSEL {{ name = {name}\nlat = {lat}\nlon = {lon}\n{more}ORBIT {{ REF = 2 }}\nPART {{ {part} }} }}\n";
    static string Game(string colonies, string vessels, string ut = "1000") =>
        "GAME {\nMode = CAREER\nSCENARIO { name = Funding\nfunds = 1000 }\nSCENARIO { name = ResearchAndDevelopment\nsci = 10 }\nSCENARIO { name = ColonyScenario\n"
        + colonies + "}\nFLIGHTSTATE { UT = " + ut + "\n" + vessels + "}\nROSTER { KERBAL { name = Jebediah Kerman\nstate = Assigned } } }\n";

    // Moonbase on the Mun: a Drill and a Workshop on one cable, a Solar Array wired to them, the cache and a Research Lab,
    // a Habitat with one of its four beds taken on a cable to the cache; the active Rover and the colony's flag.
    static readonly string Colony = "COLONY { id = c1\nname = Moonbase\nbody = Mun\nlat = 0.1\nlon = -74.485\nradius = 100\nlastUpdate = 1000\nstorage = 3\nanchor = 14b113d3-efa6-4eb1-8e6d-2ee7cef15bb4 }\n"
        + Obj("o1", "SupplyCache", "0.1", "-74.5", "RESOURCES { " + string.Concat("Ore=20 MaterialKits=300 Food=100 Water=200 Oxygen=300 ElectricCharge=50".Split(' ')
            .Select(r => $"RESOURCE {{ name = {r.Split('=')[0]}\namount = {r.Split('=')[1]} }} ")) + "}\n")
        + Obj("o2", "Drill", "0.1", "-74.494") + Obj("o3", "SolarArray", "0.1", "-74.488") + Obj("o4", "Workshop", "0.1", "-74.482")
        + Obj("o5", "Habitat", "0.1", "-74.476", "crew = Jebediah Kerman\n") + Obj("o6", "ResearchLab", "0.1", "-74.47")
        + Link("o3", "o2", "Wire") + Link("o3", "o4", "Wire") + Link("o2", "o4", "Cable") + Link("o3", "o6", "Wire") + Link("o1", "o5", "Cable") + Link("o1", "o3", "Wire");
    static readonly string Rover = Vessel("Rover", "0.1003", "-74.497", "name = mk1pod")
        + Vessel("Moonbase Flag", "0.1005", "-74.485", "name = flag", "pid = 14b113d3efa64eb18e6d2ee7cef15bb4\ntype = Flag\n");
    const string Tanker = "name = oreTank\nRESOURCE { name = Ore\namount = 300\nmaxAmount = 300 }";

    static string[] Guis(string output) => output.Split(new[] { "--- GUI" }, StringSplitOptions.None);
    static ConfigNode Scenario(string sfs, string name = "ColonyScenario") => KspRun.Scenario(ConfigNode.Load(sfs).GetNode("GAME"), name);
    static double Amount(string sfs, string id, string res, string key = "amount") => double.Parse(Scenario(sfs).GetNodes("OBJECT").Single(o => o.GetValue("id") == id)
        .GetNode("RESOURCES").GetNodes("RESOURCE").Single(r => r.GetValue("name") == res).GetValue(key), CultureInfo.InvariantCulture);

    // K7: warping moves the stocks by the definitions' rates; the Resources and Structures panels show amounts, rates
    // and states.
    [Fact]
    public void EconomyMovesStocksOverGameTime()
    {
        string saved = Path.Combine(Disk.Dir(), "out.sfs");
        string o = KspRun.Run(Game(Colony, Rover), "FLIGHT", "frames 5\ntoolbar 1\nclick What the colony holds, and how fast it's changing\nwarp 3600\nframes 5\ngui\n"
            + "click Buildings and how they're doing\ngui\nwarp 36000\nframes 30\ngui\nwarp 57650\nframes 5\ngui\nsave " + saved + "\n");
        string[] gui = Guis(o);

        // One hour at night: the Drill's ore feeds the Workshop over the cable, the lab and both makers draw on the wire.
        foreach (string line in new[] { " Ore   21 / 1020 u   +1/h", " Material Kits   302 / 510 u   +2/h", " Food   100 / 510 u   -0.1/h", " Electric Charge   43 / 250 u   -7/h" })
            Assert.Contains("\"" + line, gui[1]);
        Assert.Contains("\"Solar Array\"", gui[2]);
        Assert.Contains("Label \"Night\"", gui[2]);
        Assert.Contains("Label \"Running\"", gui[2]);
        // Ten more hours of night drain the power: the lab says why it stopped, and the alert is posted once.
        Assert.Contains("Needs attention: Drill: Storage full; Workshop: Storage full; Research Lab: Short of EC\"", gui[3]);
        Assert.Single(o.Split('\n'), l => l.StartsWith("[screen] Moonbase is out of Electric Charge."));
        Assert.Contains("Label \"Sunlight 100%\"", gui[4]);
        // The lab's science and funds were paid into the game.
        Assert.Contains("funds = 2684\n", Scenario(saved, "Funding").ToString());
        Assert.Contains("sci = 18\n", Scenario(saved, "ResearchAndDevelopment").ToString());
    }

    // Three days away are caught up when the game loads; the cheat keeps every stock full through ten hours.
    [Theory]
    [InlineData("UT = 1000", "UT = 260200", " Food   93 / 510 u", " Food   92 / 510 u")]
    [InlineData("ColonyScenario", "ColonyScenario\ncheatInfiniteResources = True", " Food   510 / 510 u", " Electric Charge   250 / 250 u")]
    public void TimeAwayIsCaughtUpAndTheCheatKeepsStocksFull(string from, string to, string first, string after)
    {
        string o = KspRun.Run(Game(Colony, Rover).Replace(from, to), "FLIGHT", "frames 5\ntoolbar 1\nclick What the colony holds, and how fast it's changing\ngui\nwarp 36000\nframes 5\ngui\n");
        Assert.Contains("\"" + first, Guis(o)[1]);
        Assert.Contains("\"" + after, Guis(o)[2]);
    }

    // K6: in Construction mode the Wire and Cable tools join two buildings, remove a joined pair, refuse past 150 m
    // and join a building to a landed vessel.
    [Fact]
    public void CableAndWireToolsJoinAndRemove()
    {
        string[] click = { "Wire", "_o3", "_o2", "Cable", "_o1", "_o7", "_o4", "_o1", "Tanker" };
        string o = KspRun.Run(Game(Colony + Obj("o7", "Warehouse", "0.1", "-74.44"), Rover + Vessel("Tanker", "0.088", "-74.5", Tanker)), "FLIGHT",
            "frames 5\ntoolbar 1\nclick Construction mode*\n" + string.Concat(click.Select(c => c.StartsWith("_") || c == "Tanker"
                ? "mouse over " + c + "\nmouse down\nmouse up\ngui\n" : "click " + c + "\n")));
        string[] gui = Guis(o);

        Assert.Contains("\"Removed the wire between Solar Array and Drill.\"", gui[2]);
        Assert.Contains("\"Too far: a cable can be up to 150 m long.\"", gui[4]);
        Assert.Contains("\"Connected Supply Cache and Workshop with a cable.\"", gui[5]);
        Assert.Contains("\"Connected Supply Cache to Tanker with a cable. It loads the vessel (and unloads ore); change that in the colony window.\"", gui[7]);
    }

    static int VesselOre(string gui) => int.Parse(System.Text.RegularExpressions.Regex.Match(gui, @"   Ore: vessel (\d+) / 300").Groups[1].Value);

    // K6: the Vessels panel's mode button cycles Unload, Hold, Load and the ore flows at 50 a second; Disconnect;
    // a linked vessel that drives out of reach is disconnected (ColonyVessels.Maintain).
    [Fact]
    public void VesselLinksFlowByModeAndDropWhenTheVesselLeaves()
    {
        const string tanker = "0a1b2c3d4e5f40718293a4b5c6d7e8f9", hopper = "1a1b2c3d4e5f40718293a4b5c6d7e8f9";
        string o = KspRun.Run(Game(Colony + Link("o1", "vessel:" + tanker, "Cable") + Link("o1", "vessel:" + hopper, "Cable"),
            Rover + Vessel("Tanker", "0.0997", "-74.5", Tanker, "pid = " + tanker + "\n") + Vessel("Hopper", "0.0997", "-74.499", "name = oreTank", "pid = " + hopper + "\n")), "FLIGHT",
            "frames 10\ntoolbar 1\nclick Cables and wires to landed vessels; recycling\ngui\nframes 40\ngui\nclick Unload vessel\nframes 20\ngui\nframes 20\ngui\n"
            + "click Hold\nframes 20\ngui\nclick Disconnect\ngui\nmove Hopper to 0.0997 -74.4 0\nframes 30\n");
        string[] gui = Guis(o);

        Assert.InRange(VesselOre(gui[1]) - VesselOre(gui[2]), 150, 250);
        Assert.Contains("\"Hold\"", gui[3]);
        Assert.Equal(VesselOre(gui[3]), VesselOre(gui[4]));
        Assert.Contains("\"Load vessel\"", gui[5]);
        Assert.True(VesselOre(gui[5]) > VesselOre(gui[4]), gui[5]);
        Assert.Contains("\"Disconnected the cable.\"", gui[6]);
        Assert.DoesNotContain("Tanker  (cable", gui[6]);
        Assert.Contains("[screen] The cable to Hopper was disconnected: it moved out of reach.", o);
    }

    // K9: a landed vessel in the colony is offered (the flag is not), refusals say why, the preview lists what comes
    // back, and "Yes, recycle" destroys it and stores its resources and kits for its mass.
    [Fact]
    public void RecyclingTurnsALandedVesselIntoStock()
    {
        string o = KspRun.Run(Game(Colony, Rover), "FLIGHT", "frames 5\nland Tanker at Mun 0.0997 -74.5 parts oreTank, fuelTank res Ore=100\n"
            + "land Crewed at Mun 0.0995 -74.5 crew Val Kerman\ntoolbar 1\nclick Cables and wires to landed vessels; recycling\ngui\nclick Recycle...\ngui\n"
            + "click Yes, recycle\nframes 5\nclick What the colony holds, and how fast it's changing\ngui\n");
        string[] gui = Guis(o);
        Assert.Contains("\"   Can't recycle: you're flying it. Switch to the colony flag or another vessel first.\"", gui[1]);
        Assert.Contains("\"   Can't recycle: there's crew aboard. Move them into a habitat or another vessel first.\"", gui[1]);
        Assert.DoesNotContain("Moonbase Flag", gui[1]);
        foreach (string line in new[] { "   Kits 20  from 2 parts (0.5 t)", "   Ore 100", "   LF 180", "   Ox 220  (room for 200, the rest is lost)" })
            Assert.Contains("\"" + line + "\"", gui[2]);
        Assert.Contains("[screen] Recycled Tanker into Kits 20, LF 180, Ore 100, Ox 200. Some didn't fit and was lost.", o);
        Assert.Contains("\" Material Kits   320 / 510 u", gui[3]);
        Assert.Contains("\" Ore   120 / 1020 u", gui[3]);
    }

    // The rules, with definitions of their own: Ore goes by cable, ElectricCharge by wire; buffers are 2 h of a rate
    // (Mine: 3 h), at least 10.
    static string Def(string name, string body) => $"COLONY_STRUCTURE {{ name = {name}\npart = oreTank\n{body} }}\n";
    static readonly string Defs = "COLONY_RESOURCE { name = Ore\n}\nCOLONY_RESOURCE { name = ElectricCharge\nnetwork = wire\n}\n"
        + Def("Mine", "buffer = 3\nOUTPUT { resource = Ore\nrate = 9 }") + Def("Hi", "priority = 10\nINPUT { resource = Ore\nrate = 6 }")
        + Def("Lo", "priority = 90\nINPUT { resource = Ore\nrate = 6 }") + Def("Sun", "solar = true\nOUTPUT { resource = ElectricCharge\nrate = 10 }")
        + Def("Store", "STORAGE { resource = Ore\namount = 100 }\nSTORAGE { resource = ElectricCharge\namount = 100 }") + Def("Lab", "sciencePerHour = 0.7\nfundsPerHour = 60");
    static string Site(string id, string lat, string lon) => $"COLONY {{ id = {id}\nname = {id}\nbody = Mun\nlat = {lat}\nlon = {lon}\nlastUpdate = 65892\nstorage = 3 }}\n";

    // At UT 69492 it is noon at longitude 0 and midnight at 180; every colony was last run an hour before. The
    // output, the save then, and the save an hour later.
    static readonly Lazy<string[]> Rules = new Lazy<string[]>(() =>
    {
        string root = Disk.Write(Disk.Dir(), "GameData/Test/Test.cfg", Defs), dir = Disk.Dir(), plugins = Path.Combine(root, "GameData/ConstellationColonies/Plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(KspRun.Repo + "/002_ConstellationColonies/GameData/ConstellationColonies/Plugins/ConstellationColonies.dll", plugins + "/ConstellationColonies.dll");
        string sites = Site("a", "0", "0") + Site("b", "60", "0") + Site("c", "0", "180")
            // A Mine feeding Hi (priority 10) and Lo (90) by cable, too little for both.
            + Obj("p1", "Mine", "0", "0", "", "a") + Obj("p2", "Hi", "0", "0.003", "", "a") + Obj("p3", "Lo", "0", "0.006", "", "a")
            + Link("p1", "p2", "Cable", "a") + Link("p1", "p3", "Cable", "a")
            // Mines and Stores joined by a cable (a), a wire (b, with a Sun on the wire too) and by touching (c); a full Mine.
            + Obj("a1", "Mine", "0.003", "0", "", "a") + Obj("a2", "Store", "0.003", "0.003", "", "a") + Link("a1", "a2", "Cable", "a")
            + Obj("b1", "Mine", "0.006", "0", "", "a") + Obj("b2", "Store", "0.006", "0.003", "", "a") + Obj("b3", "Sun", "0.006", "0.006", "", "a")
            + Link("b1", "b2", "Wire", "a") + Link("b2", "b3", "Wire", "a")
            + Obj("c1", "Mine", "0.009", "0", "", "a") + Obj("c2", "Store", "0.009", "0.000344", "", "a")
            + Obj("d1", "Mine", "0.012", "0", "RESOURCES { RESOURCE { name = Ore\namount = 27 } }\n", "a")
            // Lone Suns at noon on the equator, at noon at 60° north and at midnight; a Lab.
            + Obj("s1", "Sun", "0.012", "0.006", "", "a") + Obj("s2", "Sun", "60", "0", "", "b") + Obj("s3", "Sun", "0", "180", "", "c") + Obj("l1", "Lab", "0.015", "0", "", "a");
        string one = Path.Combine(dir, "1.sfs"), two = Path.Combine(dir, "2.sfs");
        string o = KspRun.Run(Game(sites, Vessel("Rover", "-0.003", "0", "name = mk1pod"), "69492").Replace("funds = 1000", "funds = 0").Replace("sci = 10", "sci = 0"), "FLIGHT",
            "frames 10\ntoolbar 1\nclick Buildings and how they're doing\ngui\nsave " + one + "\nwarp 3600\nframes 10\nsave " + two + "\n", root);
        return new[] { o, one, two };
    });

    // Inputless structures first, then lower priority first: Hi gets its fill, Lo half of what it wants. A producer
    // whose store is full stops.
    [Fact]
    public void LowerPriorityRunsFirstAndShortInputsSlow()
    {
        string gui = Guis(Rules.Value[0])[1];
        Assert.Matches("Label \"Hi\".*\nLabel \"Running\"", gui);
        Assert.Matches("Label \"Lo\".*\nLabel \"Short of Ore 50%\"", gui);
        Assert.Matches("Label \"Mine x5\".*\nLabel \"Storage full \\(no cable\\)\"", gui);
    }

    [Theory]
    // Pools: a cable shares Ore between Mine and Store by their room (100 of 127), touching does too, a wire doesn't;
    // the wire shares the Sun's ElectricCharge.
    [InlineData("a2", "Ore", "amount", 7.09)]
    [InlineData("c2", "Ore", "amount", 7.09)]
    [InlineData("b1", "Ore", "amount", 9.0)]
    [InlineData("b2", "Ore", "amount", 0.0)]
    [InlineData("b2", "ElectricCharge", "amount", 8.30)]
    // Capacities: storage, and buffers of rate x hours.
    [InlineData("a2", "Ore", "capacity", 100.0)]
    [InlineData("p1", "Ore", "capacity", 27.0)]
    [InlineData("p2", "Ore", "capacity", 12.0)]
    [InlineData("s1", "ElectricCharge", "capacity", 20.0)]
    [InlineData("d1", "Ore", "amount", 27.0)]
    // Solar: full at noon on the equator, cos 60° at 60° north, nothing at midnight.
    [InlineData("s1", "ElectricCharge", "amount", 9.96)]
    [InlineData("s2", "ElectricCharge", "amount", 4.98)]
    [InlineData("s3", "ElectricCharge", "amount", 0.0)]
    public void StocksAfterAnHour(string id, string res, string key, double expected)
    {
        Assert.Equal(expected, Amount(Rules.Value[1], id, res, key), 2);
    }

    // Science is paid in whole points, funds in lumps of at least 100; the rest waits.
    [Fact]
    public void EarningsArePaidInWholePointsAndLumps()
    {
        Assert.Contains("sci = 0\n", Scenario(Rules.Value[1], "ResearchAndDevelopment").ToString());
        Assert.Contains("funds = 0\n", Scenario(Rules.Value[1], "Funding").ToString());
        Assert.Contains("pendingFunds = 60.0", Scenario(Rules.Value[1]).ToString());
        Assert.Contains("sci = 1\n", Scenario(Rules.Value[2], "ResearchAndDevelopment").ToString());
        Assert.Contains("funds = 120\n", Scenario(Rules.Value[2], "Funding").ToString());
    }
}
