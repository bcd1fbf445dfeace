using System;
using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Support columns from the corners of a plate down to the ground, for when it stands above the terrain. Each
    /// corner goes straight down until something is hit, and is left alone where that is too near or too far.
    /// Purely looks. Another object on the local-scenery layer counts as ground, so a column can rest on it.
    /// </summary>
    public static class ColonyPillars
    {
        /// <summary>Where the columns stand, in the plate's own space, just in from its corners.</summary>
        private const float Inset = 0.45f;
        /// <summary>
        /// Gaps shorter than this get no column.
        /// </summary>
        private const float MinLength = 0.1f;

        /// <summary>Columns longer than this are not built.</summary>
        private const float MaxLength = 150f;

        /// <summary>Pushed this far into the ground so there is no gap at the foot.</summary>
        private const float Sink = 0.3f;

        /// <summary>
        /// The key is the plate's Id. One holder object per plate carries all of its columns.
        /// </summary>
        private static readonly Dictionary<string, GameObject> holders = new Dictionary<string, GameObject>();
        private static int builtVersion = -1;
        private static float startAt = -1f;
        private static UnityEngine.Material material;

        /// <summary>Rebuilds after anything has been added, removed or moved. The first time lets things spawn first.</summary>
        public static void Update(ColonyScenario scenario)
        {
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
            {
                return;
            }

            // The first call only sets a start 1.5 s ahead, and nothing is built before then.
            if (startAt < 0f)
            {
                startAt = Time.time + 1.5f;
                return;
            }

            // Columns are only rebuilt when the objects' version has changed since the last build,
            // and then all are rebuilt.
            if (Time.time < startAt || builtVersion == scenario.ObjectsVersion)
            {
                return;
            }

            builtVersion = scenario.ObjectsVersion;
            Clear(false);
            foreach (PlacedObjectData o in scenario.Objects)
            {
                if (ColonyObjectFactory.IsPlate(o.Shape) && o.Instance != null)
                {
                    Build(o);
                }
            }
        }

        /// <summary>Takes the columns down. Resetting makes the next update rebuild from the start.</summary>
        public static void Clear(bool reset)
        {
            foreach (GameObject go in holders.Values)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            holders.Clear();
            if (reset)
            {
                // After a reset, the next Update waits 1.5 s again before building.
                builtVersion = -1;
                startAt = -1f;
            }
        }

        private static void Build(PlacedObjectData d)
        {
            CelestialBody body = FlightGlobals.GetBodyByName(d.Body);
            if (body == null)
            {
                return;
            }

            Transform t = d.Instance.transform;
            // The radius is 6% of the plate size, kept within 0.15 to 0.6. Size 4 gives 0.24, and
            // size 20 gives 0.6.
            float radius = Mathf.Clamp(d.Size * 0.06f, 0.15f, 0.6f);
            Color topColor = Color.Lerp(d.Color, new Color(0.45f, 0.45f, 0.47f), 0.6f);
            GameObject holder = null;

            for (int i = 0; i < 4; i++)
            {
                // The four corners of the bottom face, in the plate's unit space. With 0.45
                // against a half-width of 0.5, a 4 m plate gets columns 0.2 m in from each edge.
                Vector3 local = new Vector3(i < 2 ? -Inset : Inset, -0.5f, i % 2 == 0 ? -Inset : Inset);
                Vector3 from = t.TransformPoint(local);
                // Up is measured from the body's centre at each corner, so columns stand upright
                // even under a tilted plate.
                Vector3 up = (from - (Vector3)body.position).normalized;

                Vector3 ground;
                if (!GroundBelow(body, d, from, up, out ground))
                {
                    continue;
                }

                // The length is measured along up, so any sideways offset of the hit is ignored.
                float length = Vector3.Dot(from - ground, up);
                if (length < MinLength || length > MaxLength)
                {
                    continue;
                }

                // The holder is only made once a column passes the checks, so a plate with no
                // columns gets none.
                if (holder == null)
                {
                    holder = new GameObject("ConstellationColonies_Pillars_" + d.Id);
                    holder.layer = ColonyObjectFactory.LocalSceneryLayer;
                    holder.transform.SetParent(body.transform, false);
                }

                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider is removed at once so later raycasts in this same pass don't hit
                // the column.
                UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
                go.name = "Pillar";
                go.layer = ColonyObjectFactory.LocalSceneryLayer;

                Renderer rend = go.GetComponent<Renderer>();
                // Every column shares one material. The colour goes in a property block instead.
                rend.sharedMaterial = GetMaterial();
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor("_Color", topColor);
                rend.SetPropertyBlock(block);

                float foot = length + Sink;
                Vector3 bottom = from - up * foot;
                go.transform.SetPositionAndRotation((from + bottom) * 0.5f, Quaternion.FromToRotation(Vector3.up, up));
                // Unity's cylinder is 2 tall, so the y scale is half the length. A 3 m gap gives a
                // 3.3 m column at y scale 1.65.
                go.transform.localScale = new Vector3(radius, foot * 0.5f, radius);
                go.transform.SetParent(holder.transform, true);
            }

            if (holder != null)
            {
                holders[d.Id] = holder;
            }
        }

        /// <summary>
        /// What is straight below a point along the local up: the nearest hit on the local-scenery layer other than
        /// the plate doing the asking, or else the terrain of the body, or sea level over the ocean. False if that is
        /// not below the point.
        /// </summary>
        private static bool GroundBelow(CelestialBody body, PlacedObjectData self, Vector3 from, Vector3 up, out Vector3 point)
        {
            point = Vector3.zero;

            // The ray starts 0.02 above the corner so a surface touching it is still hit. It looks
            // only on layer 15.
            RaycastHit[] hits = Physics.RaycastAll(from + up * 0.02f, -up, MaxLength + 1f, 1 << ColonyObjectFactory.LocalSceneryLayer, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                ColonyObjectTag t = h.collider.GetComponent<ColonyObjectTag>();
                // The plate's own collider is skipped. Any other tagged or untagged collider on
                // the layer counts as ground.
                if (t != null && t.Data == self)
                {
                    continue;
                }
                if (h.distance < best)
                {
                    best = h.distance;
                    point = h.point;
                    found = true;
                }
            }
            if (found)
            {
                return true;
            }

            double lat = body.GetLatitude(from, false);
            double lon = body.GetLongitude(from, false);
            double alt = body.TerrainAltitude(lat, lon, false);
            if (body.ocean && alt < 0d)
            {
                alt = 0d;
            }
            point = body.GetWorldSurfacePosition(lat, lon, alt);
            // This is false when the terrain or sea is at or above the corner.
            return Vector3.Dot(from - point, up) > 0f;
        }

        private static UnityEngine.Material GetMaterial()
        {
            if (material != null)
            {
                return material;
            }
            Shader sh = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse");
            material = new Material(sh);
            material.color = Color.white;
            return material;
        }
    }
}
