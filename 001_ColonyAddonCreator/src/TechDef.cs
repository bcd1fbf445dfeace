/*
 * Describes one tech node for editing in a property grid, and converts it to and from a
 * COLONY_TECH CfgNode. ToCfg writes a position only when auto position is off. FromCfg reads the
 * id or name, merges parent and parents entries, and turns auto position off only when the
 * position parses as two invariant-culture numbers. Clone round-trips through both, so it keeps
 * only what the config format stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Windows.Forms.Design;

namespace ColonyAddonCreator
{
    /// <summary>
    /// One tech node.
    /// COLONY_TECH { id, title, description, parent, position, icon }
    /// parent may repeat. position is grid (column, row): columns 0 to 3, rows 0 to 2.
    /// </summary>
    public class TechDef
    {
        [Category("1. Node"), Description("Unique name, no spaces. Start it with your add-on's name so it can't clash, e.g. MyPack_Greenhouses. Other add-ons use it to name this node as a parent.")]
        public string Id { get; set; }
        [Category("1. Node"), Description("Shown on the node.")]
        public string Title { get; set; }
        [Category("1. Node"), Description("Shown when the node is picked.")]
        public string Description { get; set; }
        [Category("1. Node"), Description("Nodes that come before this one, comma-separated: the Core's (like hydroponics), another add-on's, or your own. Click ... to pick from every installed node."),
            Editor(typeof(TechParentsEditor), typeof(UITypeEditor))]
        public string Parents { get; set; }
        [Category("1. Node"), Description("Optional icon (.png or .dds) in your add-on folder, shown on the node."),
            TypeConverter(typeof(IconPathConverter))]
        public string Icon { get; set; }

        [Category("2. Position"), DisplayName("Auto position"), Description("Place it one column right of its parents, in the first free row. Turn off to set Column and Row yourself, or click an empty spot in the preview.")]
        public bool AutoPosition { get; set; }
        [Category("2. Position"), Description("Grid column: 0 is the left edge. The Core's nodes use columns 0 to 3.")]
        public float Column { get; set; }
        [Category("2. Position"), Description("Grid row: 0 is the top. The Core's nodes use rows 0 to 2.")]
        public float Row { get; set; }

        public TechDef()
        {
            // Optional fields start as empty strings, so ToCfg leaves their keys out.
            Id = "NewTech"; Title = "New Tech"; Description = ""; Parents = ""; Icon = "";
            AutoPosition = true; Column = 0; Row = 0;
        }

        [Browsable(false)]
        public IEnumerable<string> ParentList
        {
            // Splits on commas, trims, and drops empties: "a, ,b" yields a and b, and a null
            // Parents yields nothing.
            get { return (Parents ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0); }
        }

        public override string ToString()
        {
            return Title + "  (" + Id + ")";
        }

        public CfgNode ToCfg()
        {
            CfgNode n = new CfgNode("COLONY_TECH");
            n.Add("id", Id).Add("title", Title);
            n.AddIf(!string.IsNullOrWhiteSpace(Description), "description", Description);
            foreach (string p in ParentList)
                n.Add("parent", p);
            // An auto-positioned node writes no position, so layout code places it from its
            // parents instead.
            n.AddIf(!AutoPosition, "position", Cfg.Num(Column) + ", " + Cfg.Num(Row));
            n.AddIf(!string.IsNullOrWhiteSpace(Icon), "icon", Icon);
            return n;
        }

        public static TechDef FromCfg(CfgNode n)
        {
            TechDef t = new TechDef();
            // Falls back to a name key, then to the default NewTech id.
            t.Id = n.Get("id", n.Get("name", t.Id));
            t.Title = n.Get("title", t.Id);
            t.Description = n.Get("description", "");
            t.Icon = n.Get("icon", "");
            // Gathers both parent and parents keys, and any value may hold a comma list: parent =
            // a with parents = b, c gives "a, b, c".
            t.Parents = string.Join(", ", n.GetAll("parent").Concat(n.GetAll("parents")).SelectMany(v => v.Split(',')).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray());
            string pos = n.Get("position");
            float c, r;
            string[] parts = (pos ?? "").Split(',');
            // Needs two numbers and ignores any further parts; if either fails to parse, auto
            // position stays on with column and row 0.
            if (parts.Length >= 2 && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out c) &&
                float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r))
            {
                t.AutoPosition = false; t.Column = c; t.Row = r;
            }
            return t;
        }

        public TechDef Clone()
        {
            // With auto position on, no position is written, so a clone of Column 2, Row 1 comes
            // back as 0, 0.
            return FromCfg(ToCfg());
        }
    }
}
