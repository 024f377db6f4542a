/*
 * Computes each path anew on every access from the local application data folder, and creates the
 * folder tree on request.
 */
using System;
using System.IO;

namespace Garrinia
{
    // Unica fuente de verdad de las rutas. Todas cuelgan de %LOCALAPPDATA%\GarriniaOptimizer.
    static class Paths
    {
        public static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalteVia"); }
        }
        public static string Logs { get { return Path.Combine(Root, "logs"); } }
        public static string Backups { get { return Path.Combine(Root, "backups"); } }
        public static string Runtime { get { return Path.Combine(Root, "runtime"); } }
        public static string WebData { get { return Path.Combine(Root, "webview"); } }
        public static string StateFile { get { return Path.Combine(Root, "session.dat"); } }
        /// <summary>
        /// Lives inside Backups, so code that writes it calls Ensure first.
        /// </summary>
        public static string LedgerFile { get { return Path.Combine(Backups, "ledger.json"); } }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist. Errors are swallowed,
        /// leaving the next file operation to fail on its own.
        /// </summary>
        public static void Ensure()
        {
            try
            {
                Directory.CreateDirectory(Root);
                Directory.CreateDirectory(Logs);
                Directory.CreateDirectory(Backups);
                Directory.CreateDirectory(Runtime);
                Directory.CreateDirectory(WebData);
            }
            catch { }
        }
    }
}
