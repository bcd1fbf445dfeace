/*
 * Checks the tech tree preview layout. Installed nodes and the add-on's own nodes are merged into
 * one list. Nodes without a saved spot are placed next to their parents, and loop detection marks
 * only the nodes on a cycle. Installed fills a catalog straight from "folder:node" strings,
 * without any disk scan. Mine builds a project whose folder is named Mine.
 */
using System.Collections.Generic;
using System.Linq;
using ColonyAddonCreator;
using Xunit;

public class TechLayoutTests
{
    static GameCatalog Installed(params string[] nodes)
    {
        GameCatalog g = new GameCatalog();
        foreach (string n in nodes)
        {
            // The part before the first colon is the folder, so these node texts must not hold a
            // colon.
            string[] folderAndNode = n.Split(':');
            g.TechNodes.Add(new KeyValuePair<string, CfgNode>(folderAndNode[0], Cfg.Parse(folderAndNode[1]).Nodes[0]));
        }
        return g;
    }

    static AddonProject Mine(params string[] techs)
    {
        AddonProject p = new AddonProject { FolderPath = "/addons/Mine" };
        p.Techs.AddRange(techs.Select(t => TechDef.FromCfg(Cfg.Parse(t).Nodes[0])));
        return p;
    }

    [Fact]
    public void NodesWithoutASpotGoRightOfTheirParentsInTheFirstFreeRow()
    {
        GameCatalog g = Installed("Core:COLONY_TECH { id = root\n position = 0, 0 }", "Core:COLONY_TECH { id = fixed\n parent = root\n position = 1, 0 }",
            "Mine:COLONY_TECH { id = Mine_Saved }");
        AddonProject p = Mine("COLONY_TECH { id = A\n parent = root }", "COLONY_TECH { id = B\n parent = A\n parent = root }",
            "COLONY_TECH { id = C\n parent = missing }", "COLONY_TECH { id = root\n position = 5, 5 }", "COLONY_TECH { id = E\n position = 3, 2 }");
        Dictionary<string, TechLayoutNode> at = TechLayout.Build(p, g).ToDictionary(n => n.Id);
        // Mine_Saved comes from the installed folder named Mine and is left out. The add-on's
        // second "root" adds no extra entry.
        Assert.Equal(new[] { "root", "fixed", "A", "B", "C", "E" }, at.Keys);
        // Worked through: root sits at (0, 0). A's parent is in column 0, so A goes to column 1;
        // row 0 there is taken by fixed, so A gets row 1. B's parents reach column 1, so B goes to
        // column 2, row 0. C's parent is missing, so C goes to column 0, row 1. E keeps (3, 2).
        Assert.Equal(new[] { 0f, 0f, 1f, 0f, 1f, 1f, 2f, 0f, 0f, 1f, 3f, 2f },
            new[] { "root", "fixed", "A", "B", "C", "E" }.SelectMany(id => new[] { at[id].Column, at[id].Row }));
        Assert.True(at["A"].Mine && !at["fixed"].Mine);
    }

    [Fact]
    public void LoopsMarkOnlyTheNodesOnTheLoop()
    {
        List<TechLayoutNode> nodes = TechLayout.Build(Mine("COLONY_TECH { id = A\n parent = B }", "COLONY_TECH { id = B\n parent = A }",
            "COLONY_TECH { id = C\n parent = A }", "COLONY_TECH { id = D\n parent = D }"), new GameCatalog());
        // D is its own parent and C hangs off the A–B loop, but only A and B come back.
        Assert.Equal(new[] { "A", "B" }, TechLayout.Loops(nodes).OrderBy(x => x));
    }
}
