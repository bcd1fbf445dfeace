/*
 * Keeps the colonies, placed structures and links of a game in one scenario module, and a small
 * settings store. OnLoad rebuilds the three lists from the save, upgrades older colonies through
 * StorageVersion 1, 2 and 3, and repairs crew assignments. In flight, Start builds zone visuals
 * and spawns every stored object, then two coroutines wait for the flight scene to be ready before
 * drawing links and restoring anchors. Update runs the economy at most every half second of
 * unscaled time, followed by vessel link upkeep and pillar updates, each inside its own try. Every
 * change to Objects bumps ObjectsVersion. ColonySettings reads its key/value file once, on first
 * use, and writes it back only through Save.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Keeps founded colonies and placed structures between flight scenes, and
    /// runs their economy twice a second.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.SPACECENTER, GameScenes.EDITOR)]
    public class ColonyScenario : ScenarioModule
    {
        /// <summary>
        /// Set in OnAwake and cleared in OnDestroy only while it still points at this instance, so
        /// a late teardown of an old scenario can't null out a newer one.
        /// </summary>
        public static ColonyScenario Instance { get; private set; }

        /// <summary>
        /// Links and objects refer to colonies by ColonyId, and links name their ends by object Id
        /// strings, so lookups here go through these lists rather than references.
        /// </summary>
        public readonly List<ColonyData> Colonies = new List<ColonyData>();
        public readonly List<PlacedObjectData> Objects = new List<PlacedObjectData>();
        public readonly List<ColonyLink> Links = new List<ColonyLink>();

        /// <summary>Increases whenever Objects gains or loses an item; UI pickers watch it to stay fresh.</summary>
        public int ObjectsVersion;

        /// <summary>
        /// Compared with Time.unscaledTime, so the half-second tick follows real time and ignores
        /// Unity's time scale.
        /// </summary>
        private float nextEconomyTick;

        public override void OnAwake()
        {
            base.OnAwake();
            Instance = this;
        }

        public override void OnLoad(ConfigNode node)
        {
            // Cleared first so that loading into an instance that already holds data replaces the
            // lists instead of appending duplicates.
            Colonies.Clear();
            Objects.Clear();
            Links.Clear();

            // The key is written only when the cheat is on, so a save without it leaves cheats
            // false.
            bool cheats = false;
            node.TryGetValue("cheatInfiniteResources", ref cheats);
            ColonyCheats.InfiniteResources = cheats;

            foreach (ConfigNode colonyNode in node.GetNodes("COLONY"))
            {
                Colonies.Add(ColonyData.Load(colonyNode));
            }
            foreach (ConfigNode objectNode in node.GetNodes("OBJECT"))
            {
                Objects.Add(PlacedObjectData.Load(objectNode));
            }
            foreach (ConfigNode linkNode in node.GetNodes("LINK"))
            {
                Links.Add(ColonyLink.Load(linkNode));
            }

            // Colonies that predate structures moved their cached resources into a
            // cache now; place one beside each so the amounts carry over.
            foreach (ColonyData colony in Colonies)
            {
                // Colonies at version 2 or above already have their cache; any below 2 get one
                // here.
                if (colony.StorageVersion >= 2)
                {
                    continue;
                }
                // spawn is false because nothing is placed in the scene yet; Start later spawns
                // every object whose Instance is null, the new cache included. If creation fails,
                // the version stays below 2 and the move is tried again on the next load.
                if (CreateSupplyCache(colony, colony.Resources, spawn: false) != null)
                {
                    colony.StorageVersion = 2;
                    Debug.Log("[ConstellationColonies] Moved " + colony.Name + "'s resources into a Supply Cache.");
                }
            }

            // Runs after the cache pass, so a colony moved from version 1 to 2 above also gets its
            // kits and reaches 3 in the same load.
            foreach (ColonyData colony in Colonies)
            {
                if (colony.StorageVersion == 2)
                {
                    ColonyCosts.GrantStartingKits(this, colony);
                    colony.StorageVersion = 3;
                }
            }

            // Flush runs only when KeepAssigned reports that it changed something.
            bool crewFixed = ColonyCrew.KeepAssigned(this);
            if (crewFixed)
            {
                ColonyCrew.Flush(this);
            }

            // Pickers watching ObjectsVersion refresh against the freshly loaded list.
            ObjectsVersion++;
        }

        public override void OnSave(ConfigNode node)
        {
            // One last economy pass so the values written below are current even
            // if no update happened since the last tick.
            RunEconomy();

            // Written only when true, which matches OnLoad treating a missing key as false.
            if (ColonyCheats.InfiniteResources)
            {
                node.AddValue("cheatInfiniteResources", "True");
            }
            foreach (ColonyData colony in Colonies)
            {
                node.AddNode(colony.Save());
            }
            foreach (PlacedObjectData item in Objects)
            {
                node.AddNode(item.Save());
            }
            foreach (ColonyLink link in Links)
            {
                node.AddNode(link.Save());
            }
        }

        private void Update()
        {
            // Example: a tick at 10.0 s sets the next one for 10.5 s, and frames before that
            // return here. A long gap runs one tick and schedules from the current time, so missed
            // ticks are not caught up.
            if (Time.unscaledTime < nextEconomyTick)
            {
                return;
            }
            nextEconomyTick = Time.unscaledTime + 0.5f;

            // Costs should draw on a colony's reserves as they're generated, not
            // minutes later when someone saves, so this runs often.
            RunEconomy();

            // Separate from RunEconomy so a failure there can't take the link
            // repair down with it.
            try { ColonyVessels.Maintain(this); }
            catch (System.Exception e) { Debug.LogError("[ConstellationColonies] Vessel link update failed: " + e); }

            // Also wrapped on its own, so a pillar failure neither stops nor is stopped by the
            // steps before it.
            try { ColonyPillars.Update(this); }
            catch (System.Exception e) { Debug.LogError("[ConstellationColonies] Pillar update failed: " + e); }
        }

        private void RunEconomy()
        {
            // No Planetarium means there is no universal time to advance colonies to, so the pass
            // is skipped.
            if (Planetarium.fetch == null)
            {
                return;
            }
            try { ColonyEconomy.UpdateAll(this, Planetarium.GetUniversalTime()); }
            catch (System.Exception e) { Debug.LogError("[ConstellationColonies] Colony update failed: " + e); }
        }

        private void Start()
        {
            // The count is evaluated only so that any exception from reaching the registry is
            // logged here and Start carries on.
            try { AddonRegistry.All.Count.ToString(); }
            catch (System.Exception e) { Debug.LogError("[ConstellationColonies] Add-on check failed: " + e); }

            if (!HighLogic.LoadedSceneIsFlight)
            {
                return;
            }

            // Each flight scene starts with zones and links hidden; SetZonesVisible turns them on.
            ZoneVisual.ShowAll = false;
            LinkVisual.ShowAll = false;
            foreach (ColonyData colony in Colonies)
            {
                // Only colonies without a zone get one, so a zone already built by FoundColony
                // isn't duplicated.
                if (colony.Zone == null)
                {
                    ZoneVisual.Build(colony);
                }
            }

            foreach (PlacedObjectData item in Objects)
            {
                if (item.Instance == null)
                {
                    ColonyObjectFactory.Spawn(item);
                }
            }

            // Tells pickers that spawned instances now exist.
            ObjectsVersion++;

            // Let spawned parts settle before drawing the links between them.
            StartCoroutine(BuildLinkVisuals());

            // Re-create any anchor that went missing.
            StartCoroutine(EnsureAnchors());
        }

        /// <summary>Links are drawn once the flight scene is ready and a moment has passed.</summary>
        private IEnumerator BuildLinkVisuals()
        {
            // Polls once per frame until FlightGlobals is ready, then waits one more second before
            // drawing.
            while (!FlightGlobals.ready)
            {
                yield return null;
            }
            yield return new WaitForSeconds(1f);

            foreach (ColonyLink link in Links)
            {
                RefreshLink(link);
            }
        }

        /// <summary>Restores the anchor a colony's grounding depends on, if
        /// it has gone missing.</summary>
        private IEnumerator EnsureAnchors()
        {
            while (!FlightGlobals.ready)
            {
                yield return null;
            }
            // Waits two seconds, a second longer than BuildLinkVisuals, so anchors are checked
            // after the links are drawn.
            yield return new WaitForSeconds(2f);

            // Iterates a copy so that changes to Colonies during the pass can't break the
            // enumeration.
            foreach (ColonyData colony in Colonies.ToList())
            {
                string error;
                // A failure is only logged; the loop moves on to the next colony.
                if (!ColonyAnchors.Ensure(colony, out error))
                {
                    Debug.LogWarning("[ConstellationColonies] " + colony.Name + ": " + error);
                }
            }
        }

        /// <summary>The altitude of a colony's site: its stored Altitude, which the terrain gave when it was founded;
        /// over an ocean, unless allowNegative, no lower than sea level.</summary>
        public double TrustedAltitude(ColonyData colony, bool allowNegative)
        {
            CelestialBody body = FlightGlobals.GetBodyByName(colony.Body);
            // Example: stored Altitude of -12 on a body with an ocean gives 0, unless
            // allowNegative; a body without an ocean, or one not found by name, gives -12
            // unchanged.
            return !allowNegative && body != null && body.ocean && colony.Altitude < 0d ? 0d : colony.Altitude;
        }

        public ColonyData FindColonyAt(CelestialBody body, double lat, double lon)
        {
            foreach (ColonyData colony in Colonies)
            {
                if (colony.Body != body.bodyName)
                {
                    continue;
                }
                // Returns the first colony in list order whose zone contains the point, so where
                // zones overlap, the one founded or loaded earlier wins.
                if (ColonyRules.SurfaceDistance(body, colony.Latitude, colony.Longitude, lat, lon) <= colony.Radius)
                {
                    return colony;
                }
            }
            return null;
        }

        /// <summary>The colony whose zone is nearest a point within a margin, or null.</summary>
        public ColonyData FindColonyNear(CelestialBody body, double lat, double lon, double margin)
        {
            ColonyData best = null;
            double bestExtra = double.MaxValue;
            foreach (ColonyData colony in Colonies)
            {
                if (colony.Body != body.bodyName)
                {
                    continue;
                }
                // extra is the distance beyond the zone edge, negative inside the zone. Example:
                // Radius 100 and a distance of 130 give 30, which qualifies for a margin of 50.
                double extra = ColonyRules.SurfaceDistance(body, colony.Latitude, colony.Longitude, lat, lon) - colony.Radius;
                // Strictly less, so on a tie the earlier colony in the list is kept.
                if (extra <= margin && extra < bestExtra)
                {
                    best = colony;
                    bestExtra = extra;
                }
            }
            return best;
        }

        public IEnumerable<PlacedObjectData> ObjectsIn(ColonyData colony)
        {
            // Lazy query: it reads Objects when enumerated, so callers that remove objects while
            // walking it take a ToList first, as Abandon does.
            return Objects.Where(o => o.ColonyId == colony.Id);
        }

        public PlacedObjectData FindObject(string id)
        {
            foreach (PlacedObjectData o in Objects)
            {
                if (o.Id == id)
                {
                    return o;
                }
            }
            return null;
        }

        public IEnumerable<ColonyLink> LinksIn(ColonyData colony)
        {
            return Links.Where(l => l.ColonyId == colony.Id);
        }

        /// <summary>Every link that <paramref name="o"/> takes part in.</summary>
        public IEnumerable<ColonyLink> LinksOf(PlacedObjectData o)
        {
            return Links.Where(l => l.Touches(o.Id));
        }

        /// <summary>The link between two objects of the given kind, in either order.</summary>
        public ColonyLink FindLink(PlacedObjectData a, PlacedObjectData b, LinkKind kind)
        {
            // Same search as the string overload below, using the two objects' Ids.
            foreach (ColonyLink l in Links)
            {
                if (l.Kind == kind && l.Joins(a.Id, b.Id))
                {
                    return l;
                }
            }
            return null;
        }

        public int CountObjects(ColonyData colony)
        {
            return Objects.Count(o => o.ColonyId == colony.Id);
        }

        public void SetZonesVisible(bool visible)
        {
            ZoneVisual.ShowAll = visible;
            foreach (ColonyData colony in Colonies)
            {
                if (colony.Zone != null)
                {
                    colony.Zone.SetActive(visible);
                }
            }
            LinkVisual.ShowAll = visible;
            foreach (ColonyLink link in Links)
            {
                if (link.Visual != null)
                {
                    link.Visual.SetActive(visible);
                }
            }
        }

        public void FoundColony(ColonyData colony)
        {
            // A negative LastUpdateUT marks a colony never updated; seeding it with FoundedUT
            // makes the first economy pass count from founding.
            if (colony.LastUpdateUT < 0) colony.LastUpdateUT = colony.FoundedUT;
            // New colonies start at the current storage version, so the OnLoad upgrades never
            // apply to them.
            colony.StorageVersion = 3;
            Colonies.Add(colony);
            if (HighLogic.LoadedSceneIsFlight)
            {
                ZoneVisual.Build(colony);
            }
            // The cache is spawned only in flight; in other scenes it waits in Objects for Start
            // to spawn it.
            CreateSupplyCache(colony, colony.Resources, spawn: HighLogic.LoadedSceneIsFlight);
            ColonyEvents.RaiseColonyFounded(colony);
        }

        /// <summary>
        /// Places the free structure beside a colony that takes over its storage
        /// role, and carries any resources the colony was already holding into it.
        /// Returns null when that didn't leave the colony with anywhere to store.
        /// </summary>
        public PlacedObjectData CreateSupplyCache(ColonyData colony, ColonyResourceStore source, bool spawn)
        {
            // Uses the first registered structure flagged for starting supplies; without one, or
            // without a body, no cache is made and null is returned.
            StructureDefinition cacheDef = StructureRegistry.All.FirstOrDefault(s => s.StartingSupplies);
            CelestialBody body = FlightGlobals.fetch != null ? FlightGlobals.GetBodyByName(colony.Body) : null;
            if (cacheDef == null || body == null)
            {
                Debug.LogWarning("[ConstellationColonies] No structure with startingSupplies = true; "
                    + colony.Name + " gets no Supply Cache.");
                return null;
            }

            double lat, lon;
            // Placed on heading 180 from the centre, at 40% of Radius but never over 25. Example:
            // Radius 40 gives 16, and Radius 100 gives 25.
            ColonyRules.Offset(body, colony.Latitude, colony.Longitude, 180.0,
                System.Math.Min(25.0, colony.Radius * 0.4), out lat, out lon);

            string shape = ColonyObjectFactory.StructureShape(cacheDef);
            // Altitude adds half the shape's height at size 1 to the colony altitude so the model
            // is not buried, and NeedsGrounding leaves the final settling to grounding.
            var cache = new PlacedObjectData
            {
                ColonyId = colony.Id, Shape = shape, Body = colony.Body,
                Latitude = lat, Longitude = lon,
                Altitude = colony.Altitude + ColonyObjectFactory.HalfHeight(shape, 1f),
                Size = 1f, Color = Color.white,
                ModelScale = cacheDef.EffectiveScale, NeedsGrounding = true
            };

            // Capacities first, so the resources below have room to go into.
            var placed = new List<PlacedObjectData> { cache };
            // The cache comes first in placed, so moved resources fill it before any existing
            // structure.
            ColonyEconomy.ApplyCapacities(cache, cacheDef);
            foreach (PlacedObjectData existing in ObjectsIn(colony))
            {
                // Objects whose shape maps to no structure definition hold no storage and are left
                // out.
                StructureDefinition def = ColonyObjectFactory.StructureFor(existing.Shape);
                if (def == null) continue;
                ColonyEconomy.ApplyCapacities(existing, def);
                placed.Add(existing);
            }

            // Example: 500 units in the source, 300 free in the cache and 400 in an existing store
            // put 300 in the cache and 200 in the store. Any amount left once every store is full
            // is not placed anywhere.
            foreach (var kv in source.Stocks)
            {
                double remaining = kv.Value.Amount;
                foreach (PlacedObjectData store in placed)
                {
                    if (remaining <= 0) break;
                    ResourceStock stock = store.Resources.Get(kv.Key);
                    // A store with no stock for this resource is skipped.
                    if (stock == null) continue;
                    double moved = System.Math.Min(remaining, stock.Free);
                    stock.Amount += moved;
                    remaining -= moved;
                }
            }

            // Added only after the distribution, so ObjectsIn above didn't see the cache and
            // couldn't fill it twice.
            Objects.Add(cache);
            if (spawn) ColonyObjectFactory.Spawn(cache);
            ObjectsVersion++;
            ColonyEvents.RaiseBuildingPlaced(colony, cache);
            return cache;
        }

        /// <summary>Deletes a colony and everything in it.</summary>
        public void Abandon(ColonyData colony)
        {
            // Abandoning fires before anything is removed and Abandoned after. The colony stays in
            // Colonies while its objects go, so each Remove still raises BuildingRemoved.
            ColonyEvents.RaiseColonyAbandoning(colony);
            // A copy, because Remove edits Objects.
            foreach (var o in ObjectsIn(colony).ToList())
            {
                Remove(o);
            }
            if (colony.Zone != null)
            {
                UnityEngine.Object.Destroy(colony.Zone);
            }
            // Cleared even when already null, so nothing keeps a destroyed zone.
            colony.Zone = null;
            Colonies.Remove(colony);
            ColonyEvents.RaiseColonyAbandoned(colony);
        }

        public PlacedObjectData Add(PlacedObjectData data)
        {
            // Spawns whatever scene is loaded, unlike CreateSupplyCache, which spawns only on
            // request.
            Objects.Add(data);
            ColonyObjectFactory.Spawn(data);
            ObjectsVersion++;

            // The placed event fires only when the object's ColonyId matches a known colony.
            ColonyData colony = Colonies.FirstOrDefault(c => c.Id == data.ColonyId);
            if (colony != null)
            {
                ColonyEvents.RaiseBuildingPlaced(colony, data);
            }

            return data;
        }

        // --- Links ---------------------------------------------------------

        /// <summary>The link of a kind already joining two things, if one exists.</summary>
        public ColonyLink FindLink(string a, string b, LinkKind kind)
        {
            foreach (ColonyLink l in Links)
            {
                if (l.Kind == kind && l.Joins(a, b))
                {
                    return l;
                }
            }
            return null;
        }

        public ColonyLink AddVesselLink(ColonyData c, PlacedObjectData building, Vessel v, LinkKind kind)
        {
            // Added without checking for an existing link; FindLink answers that. The far end is
            // the string ColonyVessels.EndFor gives for the vessel.
            var link = new ColonyLink { ColonyId = c.Id, Kind = kind, A = building.Id, B = ColonyVessels.EndFor(v) };
            Links.Add(link);
            RefreshLink(link);
            return link;
        }

        public ColonyLink AddLink(ColonyData c, PlacedObjectData a, PlacedObjectData b, LinkKind kind)
        {
            var link = new ColonyLink { ColonyId = c.Id, Kind = kind, A = a.Id, B = b.Id };
            Links.Add(link);
            RefreshLink(link);
            return link;
        }

        public void RemoveLink(ColonyLink l)
        {
            // The beam is destroyed before the link leaves the list.
            LinkVisual.Destroy(l);
            Links.Remove(l);
        }

        /// <summary>Rebuilds a link's beam from the current positions of its ends.</summary>
        public void RefreshLink(ColonyLink l)
        {
            // Outside flight no beam is built; BuildLinkVisuals draws all links once a flight
            // scene is ready.
            if (!HighLogic.LoadedSceneIsFlight)
            {
                return;
            }
            if (l.ToVessel)
            {
                // A vessel that has left the area unloads; its beam comes back
                // when it does. The link itself persists either way.
                Vessel v = ColonyVessels.Find(l.B);
                // A vessel that is not found or not loaded gets no beam now.
                if (v != null && v.loaded)
                {
                    LinkVisual.BuildToVessel(l, FindObject(l.A), v);
                }
                return;
            }
            LinkVisual.Build(l, FindObject(l.A), FindObject(l.B));
        }

        public void Remove(PlacedObjectData d)
        {
            // Links go first, from a copy, since RemoveLink edits Links and no link should be left
            // naming an object that is gone.
            foreach (ColonyLink link in LinksOf(d).ToList())
            {
                RemoveLink(link);
            }
            if (d.Instance != null)
            {
                UnityEngine.Object.Destroy(d.Instance);
            }
            d.Instance = null;
            // ObjectsVersion is bumped either way, but the event fires only if the object was in
            // the list and its colony still exists.
            bool removed = Objects.Remove(d);
            ObjectsVersion++;

            ColonyData colony = Colonies.FirstOrDefault(c => c.Id == d.ColonyId);
            if (removed && colony != null)
            {
                ColonyEvents.RaiseBuildingRemoved(colony, d);
            }
        }

        /// <summary>
        /// Destroys only the scene objects and clears the references to them; the data lists stay
        /// intact, so a later Start can spawn and build everything again.
        /// </summary>
        private void OnDestroy()
        {
            foreach (PlacedObjectData item in Objects)
            {
                if (item.Instance != null)
                {
                    UnityEngine.Object.Destroy(item.Instance);
                }
                item.Instance = null;
            }
            foreach (ColonyData colony in Colonies)
            {
                if (colony.Zone != null)
                {
                    UnityEngine.Object.Destroy(colony.Zone);
                }
                colony.Zone = null;
            }
            foreach (ColonyLink link in Links)
            {
                LinkVisual.Destroy(link);
            }
            ColonyPillars.Clear(true);

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }

    /// <summary>
    /// Player preferences, kept in a small config file next to the mod rather than
    /// in KSP's own settings so they travel with installs that copy GameData.
    ///
    /// Works with the key/value strings KSP itself uses, so anything that can read
    /// a ConfigNode can read these.
    /// </summary>
    public static class ColonySettings
    {
        /// <summary>
        /// Null until the first Load, which then fills it once for the session.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> values;

        private static string FilePath
        {
            get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/ConstellationColonies/PluginData/Settings.cfg"); }
        }

        private static void Load()
        {
            if (values != null)
            {
                return;
            }
            // Set before the file is read, so a missing or unreadable file still leaves an empty
            // dictionary and Load is not retried; a later Save then writes only the values set
            // since.
            values = new System.Collections.Generic.Dictionary<string, string>();
            try
            {
                if (!System.IO.File.Exists(FilePath))
                {
                    return;
                }
                ConfigNode node = ConfigNode.Load(FilePath);
                // Accepts values inside a COLONY_SETTINGS node, as Save writes them, or at the
                // root of the file.
                node = node?.GetNode("COLONY_SETTINGS") ?? node;
                if (node == null)
                {
                    return;
                }
                foreach (ConfigNode.Value v in node.values)
                {
                    values[v.name] = v.value;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ConstellationColonies] Couldn't read settings: " + e.Message);
            }
        }

        public static void Save()
        {
            // Nothing was read or set this session, so there is nothing to write.
            if (values == null)
            {
                return;
            }
            try
            {
                var root = new ConfigNode();
                ConfigNode node = root.AddNode("COLONY_SETTINGS");
                foreach (var kv in values)
                {
                    node.AddValue(kv.Key, kv.Value);
                }
                // Creates the PluginData folder if needed, since saving into a missing directory
                // would fail.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                root.Save(FilePath);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ConstellationColonies] Couldn't save settings: " + e.Message);
            }
        }

        public static bool GetBool(string key, bool fallback)
        {
            Load();
            string v;
            bool b;
            // An absent key or one that bool.TryParse rejects, such as "yes", gives fallback.
            return values.TryGetValue(key, out v) && bool.TryParse(v, out b) ? b : fallback;
        }

        public static void SetBool(string key, bool value)
        {
            Load();
            values[key] = value.ToString();
        }

        public static float GetFloat(string key, float fallback)
        {
            Load();
            string v;
            float f;
            return values.TryGetValue(key, out v)
                   && float.TryParse(v, System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture, out f)
                ? f : fallback;
        }

        public static void SetFloat(string key, float value)
        {
            Load();
            // "R" with the invariant culture round-trips the exact float and always uses a dot,
            // matching the invariant parse in GetFloat in any locale.
            values[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string GetString(string key, string fallback)
        {
            Load();
            string v;
            return values.TryGetValue(key, out v) ? v : fallback;
        }

        public static void SetString(string key, string value)
        {
            Load();
            // Null is stored as an empty string, so GetString then returns "" rather than its
            // fallback.
            values[key] = value ?? "";
        }
    }
}
