using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    // A connection can end at a landed vessel instead of a building, so a rover
    // can refuel from a colony's tanks or hand its ore back without trekking to
    // the converter. The link stays alive while the vessel is landed and near
    // the building; once it takes off or moves out of reach it gets a few
    // checks' grace before it is disconnected.
    public static class ColonyVessels
    {
        /// <summary>
        /// Followed by the vessel id in "N" form, 32 hex digits with no dashes. Find compares ids
        /// in the same form.
        /// </summary>
        public const string Prefix = "vessel:";
        public const double RatePerSecond = 50; // units per second

        public static string EndFor(Vessel v) { return Prefix + v.id.ToString("N"); }
        public static bool IsVesselEnd(string end) { return end != null && end.StartsWith(Prefix); }

        public static Vessel Find(string end)
        {
            if (!IsVesselEnd(end) || FlightGlobals.fetch == null) return null;
            var id = end.Substring(Prefix.Length);
            // This is a linear scan over every vessel, run once per call.
            foreach (var v in FlightGlobals.Vessels)
                if (v != null && v.id.ToString("N") == id) return v;
            return null;
        }

        public static TransferMode DefaultMode(string resource)
        {
            // Ore defaults to flowing from the vessel into the colony. Every other resource
            // defaults to loading the vessel.
            return resource == "Ore" ? TransferMode.Unload : TransferMode.Load;
        }

        public static string ModeLabel(TransferMode m)
        {
            switch (m)
            {
                case TransferMode.Unload: return "Unload vessel";
                case TransferMode.Load: return "Load vessel";
                default: return "Hold";
            }
        }

        /// <summary>
        /// Clicking cycles Load, then Unload, then Hold, then Load again.
        /// </summary>
        public static TransferMode Next(TransferMode m)
        {
            switch (m)
            {
                case TransferMode.Unload: return TransferMode.Hold;
                case TransferMode.Load: return TransferMode.Unload;
                default: return TransferMode.Load;
            }
        }

        // The nearest of the vessel's parts to a point.
        public static Part NearestPart(Vessel v, Vector3 to)
        {
            Part best = null;
            float bestD = float.MaxValue;
            foreach (var p in v.parts)
            {
                if (p == null) continue;
                // Squared distance keeps the same ordering without a square root.
                var d = (p.transform.position - to).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        // Distance from a building to part on v, in metres; infinity when the two
        // cannot see each other at all (different worlds, or nothing loaded).
        public static float Distance(PlacedObjectData b, Vessel v)
        {
            var body = FlightGlobals.GetBodyByName(b.Body);
            // Only a loaded vessel on the building's own world has part positions to measure from.
            if (body == null || v == null || !v.loaded || v.mainBody != body) return float.PositiveInfinity;
            // Uses the spawned building's position when there is one, and otherwise works it out
            // from the saved coordinates.
            Vector3 pos = b.Instance != null ? b.Instance.transform.position : body.GetWorldSurfacePosition(b.Latitude, b.Longitude, b.Altitude);
            var part = NearestPart(v, pos);
            return part == null ? float.PositiveInfinity : Vector3.Distance(pos, part.transform.position);
        }

        // The vessel, when it may still pump: loaded, landed and close to its
        // end of the pipe.
        public static Vessel Active(ColonyScenario scenario, ColonyLink l)
        {
            if (!HighLogic.LoadedSceneIsFlight || !l.ToVessel) return null;
            var v = Find(l.B);
            var b = scenario.FindObject(l.A);
            if (v == null || b == null || !v.loaded || !v.LandedOrSplashed) return null;
            // Pumping stops at 160 m, but strikes start only past 170 m. A vessel in the gap
            // between them idles without being disconnected.
            return Distance(b, v) <= 160f ? v : null;
        }

        // Stock resources the vessel can hold, over the matching kind of link.
        public static List<ColonyResourceDefinition> Transferable(ColonyLink l, Vessel v)
        {
            var result = new List<ColonyResourceDefinition>();
            if (v == null) return result;
            foreach (var def in ColonyResourceRegistry.All)
            {
                // Wire links carry only wire resources, and other links only the rest. Non-stock
                // resources never move to vessels.
                if (!def.IsStock || def.UsesWire != (l.Kind == LinkKind.Wire)) continue;
                double amount, capacity;
                Totals(v, def.Name, out amount, out capacity);
                if (capacity > 0) result.Add(def);
            }
            return result;
        }

        public static void Totals(Vessel v, string resource, out double amount, out double capacity)
        {
            amount = 0; capacity = 0;
            foreach (var part in v.parts)
            {
                if (part == null) continue;
                var r = part.Resources.Get(resource);
                // Tanks with flow switched off count neither toward the totals nor toward Change.
                if (r == null || !r.flowState) continue;
                amount += r.amount;
                capacity += r.maxAmount;
            }
        }

        // Adds (negative removes) across the vessel's tanks in part order;
        // returns what actually moved.
        public static double Change(Vessel v, string resource, double delta)
        {
            double remaining = delta;
            foreach (var part in v.parts)
            {
                // Stops once the remainder is negligible, so rounding dust does not touch later
                // tanks.
                if (Math.Abs(remaining) < 1e-9) break;
                if (part == null) continue;
                var r = part.Resources.Get(resource);
                if (r == null || !r.flowState) continue;
                var before = r.amount;
                // Each tank is clamped to 0..max. For example, a tank at 80/100 given +50 ends at
                // 100, and the remaining 30 goes to the next tank.
                r.amount = Math.Max(0, Math.Min(r.maxAmount, r.amount + remaining));
                remaining -= r.amount - before;
            }
            // The result has the sign of delta and is smaller in size when the tanks fill or run
            // dry.
            return delta - remaining;
        }

        public static void Maintain(ColonyScenario scenario)
        {
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready) return;
            // Takes a copy because RemoveLink changes Links during the loop.
            foreach (var l in scenario.Links.Where(x => x.ToVessel).ToList())
            {
                Vessel v = Find(l.B);
                var b = scenario.FindObject(l.A);

                string reason = null;
                if (v == null || b == null) reason = "it's gone";
                else
                {
                    // An unloaded vessel takes the else branch and resets its strikes, so it is
                    // never dropped for distance or flight.
                    if (v.loaded && (!v.LandedOrSplashed || Distance(b, v) > 170f))
                    {
                        // The fourth failed check in a row disconnects the link, and any good
                        // check in between resets the count.
                        if (++l.Strikes >= 4)
                            reason = v.LandedOrSplashed ? "it moved out of reach" : "it took off";
                    }
                    else l.Strikes = 0;
                }

                if (reason != null)
                {
                    // The name is read before the link is removed. The vessel may be null here.
                    string name = v != null ? v.vesselName : "a vessel";
                    scenario.RemoveLink(l);
                    ScreenMessages.PostScreenMessage("The " + ColonyLink.KindName(l.Kind) + " to " + name
                        + " was disconnected: " + reason + ".", 5, ScreenMessageStyle.UPPER_CENTER);
                    continue;
                }

                // The link stays, but without a visual while either end is not in the scene.
                if (v == null || !v.loaded || b.Instance == null)
                {
                    LinkVisual.Destroy(l);
                    continue;
                }

                // Follow the craft when it has moved, so rovers visibly trail
                // their pipe instead of pulling it across the ground.
                var pos = v.mainBody.GetRelSurfacePosition(v.latitude, v.longitude, v.altitude);
                // Rebuilds only after more than 0.3 m of movement, not on every check.
                if (l.Visual == null || (pos - l.LastVesselPos).magnitude > 0.3)
                {
                    LinkVisual.BuildToVessel(l, b, v);
                    l.LastVesselPos = pos;
                }
            }
        }
    }
}
