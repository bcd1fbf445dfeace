// A stand-in for KSP's worlds, vessels, parts, crew and part catalogues: spheres, saved vessels made live in flight.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A smooth sphere (a SphereCollider on the local-scenery layer 15); its frame is not rotated, the world origin is the centre of the active vessel's body.</summary>
public class CelestialBody : MonoBehaviour
{
    public string bodyName = "";
    public double Radius, gravParameter, rotationPeriod;
    public bool isHomeWorld, ocean;
    public CelestialBody referenceBody;
    public Orbit orbit;
    public GameObject scaledBody;
    public MapObject MapObject;
    internal Vector3d universe;
    public Transform bodyTransform => transform;
    /// <summary>Relative to the world origin; the sun turns about y once a spin of the origin's body, so day and night pass.</summary>
    public Vector3d position
    {
        get
        {
            CelestialBody o = FlightGlobals.currentMainBody ?? FlightGlobals.GetHomeBody();
            Vector3d p = universe - o.universe;
            double a = referenceBody == this && o.rotationPeriod > 0 ? -2 * Math.PI * Planetarium.GetUniversalTime() / o.rotationPeriod : 0;
            return new Vector3d(p.x * Math.Cos(a) - p.z * Math.Sin(a), p.y, p.x * Math.Sin(a) + p.z * Math.Cos(a));
        }
    }

    /// <summary>Outward unit normal at a latitude and longitude (degrees): y is north, longitude 0 on +x, 90 on +z.</summary>
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double a = lat * Math.PI / 180, o = lon * Math.PI / 180;
        return new Vector3d(Math.Cos(a) * Math.Cos(o), Math.Sin(a), Math.Cos(a) * Math.Sin(o));
    }
    public Vector3d GetRelSurfacePosition(double lat, double lon, double alt) => GetSurfaceNVector(lat, lon) * (Radius + alt);
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) => position + GetRelSurfacePosition(lat, lon, alt);
    public double GetLatitude(Vector3d pos, bool asFloat = false)
    {
        Vector3d n = (pos - position).normalized;
        return Math.Asin(Math.Max(-1, Math.Min(1, n.y))) * 180 / Math.PI;
    }
    public double GetLongitude(Vector3d pos, bool asFloat = false)
    {
        Vector3d n = pos - position;
        return Math.Atan2(n.z, n.x) * 180 / Math.PI;
    }
    public double GetAltitude(Vector3d pos) => (pos - position).magnitude - Radius;
    /// <summary>The ground is the sphere itself: 0 m everywhere.</summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false) => 0;
    public override string ToString() => bodyName;
}

public class MapObject : MonoBehaviour
{
    public CelestialBody celestialBody;
}

public class Orbit
{
    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan; argumentOfPeriapsis = argPe; meanAnomalyAtEpoch = mEp; epoch = t; referenceBody = body;
    }
    public double period => referenceBody == null ? 0 : 2 * Math.PI * Math.Sqrt(Math.Pow(semiMajorAxis, 3) / referenceBody.gravParameter);
}

public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch;
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded => Vessels.Where(v => v != null && v.loaded).ToList();
    public static Vessel ActiveVessel;
    public static bool ready;
    public static CelestialBody currentMainBody => ActiveVessel != null ? ActiveVessel.mainBody : null;
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault(b => b.isHomeWorld);
    public static CelestialBody GetBodyByName(string name) => Bodies.FirstOrDefault(b => b.bodyName == name);

    /// <summary>Makes a vessel the active one; the world origin moves to its body.</summary>
    public static void ForceSetActiveVessel(Vessel v)
    {
        if (v == null || v == ActiveVessel) return;
        ActiveVessel = v;
        foreach (Vessel x in VesselsLoaded) x.Place();
        GameEvents.onVesselChange.Fire(v);
    }

    /// <summary>Makes Sun, Kerbin (home, 600 km) and Mun (200 km) once; they live across scenes.</summary>
    internal static void MakeBodies()
    {
        if (fetch != null) return;
        var root = new GameObject("PSystem");
        DontDestroyOnLoad(root);
        fetch = root.AddComponent<FlightGlobals>();
        Planetarium.fetch = new Planetarium();
        CelestialBody sun = Body(root, "Sun", 261600000, 1.1723328e18, 432000, null, 0);
        CelestialBody kerbin = Body(root, "Kerbin", 600000, 3.5316e12, 21549.425, sun, 13599840256);
        kerbin.isHomeWorld = kerbin.ocean = true;
        Body(root, "Mun", 200000, 6.5138398e10, 138984.38, kerbin, 12000000);
        Planetarium.fetch.Sun = sun;
    }
    static CelestialBody Body(GameObject root, string name, double radius, double mu, double spin, CelestialBody parent, double sma)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.layer = 15;
        go.AddComponent<SphereCollider>().radius = radius;
        CelestialBody b = go.AddComponent<CelestialBody>();
        b.bodyName = name; b.Radius = radius; b.gravParameter = mu; b.rotationPeriod = spin; b.referenceBody = parent ?? b;
        b.universe = parent == null ? Vector3d.zero : parent.universe + new Vector3d(sma, 0, 0);
        if (parent != null) b.orbit = new Orbit(0, 0, sma, 0, 0, 0, 0, parent);
        b.scaledBody = new GameObject(name + " (scaled)");
        b.scaledBody.transform.SetParent(root.transform, false);
        b.MapObject = b.scaledBody.AddComponent<MapObject>();
        b.MapObject.celestialBody = b;
        Bodies.Add(b);
        return b;
    }

    /// <summary>Places the bodies and their scaled copies around the current origin.</summary>
    internal static void PlaceBodies()
    {
        foreach (CelestialBody b in Bodies)
        {
            b.transform.position = b.position;
            b.scaledBody.transform.position = b.position / ScaledSpace.ScaleFactor;
        }
    }
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }
public enum DiscoveryLevels { None = 0, Presence = 1, Name = 4, StateVectors = 8, Appearance = 16, Owned = 29 }
public enum UntrackedObjectClass { A, B, C, D, E, F, G, H, I }

/// <summary>A loaded vessel: stands at its latitude, longitude and altitude on its body, with parts made from its PART nodes.</summary>
public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public Guid id;
    public string vesselName = "";
    public VesselType vesselType;
    public Situations situation;
    public bool loaded, Landed, Splashed;
    public double latitude, longitude, altitude;
    public CelestialBody mainBody;
    public List<Part> parts = new List<Part>();
    public Part rootPart => parts.FirstOrDefault();
    public ProtoVessel protoVessel;
    public bool isEVA => vesselType == VesselType.EVA;
    public bool LandedOrSplashed => Landed || Splashed;
    public List<ProtoCrewMember> GetVesselCrew() => parts.SelectMany(p => p.protoModuleCrew).ToList();
    public int GetCrewCount() => GetVesselCrew().Count;
    /// <summary>Tonnes: the parts' dry masses and their resources (amount times density).</summary>
    public float GetTotalMass() => parts.Sum(p => (p.partInfo?.mass ?? 0f) + (float)p.Resources.Sum(r => r.amount * (r.info?.density ?? 0f)));

    internal void Place()
    {
        Vector3d pos = mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
        // The proto vessel's saved rotation is not applied here, so the vessel always stands with
        // its up along the surface normal, whereas KSP restores a loaded vessel's saved rotation.
        transform.SetPositionAndRotation(pos, Quaternion.FromToRotation(Vector3.up, mainBody.GetSurfaceNVector(latitude, longitude)));
    }

    /// <summary>Crew models inside the parts: nothing is drawn in the stand-in.</summary>
    public void DespawnCrew() { }
    public void SpawnCrew() { }
    public void CrewListSetDirty() { }

    /// <summary>Writes the vessel's state (position, situation, crew, resources) into its proto vessel.</summary>
    public ProtoVessel BackupVessel()
    {
        // With no proto vessel this gives null, where KSP builds a new ProtoVessel from the live
        // vessel.
        if (protoVessel == null) return null;
        protoVessel.vesselName = vesselName; protoVessel.latitude = latitude; protoVessel.longitude = longitude; protoVessel.altitude = altitude;
        protoVessel.situation = situation; protoVessel.landed = Landed; protoVessel.splashed = Splashed;
        for (int i = 0; i < parts.Count && i < protoVessel.protoPartSnapshots.Count; i++) parts[i].Backup(protoVessel.protoPartSnapshots[i]);
        return protoVessel;
    }

    /// <summary>Destroys the vessel and drops it from the game; its crew are gone with it.</summary>
    public void Die()
    {
        foreach (ProtoCrewMember k in GetVesselCrew()) k.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
        FlightGlobals.Vessels.Remove(this);
        if (protoVessel != null) HighLogic.CurrentGame?.flightState.protoVessels.Remove(protoVessel);
        if (FlightGlobals.ActiveVessel == this) FlightGlobals.ActiveVessel = FlightGlobals.VesselsLoaded.FirstOrDefault();
        loaded = false;
        Destroy(gameObject);
    }
    public override string ToString() => vesselName;
}

public class ProtoPartResourceSnapshot
{
    public string resourceName;
    public double amount, maxAmount;
    public bool flowState = true;
}

public class ProtoPartSnapshot
{
    public string partName;
    public uint flightID;
    public List<string> crew = new List<string>();
    public List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();
    public ConfigNode node;
}

/// <summary>A vessel in the save (a VESSEL node); Load makes it a live Vessel in flight.</summary>
public class ProtoVessel
{
    public Guid vesselID;
    public string vesselName = "";
    public VesselType vesselType;
    public Vessel.Situations situation;
    public bool landed, splashed;
    public double latitude, longitude, altitude, height;
    public Quaternion rotation = Quaternion.identity;
    public CelestialBody referenceBody;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
    public Vessel vesselRef;
    readonly ConfigNode node;

    public ProtoVessel(ConfigNode node, Game game)
    {
        this.node = node;
        string pid = node.GetValue("pid");
        vesselID = string.IsNullOrEmpty(pid) ? Guid.NewGuid() : new Guid(pid);
        vesselName = node.GetValue("name") ?? "";
        vesselType = Parse(node.GetValue("type"), VesselType.Ship);
        situation = Parse(node.GetValue("sit"), Vessel.Situations.LANDED);
        node.TryGetValue("landed", ref landed);
        node.TryGetValue("splashed", ref splashed);
        node.TryGetValue("lat", ref latitude);
        node.TryGetValue("lon", ref longitude);
        node.TryGetValue("alt", ref altitude);
        node.TryGetValue("hgt", ref height);
        string rot = node.GetValue("rot");
        if (rot != null) rotation = KSPUtil.ParseQuaternion(rot);
        int body = 1;
        // Only REF is read from the ORBIT node, and Load then places the vessel from lat, lon and
        // alt and gives it no orbit, where KSP moves an orbiting vessel along its orbital
        // elements.
        node.GetNode("ORBIT")?.TryGetValue("REF", ref body);
        referenceBody = body >= 0 && body < FlightGlobals.Bodies.Count ? FlightGlobals.Bodies[body] : FlightGlobals.GetHomeBody();
        foreach (ConfigNode p in node.GetNodes("PART"))
        {
            var s = new ProtoPartSnapshot { partName = p.GetValue("name") ?? "", node = p };
            p.TryGetValue("uid", ref s.flightID);
            s.crew.AddRange(p.GetValues("crew"));
            foreach (ConfigNode r in p.GetNodes("RESOURCE"))
            {
                var res = new ProtoPartResourceSnapshot { resourceName = r.GetValue("name") ?? "" };
                r.TryGetValue("amount", ref res.amount);
                r.TryGetValue("maxAmount", ref res.maxAmount);
                r.TryGetValue("flowState", ref res.flowState);
                s.resources.Add(res);
            }
            protoPartSnapshots.Add(s);
        }
    }

    static T Parse<T>(string s, T fallback) where T : struct { T v; return s != null && Enum.TryParse(s, true, out v) ? v : fallback; }

    /// <summary>The VESSEL node with this proto vessel's current values.</summary>
    public ConfigNode Save()
    {
        if (vesselRef != null) vesselRef.BackupVessel();
        node.SetValue("pid", vesselID.ToString("N"), true);
        node.SetValue("name", vesselName, true);
        node.SetValue("type", vesselType.ToString(), true);
        node.SetValue("sit", situation.ToString(), true);
        node.SetValue("landed", landed, true);
        node.SetValue("splashed", splashed, true);
        node.SetValue("lat", latitude, true);
        node.SetValue("lon", longitude, true);
        node.SetValue("alt", altitude, true);
        node.SetValue("hgt", height, true);
        node.SetValue("rot", KSPUtil.WriteQuaternion(rotation), true);
        node.RemoveNodes("PART");
        foreach (ProtoPartSnapshot s in protoPartSnapshots)
        {
            ConfigNode p = s.node;
            p.RemoveValues("crew");
            foreach (string k in s.crew) p.AddValue("crew", k);
            p.RemoveNodes("RESOURCE");
            foreach (ProtoPartResourceSnapshot r in s.resources)
            {
                ConfigNode rn = p.AddNode("RESOURCE");
                rn.AddValue("name", r.resourceName);
                rn.AddValue("amount", r.amount);
                rn.AddValue("maxAmount", r.maxAmount);
                rn.AddValue("flowState", r.flowState);
            }
            node.AddNode(p);
        }
        return node;
    }

    /// <summary>Makes the live vessel: a GameObject on its body with one Part per PART node, crew from the roster.</summary>
    public Vessel Load()
    {
        if (vesselRef != null) return vesselRef;
        var go = new GameObject(vesselName);
        Vessel v = go.AddComponent<Vessel>();
        v.id = vesselID; v.vesselName = vesselName; v.vesselType = vesselType; v.situation = situation;
        v.Landed = landed || situation == Vessel.Situations.LANDED || situation == Vessel.Situations.PRELAUNCH;
        v.Splashed = splashed || situation == Vessel.Situations.SPLASHED;
        v.latitude = latitude; v.longitude = longitude; v.altitude = altitude; v.mainBody = referenceBody;
        v.protoVessel = this;
        v.loaded = true;
        vesselRef = v;
        foreach (ProtoPartSnapshot s in protoPartSnapshots) v.parts.Add(Part.Make(v, s));
        v.Place();
        FlightGlobals.Vessels.Add(v);
        return v;
    }

    public static ConfigNode CreateVesselNode(string vesselName, VesselType type, Orbit orbit, int activeStage, ConfigNode[] partNodes, params ConfigNode[] additionalNodes)
    {
        var n = new ConfigNode("VESSEL");
        n.AddValue("pid", Guid.NewGuid().ToString("N"));
        n.AddValue("name", vesselName);
        n.AddValue("type", type.ToString());
        n.AddValue("sit", Vessel.Situations.ORBITING.ToString());
        n.AddValue("landed", "False");
        n.AddValue("splashed", "False");
        n.AddValue("lat", 0);
        n.AddValue("lon", 0);
        n.AddValue("alt", orbit.semiMajorAxis - (orbit.referenceBody?.Radius ?? 0));
        n.AddValue("hgt", -1);
        n.AddValue("rot", "0,0,0,1");
        n.AddValue("stg", activeStage);
        ConfigNode o = n.AddNode("ORBIT");
        o.AddValue("SMA", orbit.semiMajorAxis);
        o.AddValue("ECC", orbit.eccentricity);
        o.AddValue("INC", orbit.inclination);
        o.AddValue("LPE", orbit.argumentOfPeriapsis);
        o.AddValue("LAN", orbit.LAN);
        o.AddValue("MNA", orbit.meanAnomalyAtEpoch);
        o.AddValue("EPH", orbit.epoch);
        o.AddValue("REF", Math.Max(0, FlightGlobals.Bodies.IndexOf(orbit.referenceBody)));
        foreach (ConfigNode p in partNodes) n.AddNode(p);
        foreach (ConfigNode a in additionalNodes) n.AddNode(a);
        return n;
    }

    public static ConfigNode CreatePartNode(string partName, uint flightId, params ProtoCrewMember[] crew)
    {
        var n = new ConfigNode("PART");
        n.AddValue("name", partName);
        n.AddValue("uid", flightId);
        foreach (ProtoCrewMember k in crew) n.AddValue("crew", k.name);
        AvailablePart ap = PartLoader.getPartInfoByName(partName);
        foreach (ConfigNode r in ap?.resources ?? new ConfigNode[0]) n.AddNode(r.CreateCopy());
        return n;
    }

    public static ConfigNode CreateDiscoveryNode(DiscoveryLevels level, UntrackedObjectClass size, double lifeTime, double maxLifetime)
    {
        var n = new ConfigNode("DISCOVERY");
        n.AddValue("state", (int)level);
        n.AddValue("lifetime", lifeTime);
        n.AddValue("refTime", maxLifetime);
        n.AddValue("size", (int)size);
        return n;
    }
}

public static class ShipConstruction
{
    /// <summary>A flight id no part in the flight state has yet.</summary>
    public static uint GetUniqueFlightID(FlightState state)
    {
        var used = new HashSet<uint>(state.protoVessels.SelectMany(v => v.protoPartSnapshots).Select(p => p.flightID));
        uint id = (uint)new System.Random().Next(1, int.MaxValue);
        while (used.Contains(id)) id++;
        return id;
    }
}

public class ExperienceTrait
{
    public string Title = "";
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public enum KerbalType { Crew, Applicant, Unowned, Tourist }
    public string name = "", trait = "Pilot";
    public int experienceLevel;
    public RosterStatus rosterStatus;
    public KerbalType type;
    public ExperienceTrait experienceTrait;
    readonly ConfigNode node;
    public ProtoCrewMember(ConfigNode n)
    {
        node = n;
        name = n.GetValue("name") ?? "";
        trait = n.GetValue("trait") ?? trait;
        n.TryGetValue("experienceLevel", ref experienceLevel);
        Enum.TryParse(n.GetValue("state") ?? "Available", true, out rosterStatus);
        Enum.TryParse(n.GetValue("type") ?? "Crew", true, out type);
        experienceTrait = new ExperienceTrait { Title = trait };
    }
    public ConfigNode Save()
    {
        node.SetValue("name", name, true);
        node.SetValue("type", type.ToString(), true);
        node.SetValue("trait", trait, true);
        node.SetValue("state", rosterStatus.ToString(), true);
        node.SetValue("experienceLevel", experienceLevel, true);
        return node;
    }
    public override string ToString() => name;
}

public class KerbalRoster
{
    readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public ProtoCrewMember this[string name] => crew.FirstOrDefault(k => k.name == name);
    public IEnumerable<ProtoCrewMember> Crew => crew;
    public void Add(ProtoCrewMember k) { crew.Add(k); }
}

public class PartResourceDefinition
{
    public string name = "", displayName = "";
    public float density;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance;
    public readonly List<PartResourceDefinition> resourceDefinitions = new List<PartResourceDefinition>();
    public PartResourceDefinition GetDefinition(string name) => resourceDefinitions.FirstOrDefault(d => d.name == name);

    /// <summary>From the RESOURCE_DEFINITION nodes in GameData.</summary>
    internal static void Load(GameDatabase db)
    {
        Instance = new PartResourceLibrary();
        foreach (ConfigNode n in db.GetConfigNodes("RESOURCE_DEFINITION"))
        {
            var d = new PartResourceDefinition { name = n.GetValue("name") ?? "" };
            d.displayName = n.GetValue("displayName") ?? d.name;
            n.TryGetValue("density", ref d.density);
            Instance.resourceDefinitions.Add(d);
        }
    }
}

public class AvailablePart
{
    public string name = "", title = "";
    public float mass;
    public int CrewCapacity;
    public Part partPrefab;
    public ConfigNode partConfig;
    internal ConfigNode[] resources => partConfig?.GetNodes("RESOURCE") ?? new ConfigNode[0];
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.FirstOrDefault(p => p.name == name);

    /// <summary>From the PART nodes in GameData; each part's prefab has a "model" child, a 1.25 m box with its collider.</summary>
    internal static void Load(GameDatabase db)
    {
        LoadedPartsList = new List<AvailablePart>();
        foreach (ConfigNode n in db.GetConfigNodes("PART"))
        {
            var ap = new AvailablePart { name = (n.GetValue("name") ?? "").Replace('_', '.'), partConfig = n };
            ap.title = n.GetValue("title") ?? ap.name;
            n.TryGetValue("mass", ref ap.mass);
            n.TryGetValue("CrewCapacity", ref ap.CrewCapacity);
            var go = new GameObject(ap.name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            ap.partPrefab = go.AddComponent<Part>();
            ap.partPrefab.partInfo = ap;
            ap.partPrefab.CrewCapacity = ap.CrewCapacity;
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>();
            model.AddComponent<MeshRenderer>().meshSize = Vector3.one * 1.25f;
            model.AddComponent<BoxCollider>().size = Vector3.one * 1.25f;
            foreach (ConfigNode m in n.GetNodes("MODULE"))
                if ((m.GetValue("name") ?? "").StartsWith("ModuleDeployable", StringComparison.Ordinal))
                {
                    var dep = go.AddComponent<ModuleDeployablePart>();
                    dep.animationName = m.GetValue("animationName") ?? "";
                }
            LoadedPartsList.Add(ap);
        }
    }
}

public class KSPEvent : Attribute
{
    public string guiName = "";
    public bool guiActive, guiActiveUnfocused, active = true;
    public float unfocusedRange = 2f;
}

public delegate void BaseEventDelegate();

/// <summary>One entry of a part's right-click menu; the host runner lists the active ones and invokes one by guiName.</summary>
public class BaseEvent
{
    readonly BaseEventDelegate callback;
    public readonly string name;
    public string guiName;
    public bool guiActive, guiActiveUnfocused, active;
    public BaseEvent(BaseEventList list, string name, BaseEventDelegate callback, KSPEvent attr)
    {
        this.name = name;
        this.callback = callback;
        guiName = attr.guiName; guiActive = attr.guiActive; guiActiveUnfocused = attr.guiActiveUnfocused; active = attr.active;
    }
    public void Invoke() { callback(); }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    readonly List<BaseEvent> events = new List<BaseEvent>();
    public BaseEvent this[string name] => events.FirstOrDefault(e => e.name == name);
    public void Add(BaseEvent e) { events.Add(e); }
    public IEnumerator<BaseEvent> GetEnumerator() => events.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => events.GetEnumerator();
}

public class PartResource
{
    public string resourceName = "";
    public double amount, maxAmount;
    public bool flowState = true;
    public PartResourceDefinition info;
}

public class PartResourceList : IEnumerable<PartResource>
{
    readonly List<PartResource> list = new List<PartResource>();
    public PartResource Get(string name) => list.FirstOrDefault(r => r.resourceName == name);
    public void Add(PartResource r) { list.Add(r); }
    public IEnumerator<PartResource> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class PartModule : MonoBehaviour { }
public class ModuleDeployablePart : PartModule
{
    public string animationName = "";
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public Vessel vessel;
    public int CrewCapacity;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public PartResourceList Resources = new PartResourceList();
    public BaseEventList Events = new BaseEventList();
    public string partName => partInfo?.name ?? name;
    public T FindModuleImplementing<T>() where T : class => GetComponents<T>().FirstOrDefault();
    /// <summary>
    /// CrewCapacity is not consulted and rosterStatus is left unchanged, so a part can take more
    /// crew than it has seats, where KSP seats a kerbal only in a free seat.
    /// </summary>
    public void AddCrewmember(ProtoCrewMember k) { if (!protoModuleCrew.Contains(k)) protoModuleCrew.Add(k); }
    public void RemoveCrewmember(ProtoCrewMember k) { protoModuleCrew.Remove(k); }

    internal static Part Make(Vessel v, ProtoPartSnapshot s)
    {
        AvailablePart ap = PartLoader.getPartInfoByName(s.partName);
        GameObject go = ap != null ? Instantiate(ap.partPrefab.gameObject, v.transform, false) : new GameObject(s.partName);
        go.name = s.partName;
        go.SetActive(true);
        Part p = go.GetComponent<Part>() ?? go.AddComponent<Part>();
        p.partInfo = ap; p.vessel = v; p.CrewCapacity = ap?.CrewCapacity ?? 0;
        p.protoModuleCrew = new List<ProtoCrewMember>();
        p.Resources = new PartResourceList();
        p.Events = new BaseEventList();
        foreach (string name in s.crew)
        {
            ProtoCrewMember k = HighLogic.CurrentGame?.CrewRoster[name];
            if (k != null) p.protoModuleCrew.Add(k);
        }
        foreach (ProtoPartResourceSnapshot r in s.resources)
            p.Resources.Add(new PartResource { resourceName = r.resourceName, amount = r.amount, maxAmount = r.maxAmount, flowState = r.flowState, info = PartResourceLibrary.Instance?.GetDefinition(r.resourceName) });
        return p;
    }

    internal void Backup(ProtoPartSnapshot s)
    {
        s.crew = protoModuleCrew.Select(k => k.name).ToList();
        s.resources = Resources.Select(r => new ProtoPartResourceSnapshot { resourceName = r.resourceName, amount = r.amount, maxAmount = r.maxAmount, flowState = r.flowState }).ToList();
    }
}

/// <summary>A stock set-piece (KSC buildings and the like); the stand-in's worlds have none.</summary>
public class PQSCity : MonoBehaviour { }
public class PQSCity2 : MonoBehaviour { }
