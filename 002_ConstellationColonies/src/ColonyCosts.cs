using System;
using System.Collections.Generic;
using System.Linq;

namespace ConstellationColonies
{
    // What building a colony structure costs, who pays, and who gets back what
    // dismantling gives.
    //
    // Resource costs are paid from what the colony's structures hold. In
    // career, a structure's funds are drawn from the space program itself.
    //
    // An infinite-resources sandbox draws nothing, and dismantling gives nothing
    // back.
    public static class ColonyCosts
    {
        // The share of a structure's cost returned when it is dismantled in
        // career. A sandbox colony's structures cost nothing and return nothing.
        public const double RefundShare = 0.5;

        // The resource every structure is built from.
        public const string MaterialKits = "MaterialKits";

        // Funds only apply in a career game with the Funding system present.
        public static bool FundsApply =>
            HighLogic.CurrentGame != null &&
            HighLogic.CurrentGame.Mode == Game.Modes.CAREER &&
            Funding.Instance != null;

        /// <summary>
        /// Lists each resource cost, then funds only when FundsApply, so a sandbox or science
        /// player never sees a price he will not pay. An empty list reads "nothing".
        /// </summary>
        public static string Summary(StructureDefinition def)
        {
            var parts = new List<string>();
            foreach (var cost in def.Costs)
                parts.Add(StructureDefinition.ShortName(cost.Resource) + " " + ResourceDisplay.Format(cost.Amount));
            if (def.Funds > 0 && FundsApply)
                parts.Add(def.Funds.ToString("N0") + " funds");
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "nothing";
        }

        // Whether the researched techs in a blueprint let the player build it.
        // A structure with no TechRequired is always available. Outside a
        // research-bearing mode (career or science) or in a save without R&D
        // the check is a no-op.
        public static bool TechUnlocked(StructureDefinition def)
        {
            if (def == null || def.TechRequired.Length == 0) return true;
            if (HighLogic.CurrentGame == null) return true;
            if (ResearchAndDevelopment.Instance == null) return true;
            // Only career and science track research; any other mode builds everything.
            if (HighLogic.CurrentGame.Mode != Game.Modes.CAREER && HighLogic.CurrentGame.Mode != Game.Modes.SCIENCE_SANDBOX) return true;
            return ResearchAndDevelopment.GetTechnologyState(def.TechRequired) == RDTech.State.Available;
        }

        // The title KSP gives a tech id, for the refusal message ("Electricity",
        // not "electrics"). Walks the loaded tech tree configs; falls back to the
        // id itself if the tech is not in any of them.
        public static string TechTitle(string techId)
        {
            // Both tree node names are searched, and the first RDNode with this id and a title
            // wins. Localizer.Format resolves a localization-key title into the player's language.
            if (GameDatabase.Instance != null)
                foreach (ConfigNode tech in GameDatabase.Instance.GetConfigNodes("TechTree")
                         .Concat(GameDatabase.Instance.GetConfigNodes("TECH_TREE")))
                    foreach (ConfigNode node in tech.GetNodes("RDNode"))
                        if (node.GetValue("id") == techId && node.HasValue("title"))
                            return KSP.Localization.Localizer.Format(node.GetValue("title"));
            return techId;
        }

        // A clear refusal, or null if the colony can build this. A tech gate
        // comes first, so the player sees why something is unavailable rather
        // than expensive.
        public static string Shortfall(ColonyScenario scenario, ColonyData c, StructureDefinition def)
        {
            // Missing inputs report no shortfall, so a null result here does not prove the inputs
            // were valid.
            if (scenario == null || c == null || def == null) return null;
            if (!TechUnlocked(def))
                return def.Title + " needs " + TechTitle(def.TechRequired) + " researched in the R&D building.";
            // The cheat waives costs and funds but still enforces MaxPerColony.
            if (ColonyCheats.InfiniteResources) return MaxPerColonyNote(scenario, c, def);

            // A MaxPerColony of 0 builds unlimited. Otherwise, how many of this
            // kind the colony already has, and whether one more would pass the
            // limit.
            if (def.MaxPerColony > 0)
            {
                string shape = ColonyObjectFactory.StructureShape(def);
                // Every object of the same shape counts toward the limit.
                int has = scenario.ObjectsIn(c).Count(o => o.Shape == shape);
                bool limitReached = has >= def.MaxPerColony;

                if (limitReached)
                    return c.Name + " already has " + has + " " + def.Title + (has == 1 ? "" : "s") +
                           ", the most a colony can have.";
            }
            foreach (var cost in def.Costs)
            {
                double have = Available(scenario, c, cost.Resource);
                // The 1e-6 slack keeps rounding in the summed holdings, such as 99.9999999 against
                // a cost of 100, from refusing an exact-cost build.
                if (have + 1e-6 < cost.Amount)
                    return "Not enough " + DisplayName(cost.Resource) + ": " + def.Title +
                           " needs " + ResourceDisplay.Format(cost.Amount) + ", " + c.Name + " has " +
                           ResourceDisplay.Format(have) + ".";
            }
            // Funds get the same slack and are only checked in career.
            if (FundsApply && def.Funds > 0 && Funding.Instance.Funds + 1e-6 < def.Funds)
                return "Not enough funds: " + def.Title + " costs " + def.Funds.ToString("N0") + ".";
            return null;
        }

        // Refused placements too: a sandbox colony can be built to the limit,
        // and a player needs to be told why the limit applies there as well.
        static string MaxPerColonyNote(ColonyScenario scenario, ColonyData c, StructureDefinition def)
        {
            if (def.MaxPerColony <= 0) return null;
            string shape = ColonyObjectFactory.StructureShape(def);
            int has = scenario.ObjectsIn(c).Count(o => o.Shape == shape);
            if (has < def.MaxPerColony) return null;
            return c.Name + " already has " + has + " " + def.Title + (has == 1 ? "" : "s") +
                   ", the most a colony can have.";
        }

        // What a colony holds of a resource, across its structures.
        public static double Available(ColonyScenario scenario, ColonyData c, string resource)
        {
            double total = 0;
            foreach (var o in scenario.ObjectsIn(c))
                total += o.Resources.Amount(resource);
            return total;
        }

        /// <summary>
        /// Check Shortfall first. Take removes what it finds and stops quietly when the holders run
        /// out, so an unchecked Pay can take less than the cost.
        /// </summary>
        public static void Pay(ColonyScenario scenario, ColonyData c, StructureDefinition def)
        {
            if (ColonyCheats.InfiniteResources) return;
            foreach (var cost in def.Costs)
                Take(scenario, c, cost.Resource, cost.Amount);
            // Funds have no container, so they are kept with the program.
            if (FundsApply && def.Funds > 0)
                Funding.Instance.AddFunds(-def.Funds, TransactionReasons.StructureConstruction);
        }

        // What dismantling a colony's structure gives back: a share of every
        // resource and of the funds it cost to build. Returns a sentence
        // listing what came back, or an empty string.
        public static string Refund(ColonyScenario scenario, ColonyData c, StructureDefinition def, double share)
        {
            // A zero or negative share gives nothing back.
            if (scenario == null || c == null || def == null || share <= 0) return "";
            if (ColonyCheats.InfiniteResources) return "";

            var given = new List<string>();
            foreach (var cost in def.Costs)
            {
                // Only what fits into the colony's structures comes back.
                double back = Give(scenario, c, cost.Resource, cost.Amount * share);
                // Amounts of 0.0005 or less were still added but are left out of the sentence. For
                // example, a 10-kit cost at share 0.5 returns 5 kits if there is room.
                if (back > 0.0005) given.Add(StructureDefinition.ShortName(cost.Resource) + " " + ResourceDisplay.Format(back));
            }
            if (FundsApply && def.Funds > 0)
            {
                // Funds need no container, so the whole share comes back: 20,000 funds at 0.5
                // returns 10,000.
                double back = def.Funds * share;
                Funding.Instance.AddFunds(back, TransactionReasons.StructureConstruction);
                given.Add(back.ToString("N0") + " funds");
            }
            // The leading space lets the caller append this to its own sentence.
            return given.Count > 0 ? " Got back " + string.Join(", ", given.ToArray()) + "." : "";
        }

        // What a player is given when the colony is founded — Material Kits
        // for the first structures.
        public static void GrantStartingKits(ColonyScenario scenario, ColonyData c)
        {
            // The structures get their capacities first, so the kits have
            // somewhere to go.
            var def = ColonyResourceRegistry.Get(MaterialKits);
            // With no registry entry or no starting amount, nothing is granted and capacities are
            // not applied either.
            if (def == null || def.StartingAmount <= 0) return;
            foreach (var o in scenario.ObjectsIn(c))
            {
                var s = ColonyObjectFactory.StructureFor(o.Shape);
                if (s != null) ColonyEconomy.ApplyCapacities(o, s);
            }
            // This tops up to StartingAmount rather than adding it. With 200 starting and 50 held,
            // 150 is given, and a second call gives nothing. Give may place less if capacity runs
            // short.
            double need = def.StartingAmount - Available(scenario, c, def.Name);
            if (need > 0) Give(scenario, c, def.Name, need);
        }

        // Removes from a colony's structures, the fullest first.
        static void Take(ColonyScenario scenario, ColonyData c, string resource, double amount)
        {
            // The holders are ordered and snapshotted before any amount changes, so draining one
            // does not reorder the loop.
            var holders = scenario.ObjectsIn(c)
                .Where(o => o.Resources.Amount(resource) > 0)
                .OrderByDescending(o => o.Resources.Amount(resource))
                .ToList();
            foreach (var o in holders)
            {
                // This stops on leftover rounding dust rather than touching empty holders.
                if (amount <= 1e-9) break;
                // Change returns the signed amount applied. A holder with 20 facing a need of 30
                // returns -20, leaving 10 to take from the next.
                amount += o.Resources.Change(resource, -amount);
            }
        }

        // Adds to the colony's structures in turn until the amount is placed.
        // Returns how much fit.
        static double Give(ColonyScenario scenario, ColonyData c, string resource, double amount)
        {
            // Fills the structures in ObjectsIn order, each taking what fits. Giving 50 to
            // structures with room for 30 and 40 puts 30 in the first and 20 in the second, and
            // returns 50.
            double left = amount;
            foreach (var o in scenario.ObjectsIn(c))
            {
                if (left <= 1e-9) break;
                left -= o.Resources.Change(resource, left);
            }
            return amount - left;
        }

        // Returns what part of `amount` actually went into the colony.
        public static double GiveTo(ColonyScenario scenario, ColonyData c, string resource, double amount)
        {
            return Give(scenario, c, resource, amount);
        }

        /// <summary>
        /// Falls back to the raw resource name when the registry does not know it.
        /// </summary>
        static string DisplayName(string resource)
        {
            var def = ColonyResourceRegistry.Get(resource);
            return def != null ? def.DisplayName : resource;
        }
    }
}
