namespace ConstellationColonies
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>One resource's stock level inside a colony.</summary>
    public class ResourceStock
    {
        public double Amount;
        public double Capacity;

        public double Free
        {
            // Never negative, even when a loaded Amount is above Capacity.
            get { return Math.Max(0, Capacity - Amount); }
        }

        public double Fraction
        {
            // A capacity of zero gives 0 rather than dividing by zero. The result can exceed 1 if
            // Amount is above Capacity.
            get { return Capacity > 0 ? Amount / Capacity : 0; }
        }
    }

    /// <summary>
    /// The resources stored inside one colony's zone.
    /// </summary>
    public class ColonyResourceStore
    {
        /// <summary>
        /// Keyed by resource name. Names that are no longer defined are kept and saved again.
        /// </summary>
        private readonly Dictionary<string, ResourceStock> stocks = new Dictionary<string, ResourceStock>();

        /// <summary>Fill a new colony from the defaults in the resource definitions.</summary>
        public void InitialiseForNewColony()
        {
            foreach (var d in ColonyResourceRegistry.All)
                stocks[d.Name] = new ResourceStock { Amount = d.StartingAmount, Capacity = d.StartingCapacity };
        }

        /// <summary>Add any resources defined since this colony was last saved, leaving existing stocks untouched.</summary>
        public void FillMissing()
        {
            foreach (var d in ColonyResourceRegistry.All)
                if (!stocks.ContainsKey(d.Name))
                    stocks[d.Name] = new ResourceStock { Amount = 0, Capacity = d.StartingCapacity };
        }

        /// <summary>
        /// This is the live dictionary, so changes made to the stocks through it are kept.
        /// </summary>
        public IEnumerable<KeyValuePair<string, ResourceStock>> Stocks
        {
            get { return stocks; }
        }

        public void Clear()
        {
            stocks.Clear();
        }

        public ResourceStock Get(string name)
        {
            ResourceStock s;
            return stocks.TryGetValue(name, out s) ? s : null;
        }

        public double Amount(string name)
        {
            var s = Get(name);
            return s != null ? s.Amount : 0;
        }

        public double Capacity(string name)
        {
            var s = Get(name);
            return s != null ? s.Capacity : 0;
        }

        /// <summary>Add or remove resource, clamped to the stock's capacity. Returns the amount actually moved.</summary>
        public double Change(string name, double delta)
        {
            var s = Get(name);
            if (s == null) return 0;
            var before = s.Amount;
            // Clamped to 0..Capacity. With 90 of 100: a delta of +25 leaves 100 and returns 10,
            // and a delta of -120 leaves 0 and returns -90.
            s.Amount = Math.Max(0, Math.Min(s.Capacity, s.Amount + delta));
            return s.Amount - before;
        }

        public void SetCapacity(string name, double capacity)
        {
            var s = Get(name);
            // Unlike Change, this creates an unknown stock with amount 0. Lowering capacity trims
            // the amount, so 80 becomes 50 at capacity 50. A negative capacity becomes 0.
            if (s == null) { s = new ResourceStock(); stocks[name] = s; }
            s.Capacity = Math.Max(0, capacity);
            s.Amount = Math.Min(s.Amount, s.Capacity);
        }

        public void Save(ConfigNode colonyNode)
        {
            var inv = CultureInfo.InvariantCulture;
            ConfigNode rnode = colonyNode.AddNode("RESOURCES");
            foreach (var kv in stocks)
            {
                ConfigNode n = rnode.AddNode("RESOURCE");
                n.AddValue("name", kv.Key);
                // The round-trip "R" format with invariant culture reloads exactly the same double
                // in any locale.
                n.AddValue("amount", kv.Value.Amount.ToString("R", inv));
                n.AddValue("capacity", kv.Value.Capacity.ToString("R", inv));
            }
        }

        public void Load(ConfigNode colonyNode)
        {
            Load(colonyNode, true);
        }

        /// <param name="initialise">Fill colonies saved before resources existed with the defaults.
        /// A colony in the middle of being founded must not be, or the new matter is refunded.</param>
        public void Load(ConfigNode colonyNode, bool initialise)
        {
            // Cleared first, so loading replaces the stocks instead of merging with them.
            stocks.Clear();
            var rnode = colonyNode.GetNode("RESOURCES");
            // No RESOURCES node means the colony was saved before resources existed.
            if (rnode == null)
            {
                if (initialise) InitialiseForNewColony();
                return;
            }

            foreach (var n in rnode.GetNodes("RESOURCE"))
            {
                var name = n.GetValue("name");
                // Nameless entries are dropped and missing values stay 0. For a duplicate name,
                // the last entry wins. Loaded amounts are not clamped to capacity.
                if (string.IsNullOrEmpty(name)) continue;
                var s = new ResourceStock();
                n.TryGetValue("amount", ref s.Amount);
                n.TryGetValue("capacity", ref s.Capacity);
                stocks[name] = s;
            }

            if (initialise) FillMissing();
        }
    }
}
