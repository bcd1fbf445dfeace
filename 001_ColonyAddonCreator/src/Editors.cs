/*
 * Supplies modal property-grid editors that replace a typed value with a choice from a dialog.
 * PickerEditor reads the property's standard values from its TypeConverter and passes them to a
 * PickerDialog along with Describe, which subclasses override to label each id from
 * GameCatalog.Current. It returns the picked string, or the old value on cancel. TechParentsEditor
 * edits a comma-separated list through a MultiPickerDialog instead, offering colony tech ids
 * except the node being edited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ColonyAddonCreator
{
    // Pickers for the values of a structure that are really IDs in KSP: parts, buildings and tech nodes.
    public class PickerEditor : UITypeEditor
    {
        /// <summary>
        /// Modal gives the grid an ellipsis button, which opens the dialog through EditValue.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        // How to show one of the choices. The saved value stays the raw string either way.
        protected virtual string Describe(string value) { return value; }

        protected virtual string Title { get { return "Pick a value"; } }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService svc = provider == null ? null : provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            // Without an editor service or a property descriptor there is nothing to show the
            // dialog on or read choices from, so the value is handed back unchanged.
            if (svc == null || context == null || context.PropertyDescriptor == null) return value;

            PropertyDescriptor pd = context.PropertyDescriptor;
            List<string> values = new List<string>();
            // The choices come only from the converter's standard values. If it has none, the
            // dialog gets an empty list, and null entries are skipped.
            TypeConverter conv = pd.Converter;
            if (conv != null && conv.GetStandardValuesSupported(context))
            {
                foreach (object v in conv.GetStandardValues(context))
                    if (v != null) values.Add(v.ToString());
            }

            // A value that is not a string is passed as null, so nothing starts out selected.
            using (PickerDialog dlg = new PickerDialog(Title, values, Describe, value as string))
            {
                // Any result other than OK keeps the original value, so cancelling leaves the
                // property as it was.
                return svc.ShowDialog(dlg) == DialogResult.OK ? dlg.Picked : value;
            }
        }
    }

    public class PartPickerEditor : PickerEditor
    {
        protected override string Title { get { return "Pick a part"; } }
        // The title beside the part id.
        protected override string Describe(string v)
        {
            if (string.IsNullOrEmpty(v)) return "(none)";
            string title;
            // The title is appended only when the catalog knows the id and the title differs, e.g.
            // an id and title pair gives "id   -   title", while an unknown id shows bare.
            if (GameCatalog.Current.Parts.TryGetValue(v, out title) && title != v)
                return v + "   -   " + title;
            return v;
        }
    }

    public class StructurePickerEditor : PickerEditor
    {
        protected override string Title { get { return "Pick a building"; } }
        protected override string Describe(string v)
        {
            // Scans every structure node and labels with the first whose name matches. The
            // dictionary key is shown in parentheses unless it is "ConstellationColonies".
            foreach (KeyValuePair<string, CfgNode> kv in GameCatalog.Current.StructureNodes)
                if (kv.Value.Get("name") == v)
                    return v + "   -   " + kv.Value.Get("title", v) + (kv.Key == "ConstellationColonies" ? "" : "  (" + kv.Key + ")");
            return v;
        }
    }

    public class TechPickerEditor : PickerEditor
    {
        protected override string Title { get { return "Pick a tech-tree node"; } }
        protected override string Describe(string v)
        {
            // An empty value is labelled as having no tech requirement.
            if (string.IsNullOrEmpty(v)) return "(none: always available)";
            return GameCatalog.Current.TechTitle(v);
        }
    }

    public class ColonyTechPickerEditor : PickerEditor
    {
        protected override string Title { get { return "Pick a colony tech node"; } }
        protected override string Describe(string v)
        {
            if (string.IsNullOrEmpty(v)) return "(none)";
            // The lookup also receives GameCatalog.Project, and the id is shown alone when the
            // title comes back equal to it.
            string t = GameCatalog.Current.ColonyTechTitle(v, GameCatalog.Project);
            if (t != v) return v + "   -   " + t;
            return v;
        }
    }

    // Picks one or more colony tech nodes as parents, with the title beside each id.
    public class TechParentsEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService svc = provider == null ? null : provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            if (svc == null) return value;

            // Instance is the TechDef only when the grid is showing one; otherwise self stays null
            // and no id is filtered out.
            TechDef self = context == null ? null : context.Instance as TechDef;
            List<string> ids = new List<string>(GameCatalog.Current.ColonyTechIds(GameCatalog.Project));
            // Drops the node's own id so it can't be picked as its own parent.
            ids.RemoveAll(delegate(string id) { return self != null && id == self.Id; });

            // Splits on commas, trims, and drops empty pieces, so "a, ,b" gives a and b, and a
            // null value gives an empty list.
            string[] cur = (value as string ?? "").Split(',');
            List<string> picked = new List<string>(Array.FindAll(
                Array.ConvertAll(cur, delegate(string x) { return x.Trim(); }),
                delegate(string x) { return x.Length > 0; }));
            using (MultiPickerDialog dlg = new MultiPickerDialog(
                "Parents: nodes that come before this one", ids,
                delegate(string v)
                {
                    string title = GameCatalog.Current.ColonyTechTitle(v, GameCatalog.Project);
                    // Shows "title   (id)" when a title is known, else the bare id.
                    return title != v ? title + "   (" + v + ")" : v;
                }, picked))
            {
                // Picks are joined with ", ", e.g. a and b become "a, b", which is the same form
                // the split above reads back.
                return svc.ShowDialog(dlg) == DialogResult.OK ? string.Join(", ", dlg.Picked.ToArray()) : value;
            }
        }
    }
}
