/*
 * Builds one shared IMGUI skin and caches it, along with a dynamic OS font and a set of textures
 * drawn in code. The Skin getter calls Build, which clones HighLogic.Skin and restyles windows,
 * boxes, buttons, toggles, labels, text fields, sliders, scrollbars and scroll views with textures
 * from Panel, RoundRect, Circle and Solid. Each texture passes through Keep, so Lost can find a
 * destroyed one and trigger a full rebuild that also bumps Generation. ResetColors and Restore
 * form a pair around drawing code: they save the three GUI tint colours, set them to white, and
 * later put them back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    /// <summary>
    /// The rounded, translucent look used by the mod's own windows.
    ///
    /// Generation counts rebuilds, so anything cached against this skin can
    /// tell when it has been rebuilt.
    /// </summary>
    public static class ColonySkin
    {
        /// <summary>
        /// Text and Outline are also used inside Build; Outline colours the panel border and the
        /// hovered button edge.
        /// </summary>
        public static readonly Color Text = new Color(1f, 1f, 1f, 0.95f);
        public static readonly Color DimText = new Color(1f, 1f, 1f, 0.6f);
        public static readonly Color Outline = new Color(1f, 1f, 1f, 0.85f);
        public static readonly Color Warning = new Color(1f, 0.78f, 0.55f, 1f);

        /// <summary>
        /// Set only by the Skin getter, and held until Lost reports a destroyed part.
        /// </summary>
        private static UnityEngine.GUISkin skin;
        private static UnityEngine.Font font;
        /// <summary>
        /// Every texture Build makes is added here through Keep. Lost scans this list, and the Skin
        /// getter destroys and clears it before each rebuild.
        /// </summary>
        private static readonly List<Texture2D> made = new List<Texture2D>();

        /// <summary>
        /// Starts at 0 and becomes 1 on the first Skin access. A cache that stored the value it saw
        /// can compare it to detect a rebuild.
        /// </summary>
        public static int Generation;

        // Helvetica first: on a Mac that's Helvetica Neue. Windows and Linux
        // don't have it, so Arial follows.
        private static readonly string[] FontNames = { "Helvetica", "Helvetica Neue", "HelveticaNeue", "Arial" };

        /// <summary>
        /// Snapshot returned by ResetColors and handed back to Restore.
        /// </summary>
        public struct GuiColors
        {
            public Color Color;
            public Color Background;
            public Color Content;
        }

        /// <summary>
        /// HideAndDontSave keeps the texture out of saved scenes and stops Unity from unloading it
        /// on scene changes, so it lives until destroyed. Registering it lets Lost notice if it is
        /// destroyed anyway.
        /// </summary>
        private static Texture2D Keep(Texture2D texture)
        {
            texture.hideFlags = HideFlags.HideAndDontSave;
            made.Add(texture);
            return texture;
        }

        /// <summary>
        /// Relies on Unity's overloaded null check, which is true for destroyed objects. Skin only
        /// calls this after checking that skin is not null, so skin.font can be read here.
        /// </summary>
        private static bool Lost()
        {
            if (font == null || skin.font == null)
            {
                return true;
            }

            // A single destroyed texture is enough to rebuild the whole skin.
            for (int i = 0; i < made.Count; i++)
            {
                if (made[i] == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Save GUI.color, backgroundColor and contentColor and set them all
        /// to white, so whatever was set before doesn't tint what's drawn next.
        /// </summary>
        public static GuiColors ResetColors()
        {
            GuiColors saved = new GuiColors();
            saved.Color = UnityEngine.GUI.color;
            saved.Background = UnityEngine.GUI.backgroundColor;
            saved.Content = UnityEngine.GUI.contentColor;

            // White multiplies to no change, so styles draw in their own colours until Restore.
            UnityEngine.GUI.color = Color.white;
            UnityEngine.GUI.backgroundColor = Color.white;
            UnityEngine.GUI.contentColor = Color.white;
            return saved;
        }

        /// <summary>
        /// Call after drawing with the value ResetColors returned, so the caller's tint comes back.
        /// </summary>
        public static void Restore(GuiColors saved)
        {
            UnityEngine.GUI.color = saved.Color;
            UnityEngine.GUI.backgroundColor = saved.Background;
            UnityEngine.GUI.contentColor = saved.Content;
        }

        /// <summary>
        /// Created on first access at size 13 and again whenever the field reads as null. Unity
        /// takes the first name in FontNames that the OS has.
        /// </summary>
        public static Font Font
        {
            get
            {
                if (font == null)
                {
                    font = Font.CreateDynamicFontFromOSFont(FontNames, 13);
                    font.hideFlags = HideFlags.HideAndDontSave;

                    // The log only checks whether any installed font name starts with "Helvetica",
                    // so a system with only Helvetica Neue also logs "Helvetica". It reports that
                    // guess, not the font Unity actually picked.
                    String[] names = Font.GetOSInstalledFontNames();
                    bool helvetica = false;
                    foreach (string name in names)
                    {
                        if (name.StartsWith("Helvetica"))
                        {
                            helvetica = true;
                            break;
                        }
                    }
                    Debug.Log("[ConstellationColonies] UI font: " + (helvetica ? "Helvetica" : "Arial (Helvetica isn't installed)"));
                }
                return font;
            }
        }

        public static GUISkin Skin
        {
            get
            {
                // Lost runs only when skin is not null, because of the short-circuit.
                if (skin == null || Lost())
                {
                    // Build refills the list through Keep. Old entries would be destroyed
                    // textures, and Lost() would then return true on every access. What is left of
                    // the old skin is destroyed, so it doesn't stay in memory.
                    foreach (Texture2D t in made) if (t != null) UnityEngine.Object.Destroy(t);
                    if (skin != null) UnityEngine.Object.Destroy(skin);
                    made.Clear();
                    skin = Build();
                    // Incremented after Build returns, so any cache that sees the new number also
                    // sees the new skin.
                    ++Generation;
                    skin.hideFlags = HideFlags.HideAndDontSave;
                }
                return skin;
            }
        }

        private static GUISkin Build()
        {
            // Works on a copy so the stock skin is left unchanged. Each style below is copied with
            // new GUIStyle before it is edited, and keeps whatever it doesn't override.
            GUISkin built = UnityEngine.Object.Instantiate(HighLogic.Skin);
            built.name = "ConstellationColoniesSkin";
            built.font = Font;

            // Corner radii stay below the matching RectOffset borders (panel 10 under 12, buttons
            // 6 under 7, fields 5 under 6), so nine-slice stretching leaves the rounded corners
            // and outline intact.
            Texture2D panel = Panel(64, 10);
            Texture2D normal = RoundRect(32, 6, new Color(1f, 1f, 1f, 0.05f), new Color(1f, 1f, 1f, 0.05f), new Color(1f, 1f, 1f, 0.7f), 1);
            Texture2D hover = RoundRect(32, 6, new Color(1f, 1f, 1f, 0.16f), new Color(1f, 1f, 1f, 0.12f), Outline, 1);
            Texture2D pressed = RoundRect(32, 6, new Color(1f, 1f, 1f, 0.92f), new Color(0.85f, 0.85f, 0.87f, 0.92f), Color.white, 1);
            Texture2D field = RoundRect(32, 5, new Color(0f, 0f, 0f, 0.35f), new Color(0f, 0f, 0f, 0.3f), new Color(1f, 1f, 1f, 0.6f), 1);
            Texture2D fieldFocus = RoundRect(32, 5, new Color(0f, 0f, 0f, 0.45f), new Color(0f, 0f, 0f, 0.4f), Color.white, 1);
            Texture2D track = RoundRect(16, 2, new Color(1f, 1f, 1f, 0.35f), new Color(1f, 1f, 1f, 0.35f), new Color(1f, 1f, 1f, 0f), 0);
            Texture2D thumb = Circle(16, Color.white);
            Texture2D bar = RoundRect(12, 4, new Color(1f, 1f, 1f, 0.45f), new Color(1f, 1f, 1f, 0.45f), new Color(1f, 1f, 1f, 0f), 0);
            // A 1x1 transparent texture that hides scrollbar tracks and scroll view backgrounds.
            Texture2D nothing = Solid(new Color(0f, 0f, 0f, 0f));

            built.window = new GUIStyle(built.window);
            SetBackground(built.window, panel, panel);
            built.window.border = new RectOffset(12, 12, 12, 12);
            // Top padding of 30 leaves a title strip. The -22 content offset lifts the title text
            // up into that strip.
            built.window.padding = new RectOffset(12, 12, 30, 12);
            built.window.contentOffset = new Vector2(0f, -22f);
            built.window.alignment = TextAnchor.UpperCenter;
            built.window.fontStyle = FontStyle.Bold;
            built.window.fontSize = 14;
            SetText(built.window, Text, Text);

            built.box = new GUIStyle(built.box);
            SetBackground(built.box, panel, panel);
            built.box.border = new RectOffset(12, 12, 12, 12);
            built.box.padding = new RectOffset(8, 8, 6, 6);
            built.box.fontSize = 12;
            SetText(built.box, Text, Text);

            built.button = new GUIStyle(built.button);
            built.button.normal.background = normal;
            built.button.hover.background = hover;
            built.button.focused.background = hover;
            built.button.active.background = pressed;
            // All "on" states use the pressed texture, so a selected toggle looks like a held
            // button.
            built.button.onNormal.background = pressed;
            built.button.onHover.background = pressed;
            built.button.onActive.background = pressed;
            built.button.onFocused.background = pressed;
            built.button.border = new RectOffset(7, 7, 7, 7);
            built.button.padding = new RectOffset(8, 8, 5, 5);
            built.button.margin = new RectOffset(3, 3, 3, 3);
            built.button.fontSize = 12;
            built.button.alignment = TextAnchor.MiddleCenter;
            // Dark text sits on the light pressed and on-state textures. Active is set dark
            // separately because SetText gives active the normal colour.
            SetText(built.button, Text, new Color(0.08f, 0.09f, 0.1f, 1f));
            built.button.active.textColor = new Color(0.08f, 0.09f, 0.1f, 1f);

            // Copied from the finished button style, so toggles look and behave like buttons.
            built.toggle = new GUIStyle(built.button);

            built.label = new GUIStyle(built.label);
            built.label.fontSize = 12;
            built.label.wordWrap = true;
            built.label.padding = new RectOffset(2, 2, 2, 2);
            SetText(built.label, Text, Text);

            built.textField = new GUIStyle(built.textField);
            SetBackground(built.textField, field, fieldFocus);
            built.textField.focused.background = fieldFocus;
            built.textField.border = new RectOffset(6, 6, 6, 6);
            built.textField.padding = new RectOffset(6, 6, 4, 4);
            built.textField.fontSize = 12;
            SetText(built.textField, Text, Text);

            // Copied from the finished text field, so multi-line areas match single-line ones.
            built.textArea = new GUIStyle(built.textField);

            // A thin rounded track with a round thumb riding on it.
            built.horizontalSlider = new GUIStyle(built.horizontalSlider);
            SetBackground(built.horizontalSlider, track, track);
            built.horizontalSlider.border = new RectOffset(2, 2, 0, 0);
            // Track 4 high, thumb 14 high: the -5 margin and 5 overflow shift the thumb by
            // (14-4)/2 = 5 to centre it on the track.
            built.horizontalSlider.fixedHeight = 4f;
            built.horizontalSlider.margin = new RectOffset(6, 6, 9, 9);
            built.horizontalSlider.padding = new RectOffset(0, 0, 0, 0);

            built.horizontalSliderThumb = new GUIStyle(built.horizontalSliderThumb);
            SetBackground(built.horizontalSliderThumb, thumb, thumb);
            built.horizontalSliderThumb.fixedWidth = 14f;
            built.horizontalSliderThumb.fixedHeight = 14f;
            built.horizontalSliderThumb.border = new RectOffset(0, 0, 0, 0);
            built.horizontalSliderThumb.margin = new RectOffset(0, 0, -5, 0);
            built.horizontalSliderThumb.overflow = new RectOffset(0, 0, 5, -5);

            built.verticalScrollbar = new GUIStyle(built.verticalScrollbar);
            SetBackground(built.verticalScrollbar, nothing, nothing);
            // Scrollbar tracks are 8 wide or high and their thumbs are 6, so the thumbs sit inside
            // the invisible track.
            built.verticalScrollbar.fixedWidth = 8f;

            built.verticalScrollbarThumb = new GUIStyle(built.verticalScrollbarThumb);
            SetBackground(built.verticalScrollbarThumb, bar, bar);
            built.verticalScrollbarThumb.border = new RectOffset(4, 4, 4, 4);
            built.verticalScrollbarThumb.fixedWidth = 6f;

            built.horizontalScrollbar = new GUIStyle(built.horizontalScrollbar);
            SetBackground(built.horizontalScrollbar, nothing, nothing);
            built.horizontalScrollbar.fixedHeight = 8f;

            built.horizontalScrollbarThumb = new GUIStyle(built.horizontalScrollbarThumb);
            SetBackground(built.horizontalScrollbarThumb, bar, bar);
            built.horizontalScrollbarThumb.border = new RectOffset(4, 4, 4, 4);
            built.horizontalScrollbarThumb.fixedHeight = 6f;

            built.scrollView = new GUIStyle(built.scrollView);
            SetBackground(built.scrollView, nothing, nothing);

            // A style's own non-null font overrides the skin font, and the copied stock styles may
            // carry one, so the font is set on each text style.
            foreach (GUIStyle style in new GUIStyle[] { built.window, built.box, built.button, built.toggle, built.label, built.textField, built.textArea })
            {
                style.font = Font;
            }

            return built;
        }

        /// <summary>
        /// The normal state gets the first texture, and the other seven states all get the second.
        /// </summary>
        private static void SetBackground(GUIStyle st, Texture2D normal, Texture2D other)
        {
            st.normal.background = normal;
            st.hover.background = other;
            st.active.background = other;
            st.focused.background = other;
            st.onNormal.background = other;
            st.onHover.background = other;
            st.onActive.background = other;
            st.onFocused.background = other;
        }

        /// <summary>
        /// The four off states take the normal colour, and the four on states take the on colour.
        /// </summary>
        private static void SetText(GUIStyle st, Color normal, Color on)
        {
            st.normal.textColor = normal;
            st.hover.textColor = normal;
            st.active.textColor = normal;
            st.focused.textColor = normal;
            st.onNormal.textColor = on;
            st.onHover.textColor = on;
            st.onActive.textColor = on;
            st.onFocused.textColor = on;
        }

        /// <summary>
        /// A 1x1 texture; stretched, it fills any rect with one colour.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            return Keep(t);
        }

        /// <summary>
        /// A rounded panel: a dark vertical gradient with a little noise and
        /// a light outline.
        /// </summary>
        private static Texture2D Panel(int size, int radius)
        {
            // The fixed seed gives the same noise on every rebuild, so the panel looks the same
            // each time.
            System.Random random = new System.Random(1234);
            Color bottom = new Color(0.30f, 0.31f, 0.33f, 0.80f);
            Color top = new Color(0.18f, 0.19f, 0.21f, 0.84f);

            Texture2D t = new Texture2D(size, size, TextureFormat.ARGB32, false);
            t.wrapMode = TextureWrapMode.Clamp;

            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    // Row 0 is a texture's bottom row, so it gets bottom and row size-1 gets top, as
                    // in RoundRect; size must be at least 2. With size 1 this divides 0 by 0.
                    Color fill = Color.Lerp(bottom, top, (float)y / (size - 1));
                    // Noise lies within ±0.015 per channel and is applied equally to r, g and b,
                    // so the panel speckles in brightness only.
                    float noise = (float)(random.NextDouble() - 0.5) * 0.03f;
                    fill = new Color(fill.r + noise, fill.g + noise, fill.b + noise, fill.a);
                    t.SetPixel(x, y, Shade(x, y, size, radius, fill, Outline, 1));
                }
            }

            t.Apply();
            return Keep(t);
        }

        /// <summary>
        /// Row 0 gets fillBottom and row size-1 gets fillTop. As in Panel, size must be at least 2.
        /// </summary>
        private static Texture2D RoundRect(int size, int radius, Color fillTop, Color fillBottom, Color outline, int outlineWidth)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.ARGB32, false);
            t.wrapMode = TextureWrapMode.Clamp;

            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    Color fill = Color.Lerp(fillBottom, fillTop, (float)y / (size - 1));
                    t.SetPixel(x, y, Shade(x, y, size, radius, fill, outline, outlineWidth));
                }
            }

            t.Apply();
            return Keep(t);
        }

        /// <summary>
        /// Finds a signed distance inside a rounded square. Clamping the pixel centre into the
        /// inner square (radius..size-radius) gives the nearest corner-circle centre. Example: size
        /// 32, radius 6, pixel (0,0): the centre is 0.5, clamped to 6, dist = 6-√(2·5.5²) ≈ -1.78,
        /// so it is transparent. Pixel (16,0): dist = 6-5.5 = 0.5, so it gets the outline at half
        /// alpha.
        /// </summary>
        private static Color Shade(int x, int y, int size, int radius, Color fill, Color outline, int outlineWidth)
        {
            float px = x + 0.5f;
            float py = y + 0.5f;
            float cx = Mathf.Clamp(px, radius, size - radius);
            float cy = Mathf.Clamp(py, radius, size - radius);
            float dist = radius - Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));

            if (radius == 0)
            {
                // With no rounding, the distance is to the nearest edge; pixel 0 gives 0.5.
                dist = Mathf.Min(Mathf.Min(px, size - px), Mathf.Min(py, size - py));
            }

            if (dist <= 0f)
            {
                return new Color(0f, 0f, 0f, 0f);
            }

            // Fades edges over one pixel: anything at least 1 unit inside is fully opaque.
            float alpha = Mathf.Clamp01(dist);
            // The band within outlineWidth of the edge gets the outline colour, and the rest gets
            // the fill.
            Color color = (outlineWidth > 0 && dist <= outlineWidth) ? outline : fill;
            return new Color(color.r, color.g, color.b, color.a * alpha);
        }

        /// <summary>
        /// r is size/2, so 16 gives 8. Edge pixels fade over one pixel the same way Shade does, but
        /// without an outline.
        /// </summary>
        private static Texture2D Circle(int size, Color c)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.ARGB32, false);
            float r = size / 2f;

            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    float dist = r - Mathf.Sqrt((x + 0.5f - r) * (x + 0.5f - r) + (y + 0.5f - r) * (y + 0.5f - r));
                    t.SetPixel(x, y, new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(dist)));
                }
            }

            t.Apply();
            return Keep(t);
        }
    }
}
