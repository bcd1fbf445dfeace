/*
 * Once a second in flight, adds a crew transfer event to every crewed part of each loaded vessel
 * and an enter-habitat event to each EVA kerbal, showing them only where ColonyCrew finds habitats
 * of a colony under the vessel. Choosing an event opens a popup with one button per possible move,
 * and each button hands off to ColonyCrew's MoveToColony or MoveToVessel, or starts BoardFromEVA
 * as a coroutine on this MonoBehaviour. Events are created once per part and found again by name,
 * so later passes only switch their visibility.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConstellationColonies
{
    // Moves crew between a lander and a colony's habitats. Uses the stock
    // part-action menu and popup dialogs; every transfer button names the
    // kerbal and the habitat.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ColonyCrewButtons : MonoBehaviour
    {
        const string EventName = "ColonyCrewTransfer";
        const string EvaEventName = "ColonyEnterHabitat";
        /// <summary>
        /// Unscaled time of the next pass, so the one-second pace does not change with the game's
        /// time scale.
        /// </summary>
        float nextCheck;

        void Update()
        {
            // Scanning every part each frame is not needed; button visibility can lag the vessel's
            // position by up to a second.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;

            var scenario = ColonyScenario.Instance;
            if (scenario == null || !FlightGlobals.ready) return;

            foreach (var v in FlightGlobals.VesselsLoaded)
            {
                if (v == null) continue;

                // On EVA there is no crew seat to attach a transfer to, so
                // walking a kerbal into a habitat is a button on the kerbal
                // himself.
                if (v.isEVA)
                {
                    UpdateEvaButton(scenario, v);
                    continue;
                }

                foreach (var p in v.parts)
                {
                    if (p == null || p.CrewCapacity <= 0) continue;

                    // Looking the event up by name means each part gets it added once, on the
                    // first pass that sees it.
                    var e = p.Events[EventName];
                    if (e == null)
                    {
                        var part = p;
                        e = new BaseEvent(p.Events, EventName, () => OpenDialog(part), new KSPEvent
                        {
                            guiName = "Colony Crew Transfer",
                            guiActive = true,
                            guiActiveUnfocused = true,
                            unfocusedRange = 200f
                        });
                        p.Events.Add(e);
                    }

                    // Recomputed every pass, so a vessel that leaves the colony's zone loses the
                    // button within a second.
                    bool show = ColonyCrew.HabitatsNear(scenario, p).Any();
                    e.guiActive = show;
                    e.guiActiveUnfocused = show;
                    e.active = show;
                }
            }
        }

        void UpdateEvaButton(ColonyScenario scenario, Vessel eva)
        {
            var p = eva.rootPart;
            if (p == null) return;

            var e = p.Events[EvaEventName];
            if (e == null)
            {
                var kerbal = eva;
                e = new BaseEvent(p.Events, EvaEventName, () => OpenEvaDialog(kerbal), new KSPEvent
                {
                    guiName = "Enter Colony Habitat",
                    guiActive = true
                });
                p.Events.Add(e);
            }

            // Only guiActive is set here, so the EVA button appears just for the kerbal under
            // control.
            bool show = ColonyCrew.HabitatsFor(scenario, eva).Any();
            e.guiActive = show;
            e.active = show;
        }

        void OpenEvaDialog(Vessel eva)
        {
            var scenario = ColonyScenario.Instance;
            if (scenario == null || eva == null) return;

            var options = new List<DialogGUIBase>();
            var habitats = ColonyCrew.HabitatsFor(scenario, eva);

            // Full habitats get no button, so a colony whose habitats are all full leaves options
            // empty and picks the full message below.
            foreach (var hab in habitats)
                if (ColonyCrew.HasRoom(hab))
                {
                    var h = hab;
                    options.Add(new DialogGUIButton(
                        "Enter the " + ColonyCrew.Title(hab) +
                        " (" + hab.Crew.Count + "/" + ColonyCrew.CapacityOf(hab) + ")",
                        // The board runs in a coroutine, so the dialog comes
                        // down first.
                        () => StartCoroutine(ColonyCrew.BoardFromEVA(scenario, eva, h)), true));
                }

            string text = habitats.Count == 0
                ? "This colony has no habitat."
                : (options.Count == 0 ? "Every habitat in this colony is full."
                                      : ("Move " + eva.vesselName + " into one of the colony's habitats."));
            // Close is added after the text is chosen, so it never counts as a move in
            // options.Count.
            options.Add(new DialogGUIButton("Close", () => { }, true));

            PopupDialog.SpawnPopupDialog(
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new MultiOptionDialog(EvaEventName, text, "Enter Colony Habitat", HighLogic.UISkin, options.ToArray()),
                false, HighLogic.UISkin, true, "");
        }

        static void OpenDialog(Part p)
        {
            var scenario = ColonyScenario.Instance;
            if (scenario == null || p == null || p.vessel == null) return;

            var options = new List<DialogGUIBase>();
            var habitats = ColonyCrew.HabitatsNear(scenario, p);

            // One button per kerbal and habitat with room: two kerbals and three open habitats
            // give six buttons.
            foreach (var k in p.protoModuleCrew.ToList())
                foreach (var hab in habitats)
                    if (ColonyCrew.HasRoom(hab))
                    {
                        var kerbal = k;
                        var h = hab;
                        options.Add(new DialogGUIButton(
                            k.name + "  ->  " + ColonyCrew.Title(hab) + " (" + hab.Crew.Count + "/" + ColonyCrew.CapacityOf(hab) + ")",
                            () => ColonyCrew.MoveToColony(p, kerbal, h), true));
                    }

            // Return buttons appear only while the part has a free seat; MoveToVessel checks the
            // seat count again when clicked, since the dialog can be stale.
            if (p.protoModuleCrew.Count < p.CrewCapacity)
                foreach (var hab in habitats)
                    foreach (var name in hab.Crew.ToList())
                    {
                        var kerbal = name;
                        var h = hab;
                        options.Add(new DialogGUIButton(
                            name + "  <-  " + ColonyCrew.Title(hab),
                            () => ColonyCrew.MoveToVessel(h, kerbal, p), true));
                    }

            string text;
            // No habitats means the vessel is outside any colony or its colony has none; options
            // empty with habitats present means nothing fits either way.
            if (habitats.Count == 0) text = "Land inside a colony's zone that has a habitat.";
            else if (options.Count == 0) text = "Nothing to move: the colony's habitats are full or empty, or " + p.partInfo.title + " has no free seat.";
            else text = "Move kerbals between " + p.partInfo.title + " and the colony's habitats.";

            // As in the EVA dialog, Close comes last so it does not affect the text chosen above.
            options.Add(new DialogGUIButton("Close", () => { }, true));

            PopupDialog.SpawnPopupDialog(
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new MultiOptionDialog(EventName, text, "Colony Crew Transfer", HighLogic.UISkin, options.ToArray()),
                false, HighLogic.UISkin, true, "");
        }
    }
}
