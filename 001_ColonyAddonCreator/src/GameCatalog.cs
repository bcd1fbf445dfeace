namespace ColonyAddonCreator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.Win32;

    /// <summary>What is already installed in the KSP install at hand - parts,
    /// resources (so names stay unique), structures and technologies.  Built
    /// by scanning GameData.</summary>
    public class GameCatalog
    {
        /// <summary>
        /// Static so the list converters, which the property grid creates itself, can reach the
        /// open project.
        /// </summary>
        public static AddonProject Project;
        public static GameCatalog Current = new GameCatalog();
        /// <summary>
        /// A cheap test run before a full parse. It looks for a line starting with one of these
        /// block names followed by '{', a comment or the line end.
        /// </summary>
        private static readonly Regex NodeLine = new Regex(@"^\s*(PART|COLONY_[A-Z]+|TechTree|TECH_TREE)[ \t]*(\{|//|\r?$)", RegexOptions.Multiline | RegexOptions.Compiled);
        private static readonly string[] CoreResources = new string[] { "Ore", "MaterialKits", "Food", "Water", "Oxygen", "ElectricCharge", "LiquidFuel", "Oxidizer", "MonoPropellant" };
        private static readonly string[] CoreCategories = new string[] { "Production", "Life support", "Power", "Storage", "Warehouses" };

        public string KspPath = "";                 // folder containing GameData
        public bool PartsScanned;
        /// <summary>
        /// Keys are stored with '_' turned into '.'. PartExists applies the same mapping, so both
        /// spellings match.
        /// </summary>
        public readonly SortedDictionary<string, string> Parts = new SortedDictionary<string, string>(StringComparer.Ordinal);     // internal name -> title
        public readonly SortedDictionary<string, string> Techs = new SortedDictionary<string, string>(StringComparer.Ordinal);     // id -> title
        /// <summary>
        /// Lists rather than dictionaries, so one name defined in several folders keeps every
        /// owner.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> resources = new List<KeyValuePair<string, string>>();      // name -> owning folder
        private readonly List<KeyValuePair<string, string>> structures = new List<KeyValuePair<string, string>>();    // name -> owning folder
        public readonly List<KeyValuePair<string, CfgNode>> StructureNodes = new List<KeyValuePair<string, CfgNode>>();
        public readonly List<KeyValuePair<string, CfgNode>> TechNodes = new List<KeyValuePair<string, CfgNode>>();
        private readonly HashSet<string> categories = new HashSet<string>();
        private readonly HashSet<string> resourceCategories = new HashSet<string>();

        public string GameDataPath { get { return KspPath.Length == 0 ? "" : Path.Combine(KspPath, "GameData"); } }
        public bool KspFound { get { return KspPath.Length > 0 && Directory.Exists(GameDataPath); } }

        /// <summary>Looks for a KSP install: saved setting first, then the
        /// Steam registry key and its library folders, then common drives.</summary>
        public static string DetectKsp(string saved)
        {
            // Candidates are tried in the order added. The first one containing GameData wins.
            List<string> candidates = new List<string>();
            if (!string.IsNullOrEmpty(saved)) candidates.Add(saved);
            try
            {
                string steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
                if (!string.IsNullOrEmpty(steam))
                {
                    // Steam stores this path with forward slashes.
                    steam = steam.Replace('/', '\\');
                    candidates.Add(Path.Combine(steam, @"steamapps\common\Kerbal Space Program"));
                    string library = Path.Combine(steam, @"steamapps\libraryfolders.vdf");
                    // The vdf file escapes backslashes, so "D:\\Games" is read back as "D:\Games".
                    if (File.Exists(library))
                        foreach (Match m in Regex.Matches(File.ReadAllText(library), @"""path""\s+""([^""]+)"""))
                            candidates.Add(Path.Combine(m.Groups[1].Value.Replace(@"\\", @"\"), @"steamapps\common\Kerbal Space Program"));
                }
            }
            catch (Exception) { }
            foreach (string drive in new string[] { "C", "D", "E", "F" })
            {
                candidates.Add(drive + @":\SteamLibrary\steamapps\common\Kerbal Space Program");
                candidates.Add(drive + @":\Program Files (x86)\Steam\steamapps\common\Kerbal Space Program");
                candidates.Add(drive + @":\Kerbal Space Program");
            }
            foreach (string c in candidates)
                if (Directory.Exists(Path.Combine(c, "GameData"))) return c;
            return "";
        }

        /// <summary>Top-level folder of a file below GameData, e.g.
        /// GameData/Squad/Resources/Resources.cfg gives "Squad".</summary>
        public static string FolderOfFile(string gameData, string file)
        {
            // The file must lie below gameData. A file directly in GameData has no separator left
            // and gives "".
            string rel = file.Substring(gameData.Length).TrimStart('\\', '/');
            int sep = rel.IndexOfAny(new char[] { '\\', '/' });
            return sep <= 0 ? "" : rel.Substring(0, sep);
        }

        /// <summary>Rescans GameData.  Everything installed counts - bundled
        /// addons as well as the Core.</summary>
        public void Scan()
        {
            // Everything is cleared first, so an install that is not found leaves an empty
            // catalogue.
            Parts.Clear(); Techs.Clear(); StructureNodes.Clear(); TechNodes.Clear(); resources.Clear(); structures.Clear(); categories.Clear(); resourceCategories.Clear();
            PartsScanned = false;
            if (!KspFound) return;
            foreach (string file in Directory.EnumerateFiles(GameDataPath, "*.cfg", SearchOption.AllDirectories))
            {
                string text;
                try { text = File.ReadAllText(file, System.Text.Encoding.UTF8); }
                catch (Exception) { continue; }
                if (!NodeLine.IsMatch(text)) continue;          // comment-only cfg
                CfgNode root;
                // Unreadable or unparsable files are skipped rather than stopping the scan.
                try { root = Cfg.Parse(text); }
                catch (Exception) { continue; }
                string folder = FolderOfFile(GameDataPath, file);
                foreach (CfgNode n in root.Nodes)
                {
                    if (n.Name == "PART")
                    {
                        string name = n.Get("name");
                        // A later definition of the same part replaces the title. The title
                        // defaults to the name.
                        if (!string.IsNullOrEmpty(name)) Parts[name.Replace('_', '.')] = n.Get("title", name);
                    }
                    else if (n.Name == "TechTree" || n.Name == "TECH_TREE")
                    {
                        // Scans the whole file text, once for each tech tree block in it.
                        ReadTechs(text);
                    }
                    else if (n.Name == "COLONY_RESOURCE" && n.Get("name") != null)
                    {
                        resources.Add(new KeyValuePair<string, string>(n.Get("name"), folder));
                        if (n.Get("category") != null) resourceCategories.Add(n.Get("category"));
                    }
                    else if (n.Name == "COLONY_TECH" && (n.Get("id") ?? n.Get("name")) != null)
                    {
                        // A tech is identified by id, falling back to name, everywhere in this
                        // class.
                        TechNodes.Add(new KeyValuePair<string, CfgNode>(folder, n));
                    }
                    else if (n.Name == "COLONY_STRUCTURE" && n.Get("name") != null)
                    {
                        structures.Add(new KeyValuePair<string, string>(n.Get("name"), folder));
                        StructureNodes.Add(new KeyValuePair<string, CfgNode>(folder, n));
                        if (n.Get("category") != null) categories.Add(n.Get("category"));
                    }
                }
            }
            // True only when at least one part was found.
            PartsScanned = Parts.Count > 0;
        }

        /// <summary>Reads one tech tree cfg: nodes are lines opening with
        /// "id = ..." whose node carries a "title = " line.</summary>
        private void ReadTechs(string text)
        {
            // A title line belongs to the most recent id line before it.
            string id = null;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("id ") || line.StartsWith("id="))
                {
                    id = line.Substring(line.IndexOf('=') + 1).Trim();
                    int comment = id.IndexOf("//", StringComparison.Ordinal);
                    if (comment >= 0) id = id.Substring(0, comment).Trim();
                    // A new id gets itself as title until a title line is read. An id seen earlier
                    // keeps its entry.
                    if (id.Length > 0 && !Techs.ContainsKey(id)) Techs[id] = id;
                }
                else if (id != null && (line.StartsWith("title ") || line.StartsWith("title=")))
                {
                    string title = line.Substring(line.IndexOf('=') + 1).Trim();
                    int comment = title.IndexOf("//", StringComparison.Ordinal);
                    // "title = #key // #key = Basic Rocketry" takes the text after the comment's
                    // last '=', giving "Basic Rocketry". Without an '=', the text before the
                    // comment is used.
                    if (comment >= 0)
                    {
                        string c = title.Substring(comment + 2);
                        int eq = c.LastIndexOf('=');
                        title = eq >= 0 ? c.Substring(eq + 1).Trim() : title.Substring(0, comment).Trim();
                    }
                    // Titles still starting with '#' are not stored, leaving the id as title.
                    if (!title.StartsWith("#")) Techs[id] = title;
                }
            }
        }

        public string TechTitle(string id)
        {
            string t;
            // Shows "title (id)" only when a real title is known. Otherwise the id is returned
            // unchanged.
            return Techs.TryGetValue(id, out t) && t != id ? t + " (" + id + ")" : id;
        }

        public bool IsInGameData(string path)
        {
            if (!KspFound || string.IsNullOrEmpty(path)) return false;
            // Both paths end in a separator, so a sibling such as "GameData2" does not count as
            // inside. The test ignores case.
            string full = Path.GetFullPath(path).TrimEnd('\\') + "\\";
            return full.StartsWith(Path.GetFullPath(GameDataPath).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static string FolderName(string projectFolder)
        {
            // Trailing separators are trimmed first, so "C:\x\MyAddon\" gives "MyAddon".
            return string.IsNullOrEmpty(projectFolder) ? "" : Path.GetFileName(projectFolder.TrimEnd('\\', '/'));
        }

        /// <summary>Resource definition names taken by something else
        /// installed (this project's own are known already).</summary>
        public IEnumerable<string> ResourceNames(string projectFolder)
        {
            // Entries from a folder with the project's folder name are left out. The core names
            // are always included.
            string own = FolderName(projectFolder);
            HashSet<string> set = new HashSet<string>(CoreResources);
            foreach (KeyValuePair<string, string> r in resources)
                if (r.Value != own) set.Add(r.Key);
            return set;
        }

        public bool OtherResourceOwner(string name, string projectFolder, out string owner)
        {
            string own = FolderName(projectFolder);
            foreach (KeyValuePair<string, string> r in resources)
                if (r.Key == name && r.Value != own) { owner = "GameData/" + r.Value; return true; }
            // With no install scanned, core resource names still count as taken.
            if (!KspFound && CoreResources.Contains(name)) { owner = "the Core"; return true; }
            owner = null;
            return false;
        }

        public bool OtherStructureOwner(string name, string projectFolder, out string owner)
        {
            string own = FolderName(projectFolder);
            foreach (KeyValuePair<string, string> s in structures)
                if (s.Key == name && s.Value != own) { owner = "GameData/" + s.Value; return true; }
            owner = null;
            return false;
        }

        /// <summary>Colony technology ids offered to requirement fields: the
        /// Core's and every other installed addon's, plus this project's own.</summary>
        public List<string> ColonyTechIds(AddonProject p)
        {
            string own = p != null ? FolderName(p.FolderPath) : "";
            HashSet<string> ids = new HashSet<string>();
            foreach (KeyValuePair<string, CfgNode> t in TechNodes)
                if (t.Key != own) ids.Add(t.Value.Get("id") ?? t.Value.Get("name"));
            if (p != null) foreach (TechDef t in p.Techs) if (!string.IsNullOrWhiteSpace(t.Id)) ids.Add(t.Id.Trim());
            return ids.OrderBy(x => x).ToList();
        }

        /// <summary>Title of a colony technology, with its owning folder
        /// when it is not the Core's.</summary>
        public string ColonyTechTitle(string id, AddonProject p)
        {
            // The project's own definitions win over installed ones with the same id.
            if (p != null) foreach (TechDef t in p.Techs) if (t.Id == id) return t.Title;
            foreach (KeyValuePair<string, CfgNode> t in TechNodes)
                if ((t.Value.Get("id") ?? t.Value.Get("name")) == id)
                    return t.Value.Get("title", id) + (t.Key == "ConstellationColonies" ? "" : "  (" + t.Key + ")");
            return id;
        }

        public bool OtherTechOwner(string id, string projectFolder, out string owner)
        {
            string own = FolderName(projectFolder);
            foreach (KeyValuePair<string, CfgNode> t in TechNodes)
                if ((t.Value.Get("id") ?? t.Value.Get("name")) == id && t.Key != own)
                { owner = "GameData/" + t.Key; return true; }
            owner = null;
            return false;
        }

        /// <summary>Whether a part name is in the installed catalogue.</summary>
        public bool PartExists(string name)
        {
            return Parts.ContainsKey(name.Replace('_', '.'));
        }

        public IEnumerable<string> Categories(AddonProject p)
        {
            HashSet<string> all = new HashSet<string>(CoreCategories);
            all.UnionWith(categories);
            if (p != null) foreach (StructureDef s in p.Structures) if (!string.IsNullOrEmpty(s.Category)) all.Add(s.Category);
            return all.OrderBy(x => x);
        }

        public IEnumerable<string> ResourceCategories(AddonProject p)
        {
            HashSet<string> all = new HashSet<string>(new string[] { "Raw materials", "Life support", "Power", "Fuel", "General" });
            all.UnionWith(resourceCategories);
            if (p != null) foreach (ResourceDef r in p.Resources) if (!string.IsNullOrEmpty(r.Category)) all.Add(r.Category);
            return all.OrderBy(x => x);
        }

        /// <summary>Paths of every file with the given extensions inside one
        /// addon folder, relative to GameData with forward slashes - the
        /// form a cfg names a model or texture in ("Bob/bob" for
        /// Bob/bob.mu).</summary>
        public static List<string> AddonFiles(AddonProject p, params string[] extensions)
        {
            List<string> list = new List<string>();
            if (p == null || !Directory.Exists(p.FolderPath)) return list;
            foreach (string path in Directory.EnumerateFiles(p.FolderPath, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Extensions are compared in lower case with the dot, so callers pass them as
                // ".mu", not "MU".
                if (extensions.Contains(ext))
                {
                    // Example: folder C:\Mods\Bob with file Parts\hull.mu gives "Bob/Parts/hull".
                    string rel = path.Substring(p.FolderPath.TrimEnd('\\').Length).TrimStart('\\', '/').Replace('\\', '/');
                    list.Add(p.FolderName + "/" + rel.Substring(0, rel.Length - ext.Length));
                }
            }
            return list.OrderBy(x => x).ToList();
        }

        /// <summary>Whether a GameData-relative path names a file that exists
        /// in the scanned KSP install or in this project folder.</summary>
        private bool GameDataFileExists(string gamePath, AddonProject p, string[] extensions)
        {
            if (string.IsNullOrWhiteSpace(gamePath)) return false;
            // Each extension is tried in turn, first in the install's GameData and then in the
            // project folder.
            string rel = gamePath.Trim().Replace('/', '\\');
            foreach (string extension in extensions)
            {
                if (KspFound && File.Exists(Path.Combine(GameDataPath, rel + extension))) return true;
                // The project folder may lie outside GameData. A path starting with its folder
                // name is mapped into it.
                if (p != null && rel.StartsWith(p.FolderName + "\\", StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(Path.Combine(p.FolderPath, rel.Substring(p.FolderName.Length + 1) + extension))) return true;
            }
            return false;
        }

        public bool ModelExists(string gamePath, AddonProject p)
        {
            return GameDataFileExists(gamePath, p, new[] { ".mu" });
        }

        public bool TextureExists(string gamePath, AddonProject p)
        {
            return GameDataFileExists(gamePath, p, new[] { ".png", ".dds", ".tga", ".jpg" });
        }
    }
}
