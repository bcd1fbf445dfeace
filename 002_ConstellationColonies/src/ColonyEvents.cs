using System;
using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    // Events through which other add-ons follow what happens in colonies.
    //
    // Nothing here must break when a subscriber does. A delegate that throws is reported
    // and the rest are still told.
    //
    // Two events can be cancelled: removing a building and recycling a vessel. A handler
    // sets Cancel (and optionally Reason) on the args to refuse.
    public static class ColonyEvents
    {
        // A colony has just been founded.
        public static event Action<ColonyData> ColonyFounded;

        // The player has chosen to abandon a colony, and it is still standing.
        public static event Action<ColonyData> ColonyAbandoning;

        // A colony has been abandoned.
        public static event Action<ColonyData> ColonyAbandoned;

        // An object has just been placed in a colony.
        public static event Action<ColonyData, PlacedObjectData> BuildingPlaced;

        // About to remove an object. Cancel it and the object stays.
        public static event Action<ColonyCancelArgs> BeforeBuildingRemove;
        // An object has been removed.
        public static event Action<ColonyData, PlacedObjectData> BuildingRemoved;

        // A structure was reskinned in place; the string names the new skin's folder.
        public static event Action<StructureDefinition, string> StructureReskinned;

        // A colony's resources changed.
        public static event Action<ColonyData> ResourcesChanged;

        // A crew member has moved - into a structure, out of one, or both.
        public static event Action<ColonyCrewMove> CrewMoved;

        // About to recycle a vessel for stock. Cancel it and the vessel is not taken.
        public static event Action<ColonyCancelArgs> BeforeRecycle;
        // A vessel has been recycled, and the stock it paid: name -> amount.
        public static event Action<ColonyData, string, Dictionary<string, double>> VesselRecycled;

        // ---------------------------------------------------------------- internals

        // Calls each handler on its own, so one that throws is logged and the rest still run.
        static void Safe(Delegate d, Action<Delegate> call, string what)
        {
            if (d == null) return;
            // The invocation list is read from the delegate passed in. Subscribing or
            // unsubscribing during the loop therefore takes effect only on the next raise.
            foreach (Delegate h in d.GetInvocationList())
            {
                try { call(h); }
                catch (Exception e)
                {
                    // The log names the handler's type and method, so the failing add-on can be
                    // identified. The exception is swallowed here and never reaches the caller.
                    Debug.LogError("[ConstellationColonies] A plugin's " + what +
                        " handler (" + h.Method.DeclaringType + "." + h.Method.Name + ") failed: " + e);
                }
            }
        }

        /// <summary>
        /// An event with no subscribers passes null, and Safe returns without doing anything.
        /// </summary>
        internal static void RaiseColonyFounded(ColonyData c) =>
            Safe(ColonyFounded, h => ((Action<ColonyData>)h)(c), "ColonyFounded");
        internal static void RaiseColonyAbandoning(ColonyData c) =>
            Safe(ColonyAbandoning, h => ((Action<ColonyData>)h)(c), "ColonyAbandoning");
        internal static void RaiseColonyAbandoned(ColonyData c) =>
            Safe(ColonyAbandoned, h => ((Action<ColonyData>)h)(c), "ColonyAbandoned");
        internal static void RaiseBuildingPlaced(ColonyData c, PlacedObjectData o) =>
            Safe(BuildingPlaced, h => ((Action<ColonyData, PlacedObjectData>)h)(c, o), "BuildingPlaced");
        internal static void RaiseBuildingRemoved(ColonyData c, PlacedObjectData o) =>
            Safe(BuildingRemoved, h => ((Action<ColonyData, PlacedObjectData>)h)(c, o), "BuildingRemoved");
        internal static void RaiseStructureReskinned(StructureDefinition d, string folder) =>
            Safe(StructureReskinned, h => ((Action<StructureDefinition, string>)h)(d, folder), "StructureReskinned");
        internal static void RaiseResourcesChanged(ColonyData c) =>
            Safe(ResourcesChanged, h => ((Action<ColonyData>)h)(c), "ResourcesChanged");
        internal static void RaiseCrewMoved(ColonyCrewMove m) =>
            Safe(CrewMoved, h => ((Action<ColonyCrewMove>)h)(m), "CrewMoved");
        internal static void RaiseVesselRecycled(ColonyData c, string name, Dictionary<string, double> got) =>
            Safe(VesselRecycled, h => ((Action<ColonyData, string, Dictionary<string, double>>)h)(c, name, got), "VesselRecycled");

        // Returns null when allowed, else the reason to refuse.
        internal static string AskRemove(ColonyData c, PlacedObjectData o)
        {
            var a = new ColonyCancelArgs { Colony = c, Building = o };
            // Once a handler sets Cancel, the later handlers are not called, so the first refusal
            // wins and its Reason stands. A handler that sets Cancel and then throws still
            // refuses, because the flag stays on the shared args.
            Safe(BeforeBuildingRemove, h => { if (!a.Cancel) ((Action<ColonyCancelArgs>)h)(a); },
                "BeforeBuildingRemove");
            if (!a.Cancel) return null;
            // A refusal always returns non-null text, even when the handler gave no Reason, so
            // callers can treat null alone as permission.
            return string.IsNullOrEmpty(a.Reason) ? "an add-on stopped it" : a.Reason;
        }

        internal static string AskRecycle(ColonyData c, Vessel v)
        {
            var a = new ColonyCancelArgs { Colony = c, Vessel = v };
            Safe(BeforeRecycle, h => { if (!a.Cancel) ((Action<ColonyCancelArgs>)h)(a); },
                "BeforeRecycle");
            if (!a.Cancel) return null;
            return string.IsNullOrEmpty(a.Reason) ? "an add-on stopped it" : a.Reason;
        }

        internal static void CrewMove(string kerbal, PlacedObjectData from, PlacedObjectData to, Vessel v)
        {
            // This skips the colony lookup and the args allocation when nobody is listening.
            if (CrewMoved == null) return;
            // The colony comes from the destination if there is one, else from the source. If both
            // are null, Colony is null.
            PlacedObjectData f = to ?? from;
            var c = f != null ? ColonyAPI.ColonyOf(f) : null;
            RaiseCrewMoved(new ColonyCrewMove { Colony = c, Kerbal = kerbal, From = from, To = to, Vessel = v });
        }
    }
}
