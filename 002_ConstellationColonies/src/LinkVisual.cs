/*
 * Creates and updates the LineRenderer objects that show links: object to object, object to the
 * nearest part of a loaded vessel, and the preview drawn while a link is being placed. Every line
 * starts at an object's base point and follows a straight run sampled about every 2 m, with each
 * interior sample dropped onto the nearest non-structure collider or onto the terrain. Points are
 * stored in the body's local frame, and one cached material serves every line. Finished lines are
 * active only when ShowAll is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    // The line itself: a LineRenderer hovering over the ground, child of the
    // body so it rotates with it.
    public static class LinkVisual
    {
        private static readonly Color CableColor = new Color(0.62f, 0.52f, 0.42f, 1f);
        private static readonly Color WireColor = new Color(1f, 0.82f, 0.2f, 1f);
        private static readonly Color PreviewColor = new Color(1, 1, 1, 0.6f);

        /// <summary>
        /// Shared by every line this class creates.
        /// </summary>
        private static Material material;
        /// <summary>
        /// Read when a link line is built to decide whether it starts active.
        /// </summary>
        public static bool ShowAll;

        public static Color ColorOf(LinkKind k) { return k == LinkKind.Wire ? WireColor : CableColor; }

        public static void Build(ColonyLink link, PlacedObjectData a, PlacedObjectData b)
        {
            // Any previous line is removed first, so rebuilding never leaves a duplicate; if
            // either end isn't loaded, the link is left with no visual.
            Destroy(link);
            if (a == null || b == null || a.Instance == null || b.Instance == null) return;
            // The body is taken from object a alone.
            CelestialBody body = FlightGlobals.GetBodyByName(a.Body);
            if (body == null) return;

            link.Visual = Draw(body, a, b, ColorOf(link.Kind),
                link.Kind == LinkKind.Wire ? 0.15f : 0.4f, "ConstellationColonies_Link_" + link.Id);
            link.Visual.SetActive(ShowAll);
        }

        // From a placed pad to the vessel part nearest it, once that vessel is
        // loaded.
        public static void BuildToVessel(ColonyLink link, PlacedObjectData a, Vessel v)
        {
            Destroy(link);
            // A vessel that isn't loaded gets no line.
            if (a == null || a.Instance == null || v == null || !v.loaded) return;
            CelestialBody body = FlightGlobals.GetBodyByName(a.Body);
            if (body == null) return;

            Vector3 from = Bottom(body, a);
            // The vessel end attaches to whichever part lies nearest the pad's base point.
            Part part = ColonyVessels.NearestPart(v, from);
            if (part == null) return;

            GameObject visual = NewLine(body, "ConstellationColonies_Link_" + link.Id,
                link.Kind == LinkKind.Wire ? 0.15f : 0.4f);
            LineRenderer lr = visual.GetComponent<LineRenderer>();
            lr.startColor = lr.endColor = ColorOf(link.Kind);
            SetPoints(visual.transform, lr, GroundPath(body, from, part.transform.position));
            link.Visual = visual;
            visual.SetActive(ShowAll);
        }

        public static GameObject Preview(GameObject existing, CelestialBody body, PlacedObjectData from, Vector3 to, LinkKind kind, bool valid)
        {
            // The preview GameObject is created on the first call and then reused; the caller
            // holds it between calls.
            if (existing == null)
                existing = NewLine(body, "ConstellationColonies_LinkPreview", kind == LinkKind.Wire ? 0.15f : 0.4f);
            LineRenderer lr = existing.GetComponent<LineRenderer>();
            // A valid preview blends the link colour 30% toward translucent white, and an invalid
            // one is a translucent red.
            Color c = valid ? Color.Lerp(ColorOf(kind), PreviewColor, 0.3f) : new Color(1f, 0.25f, 0.2f, 0.8f);
            lr.startColor = lr.endColor = c;
            SetPoints(existing.transform, lr, GroundPath(body, Bottom(body, from), to));
            return existing;
        }

        public static void Destroy(ColonyLink link)
        {
            // Unity destroys the object at the end of the frame, but the reference is cleared at
            // once.
            if (link.Visual != null) UnityEngine.Object.Destroy(link.Visual);
            link.Visual = null;
        }

        private static GameObject Draw(CelestialBody body, PlacedObjectData a, PlacedObjectData b, Color color, float width, string name)
        {
            GameObject line = NewLine(body, name, width);
            LineRenderer lr = line.GetComponent<LineRenderer>();
            lr.startColor = lr.endColor = color;
            SetPoints(line.transform, lr, GroundPath(body, Bottom(body, a), Bottom(body, b)));
            return line;
        }

        private static GameObject NewLine(CelestialBody body, string name, float width)
        {
            GameObject go = new GameObject(name);
            go.layer = ColonyObjectFactory.LocalSceneryLayer;
            // Parenting with a zeroed local pose gives the line the body's own frame, so it turns
            // with the body.
            go.transform.SetParent(body.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            LineRenderer lr = go.AddComponent<LineRenderer>();
            // Local-space points are what make the line follow the parent body.
            lr.useWorldSpace = false;
            lr.widthMultiplier = width;
            lr.material = GetMaterial();
            // Two extra vertices at each bend round the joins between samples.
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return go;
        }

        // Points arrive in world space; the renderer is on a child transform.
        private static void SetPoints(Transform t, LineRenderer lr, List<Vector3> pts)
        {
            lr.positionCount = pts.Count;
            // World-space path points are converted into the line's local frame.
            for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, t.InverseTransformPoint(pts[i]));
        }

        // The base of a placed object, below its origin.
        private static Vector3 Bottom(CelestialBody body, PlacedObjectData d)
        {
            Vector3 pos = d.Instance.transform.position;
            Vector3 up = (pos - (Vector3)body.position).normalized;
            // Moves down along local up by HalfHeight minus 0.4, clamped at zero; a half height of
            // 1.5 lowers the point by 1.1 m.
            float lift = Mathf.Max(0f, ColonyObjectFactory.HalfHeight(d.Shape, d.Size) - 0.4f);
            return pos - up * lift;
        }

        // Walk from A to B, dropping each point onto the ground; structures
        // never count as ground.
        private static List<Vector3> GroundPath(CelestialBody body, Vector3 a, Vector3 b)
        {
            List<Vector3> pts = new List<Vector3>();
            float len = Vector3.Distance(a, b);
            // One segment per 2 m, clamped to 2–90; a 150 m run gives 75 segments and a 1 m run
            // gives 2, with one interior point.
            int n = Mathf.Clamp(Mathf.CeilToInt(len / 2f), 2, 90);
            // The two endpoints are kept exactly as given; only interior samples are dropped onto
            // the ground.
            pts.Add(a);
            for (int i = 1; i < n; i++)
                pts.Add(GroundBelow(body, Vector3.Lerp(a, b, (float)i / n)));
            pts.Add(b);
            return pts;
        }

        private static Vector3 GroundBelow(CelestialBody body, Vector3 p)
        {
            Vector3 up = (p - (Vector3)body.position).normalized;
            // The ray starts 60 m above the sample and runs 120 m, so it finds surfaces up to 60 m
            // above or below it; triggers are ignored.
            RaycastHit[] hits = Physics.RaycastAll(p + up * 60f, -up,
                120f, ColonyPhysics.Layer, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 point = Vector3.zero;
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                ColonyObjectTag t = h.collider.GetComponent<ColonyObjectTag>();
                // Structures are skipped, but other colony objects still count, so the line rides
                // over them.
                if (t != null && t.Data != null && ColonyObjectFactory.IsStructure(t.Data.Shape)) continue;
                // Keeps the hit closest to the ray's start, which is the topmost surface.
                if (h.distance < best) { best = h.distance; point = h.point; found = true; }
            }
            if (!found)
            {
                double lat = body.GetLatitude(p), lon = body.GetLongitude(p);
                double alt = body.TerrainAltitude(lat, lon);
                // Over an ocean, negative terrain altitude is raised to sea level so the line lies
                // on the water.
                if (body.ocean && alt < 0) alt = 0;
                point = body.GetWorldSurfacePosition(lat, lon, alt);
            }
            // Every ground point is lifted 0.25 m along local up.
            return point + up * 0.25f;
        }

        // The first available shader from a list of candidates; cached.
        private static Material GetMaterial()
        {
            if (material != null) return material;
            // Shaders are tried in this order, and the first one found is cached for all later
            // lines.
            string[] tries = { "Sprites/Default", "KSP/Particles/Alpha Blended",
                "Legacy Shaders/Particles/Alpha Blended", "KSP/Unlit" };
            foreach (string name in tries)
            {
                Shader s = Shader.Find(name);
                if (s != null) { material = new Material(s); return material; }
            }
            material = new Material(Shader.Find("KSP/Diffuse"));
            return material;
        }
    }
}
