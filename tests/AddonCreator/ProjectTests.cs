/*
 * Checks loading and saving an add-on folder. Loading collects colony nodes from every .cfg below
 * the folder. Saving writes the main file, renames the chosen files to .cfg.disabled, and clears
 * Dirty.
 */
using System.IO;
using System.Linq;
using ColonyAddonCreator;
using Xunit;

public class ProjectTests
{
    [Fact]
    public void LoadReadsTheColonyNodesOfEveryCfgBelowTheFolder()
    {
        string dir = Disk.Write(Disk.Dir("Mine"),
            "ColonyAddon.cfg", "COLONY_ADDON { title = Mine Pack\n version = 2 }\nCOLONY_RESOURCE { name = Mine_Ore }",
            "Parts/More.cfg", "COLONY_STRUCTURE { name = Mine_Dome }\nCOLONY_RESKIN { structure = Workshop }\nCOLONY_TECH { id = Mine_T }",
            "Parts/Part.cfg", "PART { name = p }",
            "Old.cfg.disabled", "COLONY_RESOURCE { name = Gone }");
        AddonProject p = AddonProject.Load(dir);
        // A minCoreVersion the file doesn't set reads as an empty string.
        Assert.Equal(new[] { "Mine Pack", "2", "" }, new[] { p.Title, p.Version, p.MinCoreVersion });
        Assert.Equal("Mine_Ore", p.Resources.Single().Name);
        Assert.Equal("Mine_Dome", p.Structures.Single().Name);
        Assert.Equal("Workshop", p.Reskins.Single().Structure);
        Assert.Equal("Mine_T", p.Techs.Single().Id);
        // Only More.cfg is listed. The main file, a .cfg without colony nodes, and a .cfg.disabled
        // file are not.
        Assert.Equal(new[] { Path.Combine(dir, "Parts", "More.cfg") }, p.OtherFiles);
        Assert.False(p.Dirty);
    }

    [Fact]
    public void SaveWritesTheMainFileDisablesTheChosenFilesAndClearsDirty()
    {
        // A More.cfg.disabled already exists, so saving must replace it; the check below finds
        // Mine_Ore in its new content.
        string dir = Disk.Write(Disk.Dir("Mine"), "More.cfg", "COLONY_RESOURCE { name = Mine_Ore }", "More.cfg.disabled", "old");
        AddonProject p = AddonProject.Load(dir);
        p.Resources[0].Alert = true;
        Assert.True(p.Dirty);
        // Every other file is passed, so all of them get disabled.
        p.Save(p.OtherFiles);
        Assert.False(p.Dirty);
        Assert.Empty(p.OtherFiles);
        Assert.Contains("Mine_Ore", File.ReadAllText(Path.Combine(dir, "More.cfg.disabled")));
        AddonProject back = AddonProject.Load(dir);
        // A reload must give the same text and have no other file left to list.
        Assert.Equal(p.ToCfgText(), back.ToCfgText());
        Assert.Empty(back.OtherFiles);
    }
}
