using System.Text;
using HarmonyLib;
using UnityEngine;

namespace QualityOfLife;

// "Alpha"/"Beta" badges drawn as small pixel-art sprites, plus matching gradient words.
internal static class AlignArt
{
    public const int None = 0;
    public const int Alpha = 1;
    public const int Beta = 2;

    public static readonly Color32 AlphaTop = new Color32(0xFF, 0xE8, 0x84, 0xFF);
    public static readonly Color32 AlphaBottom = new Color32(0xE8, 0x7A, 0x22, 0xFF);
    public static readonly Color32 BetaTop = new Color32(0xDC, 0xF7, 0xFF, 0xFF);
    public static readonly Color32 BetaBottom = new Color32(0x3F, 0xA6, 0xEE, 0xFF);

    public static Sprite Badge(bool isAlpha)
    {
        return isAlpha
            ? alpha ?? (alpha = Build(AlphaGlyph, AlphaTop, AlphaBottom, "qol_align_alpha"))
            : beta ?? (beta = Build(BetaGlyph, BetaTop, BetaBottom, "qol_align_beta"));
    }

    // Glyphs are positive stroke art. The texture also gets a dark 1px border drawn on
    // every empty pixel that touches a letter pixel.
    private static readonly string[] AlphaGlyph =
    {
        ".##..#.",
        "#..#.#.",
        "#...#..",
        "#..#.#.",
        ".##...#",
    };

    private static readonly string[] BetaGlyph =
    {
        ".##.",
        "#..#",
        "#..#",
        "###.",
        "#..#",
        "#..#",
        "###.",
        "#...",
    };

    private static Sprite alpha, beta;

    private static Sprite Build(string[] glyph, Color32 top, Color32 bottom, string name)
    {
        Color32 outline = new Color32(0x0A, 0x0A, 0x0A, 0xFF);
        int gw = glyph[0].Length, gh = glyph.Length;
        bool On(int x, int y) => x >= 0 && y >= 0 && x < gw && y < gh && glyph[y][x] == '#';

        int w = gw + 2, h = gh + 2;
        var pixels = new Color32[w * h];
        for (int tileRow = 0; tileRow < h; tileRow++)
        for (int x = 0; x < w; x++)
        {
            int gx = x - 1, gRow = tileRow - 1;
            Color32 px = default;
            if (On(gx, gRow))
            {
                // Gradient runs top -> bottom, but the texture is stored flipped.
                px = Color32.Lerp(top, bottom, gh > 1 ? (float)gRow / (gh - 1) : 0f);
            }
            else
            {
                // Empty cells next to a glyph pixel become the outline; the rest stay transparent.
                for (int dy = -1; dy <= 1 && px.a == 0; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (On(gx + dx, gRow + dy)) { px = outline; break; }
            }
            pixels[(h - 1 - tileRow) * w + x] = px;
        }

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,   // keep the preview pixel-crisp
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            name = name,
        };
        tex.SetPixels32(pixels);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    // The rank word as rich text, coloured letter by letter with the badge's gradient.
    public static string Word(bool isAlpha)
    {
        return isAlpha
            ? Gradient("ALPHA", AlphaTop, AlphaBottom)
            : Gradient("BETA", BetaTop, BetaBottom);
    }

    public static string Gradient(string word, Color32 a, Color32 b)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < word.Length; i++)
        {
            Color32 c = Color32.Lerp(a, b, word.Length > 1 ? (float)i / (word.Length - 1) : 0f);
            sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>')
              .Append(word[i]).Append("</color>");
        }
        return sb.ToString();
    }
}
