using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Who touches whom inside a colony: the pairs of buildings whose footprints
    /// meet. Answered by a separating-axis test between oriented boxes, cached per
    /// colony until its objects change.
    /// </summary>
    public static class ColonyContacts
    {
        public static List<KeyValuePair<string, string>> PairsIn(ColonyScenario scenario, ColonyData c)
        {
            Cached cached;
            // The cache is keyed by colony id and stays valid while ObjectsVersion is unchanged.
            if (cache.TryGetValue(c.Id, out cached) && cached.Version == scenario.ObjectsVersion)
                return cached.Pairs;
            var pairs = new List<KeyValuePair<string, string>>();
            var body = FlightGlobals.fetch != null ? FlightGlobals.GetBodyByName(c.Body) : null;
            if (body != null)
            {
                var boxes = new List<Box>();
                // Every object in the colony is boxed, not only those with a structure.
                foreach (var o in scenario.ObjectsIn(c)) boxes.Add(BoxOf(body, o));
                // Each unordered pair is tested once: 20 objects give 190 tests.
                for (int i = 0; i < boxes.Count; i++)
                    for (int j = i + 1; j < boxes.Count; j++)
                        if (Touch(boxes[i], boxes[j]))
                            pairs.Add(new KeyValuePair<string, string>(boxes[i].Id, boxes[j].Id));
            }
            // Nothing is cached while the body can't be found, so the next call tries again.
            if (body != null) cache[c.Id] = new Cached { Version = scenario.ObjectsVersion, Pairs = pairs };
            return pairs;
        }

        static readonly Dictionary<string, Cached> cache = new Dictionary<string, Cached>();

        class Cached { public int Version; public List<KeyValuePair<string, string>> Pairs; }

        class Box
        {
            public string Id;
            public Vector3d Centre;
            public Vector3[] Axes;
            public Vector3 Half;
        }

        // Enough to absorb the floating point of how each side's world point was
        // made, far below any module a colony is built from.
        const float Tolerance = 0.2f;

        static Box BoxOf(CelestialBody body, PlacedObjectData o)
        {
            // Positions stay in double precision relative to the body's centre until two of them
            // are subtracted.
            var centre = body.GetRelSurfacePosition(o.Latitude, o.Longitude, o.Altitude);
            var up = ((Vector3)centre.normalized);
            // North where the structure was raised: measured on the surface a
            // small step away (stepping back from the pole if the building stands on it).
            var step = o.Latitude < 89.9 ? o.Latitude + 0.01 : o.Latitude - 0.01;
            var toNorth = Vector3.ProjectOnPlane((Vector3)(body.GetRelSurfacePosition(step, o.Longitude, o.Altitude) - centre), up);
            // Near the pole the step goes south, so the direction is flipped back to north.
            if (o.Latitude >= 89.9) toNorth = -toNorth;
            // If the step gives no usable direction, any horizontal direction serves.
            if (toNorth.sqrMagnitude < 1e-8f) toNorth = Vector3.ProjectOnPlane(Vector3.forward, up);
            toNorth.Normalize();
            var rotation = Quaternion.AngleAxis(o.Heading, up) * Quaternion.LookRotation(toNorth, up) * ColonyObjectFactory.Tilt(o.Pitch, o.Roll);
            // Half-extents are padded by Tolerance on every side. Two boxes 10 wide with centres
            // 10.3 apart reach 5.2 + 5.2 = 10.4 and count as touching.
            return new Box
            {
                Id = o.Id,
                Centre = centre,
                Axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward },
                Half = ColonyObjectFactory.Extents(o.Shape, o.Size) * 0.5f + Vector3.one * Tolerance,
            };
        }

        /// <summary>Touching oriented boxes: no axis separates them.</summary>
        static bool Touch(Box a, Box b)
        {
            var offset = (Vector3)(b.Centre - a.Centre);
            // Early out: boxes whose bounding spheres, with radius equal to the half-diagonal,
            // don't meet can't touch.
            if (offset.magnitude > a.Half.magnitude + b.Half.magnitude) return false;
            var axes = new List<Vector3>(15);
            axes.AddRange(a.Axes);
            axes.AddRange(b.Axes);
            foreach (var x in a.Axes)
                foreach (var y in b.Axes)
                {
                    var cross = Vector3.Cross(x, y);
                    // Near-parallel edge pairs give no usable axis and are skipped; the face axes
                    // already cover those cases.
                    if (cross.sqrMagnitude > 1e-6f) axes.Add(cross.normalized);
                }
            foreach (var axis in axes)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++)
                {
                    ra += Mathf.Abs(Vector3.Dot(a.Axes[i], axis)) * a.Half[i];
                    rb += Mathf.Abs(Vector3.Dot(b.Axes[i], axis)) * b.Half[i];
                }
                // A gap between the projected centres wider than the two projected radii on any
                // axis separates the boxes.
                if (Mathf.Abs(Vector3.Dot(offset, axis)) > ra + rb) return false;
            }
            return true;
        }
    }
}
