using KSP.UI.Screens.DebugToolbar.Screens;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// The cheats-window row. It sits on a clone of the game's own Infinite
    /// Electricity row, so the screen shows and hides it like a stock row --
    /// nothing here draws anything.
    /// </summary>
    public class ColonyInfiniteResourcesToggle : DebugScreenToggle
    {
        protected override void SetupValues()
        {
            // The row opens showing the cheat's current state, not the stock row's.
            SetToggle(ColonyCheats.InfiniteResources);
        }

        protected override void OnToggleChanged(bool state)
        {
            // Setting the value it already holds does nothing, so re-syncs neither log nor post a
            // message.
            if (ColonyCheats.InfiniteResources == state) return;
            ColonyCheats.InfiniteResources = state;
            Debug.Log("[ConstellationColonies] Cheat: infinite colony resources " + (state ? "on" : "off"));
            ScreenMessages.PostScreenMessage("Infinite colony resources " + (state ? "on" : "off"), 3f, ScreenMessageStyle.UPPER_LEFT);
        }
    }
}
