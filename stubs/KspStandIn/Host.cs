// A stand-in's hooks for the host runner: what the last frame drew, and the player's input for the next one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace KspStandIn
{
    /// <summary>What the host runner calls to load the game and move between scenes.</summary>
    public static class Host
    {
        /// <summary>
        /// Reads GameData folders (the first one's parent is the game folder, KSPUtil.ApplicationRootPath): every .cfg into
        /// GameDatabase, PART nodes into PartLoader, RESOURCE_DEFINITION nodes into PartResourceLibrary; makes the worlds.
        /// </summary>
        public static void LoadGameData(params string[] gameDataFolders)
        {
            KSPUtil.ApplicationRootPath = Path.GetFullPath(Path.Combine(gameDataFolders[0], "..")).TrimEnd('/', '\\') + "/";
            GameDatabase.Instance = new GameDatabase(gameDataFolders);
            PartResourceLibrary.Load(GameDatabase.Instance);
            PartLoader.Load(GameDatabase.Instance);
            FlightGlobals.MakeBodies();
        }

        /// <summary>Reads a .sfs save (its GAME node) into HighLogic.CurrentGame.</summary>
        public static Game LoadGame(string sfsPath)
        {
            HighLogic.SaveFolder = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(sfsPath)));
            return HighLogic.CurrentGame = new Game(ConfigNode.Load(sfsPath).GetNode("GAME"));
        }

        /// <summary>Writes HighLogic.CurrentGame as a .sfs save; live scenario modules write their nodes (OnSave) first.</summary>
        public static void SaveGame(string sfsPath)
        {
            var root = new ConfigNode();
            root.AddNode(HighLogic.CurrentGame.Save());
            root.Save(sfsPath);
        }

        /// <summary>
        /// Leaves the scene (scenario modules saved into the game, vessels backed up, scene objects destroyed) and
        /// enters another: the toolbar, cameras, and in flight the vessels on the active vessel's body, loaded.
        /// The runner then adds the scene's addons and scenario modules (AddAddon, AddScenario) and runs frames.
        /// </summary>
        public static void EnterScene(GameScenes scene)
        {
            Game game = HighLogic.CurrentGame;
            GameEvents.onGameSceneLoadRequested.Fire(scene);
            game?.Store();
            Engine.DestroyScene();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;
            PopupDialog.open.Clear();
            MapView.MapIsEnabled = false;
            HighLogic.RequestedScene = null;
            HighLogic.LoadedScene = scene;
            new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
            if (scene == GameScenes.FLIGHT && game != null && game.flightState.protoVessels.Count > 0)
            {
                var list = game.flightState.protoVessels;
                ProtoVessel active = list[Math.Max(0, Math.Min(game.flightState.activeVesselIdx, list.Count - 1))];
                FlightGlobals.ActiveVessel = active.Load();
                foreach (ProtoVessel pv in list.Where(p => p.referenceBody == active.referenceBody).ToList()) pv.Load();
                FlightGlobals.fetch.gameObject.AddComponent<FlightCamera>();
                FlightCamera.fetch = FlightGlobals.fetch.GetComponent<FlightCamera>();
                FlightCamera.fetch.mainCamera = Camera.main = new GameObject("FlightCamera").AddComponent<Camera>();
                FlightCamera.fetch.SetTargetVessel(FlightGlobals.ActiveVessel);
                Vessel a = FlightGlobals.ActiveVessel;
                LookDown(a.mainBody, a.latitude, a.longitude, a.altitude + 200);
                FlightGlobals.ready = true;
            }
            FlightGlobals.PlaceBodies();
            if (scene == GameScenes.FLIGHT || scene == GameScenes.TRACKSTATION)
            {
                PlanetariumCamera.Camera = new GameObject("PlanetariumCamera").AddComponent<Camera>();
                PlanetariumCamera.fetch = PlanetariumCamera.Camera.gameObject.AddComponent<PlanetariumCamera>();
                CelestialBody b = FlightGlobals.currentMainBody ?? FlightGlobals.GetHomeBody();
                Vessel a = FlightGlobals.ActiveVessel;
                Vector3 n = a != null ? (Vector3)b.GetSurfaceNVector(a.latitude, a.longitude) : Vector3.right;
                PlanetariumCamera.Camera.transform.rotation = Quaternion.LookRotation(-n, Math.Abs(n.y) > 0.99f ? Vector3.forward : Vector3.up);
                PlanetariumCamera.fetch.SetTarget(b.MapObject);
            }
        }

        /// <summary>Adds a [KSPAddon] class on its own object.</summary>
        public static MonoBehaviour AddAddon(Type addon) => (MonoBehaviour)new GameObject(addon.Name).AddComponent(addon);

        /// <summary>Adds a scenario module and loads it from the game's SCENARIO node of its name (an empty node in a new game).</summary>
        public static ScenarioModule AddScenario(Type module)
        {
            Game game = HighLogic.CurrentGame;
            ProtoScenarioModule p = game?.scenarios.FirstOrDefault(s => s.moduleName == module.Name);
            var m = (ScenarioModule)new GameObject(module.Name).AddComponent(module);
            m.Load(p?.node ?? new ConfigNode("SCENARIO"));
            return m;
        }

        /// <summary>Puts the flight camera straight above a surface point, looking down, north at the top of the screen.</summary>
        public static void LookDown(CelestialBody body, double lat, double lon, double alt)
        {
            Transform t = Camera.main.transform;
            Vector3 up = (Vector3)body.GetSurfaceNVector(lat, lon);
            Vector3 north = ((Vector3)(body.GetWorldSurfacePosition(Math.Min(lat + 0.01, 89.99), lon, alt) - body.GetWorldSurfacePosition(lat, lon, alt))).normalized;
            t.SetPositionAndRotation(body.GetWorldSurfacePosition(lat, lon, alt), Quaternion.LookRotation(-up, north));
        }
    }

    public enum GuiKind { Window, Label, Button, Toggle, TextField, Box, Texture, Slider, Toolbar }

    /// <summary>One thing a frame drew: Rect in screen coordinates (y down), Value the toggle state, field text or slider value.</summary>
    public class GuiItem
    {
        public GuiKind Kind;
        public string Text = "", Tooltip = "", Value, Window;
        public Rect Rect;
        public bool Enabled = true;
        /// <summary>As the runner's gui command prints it.</summary>
        public override string ToString() => Kind + " \"" + Text + "\"" + (Value != null ? " = " + Value : "") + (Enabled ? "" : " (disabled)")
            + string.Format(CultureInfo.InvariantCulture, " at {0:0},{1:0} {2:0}x{3:0}", Rect.x, Rect.y, Rect.width, Rect.height);
    }

    public static class GuiRecord
    {
        static List<GuiItem> building = new List<GuiItem>();
        /// <summary>What the last frame's Repaint pass drew, in drawing order.</summary>
        public static IReadOnlyList<GuiItem> Items { get; private set; } = new List<GuiItem>();
        internal static void Begin() { building = new List<GuiItem>(); }
        internal static void Add(GuiItem item) { building.Add(item); }
        internal static void End() { Items = building; }
    }

    /// <summary>The player's input, set by the runner before a frame; it acts in the next frame and is then cleared.</summary>
    public static class HostInput
    {
        internal static Vector2 mouse = new Vector2(960, 540), downAt;
        static Vector2 lastMouse = new Vector2(960, 540);
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> keysThisFrame = new HashSet<KeyCode>(), mouseHeld = new HashSet<KeyCode>();
        static readonly List<Event> pending = new List<Event>();
        static string click, typeTarget, typeText;

        /// <summary>Whether the last frame's click reached something.</summary>
        public static bool ClickTaken { get; private set; }

        /// <summary>
        /// Clicks the first button, toggle, toolbar cell, launcher button, dialog button or cheat row whose text or
        /// tooltip is text, in the next frame. Returns whether the last frame drew such a thing.
        /// </summary>
        public static bool Click(string text)
        {
            click = text;
            pending.Add(new Event { type = EventType.MouseUp, byText = true, mousePosition = mouse });
            return GuiRecord.Items.Any(i => i.Kind != GuiKind.Label && i.Kind != GuiKind.Window && i.Kind != GuiKind.Texture && (i.Text == text || i.Tooltip == text));
        }

        /// <summary>The next text field named target (GUI.SetNextControlName), or drawn right after a label target, or holding target, gets text.</summary>
        public static void Type(string target, string text) { typeTarget = target; typeText = text; }

        public static void Key(KeyCode key, bool shift = false, bool ctrl = false, bool alt = false)
        {
            keysThisFrame.Add(key);
            if (shift) keysThisFrame.Add(KeyCode.LeftShift);
            if (ctrl) keysThisFrame.Add(KeyCode.LeftControl);
            if (alt) keysThisFrame.Add(KeyCode.LeftAlt);
            pending.Add(new Event { type = EventType.KeyDown, keyCode = key, mousePosition = mouse });
        }

        /// <summary>Moves the mouse to a screen point (GUI coordinates, y down); with a button held it drags.</summary>
        public static void MouseTo(float x, float y)
        {
            mouse = new Vector2(x, y);
            if (mouseHeld.Count > 0)
                pending.Add(new Event { type = EventType.MouseDrag, button = mouseHeld.Min() - KeyCode.Mouse0, mousePosition = mouse, delta = mouse - lastMouse });
            lastMouse = mouse;
        }

        public static void MouseDown(int button = 0)
        {
            mouseHeld.Add(KeyCode.Mouse0 + button);
            down.Add(KeyCode.Mouse0 + button);
            downAt = mouse;
            pending.Add(new Event { type = EventType.MouseDown, button = button, mousePosition = mouse });
        }

        public static void MouseUp(int button = 0)
        {
            mouseHeld.Remove(KeyCode.Mouse0 + button);
            pending.Add(new Event { type = EventType.MouseUp, button = button, mousePosition = mouse });
        }

        public static void Scroll(float delta)
        {
            pending.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, delta), mousePosition = mouse });
        }

        internal static void BeginFrame()
        {
            ClickTaken = false;
            foreach (KeyCode k in keysThisFrame) if (k < KeyCode.Mouse0) down.Add(k);
            held.Clear();
            held.UnionWith(keysThisFrame);
            held.UnionWith(mouseHeld);
        }

        internal static IEnumerable<Event> Events() => pending.ToList();

        internal static void PassDone(Event e)
        {
            if (e.byText && click != null && KspUiRecord.Click(click)) { click = null; ClickTaken = true; }
        }

        internal static void EndFrame()
        {
            pending.Clear();
            keysThisFrame.Clear();
            down.Clear();
            click = null;
            typeTarget = null;
        }

        internal static bool TakeClick(GUIContent c)
        {
            if (click == null || c == null || (c.text != click && c.tooltip != click)) return false;
            click = null;
            ClickTaken = true;
            return true;
        }

        internal static string TakeTyping(string name, string label, string text)
        {
            if (typeTarget == null || (typeTarget != name && typeTarget != label && typeTarget != text)) return null;
            typeTarget = null;
            return typeText;
        }
    }
}
