/*
 * Holds one spawn point of a structure, its position and facing direction, for editing in the
 * PropertyGrid. It also converts the point to and from a SPAWN_POINT CfgNode. The defaults are the
 * origin and the direction 0, 0, 1; ToCfg leaves out a vector equal to its default, and FromCfg
 * falls back to it through Vector.
 */
namespace ColonyAddonCreator
{
    using System.ComponentModel;
    using System.Globalization;

    /// <summary>
    /// One SPAWN_POINT { name, position = x, y, z, direction = dx, dy, dz } of a structure. The
    /// position is in half-sizes of the model's box (-1 to 1).
    /// </summary>
    public class SpawnPointDef
    {
        [Description("Unique within the building, e.g. pad.")]
        public string Name { get; set; }
        [Category("Position"), Description("Across, from -1 (left side) to 1 (right side).")]
        public float X { get; set; }
        [Category("Position"), Description("Up, from -1 (bottom) to 1 (top).")]
        public float Y { get; set; }
        [Category("Position"), Description("Along, from -1 (back) to 1 (front).")]
        public float Z { get; set; }
        [Category("Direction"), DisplayName("Direction X"), Description("Which way a vessel put there faces, x part.")]
        public float DirX { get; set; }
        [Category("Direction"), DisplayName("Direction Y"), Description("Which way a vessel put there faces, y part.")]
        public float DirY { get; set; }
        [Category("Direction"), DisplayName("Direction Z"), Description("Which way a vessel put there faces, z part.")]
        public float DirZ { get; set; }

        /// <summary>
        /// Only DirZ starts at 1, so a new point faces along +Z and ToCfg writes no direction for
        /// it.
        /// </summary>
        public SpawnPointDef() { Name = "point"; DirZ = 1f; }

        public override string ToString() { return Name; }

        public CfgNode ToCfg()
        {
            CfgNode n = new CfgNode("SPAWN_POINT");
            n.Add("name", Name);
            // The position is left out only at 0, 0, 0; otherwise all three parts are written, for
            // example X 0.5 alone gives three Cfg.Num values joined by ", ".
            n.AddIf(X != 0 || Y != 0 || Z != 0, "position", Cfg.Num(X) + ", " + Cfg.Num(Y) + ", " + Cfg.Num(Z));
            n.AddIf(DirX != 0 || DirY != 0 || DirZ != 1, "direction", Cfg.Num(DirX) + ", " + Cfg.Num(DirY) + ", " + Cfg.Num(DirZ));
            return n;
        }

        public static SpawnPointDef FromCfg(CfgNode n)
        {
            SpawnPointDef s = new SpawnPointDef();
            s.Name = n.Get("name", "");
            float[] p = Vector(n.Get("position"), 0, 0, 0);
            float[] d = Vector(n.Get("direction"), 0, 0, 1);
            s.X = p[0]; s.Y = p[1]; s.Z = p[2];
            s.DirX = d[0]; s.DirY = d[1]; s.DirZ = d[2];
            return s;
        }

        // "x, y, z"; a missing or unreadable value keeps the fallback.
        static float[] Vector(string value, float x, float y, float z)
        {
            float[] v = new float[] { x, y, z };
            // A null value splits to a single part and so keeps the fallback.
            string[] parts = (value ?? "").Split(',');
            float[] read = new float[3];
            // Exactly three parts are needed: "1, 2" keeps the fallback.
            if (parts.Length != 3) return v;
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out read[i])) return v;
            return read;
        }
    }
}
