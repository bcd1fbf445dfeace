// A stand-in for KSP's own UI that the plug-in uses: the toolbar, popup dialogs, the debug window's Cheats page.
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens;
using KSP.UI.Screens.DebugToolbar;
using KSP.UI.Screens.DebugToolbar.Screens;
using KSP.UI.Screens.DebugToolbar.Screens.Cheats;
using UnityEngine;

namespace KSP.UI.Screens
{
    /// <summary>The toolbar; it turns Ready at the first frame of a scene and then fires onGUIApplicationLauncherReady.</summary>
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        internal readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        void Awake() { Instance = this; }
        void Start()
        {
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }
        void OnDestroy()
        {
            if (Instance != this) return;
            Ready = false;
            GameEvents.onGUIApplicationLauncherUnreadifying.Fire(HighLogic.LoadedScene);
            Instance = null;
        }

        /// <summary>
        /// Only onTrue, onFalse, the scenes and the texture are kept here. onHover, onHoverOut,
        /// onEnable and onDisable are dropped and never called in this stub, unlike KSP, which
        /// calls them as the pointer enters and leaves the button and as the button is enabled or
        /// disabled.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture };
            buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton b) { buttons.Remove(b); }

        internal static AppScenes Scene =>
            HighLogic.LoadedScene == GameScenes.FLIGHT ? (MapView.MapIsEnabled ? AppScenes.MAPVIEW : AppScenes.FLIGHT)
            : HighLogic.LoadedScene == GameScenes.SPACECENTER ? AppScenes.SPACECENTER
            : HighLogic.LoadedScene == GameScenes.TRACKSTATION ? AppScenes.TRACKSTATION
            : HighLogic.LoadedScene == GameScenes.EDITOR ? AppScenes.VAB : AppScenes.NEVER;
    }

    /// <summary>A toggle button: a click calls onTrue, the next one onFalse.</summary>
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        internal ApplicationLauncher.AppScenes scenes;
        internal Texture texture;
        public bool IsOn { get; private set; }
        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall) onFalse?.Invoke(); }
        internal void Click() { if (IsOn) SetFalse(); else SetTrue(); }
    }
}

public delegate void Callback();

public class DialogGUIBase
{
    public string OptionText = "";
}
public class DialogGUIButton : DialogGUIBase
{
    public readonly Callback onOptionSelected;
    public readonly bool DismissOnSelect;
    public DialogGUIButton(string optionText, Callback onSelected, bool dismissOnSelect)
    {
        OptionText = optionText;
        onOptionSelected = onSelected;
        DismissOnSelect = dismissOnSelect;
    }
}

public class MultiOptionDialog
{
    public string name, message, title;
    public DialogGUIBase[] Options;
    public MultiOptionDialog(string name, string msg, string windowTitle, GUISkin skin, params DialogGUIBase[] options)
    {
        this.name = name; message = msg; title = windowTitle; Options = options;
    }
}

/// <summary>An open dialog: recorded (title, message, buttons) and clickable until dismissed.</summary>
public class PopupDialog
{
    internal static readonly List<PopupDialog> open = new List<PopupDialog>();
    public MultiOptionDialog dialogToDisplay;
    /// <summary>
    /// In this stub the dialog is only added to open and nothing is drawn; the anchors, skin,
    /// modality, title extras and persistAcrossScenes are all ignored. KSP instead builds and shows
    /// a dialog window from these arguments.
    /// </summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog, bool persistAcrossScenes, GUISkin skin,
        bool isModal = true, string titleExtras = "")
    {
        var p = new PopupDialog { dialogToDisplay = dialog };
        open.Add(p);
        return p;
    }
    /// <summary>
    /// Dismiss only removes the dialog from open in this stub, whereas KSP also closes and destroys
    /// the dialog's window.
    /// </summary>
    public void Dismiss() { open.Remove(this); }
}

namespace KSP.UI.Screens.DebugToolbar
{
    public class DebugScreen : MonoBehaviour
    {
        public bool isShown;
        /// <summary>The Cheats page: the parent of the cheat rows.</summary>
        internal GameObject cheats;
    }

    public class DebugScreenSpawner : MonoBehaviour
    {
        public static DebugScreenSpawner Instance;
        DebugScreen screen;
        void Awake() { Instance = this; }

        /// <summary>Shows the debug window; its Cheats page is built the first time, with the stock rows.</summary>
        internal void Show(bool on)
        {
            if (screen == null)
            {
                var go = new GameObject("DebugScreen");
                go.transform.SetParent(transform, false);
                screen = go.AddComponent<DebugScreen>();
                screen.cheats = new GameObject("Cheats");
                screen.cheats.transform.SetParent(go.transform, false);
                foreach (Type row in new[] { typeof(HackGravity), typeof(InfiniteElectricity), typeof(InfinitePropellant), typeof(NoCrashDamage) })
                {
                    var r = new GameObject(row.Name);
                    r.SetActive(false);
                    r.transform.SetParent(screen.cheats.transform, false);
                    r.AddComponent<UnityEngine.UI.Toggle>();
                    var t = (DebugScreenToggle)r.AddComponent(row);
                    t.toggle = r.GetComponent<UnityEngine.UI.Toggle>();
                    t.toggleText = r.AddComponent<UnityEngine.UI.Text>();
                    t.text = CheatOptions.Labels[row.Name];
                    r.SetActive(true);
                }
            }
            screen.isShown = on;
            screen.gameObject.SetActive(on);
        }
        internal DebugScreen Screen => screen;
    }
}

namespace KSP.UI.Screens.DebugToolbar.Screens
{
    /// <summary>A row of the debug window with a toggle: text shown, SetupValues when it starts, OnToggleChanged on a click.</summary>
    public class DebugScreenToggle : MonoBehaviour
    {
        public UnityEngine.UI.Toggle toggle;
        public UnityEngine.UI.Text toggleText;
        public string text = "";
        public bool initiallyOn;

        protected virtual void Start()
        {
            if (toggleText != null) toggleText.text = text;
            SetupValues();
            if (toggle != null) toggle.onValueChanged.AddListener(OnToggleChanged);
        }
        protected virtual void SetupValues() { SetToggle(initiallyOn); }
        protected virtual void OnToggleChanged(bool state) { }
        /// <summary>Shows a state without calling the listeners.</summary>
        protected void SetToggle(bool on) { if (toggle != null) toggle.SetIsOnWithoutNotify(on); }
        public void Set(bool on) { SetToggle(on); }
    }
}

namespace KSP.UI.Screens.DebugToolbar.Screens.Cheats
{
    public static class CheatOptions
    {
        public static bool InfiniteElectricity, InfinitePropellant, NoCrashDamage, HackGravity;
        internal static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            { "HackGravity", "Hack Gravity" }, { "InfiniteElectricity", "Infinite Electricity" },
            { "InfinitePropellant", "Infinite Propellant" }, { "NoCrashDamage", "No Crash Damage" },
        };
    }
    public class InfiniteElectricity : DebugScreenToggle
    {
        protected override void SetupValues() { SetToggle(CheatOptions.InfiniteElectricity); }
        protected override void OnToggleChanged(bool state) { CheatOptions.InfiniteElectricity = state; }
    }
    public class InfinitePropellant : DebugScreenToggle
    {
        protected override void SetupValues() { SetToggle(CheatOptions.InfinitePropellant); }
        protected override void OnToggleChanged(bool state) { CheatOptions.InfinitePropellant = state; }
    }
    public class NoCrashDamage : DebugScreenToggle
    {
        protected override void SetupValues() { SetToggle(CheatOptions.NoCrashDamage); }
        protected override void OnToggleChanged(bool state) { CheatOptions.NoCrashDamage = state; }
    }
    public class HackGravity : DebugScreenToggle
    {
        protected override void SetupValues() { SetToggle(CheatOptions.HackGravity); }
        protected override void OnToggleChanged(bool state) { CheatOptions.HackGravity = state; }
    }
}

namespace UnityEngine.UI
{
    public class Toggle : MonoBehaviour
    {
        bool on;
        public readonly Toggle.ToggleEvent onValueChanged = new ToggleEvent();
        public bool isOn { get { return on; } set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) { on = value; }
        public class ToggleEvent
        {
            readonly List<Action<bool>> listeners = new List<Action<bool>>();
            public void AddListener(Action<bool> a) { listeners.Add(a); }
            public void RemoveAllListeners() { listeners.Clear(); }
            public void Invoke(bool v) { foreach (Action<bool> a in listeners.ToList()) a(v); }
        }
    }
    public class Text : MonoBehaviour
    {
        public string text = "";
    }
}

namespace KspStandIn
{
    /// <summary>The debug window (Alt+F12 in the game): the runner opens and closes it.</summary>
    public static class DebugWindow
    {
        public static void Open() { Spawner().Show(true); }
        public static void Close() { Spawner().Show(false); }
        static DebugScreenSpawner Spawner()
        {
            if (DebugScreenSpawner.Instance == null)
            {
                var go = new GameObject("DebugScreenSpawner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<DebugScreenSpawner>();
            }
            return DebugScreenSpawner.Instance;
        }
    }

    /// <summary>Records KSP's own UI in the GUI record each Repaint, and gives it the runner's clicks by text.</summary>
    internal static class KspUiRecord
    {
        static IEnumerable<ApplicationLauncherButton> Launcher =>
            ApplicationLauncher.Instance == null || !ApplicationLauncher.Ready ? new ApplicationLauncherButton[0]
            : ApplicationLauncher.Instance.buttons.Where(b => (b.scenes & ApplicationLauncher.Scene) != 0).ToList();
        static string Name(ApplicationLauncherButton b, int i) => b.texture != null && !string.IsNullOrEmpty(b.texture.name) ? b.texture.name : "launcher " + (i + 1);
        static IEnumerable<DebugScreenToggle> Rows()
        {
            DebugScreen s = DebugScreenSpawner.Instance?.Screen;
            if (s == null || !s.isShown) return new DebugScreenToggle[0];
            return s.cheats.transform.children.Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<DebugScreenToggle>()).Where(t => t != null).ToList();
        }

        internal static void Draw()
        {
            int i = 0;
            foreach (ApplicationLauncherButton b in Launcher)
            {
                GuiRecord.Add(new GuiItem { Kind = GuiKind.Toolbar, Text = Name(b, i), Value = b.IsOn ? "True" : "False", Rect = new Rect(Screen.width - 42 * (i + 1), Screen.height - 42, 40, 40), Window = "Launcher" });
                i++;
            }
            foreach (PopupDialog p in PopupDialog.open)
            {
                MultiOptionDialog d = p.dialogToDisplay;
                GuiRecord.Add(new GuiItem { Kind = GuiKind.Window, Text = d.title, Rect = new Rect(760, 400, 400, 280), Window = d.title });
                GuiRecord.Add(new GuiItem { Kind = GuiKind.Label, Text = d.message, Rect = new Rect(770, 425, 380, 60), Window = d.title });
                float y = 490;
                foreach (DialogGUIBase o in d.Options) { GuiRecord.Add(new GuiItem { Kind = GuiKind.Button, Text = o.OptionText, Rect = new Rect(770, y, 380, 26), Window = d.title }); y += 30; }
            }
            float row = 100;
            foreach (DebugScreenToggle t in Rows())
            {
                GuiRecord.Add(new GuiItem { Kind = GuiKind.Toggle, Text = t.toggleText != null ? t.toggleText.text : t.text, Value = t.toggle != null && t.toggle.isOn ? "True" : "False", Rect = new Rect(40, row, 300, 24), Window = "Debug Toolbar" });
                row += 26;
            }
        }

        internal static bool Click(string text)
        {
            int i = 0;
            foreach (ApplicationLauncherButton b in Launcher)
                if (Name(b, i++) == text) { b.Click(); return true; }
            foreach (PopupDialog p in PopupDialog.open.ToList())
                foreach (DialogGUIButton o in p.dialogToDisplay.Options.OfType<DialogGUIButton>())
                    if (o.OptionText == text)
                    {
                        if (o.DismissOnSelect) p.Dismiss();
                        o.onOptionSelected?.Invoke();
                        return true;
                    }
            foreach (DebugScreenToggle t in Rows())
                if ((t.toggleText != null ? t.toggleText.text : t.text) == text && t.toggle != null) { t.toggle.isOn = !t.toggle.isOn; return true; }
            return false;
        }
    }
}
