/*
 * Makes render-only copies of a structure's model and records their sizes. Build picks a source
 * mesh in this order: the addon's own model, then a named building among the game's city objects,
 * then the 'model' child of a part prefab. It clones that source, strips scripts, joints, bodies
 * and colliders, sets the scenery layer, applies rotations and poses any animation. It then
 * centres the copy on a new root and caches the size under the structure name. BaseSize reads that
 * cache, building and destroying a probe when a name has none. City lookups cache both hits and
 * misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Builds render-only copies of structure models, and measures and caches their sizes.
    /// </summary>
    public static class StructureModels
    {
        /// <summary>
        /// Measured size per structure name, overwritten by every successful Build.
        /// </summary>
        static readonly Dictionary<string, Vector3> sizes = new Dictionary<string, Vector3>();
        /// <summary>
        /// Names already warned about, so a structure with no model logs once.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();

        public static Vector3 BaseSize(StructureDefinition def)
        {
            Vector3 s;
            if (sizes.TryGetValue(def.Name, out s)) return s;
            GameObject probe = Build(def, false);              // measures + caches the size
            // With no source model this returns 2 on each axis and caches nothing, so the next
            // call builds again.
            if (probe == null) return Vector3.one * 2f;
            // DestroyImmediate rather than Destroy, so the probe is gone before the caller
            // continues.
            UnityEngine.Object.DestroyImmediate(probe);
            return sizes.TryGetValue(def.Name, out s) ? s : Vector3.one * 2f;
        }

        /// <summary>A fresh render instance of the structure's mesh (caller owns + destroys).</summary>
        public static GameObject Build(StructureDefinition def, bool withCollider)
        {
            // Find a mesh to copy: the addon's own model, a stock building found
            // by name among the game's city objects, or a part's model.
            Quaternion srcRot;
            Vector3 srcScale;
            AvailablePart ap = null;                                 // part source, if any
            Transform src = FindAddonModel(def);
            // Each source keeps the rotation and scale it had where it came from.
            if (src != null) { srcRot = src.localRotation; srcScale = src.localScale; }
            else if ((src = FindSceneModel(def)) != null)
            {
                Transform parent = src.GetComponentInParent<PQSCity>() != null
                    ? src.GetComponentInParent<PQSCity>().transform : (src.parent != null ? src.parent : src);
                // A city building's rotation is taken relative to its PQSCity root, or else its
                // parent, or else itself, which gives identity. Its scale is lossyScale, so
                // scaling from all its parents is kept.
                srcRot = Quaternion.Inverse(parent.rotation) * src.rotation;
                srcScale = src.lossyScale;
            }
            else
            {
                // Used only when def.Part is set; the part prefab's child named model is what gets
                // copied.
                ap = def.Part.Length > 0 ? PartLoader.getPartInfoByName(def.Part) : null;
                src = ap != null && ap.partPrefab != null ? ap.partPrefab.transform.Find("model") : null;
                srcRot = src != null ? src.localRotation : Quaternion.identity;
                srcScale = src != null ? src.localScale : Vector3.one;
            }
            if (src == null)
            {
                if (warned.Add(def.Name)) UnityEngine.Debug.LogWarning("[ConstellationColonies] No model for structure " + def.Name + " (part '" + def.Part + "').");
                return null;
            }

            GameObject holder = new GameObject("ConstellationColonies_Holder");
            // The clone is created under this inactive holder, so its scripts don't wake before
            // they are stripped below.
            holder.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(src.gameObject, holder.transform, false);

            // strip behaviour/physics so it's a render-only mesh
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
            // Joints go before Rigidbodies, because Unity won't remove a Rigidbody that a Joint on
            // the same object requires.
            foreach (Joint j in clone.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
            foreach (Rigidbody rb in clone.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            foreach (Collider col in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            // Animations are kept but don't start on their own; PoseAnimation may freeze one
            // below.
            foreach (Animation an in clone.GetComponentsInChildren<Animation>(true)) an.playAutomatically = false;

            // Sets the layer on the whole subtree, through SetLayer's recursion.
            SetLayer(clone.transform, ColonyObjectFactory.LocalSceneryLayer);

            GameObject root = new GameObject("ConstellationColonies_Structure_" + def.Name);
            root.layer = ColonyObjectFactory.LocalSceneryLayer;
            // worldPositionStays is false, so the clone keeps local values, which are then set
            // outright.
            clone.transform.SetParent(root.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localScale = srcScale;
            clone.transform.localRotation = Quaternion.Euler(def.Rotation) * srcRot;   // source rotation, then any reorientation
            // The clone copies the source's active flag, so an inactive source would otherwise
            // stay hidden.
            if (!clone.activeSelf) clone.SetActive(true);
            // The holder is empty by now; Destroy removes it at the end of the frame.
            UnityEngine.Object.Destroy(holder);

            // Posing runs before measuring so the bounds match the posed mesh.
            if (ap != null || def.Animation.Length > 0) PoseAnimation(def, ap, clone);

            // measure the visible meshes, centre the clone on the root's origin,
            // record the size, optional collider.
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero); bool have = false;
            // Only enabled mesh and skinned renderers on active objects count. Other renderer
            // types add nothing to the size.
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!have) { bounds = r.bounds; have = true; } else bounds.Encapsulate(r.bounds);
            }
            Vector3 size = have ? bounds.size : Vector3.one;
            // Each axis is at least 0.1. With no renderer at all, the size is 1 on each axis.
            size = new Vector3(Mathf.Max(0.1f, size.x), Mathf.Max(0.1f, size.y), Mathf.Max(0.1f, size.z));
            // Bounds are in world axes. Shifting the clone by the offset from the root's position
            // to the bounds centre puts the mesh centre on the root's origin. For example, a
            // centre at (0, 3, 0) with the root at the origin moves the clone down 3.
            if (have) clone.transform.localPosition -= (bounds.center - root.transform.position);
            sizes[def.Name] = size;

            // The box has no offset, which matches the mesh because it was just centred.
            if (withCollider) root.AddComponent<BoxCollider>().size = size;
            return root;
        }

        /// <summary>
        /// Freezes an animated model at the structure's animation time, using the
        /// part's deployable animation when the structure names none.
        /// </summary>
        static void PoseAnimation(StructureDefinition def, AvailablePart ap, GameObject clone)
        {
            string name = def.Animation;
            // With no animation named, the part's ModuleDeployablePart animation is used when
            // there is one.
            if (string.IsNullOrEmpty(name) && ap != null)
            {
                ModuleDeployablePart dep = ap.partPrefab.FindModuleImplementing<ModuleDeployablePart>();
                if (dep != null) name = dep.animationName;
            }
            if (string.IsNullOrEmpty(name)) return;

            foreach (Animation anim in clone.GetComponentsInChildren<Animation>(true))
            {
                // Animations without the clip are skipped; every Animation that has it gets posed.
                AnimationState state = anim[name];
                if (state == null) continue;
                try
                {
                    state.enabled = true;
                    state.weight = 1f;
                    // Times outside 0..1 are clamped, so 1.5 poses the end. Sample applies the
                    // clip once, and disabling the state and the component keeps that pose.
                    state.normalizedTime = Mathf.Clamp01(def.AnimationTime);
                    anim.Sample();
                    state.enabled = false;
                    anim.enabled = false;
                }
                catch (Exception e)
                {
                    // A failure skips only this Animation; the others are still posed.
                    UnityEngine.Debug.LogWarning("[ConstellationColonies] Couldn't pose " + def.Name + " with '" + name + "': " + e.Message);
                }
            }
        }

        /// <summary>A model the addon shipped with the mod (MODEL {}), or null.</summary>
        public static Transform FindAddonModel(StructureDefinition def)
        {
            // An empty model path or no GameDatabase means no addon model.
            if (def.Model.Length == 0 || GameDatabase.Instance == null) return null;
            GameObject go = GameDatabase.Instance.GetModelPrefab(def.Model);
            return go != null ? go.transform : null;
        }

        /// <summary>
        /// The building from a stock set-piece, by object name, for a definition
        /// that names one rather than a part.
        /// </summary>
        public static Transform FindSceneModel(StructureDefinition def)
        {
            if (def.SceneModels.Count == 0) return null;
            foreach (string name in def.SceneModels)
            {
                Transform t;
                // A cached transform that Unity has destroyed compares equal to null and gets
                // searched for again.
                if (sceneModels.TryGetValue(name, out t) && t != null) return t;
                // Misses are remembered and nothing in this class clears them, so a name not found
                // once is skipped for the rest of the session.
                if (missingSceneModels.Contains(name)) continue;
                t = SearchCities(name);
                if (t != null) { sceneModels[name] = t; return t; }
                missingSceneModels.Add(name);
            }
            return null;
        }

        /// <summary>
        /// Set on the first listing, so the city tree is logged once per session.
        /// </summary>
        static bool loggedCities;

        /// <summary>
        /// Looks through every city object for a child with the given name that has
        /// a mesh, or failing that the first one whose name contains it.
        /// </summary>
        static Transform SearchCities(string name)
        {
            List<Transform> roots = new List<Transform>();
            // FindObjectsOfTypeAll also returns inactive objects, so cities not currently shown
            // are searched too.
            foreach (PQSCity city in Resources.FindObjectsOfTypeAll<PQSCity>())
                if (city != null) roots.Add(city.transform);
            foreach (PQSCity2 city in Resources.FindObjectsOfTypeAll<PQSCity2>())
                if (city != null) roots.Add(city.transform);

            LogCities(roots);

            Transform fallback = null;
            foreach (Transform root in roots)
            {
                foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                {
                    if (child == root) continue;
                    // An exact case-insensitive name with a mesh below it returns at once, even
                    // over a fallback met earlier. Otherwise the first name containing the text is
                    // kept. For example, 'tower' returns a child named 'Tower', or failing that
                    // something like 'ControlTower'.
                    if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase) && HasMesh(child)) return child;
                    if (fallback == null && child.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && HasMesh(child)) fallback = child;
                }
            }
            // Logged only when neither an exact match nor a partial one was found.
            if (fallback == null) UnityEngine.Debug.Log("[ConstellationColonies] No stock building named '" + name + "' found.");
            return fallback;
        }

        static bool HasMesh(Transform t)
        {
            // Counts inactive children as well.
            return t.GetComponentsInChildren<MeshRenderer>(true).Length > 0;
        }

        static void LogCities(List<Transform> roots)
        {
            if (loggedCities) return;
            loggedCities = true;
            // Lists the children and grandchildren of each city root, which are the names that can
            // go in sceneModel.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[ConstellationColonies] Stock building objects (for sceneModel):");
            foreach (Transform root in roots)
            {
                sb.Append("\n  ").Append(root.name).Append(":");
                foreach (Transform child in root)
                {
                    sb.Append("\n    ").Append(child.name);
                    foreach (Transform grandchild in child) sb.Append("\n      ").Append(grandchild.name);
                }
            }
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Found city transforms by requested name; misses are kept in the set below.
        /// </summary>
        static readonly Dictionary<string, Transform> sceneModels = new Dictionary<string, Transform>();
        static readonly HashSet<string> missingSceneModels = new HashSet<string>();

        static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            // Recurses through every descendant, inactive ones included.
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }
    }
}
