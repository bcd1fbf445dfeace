/*
 * Checks one shared scan of the test install. Parts, stock tech titles, an add-on's files, and
 * colony nodes from other folders must be found, and each owner is named by its GameData folder.
 */
using System.IO;
using System.Linq;
using ColonyAddonCreator;
using Xunit;

public class GameCatalogTests
{
    [Fact]
    public void ScanFindsPartsStockTechAndTheColonyNodesOfEveryFolder()
    {
        GameCatalog g = Disk.Game;
        Assert.Equal(Disk.Install, GameCatalog.DetectKsp(Disk.Install));
        // The dotted spelling of big_tank is also expected to be found.
        Assert.True(g.PartsScanned && g.PartExists("big_tank") && g.PartExists("big.tank"));
        // A stock node with a known title shows as "Title (id)", while advConstruction comes back
        // as just its id.
        Assert.Equal("Start (start)", g.TechTitle("start"));
        Assert.Equal("advConstruction", g.TechTitle("advConstruction"));
        string mine = Disk.Write(Disk.Dir("Mine"), "Models/dome.mu", "", "Icons/dome.png", "");
        // Only .mu files are listed, as paths that start at the folder name and drop the
        // extension; the png is not listed.
        Assert.Equal(new[] { "Mine/Models/dome" }, GameCatalog.AddonFiles(AddonProject.Load(mine), ".mu"));
        Assert.True(g.ResourceNames(mine).Contains("Other_Gas") && !g.ResourceNames(mine).Contains("Mine_Ore"));
        string owner;
        Assert.True(g.OtherResourceOwner("Other_Gas", mine, out owner) && owner == "GameData/Other");
        Assert.False(g.OtherResourceOwner("Mine_Ore", mine, out owner));
        Assert.True(g.OtherStructureOwner("Workshop", mine, out owner) && owner == "GameData/Core");
        Assert.Equal(new[] { "hydroponics", "Other_Tech" }, g.ColonyTechIds(new AddonProject { FolderPath = mine }));
        Assert.Contains("Factories", g.Categories(null));
        Assert.Contains("Raw", g.ResourceCategories(null));
        Assert.True(g.IsInGameData(Path.Combine(g.GameDataPath, "Mine")));
    }
}
