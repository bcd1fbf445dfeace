namespace ConstellationColonies
{
    using System;

    /// <summary>
    /// Where colonies may be founded, on which worlds, and how far out their zone extends.
    /// </summary>
    public static class ColonyRules
    {
        public const float DefaultRadius = 100f;
        public const float MinRadius = 50f;
        public const float MaxRadius = 500f;

        /// <summary>
        /// Kerbin is home, for this mod's purposes.
        /// </summary>
        /// <remarks>
        /// A body counts as home if KSP flags it as the home world or if it is named Kerbin.
        /// </remarks>
        public static bool IsHomeWorld(CelestialBody body)
        {
            // Either test is enough, so a body named Kerbin is excluded even when another body
            // carries the home-world flag.
            return body.isHomeWorld || body.bodyName == "Kerbin";
        }

        /// <summary>
        /// Whether a founding platform can found a colony right now.
        /// </summary>
        /// <remarks>
        /// Three things matter: not on the home world, landed or splashed down, and far
        /// enough from every existing colony on the same body that the two zones do not
        /// overlap.
        /// </remarks>
        public static bool CanFound(Vessel v, ColonyScenario scenario, float radius, out string reason)
        {
            // A missing scenario gives the same message as a missing vessel.
            if (v == null || scenario == null)
            {
                reason = "No active vessel.";
                return false;
            }

            CelestialBody body = v.mainBody;
            // The order of the checks decides which reason is shown: home world first, then
            // landing, then overlap.
            if (IsHomeWorld(body))
            {
                reason = "Colonies can't be founded on " + body.bodyName + ". Go to another world.";
                return false;
            }
            if (!v.LandedOrSplashed)
            {
                reason = "Land first. Colonies can't be founded in space or while flying.";
                return false;
            }

            foreach (var existing in scenario.Colonies)
            {
                // Colonies are matched to this body by body name.
                if (existing.Body != body.bodyName) continue;
                double d = SurfaceDistance(body, existing.Latitude, existing.Longitude, v.latitude, v.longitude);
                // Zones are circles, so they overlap when the centres are closer than the two
                // radii added together. With 100 m and 100 m radii, 150 m apart fails, while
                // exactly 200 m is allowed.
                if (d < existing.Radius + radius)
                {
                    reason = "Too close to " + existing.Name + " (" + d.ToString("F0") + " m). The zones would overlap.";
                    return false;
                }
            }

            reason = null;
            return true;
        }

        private const double Deg2Rad = Math.PI / 180.0;
        private const double Rad2Deg = 180.0 / Math.PI;

        /// <summary>Great-circle distance between two points on a body, following its curvature.</summary>
        public static double SurfaceDistance(CelestialBody body, double lat1, double lon1, double lat2, double lon2)
        {
            // Haversine formula. Inputs are in degrees, and the result is in the same unit as
            // body.Radius.
            double phi1 = lat1 * Deg2Rad, phi2 = lat2 * Deg2Rad;
            double dphi = phi2 - phi1;
            double dlam = (lon2 - lon1) * Deg2Rad;
            double a = Math.Sin(dphi / 2) * Math.Sin(dphi / 2) +
                       Math.Cos(phi1) * Math.Cos(phi2) * Math.Sin(dlam / 2) * Math.Sin(dlam / 2);
            // Min(1) keeps rounding from pushing the Asin argument above 1 for nearly opposite
            // points.
            return 2 * body.Radius * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>The point a given distance and bearing from a start point, on the same body.</summary>
        public static void Offset(CelestialBody body, double lat, double lon, double bearingDeg, double distance,
            out double lat2, out double lon2)
        {
            // The angular distance in radians is the arc length divided by the radius. The bearing
            // is in degrees clockwise from north, and the returned longitude is not wrapped to
            // ±180.
            double ang = distance / body.Radius;
            double brg = bearingDeg * Deg2Rad;
            double phi1 = lat * Deg2Rad, lam1 = lon * Deg2Rad;
            double phi2 = Math.Asin(Math.Sin(phi1) * Math.Cos(ang) + Math.Cos(phi1) * Math.Sin(ang) * Math.Cos(brg));
            double lam2 = lam1 + Math.Atan2(Math.Sin(brg) * Math.Sin(ang) * Math.Cos(phi1),
                                            Math.Cos(ang) - Math.Sin(phi1) * Math.Sin(phi2));
            lat2 = phi2 * Rad2Deg;
            lon2 = lam2 * Rad2Deg;
        }
    }
}
