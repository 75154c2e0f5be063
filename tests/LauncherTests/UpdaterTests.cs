/*
 * Tests the launcher's Updater against a local feed folder. Each test publishes a manifest.json
 * and files built in code, reads the feed back through Updater.FetchManifest, and then installs,
 * toggles, uninstalls or self-updates a fresh game folder. The static constructor sets the feed
 * and config environment variables before these tests touch any launcher type. The class fixture
 * removes the shared temp root after the last test. Each test instance gets its own game folder
 * holding only the exe, and it starts with settings.ini deleted so that settings saved by earlier
 * tests do not carry over.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MindnightModsLauncher;
using Xunit;

namespace LauncherTests
{
    // One class: the feed folder (Info.Feed) and settings.ini are per process, so the tests run one by one.
    public class UpdaterTests : IDisposable, IClassFixture<UpdaterTests.TempRoot>
    {
        /// <summary>
        /// xUnit creates this once for the class and disposes it after the last test, so the whole
        /// root with the feed, the built assemblies and every game folder is deleted recursively
        /// only then.
        /// </summary>
        public sealed class TempRoot : IDisposable { public void Dispose() { Directory.Delete(Root, true); } }

        /// <summary>
        /// A new GUID name keeps separate runs apart; being static, the feed and the environment
        /// point at one place for the whole process.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        static readonly string FeedDir = Path.Combine(Root, "feed");

        static UpdaterTests()
        {
            Directory.CreateDirectory(FeedDir);
            // Read once by Info and by the folder lookup: set before either runs.
            Environment.SetEnvironmentVariable("MINDNIGHT_MODS_FEED", FeedDir);
            // Config lookups that honour XDG_CONFIG_HOME then resolve inside the temp root instead
            // of the user's profile.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        /// <summary>
        /// An instance field: xUnit builds a new instance for each test, so each test gets its own
        /// game folder under the root.
        /// </summary>
        readonly string game = Path.Combine(Root, Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(game);
            // Only the file's presence matters here, and UninstallAll is expected to leave exactly
            // this entry behind.
            File.WriteAllText(Path.Combine(game, "MINDNIGHT.exe"), "game");
            // Removes launcher settings such as GameDir or mod choices that an earlier test saved.
            File.Delete(Path.Combine(Info.DataDir, "settings.ini"));
        }

        /// <summary>
        /// Deletes this test's game folder recursively; the root goes with TempRoot.
        /// </summary>
        public void Dispose() { Directory.Delete(game, true); }

        // ---------- a feed built in code ----------

        static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Writes the file into the feed and returns its hash, so a manifest entry and its file
        /// agree unless a test passes its own hash.
        /// </summary>
        static string Put(string file, byte[] data) { File.WriteAllBytes(Path.Combine(FeedDir, file), data); return Sha(data); }

        // A tiny assembly with a version; an exe writes its arguments to <marker>.
        static byte[] Assembly(string name, string version, string marker = null)
        {
            // Each build gets its own GUID directory, because Save writes by file name and two
            // builds of one name would collide; a marker makes the file an .exe, otherwise it is a
            // .dll.
            string dir = Path.Combine(Root, "asm", Guid.NewGuid().ToString("N")), file = name + (marker == null ? ".dll" : ".exe");
            Directory.CreateDirectory(dir);
            // Save access lets the dynamic assembly be written to disk, and the version given here
            // becomes the file's assembly version.
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name) { Version = new Version(version) }, AssemblyBuilderAccess.Save, dir);
            var type = ab.DefineDynamicModule(name, file).DefineType("P", TypeAttributes.Public);
            if (marker != null)
            {
                // The emitted Main does File.WriteAllText(marker, string.Join(" ", args)), so the
                // launched exe records the arguments it was started with.
                var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
                var il = main.GetILGenerator();
                il.Emit(OpCodes.Ldstr, marker);
                il.Emit(OpCodes.Ldstr, " ");
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Call, typeof(string).GetMethod("Join", new[] { typeof(string), typeof(string[]) }));
                il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
                il.Emit(OpCodes.Ret);
                // Without an entry point the saved .exe could not be run as a console application.
                ab.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            }
            // CreateType completes the type so that Save can write it into the module.
            type.CreateType();
            ab.Save(file);
            // The bytes are returned, not the path, so callers can Put them into the feed or
            // compare them with an installed file.
            return File.ReadAllBytes(Path.Combine(dir, file));
        }

        // The real BepInEx 5 zip layout, with stand-in contents.
        static byte[] BepInExZip()
        {
            // The doorstop_config.ini entry holds enabled = true and a target_assembly line, which
            // the vanilla test expects SetModsEnabled to flip and keep.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                foreach (var e in new[] {
                    new[] { "BepInEx/core/BepInEx.dll", "core" }, new[] { "BepInEx/core/0Harmony.dll", "harmony" },
                    new[] { "winhttp.dll", "loader" }, new[] { ".doorstop_version", "4.0.0" }, new[] { "changelog.txt", "log" },
                    new[] { "doorstop_config.ini", "[General]\n# Enable Doorstop?\nenabled = true\ntarget_assembly = BepInEx\\core\\BepInEx.Preloader.dll\n" } })
                    using (var w = new StreamWriter(zip.CreateEntry(e[0]).Open())) w.Write(e[1]);
            // The archive is disposed first so its central directory is written into the stream;
            // ToArray still works on the closed MemoryStream.
            return ms.ToArray();
        }

        // Publishes the feed (manifest.json in Manifest.Parse's format) and reads it back as the launcher does.
        static Manifest Publish(string qolVersion = "0.6.3", string qolSha = null, string launcherVersion = "1.0.0", byte[] launcher = null)
        {
            // Every call rewrites all feed files, so a later Publish in the same test replaces the
            // earlier feed.
            string qol = Put("QualityOfLife.dll", Assembly("QualityOfLife", qolVersion));
            string mg = Put("MoreGamemodes.dll", Assembly("MoreGamemodes", "0.2.2"));
            string bep = Put("BepInEx_5.4.23.zip", BepInExZip());
            // Without launcher bytes no exe is written and the manifest's launcher sha256 is
            // empty.
            string exe = launcher != null ? Put("CyraLin.exe", launcher) : "";
            // The Payload entry has no folder or sha256 and its folder is listed in obsolete. The
            // bepinex url is a file URI pointing into the feed folder.
            File.WriteAllText(Path.Combine(FeedDir, "manifest.json"), @"{ ""tag"": ""v1"", ""date"": ""2025-12-01"",
  ""launcher"": { ""version"": """ + launcherVersion + @""", ""file"": ""CyraLin.exe"", ""sha256"": """ + exe + @""" },
  ""bepinex"": { ""version"": ""5.4.23"", ""url"": """ + new Uri(Path.Combine(FeedDir, "BepInEx_5.4.23.zip")).AbsoluteUri + @""", ""sha256"": """ + bep + @""" },
  ""mods"": [
    { ""id"": ""QualityOfLife"", ""name"": ""Quality Of Life"", ""version"": """ + qolVersion + @""", ""file"": ""QualityOfLife.dll"", ""folder"": ""QualityOfLife"", ""sha256"": """ + (qolSha ?? qol) + @""" },
    { ""id"": ""Payload"", ""name"": ""Payload"", ""version"": ""0.1.0"", ""file"": ""Payload.dll"" },
    { ""id"": ""MoreGamemodes"", ""name"": ""More Gamemodes"", ""version"": ""0.2.2"", ""file"": ""MoreGamemodes.dll"", ""folder"": ""MoreGamemodes"", ""sha256"": """ + mg + @""" } ],
  ""obsolete"": [ ""BepInEx/plugins/Payload"" ] }");
            // Reads the manifest through the same fetch the launcher uses, which finds the feed
            // through the variable set in the static constructor.
            return Updater.FetchManifest();
        }

        /// <summary>
        /// Single throws when the id is missing or appears twice.
        /// </summary>
        static ModEntry Mod(Manifest m, string id) { return m.Mods.Single(e => e.Id == id); }

        // What the launcher's EnsureMods does with a manifest.
        void Ensure(Manifest m)
        {
            // BepInEx is installed and loading is switched on only for a folder without BepInEx.
            if (!Updater.BepInExInstalled(game)) { Updater.InstallBepInEx(game, m, null); Updater.SetModsEnabled(game, true); }
            Updater.RemoveObsolete(game, m);
            Updater.CleanupOldFiles(game, m);
            // A mod is installed only when it is ticked and not already up to date, so unticked
            // mods stay absent.
            foreach (ModEntry mod in m.Mods)
                if (Updater.ModWanted(mod) && !Updater.ModUpToDate(game, mod)) Updater.InstallMod(game, m, mod, null);
        }

        /// <summary>
        /// Lists every .dll under plugins in any subfolder; a name ending in .dll.disabled does not
        /// match, which the tick tests use to tell what BepInEx would load.
        /// </summary>
        string[] LoadedDlls() { return Directory.GetFiles(Path.Combine(game, "BepInEx", "plugins"), "*.dll", SearchOption.AllDirectories); }

        // ---------- one test per job ----------

        [Fact]
        public void StartupInstallsBepInExAndTheTickedModsOnly()
        {
            // GameDir is set so GameLocator.Find returns this test's folder for ApplyModChoice
            // below.
            LauncherSettings.Set("GameDir", game);
            // A leftover plugin folder that the manifest lists as obsolete; it is expected to be
            // moved under BepInEx/obsolete, not deleted.
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "Payload"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "plugins", "Payload", "Payload.dll"), "old");
            Manifest m = Publish();
            // MoreGamemodes is unticked before Ensure runs, so it is never installed.
            Updater.ApplyModChoice(GameLocator.Find(), Mod(m, "MoreGamemodes"), false);

            Ensure(m);

            Assert.True(Updater.BepInExInstalled(game));
            Assert.True(Updater.ModsEnabled(game));
            Assert.Equal("0.6.3", Updater.InstalledModVersion(game, Mod(m, "QualityOfLife")));
            Assert.True(Updater.ModUpToDate(game, Mod(m, "QualityOfLife")));
            Assert.Null(Updater.InstalledModVersion(game, Mod(m, "MoreGamemodes")));
            Assert.True(File.Exists(Path.Combine(game, "BepInEx", "obsolete", "BepInEx", "plugins", "Payload", "Payload.dll")));
            // Only QualityOfLife's dll remains loadable: Payload was moved out and MoreGamemodes
            // was skipped.
            Assert.Equal(new[] { Updater.ModPath(game, Mod(m, "QualityOfLife")) }, LoadedDlls());
        }

        [Fact]
        public void UntickHidesTheModFromBepInExAndTickBringsItBack()
        {
            Manifest m = Publish();
            Ensure(m);
            ModEntry qol = Mod(m, "QualityOfLife");

            // Unticking renames the installed dll with a .disabled suffix rather than deleting it.
            Updater.ApplyModChoice(game, qol, false);
            Assert.False(Updater.ModWanted(qol));
            Assert.DoesNotContain(Updater.ModPath(game, qol), LoadedDlls());
            Assert.True(File.Exists(Updater.ModPath(game, qol) + ".disabled")); // the name the in-game mods panel lists
            Assert.Equal("0.6.3", Updater.InstalledModVersion(game, qol)); // still shown as installed

            Updater.ApplyModChoice(game, qol, true);
            Assert.True(Updater.ModWanted(qol));
            Assert.Contains(Updater.ModPath(game, qol), LoadedDlls());
        }

        [Fact]
        public void VanillaTurnsDoorstopOffAndModdedBackOn()
        {
            Ensure(Publish());
            string ini = Path.Combine(game, "doorstop_config.ini");

            // Switching off edits doorstop_config.ini in place: enabled becomes false while the
            // target_assembly line stays.
            Updater.SetModsEnabled(game, false);
            Assert.False(Updater.ModsEnabled(game));
            Assert.Contains("enabled = false", File.ReadAllText(ini));
            Assert.Contains("target_assembly", File.ReadAllText(ini));

            Updater.SetModsEnabled(game, true);
            Assert.True(Updater.ModsEnabled(game));
        }

        [Fact]
        public void UninstallAllLeavesTheGameVanilla()
        {
            Ensure(Publish());

            Updater.UninstallAll(game);

            // Only the exe may remain, so the BepInEx folder and every file extracted from the
            // zip's top level must be gone.
            Assert.Equal(new[] { "MINDNIGHT.exe" }, Directory.GetFileSystemEntries(game).Select(Path.GetFileName));
            // Uninstalled stays true until ClearUninstalled resets it.
            Assert.True(Updater.Uninstalled);
            Updater.ClearUninstalled();
            Assert.False(Updater.Uninstalled);
        }

        [Fact]
        public void ResetModSettingsDeletesOnlyTheModsCfgFiles()
        {
            string cfg = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(Path.Combine(cfg, "QualityOfLife"));
            // Two mod cfg files, BepInEx's own cfg and a json in a mod subfolder; only the first
            // two count as mod settings.
            foreach (string f in new[] { "jalnodor.mindnight.qualityoflife.cfg", "jalnodor.mindnight.moregamemodes.cfg", "BepInEx.cfg", "QualityOfLife/session.json" })
                File.WriteAllText(Path.Combine(cfg, f), "x");

            Assert.Equal(2, Updater.ModSettingsFiles(game).Count);
            // ResetModSettings returns the number of files it deleted.
            Assert.Equal(2, Updater.ResetModSettings(game));
            Assert.Empty(Updater.ModSettingsFiles(game));
            Assert.True(File.Exists(Path.Combine(cfg, "BepInEx.cfg")));
            Assert.True(File.Exists(Path.Combine(cfg, "QualityOfLife", "session.json")));
        }

        [Fact]
        public void SelfUpdateReplacesTheLauncherAndStartsItWithUpdated()
        {
            string app = Path.Combine(game, "app"), marker = Path.Combine(app, "started.txt");
            Directory.CreateDirectory(app);
            // ExePath is static and shared by the whole process, so it is restored in finally for
            // the other tests.
            string saved = Updater.ExePath;
            Updater.ExePath = Path.Combine(app, "MindnightModsLauncher.exe");
            File.WriteAllText(Updater.ExePath, "old launcher");
            // A runnable exe that writes its arguments to the marker, so the test can see how the
            // new launcher was started.
            byte[] next = Assembly("NewLauncher", "99.0.0", marker);
            try
            {
                Manifest m = Publish(launcherVersion: "99.0.0", launcher: next);
                Assert.True(Updater.LauncherNeedsUpdate(m));

                Updater.SelfUpdate(m, null);

                // The launcher file at ExePath must now hold exactly the bytes published in the
                // feed.
                Assert.Equal(next, File.ReadAllBytes(Updater.ExePath));
                // The new process runs on its own, so this polls up to 100 times at 100 ms, about
                // ten seconds, for the marker to appear.
                for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
                // The arguments joined by spaces must be exactly --updated.
                Assert.Equal("--updated", File.ReadAllText(marker));
                Updater.CleanupAfterSelfUpdate();
                // After CleanupAfterSelfUpdate no .old copy may remain beside ExePath.
                Assert.False(File.Exists(Updater.ExePath + ".old"));
            }
            finally { Updater.ExePath = saved; }
        }

        [Fact]
        public void PlayAnywayWritesTheMarkerQualityOfLifeReads()
        {
            Updater.AllowOutdatedLaunch(game);
            // The marker holds DateTime ticks as a decimal number; they are read as UTC and must
            // fall within the last minute.
            long ticks = long.Parse(File.ReadAllText(Path.Combine(game, "BepInEx", "config", "QualityOfLife", "outdated-ok.txt")));
            Assert.InRange(DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        // ---------- offline: the copies bundled with the launcher ----------

        [Fact]
        public void OfflineInstallPutsTheBundledBepInExAndModsInTheGame()
        {
            // The progress callback ignores its arguments; the install uses the copies bundled
            // with the launcher.
            Updater.InstallBundled(game, (what, progress) => { });
            Assert.True(Updater.BepInExInstalled(game));
            Assert.True(Updater.ModsEnabled(game));
            Assert.Equal("0.6.3", Updater.BundledModVersion(KnownMods.Find("QualityOfLife")));
            Assert.Equal("0.2.2", Updater.BundledModVersion(KnownMods.Find("MoreGamemodes")));
            // For every known mod, the installed version must equal the bundled one.
            foreach (ModEntry mod in KnownMods.All)
                Assert.Equal(Updater.BundledModVersion(mod), Updater.InstalledModVersion(game, mod));
        }

        [Fact]
        public void TheGameStartedFromTheBundledInstallLoadsBothPlugins()
        {
            // Goes five levels up from the test binaries to build/game, whose files are copied
            // into the test folder.
            string built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../build/game"));
            foreach (string f in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                // The relative path is what follows the built folder and its separator.
                string to = Path.Combine(game, f.Substring(built.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
            // The bundled install runs after the copy, so its files overwrite any copied file of
            // the same name.
            Updater.InstallBundled(game, (what, progress) => { });
            // As LaunchGame falls back to it: the exe itself, with no player input.
            var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(game, "MINDNIGHT.exe"))
                { WorkingDirectory = game, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = System.Diagnostics.Process.Start(start))
            {
                // Closing stdin and draining stdout before WaitForExit keeps the process from
                // waiting on input or on a full output pipe; it then has 60 seconds to exit.
                p.StandardInput.Close();
                p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
            }
            // BepInEx writes LogOutput.log in the game's BepInEx folder, and both plugins must
            // report loading there.
            string log = File.ReadAllText(Path.Combine(game, "BepInEx", "LogOutput.log"));
            Assert.Contains("Quality Of Life 0.6.3 by Jalnodor loaded.", log);
            Assert.Contains("More Gamemodes 0.2.2 by Jalnodor loaded.", log);
        }

        // ---------- the rules the jobs rest on ----------

        [Fact]
        public void Sha256MismatchFailsAndLeavesTheInstalledModAlone()
        {
            Ensure(Publish());
            // The first known mod's installed file is the one whose bytes must survive the failed
            // install.
            string path = Updater.ModPath(game, KnownMods.All[0]);
            byte[] before = File.ReadAllBytes(path);
            // Publishes version 0.7.0 with a sha256 passed in place of the file's computed hash.
            Manifest m = Publish("0.7.0", qolSha: new string('0', 64));

            // InstallMod must throw InvalidDataException, and the installed file must keep its old
            // bytes.
            Assert.Throws<InvalidDataException>(() => Updater.InstallMod(game, m, Mod(m, "QualityOfLife"), null));
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void ParseSkipsRenamedIds()
        {
            Manifest m = Publish();
            // Payload is dropped from the parsed mods, while its folder still appears in Obsolete.
            Assert.Equal(new[] { "QualityOfLife", "MoreGamemodes" }, m.Mods.Select(e => e.Id));
            Assert.Equal(new[] { "BepInEx/plugins/Payload" }, m.Obsolete);
        }

        [Fact]
        public void WithoutDoorstopConfigTheLoaderCannotBeTurnedOff()
        {
            // With no doorstop_config.ini in the folder, switching off changes nothing and no
            // config file is created.
            Updater.SetModsEnabled(game, false);
            Assert.True(Updater.ModsEnabled(game)); // PLAY VANILLA then tells the player to uninstall
            Assert.False(File.Exists(Path.Combine(game, "doorstop_config.ini")));
        }

        [Fact]
        public void UnreachableFeedIsAWebException()
        {
            // With manifest.json gone the fetch fails; ThrowsAny also accepts subclasses of
            // WebException.
            File.Delete(Path.Combine(FeedDir, "manifest.json"));
            Assert.ThrowsAny<WebException>(() => Updater.FetchManifest());
        }
    }
}
