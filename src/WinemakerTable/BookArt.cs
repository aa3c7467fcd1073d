/*
 * Builds the journal's textures and its page-turn sound in code the first time each is read, and
 * keeps them in static fields so later reads return the same objects. Each texture is filled texel
 * by texel into a Color32 array, uploaded with SetPixels32 and Apply, and then wrapped in a sprite
 * pivoted at its centre. The lazy properties test their field with Unity's overloaded null check,
 * so an asset that has been destroyed is rebuilt on the next read. Ribbon and ribbon-shadow
 * sprites share one dictionary keyed by their parameters, and both come from the same signed
 * distance function, so a shadow built with the same width, height and notch matches its ribbon.
 */
using UnityEngine;

namespace Winemaking.Features.WinemakerTable
{
    // The wine journal's art and sound, generated in code: an aged parchment sheet, leather for the
    // covers, soft shading sprites, a page-turn rustle, and the ribbon bookmark.
    internal static class BookArt
    {
        private static Sprite _parchment, _leather, _white, _leatherLight;
        private static Sprite _wash, _lozenge, _fadeDown;
        private static AudioClip _flip;

        public static Sprite Parchment => _parchment != null ? _parchment : _parchment = MakeParchment(512, 600);
        /// <summary>
        /// Both leathers go through MakeLeather and differ only in size and tint: the covers get a
        /// dark brown 256-texel tile, and the light variant a pale 128-texel tile.
        /// </summary>
        public static Sprite Leather => _leather != null ? _leather : _leather = MakeLeather(256, new Color(0.36f, 0.19f, 0.12f));
        public static Sprite LeatherLight => _leatherLight != null ? _leatherLight
            : _leatherLight = MakeLeather(128, new Color(0.86f, 0.84f, 0.82f));
        public static Sprite White
        {
            get
            {
                if (_white == null)
                {
                    // A small opaque white 4x4 sprite.
                    var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "winemaking_book_white" };
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    tex.SetPixels32(px);
                    tex.Apply();
                    // Unlike Wash, this uses the default pixels-per-unit and no border.
                    _white = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                }
                return _white;
            }
        }
        public static AudioClip Flip => _flip != null ? _flip : _flip = MakeFlip();

        // ---- soft, borderless shading --------------------------------------------------------
        // Page shadows are smooth alpha fields.

        // A page wash: opaque reading area with 16px of soft alpha fade down both vertical edges.
        private const int WashEdge = 16;

        /// <summary>
        /// At 256 texels wide, the two 16-texel fades take 32 texels and the other 224 form the
        /// stretchable middle of the nine-slice.
        /// </summary>
        public static Sprite Wash => _wash != null ? _wash : _wash = MakeWash(256, 64);
        public static Sprite Lozenge => _lozenge != null ? _lozenge : _lozenge = MakeLozenge(32);
        public static Sprite FadeDown => _fadeDown != null ? _fadeDown : _fadeDown = MakeFadeDown(4, 32);

        private static Sprite MakeWash(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "winemaking_book_wash" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // u and v sample texel centres, so the first column sits at 0.5/256 and never
                    // exactly on the edge.
                    float u = (x + 0.5f) / w;
                    float v = (y + 0.5f) / h;
                    // Fade to 0 at the page edge (x=0 / x=w is the panel border), over 16px.
                    float fx = Mathf.SmoothStep(0f, 1f, (x + 0.5f) / WashEdge)
                             * Mathf.SmoothStep(0f, 1f, (w - x - 0.5f) / WashEdge);
                    // Top and bottom fade out as well.
                    float fy = Mathf.SmoothStep(0f, 1f, v / 0.24f) * Mathf.SmoothStep(0f, 1f, (1f - v) / 0.24f);
                    // Two noise octaves weighted 0.6 and 0.4 add a faint uneven density to the
                    // wash.
                    float n = Mathf.PerlinNoise(u * 9f + 3.1f, v * 2.5f + 7.7f) * 0.6f
                            + Mathf.PerlinNoise(u * 29f + 1.3f, v * 7f) * 0.4f;
                    // Alpha is the edge fades times a noise-driven opacity of 0.78 to about 1.12,
                    // and the clamp caps the stronger noise at 1. For example, a middle texel with
                    // n = 0.5 gets 0.78 + 0.17 = 0.95.
                    float a = fx * fy * (0.78f + 0.34f * n);
                    px[y * w + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // 16px fixed borders left and right, so the edge gradients keep their size at every panel width.
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(WashEdge, 0, WashEdge, 0));
        }

        // A soft diamond: alpha falls off linearly from the center to the rim.
        private static Sprite MakeLozenge(int s)
        {
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "winemaking_book_lozenge" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Diamond distance in [-1,1] units: |dx|/0.70 + |dy|/0.96.
                    float dx = ((x + 0.5f) / s) * 2f - 1f;
                    float dy = ((y + 0.5f) / s) * 2f - 1f;
                    // d is 1 on a diamond rim that reaches 0.70 of the half-width sideways and
                    // 0.96 of the half-height vertically.
                    float d = Mathf.Abs(dx) / 0.70f + Mathf.Abs(dy) / 0.96f;
                    // The slope is s * 0.3, which is 9.6 for s = 32. Alpha is therefore already 1
                    // once d drops to about 0.9, and the fade to 0 spans roughly one texel at the
                    // rim.
                    px[y * s + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * s * 0.3f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f));
        }

        // A vertical quadratic alpha ramp, transparent at the bottom and opaque at the top.
        private static Sprite MakeFadeDown(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "winemaking_book_fade" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Texture row 0 is the bottom in Unity. With h = 32, alpha runs from about 0.0002
                // in the bottom row through 0.25 in the middle to about 0.97 in the top row.
                float t = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color(1f, 1f, 1f, t * t);
            }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
        }

        // ---- ribbon bookmark -----------------------------------------------------------------
        // The ribbon as a signed distance field with a notched V tail, antialiased. Sprites are cached
        // by their parameters, so equal ribbons share one texture.
        private const int RibbonDetail = 2;

        private static readonly System.Collections.Generic.Dictionary<string, Sprite> Ribbons =
            new System.Collections.Generic.Dictionary<string, Sprite>();

        /// <summary>
        /// w, h, notch, edgeInset and edgeWidth are in ribbon units, and each unit becomes
        /// RibbonDetail texels.
        /// </summary>
        public static Sprite Ribbon(float w, float h, float notch, Color body, Color edge, float edgeInset,
            float edgeWidth = 0.7f)
        {
            // Equal arguments give equal strings, so a repeated call returns the cached sprite.
            // The "ribbon" prefix keeps these keys apart from the shadow keys in the same
            // dictionary.
            string key = $"ribbon {w} {h} {notch} {body} {edge} {edgeInset} {edgeWidth}";
            Sprite cached;
            // An entry whose sprite has been destroyed compares equal to null, so the ribbon is
            // rebuilt and its entry overwritten.
            if (Ribbons.TryGetValue(key, out cached) && cached != null) return cached;
            // For example, w = 10 and h = 40 give a 20 by 80 texture; fractional sizes round up.
            int wide = Mathf.CeilToInt(w * RibbonDetail), tall = Mathf.CeilToInt(h * RibbonDetail);
            var tex = new Texture2D(wide, tall, TextureFormat.RGBA32, false) { name = "winemaking_book_ribbon" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[wide * tall];
            float tan = 2f * notch / w;      // the cut's slope
            // Dividing by norm turns the vertical offset from the cut line into a perpendicular
            // distance, the same form that RibbonSdf uses.
            float norm = Mathf.Sqrt(1f + tan * tan);
            for (int y = 0; y < tall; y++)
            {
                for (int x = 0; x < wide; x++)
                {
                    float rx = (x + 0.5f) / RibbonDetail, ry = (y + 0.5f) / RibbonDetail;
                    // The distance is scaled to texels, so the outline gets alpha 0.5 and alpha
                    // reaches 1 half a texel inside and 0 half a texel outside.
                    float a = Mathf.Clamp01(0.5f - RibbonSdf(rx, ry, w, h, notch) * RibbonDetail);
                    // u is the fraction across the width, 0 at the left side and 1 at the right.
                    float u = rx / w;
                    // A specular glint and a darkening toward the sides.
                    float glint = 0.8f + 0.3f * Mathf.Exp(-Sq((u - 0.36f) / 0.2f));
                    // The sides are darkened to 0.7 and reach full brightness 14% of the width in
                    // from either edge.
                    float sideGrad = 0.7f + 0.3f * Mathf.SmoothStep(0f, 1f, Mathf.Min(u, 1f - u) / 0.14f);
                    // Gentle folds along the height and across the width.
                    float foldV = 1f + 0.07f * Mathf.Sin(ry * Mathf.PI);
                    float foldH = 1f + 0.03f * Mathf.Sin(rx * Mathf.PI * 1.4f);
                    // Cloth weave noise.
                    float weave = 0.9f + 0.18f * Mathf.PerlinNoise(ry / h * 4f + 11.3f, u * 1.6f + 2.2f);
                    // All shading factors multiply the body colour, so each one brightens or
                    // darkens it independently.
                    Color c = body * (glint * sideGrad * foldV * foldH * weave);
                    // Edge stripe, inset from both sides.
                    float dr = Mathf.Min(rx, w - rx);
                    // The stripe peaks at 1 where the distance to the nearer side equals
                    // edgeInset, and falls to 0 once it is edgeWidth away from that.
                    float stripe = 1f - Mathf.Clamp01(Mathf.Abs(dr - edgeInset) / edgeWidth);
                    c = Color.Lerp(c, edge * (0.85f + 0.25f * glint * foldV), stripe * 0.9f);
                    // Darken near the tail's cut.
                    float sd = (tan * Mathf.Min(rx, w - rx) - ry) / norm;
                    // Texels just above the cut are scaled to 0.78, rising to full brightness 2.5
                    // units above it. Texels below the cut keep 0.78 but are already transparent.
                    c *= 0.78f + 0.22f * Mathf.Clamp01(-sd / 2.5f);
                    c.a = a;
                    px[y * wide + x] = c;
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The assignment stores the sprite under its key and also returns it.
            return Ribbons[key] = Sprite.Create(tex, new Rect(0f, 0f, wide, tall), new Vector2(0.5f, 0.5f));
        }

        // The ribbon's shadow: a soft field from the same distance function, padded and blurred.
        public static Sprite RibbonShadow(float w, float h, float notch, float pad, float blur)
        {
            string key = $"shadow {w} {h} {notch} {pad} {blur}";
            Sprite cached;
            if (Ribbons.TryGetValue(key, out cached) && cached != null) return cached;
            // pad is added on every side so the blurred fringe has room. For example, w = 10 with
            // pad = 3 gives (10 + 6) * 2 = 32 texels across.
            int wide = Mathf.CeilToInt((w + 2f * pad) * RibbonDetail), tall = Mathf.CeilToInt((h + 2f * pad) * RibbonDetail);
            var tex = new Texture2D(wide, tall, TextureFormat.RGBA32, false) { name = "winemaking_book_ribbon_shadow" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[wide * tall];
            for (int y = 0; y < tall; y++)
                for (int x = 0; x < wide; x++)
                {
                    // Subtracting pad moves the ribbon's origin in from the texture corner, which
                    // centres the shape in the padded area.
                    float sd = RibbonSdf((x + 0.5f) / RibbonDetail - pad, (y + 0.5f) / RibbonDetail - pad, w, h, notch);
                    // Alpha is 1 wherever sd <= -blur, 0 wherever sd >= blur, and 0.5 exactly on
                    // the outline.
                    px[y * wide + x] = new Color(1f, 1f, 1f, 1f - Mathf.SmoothStep(0f, 1f, (sd + blur) / (2f * blur)));
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Ribbons[key] = Sprite.Create(tex, new Rect(0f, 0f, wide, tall), new Vector2(0.5f, 0.5f));
        }

        // Negative inside; 0 at the edge.
        private static float RibbonSdf(float x, float y, float w, float h, float notch)
        {
            // ox and oy are positive outside the rectangle [0,w] by [0,h]. Outside, cap is the
            // Euclidean distance to the rectangle; inside, it is the negative distance to the
            // nearest side.
            float ox = Mathf.Max(-x, x - w), oy = Mathf.Max(-y, y - h);
            float cap = (ox > 0 || oy > 0) ? new Vector2(Mathf.Max(ox, 0), Mathf.Max(oy, 0)).magnitude
                : Mathf.Max(ox, oy);
            float tan = 2f * notch / w;
            // The cut is a V rising from y = 0 at both sides to y = notch at the centre. For w =
            // 10 and notch = 3, tan = 0.6, so at x = 5 the line is at y = 3 and texels below it
            // are outside.
            float cut = (tan * Mathf.Min(x, w - x) - y) / Mathf.Sqrt(1f + tan * tan);
            // The max of the two distances keeps only the part of the rectangle above the V, which
            // leaves a notched tail at the bottom.
            return Mathf.Max(cap, cut);
        }

        private static float Sq(float x) => x * x;

        private static Sprite MakeParchment(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "winemaking_book_parchment" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[w * h];
            // The fixed seed places the stains the same way on every build.
            var rnd = new System.Random(1007);
            // A few stains, plus ageing toward the page edges.
            var stains = new Vector3[6];
            // Each stain stores its centre in x and y and a radius of 20 to 90 texels in z.
            for (int i = 0; i < stains.Length; i++)
                stains[i] = new Vector3((float)rnd.NextDouble() * w, (float)rnd.NextDouble() * h,
                    20f + (float)rnd.NextDouble() * 70f);
            Color paper = new Color(0.92f, 0.85f, 0.68f), aged = new Color(0.62f, 0.47f, 0.28f);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w, v = (float)y / h;
                    float fiber = (Mathf.PerlinNoise(u * 6f, v * 7f) * 0.55f
                                + Mathf.PerlinNoise(u * 23f + 5f, v * 27f + 3f) * 0.3f
                                + Mathf.PerlinNoise(u * 90f, v * 80f) * 0.15f - 0.5f) * 0.16f;
                    // The horizontal distance is scaled by 1.2, so the aged band is slightly
                    // narrower at the left and right edges than at the top and bottom.
                    float margin = Mathf.Min(Mathf.Min(u, 1f - u) * 1.2f, Mathf.Min(v, 1f - v));
                    // edgeAge is 1 at the border and 0 once the margin reaches 0.12. At margin
                    // 0.06 it is 0.5, which adds 0.275 toward the aged colour.
                    float edgeAge = 1f - Mathf.SmoothStep(0f, 1f, margin / 0.12f);
                    float stain = 0f;
                    foreach (var s in stains)
                    {
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(s.x, s.y)) / s.z;
                        // A stain adds up to 0.1 at its centre and falls off quadratically to 0 at
                        // its radius, and overlapping stains add together.
                        stain += d < 1f ? (1f - d) * (1f - d) * 0.1f : 0f;
                    }
                    // The fiber term is roughly within ±0.08. Only its negative part pushes the
                    // colour toward aged, while the clamp keeps the blend from overshooting.
                    Color col = Color.Lerp(paper, aged, Mathf.Clamp01(edgeAge * 0.55f + stain + Mathf.Max(0f, -fiber) * 0.8f));
                    // Fiber also scales brightness by about ±4%, so light fibres lighten slightly.
                    col *= 1f + fiber * 0.5f;
                    col.a = 1f;
                    px[y * w + x] = col;
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
        }

        // Noisy leather grain in the given base colour.
        private static Sprite MakeLeather(int size, Color baseColor)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "winemaking_book_leather" };
            // Repeat wrapping lets the leather tile when a sprite is drawn larger than one
            // texture.
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / size, v = (float)y / size;
                    float n = Mathf.PerlinNoise(u * 40f, v * 40f) * 0.6f + Mathf.PerlinNoise(u * 9f + 2f, v * 9f + 7f) * 0.4f;
                    // Noise scales the base colour between 0.82 and about 1.18 of its value.
                    Color col = baseColor * (0.82f + n * 0.36f);
                    col.a = 1f;
                    px[y * size + x] = col;
                }
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }

        // One turn of the page: a paper rustle swelling through the middle, then the leaf
        // settling. Synthesized rather than shipped.
        private static AudioClip MakeFlip()
        {
            int n = 7938;                                   // 0.36 s at 22.05 kHz
            var s = new float[n];
            // A fixed seed makes every built clip sound the same.
            var rnd = new System.Random(4242);
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 22050f;
                // The envelope sums three Gaussian bumps: a small onset at 35 ms, the main swell
                // at 170 ms and a faint settle at 270 ms.
                float env = Bump(t, 0.035f, 0.025f) * 0.45f + Bump(t, 0.17f, 0.075f) + Bump(t, 0.27f, 0.03f) * 0.25f;
                float white = (float)(rnd.NextDouble() * 2 - 1);
                lp += (white - lp) * 0.45f;                 // gentle low-pass: a rushing, not a hiss
                lp2 += (lp - lp2) * 0.06f;                  // a darker second layer of the rush
                // Subtracting the slow layer from the faster one leaves the middle band of the
                // noise, shaped by the envelope and scaled by 0.9.
                s[i] = (lp - lp2) * env * 0.9f;
            }
            // The clip is mono, 22050 Hz and not streamed, and its length matches the sample
            // buffer.
            var clip = AudioClip.Create("winemaking_book_flip", n, 1, 22050, false);
            // SetData(float[], int) is looked up by reflection. If that overload is not found, the
            // null-conditional skips the call and the clip stays silent.
            typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { s, 0 });
            return clip;
        }

        /// <summary>
        /// Bump is a Gaussian that is 1 at the centre and about 0.37 one width away.
        /// </summary>
        private static float Bump(float t, float center, float width)
        {
            float z = (t - center) / width;
            return Mathf.Exp(-z * z);
        }
    }
}
