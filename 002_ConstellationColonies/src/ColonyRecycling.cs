using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Takes a landed vessel back into a colony's stores and destroys it. Whatever doesn't fit in the stores is lost.
    /// </summary>
    public static class ColonyRecycling
    {
        /// <summary>One kind of resource, how much would come out of a vessel, and how much of that fits.</summary>
        public class Line
        {
            public string Resource;
            public double Amount;
            public double Fits;

            /// <summary>What an amount was computed to come from, for telling the player what the kits are.</summary>
            public string From = "";
        }

        /// <summary>
        /// This is set before the database check. A call made while GameDatabase is null keeps the
        /// defaults for the rest of the session.
        /// </summary>
        private static bool loaded;
        private static double kitsPerTonne = 40d;
        private static double resourceShare = 1d;

        /// <summary>How far past a colony's radius a vessel may be and still count as being in it.</summary>
        private static double reach = 50d;

        private static void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
            if (GameDatabase.Instance == null)
            {
                return;
            }
            // Across several nodes, the last value given for a key wins. Missing keys keep their
            // defaults.
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("COLONY_RECYCLING"))
            {
                node.TryGetValue("kitsPerTonne", ref kitsPerTonne);
                node.TryGetValue("resourceShare", ref resourceShare);
                node.TryGetValue("reach", ref reach);
            }
            kitsPerTonne = Math.Max(0d, kitsPerTonne);
            // The share is kept within 0 to 1, and the kit rate is never negative.
            resourceShare = Math.Max(0d, Math.Min(1d, resourceShare));
        }

        /// <summary>Kits per tonne. Exposed so the dialog can explain where the money comes from.</summary>
        public static double KitsPerTonne
        {
            get
            {
                Load();
                return kitsPerTonne;
            }
        }

        /// <summary>Why a vessel can't be recycled into a colony, or null if it can.</summary>
        public static string WhyNot(ColonyData c, Vessel v)
        {
            // The checks run in order, and the first that fails is the reason shown.
            Load();
            if (v == null || !v.loaded)
            {
                return "it isn't loaded";
            }
            if (v == FlightGlobals.ActiveVessel)
            {
                return "you're flying it. Switch to the colony flag or another vessel first";
            }
            if (v.isEVA)
            {
                return "it's a kerbal";
            }
            if (ColonyAnchors.IsAnchor(v))
            {
                return "it's a colony flag";
            }
            if (!v.LandedOrSplashed)
            {
                return "it isn't landed";
            }
            if (v.GetCrewCount() > 0)
            {
                return "there's crew aboard. Move them into a habitat or another vessel first";
            }
            CelestialBody body = FlightGlobals.GetBodyByName(c.Body);
            if (body == null || v.mainBody != body)
            {
                return "it's on another world";
            }
            // The distance is from the colony's centre. A colony of radius 100 with the default
            // reach of 50 takes vessels up to 150 m out.
            if (ColonyRules.SurfaceDistance(body, c.Latitude, c.Longitude, v.latitude, v.longitude) > c.Radius + reach)
            {
                return "it's outside the colony";
            }
            return null;
        }

        /// <summary>Vessels worth offering this colony to recycle.</summary>
        public static List<Vessel> Candidates(ColonyData c)
        {
            List<Vessel> list = new List<Vessel>();
            CelestialBody body = FlightGlobals.GetBodyByName(c.Body);
            if (body == null)
            {
                return list;
            }
            Load();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                // The active vessel and crewed vessels are still listed here. WhyNot refuses them
                // when recycling is tried.
                if (v == null || v.isEVA || ColonyAnchors.IsAnchor(v) || v.mainBody != body)
                {
                    continue;
                }
                if (!v.LandedOrSplashed)
                {
                    continue;
                }
                if (ColonyRules.SurfaceDistance(body, c.Latitude, c.Longitude, v.latitude, v.longitude) > c.Radius + reach)
                {
                    continue;
                }
                list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// What a vessel turns into: the share of the resources it carries that the colony knows, and material kits
        /// for the rest of its mass.
        ///
        /// A resource the colony doesn't store is turned into kits by its mass, at the same rate, and the note on
        /// the kits line names what it was.
        /// </summary>
        public static List<Line> Preview(ColonyScenario scenario, ColonyData c, Vessel v)
        {
            Load();
            Dictionary<string, Line> byRes = new Dictionary<string, Line>();
            Func<string, Line> line = (string r) =>
            {
                Line l;
                if (!byRes.TryGetValue(r, out l))
                {
                    l = new Line { Resource = r };
                    byRes[r] = l;
                }
                return l;
            };

            double mass = 0d;
            double unknownKits = 0d;
            HashSet<string> unknownNames = new HashSet<string>();
            foreach (Part p in v.parts)
            {
                if (p == null)
                {
                    continue;
                }
                foreach (PartResource pr in p.Resources)
                {
                    if (pr == null || pr.amount <= 0d)
                    {
                        continue;
                    }
                    // A resource with no info counts as massless.
                    double density = pr.info != null ? pr.info.density : 0f;
                    double tonnes = pr.amount * density;
                    mass += tonnes;
                    if (ColonyResourceRegistry.Get(pr.resourceName) != null)
                    {
                        // Known resources are paid by amount, not mass. Their mass still goes into
                        // the total, so it is not paid again as kits.
                        line(pr.resourceName).Amount += pr.amount * resourceShare;
                        continue;
                    }
                    // A massless resource the colony doesn't know gives nothing.
                    if (tonnes <= 0d)
                    {
                        continue;
                    }
                    // 2 t of an unknown resource at 40 kits per tonne gives 80 kits.
                    unknownKits += tonnes * kitsPerTonne;
                    unknownNames.Add(pr.info != null && !string.IsNullOrEmpty(pr.info.displayName) ? pr.info.displayName : pr.resourceName);
                }
            }

            // A 10 t vessel carrying 3 t of resources leaves 7 t of parts, which is 280 kits at 40
            // per tonne. The result is never below 0.
            double bodyTonnes = Math.Max(0d, v.GetTotalMass() - mass);
            double bodyKits = bodyTonnes * kitsPerTonne;

            // If the colony has no MaterialKits resource, the parts and unknown resources give
            // nothing.
            if (ColonyResourceRegistry.Get(ColonyCosts.MaterialKits) != null && bodyKits + unknownKits > 0d)
            {
                Line kits = line(ColonyCosts.MaterialKits);
                kits.Amount += bodyKits + unknownKits;
                // This gives text such as "3 parts (7 t)".
                List<string> from = new List<string> { v.parts.Count + " part" + (v.parts.Count == 1 ? "" : "s") + " (" + bodyTonnes.ToString("0.##") + " t)" };
                if (unknownNames.Count > 0)
                {
                    from.Add(string.Join(", ", unknownNames.ToArray()));
                }
                kits.From = string.Join(" + ", from.ToArray());
            }

            foreach (Line l in byRes.Values)
            {
                // Fits is capped by the free room summed over all the colony's objects.
                l.Fits = Math.Min(l.Amount, Room(scenario, c, l.Resource));
            }
            // Amounts of 0.0005 or less are dropped. MaterialKits comes first, then the rest by
            // name.
            return byRes.Values.Where(l => l.Amount > 0.0005).OrderBy(l => l.Resource == ColonyCosts.MaterialKits ? 0 : 1).ThenBy(l => l.Resource).ToList();
        }

        /// <summary>How much of a resource the colony's structures could take between them now.</summary>
        private static double Room(ColonyScenario scenario, ColonyData c, string resource)
        {
            double room = 0d;
            foreach (PlacedObjectData o in scenario.ObjectsIn(c))
            {
                ResourceStock s = o.Resources.Get(resource);
                if (s != null)
                {
                    room += s.Free;
                }
            }
            return room;
        }

        /// <summary>Recycles a vessel into a colony and destroys it. Returns a message to show, or why it can't.</summary>
        public static string Recycle(ColonyScenario scenario, ColonyData c, Vessel v)
        {
            string why = WhyNot(c, v);
            if (why != null)
            {
                return "Can't recycle " + (v != null ? v.vesselName : "that") + ": " + why + ".";
            }

            // Outsiders are consulted first, before anything has been added to the stores or the vessel has gone.
            string refused = ColonyEvents.AskRecycle(c, v);
            if (refused != null)
            {
                return "Can't recycle " + v.vesselName + ": " + refused + ".";
            }

            // Only positive amounts are recorded here. These are what the recycled event reports.
            Dictionary<string, double> added = new Dictionary<string, double>();
            List<Line> lines = Preview(scenario, c, v);
            double lost = 0d;
            List<string> parts = new List<string>();
            foreach (Line line in lines)
            {
                // The stores may take less than offered. The rest counts as lost.
                double got = ColonyCosts.GiveTo(scenario, c, line.Resource, line.Amount);
                if (got > 0d)
                {
                    added[line.Resource] = (added.ContainsKey(line.Resource) ? added[line.Resource] : 0d) + got;
                }
                if (got > 0.0005)
                {
                    parts.Add(StructureDefinition.ShortName(line.Resource) + " " + ResourceDisplay.Format(got));
                }
                // The lost total adds up raw amounts across different resources.
                lost += line.Amount - got;
            }

            // The name is read before the vessel is destroyed, for the event and the message.
            string name = v.vesselName;
            v.Die();
            // The event is raised after the vessel is already gone.
            ColonyEvents.RaiseVesselRecycled(c, name, added);
            Debug.Log("[ConstellationColonies] Recycled " + name + " into " + c.Name + ": " + string.Join(", ", parts.ToArray()));
            if (ColonyCheats.InfiniteResources)
            {
                return "Recycled " + name + ". Infinite resources cheat: the stores were already full, so nothing was added.";
            }
            // The lost note only shows when more than 0.5 in total went unstored.
            return "Recycled " + name + (parts.Count > 0 ? " into " + string.Join(", ", parts.ToArray()) : "") + "." + (lost > 0.5 ? " Some didn't fit and was lost." : "");
        }
    }
}
