/*
 * Drives a placement preview for a colony object. Once armed, each UpdateTarget call casts a ray
 * from the mouse through the flight camera and picks one of three placements: seating on a free
 * snap node of a nearby part, resting against a face of a clicked part, or sitting on scenery or
 * sea level with optional grid snapping. The chosen centre becomes latitude, longitude, altitude
 * and heading, is checked against the colony radius, and is applied to a translucent ghost tinted
 * green or red. Node markers are pooled spheres: UpdateTarget resets a counter, PlaceMarker
 * refills the pool from the start, and HideUnusedMarkers hides the rest. Disarm destroys the ghost
 * and every marker.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    public class PlacementDropper
    {
        public bool Armed { get; private set; }
        public bool HasTarget { get; private set; }
        public bool Valid { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double Altitude { get; private set; }
        public float Heading { get; private set; }
        public string SnapNote { get; private set; }

      /// <summary>
      /// rays using this mask hit only colliders on the colony scenery layer; when nothing is hit,
      /// UpdateTarget falls back to intersecting sea level.
      /// </summary>
      const int LocalSceneryMask = 1 << ColonyObjectFactory.LocalSceneryLayer;
      const float MaxRayDistance = 5000f;
      /// <summary>
      /// added to half a part's diagonal to decide whether the part is near enough to the hit point
      /// for its nodes to be offered.
      /// </summary>
      const float NodeShowRadius = 30f;
      /// <summary>
      /// on-screen snap distance for a 1080-pixel-tall screen, scaled by Screen.height; at 2160
      /// pixels tall it becomes 64.
      /// </summary>
      const float NodeSnapPixels = 32f;

      GameObject ghost;
      Material ghostMaterial;
      string ghostShape;

      /// <summary>
      /// tints an existing ghost red without recomputing Valid, and does nothing before the
      /// material exists or while there is no target.
      /// </summary>
      public void ShowInvalid()
      {
        if (ghostMaterial != null && HasTarget)
        {
          ghostMaterial.color = InvalidColor;
        }
      }

      public void Arm() { Armed = true; }

      /// <summary>
      /// clearing ghostShape and emptying the pool means the next UpdateTarget after Arm rebuilds
      /// the ghost through EnsureGhost and new markers through PlaceMarker; the marker materials
      /// are kept.
      /// </summary>
      public void Disarm()
      {
        Armed = false;
        HasTarget = false;
        if (ghost != null)
        {
          Object.Destroy(ghost);
        }
        ghost = null;
        ghostShape = null;

        foreach (var m in markers)
        {
          if (m != null)
          {
            Object.Destroy(m);
          }
        }
        markers.Clear();
        markersUsed = 0;
      }

      /// <summary>
      /// true when the pose came from a node or face attachment, false for free or grid placement.
      /// </summary>
      public bool Snapped { get; private set; }

      /// <summary>
      /// recomputes the pose under the mouse and writes it to the public properties and the ghost;
      /// it does nothing while disarmed, and clears HasTarget when the colony's body or the flight
      /// camera is missing.
      /// </summary>
      public void UpdateTarget(
        ColonyData colony,
        string shape,
        float size,
        float heading,
        float pitch,
        float roll,
        bool snapToObjects,
        bool gridSnap,
        float gridSize)
      {
        if (!Armed)
        {
          return;
        }

        var body = FlightGlobals.GetBodyByName(colony.Body);
        var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
        if (body == null || cam == null)
        {
          HasTarget = false;
          return;
        }

        EnsureGhost(shape);
        // scale is reapplied on every call, so a size change shows even when the ghost is reused.
        ghost.transform.localScale = ColonyObjectFactory.Scale(shape, size);

        // restart the marker pool at index 0 so FindNode reuses markers from the previous call;
        // any it does not reach are hidden by HideUnusedMarkers.
        markersUsed = 0;
        SnapNote = "";
        Snapped = false;

        var ray = cam.ScreenPointToRay(Input.mousePosition);
        RaycastHit hit;
        bool hitScenery = Physics.Raycast(ray, out hit, MaxRayDistance, LocalSceneryMask, QueryTriggerInteraction.Ignore);
        var target = hitScenery ? hit.collider.GetComponent<ColonyObjectTag>() : null;
        var tilt = ColonyObjectFactory.Tilt(pitch, roll);

        Vector3d centre;
        Vector3 forward;
        // Alt only suppresses face snapping; node snapping is checked first and does not look at
        // it.
        bool freeAltitude = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        var scenario = ColonyScenario.Instance;
        // the node search runs only with object snapping on and a scenery hit, and it places node
        // markers as a side effect.
        var node = snapToObjects && hitScenery && scenario != null ? FindNode(scenario, colony, body, cam, hit.point) : null;
        if (node != null)
        {
          AttachToNode(body, node, shape, size, heading, tilt, out centre, out forward);
          Snapped = true;
          SnapNote = "Attached to the " + node.Node.Name + " node of " + ColonyObjectFactory.DisplayName(node.Part.Shape);
        }
        else if (snapToObjects && !freeAltitude && target != null && target.Data != null && target.Data.Instance != null)
        {
          int face;
          SnapToFace(body, target.Data, hit.point, shape, size, heading, tilt, out centre, out forward, out face);
          Snapped = true;
          SnapNote = "Surface attached to " + ColonyObjectFactory.DisplayName(target.Data.Shape) + " " + FaceName(face) + " (hold Alt to place freely)";
        }
        else
        {
          Vector3d hitPoint;
          if (hitScenery)
          {
            hitPoint = hit.point;
          }
          else if (!RayHitsSeaLevel(ray, body, out hitPoint))
          {
            HasTarget = false;
            ghost.SetActive(false);
            HideUnusedMarkers();
            return;
          }

          if (gridSnap)
          {
            hitPoint = SnapToGrid(body, colony, hitPoint, gridSize, heading, out forward);
            SnapNote = "Grid " + gridSize.ToString("0.#") + " m";
          }
          else
          {
            // free placement measures heading from local north, turned about the surface up
            // direction at the hit point.
            double lat0 = body.GetLatitude(hitPoint);
            double lon0 = body.GetLongitude(hitPoint);
            double alt0 = body.GetAltitude(hitPoint);
            Vector3d up0 = (hitPoint - body.position).normalized;
            forward = Quaternion.AngleAxis(heading, (Vector3)up0) * ColonyObjectFactory.NorthAt(body, lat0, lon0, alt0, (Vector3)up0);
          }

          Vector3 up = (Vector3)(hitPoint - body.position).normalized;
          var rotation = Quaternion.LookRotation(forward, up) * tilt;
          // raise the centre by the part's half extent along up, less 5 cm so the base sinks
          // slightly into the surface; an upright part 4 m tall ends up with its centre 1.95 m
          // above the hit.
          centre = hitPoint + (Vector3d)up * (ColonyObjectFactory.HalfExtentAlong(shape, size, rotation, up) - 0.05);
        }

        HideUnusedMarkers();

        // the geographic values come from the computed centre, not from the raw hit point.
        Latitude = body.GetLatitude(centre);
        Longitude = body.GetLongitude(centre);
        Altitude = body.GetAltitude(centre);
        // heading is re-derived from forward because snapping can change it; for example, the grid
        // rounds it to a multiple of 90 degrees and attachments measure it from the target's axis.
        Heading = ColonyObjectFactory.HeadingFor(body, Latitude, Longitude, Altitude, forward);
        HasTarget = true;
        // placement is valid when the surface distance from the colony centre is no more than
        // colony.Radius; exactly on the radius counts as valid.
        Valid = ColonyRules.SurfaceDistance(body, colony.Latitude, colony.Longitude, Latitude, Longitude) <= colony.Radius;

        var pose = new PlacedObjectData
        {
          Latitude = Latitude,
          Longitude = Longitude,
          Altitude = Altitude,
          Heading = Heading,
          Pitch = pitch,
          Roll = roll
        };

        // the ghost is posed from the geographic values through ApplyPose rather than moved
        // straight to centre.
        ColonyObjectFactory.ApplyPose(ghost.transform, body, pose);
        ghostMaterial.color = Valid ? ValidColor : InvalidColor;
        ghost.SetActive(true);
      }

      /// <summary>
      /// works in the target's local frame, scaling the hit by the target's half extents so the
      /// nearest face is chosen in proportion to the box's shape.
      /// </summary>
      static void SnapToFace(
        CelestialBody body,
        PlacedObjectData target,
        Vector3 hitPoint,
        string shape,
        float size,
        float heading,
        Quaternion tilt,
        out Vector3d centre,
        out Vector3 forward,
        out int face)
      {
        var transform = target.Instance.transform;
        var extents = ColonyObjectFactory.Extents(target.Shape, target.Size) * 0.5f;
        var local = Quaternion.Inverse(transform.rotation) * (hitPoint - transform.position);

        // sy keeps its sign, so only hits in the upper half can pick the top and there is no
        // bottom face; a local hit of (0.5, 1.8, 0.2) on half extents of 2 gives 0.25, 0.9 and
        // 0.1, which picks the top.
        float sx = Mathf.Abs(local.x) / extents.x;
        float sy = local.y / extents.y;
        float sz = Mathf.Abs(local.z) / extents.z;

        Vector3 localNormal;
        float extent;
        if (sy >= sx && sy >= sz)
        {
          localNormal = Vector3.up;
          extent = extents.y;
          face = 0;
        }
        else if (sx >= sz)
        {
          // positive x is face 1 and negative x is face 2, matching the right and left names in
          // FaceName.
          var side = local.x >= 0f ? 1f : -1f;
          localNormal = new Vector3(side, 0f, 0f);
          extent = extents.x;
          face = side > 0f ? 1 : 2;
        }
        else
        {
          var side = local.z >= 0f ? 1f : -1f;
          localNormal = new Vector3(0f, 0f, side);
          extent = extents.z;
          face = side > 0f ? 3 : 4;
        }

        // heading is measured from the target's forward axis flattened onto its horizontal plane;
        // when that axis is nearly vertical (squared length below 1e-6), the target's up axis is
        // used instead.
        var up = (transform.position - (Vector3)body.position).normalized;
        var axis = Vector3.ProjectOnPlane(transform.forward, up);
        if (axis.sqrMagnitude < 0.000001f)
        {
          axis = Vector3.ProjectOnPlane(transform.up, up);
        }
        forward = Quaternion.AngleAxis(heading, up) * axis.normalized;

        var rotation = Quaternion.LookRotation(forward, up) * tilt;
        var faceNormal = transform.rotation * localNormal;
        // push the new part out along the face normal by the target's half extent plus the new
        // part's half extent along that normal, so the two touch.
        var offset = faceNormal * (extent + ColonyObjectFactory.HalfExtentAlong(shape, size, rotation, faceNormal));

        //slide the point of contact across the face so the part stays where it was clicked
        var alongFace = local - Vector3.Scale(local, new Vector3(
          Mathf.Abs(localNormal.x),
          Mathf.Abs(localNormal.y),
          Mathf.Abs(localNormal.z)));
        // on side faces the vertical part of the contact point is dropped, so height comes from
        // the bottom alignment below rather than from the click height.
        if (face != 0)
        {
          alongFace.y = 0f;
        }
        // keep the contact inside the target's x and z bounds; a click at local x 3 on half extent
        // 2 becomes 2.
        alongFace.x = Mathf.Clamp(alongFace.x, -extents.x, extents.x);
        alongFace.z = Mathf.Clamp(alongFace.z, -extents.z, extents.z);
        offset += transform.rotation * alongFace;

        //on side faces the part's bottom lines up with the target's bottom
        if (face != 0)
        {
          var alongUp = transform.rotation * Vector3.up;
          // a target 4 m tall with a new part 1 m tall shifts the centre 1.5 m down from the
          // target centre, which puts both bottoms 2 m below it.
          offset += alongUp * (ColonyObjectFactory.HalfExtentAlong(shape, size, rotation, alongUp) - extents.y);
        }

        centre = transform.position + offset;
      }

      /// <summary>
      /// takes the face codes produced by SnapToFace; any code other than 0 to 3 reads as back.
      /// </summary>
      static string FaceName(int face)
      {
        switch (face)
        {
          case 0: return "top";
          case 1: return "right side";
          case 2: return "left side";
          case 3: return "front";
          default: return "back";
        }
      }

      /// <summary>
      /// the node FindNode picked, with its world position and direction and the index of its
      /// marker so that marker can be highlighted.
      /// </summary>
      class NodeTarget
      {
        public PlacedObjectData Part;
        public SnapNode Node;
        public Vector3 Position;
        public Vector3 Direction;
        public int Marker;
      }

      //nearest unused snap node under the cursor, tested in screen space so the whole model
      //does not count as a target; larger models simply get a wider net
      NodeTarget FindNode(ColonyScenario scenario, ColonyData colony, CelestialBody body, Camera cam, Vector3 near)
      {
        NodeTarget best = null;
        // only nodes closer on screen than this scaled limit can win; the strict comparison keeps
        // the first node found on a tie.
        float bestPixels = NodeSnapPixels * Screen.height / 1080f;
        Vector2 mouse = Input.mousePosition;

        foreach (var part in scenario.ObjectsIn(colony))
        {
          if (part.Instance == null)
          {
            continue;
          }

          // a part with extents (4, 4, 4) has a diagonal of about 6.93, so its reach is about
          // 33.46 m.
          float reach = NodeShowRadius + ColonyObjectFactory.Extents(part.Shape, part.Size).magnitude * 0.5f;
          if ((part.Instance.transform.position - near).sqrMagnitude > reach * reach)
          {
            continue;
          }

          var up = (part.Instance.transform.position - (Vector3)body.position).normalized;

          foreach (var node in ColonyNodes.For(part.Shape, part.Size))
          {
            var position = ColonyNodes.WorldPosition(part, node);
            var direction = ColonyNodes.WorldDirection(part, node);

            // skip nodes pointing mostly down, more than roughly 134 degrees away from local up.
            if (Vector3.Dot(direction, up) < -0.7f)
            {
              continue;
            }

            // whether a node is used is judged from its world position.
            if (ColonyNodes.IsUsed(scenario, part, position))
            {
              continue;
            }

            // the marker is placed before the behind-camera check, so nodes behind the camera get
            // markers but cannot be picked.
            int marker = PlaceMarker(cam, position);

            var screen = cam.WorldToScreenPoint(position);
            if (screen.z <= 0f)
            {
              continue;
            }

            float pixels = Vector2.Distance(new Vector2(screen.x, screen.y), mouse);
            if (pixels < bestPixels)
            {
              bestPixels = pixels;
              best = new NodeTarget { Part = part, Node = node, Position = position, Direction = direction, Marker = marker };
            }
          }
        }

        if (best != null)
        {
          // only the winning marker gets the highlight material; PlaceMarker has already reset
          // every marker used this call to the normal one.
          markers[best.Marker].GetComponent<Renderer>().sharedMaterial = activeMarkerMaterial;
        }

        return best;
      }

      //seat the part so one of its own nodes lands on the chosen one
      static void AttachToNode(
        CelestialBody body,
        NodeTarget target,
        string shape,
        float size,
        float heading,
        Quaternion tilt,
        out Vector3d centre,
        out Vector3 forward)
      {
        // forward is found the same way as in SnapToFace, relative to the target part's flattened
        // forward axis.
        var partTransform = target.Part.Instance.transform;
        var up = (partTransform.position - (Vector3)body.position).normalized;

        var axis = Vector3.ProjectOnPlane(partTransform.forward, up);
        if (axis.sqrMagnitude < 0.000001f)
        {
          axis = Vector3.ProjectOnPlane(partTransform.up, up);
        }
        forward = Quaternion.AngleAxis(heading, up) * axis.normalized;
        var rotation = Quaternion.LookRotation(forward, up) * tilt;

        //pick our node whose outward direction most opposes the chosen one
        SnapNode own = null;
        // our node is the one with the lowest dot product, which is the most opposed; against a
        // target direction of straight up, one of our nodes rotated to point straight down scores
        // -1 and wins; a shape with no nodes leaves own null.
        float bestAlignment = float.MaxValue;
        foreach (var node in ColonyNodes.For(shape, size))
        {
          float alignment = Vector3.Dot(rotation * node.Direction, target.Direction);
          if (alignment < bestAlignment)
          {
            bestAlignment = alignment;
            own = node;
          }
        }

        // with a node of our own, subtracting its rotated offset makes both node points coincide;
        // without one, the centre moves out along the target direction by our half extent.
        var local = own != null
          ? rotation * own.Position
          : -target.Direction * ColonyObjectFactory.HalfExtentAlong(shape, size, rotation, target.Direction);

        centre = target.Position - local;
      }

      /// <summary>
      /// grows the pool only when every existing marker is taken, then returns the index it used
      /// and advances the counter.
      /// </summary>
      int PlaceMarker(Camera cam, Vector3 position)
      {
        if (markersUsed == markers.Count)
        {
          markers.Add(MakeMarker());
        }

        var marker = markers[markersUsed];
        marker.transform.position = position;
        // marker size is 1.2% of the camera distance, clamped: 0.6 at 50 m, 0.25 below about 20.8
        // m, and 1.5 beyond 125 m.
        marker.transform.localScale = Vector3.one * Mathf.Clamp(Vector3.Distance(cam.transform.position, position) * 0.012f, 0.25f, 1.5f);
        marker.GetComponent<Renderer>().sharedMaterial = markerMaterial;
        marker.SetActive(true);
        return markersUsed++;
      }

      /// <summary>
      /// the null check covers markers whose objects have already been destroyed.
      /// </summary>
      void HideUnusedMarkers()
      {
        for (int i = markersUsed; i < markers.Count; i++)
        {
          if (markers[i] != null)
          {
            markers[i].SetActive(false);
          }
        }
      }

      GameObject MakeMarker()
      {
        // both marker materials are created once, on the first marker, from the first shader
        // found, and every marker shares them.
        if (markerMaterial == null)
        {
          var shader = Shader.Find("KSP/Unlit")
            ?? Shader.Find("Unlit/Color")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("KSP/Diffuse");
          markerMaterial = new Material(shader);
          markerMaterial.color = MarkerColor;
          activeMarkerMaterial = new Material(shader);
          activeMarkerMaterial.color = ActiveMarkerColor;
        }

        var marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        marker.name = "ConstellationColonies_AttachNode";
        // the collider is removed at once, so the marker, which sits on the scenery layer, cannot
        // block the placement raycast.
        Object.DestroyImmediate(marker.GetComponent<Collider>());
        marker.layer = ColonyObjectFactory.LocalSceneryLayer;

        var renderer = marker.GetComponent<Renderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return marker;
      }

      /// <summary>
      /// snaps in a flat plane tangent at the colony centre, with east and north axes; a point 7.4
      /// m east and 2.6 m north on a 5 m grid becomes (5, 5).
      /// </summary>
      static Vector3d SnapToGrid(CelestialBody body, ColonyData colony, Vector3d point, float gridSize, float heading, out Vector3 forward)
      {
        var origin = body.GetWorldSurfacePosition(colony.Latitude, colony.Longitude, colony.Altitude);

        var up = (Vector3)(origin - body.position).normalized;
        var north = ColonyObjectFactory.NorthAt(body, colony.Latitude, colony.Longitude, colony.Altitude, up);
        var east = Vector3.Cross(up, north);

        var vector = (Vector3)(point - origin);
        float x = Mathf.Round(Vector3.Dot(vector, east) / gridSize) * gridSize;
        float y = Mathf.Round(Vector3.Dot(vector, north) / gridSize) * gridSize;

        // only the horizontal position is snapped; the height along up is kept.
        var snapped = origin + (Vector3d)(east * x + north * y + up * Vector3.Dot(vector, up));

        // heading is rounded to the nearest 90 degrees, so 100 becomes 90.
        forward = Quaternion.AngleAxis(Mathf.Round(heading / 90f) * 90f, up) * north;

        var castUp = (Vector3)(snapped - body.position).normalized;
        RaycastHit hit;
        // drop a 400 m ray from 200 m above the snapped point onto scenery, otherwise fall back to
        // the terrain altitude there.
        if (Physics.Raycast((Vector3)(snapped + (Vector3d)castUp * 200.0), -castUp, out hit, 400f, LocalSceneryMask, QueryTriggerInteraction.Ignore))
        {
          return hit.point;
        }

        double lat = body.GetLatitude(snapped);
        double lon = body.GetLongitude(snapped);
        return body.GetWorldSurfacePosition(lat, lon, body.TerrainAltitude(lat, lon));
      }

      /// <summary>
      /// rebuilds only when no ghost exists or the shape has changed; without a structure
      /// definition or a built model, it falls back to a primitive.
      /// </summary>
      void EnsureGhost(string shape)
      {
        if (ghost != null && ghostShape == shape)
        {
          return;
        }

        if (ghost != null)
        {
          Object.Destroy(ghost);
        }

        var definition = ColonyObjectFactory.StructureFor(shape);
        ghost = definition != null ? StructureModels.Build(definition, false) : null;

        if (ghost == null)
        {
          ghost = GameObject.CreatePrimitive(ColonyObjectFactory.PrimitiveFor(shape));
          Object.Destroy(ghost.GetComponent<Collider>());
        }
        ghost.name = "ConstellationColonies_DropperGhost";
        ghost.layer = ColonyObjectFactory.LocalSceneryLayer;

        if (ghostMaterial == null)
        {
          var shader = Shader.Find("KSP/Alpha/Translucent")
            ?? Shader.Find("Legacy Shaders/Transparent/Diffuse")
            ?? Shader.Find("Transparent/Diffuse")
            ?? Shader.Find("KSP/Diffuse");
          ghostMaterial = new Material(shader);
        }

        foreach (var renderer in ghost.GetComponentsInChildren<Renderer>(true))
        {
          // every material slot, and at least one per renderer, gets the single shared ghost
          // material, so setting its colour tints the whole ghost.
          var materials = new Material[Mathf.Max(1, renderer.sharedMaterials.Length)];
          for (int i = 0; i < materials.Length; i++)
          {
            materials[i] = ghostMaterial;
          }
          renderer.sharedMaterials = materials;
          renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
          renderer.receiveShadows = false;
        }

        ghostShape = shape;
      }

      const float MaxSeaDistance = 5000f;

      /// <summary>
      /// ray-sphere test against a sphere of radius body.Radius; it takes the nearer root, and
      /// fails on bodies without an ocean.
      /// </summary>
      static bool RayHitsSeaLevel(Ray ray, CelestialBody body, out Vector3d point)
      {
        point = Vector3d.zero;
        if (!body.ocean)
        {
          return false;
        }

        Vector3d toCamera = (Vector3d)ray.origin - body.position;
        var direction = ((Vector3d)ray.direction).normalized;
        double along = Vector3d.Dot(toCamera, direction);
        // squared distance from the body centre minus squared radius; this is negative when the
        // camera is below sea level.
        double distance = toCamera.sqrMagnitude - body.Radius * body.Radius;

        double discriminant = along * along - distance;
        if (discriminant < 0.0)
        {
          return false;
        }

        double hit = -along - System.Math.Sqrt(discriminant);
        // a negative root means the sphere is behind the camera or the camera is inside it; hits
        // beyond 5000 m are also rejected.
        if (hit < 0.0 || hit > MaxSeaDistance)
        {
          return false;
        }

        point = body.position + toCamera + direction * hit;
        return true;
      }

      /// <summary>
      /// ghost colours are 45% opaque so the scene stays visible through the preview.
      /// </summary>
      static readonly Color ValidColor = new Color(0.3f, 1f, 0.4f, 0.45f);
      static readonly Color InvalidColor = new Color(1f, 0.25f, 0.2f, 0.45f);
      static readonly Color MarkerColor = new Color(0.2f, 1f, 0.3f, 0.9f);
      static readonly Color ActiveMarkerColor = new Color(1f, 0.85f, 0.2f, 1f);

      Material activeMarkerMaterial;

      readonly List<GameObject> markers = new List<GameObject>();
      int markersUsed;
      Material markerMaterial;
    }
}
