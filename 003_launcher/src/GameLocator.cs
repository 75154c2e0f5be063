/*
 * Finds the game's install folder by walking a lazily produced, ordered list of candidate
 * directories and returning the first one that holds the game executable. Candidates come from the
 * launcher's saved setting, Steam library folders read from Steam's own files, an uninstall
 * registry entry, a running game process, and finally fixed-drive guesses. Registry and file reads
 * turn failures into null or empty text, and Find ignores per-candidate exceptions, so the search
 * just moves on. Because candidates are yielded on demand, later sources such as the process
 * lookup and drive scan run only when earlier ones fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MindnightModsLauncher
{
    // Locate a Mindnight install without help: the launcher's own settings, then every Steam library
    // folder Steam has registered, then the registry, then a running game process, then a drive scan
    // for the usual Steam locations.
    internal static class GameLocator
    {
        /// <summary>
        /// Only fixed drives are yielded, so removable and network drives are left out of the
        /// last-resort scan.
        /// </summary>
        static IEnumerable<string> FixedDrives()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                if (drive.DriveType == DriveType.Fixed) yield return drive.RootDirectory.FullName;
        }

        static IEnumerable<string> Candidates()
        {
            yield return LauncherSettings.Get("GameDir");

            // Every Steam library folder — correct regardless of C: vs D: vs E:.
            foreach (string library in SteamLibraries())
            {
                string manifest = Path.Combine(library, "steamapps", "appmanifest_" + Info.SteamAppId + ".acf");
                // Used when the manifest is missing or has no installdir entry.
                string folder = "MINDNIGHT";
                if (File.Exists(manifest))
                {
                    // Captures the quoted value after the installdir key, so a manifest line
                    // "installdir"  "MINDNIGHT" gives MINDNIGHT as the folder under
                    // steamapps\common.
                    Match installDir = Regex.Match(SafeRead(manifest), "\"installdir\"\\s+\"([^\"]+)\"");
                    if (installDir.Success) folder = installDir.Groups[1].Value;
                }
                yield return Path.Combine(library, "steamapps", "common", folder);
            }

            // Registry: the Steam app's own install location.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                yield return RegValue(RegistryHive.LocalMachine, view,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + Info.SteamAppId, "InstallLocation");

            // A running game wins over guessing. MainModule can throw for a process owned by someone else.
            string fromProcess = null;
            try
            {
                // GetProcessesByName takes the name without extension, and only the first matching
                // process is used.
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Info.GameExe)))
                {
                    fromProcess = Path.GetDirectoryName(p.MainModule.FileName);
                    break;
                }
            }
            catch { }
            // Stays null when no process matched or MainModule threw; IsGameDir rejects null.
            yield return fromProcess;

            // Last resort: look under every drive for the usual Steam roots.
            string[] roots = { "SteamLibrary", @"Steam", @"Program Files (x86)\Steam", @"Program Files\Steam", @"Games\Steam", @"Games\SteamLibrary", @"Jeux\Steam", @"Jeux\SteamLibrary" };
            foreach (string drive in FixedDrives())
                foreach (string root in roots)
                    yield return Path.Combine(drive, root, "steamapps", "common", "MINDNIGHT");
        }

        /// <summary>
        /// Null or empty is rejected up front, so no path is ever built from nothing.
        /// </summary>
        public static bool IsGameDir(string dir)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, Info.GameExe));
        }

        public static string Find()
        {
            // A malformed candidate that makes Path throw is skipped rather than ending the
            // search; null comes back only after every candidate fails.
            foreach (string dir in Candidates())
                try { if (IsGameDir(dir)) return Path.GetFullPath(dir); } catch { }
            return null;
        }

        public static string SteamPath()
        {
            var spots = new[] {
                RegValue(RegistryHive.CurrentUser,  RegistryView.Default,     @"Software\Valve\Steam", "SteamPath"),
                RegValue(RegistryHive.LocalMachine, RegistryView.Registry32,  @"SOFTWARE\Valve\Steam", "InstallPath"),
                RegValue(RegistryHive.LocalMachine, RegistryView.Registry64,  @"SOFTWARE\Valve\Steam", "InstallPath"),
                RegValue(RegistryHive.LocalMachine, RegistryView.Registry64,  @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath")
            };
            foreach (string spot in spots)
                if (!string.IsNullOrEmpty(spot) && Directory.Exists(spot)) return spot.Replace('/', '\\');
            return null;
        }

        static IEnumerable<string> SteamLibraries()
        {
            // Case-insensitive, so the Steam root or a library listed in both .vdf files is
            // yielded once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string steam = SteamPath();
            if (steam == null) yield break;
            if (seen.Add(steam)) yield return steam;
            foreach (string vdf in new[] { Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                                           Path.Combine(steam, "config", "libraryfolders.vdf") })
            {
                if (!File.Exists(vdf)) continue;
                // Accepts either a "path" key or a numeric key followed by a drive-letter path, so
                // "path"  "D:\\SteamLibrary" captures D:\\SteamLibrary, which the next line
                // unescapes to D:\SteamLibrary.
                foreach (Match m in Regex.Matches(SafeRead(vdf), "\"(?:path|\\d+)\"\\s+\"([A-Za-z]:[^\"]+)\""))
                {
                    string lib = m.Groups[1].Value.Replace(@"\\", @"\");
                    if (Directory.Exists(lib) && seen.Add(lib)) yield return lib;
                }
            }
        }

        /// <summary>
        /// Missing keys, non-string values and access errors all come back as null.
        /// </summary>
        static string RegValue(RegistryHive hive, RegistryView view, string key, string name)
        {
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                using (var sub = baseKey.OpenSubKey(key))
                    return sub == null ? null : sub.GetValue(name) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// An unreadable file reads as empty text, so the regexes that use it simply find no match.
        /// </summary>
        static string SafeRead(string path) { try { return File.ReadAllText(path); } catch { return ""; } }
    }
}
