/*
 * Gives each derived window a toolbar button, a saved screen position, an input lock and a shared
 * frame with a Close button, so that derived classes only draw their contents. Start subscribes to
 * launcher and UI-visibility events, adds the button and restores the saved position; OnDestroy
 * undoes all of that and saves the position. The button's callbacks set showWindow, which Update
 * and OnGUI both read. Each frame, Update takes or releases a control lock, and OnGUI draws
 * through DrawWindow, which calls DrawContents, contains its errors and records text focus for the
 * next Update.
 */
using KSP.UI.Screens;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// Common behaviour for our small floating windows: an Application Launcher
    /// toolbar button, a draggable title bar, input locking, and a consistent
    /// close button. Derived windows only draw their own contents.
    /// </summary>
    public abstract class ColonyWindowBase : MonoBehaviour
    {
        //Keyboard control name given to any text field that must keep the input lock while it is being edited.
        protected const string TextControlName = "ConstellationColonies_text";

        /// <summary>
        /// The height of 10 is only a minimum; GUILayout.Window grows it to fit the contents.
        /// </summary>
        protected Rect windowRect = new Rect(250, 120, 320, 10);
        private ApplicationLauncherButton button;
        protected bool showWindow;
        private bool uiHidden;
        /// <summary>
        /// Comes from GetInstanceID, so two live windows never share an IMGUI window id.
        /// </summary>
        private int windowId;
        private string lockId;
        protected bool textFocused;
        /// <summary>
        /// Holds the last logged exception message, so a failure that repeats every frame is logged
        /// once rather than flooding the log.
        /// </summary>
        private string drawError;

        protected static GUIStyle warningStyle;
        protected static GUIStyle headingStyle;

        protected abstract string Title { get; }
        protected abstract ApplicationLauncher.AppScenes Scenes { get; }
        protected abstract void DrawContents();

        protected virtual float Width => 320f;

        protected virtual void Start()
        {
            windowId = GetInstanceID();
            lockId = "ConstellationColonies_" + GetType().Name;
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherUnreadifying.Add(OnLauncherUnreadifying);
            GameEvents.onHideUI.Add(OnHideUI);
            GameEvents.onShowUI.Add(OnShowUI);
            // If the launcher became ready before Start ran, its ready event will not fire again,
            // so the button is added here; the guard in AddButton stops a second button if both
            // paths run.
            if (ApplicationLauncher.Ready) AddButton();

            //Remember where each window was left on screen between sessions.
            string key = GetType().Name;
            // The clamp keeps at least 120 pixels across and 60 down on screen; for example, a
            // saved x of 1900 on a 1280 wide screen becomes 1160.
            windowRect.x = Mathf.Clamp(ColonySettings.GetFloat(key + ".x", windowRect.x), 0f, Mathf.Max(0, Screen.width - 120));
            windowRect.y = Mathf.Clamp(ColonySettings.GetFloat(key + ".y", windowRect.y), 0f, Mathf.Max(0, Screen.height - 60));
        }

        protected virtual void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherUnreadifying.Remove(OnLauncherUnreadifying);
            GameEvents.onHideUI.Remove(OnHideUI);
            GameEvents.onShowUI.Remove(OnShowUI);
            RemoveButton();
            // Without this, a window destroyed while the mouse was over it would leave game input
            // locked.
            InputLockManager.RemoveControlLock(lockId);
            ColonySettings.SetFloat(GetType().Name + ".x", windowRect.x);
            ColonySettings.SetFloat(GetType().Name + ".y", windowRect.y);
            ColonySettings.Save();
        }

        private void OnHideUI() { uiHidden = true; }
        private void OnShowUI() { uiHidden = false; }
        protected bool UIHidden => uiHidden;

        private void AddButton()
        {
            if (button != null || ApplicationLauncher.Instance == null) return;
            button = ApplicationLauncher.Instance.AddModApplication(
                () => showWindow = true,
                () => showWindow = false,
                null, null, null, null,
                Scenes,
                ColonyIcons.Toolbar);
        }

        /// <summary>
        /// Drops the reference when the launcher goes away, so AddButton can add a new button the
        /// next time the ready event fires.
        /// </summary>
        private void OnLauncherUnreadifying(GameScenes scene) { RemoveButton(); }

        private void RemoveButton()
        {
            if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }

        protected void CloseWindow()
        {
            // Switching the button off runs its off callback, which clears showWindow and keeps
            // the button's state matching the window.
            if (button != null) button.SetFalse(true);
            else showWindow = false;
        }

        protected virtual void Update()
        {
            bool want = false;
            if (showWindow && !uiHidden)
            {
                // Input.mousePosition counts y up from the bottom, while GUI rects count down from
                // the top, so y is flipped.
                Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                // textFocused is set in the previous DrawWindow, which keeps the lock while typing
                // even if the mouse leaves the window.
                want = MouseOverUI(mouse) || textFocused;
            }
            // A nonzero result means a lock under this id is already set.
            bool have = InputLockManager.GetControlLock(lockId) != 0;
            if (want && !have)
            {
                InputLockManager.SetControlLock(ControlTypes.EDITOR_LOCK, lockId);
            }
            else if (!want && have)
            {
                InputLockManager.RemoveControlLock(lockId);
            }
        }

        /// <summary>
        /// Derived windows that draw outside windowRect can widen the area that takes the lock.
        /// </summary>
        protected virtual bool MouseOverUI(Vector2 mouse)
        {
            return windowRect.Contains(mouse);
        }

        protected virtual void OnGUI()
        {
            if (!showWindow || uiHidden) return;
            //Reset all the colours before drawing ourselves, so nothing we draw is
            //tinted by leftovers from something else...
            ColonySkin.GuiColors saved = ColonySkin.ResetColors();
            try
            {
                GUI.skin = ColonySkin.Skin;
                KeepOnScreen(ref windowRect);
                // The returned rect includes drags and layout resizing, so storing it is what
                // makes a move stick.
                windowRect = GUILayout.Window(windowId, windowRect, DrawWindow, Title, GUILayout.Width(Width));
            }
            finally
            {
                ColonySkin.Restore(saved);
            }
        }

        /// <summary>Stops a window being dragged or left off screen after the game window
        /// is resized, or being given a corrupt size.</summary>
        protected static void KeepOnScreen(ref Rect r)
        {
#pragma warning disable 1718
            bool finite = r.x == r.x && r.y == r.y && !float.IsInfinity(r.x) && !float.IsInfinity(r.y);
#pragma warning restore 1718
            if (!finite)
            {
                r.x = 250; r.y = 120;
            }
            // A NaN width becomes 320, and any width is then clamped between 120 and the screen
            // width.
            r.width = Mathf.Clamp(r.width == r.width ? r.width : 320f, 120f, Mathf.Max(120, Screen.width));
            if (r.height != r.height || r.height > Screen.height || r.height < 0f) r.height = 10f;
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0, Screen.width - 120));
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0, Screen.height - 60));
        }

        private void DrawWindow(int id)
        {
            try
            {
                DrawContents();
            }
            catch (ExitGUIException) { throw; }
            catch (System.Exception ex)
            {
                if (drawError != ex.Message)
                {
                    drawError = ex.Message;
                    Debug.LogError("[ConstellationColonies] " + Title + " window failed to draw: " + ex);
                }
                GUILayout.Label("Something went wrong drawing this window. Details are in KSP.log.", WarningStyle);
            }

            // Read after the contents are drawn, so it reflects this frame's focus for Update to
            // use.
            textFocused = GUI.GetNameOfFocusedControl() == TextControlName;

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(80)))
            {
                CloseWindow();
            }
            GUILayout.EndHorizontal();

            // Called last, so the Close button and the contents get their clicks before a drag
            // starts.
            GUI.DragWindow();
        }

        protected static GUIStyle WarningStyle
        {
            get
            {
                // Built once and shared by every window, since the field is static.
                if (warningStyle == null)
                {
                    warningStyle = new GUIStyle(ColonySkin.Skin.label);
                    warningStyle.normal.textColor = ColonySkin.Warning;
                    warningStyle.wordWrap = true;
                }
                return warningStyle;
            }
        }

        protected static GUIStyle HeadingStyle
        {
            get
            {
                if (headingStyle == null)
                {
                    headingStyle = new GUIStyle(ColonySkin.Skin.label);
                    headingStyle.fontStyle = FontStyle.Bold;
                    headingStyle.normal.textColor = ColonySkin.Text;
                    headingStyle.fontSize = 14;
                }
                return headingStyle;
            }
        }
    }
}
