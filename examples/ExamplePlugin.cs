// An example plug-in for other plug-ins: it asks ColonyAPI, listens to every ColonyEvents event and adds a section, a
// building action and an info line through ColonyUI. It logs what it asked and heard.
using System.Collections.Generic;
using System.Linq;
using ConstellationColonies;
using UnityEngine;

namespace ExamplePlugin
{
    /// <summary>
    /// KSP creates this addon only once, at startup, so each handler and UI entry below is added a
    /// single time.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class Example : MonoBehaviour
    {
        // While its section's toggle is on, the example refuses every removal and recycling.
        static bool refuse;

        static void Log(string s) => Debug.Log("[Example] " + s);

        /// <summary>
        /// Lists each pair as key and amount with at most two decimals, in the dictionary's order:
        /// Ore 7 and MaterialKits 2.456 give "Ore 7, MaterialKits 2.46".
        /// </summary>
        static string Show(IDictionary<string, double> d) => string.Join(", ", d.Select(p => p.Key + " " + p.Value.ToString("0.##")).ToArray());

        /// <summary>
        /// Shared by BeforeBuildingRemove and BeforeRecycle; with the toggle off it leaves the args
        /// as they came.
        /// </summary>
        static void Cancel(ColonyCancelArgs a)
        {
            if (!refuse) return;
            a.Cancel = true;
            a.Reason = "the example plug-in said no";
            Log("refused it");
        }

        void Awake()
        {
            // Definitions load when first used, after this: the example hears the reskins of installed add-ons too.
            ColonyEvents.StructureReskinned += (d, folder) => Log("heard StructureReskinned " + d.Name + " by " + folder);
            ColonyEvents.ColonyFounded += c => Log("heard ColonyFounded " + c.Name);
            ColonyEvents.ColonyAbandoning += c => Log("heard ColonyAbandoning " + c.Name);
            ColonyEvents.ColonyAbandoned += c => Log("heard ColonyAbandoned " + c.Name);
            ColonyEvents.BuildingPlaced += (c, o) => Log("heard BuildingPlaced " + o.Shape + " in " + c.Name);
            // The handler logs first and then may refuse, so a refused removal is still logged as
            // heard.
            ColonyEvents.BeforeBuildingRemove += a => { Log("heard BeforeBuildingRemove " + a.Building.Shape); Cancel(a); };
            ColonyEvents.BuildingRemoved += (c, o) => Log("heard BuildingRemoved " + o.Shape + " from " + c.Name);
            ColonyEvents.ResourcesChanged += c => Log("heard ResourcesChanged " + c.Name + ": MaterialKits " + ColonyAPI.Amount(c, "MaterialKits").ToString("0.##"));
            // A null From or To stands for the vessel end of the move, which the message names as
            // a vessel.
            ColonyEvents.CrewMoved += m => Log("heard CrewMoved " + m.Kerbal + " from " + (m.From != null ? m.From.Shape : "a vessel")
                + " to " + (m.To != null ? m.To.Shape : "a vessel"));
            ColonyEvents.BeforeRecycle += a => { Log("heard BeforeRecycle " + a.Vessel.vesselName); Cancel(a); };
            ColonyEvents.VesselRecycled += (c, name, got) => Log("heard VesselRecycled " + name + " in " + c.Name + ": " + Show(got));

            ColonyUI.AddColonySection("example", "Example plug-in", c =>
            {
                // The toggle is drawn from refuse on each GUI pass and writes the user's change
                // back, and Cancel reads the same static field.
                refuse = GUILayout.Toggle(refuse, "Example: refuse removals and recycling");
                GUILayout.Label("Example: " + ColonyAPI.Buildings(c).Count + " buildings, MaterialKits "
                    + ColonyAPI.Amount(c, "MaterialKits") + " / " + ColonyAPI.Capacity(c, "MaterialKits"));
            });
            // The action is offered only where DefinitionOf finds a definition, which Ask needs
            // for def.Name.
            ColonyUI.AddBuildingAction("example", "Example: ask about it", o => ColonyAPI.DefinitionOf(o) != null, Ask);
            // Shows the building's crew count against its seats.
            ColonyUI.AddInfoLine("example", o => "Example: " + ColonyAPI.CrewOf(o).Count + " of " + ColonyAPI.CrewCapacity(o) + " crew");
            // The API and core versions are logged once, when the addon starts.
            Log("listening (API " + ColonyAPI.ApiVersion + ", core " + ColonyAPI.CoreVersion + ")");
        }

        // Everything the API tells about a building and its colony, and a little spent, paid and added.
        static void Ask(PlacedObjectData o)
        {
            ColonyData c = ColonyAPI.ColonyOf(o);
            StructureDefinition def = ColonyAPI.DefinitionOf(o);
            // Each lookup is logged beside the value it can be checked against, such as GetColony
            // on this colony's own Id.
            Log("asked Colonies: " + string.Join(", ", ColonyAPI.Colonies.Select(x => x.Name + " on " + x.Body).ToArray())
                + "; GetColony(" + c.Id + "): " + ColonyAPI.GetColony(c.Id).Name + "; BodyOf: " + ColonyAPI.BodyOf(c)
                + "; ColonyAt its site: " + ColonyAPI.ColonyAt(ColonyAPI.BodyOf(c), o.Latitude, o.Longitude).Name
                + ", near the active vessel: " + ColonyAPI.ColonyNear(FlightGlobals.ActiveVessel, 0.01).Name);
            Log("asked Buildings: " + ColonyAPI.Buildings(c).Count + ", named " + def.Name + ": " + ColonyAPI.BuildingsNamed(c, def.Name).Count
                + ", tagged example: " + string.Join(", ", ColonyAPI.BuildingsTagged(c, "example").Select(b => b.Shape).ToArray()) + " here, "
                + ColonyAPI.BuildingsTagged("example").Count + " in all; GetBuilding: " + ColonyAPI.GetBuilding(o.Id).Shape + ", HasTag example: " + ColonyAPI.HasTag(o, "example")
                + ", efficiency " + ColonyAPI.Efficiency(o));
            // BuildShortfall and the other calls followed by ?? "yes" or "none" print that word
            // where the API returns null, and the returned message otherwise.
            Log("asked Structures: " + ColonyAPI.Structures.Count + ", tagged example: " + ColonyAPI.StructuresTagged("example").Count
                + "; " + ColonyAPI.GetStructure(def.Name).Title + " costs " + Show(ColonyAPI.CostOf(def)) + ", another: " + (ColonyAPI.BuildShortfall(c, def) ?? "yes"));
            Log("asked MaterialKits: " + ColonyAPI.Amount(c, "MaterialKits") + " / " + ColonyAPI.Capacity(c, "MaterialKits") + " in the colony, "
                + ColonyAPI.Amount(o, "MaterialKits") + " / " + ColonyAPI.Capacity(o, "MaterialKits") + " here ("
                + ColonyAPI.GetResource("MaterialKits").DisplayName + ")");
            // These calls are logged as adding and spending, and they run again on every click of
            // the action, unlike the lookups above.
            Log("added 7 Ore: " + ColonyAPI.Add(c, "Ore", 7) + " stored, 3 MaterialKits here: " + ColonyAPI.Add(o, "MaterialKits", 3));
            // The last spend asks for 1e6 kits through the dictionary form, to log the answer for
            // a request of that size.
            Log("spent 10 MaterialKits: " + ColonyAPI.TrySpend(c, "MaterialKits", 10) + ", 1 here: " + ColonyAPI.TrySpend(o, "MaterialKits", 1)
                + ", 1e6: " + ColonyAPI.TrySpend(c, new Dictionary<string, double> { { "MaterialKits", 1e6 } }));
            var pay = new Dictionary<string, double> { { "MaterialKits", 5 } };
            // The amounts at the end are read after all the adds, spends and the payment above, so
            // they show the combined effect.
            Log("shortfall of 5 MaterialKits: " + (ColonyAPI.Shortfall(c, pay, 0) ?? "none") + "; paid: " + (ColonyAPI.TryPay(c, pay, 0, TransactionReasons.None) ?? "yes")
                + "; 1e6: " + ColonyAPI.TryPay(c, new Dictionary<string, double> { { "MaterialKits", 1e6 } }, 0, TransactionReasons.None)
                + "; now " + ColonyAPI.Amount(c, "Ore") + " Ore, " + ColonyAPI.Amount(c, "MaterialKits") + " MaterialKits");
            Vector3 pos; Quaternion rot;
            Log("asked pose: " + ColonyAPI.TryGetPose(o, out pos, out rot) + " at " + pos + " turned " + rot.eulerAngles);
            foreach (ColonySpawnPoint p in ColonyAPI.SpawnPoints(o))
                Log("asked spawn point " + p.Name + ": " + p.Position + ", lat " + p.Latitude.ToString("0.0000") + " lon " + p.Longitude.ToString("0.0000"));
            ColonySpawnPoint door;
            // Only the found flag is logged for the point named door.
            Log("asked spawn point door: " + ColonyAPI.TryGetSpawnPoint(o, "door", out door));
            Log("asked crew: " + string.Join(", ", ColonyAPI.CrewOf(o).ToArray()) + " (" + ColonyAPI.CrewCapacity(o) + " seats)");
        }
    }
}
