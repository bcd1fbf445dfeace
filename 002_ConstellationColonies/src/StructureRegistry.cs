/*
 * Loads every COLONY_STRUCTURE config into StructureDefinitions once, on the first use of All,
 * Categories or Get, then lays every COLONY_RESKIN over them. Invalid or duplicate structures are
 * skipped and reported to their addon, and the first name loaded wins. Categories keep the order
 * in which they first appear. Reskins run after all structures are in, so one addon can reskin
 * another's building. Each reskin overrides only the fields it gives, the last one applied wins,
 * and each one raises a reskinned event. Finally, every definition still without a model is
 * logged.
 */
using System;
using System.Collections.Generic;

namespace ConstellationColonies
{
    /// <summary>
    /// Every kind of structure that can be built, from COLONY_STRUCTURE nodes in any
    /// installed addon. A mod adds one by dropping a cfg in GameData, with no code.
    /// </summary>
    public static class StructureRegistry
    {
        static List<StructureDefinition> definitions;
        static Dictionary<string, StructureDefinition> byName;
        static List<string> categories;

        public static IList<StructureDefinition> All { get { EnsureLoaded(); return definitions; } }
        public static IList<string> Categories { get { EnsureLoaded(); return categories; } }

        public static StructureDefinition Get(string name)
        {
            EnsureLoaded();
            StructureDefinition d;
            // A null name returns null instead of reaching the dictionary.
            return name != null && byName.TryGetValue(name, out d) ? d : null;
        }

        /// <summary>Applies every installed COLONY_RESKIN on top of the loaded structures.</summary>
        static void ApplyReskins()
        {
            if (GameDatabase.Instance == null) return;

            // The folder that last reskinned each structure, used to spot two addons reskinning
            // the same one.
            Dictionary<string, string> claimed = new Dictionary<string, string>();

            foreach (UrlDir.UrlConfig cfg in GameDatabase.Instance.GetConfigs("COLONY_RESKIN"))
            {
                ConfigNode n = cfg.config;
                string folder = AddonRegistry.FolderOf(cfg);
                AddonInfo addon = AddonRegistry.For(folder);

                string targetName = (n.GetValue("structure") ?? "").Trim();

                StructureDefinition target;
                // Reskins only reach structures already loaded. An empty or unknown name is
                // reported to the reskin's own addon.
                if (targetName.Length == 0 || !byName.TryGetValue(targetName, out target))
                {
                    addon.Problems.Add("A COLONY_RESKIN names the building '" + targetName +
                        "', which isn't installed. It was skipped.");
                    continue;
                }

                string owner;
                // A repeat from the same folder is silent. From another folder, the later reskin
                // is reported and still applied over the earlier one's values.
                if (claimed.TryGetValue(targetName, out owner) && owner != folder)
                    addon.Problems.Add("Reskins " + target.Title + ", which " + AddonRegistry.For(owner).Title +
                        " also reskins. This one is used.");

                claimed[targetName] = folder;
                addon.Reskins++;
                target.ReskinBy = folder;

                // Only keys that are present change anything; other fields keep the structure's
                // values or an earlier reskin's.
                if (n.HasValue("model")) target.Model = n.GetValue("model").Trim();
                if (n.HasValue("part")) target.Part = n.GetValue("part").Trim();
                if (n.HasValue("icon")) target.Icon = n.GetValue("icon").Trim();

                // A reskin's sceneModel list replaces the old one; a new model
                // without one clears it.
                if (n.HasValue("sceneModel"))
                {
                    target.SceneModels.Clear();
                    foreach (string list in n.GetValues("sceneModel"))
                        foreach (string one in list.Split(','))
                            if (one.Trim().Length > 0) target.SceneModels.Add(one.Trim());
                }
                if (n.HasValue("model") && !n.HasValue("sceneModel"))
                    target.SceneModels.Clear();

                if (n.HasValue("scale"))
                {
                    n.TryGetValue("scale", ref target.Scale);
                    // A zero or negative scale becomes 1.
                    if (target.Scale <= 0f) target.Scale = 1f;
                }
                // Without fallbackScale, a new model sets FallbackScale to 0.
                if (n.HasValue("fallbackScale"))
                    n.TryGetValue("fallbackScale", ref target.FallbackScale);
                else if (n.HasValue("model"))
                    target.FallbackScale = 0f;

                if (n.HasValue("animation"))
                    target.Animation = n.GetValue("animation").Trim();
                if (n.HasValue("animationTime"))
                    n.TryGetValue("animationTime", ref target.AnimationTime);

                if (n.HasValue("rotation"))
                {
                    // If ParseVector3 throws, the old rotation stays, because the exception comes
                    // before the assignment.
                    try { target.Rotation = ConfigNode.ParseVector3(n.GetValue("rotation")); }
                    catch { addon.Problems.Add("Bad rotation in the reskin of " + target.Title + "."); }
                }

                if (n.HasNode("SPAWN_POINT"))
                {
                    // Any SPAWN_POINT replaces the whole list rather than adding to it.
                    target.SpawnPoints.Clear();
                    StructureDefinition.ReadSpawnPoints(n, target, target.SpawnPoints);
                }

                string[] nodeLines = n.GetValues("node");
                if (nodeLines.Length > 0)
                {
                    target.Nodes.Clear();
                    foreach (string line in nodeLines)
                    {
                        // Numbers start at 1 and count only the nodes that parsed, so lines good,
                        // bad, good are numbered 1 and 2.
                        SnapNode node = ColonyNodes.Parse(line, target.Nodes.Count + 1);
                        if (node != null) target.Nodes.Add(node);
                        else addon.Problems.Add("Bad node '" + line + "' in the reskin of " + target.Title + ".");
                    }
                }

                // Runs after every field of this reskin has been changed.
                target.ResetModelCache();

                UnityEngine.Debug.Log("[ConstellationColonies] " + addon.Title + " reskins " + target.Name +
                    " (" + target.ModelSourceText() + ")");
                // Raised once per COLONY_RESKIN applied, during the first load. definitions is
                // already set, so a listener that reads All sees the list as it stands and starts
                // no second load.
                ColonyEvents.RaiseStructureReskinned(target, folder);
            }
        }

        static void EnsureLoaded()
        {
            // Loaded once. With no GameDatabase the lists stay empty for the session.
            if (definitions != null) return;
            definitions = new List<StructureDefinition>();
            byName = new Dictionary<string, StructureDefinition>();
            categories = new List<string>();

            UrlDir.UrlConfig[] cfgs = GameDatabase.Instance != null ? GameDatabase.Instance.GetConfigs("COLONY_STRUCTURE") : new UrlDir.UrlConfig[0];
            foreach (UrlDir.UrlConfig cfg in cfgs)
            {
                StructureDefinition d = StructureDefinition.FromConfig(cfg.config);
                string folder = AddonRegistry.FolderOf(cfg);
                // FromConfig gave no definition; the problem goes to the folder's addon.
                if (d == null)
                {
                    AddonRegistry.For(folder).Problems.Add("A COLONY_STRUCTURE (" + (cfg.config.GetValue("name") ?? "no name") +
                        ") was skipped: it needs a name and one of model, sceneModel or part.");
                    continue;
                }
                d.Addon = folder;
                // Takes the addon's pack unless the cfg set one.
                if (!d.PackSet) d.Pack = AddonRegistry.For(folder).Pack;
                // The first structure loaded keeps the name; later ones are logged and reported.
                if (byName.ContainsKey(d.Name))
                {
                    UnityEngine.Debug.LogWarning("[ConstellationColonies] Duplicate COLONY_STRUCTURE '" + d.Name + "' ignored.");
                    AddonRegistry.For(folder).Problems.Add("Structure name '" + d.Name + "' is already used by " + AddonRegistry.For(byName[d.Name].Addon).Title + "; this one was skipped. Give it a unique name.");
                    continue;
                }
                definitions.Add(d);
                byName[d.Name] = d;
                // Each category appears once, in the order it was first seen.
                if (!categories.Contains(d.Category)) categories.Add(d.Category);
            }

            // Runs only after every structure is in, so finding a target doesn't depend on cfg
            // order.
            ApplyReskins();

            // Checked after reskins, so a reskin that supplies a model counts.
            foreach (StructureDefinition d in definitions)
                if (!d.PartAvailable)
                    UnityEngine.Debug.LogWarning("[ConstellationColonies] Structure " + d.Name + ": no model found (" + d.ModelSourceText() + "); it will show as a grey box.");

            UnityEngine.Debug.Log("[ConstellationColonies] Colony structures: " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(definitions, d => d.Name))));
        }
    }
}
