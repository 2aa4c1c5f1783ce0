using System.IO;

namespace BraleVo
{
    /// <summary>
    /// The one place that names the launcher's own folder, launcher/ under the client root, and
    /// what it keeps there.
    /// </summary>
    public static class LauncherFolders
    {
        private static string Launcher(string root) { return Path.Combine(root, "launcher"); }

        public static string Staging(string root) { return Path.Combine(Launcher(root), "staging"); }
        public static string Backups(string root) { return Path.Combine(Launcher(root), "backups"); }
        public static string Journal(string root) { return Path.Combine(Launcher(root), "transaction.json"); }
        public static string Ticket(string root) { return Path.Combine(Launcher(root), "ticket"); }

        /// <summary>
        /// Creates launcher/logs when needed and overwrites the log called name.
        /// </summary>
        public static void WriteLog(string root, string name, string text)
        {
            string logs = Path.Combine(Launcher(root), "logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, name), text);
        }
    }
}
