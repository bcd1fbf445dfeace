/*
 * Holds one colony resource as properties for the editor's PropertyGrid, whose Category,
 * DisplayName and Description attributes set its grouping and help text. It also converts the
 * resource to and from a COLONY_RESOURCE CfgNode. ToCfg always writes name and writes each other
 * key only when it differs from the default. FromCfg reads each key back with that same default,
 * so a load and save keeps the values while leaving the defaults out.
 */
namespace ColonyAddonCreator
{
    using System.ComponentModel;
    using System.Globalization;

    /// <summary>
    /// One COLONY_RESOURCE. The constructor's defaults are the values ToCfg leaves out and FromCfg
    /// falls back to.
    /// </summary>
    public class ResourceDef
    {
        [Category("1. Resource"), Description("Internal name, saved in games: don't rename it once people use it. No spaces. Start it with your add-on's name so it can't clash.")]
        public string Name { get; set; }
        [Category("1. Resource"), Description("A short name shown in the colony's resource list, e.g. Ore.")]
        public string Abbreviation { get; set; }
        [Category("1. Resource"), Description("The group it is listed under. Pick one or type a new one."), TypeConverter(typeof(ResourceCategoryConverter))]
        public string Category { get; set; }
        [Category("2. New colonies"), DisplayName("Starting amount"), Description("Units a new colony starts with.")]
        public double StartingAmount { get; set; }
        [Category("2. New colonies"), DisplayName("Starting capacity"), Description("Units a new colony can hold before it builds any storage.")]
        public double StartingCapacity { get; set; }
        [Category("3. Behaviour"), Description("Tell the player when a colony runs short of it. Needs Core 0.20.")]
        public bool Alert { get; set; }
        [Category("3. Behaviour"), Description("Which network carries it between buildings: cables, or wires like ElectricCharge.")]
        public Network Network { get; set; }

        public ResourceDef()
        {
            Name = "NewResource"; Abbreviation = ""; Category = "General";
            StartingAmount = 0; StartingCapacity = 0; Alert = false; Network = Network.Cable;
        }

        /// <summary>
        /// The editor's list shows each resource by Name.
        /// </summary>
        public override string ToString() { return Name; }

        public CfgNode ToCfg()
        {
            CfgNode n = new CfgNode("COLONY_RESOURCE");
            n.Add("name", Name);
            n.AddIf(!string.IsNullOrWhiteSpace(Abbreviation), "abbreviation", Abbreviation);
            // A blank category and General are both left out, and FromCfg reads a missing one back
            // as General.
            n.AddIf(!string.IsNullOrWhiteSpace(Category) && Category != "General", "category", Category);
            // Zero amounts are omitted, since FromCfg reads a missing key as 0.0.
            n.AddIf(StartingAmount != 0, "startingAmount", Cfg.Num(StartingAmount));
            n.AddIf(StartingCapacity != 0, "startingCapacity", Cfg.Num(StartingCapacity));
            n.AddIf(Alert, "alert", "true");
            // Only Wire is written; Cable is what a missing network key means on loading.
            n.AddIf(Network == Network.Wire, "network", "wire");
            return n;
        }

        public static ResourceDef FromCfg(CfgNode n)
        {
            ResourceDef r = new ResourceDef();
            // A node without a name keeps the constructor's NewResource.
            r.Name = n.Get("name", r.Name);
            r.Abbreviation = n.Get("abbreviation", "");
            r.Category = n.Get("category", "General");
            r.StartingAmount = n.GetDouble("startingAmount", 0.0);
            r.StartingCapacity = n.GetDouble("startingCapacity", 0.0);
            r.Alert = n.GetBool("alert", false);
            // The plug-in reads the network trimmed and in lower case.
            r.Network = n.Get("network", "cable").Trim().ToLower(CultureInfo.InvariantCulture) == "wire" ? Network.Wire : Network.Cable;
            return r;
        }
    }
}
