// A stand-in for Unity's physics queries and cameras: rays against the bodies' spheres and box colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public double radius = 0.5;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        /// <summary>Every hit of the active colliders on the masked layers (spheres and oriented boxes) within the distance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                RaycastHit h;
                // Only spheres and boxes are tested, so any other collider never hits, whereas
                // Unity also hits capsule and mesh colliders.
                bool got = c is SphereCollider s ? Sphere(s, origin, dir, out h) : c is BoxCollider b ? Box(b, origin, dir, out h) : (h = default(RaycastHit)).distance > 0;
                if (got && h.distance <= maxDistance) { h.collider = c; hits.Add(h); }
            }
            return hits.ToArray();
        }

        static bool Sphere(SphereCollider s, Vector3 origin, Vector3 dir, out RaycastHit h)
        {
            h = default(RaycastHit);
            Vector3d c = s.transform.TransformPoint(s.center);
            CelestialBody body = s.GetComponent<CelestialBody>();
            if (body != null) c = body.position;
            Vector3d o = (Vector3d)origin - c, d = dir;
            double along = Vector3d.Dot(o, d), disc = along * along - (o.sqrMagnitude - s.radius * s.radius);
            if (disc < 0) return false;
            double t = -along - Math.Sqrt(disc);
            // From inside the sphere this takes the exit point, so the ray still hits it, while
            // Unity skips a collider that contains the ray's origin. The radius also ignores the
            // transform's scale, which Unity applies.
            if (t < 0) t = -along + Math.Sqrt(disc);
            if (t < 0) return false;
            h.point = (Vector3d)origin + d * t;
            h.distance = (float)t;
            return true;
        }

        static bool Box(BoxCollider b, Vector3 origin, Vector3 dir, out RaycastHit h)
        {
            h = default(RaycastHit);
            Transform t = b.transform;
            Vector3 o = t.InverseTransformPoint(origin), s = t.lossyScale, d = Quaternion.Inverse(t.rotation) * dir;
            d = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            Vector3 lo = b.center - b.size * 0.5f, hi = b.center + b.size * 0.5f;
            // Because tMin starts at 0, an origin inside the box gives a hit at distance 0, where
            // Unity would skip the box.
            float tMin = 0f, tMax = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            h.point = origin + dir * tMin;
            h.distance = tMin;
            return true;
        }
    }

    /// <summary>A perspective camera over the whole screen (y up in screen points, as Unity's).</summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// A plain field that stays null until set, while Unity's Camera.main finds the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main;
        public float fieldOfView = 60f;
        float Tan => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        float Aspect => (float)Screen.width / Screen.height;
        public Ray ScreenPointToRay(Vector3 p)
        {
            float x = (p.x / Screen.width * 2 - 1) * Tan * Aspect, y = (p.y / Screen.height * 2 - 1) * Tan;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1));
        }
        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3((l.x / (z * Tan * Aspect) + 1) / 2 * Screen.width, (l.y / (z * Tan) + 1) / 2 * Screen.height, l.z);
        }
    }
}

public class FlightCamera : UnityEngine.MonoBehaviour
{
    public static FlightCamera fetch;
    public UnityEngine.Camera mainCamera;
    public UnityEngine.Transform target;
    public void SetTargetTransform(UnityEngine.Transform t) { target = t; }
    public void SetTargetVessel(Vessel v) { target = v != null ? v.transform : null; }
}

public class PlanetariumCamera : UnityEngine.MonoBehaviour
{
    public static PlanetariumCamera fetch;
    public static UnityEngine.Camera Camera;
    public MapObject target;
    /// <summary>Aims the camera at the target, keeping its heading, four radii from its centre.</summary>
    public void SetTarget(MapObject m)
    {
        target = m;
        transform.position = m.transform.position - transform.rotation * UnityEngine.Vector3.forward * (float)(4 * m.celestialBody.Radius / ScaledSpace.ScaleFactor);
    }
}

public static class ScaledSpace
{
    public const float ScaleFactor = 6000f;
}

public static class MapView
{
    public static bool MapIsEnabled;
}
