/*
 * Shows the colony map icons in flight only while map view is open.
 */
using UnityEngine;

namespace ConstellationColonies
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ColonyMapIconsFlight : ColonyMapIcons
    {
        protected override bool MapVisible { get { return MapView.MapIsEnabled; } }
    }
}
