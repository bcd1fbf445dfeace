/*
 * Builds one record per GameData folder for the Add-ons window and the log. AddonRegistry fills a
 * folder-keyed dictionary lazily: EnsureLoaded seeds the core entry and reads COLONY_ADDON nodes,
 * For creates a stub for any folder it is asked about, and the All getter then runs Validate once
 * to tally structures, resources and techs from the other registries and attach warnings. Because
 * Validate is one-shot, later changes in those registries are not re-tallied. AddonDisplay reads
 * All on every draw and renders a collapsible list from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/*
 * Companion add-ons.
 *
 * An add-on is an ordinary KSP mod that drops COLONY_STRUCTURE,
 * COLONY_RESOURCE, COLONY_RESKIN and COLONY_TECH configs next to its
 * model, and optionally declares itself with a COLONY_ADDON node.
 *
 * COLONY_ADDON is informative: the Add-ons window lists declared
 * packs with versions and authors. Packs that omit it are still
 * recorded from the structures and resources they contribute.
 */
namespace ConstellationColonies
{
    /// <summary>
    /// One entry per GameData folder. The counts and Problems start empty. AddonRegistry.Validate
    /// counts structures, resources and techs once; reskins and some problems are added as the registries load.
    /// </summary>
    public class AddonInfo
    {
        /// <summary>
        /// Key into byFolder; it is "" for a config whose URL can't be resolved.
        /// </summary>
        public string Folder = "";
        public string Title = "";
        public string Version = "";
        public string Author = "";
        public string Description = "";
        /// <summary>
        /// Empty means no check; otherwise Validate compares it with CoreVersion through
        /// CompareVersions.
        /// </summary>
        public string MinCoreVersion = "";
        /// <summary>
        /// Set by the first COLONY_ADDON node in the folder, so a second node is reported as a
        /// problem rather than applied.
        /// </summary>
        public bool Declared;
        /// <summary>
        /// True only for the entry whose folder equals CoreFolder exactly; it sorts first in All
        /// and keeps its fixed title.
        /// </summary>
        public bool IsCore;
        public int Structures;
        public int Resources;
        public int Reskins;
        public int Techs;
        public readonly List<string> Problems = new List<string>();

        /* The pack name: the add-on's title, or "Core" for the
         * first-party content. */
        public string Pack => IsCore ? "Core" : Title;
    }

    public static class AddonRegistry
    {
        /* The core's own version; add-ons that declare a
         * minCoreVersion are checked against it. */
        public const string CoreVersion = "0.28.1";

        /// <summary>
        /// For compares folder names ordinally and case-sensitively against this value, both in the
        /// dictionary lookup and the IsCore test.
        /// </summary>
        public const string CoreFolder = "ConstellationColonies";

        /// <summary>
        /// Null until EnsureLoaded first runs; after that it is never reset, so loading happens
        /// once per session.
        /// </summary>
        private static Dictionary<string, AddonInfo> byFolder;
        /// <summary>
        /// Set at the start of Validate, so the tallies and warnings are never added twice, even if
        /// All is read every frame.
        /// </summary>
        private static bool validated;

        public static List<AddonInfo> All
        {
            get
            {
                EnsureLoaded();
                Validate();
                // Core sorts first (key 0), then every other entry by title; a new list is built
                // on each read.
                return byFolder.Values.OrderBy(a => a.IsCore ? 0 : 1).ThenBy(a => a.Title).ToList();
            }
        }

        /* GameDatabase root is GameData, so a URL's first segment is
         * the folder name. */
        public static string FolderOf(UrlDir.UrlConfig u)
        {
            // Uses the parent's URL when there is one, otherwise the config's own; only the first
            // path segment is kept, so "MyPack/Structures/dome" gives "MyPack", while a URL with
            // no slash, or with a slash at index 0, is returned whole.
            string url = u?.parent != null ? u.parent.url : u?.url;
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }
            int slash = url.IndexOf('/');
            return slash > 0 ? url.Substring(0, slash) : url;
        }

        public static AddonInfo For(string folder)
        {
            EnsureLoaded();
            if (folder == null)
            {
                folder = "";
            }
            if (!byFolder.TryGetValue(folder, out var a))
            {
                // Storing the stub means every later count or problem for this folder lands on the
                // same object, whether or not the folder declared itself.
                a = new AddonInfo { Folder = folder, Title = folder.Length > 0 ? folder : "Unknown add-on", IsCore = folder == CoreFolder };
                // The core keeps this title even if it has a COLONY_ADDON node, since EnsureLoaded
                // only replaces titles of non-core entries; its version can still be overridden.
                if (a.IsCore)
                {
                    a.Title = "Constellation Colonies Core";
                    a.Version = CoreVersion;
                }
                byFolder[folder] = a;
            }
            return a;
        }

        private static void EnsureLoaded()
        {
            if (byFolder != null)
            {
                return;
            }
            byFolder = new Dictionary<string, AddonInfo>();
            // The core entry exists before anything else, so All always has at least one entry.
            For(CoreFolder);
            // With no game database the registry keeps only the core entry, and because byFolder
            // is already non-null no later call retries the scan.
            if (GameDatabase.Instance == null)
            {
                return;
            }
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("COLONY_ADDON"))
            {
                AddonInfo a = For(FolderOf(u));
                ConfigNode c = u.config;
                // The first node in a folder wins; later ones only add a warning.
                if (a.Declared)
                {
                    a.Problems.Add("More than one COLONY_ADDON node in this folder; only the first is used.");
                    continue;
                }
                a.Declared = true;
                if (!a.IsCore)
                {
                    // Title falls back to the node's name, then to the folder name already set by
                    // For.
                    a.Title = c.GetValue("title") ?? c.GetValue("name") ?? a.Title;
                }
                // A missing version keeps the previous value, which is CoreVersion for the core
                // entry and "" otherwise.
                a.Version = c.GetValue("version") ?? a.Version;
                a.Author = c.GetValue("author") ?? "";
                a.Description = c.GetValue("description") ?? "";
                a.MinCoreVersion = c.GetValue("minCoreVersion") ?? "";
            }
        }

        private static void Validate()
        {
            if (validated)
            {
                return;
            }
            validated = true;
            // Each definition is counted once against its folder's entry, creating one for folders
            // that never declared a COLONY_ADDON.
            foreach (StructureDefinition s in StructureRegistry.All)
            {
                For(s.Addon).Structures++;
            }
            foreach (ColonyResourceDefinition r in ColonyResourceRegistry.All)
            {
                For(r.Addon).Resources++;
            }
            foreach (ColonyTechNode t in ColonyTechRegistry.All)
            {
                For(t.Addon).Techs++;
            }
            // Problems found by the tech registry are keyed by folder and attached to that
            // folder's entry.
            foreach (KeyValuePair<string, string> p in ColonyTechRegistry.Problems)
            {
                For(p.Key).Problems.Add(p.Value);
            }
            foreach (AddonInfo a in byFolder.Values)
            {
                // For example, core "0.28.1" against a minimum of "0.30" differs at the second
                // part (28 < 30), so the warning is added; a minimum of "0.28" compares equal up
                // to the third part, where 1 > 0, so it isn't.
                if (a.MinCoreVersion.Length > 0 && CompareVersions(CoreVersion, a.MinCoreVersion) < 0)
                {
                    a.Problems.Add("Needs Constellation Colonies " + a.MinCoreVersion + " or newer (this is " + CoreVersion + ").");
                }
            }
            /* Resources that no config defines: the structures using them
             * simply do without, which for a hand-written pack is the
             * thing you want to be told about. */
            foreach (StructureDefinition s in StructureRegistry.All)
            {
                AddonInfo a = For(s.Addon);
                // Every flow in inputs, outputs, storage and costs is checked on its own, so a
                // resource used in several lists produces one warning per use.
                foreach (StructureFlow f in s.Inputs.Concat(s.Outputs).Concat(s.Storage).Concat(s.Costs))
                {
                    if (ColonyResourceRegistry.Get(f.Resource) == null)
                    {
                        a.Problems.Add(s.Title + " uses '" + f.Resource + "', which no COLONY_RESOURCE defines, so that part of it won't work.");
                    }
                }
                if (s.ColonyTech.Length > 0 && ColonyTechRegistry.Get(s.ColonyTech) == null)
                {
                    a.Problems.Add(s.Title + " names colony tech '" + s.ColonyTech + "', which no COLONY_TECH defines.");
                }
                if (!s.PartAvailable)
                {
                    a.Problems.Add(s.Title + ": no model found (" + s.ModelSourceText() + "). It shows as a grey box.");
                }
            }
            // One summary line for the core, then one per entry with its warnings beneath it.
            UnityEngine.Debug.Log("[ConstellationColonies] Core " + CoreVersion + ", plugin API version " + ColonyAPI.ApiVersion + " (ColonyAPI, ColonyEvents, ColonyUI)");
            foreach (AddonInfo a in byFolder.Values)
            {
                string line = "[ConstellationColonies] Add-on " + a.Title + (a.Version.Length > 0 ? " v" + a.Version : "") + " (GameData/" + a.Folder + "): "
                              + a.Structures + " structures, " + a.Resources + " resources, " + a.Reskins + " reskins, "
                              + a.Techs + " colony techs";
                UnityEngine.Debug.Log(line);
                foreach (string p in a.Problems)
                {
                    UnityEngine.Debug.LogWarning("[ConstellationColonies]   " + a.Title + ": " + p);
                }
            }
        }

        /* Dotted numeric versions; a part that doesn't parse counts
         * as 0. */
        public static int CompareVersions(string a, string b)
        {
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            // Loops to the longer length, treating missing parts as 0, so "1.0" equals "1.0.0"; a
            // part that fails to parse leaves 0, so "1.x" equals "1.0". For example, "0.28.1"
            // against "0.28.10" compares 1 with 10 and returns a negative result.
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int xi = 0, yi = 0;
                if (i < x.Length)
                {
                    int.TryParse(x[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out xi);
                }
                if (i < y.Length)
                {
                    int.TryParse(y[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out yi);
                }
                if (xi != yi)
                {
                    return xi.CompareTo(yi);
                }
            }
            return 0;
        }
    }

    /* The add-on list, folded away by default. */
    public static class AddonDisplay
    {
        /// <summary>
        /// Static, so the open or closed state is shared by every window that calls Draw.
        /// </summary>
        private static bool expanded;
        /// <summary>
        /// Built the first time the list is expanded and kept; warn is a copy of small with only
        /// the text colour changed.
        /// </summary>
        private static UnityEngine.GUIStyle small;
        private static UnityEngine.GUIStyle warn;

        public static void Draw()
        {
            // Reading All performs the one-time load and validation on the first draw.
            List<AddonInfo> all = AddonRegistry.All;
            int nonCore = all.Count(a => !a.IsCore);
            int problems = all.Sum(a => a.Problems.Count);
            UnityEngine.GUILayout.Space(4);
            // For example, 2 add-ons with 3 warnings in total give "Add-ons: 2 installed  (3
            // warnings)" when folded and "Hide add-ons  (3 warnings)" when open; the warning count
            // includes the core's.
            string label = (expanded ? "Hide add-ons" : "Add-ons: " + nonCore + " installed")
                           + (problems > 0 ? "  (" + problems + " warnings)" : "");
            if (UnityEngine.GUILayout.Button(label))
            {
                expanded = !expanded;
            }
            if (!expanded)
            {
                return;
            }
            if (small == null)
            {
                small = new UnityEngine.GUIStyle(ColonySkin.Skin.label) { fontSize = 11, wordWrap = true };
                warn = new UnityEngine.GUIStyle(small);
                warn.normal.textColor = ColonySkin.Warning;
            }
            foreach (AddonInfo a in all)
            {
                UnityEngine.GUILayout.Label(a.Title + (a.Version.Length > 0 ? "  v" + a.Version : "") + (a.Author.Length > 0 ? "  by " + a.Author : ""), ColonySkin.Skin.label);
                // Structures and resources are always shown, while reskins and techs appear only
                // when non-zero, e.g. "1 structure, 0 resources   GameData/MyPack".
                string counts = a.Structures + " structure" + (a.Structures == 1 ? "" : "s")
                                + ", " + a.Resources + " resource" + (a.Resources == 1 ? "" : "s")
                                + (a.Reskins > 0 ? ", " + a.Reskins + " reskin" + (a.Reskins == 1 ? "" : "s") : "")
                                + (a.Techs > 0 ? ", " + a.Techs + " colony tech" + (a.Techs == 1 ? "" : "s") : "")
                                + "   GameData/" + a.Folder;
                UnityEngine.GUILayout.Label(counts, small);
                if (a.IsCore)
                {
                    UnityEngine.GUILayout.Label("Plugin API version " + ColonyAPI.ApiVersion + " for add-ons with their own DLL"
                        + (ColonyUI.Count > 0 ? "; " + ColonyUI.Count + " plugin UI hooks registered" : ""), small);
                }
                if (a.Description.Length > 0)
                {
                    UnityEngine.GUILayout.Label(a.Description, small);
                }
                foreach (string p in a.Problems)
                {
                    UnityEngine.GUILayout.Label("! " + p, warn);
                }
                UnityEngine.GUILayout.Space(3);
            }
            // Shown only when the core is the sole entry, as guidance for making a pack.
            if (nonCore == 0)
            {
                UnityEngine.GUILayout.Label("Add-ons are folders in GameData with COLONY_STRUCTURE or COLONY_RESOURCE configs. See Docs/Addon-Guide in the Constellation Colonies download.", small);
            }
        }
    }
}
