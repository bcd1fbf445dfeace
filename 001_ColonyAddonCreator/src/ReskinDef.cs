/*
 * Holds one COLONY_RESKIN entry for editing in a property grid and converts it to and from a
 * config node. The constructor's values act as the "no change" defaults, and ToCfg writes only the
 * keys that differ from them. FromCfg reads absent keys back as those same defaults, so a
 * save-and-load round trip keeps the entry. Attach nodes travel as repeated node keys, one per
 * AttachNode.
 */
namespace ColonyAddonCreator
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Design;

    // A COLONY_RESKIN: change how an existing building (any installed structure's
    // internal name - the Core's or another add-on's) looks: a model/part, an icon, a scale,
    // a rotation, an animation, attach nodes.
    public class ReskinDef
    {
        [Category("1. Building"), Description("The building whose look this changes: any installed building's internal name (the Core's, like Workshop, or another add-on's)."), TypeConverter(typeof(StructureNameConverter)),
         Editor(typeof(StructurePickerEditor), typeof(UITypeEditor))]
        public string Structure { get; set; }

        [Category("2. New look"), TypeConverter(typeof(ModelPathConverter)), Description("Your model (.mu) in your add-on folder. Empty: keep the building's current look source.")]
        public string Model { get; set; }
        [Category("2. New look"), Description("Or an installed part to use as the look. Empty: no change."), TypeConverter(typeof(PartNameConverter)),
         Editor(typeof(PartPickerEditor), typeof(UITypeEditor))]
        public string Part { get; set; }
        [Category("2. New look"), Description("A new parts-panel icon (.png) in your add-on folder. Empty: no change."), TypeConverter(typeof(IconPathConverter))]
        public string Icon { get; set; }
        [Category("2. New look"), Description("New model scale. 0: no change (with a new Model, 1 is used).")]
        public float Scale { get; set; }
        [Category("2. New look"), Description("New extra rotation, x, y, z in degrees. Empty: no change.")]
        public string Rotation { get; set; }
        [Category("2. New look"), Description("An animation in your model to pose it with. Empty: no change.")]
        public string Animation { get; set; }
        [Category("2. New look"), Description("0 = start of that animation, 1 = end."), DisplayName("Animation time")]
        public float AnimationTime { get; set; }
        [Category("3. Attach nodes"), Description("New attach nodes for your model. Empty: keep the building's nodes."), DisplayName("Attach nodes"), TypeConverter(typeof(ListSummaryConverter))]
        public List<AttachNode> Nodes { get; set; }

        public ReskinDef()
        {
            Structure = ""; Model = ""; Part = ""; Icon = "";
            // AnimationTime starts at 1, the end of the animation, while Scale starts at 0, which
            // ToCfg treats as no change.
            Scale = 0f; Rotation = ""; Animation = ""; AnimationTime = 1f;
            Nodes = new List<AttachNode>();
        }

        public override string ToString() { return "Reskin: " + (string.IsNullOrEmpty(Structure) ? "(pick a building)" : Structure); }

        public CfgNode ToCfg()
        {
            CfgNode n = new CfgNode("COLONY_RESKIN");
            // structure is written even when empty, unlike every other key in this node.
            n.Add("structure", Structure);
            n.AddIf(!string.IsNullOrWhiteSpace(Model), "model", Model);
            n.AddIf(!string.IsNullOrWhiteSpace(Part), "part", Part);
            n.AddIf(!string.IsNullOrWhiteSpace(Icon), "icon", Icon);
            // Only positive scales are written: 0 or a negative value leaves the key out and reads
            // back as 0.
            n.AddIf(Scale > 0f, "scale", Cfg.Num(Scale));
            n.AddIf(!string.IsNullOrWhiteSpace(Rotation), "rotation", Rotation);
            n.AddIf(!string.IsNullOrWhiteSpace(Animation), "animation", Animation);
            // Written only alongside an animation, and only when it differs from 1 by more than
            // 0.0001. For example, 0.5 with Animation set gives an animationTime key; 0.5 with
            // Animation empty writes nothing and loads back as 1.
            n.AddIf(!string.IsNullOrWhiteSpace(Animation) && Math.Abs(AnimationTime - 1f) > 0.0001, "animationTime", Cfg.Num(AnimationTime));
            foreach (AttachNode a in Nodes) n.Add("node", a.ToCfg());
            return n;
        }

        public static ReskinDef FromCfg(CfgNode n)
        {
            ReskinDef r = new ReskinDef();
            r.Structure = n.Get("structure", "");
            r.Model = n.Get("model", "");
            r.Part = n.Get("part", "");
            r.Icon = n.Get("icon", "");
            r.Scale = (float)n.GetDouble("scale", 0.0);
            r.Rotation = n.Get("rotation", "");
            r.Animation = n.Get("animation", "");
            r.AnimationTime = (float)n.GetDouble("animationTime", 1.0);
            // Each node value goes through AttachNode.Parse, and values it returns null for are
            // dropped, so they are gone after the next save.
            foreach (string v in n.GetAll("node")) { AttachNode a = AttachNode.Parse(v); if (a != null) r.Nodes.Add(a); }
            return r;
        }
    }
}
