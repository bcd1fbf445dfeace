using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Industrial chains. Producers turn input resources into output resources
    /// over time, drawing on and filling pools shared by linked structures.
    /// 
    /// Every structure carries its own stock, and the colony's totals are the
    /// sum of those. The totals are recomputed rather than kept in step.
    /// </summary>
    public static class ColonyEconomy
    {
        // Below this, the elapsed time is left accumulating rather than
        // applied; a frame is too short to be worth the pass over everything.
        private const double MinElapsed = 1.0;

        // Shortest step a gap is run in, and the seconds in a game hour.
        private const double SecondsPerHour = 3600.0;

        // Most steps a single update runs. If the gap is bigger than that
        // allows, the steps are made longer rather than more numerous.
        private const int MaxSteps = 5000;

        private static readonly Dictionary<string, StructureState> states =
            new Dictionary<string, StructureState>();

        // Per colony and resource: how much was made, minus what was used,
        // per game hour, taken from the last step. Positive gains.
        private static readonly Dictionary<string, Dictionary<string, double>> rates =
            new Dictionary<string, Dictionary<string, double>>();

        // Per object: how many other structures are in contact with it.
        private static readonly Dictionary<string, int> attached = new Dictionary<string, int>();

        public static StructureState StateOf(PlacedObjectData o)
        {
            StructureState s;
            // Null for a null object or one that has never been stepped.
            return o != null && states.TryGetValue(o.Id, out s) ? s : null;
        }

        // How much of each resource the structures gained, minus what they
        // used, per game hour: positive the rate at which the colony's stock is
        // going up, negative the rate at which it's going down.
        // Null until the first update.
        public static IDictionary<string, double> RatesFor(ColonyData c)
        {
            Dictionary<string, double> r;
            return c != null && rates.TryGetValue(c.Id, out r) ? r : null;
        }

        /// <summary>
        /// Structures in contact with this one, directly or through others.
        /// Zero until the first colony update.
        /// </summary>
        public static int AttachedTo(PlacedObjectData o)
        {
            int n;
            return o != null && attached.TryGetValue(o.Id, out n) ? n : 0;
        }

        // Drops the structure state kept for a removed building.
        public static void Forget(PlacedObjectData o)
        {
            if (o != null) states.Remove(o.Id);
        }

        public static void UpdateAll(ColonyScenario scenario, double now)
        {
            foreach (var c in scenario.Colonies)
            {
                Update(scenario, c, now);
            }
        }

        public static void Update(ColonyScenario scenario, ColonyData c, double now)
        {
            // Colonies below storage version 2 are left as they are: no capacities, simulation or
            // totals.
            if (c.StorageVersion < 2)
            {
                return;
            }

            var structures = StructuresIn(scenario, c);

            // Each resource's ceiling is redone here from the structure's
            // definition.
            foreach (var e in structures)
            {
                // Runs before the fill below, so the fill uses the fresh ceilings.
                ApplyCapacities(e.Obj, e.Def);
            }

            // Pin everything to capacity first so that the elapsed time at
            // least refills what was consumed.
            if (ColonyCheats.InfiniteResources)
            {
                // Sets every structure's stock to its capacity before anything is pooled.
                FillAll(structures);
            }
            bool changed = false;
            if (c.LastUpdateUT < 0 || now < c.LastUpdateUT)
            {
                // Newly created, or the clock went backwards, so there's
                // nothing accumulated to apply yet.
                c.LastUpdateUT = now;
            }
            else if (now - c.LastUpdateUT >= MinElapsed)
            {
                double elapsed = now - c.LastUpdateUT;
                if (structures.Count == 0)
                {
                    rates.Remove(c.Id);
                }
                else
                {
                    Simulate(scenario, c, structures, elapsed);
                }
                // The clock moves on even when there are no structures, so time with none is not
                // banked for later.
                c.LastUpdateUT = now;
                // Only an update that ran steps over at least one structure raises the event.
                changed = structures.Count > 0;
            }

            if (ColonyCheats.InfiniteResources)
            {
                // Topped up again after the simulation.
                FillAll(structures);
            }
            // Runs on every call, after the second fill, so the totals always reflect the
            // structures' stock as it stands now.
            UpdateTotals(c, structures);
            if (changed)
            {
                ColonyEvents.RaiseResourcesChanged(c);
            }
        }

        private static void FillAll(List<Entry> structures)
        {
            foreach (var e in structures)
            {
                foreach (var k in e.Obj.Resources.Stocks)
                {
                    k.Value.Amount = k.Value.Capacity;
                }
            }
        }

        // Runs the elapsed time in steps over pools of linked structures, then
        // gives each structure its share of the pools back.
        private static void Simulate(ColonyScenario scenario, ColonyData c, List<Entry> structures,
                                     double elapsed)
        {
            // What structures produce or consume in common with one another.
            var pools = BuildPools(scenario, c, structures);

            // Steps are an hour long, or longer when the gap would need more
            // than MaxSteps of them, which keeps the work bounded.
            double step = Math.Max(SecondsPerHour, elapsed / MaxSteps);

            // What the last step made, and how long that step was.
            double simulated = 0;
            double producedFor = 0;
            Dictionary<string, double> produced = null;

            // The sun factor is only worked out when something here is solar.
            bool solar = structures.Any(x => x.Def.Solar);

            // Shortages of the current step, cleared every step.
            var shortOf = new HashSet<string>();

            while (simulated < elapsed)
            {
                double dt = Math.Min(step, elapsed - simulated);
                // The second argument is where this step starts relative to now, in seconds, so it
                // is negative for every step; the first step of a 7200 s gap gets -7200, the
                // second -3600.
                double sun = solar ? ColonySun.Factor(c, simulated - elapsed, dt) : 1.0;
                shortOf.Clear();
                produced = Step(c, structures, dt, sun, shortOf);
                producedFor = dt;
                simulated += dt;
            }

            // Alerts are judged once, on the last step's shortages.
            ColonyAlerts.Check(c, shortOf);

            PayEarnings(c);

            // Links to vessels move resources once per update.
            TransferWithVessels(scenario, c, structures, elapsed);

            // Runs after the vessel transfers, so what they moved in or out of a pool is shared
            // out among its members as well.
            Distribute(pools);

            // The rate, per game hour, from what the last step made.
            var amounts = new Dictionary<string, double>();
            if (produced != null && producedFor > 0)
            {
                foreach (var kv in produced)
                {
                    // Scales the last step's net change to an hour. Example: 50 made over a 1800 s
                    // step gives 100 per hour.
                    amounts[kv.Key] = kv.Value * SecondsPerHour / producedFor;
                }
            }
            rates[c.Id] = amounts;
        }

        // Links to a vessel load resources from the structure's pool into the
        // vessel, or unload them back, at a fixed rate, clamped to what is
        // there and to the room left.
        private static void TransferWithVessels(ColonyScenario scenario, ColonyData c,
                                                List<Entry> structures, double elapsed)
        {
            // The time a transfer covers is capped at 30 seconds.
            double span = Math.Min(elapsed, 30.0);
            // Iterates over a copy of the links.
            foreach (var l in scenario.LinksIn(c).ToList())
            {
                if (!l.ToVessel)
                {
                    continue;
                }
                var v = ColonyVessels.Active(scenario, l);
                if (v == null)
                {
                    continue;
                }
                var e = structures.FirstOrDefault(x => x.Obj.Id == l.A);
                if (e == null)
                {
                    continue;
                }
                foreach (var r in ColonyVessels.Transferable(l, v))
                {
                    var mode = l.ModeFor(r.Name);
                    var pool = e.PoolOf(r.Name);
                    if (mode == TransferMode.Hold || pool == null)
                    {
                        continue;
                    }
                    double total, capacity;
                    ColonyVessels.Totals(v, r.Name, out total, out capacity);
                    // At 50 units a second, a 30 s span moves at most 1500 units per resource, and
                    // a 10 s update at most 500.
                    double flow = 50.0 * span;
                    double amount = mode == TransferMode.Load
                        ? Math.Min(flow, Math.Min(pool.Amount, capacity - total))
                        : -Math.Min(flow, Math.Min(total, pool.Capacity - pool.Amount));
                    if (Math.Abs(amount) < 1e-6)
                    {
                        continue;
                    }
                    var moved = ColonyVessels.Change(v, r.Name, amount);
                    // A positive amount loads the vessel and a negative one unloads it, so taking
                    // away what actually moved fills or drains the pool to match. The clamp keeps
                    // the pool within 0 and its capacity.
                    pool.Amount = Math.Max(0, Math.Min(pool.Capacity, pool.Amount - moved));
                }
            }
        }

        // Share of the crew places filled; a structure without crew places
        // runs at full rate. Zero with none aboard, so nothing runs.
        private static double CrewLoad(PlacedObjectData o, StructureDefinition d)
        {
            if (d.CrewCapacity <= 0)
            {
                return 1.0;
            }
            // Example: 2 crew in 4 places runs at 0.5; extra crew cannot push it above 1.
            return Math.Min(1.0, o.Crew.Count / (double)d.CrewCapacity);
        }

        private static List<Entry> StructuresIn(ColonyScenario scenario, ColonyData c)
        {
            var list = new List<Entry>();
            foreach (var o in scenario.ObjectsIn(c))
            {
                var def = ColonyObjectFactory.StructureFor(o.Shape);
                if (def != null)
                {
                    list.Add(new Entry { Obj = o, Def = def });
                }
            }
            // Structures without inputs first, then by priority and id.
            return list.OrderBy(e => e.Def.Inputs.Count == 0 ? 0 : 1)
                       .ThenBy(e => e.Def.Priority)
                       .ThenBy(e => e.Obj.Id)
                       .ToList();
        }

        // Each resource's ceiling, from the definition of this structure. A
        // resource the structure neither holds nor may hold is skipped.
        public static void ApplyCapacities(PlacedObjectData o, StructureDefinition def)
        {
            foreach (var r in ColonyResourceRegistry.All)
            {
                double c = def.CapacityFor(r);
                var s = o.Resources.Get(r.Name);
                // Nothing is created for a resource the structure has no stock of and no room for.
                if (s == null && c <= 0)
                {
                    continue;
                }
                // A change no bigger than rounding does nothing.
                if (s == null || Math.Abs(s.Capacity - c) > 1e-6)
                {
                    o.Resources.SetCapacity(r.Name, c);
                }
            }
        }

        private sealed class Pool
        {
            public string Resource;
            public double Amount;
            public double Capacity;
            public readonly List<PlacedObjectData> Members = new List<PlacedObjectData>();
        }

        private sealed class Entry
        {
            public PlacedObjectData Obj;
            public StructureDefinition Def;
            public bool HasCable;
            public bool HasWire;
            public Pool PoolOf(string resource) { Pool p; return Pools.TryGetValue(resource, out p) ? p : null; }

            // Whether this structure is connected by what carries that
            // resource: wire for what wire carries, cable for the rest.
            public bool LinkedFor(string resource)
            {
                var d = ColonyResourceRegistry.Get(resource);
                return d == null || !d.UsesWire ? HasCable : HasWire;
            }
            // Pool per resource it shares with the others.
            public readonly Dictionary<string, Pool> Pools = new Dictionary<string, Pool>();
        }

        // Pools per resource over sets of linked structures. Cable links and
        // wire links are kept apart, so that a structure can ask what it is
        // connected by; structures in contact count as joined by both.
        private static List<Pool> BuildPools(ColonyScenario scenario, ColonyData c,
                                             List<Entry> structures)
        {
            var byCable = new UnionFind();
            var byWire = new UnionFind();
            // Contacts alone, for counting what touches what.
            var byContact = new UnionFind();
            var known = new HashSet<string>(structures.Select(e => e.Obj.Id));
            foreach (var l in scenario.LinksIn(c))
            {
                if (known.Contains(l.A) && known.Contains(l.B))
                {
                    (l.Kind == LinkKind.Wire ? byWire : byCable).Join(l.A, l.B);
                }
            }
            // Structures in contact are joined for what either carries,
            // wire or cable.
            foreach (var p in ColonyContacts.PairsIn(scenario, c))
            {
                byCable.Join(p.Key, p.Value);
                byWire.Join(p.Key, p.Value);
                byContact.Join(p.Key, p.Value);
            }
            var cableCounts = CountByRoot(structures, byCable);
            var wireCounts = CountByRoot(structures, byWire);
            var contactCounts = CountByRoot(structures, byContact);

            // How many others each structure is in contact with.
            foreach (var e in structures)
            {
                // The size of the contact group minus the structure itself; a structure touching
                // nothing gets 0.
                attached[e.Obj.Id] = contactCounts[byContact.Find(e.Obj.Id)] - 1;
            }

            var pools = new Dictionary<string, Pool>();
            var made = new List<Pool>();
            foreach (var e in structures)
            {
                // A structure can be linked by wire, by cable, or both.
                e.HasCable = cableCounts[byCable.Find(e.Obj.Id)] > 1;
                e.HasWire = wireCounts[byWire.Find(e.Obj.Id)] > 1;

                // Resources carried by wire pool over wire links, the rest
                // over cable links.
                foreach (var r in ColonyResourceRegistry.All)
                {
                    var uf = r.UsesWire ? byWire : byCable;
                    // The key joins the resource name with the group root, so structures in one
                    // group get a separate pool for each resource.
                    var key = r.Name + "|" + uf.Find(e.Obj.Id);
                    Pool pool;
                    if (!pools.TryGetValue(key, out pool))
                    {
                        pool = new Pool { Resource = r.Name };
                        pools[key] = pool;
                        made.Add(pool);
                    }
                    // Only a structure that holds the resource adds to the
                    // pool's amount and capacity.
                    var s = e.Obj.Resources.Get(r.Name);
                    // The pool's totals come from these stocks alone.
                    if (s != null)
                    {
                        pool.Amount += s.Amount;
                        pool.Capacity += s.Capacity;
                    }
                    // Every structure is a member, and is given its share
                    // back when the steps are done.
                    pool.Members.Add(e.Obj);
                    e.Pools[r.Name] = pool;
                }
            }
            return made;
        }

        // How many structures are in each group the union-find has made.
        private static Dictionary<string, int> CountByRoot(List<Entry> structures, UnionFind uf)
        {
            var counts = new Dictionary<string, int>();
            foreach (var e in structures)
            {
                string root = uf.Find(e.Obj.Id);
                int n;
                counts.TryGetValue(root, out n);
                counts[root] = n + 1;
            }
            return counts;
        }

        // Each holder gets the pool's fill fraction of its own capacity.
        private static void Distribute(List<Pool> pools)
        {
            foreach (var p in pools)
            {
                // Example: a pool holding 150 of 300 gives a share of 0.5, so a member with room
                // for 100 ends with 50. A pool with no capacity empties every member.
                double share = p.Capacity > 0 ? Math.Min(1, p.Amount / p.Capacity) : 0;
                foreach (var m in p.Members)
                {
                    var s = m.Resources.Get(p.Resource);
                    if (s != null)
                    {
                        s.Amount = s.Capacity * share;
                    }
                }
            }
        }

        // Science and funds the work has earned, paid in whole units: science
        // from one point, funds from a hundred, the rest held for later.
        private static void PayEarnings(ColonyData c)
        {
            if (c.PendingScience >= 1 && ScienceApplies)
            {
                // Example: 3.7 pending science pays 3 and keeps 0.7. Funds at 250.4 pay 250 and
                // keep 0.4; anything under 100 stays pending.
                float s = (float)Math.Floor(c.PendingScience);
                ResearchAndDevelopment.Instance.AddScience(s, TransactionReasons.None);
                c.PendingScience -= s;
            }
            if (c.PendingFunds >= 100 && ColonyCosts.FundsApply)
            {
                double f = Math.Floor(c.PendingFunds);
                Funding.Instance.AddFunds(f, TransactionReasons.None);
                c.PendingFunds -= f;
            }
        }

        // Only in career and science mode, which are where science is a
        // thing.
        public static bool ScienceApplies => HighLogic.CurrentGame != null
            && ResearchAndDevelopment.Instance != null
            && (HighLogic.CurrentGame.Mode == Game.Modes.CAREER
                || HighLogic.CurrentGame.Mode == Game.Modes.SCIENCE_SANDBOX);

        // One step for every structure: each run is throttled by its scarcest
        // input and by the room left for its outputs. Shortages go into
        // shortOf; the net change per resource is returned.
        private static Dictionary<string, double> Step(ColonyData c, List<Entry> structures, double dt,
                                  double sun, HashSet<string> shortOf)
        {
            var net = new Dictionary<string, double>();
            double hours = dt / SecondsPerHour;
            foreach (var e in structures)
            {
                var def = e.Def;
                double load = CrewLoad(e.Obj, def);

                // The run is scaled by the most resource-starved input, and
                // stops when no output has room left.
                double eff = 1.0;
                string why = "";
                bool needLink = false;
                string need = "";
                foreach (var f in def.Inputs)
                {
                    // A load of zero, or a step of zero length, makes wanted zero.
                    double wanted = f.Amount * load * hours;
                    var pool = e.PoolOf(f.Resource);
                    double have = pool != null ? pool.Amount : 0;
                    if (have >= wanted)
                    {
                        continue;
                    }
                    // Only reached when wanted is above zero, because a zero want always passes
                    // the check above, so this never divides by zero. Example: 5 in the pool
                    // against 20 wanted gives 0.25.
                    double frac = have / wanted;
                    // Only what was wanted and went without counts: a structure
                    // with no crew runs nothing on purpose.
                    if (load > 0)
                    {
                        shortOf.Add(f.Resource);
                    }
                    if (frac < eff)
                    {
                        eff = frac;
                        why = "Short of " + StructureDefinition.ShortName(f.Resource);
                        // Connected by the resource's own kind of link.
                        needLink = !e.LinkedFor(f.Resource);
                        need = WireOrCable(f.Resource);
                    }
                }
                if (def.Outputs.Count > 0)
                {
                    bool room = false;
                    bool connected = false;
                    foreach (var f in def.Outputs)
                    {
                        var pool = e.PoolOf(f.Resource);
                        if (pool != null && pool.Capacity - pool.Amount > 1e-9)
                        {
                            room = true;
                        }
                        if (e.LinkedFor(f.Resource))
                        {
                            connected = true;
                        }
                    }
                    // With infinite resources a full store never halts production.
                    if (!room && !ColonyCheats.InfiniteResources)
                    {
                        eff = 0;
                        why = "Storage full";
                        needLink = !connected;
                        need = WireOrCable(def.Outputs[0].Resource);
                    }
                }

                // Treat near-zero throttle as zero so structures feeding
                // INTO a store that's just past its cap stop instead of
                // leaking a sliver into it every step.
                if (eff < 1e-9) eff = 0;

                if (eff > 0)
                {
                    foreach (var f in def.Inputs)
                    {
                        var pool = e.PoolOf(f.Resource);
                        if (pool == null)
                        {
                            continue;
                        }
                        // Never takes more than the pool holds.
                        double take = Math.Min(pool.Amount, f.Amount * load * hours * eff);
                        pool.Amount -= take;
                        Add(net, f.Resource, -take);
                    }
                    foreach (var f in def.Outputs)
                    {
                        var pool = e.PoolOf(f.Resource);
                        if (pool == null)
                        {
                            continue;
                        }
                        // Solar outputs are scaled by the sun.
                        double made = Math.Max(0, Math.Min(pool.Capacity - pool.Amount,
                            f.Amount * load * hours * eff * (def.Solar ? sun : 1.0)));
                        pool.Amount += made;
                        Add(net, f.Resource, made);
                    }
                    // Earnings follow the same throttle and sunlight.
                    double done = load * hours * eff * (def.Solar ? sun : 1.0);
                    if (def.SciencePerHour > 0 && ScienceApplies)
                    {
                        c.PendingScience += def.SciencePerHour * done;
                    }
                    if (def.FundsPerHour > 0 && ColonyCosts.FundsApply)
                    {
                        c.PendingFunds += def.FundsPerHour * done;
                    }
                }

                StructureState st;
                // A structure gets its state on its first step, so StateOf returns null before
                // that.
                if (!states.TryGetValue(e.Obj.Id, out st))
                {
                    st = new StructureState();
                    states[e.Obj.Id] = st;
                }
                st.Efficiency = eff;
                // The missing link is named only when there is a reason to
                // add it to.
                if (needLink && why.Length > 0)
                {
                    why = why + " (no " + need + ")";
                }
                bool paysOut = def.SciencePerHour > 0 || def.FundsPerHour > 0;
                // The notes are checked in this order, so a crewless structure reads "Empty" even
                // when it is short of an input.
                if (def.Inputs.Count == 0 && def.Outputs.Count == 0 && !paysOut)
                {
                    st.Note = "Storage";
                }
                else if (load <= 0)
                {
                    st.Note = "Empty";
                }
                // A solar structure with nothing to catch is not "running".
                else if (def.Solar && eff > 0 && sun < 0.01)
                {
                    st.Note = "Night";
                }
                else if (def.Solar && eff >= 0.999)
                {
                    st.Note = "Sunlight " + (sun * 100.0).ToString("0") + "%";
                }
                else if (eff >= 0.999)
                {
                    st.Note = "Running";
                }
                else if (eff > 0)
                {
                    st.Note = why + " " + (eff * 100.0).ToString("0") + "%";
                }
                else
                {
                    st.Note = why.Length > 0 ? why : "Idle";
                }
            }
            return net;
        }

        // The resource's name for the kind of link it travels on.
        private static string WireOrCable(string resource)
        {
            var d = ColonyResourceRegistry.Get(resource);
            return d != null && d.UsesWire ? "wire" : "cable";
        }

        // Totals are recomputed rather than kept in step, which keeps the
        // colony's resources right for anything that reads them.
        private static void UpdateTotals(ColonyData c, List<Entry> structures)
        {
            c.Resources.Clear();
            foreach (var r in ColonyResourceRegistry.All)
            {
                double amount = 0, capacity = 0;
                foreach (var e in structures)
                {
                    var s = e.Obj.Resources.Get(r.Name);
                    if (s != null)
                    {
                        amount += s.Amount;
                        capacity += s.Capacity;
                    }
                }
                c.Resources.SetCapacity(r.Name, capacity);
                // The sum is kept within the summed capacity.
                c.Resources.Get(r.Name).Amount = Math.Min(amount, capacity);
            }
        }

        private static void Add(Dictionary<string, double> d, string key, double v)
        {
            double cur;
            d.TryGetValue(key, out cur);
            d[key] = cur + v;
        }

        // Connected sets of objects.
        private sealed class UnionFind
        {
            private readonly Dictionary<string, string> parent = new Dictionary<string, string>();
            // Objects that took part in any join.
            private readonly HashSet<string> linked = new HashSet<string>();

            public string Find(string x)
            {
                string p;
                // Anything never joined is its own root.
                if (!parent.TryGetValue(x, out p))
                {
                    return x;
                }
                if (p == x)
                {
                    return x;
                }
                string root = Find(p);
                // Points x straight at the root so later lookups skip the chain.
                parent[x] = root;
                return root;
            }

            public void Join(string a, string b)
            {
                linked.Add(a);
                linked.Add(b);
                if (!parent.ContainsKey(a)) parent[a] = a;
                if (!parent.ContainsKey(b)) parent[b] = b;
                string ra = Find(a);
                string rb = Find(b);
                if (ra != rb)
                {
                    parent[ra] = rb;
                }
            }

            public bool Linked(string x) => linked.Contains(x);
        }
    }
}
