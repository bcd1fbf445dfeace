/*
 * Builds a ring for a colony's zone: 96 points placed at the colony radius on the terrain, joined
 * into a looping line parented to the colony's body. Build stores the ring on the colony's Zone
 * and shows it only when ShowAll is set. The line material is created once and shared.
 */
using UnityEngine;

namespace ConstellationColonies
{
    public static class ZoneVisual
    {
        const int Segments = 96;
        static readonly Color RingColor = new Color(0.25f, 0.85f, 1f, 0.9f);

        static Material material;
        public static bool ShowAll;

        public static GameObject Build(ColonyData c)
        {
            var body = FlightGlobals.GetBodyByName(c.Body);
            if (body == null)
            {
                return null;
            }

            var go = new GameObject("ConstellationColonies_Zone_" + c.Id);
            go.layer = ColonyObjectFactory.LocalSceneryLayer;
            // with a zero local pose under the body and useWorldSpace off, the ring's points
            // follow the body as it moves and turns.
            go.transform.SetParent(body.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = Segments;
            line.widthMultiplier = 1.5f;
            line.material = GetMaterial();
            line.startColor = RingColor;
            line.endColor = RingColor;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            for (int i = 0; i < Segments; i++)
            {
                double lat;
                double lon;
                // each point lies on bearing i times 3.75 degrees, at the colony radius.
                ColonyRules.Offset(body, c.Latitude, c.Longitude, i * 360.0 / Segments, c.Radius, out lat, out lon);

                //sit on the terrain rather than the spherical ocean surface
                double terrain = body.TerrainAltitude(lat, lon) + 1.0;
                var world = body.GetWorldSurfacePosition(lat, lon, terrain);
                // the world point is converted into the ring's local space because the line uses
                // local coordinates.
                line.SetPosition(i, go.transform.InverseTransformPoint(world));
            }

            // the ring starts hidden unless ShowAll is set.
            go.SetActive(ShowAll);
            c.Zone = go;
            return go;
        }

        /// <summary>
        /// cached in a static field and built from the first shader found in the list; only the
        /// last fallback is left without the ring colour.
        /// </summary>
        static Material GetMaterial()
        {
            if (material != null)
            {
                return material;
            }

            var candidates = new[] { "KSP/Particles/Additive", "Particles/Additive", "Legacy Shaders/Particles/Additive", "Sprites/Default", "KSP/Unlit" };
            foreach (var name in candidates)
            {
                var shader = Shader.Find(name);
                if (shader != null)
                {
                    material = new Material(shader);
                    material.color = RingColor;
                    return material;
                }
            }

            material = new Material(Shader.Find("KSP/Diffuse"));
            return material;
        }
    }
}
