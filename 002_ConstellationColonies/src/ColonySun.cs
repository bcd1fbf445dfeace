using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// How much sunlight reaches a colony's site on its body.
    /// </summary>
    public static class ColonySun
    {
        // At most this many samples across one solar day.
        const int Samples = 48;

        /// <summary>
        /// The average sunlight on the colony over the interval, from 0 (dark the
        /// whole time) to 1 (the sun overhead the whole time).
        /// </summary>
        public static double Factor(ColonyData c, double start, double duration)
        {
            // With no game state to use, full sunlight is assumed.
            if (FlightGlobals.fetch == null || Planetarium.fetch == null || Planetarium.fetch.Sun == null) return 1d;
            CelestialBody body = FlightGlobals.GetBodyByName(c.Body);
            CelestialBody sun = Planetarium.fetch.Sun;
            if (body == null || body == sun) return 1d;
            // The sun direction is held fixed over the interval; the body's orbital motion enters
            // only through the solar-day length.
            Vector3d toSun = (sun.position - body.position).normalized;

            double day = SolarDay(body, sun);
            // For a body that doesn't spin, one sample at the current longitude is used; the night
            // side gives 0.
            if (day <= 0 || double.IsInfinity(day) || double.IsNaN(day))
            {
                double lit = Vector3d.Dot(body.GetSurfaceNVector(c.Latitude, c.Longitude), toSun);
                return System.Math.Max(0d, lit);
            }

            // Longer intervals are averaged over one day, since the pattern repeats daily.
            double window = System.Math.Min(duration, day);
            // One sample per 1/48 of a day, from 1 to 48. A quarter-day window gives ceil(12) = 12
            // samples.
            int n = System.Math.Max(1, System.Math.Min(Samples, (int)System.Math.Ceiling(window / (day / Samples))));
            double sum = 0d;
            for (int i = 0; i < n; i++)
            {
                // Each sample sits at the middle of its slice of the window.
                double t = start + window * (i + 0.5) / n;
                // Longitude advances 360 degrees per solar day from now; t is counted from now, as
                // the economy passes start.
                double lon = c.Longitude + 360.0 * t / day;
                sum += System.Math.Max(0d, Vector3d.Dot(body.GetSurfaceNVector(c.Latitude, lon), toSun));
            }
            return sum / n;
        }

        /// <summary>How long the sun takes to be back where it started (seconds); 0 if stopped.</summary>
        public static double SolarDay(CelestialBody body, CelestialBody sun)
        {
            double spin = body.rotationPeriod;
            if (spin <= 0) return 0d;
            CelestialBody master = body;
            // Climbs from a moon to the body that orbits the sun, so a moon uses its planet's
            // year.
            while (master.referenceBody != null && master.referenceBody != sun && master.referenceBody != master)
                master = master.referenceBody;
            double orbit = master.orbit != null ? master.orbit.period : 0d;
            // With no usable orbit, or an orbit no longer than a spin, the plain rotation period
            // is used, which keeps the formula below from going negative or infinite.
            if (orbit <= 0 || orbit <= spin) return spin;
            // Synodic day: spin 10 s and orbit 100 s gives 1 / (0.1 - 0.01), about 11.1 s.
            return 1d / (1d / spin - 1d / orbit);
        }
    }

    /// <summary>
    /// Posts an on-screen message when a colony runs out of a resource that asks
    /// to be alerted about.
    /// </summary>
    public static class ColonyAlerts
    {
        /// <summary>
        /// For each colony id, the resources it was short of at the last check. Held in memory
        /// only.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> shortLastCheck = new Dictionary<string, HashSet<string>>();

        public static void Check(ColonyData c, HashSet<string> shortOf)
        {
            HashSet<string> was;
            if (!shortLastCheck.TryGetValue(c.Id, out was)) { was = new HashSet<string>(); shortLastCheck[c.Id] = was; }

            foreach (string res in shortOf)
            {
                if (was.Contains(res)) continue;                 // already told you once this stretch
                ColonyResourceDefinition def = ColonyResourceRegistry.Get(res);
                // Unknown resources and those without Alert never post a message.
                if (def == null || !def.Alert) continue;
                ScreenMessages.PostScreenMessage(c.Name + " is out of " + def.DisplayName +
                    ". Buildings that need it have slowed down or stopped.", 8f, ScreenMessageStyle.UPPER_LEFT);
                UnityEngine.Debug.Log("[ConstellationColonies] " + c.Name + " is out of " + def.Name + ".");
            }
            was.Clear();
            was.UnionWith(shortOf);                              // a resource that came back can alert again
        }
    }
}
