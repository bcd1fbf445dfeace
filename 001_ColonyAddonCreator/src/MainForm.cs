/*
 * Builds the editor window for a colony add-on around one shared AddonProject. The Add-on tab
 * holds text fields, each definition kind gets a list and a PropertyGrid, and below them sit the
 * Check list and a painted tech-tree preview. Fill publishes the project to GameCatalog.Project,
 * enables the controls and runs refill, the chain that each Field and Page adds to, so every tab
 * reloads from the project. Edits go straight into the project's objects. SaveFirst asks before
 * Open, Install or closing replaces or leaves a dirty project. The preview rebuilds its layout
 * from TechLayout on each paint and each click.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ColonyAddonCreator {
    /// <summary>
    /// The main window: the KSP install at the top, the open add-on in tabs, the Check list below.
    /// </summary>
    public class MainForm : Form {
        // The remembered KSP folder: one line in a small file.
        public static string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ColonyAddonCreator", "KspFolder.txt");
        // Every question and folder choice goes through these two, so they can be answered without a dialog.
        public Func<string, MessageBoxButtons, DialogResult> Ask;
        public Func<string, string> ChooseFolder = title => {
            using (var dlg = new FolderBrowserDialog { Description = title })
                return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
        };

        /// <summary>
        /// The preview's grid cell in pixels. Box draws with it and ClickTree divides by it, both
        /// with the same 10 and 30 pixel margins, so the drawing and the hit test must change
        /// together.
        /// </summary>
        const int CellW = 150, CellH = 56;
        AddonProject project;
        readonly Label ksp;
        readonly TabControl tabs;
        readonly ListBox issues;
        readonly Panel preview;
        readonly Button check, save, install;
        ListBox techList;
        PropertyGrid techGrid;
        // Puts the open project into every tab.
        Action refill = () => { };

        public MainForm() {
            Text = "Colony Add-on Creator";
            Size = new Size(1000, 760);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            // Assigned here rather than beside its field because it captures this as the message
            // box owner, which a field initializer can't use.
            Ask = (text, buttons) => MessageBox.Show(this, text, "Colony Add-on Creator", buttons);

            ksp = new Label { Name = "ksp", AutoSize = true, Padding = new Padding(8, 8, 0, 0) };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4) };
            actions.Controls.Add(Button("KSP folder...", PickKsp));
            actions.Controls.Add(Button("Open folder...", Open));
            actions.Controls.Add(check = Button("Check", Check));
            actions.Controls.Add(save = Button("Save", Save));
            actions.Controls.Add(install = Button("Install", Install));
            actions.Controls.Add(ksp);
            issues = new ListBox {
                Name = "issues", Dock = DockStyle.Bottom, Height = 150, IntegralHeight = false,
                HorizontalScrollbar = true, Font = new Font(FontFamily.GenericMonospace, 9F)
            };
            preview = new Panel { Name = "preview", Dock = DockStyle.Bottom, Height = 230, AutoScroll = true, BackColor = Color.White };
            preview.Paint += DrawTree;
            preview.MouseClick += ClickTree;

            tabs = new TabControl { Dock = DockStyle.Fill };
            var addon = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
            addon.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            addon.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The Validator's messages name this tab and these labels.
            Field(addon, "Title", p => p.Title, (p, v) => p.Title = v);
            Field(addon, "Version", p => p.Version, (p, v) => p.Version = v);
            Field(addon, "Author", p => p.Author, (p, v) => p.Author = v);
            Field(addon, "Description", p => p.Description, (p, v) => p.Description = v);
            Field(addon, "Needs Core version", p => p.MinCoreVersion, (p, v) => p.MinCoreVersion = v);
            tabs.TabPages.Add(new TabPage("Add-on") { Name = "Add-on" });
            tabs.TabPages[0].Controls.Add(addon);
            Page("Resources", () => project.Resources, () => new ResourceDef(), null);
            Page("Structures", () => project.Structures, () => new StructureDef(), o => ((StructureDef)o).Clone());
            Page("Reskins", () => project.Reskins, () => new ReskinDef(), null);
            // Added last to the tech page, the preview docks first and takes the full bottom
            // width; the list panel then docks left and the grid fills the rest.
            Page("Tech tree", () => project.Techs, () => new TechDef(), o => ((TechDef)o).Clone()).Controls.Add(preview);

            // Docking runs from the last added control: the buttons on top, the Check list below, the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(issues);
            Controls.Add(actions);
            FormClosing += (s, e) => e.Cancel = !SaveFirst();

            // Trim drops a trailing line break from the saved line before DetectKsp gets it; its
            // result is the path that Rescan scans just after.
            GameCatalog.Current.KspPath = GameCatalog.DetectKsp(File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile).Trim() : "");
            Rescan();
            // With no project yet, Fill disables the tabs and Check, Save and Install, so only the
            // two folder buttons work.
            Fill();
        }

        static Button Button(string text, Action click) {
            var b = new Button { Text = text, Name = text, AutoSize = true };
            b.Click += (s, e) => click();
            return b;
        }

        void Field(TableLayoutPanel table, string label, Func<AddonProject, string> get, Action<AddonProject, string> set) {
            bool tall = label == "Description";
            var box = new TextBox { Name = label, Anchor = AnchorStyles.Left | AnchorStyles.Right, Multiline = tall, Height = tall ? 80 : 23 };
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(box);
            // Each field adds its own reload step to refill, so Fill updates every text box
            // without knowing them; with no project the boxes show empty.
            refill += () => box.Text = project == null ? "" : get(project);
            // TextChanged also fires when refill sets the text, which writes the loaded value
            // straight back into the project.
            box.TextChanged += (s, e) => { if (project != null) set(project, box.Text); };
        }

        // One tab: the items by their ToString beside a PropertyGrid, with Add, Duplicate (when there is a clone) and Remove.
        TabPage Page(string title, Func<IList> items, Func<object> make, Func<object, object> clone) {
            var list = new ListBox { Name = "list", Dock = DockStyle.Fill, IntegralHeight = false };
            var grid = new PropertyGrid { Name = "grid", Dock = DockStyle.Fill };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(4) };
            var left = new Panel { Dock = DockStyle.Left, Width = 300 };
            // Rebuilds the list from the project and clamps the wanted index. Removing the last of
            // three items calls show(2), and Min(2, 1) selects index 1. An empty list gives Min(i,
            // -1) = -1, so nothing is selected and the grid is empty.
            Action<int> show = i => {
                list.Items.Clear();
                if (project != null) foreach (object o in items()) list.Items.Add(o);
                list.SelectedIndex = Math.Min(i, list.Items.Count - 1);
                grid.SelectedObject = list.SelectedItem;
                preview.Invalidate();
            };
            buttons.Controls.Add(Button("Add", () => { items().Add(make()); show(items().Count - 1); }));
            if (clone != null)
                buttons.Controls.Add(Button("Duplicate", () => {
                    // The clone goes right after the selected item and becomes the selection;
                    // SelectedIndex is read before show clears the list.
                    if (list.SelectedItem != null) { items().Insert(list.SelectedIndex + 1, clone(list.SelectedItem)); show(list.SelectedIndex + 1); }
                }));
            buttons.Controls.Add(Button("Remove", () => {
                // After RemoveAt, the same index picks the item that followed, or, through the
                // clamp in show, the new last one.
                if (list.SelectedIndex >= 0) { items().RemoveAt(list.SelectedIndex); show(list.SelectedIndex); }
            }));
            list.SelectedIndexChanged += (s, e) => { grid.SelectedObject = list.SelectedItem; preview.Invalidate(); };
            // Setting the item again redraws its text.
            grid.PropertyValueChanged += (s, e) => { list.Items[list.SelectedIndex] = list.SelectedItem; preview.Invalidate(); };
            refill += () => show(0);
            if (title == "Tech tree") { techList = list; techGrid = grid; }

            left.Controls.Add(list);
            left.Controls.Add(buttons);
            var page = new TabPage(title) { Name = title };
            page.Controls.Add(grid);
            page.Controls.Add(left);
            tabs.TabPages.Add(page);
            return page;
        }

        void Fill() {
            // Set before refill runs, so GameCatalog.Project matches what the tabs show.
            GameCatalog.Project = project;
            Text = "Colony Add-on Creator" + (project == null ? "" : " - " + project.FolderPath);
            foreach (Control c in new Control[] { tabs, check, save, install }) c.Enabled = project != null;
            issues.Items.Clear();
            refill();
        }

        void Rescan() {
            GameCatalog.Current.Scan();
            ksp.Text = GameCatalog.Current.KspFound ? "KSP: " + GameCatalog.Current.KspPath : "No KSP install found. Use KSP folder... to choose it.";
            preview.Invalidate();
        }

        void PickKsp() {
            string folder = ChooseFolder("The KSP folder: the one that holds GameData.");
            if (folder == null) return;
            GameCatalog.Current.KspPath = folder;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, folder);
            Rescan();
        }

        void Open() {
            // Unsaved edits are offered for saving before the project is replaced; Cancel keeps
            // the current one open.
            if (!SaveFirst()) return;
            string folder = ChooseFolder("The add-on folder. An empty folder starts a new add-on.");
            if (folder == null) return;
            project = AddonProject.Load(folder);
            Fill();
        }

        // False when the user cancels.
        bool SaveFirst() {
            if (project == null || !project.Dirty) return true;
            DialogResult r = Ask("Save the changes to " + project.FolderName + " first?", MessageBoxButtons.YesNoCancel);
            if (r == DialogResult.Yes) Save();
            // Yes saves and goes on, No goes on without saving, and Cancel returns false so the
            // caller stops.
            return r != DialogResult.Cancel;
        }

        void Save() {
            bool disable = project.OtherFiles.Count > 0 && Ask("These files hold colony nodes too, and Save writes them all into "
                + AddonProject.MainFile + ":\n\n" + string.Join("\n", project.OtherFiles)
                + "\n\nDisable them (renamed to .disabled) so the game doesn't read them twice?", MessageBoxButtons.YesNo) == DialogResult.Yes;
            // The other files go to project.Save only when the user chose Yes.
            project.Save(disable ? project.OtherFiles : null);
        }

        void Check() {
            issues.Items.Clear();
            foreach (Issue i in Validator.Check(project, GameCatalog.Current)) issues.Items.Add(i);
        }

        // Copies the add-on folder into GameData under its folder name, replacing an older copy.
        void Install() {
            // Without a found KSP there is no GameData to copy into, so Install stops before it
            // offers to save.
            if (!GameCatalog.Current.KspFound) { Ask("Choose the KSP folder first.", MessageBoxButtons.OK); return; }
            if (!SaveFirst()) return;
            // TrimEnd makes from end without a separator, so file.Substring(from.Length) below
            // starts with one: from C:\Mods\Base and file C:\Mods\Base\Parts\a.cfg give
            // \Parts\a.cfg, which is appended to the GameData path.
            string from = Path.GetFullPath(project.FolderPath).TrimEnd('\\', '/');
            string to = Path.GetFullPath(Path.Combine(GameCatalog.Current.GameDataPath, project.FolderName));
            // Installing a folder onto itself would delete it in the Replace step below, so this
            // exact path match stops first.
            if (from == to) { Ask("The add-on is already in GameData.", MessageBoxButtons.OK); return; }
            if (Directory.Exists(to)) {
                if (Ask(to + " is there already. Replace it?", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // The old copy is deleted whole, so files removed from the add-on don't stay
                // behind in GameData.
                Directory.Delete(to, true);
            }
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
                string copy = to + file.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Rescan();
            Ask("Installed in " + to + ".", MessageBoxButtons.OK);
        }

        static Rectangle Box(TechLayoutNode n) {
            // Column 2, Row 1 gives a 130 by 42 box at x 310, y 86, from 2 * 150 + 10 and 1 * 56 +
            // 30; the 30 leaves the top strip for the legend.
            return new Rectangle((int)(n.Column * CellW) + 10, (int)(n.Row * CellH) + 30, CellW - 20, CellH - 14);
        }

        // Own nodes blue, other add-ons' grey, nodes in a parent loop framed red, the selected one framed black.
        void DrawTree(object sender, PaintEventArgs e) {
            // The layout is rebuilt on every paint, so grid edits show at the next Invalidate with
            // no cached state.
            List<TechLayoutNode> nodes = TechLayout.Build(project, GameCatalog.Current);
            HashSet<string> loops = TechLayout.Loops(nodes);
            Dictionary<string, TechLayoutNode> byId = nodes.ToDictionary(n => n.Id);
            // The scroll area reaches the furthest box's right and bottom edges plus 10 pixels,
            // and is empty when there are no nodes.
            preview.AutoScrollMinSize = nodes.Count == 0 ? Size.Empty : new Size(nodes.Max(n => Box(n).Right) + 10, nodes.Max(n => Box(n).Bottom) + 10);
            Graphics g = e.Graphics;
            // AutoScrollPosition is negative once scrolled, so this shift lets everything below
            // draw in content coordinates.
            g.TranslateTransform(preview.AutoScrollPosition.X, preview.AutoScrollPosition.Y);
            g.DrawString("Blue: this add-on's nodes (click one to pick it, click an empty spot to move the picked one there). Grey: installed. Red: a parent loop.",
                Font, Brushes.DimGray, 6, 6);
            foreach (TechLayoutNode n in nodes)
                foreach (string parent in n.Parents) {
                    Rectangle a = Box(byId[parent]), b = Box(n);
                    g.DrawLine(Pens.Gray, a.Right, a.Top + a.Height / 2, b.Left, b.Top + b.Height / 2);
                }
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var red = new Pen(Color.Red, 3))
            using (var picked = new Pen(Color.Black, 3))
                foreach (TechLayoutNode n in nodes) {
                    Rectangle r = Box(n);
                    g.FillRectangle(n.Mine ? Brushes.LightSkyBlue : Brushes.Gainsboro, r);
                    // A loop frame wins over the picked frame, which wins over the plain one; a
                    // node without a Def never counts as picked.
                    g.DrawRectangle(loops.Contains(n.Id) ? red : n.Def != null && n.Def == techList.SelectedItem ? picked : Pens.DimGray, r);
                    g.DrawString(n.Title, Font, Brushes.Black, r, center);
                }
        }

        void ClickTree(object sender, MouseEventArgs e) {
            // Turns the click back into content coordinates: a click at y 50 with the view
            // scrolled 100 down (AutoScrollPosition.Y -100) gives at.Y 150.
            var at = new Point(e.X - preview.AutoScrollPosition.X, e.Y - preview.AutoScrollPosition.Y);
            TechLayoutNode hit = TechLayout.Build(project, GameCatalog.Current).FirstOrDefault(n => Box(n).Contains(at));
            var picked = techList.SelectedItem as TechDef;
            // A click on one of this add-on's nodes selects it in the list, whose
            // SelectedIndexChanged updates the grid and the preview; a click on a grey node does
            // nothing more.
            if (hit != null) { if (hit.Mine) techList.SelectedItem = hit.Def; return; }
            // With nothing picked, or with a click in the legend strip above y 30, nothing moves.
            if (picked == null || at.Y < 30) return;
            picked.AutoPosition = false;
            // Integer division picks the cell: a click at (335, 100) gives Column (335 - 10) / 150
            // = 2 and Row (100 - 30) / 56 = 1.
            picked.Column = (at.X - 10) / CellW;
            picked.Row = (at.Y - 30) / CellH;
            techGrid.Refresh();
            preview.Invalidate();
        }
    }
}
