/*
 * Reads every COLONY_TECH config into tech nodes and arranges them as a tree that can be drawn.
 * This happens once, on the first use of All, Get or Problems. Load checks each id, merges the
 * parent lines and parses the position. It then drops unknown parents and self parents, and breaks
 * parent loops with a depth-first walk. Each node without a position gets a column one right of
 * its rightmost parent and the first free row there. Every issue becomes a (folder, message) pair
 * in Problems and a logged warning. Nothing in this class rebuilds the lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ConstellationColonies
{
    /// <summary>
    /// One node in the colony tech tree, as a mod's cfg describes it.
    /// </summary>
    public class ColonyTechNode
    {
        public string Id = "";
        public string Title = "";
        public string Description = "";
        public string Icon = "";

        /// <summary>Position in the tree. Column runs to the right, row goes down.</summary>
        public float Column;
        public float Row;
        /// <summary>
        /// True only when the cfg gave a position that parsed. AutoPlace leaves such nodes where
        /// they are and treats their cells as taken.
        /// </summary>
        public bool PositionSet;

        /// <summary>Ids of the nodes this one needs: all of them.</summary>
        public readonly List<string> Parents = new List<string>();

        /// <summary>The folder, inside GameData, of the addon that declared this node.</summary>
        public string Addon = "";

        UnityEngine.Texture2D iconTexture;
        bool iconLoaded;

        public UnityEngine.Texture2D IconTexture
        {
            get
            {
                if (!iconLoaded)
                {
                    // Set before the lookup, so the lookup happens at most once. A texture not
                    // found, or no GameDatabase at the first read, leaves IconTexture null from
                    // then on.
                    iconLoaded = true;
                    if (Icon.Length > 0 && GameDatabase.Instance != null)
                        iconTexture = GameDatabase.Instance.GetTexture(Icon, false);
                }
                return iconTexture;
            }
        }
    }

    /// <summary>
    /// Every colony tech node mods have declared, from COLONY_TECH in any installed
    /// cfg, checked and laid out as a tree.
    /// </summary>
    public static class ColonyTechRegistry
    {
        static List<ColonyTechNode> all;
        static Dictionary<string, ColonyTechNode> byId;
        /// <summary>
        /// Cleared at the start of Load and filled while it runs.
        /// </summary>
        static readonly List<KeyValuePair<string, string>> problems = new List<KeyValuePair<string, string>>();

        public static List<ColonyTechNode> All { get { Load(); return all; } }

        public static ColonyTechNode Get(string id)
        {
            Load();
            ColonyTechNode node;
            return id != null && byId.TryGetValue(id, out node) ? node : null;
        }

        /// <summary>(folder, message) pairs.</summary>
        public static List<KeyValuePair<string, string>> Problems { get { Load(); return problems; } }

        static void Load()
        {
            // all is set before GameDatabase is checked. A first call made while there is no
            // GameDatabase therefore leaves the registry empty for the rest of the session.
            if (all != null) return;
            all = new List<ColonyTechNode>();
            byId = new Dictionary<string, ColonyTechNode>();
            problems.Clear();
            if (GameDatabase.Instance == null) return;

            foreach (UrlDir.UrlConfig cfg in GameDatabase.Instance.GetConfigs("COLONY_TECH"))
            {
                string folder = AddonRegistry.FolderOf(cfg);
                ConfigNode n = cfg.config;

                ColonyTechNode node = new ColonyTechNode { Addon = folder };
                // id wins over name. If both are absent or blank, the node is reported and
                // skipped.
                node.Id = (n.GetValue("id") ?? n.GetValue("name") ?? "").Trim();
                if (node.Id.Length == 0)
                {
                    problems.Add(Pair(folder, "A COLONY_TECH node has no id, so it's left out."));
                    continue;
                }
                if (byId.ContainsKey(node.Id))
                {
                    // The first node loaded with an id wins; later ones are only reported.
                    problems.Add(Pair(folder, "Colony tech '" + node.Id + "' is defined twice (also by GameData/" + byId[node.Id].Addon + "); only the first is used."));
                    continue;
                }

                // Title falls back to the id. Parents come from any number of parent and parents
                // lines, each split on commas and trimmed, with repeats dropped. For example, 'a,
                // b' plus 'b' gives [a, b].
                node.Title = n.GetValue("title") ?? node.Id;
                node.Description = n.GetValue("description") ?? "";
                node.Icon = (n.GetValue("icon") ?? "").Trim();
                foreach (string line in n.GetValues("parent").Concat(n.GetValues("parents")))
                    foreach (string part in line.Split(','))
                        if (part.Trim().Length > 0 && !node.Parents.Contains(part.Trim())) node.Parents.Add(part.Trim());

                string at = n.GetValue("position");
                if (!string.IsNullOrEmpty(at))
                {
                    string[] xy = at.Split(',');
                    float col, row;
                    // Only the first two comma parts are read, in invariant culture, so '2.5, 1'
                    // parses the same in any locale. A bad value is reported and leaves the node
                    // to be auto-placed.
                    if (xy.Length >= 2 && float.TryParse(xy[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out col) &&
                        float.TryParse(xy[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out row))
                    { node.Column = col; node.Row = row; node.PositionSet = true; }
                    else problems.Add(Pair(folder, "Colony tech '" + node.Id + "': position should be two numbers, column, row (like 2, 1)."));
                }

                all.Add(node);
                byId[node.Id] = node;
            }

            // An unknown parent is dropped with a warning rather than a broken tree.
            foreach (ColonyTechNode n in all)
                foreach (string p in n.Parents.ToList())
                    if (!byId.ContainsKey(p))
                    {
                        // Removing inside the loop works because the loop walks a ToList copy of
                        // Parents.
                        problems.Add(Pair(n.Addon, "Colony tech '" + n.Id + "' names a parent '" + p + "' that no COLONY_TECH defines."));
                        n.Parents.Remove(p);
                    }
                    else if (p == n.Id)
                    {
                        // A self link is present in byId, so the first check misses it and it is
                        // caught here.
                        problems.Add(Pair(n.Addon, "Colony tech '" + n.Id + "' names itself as a parent."));
                        n.Parents.Remove(p);
                    }

            BreakLoops(all, byId, problems);

            // Nodes with a cfg position count as placed from the start, so auto-placed nodes steer
            // around their cells. Placement follows cfg load order, which decides which node gets
            // the lower rows.
            HashSet<string> placed = new HashSet<string>(all.Where(n => n.PositionSet).Select(n => n.Id));
            foreach (ColonyTechNode n in all) AutoPlace(n, placed);

            // Only the message is logged; the folder stays in the pair for readers of Problems.
            foreach (KeyValuePair<string, string> p in problems)
                UnityEngine.Debug.LogWarning("[ConstellationColonies] " + p.Value);
            UnityEngine.Debug.Log("[ConstellationColonies] Colony tech tree: " + all.Count + " nodes.");
        }

        /// <summary>Drops every parent link that would close a loop in the tree.</summary>
        static void BreakLoops(List<ColonyTechNode> all, Dictionary<string, ColonyTechNode> byId, List<KeyValuePair<string, string>> problems)
        {
            // 0 means not yet seen, 1 means on the current walk, and 2 means finished. A missing
            // key reads as 0.
            Dictionary<string, int> state = new Dictionary<string, int>();
            foreach (ColonyTechNode n in all) Visit(n, byId, state, problems);
        }

        static void Visit(ColonyTechNode n, Dictionary<string, ColonyTechNode> byId, Dictionary<string, int> state, List<KeyValuePair<string, string>> problems)
        {
            int s;
            // Nodes that are finished or still on the walk are skipped, so each node is walked
            // once.
            if (state.TryGetValue(n.Id, out s) && s != 0) return;
            state[n.Id] = 1;
            foreach (string p in n.Parents.ToList())
            {
                int pstate;
                state.TryGetValue(p, out pstate);
                // A parent that is still on the walk closes a loop. For example, if A needs B and
                // B needs A, walking A visits B, finds A at 1 and removes A from B's parents, so A
                // keeps B.
                if (pstate == 1)
                {
                    problems.Add(Pair(n.Addon, "Colony tech '" + n.Id + "' and '" + p + "' are each other's ancestors (a loop); the link from '" + p + "' is ignored."));
                    n.Parents.Remove(p);
                }
                else if (pstate == 0) Visit(byId[p], byId, state, problems);
            }
            // Finished: later walks that reach this node stop here.
            state[n.Id] = 2;
        }

        static void AutoPlace(ColonyTechNode n, HashSet<string> placed)
        {
            if (placed.Contains(n.Id)) return;
            if (n.PositionSet) return;

            // Parents are placed first, and the column is one past the rightmost of them. Parents
            // at columns 0 and 2 give column 3, and no parents gives column 0.
            float col = 0;
            foreach (string p in n.Parents)
            {
                AutoPlace(byId[p], placed);
                col = Math.Max(col, byId[p].Column + 1);
            }
            // The row is the first one with no placed node within half a unit of (col, row). With
            // placed nodes at rows 0 and 1 of that column, the node lands on row 2.
            float row = 0;
            while (all.Any(o => o != n && placed.Contains(o.Id) && Math.Abs(o.Column - col) < 0.5f && Math.Abs(o.Row - row) < 0.5f)) row += 1;
            n.Column = col;
            n.Row = row;
            // Marked once placed, so each node is placed only once and a node not yet placed
            // blocks no cell. BreakLoops has run, so the parents' recursion ends.
            placed.Add(n.Id);
        }

        static KeyValuePair<string, string> Pair(string folder, string text)
        {
            return new KeyValuePair<string, string>(folder, text);
        }
    }
}
