/*
 * Draws and drives the in-flight colony interface. It shows a strip of buttons across the top of
 * the screen and a drop-down panel under whichever button is open. It also runs a Construction
 * mode with a tool ribbon and parts panel, a crew window for dragging kerbals between habitat
 * seats, a read-only tech tree window, a hover info panel and a right-click action menu. Update
 * runs every frame: it finds the colony near the active vessel, keeps the camera and each window's
 * input lock in step, and runs the current construction tool against raycasts into the world.
 * OnGUI then draws everything from the same fields, and a recycle confirmed during the GUI pass is
 * stored and carried out by the next Update. Scene loads, vessel switches and destruction all
 * leave Construction mode and release the camera anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// The colony bar: a menu strip at the top of the screen with one button
    /// per part of the colony (resources, structures, crew, vessels, tech, add-ons,
    /// plugins, manage), each opening a small panel under it. Construction mode,
    /// the crew window and the tech tree hang below it.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ColonyMenu : ColonyWindowBase
    {
        /// <summary>
        /// Settings handed to the base window class; Width also sizes the resource bars in the
        /// classic window, which draws them at Width - 46 pixels.
        /// </summary>
        protected override string Title => "Constellation Colonies";
        protected override float Width => 360f;
        protected override ApplicationLauncher.AppScenes Scenes =>
            ApplicationLauncher.AppScenes.FLIGHT;

        // What the buttons in the construction ribbon are doing right now.
        private enum Tool { Place, Remove, Cable, Wire }

        // Sizes of the colony bar, the construction ribbon, the crew window's seats
        // and the parts panel; how near a vessel must be for a colony to count as here.
        private const float ColonyBarHeight = 66f, BarButton = 48f, BarHeight = 56f, PanelWidth = 300f;
        /// <summary>
        /// TabWidth is the category column of the parts panel, TileSize the side of a part tile and
        /// of the Place and Remove buttons, and DropWidth the fixed width of every drop-down panel.
        /// </summary>
        private const float TabWidth = 70f, TileSize = 62f, DropWidth = 420f;
        /// <summary>
        /// Size of one seat card in the crew window, used both for laying out seats and for drawing
        /// the card that follows the cursor during a drag.
        /// </summary>
        private const float SlotWidth = 128f, SlotHeight = 54f;
        /// <summary>
        /// Seats per row in the crew window; the row-closing test in CrewWindowContents depends on
        /// this value.
        /// </summary>
        private const int SlotsPerRow = 4;
        /// <summary>
        /// Seat icons per row in the hover info panel; DrawInfoPanel uses the same value to
        /// estimate the panel's height before drawing it.
        /// </summary>
        private const int SeatsPerRow = 10;
        /// <summary>
        /// Distance passed to FindColonyNear in Update, which decides whether the active vessel
        /// counts as being at a colony.
        /// </summary>
        private const double BuildMargin = 150d;
        /// <summary>
        /// Each window or mode sets and removes its own named lock, so closing one never frees the
        /// controls another still holds.
        /// </summary>
        private const string EditorLockId = "ConstellationColonies_Editor";
        private const string CrewLockId = "ConstellationColonies_CrewWindow";
        private const string ActionLockId = "ConstellationColonies_ActionMenu";
        /// <summary>
        /// Name given to the camera anchor object; RemoveStaleAnchors finds leftovers by matching
        /// this name.
        /// </summary>
        private const string CameraAnchorName = "ConstellationColonies_CameraAnchor";

        /// <summary>
        /// Recomputed at the start of every Update from the active vessel's position, and null when
        /// no colony is near; null turns the bar into the founding view and shuts the crew and tech
        /// windows.
        /// </summary>
        private ColonyData colony;
        /// <summary>
        /// The last message for the player, shown under the drop-down panels, in the classic window
        /// and in the Construction help text.
        /// </summary>
        private string status = "";
        /// <summary>
        /// True while DrawNameRow shows the rename text field instead of the colony name.
        /// </summary>
        private bool renaming = false;
        /// <summary>
        /// Text of the founding name field; DrawFoundSection refills it with a suggestion whenever
        /// the body changes.
        /// </summary>
        private string colonyName = "";
        /// <summary>
        /// Radius chosen for a new colony, kept between 50 and 500 m in steps of 10 m by the slider
        /// in DrawFoundSection.
        /// </summary>
        private float zoneRadius = 100f;
        /// <summary>
        /// Body whose default colony name was last suggested; FoundColony clears it so the next
        /// suggestion counts the new colony.
        /// </summary>
        private string lastSuggestedFor = "";
        private Vector2 colonyScroll;

        // The strip under the toolbar button, the one panel open on it, and the
        // button centres (measured while drawing, read when the panel opens).
        private Rect colonyBarRect;
        /// <summary>
        /// Rebuilt on every draw of the open panel; MouseOverBar reads it between draws to tell
        /// whether the mouse is over the panel.
        /// </summary>
        private Rect dropRect;
        /// <summary>
        /// Key of the open drop-down panel, or null when none is open; it is saved to settings so
        /// the same panel reopens later.
        /// </summary>
        private string openPanel;
        /// <summary>
        /// Lets LoadOpenPanel read the saved panel key only once, so later changes in this session
        /// are not overwritten by the stored value.
        /// </summary>
        private bool openPanelLoaded;
        private Vector2 dropScroll;
        /// <summary>
        /// Height of the panel's content measured on the last repaint; the scroll area is sized
        /// from it on the next draw.
        /// </summary>
        private float dropContentHeight = 120f;
        /// <summary>
        /// Screen x of each bar button's centre, keyed by button key, so DrawDropPanel can centre
        /// the panel under the button that opened it.
        /// </summary>
        private readonly Dictionary<string, float> iconCentres = new Dictionary<string, float>();
        /// <summary>
        /// Message of the last exception the open panel threw, so the same failure is logged only
        /// once in a row.
        /// </summary>
        private string dropError;

        // Construction mode.
        private bool constructionMode = false;
        /// <summary>
        /// Empty object set as the flight camera's target while the camera looks at the colony;
        /// destroyed by ReleaseCamera.
        /// </summary>
        private GameObject cameraAnchor;
        /// <summary>
        /// Colony the camera is aimed at, or null when the camera follows the vessel;
        /// UpdateColonyCamera compares it with colony to decide when to aim or release.
        /// </summary>
        private ColonyData cameraColony;

        // Parts.
        private static List<PartCategory> catalog;
        /// <summary>
        /// Both rects are rebuilt in DrawEditor and also read by MouseOverEditorUI during Update,
        /// so Update tests against the rects of the last drawn frame.
        /// </summary>
        private Rect topBarRect;
        private Rect partsRect;
        private Tool tool = Tool.Place;
        /// <summary>
        /// Index into the current pack's categories; CurrentCategories resets it to 0 when the pack
        /// has fewer categories.
        /// </summary>
        private int categoryIndex = 0;
        /// <summary>
        /// Index into Packs, reset to 0 by CurrentCategories when it runs past the end.
        /// </summary>
        private int packIndex = 0;
        /// <summary>
        /// Shape in hand for placing, or null when nothing is picked; DropPart sets it back to
        /// null.
        /// </summary>
        private string selectedShape = null;
        /// <summary>
        /// Scale for structures, 0.5 to 2 in tenths; it only changes how the model looks, while
        /// plates and shapes use size instead.
        /// </summary>
        private float structureScale = 1f;
        /// <summary>
        /// Width or size of plates and basic shapes, 0.5 to 50 m, snapped to the grid when the grid
        /// is on.
        /// </summary>
        private float size = 4f;
        /// <summary>
        /// Index into Colors and ColorNames for plates and shapes; structures are always placed
        /// white.
        /// </summary>
        private int colorIndex = 0;
        /// <summary>
        /// Heading for the next part in degrees, kept in the range 0 to 360 by UpdatePlaceTool.
        /// </summary>
        private float heading = 0f;
        private Vector2 partsScroll;
        private GUIStyle tileLabelStyle;
        private GUIStyle smallStyle;
        private GUIStyle titleStyle;
        private GUIStyle exitStyle;
        /// <summary>
        /// Passed to the dropper each frame as its snap setting, toggled by the Snap button on the
        /// ribbon.
        /// </summary>
        private bool snapToObjects = true;
        /// <summary>
        /// -1 means the grid is off; otherwise an index into GridSizes.
        /// </summary>
        private int gridIndex = -1;
        /// <summary>
        /// Works out where the part in hand would land under the mouse and whether that spot is
        /// valid; armed while a part is in hand.
        /// </summary>
        private readonly PlacementDropper dropper = new PlacementDropper();
        /// <summary>
        /// Parts placed since Construction mode was last entered, newest last; Undo takes from the
        /// end and removal takes an entry out.
        /// </summary>
        private readonly List<PlacedObjectData> undoStack = new List<PlacedObjectData>();
        private string renameText = "";
        // Tilt of the next part, in degrees, on top of its heading.
        private float pitch = 0f;
        private float roll = 0f;
        /// <summary>
        /// The ColonySkin generation the editor styles were built for; a different generation makes
        /// EnsureEditorStyles rebuild them.
        /// </summary>
        private int editorStyleGeneration = -1;
        /// <summary>
        /// Part highlighted by the Remove tool, kept so its highlight can be turned off when the
        /// mouse moves away.
        /// </summary>
        private PlacedObjectData removeHover;
        /// <summary>
        /// Longest length of the recent parts list; older entries fall off the end.
        /// </summary>
        private const int MaxRecent = 6;
        private string partSearch = "";
        private const string SearchControl = "ConstellationColonies_PartSearch";
        /// <summary>
        /// Set on repaint when the search box has focus; while true, KeyHeld and KeyDown report no
        /// keys, so typing never rotates or places parts.
        /// </summary>
        private bool searchFocused;
        /// <summary>
        /// Recently placed shapes, newest first, at most MaxRecent entries with no repeats.
        /// </summary>
        private readonly List<string> recentShapes = new List<string>();
        /// <summary>
        /// The note shown beside the cursor while placing, and whether it is drawn in the warning
        /// style; UpdatePlaceHint rewrites both every frame.
        /// </summary>
        private bool placeHintBad = false;
        private string placeHint = "";
        // Cables and wires: click one building, then another, to connect them.
        private PlacedObjectData linkStart;
        /// <summary>
        /// Structure under the mouse while linking, highlighted in LinkHoverColor; never the same
        /// object as linkStart.
        /// </summary>
        private PlacedObjectData linkHover;
        /// <summary>
        /// The line drawn from the link start toward the cursor, rebuilt through LinkVisual.Preview
        /// and destroyed when linking stops.
        /// </summary>
        private GameObject linkPreview;
        /// <summary>
        /// Highlight colour of the building a link starts from; the next colour marks the building
        /// the link would go to.
        /// </summary>
        private static readonly Color LinkStartColor = new Color(1f, 0.8f, 0.2f, 1f);
        private static readonly Color LinkHoverColor = new Color(0.4f, 0.9f, 1f, 1f);

        // Right click a colony part for the actions plugins give it.
        private PlacedObjectData actionTarget;
        /// <summary>
        /// Actions of the open menu, captured when it opened; emptied by CloseActionMenu.
        /// </summary>
        private List<ColonyUI.BuildingAction> actionList = new List<ColonyUI.BuildingAction>();
        /// <summary>
        /// Position of the action menu; it starts 10 px tall and GUILayout.Window grows it to fit
        /// the buttons.
        /// </summary>
        private Rect actionRect;

        // Plugin panels that threw while drawing, reported once per window each.
        private readonly Dictionary<string, string> sideWindowErrors
            = new Dictionary<string, string>();

        // Crew.
        private Rect crewRect = new Rect(360, 240, 580, 10);
        /// <summary>
        /// True while the crew window is open; UpdateCrewWindow closes it when the colony is lost
        /// or the bar is hidden.
        /// </summary>
        private bool crewWindow = false;
        /// <summary>
        /// Second step of abandoning; any view that shows founding resets it, so a confirmation
        /// never carries over to another colony.
        /// </summary>
        private bool confirmAbandon = false;
        /// <summary>
        /// Asks DrawCrewWindow to raise the window on the next repaint, set when the window is
        /// opened from a button.
        /// </summary>
        private bool bringCrewToFront = false;
        private GUIStyle cardName;
        private GUIStyle cardSmall;
        private GUIStyle slotHint;
        private GUIStyle habTitle;
        /// <summary>
        /// The ColonySkin generation the crew styles were built for.
        /// </summary>
        private int crewStyleGeneration = -1;
        // The vessel picked for recycling and what it would give, and the recycle
        // confirmed (Recycle -> Yes, recycle), carried out in the next Update.
        private Vessel recycleTarget;
        /// <summary>
        /// A vessel the player confirmed for recycling; Update recycles it once and clears the
        /// field.
        /// </summary>
        private Vessel recycleNow;
        /// <summary>
        /// What recycling recycleTarget would give, computed once when Recycle... is clicked and
        /// shown while the confirmation is up.
        /// </summary>
        private List<ColonyRecycling.Line> recyclePreview;
        /// <summary>
        /// Seat rectangles collected while the crew window draws, in draw order; SlotAt hit-tests
        /// the mouse against them.
        /// </summary>
        private readonly List<SeatSlot> slots = new List<SeatSlot>();
        private string dragName;           // the kerbal being dragged
        private PlacedObjectData dragFrom; // the habitat they're leaving
        private Vector2 dragOffset;        // the grab point on the card

        // Part info panel (who lives here, and what it holds).
        private PlacedObjectData infoHover;
        private GUIStyle infoTitleStyle;
        private GUIStyle infoTextStyle;

        // Tech tree
        private bool techWindow = false;
        /// <summary>
        /// Starts 10 px tall so GUILayout.Window grows it to fit; OpenTechWindow restores its saved
        /// position once per session.
        /// </summary>
        private Rect techRect = new Rect(380, 240, TechWindowWidth, 10);
        private bool bringTechToFront = false;
        /// <summary>
        /// Lets the saved window position and tab load only on the first opening.
        /// </summary>
        private bool techRectLoaded = false;
        private int techTab = 0;              // 0 = colony tree, 1 = save tree
        private Vector2 colonyTreeScroll, saveTreeScroll;
        private string pickedColonyTech;      // node shown in the detail panel
        private string pickedSaveTech;
        /// <summary>
        /// The ColonySkin generation the tech styles were built for.
        /// </summary>
        private int techStyleGeneration = -1;
        private GUIStyle techTitleStyle, techSmallStyle, techNoteStyle;
        /// <summary>
        /// Nodes of the save's stock tree, read once and cached; OpenTechWindow clears the cache so
        /// each opening reads the file again.
        /// </summary>
        private static List<StockTech> stockTree;
        private const float TechWindowWidth = 720f;
        /// <summary>
        /// Fixed height of the scroll area holding either tree; larger trees scroll inside it.
        /// </summary>
        private const float TreeHeight = 330f;

        /// <summary>
        /// Names shown as tooltips on the colour swatches, in the same order as Colors; both arrays
        /// are read with one index.
        /// </summary>
        private static readonly string[] ColorNames = new string[] { "White", "Grey", "Orange", "Blue", "Green", "Red" };
        private static readonly Color[] Colors = new Color[]
        {
            new Color(0.95f, 0.95f, 0.95f), new Color(0.5f, 0.5f, 0.52f), new Color(1f, 0.55f, 0.1f),
            new Color(0.2f, 0.45f, 0.9f), new Color(0.3f, 0.75f, 0.3f), new Color(0.85f, 0.2f, 0.2f)
        };
        /// <summary>
        /// Grid sizes in metres; the Grid button steps through them and then back to off.
        /// </summary>
        private static readonly float[] GridSizes = new float[] { 1f, 2f, 4f, 5f, 10f };

        /// <summary>
        /// One button on the colony bar: the key that identifies its panel and icon, the label
        /// under it and its tooltip.
        /// </summary>
        private class BarItem
        {
            public string Key, Label, Tip;
            public BarItem(string key, string label, string tip) { Key = key; Label = label; Tip = tip; }
        }
        /// <summary>
        /// One seat in the crew window; it is occupied when Index is below the habitat's crew
        /// count.
        /// </summary>
        private class SeatSlot
        {
            public PlacedObjectData Hab;
            public int Index;
            public Rect Rect;
        }
        /// <summary>
        /// A named group of shapes shown as one tab; Pack groups categories under a pack button,
        /// and the built-in categories keep the default pack.
        /// </summary>
        private class PartCategory
        {
            public string Name;
            public string Pack = "Core";
            public List<string> Shapes;
        }

        /// <summary>
        /// Counts as Sandbox when no game is loaded, which keeps the save tree tab locked in that
        /// case.
        /// </summary>
        private static bool IsSandbox => HighLogic.CurrentGame == null ||
            HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX;
        /// <summary>
        /// Top of the colony bar: 70 px scaled by the UI scale (never below 0.5), rounded, plus 4;
        /// at scale 1 it is 74 px, and at scale 0.4 the floor gives 39 px.
        /// </summary>
        private static float BarTop => Mathf.Round(70f *
            Mathf.Max(0.5f, GameSettings.UI_SCALE)) + 4f;
        /// <summary>
        /// The bar is 1000 px wide on wide screens, otherwise 24 px narrower than the screen; on an
        /// 800 px screen it is 776 px.
        /// </summary>
        private static float BarWidth => Mathf.Min(1000f, Screen.width - 24f);
        /// <summary>
        /// First y below the colony bar, where the construction ribbon and the panels start.
        /// </summary>
        private float UnderBar => colonyBarRect.yMax + 2f;

        // The buttons under the toolbar button, in order.
        private List<BarItem> BarItems()
        {
            // Without a colony only Found and Add-ons are offered; with one, Plugins appears only
            // when some plugin has a section for this colony.
            var items = new List<BarItem>();
            if (colony == null)
            {
                items.Add(new BarItem("found", "Found", "Found a colony here"));
                items.Add(new BarItem("addons", "Add-ons", "Installed add-ons"));
                return items;
            }
            items.Add(new BarItem("resources", "Resources", "What the colony holds, and how fast it's changing"));
            items.Add(new BarItem("structures", "Structures", "Buildings and how they're doing"));
            items.Add(new BarItem("crew", "Crew", "Who lives here; move crew between habitats"));
            items.Add(new BarItem("vessels", "Vessels", "Cables and wires to landed vessels; recycling"));
            items.Add(new BarItem("tech", "Tech", "Open the tech tree: the colony's own tree and the save's"));
            items.Add(new BarItem("addons", "Add-ons", "Installed add-ons"));
            if (ColonyUI.SectionsFor(colony).Any())
                items.Add(new BarItem("plugins", "Plugins", "Menus from plugin add-ons"));
            items.Add(new BarItem("manage", "Manage", "Rename or abandon the colony"));
            return items;
        }

        private bool MouseOverBar(Vector2 mouse)
        {
            // The bar only counts while it is shown; the open panel's rect counts too, so clicks
            // on it stay away from the world.
            if (!showWindow || UIHidden) return false;
            return colonyBarRect.Contains(mouse) || (openPanel != null && dropRect.Contains(mouse));
        }

        /// <summary>
        /// Lets the base class ask whether the mouse is on this window's UI by using the
        /// bar-and-panel test.
        /// </summary>
        protected override bool MouseOverUI(Vector2 mouse) => MouseOverBar(mouse);

        // Remembers which panel was open.
        private void LoadOpenPanel()
        {
            // Runs on every draw, but only the first call reads the saved key.
            if (openPanelLoaded) return;
            openPanelLoaded = true;
            string saved = ColonySettings.GetString("bar.open", "");
            // An empty saved string stands for no open panel.
            openPanel = saved.Length > 0 ? saved : null;
        }

        /// <summary>
        /// Resets the height so the new panel starts small, and saves the key, an empty string
        /// standing for null.
        /// </summary>
        private void SetOpenPanel(string key)
        {
            openPanel = key;
            dropRect.height = 10f;
            ColonySettings.SetString("bar.open", key ?? "");
        }

        // The strip under the toolbar button: each button on it opens a panel,
        // and Build turns Construction mode on and off.
        private void DrawColonyBar()
        {
            // The saved panel is loaded before the items are read, so it can be checked against
            // the buttons on offer.
            LoadOpenPanel();
            Vessel v = FlightGlobals.ActiveVessel;
            ColonyScenario scenario = ColonyScenario.Instance;

            float barWidth = BarWidth;
            // The bar is centred horizontally; at 1920 px wide with a 1000 px bar its left edge is
            // at 460.
            colonyBarRect = new Rect(Mathf.Round((Screen.width - barWidth) / 2f), BarTop,
                barWidth, ColonyBarHeight);
            // The base class's window rect follows the strip.
            windowRect = colonyBarRect;

            var items = BarItems();
            // A panel whose button is no longer offered (for example Crew after the colony is
            // abandoned) falls back to Found without a colony, or closes with one.
            if (openPanel != null && !items.Any(i => i.Key == openPanel) && openPanel != "found")
                openPanel = colony == null ? "found" : null;
            // With no colony the Found panel is reopened whenever it is closed, so some panel is
            // always showing; with a colony the Found panel is closed.
            if (colony == null && openPanel == null) openPanel = "found";
            if (colony != null && openPanel == "found") openPanel = null;
            if (openPanel == "tech") openPanel = null;   // the tech tree is its own window

            GUI.Box(colonyBarRect, GUIContent.none);
            GUILayout.BeginArea(new Rect(colonyBarRect.x + 8f, colonyBarRect.y + 5f,
                colonyBarRect.width - 16f, colonyBarRect.height - 8f));
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(240f));
            if (colony != null)
            {
                GUILayout.Label(colony.Name, titleStyle);
                GUILayout.Label(StateLine(v, scenario), smallStyle);
            }
            else
            {
                GUILayout.Label("Not at a colony", titleStyle);
                GUILayout.Label(v != null
                    ? "Near " + v.vesselName + " on " + v.mainBody.bodyName
                    : "No active vessel", smallStyle);
            }
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            foreach (var item in items)
            {
                // The Tech button opens and closes its own window instead of a drop-down panel,
                // and its toggle state follows techWindow.
                if (item.Key == "tech")
                {
                    if (BarButtonFor(item.Key, item.Label, item.Tip, techWindow))
                    {
                        if (techWindow) CloseTechWindow();
                        else
                        {
                            OpenTechWindow();
                            // The window is positioned under the bar on each opening and raised
                            // above the others on the next repaint.
                            PlaceUnderBar(ref techRect, TechWindowWidth);
                            bringTechToFront = true;
                        }
                    }
                }
                else if (BarButtonFor(item.Key, item.Label, item.Tip, openPanel == item.Key))
                {
                    // Clicking the open panel's button closes it; clicking another switches to it,
                    // so only one panel is open at a time.
                    SetOpenPanel(openPanel == item.Key ? null : item.Key);
                }
            }
            // Build is offered only at a colony; it enters or leaves Construction mode and is
            // tinted by BarButtonFor.
            if (colony != null)
            {
                GUILayout.Space(10f);
                // GUI.enabled is saved and put back around the Build button so the later Close
                // button is drawn in the same state as before.
                bool wasEnabled = GUI.enabled;
                if (BarButtonFor("build", constructionMode ? "Exit build" : "Build",
                    constructionMode ? "Leave Construction mode" :
                        "Construction mode: place buildings, plates and shapes, and connect them" +
                        " with cables and wires",
                    constructionMode))
                {
                    if (constructionMode) ExitConstructionMode(); else EnterConstructionMode();
                }
                GUI.enabled = wasEnabled;
            }
            GUILayout.Space(6f);
            GUILayout.BeginVertical(GUILayout.Width(26f));
            // Close hides the whole bar through the base class; the toolbar button shows it again.
            if (GUILayout.Button(new GUIContent("X", "Close the colony bar (the toolbar button opens it again)"),
                GUILayout.Width(26f), GUILayout.Height(26f)))
            {
                CloseWindow();
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // One button under the toolbar button; also measures its own centre so
        // a panel can open under it.
        private bool BarButtonFor(string key, string label, string tip, bool on)
        {
            // GUILayout.Toggle returns the new state, so comparing it with on makes the method
            // true only in the event where the button was clicked.
            GUILayout.BeginVertical(GUILayout.Width(56f));
            Color before = GUI.color;
            // Only the Build button is tinted, orange while Construction mode is on and pale
            // yellow otherwise; the colour is put back right after.
            if (key == "build") GUI.color = on
                ? new Color(1f, 0.7f, 0.45f) : new Color(1f, 0.92f, 0.6f);
            bool toggled = GUILayout.Toggle(on, new GUIContent(ColonyIcons.Menu(key), tip),
                ColonySkin.Skin.button, GUILayout.Width(52f), GUILayout.Height(40f)) != on;
            GUI.color = before;
            GUILayout.Label(label, tileLabelStyle, GUILayout.Width(52f));
            GUILayout.EndVertical();
            // Layout rects are only real on repaint; adding the bar's x and the 8 px area inset
            // turns the button's centre into a screen x.
            if (Event.current.type == EventType.Repaint)
            {
                Rect r = GUILayoutUtility.GetLastRect();
                iconCentres[key] = colonyBarRect.x + 8f + r.center.x;
            }
            return toggled;
        }

        private string StateLine(Vessel v, ColonyScenario scenario)
        {
            // The parts are joined with " - "; the part count and zone size need the scenario, the
            // rest can stand alone.
            var parts = new List<string>();
            if (scenario != null)
                parts.Add(scenario.CountObjects(colony) + " parts, " + colony.Radius.ToString("F0") + " m zone");
            // Counts buildings below full efficiency, leaving out the notes Storage, Empty, Night
            // and Starting, the same filter DrawAttention uses; 1 gives "1 needs attention", 3
            // gives "3 need attention".
            int trouble = scenario != null ? scenario.ObjectsIn(colony)
                .Count(o => { var s = ColonyEconomy.StateOf(o); return s != null && s.Efficiency < 0.999
                    && s.Note != "Storage" && s.Note != "Empty" && s.Note != "Night" && s.Note != "Starting"; }) : 0;
            if (trouble > 0) parts.Add(trouble + " need" + (trouble == 1 ? "s" : "") + " attention");
            if (ColonyCheats.InfiniteResources) parts.Add("infinite resources");
            if (v != null && !v.LandedOrSplashed) parts.Add("land to build");
            return string.Join(" - ", parts.ToArray());
        }

        // The panel under the open button: resources, structures, crew, vessels,
        // technology, add-ons, plugins or manage.
        private void DrawDropPanel()
        {
            // With no panel open nothing is drawn and dropRect keeps its last value.
            if (openPanel == null) return;

            // In Construction mode the panel opens under the ribbon instead of the bar, and from x
            // 308 so it clears the parts panel.
            float top = constructionMode ? topBarRect.yMax + 4f : UnderBar;
            float centre;
            // A button not yet measured, before its first repaint, falls back to the bar's centre.
            if (!iconCentres.TryGetValue(openPanel, out centre)) centre = colonyBarRect.center.x;
            float left = constructionMode ? 308f : 4f;   // clear of the editor side strip
            // The panel leaves 150 px free at the bottom of the screen but is never shorter than
            // 120 px; its content scrolls beyond that.
            float maxHeight = Mathf.Max(120f, Screen.height - top - 150f);
            float height = Mathf.Min(dropContentHeight, maxHeight);
            // The panel is centred under its button and clamped to the screen: a centre of 200
            // would put the left edge at -10, so it is moved to 4 (308 in Construction mode); the
            // right limit is the screen width minus 424.
            dropRect = new Rect(
                Mathf.Clamp(centre - DropWidth / 2f, left, Mathf.Max(left, Screen.width - DropWidth - 4f)),
                top, DropWidth, height + 40f);

            GUI.Box(dropRect, GUIContent.none);
            GUILayout.BeginArea(new Rect(dropRect.x + 8f, dropRect.y + 5f,
                dropRect.width - 16f, dropRect.height - 8f));
            GUILayout.Label(PanelTitle(openPanel), titleStyle);
            // Only the panel body scrolls; the title above it stays put.
            dropScroll = GUILayout.BeginScrollView(dropScroll, GUILayout.Height(height));
            GUILayout.BeginVertical();
            // ExitGUIException is passed on because Unity raises it to end a GUI pass early, and
            // catching it would break the layout.
            try { DropContents(0); }
            catch (ExitGUIException) { throw; }
            catch (Exception ex)
            {
                // A menu that throws every repaint can flood the log; say what
                // broke once, when it changes.
                if (dropError != ex.Message)
                {
                    dropError = ex.Message;
                    Debug.LogError("[ConstellationColonies] Colony menu '" + openPanel
                        + "' failed to draw: " + ex);
                }
                // The rest of the panel still draws, so the player sees the failure in place of
                // the menu.
                GUILayout.Label("Something went wrong drawing this menu. Details are in KSP.log.",
                    WarningStyle);
            }
            // This vertical group is the rect measured on repaint below; 250 px of content gives a
            // scroll height of 256, and never less than 30.
            GUILayout.EndVertical();
            // Measured on repaint, when the last rect is real, so the scroll area
            // fits what was drawn.
            if (Event.current.type == EventType.Repaint)
                dropContentHeight = Mathf.Max(30f, GUILayoutUtility.GetLastRect().height + 6f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // Centres a window under the colony bar (or the construction ribbon).
        private void PlaceUnderBar(ref Rect r, float width)
        {
            // Under the ribbon in Construction mode, otherwise under the bar; the window is
            // centred but kept right of the parts panel when that is showing.
            float topForBar = constructionMode ? topBarRect.yMax : colonyBarRect.yMax;
            float left = constructionMode ? 308f : 4f;
            r.x = Mathf.Max(left, Mathf.Round((Screen.width - width) / 2f));
            r.y = topForBar + 6f;
            // Height 10 lets GUILayout.Window grow the window to its content the next time it is
            // drawn.
            r.height = 10f;
        }

        private static string PanelTitle(string key)
        {
            // An unknown key is shown as its own title, so plugin or future keys still get a
            // heading.
            switch (key)
            {
                case "found": return "Found a colony";
                case "resources": return "Resources (all buildings)";
                case "structures": return "Structures";
                case "crew": return "Crew";
                case "vessels": return "Vessels";
                case "tech": return "Tech tree";
                case "addons": return "Add-ons";
                case "plugins": return "Plugins";
                case "manage": return "Manage colony";
                default: return key;
            }
        }

        // What each colony-bar button shows.
        private void DropContents(int id)
        {
            // Every panel needs a vessel and the scenario; without them only a notice is drawn.
            Vessel v = FlightGlobals.ActiveVessel;
            ColonyScenario scenario = ColonyScenario.Instance;
            if (v == null || scenario == null)
            {
                GUILayout.Label("No active vessel.");
                return;
            }
            switch (openPanel)
            {
                case "found":
                    // The abandon confirmation is reset whenever founding is shown, so it cannot
                    // carry over to the next colony.
                    confirmAbandon = false;
                    DrawFoundSection(v, scenario);
                    break;
                case "resources":
                    // Bars 370 px wide, leaving room for the scroll bar inside the 420 px panel.
                    ResourceDisplay.DrawBars(colony.Resources, 370f,
                        ColonyEconomy.RatesFor(colony));
                    break;
                case "structures":
                    DrawAttention(scenario);
                    DrawStructureList(scenario);
                    GUILayout.Label("Each building keeps its own resources. Buildings snapped together"
                        + " share everything; connect others, and landed vessels, with cables (goods)"
                        + " and wires (power) in Construction mode. Hover over a building to see what"
                        + " it holds.", smallStyle);
                    break;
                case "crew":
                    DrawCrew(scenario);
                    break;
                case "vessels":
                    DrawVesselLinks(scenario);
                    DrawRecycle(scenario);
                    break;
                case "addons":
                    AddonDisplay.Draw();
                    break;
                case "plugins":
                    DrawPluginSections();
                    break;
                case "manage":
                    DrawNameRow();
                    GUILayout.Label("Building area " + colony.Radius.ToString("F0") + " m radius, "
                        + scenario.CountObjects(colony) + " parts", smallStyle);
                    if (ColonyCheats.InfiniteResources)
                        GUILayout.Label("Infinite resources (cheat)", WarningStyle);
                    if (ColonyAnchors.IsAnchor(v))
                        GUILayout.Label("Managing from the colony flag. Use the Tracking Station or [ ] to switch vessels.", smallStyle);
                    GUILayout.Space(6f);
                    DrawAbandon(scenario);
                    break;
            }
            // In Construction mode the status is shown in the help text of the parts panel, so it
            // is not repeated here.
            if (!string.IsNullOrEmpty(status) && !constructionMode) GUILayout.Label(status, smallStyle);
            // Tells the base class whether a named text field, the founding or rename box, holds
            // keyboard focus.
            textFocused = GUI.GetNameOfFocusedControl() == TextControlName;
        }

        // Draw a tooltip for the button under the mouse.
        private void DrawBarTooltip()
        {
            // In Construction mode DrawEditor draws tooltips itself; GUI.tooltip holds the tip of
            // the control under the mouse from earlier in this pass.
            if (constructionMode || string.IsNullOrEmpty(GUI.tooltip)) return;
            Vector2 m = Event.current.mousePosition;
            GUIContent c = new GUIContent(GUI.tooltip);
            float h = GUI.skin.box.CalcHeight(c, 240f) + 6f;
            Rect r = new Rect(m.x + 16f, m.y + 18f, 240f, h);
            // A tooltip that would run off the right edge is drawn left of the cursor instead.
            if (r.xMax > Screen.width) r.x = m.x - 250f;
            GUI.Box(r, c);
        }

        /// <summary>
        /// A drag is in progress while a kerbal's name is held.
        /// </summary>
        private bool Dragging => dragName != null;

        // The crew window: closing it puts back whoever was being carried.
        private void OpenCrewWindow()
        {
            // Height 10 lets the window size itself to its habitats on the next draw.
            crewWindow = true;
            crewRect.height = 10f;
        }

        private void CloseCrewWindow()
        {
            // The lock is removed on closing so ship controls come back even if the mouse was over
            // the window.
            crewWindow = false;
            CancelDrag();                       // let go of whoever was picked up
            InputLockManager.RemoveControlLock(CrewLockId);
        }

        private void CancelDrag()
        {
            dragName = null;
            dragFrom = null;
        }

        // Locks ship controls while the mouse is over the crew window or someone
        // is being carried.
        private void UpdateCrewWindow()
        {
            // While the window is closed any lock left behind is removed, checked first so the
            // lock manager is only called when needed.
            if (!crewWindow)
            {
                if (InputLockManager.GetControlLock(CrewLockId) != ControlTypes.NONE)
                    InputLockManager.RemoveControlLock(CrewLockId);
                return;
            }
            // The window cannot outlive its colony or the bar; closing it also ends any drag.
            if (colony == null || !showWindow)
            {
                CloseCrewWindow();
                return;
            }
            // Input.mousePosition counts y from the bottom and GUI rects from the top, so y is
            // flipped before testing the window rect.
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // While a kerbal is carried the lock stays on even when the cursor leaves the window.
            bool mouseOver = !UIHidden && (crewRect.Contains(m) || Dragging);
            bool locked = InputLockManager.GetControlLock(CrewLockId) != ControlTypes.NONE;
            // The lock is only set or removed when its state has to change.
            if (mouseOver && !locked)
                InputLockManager.SetControlLock(ControlTypes.ALL_SHIP_CONTROLS
                    | ControlTypes.MAIN_MENU | ControlTypes.QUICKSAVE
                    | ControlTypes.QUICKLOAD | ControlTypes.MANNED_CAMERA, CrewLockId);
            else if (!mouseOver && locked)
                InputLockManager.RemoveControlLock(CrewLockId);

            // Escape / right click puts the kerbal back.
            if (Dragging && (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)))
                CancelDrag();
        }

        private void DrawCrewWindow()
        {
            if (!crewWindow || !showWindow || colony == null || UIHidden) return;
            // Raising a window is done on repaint, once, after the bar button asked for it.
            if (bringCrewToFront && Event.current.type == EventType.Repaint)
            {
                // Window ids are offsets from this object's id: 7 for crew, 8 for the tech tree
                // and 9 for actions, so the three never share an id.
                GUI.BringWindowToFront(GetInstanceID() + 7);
                bringCrewToFront = false;
            }
            // Guarded keeps an exception in the contents from breaking the window, reporting it
            // inside the window instead.
            crewRect = GUILayout.Window(GetInstanceID() + 7, crewRect,
                id => Guarded(CrewWindowContents, id, "Crew"),
                "Crew of " + colony.Name, GUILayout.Width(580f));
            // rawType still reports the mouse release when the event was used or happened outside
            // the window, so a drop that missed every seat still ends the drag.
            if (Dragging && Event.current.rawType == EventType.MouseUp)
                CancelDrag();                   // put them back where they started
        }

        private void EnsureCrewStyles()
        {
            // Styles are rebuilt only when missing or when the skin's generation has changed.
            if (cardName != null && crewStyleGeneration == ColonySkin.Generation) return;
            crewStyleGeneration = ColonySkin.Generation;
            cardName = new GUIStyle(ColonySkin.Skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            cardSmall = new GUIStyle(ColonySkin.Skin.label) { fontSize = 11, wordWrap = false, clipping = TextClipping.Clip };
            cardSmall.normal.textColor = ColonySkin.DimText;
            slotHint = new GUIStyle(cardSmall) { alignment = TextAnchor.MiddleCenter };
            habTitle = new GUIStyle(ColonySkin.Skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };
        }

        // Every habitat of the colony, every seat of each one as a card kerbal or an
        // empty seat, and where a dragged kerbal would land.
        private void CrewWindowContents(int id)
        {
            // Styles come first, since the cards and headings below use them.
            ColonyScenario scenario = ColonyScenario.Instance;
            Event e = Event.current;
            EnsureCrewStyles();
            // During Layout, GetRect gives placeholder rects, so the seat list is only rebuilt on
            // events where the rects are real.
            if (e.type != EventType.Layout) slots.Clear();

            // Any colony object with seats counts as a habitat, whatever its shape.
            List<PlacedObjectData> habs = scenario != null
                ? scenario.ObjectsIn(colony).Where(o => ColonyCrew.CapacityOf(o) > 0).ToList()
                : new List<PlacedObjectData>();

            if (habs.Count == 0) GUILayout.Label("This colony has no habitats.");

            // Two with the same title get numbered apart.
            var counts = new Dictionary<string, int>();
            foreach (PlacedObjectData h in habs)
            {
                string title = ColonyCrew.Title(h);
                int n;
                counts.TryGetValue(title, out n);
                counts[title] = ++n;
                if (habs.Count(x => ColonyCrew.Title(x) == title) > 1) title += " " + n;

                int capacity = ColonyCrew.CapacityOf(h);
                GUILayout.BeginVertical(GUI.skin.box);
                // The heading shows crew and seats, for example "Habitat 2   3 / 6".
                GUILayout.Label(title + "   " + h.Crew.Count + " / " + capacity, habTitle);
                for (int s = 0; s < capacity; s++)
                {
                    // Rows open on s % SlotsPerRow == 0 and close on s % SlotsPerRow == SlotsPerRow - 1,
                    // so the horizontal groups pair up. With 6 seats, row
                    // one holds seats 0 to 3 and row two holds 4 and 5, closed early by the s ==
                    // capacity - 1 test.
                    if (s % SlotsPerRow == 0) GUILayout.BeginHorizontal();
                    // The seat's space is reserved in layout on every event, so rows keep the same
                    // shape in every pass.
                    Rect r = GUILayoutUtility.GetRect(SlotWidth, SlotHeight,
                        GUILayout.Width(SlotWidth), GUILayout.Height(SlotHeight));
                    if (e.type != EventType.Layout)
                        slots.Add(new SeatSlot { Hab = h, Index = s, Rect = r });
                    // Seats are only painted on repaint; other events need just their rects for
                    // hit testing.
                    if (e.type == EventType.Repaint) DrawSlot(r, h, s, e.mousePosition);
                    if (s % SlotsPerRow == SlotsPerRow - 1 || s == capacity - 1)
                    {
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                    }
                }
                GUILayout.EndVertical();
                GUILayout.Space(4f);
            }

            GUILayout.Label("Drag a kerbal to a free seat in another habitat to move them, or onto"
                + " another kerbal to swap the two. Right-click or Esc cancels.", cardSmall);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(80)))
                CloseCrewWindow();
            GUILayout.EndHorizontal();

            // The drag is handled after the seats are laid out, so SlotAt sees this event's seat
            // rects.
            HandleCrewDrag(scenario, e);

            // The kerbal being carried, following the cursor.
            if (Dragging && e.type == EventType.Repaint)
            {
                // The carried card is drawn last so it sits over the seats, keeping the grab point
                // under the cursor through dragOffset.
                Rect lifted = new Rect(e.mousePosition.x - dragOffset.x,
                    e.mousePosition.y - dragOffset.y, SlotWidth, SlotHeight);
                Color before = GUI.color;
                GUI.color = new Color(1, 1, 1, 0.9f);
                DrawCard(lifted, dragName, true);
                GUI.color = before;
            }
            // Only the top 26 px, the title strip, drags the window; it is set last so the seats
            // get their clicks first.
            GUI.DragWindow(new Rect(0, 0, 10000, 26));
        }

        // A seat: a card with the kerbal in it, or an empty seat. The carried
        // kerbal's own seat is dimmed, the seat under the mouse highlighted.
        private void DrawSlot(Rect r, PlacedObjectData hab, int index, Vector2 mouse)
        {
            // Crew fill seats in list order, so seat index i holds Crew[i] and later seats are
            // free.
            bool occupied = index < hab.Crew.Count;
            string name = occupied ? hab.Crew[index] : null;
            bool target = Dragging && r.Contains(mouse);

            Color before = GUI.color;
            // The carried kerbal's own seat is drawn as a faint empty box, showing where they will
            // go back to.
            if (occupied && Dragging && name == dragName && hab == dragFrom)
            {
                GUI.color = new Color(1, 1, 1, 0.35f);
                GUI.Box(r, GUIContent.none);
                GUI.color = before;
                return;
            }
            // The seat under a carried kerbal turns gold, whether it holds a card or is free.
            if (target) GUI.color = new Color(1f, 0.85f, 0.3f, 1f);
            if (occupied) DrawCard(r, name, false);
            else
            {
                // Free seats are dimmed unless they are the drop target, which keeps the gold
                // tint.
                GUI.color = target ? GUI.color : new Color(1, 1, 1, 0.45f);
                GUI.Box(r, GUIContent.none);
                GUI.DrawTexture(new Rect(r.x + 8f, r.y + (r.height - 24f) / 2f, 24f, 24f),
                    ColonyIcons.Seat(false));
                GUI.Label(new Rect(r.x + 32f, r.y, r.width - 36f, r.height), "Free seat", slotHint);
            }
            GUI.color = before;
        }

        // A kerbal's card: a seat icon, their name, and their trait and level.
        private void DrawCard(Rect r, string name, bool lifted)
        {
            // The card shows the seat icon, the name in bold and a second line from
            // ColonyCrew.TraitAndLevel.
            GUI.Box(r, GUIContent.none);
            GUI.DrawTexture(new Rect(r.x + 6f, r.y + (r.height - 24f) / 2f, 24f, 24f), ColonyIcons.Seat(true));
            GUI.Label(new Rect(r.x + 34f, r.y + 7f, r.width - 38f, 20f), name, cardName);
            GUI.Label(new Rect(r.x + 34f, r.y + 27f, r.width - 38f, 18f), ColonyCrew.TraitAndLevel(name), cardSmall);
        }

        private SeatSlot SlotAt(Vector2 p)
        {
            // Returns the first seat containing the point; seats do not overlap, so there is at
            // most one.
            foreach (SeatSlot s in slots)
                if (s.Rect.Contains(p)) return s;
            return null;
        }

        // Pick a kerbal up with the left button and put them down on another seat;
        // right click or Esc puts them back.
        private void HandleCrewDrag(ColonyScenario scenario, Event e)
        {
            // Without a scenario there is nothing to move crew between.
            if (scenario == null) return;
            switch (e.type)
            {
                case EventType.MouseDown:
                    // A right click during a drag only cancels it and is used up, so it does
                    // nothing else.
                    if (e.button == 1 && Dragging)
                    {
                        CancelDrag();
                        e.Use();
                        break;
                    }
                    if (e.button != 0) break;
                    SeatSlot grab = SlotAt(e.mousePosition);
                    // Only an occupied seat can be grabbed; a click on a free seat starts nothing.
                    if (grab != null && grab.Index < grab.Hab.Crew.Count)
                    {
                        dragName = grab.Hab.Crew[grab.Index];
                        dragFrom = grab.Hab;
                        // The offset from the card's corner keeps the card still relative to the
                        // cursor while it is carried.
                        dragOffset = e.mousePosition - grab.Rect.position;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    // Drag events are used up while carrying, so the window's drag strip does not
                    // move the window.
                    if (Dragging) e.Use();
                    break;
                case EventType.MouseUp:
                    // A drop on a seat moves or swaps, and a drop anywhere else just puts the
                    // kerbal back; either way the drag ends here.
                    if (e.button != 0 || !Dragging) break;
                    SeatSlot drop = SlotAt(e.mousePosition);
                    if (drop != null) Drop(scenario, drop);
                    CancelDrag();
                    e.Use();
                    break;
                case EventType.KeyDown:
                    if (e.keyCode == KeyCode.Escape && Dragging)
                    {
                        CancelDrag();
                        e.Use();
                    }
                    break;
            }
        }

        // Moves the carried kerbal to a free seat, or swaps them with whoever
        // sits in the seat they were dropped on.
        private void Drop(ColonyScenario scenario, SeatSlot to)
        {
            // The kerbal is looked up again, and both habitats must still be in the scenario,
            // since anything may have changed since the pickup.
            PlacedObjectData from = dragFrom;
            string name = dragName;
            int at = from.Crew.IndexOf(name);
            if (at < 0 || !scenario.Objects.Contains(from) || !scenario.Objects.Contains(to.Hab)) return;

            // Dropping on an occupied seat swaps the two kerbals' list positions, which also swaps
            // their seats.
            if (to.Index < to.Hab.Crew.Count)   // a swap
            {
                string theirs = to.Hab.Crew[to.Index];
                // Dropping a kerbal back on their own seat changes nothing.
                if (theirs == name) return;
                from.Crew[at] = theirs;
                to.Hab.Crew[to.Index] = name;
                // Report both moves, unless the two swapped within one habitat.
                if (from != to.Hab)
                {
                    ColonyEvents.CrewMove(name, from, to.Hab, null);
                    ColonyEvents.CrewMove(theirs, to.Hab, from, null);
                }
                status = from == to.Hab ? "Swapped " + name + " and " + theirs + "."
                    : name + " and " + theirs + " swapped places: " + name + " is in the "
                        + ColonyCrew.Title(to.Hab) + ", " + theirs + " in the "
                        + ColonyCrew.Title(from) + ".";
            }
            else                                // a free seat
            {
                // A free seat in the kerbal's own habitat is refused, so moves within one habitat
                // only happen as swaps.
                if (to.Hab == from) return;
                // The target habitat must still have room, as ColonyCrew judges it, before the
                // move.
                if (!ColonyCrew.HasRoom(to.Hab))
                {
                    status = "The " + ColonyCrew.Title(to.Hab) + " is full.";
                    return;
                }
                // The kerbal goes to the end of the new habitat's list: dropped on seat 5 of a
                // habitat holding two, they land in seat 2.
                from.Crew.RemoveAt(at);
                to.Hab.Crew.Add(name);
                ColonyEvents.CrewMove(name, from, to.Hab, null);
                status = name + " moved to the " + ColonyCrew.Title(to.Hab) + ".";
            }
            // After any change, ColonyCrew.KeepAssigned is given the scenario; then the result is
            // posted on screen for three seconds as well as kept as status.
            ColonyCrew.KeepAssigned(scenario);
            ScreenMessages.PostScreenMessage(status, 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        private bool GridOn => gridIndex >= 0;
        /// <summary>
        /// With the grid off the step is 1 m.
        /// </summary>
        private float GridSize => GridOn ? GridSizes[gridIndex] : 1f;
        private string Shape => selectedShape;
        private bool ShapeIsStructure => ColonyObjectFactory.IsStructure(selectedShape);
        /// <summary>
        /// Structures are sized by their looks-only scale, plates and shapes by size in metres; the
        /// value is stored as the part's Size.
        /// </summary>
        private float CurrentSize => ShapeIsStructure ? structureScale : size;

        protected override void Start()
        {
            // The base class starts first; both event handlers are removed again in OnDestroy.
            base.Start();
            GameEvents.onVesselChange.Add(OnVesselChange);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
            // Anchors a previous scene left behind are cleared before this one makes its own.
            RemoveStaleAnchors();
        }

        private void OnSceneLoadRequested(GameScenes scene)
        {
            // Leaving the scene ends Construction mode and gives the camera back to the active
            // vessel.
            ExitConstructionMode();
            ReleaseCamera(true);
        }

        // Camera anchors that an earlier scene left parented in the world.
        private static void RemoveStaleAnchors()
        {
            // FindObjectsOfTypeAll also finds inactive objects; only anchors that still have a
            // parent are destroyed, and the current anchor is created without one.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go == null || go.name != CameraAnchorName || go.transform.parent == null) continue;
                Debug.Log("[ConstellationColonies] Removing a camera anchor left over from an earlier scene.");
                Destroy(go);
            }
        }

        protected override void OnDestroy()
        {
            // Handlers come off first so no event reaches this object while it tears down; every
            // window's lock is then released.
            GameEvents.onVesselChange.Remove(OnVesselChange);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            CloseCrewWindow();
            if (techWindow) CloseTechWindow();
            CloseActionMenu();
            InputLockManager.RemoveControlLock(ActionLockId);
            ExitConstructionMode();
            // The camera is not handed back here, only the anchor is destroyed.
            ReleaseCamera(false);
            base.OnDestroy();
        }

        private void OnVesselChange(Vessel v)
        {
            // A vessel switch ends Construction mode and drops the anchor without retargeting the
            // camera.
            ExitConstructionMode();
            ReleaseCamera(false);
        }

        protected override void Update()
        {
            base.Update();
            Vessel v = FlightGlobals.ActiveVessel;
            ColonyScenario scenario = ColonyScenario.Instance;
            // The colony is found before anything else, since every later step uses it; no active
            // vessel or no scenario means no colony.
            colony = v != null && scenario != null
                ? scenario.FindColonyNear(v.mainBody, v.latitude, v.longitude, BuildMargin) : null;
            UpdateColonyCamera();
            UpdateCrewWindow();
            UpdateTechWindow();
            // In Construction mode the editor's own panels count as UI for the info hover; outside
            // it only this addon's windows and the bar do.
            UpdateInfoHover(scenario, constructionMode ? MouseOverEditorUI() : MouseOverWindow());
            UpdateActionMenu(scenario);
            UpdateRecycle(scenario);
            // Everything below runs only in Construction mode.
            if (!constructionMode) return;
            // Construction mode cannot outlive the bar or the colony.
            if (!showWindow || colony == null)
            {
                ExitConstructionMode();
                return;
            }
            // The editor lock is put back every frame it is missing, so other code removing it
            // does not free the ship controls.
            if (InputLockManager.GetControlLock(EditorLockId) == ControlTypes.NONE)
                InputLockManager.SetControlLock(ControlTypes.ALL_SHIP_CONTROLS
                    | ControlTypes.MAIN_MENU | ControlTypes.QUICKSAVE
                    | ControlTypes.QUICKLOAD | ControlTypes.MANNED_CAMERA, EditorLockId);
            bool overUI = MouseOverEditorUI();
            UpdateEditorHotkeys(scenario, overUI);
            // Only the current tool runs; Cable and Wire share the link tool, which reads the kind
            // from tool.
            if (tool == Tool.Place) UpdatePlaceTool(v, scenario, overUI);
            else if (tool == Tool.Remove) UpdateRemoveTool(scenario, overUI);
            else UpdateLinkTool(scenario, overUI);
        }

        // Turning and tilting the part in hand, and placing it on a click.
        private void UpdatePlaceTool(Vessel v, ColonyScenario scenario, bool overUI)
        {
            // Nothing to turn or place until a part is in hand.
            if (!dropper.Armed || Shape == null) return;
            bool shift = KeyHeld(KeyCode.LeftShift) || KeyHeld(KeyCode.RightShift);
            // Shift gives 15° steps for the keys, otherwise 90°.
            float step = shift ? 15f : 90f;
            // When attached or on the grid, Q and E step the heading: at 37° with 90° steps, Q
            // gives 0 - 90 = -90, stored as 270, and E gives 90.
            if (GridOn || dropper.Snapped)
            {
                if (KeyDown(KeyCode.Q)) heading = Mathf.Round(heading / step) * step - step;
                if (KeyDown(KeyCode.E)) heading = Mathf.Round(heading / step) * step + step;
            }
            else
            {
                // Otherwise Q and E turn the part smoothly at 90° a second while held.
                if (KeyHeld(KeyCode.Q)) heading -= 90f * Time.deltaTime;
                if (KeyHeld(KeyCode.E)) heading += 90f * Time.deltaTime;
            }
            if (KeyDown(KeyCode.W)) pitch += step;
            if (KeyDown(KeyCode.S)) pitch -= step;
            if (KeyDown(KeyCode.A)) roll += step;
            if (KeyDown(KeyCode.D)) roll -= step;
            // Space sets heading, pitch and roll back to zero.
            if (KeyDown(KeyCode.Space)) heading = pitch = roll = 0f;
            // All three angles are kept in the range 0 to 360.
            heading = Mathf.Repeat(heading, 360f);
            pitch = Mathf.Repeat(pitch, 360f);
            roll = Mathf.Repeat(roll, 360f);

            // The dropper is updated every frame with the part's size, rotation, snap and grid
            // settings, so its target follows the mouse.
            dropper.UpdateTarget(colony, Shape, CurrentSize, heading, pitch, roll, snapToObjects, GridOn, GridSize);
            UpdatePlaceHint(scenario);

            // A right click puts the part back, even over the UI.
            if (Input.GetMouseButtonDown(1))
            {
                DropPart();
                return;
            }
            // Placing is checked in order: a target under the mouse, inside the zone, a landed
            // vessel, then the cost; the first failure sets the status and stops.
            if (!Input.GetMouseButtonDown(0) || overUI) return;
            if (!dropper.HasTarget)
            {
                status = "Point at the ground to place.";
                return;
            }
            if (!dropper.Valid)
            {
                status = "That spot is outside " + colony.Name + "'s building area.";
                return;
            }
            if (!v.LandedOrSplashed)
            {
                status = "Your vessel must be landed to build.";
                return;
            }
            if (ShapeIsStructure)
            {
                // Only structures have a cost; a shortfall message stops the placement.
                string shortfall = ColonyCosts.Shortfall(scenario, colony, ColonyObjectFactory.StructureFor(Shape));
                if (shortfall != null)
                {
                    status = shortfall;
                    return;
                }
            }
            PlaceAtDropper(scenario);
            // Holding Shift keeps the same part in hand after placing; without it the part is put
            // back.
            bool keepPlacing = KeyHeld(KeyCode.LeftShift) || KeyHeld(KeyCode.RightShift);
            if (!keepPlacing) DropPart();
        }

        // Highlights the colony part under the mouse and removes it on a click.
        private void UpdateRemoveTool(ColonyScenario scenario, bool overUI)
        {
            // The ray reaches 5000 m, hits only the colony layer and skips triggers; only parts of
            // the current colony are picked.
            PlacedObjectData hover = null;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            RaycastHit hit;
            if (cam != null && !overUI && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition),
                out hit, 5000f, ColonyPhysics.Layer, QueryTriggerInteraction.Ignore))
            {
                var tag = hit.collider.GetComponent<ColonyObjectTag>();
                if (tag != null && tag.Data != null && tag.Data.ColonyId == colony.Id) hover = tag.Data;
            }
            // Hover is updated before the click check, so the highlight follows the mouse even
            // without a click.
            SetRemoveHover(hover);
            if (hover == null || !Input.GetMouseButtonDown(0)) return;
            // A habitat with crew cannot be removed; they must move out first.
            if (hover.Crew.Count > 0)
            {
                status = "Move the crew out of the " + ColonyCrew.Title(hover)
                    + " first (Colony Crew Transfer on a vessel nearby).";
                return;
            }
            // ColonyEvents can veto the removal; a non-null reason is shown and nothing is
            // removed.
            string why = ColonyEvents.AskRemove(colony, hover);
            if (why != null)
            {
                status = "Can't remove the " + ColonyObjectFactory.DisplayName(hover.Shape) + ": " + why + ".";
                return;
            }
            // The highlight comes off before the part is removed, while its instance is still
            // there.
            SetRemoveHover(null);
            scenario.Remove(hover);
            // The part leaves the undo list so Undo cannot act on a removed part; its economy
            // state is dropped as well.
            undoStack.Remove(hover);
            ColonyEconomy.Forget(hover);
            // Removing refunds half the cost, while Undo refunds all of it.
            string refund = ColonyCosts.Refund(scenario, colony, ColonyObjectFactory.StructureFor(hover.Shape), 0.5);
            status = "Removed " + ColonyObjectFactory.DisplayName(hover.Shape) + " and its cables and wires." + refund;
        }

        private void SetRemoveHover(PlacedObjectData d)
        {
            // Highlights change only when the hovered part changes.
            if (d == removeHover) return;
            if (removeHover != null) ColonyObjectFactory.SetHighlight(removeHover.Instance, false);
            removeHover = d;
            if (d != null) ColonyObjectFactory.SetHighlight(d.Instance, true);
        }

        // The camera looks at the colony while the bar or Construction mode is up.
        private void UpdateColonyCamera()
        {
            // The camera looks at the colony while the bar or Construction mode is up, but is left
            // alone while the map is open, both for aiming and for releasing.
            bool wanted = colony != null && (showWindow || constructionMode) && !MapView.MapIsEnabled;
            if (wanted && cameraColony != colony) AimCameraAt(colony);
            else if (!wanted && cameraColony != null && !MapView.MapIsEnabled) ReleaseCamera(true);
            // The anchor is moved every frame so it stays on the colony's surface point.
            PlaceCameraAnchor();
        }

        private void PlaceCameraAnchor()
        {
            // Nothing to place when no anchor exists or the camera is not aimed at a colony.
            if (cameraAnchor == null || cameraColony == null) return;
            CelestialBody body = FlightGlobals.GetBodyByName(cameraColony.Body);
            if (body == null) return;
            // The anchor sits 2 m above the colony's recorded altitude.
            Vector3d pos = body.GetWorldSurfacePosition(cameraColony.Latitude, cameraColony.Longitude,
                cameraColony.Altitude + 2d);
            Vector3 up = (pos - body.position).normalized;
            // The anchor's up axis points away from the body's centre, matching the local vertical
            // at the colony.
            cameraAnchor.transform.SetPositionAndRotation(pos, Quaternion.FromToRotation(Vector3.up, up));
        }

        private void AimCameraAt(ColonyData c)
        {
            CelestialBody body = FlightGlobals.GetBodyByName(c.Body);
            // Nothing happens if the colony's body cannot be found or there is no flight camera.
            if (body == null || FlightCamera.fetch == null) return;
            // The anchor is created once and reused for later colonies until ReleaseCamera
            // destroys it.
            if (cameraAnchor == null) cameraAnchor = new GameObject(CameraAnchorName);
            cameraColony = c;
            PlaceCameraAnchor();
            FlightCamera.fetch.SetTargetTransform(cameraAnchor.transform);
        }

        private void ReleaseCamera(bool retarget)
        {
            // Retargeting only applies when the camera was on a colony and there is a vessel to go
            // back to.
            if (retarget && cameraColony != null && FlightCamera.fetch != null
                && FlightGlobals.ActiveVessel != null)
            {
                // A failure to retarget is logged as a warning and the anchor is still cleaned up
                // below.
                try
                {
                    FlightCamera.fetch.SetTargetVessel(FlightGlobals.ActiveVessel);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[ConstellationColonies] Couldn't give the camera back to the vessel: " + ex.Message);
                }
            }
            if (cameraAnchor != null)
            {
                // Children are moved to the root with their world positions kept before the anchor
                // is destroyed, so they are not destroyed with it.
                foreach (Transform child in cameraAnchor.transform.Cast<Transform>().ToList())
                    child.SetParent(null, true);
                Destroy(cameraAnchor);
            }
            cameraAnchor = null;
            cameraColony = null;
        }

        private void EnterConstructionMode()
        {
            // Construction mode needs a colony; it aims the camera at it if it is not already.
            if (colony == null) return;
            if (cameraColony != colony) AimCameraAt(colony);
            constructionMode = true;
            if (ColonyScenario.Instance != null) ColonyScenario.Instance.SetZonesVisible(true);
            tool = Tool.Place;
            // The undo list covers only this Construction session.
            undoStack.Clear();
            status = "";
        }

        private void ExitConstructionMode()
        {
            // Every piece of Construction state is reset; the part in hand, the remove highlight
            // and any half-made link are cleared before the lock goes.
            DropPart();
            SetRemoveHover(null);
            CancelLink();
            InputLockManager.RemoveControlLock(EditorLockId);
            constructionMode = false;
            if (ColonyScenario.Instance != null) ColonyScenario.Instance.SetZonesVisible(false);
        }

        // Picks a part up to place; picking the one in hand again puts it back.
        private void PickPart(string shape)
        {
            // Picking a part always switches to the Place tool.
            if (tool != Tool.Place) SwitchTool(Tool.Place);
            // Picking the part already in hand puts it back instead, so a tile works as an on and
            // off toggle.
            if (selectedShape == shape && dropper.Armed)
            {
                DropPart();
                return;
            }
            selectedShape = shape;
            dropper.Arm();
        }

        private void DropPart()
        {
            // Disarming the dropper and clearing the shape together leave nothing in hand.
            dropper.Disarm();
            selectedShape = null;
        }

        private void PlaceAtDropper(ColonyScenario scenario)
        {
            // Position and heading come from the dropper's target, and tilt from the fields; a
            // plate or shape has ModelScale 0 and the chosen colour, a structure its definition's
            // scale and white.
            var placed = new PlacedObjectData
            {
                ColonyId = colony.Id,
                Shape = Shape,
                Body = colony.Body,
                Latitude = dropper.Latitude,
                Longitude = dropper.Longitude,
                Altitude = dropper.Altitude,
                Heading = dropper.Heading,
                Pitch = pitch,
                Roll = roll,
                Size = CurrentSize,
                ModelScale = ShapeIsStructure ? ColonyObjectFactory.StructureFor(Shape).EffectiveScale : 0f,
                Color = ShapeIsStructure ? Color.white : Colors[colorIndex]
            };
            scenario.Add(placed);
            // The scenario creates the instance on Add; no instance means the part could not be
            // built, and nothing is charged.
            if (placed.Instance == null)
            {
                status = "Couldn't place part (see KSP.log).";
                return;
            }
            // Only a successful placement goes on the undo list and the recent parts.
            undoStack.Add(placed);
            RememberRecent(placed.Shape);
            status = "Placed " + ColonyObjectFactory.DisplayName(placed.Shape) + ".";
            StructureDefinition def = ColonyObjectFactory.StructureFor(placed.Shape);
            // Plates and shapes are free, so the status stays at "Placed"; structures are paid for
            // after they exist.
            if (def == null) return;
            ColonyCosts.Pay(scenario, colony, def);
            string cost = ColonyCosts.Summary(def);
            // A structure with no cost reads "Built X."; otherwise the summary of what was paid is
            // added.
            status = "Built " + def.Title + (cost == "nothing" ? "." : " for " + cost + ".");
        }

        // Takes back the last part placed, with a full refund.
        private void Undo()
        {
            ColonyScenario scenario = ColonyScenario.Instance;
            // Undo takes only the newest part placed this session.
            if (scenario == null || undoStack.Count == 0) return;
            PlacedObjectData last = undoStack[undoStack.Count - 1];
            // An occupied habitat cannot be undone until its crew move out.
            if (last.Crew.Count > 0)
            {
                status = "Move the crew out of the " + ColonyCrew.Title(last) + " before undoing it.";
                return;
            }
            // The part's own colony is looked up; if that colony is gone no veto is asked.
            ColonyData owner = scenario.Colonies.FirstOrDefault(c => c.Id == last.ColonyId);
            string why = owner != null ? ColonyEvents.AskRemove(owner, last) : null;
            if (why != null)
            {
                status = "Can't undo the " + ColonyObjectFactory.DisplayName(last.Shape) + ": " + why + ".";
                return;
            }
            // The part leaves the undo list only after the checks pass, so a refused undo can be
            // tried again.
            undoStack.RemoveAt(undoStack.Count - 1);
            if (last == removeHover) SetRemoveHover(null);
            scenario.Remove(last);
            ColonyEconomy.Forget(last);
            // Undo refunds the full cost, a factor of 1 where Remove gives 0.5.
            string refund = ColonyCosts.Refund(scenario, scenario.Colonies.FirstOrDefault(c => c.Id == last.ColonyId),
                ColonyObjectFactory.StructureFor(last.Shape), 1d);
            status = "Undid " + ColonyObjectFactory.DisplayName(last.Shape) + "." + refund;
        }

        protected override void OnGUI()
        {
            // GUI colours are saved first and put back in finally, so an exception while drawing
            // cannot leave them changed for other mods.
            ColonySkin.GuiColors saved = ColonySkin.ResetColors();
            try
            {
                // Styles are made before anything draws, since the bar and panels use them.
                EnsureEditorStyles();
                // Each floating window is kept on screen before it is drawn.
                KeepOnScreen(ref crewRect);
                KeepOnScreen(ref techRect);
                KeepOnScreen(ref actionRect);
                // With no panel or the bar hidden, no named text field is drawn, so text focus is
                // cleared.
                if (openPanel == null || !showWindow || UIHidden) textFocused = false;
                if (showWindow && !UIHidden)
                {
                    GUI.skin = ColonySkin.Skin;
                    DrawColonyBar();
                    // The editor is drawn before the drop panel, so an open panel is drawn on top
                    // of the ribbon and parts panel.
                    if (constructionMode && colony != null) DrawEditor();
                    DrawDropPanel();
                    DrawBarTooltip();
                }
                if (!UIHidden && infoHover != null && !Dragging)
                {
                    GUI.skin = ColonySkin.Skin;
                    DrawInfoPanel();
                }
                // The skin is set again before each window, in case the previous drawing changed
                // it.
                GUI.skin = ColonySkin.Skin;
                DrawCrewWindow();
                GUI.skin = ColonySkin.Skin;
                DrawTechWindow();
                GUI.skin = ColonySkin.Skin;
                DrawActionMenu();
            }
            finally
            {
                ColonySkin.Restore(saved);
            }
        }

        protected override void DrawContents()
        {
            // Contents of the base class's own window: founding without a colony, the colony's
            // sections with one.
            Vessel v = FlightGlobals.ActiveVessel;
            ColonyScenario scenario = ColonyScenario.Instance;
            if (v == null || scenario == null)
            {
                GUILayout.Label("No active vessel.");
                return;
            }
            if (colony == null)
            {
                confirmAbandon = false;
                DrawFoundSection(v, scenario);
            }
            else DrawColonySection(v, scenario);
            if (!string.IsNullOrEmpty(status)) GUILayout.Label(status);
            AddonDisplay.Draw();
        }

        // Name the new colony and size its building area around the vessel.
        private void DrawFoundSection(Vessel v, ColonyScenario scenario)
        {
            CelestialBody body = v.mainBody;
            GUILayout.Label("You're not at a colony.", HeadingStyle);
            // A new name is suggested only when the body changes, so typing is not overwritten;
            // with two colonies already on the Mun, the suggestion is "Mun Colony 3".
            if (lastSuggestedFor != body.bodyName)
            {
                int number = scenario.Colonies.Count(c => c.Body == body.bodyName) + 1;
                colonyName = body.bodyName + " Colony " + number;
                lastSuggestedFor = body.bodyName;
            }
            GUILayout.Label("Colony name");
            // The name field is named so textFocused can tell when it has focus.
            GUI.SetNextControlName(TextControlName);
            colonyName = GUILayout.TextField(colonyName, 40);
            GUILayout.Label("Building area radius: " + zoneRadius.ToString("F0") + " m");
            // The slider is rounded to 10 m: 137 gives 140.
            zoneRadius = Mathf.Round(GUILayout.HorizontalSlider(zoneRadius, 50f, 500f) / 10f) * 10f;
            string why;
            bool canFound = ColonyRules.CanFound(v, scenario, zoneRadius, out why);
            GUILayout.Space(6f);
            // The button needs ColonyRules to allow founding here and a name that is not blank.
            GUI.enabled = canFound && colonyName.Trim().Length > 0;
            if (GUILayout.Button("Found colony here")) FoundColony(v, scenario);
            GUI.enabled = true;
            // When founding is not allowed, the reason replaces the note about the zone.
            if (!canFound)
            {
                GUILayout.Label(why, WarningStyle);
                return;
            }
            GUILayout.Label("The zone is centred on your vessel. Parts can only be built inside it.");
        }

        private void FoundColony(Vessel v, ColonyScenario scenario)
        {
            CelestialBody body = v.mainBody;
            var founded = new ColonyData
            {
                Name = colonyName.Trim(),
                Body = body.bodyName,
                Latitude = v.latitude,
                Longitude = v.longitude,
                Altitude = body.TerrainAltitude(v.latitude, v.longitude, false),
                Radius = zoneRadius,
                FoundedUT = Planetarium.GetUniversalTime()
            };
            // Its last update starts at its founding time.
            founded.LastUpdateUT = founded.FoundedUT;
            founded.Resources.InitialiseForNewColony();
            scenario.FoundColony(founded);
            string anchorNote;
            // ColonyAnchors.Ensure is called for the new colony; its note is not shown.
            ColonyAnchors.Ensure(founded, out anchorNote);
            // Clearing the remembered body makes the next suggestion count this colony.
            lastSuggestedFor = "";
            status = "Founded " + founded.Name + ".";
            ScreenMessages.PostScreenMessage("Colony founded: " + founded.Name, 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        // The colony in the classic window: collapsible sections in one scroll view.
        private void DrawColonySection(Vessel v, ColonyScenario scenario)
        {
            DrawNameRow();
            if (ColonyCheats.InfiniteResources)
                GUILayout.Label("Infinite resources (cheat)", WarningStyle);
            GUILayout.Label("Building area " + colony.Radius.ToString("F0") + " m radius, "
                + scenario.CountObjects(colony) + " parts");
            if (ColonyAnchors.IsAnchor(v))
                GUILayout.Label("Managing from the colony flag. Use the Tracking Station or [ ] to switch vessels.");
            if (GUILayout.Button("Enter Construction mode", GUILayout.Height(34f)))
                EnterConstructionMode();
            if (!v.LandedOrSplashed) GUILayout.Label("Land to build.", WarningStyle);
            DrawAttention(scenario);

            colonyScroll = GUILayout.BeginScrollView(colonyScroll, GUILayout.MinHeight(60f),
                GUILayout.MaxHeight(Mathf.Max(240f, Screen.height * 0.6f)));
            if (Section("resources", "Resources (all buildings)"))
                ResourceDisplay.DrawBars(colony.Resources, Width - 46f, ColonyEconomy.RatesFor(colony));
            if (Section("structures", "Structures"))
            {
                DrawStructureList(scenario);
                GUILayout.Label("Each building keeps its own resources. Buildings snapped together"
                    + " share everything; connect others, and landed vessels, with cables (goods)"
                    + " and wires (power) in Construction mode. Hover over a building to see what"
                    + " it holds.");
            }
            if (Section("crew", "Crew")) DrawCrew(scenario);
            if (Section("tech", "Tech tree")) DrawTechSection();
            if (Section("vessels", "Vessels"))
            {
                DrawVesselLinks(scenario);
                DrawRecycle(scenario);
            }
            DrawPluginSections();
            if (Section("manage", "Manage colony")) DrawAbandon(scenario);
            GUILayout.EndScrollView();
        }

        // A heading that opens and closes the section under it, remembered per key.
        private bool Section(string key, string title)
        {
            // Sections start open, and each heading's state is saved under "section." plus its
            // key.
            bool open = ColonySettings.GetBool("section." + key, true);
            GUILayout.Space(4f);
            if (GUILayout.Button((open ? "▼  " : "►  ") + title, HeadingStyle))
            {
                open = !open;
                ColonySettings.SetBool("section." + key, open);
            }
            return open;
        }

        // The colony's name, and renaming it (the colony flag follows).
        private void DrawNameRow()
        {
            // The row shows the name with a Rename button, or a text field with OK and Cancel
            // while renaming.
            GUILayout.BeginHorizontal();
            if (!renaming)
            {
                GUILayout.Label(colony.Name, HeadingStyle);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Rename", GUILayout.Width(70f)))
                {
                    renaming = true;
                    renameText = colony.Name;
                }
            }
            else
            {
                GUI.SetNextControlName(TextControlName);
                renameText = GUILayout.TextField(renameText, 40);
                // OK does nothing while the text is blank.
                if (GUILayout.Button("OK", GUILayout.Width(40f)) && renameText.Trim().Length > 0)
                {
                    string oldName = colony.Name;
                    colony.Name = renameText.Trim();
                    Vessel flag = ColonyAnchors.FindVessel(colony);
                    // The flag vessel and its saved form are renamed only if their names still
                    // match the old colony name, so a flag named differently keeps its name.
                    if (flag != null && flag.vesselName == oldName) flag.vesselName = colony.Name;
                    ProtoVessel proto = ColonyAnchors.FindProto(colony);
                    if (proto != null && proto.vesselName == oldName) proto.vesselName = colony.Name;
                    status = "Renamed " + oldName + " to " + colony.Name + ".";
                    renaming = false;
                }
                if (GUILayout.Button("Cancel", GUILayout.Width(60f))) renaming = false;
            }
            GUILayout.EndHorizontal();
        }

        // One line listing the buildings that aren't running fully, grouped.
        private void DrawAttention(ColonyScenario scenario)
        {
            // Buildings that are fully running or whose note is Storage, Empty, Night or Starting
            // are not listed.
            var notes = new List<string>();
            foreach (PlacedObjectData o in scenario.ObjectsIn(colony))
            {
                StructureState s = ColonyEconomy.StateOf(o);
                if (s == null || s.Efficiency >= 0.999 || s.Note == "Storage" || s.Note == "Empty"
                    || s.Note == "Night" || s.Note == "Starting") continue;
                notes.Add(ColonyObjectFactory.DisplayName(o.Shape) + ": " + s.Note);
            }
            if (notes.Count == 0) return;
            // Identical entries are merged with a count, three alike giving "X (x3)"; at most four
            // groups are shown, then "; and more".
            var grouped = notes.GroupBy(p => p)
                .Select(g => g.Count() > 1 ? g.Key + " (x" + g.Count() + ")" : g.Key).ToList();
            GUILayout.Label("Needs attention: " + string.Join("; ", grouped.Take(4).ToArray())
                + (grouped.Count > 4 ? "; and more" : ""), WarningStyle);
        }

        // The colony's buildings by type, troubled ones first, each with the
        // state of its worst member.
        private void DrawStructureList(ColonyScenario scenario)
        {
            // Only structures are listed, grouped by shape; groups holding any building in trouble
            // come first, then groups in name order.
            var groups = scenario.ObjectsIn(colony)
                .Where(o => ColonyObjectFactory.IsStructure(o.Shape))
                .GroupBy(o => o.Shape)
                .OrderBy(g => g.Any(o =>
                {
                    StructureState s = ColonyEconomy.StateOf(o);
                    return s != null && s.Efficiency < 0.999 && s.Note != "Storage"
                        && s.Note != "Empty" && s.Note != "Night";
                }) ? 0 : 1)
                .ThenBy(g => ColonyObjectFactory.DisplayName(g.Key))
                .ToList();
            if (groups.Count == 0)
            {
                GUILayout.Label("None yet. Build drills, greenhouses, solar arrays and more in Construction mode.");
                return;
            }
            foreach (var group in groups)
            {
                // A group shows the state of its least efficient building.
                StructureState worst = null;
                foreach (PlacedObjectData o in group)
                {
                    StructureState s = ColonyEconomy.StateOf(o);
                    if (s != null && (worst == null || s.Efficiency < worst.Efficiency)) worst = s;
                }
                int count = group.Count();
                string name = ColonyObjectFactory.DisplayName(group.Key) + (count > 1 ? " x" + count : "");
                // A group with no state yet reads Starting and is not shown as a warning.
                string note = worst != null ? worst.Note : "Starting";
                bool fine = worst == null || worst.Efficiency >= 0.999 || note == "Storage";
                GUILayout.BeginHorizontal();
                GUILayout.Label(name);
                GUILayout.FlexibleSpace();
                GUILayout.Label(note, fine ? GUI.skin.label : WarningStyle);
                GUILayout.EndHorizontal();
            }
        }

        // Abandoning asks first, and isn't offered from the flag or with crew aboard.
        private void DrawAbandon(ColonyScenario scenario)
        {
            // Abandoning is refused from the flag vessel, since the flag itself is removed.
            if (ColonyAnchors.IsAnchor(FlightGlobals.ActiveVessel))
            {
                GUILayout.Label("To abandon this colony, switch to another vessel first.", WarningStyle);
                return;
            }
            // Abandoning is refused while any kerbal lives in the colony.
            if (ColonyCrew.CountIn(scenario, colony) > 0)
            {
                GUILayout.Label("Kerbals live here. Move them out before abandoning the colony.", WarningStyle);
                return;
            }
            if (!confirmAbandon)
            {
                if (GUILayout.Button("Abandon colony...")) confirmAbandon = true;
                return;
            }
            GUILayout.Label("Abandon " + colony.Name + " and remove all " + scenario.CountObjects(colony)
                + " parts?", WarningStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Yes, abandon"))
            {
                // Construction mode ends first; then the flag and the colony are removed and the
                // menu forgets the colony.
                ExitConstructionMode();
                status = "Abandoned " + colony.Name + ".";
                ColonyAnchors.Remove(colony);
                scenario.Abandon(colony);
                colony = null;
                confirmAbandon = false;
            }
            if (GUILayout.Button("Cancel")) confirmAbandon = false;
            GUILayout.EndHorizontal();
        }

        // --- Construction mode: parts on the ground and cables and wires between them

        // The parts the panel offers: the plates and basic shapes, then every
        // registered structure under its pack and category.
        private static List<PartCategory> Catalog
        {
            // Built once and shared by every instance; it is not rebuilt if the registry changes
            // afterwards.
            get
            {
                if (catalog != null) return catalog;
                // The built-in categories come first and keep the default pack.
                catalog = new List<PartCategory>
                {
                    new PartCategory
                    {
                        Name = "Foundations",
                        Shapes = new List<string> { "Baseplate", "Long plate" }
                    },
                    new PartCategory
                    {
                        Name = "Shapes",
                        Shapes = new List<string> { "Cube", "Cylinder", "Sphere", "Capsule" }
                    },
                };
                // Each registered structure joins the category matching its pack and category
                // name, and new categories are added in the order they first appear.
                foreach (StructureDefinition def in StructureRegistry.All)
                {
                    PartCategory cat = catalog.FirstOrDefault(c => c.Pack == def.Pack && c.Name == def.Category);
                    if (cat == null)
                    {
                        cat = new PartCategory { Pack = def.Pack, Name = def.Category, Shapes = new List<string>() };
                        catalog.Add(cat);
                    }
                    cat.Shapes.Add(ColonyObjectFactory.StructureShape(def));
                }
                return catalog;
            }
        }

        // Packs of parts: the built-in one, then any that other plugins added.
        private static List<string> Packs =>
            Catalog.Select(c => c.Pack).Distinct().ToList();

        // The categories of the pack picked above them.
        private List<PartCategory> CurrentCategories()
        {
            // Packs keep the order of first appearance, so the built-in pack comes first.
            var packs = Packs;
            if (packIndex >= packs.Count) packIndex = 0;
            string pack = packs.Count > 0 ? packs[packIndex] : "Core";
            var cats = Catalog.Where(c => c.Pack == pack).ToList();
            // Both indexes are pulled back to 0 when out of range, so the caller can index cats
            // safely whenever it is not empty.
            if (categoryIndex >= cats.Count) categoryIndex = 0;
            return cats;
        }

        // True if the mouse is over the toolbar, the side strip or the open button,
        // so the world under the cursor shouldn't be told to pan or zoom.
        private bool MouseOverEditorUI()
        {
            // The y axis is flipped, and a crew drag in progress counts as over the UI.
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return MouseOverBar(m) || topBarRect.Contains(m) || partsRect.Contains(m)
                || (crewWindow && crewRect.Contains(m)) || (techWindow && techRect.Contains(m))
                || (ActionMenuOpen && actionRect.Contains(m))
                || Dragging;
        }

        private void EnsureEditorStyles()
        {
            // Built once, then again only when the skin's generation changes; OnGUI calls this
            // every frame, before anything is drawn.
            if (tileLabelStyle != null && editorStyleGeneration == ColonySkin.Generation) return;
            editorStyleGeneration = ColonySkin.Generation;
            tileLabelStyle = new GUIStyle(ColonySkin.Skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 11, wordWrap = true };
            smallStyle = new GUIStyle(ColonySkin.Skin.label) { fontSize = 11, wordWrap = true };
            titleStyle = new GUIStyle(ColonySkin.Skin.label) { fontStyle = FontStyle.Bold, fontSize = 14 };
            titleStyle.normal.textColor = ColonySkin.Text;
            exitStyle = new GUIStyle(ColonySkin.Skin.button) { fontStyle = FontStyle.Bold };
            exitStyle.normal.textColor = ColonySkin.Warning;
        }

        // Both bars and the side panel of parts.
        private void DrawEditor()
        {
            // The editor is only drawn for a colony; OnGUI checks the same.
            if (colony == null) return;
            EnsureEditorStyles();
            // A click outside the panels takes focus away from the search box.
            if (Event.current.type == EventType.MouseDown
                && !partsRect.Contains(Event.current.mousePosition)
                && !topBarRect.Contains(Event.current.mousePosition)
                && !MouseOverBar(Event.current.mousePosition))
            {
                // Clearing keyboardControl takes focus from any text field, and searchFocused is
                // cleared at once so the keys work again.
                GUIUtility.keyboardControl = 0;
                searchFocused = false;
            }

            // The ribbon sits under the colony bar, at least as wide as the tech tree;
            // the parts panel runs down the left edge below it.
            float barWidth = Mathf.Max(Mathf.Min(TechWindowWidth, Screen.width - 8f),
                colonyBarRect.width);
            // The ribbon is kept on screen; with a 1000 px bar at x 460 on a 1920 px screen, the
            // ribbon is 1000 px wide and starts at 460.
            float barLeft = Mathf.Clamp(colonyBarRect.x, 0f, Mathf.Max(0f, Screen.width - barWidth));
            topBarRect = new Rect(barLeft, UnderBar, barWidth, BarHeight);
            // The parts panel takes a fixed width and the full height below the ribbon.
            partsRect = new Rect(0, topBarRect.yMax, PanelWidth, Screen.height - topBarRect.yMax);
            DrawTopBar();
            DrawPartsPanel();
            DrawPlaceHint();

            // Tooltips for the ribbon and the parts panel are drawn here, after both, so they sit
            // on top.
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                Vector2 m = Event.current.mousePosition;
                GUIContent c = new GUIContent(GUI.tooltip);
                float h = GUI.skin.box.CalcHeight(c, 240f) + 6f;
                Rect r = new Rect(m.x + 16f, m.y + 8f, 240f, h);
                GUI.Box(r, c);
            }
        }

        // Place, Remove, Cable, Wire, Undo, Grid, Snap and Exit: always there.
        private void DrawTopBar()
        {
            // The ribbon shows the colony name and part count, then the tools, Undo, Grid, Snap
            // and Exit.
            ColonyScenario scenario = ColonyScenario.Instance;
            GUI.Box(topBarRect, GUIContent.none);
            GUILayout.BeginArea(new Rect(topBarRect.x + 8f, topBarRect.y + 6f,
                topBarRect.width - 16f, topBarRect.height - 12f));
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(170f));
            GUILayout.Label(colony.Name, titleStyle);
            GUILayout.Label((scenario != null ? scenario.CountObjects(colony) : 0)
                + " parts, " + colony.Radius.ToString("F0") + " m zone", smallStyle);
            GUILayout.EndVertical();
            GUILayout.Space(8f);

            // A toggle that is already on returns true every frame, so SwitchTool's early return
            // is what keeps the current tool from being reset.
            if (GUILayout.Toggle(tool == Tool.Place, "Place", ColonySkin.Skin.button,
                GUILayout.Width(TileSize), GUILayout.Height(40f)))
                SwitchTool(Tool.Place);
            if (GUILayout.Toggle(tool == Tool.Remove, "Remove", ColonySkin.Skin.button,
                GUILayout.Width(TileSize), GUILayout.Height(40f)))
                SwitchTool(Tool.Remove);
            if (GUILayout.Toggle(tool == Tool.Cable,
                new GUIContent("Cable", "Cables move ore, water, food, oxygen and fuel between buildings"),
                ColonySkin.Skin.button, GUILayout.Width(58f), GUILayout.Height(40f)))
                SwitchTool(Tool.Cable);
            if (GUILayout.Toggle(tool == Tool.Wire,
                new GUIContent("Wire", "Wires carry electricity between buildings"),
                ColonySkin.Skin.button, GUILayout.Width(58f), GUILayout.Height(40f)))
                SwitchTool(Tool.Wire);
            // Undo is greyed out when nothing was placed this session.
            GUI.enabled = undoStack.Count > 0;
            if (GUILayout.Button("Undo", GUILayout.Width(60f), GUILayout.Height(40f)))
                Undo();
            GUI.enabled = true;
            GUILayout.Space(8f);
            string gridLabel = GridOn ? "Grid\n" + GridSizes[gridIndex].ToString("0.#") + " m" : "Grid\nOff";
            // Each click steps the grid: off, 1, 2, 4, 5, 10 m, then off again.
            if (GUILayout.Button(gridLabel, GUILayout.Width(64f), GUILayout.Height(40f)))
                gridIndex = (gridIndex + 1 >= GridSizes.Length) ? -1 : gridIndex + 1;
            snapToObjects = GUILayout.Toggle(snapToObjects, snapToObjects ? "Snap\nOn" : "Snap\nOff",
                ColonySkin.Skin.button, GUILayout.Width(64f), GUILayout.Height(40f));
            GUILayout.FlexibleSpace();

            if (GUILayout.Button("Exit", exitStyle, GUILayout.Width(70f), GUILayout.Height(40f)))
                ExitConstructionMode();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // One ribbon button, turning an editing tool on; the part panel and the
        // cable and wire tools are different modes, so one switches to the other.
        private void SwitchTool(Tool t)
        {
            // Switching drops the part in hand, clears the remove highlight and cancels a
            // half-made link.
            if (t == tool) return;
            DropPart();
            SetRemoveHover(null);
            CancelLink();
            tool = t;
        }

        // The pack buttons along the top, the pack's categories down the left, and
        // beside them the search box, recent parts, tiles, settings and help.
        private void DrawPartsPanel()
        {
            // Pack buttons along the top, then category tabs beside the search box, tiles,
            // settings and help.
            GUI.Box(partsRect, GUIContent.none);
            GUILayout.BeginArea(new Rect(partsRect.x + 6f, partsRect.y + 6f,
                partsRect.width - 12f, partsRect.height - 12f));

            var packs = Packs;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < packs.Count; i++)
            {
                // Choosing another pack goes back to its first category.
                if (GUILayout.Toggle(packIndex == i, packs[i], ColonySkin.Skin.button,
                    GUILayout.Height(26f)) && packIndex != i)
                {
                    packIndex = i;
                    categoryIndex = 0;
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            var cats = CurrentCategories();
            GUILayout.BeginVertical(GUILayout.Width(TabWidth));
            for (int i = 0; i < cats.Count; i++)
            {
                // Each tab's icon is its first shape's icon, or the cube's when the category is
                // empty.
                string sample = (cats[i].Shapes.Count > 0) ? cats[i].Shapes[0] : "Cube";
                GUIContent c = new GUIContent(ColonyIcons.ForShape(sample), cats[i].Name);
                if (GUILayout.Toggle(categoryIndex == i, c, ColonySkin.Skin.button,
                    GUILayout.Width(64f), GUILayout.Height(64f)))
                    categoryIndex = i;
            }
            GUILayout.EndVertical();
            GUILayout.BeginVertical();
            DrawSearchAndRecent();
            // While searching the heading reads "Search results" instead of the category name.
            GUILayout.Label(partSearch.Trim().Length > 0 ? "Search results"
                : (cats.Count > 0 ? cats[categoryIndex].Name : ""), titleStyle);
            DrawPartTiles();
            GUILayout.Space(8f);
            DrawPartSettings();
            GUILayout.FlexibleSpace();
            DrawHelp();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // Hover tooltip for a part: name, size and what it makes or uses.
        private string TooltipFor(string shape)
        {
            // Extents use the structure scale for structures and the size slider for others,
            // matching how the part would be placed.
            StructureDefinition def = ColonyObjectFactory.StructureFor(shape);
            float extentSize = def != null ? structureScale : size;
            Vector3 box = ColonyObjectFactory.Extents(shape, extentSize);
            string tip = ColonyObjectFactory.DisplayName(shape) + "\n"
                + box.x.ToString("0.#") + " x " + box.z.ToString("0.#") + " m, "
                + box.y.ToString("0.##") + " m tall";
            if (def != null)
            {
                string flows = def.FlowSummary();
                if (flows.Length > 0) tip += "\n" + flows;
                // A structure whose stock part is missing says so in its tooltip.
                if (!def.PartAvailable) tip += "\nStock part '" + def.Part + "' not found";
            }
            return tip;
        }

        // Three tiles to a row: an icon you can read at a glance, and the name
        // underneath so nobody has to hover the tile to find out what a part is.
        private void DrawPartTiles()
        {
            List<string> shapes;
            // A search replaces the category's tiles with every matching part.
            if (partSearch.Trim().Length > 0)
            {
                shapes = SearchResults();
                if (shapes.Count == 0) { GUILayout.Label("No parts match.", smallStyle); return; }
            }
            else
            {
                var cats = CurrentCategories();
                if (cats.Count == 0) return;
                shapes = cats[categoryIndex].Shapes;
            }
            const int perRow = 3;
            partsScroll = GUILayout.BeginScrollView(partsScroll,
                GUILayout.Height(Mathf.Min(300f, 104f * Mathf.Ceil(shapes.Count / (float)perRow) + 10f)));
            for (int row = 0; row * perRow < shapes.Count; row++)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < perRow && row * perRow + col < shapes.Count; col++)
                {
                    string shape = shapes[row * perRow + col];
                    bool isStructure = ColonyObjectFactory.IsStructure(shape);
                    string tip = TooltipFor(shape);

                    GUILayout.BeginVertical(GUILayout.Width(66f));
                    bool active = tool == Tool.Place && selectedShape == shape && dropper.Armed;
                    Color before = GUI.color;
                    // Plates and shapes are tinted toward the chosen colour, 30% of the way to
                    // white; a structure the colony cannot afford is tinted red.
                    if (!isStructure) GUI.color = Color.Lerp(Colors[colorIndex], Color.white, 0.3f);
                    else if (ColonyCosts.Shortfall(ColonyScenario.Instance, colony,
                        ColonyObjectFactory.StructureFor(shape)) != null)
                        GUI.color = new Color(1f, 0.55f, 0.5f);
                    bool clicked = GUILayout.Toggle(active,
                        new GUIContent(ColonyIcons.ForShape(shape), tip), ColonySkin.Skin.button,
                        GUILayout.Width(TileSize), GUILayout.Height(TileSize));
                    GUI.color = before;
                    // The toggle differs from its state only on a click, which picks the part or
                    // puts it back.
                    if (clicked != active) PickPart(shape);
                    GUILayout.Label(ColonyObjectFactory.DisplayName(shape), tileLabelStyle, GUILayout.Width(TileSize));
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }

        private void DrawPartSettings()
        {
            // Structures are fixed-size settlement pieces: scale and heading only.
            StructureDefinition structure = ColonyObjectFactory.StructureFor(Shape);
            // The structure's title, description, flows and any shortfall come first, then its
            // scale, heading and tilt.
            if (structure != null)
            {
                GUILayout.Label(structure.Title, titleStyle);
                if (structure.Description.Length > 0)
                    GUILayout.Label(structure.Description, smallStyle);
                string flow = structure.FlowSummary();
                if (flow.Length > 0) GUILayout.Label(flow, smallStyle);
                string shortfall = ColonyCosts.Shortfall(ColonyScenario.Instance, colony, structure);
                if (shortfall != null)
                {
                    Color before = GUI.color;
                    GUI.color = new Color(1f, 0.45f, 0.4f);
                    GUILayout.Label(shortfall, smallStyle);
                    GUI.color = before;
                }
                GUILayout.Label("Scale: " + structureScale.ToString("0.0") + "x (looks only)", smallStyle);
                // Scale is rounded to tenths, so a slider value of 1.26 becomes 1.3.
                structureScale = Mathf.Round(GUILayout.HorizontalSlider(structureScale, 0.5f, 2f) * 10f) / 10f;
                GUILayout.Label("Heading: " + heading.ToString("F0") + "°" + (GridOn ? " (90° steps)" : ""), smallStyle);
                // The heading slider runs to 359 and sets the same heading the Q and E keys
                // change.
                heading = GUILayout.HorizontalSlider(heading, 0f, 359f);
                DrawTilt();
                return;
            }

            GUILayout.Label("Colour", smallStyle);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Colors.Length; i++)
            {
                Rect r = GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f), GUILayout.Height(28f));
                // Each swatch is a button with its colour name as tooltip; the chosen one gets a
                // gold border under the colour.
                if (GUI.Button(r, new GUIContent("", ColorNames[i]))) colorIndex = i;
                if (i == colorIndex)
                {
                    GUI.color = new Color(1f, 0.85f, 0.2f);
                    GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), Texture2D.whiteTexture);
                }
                GUI.color = Colors[i];
                GUI.DrawTexture(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            GUILayout.EndHorizontal();

            // The label reads Width for plates and Size for everything else.
            bool plate = Shape != null && ColonyObjectFactory.IsPlate(Shape);
            GUILayout.Label((plate ? "Width: " : "Size: ") + size.ToString("0.#") + " m", smallStyle);
            size = GUILayout.HorizontalSlider(size, 0.5f, 50f);
            // With a 4 m grid a size of 9.3 becomes 8 and never less than 4; with the grid off it
            // is rounded to half metres, 9.3 becoming 9.5.
            if (GridOn) size = Mathf.Max(GridSize, Mathf.Round(size / GridSize) * GridSize);
            else size = Mathf.Round(size * 2f) / 2f;
            GUILayout.Label("Heading: " + heading.ToString("F0") + "°" + (GridOn ? " (90° steps)" : ""), smallStyle);
            heading = GUILayout.HorizontalSlider(heading, 0f, 359f);
            DrawTilt();
        }

        // The tilt of the next part, with a button that resets it and the heading.
        private void DrawTilt()
        {
            // Reset clears heading, pitch and roll, like the Space key.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Tilt: pitch " + pitch.ToString("F0") + "°, roll " + roll.ToString("F0") + "°", smallStyle);
            if (GUILayout.Button("Reset", GUILayout.Width(56f)))
            {
                heading = pitch = roll = 0f;
            }
            GUILayout.EndHorizontal();
        }

        // What the tool in hand is doing and which keys it takes.
        private void DrawHelp()
        {
            // The help text depends on the tool, and for Place on whether a part is in hand.
            string text;
            if (tool == Tool.Remove)
            {
                text = "Click a part to remove it (with its cables and wires).";
            }
            else if (tool == Tool.Cable || tool == Tool.Wire)
            {
                text = "Click a building, then another, to connect them with a " + ColonyLink.KindName(ToolLinkKind)
                    + " (up to " + ColonyLink.MaxLength.ToString("0") + " m).\n"
                    + "Click a linked pair again to remove it.\n"
                    + "Shift + click: keep going from the last building\n"
                    + "Right-click: cancel\n\n"
                    + (tool == Tool.Cable
                        ? "Cables carry ore, water, food, oxygen and fuel."
                        : "Wires carry electricity.") + " Linked buildings share what they hold.\n"
                    + "Buildings attached through snap points (or the same plates) already share everything.";
            }
            else if (!dropper.Armed)
            {
                text = "Pick a part to start placing, search for one, or press R for the last one."
                    + " Middle-click a placed part to copy it. Ctrl + Z: undo.";
            }
            else
            {
                text = "Click: place\n"
                    + "Shift + click: keep placing\n"
                    + "R: pick the last part again\n"
                    + "Middle-click a placed part: copy its settings\n"
                    + "Ctrl + Z: undo\n"
                    + "Q / E: turn (90° steps when attached and on the grid)\n"
                    + "W / S, A / D: tilt\n"
                    + "Shift + Q/E/W/S/A/D: 15° steps\n"
                    + "Space: reset rotation\n"
                    + "Right-click: put the part back\n"
                    + "Green dots: free attach nodes. Move near one to attach node to node.\n"
                    + "Alt: don't surface attach";
            }
            // The snap note, the cheat note, the status and a warning when the vessel is not
            // landed follow the help text.
            GUILayout.Label(text, smallStyle);
            if (tool == Tool.Place && dropper.Armed && !string.IsNullOrEmpty(dropper.SnapNote))
                GUILayout.Label(dropper.SnapNote, smallStyle);
            if (ColonyCheats.InfiniteResources)
                GUILayout.Label("Infinite resources (cheat): building is free.", WarningStyle);
            if (!string.IsNullOrEmpty(status)) GUILayout.Label(status, WarningStyle);
            Vessel v = FlightGlobals.ActiveVessel;
            if (v != null && !v.LandedOrSplashed) GUILayout.Label("Your vessel must be landed to build.", WarningStyle);
            // Space at the bottom keeps the last lines clear of the screen edge.
            GUILayout.Space(70f);
        }

        // Keys go to the search box while it's focused.
        private bool KeyHeld(KeyCode k) => !searchFocused && Input.GetKey(k);
        /// <summary>
        /// Like KeyHeld, reports no key press while the search box has focus.
        /// </summary>
        private bool KeyDown(KeyCode k) => !searchFocused && Input.GetKeyDown(k);

        // A part used recently, for picking up again with R.
        private void RememberRecent(string shape)
        {
            // A shape already in the list moves to the front, so it appears once; with six
            // entries, a seventh new one pushes out the oldest.
            recentShapes.Remove(shape);
            recentShapes.Insert(0, shape);
            if (recentShapes.Count > MaxRecent) recentShapes.RemoveAt(recentShapes.Count - 1);
        }

        private void UpdateEditorHotkeys(ColonyScenario scenario, bool overUI)
        {
            // Ctrl + Z undoes and nothing else runs that frame.
            bool ctrl = KeyHeld(KeyCode.LeftControl) || KeyHeld(KeyCode.RightControl);
            if (ctrl && KeyDown(KeyCode.Z))
            {
                Undo();
                return;
            }
            // R picks up the newest recent part, but only when nothing is already in hand.
            if (!ctrl && KeyDown(KeyCode.R) && recentShapes.Count > 0 && !dropper.Armed)
                PickPart(recentShapes[0]);

            // Middle click picks up the settings of the part under the mouse.
            if (!overUI && !searchFocused && Input.GetMouseButtonDown(2)) PickUpSettings(scenario);
        }

        // Turns the part the mouse is over into the current pick: shape, scale,
        // size, colour and rotation copied in one go.
        private void PickUpSettings(ColonyScenario scenario)
        {
            // Only a part of the current colony under the mouse can be copied.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            RaycastHit hit;
            if (cam == null || !Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition),
                out hit, 5000f, ColonyPhysics.Layer, QueryTriggerInteraction.Ignore)) return;
            var tag = hit.collider.GetComponent<ColonyObjectTag>();
            if (tag == null || tag.Data == null || tag.Data.ColonyId != colony.Id) return;
            PlacedObjectData d = tag.Data;

            // Copying switches to Place and puts the copied shape in hand.
            if (tool != Tool.Place) SwitchTool(Tool.Place);
            selectedShape = d.Shape;
            // A structure's Size holds its looks-only scale, since that is what PlaceAtDropper
            // stores as CurrentSize.
            if (ColonyObjectFactory.IsStructure(d.Shape)) structureScale = d.Size;
            else
            {
                size = d.Size;
                // Closest palette colour.
                int best = 0;
                // The palette colour with the smallest squared RGB distance to the part's colour
                // is chosen, so a colour not in the palette still maps to one.
                float bestDist = float.MaxValue;
                for (int i = 0; i < Colors.Length; i++)
                {
                    Color c = Colors[i], m = d.Color;
                    float dist = (c.r - m.r) * (c.r - m.r) + (c.g - m.g) * (c.g - m.g)
                        + (c.b - m.b) * (c.b - m.b);
                    if (dist < bestDist) { bestDist = dist; best = i; }
                }
                colorIndex = best;
            }
            heading = d.Heading;
            pitch = d.Pitch;
            roll = d.Roll;
            // The dropper is armed with the copied settings, ready to place.
            dropper.Arm();
            status = "Picked up " + ColonyObjectFactory.DisplayName(d.Shape) + "'s settings.";
        }

        private void UpdatePlaceHint(ColonyScenario scenario)
        {
            // The hint is cleared each frame, so a stale note never shows.
            placeHint = "";
            placeHintBad = false;
            if (!dropper.HasTarget) return;
            // Outside the zone is the first thing reported; plates and shapes then have no cost to
            // show.
            if (!dropper.Valid)
            {
                placeHint = "Outside " + colony.Name + "'s building area";
                placeHintBad = true;
                return;
            }
            StructureDefinition def = ColonyObjectFactory.StructureFor(Shape);
            if (def == null) return;
            string shortfall = ColonyCosts.Shortfall(scenario, colony, def);
            if (shortfall != null)
            {
                placeHint = shortfall;
                placeHintBad = true;
                // A shortfall also makes the dropper show the spot as invalid, even though it is
                // inside the zone.
                dropper.ShowInvalid();
                return;
            }
            string cost = ColonyCosts.Summary(def);
            // The hint reads Free for a structure costing nothing, or for any structure while the
            // cheat is on.
            placeHint = ColonyCheats.InfiniteResources ? "Free (cheat)"
                : (cost == "nothing" ? "Free" : "Costs " + cost);
        }

        // The cost and shortfall note under the cursor.
        private void DrawPlaceHint()
        {
            // The hint is only drawn while placing, and not while the mouse is over the editor's
            // panels.
            if (tool != Tool.Place || !dropper.Armed || placeHint.Length == 0 || MouseOverEditorUI()) return;
            Vector2 m = Event.current.mousePosition;
            GUIContent c = new GUIContent(placeHint);
            Vector2 textSize = smallStyle.CalcSize(c);
            // The box fits the text, up to 320 px wide, and flips left of the cursor near the
            // right edge.
            float w = Mathf.Min(320f, textSize.x + 16f);
            float h = smallStyle.CalcHeight(c, w - 12f) + 8f;
            Rect r = new Rect(m.x + 22f, m.y + 18f, w, h);
            if (r.xMax > Screen.width) r.x = m.x - w - 10f;
            GUI.Box(r, GUIContent.none);
            GUI.Label(new Rect(r.x + 6f, r.y + 4f, r.width - 12f, r.height - 8f),
                c, placeHintBad ? WarningStyle : smallStyle);
        }

        // Names parts as well as categories: everything once you're typing.
        private void DrawSearchAndRecent()
        {
            // The search box is named so its focus can be checked below.
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(SearchControl);
            partSearch = GUILayout.TextField(partSearch, 30);
            // Clear empties the box; since the text is empty by the time focus is set, both Clear
            // and Find leave the box focused.
            if (GUILayout.Button(partSearch.Length > 0 ? "Clear" : "Find", GUILayout.Width(BarButton)))
            {
                if (partSearch.Length > 0) partSearch = "";
                GUI.FocusControl(partSearch.Length > 0 ? null : SearchControl);
            }
            GUILayout.EndHorizontal();
            // Focus is read on repaint; KeyHeld and KeyDown use it to ignore keys while typing.
            if (Event.current.type == EventType.Repaint)
                searchFocused = GUI.GetNameOfFocusedControl() == SearchControl;
            // Escape while typing clears the search, drops focus and is used up, so it does
            // nothing else.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape
                && searchFocused)
            {
                partSearch = "";
                GUI.FocusControl(null);
                Event.current.Use();
            }

            // Recent parts are hidden while searching or when none have been placed.
            if (recentShapes.Count == 0 || partSearch.Length > 0) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Recent", smallStyle, GUILayout.Width(44f));
            // The list is copied before drawing, and each button picks its part or puts it back.
            foreach (string shape in recentShapes.ToList())
            {
                bool active = tool == Tool.Place && selectedShape == shape && dropper.Armed;
                var content = new GUIContent(ColonyIcons.ForShape(shape),
                    ColonyObjectFactory.DisplayName(shape) + " (R picks the latest)");
                if (GUILayout.Toggle(active, content, ColonySkin.Skin.button, GUILayout.Width(30f),
                    GUILayout.Height(30f)) != active) PickPart(shape);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private List<string> SearchResults()
        {
            // Parts match when the text appears in their display name or their category's name,
            // ignoring case; a shape listed in two categories appears once.
            string needle = partSearch.Trim();
            var matches = new List<string>();
            foreach (var cat in Catalog)
                foreach (string shape in cat.Shapes)
                {
                    string name = ColonyObjectFactory.DisplayName(shape);
                    if ((name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                        || cat.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                        && !matches.Contains(shape)) matches.Add(shape);
                }
            return matches;
        }

        private LinkKind ToolLinkKind => tool == Tool.Wire ? LinkKind.Wire : LinkKind.Cable;

        // The colony structure under the mouse, if any; only the given colony's
        // when one is given.
        private PlacedObjectData StructureUnderMouse(ColonyData onlyIn)
        {
            // Returns only structures, not plates or shapes; a null colony means any colony's
            // structure.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null) return null;
            RaycastHit hit;
            if (!Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition),
                out hit, 5000f, ColonyPhysics.Layer, QueryTriggerInteraction.Ignore)) return null;
            var tag = hit.collider.GetComponent<ColonyObjectTag>();
            if (tag == null || tag.Data == null || !ColonyObjectFactory.IsStructure(tag.Data.Shape))
                return null;
            if (onlyIn != null && tag.Data.ColonyId != onlyIn.Id) return null;
            return tag.Data;
        }

        // Two clicks on two structures of the colony make or remove a cable or a wire
        // between them; a click on a landed vessel in reach connects to that instead,
        // and a click on a linked pair removes the link.
        private void UpdateLinkTool(ColonyScenario scenario, bool overUI)
        {
            // The hovered structure is looked for first; a vessel is only looked for when a link
            // is started and no structure is under the mouse.
            LinkKind kind = ToolLinkKind;
            PlacedObjectData hover = overUI ? null : StructureUnderMouse(colony);
            Vessel hoverVessel = overUI || hover != null || linkStart == null
                ? null : VesselUnderMouse();
            // The start building is never also highlighted as the hover.
            SetLinkHover(hover != linkStart ? hover : null);

            // The line goes out to wherever the click would actually land: the hovered
            // part, the hovered vessel, or otherwise a point where the mouse ray meets
            // the ground.
            CelestialBody body = FlightGlobals.GetBodyByName(colony.Body);
            if (linkStart != null && linkStart.Instance != null && body != null && !overUI)
            {
                Vector3 to;
                bool wouldConnect;
                if (hover != null && hover != linkStart && hover.Instance != null)
                {
                    to = hover.Instance.transform.position;
                    // The preview is drawn as connecting only when the two buildings are within a
                    // link's maximum length.
                    wouldConnect = Vector3.Distance(to, linkStart.Instance.transform.position)
                        <= ColonyLink.MaxLength;
                }
                else if (hoverVessel != null)
                {
                    Part p = ColonyVessels.NearestPart(hoverVessel, linkStart.Instance.transform.position);
                    to = p != null ? p.transform.position : hoverVessel.transform.position;
                    wouldConnect = ColonyVessels.Distance(linkStart, hoverVessel) <= ColonyLink.MaxLength;
                }
                else
                {
                    // Over open ground the line goes to where the ray meets the colony layer, or
                    // back to the start itself if it meets nothing.
                    Camera cam = FlightCamera.fetch.mainCamera;
                    RaycastHit g;
                    to = Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition),
                        out g, 5000f, ColonyPhysics.Layer, QueryTriggerInteraction.Ignore)
                        ? g.point : linkStart.Instance.transform.position;
                    wouldConnect = false;
                }
                linkPreview = LinkVisual.Preview(linkPreview, body, linkStart, to, kind, wouldConnect);
            }
            else if (linkPreview != null)
            {
                Destroy(linkPreview);
                linkPreview = null;
            }

            // A right click cancels the link and stops here.
            if (Input.GetMouseButtonDown(1))
            {
                CancelLink();
                return;
            }
            if (!Input.GetMouseButtonDown(0) || overUI) return;
            string kindName = ColonyLink.KindName(kind);

            // A vessel under the mouse only counts when no structure is; LinkToVessel needs
            // linkStart, which is set whenever hoverVessel is.
            if (hover == null && hoverVessel != null)
            {
                LinkToVessel(scenario, hoverVessel, kind);
                return;
            }
            if (hover == null)
            {
                status = linkStart == null
                    ? "Click a building to start the " + kindName + "."
                    : "Click a building or a landed vessel to connect to.";
                return;
            }
            // With no start, or a start whose instance is gone, the click starts a new link here.
            if (linkStart == null || linkStart.Instance == null)
            {
                StartLink(hover);
                status = "Now click the building or landed vessel to connect "
                    + ColonyObjectFactory.DisplayName(hover.Shape) + " to.";
                return;
            }
            // Clicking the start building again cancels.
            if (hover == linkStart)
            {
                CancelLink();
                return;
            }

            string fromName = ColonyObjectFactory.DisplayName(linkStart.Shape);
            string toName = ColonyObjectFactory.DisplayName(hover.Shape);
            // An existing link of this kind between the two is removed, whatever the distance;
            // otherwise a new one needs them within the maximum length.
            ColonyLink existing = scenario.FindLink(linkStart, hover, kind);
            if (existing != null)
            {
                scenario.RemoveLink(existing);
                status = "Removed the " + kindName + " between " + fromName + " and " + toName + ".";
            }
            else if (Vector3.Distance(linkStart.Instance.transform.position,
                hover.Instance.transform.position) > ColonyLink.MaxLength)
            {
                status = "Too far: a " + kindName + " can be up to "
                    + ColonyLink.MaxLength.ToString("0") + " m long.";
                return;
            }
            else
            {
                scenario.AddLink(colony, linkStart, hover, kind);
                status = "Connected " + fromName + " and " + toName + " with a " + kindName + "."
                    + UselessLinkNote(linkStart, hover, kind);
            }

            // Shift keeps the chain going from the part that was just clicked.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Without Shift the link ends; with Shift the clicked building becomes the next start,
            // even after a removal.
            if (shift) StartLink(hover);
            else CancelLink();
        }

        // The landed vessel under the mouse, if any; never a kerbal on EVA and
        // never the colony flag.
        private Vessel VesselUnderMouse()
        {
            // The mask adds layer 0, Unity's default layer, to the colony layer, so vessel parts
            // can be hit.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null) return null;
            RaycastHit hit;
            if (!Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition),
                out hit, 5000f, ColonyPhysics.Layer | 1, QueryTriggerInteraction.Ignore)) return null;
            Part p = hit.collider.GetComponentInParent<Part>();
            if (p == null || p.vessel == null) return null;
            Vessel v = p.vessel;
            // Kerbals on EVA, the colony flag and vessels that are not landed or splashed are
            // skipped.
            if (v.isEVA || ColonyAnchors.IsAnchor(v) || !v.LandedOrSplashed) return null;
            return v;
        }

        private void LinkToVessel(ColonyScenario scenario, Vessel v, LinkKind kind)
        {
            string kindName = ColonyLink.KindName(kind);
            // A vessel end is looked up the same way as a building, so a second click on the same
            // vessel removes the link.
            var existing = scenario.FindLink(linkStart.Id, ColonyVessels.EndFor(v), kind);
            if (existing != null)
            {
                scenario.RemoveLink(existing);
                status = "Removed the " + kindName + " between "
                    + ColonyObjectFactory.DisplayName(linkStart.Shape) + " and " + v.vesselName + ".";
            }
            else if (ColonyVessels.Distance(linkStart, v) > ColonyLink.MaxLength)
            {
                status = "Too far: a " + kindName + " can be up to "
                    + ColonyLink.MaxLength.ToString("0") + " m long.";
                return;
            }
            else
            {
                // The new link's tanks are checked at once, and the status says whether anything
                // can move along it.
                ColonyLink link = scenario.AddVesselLink(colony, linkStart, v, kind);
                status = "Connected " + ColonyObjectFactory.DisplayName(linkStart.Shape) + " to "
                    + v.vesselName + " with a " + kindName + ". "
                    + (ColonyVessels.Transferable(link, v).Count == 0
                        ? v.vesselName + " has no tanks for anything a " + kindName + " carries."
                        : "It loads the vessel (and unloads ore); change that in the colony window.");
            }
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Shift keeps the same start building for the next vessel or building.
            if (!shift) CancelLink();
        }

        // A cable carries goods, a wire electricity: the link is still made, but a
        // note says when one end has no use for it.
        private static string UselessLinkNote(PlacedObjectData a, PlacedObjectData b, LinkKind kind)
        {
            // Only the first end with no use for the link is named, checked in the order start,
            // then target.
            bool wire = kind == LinkKind.Wire;
            foreach (PlacedObjectData end in new[] { a, b })
            {
                StructureDefinition def = ColonyObjectFactory.StructureFor(end.Shape);
                if (def != null && !def.Handles(wire))
                    return " (" + def.Title + (wire ? " doesn't use electricity"
                        : " has nothing physical to move") + ".)";
            }
            return "";
        }

        private void StartLink(PlacedObjectData o)
        {
            // The old start loses its highlight before the new one gets the start colour.
            if (linkStart != null) ColonyObjectFactory.SetHighlight(linkStart.Instance, false);
            linkStart = o;
            // If the new start was the hover, the hover is cleared so its highlight is not later
            // turned off by SetLinkHover.
            if (o == linkHover) linkHover = null;
            ColonyObjectFactory.SetHighlight(o.Instance, true, LinkStartColor);
        }

        private void CancelLink()
        {
            // Clears the start, the hover and the preview line together.
            if (linkStart != null) ColonyObjectFactory.SetHighlight(linkStart.Instance, false);
            linkStart = null;
            SetLinkHover(null);
            if (linkPreview != null) Destroy(linkPreview);
            linkPreview = null;
        }

        private void SetLinkHover(PlacedObjectData d)
        {
            if (d == linkHover) return;
            // The start's highlight is left alone when the hover moves off it.
            if (linkHover != null && linkHover != linkStart)
                ColonyObjectFactory.SetHighlight(linkHover.Instance, false);
            linkHover = d;
            if (d != null) ColonyObjectFactory.SetHighlight(d.Instance, true, LinkHoverColor);
        }

        // ---- Info panel: who lives here, and what buildings hold --------------

        // The structure under the mouse while not placing a part, on any colony of
        // the body the player is on.
        private void UpdateInfoHover(ColonyScenario scenario, bool overUI)
        {
            // Cleared each frame, and left empty over UI, in the map, or while placing a part.
            infoHover = null;
            if (scenario == null || overUI || MapView.MapIsEnabled) return;
            if (constructionMode && tool == Tool.Place && dropper.Armed) return;
            Vessel v = FlightGlobals.ActiveVessel;
            // Only looked for when some colony is on the current body; the structure may belong to
            // any colony.
            if (v == null || !scenario.Colonies.Any(c => c.Body == v.mainBody.bodyName)) return;
            infoHover = StructureUnderMouse(null);
        }

        // True if the mouse is over one of this mod's own windows or the colony bar.
        private bool MouseOverWindow()
        {
            // Each window counts only while it is open.
            Vector2 m = new Vector2(Input.mousePosition.x,
                Screen.height - Input.mousePosition.y);
            if (crewWindow && crewRect.Contains(m)) return true;
            if (techWindow && techRect.Contains(m)) return true;
            if (ActionMenuOpen && actionRect.Contains(m)) return true;
            return MouseOverBar(m);
        }

        private void DrawInfoPanel()
        {
            PlacedObjectData d = infoHover;
            ColonyScenario scenario = ColonyScenario.Instance;
            if (d == null || scenario == null) return;
            StructureDefinition def = ColonyObjectFactory.StructureFor(d.Shape);

            // These styles are built once and not rebuilt on a skin change.
            if (infoTitleStyle == null)
            {
                infoTitleStyle = new GUIStyle(ColonySkin.Skin.label) { fontStyle = FontStyle.Bold, fontSize = 13 };
                infoTextStyle = new GUIStyle(ColonySkin.Skin.label) { fontSize = 11, wordWrap = true };
            }

            // A resource row is shown for any stock with room or contents.
            int resourceRows = d.Resources.Stocks.Count(kv => kv.Value.Capacity > 0 || kv.Value.Amount > 0);
            int cables = scenario.LinksOf(d).Count(l => l.Kind == LinkKind.Cable);
            int wires = scenario.LinksOf(d).Count(l => l.Kind == LinkKind.Wire);
            int attached = ColonyEconomy.AttachedTo(d);
            StructureState state = ColonyEconomy.StateOf(d);

            int seats = ColonyCrew.CapacityOf(d);
            // Seat rows round up: 12 seats in rows of 10 make 2 rows.
            int rows = seats > 0 ? (seats + SeatsPerRow - 1) / SeatsPerRow : 0;
            List<string> pluginLines = PluginInfoLines(d);
            // The height is estimated before drawing: 3 resource rows and 4 seats holding 2
            // kerbals give 92 + 60 + 24 + 24 + 34 = 234 px.
            float panelHeight = 92f + resourceRows * 20f
                + (seats > 0 ? 24f + rows * 24f + d.Crew.Count * 17f : 0f)
                + pluginLines.Count * 17f;
            Vector2 m = Event.current.mousePosition;
            Rect r = new Rect(m.x + 20f, m.y + 20f, 260f, panelHeight);
            // The panel flips left of the cursor near the right edge and moves up to fit above the
            // bottom edge.
            if (r.xMax > Screen.width) r.x = m.x - 260f - 10f;
            if (r.yMax > Screen.height) r.y = Screen.height - panelHeight - 4f;
            GUI.Box(r, GUIContent.none);
            GUILayout.BeginArea(new Rect(r.x + 8f, r.y + 6f, r.width - 16f, r.height - 10f));
            GUILayout.Label(def != null ? def.Title : ColonyObjectFactory.DisplayName(d.Shape), infoTitleStyle);
            // The second line reads like "Running   -   1 cable, 0 wires", adding attached
            // buildings only when there are some.
            GUILayout.Label((state != null ? state.Note : "Starting") + "   -   "
                + Plural(cables, "cable") + ", " + Plural(wires, "wire")
                + (attached > 0 ? ", attached to " + Plural(attached, "building") : ""), infoTextStyle);
            foreach (string line in pluginLines)
                GUILayout.Label(line, infoTextStyle);
            if (seats > 0) DrawBeds(d, seats);
            GUILayout.Space(2f);
            if (resourceRows == 0)
                GUILayout.Label("Holds nothing.", infoTextStyle);
            else
                ResourceDisplay.DrawBars(d.Resources, 244f);
            GUILayout.EndArea();
        }

        // The beds: every seat, seated or not, with whoever is sleeping in it.
        private void DrawBeds(PlacedObjectData d, int capacity)
        {
            // Seats fill in crew list order, so the first icons are the occupied ones.
            GUILayout.Label("Crew  " + d.Crew.Count + " / " + capacity, infoTextStyle);
            Color before = GUI.color;
            const int perRow = SeatsPerRow;
            for (int row = 0; row * perRow < capacity; row++)
            {
                GUILayout.BeginHorizontal();
                for (int s = row * perRow; s < capacity && s < (row + 1) * perRow; s++)
                {
                    Rect c = GUILayoutUtility.GetRect(20f, 20f, GUILayout.Width(20f), GUILayout.Height(20f));
                    bool seated = s < d.Crew.Count;
                    GUI.color = seated ? new Color(0.55f, 0.95f, 0.6f, 1f)
                        : new Color(1, 1, 1, 0.6f);
                    GUI.DrawTexture(c, ColonyIcons.Seat(seated));
                }
                // The colour is put back after each row and again after the loop.
                GUI.color = before;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUI.color = before;
            // Each kerbal's name, with trait and level when ColonyCrew gives any.
            foreach (string name in d.Crew)
            {
                string traitAndLevel = ColonyCrew.TraitAndLevel(name);
                GUILayout.Label(name + (traitAndLevel.Length > 0 ? "  -  " + traitAndLevel : ""), infoTextStyle);
            }
        }

        /// <summary>
        /// Adds an s except for exactly one: 1 cable, 0 cables, 2 wires.
        /// </summary>
        private static string Plural(int n, string word) =>
            n + " " + word + (n == 1 ? "" : "s");

        private bool ActionMenuOpen => actionTarget != null;

        // Draw one of ours inside a window callback, and if it throws, say so in
        // that window instead of letting GUILayout report the window as messed up.
        private void Guarded(GUI.WindowFunction contents, int id, string name)
        {
            // Runs one window's contents; ExitGUIException is passed on because Unity uses it to
            // end a GUI pass early.
            try
            {
                contents(id);
            }
            catch (ExitGUIException) { throw; }
            catch (Exception ex)
            {
                // Once per window per error, since this runs on every repaint.
                string last;
                // The error is logged only when this window's message differs from the last one
                // logged.
                if (!sideWindowErrors.TryGetValue(name, out last) || last != ex.Message)
                {
                    sideWindowErrors[name] = ex.Message;
                    Debug.LogError("[ConstellationColonies] " + name
                        + " window failed to draw: " + ex);
                }
                GUILayout.Label("Something went wrong drawing this window. Details are in KSP.log.",
                    WarningStyle);
                // The window stays draggable after a failure so it can be moved out of the way.
                GUI.DragWindow();
            }
        }

        // Each plugin's own section, in its own collapsible block.
        private void DrawPluginSections()
        {
            // Each section has its own saved open state, under "plugin." plus its id.
            foreach (var section in ColonyUI.SectionsFor(colony))
            {
                string key = "plugin." + section.Id;
                if (!Section(key, section.Title)) continue;
                GUILayout.BeginVertical();
                // A section that throws is reported through ColonyUI and the sections after it
                // still draw.
                try { section.Draw(colony); } catch (Exception ex) { ColonyUI.Report(section.Id, ex); }
                GUILayout.EndVertical();
            }
        }

        // Right click a structure for the actions plugins give it; a click elsewhere
        // or Esc closes the menu.
        private void UpdateActionMenu(ColonyScenario scenario)
        {
            // The lock is held only while the open menu is under the mouse.
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool mouseOver = ActionMenuOpen && !UIHidden && actionRect.Contains(m);
            bool locked = InputLockManager.GetControlLock(ActionLockId) != ControlTypes.NONE;
            if (mouseOver && !locked)
                InputLockManager.SetControlLock(ControlTypes.ALL_SHIP_CONTROLS
                    | ControlTypes.MAIN_MENU | ControlTypes.QUICKSAVE
                    | ControlTypes.QUICKLOAD | ControlTypes.MANNED_CAMERA, ActionLockId);
            else if (!mouseOver && locked) InputLockManager.RemoveControlLock(ActionLockId);

            if (ActionMenuOpen)
            {
                // An open menu closes when its part is gone, the UI is hidden, the map opens, a
                // click lands outside it, or Esc is pressed.
                bool gone = scenario == null || !scenario.Objects.Contains(actionTarget)
                    || UIHidden || MapView.MapIsEnabled;
                bool clickedAway = (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                    && !actionRect.Contains(m);
                if (gone || clickedAway || Input.GetKeyDown(KeyCode.Escape)) CloseActionMenu();
                else return;
            }

            if (infoHover == null || !Input.GetMouseButtonDown(1)) return;
            var actions = ColonyUI.ActionsFor(infoHover);
            // Structures with no plugin actions get no menu.
            if (actions.Count == 0) return;
            actionTarget = infoHover;
            actionList = actions;
            // The menu opens 8 px right of and below the cursor, or left of it when it would pass
            // the screen edge.
            actionRect = new Rect(m.x + 8f, m.y + 8f, 220f, 10f);
            if (actionRect.x + 220f > Screen.width) actionRect.x = m.x - 228f;
        }

        private void CloseActionMenu()
        {
            // The action list is emptied as well, so a closed menu keeps no actions.
            actionTarget = null;
            actionList.Clear();
        }

        private void DrawActionMenu()
        {
            if (!ActionMenuOpen || UIHidden) return;
            // The window is titled with the structure's name, or the shape's display name for
            // other parts.
            StructureDefinition def = ColonyObjectFactory.StructureFor(actionTarget.Shape);
            actionRect = GUILayout.Window(GetInstanceID() + 9, actionRect,
                id => Guarded(ActionMenuContents, id, "Actions"),
                def != null ? def.Title : ColonyObjectFactory.DisplayName(actionTarget.Shape),
                GUILayout.Width(220f));
        }

        private void ActionMenuContents(int id)
        {
            PlacedObjectData d = actionTarget;
            // A copy is iterated because clicking an action closes the menu, which empties
            // actionList.
            foreach (var action in actionList.ToList())
            {
                if (d == null) break;
                string why = ColonyUI.UnavailableReason(action, d);
                bool wasEnabled = GUI.enabled;
                // An action with a reason is greyed out and its reason is shown under it.
                GUI.enabled = wasEnabled && why == null;
                if (GUILayout.Button(action.Label))
                {
                    // An action that throws is reported, and the menu closes either way.
                    try { action.OnClick(d); } catch (Exception ex) { ColonyUI.Report(action.Id, ex); }
                    CloseActionMenu();
                }
                GUI.enabled = wasEnabled;
                if (why != null) GUILayout.Label(why, smallStyle);
            }
            if (GUILayout.Button("Close")) CloseActionMenu();
            GUI.DragWindow();
        }

        // Plugin info lines, and the part's actions mentioned too.
        private List<string> PluginInfoLines(PlacedObjectData d)
        {
            // The info panel lists the plugin lines, then one line naming the right-click actions,
            // when there are any.
            var lines = ColonyUI.InfoLinesFor(d);
            var actions = ColonyUI.ActionsFor(d);
            if (actions.Count > 0)
                lines.Add("Right-click: " + string.Join(", ",
                    actions.Select(a => a.Label).ToArray()));
            return lines;
        }

        // ---- Tech tree --------------------------------------------------------

        private void OpenTechWindow()
        {
            techWindow = true;
            techRect.height = 10f;
            // The stock tree is read again on every opening.
            stockTree = null;
            if (!techRectLoaded)
            {
                techRectLoaded = true;
                // The saved position is loaded on the first opening only, clamped to keep at least
                // 200 by 100 px on screen.
                techRect.x = Mathf.Clamp(ColonySettings.GetFloat("TechWindow.x", techRect.x),
                    0f, Mathf.Max(0, Screen.width - 200));
                techRect.y = Mathf.Clamp(ColonySettings.GetFloat("TechWindow.y", techRect.y),
                    0f, Mathf.Max(0, Screen.height - 100));
                techTab = (int)ColonySettings.GetFloat("TechWindow.tab", 0f);
            }
            // Sandbox has no save tree, so the colony tab is forced.
            if (IsSandbox) techTab = 0;
        }

        private void CloseTechWindow()
        {
            techWindow = false;
            InputLockManager.RemoveControlLock(TechLockId);
            // Position and tab are saved and written to disk on closing.
            ColonySettings.SetFloat("TechWindow.x", techRect.x);
            ColonySettings.SetFloat("TechWindow.y", techRect.y);
            ColonySettings.SetFloat("TechWindow.tab", techTab);
            ColonySettings.Save();
        }

        private void DrawTechSection()
        {
            // The tree is only a preview; the count comes from the registry.
            int count = ColonyTechRegistry.All.Count;
            GUILayout.Label("Colony research is coming soon. Preview " + colony.Name + "'s own tech"
                + " tree (" + count + " node" + (count == 1 ? "" : "s") + "), or look at this save's"
                + " tech tree.", smallStyle);
            if (GUILayout.Button(techWindow ? "Close tech tree" : "Open tech tree..."))
            {
                if (techWindow) CloseTechWindow(); else OpenTechWindow();
            }
        }

        private const string TechLockId = "ConstellationColonies_TechWindow";

        // Keep the cursor from picking parts behind the tech tree window.
        private void UpdateTechWindow()
        {
            // The same lock pattern as the crew window, without dragging.
            if (!techWindow)
            {
                if (InputLockManager.GetControlLock(TechLockId) != ControlTypes.NONE)
                    InputLockManager.RemoveControlLock(TechLockId);
                return;
            }
            // The window cannot outlive its colony or the bar.
            if (colony == null || !showWindow)
            {
                CloseTechWindow();
                return;
            }
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool mouseOver = !UIHidden && techRect.Contains(m);
            bool locked = InputLockManager.GetControlLock(TechLockId) != ControlTypes.NONE;
            if (mouseOver && !locked)
                InputLockManager.SetControlLock(ControlTypes.ALL_SHIP_CONTROLS
                    | ControlTypes.MAIN_MENU | ControlTypes.QUICKSAVE
                    | ControlTypes.QUICKLOAD | ControlTypes.MANNED_CAMERA, TechLockId);
            else if (!mouseOver && locked)
                InputLockManager.RemoveControlLock(TechLockId);
        }

        private void DrawTechWindow()
        {
            // Drawn only with the bar up, a colony and the UI shown; raised once on repaint when
            // asked.
            if (!techWindow || !showWindow || colony == null || UIHidden) return;
            if (bringTechToFront && Event.current.type == EventType.Repaint)
            {
                GUI.BringWindowToFront(GetInstanceID() + 8);
                bringTechToFront = false;
            }
            techRect = GUILayout.Window(GetInstanceID() + 8, techRect,
                id => Guarded(TechWindowContents, id, "Tech tree"),
                "Tech Tree - " + colony.Name, GUILayout.Width(TechWindowWidth));
        }

        // Both trees are fixed-size node boxes joined with right-angled lines.
        private void EnsureTechStyles()
        {
            // Rebuilt only when missing or when the skin's generation changes.
            if (techTitleStyle != null && techStyleGeneration == ColonySkin.Generation) return;
            techStyleGeneration = ColonySkin.Generation;
            techTitleStyle = new GUIStyle(ColonySkin.Skin.label)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, wordWrap = true,
                alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip
            };
            techSmallStyle = new GUIStyle(ColonySkin.Skin.label)
            {
                fontSize = 10, wordWrap = false, alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip
            };
            techSmallStyle.normal.textColor = ColonySkin.DimText;
            techNoteStyle = new GUIStyle(ColonySkin.Skin.box)
            {
                fontSize = 12, wordWrap = true, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 8, 6, 6)
            };
            techNoteStyle.normal.textColor = ColonySkin.Warning;
        }

        private void TechWindowContents(int id)
        {
            EnsureTechStyles();
            bool sandbox = IsSandbox;
            // Checked again on every draw, so a saved tab of 1 cannot show the save tree in
            // Sandbox.
            if (sandbox) techTab = 0;

            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(techTab == 0, "Colony Tech Tree", ColonySkin.Skin.button,
                GUILayout.Height(26f)))
                techTab = 0;
            bool wasEnabled = GUI.enabled;
            // The save tree tab is disabled in Sandbox, and the previous enabled state is put back
            // after it.
            GUI.enabled = wasEnabled && !sandbox;
            if (GUILayout.Toggle(techTab == 1, sandbox ? "Save Tech Tree (locked)" : "Save Tech Tree",
                ColonySkin.Skin.button, GUILayout.Height(26f)))
                techTab = 1;
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
            if (sandbox)
                GUILayout.Label("Save Tech Tree: not available in Sandbox, there's no tech tree."
                    + " It's there in Career and Science games.", smallStyle);

            // Only one tree is drawn at a time, by the chosen tab.
            if (techTab == 0) DrawColonyTree();
            else DrawSaveTree();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(80)))
                CloseTechWindow();
            GUILayout.EndHorizontal();
            GUI.DragWindow();
        }

        // --- Junction-style tree drawing: boxes with right-angled lines between them

        private static void Line(Rect r, Color c)
        {
            // A thin rect filled with the white texture in the given colour draws one straight
            // segment.
            Color before = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = before;
        }

        // A two-bend right-angled connector from one node's right edge to the next's
        // left edge, through a vertical channel between the columns.
        private static void Elbow(Vector2 from, Vector2 to, Color c)
        {
            // From (100, 50) to (200, 90): mid is 150, giving a line from x 100 to 152 at y 49, a
            // vertical at x 149 from y 49 for 42 px, and a line from x 150 to 202 at y 89.
            float mid = Mathf.Round((from.x + to.x) * 0.5f);
            Line(new Rect(Mathf.Min(from.x, mid), from.y - 1f, Mathf.Abs(mid - from.x) + 2f, 2f), c);
            Line(new Rect(mid - 1f, Mathf.Min(from.y, to.y) - 1f, 2f, Mathf.Abs(to.y - from.y) + 2f), c);
            Line(new Rect(Mathf.Min(mid, to.x), to.y - 1f, Mathf.Abs(to.x - mid) + 2f, 2f), c);
        }

        /// <summary>
        /// The node is a box-styled button; a picked node is tinted blue and gets a blue bar along
        /// its bottom.
        /// </summary>
        private static bool NodeBox(Rect r, Color tint, bool picked)
        {
            Color before = GUI.backgroundColor;
            GUI.backgroundColor = picked ? new Color(0.55f, 0.8f, 1f) : tint;
            bool clicked = GUI.Button(r, GUIContent.none, ColonySkin.Skin.box);
            GUI.backgroundColor = before;
            if (picked) Line(new Rect(r.x, r.yMax - 3f, r.width, 3f), new Color(0.55f, 0.8f, 1f));
            return clicked;
        }

        // This colony's own tree: shown, but nothing is researchable yet.
        private void DrawColonyTree()
        {
            // Every node is drawn as locked, and picking one only shows its details.
            GUILayout.Label("Coming soon: colony research. This is a preview of the tree each colony"
                + " will research on its own. Every node is locked for now, and nothing here is saved.", techNoteStyle);

            // Columns are 170 px apart and rows 66 px, with 140 by 48 px boxes.
            const float col = 170f, row = 66f, w = 140f, h = 48f;
            var all = ColonyTechRegistry.All;
            if (all.Count == 0)
            {
                GUILayout.Label("No colony tech nodes are installed (COLONY_TECH).");
                return;
            }
            // Positions start from the smallest column and row; with both at 0, a node at column
            // 2, row 1 is placed at (352, 78).
            float minCol = all.Min(n => n.Column), minRow = all.Min(n => n.Row);
            Func<ColonyTechNode, Rect> rectOf = n => new Rect(12f + (n.Column - minCol) * col,
                12f + (n.Row - minRow) * row, w, h);
            // The canvas is sized to the furthest node plus a 12 px margin, so the scroll view can
            // reach every node.
            float maxX = all.Max(n => rectOf(n).xMax) + 12f, maxY = all.Max(n => rectOf(n).yMax) + 12f;

            colonyTreeScroll = GUILayout.BeginScrollView(colonyTreeScroll,
                GUILayout.Height(TreeHeight));
            Rect canvas = GUILayoutUtility.GetRect(maxX, maxY, GUILayout.Width(maxX), GUILayout.Height(maxY));
            Color line = new Color(0.6f, 0.65f, 0.7f, 0.8f);
            // Lines are drawn before the boxes so the boxes cover their ends; a parent that is not
            // registered is skipped.
            foreach (ColonyTechNode n in all)
                foreach (string p in n.Parents)
                {
                    ColonyTechNode parent = ColonyTechRegistry.Get(p);
                    if (parent == null) continue;
                    Rect a = rectOf(parent), b = rectOf(n);
                    Elbow(new Vector2(canvas.x + a.xMax, canvas.y + a.center.y),
                        new Vector2(canvas.x + b.x, canvas.y + b.center.y), line);
                }
            foreach (ColonyTechNode n in all)
            {
                Rect r = rectOf(n);
                r.x += canvas.x; r.y += canvas.y;
                if (NodeBox(r, new Color(0.7f, 0.7f, 0.75f), pickedColonyTech == n.Id))
                    pickedColonyTech = n.Id;
                // A node with an icon draws it on the left and shifts the title 30 px right.
                Texture2D icon = n.IconTexture;
                Rect label = new Rect(r.x + 4f, r.y + 3f, r.width - 8f, r.height - 18f);
                if (icon != null)
                {
                    GUI.DrawTexture(new Rect(r.x + 4f, r.y + 6f, 28f, 28f), icon, ScaleMode.ScaleToFit);
                    label.x += 30f; label.width -= 30f;
                }
                GUI.Label(label, n.Title, techTitleStyle);
                GUI.Label(new Rect(r.x + 2f, r.yMax - 16f, r.width - 4f, 14f), "Locked", techSmallStyle);
            }
            GUILayout.EndScrollView();

            // Detail panel for the node picked.
            ColonyTechNode pick = ColonyTechRegistry.Get(pickedColonyTech);
            // With nothing picked, or a pick the registry does not resolve, a prompt is shown
            // instead of details.
            if (pick == null)
            {
                GUILayout.Label("Click a node to see what it is.", smallStyle);
                return;
            }
            GUILayout.Label(pick.Title, HeadingStyle);
            if (pick.Description.Length > 0) GUILayout.Label(pick.Description);
            // Parents are listed by title, falling back to the raw id when one is not registered.
            if (pick.Parents.Count > 0)
                GUILayout.Label("Comes after: " + string.Join(", ", pick.Parents
                    .Select(p => { ColonyTechNode parent = ColonyTechRegistry.Get(p); return parent != null ? parent.Title : p; })
                    .ToArray()), smallStyle);
            // Structures naming this node as their colony tech are listed.
            var used = StructureRegistry.All.Where(d => d.ColonyTech == pick.Id)
                .Select(d => d.Title).ToList();
            if (used.Count > 0)
                GUILayout.Label("Buildings that will need it: " + string.Join(", ", used.ToArray()), smallStyle);
            var addon = AddonRegistry.For(pick.Addon);
            GUILayout.Label("Locked: colony research is coming soon."
                + "   From " + addon.Title + "   (id " + pick.Id + ")", smallStyle);
        }

        // --- Save tree: the stock tech tree of the current save, read-only

        private class StockTech
        {
            /// <summary>
            /// One node of the save's stock tree, read from its RDNode: position, cost, parents,
            /// and whether any one parent is enough.
            /// </summary>
            public string Id, Title, Description;
            public int Cost;
            public Vector2 Pos;
            public bool AnyParent;
            public readonly List<string> Parents = new List<string>();
        }

        private static List<StockTech> StockTree()
        {
            // The cache is returned as is, even when it is empty, until the window clears it.
            if (stockTree != null) return stockTree;
            stockTree = new List<StockTech>();
            ConfigNode root = null;
            try
            {
                // The save's tech tree file is tried first; its root is a TechTree or TECH_TREE
                // node, or the file itself when it holds RDNode entries directly.
                string url = HighLogic.CurrentGame != null
                    ? HighLogic.CurrentGame.Parameters.Career.TechTreeUrl : null;
                if (!string.IsNullOrEmpty(url))
                {
                    ConfigNode file = ConfigNode.Load(KSPUtil.ApplicationRootPath + url);
                    if (file != null)
                        root = file.GetNode("TechTree") ?? file.GetNode("TECH_TREE")
                            ?? (file.HasNode("RDNode") ? file : null);
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read is logged and the game database is tried next.
                Debug.LogWarning("[ConstellationColonies] Couldn't read the save's tech tree file: " + ex.Message);
            }
            // The fallback is the first loaded TechTree or TECH_TREE node that has RDNode entries.
            if (root == null && GameDatabase.Instance != null)
                root = GameDatabase.Instance.GetConfigNodes("TechTree")
                    .Concat(GameDatabase.Instance.GetConfigNodes("TECH_TREE"))
                    .FirstOrDefault(t => t.HasNode("RDNode"));
            if (root == null) return stockTree;

            foreach (ConfigNode n in root.GetNodes("RDNode"))
            {
                var t = new StockTech { Id = n.GetValue("id") ?? "" };
                // Nodes without an id are skipped.
                if (t.Id.Length == 0) continue;
                // Title and description are passed through the localizer, the title defaulting to
                // the id.
                t.Title = KSP.Localization.Localizer.Format(n.GetValue("title") ?? t.Id);
                t.Description = KSP.Localization.Localizer.Format(n.GetValue("description") ?? "");
                // A missing or unreadable cost leaves 0.
                int.TryParse(n.GetValue("cost") ?? "0", out t.Cost);
                bool any = false;
                // anyToUnlock set means any one researched parent unlocks the node.
                n.TryGetValue("anyToUnlock", ref any);
                t.AnyParent = any;
                try
                {
                    // A position that fails to parse leaves the node at (0, 0).
                    Vector3 pos = ConfigNode.ParseVector3(n.GetValue("pos") ?? "0,0,0");
                    t.Pos = new Vector2(pos.x, pos.y);
                }
                catch { }
                foreach (ConfigNode p in n.GetNodes("Parent"))
                    if (p.GetValue("parentID") != null) t.Parents.Add(p.GetValue("parentID"));
                stockTree.Add(t);
            }
            return stockTree;
        }

        /// <summary>
        /// A node counts as researched when its state is Available.
        /// </summary>
        private static bool Researched(string id) =>
            ResearchAndDevelopment.Instance != null
            && ResearchAndDevelopment.GetTechnologyState(id) == RDTech.State.Available;

        private void DrawSaveTree()
        {
            // Sandbox never reaches here, since the tab is forced back to the colony tree.
            if (IsSandbox) return;   // the tab is disabled in Sandbox
            if (ResearchAndDevelopment.Instance == null)
            {
                GUILayout.Label("The tech tree isn't loaded right now.", WarningStyle);
                return;
            }
            var all = StockTree();
            if (all.Count == 0)
            {
                GUILayout.Label("Couldn't find this save's tech tree.", WarningStyle);
                return;
            }
            // Nodes by id; a repeated id keeps the last one.
            var byId = new Dictionary<string, StockTech>();
            foreach (var n in all) byId[n.Id] = n;
            var done = new HashSet<string>(all.Where(t => Researched(t.Id)).Select(t => t.Id));
            // A node is next when it is not researched and has no parents, any done parent with
            // anyToUnlock, or otherwise all parents done, ignoring parents missing from the tree.
            Func<StockTech, bool> available = t => !done.Contains(t.Id)
                && (t.Parents.Count == 0 || (t.AnyParent
                    ? t.Parents.Any(done.Contains)
                    : t.Parents.All(p => done.Contains(p) || !byId.ContainsKey(p))));

            GUILayout.Label("Read-only. Researched " + done.Count + " of " + all.Count + " nodes;  "
                + ResourceDisplay.Format(ResearchAndDevelopment.Instance.Science)
                + " science to spend. Research happens in the R&D building at the Space Center.", smallStyle);

            // One scale turns stock positions into pixels for the whole tree.
            const float scale = 0.62f;   // stock coordinates -> pixels, one layout for everything
            float minX = all.Min(t => t.Pos.x), maxY = all.Max(t => t.Pos.y);
            // Stock y grows upward, so it is flipped from the highest y; with minX -2500 and maxY
            // 1200, a node at (-2000, 1200) sits at (320, 10).
            Func<StockTech, Rect> rectOf = t => new Rect(10f + (t.Pos.x - minX) * scale,
                10f + (maxY - t.Pos.y) * scale, 104f, 40f);
            float maxX = all.Max(t => rectOf(t).xMax) + 10f, maxBottom = all.Max(t => rectOf(t).yMax) + 10f;

            saveTreeScroll = GUILayout.BeginScrollView(saveTreeScroll,
                GUILayout.Height(TreeHeight));
            Rect canvas = GUILayoutUtility.GetRect(maxX, maxBottom, GUILayout.Width(maxX), GUILayout.Height(maxBottom));

            foreach (var t in all)
                foreach (string p in t.Parents)
                {
                    StockTech parent;
                    if (!byId.TryGetValue(p, out parent)) continue;
                    Rect a = rectOf(parent), b = rectOf(t);
                    // Lines from researched parents are green, the rest grey.
                    Color c = done.Contains(p) ? new Color(0.45f, 0.85f, 0.45f, 0.8f)
                        : new Color(0.55f, 0.58f, 0.62f, 0.6f);
                    Elbow(new Vector2(canvas.x + a.xMax, canvas.y + a.center.y),
                        new Vector2(canvas.x + b.x, canvas.y + b.center.y), c);
                }
            foreach (var t in all)
            {
                Rect r = rectOf(t);
                r.x += canvas.x; r.y += canvas.y;
                bool got = done.Contains(t.Id), can = available(t);
                // Researched nodes are green, nodes that can be researched next yellow, and the
                // rest grey.
                Color tint = got ? new Color(0.5f, 1f, 0.5f) : can
                    ? new Color(1f, 0.95f, 0.7f) : new Color(0.55f, 0.55f, 0.6f);
                if (NodeBox(r, tint, pickedSaveTech == t.Id)) pickedSaveTech = t.Id;
                GUI.Label(new Rect(r.x + 3f, r.y + 2f, r.width - 6f, r.height - 15f),
                    t.Title, techTitleStyle);
                GUI.Label(new Rect(r.x + 2f, r.yMax - 14f, r.width - 4f, 13f),
                    got ? "Researched" : t.Cost.ToString() + " science", techSmallStyle);
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Green: researched.  Yellow: can be researched next.  Grey: needs earlier nodes first.", smallStyle);

            StockTech pick;
            // A pick no longer in the tree shows the prompt.
            if (pickedSaveTech == null || !byId.TryGetValue(pickedSaveTech, out pick))
            {
                GUILayout.Label("Click a node to see what it is.", smallStyle);
                return;
            }
            GUILayout.Label(pick.Title, HeadingStyle);
            if (pick.Description.Length > 0) GUILayout.Label(pick.Description);
            // Locked nodes list only their unresearched parents that exist in the tree, prefixed
            // with "one of" when any one parent is enough.
            string how = done.Contains(pick.Id) ? "Researched" : available(pick) ? "Can be researched for "
                + pick.Cost + " science" : "Locked: needs " + (pick.AnyParent ? "one of " : "")
                + string.Join(", ", pick.Parents.Where(p => !done.Contains(p) && byId.ContainsKey(p))
                    .Select(p => byId[p].Title).ToArray());
            GUILayout.Label(how + "   (id " + pick.Id + ")", smallStyle);
            // Structures that require this node are listed as the colony buildings it unlocks.
            var unlocks = StructureRegistry.All.Where(d => d.TechRequired == pick.Id)
                .Select(d => d.Title).ToList();
            if (unlocks.Count > 0)
                GUILayout.Label("Unlocks colony buildings: " + string.Join(", ", unlocks.ToArray()), smallStyle);
        }

        // The crew panel: who lives where, and the button for the crew window.
        private void DrawCrew(ColonyScenario scenario)
        {
            // With no habitats the panel shows nothing.
            var habs = scenario.ObjectsIn(colony).Where(o => ColonyCrew.CapacityOf(o) > 0).ToList();
            if (habs.Count == 0) return;
            int crew = habs.Sum(h => h.Crew.Count);
            int capacity = habs.Sum(h => ColonyCrew.CapacityOf(h));
            GUILayout.Space(4f);
            GUILayout.Label("Crew " + crew + " / " + capacity, HeadingStyle);
            // With habitats but nobody in them, the ways to move kerbals in are explained instead.
            if (crew == 0)
            {
                GUILayout.Label("Nobody lives here yet. Land a crewed vessel anywhere in the colony's zone,"
                    + " right-click a crewed part and use Colony Crew Transfer, or right-click a kerbal on EVA"
                    + " and use Enter Colony Habitat.");
                return;
            }
            foreach (PlacedObjectData h in habs)
                if (h.Crew.Count > 0)
                    GUILayout.Label(ColonyCrew.Title(h) + ": " + string.Join(", ", h.Crew.Select(n => n + " (" + ColonyCrew.TraitAndLevel(n) + ")").ToArray()));
            // The crew window is offered only with two or more habitats.
            if (habs.Count > 1)
            {
                if (GUILayout.Button(crewWindow ? "Close crew window" : "Move crew..."))
                {
                    if (crewWindow) CloseCrewWindow();
                    else
                    {
                        OpenCrewWindow();
                        // The window opens under the bar and is raised on the next repaint.
                        PlaceUnderBar(ref crewRect, 580f);
                        bringCrewToFront = true;
                    }
                }
            }
            else
                GUILayout.Label("Build a second habitat to move kerbals between habitats.");
        }

        // In the Vessels tab: vessels landed close enough to take apart, with a
        // button that shows what the colony would get.
        private void DrawRecycle(ColonyScenario scenario)
        {
            // A chosen vessel no longer on the candidate list is dropped along with its preview.
            var candidates = ColonyRecycling.Candidates(colony);
            if (recycleTarget != null && (!candidates.Contains(recycleTarget)
                || recycleTarget.vesselName == null))
            {
                recycleTarget = null;
                recyclePreview = null;
            }
            if (candidates.Count == 0) return;
            GUILayout.Space(4f);
            GUILayout.Label("Recycle vessels", HeadingStyle);

            if (recycleTarget != null)
            {
                GUILayout.Label("Recycle " + recycleTarget.vesselName
                    + "? It's taken apart for good. The colony gets:", WarningStyle);
                bool shortStorage = false;
                bool cheat = ColonyCheats.InfiniteResources;
                if (cheat) GUILayout.Label("Infinite resources cheat is on: stores are full, so"
                    + " nothing will be added. The vessel will still be removed.", WarningStyle);
                foreach (var line in recyclePreview)
                {
                    string text = "   " + StructureDefinition.ShortName(line.Resource) + " "
                        + ResourceDisplay.Format(line.Amount);
                    // A line is reported short only when it would lose more than half a unit; with
                    // the cheat on nothing is checked.
                    if (!cheat && line.Fits < line.Amount - 0.5)
                    {
                        text += "  (room for " + ResourceDisplay.Format(line.Fits)
                            + ", the rest is lost)";
                        shortStorage = true;
                    }
                    if (line.From.Length > 0) text += "  from " + line.From;
                    GUILayout.Label(text);
                }
                if (recyclePreview.Count == 0)
                    GUILayout.Label("   Nothing: it has no mass or resources the colony can use.");
                if (shortStorage)
                    GUILayout.Label("Build more storage first to keep everything.", WarningStyle);
                GUILayout.BeginHorizontal();
                // Confirming only stores the vessel; Update does the recycling on the next frame,
                // outside the GUI pass.
                if (GUILayout.Button("Yes, recycle"))
                {
                    recycleNow = recycleTarget;
                    recycleTarget = null;
                    recyclePreview = null;
                }
                if (GUILayout.Button("Cancel"))
                {
                    recycleTarget = null;
                    recyclePreview = null;
                }
                GUILayout.EndHorizontal();
                return;
            }

            // Each candidate gets a Recycle... button, disabled with the reason shown when
            // ColonyRecycling refuses it.
            foreach (var v in candidates)
            {
                string why = ColonyRecycling.WhyNot(colony, v);
                GUILayout.BeginHorizontal();
                GUILayout.Label(v.vesselName);
                GUILayout.FlexibleSpace();
                GUI.enabled = why == null;
                if (GUILayout.Button("Recycle...", GUILayout.Width(90f)))
                {
                    recycleTarget = v;
                    recyclePreview = ColonyRecycling.Preview(scenario, colony, v);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                if (why != null) GUILayout.Label("   Can't recycle: " + why + ".", WarningStyle);
            }
            GUILayout.Label("Recycling turns a landed vessel into resources: what it carries comes back"
                + " as itself, and its parts and other resources become Material Kits ("
                + ColonyRecycling.KitsPerTonne.ToString("0") + " per tonne).");
        }

        // Do the recycling the player asked for, outside the GUI pass.
        private void UpdateRecycle(ColonyScenario scenario)
        {
            // Cleared before anything else, so each confirmation is carried out at most once;
            // without a colony it is dropped.
            if (recycleNow == null) return;
            Vessel v = recycleNow;
            recycleNow = null;
            if (scenario == null || colony == null) return;
            status = ColonyRecycling.Recycle(scenario, colony, v);
            ScreenMessages.PostScreenMessage(status, 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        private void DrawVesselLinks(ColonyScenario scenario)
        {
            // Only links that end at a vessel are listed.
            var links = scenario.LinksIn(colony).Where(l => l.ToVessel).ToList();
            if (links.Count == 0) return;
            GUILayout.Space(4f);
            GUILayout.Label("Linked vessels", HeadingStyle);
            ColonyLink removing = null;
            foreach (ColonyLink link in links)
            {
                Vessel v = ColonyVessels.Find(link.B);
                PlacedObjectData a = scenario.FindObject(link.A);
                GUILayout.BeginHorizontal();
                GUILayout.Label((v != null ? v.vesselName : "Missing vessel")
                    + "  (" + ColonyLink.KindName(link.Kind) + " to "
                    + (a != null ? ColonyObjectFactory.DisplayName(a.Shape) : "?") + ")");
                GUILayout.FlexibleSpace();
                // A Disconnect click is remembered and carried out after the loop, once every row
                // has been drawn.
                if (GUILayout.Button("Disconnect", GUILayout.Width(90f))) removing = link;
                GUILayout.EndHorizontal();
                // A link whose vessel is not loaded and landed shows a note and skips its tank
                // rows.
                if (ColonyVessels.Active(scenario, link) == null)
                {
                    GUILayout.Label("   Not in reach right now (it must be loaded and landed).", WarningStyle);
                    continue;
                }
                var kinds = ColonyVessels.Transferable(link, v);
                if (kinds.Count == 0)
                {
                    GUILayout.Label("   Has no tanks for anything a " + ColonyLink.KindName(link.Kind) + " carries.");
                    continue;
                }
                foreach (ColonyResourceDefinition def in kinds)
                {
                    double have, cap;
                    ColonyVessels.Totals(v, def.Name, out have, out cap);
                    TransferMode mode = link.ModeFor(def.Name);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("   " + def.Abbreviation + ": vessel " + ResourceDisplay.Format(have)
                        + " / " + ResourceDisplay.Format(cap));
                    GUILayout.FlexibleSpace();
                    // Each click moves this resource to the next transfer mode from
                    // ColonyVessels.Next.
                    if (GUILayout.Button(ColonyVessels.ModeLabel(mode), GUILayout.Width(110f)))
                        link.SetMode(def.Name, ColonyVessels.Next(mode));
                    GUILayout.EndHorizontal();
                }
            }
            if (removing != null)
            {
                scenario.RemoveLink(removing);
                status = "Disconnected the " + ColonyLink.KindName(removing.Kind) + ".";
            }
        }
    }
}
