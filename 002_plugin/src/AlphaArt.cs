using UnityEngine;

namespace MoreGamemodes
{
    // Everything here is code: the icons are drawn from character grids rather
    // than loaded from files.
    internal static class AlphaArt
    {
        // The Alpha symbol, 12 by 8 cells, top row first.
        private static readonly string[] AlphaGlyph =
        {
            "..####...##.",
            ".##..##..##.",
            "##....##.##.",
            "##.....###..",
            "##.....###..",
            "##....##.##.",
            ".##..##..##.",
            "..####....##"
        };

        // The Beta symbol, 8 by 12 cells, top row first.
        private static readonly string[] BetaGlyph =
        {
            "..####..",
            ".##..##.",
            ".##..##.",
            ".##.##..",
            ".####...",
            ".##.##..",
            ".##..##.",
            ".##..##.",
            ".##.##..",
            ".####...",
            ".##.....",
            ".##....."
        };

        public static readonly Color32 AlphaTop    = new Color32(0xff, 0xe8, 0x84, 0xff);
        public static readonly Color32 AlphaBottom = new Color32(0xe8, 0x7a, 0x22, 0xff);
        public static readonly Color32 BetaTop     = new Color32(0xdc, 0xf7, 0xff, 0xff);
        public static readonly Color32 BetaBottom  = new Color32(0x3f, 0xa6, 0xee, 0xff);
        // Outline colour of each symbol
        private static readonly Color32 AlphaEdge = new Color32(0x2a, 0x16, 0x06, 0xff);
        private static readonly Color32 BetaEdge  = new Color32(0x08, 0x1c, 0x2e, 0xff);

        private static Sprite alpha, beta, cross;

        public static Sprite Symbol(bool isAlpha)
        {
            if (isAlpha)
                return alpha ?? (alpha = Build(AlphaGlyph, AlphaTop, AlphaBottom, AlphaEdge, "alpha_symbol"));
            return beta ?? (beta = Build(BetaGlyph, BetaTop, BetaBottom, BetaEdge, "beta_symbol"));
        }

        // Draws a glyph (top row first): the fill takes a vertical gradient of its
        // two colours by its height in the symbol, its topmost pixels are
        // brightened, and the empty pixels that touch it form the outline. One
        // pixel of padding all round leaves room for that outline.
        private static Sprite Build(string[] glyph,
                                    Color32 top, Color32 bottom, Color32 edge, string name)
        {
            int gh = glyph.Length, gw = glyph[0].Length;
            bool On(int x, int y) => x >= 0 && y >= 0 && x < gw && y < gh && glyph[y][x] == '#';
            int w = gw + 2, h = gh + 2;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int gx = x - 1, gy = y - 1;
                Color32 c = new Color32(0, 0, 0, 0);
                if (On(gx, gy))
                {
                    // Glyph rows top to bottom; textures are bottom-up
                    float t = gh > 1 ? (float)gy / (gh - 1) : 0f;
                    c = Color32.Lerp(top, bottom, t);
                    // Nothing lit above this pixel: brighten the top edge
                    if (!On(gx, gy - 1))
                        c = Color32.Lerp(c, new Color32(255, 255, 255, 255), 0.25f);
                }
                else
                {
                    // An empty pixel with any lit neighbour, diagonals included,
                    // becomes outline
                    for (int dy = -1; dy <= 1 && c.a == 0; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if (On(gx + dx, gy + dy)) { c = edge; break; }
                }
                px[(h - 1 - y) * w + x] = c;
            }
            return Sprite(px, w, h, name);
        }

        // The Beta symbol, dimmed, with a red strike drawn across its middle.
        private static Sprite struckBeta;
        public static Sprite StruckBeta()
        {
            if (struckBeta != null) return struckBeta;
            Texture2D tex = Symbol(false).texture;
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            // The symbol behind the strike, dimmed so the strike reads over it
            for (int i = 0; i < px.Length; i++)
                if (px[i].a > 0)
                    px[i] = new Color32((byte)(px[i].r * 0.55f), (byte)(px[i].g * 0.55f),
                                        (byte)(px[i].b * 0.55f), px[i].a);
            // Two red rows between two dark rows, across the full width
            var red   = new Color32(0xed, 0x1c, 0x25, 0xff);
            var shade = new Color32(0x2a, 0x06, 0x06, 0xff);
            int mid = h / 2;
            for (int x = 0; x < w; x++)
            {
                px[(mid - 2) * w + x] = shade;
                px[(mid - 1) * w + x] = red;
                px[mid * w + x]       = red;
                px[(mid + 1) * w + x] = shade;
            }
            return struckBeta = Sprite(px, w, h, "beta_struck");
        }

        // A 20x20 cross: a black X with a grey rim.
        public static Sprite Cross()
        {
            if (cross != null) return cross;
            var px = new Color32[20 * 20];
            var black = new Color32(0, 0, 0, 255);
            var grey  = new Color32(90, 90, 90, 255);   // grey rim around the black X
            for (int y = 0; y < 20; y++)
            for (int x = 0; x < 20; x++)
            {
                int a = Mathf.Abs(x - y), b = Mathf.Abs(x - (19 - y));
                int d = Mathf.Min(a, b);
                bool inside = x >= 1 && y >= 1 && x <= 18 && y <= 18;
                Color32 c = new Color32(0, 0, 0, 0);
                if (inside && d <= 2) c = black;
                else if (d <= 3)    c = grey;
                px[y * 20 + x] = c;
            }
            return cross = Sprite(px, 20, 20, "mission_block_cross");
        }

        private static Sprite Sprite(Color32[] px, int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.name = name;
            tex.SetPixels32(px);
            tex.Apply(false, false);
            // 100 px per unit
            var s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        public static string Word(bool isAlpha, bool plural = false) =>
            Gradient((isAlpha ? "Alpha" : "Beta") + (plural ? "s" : ""),
                     isAlpha ? AlphaTop : BetaTop,
                     isAlpha ? AlphaBottom : BetaBottom);

        // Rich text colouring each character along the gradient from a to b.
        public static string Gradient(string word, Color32 a, Color32 b)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < word.Length; i++)
            {
                Color32 c = Color32.Lerp(a, b,
                    word.Length > 1 ? (float)i / (word.Length - 1) : 0f);
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c))
                  .Append('>').Append(word[i]).Append("</color>");
            }
            return sb.ToString();
        }

        // ALPHA / ALPHAS or BETA / BETAS in the symbol's gradient.
        public static string Upper(bool isAlpha, bool plural = false)
        {
            string w = (isAlpha ? "ALPHA" : "BETA") + (plural ? "S" : "");
            Color32 a = isAlpha ? AlphaTop : BetaTop;
            Color32 b = isAlpha ? AlphaBottom : BetaBottom;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < w.Length; i++)
            {
                Color32 c = Color32.Lerp(a, b, w.Length > 1 ? (float)i / (w.Length - 1) : 0f);
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c))
                  .Append('>').Append(w[i]).Append("</color>");
            }
            return sb.ToString();
        }
    }
}
