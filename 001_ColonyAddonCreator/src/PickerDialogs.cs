/*
 * Two modal dialogs let the user pick values from a list that narrows as they type in a search
 * box. MultiPickerDialog ticks any number of values, and PickerDialog chooses exactly one. Each
 * constructor builds its value and description pairs once. Fill then rebuilds the visible list
 * from those pairs on every search change, matching the typed text ignoring case. The caller reads
 * the public Picked field after the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ColonyAddonCreator {
    /// <summary>
    /// Searchable multi-select list for picking the parents of a node.
    /// </summary>
    public class MultiPickerDialog : Form {
        /// <summary>
        /// Pairs a stored value with its display text, and ToString supplies the text the list
        /// shows.
        /// </summary>
        class Item {
            public string Value, Text;
            public override string ToString() { return Text; }
        }
        /// <summary>
        /// Holds each distinct value with its description, plus any current pick that is missing
        /// from values.
        /// </summary>
        readonly List<KeyValuePair<string, string>> all;
        readonly TextBox search;
        readonly CheckedListBox list;
        readonly Label count;
        /// <summary>
        /// Starts as a copy of current and changes on each tick, whatever the filter. A pick hidden
        /// by the search therefore stays picked.
        /// </summary>
        public readonly List<string> Picked;
        /// <summary>
        /// Set while Fill repopulates the list, so ItemCheck events raised by re-adding ticked
        /// items do not change Picked.
        /// </summary>
        bool filling;

        public MultiPickerDialog(string title, List<string> values,
                                 Func<string, string> describe, List<string> current) {
            Text = title;
            Size = new Size(520, 520);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            Picked = new List<string>(current);
            all = values.Distinct().Select(v => new KeyValuePair<string, string>(v, describe(v))).ToList();
            // A current pick that is not among the offered values is kept and labelled, so it can
            // still be seen and unticked.
            foreach (var pick in current)
                if (!values.Contains(pick))
                    all.Add(new KeyValuePair<string, string>(pick, pick + "   (not installed)"));

            search = new TextBox { Dock = DockStyle.Top };
            var hint = new Label {
                Dock = DockStyle.Top, Height = 22, ForeColor = Color.DimGray,
                Text = "Type to filter. Tick every node that must come before this one."
            };
            list = new CheckedListBox { Dock = DockStyle.Fill, IntegralHeight = false, CheckOnClick = true };
            count  = new Label { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 8, 12, 0) };
            var ok      = new Button { Text = "OK", Width = 90, DialogResult = DialogResult.OK };
            var cancel  = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
            var actions = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6)
            };
            actions.Controls.Add(cancel);
            actions.Controls.Add(ok);
            // With right-to-left flow, Cancel sits rightmost, OK sits to its left, and the count
            // label sits left of both.
            actions.Controls.Add(count);
            AcceptButton = ok; CancelButton = cancel;

            search.TextChanged += (s, e) => Fill();
            list.ItemCheck += (s, e) => {
                if (filling) return;
                var it = (Item)list.Items[e.Index];
                // Removing first stops a value from being added twice. Adding it back only when
                // the new state is Checked makes an untick a plain removal.
                Picked.Remove(it.Value);
                if (e.NewValue == CheckState.Checked) Picked.Add(it.Value);
                UpdateCount();
            };

            Controls.Add(list);
            Controls.Add(hint);
            Controls.Add(search);
            Controls.Add(actions);
            Fill();
            Shown += (s, e) => search.Focus();
        }

        void UpdateCount() {
            // For example, 0 picks shows the starting-node text and 3 picks shows "3 picked".
            count.Text = Picked.Count == 0 ? "No parents: a starting node" : Picked.Count + " picked";
        }

        void Fill() {
            filling = true;
            string f = search.Text.Trim();
            list.BeginUpdate();
            list.Items.Clear();
            // An empty filter shows everything. Otherwise a pair matches on its description or its
            // raw value. The tick state comes from Picked, so earlier choices survive refiltering.
            foreach (var kv in all)
                if (f.Length == 0 || kv.Value.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                    || kv.Key.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                    list.Items.Add(new Item { Value = kv.Key, Text = kv.Value }, Picked.Contains(kv.Key));
            list.EndUpdate();
            filling = false;
            UpdateCount();
        }
    }

    /// <summary>
    /// Single-choice picker. Its Pick button has no DialogResult, so the dialog closes only through
    /// Accept, and only when an item is selected.
    /// </summary>
    public class PickerDialog : Form {
        class Item {
            public string Value, Text;
            public override string ToString() { return Text; }
        }
        readonly List<KeyValuePair<string, string>> all;
        readonly TextBox search;
        readonly ListBox list;
        public string Picked;

        public PickerDialog(string title, List<string> values, Func<string, string> describe,
                            string current) {
            Text = title;
            Size = new Size(560, 560);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);

            all = values.Distinct().Select(v => new KeyValuePair<string, string>(v, describe(v))).ToList();
            search = new TextBox { Dock = DockStyle.Top };
            var hint = new Label {
                Dock = DockStyle.Top, Height = 22, ForeColor = Color.DimGray,
                Text = "Type to filter. Enter or double-click picks."
            };
            list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            var ok      = new Button { Text = "Pick", Width = 90, DialogResult = DialogResult.None };
            var cancel  = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
            var actions = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6)
            };
            actions.Controls.Add(cancel);
            actions.Controls.Add(ok);

            search.TextChanged += (s, e) => Fill(null);
            search.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Down && list.Items.Count > 0) {
                    list.Focus();
                    // Down in the search box moves focus into the list and advances the selection,
                    // clamped to the last item. From no selection (-1) it goes to index 0.
                    list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1);
                    e.Handled = true;
                }
                // Suppressing the key press keeps Enter from also reaching the text box.
                if (e.KeyCode == Keys.Return) { Accept(); e.Handled = true; e.SuppressKeyPress = true; }
            };
            list.DoubleClick += (s, e) => Accept();
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Accept(); e.Handled = true; } };
            ok.Click += (s, e) => Accept();
            CancelButton = cancel;

            Controls.Add(list);
            Controls.Add(hint);
            Controls.Add(search);
            Controls.Add(actions);
            // The first fill preselects the current value if it is in the list.
            Fill(current);
            Shown += (s, e) => search.Focus();
        }

        void Fill(string select) {
            string f = search.Text.Trim();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var kv in all)
                if (f.Length == 0 || kv.Value.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) {
                    var it = new Item { Value = kv.Key, Text = kv.Value };
                    list.Items.Add(it);
                    if (select != null && kv.Key == select) list.SelectedItem = it;
                }
            // Falls back to the first item, so Enter always has something to pick whenever the
            // filter leaves any items.
            if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
            list.EndUpdate();
        }

        void Accept() {
            // With nothing selected, the dialog stays open and Picked is unchanged. Otherwise,
            // setting DialogResult to OK closes the modal form.
            var it = list.SelectedItem as Item;
            if (it == null) return;
            Picked = it.Value;
            DialogResult = DialogResult.OK;
        }
    }
}
