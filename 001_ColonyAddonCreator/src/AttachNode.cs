namespace ColonyAddonCreator
{
    using System.ComponentModel;
    using System.Globalization;

    /// <summary>
    /// One attach node, written as "node = x, y, z, dx, dy, dz": a position in half-sizes of the
    /// model's box (-1 to 1) and the way it faces.
    /// </summary>
    public class AttachNode
    {
        [Category("Position"), Description("Across, from -1 (left side) to 1 (right side).")]
        public float X { get; set; }
        [Category("Position"), Description("Up, from -1 (bottom) to 1 (top).")]
        public float Y { get; set; }
        [Category("Position"), Description("Along, from -1 (back) to 1 (front).")]
        public float Z { get; set; }
        [Category("Direction"), DisplayName("Direction X"), Description("Which way the node faces, x part.")]
        public float DirX { get; set; }
        [Category("Direction"), DisplayName("Direction Y"), Description("Which way the node faces, y part.")]
        public float DirY { get; set; }
        [Category("Direction"), DisplayName("Direction Z"), Description("Which way the node faces, z part.")]
        public float DirZ { get; set; }

        public AttachNode() { DirY = 1f; }

        public override string ToString() { return ToCfg(); }

        public string ToCfg()
        {
            return string.Join(", ", new[] { Cfg.Num(X), Cfg.Num(Y), Cfg.Num(Z), Cfg.Num(DirX), Cfg.Num(DirY), Cfg.Num(DirZ) });
        }

        /// <summary>Six numbers separated by commas; null when there are fewer or one isn't a number.</summary>
        public static AttachNode Parse(string value)
        {
            string[] parts = (value ?? "").Split(',');
            if (parts.Length < 6) return null;
            float[] v = new float[6];
            for (int i = 0; i < 6; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
            return new AttachNode { X = v[0], Y = v[1], Z = v[2], DirX = v[3], DirY = v[4], DirZ = v[5] };
        }
    }
}
