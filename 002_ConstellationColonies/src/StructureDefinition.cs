/*
 * Holds one colony structure type read from a ConfigNode, with its scale, model sources, flows,
 * tags, snap nodes and spawn points. FromConfig returns null for nodes without a name, or without
 * any of part, sceneModel or model; otherwise it fills defaults and delegates to ReadSpawnPoints,
 * ReadFlows and ColonyNodes.Parse. PartAvailable and IconTexture cache their lookups until
 * ResetModelCache clears them. CapacityFor totals storage and buffered flow capacity per resource,
 * and Handles and FlowSummary build on it and on the resource, cost and tech registries.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// A named spot on a structure where something else can be placed: a
    /// position and a facing direction in the structure's own space.
    /// </summary>
    public class SpawnPointDefinition
    {
        /// <summary>
        /// Left empty only if ReadSpawnPoints is bypassed, since it fills a missing name with
        /// "point" plus a number.
        /// </summary>
        public string Name = "";
        public Vector3 Position;
        /// <summary>
        /// ReadSpawnPoints always stores this as a unit vector, and uses forward when the config
        /// gives a near-zero one.
        /// </summary>
        public Vector3 Direction = Vector3.forward;
    }

    /// <summary>
    /// For INPUT and OUTPUT, Amount is an hourly rate (shown with "/h"); for STORAGE and COST it is
    /// a quantity. ReadFlows keeps only positive amounts.
    /// </summary>
    public class StructureFlow
    {
        public string Resource;
        public double Amount;
    }

    public class StructureDefinition
    {
        public string Name;
        public string Title;
        public string Part;
        /// <summary>
        /// Stays "Core" when the config has no pack value; PackSet tells the two cases apart.
        /// </summary>
        public string Pack = "Core";
        public string Category = "Structures";
        public string Description = "";
        public float Scale = 1f;
        /// <summary>
        /// Zero or less means no fallback, because EffectiveScale only uses it when positive.
        /// </summary>
        public float FallbackScale;
        public string Animation = "";
        public float AnimationTime = 1f;
        public Vector3 Rotation;
        public int Priority = 50;
        /// <summary>
        /// Hours of flow that CapacityFor reserves for each input and output.
        /// </summary>
        public double BufferHours = 2d;
        public bool StartingSupplies;
        public int CrewCapacity;
        /// <summary>
        /// Filled from every sceneModel value, split on commas, with blanks dropped.
        /// </summary>
        public readonly List<string> SceneModels = new List<string>();
        public double Funds;
        public readonly List<StructureFlow> Inputs = new List<StructureFlow>();
        public readonly List<StructureFlow> Outputs = new List<StructureFlow>();
        public readonly List<StructureFlow> Storage = new List<StructureFlow>();
        public readonly List<StructureFlow> Costs = new List<StructureFlow>();
        public bool PackSet;

        /// <summary>
        /// At most this many of this structure per colony. 0 means no limit.
        /// </summary>
        public int MaxPerColony;

        public bool Solar;
        public double SciencePerHour;
        public double FundsPerHour;

        /// <summary>
        /// Numbered from 1 in the order they are successfully parsed.
        /// </summary>
        public readonly List<SnapNode> Nodes = new List<SnapNode>();
        public string Addon = "";
        public string Model = "";
        public string Icon = "";
        public string TechRequired = "";
        public readonly List<string> Tags = new List<string>();

        /// <summary>
        /// Every place something else can be placed onto this structure.
        /// </summary>
        public readonly List<SpawnPointDefinition> SpawnPoints = new List<SpawnPointDefinition>();
        public string ColonyTech = "";
        public string ReskinBy = "";

        /// <summary>
        /// Cached result of PartAvailable: -1 not yet looked up, 0 no, 1 yes.
        /// </summary>
        int partFound = -1;

        /// <summary>
        /// True if an addon model, a loaded part or a scene model can be found. The answer is
        /// stored in partFound and reused until ResetModelCache. FromConfig makes Part "" when
        /// unset, so Part.Length can be read here.
        /// </summary>
        public bool PartAvailable
        {
            get
            {
                if (partFound < 0)
                {
                    bool model = StructureModels.FindAddonModel(this) != null;
                    bool part = Part.Length > 0 && PartLoader.getPartInfoByName(Part) != null;
                    bool scene = StructureModels.FindSceneModel(this) != null;
                    partFound = (model || part || scene) ? 1 : 0;
                }
                return partFound == 1;
            }
        }

        /// <summary>
        /// Clears the cached part and icon lookups so they are resolved again.
        /// </summary>
        public void ResetModelCache()
        {
            // Only the cached results are cleared; the config fields themselves are unchanged.
            partFound = -1;
            iconLoaded = false;
            iconTexture = null;
        }

        Texture2D iconTexture;
        /// <summary>
        /// Kept apart from iconTexture so that a lookup that found nothing isn't repeated.
        /// </summary>
        bool iconLoaded;

        /// <summary>
        /// The picker thumbnail named by Icon, loaded once from GameDatabase,
        /// or null if Icon isn't set or no texture has that name.
        /// </summary>
        public Texture2D IconTexture
        {
            get
            {
                if (!iconLoaded)
                {
                    // Set before the lookup, so a missing icon logs only once. If
                    // GameDatabase.Instance is null at that moment, the result stays null until
                    // ResetModelCache.
                    iconLoaded = true;
                    if (Icon.Length > 0 && GameDatabase.Instance != null)
                    {
                        iconTexture = GameDatabase.Instance.GetTexture(Icon, false);
                        if (iconTexture == null)
                        {
                            Debug.LogWarning("[ConstellationColonies] Structure " + Name + ": icon '" + Icon + "' not found.");
                        }
                    }
                }
                return iconTexture;
            }
        }

        /// <summary>
        /// Which of model, sceneModel and part are set, for messages about a
        /// missing model.
        /// </summary>
        public string ModelSourceText()
        {
            // Example: Model "dome" with no scene models and no part gives "model 'dome'"; none
            // set gives "nothing set".
            List<string> sources = new List<string>();
            if (Model.Length > 0) sources.Add("model '" + Model + "'");
            if (SceneModels.Count > 0) sources.Add("sceneModel '" + string.Join(", ", SceneModels.ToArray()) + "'");
            if (Part.Length > 0) sources.Add("part '" + Part + "'");
            return sources.Count > 0 ? string.Join(", ", sources.ToArray()) : "nothing set";
        }

        public static StructureDefinition FromConfig(ConfigNode n)
        {
            StructureDefinition d = new StructureDefinition();
            d.Name = n.GetValue("name");
            d.Part = n.GetValue("part");

            if (string.IsNullOrEmpty(d.Name))
            {
                return null;
            }

            // A sceneModel or model can stand on its own, so part is only
            // required when neither is set.
            if (string.IsNullOrEmpty(d.Part) && n.GetValue("sceneModel") == null && n.GetValue("model") == null)
            {
                return null;
            }

            // From here on Part is never null, so later code can read Part.Length directly.
            if (d.Part == null)
            {
                d.Part = "";
            }

            d.Model = (n.GetValue("model") ?? "").Trim();
            d.Icon = (n.GetValue("icon") ?? "").Trim();
            d.TechRequired = (n.GetValue("techRequired") ?? "").Trim();
            d.ColonyTech = (n.GetValue("colonyTech") ?? "").Trim();

            // Tags are split on commas, trimmed, lowercased and de-duplicated across every tag
            // value: "Habitat, power" plus "POWER" gives habitat and power. ReadTags applies the
            // same rule to any list.
            foreach (string v in n.GetValues("tag"))
            {
                foreach (string piece in v.Split(','))
                {
                    string tag = piece.Trim().ToLowerInvariant();
                    if (tag.Length > 0 && !d.Tags.Contains(tag))
                    {
                        d.Tags.Add(tag);
                    }
                }
            }

            ReadSpawnPoints(n, d, d.SpawnPoints);

            // Each TryGetValue keeps the field's default when the key is absent.
            n.TryGetValue("maxPerColony", ref d.MaxPerColony);
            n.TryGetValue("solar", ref d.Solar);
            n.TryGetValue("sciencePerHour", ref d.SciencePerHour);
            n.TryGetValue("fundsPerHour", ref d.FundsPerHour);
            // Title falls back to Name; category and pack keep their class defaults.
            d.Title = n.GetValue("title") ?? d.Name;
            d.Category = n.GetValue("category") ?? d.Category;
            d.PackSet = n.GetValue("pack") != null;
            d.Pack = n.GetValue("pack") ?? d.Pack;
            d.Description = n.GetValue("description") ?? "";
            d.Animation = n.GetValue("animation") ?? "";

            n.TryGetValue("scale", ref d.Scale);
            n.TryGetValue("fallbackScale", ref d.FallbackScale);
            n.TryGetValue("animationTime", ref d.AnimationTime);
            n.TryGetValue("priority", ref d.Priority);
            n.TryGetValue("buffer", ref d.BufferHours);
            n.TryGetValue("startingSupplies", ref d.StartingSupplies);
            n.TryGetValue("crewCapacity", ref d.CrewCapacity);

            foreach (string v in n.GetValues("sceneModel"))
            {
                foreach (string piece in v.Split(','))
                {
                    if (piece.Trim().Length > 0)
                    {
                        d.SceneModels.Add(piece.Trim());
                    }
                }
            }

            string rotation = n.GetValue("rotation");
            if (!string.IsNullOrEmpty(rotation))
            {
                try
                {
                    // A rotation that fails to parse leaves the zero vector and logs a warning.
                    d.Rotation = ConfigNode.ParseVector3(rotation);
                }
                catch
                {
                    Debug.LogWarning("[ConstellationColonies] Bad rotation '" + rotation + "' in structure " + d.Name);
                }
            }

            // INPUT and OUTPUT blocks read "rate"; STORAGE and COST read "amount".
            ReadFlows(n, "INPUT", "rate", d.Inputs);
            ReadFlows(n, "OUTPUT", "rate", d.Outputs);
            ReadFlows(n, "STORAGE", "amount", d.Storage);
            ReadFlows(n, "COST", "amount", d.Costs);

            foreach (string v in n.GetValues("node"))
            {
                // The number passed is Nodes.Count+1, so a node that fails to parse uses up no
                // number.
                SnapNode node = ColonyNodes.Parse(v, d.Nodes.Count + 1);
                if (node != null)
                {
                    d.Nodes.Add(node);
                }
                else
                {
                    Debug.LogWarning("[ConstellationColonies] Bad node '" + v + "' in structure " + d.Name);
                }
            }

            n.TryGetValue("funds", ref d.Funds);

            // Checked after scale is read, so a zero or negative config value becomes 1.
            if (d.Scale <= 0f)
            {
                d.Scale = 1f;
            }

            return d;
        }

        /// <summary>
        /// Whether this structure has the tag, compared trimmed and in lower case.
        /// </summary>
        public bool HasTag(string tag)
        {
            // Null gives false; otherwise the tag gets the same trim and lowercase as when it was
            // stored.
            return tag != null && Tags.Contains(tag.Trim().ToLowerInvariant());
        }

        internal static void ReadTags(ConfigNode n, List<string> into)
        {
            foreach (string v in n.GetValues("tag"))
            {
                foreach (string piece in v.Split(','))
                {
                    string t = piece.Trim().ToLowerInvariant();
                    if (t.Length > 0 && !into.Contains(t))
                    {
                        into.Add(t);
                    }
                }
            }
        }

        /// <summary>
        /// Reads SPAWN_POINT blocks: a name, a position and a direction. A bad
        /// position or direction skips just that block with a warning, as
        /// does a second block with a name already used.
        /// </summary>
        internal static void ReadSpawnPoints(ConfigNode n, StructureDefinition d, List<SpawnPointDefinition> into)
        {
            foreach (ConfigNode node in n.GetNodes("SPAWN_POINT"))
            {
                SpawnPointDefinition spawn = new SpawnPointDefinition();
                spawn.Name = (node.GetValue("name") ?? "").Trim();
                if (spawn.Name.Length == 0)
                {
                    // Uses the count of points kept so far, so unnamed blocks become point1,
                    // point2 and so on. An explicit name equal to a generated one causes the later
                    // block to be skipped as a duplicate.
                    spawn.Name = "point" + (into.Count + 1);
                }

                try
                {
                    if (node.HasValue("position"))
                    {
                        spawn.Position = ConfigNode.ParseVector3(node.GetValue("position"));
                    }
                    if (node.HasValue("direction"))
                    {
                        spawn.Direction = ConfigNode.ParseVector3(node.GetValue("direction"));
                    }
                }
                catch
                {
                    Debug.LogWarning("[ConstellationColonies] Bad SPAWN_POINT '" + spawn.Name + "' in structure " + d.Name + "; it was skipped.");
                    continue;
                }

                // A near-zero direction is replaced before Normalize, so the stored direction is
                // never zero length.
                if (spawn.Direction.sqrMagnitude < 0.000001f)
                {
                    spawn.Direction = Vector3.forward;
                }
                spawn.Direction.Normalize();

                // The first point with a given name wins.
                if (System.Linq.Enumerable.Any(into, x => x.Name == spawn.Name))
                {
                    Debug.LogWarning("[ConstellationColonies] Two SPAWN_POINTs named '" + spawn.Name + "' in structure " + d.Name + "; the second was skipped.");
                    continue;
                }

                into.Add(spawn);
            }
        }

        /// <summary>
        /// Blocks without a resource name are skipped, as are blocks whose amount is missing, zero
        /// or negative.
        /// </summary>
        static void ReadFlows(ConfigNode n, string nodeName, string valueName, List<StructureFlow> into)
        {
            foreach (ConfigNode f in n.GetNodes(nodeName))
            {
                StructureFlow x = new StructureFlow();
                x.Resource = f.GetValue("resource");
                if (string.IsNullOrEmpty(x.Resource))
                {
                    continue;
                }

                f.TryGetValue(valueName, ref x.Amount);
                if (x.Amount > 0d)
                {
                    into.Add(x);
                }
            }
        }

        /// <summary>
        /// FallbackScale is used instead of Scale when a scene model is named
        /// but can't be found.
        /// </summary>
        public float EffectiveScale
        {
            get
            {
                // FindSceneModel runs on every access; nothing here is cached.
                return (SceneModels.Count > 0 && FallbackScale > 0f && StructureModels.FindSceneModel(this) == null)
                    ? FallbackScale
                    : Scale;
            }
        }

        /// <summary>
        /// Example: StartingSupplies off, STORAGE 100, INPUT rate 3 with BufferHours 2 gives 100 +
        /// max(10, 6) = 110. An OUTPUT rate of 20 would add 40 more.
        /// </summary>
        public double CapacityFor(ColonyResourceDefinition r)
        {
            double capacity = StartingSupplies ? r.StartingCapacity : 0d;

            foreach (StructureFlow f in Storage)
            {
                if (f.Resource == r.Name)
                {
                    capacity += f.Amount;
                }
            }

            foreach (StructureFlow f in Inputs)
            {
                if (f.Resource == r.Name)
                {
                    // Each flow adds at least 10, however small its rate.
                    capacity += System.Math.Max(10d, f.Amount * BufferHours);
                }
            }

            foreach (StructureFlow f in Outputs)
            {
                if (f.Resource == r.Name)
                {
                    capacity += System.Math.Max(10d, f.Amount * BufferHours);
                }
            }

            return capacity;
        }

        /// <summary>
        /// True when any registered resource whose UsesWire equals wire gets positive capacity from
        /// this structure.
        /// </summary>
        public bool Handles(bool wire)
        {
            foreach (ColonyResourceDefinition r in ColonyResourceRegistry.All)
            {
                if (r.UsesWire == wire && CapacityFor(r) > 0d)
                {
                    return true;
                }
            }
            return false;
        }

        public string FlowSummary()
        {
            List<string> s = new List<string>();
            // The cost line always comes first; the other lines appear only when their value is
            // set, and all are joined with newlines.
            s.Add("Costs: " + ColonyCosts.Summary(this));
            if (Inputs.Count > 0) s.Add("Uses: " + Join(Inputs, "/h"));
            if (Outputs.Count > 0) s.Add("Makes: " + Join(Outputs, "/h"));
            if (Storage.Count > 0) s.Add("Stores: " + Join(Storage, ""));
            if (StartingSupplies) s.Add("Holds the colony's starting supplies");
            if (CrewCapacity > 0) s.Add("Houses " + CrewCapacity + " kerbals; uses supplies only for those living there");
            if (SciencePerHour > 0d) s.Add("Makes " + ResourceDisplay.Format(SciencePerHour) + " science/h (Career and Science games)");
            if (FundsPerHour > 0d) s.Add("Makes " + ResourceDisplay.Format(FundsPerHour) + " funds/h (Career games)");
            if (Solar) s.Add("Needs sunlight: full output at noon, none at night");
            if (MaxPerColony > 0) s.Add("At most " + MaxPerColony + " per colony");
            // Shown only while the tech is still locked.
            if (TechRequired.Length > 0 && !ColonyCosts.TechUnlocked(this)) s.Add("Needs " + ColonyCosts.TechTitle(TechRequired) + " researched");
            if (ColonyTech.Length > 0)
            {
                ColonyTechNode tech = ColonyTechRegistry.Get(ColonyTech);
                // Falls back to the raw id when the tech isn't registered.
                s.Add("Colony research: " + (tech != null ? tech.Title : ColonyTech) + " (coming soon, not needed yet)");
            }
            return string.Join("\n", s.ToArray());
        }

        static string Join(List<StructureFlow> flows, string suffix)
        {
            // Each flow becomes "abbreviation amount suffix", e.g. a rate of 3 with suffix "/h"
            // becomes "<abbr> 3/h" once formatted.
            return string.Join(", ", System.Linq.Enumerable.Select(flows, f =>
                ShortName(f.Resource) + " " + ResourceDisplay.Format(f.Amount) + suffix).ToArray());
        }

        public static string ShortName(string resource)
        {
            ColonyResourceDefinition r = ColonyResourceRegistry.Get(resource);
            // Unregistered resources show their full name.
            return r != null ? r.Abbreviation : resource;
        }
    }
}
