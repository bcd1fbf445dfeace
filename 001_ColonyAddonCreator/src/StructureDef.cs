/*
 * Models one COLONY_STRUCTURE building for editing in a property grid and converts it to and from
 * a config node. The attributes sort the properties into numbered categories and attach pickers
 * and converters for names, paths and lists. ToCfg always writes the identifying keys and the
 * scale, and writes most other values only when they differ from the constructor's defaults.
 * Production, storage and cost entries are written as child nodes. FromCfg reads with matching
 * fallbacks, so omitted keys come back as the same values, and Clone relies on that pairing to
 * copy an entry.
 */
namespace ColonyAddonCreator
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Every list property starts non-null in the constructor, and FromCfg adds to those same lists
    /// rather than replacing them.
    /// </summary>
    public class StructureDef
    {
        /// <summary>
        /// ToCfg always writes name. A node read without one keeps the constructor's NewStructure,
        /// which also becomes the title fallback.
        /// </summary>
        [Category("1. Basics"), Description("Internal name, saved in games: don't rename it once people have built it. No spaces. Start it with your add-on's name so it can't clash with other add-ons, e.g. MyPack_Dome.")]
        public string Name { get; set; }
        [Category("1. Basics"), Description("Shown in the parts panel.")]
        public string Title { get; set; }
        /// <summary>
        /// New entries start in Production, but a node read without a category key gets Structures.
        /// ToCfg always writes the key, so saved entries keep whichever value they have.
        /// </summary>
        [Category("1. Basics"), Description("The parts-panel tab it goes in. Pick one or type a new one."), TypeConverter(typeof(CategoryConverter))]
        public string Category { get; set; }
        [Category("1. Basics"), Description("Shown in the parts panel when it's picked.")]
        public string Description { get; set; }
        /// <summary>
        /// Written only when not blank, so an empty Pack leaves the key out of the file.
        /// </summary>
        [Category("1. Basics"), Description("The group of tabs it goes in, shown above the tabs. Leave empty to use your add-on's title (recommended).")]
        public string Pack { get; set; }

        [Category("2. Look"), TypeConverter(typeof(PartNameConverter)),
         Editor(typeof(PartPickerEditor), typeof(UITypeEditor)),
         Description("A KSP part whose model is used (stock or from any mod in GameData). Its behaviour isn't copied, only its look.")]
        public string Part { get; set; }
        [Category("2. Look"), TypeConverter(typeof(ModelPathConverter)),
         Description("Your own model (.mu) inside your add-on folder. Tried before Part. Pick from the list or type a GameData path without the extension.")]
        public string Model { get; set; }
        /// <summary>
        /// Held as one comma-separated string: FromCfg joins every sceneModel key with ", " and
        /// ToCfg writes the result back as a single key, so two keys a and b come back as one key
        /// "a, b".
        /// </summary>
        [Category("2. Look"), DisplayName("Scene model"),
         Description("Advanced: names of stock building objects (like the launch pad tanks) to copy, comma-separated. Tried before Part. KSP.log lists the names.")]
        public string SceneModel { get; set; }
        [Category("2. Look"), TypeConverter(typeof(IconPathConverter)),
         Description("Your own parts-panel icon (.png or .dds, ideally 64x64) inside your add-on folder. Empty: the shared building icon.")]
        public string Icon { get; set; }
        /// <summary>
        /// Always written, even at its default of 1, unlike most values here.
        /// </summary>
        [Category("2. Look"), Description("Model scale. 1 = the model's normal size.")]
        public float Scale { get; set; }
        /// <summary>
        /// Written only when above 0; 0 or a negative value is left out and reads back as 0.
        /// </summary>
        [Category("2. Look"), DisplayName("Fallback scale"), Description("Scale for Part when Scene model isn't found. 0 = same as Scale.")]
        public float FallbackScale { get; set; }
        [Category("2. Look"), Description("Extra model rotation, x, y, z in degrees. 90, 0, 0 stands a radial part up. Empty for none.")]
        public string Rotation { get; set; }
        [Category("2. Look"), Description("Animation to pose the model with. Empty: the part's deploy animation, if it has one.")]
        public string Animation { get; set; }
        /// <summary>
        /// Written whenever it differs from 1 by more than 0.0001, whether or not Animation is set.
        /// </summary>
        [Category("2. Look"), DisplayName("Animation time"), Description("0 = start of that animation, 1 = end (deployed).")]
        public float AnimationTime { get; set; }

        /// <summary>
        /// Each Flow becomes its own INPUT child node holding resource and rate keys. OUTPUT uses
        /// the same shape, while STORAGE and COST use an amount key instead of rate.
        /// </summary>
        [Category("3. Production"), TypeConverter(typeof(ListSummaryConverter)), Description("Resources it uses, per game hour.")]
        public List<Flow> Inputs { get; set; }
        [Category("3. Production"), TypeConverter(typeof(ListSummaryConverter)), Description("Resources it makes, per game hour.")]
        public List<Flow> Outputs { get; set; }
        [Category("3. Production"), TypeConverter(typeof(ListSummaryConverter)), Description("Resources it stores, in units.")]
        public List<Flow> Storage { get; set; }
        /// <summary>
        /// Written only when it is not 50, which is also FromCfg's fallback, so a value of 50 never
        /// appears in the file.
        /// </summary>
        [Category("3. Production"), Description("Lower runs first when resources are short. Default 50. Buildings with no inputs always run first.")]
        public int Priority { get; set; }
        /// <summary>
        /// Compared with 2 using a 0.000001 tolerance, so 2.0000001 counts as the default, is not
        /// written, and loads back as exactly 2.
        /// </summary>
        [Category("3. Production"), DisplayName("Buffer hours"), Description("Hours of each input and output the building holds itself (at least 10 units). Default 2.")]
        public double Buffer { get; set; }
        /// <summary>
        /// Written only when above 0; a negative capacity is not saved and reads back as 0.
        /// </summary>
        [Category("3. Production"), DisplayName("Crew capacity"), Description("Kerbals it can house, like the Habitat. Its input and output rates are for a full house and scale with how many live there. 0 = no crew.")]
        public int CrewCapacity { get; set; }
        [Category("3. Production"), Description("Its outputs follow sunlight, like a solar panel: the rates are at full sun, none at night. Time away uses a day-and-night average.")]
        public bool Solar { get; set; }

        [Category("3. Production"), DisplayName("Science per hour"), Description("Science it makes per hour, in Career and Science games. Scales like its outputs (crew, sunlight, shortages). 0 = none.")]
        public double SciencePerHour { get; set; }
        [Category("3. Production"), DisplayName("Funds per hour"), Description("Funds it makes per hour, in Career games. Scales like its outputs. 0 = none.")]
        public double FundsPerHour { get; set; }
        /// <summary>
        /// Written as the literal true only when set; otherwise the key is absent and reads as
        /// false.
        /// </summary>
        [Category("3. Production"), DisplayName("Starting supplies"), Description("Only for a colony's Supply Cache: holds every resource's starting capacity. Leave off.")]
        public bool StartingSupplies { get; set; }

        [Category("4. Cost"), TypeConverter(typeof(ListSummaryConverter)), Description("Resources taken from the colony when it's built. Removing it gives half back; Undo gives it all back.")]
        public List<Flow> Costs { get; set; }
        /// <summary>
        /// Written only when above 0, so zero or negative funds are left out and load back as 0.
        /// </summary>
        [Category("4. Cost"), Description("Funds it costs, in Career games only.")]
        public double Funds { get; set; }
        [Category("4. Cost"), DisplayName("Tech required"), TypeConverter(typeof(TechConverter)),
         Editor(typeof(TechPickerEditor), typeof(UITypeEditor)),
         Description("A tech-tree node that must be researched before it can be built, in Career and Science games, e.g. advConstruction. Empty: always available.")]
        public string TechRequired { get; set; }
        [Category("4. Cost"), DisplayName("Colony tech"), TypeConverter(typeof(ColonyTechConverter)),
         Editor(typeof(ColonyTechPickerEditor), typeof(UITypeEditor)),
         Description("A colony tech-tree node (COLONY_TECH) this building will need once colony research is in the game. Stored now, not enforced yet. Empty: none.")]
        public string ColonyTech { get; set; }

        /// <summary>
        /// Kept as free text while editing; TagList normalises it when saving and FromCfg
        /// normalises it when loading.
        /// </summary>
        [Category("6. Plugin hooks"), TypeConverter(typeof(TagConverter)),
         Description("Capability tags, comma-separated, e.g. launchpad. They do nothing by themselves: plugin add-ons (with their own DLL) find buildings by them. Needs Core 0.27.")]
        public string Tags { get; set; }
        /// <summary>
        /// Saved as SPAWN_POINT child nodes, one per entry, added after the flow nodes.
        /// </summary>
        [Category("6. Plugin hooks"), DisplayName("Spawn points"), TypeConverter(typeof(ListSummaryConverter)),
         Description("Places on the building where a plugin could put a vessel (a launchpad's pad, a recovery bay). Core only reports them. Needs Core 0.27.")]
        public List<SpawnPointDef> SpawnPoints { get; set; }
        /// <summary>
        /// Written only when above 0, so 0 and negative values both load back as 0.
        /// </summary>
        [Category("4. Cost"), DisplayName("Max per colony"), Description("The most of these one colony can have. 0 = no limit.")]
        public int MaxPerColony { get; set; }

        /// <summary>
        /// Each entry is written as its own node key, so an empty list writes none.
        /// </summary>
        [Category("5. Attach nodes"), DisplayName("Attach nodes"), TypeConverter(typeof(ListSummaryConverter)),
         Description("Leave empty to get a node on the top, bottom and each side. Add your own to put them where your model needs them.")]
        public List<AttachNode> Nodes { get; set; }

        /// <summary>
        /// These values are the defaults that ToCfg compares against when deciding which keys to
        /// omit, and most of FromCfg's fallbacks repeat them. Changing one here without the
        /// matching check and fallback changes how an omitted key reads back.
        /// </summary>
        public StructureDef()
        {
            Name = "NewStructure"; Title = "New Structure"; Category = "Production"; Description = ""; Pack = "";
            Part = ""; Model = ""; SceneModel = ""; Icon = "";
            Scale = 1f; FallbackScale = 0f; Rotation = ""; Animation = ""; AnimationTime = 1f;
            Inputs = new List<Flow>(); Outputs = new List<Flow>(); Storage = new List<Flow>(); Costs = new List<Flow>();
            Priority = 50; Buffer = 2; CrewCapacity = 0; StartingSupplies = false; Funds = 0;
            Nodes = new List<AttachNode>();
            TechRequired = "";
            ColonyTech = "";
            Tags = "";
            SpawnPoints = new List<SpawnPointDef>();
            MaxPerColony = 0;
            Solar = false;
            SciencePerHour = 0;
            FundsPerHour = 0;
        }

        /// <summary>
        /// Produces text such as "Dome  (MyPack_Dome)" for Title Dome and Name MyPack_Dome, with
        /// two spaces before the parenthesis.
        /// </summary>
        public override string ToString() { return Title + "  (" + Name + ")"; }

        // The tags trimmed and lowercase, skipping blanks and repeats --
        // as they are written to the file.
        [Browsable(false)]
        public IEnumerable<string> TagList
        {
            // For example, "Launchpad, launchpad , ,Dock" yields launchpad and dock, and a null
            // Tags counts as empty. The query is lazy, so it reflects Tags at the moment it is
            // enumerated.
            get
            {
                return (Tags ?? "").Split(',')
                    .Select(x => x.Trim().ToLowerInvariant())
                    .Where(x => x.Length > 0)
                    .Distinct();
            }
        }

        public CfgNode ToCfg()
        {
            CfgNode n = new CfgNode("COLONY_STRUCTURE");
            // name, title and category are written unconditionally, even when empty.
            n.Add("name", Name).Add("title", Title).Add("category", Category);
            n.AddIf(!string.IsNullOrWhiteSpace(Pack), "pack", Pack);
            n.AddIf(!string.IsNullOrWhiteSpace(Description), "description", Description);
            n.AddIf(!string.IsNullOrWhiteSpace(Model), "model", Model);
            n.AddIf(!string.IsNullOrWhiteSpace(SceneModel), "sceneModel", SceneModel);
            n.AddIf(!string.IsNullOrWhiteSpace(Part), "part", Part);
            n.AddIf(!string.IsNullOrWhiteSpace(Icon), "icon", Icon);
            n.Add("scale", Cfg.Num(Scale));
            n.AddIf(FallbackScale > 0f, "fallbackScale", Cfg.Num(FallbackScale));
            n.AddIf(!string.IsNullOrWhiteSpace(Rotation), "rotation", Rotation);
            n.AddIf(!string.IsNullOrWhiteSpace(Animation), "animation", Animation);
            n.AddIf(Math.Abs(AnimationTime - 1f) > 0.0001, "animationTime", Cfg.Num(AnimationTime));
            n.AddIf(Priority != 50, "priority", Priority.ToString(CultureInfo.InvariantCulture));
            n.AddIf(Math.Abs(Buffer - 2) > 0.000001, "buffer", Cfg.Num(Buffer));
            n.AddIf(CrewCapacity > 0, "crewCapacity", CrewCapacity.ToString(CultureInfo.InvariantCulture));
            n.AddIf(StartingSupplies, "startingSupplies", "true");
            n.AddIf(Funds > 0, "funds", Cfg.Num(Funds));
            n.AddIf(!string.IsNullOrWhiteSpace(TechRequired), "techRequired", TechRequired);
            n.AddIf(!string.IsNullOrWhiteSpace(ColonyTech), "colonyTech", ColonyTech);
            n.AddIf(MaxPerColony > 0, "maxPerColony", MaxPerColony.ToString(CultureInfo.InvariantCulture));
            n.AddIf(Solar, "solar", "true");
            n.AddIf(SciencePerHour > 0, "sciencePerHour", Cfg.Num(SciencePerHour));
            n.AddIf(FundsPerHour > 0, "fundsPerHour", Cfg.Num(FundsPerHour));
            foreach (AttachNode a in Nodes) n.Add("node", a.ToCfg());
            // Each distinct tag becomes its own tag key, so tags typed as one comma list are saved
            // as separate keys.
            foreach (string tag in TagList) n.Add("tag", tag);
            // Flows follow all the plain keys as child nodes, and each list keeps its own order.
            AddFlows(n, "INPUT", "rate", Inputs);
            AddFlows(n, "OUTPUT", "rate", Outputs);
            AddFlows(n, "STORAGE", "amount", Storage);
            AddFlows(n, "COST", "amount", Costs);
            // Spawn points are appended straight to the child node list, after the flow nodes.
            foreach (SpawnPointDef sp in SpawnPoints) n.Nodes.Add(sp.ToCfg());
            return n;
        }

        private static void AddFlows(CfgNode n, string node, string key, List<Flow> flows)
        {
            // Creates one child node per flow, named by node, holding resource plus the amount
            // under key. For example, a Flow of Ore and 1.5 with key rate gives a node with
            // resource = Ore and rate = Cfg.Num(1.5).
            foreach (Flow f in flows) n.AddNode(node).Add("resource", f.Resource).Add(key, Cfg.Num(f.Amount));
        }

        public static StructureDef FromCfg(CfgNode n)
        {
            StructureDef s = new StructureDef();
            s.Name = n.Get("name", s.Name);
            // Title falls back to the name just read, so a node carrying only name = Dome loads
            // with the title Dome.
            s.Title = n.Get("title", s.Name);
            s.Category = n.Get("category", "Structures");
            s.Pack = n.Get("pack", "");
            s.Description = n.Get("description", "");
            s.Model = n.Get("model", "");
            // Every sceneModel key is gathered and joined, so several keys collapse into one
            // comma-separated value.
            s.SceneModel = string.Join(", ", n.GetAll("sceneModel").ToArray());
            s.Part = n.Get("part", "");
            s.Icon = n.Get("icon", "");
            s.Scale = (float)n.GetDouble("scale", 1.0);
            s.FallbackScale = (float)n.GetDouble("fallbackScale", 0.0);
            s.Rotation = n.Get("rotation", "");
            s.Animation = n.Get("animation", "");
            s.AnimationTime = (float)n.GetDouble("animationTime", 1.0);
            s.Priority = n.GetInt("priority", 50);
            s.Buffer = n.GetDouble("buffer", 2.0);
            s.CrewCapacity = n.GetInt("crewCapacity", 0);
            s.StartingSupplies = n.GetBool("startingSupplies", false);
            s.Funds = n.GetDouble("funds", 0.0);
            s.TechRequired = n.Get("techRequired", "");
            s.ColonyTech = n.Get("colonyTech", "");
            // Each tag value is also split on commas, then trimmed, lowercased and de-duplicated
            // the same way as TagList. So "tag = Dock, dock" plus a second "tag = dock" loads as
            // just dock.
            s.Tags = string.Join(", ", n.GetAll("tag")
                .SelectMany(v => v.Split(',')).Select(x => x.Trim().ToLowerInvariant())
                .Where(x => x.Length > 0).Distinct().ToArray());
            foreach (CfgNode sp in n.NodesNamed("SPAWN_POINT")) s.SpawnPoints.Add(SpawnPointDef.FromCfg(sp));
            s.MaxPerColony = n.GetInt("maxPerColony", 0);
            s.Solar = n.GetBool("solar", false);
            s.SciencePerHour = n.GetDouble("sciencePerHour", 0.0);
            s.FundsPerHour = n.GetDouble("fundsPerHour", 0.0);
            // Values that AttachNode.Parse returns null for are dropped and are gone after the
            // next save.
            foreach (string v in n.GetAll("node")) { AttachNode a = AttachNode.Parse(v); if (a != null) s.Nodes.Add(a); }
            ReadFlows(n, "INPUT", "rate", s.Inputs);
            ReadFlows(n, "OUTPUT", "rate", s.Outputs);
            ReadFlows(n, "STORAGE", "amount", s.Storage);
            ReadFlows(n, "COST", "amount", s.Costs);
            return s;
        }

        private static void ReadFlows(CfgNode n, string node, string key, List<Flow> into)
        {
            // A flow node without resource reads as an empty name, and one without the key reads
            // as amount 0. Such flows are kept, not skipped.
            foreach (CfgNode f in n.NodesNamed(node)) into.Add(new Flow(f.Get("resource", ""), f.GetDouble(key, 0.0)));
        }

        // A deep copy, made by writing this out and reading it back.
        public StructureDef Clone() { return FromCfg(ToCfg()); }
    }
}
