/*
 * Lists every colony recorded by the colony scenario in the tracking station, grouped by world and
 * sorted by name, with a Show and a Manage button per colony. Show runs at once from the GUI pass:
 * it marks the colony as selected for the map icons and retargets the map camera. Manage only
 * stores the colony in a field, and the next Update takes it and asks the colony anchors to jump
 * there. A failed jump leaves its reason in a status line drawn in warning style under the list.
 */
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace ConstellationColonies
{
    // Colonies from every world in one place: jump the map camera to one and see
    // what is there.
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class ColonyTrackingWindow : ColonyWindowBase
    {
        protected override string Title { get { return "Colonies"; } }
        protected override ApplicationLauncher.AppScenes Scenes { get { return ApplicationLauncher.AppScenes.TRACKSTATION; } }

        private Vector2 scroll;
        private string status = "";
        private ColonyData pendingManage;

        protected override void Update()
        {
            base.Update();

            // The Manage button only records the request; it is carried out here,
            // outside the GUI pass.
            if (pendingManage == null) return;
            var c = pendingManage;
            // The request is cleared before the jump is tried, so a failing jump runs once and is
            // not retried every frame; only the reason stays behind.
            pendingManage = null;
            string reason;
            if (!ColonyAnchors.GoTo(c, out reason)) status = reason;
        }

        protected override void Start()
        {
            // Narrow, near the right edge. The list keeps its own scroll bar, so
            // other colonies stay a click away.
            windowRect = new Rect(Screen.width - 380, 120, 320, 10);
            base.Start();
        }

        protected override void DrawContents()
        {
            var scenario = ColonyScenario.Instance;
            if (scenario == null || scenario.Colonies.Count == 0)
            {
                GUILayout.Label("No colonies yet. Land on another world and found one from the flight toolbar.");
                AddonDisplay.Draw();
                return;
            }

            // The height grows with the total colony count, not the group count, and is capped at
            // 520: one colony gives 350, two give 440, three or more hit the cap.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Mathf.Min(520, 260 + scenario.Colonies.Count * 90)));
            // Grouping is by the body name string, so groups appear in alphabetical order of world
            // name, not in orbital order.
            foreach (var g in scenario.Colonies.GroupBy(c => c.Body).OrderBy(g => g.Key))
            {
                GUILayout.Label(g.Key, HeadingStyle);
                foreach (var c in g.OrderBy(c => c.Name))
                {
                    // Only the colony whose id matches the map selection gets the "> " marker,
                    // resource bars with their rates and a "Shown" button; all others get a
                    // one-line summary.
                    bool shown = ColonyMapIcons.SelectedId == c.Id;
                    GUILayout.BeginHorizontal();
                    GUILayout.BeginVertical();
                    GUILayout.Label((shown ? "> " : "") + c.Name);
                    GUILayout.Label(scenario.CountObjects(c) + " objects, " + c.Radius.ToString("F0")
                        + " m zone, founded " + KSPUtil.PrintDate(c.FoundedUT, false));
                    if (shown) ResourceDisplay.DrawBars(c.Resources, 220f, ColonyEconomy.RatesFor(c));
                    else GUILayout.Label(ResourceDisplay.Summary(c.Resources));
                    GUILayout.EndVertical();
                    GUILayout.BeginVertical(GUILayout.Width(72));
                    if (GUILayout.Button(shown ? "Shown" : "Show", GUILayout.Width(70))) Focus(c);
                    // If Manage is clicked on two rows in one pass, the later row overwrites the
                    // first and only that one is jumped to.
                    if (GUILayout.Button("Manage", GUILayout.Width(70))) pendingManage = c;
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Manage jumps to the colony's flag so you can build there without flying a vessel in.");

            if (!string.IsNullOrEmpty(status)) GUILayout.Label(status, WarningStyle);
            AddonDisplay.Draw();
        }

        private static void Focus(ColonyData c)
        {
            // Marks the colony as selected and points the map camera at its world.
            ColonyMapIcons.SelectedId = c.Id;

            var body = FlightGlobals.GetBodyByName(c.Body);
            // The selection has already changed even when the body, the camera or its map object
            // cannot be found; only the camera move is skipped.
            if (body != null && PlanetariumCamera.fetch != null && body.MapObject != null)
                PlanetariumCamera.fetch.SetTarget(body.MapObject);
        }
    }
}
