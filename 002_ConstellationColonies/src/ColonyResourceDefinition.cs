namespace ConstellationColonies
{
    using UnityEngine;

    /// <summary>A resource that colonies store. Defined by COLONY_RESOURCE config nodes.</summary>
    public class ColonyResourceDefinition
    {
        public string Name;
        public string DisplayName;
        public string Abbreviation;
        public string Unit = "u";
        public string Category = "General";
        public int SortOrder = 100;
        public double StartingAmount;
        public double StartingCapacity;
        public Color Color = Color.white;
        public bool Alert;

        /// <summary>"cable" (default) or "wire". Decides which network an emitter reaches.</summary>
        /// <remarks>
        /// Only ElectricCharge defaults to wire; any other resource that wants to be
        /// wire-only sets network = wire itself.
        /// </remarks>
        public string Network = "cable";

        /// <summary>The addon folder that defined this resource.</summary>
        public string Addon = "ConstellationColonies";

        /// <summary>The KSP resource definition, if this name is one KSP already has.</summary>
        public PartResourceDefinition Stock;

        /// <summary>
        /// Any Network value other than "wire" counts as cable.
        /// </summary>
        public bool UsesWire
        {
            get { return Network == "wire"; }
        }

        public bool IsStock
        {
            get { return Stock != null; }
        }

        /// <summary>
        /// Returns null when the name is missing or empty. Values the node leaves out keep the
        /// field defaults.
        /// </summary>
        public static ColonyResourceDefinition FromConfig(ConfigNode n)
        {
            var r = new ColonyResourceDefinition();
            r.Name = n.GetValue("name");
            if (string.IsNullOrEmpty(r.Name)) return null;

            r.DisplayName = n.GetValue("displayName") ?? r.Name;
            // The default is the first three letters of the name, or the whole name if it is
            // shorter. For example, "Water" gives "Wat" and "O2" gives "O2".
            r.Abbreviation = n.GetValue("abbreviation") ?? r.Name.Substring(0, System.Math.Min(3, r.Name.Length));
            r.Unit = n.GetValue("unit") ?? r.Unit;
            r.Category = n.GetValue("category") ?? r.Category;
            n.TryGetValue("sortOrder", ref r.SortOrder);
            n.TryGetValue("startingAmount", ref r.StartingAmount);
            n.TryGetValue("startingCapacity", ref r.StartingCapacity);
            n.TryGetValue("color", ref r.Color);
            n.TryGetValue("alert", ref r.Alert);
            // Trimmed and lower-cased so that a value like " Wire " still matches the exact "wire"
            // test in UsesWire.
            r.Network = (n.GetValue("network") ?? (r.Name == "ElectricCharge" ? "wire" : "cable")).Trim().ToLowerInvariant();
            return r;
        }
    }
}
