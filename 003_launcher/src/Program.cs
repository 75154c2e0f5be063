/*
 * Starts the launcher: records whether "--updated" was passed, adds TLS 1.2, runs update cleanup
 * and mod-name migration, then shows the main window.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MindnightModsLauncher
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The match is exact, so only a standalone "--updated" argument counts.
            Info.JustUpdated = Array.IndexOf(args, "--updated") >= 0;
            // GitHub exige TLS 1.2; .NET 4.8 no siempre lo negocia solo.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            Updater.CleanupAfterSelfUpdate();
            Updater.RemoveOldLaunchers();
            LauncherSettings.MigrateRenamedMods();
            // Both rendering settings must come before any window is created, or
            // SetCompatibleTextRenderingDefault throws.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the launcher form closes.
            Application.Run(new LauncherForm());
        }
    }
}
