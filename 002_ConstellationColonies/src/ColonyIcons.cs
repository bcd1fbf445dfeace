/*
 * Procedurally rasterises every UI texture the mod shows: the toolbar and map glyph, seat markers,
 * vessel-part icons and menu pictograms. Each texture is drawn pixel by pixel on first request and
 * then cached, either in a static field or in a dictionary keyed by shape or menu key. Part icons
 * use shaded grey pixels; the other textures are white with varying alpha so that GUI.color can
 * tint them. Callers only ever use the public getters. HideAndDontSave keeps each cached texture
 * out of the hierarchy and stops unused-asset cleanup from unloading it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    // Hand-drawn UI pictograms.
    public static class ColonyIcons
    {
        /// <summary>
        /// Cached textures, each null until its getter first draws it.
        /// </summary>
        private static Texture2D toolbar;
        private static Texture2D map;
        private static Texture2D structure;
        private static Texture2D seatFull;
        private static Texture2D seatEmpty;

        /// <summary>
        /// Keyed by shape name; entries are added on first use and never removed.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> partIcons = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Texture2D> menuIcons = new Dictionary<string, Texture2D>();

        /// <summary>
        /// At 38 pixels the glyph canvas maps one unit to one pixel, and the transparent background
        /// means no disc is drawn behind it.
        /// </summary>
        public static Texture2D Toolbar { get { if (toolbar == null) toolbar = Draw(38, Color.white, new Color(0, 0, 0, 0)); return toolbar; } }

        // Pictogram stamped on planets by the map view icons.
        public static Texture2D Map
        {
            // At 32 pixels each glyph unit is about 0.84 pixels, with a dark, mostly opaque disc
            // filling the square behind the white glyph.
            get { if (map == null) map = Draw(32, Color.white, new Color(0.05f, 0.08f, 0.12f, 0.85f)); return map; }
        }

        // A seat pictogram, filled or outlined. Drawn once and cached.
        public static Texture2D Seat(bool full)
        {
            if (full) { if (seatFull == null) seatFull = DrawSeat(true); return seatFull; }
            if (seatEmpty == null) seatEmpty = DrawSeat(false);
            return seatEmpty;
        }

        /// <summary>
        /// Texture rows count up from the bottom, so the back rises above the cushion and the two
        /// poles hang below it as legs; back is x 7–11, y 11–28, cushion x 7–25, y 11–16.
        /// </summary>
        private static Texture2D DrawSeat(bool full)
        {
            Texture2D t = new Texture2D(32, 32, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    bool back = x >= 7 && x <= 11 && y >= 11 && y <= 28;
                    bool cushion = x >= 7 && x <= 25 && y >= 11 && y <= 16;
                    bool pole = ((x >= 8 && x <= 10) || (x >= 22 && x <= 24)) && y >= 3 && y <= 10;
                    bool shape = back || cushion || pole;
                    bool edge = false;
                    // In outline mode a shape pixel survives only if one of its four neighbours is
                    // outside back and cushion. For example, (7,14) has (6,14) outside and is
                    // kept, while (9,14) is enclosed and becomes transparent.
                    if (shape && !full)
                    {
                        // Outline: shape pixels next to empty space.
                        edge = !InSeat(x - 1, y) || !InSeat(x + 1, y) || !InSeat(x, y - 1) || !InSeat(x, y + 1);
                        // Poles lie outside InSeat, so they are drawn solid even in the outline
                        // version.
                        if (pole) edge = true;
                    }
                    // Filled seats are fully opaque; outline pixels use 0.85 alpha. RGB stays
                    // white so GUI.color can tint either version.
                    float alpha = full ? (shape ? 1f : 0f) : (edge ? 0.85f : 0f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Covers only the back and the cushion, so the outline test treats the poles as empty
        /// space.
        /// </summary>
        private static bool InSeat(int x, int y)
        {
            return (x >= 7 && x <= 11 && y >= 11 && y <= 28)
                || (x >= 7 && x <= 25 && y >= 11 && y <= 16);
        }

        // Anything that reads as a building keeps the building pictogram;
        // vehicles get the icon of the part the player actually places.
        public static Texture2D ForShape(string shape)
        {
            // A structure's own definition icon is used when present; otherwise every structure
            // shares one generic 64-pixel glyph.
            if (ColonyObjectFactory.IsStructure(shape))
            {
                StructureDefinition def = ColonyObjectFactory.StructureFor(shape);
                if (def != null && def.IconTexture != null) return def.IconTexture;
                if (structure == null) structure = Draw(64, Color.white, new Color(0, 0, 0, 0));
                return structure;
            }
            return Part(shape);
        }

        // Vessel icons are drawn once from the shape's own geometry and cached.
        public static Texture2D Part(string shape)
        {
            Texture2D t;
            // The null test also catches a cached texture that Unity has since destroyed, which is
            // then redrawn.
            if (partIcons.TryGetValue(shape, out t) && t != null) return t;
            t = new Texture2D(64, 64, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    t.SetPixel(x, y, PartPixel(shape, x + 0.5f, y + 0.5f));
            t.Apply();
            // Shapes PartPixel doesn't know still get a cached, fully transparent texture.
            partIcons[shape] = t;
            return t;
        }

        /// <summary>
        /// Returns the colour of one point in a 64-unit design grid centred on (32,32); body, shade
        /// and deep are three grey levels giving lit, half-lit and dark faces.
        /// </summary>
        private static Color PartPixel(string shape, float x, float y)
        {
            Color body = new Color(1f, 1f, 1f, 1f);
            Color shade = new Color(0.72f, 0.72f, 0.72f, 1f);
            Color deep = new Color(0.45f, 0.45f, 0.45f, 1f);
            Color clear = new Color(0, 0, 0, 0);
            switch (shape)
            {
                case "Baseplate":
                case "Long plate":
                {
                    // Baseplate is a 48×48 square and Long plate is 28×56. The outer 3 units form
                    // a dark rim.
                    float hw = shape == "Baseplate" ? 24f : 14f;
                    float hh = shape == "Baseplate" ? 24f : 28f;
                    float dx = Mathf.Abs(x - 32), dy = Mathf.Abs(y - 32);
                    if (dx > hw || dy > hh) return clear;
                    if (dx > hw - 3 || dy > hh - 3) return deep;
                    // Dots 2.5 units square repeat every 8 units. For example, x = 28.5 gives
                    // Repeat(0.5, 8) = 0.5, which is inside a dot, while x = 32.5 gives 4.5, which
                    // is plain body.
                    bool grid = Mathf.Repeat(x - 32 + 4, 8) < 2.5f && Mathf.Repeat(y - 32 + 4, 8) < 2.5f;
                    return grid ? shade : body;
                }
                case "Cube":
                {
                    // An isometric cube, light from the left.
                    float dx = x - 32, dy = y - 44;
                    // The top is a diamond 44 wide by 22 high, centred at y = 44. The side faces
                    // start at its lower edge and run 26 units down. At dx = 0 they span y = 33
                    // down to y = 7; the left face is lighter.
                    float rise = -11 * (1 - Mathf.Abs(dx) / 22);
                    // At |dx| = 22, rise is 0, so the side faces start at the diamond's corner
                    // height y = 44 and reach down to y = 18.
                    if (Mathf.Abs(dx) > 22) return clear;
                    bool top = Mathf.Abs(dx) / 22 + Mathf.Abs(dy) / 11 <= 1;
                    if (top) return body;
                    if (dy <= rise && dy >= rise - 26) return dx < 0 ? shade : deep;
                    return clear;
                }
                case "Cylinder":
                {
                    float dx = x - 32;
                    if (Mathf.Abs(dx) > 18) return clear;
                    // Cap is the half-height of an ellipse 36 wide. It is 6 at the centre and 0 at
                    // |dx| = 18, so the top is an oval around y = 46.
                    float cap = Mathf.Sqrt(Mathf.Max(0, 1 - (dx / 18) * (dx / 18))) * 6;
                    if (y >= 46 - cap && y <= 46 + cap) return body;
                    // The sides run from y = 46 down to a lower edge curved by the same cap
                    // amount, with a light band left of −6 and a dark band right of 8.
                    if (y >= 14 - cap && y < 46) return dx < -6 ? shade : dx > 8 ? deep : body;
                    return clear;
                }
                case "Sphere":
                {
                    float dx = x - 32, dy = y - 32;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > 22) return clear;
                    // Light rises toward the upper left. The centre is 0.55, the top-left rim
                    // clamps to 1, and the bottom-right rim clamps to 0.
                    float light = Mathf.Clamp01(0.55f + 0.45f * ((-dx + dy) / 31));
                    return new Color(light, light, light, 1);
                }
                case "Capsule":
                {
                    float dx = x - 32;
                    if (Mathf.Abs(dx) > 13) return clear;
                    // A 26-wide straight section from y 20 to 44, with radius-13 round caps
                    // centred on those ends, so the capsule spans y 7 to 57.
                    float top = 44, bottom = 20;
                    bool inBody = y <= top && y >= bottom;
                    bool inTopCap = (x - 32) * (x - 32) + (y - top) * (y - top) <= 13 * 13;
                    bool inBottomCap = (x - 32) * (x - 32) + (y - bottom) * (y - bottom) <= 13 * 13;
                    if (!(inBody || inTopCap || inBottomCap)) return clear;
                    return dx < -4 ? shade : dx > 6 ? deep : body;
                }
            }
            // Unknown shapes are fully transparent.
            return clear;
        }

        /// <summary>
        /// 40-pixel white icons whose alpha alone carries the shape, cached per key; an unknown key
        /// falls back to a plain disc.
        /// </summary>
        public static Texture2D Menu(string key)
        {
            Texture2D t;
            if (menuIcons.TryGetValue(key, out t) && t != null) return t;
            t = new Texture2D(40, 40, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                {
                    // 2x2 coverage, for smooth edges.
                    float cov = 0;
                    // Four samples at quarter offsets set alpha to 0, 0.25, 0.5, 0.75 or 1
                    // according to how many fall inside the shape.
                    for (int sy = 0; sy < 2; sy++)
                        for (int sx = 0; sx < 2; sx++)
                            if (MenuPixel(key, x + 0.25f + sx * 0.5f, y + 0.25f + sy * 0.5f)) cov += 0.25f;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, cov));
                }
            t.Apply();
            menuIcons[key] = t;
            return t;
        }

        /// <summary>
        /// Inclusive rectangle test.
        /// </summary>
        private static bool Box(float x, float y, float x0, float y0, float x1, float y1)
        {
            return x >= x0 && x <= x1 && y >= y0 && y <= y1;
        }

        /// <summary>
        /// True inside or on a circle of radius r.
        /// </summary>
        private static bool Disc(float x, float y, float cx, float cy, float r)
        {
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;
        }

        /// <summary>
        /// True within a band of width w lying just inside radius r.
        /// </summary>
        private static bool Ring(float x, float y, float cx, float cy, float r, float w)
        {
            float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            return d <= r && d >= r - w;
        }

        /// <summary>
        /// Tests for a stroke of width w along segment a–b, with round ends.
        /// </summary>
        private static bool Seg(float x, float y, float ax, float ay, float bx, float by, float w)
        {
            float vx = bx - ax, vy = by - ay;
            float len2 = vx * vx + vy * vy;
            // The projection parameter is clamped to 0..1, so points beyond either end measure to
            // that endpoint; a zero-length segment becomes a disc around a.
            float t = len2 > 0 ? Mathf.Clamp01(((x - ax) * vx + (y - ay) * vy) / len2) : 0;
            float ex = ax + t * vx - x, ey = ay + t * vy - y;
            // Compares squared distance with (w/2)².
            return ex * ex + ey * ey <= w * w * 0.25f;
        }

        // Every icon lives in a 40x40 design grid.
        private static bool MenuPixel(string key, float x, float y)
        {
            // Coordinates have y increasing upward, matching texture rows.
            switch (key)
            {
                case "resources":
                    // Three bars over a base line.
                    return Box(x, y, 6, 6, 12, 20) || Box(x, y, 17, 6, 23, 32)
                        || Box(x, y, 28, 6, 34, 26) || Box(x, y, 4, 3, 36, 4.5f);
                case "structures":
                    // A baseplate with a dome and a tower on it.
                    return Box(x, y, 3, 4, 37, 7) || (Disc(x, y, 15, 7, 11) && y >= 7
                        && !Box(x, y, 13, 7, 17, 12)) || Box(x, y, 29, 7, 33, 27) || Box(x, y, 27, 27, 35, 32);
                case "crew":
                    // A head disc of radius 7 over shoulders cut from the upper part of a
                    // radius-13 disc, between y 6 and 17.
                    return Disc(x, y, 20, 27, 7) || (Disc(x, y, 20, 6, 13) && y >= 6 && y <= 17);
                case "vessels":
                    // A rocket with fins.
                    return Box(x, y, 16, 10, 24, 28) || (y > 28 && Mathf.Abs(x - 20) <= (36 - y) * 0.5f)
                        || Box(x, y, 10, 6, 16, 14) && y <= 6 + (x - 10) * 1.3f
                        || Box(x, y, 24, 6, 30, 14) && y <= 6 + (30 - x) * 1.3f
                        || Box(x, y, 18, 3, 22, 9);
                case "tech":
                    // Three node discs of radius 5 joined by two strokes from the left node.
                    return Disc(x, y, 9, 20, 5) || Disc(x, y, 31, 31, 5) || Disc(x, y, 31, 9, 5)
                        || Seg(x, y, 9, 20, 31, 31, 2.5f) || Seg(x, y, 9, 20, 31, 9, 2.5f);
                case "addons":
                    return Box(x, y, 5, 5, 17, 17) || Box(x, y, 21, 5, 33, 17)
                        || Box(x, y, 5, 21, 17, 33) || Box(x, y, 23, 23, 35, 35);
                case "manage":
                    // Faders with a knob on each.
                    return Box(x, y, 5, 28, 35, 30) || Box(x, y, 5, 19, 35, 21) || Box(x, y, 5, 10, 35, 12)
                        || Box(x, y, 10, 25, 15, 33) || Box(x, y, 24, 16, 29, 24) || Box(x, y, 15, 7, 20, 15);
                case "plugins":
                    // A plug with two prongs and a cord.
                    return Box(x, y, 11, 12, 29, 26) || Box(x, y, 14, 26, 17, 34)
                        || Box(x, y, 23, 26, 26, 34) || Box(x, y, 18, 4, 22, 12);
                case "build":
                    // A narrow handle stroke and a wide head stroke.
                    return Seg(x, y, 7, 5, 24, 25, 4.5f) || Seg(x, y, 15, 32, 33, 17, 8f);
                case "found":
                    // A pole 3 units wide with a flag on its upper right.
                    return Box(x, y, 8, 3, 11, 36)
                        || Box(x, y, 11, 21, 33, 35);
            }
            // The fallback icon for any unrecognised key.
            return Disc(x, y, 20, 20, 12);
        }

        /// <summary>
        /// Draws the shared glyph at s pixels: a horizontal bar, a bowl-shaped dish above it and a
        /// stem joining them, on an optional background disc.
        /// </summary>
        private static Texture2D Draw(int s, Color fg, Color bg)
        {
            Texture2D t = new Texture2D(s, s, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            Color clear = new Color(0, 0, 0, 0);
            // u is pixels per glyph unit. For s = 64, u ≈ 1.68, so pixel 32 maps to gx ≈ 19, the
            // glyph's centre line.
            float u = s / 38f;
            float half = (s - 1) / 2f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // The glyph is drawn on a 38-unit canvas and scaled up.
                    float gx = x / u, gy = y / u;
                    bool bar = gy >= 6 && gy <= 9.5f && gx >= 4 && gx <= 34;
                    float cx = gx - 19, cy = gy - 10;
                    float r2 = cx * cx + cy * cy;
                    // Only the upper half of an annulus of radii 10–13 around (19,10), forming a
                    // bowl that opens upward.
                    bool dish = cy >= 0 && r2 <= 13 * 13 && r2 >= 10 * 10;
                    bool stem = gx >= 16.5f && gx <= 21.5f && gy >= 10 && gy <= 16;
                    // The background disc fills the whole texture square, measured in pixels
                    // rather than glyph units.
                    bool inDisc = (x - half) * (x - half) + (y - half) * (y - half) <= half * half;
                    Color px = clear;
                    if (bg.a > 0 && inDisc) px = bg;
                    // The glyph is painted over the background, and the background appears only
                    // where its alpha is above zero.
                    if (bar || dish || stem) px = fg;
                    t.SetPixel(x, y, px);
                }
            t.Apply();
            return t;
        }
    }
}
