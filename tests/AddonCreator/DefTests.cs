/*
 * Checks that each Def type reads its node and writes it back. Defaults must be left out when
 * written, every set value must survive a read and write, and loose hand-written forms must become
 * one written form. The Defs table lets each theory row pick its type by node name. Text writes
 * one node with no leading text so results compare as strings. ReadWrite parses the text, finds
 * the Def from the first node's name, and writes the result back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColonyAddonCreator;
using Xunit;

public class DefTests
{
    // Per node name: a default Def written out, and a node read into its Def and written again.
    static readonly Dictionary<string, Tuple<Func<CfgNode>, Func<CfgNode, CfgNode>>> Defs = new Dictionary<string, Tuple<Func<CfgNode>, Func<CfgNode, CfgNode>>>
    {
        { "COLONY_RESOURCE", Tuple.Create<Func<CfgNode>, Func<CfgNode, CfgNode>>(() => new ResourceDef().ToCfg(), n => ResourceDef.FromCfg(n).ToCfg()) },
        { "COLONY_STRUCTURE", Tuple.Create<Func<CfgNode>, Func<CfgNode, CfgNode>>(() => new StructureDef().ToCfg(), n => StructureDef.FromCfg(n).ToCfg()) },
        { "COLONY_RESKIN", Tuple.Create<Func<CfgNode>, Func<CfgNode, CfgNode>>(() => new ReskinDef().ToCfg(), n => ReskinDef.FromCfg(n).ToCfg()) },
        { "COLONY_TECH", Tuple.Create<Func<CfgNode>, Func<CfgNode, CfgNode>>(() => new TechDef().ToCfg(), n => TechDef.FromCfg(n).ToCfg()) },
        { "SPAWN_POINT", Tuple.Create<Func<CfgNode>, Func<CfgNode, CfgNode>>(() => new SpawnPointDef().ToCfg(), n => SpawnPointDef.FromCfg(n).ToCfg()) },
    };

    static string Text(CfgNode n) { return Cfg.Write(new[] { n }, null); }

    /// <summary>
    /// Only the first top-level node is read. A node name missing from Defs throws
    /// KeyNotFoundException from the dictionary lookup.
    /// </summary>
    static string ReadWrite(string cfg) { CfgNode n = Cfg.Parse(cfg).Nodes[0]; return Text(Defs[n.Name].Item2(n)); }

    [Theory]
    [InlineData("COLONY_RESOURCE", "name")]
    [InlineData("COLONY_STRUCTURE", "name title category scale")]
    [InlineData("COLONY_RESKIN", "structure")]
    [InlineData("COLONY_TECH", "id title")]
    [InlineData("SPAWN_POINT", "name")]
    public void DefaultsAreLeftOutAndReadBack(string node, string keys)
    {
        CfgNode d = Defs[node].Item1();
        // Value keys are listed first, then child node names. For example, a default structure
        // writes only name, title, category and scale, so every other default is left out.
        Assert.Equal(keys, string.Join(" ", d.Values.Select(v => v.Key).Concat(d.Nodes.Select(c => c.Name))));
        Assert.Equal(Text(d), Text(Defs[node].Item2(d)));
    }

    [Theory]
    [InlineData("COLONY_RESOURCE { name = Mine_Ore\n abbreviation = MO\n category = Raw\n startingAmount = 1.5\n startingCapacity = 10\n alert = true\n network = wire }")]
    [InlineData("COLONY_STRUCTURE { name = Mine_Dome\n title = Dome\n category = Habitat\n pack = P\n description = D\n model = Mine/m\n sceneModel = a, b\n part = big_tank\n icon = Mine/i\n scale = 2\n fallbackScale = 0.5\n rotation = 90, 0, 0\n animation = Deploy\n animationTime = 0.25\n priority = 10\n buffer = 3\n crewCapacity = 4\n startingSupplies = true\n funds = 100\n techRequired = start\n colonyTech = hydroponics\n maxPerColony = 2\n solar = true\n sciencePerHour = 0.5\n fundsPerHour = 7\n node = 0, 1, 0, 0, 1, 0\n node = 1, 0, 0.5, 1, 0, 0\n tag = pad\n tag = dock\n INPUT { resource = Ore\n rate = 1 }\n OUTPUT { resource = Kits\n rate = 2 }\n STORAGE { resource = Ore\n amount = 50 }\n COST { resource = Kits\n amount = 10 }\n SPAWN_POINT { name = pad\n position = 0, 1, 0.5\n direction = 1, 0, 0 } }")]
    [InlineData("COLONY_RESKIN { structure = Workshop\n model = Mine/m\n part = big_tank\n icon = Mine/i\n scale = 1.5\n rotation = 0, 90, 0\n animation = Open\n animationTime = 0\n node = 0, -1, 0, 0, -1, 0 }")]
    [InlineData("COLONY_TECH { id = Mine_T\n title = T\n description = D\n parent = a\n parent = b\n position = 2, 1.5\n icon = Mine/t }")]
    public void EveryValueSurvivesARoundTrip(string cfg)
    {
        // The expected side writes the parsed node exactly as given. Any key the Def drops,
        // renames, reorders or reformats fails the test, so each input lists its keys in the order
        // the Def writes them.
        Assert.Equal(Text(Cfg.Parse(cfg).Nodes[0]), ReadWrite(cfg));
    }

    // Hand-written files are read the way the plug-in reads them and written back in the one form.
    [Theory]
    [InlineData("COLONY_RESOURCE { name = A\n network = Wire }", "COLONY_RESOURCE { name = A\n network = wire }")]
    [InlineData("COLONY_STRUCTURE { name = A\n tag = Pad, dock\n tag = DOCK\n node = 1, 2\n node = 0, 0, 1, 0, 0, 1, 9\n INPUT { resource = Ore } }",
        "COLONY_STRUCTURE { name = A\n title = A\n category = Structures\n scale = 1\n node = 0, 0, 1, 0, 0, 1\n tag = pad\n tag = dock\n INPUT { resource = Ore\n rate = 0 } }")]
    [InlineData("COLONY_RESKIN { structure = W\n scale = -1\n animationTime = 0 }", "COLONY_RESKIN { structure = W }")]
    [InlineData("COLONY_TECH { name = T\n parents = a, b\n position = 1, x }", "COLONY_TECH { id = T\n title = T\n parent = a\n parent = b }")]
    [InlineData("SPAWN_POINT { name = p\n position = 1, 2\n direction = 0, 0, 1 }", "SPAWN_POINT { name = p }")]
    public void HandWrittenValuesAreNormalised(string cfg, string written)
    {
        // The expected form goes through the same parse and write, so spacing can't differ. The
        // rows show these rules. Network is lowercased. Tags are split on commas, lowercased and
        // deduplicated. An attach node needs six numbers: two numbers are dropped and a seventh is
        // cut off. A flow without a rate gets 0. A structure's title defaults to its name. Reskin
        // scale -1 and animationTime 0 are omitted. A tech's "name" and "parents" are read as id
        // and parent. A position with a non-number is dropped, and a spawn point's two-number
        // position is dropped.
        Assert.Equal(Text(Cfg.Parse(written).Nodes[0]), ReadWrite(cfg));
    }
}
