namespace ConstellationColonies
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Draws the colony's resource stocks as bars and as a compact summary line.</summary>
    public static class ResourceDisplay
    {
        /// <summary>
        /// Built once on the first draw and reused afterwards.
        /// </summary>
        private static GUIStyle labelStyle;

        public static void DrawBars(ColonyResourceStore store, float width)
        {
            DrawBars(store, width, null);
        }

        /// <summary>
        /// Draw the bars, and, where a resource's flow is known, say which way it is going
        /// and how long until it is full or empty. With no rates supplied only the bars are
        /// drawn.
        /// </summary>
        public static void DrawBars(ColonyResourceStore store, float width, IDictionary<string, double> rates)
        {
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(ColonySkin.Skin.label);
                labelStyle.fontSize = 11;
                labelStyle.alignment = TextAnchor.MiddleLeft;
                labelStyle.normal.textColor = Color.white;
            }

            foreach (var d in ColonyResourceRegistry.All)
            {
                var s = store.Get(d.Name);
                // A stock with amount but no capacity is still shown.
                if (s == null || (s.Capacity <= 0 && s.Amount <= 0)) continue;

                Rect r = GUILayoutUtility.GetRect(width, 18f, GUILayout.Width(width), GUILayout.Height(18f));
                Color old = GUI.color;

                GUI.color = new Color(0, 0, 0, 0.5f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = new Color(d.Color.r, d.Color.g, d.Color.b, 0.75f);
                // Clamp01 keeps an amount above capacity from drawing past the end of the bar.
                GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01((float)s.Fraction), r.height), Texture2D.whiteTexture);
                GUI.color = old;

                string text = " " + d.DisplayName + "   " + Format(s.Amount) + " / " + Format(s.Capacity) + " " + d.Unit;
                double rate;
                // Rates are per hour. Anything under 0.005 in size counts as steady, so neither a
                // rate nor a time is shown.
                if (rates != null && rates.TryGetValue(d.Name, out rate) && System.Math.Abs(rate) >= 0.005)
                {
                    text += "   " + (rate > 0 ? "+" : "-") + Format(System.Math.Abs(rate)) + "/h";
                    // Only worth saying when it is going somewhere.
                    double hours = rate < 0 ? s.Amount / -rate : (s.Capacity - s.Amount) / rate;
                    // Times under 0.01 h (36 s) or over 87,600 h are left out. Hours are turned
                    // into seconds for PrintTimeCompact.
                    if (hours > 0.01 && hours < 10 * 365 * 24)
                        text += (rate < 0 ? ", empty in " : ", full in ") + KSPUtil.PrintTimeCompact(hours * 3600, false);
                }
                GUI.Label(r, text, labelStyle);
                GUILayout.Space(2f);
            }
        }

        /// <summary>One line suitable for a GUI label, abbreviating the resource names.</summary>
        public static string Summary(ColonyResourceStore store)
        {
            var parts = new List<string>();
            foreach (var d in ColonyResourceRegistry.All)
            {
                var s = store.Get(d.Name);
                if (s == null) continue;
                // Leave out empty resources that KSP itself defines, to keep the summary short.
                if (s.Amount <= 0 && d.IsStock) continue;
                parts.Add(d.Abbreviation + " " + Format(s.Amount));
            }
            return string.Join("   ", parts.ToArray());
        }

        public static string Format(double v)
        {
            // Uses the current culture. For example, 123456 gives "123k", 12345 gives "12.3k",
            // 1234 gives "1234" and 9.876 gives "9.88".
            if (v >= 100000) return (v / 1000.0).ToString("0") + "k";
            if (v >= 10000) return (v / 1000.0).ToString("0.0") + "k";
            return v.ToString(v < 10 ? "0.##" : "0");
        }
    }
}
