// A stand-in for KSP's game state: scenes, the current game and its save, events, funds, science, locks, messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }
public enum ScenarioCreationOptions { None = 0, AddToNewGames = 1, AddToExistingGames = 2, AddToAllGames = 3 }
public enum TransactionReasons { None, StructureConstruction, StructureRepair, Cheating, Progression }
public enum SaveMode { OVERWRITE, APPEND, ABORT }
public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -3, MainMenu = 2, Settings = 3, SpaceCentre = 5, Credits = 4, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public readonly GameScenes[] tgtScenes;
    /// <summary>
    /// The stub drops createOptions and keeps only the target scenes, while KSP's KSPScenario also
    /// keeps the creation options.
    /// </summary>
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.tgtScenes = tgtScenes; }
}

/// <summary>A game's scenario: the host loads it from its SCENARIO node (Load) and writes it back (Save).</summary>
public class ScenarioModule : MonoBehaviour
{
    void Awake() { OnAwake(); }
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public void Load(ConfigNode node) { OnLoad(node); }
}

public static class HighLogic
{
    public static Game CurrentGame;
    public static GameScenes LoadedScene = GameScenes.SPACECENTER;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static string SaveFolder = "default";
    public static GUISkin Skin = new GUISkin { name = "KSP window" };
    public static GUISkin UISkin => Skin;
    /// <summary>Set when the game asks for another scene (FlightDriver, LoadScene); the host runner switches to it.</summary>
    public static GameScenes? RequestedScene;
    /// <summary>
    /// KSP starts loading the scene at once, but this stub only records the request in
    /// RequestedScene. The current scene stays as it is until the host acts on it.
    /// </summary>
    public static void LoadScene(GameScenes scene) { RequestedScene = scene; }
}

public class GameParameters
{
    public class CareerParams { public string TechTreeUrl = "GameData/Squad/Resources/TechTree.cfg"; }
    public CareerParams Career = new CareerParams();
}

public class FlightState
{
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
    public int activeVesselIdx;
    public double universalTime;
}

public class ProtoScenarioModule
{
    public string moduleName;
    public ConfigNode node;
    public List<GameScenes> targetScenes = new List<GameScenes>();
}

/// <summary>The game: built from and written to the GAME node of a .sfs save.</summary>
public class Game
{
    public enum Modes { SANDBOX, CAREER, SCENARIO, SCENARIO_NON_RESUMABLE, SCIENCE_SANDBOX, MISSION, MISSION_BUILDER }
    public Modes Mode = Modes.SANDBOX;
    public string Title = "default";
    public FlightState flightState = new FlightState();
    public KerbalRoster CrewRoster = new KerbalRoster();
    public GameParameters Parameters = new GameParameters();
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
    /// <summary>The GAME node's other values and nodes, written back unchanged.</summary>
    ConfigNode rest = new ConfigNode("GAME");

    /// <summary>Reads a GAME node: mode, title, SCENARIO nodes (Funding and R&D become their instances), FLIGHTSTATE, ROSTER.</summary>
    public Game(ConfigNode node)
    {
        string v = node.GetValue("Mode");
        if (v != null) Mode = (Modes)Enum.Parse(typeof(Modes), v, true);
        Title = node.GetValue("Title") ?? Title;
        Parameters.Career.TechTreeUrl = node.GetNode("PARAMETERS")?.GetNode("Career")?.GetValue("TechTreeUrl") ?? Parameters.Career.TechTreeUrl;
        foreach (ConfigNode k in node.GetNode("ROSTER")?.GetNodes("KERBAL") ?? new ConfigNode[0]) CrewRoster.Add(new ProtoCrewMember(k));
        ConfigNode fs = node.GetNode("FLIGHTSTATE");
        if (fs != null)
        {
            fs.TryGetValue("UT", ref flightState.universalTime);
            fs.TryGetValue("activeVessel", ref flightState.activeVesselIdx);
            foreach (ConfigNode pv in fs.GetNodes("VESSEL")) flightState.protoVessels.Add(new ProtoVessel(pv, this));
        }
        Planetarium.SetUniversalTime(flightState.universalTime);
        Funding.Instance = Mode == Modes.CAREER ? new Funding() : null;
        ResearchAndDevelopment.Instance = Mode == Modes.CAREER || Mode == Modes.SCIENCE_SANDBOX ? new ResearchAndDevelopment() : null;
        foreach (ConfigNode sc in node.GetNodes("SCENARIO"))
        {
            string name = sc.GetValue("name");
            if (name == "Funding" && Funding.Instance != null) Funding.Instance.Load(sc);
            else if (name == "ResearchAndDevelopment" && ResearchAndDevelopment.Instance != null) ResearchAndDevelopment.Instance.Load(sc);
            else scenarios.Add(new ProtoScenarioModule { moduleName = name, node = sc });
        }
        foreach (ConfigNode.Value x in node.values.Where(x => x.name != "Mode" && x.name != "Title" && x.name != "scene")) rest.values.Add(x);
        foreach (ConfigNode x in node.nodes.Where(x => x.name != "ROSTER" && x.name != "FLIGHTSTATE" && x.name != "SCENARIO")) rest.nodes.Add(x);
    }

    /// <summary>Writes the GAME node; live scenario modules write their own node first (OnSave), loaded vessels are backed up.</summary>
    public ConfigNode Save()
    {
        Store();
        var n = new ConfigNode("GAME");
        n.AddValue("Mode", Mode.ToString());
        n.AddValue("Title", Title);
        n.AddValue("scene", HighLogic.LoadedScene.ToString());
        foreach (ConfigNode.Value x in rest.values) n.AddValue(x.name, x.value);
        foreach (ConfigNode x in rest.nodes) n.AddNode(x);
        foreach (ProtoScenarioModule s in scenarios) n.AddNode(s.node);
        if (Funding.Instance != null) n.AddNode(Funding.Instance.Save());
        if (ResearchAndDevelopment.Instance != null) n.AddNode(ResearchAndDevelopment.Instance.Save());
        ConfigNode fs = n.AddNode("FLIGHTSTATE");
        fs.AddValue("UT", Planetarium.GetUniversalTime());
        Vessel active = FlightGlobals.ActiveVessel;
        int idx = active != null ? flightState.protoVessels.IndexOf(active.protoVessel) : flightState.activeVesselIdx;
        fs.AddValue("activeVessel", Math.Max(0, idx));
        foreach (ProtoVessel pv in flightState.protoVessels) fs.AddNode(pv.Save());
        ConfigNode roster = n.AddNode("ROSTER");
        foreach (ProtoCrewMember k in CrewRoster.Crew) roster.AddNode(k.Save());
        return n;
    }

    /// <summary>Puts the live scenario modules' OnSave output in their SCENARIO nodes and backs up the loaded vessels.</summary>
    internal void Store()
    {
        foreach (ScenarioModule m in UnityEngine.Object.FindObjectsOfType<ScenarioModule>()) SaveScenario(m);
        foreach (Vessel v in FlightGlobals.Vessels) v.BackupVessel();
    }

    void SaveScenario(ScenarioModule m)
    {
        string name = m.GetType().Name;
        ProtoScenarioModule p = scenarios.FirstOrDefault(s => s.moduleName == name);
        if (p == null) scenarios.Add(p = new ProtoScenarioModule { moduleName = name });
        var attr = (KSPScenario)Attribute.GetCustomAttribute(m.GetType(), typeof(KSPScenario));
        if (p.targetScenes.Count == 0 && attr != null) p.targetScenes.AddRange(attr.tgtScenes);
        var node = new ConfigNode("SCENARIO");
        node.AddValue("name", name);
        node.AddValue("scene", string.Join(", ", p.targetScenes.Select(s => ((int)s).ToString())));
        m.OnSave(node);
        p.node = node;
    }

    /// <summary>Adds a vessel from a VESSEL node; in flight it is loaded at once when it is on the active body.</summary>
    public ProtoVessel AddVessel(ConfigNode node)
    {
        var pv = new ProtoVessel(node, this);
        flightState.protoVessels.Add(pv);
        if (HighLogic.LoadedSceneIsFlight && FlightGlobals.currentMainBody != null && pv.referenceBody == FlightGlobals.currentMainBody) pv.Load();
        return pv;
    }
}

public static class GameSettings
{
    public static float UI_SCALE = 1f;
}

public static class GamePersistence
{
    /// <summary>Writes the current game to saves/&lt;folder&gt;/&lt;name&gt;.sfs below the game folder; returns the file name.</summary>
    public static string SaveGame(string saveFileName, string saveFolder, SaveMode mode)
    {
        string dir = Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, saveFileName + ".sfs");
        if (mode == SaveMode.ABORT && File.Exists(path)) return null;
        KspStandIn.Host.SaveGame(path);
        return saveFileName;
    }

    public static Game LoadGame(string saveFileName, string saveFolder)
    {
        ConfigNode file = ConfigNode.Load(Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder, saveFileName + ".sfs"));
        ConfigNode game = file?.GetNode("GAME");
        return game != null ? new Game(game) : null;
    }
}

public static class FlightDriver
{
    /// <summary>Loads the save and asks for the flight scene, focused on the vessel with that index.</summary>
    public static void StartAndFocusVessel(string saveFileName, int vesselIndex)
    {
        Game game = GamePersistence.LoadGame(saveFileName, HighLogic.SaveFolder);
        if (game == null) { Debug.LogError("No save " + saveFileName); return; }
        game.flightState.activeVesselIdx = vesselIndex;
        HighLogic.CurrentGame = game;
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }
}

public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();
    public void Add(Action a) { handlers.Add(a); }
    public void Remove(Action a) { handlers.Remove(a); }
    public void Fire() { foreach (Action a in handlers.ToList()) a(); }
}
public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> a) { handlers.Add(a); }
    public void Remove(Action<T> a) { handlers.Remove(a); }
    public void Fire(T data) { foreach (Action<T> a in handlers.ToList()) a(data); }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid(), onHideUI = new EventVoid(), onShowUI = new EventVoid();
    public static readonly EventData<GameScenes> onGUIApplicationLauncherUnreadifying = new EventData<GameScenes>(), onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>(), onVesselCrewWasModified = new EventData<Vessel>();
}

public class Funding
{
    public static Funding Instance;
    public double Funds;
    internal void Load(ConfigNode n) { n.TryGetValue("funds", ref Funds); }
    internal ConfigNode Save()
    {
        var n = new ConfigNode("SCENARIO");
        n.AddValue("name", "Funding");
        n.AddValue("funds", Funds);
        return n;
    }
    /// <summary>
    /// The stub ignores the reason and only adds to Funds. KSP's AddFunds also reports the change
    /// through its funds-changed game event.
    /// </summary>
    public void AddFunds(double value, TransactionReasons reason) { Funds += value; }
}

public class RDTech
{
    public enum State { Unavailable, Available }
}

public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance;
    public float Science;
    readonly ConfigNode saved = new ConfigNode("SCENARIO");
    internal readonly Dictionary<string, RDTech.State> techs = new Dictionary<string, RDTech.State>();
    internal void Load(ConfigNode n)
    {
        n.TryGetValue("sci", ref Science);
        foreach (ConfigNode t in n.GetNodes("Tech"))
            techs[t.GetValue("id") ?? ""] = t.GetValue("state") == "Available" ? RDTech.State.Available : RDTech.State.Unavailable;
        foreach (ConfigNode t in n.nodes.Where(t => t.name != "Tech")) saved.nodes.Add(t);
    }
    internal ConfigNode Save()
    {
        var n = new ConfigNode("SCENARIO");
        n.AddValue("name", "ResearchAndDevelopment");
        n.AddValue("sci", Science);
        foreach (var kv in techs)
        {
            ConfigNode t = n.AddNode("Tech");
            t.AddValue("id", kv.Key);
            t.AddValue("state", kv.Value.ToString());
        }
        foreach (ConfigNode t in saved.nodes) n.AddNode(t);
        return n;
    }
    /// <summary>
    /// The stub ignores the reason and only adds to Science. KSP's AddScience also reports the
    /// change through its science-changed game event.
    /// </summary>
    public void AddScience(float value, TransactionReasons reason) { Science += value; }
    /// <summary>Available for a tech the save lists as researched; in science sandbox and career every other tech is Unavailable.</summary>
    public static RDTech.State GetTechnologyState(string techId)
    {
        RDTech.State s;
        return Instance != null && techId != null && Instance.techs.TryGetValue(techId, out s) ? s : RDTech.State.Unavailable;
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    static double ut;
    public CelestialBody Sun;
    /// <summary>
    /// In KSP the universal time advances as the game runs. In this stub it stays at whatever
    /// SetUniversalTime last stored, such as the save's UT when a Game is built.
    /// </summary>
    public static double GetUniversalTime() => ut;
    public static void SetUniversalTime(double t) { ut = t; }
}

[Flags]
public enum ControlTypes : ulong
{
    NONE = 0, PITCH = 1, ROLL = 2, YAW = 4, THROTTLE = 8, STAGING = 16, CAMERAMODES = 32, MAP = 64, QUICKSAVE = 128, QUICKLOAD = 256,
    PAUSE = 512, MANNED_CAMERA = 1024, MAIN_MENU = 2048, EDITOR_LOCK = 4096, ALL_SHIP_CONTROLS = PITCH | ROLL | YAW | THROTTLE | STAGING
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static ControlTypes GetControlLock(string lockID) { ControlTypes c; return lockStack.TryGetValue(lockID, out c) ? c : ControlTypes.NONE; }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
}

public static class ScreenMessages
{
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        // KSP shows the message on screen for the given duration. This stub writes it to the
        // console at once and ignores the duration and style.
        Console.WriteLine("[screen] " + message);
        return new ScreenMessage { message = message, duration = duration, style = style };
    }
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance;
    public CameraMode currentCameraMode;
    public void SetCameraFlight() { currentCameraMode = CameraMode.Flight; }
}

namespace KSP.Localization
{
    public static class Localizer
    {
        /// <summary>No localization tables: a "#autoLOC" key is shown as it is.</summary>
        public static string Format(string template, params object[] args) => args.Length == 0 ? template : string.Format(template, args);
    }
}

namespace Expansions { public static class ExpansionsLoader { } }
namespace Expansions.Missions { public class MissionSystem { } }
