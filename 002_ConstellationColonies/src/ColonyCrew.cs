using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ConstellationColonies
{
    // A kerbal living in a colony habitat is real crew: he has a name on the
    // roster and stays assigned while he lives there. A habitat's occupants
    // are the names recorded in it.
    //
    // Nothing is persisted by this class — the colony's crew is data on the
    // scenario's PlacedObjectData, saved with the rest.
    public static class ColonyCrew
    {
        // Seats a placed object provides: its structure's CrewCapacity, 0 for a
        // structure that is not a habitat.
        public static int CapacityOf(PlacedObjectData o)
        {
            // An unknown shape gives 0 seats, so the object is not a habitat.
            var def = ColonyObjectFactory.StructureFor(o.Shape);
            return def != null ? def.CrewCapacity : 0;
        }

        public static bool HasRoom(PlacedObjectData o)
        {
            // A non-habitat never has room, since its capacity is 0.
            return o.Crew.Count < CapacityOf(o);
        }

        public static string Title(PlacedObjectData o)
        {
            return ColonyObjectFactory.DisplayName(o.Shape);
        }

        // What the Crew tab shows about one kerbal.
        public static string TraitAndLevel(string name)
        {
            // Returns an empty string with no game, no roster, or a name the roster does not know.
            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null) return "";
            var k = HighLogic.CurrentGame.CrewRoster[name];
            if (k == null) return "";
            // Prefers the trait's display title and falls back to the raw trait.
            string trait = k.experienceTrait != null && !string.IsNullOrEmpty(k.experienceTrait.Title)
                ? k.experienceTrait.Title : k.trait;
            return trait + ", level " + k.experienceLevel;
        }

        public static int CountIn(ColonyScenario scenario, ColonyData c)
        {
            int n = 0;
            foreach (var o in scenario.ObjectsIn(c)) n += o.Crew.Count;
            return n;
        }

        // Drops colonist records for kerbals that no longer exist. Nothing
        // should remove one except moving him or removing his habitat; this is
        // the safety net, and every removal says so.
        public static bool KeepAssigned(ColonyScenario scenario)
        {
            bool removed = false;
            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null) return false;
            var roster = HighLogic.CurrentGame.CrewRoster;
            // The loop walks backwards so RemoveAt does not skip the next record. A dead kerbal
            // counts as gone.
            foreach (var o in scenario.Objects)
                for (int i = o.Crew.Count - 1; i >= 0; i--)
                {
                    var k = roster[o.Crew[i]];
                    if (k == null || k.rosterStatus == ProtoCrewMember.RosterStatus.Dead)
                    {
                        UnityEngine.Debug.Log("[ConstellationColonies] " + o.Crew[i] +
                            " is no longer in the roster; removed from the colony.");
                        o.Crew.RemoveAt(i);
                        removed = true;
                    }
                    else
                    {
                        // A colonist stays assigned, so the roster does not
                        // offer him for another flight.
                        k.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
                    }
                }
            return removed;
        }

        // The crew lists live on the OBJECT nodes, so a change takes effect when the pickers
        // refresh and the scenario is next saved.
        public static void Flush(ColonyScenario scenario)
        {
            scenario.ObjectsVersion++;
        }

        // The colony whose site a landed vessel is on, or null.
        public static ColonyData ColonyOf(ColonyScenario scenario, Vessel v)
        {
            // Only a landed or splashed vessel belongs to a colony.
            if (scenario == null || v == null || !v.LandedOrSplashed) return null;
            return scenario.FindColonyAt(v.mainBody, v.latitude, v.longitude);
        }

        public static List<PlacedObjectData> HabitatsFor(ColonyScenario scenario, Vessel v)
        {
            var c = ColonyOf(scenario, v);
            if (c == null) return new List<PlacedObjectData>();
            return scenario.ObjectsIn(c).Where(o => CapacityOf(o) > 0).ToList();
        }

        // The habitats of the colony a part's vessel is sitting in.
        public static List<PlacedObjectData> HabitatsNear(ColonyScenario scenario, Part p)
        {
            return p == null ? new List<PlacedObjectData>() : HabitatsFor(scenario, p.vessel);
        }

        public static void MoveToColony(Part p, ProtoCrewMember k, PlacedObjectData hab)
        {
            if (p == null || k == null || hab == null) return;
            // The kerbal must sit in this very part, and the habitat must have a free seat.
            if (!HasRoom(hab) || !p.protoModuleCrew.Contains(k)) return;

            var v = p.vessel;
            // The camera leaves IVA and the crew is despawned before the part's crew changes. The
            // respawn then builds from the new list.
            LeaveIVA();
            v.DespawnCrew();
            p.RemoveCrewmember(k);
            // He stays Assigned as a colonist, which matches KeepAssigned.
            k.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            hab.Crew.Add(k.name);
            Respawn(v);
            ColonyEvents.CrewMove(k.name, null, hab, v);
            ScreenMessages.PostScreenMessage(k.name + " moved into the " + Title(hab) + ".", 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        public static void MoveToVessel(PlacedObjectData hab, string name, Part p)
        {
            if (hab == null || p == null || !hab.Crew.Contains(name)) return;
            var k = HighLogic.CurrentGame.CrewRoster[name];
            // A name the roster no longer has is dropped from the habitat, and nobody boards.
            if (k == null) { hab.Crew.Remove(name); return; }
            // A full part only shows a message; the habitat record is left untouched.
            if (p.protoModuleCrew.Count >= p.CrewCapacity)
            {
                ScreenMessages.PostScreenMessage(p.partInfo.title + " is full.", 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }

            var v = p.vessel;
            LeaveIVA();
            v.DespawnCrew();
            hab.Crew.Remove(name);
            p.AddCrewmember(k);
            k.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            Respawn(v);
            ColonyEvents.CrewMove(name, hab, null, v);
            ScreenMessages.PostScreenMessage(name + " boarded " + v.vesselName + ".", 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        // Moves a kerbal on EVA into a colony habitat. If he is the active
        // vessel, control first switches to the colony's anchor vessel (or any
        // other loaded non-EVA vessel) and waits two frames; then the kerbal
        // leaves his EVA vessel for the habitat and the empty EVA vessel is
        // removed.
        public static IEnumerator BoardFromEVA(ColonyScenario scenario, Vessel eva, PlacedObjectData hab)
        {
            if (eva == null || !eva.isEVA || hab == null || !HasRoom(hab)) yield break;
            var root = eva.rootPart;
            if (root == null) yield break;
            // The kerbal on EVA is the root part's crew.
            var k = root.protoModuleCrew.FirstOrDefault();
            if (k == null) yield break;

            // The active vessel cannot be the one that is about to go.
            if (FlightGlobals.ActiveVessel == eva)
            {
                // The colony's anchor vessel is tried first, then any loaded non-EVA vessel. If
                // neither exists, no switch happens. The two frames let the switch settle before
                // the EVA vessel is destroyed.
                var c = scenario.Colonies.FirstOrDefault(x => x.Id == hab.ColonyId);
                var there = c != null ? ColonyAnchors.FindVessel(c) : null;
                if (there == null || !there.loaded)
                    there = FlightGlobals.VesselsLoaded.FirstOrDefault(x => x != eva && !x.isEVA);
                if (there != null)
                {
                    FlightGlobals.ForceSetActiveVessel(there);
                    yield return null;
                    yield return null;
                }
            }

            // The eva part can have been destroyed while the switch was
            // happening; a destroyed part is Unity-null.
            if (eva == null || eva.rootPart == null || !eva.rootPart.protoModuleCrew.Contains(k) || !HasRoom(hab))
                yield break;

            // He leaves the EVA part and is recorded in the habitat before Die, so the vessel that
            // dies carries no crew.
            eva.rootPart.RemoveCrewmember(k);
            k.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            hab.Crew.Add(k.name);
            eva.CrewListSetDirty();

            // The EVA vessel is empty now and goes.
            eva.Die();
            // There is no vessel on either side of this move.
            ColonyEvents.CrewMove(k.name, null, hab, null);
            ScreenMessages.PostScreenMessage(k.name + " moved into the " + Title(hab) + ".", 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        static void LeaveIVA()
        {
            if (CameraManager.Instance != null && CameraManager.Instance.currentCameraMode == CameraManager.CameraMode.IVA)
                CameraManager.Instance.SetCameraFlight();
        }

        // Respawns the vessel's crew and tells the game its crew changed.
        static void Respawn(Vessel v)
        {
            v.SpawnCrew();
            v.CrewListSetDirty();
            GameEvents.onVesselCrewWasModified.Fire(v);
        }
    }
}
