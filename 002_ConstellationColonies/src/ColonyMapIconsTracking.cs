/*
 * Shows the colony map icons in the tracking station, where the map is always visible.
 */
using KSP.UI.Screens;

namespace ConstellationColonies
{
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class ColonyMapIconsTracking : ColonyMapIcons
    {
        protected override bool MapVisible { get { return true; } }
    }
}
