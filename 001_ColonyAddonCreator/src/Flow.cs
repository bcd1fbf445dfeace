namespace ColonyAddonCreator
{
    using System.ComponentModel;

    /// <summary>One INPUT or OUTPUT (a rate per hour), STORAGE or COST (an amount) of a structure.</summary>
    public class Flow
    {
        [Description("A colony resource: the Core's, your add-on's or another installed add-on's."), TypeConverter(typeof(ResourceNameConverter))]
        public string Resource { get; set; }
        [Description("Per game hour for inputs and outputs; units for storage and costs.")]
        public double Amount { get; set; }

        public Flow() : this("", 1) { }

        public Flow(string resource, double amount) { Resource = resource; Amount = amount; }

        public override string ToString() { return Resource + " " + Cfg.Num(Amount); }
    }
}
