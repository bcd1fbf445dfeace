using System;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>Tags placed objects so you can tell what a thing in the world is and click on it.</summary>
    public class ColonyObjectTag : MonoBehaviour
    {
        /// <summary>
        /// Spawn sets this. ColonyPillars reads it to skip the plate's own collider.
        /// </summary>
        public PlacedObjectData Data;
    }

    /// <summary>Raycast layer masks.</summary>
    public static class ColonyPhysics
    {
        /// <summary>The local-scenery layer, where placed objects and the ground are.</summary>
        public const int Layer = 1 << ColonyObjectFactory.LocalSceneryLayer;
    }

    /// <summary>
    /// Creates the Unity objects for things you place in the world: flat plates, boxes, cylinders and balls.
    /// Plates are made lying flat on the ground and stay put like everything else. Every object is on the
    /// local-scenery collider layer.
    /// </summary>
    public static class ColonyObjectFactory
    {
        /// <summary>The local-scenery, ground-only, collider layer: 15.</summary>
        public const int LocalSceneryLayer = 15;

        /// <summary>How thick the ground plates are.</summary>
        public const float PlateThickness = 0.3f;

        /// <summary>
        /// These are the plain shapes. Structures are named with StructurePrefix instead.
        /// </summary>
        public static readonly string[] ShapeNames = new string[]
        {
            "Baseplate", "Long plate", "Cube", "Cylinder", "Sphere", "Capsule",
        };

        /// <summary>Prefix on the shape name of anything that is a part, so the two kinds look and behave apart.</summary>
        public const string StructurePrefix = "Structure.";

        /// <summary>True for one of the layout's structures rather than a plain shape.</summary>
        public static bool IsStructure(string shape)
        {
            // An ordinal match keeps culture out of the prefix test. A null shape is not a
            // structure.
            return shape != null && shape.StartsWith(StructurePrefix, StringComparison.Ordinal);
        }

        /// <summary>The shape name a file uses for one structure.</summary>
        public static string StructureShape(StructureDefinition def)
        {
            return StructurePrefix + def.Name;
        }

        /// <summary>Which structure a shape name is, or nothing.</summary>
        public static StructureDefinition StructureFor(string shape)
        {
            if (!IsStructure(shape))
            {
                return null;
            }
            // This is null when no structure is registered under the name after the prefix.
            return StructureRegistry.Get(shape.Substring(StructurePrefix.Length));
        }

        /// <summary>What to call a shape. A structure says what it is named in its file.</summary>
        public static string DisplayName(string shape)
        {
            if (!IsStructure(shape))
            {
                return shape;
            }
            StructureDefinition d = StructureFor(shape);
            // With no definition, the name after the prefix is shown.
            return d != null ? d.Title : shape.Substring(StructurePrefix.Length);
        }

        /// <summary>True for the flat ground plates.</summary>
        public static bool IsPlate(string shape)
        {
            return shape == "Baseplate" || shape == "Long plate";
        }

        /// <summary>
        /// Any name not listed, plates and structures included, becomes a cube.
        /// </summary>
        public static PrimitiveType PrimitiveFor(string shape)
        {
            switch (shape)
            {
                case "Cylinder": return PrimitiveType.Cylinder;
                case "Sphere": return PrimitiveType.Sphere;
                case "Capsule": return PrimitiveType.Capsule;
                default: return PrimitiveType.Cube;
            }
        }

        public static PrimitiveType ParseShape(string shape)
        {
            return PrimitiveFor(shape);
        }

        /// <summary>The box of geometry the primitive starts from, before its own sizing rule is applied.</summary>
        private static Vector3 BaseHalfExtents(PrimitiveType p)
        {
            switch (p)
            {
                case PrimitiveType.Cylinder:
                case PrimitiveType.Capsule:
                    // Unity's cylinder and capsule are 1 wide and 2 tall. Cube and sphere are 1 on
                    // every side.
                    return new Vector3(0.5f, 1f, 0.5f);
                default:
                    // Cube and sphere both come out as a one-unit box before they are scaled, which is why a
                    // sphere's saved 'size' is its diameter (see Extents).
                    return new Vector3(0.5f, 0.5f, 0.5f);
            }
        }

        /// <summary>The local scale an object is given for the size in the saved scenario.</summary>
        public static Vector3 Scale(string shape, float size)
        {
            if (IsStructure(shape))
            {
                StructureDefinition d = StructureFor(shape);
                // Structures scale evenly on all axes. With no part to show, the grey box is 2 per
                // unit of size, matching the fallback in Extents.
                return Vector3.one * size * (d != null && d.PartAvailable ? d.EffectiveScale : 2f);
            }

            float thickness = PlateThickness;
            switch (shape)
            {
                case "Baseplate":
                    // Plates are always 0.3 thick whatever the size. A long plate of size 4 is 4 x
                    // 0.3 x 8.
                    return new Vector3(size, thickness, size);
                case "Long plate":
                    return new Vector3(size, thickness, size * 2f);
                default:
                    return Vector3.one * size;
            }
        }

        /// <summary>
        /// How long each axis of the object is, including the size it was saved at, before it is rotated to sit
        /// square on the ground.
        /// </summary>
        public static Vector3 Extents(string shape, float size)
        {
            if (IsStructure(shape))
            {
                StructureDefinition d = StructureFor(shape);
                if (d != null && d.PartAvailable)
                {
                    // The model's base size, times the definition's scale, times the saved size.
                    return StructureModels.BaseSize(d) * d.EffectiveScale * size;
                }
                return Vector3.one * 2f * size;
            }
            // A cylinder of size 2 comes out as (1, 2, 1) x 2 = (2, 4, 2). A baseplate of size 4
            // comes out as (4, 0.3, 4).
            return Vector3.Scale(BaseHalfExtents(PrimitiveFor(shape)) * 2f, Scale(shape, size));
        }

        /// <summary>Half the height of an object at a size, for sitting it whole on the ground.</summary>
        public static float HalfHeight(string shape, float size)
        {
            return Extents(shape, size).y * 0.5f;
        }

        /// <summary>A tilt away from upright: pitch forward and back, roll side to side.</summary>
        public static Quaternion Tilt(float pitch, float roll)
        {
            return Quaternion.Euler(pitch, 0f, roll);
        }

        /// <summary>How far an object reaches from its middle along a direction, once it is sitting and tilted.</summary>
        public static float HalfExtentAlong(string shape, float size, Quaternion rot, Vector3 dir)
        {
            Vector3 e = Extents(shape, size) * 0.5f;
            // This is the box's projection on the direction, summed over its three rotated axes.
            // Untilted and along up, it is just e.y.
            return Mathf.Abs(Vector3.Dot(dir, rot * Vector3.right)) * e.x
                 + Mathf.Abs(Vector3.Dot(dir, rot * Vector3.up)) * e.y
                 + Mathf.Abs(Vector3.Dot(dir, rot * Vector3.forward)) * e.z;
        }

        /// <summary>Creates an object for a placement, parented to its celestial body. Returns null if the body is unknown.</summary>
        public static GameObject Spawn(PlacedObjectData d)
        {
            CelestialBody body = FlightGlobals.GetBodyByName(d.Body);
            if (body == null)
            {
                Debug.LogWarning("[ConstellationColonies] Unknown body '" + d.Body + "' for object " + d.Id);
                return null;
            }

            // This must run before the pose is applied. It can change the saved altitude, model
            // scale and grounding flag.
            AdjustForModelChanges(body, d);

            GameObject go = null;
            if (IsStructure(d.Shape))
            {
                StructureDefinition s = StructureFor(d.Shape);
                if (s != null)
                {
                    go = StructureModels.Build(s, true);
                }
                if (go == null)
                {
                    Debug.LogWarning("[ConstellationColonies] Structure '" + d.Shape + "' can't be shown; using a grey box.");
                }
            }

            if (go == null)
            {
                go = GameObject.CreatePrimitive(PrimitiveFor(d.Shape));
                Renderer r = go.GetComponent<Renderer>();
                // If neither shader is found, the primitive keeps its default material.
                Shader sh = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse");
                if (sh != null)
                {
                    r.material = new Material(sh);
                }
                // A structure with nothing to show is drawn grey so it can still be seen and asked about.
                r.material.color = IsStructure(d.Shape) ? new Color(0.5f, 0.5f, 0.5f) : d.Color;
            }

            go.name = "ConstellationColonies_" + d.Shape + "_" + d.Id;
            // The layer must be 15, because the column raycasts only look on this layer.
            go.layer = LocalSceneryLayer;
            go.transform.localScale = Scale(d.Shape, d.Size);

            Rigidbody rb = go.AddComponent<Rigidbody>();
            // Kinematic with no gravity, so physics never moves it, but its colliders still take
            // part in raycasts and contacts.
            rb.isKinematic = true;
            rb.useGravity = false;
            go.AddComponent<ColonyObjectTag>().Data = d;

            ApplyPose(go.transform, body, d);
            // The pose is set before parenting and the world pose is kept, so the body's transform
            // doesn't shift it.
            go.transform.SetParent(body.transform, true);
            // Instance is only set on success. An unknown body returns before this.
            d.Instance = go;
            return go;
        }

        /// <summary>
        /// Puts the saved height back when a structure's model has changed since a layout was built, so a colony
        /// keeps sitting at the distance from the ground it was started at.
        /// </summary>
        private static void AdjustForModelChanges(CelestialBody body, PlacedObjectData d)
        {
            StructureDefinition def = StructureFor(d.Shape);
            // A missing or zero saved scale is taken as 1.
            float modelScale = d.ModelScale > 0f ? d.ModelScale : 1f;
            // Only a structure whose part is available has a model whose scale can change.
            if (def != null && def.PartAvailable && Mathf.Abs(modelScale - def.EffectiveScale) > 0.0001f)
            {
                // Half the change in height is added so the bottom stays where it was. With base
                // height 2, size 1 and scale going 1 to 1.5, the altitude rises by 0.5.
                d.Altitude += (def.EffectiveScale - modelScale) * StructureModels.BaseSize(def).y * d.Size * 0.5;
                d.ModelScale = def.EffectiveScale;
            }

            // Every shape is grounded, a grey box or plain shape as well as a structure's model.
            if (d.NeedsGrounding)
            {
                // Sit it on the terrain.
                double ground = body.TerrainAltitude(d.Latitude, d.Longitude, false);
                // Over the ocean, terrain below sea level is raised to 0, so the object sits on
                // the water.
                if (body.ocean && ground < 0d)
                {
                    ground = 0d;
                }
                // A cube of size 2 on ground at 100 is centred at 100 + 1 - 0.05 = 100.95.
                d.Altitude = ground + HalfHeight(d.Shape, d.Size) - EmbedBelowGround;
                d.NeedsGrounding = false;
            }
        }

        /// <summary>How far an object is pushed below the ground nearby so its colliders are not left floating.</summary>
        private const double EmbedBelowGround = 0.05;

        private static readonly Color HighlightColor = new Color(1f, 0.30f, 0.25f, 1f);

        /// <summary>
        /// Tints an object's renderers while it is the one that selection or the move mode is on. KSP's own shader
        /// brightens towards the rim colour, which is a clearer cue than a plain tint. Turning it off puts each
        /// renderer back as it came.
        /// </summary>
        public static void SetHighlight(GameObject go, bool on)
        {
            SetHighlight(go, on, HighlightColor);
        }

        public static void SetHighlight(GameObject go, bool on, Color color)
        {
            if (go == null)
            {
                return;
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!on)
                {
                    // Clearing the block drops every per-renderer override on the renderer, not
                    // only the highlight.
                    r.SetPropertyBlock(null);
                    continue;
                }
                MaterialPropertyBlock b = new MaterialPropertyBlock();
                // It starts from the current block so other overrides survive while the highlight
                // is on.
                r.GetPropertyBlock(b);
                b.SetColor("_Color", color);
                b.SetColor("_RimColor", color);
                b.SetFloat("_RimFalloff", 1f);
                r.SetPropertyBlock(b);
            }
        }

        /// <summary>Moves and rotates a transform to a surface position: up is away from the body's centre, turned by the stored heading.</summary>
        public static void ApplyPose(Transform t, CelestialBody body, PlacedObjectData d)
        {
            Vector3d pos = body.GetWorldSurfacePosition(d.Latitude, d.Longitude, d.Altitude);
            Vector3 up = (pos - body.position).normalized;
            Vector3 north = NorthAt(body, d.Latitude, d.Longitude, d.Altitude, up);
            // Tilt is applied in the object's own frame first, then the object is faced north and
            // upright, then it is turned by the heading about up.
            Quaternion rot = Quaternion.AngleAxis(d.Heading, up) * Quaternion.LookRotation(north, up) * Tilt(d.Pitch, d.Roll);
            t.SetPositionAndRotation(pos, rot);
        }

        public static Vector3 NorthAt(CelestialBody body, double lat, double lon, double alt, Vector3 up)
        {
            Vector3d pos = body.GetWorldSurfacePosition(lat, lon, alt);
            // North is found by stepping 0.01 degrees of latitude. From 89.9 degrees on, the step
            // goes south and the result is flipped.
            double dlat = lat < 89.9 ? lat + 0.01 : lat - 0.01;
            Vector3d north = body.GetWorldSurfacePosition(dlat, lon, alt) - pos;
            Vector3 n = Vector3.ProjectOnPlane(north, up);
            if (lat >= 89.9)
            {
                n = -n;
            }
            // If that gives no direction, the body's own forward axis, flattened, is used instead.
            if (n.sqrMagnitude < 1e-8f)
            {
                n = Vector3.ProjectOnPlane(body.transform.forward, up);
            }
            return n.normalized;
        }

        /// <summary>Heading in degrees clockwise from north given the object's world rotation: the direction its nose points, flattened on the ground.</summary>
        public static float HeadingFor(CelestialBody body, double lat, double lon, double alt, Vector3 forward)
        {
            Vector3d pos = body.GetWorldSurfacePosition(lat, lon, alt);
            Vector3 up = (pos - body.position).normalized;
            Vector3 north = NorthAt(body, lat, lon, alt, up);
            Vector3 f = Vector3.ProjectOnPlane(forward, up);
            // A nose pointing straight up or down has no heading, so this gives 0.
            if (f.sqrMagnitude < 1e-8f)
            {
                return 0f;
            }
            // Repeat maps -90 to 270, keeping the result in 0 to 360.
            return Mathf.Repeat(Vector3.SignedAngle(north, f, up), 360f);
        }
    }
}
