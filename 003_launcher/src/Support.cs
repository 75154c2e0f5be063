/*
 * Holds the launcher's shared helpers: pixel-art drawing on GDI+ with an embedded font and ASCII
 * sprites, a key=value settings file, the built-in mod list, manifest parsing from JSON, and where
 * the feed and data folder live. Pixel.Font loads the font once and caches one Font per pixel
 * size, and every text helper measures and draws through that cache and the shared no-wrap
 * StringFormat, so measured widths match drawn ones. LauncherSettings finds its file through
 * Info.DataDir on every call, which creates or renames the data folder as a side effect.
 * Manifest.Parse and LauncherSettings.MigrateRenamedMods both read KnownMods.Renamed: old ids are
 * dropped from the feed and their settings move to the new ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MindnightModsLauncher
{
    // --- Pixel-art GDI: fuente Munro + primitivas --------------------------
    //
    // Munro va como resource embebido y se registra en un
    // PrivateFontCollection para que GDI+ la use sin instalarla en el sistema;
    // sin ella se usa Consolas.
    static class Pixel
    {
        /// <summary>
        /// Null until the first uncached Font call. After LoadFont it is non-null even when loading
        /// failed, so a failed load is not retried.
        /// </summary>
        static PrivateFontCollection fonts;
        /// <summary>
        /// One Font per requested size, kept for the life of the process; callers get the shared
        /// instance and must not dispose it.
        /// </summary>
        static readonly Dictionary<float, Font> cache = new Dictionary<float, Font>();

        public static Font Font(float px)
        {
            Font f;
            if (cache.TryGetValue(px, out f)) return f;
            if (fonts == null) LoadFont();
            // An empty collection means the embedded font failed to load; the Consolas fallback is
            // scaled down, e.g. a 20 px request gives a 16 px Consolas.
            f = (fonts != null && fonts.Families.Length > 0)
                ? new Font(fonts.Families[0], px, FontStyle.Regular, GraphicsUnit.Pixel)
                : new Font("Consolas", px * 0.8f, FontStyle.Regular, GraphicsUnit.Pixel);
            cache[px] = f;
            return f;
        }

        static void LoadFont()
        {
            fonts = new PrivateFontCollection();
            try
            {
                // If the resource is missing the stream is null, s.Length throws, and the catch
                // below leaves the collection empty.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MUNRO.ttf"))
                {
                    var bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    // The font bytes are copied into unmanaged memory because AddMemoryFont takes
                    // a pointer; the block stays allocated so the collection can keep reading it.
                    IntPtr mem = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, mem, bytes.Length);
                    fonts.AddMemoryFont(mem, bytes.Length);
                }
            }
            catch { /* sin la font: cae a Consolas vía Family vacía */ }
        }

        public static void Setup(Graphics g)
        {
            // Call before drawing sprites or text: one-bit text, no antialiasing,
            // nearest-neighbour scaling and a half-pixel offset make fills land on whole pixels,
            // so the art stays crisp.
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        }

        public static void Fill(Graphics g, Color c, float x, float y, float w, float h)
        {
            using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h);
        }

        // Marco: aro oscuro de t px + relleno, borde claro arriba/izquierda y
        // sombra abajo/derecha.
        public static void Frame(Graphics g, RectangleF r, Color fill, Color light, Color shade, float t = 2f)
        {
            // Later fills paint over earlier ones. With r = (0,0,100,40) and t = 2: the centre is
            // (2,2,96,36), the light strips start at (2,2), the bottom shade is at y = 36 and the
            // right shade at x = 96. The outer 2 px ring stays Dark, and where shade and light
            // overlap at the corners, the shade wins.
            Fill(g, Dark, r.X, r.Y, r.Width, r.Height);                 // oscurecimiento alrededor
            Fill(g, fill, r.X + t, r.Y + t, r.Width - 2 * t, r.Height - 2 * t); // centro
            Fill(g, light, r.X + t, r.Y + t, r.Width - 2 * t, t);       // borde claro arriba
            Fill(g, light, r.X + t, r.Y + t, t, r.Height - 2 * t);      // borde claro izq
            Fill(g, shade, r.X + t, r.Bottom - 2 * t, r.Width - 2 * t, t); // sombra abajo (press down)
            Fill(g, shade, r.Right - 2 * t, r.Y + t, t, r.Height - 2 * t); // sombra derecha
        }

        // Sprite de texto ASCII a px por pixel; lo que no está en la paleta = transparente.
        public static void Pattern(Graphics g, string[] rows, Dictionary<char, Color> pal, float x, float y, float px)
        {
            // Cell (i, j) is drawn at (x + i*px, y + j*px), so rows may differ in length.
            // Characters not in pal, such as '.', are skipped and let the background show.
            for (int j = 0; j < rows.Length; j++)
            {
                string row = rows[j];
                for (int i = 0; i < row.Length; i++)
                {
                    Color c;
                    if (pal.TryGetValue(row[i], out c)) Fill(g, c, x + i * px, y + j * px, px, px);
                }
            }
        }

        // Texto con sombra press-down 2px.
        public static void DrawText(Graphics g, string s, float size, Color c, float x, float y, bool shadow = true)
        {
            Font f = Font(size);
            if (shadow)
            {
                // The shadow is 200-alpha black offset 2 px down and right. It is drawn first so
                // the real text covers it.
                using (var sb = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                    g.DrawString(s, f, sb, x + 2, y + 2, Fmt);
            }
            using (var b = new SolidBrush(c)) g.DrawString(s, f, b, x, y, Fmt);
        }

        /// <summary>
        /// Uses the same Font cache and Fmt as DrawText, so trailing spaces count and nothing
        /// wraps; the width returned is the width drawn.
        /// </summary>
        public static SizeF Measure(Graphics g, string s, float size)
        { return g.MeasureString(s, Font(size), PointF.Empty, Fmt); }

        public static void DrawTextCentered(Graphics g, string s, float size, Color c, RectangleF r, bool shadow = false)
        {
            SizeF sz = Measure(g, s, size);
            // Example: text measuring 40x12 in a rect at (10,0) of 100x30 is drawn at (40,9). Text
            // larger than r gives a negative offset and spills evenly on both sides.
            DrawText(g, s, size, c, r.X + (r.Width - sz.Width) / 2, r.Y + (r.Height - sz.Height) / 2, shadow);
        }

        // Partir a líneas por palabras ENTERAS (el texto nunca se corta a media
        // palabra): se añaden palabras mientras quepan en maxW; si una sola
        // palabra ya no cabe, queda sola (desbordando, que es lo correcto antes
        // que partirla).
        public static List<string> Wrap(Graphics g, string text, float size, float maxW)
        {
            // The text is split on single spaces, so doubled spaces give empty words that keep the
            // extra space inside the line. An empty text gives an empty list, and null throws.
            var lines = new List<string>();
            string cur = "";
            foreach (string w in text.Split(' '))
            {
                string test = cur.Length == 0 ? w : cur + " " + w;
                // The cur.Length > 0 test always accepts the first word of a line, even a word
                // wider than maxW. Example with maxW = 50: "aa bb cc", where "aa bb" measures 45
                // and "aa bb cc" measures 70, gives the lines "aa bb" and "cc".
                if (cur.Length > 0 && Measure(g, test, size).Width > maxW)
                {
                    lines.Add(cur); cur = w; continue;
                }
                cur = test;
            }
            if (cur.Length > 0) lines.Add(cur);
            return lines;
        }

        // Nombres largos o sin espacios (lo que llegue del feed): se recorta
        // a maxW y se pone "..." si no entra.
        public static string Ellipsize(Graphics g, string text, float size, float maxW)
        {
            // Text that is null, empty or fits comes back unchanged. Otherwise prefixes are tried
            // from the longest down, with trailing spaces trimmed before "...". Example: "Long
            // name" first tries "Long nam...", then "Long na...", and so on. This can take up to
            // Length measurements, and if even one character plus "..." is too wide the result is
            // just "...".
            if (string.IsNullOrEmpty(text) || Measure(g, text, size).Width <= maxW) return text;
            for (int n = text.Length - 1; n > 0; n--)
            {
                string t = text.Substring(0, n).TrimEnd() + "...";
                if (Measure(g, t, size).Width <= maxW) return t;
            }
            return "...";
        }

        // --- paleta web + sprites ------------------------------------------
        public static readonly Color Bg = Color.FromArgb(20, 20, 20);       // #141414 body
        /// <summary>
        /// Alpha 225 makes panels slightly translucent over whatever was drawn beneath them.
        /// </summary>
        public static readonly Color Panel = Color.FromArgb(225, 30, 29, 28); // rgba(30,29,28,.88)
        public static readonly Color Light = Color.FromArgb(107, 107, 107);  // #6b6b6b
        public static readonly Color Dark = Color.FromArgb(10, 10, 10);      // #0a0a0a
        public static readonly Color Text = Color.FromArgb(240, 240, 240);   // #f0f0f0
        public static readonly Color TextGray = Color.FromArgb(150, 150, 150);
        public static readonly Color TextDim = Color.FromArgb(105, 105, 105);
        public static readonly Color Agent = Color.FromArgb(61, 209, 61);    // #3dd13d
        public static readonly Color Hacker = Color.FromArgb(237, 28, 37);   // #ed1c25
        public static readonly Color Warn = Color.FromArgb(230, 190, 40);
        public static readonly Color Link = Color.FromArgb(0, 166, 246);     // #00a6f6
        public static readonly Color Kofi = Color.FromArgb(255, 94, 91);     // #ff5e5b

        /// <summary>
        /// Shared by all text calls. GenericTypographic drops GDI+'s extra padding,
        /// MeasureTrailingSpaces makes "a " wider than "a", which Wrap relies on, and NoWrap keeps
        /// DrawString on one line so that Wrap alone decides the breaks.
        /// </summary>
        static readonly StringFormat Fmt = new StringFormat(StringFormat.GenericTypographic)
        {
            FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap
        };

        // Taza de Ko-fi en 12 filas de 16 celdas: 'w' = blanco, 'r' = rojo.
        public static readonly string[] KofiCup = new[] {
            "................",
            ".wwwwwwwwwww....",
            ".wwwwwwwwwwwwww.",
            ".wwwrrwrrwww..w.",
            ".wwrrrrrrrww..w.",
            ".wwrrrrrrrww..w.",
            ".wwwrrrrrwwwwww.",
            ".wwwwrrrwwww....",
            ".wwwwwrwwwww....",
            "..wwwwwwwww.....",
            "...wwwwwww......",
            "................"
        };

        // Casilla marcada / desmarcada en 10x10 celdas: 'b' borde, 'd' fondo,
        // 'g' tick.
        public static readonly string[] CheckOn = new[] {
            ".bbbbbbbb.",
            "bddddddddb",
            "bdddddddgb",
            "bddddddggb",
            "bgddddggdb",
            "bggddggddb",
            "bdggggdddb",
            "bddggddddb",
            "bddddddddb",
            ".bbbbbbbb."
        };
        /// <summary>
        /// Same border and fill as CheckOn without the 'g' tick cells, so both states draw at the
        /// same size and position.
        /// </summary>
        public static readonly string[] CheckOff = new[] {
            ".bbbbbbbb.",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            "bddddddddb",
            ".bbbbbbbb."
        };

        // Close: una X de 7x7. Minimize: barra de dos filas abajo.
        public static readonly string[] Close = new[] {
            "g.....g",
            ".g...g.",
            "..g.g..",
            "...g...",
            "..g.g..",
            ".g...g.",
            "g.....g"
        };
        /// <summary>
        /// Seven rows of seven cells like Close, so both window buttons share one size; only the
        /// last two rows are drawn.
        /// </summary>
        public static readonly string[] Minimize = new[] {
            ".......", ".......", ".......", ".......", ".......", "ggggggg", "ggggggg"
        };

        // Carpeta: 16 filas de 16 celdas.
        public static readonly string[] Folder = new[] {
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
            "................"
        };
        /// <summary>
        /// Builds a new dictionary on each call, so a caller can change its copy without affecting
        /// others. 'y' and 'Y' are separate keys: the darker back of the folder and the lighter
        /// front.
        /// </summary>
        public static Dictionary<char, Color> FolderPalette()
        {
            return new Dictionary<char, Color>()
            {
                {  'k', Color.FromArgb(46,46,46) },
                {  'y', Color.FromArgb(184,135,58) },
                {  'Y', Color.FromArgb(227,185,100) },
                {  'r', Color.FromArgb(192,57,43) }
            };
        }


        public static readonly string[] Qol = new[] {
            "................",
            "................",
            "...kkk...kkk..y.",
            "..krrrk.krrrkyyy",
            ".krhhrrrrrrrrky.",
            ".krhrrrwrrrrrk..",
            ".krrrrrwrrrrrk..",
            ".krrrwwwwwrrrk..",
            "..krrrrwrrrrk...",
            "...krrrwrrrk....",
            "....krrrrrk.....",
            ".....krrrk......",
            "......krk.......",
            ".......k........",
            "................",
            "................"
        };

        /// <summary>
        /// Built fresh on each call, like FolderPalette, for use with the Qol sprite in Pattern and
        /// AppIcon.
        /// </summary>
        public static Dictionary<char, Color> QolPalette()
        {
            return new Dictionary<char, Color>()
            {
                {  'k', Color.FromArgb(30,30,30) },
                {  'r', Color.FromArgb(237,28,37) },
                {  'h', Color.FromArgb(255,138,138) },
                {  'w', Color.White },
                {  'y', Color.FromArgb(255,214,35) }
            };
        }
        // --- Icono de la ventana: el sprite Qol en escala x2, sobre
        // transparente.
        public static Icon AppIcon()
        {
            // 32x32 is the 16x16 Qol sprite at 2 px per cell.
            var b = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.Transparent);
                Pattern(g, Qol, QolPalette(), 0f, 0f, 2f);
            }
            // GetHicon turns the bitmap into a native icon handle, and Icon.FromHandle wraps that
            // handle.
            return Icon.FromHandle(b.GetHicon());
        }

        // Logo de Ko-fi embebido como resource; se carga una sola vez.
        static Image kofi;
        /// <summary>
        /// On failure kofi stays null, so this returns null and tries again on the next call. The
        /// image is copied into a new Bitmap because Image.FromStream needs its stream to stay
        /// open, and the stream closes here.
        /// </summary>
        public static Image KofiLogo()
        {
            if (kofi != null) return kofi;
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("kofi.png"))
                using (var src = Image.FromStream(s))
                    kofi = new Bitmap(src);
            }
            catch { }
            return kofi;
        }

        /// <summary>
        /// Copied into a new Bitmap so that the file is closed and unlocked on return; file and
        /// decode errors reach the caller.
        /// </summary>
        public static Image LoadImage(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var src = Image.FromStream(stream))
                return new Bitmap(src);
        }
    }
    // --- Configuración del lanzador ----------------------------------------
    // Archivo propio con líneas "Clave=valor" en la carpeta de datos.
    static class LauncherSettings
    {
        /// <summary>
        /// Evaluated on every access, so each settings call goes through Info.DataDir and its
        /// folder checks.
        /// </summary>
        static string FilePath { get { return Path.Combine(Info.DataDir, "settings.ini"); } }

        // Compara la clave antes del '=' ignorando los espacios alrededor.
        static bool IsKey(string line, string key)
        {
            // eq > 0 rejects lines with no '=' or starting with '='. Matching is case-sensitive
            // after trimming, so " Width = 5" matches "Width" but not "width".
            int eq = line.IndexOf('=');
            return eq > 0 && line.Substring(0, eq).Trim() == key;
        }

        /// <summary>
        /// Returns the trimmed value of the first matching line: "Key=" gives "", and a missing
        /// file, a missing key or a read error gives null.
        /// </summary>
        public static string Get(string key)
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                foreach (string line in File.ReadAllLines(FilePath))
                    if (IsKey(line, key)) return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Every existing line for the key is removed and a single new line is appended at the end,
        /// so duplicates collapse and the key moves to the bottom. I/O errors are swallowed and the
        /// change is simply lost.
        /// </summary>
        public static void Set(string key, string value)
        {
            try
            {
                var lines = File.Exists(FilePath)
                    ? new List<string>(File.ReadAllLines(FilePath)) : new List<string>();
                lines.RemoveAll(l => IsKey(l, key));
                lines.Add(key + "=" + value);
                File.WriteAllLines(FilePath, lines);
            }
            catch { }
        }

        /// <summary>
        /// The file is rewritten only when at least one line was removed.
        /// </summary>
        public static void Remove(string key)
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                var lines = new List<string>(File.ReadAllLines(FilePath));
                if (lines.RemoveAll(l => IsKey(l, key)) > 0) File.WriteAllLines(FilePath, lines);
            }
            catch { }
        }

        // Un rename no debe perder la config: si todavía existe la clave del
        // nombre viejo, su valor pasa a la del nuevo (si esta aún no existe)
        // y la vieja se borra.
        public static void MigrateRenamedMods()
        {
            // Each Get, Set and Remove rereads the file. Example: with ModOff.Payload=1 and no
            // ModOff.MoreGamemodes, the value 1 is copied to the new key and the old line is
            // deleted. If the new key already exists, its value is kept and the old value is
            // discarded.
            foreach (var kv in KnownMods.Renamed)
            {
                string oldValue = Get("ModOff." + kv.Key);
                if (oldValue == null) continue;
                if (Get("ModOff." + kv.Value) == null) Set("ModOff." + kv.Value, oldValue);
                Remove("ModOff." + kv.Key);
            }
        }
    }

    // --- Mod disponible ----------------------------------------------------
    class ModEntry
    {
        /// <summary>
        /// Filled from a manifest entry or the built-in list; fields the source omits stay null.
        /// </summary>
        public string Id, Name, Author, Version, File, Asset, Folder, Sha256,
            Description, Changes;
        /// <summary>
        /// Parse never sets this, so every entry it builds starts as true.
        /// </summary>
        public bool DefaultOn = true;
    }

    // Mods conocidos: se muestran también sin red.
    static class KnownMods
    {
        /// <summary>
        /// Linear, case-sensitive search over the built-in list; null when no id matches.
        /// </summary>
        public static ModEntry Find(string id)
        {
            foreach (var m in All) if (m.Id == id) return m;
            return null;
        }

        /// <summary>
        /// Built-in entries carry no Version, Asset or Sha256, so they describe the mods but not a
        /// download.
        /// </summary>
        public static readonly ModEntry[] All = new[] {
            new ModEntry { Id = "QualityOfLife", Name = "Quality Of Life", Author = "Plimpton",
                File = "QualityOfLife.dll", Folder = "QualityOfLife",
                Description = "Notes, tags, hammer, flags, chat tools" },
            new ModEntry { Id = "MoreGamemodes", Name = "More Gamemodes", Author = "Plimpton",
                File = "MoreGamemodes.dll", Folder = "MoreGamemodes",
                Description = "Payload and Alphas game modes (all players need it)" },
        };

        // Mods que cambiaron de nombre: id viejo -> id nuevo.
        public static readonly Dictionary<string, string> Renamed =
            new Dictionary<string, string> { { "Payload", "MoreGamemodes" } };
    }

    // --- Manifest ----------------------------------------------------------
    class Manifest
    {
        public string Tag, Date;
        public string LauncherVersion, LauncherFile, LauncherSha256;
        public string BepInExVersion, BepInExUrl, BepInExSha256;
        public List<ModEntry> Mods = new List<ModEntry>();
        // Rutas (relativas) de mods que ya no existen y se apartan al instalar.
        public List<string> Obsolete = new List<string>();

        public static Manifest Parse(string json)
        {
            // The JSON root must be an object; an array, a scalar or a null result throws
            // FormatException.
            var root = MiniJson.Read(json) as Dictionary<string, object>;
            if (root == null) throw new FormatException("invalid manifest");
            var m = new Manifest { Tag = MiniJson.Str(root, "tag"), Date = MiniJson.Str(root, "date") };

            object launcherObj;
            // The launcher and bepinex sections are optional; when absent or not objects, their
            // fields stay null.
            if (root.TryGetValue("launcher", out launcherObj) && launcherObj is Dictionary<string, object> launcher)
            {
                m.LauncherVersion = MiniJson.Str(launcher, "version");
                m.LauncherFile = MiniJson.Str(launcher, "file");
                m.LauncherSha256 = MiniJson.Str(launcher, "sha256");
            }
            object bepObj;
            if (root.TryGetValue("bepinex", out bepObj) && bepObj is Dictionary<string, object> bep)
            {
                m.BepInExVersion = MiniJson.Str(bep, "version");
                m.BepInExUrl = MiniJson.Str(bep, "url");
                m.BepInExSha256 = MiniJson.Str(bep, "sha256");
            }
            // Entries that are not objects are skipped.
            foreach (var item in MiniJson.List(root, "mods"))
            {
                var o = item as Dictionary<string, object>;
                if (o != null)
                {
                    string modId = MiniJson.Str(o, "id");
                    // Los ids renombrados ya no se muestran.
                    if (modId != null && KnownMods.Renamed.ContainsKey(modId)) continue;
                    // An entry with a null id is still added; only ids listed in Renamed are
                    // dropped.
                    m.Mods.Add(new ModEntry {
                    Id = modId,
					Name = MiniJson.Str(o, "name"),
                    Author = MiniJson.Str(o, "author"),
                    Version = MiniJson.Str(o, "version"),
                    File = MiniJson.Str(o, "file"),
                    Asset = MiniJson.Str(o, "asset"),
                    Folder = MiniJson.Str(o, "folder"),
                    Sha256 = MiniJson.Str(o, "sha256"),
                    Description = MiniJson.Str(o, "description"),
                    Changes = MiniJson.Str(o, "changes")
                });
                }
            }
            // Only non-empty string entries are kept; other values are ignored.
            foreach (var item in MiniJson.List(root, "obsolete"))
            {
                var s = item as string;
                if (s != null && s.Length > 0) m.Obsolete.Add(s);
            }
            return m;
        }
    }

    // --- Identidad, versión y dónde vive el feed ---------------------------
    static class Info
    {
        public const string Owner = "pellerix";
        public const string Repo = "Mindnight-Mods";
        public const string RepoUrl = "https://github.com/" + Owner + "/" + Repo;
        public const string SiteUrl = "https://cyralin.pages.dev";
        public const string DefaultFeed = "https://cyralin.pages.dev";
        public const string KofiUrl = "https://ko-fi.com/pellerix";
        public const string SteamAppId = "667870";
        public const string GameExe = "MINDNIGHT.exe";
        /// <summary>
        /// Read from the assembly metadata once, when the class is first used.
        /// </summary>
        public static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version;
        public static string VersionText
        {
            get { return Version.Major + "." + Version.Minor + "." + Version.Build; }
        }

        // La app se abrió con --updated.
        public static bool JustUpdated;

        // MINDNIGHT_MODS_FEED permite cambiar el feed (URL o carpeta local);
        // sin ella, el sitio.
        public static readonly string Feed =
            Environment.GetEnvironmentVariable("MINDNIGHT_MODS_FEED") is string e && e.Length > 0
                ? e : DefaultFeed;

        /// <summary>
        /// With a feed set, the manifest is read from the feed's root as manifest.json.
        /// </summary>
        public static string ManifestUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(Feed)) return FeedUrl("manifest.json");
                return RepoUrl + "/releases/latest/download/manifest.json";
            }
        }

        /// <summary>
        /// With a feed set, the tag is ignored and every asset sits directly under the feed's root.
        /// </summary>
        public static string AssetUrl(string tag, string file)
        {
            if (!string.IsNullOrEmpty(Feed)) return FeedUrl(file);
            return RepoUrl + "/releases/download/" + tag + "/" + file;
        }

        // <base>/<file>: un feed sin "://" es un directorio local y se
        // convierte en URI file://.
        static string FeedUrl(string file)
        {
            if (!Feed.Contains("://"))
                return new Uri(Path.Combine(Feed, file)).AbsoluteUri;
            return Feed.TrimEnd('/') + "/" + file;
        }

        // %APPDATA%\MindnightModsLauncher; si solo existe la carpeta vieja
        // MindnightLauncher, se renombra.
        public static string DataDir
        {
            get
            {
                // Resolved again on every access, so the rename check and CreateDirectory run for
                // each settings read or write.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string target = Path.Combine(appData, "MindnightModsLauncher");
                string old = Path.Combine(appData, "MindnightLauncher");
                // The old folder is moved only when the new one does not exist yet. If the move
                // fails, the error is ignored and an empty new folder is created below.
                if (!Directory.Exists(target) && Directory.Exists(old))
                {
                    try { Directory.Move(old, target); } catch { }
                }
                // Does nothing when the folder already exists, and guarantees that callers can
                // write into target.
                Directory.CreateDirectory(target);
                return target;
            }
        }
    }
}
