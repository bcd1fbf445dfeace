/*
 * Loads an add-on folder into one in-memory project and writes it back as a single main file. Load
 * walks every .cfg under the folder in path order and sorts each recognised colony node into the
 * header fields or one of the four definition lists. It also notes the extra files that held such
 * nodes. ToCfgText rebuilds the whole main file from the current fields, and that text is also
 * what change detection compares through SavedText. Save writes the main file, renames the chosen
 * extra files aside, and resets SavedText so that Dirty reads false afterwards.
 */
namespace ColonyAddonCreator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    // Everything in one folder is one add-on: the colony nodes of every .cfg file
    // in it are read, and saving writes them all into the main file.
    public class AddonProject
    {
        public string FolderPath = "";
        public string Title = "My Colony Add-on";
        public string Version = "1.0";
        public string Author = "";
        public string Description = "";
        public string MinCoreVersion = "0.19";

        /// <summary>
        /// Filled by Load in file order, then node order within each file; ToCfgText writes the
        /// entries back in that same order.
        /// </summary>
        public readonly List<ResourceDef> Resources = new List<ResourceDef>();
        public readonly List<StructureDef> Structures = new List<StructureDef>();
        public readonly List<ReskinDef> Reskins = new List<ReskinDef>();
        public readonly List<TechDef> Techs = new List<TechDef>();
        public readonly List<string> OtherFiles = new List<string>();   // .cfg paths besides the main file that hold colony nodes

        /// <summary>
        /// Baseline for change detection, set from ToCfgText at the end of Load and Save. Because
        /// both sides are regenerated text, a freshly loaded project reads as unchanged even when
        /// the file on disk is formatted differently.
        /// </summary>
        public string SavedText = "";       // ToCfgText() of what's on disk
        /// <summary>
        /// Set through the Dirty setter to mark the project changed whatever the text says; Save
        /// clears it.
        /// </summary>
        private bool dirtyFlag = false;
        // Dirty: the dirty flag, or the text differing from what was last saved.
        public bool Dirty { get { return dirtyFlag || ToCfgText() != SavedText; } set { dirtyFlag = value; } }

        /// <summary>
        /// TrimEnd drops trailing separators first, so a path ending in "MyPack\" gives "MyPack"
        /// rather than an empty name. ToCfgText writes this value as the header's name key.
        /// </summary>
        public string FolderName { get { return Path.GetFileName(FolderPath.TrimEnd('\\', '/')); } }
        public const string MainFile = "ColonyAddon.cfg";

        public static AddonProject Load(string folder)
        {
            AddonProject p = new AddonProject();
            p.FolderPath = folder;
            // The folder name is only a fallback title: a COLONY_ADDON node's title, or failing
            // that its name, replaces it below.
            p.Title = p.FolderName;
            // The search is recursive and sorted by path, so definitions spread over several files
            // land in the lists in a repeatable order. With more than one COLONY_ADDON node, the
            // last one read sets the header fields.
            foreach (string file in Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f))
            {
                CfgNode doc;
                try { doc = Cfg.ParseFile(file); }
                catch (Exception) { continue; }   // a config we can't parse: leave it alone
                bool owned = false;
                foreach (CfgNode n in doc.Nodes)
                {
                    // Header keys missing from the node become empty strings, not the constructor
                    // defaults, so a header without minCoreVersion leaves MinCoreVersion empty and
                    // ToCfgText then omits it. If no COLONY_ADDON node exists at all, the defaults
                    // stay.
                    if (n.Name == "COLONY_ADDON") { owned = true; p.Title = n.Get("title", n.Get("name", p.Title)); p.Version = n.Get("version", ""); p.Author = n.Get("author", ""); p.Description = n.Get("description", ""); p.MinCoreVersion = n.Get("minCoreVersion", ""); }
                    else if (n.Name == "COLONY_RESOURCE") { owned = true; p.Resources.Add(ResourceDef.FromCfg(n)); }
                    else if (n.Name == "COLONY_STRUCTURE") { owned = true; p.Structures.Add(StructureDef.FromCfg(n)); }
                    else if (n.Name == "COLONY_RESKIN") { owned = true; p.Reskins.Add(ReskinDef.FromCfg(n)); }
                    else if (n.Name == "COLONY_TECH") { owned = true; p.Techs.Add(TechDef.FromCfg(n)); }
                }
                // The main file is matched by file name alone, ignoring case, so a ColonyAddon.cfg
                // in any subfolder is also kept out of OtherFiles.
                if (owned && !string.Equals(Path.GetFileName(file), MainFile, StringComparison.OrdinalIgnoreCase)) p.OtherFiles.Add(file);
            }
            p.SavedText = p.ToCfgText();
            return p;
        }

        public string ToCfgText()
        {
            List<CfgNode> nodes = new List<CfgNode>();
            CfgNode head = new CfgNode("COLONY_ADDON");
            // name is taken from the folder, not from anything read, and title and version are
            // written even when they are empty.
            head.Add("name", FolderName).Add("title", Title).Add("version", Version);
            head.AddIf(!string.IsNullOrWhiteSpace(Author), "author", Author);
            head.AddIf(!string.IsNullOrWhiteSpace(Description), "description", Description);
            head.AddIf(!string.IsNullOrWhiteSpace(MinCoreVersion), "minCoreVersion", MinCoreVersion);
            nodes.Add(head);
            nodes.AddRange(Resources.Select(r => r.ToCfg()));
            nodes.AddRange(Structures.Select(s => s.ToCfg()));
            nodes.AddRange(Reskins.Select(r => r.ToCfg()));
            nodes.AddRange(Techs.Select(x => x.ToCfg()));
            // The header comment embeds Title, so renaming the add-on changes the generated text
            // and therefore Dirty.
            return Cfg.Write(nodes, Title + " - an add-on for Constellation Colonies.\nMade with the Constellation Colonies Add-on Creator. You can edit this file by hand too.");
        }

        // Save the main file and disable the given files: each file in `disable`
        // becomes file.disabled, replacing any earlier one, and leaves OtherFiles.
        public void Save(IEnumerable<string> disable)
        {
            Directory.CreateDirectory(FolderPath);
            // Written as UTF-8 with no byte-order mark. Every loaded definition goes into this
            // file, including those read from OtherFiles.
            File.WriteAllText(Path.Combine(FolderPath, MainFile), ToCfgText(), new UTF8Encoding(false));
            if (disable != null)
                foreach (string file in disable.ToList())
                {
                    // A path that no longer exists is skipped and stays in OtherFiles.
                    if (!File.Exists(file)) continue;
                    string to = file + ".disabled";
                    if (File.Exists(to)) File.Delete(to);
                    File.Move(file, to);
                    OtherFiles.Remove(file);
                }
            // Rebuilt after the renames so Dirty compares against what was just written.
            SavedText = ToCfgText();
            Dirty = false;
        }
    }
}
