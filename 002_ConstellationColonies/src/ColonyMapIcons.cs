/*
 * Draws a clickable pictogram for every colony over the map, provided the UI isn't hidden and the
 * subclass reports the map as visible. Each pass converts the colony's surface position to scaled
 * space, culls icons on the far side of the body or behind the camera, and draws a tinted icon
 * with an invisible button on top. Clicking toggles the static SelectedId, which all instances
 * share. Hide and show events are subscribed in Start and removed in OnDestroy.
 */
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace ConstellationColonies
{
    // Map-view pictograms for every colony, so a remote base can be chosen
    // without already being at it. Clicking one selects or deselects that
    // colony.
    public abstract class ColonyMapIcons : MonoBehaviour
    {
        private const float IconSize = 24f;
        private static readonly Color IconColor = new Color(0.35f, 0.9f, 1f);
        private static readonly Color SelectedColor = new Color(1f, 0.85f, 0.3f);
        /// <summary>
        /// Static, so the selection is shared by every instance and persists across scenes; null
        /// means no colony is selected.
        /// </summary>
        public static string SelectedId;

        /// <summary>
        /// Set by the game's hide-UI and show-UI events.
        /// </summary>
        private bool uiHidden;
        private GUIStyle labelStyle;

        protected abstract bool MapVisible { get; }

        private void Start()
        {
            GameEvents.onHideUI.Add(OnHideUI);
            GameEvents.onShowUI.Add(OnShowUI);
        }

        private void OnDestroy()
        {
            GameEvents.onHideUI.Remove(OnHideUI);
            GameEvents.onShowUI.Remove(OnShowUI);
        }

        private void OnHideUI() { uiHidden = true; }
        private void OnShowUI() { uiHidden = false; }

        private void OnGUI()
        {
            if (uiHidden || !MapVisible) return;
            // The skin colours are reset for drawing and restored in finally, even if DrawIcons
            // throws.
            ColonySkin.GuiColors c = ColonySkin.ResetColors();
            try { DrawIcons(); }
            finally { ColonySkin.Restore(c); }
        }

        private void DrawIcons()
        {
            ColonyScenario scenario = ColonyScenario.Instance;
            Camera cam = PlanetariumCamera.Camera;
            if (scenario == null || cam == null) return;

            // Built once per instance, inside OnGUI where GUI styles can be created.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(ColonySkin.Skin.label);
                labelStyle.alignment = TextAnchor.UpperCenter;
                labelStyle.fontSize = 12;
                labelStyle.normal.textColor = Color.white;
            }
            // A higher GUI.depth draws beneath GUI drawn with a lower depth.
            GUI.depth = 10;
            Vector2 mouse = Event.current.mousePosition;

            foreach (ColonyData colony in scenario.Colonies)
            {
                CelestialBody body = FlightGlobals.GetBodyByName(colony.Body);
                if (body == null || body.scaledBody == null) continue;

                // The scenario decides which altitude the icon sits at.
                Vector3d local = body.GetRelSurfacePosition(colony.Latitude, colony.Longitude,
                    scenario.TrustedAltitude(colony, false));
                // Surface offsets are in metres, so they are divided by the scale factor and added
                // to the body's scaled-space position that the planetarium camera renders.
                Vector3 worldPos = body.scaledBody.transform.position + (Vector3)(local / ScaledSpace.ScaleFactor);

                // Hide icons on the far side of the planet.
                Vector3 toCamera = cam.transform.position - worldPos;
                // Local points outward from the body's centre; a negative dot product means the
                // site faces away from the camera.
                if (Vector3.Dot(((Vector3)local).normalized, toCamera) < 0) continue;

                Vector3 screen = cam.WorldToScreenPoint(worldPos);
                // A negative z means the point is behind the camera.
                if (screen.z < 0) continue;

                // Screen coordinates start at the bottom left while GUI coordinates start at the
                // top left, so y is flipped; the rect is centred on the point.
                Rect r = new Rect(screen.x - IconSize * 0.5f, Screen.height - screen.y - IconSize * 0.5f, IconSize, IconSize);
                bool selected = SelectedId == colony.Id;
                Color prev = GUI.color;
                GUI.color = selected ? SelectedColor : IconColor;
                GUI.DrawTexture(r, ColonyIcons.Map);
                GUI.color = prev;

                // With no content and no style, the button is an invisible hit area. Clicking the
                // selected colony clears the selection, and clicking any other replaces it.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                    SelectedId = selected ? null : colony.Id;

                if (selected || r.Contains(mouse))
                {
                    string label = colony.Name;
                    // Selected colonies also show body, latitude and longitude to two decimals,
                    // object count and zone radius.
                    if (selected) label += "\n" + colony.Body + "  " + colony.Latitude.ToString("F2") + "°, "
                        + colony.Longitude.ToString("F2") + "°\n" + scenario.CountObjects(colony)
                        + " objects, " + colony.Radius.ToString("F0") + " m zone";
                    // A 220-wide label centred below the icon.
                    GUI.Label(new Rect(r.center.x - 110f, r.yMax + 2f, 220f, 60f), label, labelStyle);
                }
            }
        }
    }
}
