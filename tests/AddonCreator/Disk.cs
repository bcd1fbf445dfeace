/*
 * Gives the tests throwaway folders. Dir makes a new folder with a random name under the temp
 * path, and Write fills a folder with files. Install uses both to lay out a game folder whose
 * GameData holds files under Squad, Core, Other and Mine. Game is one GameCatalog scanned over
 * that folder and shared by the tests.
 */
using System.IO;
using ColonyAddonCreator;

// Folders the tests write, and one small game install with a part, a stock tech tree and two add-ons.
static class Disk
{
    public static string Dir(string name = "")
    {
        // With the default empty name, the folder is the random one itself.
        string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), name);
        Directory.CreateDirectory(d);
        return d;
    }

    // Writes path/text pairs below the folder and returns it.
    public static string Write(string dir, params string[] files)
    {
        // Files are read as path-then-text pairs, so an odd count makes files[i + 1] throw.
        for (int i = 0; i < files.Length; i += 2)
        {
            string f = Path.Combine(dir, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, files[i + 1]);
        }
        return dir;
    }

    public static readonly string Install = Write(Dir("Game"),
        "GameData/Squad/Parts/tank.cfg", "PART\n{\n\tname = big_tank\n\ttitle = Big Tank\n}",
        "GameData/Squad/Tree/TechTree.cfg", "TechTree\n{\n RDNode\n {\n  id = start\n  title = #loc_1 // #loc_1 = Start\n }\n RDNode\n {\n  id = advConstruction\n }\n}",
        "GameData/Core/Colony.cfg", "COLONY_RESOURCE { name = MaterialKits\n category = Raw }\nCOLONY_STRUCTURE { name = Workshop\n category = Factories }\nCOLONY_TECH { id = hydroponics\n position = 0, 0 }",
        "GameData/Other/Other.cfg", "COLONY_RESOURCE { name = Other_Gas }\nCOLONY_TECH { name = Other_Tech\n parent = hydroponics }",
        "GameData/Mine/Old.cfg", "COLONY_RESOURCE { name = Mine_Ore }\nCOLONY_TECH { id = Mine_Old }");

    /// <summary>
    /// Declared after Install, so text-order static initialization sets Install before Scanned
    /// reads it.
    /// </summary>
    public static readonly GameCatalog Game = Scanned();

    static GameCatalog Scanned()
    {
        GameCatalog g = new GameCatalog { KspPath = Install };
        g.Scan();
        return g;
    }
}
