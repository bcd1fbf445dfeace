using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// The public surface for other mods: a small, dependency-free static class.
    /// Safe to call from anywhere. Everything returns null, empty lists or zero
    /// amounts instead of throwing when there's nothing there.
    ///
    /// ApiVersion is bumped when this surface gains members; a caller can guard
    /// with it before using a member that's newer than it knows.
    /// </summary>
    public static class ColonyAPI
    {
        /// <summary>The version of this API surface.</summary>
        public static int ApiVersion { get { return 1; } }

        /// <summary>The core version this build belongs to.</summary>
        public static string CoreVersion { get { return AddonRegistry.CoreVersion; } }

        /// <summary>True once colony data for the loaded save is available.</summary>
        public static bool Ready { get { return ColonyScenario.Instance != null; } }

        /// <summary>
        /// Read fresh on every call, so members follow the scenario as saves load and unload. It is
        /// null until colony data exists, and every member that needs it checks that first.
        /// </summary>
        static ColonyScenario S { get { return ColonyScenario.Instance; } }

        /// <summary>All colonies known for this save. Read-only view.</summary>
        public static IList<ColonyData> Colonies
        {
            // A read-only wrapper over the live list, not a copy: later changes to the colonies
            // show through, and callers can't add or remove entries.
            get { return S != null ? (IList<ColonyData>)S.Colonies.AsReadOnly() : new ColonyData[0]; }
        }

        /// <summary>The colony with this id, or null.</summary>
        public static ColonyData GetColony(string id)
        {
            if (S == null || id == null) return null;
            // Returns the first colony whose id matches, or null if none does.
            return S.Colonies.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>The colony zone covering a point on a body, or null.</summary>
        public static ColonyData ColonyAt(CelestialBody body, double latitude, double longitude)
        {
            if (S == null || body == null) return null;
            return S.FindColonyAt(body, latitude, longitude);
        }

        /// <summary>The colony whose zone is nearest a point (within margin degrees), or null.</summary>
        public static ColonyData ColonyNear(CelestialBody body, double latitude, double longitude, double margin)
        {
            if (S == null || body == null) return null;
            return S.FindColonyNear(body, latitude, longitude, margin);
        }

        /// <summary>The colony a vessel is over, or null. Useful for gating contracts/events/UI.</summary>
        public static ColonyData ColonyNear(Vessel v, double margin)
        {
            // A vessel with no main body yields null rather than a lookup.
            if (v == null || v.mainBody == null) return null;
            return ColonyNear(v.mainBody, v.latitude, v.longitude, margin);
        }

        /// <summary>The colony a building belongs to, or null.</summary>
        public static ColonyData ColonyOf(PlacedObjectData building)
        {
            if (building == null) return null;
            return GetColony(building.ColonyId);
        }

        /// <summary>The celestial body a colony stands on, or null if it can't be found.</summary>
        public static CelestialBody BodyOf(ColonyData c)
        {
            // FlightGlobals.fetch is null until the game's flight globals exist, so the body
            // lookup is skipped until then.
            if (c == null || FlightGlobals.fetch == null) return null;
            return FlightGlobals.GetBodyByName(c.Body);
        }

        /// <summary>Every building raised in a colony (anything with a structure behind it).</summary>
        public static List<PlacedObjectData> Buildings(ColonyData c)
        {
            if (S == null || c == null) return new List<PlacedObjectData>();
            // Objects whose shape has no structure definition aren't counted as buildings.
            return S.ObjectsIn(c).Where(o => ColonyObjectFactory.StructureFor(o.Shape) != null).ToList();
        }

        /// <summary>Every building in a colony whose structure has this name.</summary>
        public static List<PlacedObjectData> BuildingsNamed(ColonyData c, string structureName)
        {
            // DefinitionOf can't return null here, because Buildings already dropped every object
            // whose shape has no structure.
            return Buildings(c).Where(o => DefinitionOf(o).Name == structureName).ToList();
        }

        /// <summary>Every building in a colony carrying this structure tag.</summary>
        public static List<PlacedObjectData> BuildingsTagged(ColonyData c, string tag)
        {
            return Buildings(c).Where(o => DefinitionOf(o).HasTag(tag)).ToList();
        }

        /// <summary>Every building in this save with this structure tag, across all colonies.</summary>
        public static List<PlacedObjectData> BuildingsTagged(string tag)
        {
            // Colonies is empty when no save is loaded, so this gives an empty list then.
            return Colonies.SelectMany(c => BuildingsTagged(c, tag)).ToList();
        }

        /// <summary>The building with this id, wherever it is, or null.</summary>
        public static PlacedObjectData GetBuilding(string id)
        {
            if (S == null || id == null) return null;
            return S.FindObject(id);
        }

        /// <summary>The structure definition behind a building, or null if it has none.</summary>
        public static StructureDefinition DefinitionOf(PlacedObjectData building)
        {
            if (building == null) return null;
            return ColonyObjectFactory.StructureFor(building.Shape);
        }

        /// <summary>Look up a structure definition by name.</summary>
        public static StructureDefinition GetStructure(string name)
        {
            return StructureRegistry.Get(name);
        }

        /// <summary>Every structure definition in play, vanilla and modded.</summary>
        public static IList<StructureDefinition> Structures { get { return StructureRegistry.All; } }

        /// <summary>Every definition carrying a structure tag.</summary>
        public static List<StructureDefinition> StructuresTagged(string tag)
        {
            return StructureRegistry.All.Where(d => d.HasTag(tag)).ToList();
        }

        /// <summary>Whether a building's definition carries a structure tag.</summary>
        public static bool HasTag(PlacedObjectData building, string tag)
        {
            var def = DefinitionOf(building);
            return def != null && def.HasTag(tag);
        }

        /// <summary>A building's efficiency, or -1 if it has no state.</summary>
        public static double Efficiency(PlacedObjectData building)
        {
            var s = ColonyEconomy.StateOf(building);
            // -1 keeps "no state" apart from a real efficiency of zero.
            return s != null ? s.Efficiency : -1;
        }

        /// <summary>A resource definition by name (amounts are stored by name; resources registered by other mods are found too).</summary>
        public static ColonyResourceDefinition GetResource(string name)
        {
            return ColonyResourceRegistry.Get(name);
        }

        /// <summary>How much of a resource a colony holds, summed over its buildings.</summary>
        public static double Amount(ColonyData c, string resource)
        {
            if (S == null || c == null) return 0;
            return ColonyCosts.Available(S, c, resource);
        }

        /// <summary>How much of a resource a colony can hold in total.</summary>
        public static double Capacity(ColonyData c, string resource)
        {
            if (S == null || c == null) return 0;
            double total = 0;
            // Sums every object in the colony, not only those Buildings returns, so any object
            // with storage adds to the total.
            foreach (var o in S.ObjectsIn(c)) total += o.Resources.Capacity(resource);
            return total;
        }

        /// <summary>How much of a resource one building holds.</summary>
        public static double Amount(PlacedObjectData building, string resource)
        {
            return building != null ? building.Resources.Amount(resource) : 0;
        }

        /// <summary>How much of a resource one building can hold.</summary>
        public static double Capacity(PlacedObjectData building, string resource)
        {
            return building != null ? building.Resources.Capacity(resource) : 0;
        }

        /// <summary>
        /// Spend resources from a colony (taken across its buildings, fullest stocks
        /// first). True if the colony could afford all of it; nothing is taken
        /// otherwise. Funds are not involved here.
        /// </summary>
        public static bool TrySpend(ColonyData c, IDictionary<string, double> amounts)
        {
            if (S == null || c == null || amounts == null) return false;
            // Under the cheat nothing is checked and nothing is taken.
            if (ColonyCheats.InfiniteResources) return true;   // the sandbox cheat
            foreach (var need in amounts)
                if (need.Value > 0 && Amount(c, need.Key) + 1e-9 < need.Value) return false;
            foreach (var need in amounts)
                if (need.Value > 0) Take(S.ObjectsIn(c), need.Key, need.Value);
            return true;
        }

        /// <summary>Spend one kind of resource from a colony. True if it could afford it.</summary>
        public static bool TrySpend(ColonyData c, string resource, double amount)
        {
            // A zero or negative amount is skipped by the checks, so this returns true and takes
            // nothing.
            return TrySpend(c, new Dictionary<string, double> { { resource, amount } });
        }

        /// <summary>Spend from one building's own stock. True if it had that much.</summary>
        public static bool TrySpend(PlacedObjectData building, string resource, double amount)
        {
            // Unlike the colony overload, a negative amount is refused here. Zero passes and takes
            // nothing.
            if (building == null || amount < 0) return false;
            if (ColonyCheats.InfiniteResources) return true;   // the sandbox cheat
            if (building.Resources.Amount(resource) + 1e-9 < amount) return false;
            Take(new[] { building }, resource, amount);
            return true;
        }

        /// <summary>
        /// Put resources into a colony, spread over its buildings' free space.
        /// Returns the amount actually stored.
        /// </summary>
        public static double Add(ColonyData c, string resource, double amount)
        {
            // Written as !(amount > 0) so NaN is refused along with zero and negatives.
            if (S == null || c == null || !(amount > 0)) return 0;
            return ColonyCosts.GiveTo(S, c, resource, amount);
        }

        /// <summary>Put resources into one building. Returns the amount actually stored.</summary>
        public static double Add(PlacedObjectData building, string resource, double amount)
        {
            if (building == null || amount <= 0) return 0;
            // Change returns what was actually stored, which is at most the building's free space.
            return building.Resources.Change(resource, amount);
        }

        static void Take(IEnumerable<PlacedObjectData> from, string resource, double amount)
        {
            // Only stocks holding some of the resource are used, fullest first. The order is
            // snapshotted with ToList, so the amounts changing inside the loop don't reorder it.
            foreach (var o in from.Where(o => o.Resources.Amount(resource) > 0).OrderByDescending(o => o.Resources.Amount(resource)).ToList())
            {
                // Stops once the remainder is within the same tolerance used by the affordability
                // checks.
                if (amount <= 1e-9) break;
                // Change returns the signed amount actually moved. Needing 10 from a building
                // holding 6, Change(-10) returns -6 and 4 remain to take from the next one.
                amount += o.Resources.Change(resource, -amount);   // negative = take
            }
        }

        /// <summary>
        /// The reason a colony can't afford resources (plus optional funds), or null
        /// if it can. For contracts and mission gating.
        /// </summary>
        public static string Shortfall(ColonyData c, IDictionary<string, double> resources, double funds)
        {
            // A missing colony gets a reason rather than null, since null means affordable.
            if (S == null || c == null) return "no colony";
            // The cheat waives funds as well as resources.
            if (ColonyCheats.InfiniteResources) return null;   // the sandbox cheat
            if (resources != null)
                foreach (var need in resources)
                {
                    // Only the first missing resource, in dictionary order, is reported.
                    double have = Amount(c, need.Key);
                    if (need.Value > 0 && have + 1e-9 < need.Value)
                    {
                        var def = ColonyResourceRegistry.Get(need.Key);
                        return "needs " + ResourceDisplay.Format(need.Value) + " " + (def != null ? def.DisplayName : need.Key)
                            + " (has " + ResourceDisplay.Format(have) + ")";
                    }
                }
            // Funds are checked only after all resources pass, and only when
            // ColonyCosts.FundsApply is set.
            if (funds > 0 && ColonyCosts.FundsApply && Funding.Instance.Funds < funds)
                return "needs " + funds.ToString("N0") + " funds";
            return null;
        }

        /// <summary>
        /// Actually take the resources (and funds) if the colony can afford them all;
        /// returns the shortfall reason if it can't, otherwise null.
        /// </summary>
        public static string TryPay(ColonyData c, IDictionary<string, double> resources, double funds, TransactionReasons reason)
        {
            string shortfall = Shortfall(c, resources, funds);
            if (shortfall != null) return shortfall;
            // Shortfall returns null under the cheat, so this return keeps funds from being
            // charged then.
            if (ColonyCheats.InfiniteResources) return null;   // the sandbox cheat
            // The result is ignored because Shortfall already confirmed, with the same tolerance,
            // that every amount is there.
            if (resources != null) TrySpend(c, resources);
            // A negative AddFunds deducts, and the reason is recorded with the transaction.
            if (funds > 0 && ColonyCosts.FundsApply) Funding.Instance.AddFunds(-funds, reason);
            return null;
        }

        /// <summary>
        /// The reason a building of this definition can't be raised in this colony, or null.
        /// </summary>
        public static string BuildShortfall(ColonyData c, StructureDefinition def)
        {
            return ColonyCosts.Shortfall(S, c, def);
        }

        /// <summary>What a building of this definition costs, by resource name.</summary>
        public static Dictionary<string, double> CostOf(StructureDefinition def)
        {
            var t = new Dictionary<string, double>();
            if (def != null)
                foreach (var r in def.Costs) t[r.Resource] = (t.ContainsKey(r.Resource) ? t[r.Resource] : 0) + r.Amount;
            return t;
        }

        /// <summary>
        /// Where a placed building is and how it's oriented, in world terms.
        /// False if there is no building or its body can't be found.
        /// </summary>
        public static bool TryGetPose(PlacedObjectData building, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (building == null) return false;
            // A spawned instance's live transform wins over the stored coordinates.
            if (building.Instance != null)
            {
                position = building.Instance.transform.position;
                rotation = building.Instance.transform.rotation;
                return true;
            }
            // Without an instance, the pose is rebuilt from the saved latitude, longitude and
            // altitude, with up pointing away from the body's centre.
            var body = FlightGlobals.fetch != null ? FlightGlobals.GetBodyByName(building.Body) : null;
            if (body == null) return false;
            var surface = body.GetWorldSurfacePosition(building.Latitude, building.Longitude, building.Altitude);
            var up = (Vector3)(surface - body.position).normalized;
            var north = ColonyObjectFactory.NorthAt(body, building.Latitude, building.Longitude, building.Altitude, up);
            position = surface;
            // Applied right to left: tilt in the building's own frame, then face north, then turn
            // by heading about up.
            rotation = Quaternion.AngleAxis(building.Heading, up) * Quaternion.LookRotation(north, up) * ColonyObjectFactory.Tilt(building.Pitch, building.Roll);
            return true;
        }

        /// <summary>
        /// The spawn points a building has, in world terms, named as its definition
        /// names them. Empty when it has no definition, no spawn points or no pose.
        /// </summary>
        public static List<ColonySpawnPoint> SpawnPoints(PlacedObjectData building)
        {
            var result = new List<ColonySpawnPoint>();
            var def = DefinitionOf(building);
            Vector3 pos; Quaternion rot;
            if (def == null || def.SpawnPoints.Count == 0 || !TryGetPose(building, out pos, out rot)) return result;
            var body = FlightGlobals.GetBodyByName(building.Body);
            // Spawn point positions are in units of half-extents. For extents 10×4×6 (halves 5, 2,
            // 3), a point at (1, 0, -1) lands at (5, 0, -3) before rotation.
            var extents = ColonyObjectFactory.Extents(building.Shape, building.Size) * 0.5f;
            foreach (var p in def.SpawnPoints)
            {
                var at = pos + rot * Vector3.Scale(p.Position, extents);
                var aim = rot * p.Direction;
                var up = rot * Vector3.up;
                // LookRotation degenerates when the aim runs along up. The first fallback is the
                // radial up at the point, which differs from the building's up when it is tilted.
                if (Mathf.Abs(Vector3.Dot(aim.normalized, up)) > 0.99f)
                    up = body != null ? (at - (Vector3)body.position).normalized : Vector3.up;   // straight up/down: fall back
                // If the aim still runs along up, the building's forward axis is used, which is
                // nearly perpendicular to an aim along its up.
                if (Mathf.Abs(Vector3.Dot(aim.normalized, up)) > 0.99f) up = rot * Vector3.forward;
                var sp = new ColonySpawnPoint { Name = p.Name, Building = building, Position = at, Rotation = Quaternion.LookRotation(aim, up), Body = body };
                // When the pose came from a live instance, the body lookup can fail. The point
                // then keeps its default latitude, longitude and altitude.
                if (body != null) { sp.Latitude = body.GetLatitude(at, false); sp.Longitude = body.GetLongitude(at, false); sp.Altitude = body.GetAltitude(at); }
                result.Add(sp);
            }
            return result;
        }

        /// <summary>One named spawn point of a building, or false if it has none by that name.</summary>
        public static bool TryGetSpawnPoint(PlacedObjectData building, string name, out ColonySpawnPoint point)
        {
            // If several spawn points share a name, the first one wins.
            foreach (var sp in SpawnPoints(building)) { if (sp.Name == name) { point = sp; return true; } }
            point = default(ColonySpawnPoint);
            return false;
        }

        /// <summary>The Kerbals a building hosts, by name.</summary>
        public static List<string> CrewOf(PlacedObjectData building)
        {
            // A copy, so a caller's edits don't change the building's crew.
            return building != null ? new List<string>(building.Crew) : new List<string>();
        }

        /// <summary>How many Kerbals a building can hold.</summary>
        public static int CrewCapacity(PlacedObjectData building)
        {
            return building != null ? ColonyCrew.CapacityOf(building) : 0;
        }
    }
}
