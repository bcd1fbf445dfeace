/*
 * On first use of All or Get, this builds a list and a name index of colony resources from
 * COLONY_RESOURCE config nodes. Where names clash, the first definition wins. If no config yields
 * a definition, five built-in ones are used instead. Every definition is then linked to KSP's
 * resource of the same name. The list is sorted and logged. Nothing resets this state, so configs
 * that appear after the first access are never read.
 */
namespace ConstellationColonies
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    /// <summary>
    /// Loads the resources available to colonies.
    /// </summary>
    /// <remarks>
    /// With no config at all, Ore, Food, Water, Oxygen and ElectricCharge are defined.
    /// Each resource is linked to KSP's own definition where one has the same name.
    /// </remarks>
    public static class ColonyResourceRegistry
    {
        /// <summary>
        /// A null value means the resources have not been loaded yet. All hands out this list
        /// itself, so callers see the sorted order.
        /// </summary>
        private static List<ColonyResourceDefinition> definitions;
        /// <summary>
        /// Filled in config order and never re-sorted. Keys are exact resource names.
        /// </summary>
        private static Dictionary<string, ColonyResourceDefinition> byName;

        public static IList<ColonyResourceDefinition> All
        {
            get
            {
                EnsureLoaded();
                return definitions;
            }
        }

        /// <summary>
        /// Returns null for any name that was not defined.
        /// </summary>
        public static ColonyResourceDefinition Get(string name)
        {
            EnsureLoaded();
            ColonyResourceDefinition d;
            return byName.TryGetValue(name, out d) ? d : null;
        }

        private static void EnsureLoaded()
        {
            if (definitions != null) return;

            definitions = new List<ColonyResourceDefinition>();
            byName = new Dictionary<string, ColonyResourceDefinition>();

            // With no GameDatabase, the loop below sees no configs, so the built-in defaults are
            // used.
            var configs = GameDatabase.Instance != null
                ? GameDatabase.Instance.GetConfigs("COLONY_RESOURCE")
                : new UrlDir.UrlConfig[0];

            foreach (var c in configs)
            {
                var d = ColonyResourceDefinition.FromConfig(c.config);
                if (d == null) continue;
                // The addon is set before the duplicate check, so the problem is reported against
                // the addon whose definition was skipped.
                d.Addon = AddonRegistry.FolderOf(c);

                if (byName.ContainsKey(d.Name))
                {
                    AddonRegistry.For(d.Addon).Problems.Add("Resource name '" + d.Name + "' is already defined by " +
                        AddonRegistry.For(byName[d.Name].Addon).Title + "; this one was skipped.");
                }
                // For a duplicate, Add also logs a warning and keeps the earlier definition.
                Add(d);
            }

            // This also triggers when configs exist but none has a name, because FromConfig
            // returns null for those.
            if (definitions.Count == 0)
            {
                Debug.LogWarning("[ConstellationColonies] No COLONY_RESOURCE nodes found; using built-in defaults.");
                // The arguments are name, abbreviation, category, sort order, starting amount,
                // capacity and colour. For example, Food starts a colony with 100 of 500.
                Add(Builtin("Ore",    "Ore", "Raw",         0,   0,    1000, new Color(0.55f, 0.45f, 0.35f)));
                Add(Builtin("Food",   "Food", "Life support", 10, 100,  500,  new Color(0.45f, 0.8f,  0.3f)));
                Add(Builtin("Water",  "Water", "Life support",11, 200,  500,  new Color(0.3f,  0.6f,  1f)));
                Add(Builtin("Oxygen", "O2", "Life support",    12, 300, 1000,  new Color(0.75f, 0.9f,  1f)));
                // Builtin does not go through FromConfig's ElectricCharge default, so wire is set
                // by hand here.
                var power = Builtin("ElectricCharge", "EC", "Power",    20,  50,   200,  new Color(1f, 0.85f, 0.25f));
                power.Network = "wire";
                Add(power);

                // Every default resource raises alerts except Ore.
                foreach (var d in definitions) d.Alert = d.Name != "Ore";
            }

            // Link each one to KSP's own definition where it shares a name.
            foreach (var d in definitions)
            {
                // Without a PartResourceLibrary, Stock stays null and IsStock is false for every
                // resource.
                d.Stock = PartResourceLibrary.Instance != null
                    ? PartResourceLibrary.Instance.GetDefinition(d.Name)
                    : null;
            }

            // Ties in SortOrder fall back to DisplayName. The defaults come out as Ore (0), Food
            // (10), Water (11), Oxygen (12) and ElectricCharge (20).
            definitions = definitions.OrderBy(d => d.SortOrder).ThenBy(d => d.DisplayName).ToList();

            Debug.Log("[ConstellationColonies] Colony resources: " +
                string.Join(", ", definitions.Select(d => d.Name + (d.IsStock ? " (KSP)" : "")).ToArray()));
        }

        /// <summary>
        /// Null definitions are dropped. For a repeated name the first one stays and the later one
        /// is logged and ignored.
        /// </summary>
        private static void Add(ColonyResourceDefinition d)
        {
            if (d == null) return;
            if (byName.ContainsKey(d.Name))
            {
                Debug.LogWarning("[ConstellationColonies] Duplicate COLONY_RESOURCE '" + d.Name + "' ignored.");
                return;
            }
            definitions.Add(d);
            byName[d.Name] = d;
        }

        /// <summary>
        /// DisplayName copies the name. Unit, Network ("cable") and Addon keep their field
        /// defaults.
        /// </summary>
        private static ColonyResourceDefinition Builtin(string name, string abbr, string category, int order,
            double amount, double capacity, Color color)
        {
            return new ColonyResourceDefinition
            {
                Name = name,
                DisplayName = name,
                Abbreviation = abbr,
                Category = category,
                SortOrder = order,
                StartingAmount = amount,
                StartingCapacity = capacity,
                Color = color,
            };
        }
    }
}
