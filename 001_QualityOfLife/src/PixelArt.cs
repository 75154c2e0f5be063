/*
 * Builds Unity sprites at runtime from small character maps, looking up each character in a
 * per-sprite palette; any character the palette lacks becomes transparent. Build is the one path
 * to a texture: each public helper assembles a palette, picks a row array and a cache key, and
 * calls it. Sprites are cached by key, so repeated calls return the same object. Keys for coloured
 * sprites embed hex codes of the colours. QolIcon first generates its rows procedurally from a
 * glyph grid, then passes them to Build like the rest.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI;
using Mindnight.UI.Chat;
using Mindnight.UI.Elements;
using Mindnight.UI.Screens;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // ─────────────────────────────────────────────────────────────────────────
    // Pixel art
    //
    // Sprites are drawn here, in code, from a pixel map and a palette.
    // FilterMode.Point keeps every pixel a hard edge.
    // ─────────────────────────────────────────────────────────────────────────

    internal static class PixelArt
    {
        /// <summary>
        /// Pixels per unit for Sprite.Create: 50 texture pixels span one world unit, so an 8 by 8
        /// pip is 0.16 units across.
        /// </summary>
        private const float Ppu = 50f;

        public static Sprite Build(string key, string[] rows, Dictionary<char, Color32> palette, Vector4 border = default)
        {
            // The null test matters because a destroyed Unity object compares equal to null. Such
            // an entry is rebuilt and overwritten below.
            if (cache.TryGetValue(key, out var sprite) && sprite != null)
            {
                return sprite;
            }

            var height = rows.Length;
            // Width comes from the first row. Shorter rows are padded with '.', which no palette
            // here maps, so the padding is clear. Longer rows are cut at this width. An empty rows
            // array throws here.
            var width = rows[0].Length;

            // Mipmaps are off, clamp stops edge pixels bleeding in from the opposite side, and
            // DontUnloadUnusedAsset keeps the texture from being unloaded as unused while only the
            // cache holds it.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Qol_" + key,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };

            // pixels[0] is the bottom row, and the strings are top to bottom,
            // so the rows are read from the last one up.
            var pixels = new Color32[width * height];
            for (var y = 0; y < height; y++)
            {
                // With 8 rows, y = 0 reads rows[7], the last string, and y = 7 reads rows[0], so
                // the sprite shows the strings as written.
                var row = rows[height - 1 - y];
                for (var x = 0; x < width; x++)
                {
                    var c = x < row.Length ? row[x] : '.';
                    // The index is row-major from the bottom left. Any character missing from the
                    // palette, including '.', becomes Clear.
                    pixels[y * width + x] = palette.TryGetValue(c, out var color) ? color : Clear;
                }
            }

            tex.SetPixels32(pixels);
            // Uploads the pixels without mipmaps and keeps the texture readable on the CPU, since
            // makeNoLongerReadable is false.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            // Pivot at the centre, no extrusion, FullRect mesh. border holds nine-slice insets in
            // pixels (left, bottom, right, top), which Frame uses to keep its bevel unstretched.
            var s = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect, border);
            s.name = "Qol_" + key;
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Also replaces a stale entry whose sprite was destroyed.
            cache[key] = s;
            return s;
        }

        private static Color32 C(Color c) => c;
        /// <summary>
        /// Both helpers convert Color to Color32 implicitly. Lerp toward white at 0.5 turns (1, 0,
        /// 0) into (1, 0.5, 0.5).
        /// </summary>
        private static Color32 Lerp(Color a, Color b, float t) => Color.Lerp(a, b, t);

        // ── Tag badges and node pips ──────────────────────────────────────

        public static Sprite Pip(Color color)
        {
            // One fill colour gives a three-tone bead: highlight halfway to white, shade 35%
            // toward black. Pure blue gives highlight (0.5, 0.5, 1) and shade (0, 0, 0.65).
            var palette = new Dictionary<char, Color32>
            {
                ['o'] = Outline,
                ['f'] = C(color),
                ['h'] = Lerp(color, Color.white, 0.5f),
                ['s'] = Lerp(color, Color.black, 0.35f),
            };
            // The key holds only the RGB hex, so colours that differ only in alpha share one
            // cached pip.
            return Build("pip_" + ColorUtility.ToHtmlStringRGB(color), PipRows, palette, default);
        }

        public static Sprite TagBadge(int tag)
        {
            var info = Tags.Get(tag);
            var palette = new Dictionary<char, Color32>
            {
                ['o'] = Outline,
                ['f'] = C(info.Color),
                ['g'] = new Color32(255, 255, 255, 255),
            };
            // The glyph index is clamped, so a tag below 0 draws the first glyph and one above 6
            // the last. The cache key keeps the raw tag number.
            return Build("tag_" + tag, TagGlyphs[Mathf.Clamp(tag, 0, TagGlyphs.Length - 1)], palette, default);
        }

        // ── Panels and inputs ─────────────────────────────────────────────

        public static Sprite Frame(Color fill, Color light, Color dark)
        {
            var palette = new Dictionary<char, Color32>
            {
                ['k'] = new Color32(10, 10, 10, 255),
                ['l'] = C(light),
                ['m'] = C(dark),
                ['f'] = C(fill),
            };
            // A 2-pixel border on each side covers the outline and bevel ring, so nine-slicing
            // stretches only the 4 by 4 fill centre. The key covers fill with its alpha and light,
            // not dark.
            return Build("frame_" + ColorUtility.ToHtmlStringRGBA(fill) + ColorUtility.ToHtmlStringRGB(light), FrameRows, palette,
                new Vector4(2, 2, 2, 2));
        }

        /// <summary>
        /// Light bevel above dark gives a raised look. The fill is slightly translucent.
        /// </summary>
        public static Sprite PanelFrame() => Frame(Theme.Hex("#262626F5"), Theme.Hex("#6B6B6B"), Theme.Hex("#141414"));

        /// <summary>
        /// Here the light argument is darker than the dark one. That puts the dark edge at top and
        /// left and the lighter one at bottom and right, so the field looks sunken.
        /// </summary>
        public static Sprite InputFrame() => Frame(Theme.Hex("#141414F0"), Theme.Hex("#0A0A0A"), Theme.Hex("#4A4A4A"));

        public static Sprite Checkbox(bool on)
        {
            var palette = new Dictionary<char, Color32>
            {
                ['b'] = new Color32(138, 138, 138, 255),
                ['d'] = new Color32(26, 26, 26, 255),
                ['g'] = new Color32(61, 209, 61, 255),
            };
            // Two fixed sprites under fixed keys. Only CheckOnRows has the green tick pixels.
            return Build(on ? "check_on" : "check_off", on ? CheckOnRows : CheckOffRows, palette, default);
        }

        // ── Icons ─────────────────────────────────────────────────────────

        public static Sprite FolderIcon()
        {
            var palette = new Dictionary<char, Color32>
            {
                ['k'] = new Color32(46, 46, 46, 255),
                ['y'] = new Color32(184, 135, 58, 255),
                ['Y'] = new Color32(227, 185, 100, 255),
                ['r'] = new Color32(192, 57, 43, 255),
            };
            return Build("icon_folder", FolderRows, palette, default);
        }

        /// <summary>
        /// The glyph grid drawn at 2x per axis inside a margin, with a red and
        /// cyan split on either side of the letters.
        /// </summary>
        public static Sprite QolIcon()
        {
            // Each glyph cell becomes a 2 by 2 block. The 2-pixel margin leaves room for the
            // colour split and the outline around the letters.
            const int Scale = 2;
            const int Margin = 2;

            // With the 15 by 7 grid, the icon is 15*2 + 2*2 = 34 wide and 7*2 + 2*2 = 18 tall,
            // matching QolIconSize.
            var gw = QolGlyph[0].Length;
            var gh = QolGlyph.Length;

            bool Letter(int px, int py)
            {
                // The whole grid is shifted by the margin; everything below
                // works in grid coordinates.
                px -= Margin;
                py -= Margin;
                if (px < 0 || py < 0 || px >= gw * Scale || py >= gh * Scale)
                {
                    return false;
                }
                // Integer division maps each 2 by 2 block back to one cell. Shifted pixel (7, 3)
                // reads QolGlyph[1][3].
                return QolGlyph[py / Scale][px / Scale] == '#';
            }

            // Every background pixel reachable from the border without
            // passing a letter pixel.
            var width = gw * Scale + Margin * 2;
            var height = gh * Scale + Margin * 2;

            // Indexed row first. True marks background connected to the border.
            var outside = new bool[height, width];
            var stack = new Stack<Vector2Int>();
            // Every border pixel seeds the stack, so the fill starts from all four edges at once.
            for (var x = 0; x < width; x++)
            {
                stack.Push(new Vector2Int(x, 0));
                stack.Push(new Vector2Int(x, height - 1));
            }
            for (var y = 0; y < height; y++)
            {
                stack.Push(new Vector2Int(0, y));
                stack.Push(new Vector2Int(width - 1, y));
            }
            // Iterative flood fill that moves only in four directions. A gap that touches the
            // border only diagonally stays unfilled and later turns dark.
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                // Bounds are checked before outside is indexed. Letter pixels act as walls.
                if (p.x < 0 || p.y < 0 || p.x >= width || p.y >= height || outside[p.y, p.x] || Letter(p.x, p.y))
                {
                    continue;
                }
                outside[p.y, p.x] = true;
                stack.Push(new Vector2Int(p.x + 1, p.y));
                stack.Push(new Vector2Int(p.x - 1, p.y));
                stack.Push(new Vector2Int(p.x, p.y + 1));
                stack.Push(new Vector2Int(p.x, p.y - 1));
            }

            // Anything that is neither letter nor outside is filled dark. Red
            // goes just left of a letter pixel, cyan just right of one.
            var map = new char[height, width];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Checks run in order: letter, then enclosed pixel, then red, then cyan. An
                    // outside pixel with letters on both sides becomes red.
                    map[y, x] = Letter(x, y) ? 'w'
                              : !outside[y, x] ? 'k'
                              : Letter(x + 1, y) ? 'r'
                              : Letter(x - 1, y) ? 'c'
                              : '.';
                }
            }

            var rows = new string[height];
            for (var y = 0; y < height; y++)
            {
                var cs = new char[width];
                for (var x = 0; x < width; x++)
                {
                    var ch = map[y, x];
                    // Neighbours are read from map, not from the row being built, so outline added
                    // in this pass does not spread. The result is a one-pixel ring. Both loops
                    // stop at the first drawn neighbour, diagonals included.
                    if (ch == '.')
                    {
                        // An empty pixel touching anything drawn becomes the
                        // dark outline.
                        for (var dy = -1; dy <= 1 && ch == '.'; dy++)
                        for (var dx = -1; dx <= 1 && ch == '.'; dx++)
                        {
                            int nx = x + dx, ny = y + dy;
                            if (nx >= 0 && ny >= 0 && nx < width && ny < height && map[ny, nx] != '.')
                            {
                                ch = 'k';
                            }
                        }
                    }
                    cs[x] = ch;
                }
                rows[y] = new string(cs);
            }

            // The rows are recomputed on every call, but after the first call Build returns the
            // cached sprite.
            return Build("icon_qol_glitch", rows, QolPalette, default);
        }

        public static Sprite HammerIcon()
        {
            var palette = new Dictionary<char, Color32>
            {
                ['k'] = new Color32(30, 30, 30, 255),
                ['g'] = new Color32(150, 155, 160, 255),
                ['w'] = new Color32(225, 228, 232, 255),
                ['b'] = new Color32(160, 105, 55, 255),
            };
            // Grey head with a w highlight and a brown handle, all edged in k.
            return Build("icon_hammer", HammerRows, palette, default);
        }

        public static Sprite Circle()
        {
            var palette = new Dictionary<char, Color32>
            {
                ['k'] = new Color32(20, 20, 20, 255),
                ['w'] = new Color32(255, 255, 255, 255),
            };
            // A white disc with a dark rim, cached under one fixed key.
            return Build("circle", CircleRows, palette, default);
        }

        public static Sprite CloseIcon()
        {
            var palette = new Dictionary<char, Color32>
            {
                ['g'] = new Color32(230, 230, 230, 255),
            };
            // Only the g strokes are drawn; everything else is clear.
            return Build("icon_close", CloseRows, palette, default);
        }

        public static Sprite ClockIcon(Color color)
        {
            var palette = new Dictionary<char, Color32> { ['g'] = C(color) };
            // One sprite per RGB colour. The '.' pixels stay clear, so only the face and hands
            // take the colour.
            return Build("icon_clock_" + ColorUtility.ToHtmlStringRGB(color), ClockRows, palette, default);
        }

        // ── Bitmaps ───────────────────────────────────────────────────────

        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// The result for any character a palette does not map.
        /// </summary>
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        /// <summary>
        /// Shared dark edge for pips and tag badges.
        /// </summary>
        public static readonly Color32 Outline = new Color32(20, 20, 20, 255);

        // o outline, h highlight, f fill, s shade.
        private static readonly string[] PipRows =
        {
            "..oooo..",
            ".ohhffo.",
            "ohhffffo",
            "ohfffffo",
            "offffffo",
            "offffsso",
            ".offsso.",
            "..oooo..",
        };

        /// <summary>
        /// Seven 9 by 9 badges indexed by tag number: o outline, f the tag colour, g the white
        /// glyph. The clear corners round the square.
        /// </summary>
        private static readonly string[][] TagGlyphs =
        {
            new[]
            {
                ".ooooooo.", "offfffffo", "offfffffo", "offfffffo",
                "ofgggggfo", "offfffffo", "offfffffo", "offfffffo", ".ooooooo.",
            },
            new[]
            {
                ".ooooooo.", "offfffffo", "offffffgo", "offfffgfo",
                "ogfffgffo", "ofgfgfffo", "offgffffo", "offfffffo", ".ooooooo.",
            },
            new[]
            {
                ".ooooooo.", "offgggffo", "ofgfffgfo", "offfffgfo",
                "offffgffo", "offfgfffo", "offfffffo", "offfgfffo", ".ooooooo.",
            },
            new[]
            {
                ".ooooooo.", "offfgfffo", "offfgfffo", "offfgfffo",
                "offfgfffo", "offfffffo", "offfgfffo", "offfffffo", ".ooooooo.",
            },
            new[]
            {
                ".ooooooo.", "offfffffo", "ofgfffgfo", "offgfgffo",
                "offfgfffo", "offgfgffo", "ofgfffgfo", "offfffffo", ".ooooooo.",
            },
            new[]
            {
                ".ooooooo.", "offfgfffo", "offfgfffo", "ogggggggo",
                "offgggffo", "offgfgffo", "ofgfffgfo", "offfffffo", ".ooooooo.",
            },
            new[]
            {
                ".ooooooo.", "offfffffo", "ofggfggfo", "ofgggggfo",
                "ofgggggfo", "offgggffo", "offfgfffo", "offfffffo", ".ooooooo.",
            },
        };

        // k outline, l light bevel, m dark bevel, f fill.
        private static readonly string[] FrameRows =
        {
            ".kkkkkk.",
            "kllllllk",
            "klffffmk",
            "klffffmk",
            "klffffmk",
            "klffffmk",
            "kmmmmmmk",
            ".kkkkkk.",
        };

        /// <summary>
        /// A 10 by 10 box with border b, dark inside d and clear corners.
        /// </summary>
        private static readonly string[] CheckOffRows =
        {
            ".bbbbbbbb.",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            ".bbbbbbbb.",
        };

        /// <summary>
        /// The same box, with the g pixels forming the tick.
        /// </summary>
        private static readonly string[] CheckOnRows =
        {
            ".bbbbbbbb.",
            "bddddddddb",
            "bdddddddgb",
            "bddddddggb",
            "bgddddggdb",
            "bggddggddb",
            "bdggggdddb",
            "bddggddddb",
            "bddddddddb",
            ".bbbbbbbb.",
        };

        /// <summary>
        /// 16 by 16: y for the back and tab, Y for the lighter front, r a stripe across the front,
        /// k the edges.
        /// </summary>
        private static readonly string[] FolderRows =
        {
            "................",
            "..kkkkk.........",
            ".kyyyyyk........",
            ".kyyyyyykkkkkkk.",
            ".kyyyyyyyyyyyyyk",
            ".kyyyyyyyyyyyyyk",
            ".kkkkkkkkkkkkkkk",
            ".kYYYYYYYYYYYYYk",
            ".kYYYYYYYYYYYYYk",
            ".kYYYrrrrrrrYYYk",
            ".kYYYYYYYYYYYYYk",
            ".kYYYYYYYYYYYYYk",
            ".kkkkkkkkkkkkkkk",
            "................",
            "................",
            "................",
        };

        // "QoL" on a 15 by 7 grid.
        private static readonly string[] QolGlyph =
        {
            ".###.......#...",
            "#...#......#...",
            "#...#..##..#...",
            "#...#.#..#.#...",
            "#.#.#.#..#.#...",
            "#..#..#..#.#...",
            ".##.#..##..####",
        };

        // w letter, r and c the colour split, k the dark box and outline.
        public static readonly Dictionary<char, Color32> QolPalette = new Dictionary<char, Color32>
        {
            ['w'] = new Color32(255, 255, 255, 255),
            ['r'] = new Color32(237, 28, 37, 255),
            ['c'] = new Color32(0, 200, 235, 255),
            ['k'] = new Color32(24, 24, 24, 255),
        };

        /// <summary>
        /// The icon's size in pixels: the glyph grid at 2x plus the margin on
        /// each side.
        /// </summary>
        public static readonly Vector2 QolIconSize = new Vector2(34f, 18f);

        /// <summary>
        /// 11 by 11; the handle ends in a single k pixel at the bottom.
        /// </summary>
        private static readonly string[] HammerRows =
        {
            "..kkkkkkk..",
            ".kgggggggk.",
            ".kgwwwwggk.",
            ".kgggggggk.",
            "..kkkbkkk..",
            "....kbk....",
            "....kbk....",
            "....kbk....",
            "....kbk....",
            "....kbk....",
            ".....k.....",
        };

        /// <summary>
        /// Symmetric top to bottom, so Build's bottom-up read cannot flip it.
        /// </summary>
        private static readonly string[] CircleRows =
        {
            "....kkkkkk....",
            "..kkwwwwwwkk..",
            ".kwwwwwwwwwwk.",
            ".kwwwwwwwwwwk.",
            "kwwwwwwwwwwwwk",
            "kwwwwwwwwwwwwk",
            "kwwwwwwwwwwwwk",
            "kwwwwwwwwwwwwk",
            "kwwwwwwwwwwwwk",
            "kwwwwwwwwwwwwk",
            ".kwwwwwwwwwwk.",
            ".kwwwwwwwwwwk.",
            "..kkwwwwwwkk..",
            "....kkkkkk....",
        };

        /// <summary>
        /// A 7 by 7 cross on a clear background.
        /// </summary>
        private static readonly string[] CloseRows =
        {
            "g.....g",
            ".g...g.",
            "..g.g..",
            "...g...",
            "..g.g..",
            ".g...g.",
            "g.....g",
        };

        /// <summary>
        /// A 7 by 7 ring with hands pointing up and right from the centre pixel.
        /// </summary>
        private static readonly string[] ClockRows =
        {
            "..ggg..",
            ".g.g.g.",
            "g..g..g",
            "g..gg.g",
            "g.....g",
            ".g...g.",
            "..ggg..",
        };
    }
}
