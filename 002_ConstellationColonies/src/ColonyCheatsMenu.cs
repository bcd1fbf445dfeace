using System.Reflection;
using KSP.UI.Screens.DebugToolbar;
using KSP.UI.Screens.DebugToolbar.Screens.Cheats;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Adds "Infinite Colony Resources" to the cheats page, right under Infinite
    /// Electricity. While the debug window is open, the stock Infinite Electricity
    /// row is cloned (same look, kept inactive while it's being set up), its own
    /// component and click listeners replaced by this mod's toggle, and the clone
    /// placed right after the original.
    ///
    /// Should that fail, the same toggle is drawn by a small window instead.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ColonyCheatsMenu : MonoBehaviour
    {
        const string RowName = "ConstellationColonies_InfiniteResources";
        const string Label = "Infinite Colony Resources";

        float nextCheck;
        bool fallback;
        bool debugShown;

        void Awake()
        {
            // Created once at startup and kept across scene loads, so a single instance serves the
            // whole game.
            DontDestroyOnLoad(gameObject);
        }

        void Update()
        {
            // Polled every 0.4 s of real time. Unscaled time keeps it working while paused or in
            // time warp.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.4f;
            debugShown = DebugWindowShown();
            // After one failure, injection isn't tried again this session, and the fallback window
            // is used instead.
            if (!debugShown || fallback) return;
            try { Inject(); }
            catch (System.Exception e)
            {
                fallback = true;
                Debug.LogWarning("[ConstellationColonies] Couldn't add the cheat to the Cheats page ("
                    + e.Message + "); showing a small window instead.");
            }
        }

        static bool DebugWindowShown()
        {
            var spawner = DebugScreenSpawner.Instance;
            if (spawner == null) return false;
            // The reflection lookup is done once and kept in a static field.
            if (screenField == null)
                screenField = typeof(DebugScreenSpawner).GetField("screen", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var screen = screenField != null ? screenField.GetValue(spawner) as DebugScreen : null;
            return screen != null && screen.isShown;
        }

        static void Inject()
        {
            foreach (var stockRow in FindObjectsOfType<InfiniteElectricity>())
            {
                var parent = stockRow.transform.parent;
                // A page that already has the row is skipped, so repeated polls add it only once.
                if (parent == null || parent.Find(RowName) != null) continue;

                // Clone the electricity row in an inactive holder so the clone
                // stays dormant while it's being set up.
                var holder = new GameObject("ConstellationColonies_CheatHolder");
                holder.SetActive(false);
                var clone = Instantiate(stockRow.gameObject, holder.transform, false);
                clone.name = RowName;
                var componentClone = clone.GetComponent<InfiniteElectricity>();
                var mine = clone.AddComponent<ColonyInfiniteResourcesToggle>();
                mine.toggle = componentClone.toggle;
                mine.toggleText = componentClone.toggleText;
                mine.text = Label;
                mine.initiallyOn = ColonyCheats.InfiniteResources;
                // Clears the listeners the clone came with, so a click reaches only this mod's
                // toggle.
                if (mine.toggle != null) mine.toggle.onValueChanged.RemoveAllListeners();
                // Removed immediately, because Destroy would wait until frame end and the stock
                // component would wake when the clone activates.
                DestroyImmediate(componentClone);

                // Now rooted on the page, right after the original row.
                clone.transform.SetParent(parent, false);
                clone.transform.SetSiblingIndex(stockRow.transform.GetSiblingIndex() + 1);
                Destroy(holder);
                clone.SetActive(true);
                // Brings the display in line with the cheat state after activation.
                mine.Set(ColonyCheats.InfiniteResources);
            }
        }

        void OnGUI()
        {
            if (!fallback || !debugShown) return;
            // Colours are restored in finally even if drawing throws, so other GUI isn't left
            // tinted.
            var saved = ColonySkin.ResetColors();
            try
            {
                GUI.skin = ColonySkin.Skin;
                fallbackRect = GUILayout.Window(GetInstanceID(), fallbackRect, id =>
                {
                    bool on = GUILayout.Toggle(ColonyCheats.InfiniteResources, " " + Label);
                    if (on != ColonyCheats.InfiniteResources)
                    {
                        ColonyCheats.InfiniteResources = on;
                        Debug.Log("[ConstellationColonies] Cheat: infinite colony resources " + (on ? "on" : "off"));
                    }
                    GUI.DragWindow();
                }, "Colony cheats", GUILayout.Width(260));
            }
            finally { ColonySkin.Restore(saved); }
        }

        /// <summary>
        /// The height of 10 is a minimum; GUILayout grows the window to fit its contents.
        /// </summary>
        Rect fallbackRect = new Rect(40, 120, 260, 10);
        static FieldInfo screenField;
    }
}
