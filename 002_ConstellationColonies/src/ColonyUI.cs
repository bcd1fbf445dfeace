/*
 * Keeps a static registry of contributions from other mods: colony-window sections, per-building
 * action buttons and per-building info lines, each keyed by a string id. Adding with an id already
 * in that list replaces the old entry. Remove drops the id from all three lists. The internal
 * query methods iterate over a copy of each list, so a callback may add or remove entries while it
 * is being run. A callback that throws is logged through Report and treated as hidden, not
 * applicable or empty, so one faulty mod costs only its own entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConstellationColonies
{
    // Other mods extend colony and building windows here; they never find this
    // plugin's UI objects directly, so nothing of theirs gets mixed in or broken.
    //
    //   ColonyUI.AddColonySection("myid", "My panel", c => { ...GUILayout... });
    //   ColonyUI.AddBuildingAction("myid", "Do the thing", o => o.Shape == "Converter", o => { ... });
    public static class ColonyUI
    {
        /// <summary>
        /// A null Visible means the section is shown for every colony.
        /// </summary>
        public class Section
        {
            public string Id;
            public string Title;
            public Action<ColonyData> Draw;
            public Func<ColonyData, bool> Visible;
        }

        /// <summary>
        /// A null AppliesTo means the action is offered on every building. A null Unavailable means
        /// no reason is ever returned.
        /// </summary>
        public class BuildingAction
        {
            public string Id;
            public string Label;
            public Func<PlacedObjectData, bool> AppliesTo;
            public Func<PlacedObjectData, string> Unavailable;
            public Action<PlacedObjectData> OnClick;
        }

        public class InfoLine
        {
            public string Id;
            public Func<PlacedObjectData, string> Text;
        }

        private static readonly List<Section> sections = new List<Section>();
        private static readonly List<BuildingAction> actions = new List<BuildingAction>();
        private static readonly List<InfoLine> infoLines = new List<InfoLine>();
        /// <summary>
        /// Ids whose failure has been logged. Nothing here clears it, so an id logs at most once,
        /// even after Remove or re-adding.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        public static void AddColonySection(string id, string title, Action<ColonyData> draw, Func<ColonyData, bool> visible = null)
        {
            // Calls with an empty id or no draw delegate are ignored without a message. A null
            // title falls back to the id.
            if (string.IsNullOrEmpty(id) || draw == null) return;
            sections.RemoveAll(s => s.Id == id); // re-adding replaces, so a mod can reload safely
            sections.Add(new Section { Id = id, Title = title ?? id, Draw = draw, Visible = visible });
        }

        public static void AddBuildingAction(string id, string label,
            Func<PlacedObjectData, bool> appliesTo, Action<PlacedObjectData> onClick,
            Func<PlacedObjectData, string> unavailable = null)
        {
            if (string.IsNullOrEmpty(id) || onClick == null) return;
            actions.RemoveAll(a => a.Id == id);
            actions.Add(new BuildingAction { Id = id, Label = label ?? id, AppliesTo = appliesTo, OnClick = onClick, Unavailable = unavailable });
        }

        public static void AddInfoLine(string id, Func<PlacedObjectData, string> text)
        {
            if (string.IsNullOrEmpty(id) || text == null) return;
            infoLines.RemoveAll(l => l.Id == id);
            infoLines.Add(new InfoLine { Id = id, Text = text });
        }

        /// <summary>
        /// Ids are checked per list, so one id may own a section, an action and an info line at the
        /// same time, and this removes all of them.
        /// </summary>
        public static void Remove(string id)
        {
            sections.RemoveAll(s => s.Id == id);
            actions.RemoveAll(a => a.Id == id);
            infoLines.RemoveAll(l => l.Id == id);
        }

        internal static void Report(string id, Exception e)
        {
            if (reported.Add(id))
                UnityEngine.Debug.LogError("[ConstellationColonies] Plugin UI '" + id + "' failed (reported once): " + e);
        }

        /// <summary>
        /// Being an iterator, this copies the list and runs the Visible checks only as the caller
        /// enumerates. It never runs at the call itself.
        /// </summary>
        internal static IEnumerable<Section> SectionsFor(ColonyData c)
        {
            foreach (var s in sections.ToList())
            {
                bool visible = true;
                if (s.Visible != null)
                {
                    try { visible = s.Visible(c); }
                    catch (Exception e) { Report(s.Id, e); visible = false; }
                }
                if (visible) yield return s;
            }
        }

        /// <summary>
        /// An AppliesTo that throws drops only that action. The rest of the list is still checked.
        /// </summary>
        internal static List<BuildingAction> ActionsFor(PlacedObjectData o)
        {
            var result = new List<BuildingAction>();
            foreach (var a in actions.ToList())
            {
                try { if (a.AppliesTo == null || a.AppliesTo(o)) result.Add(a); }
                catch (Exception e) { Report(a.Id, e); }
            }
            return result;
        }

        internal static string UnavailableReason(BuildingAction a, PlacedObjectData o)
        {
            if (a.Unavailable == null) return null;
            // A throwing check yields the text "error" instead of null, so the action counts as
            // unavailable and is not run.
            try { return a.Unavailable(o); }
            catch (Exception e) { Report(a.Id, e); return "error"; }
        }

        internal static List<string> InfoLinesFor(PlacedObjectData o)
        {
            var result = new List<string>();
            foreach (var l in infoLines.ToList())
            {
                try
                {
                    // Null or empty text is left out, so a line can hide itself for buildings it
                    // does not concern.
                    var text = l.Text(o);
                    if (!string.IsNullOrEmpty(text)) result.Add(text);
                }
                catch (Exception e) { Report(l.Id, e); }
            }
            return result;
        }

        /// <summary>
        /// The total number of registered entries across all three lists.
        /// </summary>
        internal static int Count { get { return sections.Count + actions.Count + infoLines.Count; } }
    }
}
