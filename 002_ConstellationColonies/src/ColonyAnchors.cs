/*
 * Keeps one landed stock flag vessel per colony, linked through the vessel GUID stored as text in
 * ColonyData.AnchorId. Lookups parse that text and search the loaded vessels, then the save's
 * proto vessels. Ensure builds and adds a landed flag vessel when neither search finds one, Remove
 * deletes it and clears the id, and GoTo ensures the anchor, saves and reloads the flight scene
 * focused on it. An empty or malformed AnchorId counts as no anchor, so Ensure will spawn a fresh
 * flag.
 */
using System;
using System.Globalization;
using UnityEngine;

/*
 * Each colony is anchored by a stock flag vessel landed next to the
 * settlement, so the colony shows in the tracking station and the
 * player can switch to it from anywhere.
 */
namespace ConstellationColonies
{
    public static class ColonyAnchors
    {
        private const string AnchorPart = "flag";

        /// <summary>
        /// The Guid constructor throws on malformed text; catching it turns a bad id into
        /// Guid.Empty, which every lookup treats as "no anchor".
        /// </summary>
        public static Guid IdOf(ColonyData c)
        {
            if (string.IsNullOrEmpty(c.AnchorId))
            {
                return Guid.Empty;
            }
            try
            {
                return new Guid(c.AnchorId);
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /* The loaded anchor vessel, if there is one. */
        public static Vessel FindVessel(ColonyData c)
        {
            Guid id = IdOf(c);
            if (id == Guid.Empty)
            {
                return null;
            }
            // Returns the first vessel in FlightGlobals.Vessels with a matching id, skipping null
            // entries.
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v != null && v.id == id)
                {
                    return v;
                }
            }
            return null;
        }

        /* The anchor as stored in the save's flight state. */
        public static ProtoVessel FindProto(ColonyData c)
        {
            Guid id = IdOf(c);
            // Without a current game there is no flight state to search.
            if (id == Guid.Empty || HighLogic.CurrentGame == null)
            {
                return null;
            }
            foreach (ProtoVessel v in HighLogic.CurrentGame.flightState.protoVessels)
            {
                if (v.vesselID == id)
                {
                    return v;
                }
            }
            return null;
        }

        public static bool Exists(ColonyData c)
        {
            return FindVessel(c) != null || FindProto(c) != null;
        }

        /* True for a vessel that anchors one of the colonies. */
        public static bool IsAnchor(Vessel v)
        {
            ColonyScenario scenario = ColonyScenario.Instance;
            // == here is Unity's comparison, which also treats destroyed objects as
            // null.
            if (v == null || scenario == null)
            {
                return false;
            }
            // Compares the Guid's default string form with the stored text; Ensure stores
            // pv.vesselID.ToString(), which has the same form, so ids written there match.
            string id = v.id.ToString();
            foreach (ColonyData c in scenario.Colonies)
            {
                if (c.AnchorId == id)
                {
                    return true;
                }
            }
            return false;
        }

        /* Spawns the colony's flag beside the settlement unless it
         * already has one. */
        public static bool Ensure(ColonyData c, out string error)
        {
            error = null;
            // An existing anchor, loaded or only saved, returns true with a null error and changes
            // nothing.
            if (Exists(c))
            {
                return true;
            }
            CelestialBody body = FlightGlobals.GetBodyByName(c.Body);
            if (body == null)
            {
                error = "Unknown world " + c.Body + ".";
                return false;
            }
            if (PartLoader.getPartInfoByName(AnchorPart) == null)
            {
                error = "The stock flag part is missing.";
                return false;
            }
            // The offset distance is a third of the colony radius, capped at 15: a radius of 30
            // gives 10, a radius of 90 gives 15.
            ColonyRules.Offset(body, c.Latitude, c.Longitude, 0.0, Math.Min(15.0, c.Radius / 3.0), out double lat, out double lon);
            // The 0.3 above terrain matches the "hgt" value written below.
            double alt = body.TerrainAltitude(lat, lon, false) + 0.3;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // A flight ID unique within the current flight state, so the new part doesn't
                // clash with existing ones.
                uint flightId = ShipConstruction.GetUniqueFlightID(HighLogic.CurrentGame.flightState);
                ConfigNode[] parts = { ProtoVessel.CreatePartNode(AnchorPart, flightId, new ProtoCrewMember[0]) };
                // The vessel node needs an orbit; a circular one at surface radius fills it, and
                // the landed state comes from the sit, landed, lat, lon and alt values set
                // afterwards.
                Orbit orbit = new Orbit(0.0, 0.0, body.Radius + alt, 0.0, 0.0, 0.0, Planetarium.GetUniversalTime(), body);
                // Owned, with infinite lifetime and maximum lifetime.
                ConfigNode discovery = ProtoVessel.CreateDiscoveryNode(DiscoveryLevels.Owned, UntrackedObjectClass.A, double.PositiveInfinity, double.PositiveInfinity);
                ConfigNode node = ProtoVessel.CreateVesselNode(c.Name, VesselType.Base, orbit, 0, parts, new ConfigNode[] { discovery });
                node.SetValue("sit", Vessel.Situations.LANDED.ToString(), true);
                node.SetValue("landed", "True", true);
                node.SetValue("splashed", "False", true);
                // Round-trip format in the invariant culture, so values always use "." and reload
                // unchanged whatever the player's locale.
                node.SetValue("lat", lat.ToString("R", inv), true);
                node.SetValue("lon", lon.ToString("R", inv), true);
                node.SetValue("alt", alt.ToString("R", inv), true);
                node.SetValue("hgt", "0.3", true);
                node.SetValue("rot", KSPUtil.WriteQuaternion(UprightRotation(body, lat, lon)), true);
                // The new proto vessel's id becomes the colony's AnchorId, which is what later
                // lookups search for.
                ProtoVessel pv = HighLogic.CurrentGame.AddVessel(node);
                c.AnchorId = pv.vesselID.ToString();
                Debug.Log("[ConstellationColonies] Spawned anchor for " + c.Name + " (" + c.AnchorId + ")");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while building or adding the vessel leaves AnchorId unchanged and
                // returns a short message for the player.
                Debug.LogError("[ConstellationColonies] Couldn't spawn anchor for " + c.Name + ": " + ex);
                error = "Couldn't create the colony flag (see KSP.log).";
                return false;
            }
        }

        /* Stands the flag along the local surface normal, in the
         * body's own frame. */
        private static Quaternion UprightRotation(CelestialBody body, double lat, double lon)
        {
            Vector3 up = body.GetSurfaceNVector(lat, lon);
            Quaternion world = Quaternion.FromToRotation(Vector3.up, up);
            // FromToRotation turns the part's up axis onto the surface normal in world space;
            // multiplying by the inverse of the body's rotation expresses that relative to the
            // body, as the "rot" value is stored.
            return Quaternion.Inverse(body.bodyTransform.rotation) * world;
        }

        public static void Remove(ColonyData c)
        {
            Vessel v = FindVessel(c);
            // A loaded vessel other than the active one is destroyed; otherwise, including when
            // the anchor is the active vessel, its proto vessel is taken out of the flight state.
            if (v != null && v != FlightGlobals.ActiveVessel)
            {
                v.Die();
            }
            else
            {
                ProtoVessel pv = FindProto(c);
                if (pv != null)
                {
                    HighLogic.CurrentGame.flightState.protoVessels.Remove(pv);
                }
            }
            // Cleared in every case, even when no vessel was found.
            c.AnchorId = "";
        }

        /* Saves, then loads the flight scene focused on the colony's
         * flag. */
        public static bool GoTo(ColonyData c, out string error)
        {
            if (!Ensure(c, out error))
            {
                return false;
            }
            // Saved first so the "persistent" file that StartAndFocusVessel loads contains the
            // flag Ensure may have just added; the index is then taken from the in-memory list
            // that was just written.
            GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
            Guid id = IdOf(c);
            int index = HighLogic.CurrentGame.flightState.protoVessels.FindIndex(p => p.vesselID == id);
            // FindIndex gives -1 when no proto vessel has the anchor's id.
            if (index < 0)
            {
                error = "Couldn't find the colony flag.";
                return false;
            }
            FlightDriver.StartAndFocusVessel("persistent", index);
            return true;
        }
    }
}
