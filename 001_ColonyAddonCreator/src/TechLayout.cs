using System;
using System.Collections.Generic;
using System.Linq;

namespace ColonyAddonCreator
{
    /// <summary>One node in the tree, whichever add-on it lives in.</summary>
    public class TechLayoutNode
    {
        public string Id;
        public string Title;
        public string Folder;          // add-on folder the node comes from
        public float Column, Row;
        public bool PositionSet;       // true when the node names its own spot
        public bool Mine;              // one of ours: these are the ones the editor can move
        public TechDef Def;            // null for nodes of other add-ons
        public List<string> Parents = new List<string>();
    }

    public static class TechLayout
    {
        /// <summary>
        /// Every known tech node: the installed ones from the game catalog, and this add-on's
        /// own unsaved ones.
        /// Parents name nodes from any of those. A node that names no spot goes one column
        /// right of its parents, in the first row nothing else is already using.
        /// </summary>
        public static List<TechLayoutNode> Build(AddonProject p, GameCatalog game)
        {
            List<TechLayoutNode> all = new List<TechLayoutNode>();
            HashSet<string> seen = new HashSet<string>();
            string mine = p != null ? p.FolderName : "";

            foreach (KeyValuePair<string, CfgNode> pair in game.TechNodes)
            {
                if (pair.Key == mine) continue;     // drawn below from the editor, so unsaved edits show
                TechDef d = TechDef.FromCfg(pair.Value);
                // The first node with an id wins; later folders using the same id are skipped.
                if (!seen.Add(d.Id)) continue;
                all.Add(new TechLayoutNode
                {
                    Id = d.Id, Title = d.Title, Folder = pair.Key,
                    Parents = d.ParentList.ToList(),
                    Column = d.Column, Row = d.Row, PositionSet = !d.AutoPosition,
                });
            }

            if (p != null)
            {
                foreach (TechDef d in p.Techs)
                {
                    // Installed nodes were added first, so a project node reusing an installed id
                    // is not shown; nor is one with no id yet.
                    if (d.Id == null || !seen.Add(d.Id)) continue;
                    all.Add(new TechLayoutNode
                    {
                        Id = d.Id, Title = d.Title, Folder = mine,
                        Parents = d.ParentList.ToList(),
                        Column = d.Column, Row = d.Row, PositionSet = !d.AutoPosition, Mine = true, Def = d,
                    });
                }
            }

            // Ids are unique by now, so ToDictionary cannot throw.
            Dictionary<string, TechLayoutNode> byId = all.ToDictionary(n => n.Id);

            // A parent that isn't there can't hold the tree up.
            foreach (TechLayoutNode n in all)
                n.Parents = n.Parents.Where(x => byId.ContainsKey(x) && x != n.Id).ToList();

            // Nodes that name their own spot are fixed and count as taken from the start.
            HashSet<string> placed = new HashSet<string>(all.Where(n => n.PositionSet).Select(n => n.Id));
            HashSet<string> visiting = new HashSet<string>();
            foreach (TechLayoutNode n in all)
                Place(n, byId, placed, visiting, all);

            return all;
        }

        private static void Place(TechLayoutNode n, Dictionary<string, TechLayoutNode> byId, HashSet<string> placed,
            HashSet<string> visiting, List<TechLayoutNode> all)
        {
            // Every node visited is placed before returning, so one still in visiting sits on the
            // current path; meeting it again means a parent loop.
            if (placed.Contains(n.Id) || !visiting.Add(n.Id)) return;   // done, or a loop: stop

            // Roots go to column 0; others one right of their rightmost parent, e.g. parents in
            // columns 1 and 3 give column 4.
            float col = 0;
            foreach (string par in n.Parents)
            {
                Place(byId[par], byId, placed, visiting, all);
                col = Math.Max(col, byId[par].Column + 1);
            }

            // First row this column isn't taken in, so two nodes never sit on top of each other.
            float row = 0;
            // Cells match within half a unit, so a placed node at row 2.4 in the same column
            // blocks row 2.
            while (all.Any(o => o != n && placed.Contains(o.Id) && Math.Abs(o.Column - col) < 0.5f && Math.Abs(o.Row - row) < 0.5f))
                row++;

            // Only the layout node moves; the TechDef keeps its own Column and Row.
            n.Column = col; n.Row = row;
            placed.Add(n.Id);
        }

        /// <summary>Ids whose parent chain leads back to themselves: nodes that will never unlock.</summary>
        public static HashSet<string> Loops(List<TechLayoutNode> nodes)
        {
            Dictionary<string, TechLayoutNode> byId = nodes.ToDictionary(n => n.Id);
            HashSet<string> bad = new HashSet<string>();
            foreach (TechLayoutNode start in nodes)
            {
                // Only the start reached again counts: a node merely below a loop is not flagged.
                Stack<string> stack = new Stack<string>(start.Parents);
                HashSet<string> seen = new HashSet<string>();
                while (stack.Count > 0)
                {
                    string id = stack.Pop();
                    if (id == start.Id) { bad.Add(start.Id); break; }
                    if (!seen.Add(id)) continue;
                    foreach (string up in byId[id].Parents) stack.Push(up);
                }
            }
            return bad;
        }
    }
}
