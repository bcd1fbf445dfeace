/*
 * Two plain data holders: one pairs a colony, building and vessel with a cancel flag and reason,
 * the other a kerbal's move between buildings.
 */
using UnityEngine;

namespace ConstellationColonies
{
    public class ColonyCancelArgs
    {
        public ColonyData Colony;
        public PlacedObjectData Building;
        public Vessel Vessel;
        public bool Cancel;
        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string Reason = "";
    }

    public class ColonyCrewMove
    {
        public ColonyData Colony;
        public string Kerbal;
        public PlacedObjectData From;
        public PlacedObjectData To;
        public Vessel Vessel;
    }
}
