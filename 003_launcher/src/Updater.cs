/*
 * Carries out the launcher's file work against a release feed. Download buffers the manifest and
 * each asset in memory, and Verify checks the sha256 before anything reaches disk; only then are
 * mods written, BepInEx unzipped or the launcher exe replaced. Mod ticks and the uninstalled flag
 * are LauncherSettings keys. On disk, a mod is on or off depending on whether its DLL name carries
 * the .disabled suffix, and ModPath, InstalledModVersion, ApplyModChoice and the install methods
 * all use that naming. InstallBundled repeats the install from resources embedded in the launcher,
 * and BepInEx loading is switched through the enabled key of doorstop_config.ini.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

namespace MindnightModsLauncher
{
    // Everything the launcher does to the feed, the game folder and itself.
    static class Updater
    {
        const string Off = ".disabled"; // an unticked mod's DLL, as the in-game mods panel names it: BepInEx only loads *.dll

        // The running launcher; tests point it elsewhere.
        internal static string ExePath = Assembly.GetExecutingAssembly().Location;

        // ---------- feed ----------

        public static Manifest FetchManifest()
        {
            // The whole manifest is buffered before parsing, with no progress reported.
            using (var reader = new StreamReader(new MemoryStream(Download(Info.ManifestUrl, null, null))))
                return Manifest.Parse(reader.ReadToEnd());
        }

        // WebRequest, not HttpClient: the feed may be a file:// folder.
        static byte[] Download(string url, string label, Action<string, float> onProgress)
        {
            WebRequest req = WebRequest.Create(url);
            // This is 15 seconds, in milliseconds, for obtaining the response.
            req.Timeout = 15000;
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[81920];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (onProgress != null)
                        onProgress(label, resp.ContentLength > 0 ? (float)ms.Length / resp.ContentLength : -1f);
                }
                return ms.ToArray();
            }
        }

        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // Checked before anything is written, so a bad download changes nothing.
        static void Verify(byte[] data, string sha256, string what)
        {
            // A missing or empty hash skips the check. The expected value is trimmed and compared
            // case-insensitively.
            if (!string.IsNullOrEmpty(sha256) && !string.Equals(Sha256(data), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(what + " download is damaged (sha256 mismatch)");
        }

        // ---------- launcher self-update ----------

        public static bool LauncherNeedsUpdate(Manifest manifest)
        {
            Version latest;
            // Needs a launcher file name and a parseable version strictly newer than the running
            // one. For example, "1.3.0" against a running 1.2.5 gives true, while an unparseable
            // version gives false.
            return !string.IsNullOrEmpty(manifest.LauncherFile)
                && Version.TryParse(manifest.LauncherVersion ?? "", out latest) && latest > Info.Version;
        }

        // Windows lets a running exe be renamed, not overwritten: the old one becomes .old.
        public static void SelfUpdate(Manifest manifest, Action<string, float> onProgress)
        {
            // Downloading and verifying happen before any file is touched, so a failed download
            // leaves the current exe in place.
            byte[] data = Download(Info.AssetUrl(manifest.Tag, manifest.LauncherFile), "Updating the launcher", onProgress);
            Verify(data, manifest.LauncherSha256, manifest.LauncherFile);
            string old = ExePath + ".old";
            // A leftover .old from an earlier update is removed first, because File.Move does not
            // overwrite.
            if (File.Exists(old)) File.Delete(old);
            File.Move(ExePath, old);
            // If writing the new exe fails, the rename is undone and the exception propagates.
            try { File.WriteAllBytes(ExePath, data); }
            catch { File.Move(old, ExePath); throw; }
            // Starts the new exe with --updated. This method does not end the current process.
            Process.Start(new ProcessStartInfo(ExePath, "--updated")
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(ExePath) });
        }

        // The old process may still be closing right after an update: retry a while then.
        public static void CleanupAfterSelfUpdate()
        {
            string old = ExePath + ".old";
            // Allows up to 20 tries, 250 ms apart (about 5 seconds), when Info.JustUpdated is set,
            // and a single try otherwise. The loop stops as soon as the file is gone.
            for (int i = Info.JustUpdated ? 20 : 1; i > 0 && File.Exists(old); i--)
            {
                try { File.Delete(old); }
                catch { System.Threading.Thread.Sleep(250); }
            }
        }

        // The launcher was called MindnightLauncher before.
        public static void RemoveOldLaunchers()
        {
            // Any failure is swallowed, which leaves the old exe where it is.
            try
            {
                string old = Path.Combine(Path.GetDirectoryName(ExePath), "MindnightLauncher.exe");
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }

        // ---------- settings.ini: the ticks and the "uninstalled" flag ----------

        public static bool ModWanted(ModEntry mod) { return LauncherSettings.Get("ModOff." + mod.Id) == null; }

        /// <summary>
        /// Only the exact value "1" counts as uninstalled.
        /// </summary>
        public static bool Uninstalled { get { return LauncherSettings.Get("Uninstalled") == "1"; } }

        public static void ClearUninstalled() { LauncherSettings.Remove("Uninstalled"); }

        // An unticked mod's DLL is renamed to .dll.disabled, so BepInEx skips it; ticking renames it back.
        public static void ApplyModChoice(string gameDir, ModEntry mod, bool wanted)
        {
            // The choice is stored even when there is no game folder.
            if (wanted) LauncherSettings.Remove("ModOff." + mod.Id);
            else LauncherSettings.Set("ModOff." + mod.Id, "1");
            if (gameDir == null) return;
            // For example, unticking renames plugins/Foo/Foo.dll to Foo.dll.disabled, and ticking
            // reverses it. If the source is missing, nothing on disk changes. An existing target
            // is deleted first because File.Move does not overwrite.
            string path = ModPath(gameDir, mod), from = wanted ? path + Off : path, to = wanted ? path : path + Off;
            if (!File.Exists(from)) return;
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }

        // ---------- the game folder ----------

        public static bool IsGameRunning()
        {
            // The Process objects are disposed at once, since only their count is used. Finding
            // one match, or having no /proc as on Windows, decides the result directly.
            Process[] ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Info.GameExe));
            foreach (Process p in ps) p.Dispose();
            if (ps.Length > 0 || !Directory.Exists("/proc")) return ps.Length > 0;
            // Under Mono the game runs as "mono MINDNIGHT.exe", a process named mono.
            foreach (string d in Directory.GetDirectories("/proc"))
                try { if (Array.Exists(File.ReadAllText(d + "/cmdline").Split('\0'), a => Path.GetFileName(a) == Info.GameExe)) return true; }
                catch { }
            // Unreadable /proc entries are skipped. A result of false means no command line names
            // the game exe.
            return false;
        }

        public static string ModPath(string gameDir, ModEntry mod)
        {
            // The folder defaults to the Id and a null File defaults to Id + ".dll". For example,
            // Id "Foo" gives BepInEx/plugins/Foo/Foo.dll.
            return Path.Combine(gameDir, "BepInEx", "plugins",
                string.IsNullOrEmpty(mod.Folder) ? mod.Id : mod.Folder, mod.File ?? mod.Id + ".dll");
        }

        // The version of the installed DLL, ticked or not, or null when there is none.
        public static string InstalledModVersion(string gameDir, ModEntry mod)
        {
            string path = ModPath(gameDir, mod);
            if (!File.Exists(path)) path += Off;
            return File.Exists(path) ? DllVersion(path) : null;
        }

        static string DllVersion(string path)
        {
            Version v = null;
            try { v = AssemblyName.GetAssemblyName(path).Version; } catch { }
            if (v == null || v == new Version(0, 0, 0, 0))
                try { v = new Version(FileVersionInfo.GetVersionInfo(path).FileVersion); } catch { }
            if (v == null) return null;
            return v.Revision > 0 ? v.ToString() : v.ToString(v.Build >= 0 ? 3 : 2);
        }

        // Null (not installed) is older than anything; unreadable versions are not.
        public static bool IsOlder(string installed, string latest)
        {
            Version a, b;
            if (installed == null) return true;
            return Version.TryParse(installed, out a) && Version.TryParse(latest ?? "", out b) && Full(a) < Full(b);
        }

        static Version Full(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)); }

        // The ticked file matches the feed: its sha256 when the manifest gives one, else its version.
        public static bool ModUpToDate(string gameDir, ModEntry mod)
        {
            string path = ModPath(gameDir, mod);
            if (!File.Exists(path)) return false;
            // When the manifest gives a hash, it decides alone and the DLL version is not
            // consulted.
            if (!string.IsNullOrEmpty(mod.Sha256))
                return string.Equals(Sha256(File.ReadAllBytes(path)), mod.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            return !IsOlder(DllVersion(path), mod.Version);
        }

        // The core is what the game loads BepInEx from.
        public static bool BepInExInstalled(string gameDir)
        {
            return File.Exists(Path.Combine(gameDir, "BepInEx", "core", "BepInEx.dll"));
        }

        // bepinex.url may also be a file name beside the manifest (handy for a local feed).
        public static void InstallBepInEx(string gameDir, Manifest manifest, Action<string, float> onProgress)
        {
            // A value containing "://" is used as given; anything else is treated as an asset of
            // the manifest's tag.
            string url = manifest.BepInExUrl.Contains("://") ? manifest.BepInExUrl : Info.AssetUrl(manifest.Tag, manifest.BepInExUrl);
            byte[] data = Download(url, "Downloading BepInEx", onProgress);
            Verify(data, manifest.BepInExSha256, "BepInEx");
            Unzip(new MemoryStream(data), gameDir);
        }

        static void Unzip(Stream zip, string dir)
        {
            // The root ends with a separator, so the prefix check also rejects sibling folders
            // such as "Game2". Entries that resolve outside the game folder are skipped.
            string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            using (var archive = new ZipArchive(zip))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                    if (!path.StartsWith(root)) continue;
                    // An entry with an empty Name is a directory entry. Files are overwritten.
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
        }

        public static void InstallMod(string gameDir, Manifest manifest, ModEntry mod, Action<string, float> onProgress)
        {
            // Asset falls back to File when empty.
            string asset = string.IsNullOrEmpty(mod.Asset) ? mod.File : mod.Asset;
            byte[] data = Download(Info.AssetUrl(manifest.Tag, asset), "Downloading " + mod.Name, onProgress);
            Verify(data, mod.Sha256, mod.File);
            string path = ModPath(gameDir, mod);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            // Removes any disabled copy so only the fresh DLL remains. File.Delete does nothing
            // when that file is absent.
            File.Delete(path + Off);
        }

        // ---------- copies embedded in the launcher (offline) ----------

        static Stream Bundled(string file)
        {
            // Returns null when the launcher embeds no copy of that file.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("bundled/" + file);
        }

        /// <summary>
        /// Caches each mod's embedded version by Id, null included, so each DLL is extracted to a
        /// temp file at most once per process.
        /// </summary>
        static readonly Dictionary<string, string> bundledVersions = new Dictionary<string, string>();

        public static string BundledModVersion(ModEntry mod)
        {
            string v;
            lock (bundledVersions)
            {
                if (bundledVersions.TryGetValue(mod.Id, out v)) return v;
                using (Stream s = Bundled(mod.File))
                    if (s != null)
                    {
                        // DllVersion reads from a path, so the resource is copied to a temp file
                        // first.
                        string tmp = Path.GetTempFileName();
                        using (var f = File.Create(tmp)) s.CopyTo(f);
                        v = DllVersion(tmp);
                        File.Delete(tmp);
                    }
                return bundledVersions[mod.Id] = v;
            }
        }

        // What EnsureMods does online, from the embedded copies; without them nothing happens.
        public static void InstallBundled(string gameDir, Action<string, float> onProgress)
        {
            // BepInEx is unzipped only when its core is missing, and then doorstop is switched on.
            using (Stream zip = Bundled("BepInEx.zip"))
                if (zip != null && !BepInExInstalled(gameDir))
                {
                    onProgress("Installing BepInEx", -1f);
                    Unzip(zip, gameDir);
                    SetModsEnabled(gameDir, true);
                }
            foreach (ModEntry mod in KnownMods.All)
            {
                string bundled = BundledModVersion(mod);
                // Skipped when there is no embedded copy, the mod is unticked, or the installed
                // version is not older. A missing install counts as older.
                if (bundled == null || !ModWanted(mod) || !IsOlder(InstalledModVersion(gameDir, mod), bundled)) continue;
                onProgress("Installing " + mod.Name, -1f);
                string path = ModPath(gameDir, mod);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (Stream s = Bundled(mod.File))
                using (var f = File.Create(path)) s.CopyTo(f);
                File.Delete(path + Off);
            }
        }

        // ---------- doorstop_config.ini: BepInEx on or off ----------

        static string DoorstopIni(string gameDir) { return Path.Combine(gameDir, "doorstop_config.ini"); }

        static int EnabledLine(List<string> lines)
        {
            // Finds the first line whose trimmed text before '=' is exactly "enabled", ignoring
            // sections.
            return lines.FindIndex(l => l.IndexOf('=') > 0 && l.Substring(0, l.IndexOf('=')).Trim() == "enabled");
        }

        // Nothing to switch without the file: ModsEnabled then stays true and the caller says so.
        public static void SetModsEnabled(string gameDir, bool enabled)
        {
            string ini = DoorstopIni(gameDir);
            if (!File.Exists(ini)) return;
            var lines = new List<string>(File.ReadAllLines(ini));
            string line = "enabled = " + (enabled ? "true" : "false");
            int i = EnabledLine(lines);
            if (i >= 0) lines[i] = line;
            else lines.Insert(lines.IndexOf("[General]") + 1, line);
            File.WriteAllLines(ini, lines);
        }

        // Doorstop loads BepInEx unless its ini says otherwise.
        public static bool ModsEnabled(string gameDir)
        {
            string ini = DoorstopIni(gameDir);
            if (!File.Exists(ini)) return true;
            var lines = new List<string>(File.ReadAllLines(ini));
            int i = EnabledLine(lines);
            // Only "false", in any case, counts as off. A missing line or any other value means
            // on.
            return i < 0 || lines[i].Substring(lines[i].IndexOf('=') + 1).Trim().ToLowerInvariant() != "false";
        }

        // ---------- housekeeping ----------

        // Retired files go to BepInEx/obsolete/<path>, where BepInEx loads nothing.
        public static void RemoveObsolete(string gameDir, Manifest manifest)
        {
            foreach (string rel in manifest.Obsolete)
            {
                // Leading slashes are stripped so that Path.Combine keeps the path under the game
                // folder. For example, "/BepInEx/plugins/Old.dll" moves to
                // BepInEx/obsolete/BepInEx/plugins/Old.dll.
                string p = rel.Replace('\\', '/').TrimStart('/');
                string from = Path.Combine(gameDir, p), to = Path.Combine(gameDir, "BepInEx", "obsolete", p);
                if (!File.Exists(from) && !Directory.Exists(from)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // Whatever already sits at the target is removed, because neither Move overwrites.
                if (File.Exists(to)) File.Delete(to);
                if (Directory.Exists(to)) Directory.Delete(to, true);
                if (File.Exists(from)) File.Move(from, to); else Directory.Move(from, to);
            }
        }

        // The old flat layout (BepInEx/plugins/<File>) would load a mod twice beside its folder.
        public static void CleanupOldFiles(string gameDir, Manifest manifest)
        {
            // Falls back to the known mods when no manifest is at hand.
            foreach (ModEntry mod in manifest != null ? manifest.Mods.ToArray() : KnownMods.All)
            {
                if (string.IsNullOrEmpty(mod.File)) continue;
                string flat = Path.Combine(gameDir, "BepInEx", "plugins", mod.File);
                // The flat copy is deleted only when it is not the mod's own ModPath.
                if (File.Exists(flat) && flat != ModPath(gameDir, mod)) File.Delete(flat);
            }
        }

        // Everything the BepInEx zip and the mods put in the game folder; Documents is not touched.
        public static void UninstallAll(string gameDir)
        {
            string bep = Path.Combine(gameDir, "BepInEx");
            if (Directory.Exists(bep)) Directory.Delete(bep, true);
            // File.Delete does nothing for files that are already gone.
            foreach (string f in new[] { "doorstop_config.ini", "winhttp.dll", ".doorstop_version", "changelog.txt" })
                File.Delete(Path.Combine(gameDir, f));
            // The flag is set only after every deletion succeeds.
            LauncherSettings.Set("Uninstalled", "1");
        }

        public static List<string> ModSettingsFiles(string gameDir)
        {
            string dir = Path.Combine(gameDir, "BepInEx", "config");
            // Only .cfg files directly in config that match the prefix are included.
            return Directory.Exists(dir) ? new List<string>(Directory.GetFiles(dir, "jalnodor.mindnight.*.cfg")) : new List<string>();
        }

        public static int ResetModSettings(string gameDir)
        {
            List<string> files = ModSettingsFiles(gameDir);
            foreach (string f in files) File.Delete(f);
            // Returns how many files were found, and all of them were deleted.
            return files.Count;
        }

        // QualityOfLife's update guard lets the game start for 15 minutes after this mark.
        public static void AllowOutdatedLaunch(string gameDir)
        {
            string dir = Path.Combine(gameDir, "BepInEx", "config", "QualityOfLife");
            Directory.CreateDirectory(dir);
            // The mark holds the current UTC time as invariant-culture ticks.
            File.WriteAllText(Path.Combine(dir, "outdated-ok.txt"), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        }
    }
}
