// The host runner stand-in for KSP: loads the plug-ins below a KSP folder's GameData, starts their addons and scenario
// modules per scene as KSP does, runs frames and plays a script of the player's input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using KspStandIn;
using UnityEngine;

namespace KspHost
{
    static class Program
    {
        /// <summary>Seconds a frame lasts.</summary>
        const float Dt = 0.1f;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly List<Type> types = new List<Type>();
        static readonly HashSet<Type> createdOnce = new HashSet<Type>();
        static Part menuPart;

        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: KspHost.exe <KSP folder> <save.sfs> <scene> <script file, or - for standard input>");
                return 2;
            }
            string gameData = Path.Combine(args[0], "GameData");
            Host.LoadGameData(gameData, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameData"));
            // KSP loads every assembly below GameData.
            foreach (string dll in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories))
                types.AddRange(Assembly.LoadFrom(dll).GetTypes());
            foreach (Type t in Addons(KSPAddon.Startup.Instantly)) Host.AddAddon(t);
            Host.LoadGame(args[1]);
            Enter((GameScenes)Enum.Parse(typeof(GameScenes), args[2], true));
            TextReader script = args[3] == "-" ? Console.In : File.OpenText(args[3]);
            for (string line; (line = script.ReadLine()) != null;)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
                Follow();
            }
            // The game quits: the scene's objects are destroyed (OnDestroy), as when KSP closes.
            Engine.DestroyScene();
            return 0;
        }

        /// <summary>The [KSPAddon] classes for these startups; one marked once is given only the first time.</summary>
        static List<Type> Addons(params KSPAddon.Startup[] when) => types.Where(t =>
        {
            var a = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
            return a != null && when.Contains(a.startup) && (!a.once || createdOnce.Add(t));
        }).ToList();

        /// <summary>Changes scene: the scene's scenario modules (loaded from the save), then its addons, then a first frame.</summary>
        static void Enter(GameScenes scene)
        {
            Host.EnterScene(scene);
            Console.WriteLine("[scene] " + scene + (FlightGlobals.ActiveVessel != null ? ", active vessel " + FlightGlobals.ActiveVessel.vesselName : ""));
            foreach (Type t in types)
            {
                var s = (KSPScenario)Attribute.GetCustomAttribute(t, typeof(KSPScenario));
                if (s != null && s.tgtScenes.Contains(scene)) Host.AddScenario(t);
            }
            // KSPAddon.Startup numbers its scenes as GameScenes does.
            foreach (Type t in Addons(KSPAddon.Startup.EveryScene, (KSPAddon.Startup)(int)scene)) Host.AddAddon(t);
            Engine.Frame(Dt);
        }

        /// <summary>Goes to the scene the game asked for (FlightDriver, HighLogic.LoadScene).</summary>
        static void Follow()
        {
            while (HighLogic.RequestedScene != null) Enter(HighLogic.RequestedScene.Value);
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Each frame here advances by the fixed Dt of 0.1 s, whereas Unity's frame time
                // varies with how long a frame takes.
                Engine.Frame(Dt);
                Follow();
            }
        }

        static double D(string s) => double.Parse(s, Inv);
        static IEnumerable<string> List(Group g) => g.Success ? g.Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0) : new string[0];

        static void Run(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] a = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "frames": Frames(a.Length > 0 ? int.Parse(a[0]) : 1); break;
                case "warp":
                    // Warp here moves the universal time forward at once by the given seconds and
                    // then runs one frame, whereas KSP's time warp raises the rate at which time
                    // passes over many frames.
                    Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + D(a[0]));
                    Frames(1);
                    break;
                case "toolbar":
                    Click(GuiRecord.Items.Where(i => i.Kind == GuiKind.Toolbar).ElementAtOrDefault(a.Length > 0 ? int.Parse(a[0]) - 1 : 0)?.Text, "toolbar button " + arg);
                    break;
                case "click":
                    // "text*" stands for the first thing drawn whose text starts so.
                    string text = arg.EndsWith("*") ? GuiRecord.Items.FirstOrDefault(i => i.Kind != GuiKind.Label && i.Text.StartsWith(arg.TrimEnd('*')))?.Text : arg;
                    Click(text, arg);
                    break;
                case "type":
                    int eq = arg.IndexOf(" =");
                    string typed = arg.Substring(eq + 2).Trim();
                    HostInput.Type(arg.Substring(0, eq).Trim(), typed);
                    Frames(1);
                    if (!GuiRecord.Items.Any(i => i.Kind == GuiKind.TextField && i.Value == typed)) Console.WriteLine("no text field took it: " + arg);
                    break;
                case "key":
                    string[] k = arg.Split('+');
                    Func<string, bool> mod = m => k.Take(k.Length - 1).Any(x => x.Equals(m, StringComparison.OrdinalIgnoreCase));
                    HostInput.Key((KeyCode)Enum.Parse(typeof(KeyCode), k.Last(), true), mod("shift"), mod("ctrl"), mod("alt"));
                    Frames(1);
                    break;
                case "mouse": Mouse(a); break;
                case "scroll":
                    HostInput.Scroll(float.Parse(a[0], Inv));
                    Frames(1);
                    break;
                case "land": Land(arg); break;
                case "move": Move(arg); break;
                case "switch": Switch(arg); break;
                case "eva": Eva(arg); break;
                case "menu": Menu(arg); break;
                case "event":
                    BaseEvent ev = menuPart == null ? null : Shown(menuPart).FirstOrDefault(e => e.guiName == arg);
                    if (ev == null) Console.WriteLine("no event " + arg + " in the open part menu");
                    else
                    {
                        ev.Invoke();
                        Frames(1);
                    }
                    break;
                case "debug":
                    if (arg == "off") DebugWindow.Close(); else DebugWindow.Open();
                    Frames(1);
                    break;
                case "map":
                    MapView.MapIsEnabled = arg != "off";
                    Frames(1);
                    break;
                case "scene": Enter((GameScenes)Enum.Parse(typeof(GameScenes), arg, true)); break;
                case "save":
                    Host.SaveGame(arg);
                    Console.WriteLine("[saved] " + arg);
                    Console.Write(File.ReadAllText(arg));
                    break;
                case "gui": Dump(); break;
                default: Console.WriteLine("unknown command: " + cmd); break;
            }
        }

        static void Click(string text, string what)
        {
            if (text == null)
            {
                Console.WriteLine("nothing to click: " + what);
                return;
            }
            HostInput.Click(text);
            Engine.Frame(Dt);
            if (!HostInput.ClickTaken) Console.WriteLine("nothing to click: " + what);
            Follow();
        }

        /// <summary>mouse X Y | mouse over BODY LAT LON | mouse over NAME | mouse down [BUTTON] | mouse up [BUTTON]</summary>
        static void Mouse(string[] a)
        {
            if (a[0] == "down" || a[0] == "up")
            {
                int b = a.Length > 1 ? int.Parse(a[1]) : 0;
                if (a[0] == "down") HostInput.MouseDown(b); else HostInput.MouseUp(b);
            }
            else if (a[0] != "over") HostInput.MouseTo(float.Parse(a[0], Inv), float.Parse(a[1], Inv));
            else if (a.Length == 4 && FlightGlobals.GetBodyByName(a[1]) is CelestialBody body)
            {
                double lat = D(a[2]), lon = D(a[3]), alt = body.TerrainAltitude(lat, lon);
                Vector3d w = body.GetWorldSurfacePosition(lat, lon, alt);
                string at = body.bodyName + " " + a[2] + " " + a[3];
                if (Map && PlanetariumCamera.Camera != null && Vector3d.Dot(body.GetSurfaceNVector(lat, lon), (Vector3d)PlanetariumCamera.Camera.transform.position * ScaledSpace.ScaleFactor - w) < 0)
                    Console.WriteLine(at + " is on the far side of " + body.bodyName);
                else if (MouseAt(w)) { }
                else if (!Map && Camera.main != null)
                {
                    // Off screen: the camera is moved to look down on the point, as the player would.
                    Host.LookDown(body, lat, lon, alt + 200);
                    Console.WriteLine("camera moved over " + at);
                    MouseAt(w);
                }
                else Console.WriteLine(at + " is not on screen");
            }
            else
            {
                string name = string.Join(" ", a.Skip(1));
                GameObject go = UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name.Contains(name));
                if (go == null) Console.WriteLine("no object named like " + name);
                else if (!MouseAt(go.transform.position)) Console.WriteLine(go.name + " is not on screen");
            }
            Frames(1);
        }

        /// <summary>True where the scene shows the map: map view and the Tracking Station.</summary>
        static bool Map => MapView.MapIsEnabled || HighLogic.LoadedScene == GameScenes.TRACKSTATION;

        /// <summary>Puts the mouse over a world point, seen through the flight camera or, where the map shows, the map's.</summary>
        static bool MouseAt(Vector3d world)
        {
            Camera cam = Map ? PlanetariumCamera.Camera : Camera.main;
            if (cam == null) return false;
            Vector3 p = cam.WorldToScreenPoint(Map ? world / ScaledSpace.ScaleFactor : world);
            if (p.z <= 0 || p.x < 0 || p.y < 0 || p.x > Screen.width || p.y > Screen.height) return false;
            HostInput.MouseTo(p.x, Screen.height - p.y);
            Console.WriteLine(string.Format(Inv, "mouse at {0:0},{1:0}", p.x, Screen.height - p.y));
            return true;
        }

        /// <summary>land NAME at BODY LAT LON [parts P, ...] [crew K, ...] [res R=N, ...]: a vessel put down landed.</summary>
        static void Land(string arg)
        {
            Match m = Regex.Match(arg, @"^(.+?) at (\S+) (\S+) (\S+)(?: parts (.+?))?(?: crew (.+?))?(?: res (.+?))?$");
            CelestialBody body = m.Success ? FlightGlobals.GetBodyByName(m.Groups[2].Value) : null;
            if (body == null)
            {
                Console.WriteLine("land: NAME at BODY LAT LON [parts P, ...] [crew K, ...] [res R=N, ...] (bodies: " + string.Join(", ", FlightGlobals.Bodies) + ")");
                return;
            }
            Game game = HighLogic.CurrentGame;
            var crew = new Queue<string>(List(m.Groups[6]));
            var parts = new List<ConfigNode>();
            uint id = ShipConstruction.GetUniqueFlightID(game.flightState);
            foreach (string name in m.Groups[5].Success ? List(m.Groups[5]) : new[] { "mk1pod" })
            {
                var seats = new List<ProtoCrewMember>();
                for (int i = PartLoader.getPartInfoByName(name)?.CrewCapacity ?? 0; i > 0 && crew.Count > 0; i--) seats.Add(Kerbal(crew.Dequeue()));
                parts.Add(ProtoVessel.CreatePartNode(name, id++, seats.ToArray()));
            }
            if (crew.Count > 0) Console.WriteLine("no seat for " + string.Join(", ", crew));
            // Each part holding the resource gets the amount; with none, the first part holds it.
            foreach (string[] r in List(m.Groups[7]).Select(x => x.Split('=')))
            {
                var held = parts.SelectMany(p => p.GetNodes("RESOURCE")).Where(n => n.GetValue("name") == r[0].Trim()).ToList();
                if (held.Count == 0)
                {
                    ConfigNode n = parts[0].AddNode("RESOURCE");
                    n.AddValue("name", r[0].Trim());
                    n.AddValue("maxAmount", r[1].Trim());
                    held.Add(n);
                }
                foreach (ConfigNode n in held) n.SetValue("amount", r[1].Trim(), true);
            }
            ConfigNode v = ProtoVessel.CreateVesselNode(m.Groups[1].Value, VesselType.Ship, new Orbit(0, 0, body.Radius, 0, 0, 0, 0, body), 0, parts.ToArray());
            PutDown(v, body, D(m.Groups[3].Value), D(m.Groups[4].Value));
            Console.WriteLine("landed " + m.Groups[1].Value + " on " + body.bodyName);
            Frames(1);
        }

        /// <summary>move NAME to LAT LON ALT: a loaded vessel goes there, landed at 0 m, flying above.</summary>
        static void Move(string arg)
        {
            Match m = Regex.Match(arg, @"^(.+?) to (\S+) (\S+) (\S+)$");
            Vessel v = FlightGlobals.VesselsLoaded.FirstOrDefault(x => m.Success && x.vesselName == m.Groups[1].Value);
            if (v == null)
            {
                Console.WriteLine("move: NAME to LAT LON ALT, NAME a loaded vessel");
                return;
            }
            v.latitude = D(m.Groups[2].Value);
            v.longitude = D(m.Groups[3].Value);
            v.altitude = D(m.Groups[4].Value);
            v.Landed = v.altitude <= 0;
            v.situation = v.Landed ? Vessel.Situations.LANDED : Vessel.Situations.FLYING;
            v.transform.position = v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude);
            Console.WriteLine("moved " + v.vesselName + (v.Landed ? ", landed" : ", flying"));
            Frames(1);
        }

        static ProtoVessel PutDown(ConfigNode v, CelestialBody body, double lat, double lon)
        {
            v.SetValue("sit", "LANDED");
            v.SetValue("landed", "True");
            v.SetValue("lat", lat);
            v.SetValue("lon", lon);
            v.SetValue("alt", body.TerrainAltitude(lat, lon));
            return HighLogic.CurrentGame.AddVessel(v);
        }

        /// <summary>A kerbal of the roster, assigned; one the roster lacks is hired.</summary>
        static ProtoCrewMember Kerbal(string name)
        {
            KerbalRoster roster = HighLogic.CurrentGame.CrewRoster;
            if (roster[name] == null)
            {
                var n = new ConfigNode("KERBAL");
                n.AddValue("name", name);
                roster.Add(new ProtoCrewMember(n));
            }
            roster[name].rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            return roster[name];
        }

        /// <summary>Makes a vessel active; one not loaded (on another world) is flown to by reloading the flight scene.</summary>
        static void Switch(string name)
        {
            Vessel v = FlightGlobals.VesselsLoaded.FirstOrDefault(x => x.vesselName == name);
            int i = HighLogic.CurrentGame.flightState.protoVessels.FindIndex(p => p.vesselName == name);
            if (v != null && HighLogic.LoadedSceneIsFlight)
            {
                FlightGlobals.ForceSetActiveVessel(v);
                FlightCamera.fetch.SetTargetVessel(v);
                Host.LookDown(v.mainBody, v.latitude, v.longitude, v.altitude + 200);
                Console.WriteLine(name + " is the active vessel");
                Frames(1);
            }
            else if (i < 0) Console.WriteLine("no vessel named " + name);
            else
            {
                HighLogic.CurrentGame.flightState.activeVesselIdx = i;
                Enter(GameScenes.FLIGHT);
            }
        }

        /// <summary>A kerbal leaves his part as an EVA vessel of his name, a few metres north, and becomes the active vessel.</summary>
        static void Eva(string name)
        {
            Part p = FlightGlobals.VesselsLoaded.SelectMany(v => v.parts).FirstOrDefault(x => x.protoModuleCrew.Any(k => k.name == name));
            if (p == null)
            {
                Console.WriteLine("no " + name + " aboard a loaded vessel");
                return;
            }
            ProtoCrewMember kerbal = p.protoModuleCrew.First(k => k.name == name);
            p.RemoveCrewmember(kerbal);
            Vessel from = p.vessel;
            CelestialBody b = from.mainBody;
            ConfigNode part = ProtoVessel.CreatePartNode("kerbalEVA", ShipConstruction.GetUniqueFlightID(HighLogic.CurrentGame.flightState), kerbal);
            ConfigNode n = ProtoVessel.CreateVesselNode(name, VesselType.EVA, new Orbit(0, 0, b.Radius, 0, 0, 0, 0, b), 0, new[] { part });
            // The EVA kerbal becomes a new landed vessel 3 m of arc north of his vessel, and 3 /
            // Radius radians turned to degrees is about 0.000286° on a 600000 m body. There is no
            // hatch check, whereas KSP lets a kerbal out at the part's hatch.
            ProtoVessel eva = PutDown(n, b, from.latitude + 3 / b.Radius * 180 / Math.PI, from.longitude);
            GameEvents.onVesselCrewWasModified.Fire(from);
            if (eva.vesselRef != null) FlightGlobals.ForceSetActiveVessel(eva.vesselRef);
            Console.WriteLine(name + " is on EVA");
            Frames(1);
        }

        static IEnumerable<BaseEvent> Shown(Part p) =>
            p.Events.Where(e => e.active && (p.vessel == FlightGlobals.ActiveVessel ? e.guiActive : e.guiActiveUnfocused)).ToList();

        /// <summary>Opens the menu of a part (by part or vessel name; the active vessel's first) and lists its events.</summary>
        static void Menu(string name)
        {
            menuPart = FlightGlobals.VesselsLoaded.OrderBy(v => v != FlightGlobals.ActiveVessel).SelectMany(v => v.parts)
                .FirstOrDefault(p => p.partName == name || p.vessel.vesselName == name);
            if (menuPart == null)
            {
                Console.WriteLine("no part " + name + " on a loaded vessel");
                return;
            }
            Console.WriteLine("menu of " + menuPart.partName + " on " + menuPart.vessel.vesselName + ":");
            foreach (BaseEvent e in Shown(menuPart)) Console.WriteLine("  " + e.guiName);
            if (!Shown(menuPart).Any()) Console.WriteLine("  (no entries)");
        }

        /// <summary>Prints what the last frame drew: windows and the things inside them, in drawing order.</summary>
        static void Dump()
        {
            Console.WriteLine("--- GUI");
            string window = null;
            foreach (GuiItem i in GuiRecord.Items)
            {
                if (i.Text == "" && (i.Kind == GuiKind.Box || i.Kind == GuiKind.Texture || i.Kind == GuiKind.Label)) continue;
                if (i.Window != window && i.Window != null && i.Kind != GuiKind.Window) Console.WriteLine("Window \"" + i.Window + "\"");
                window = i.Window;
                Console.WriteLine((i.Window != null && i.Kind != GuiKind.Window ? "  " : "") + i);
            }
            Console.WriteLine("---");
        }
    }
}
