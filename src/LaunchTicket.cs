using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BraleVo
{
    public static class LaunchTicket
    {
        /// <summary>
        /// Writes a fresh ticket, replacing any earlier one, and starts the client with its token,
        /// so the client can tell that an updated launcher started it.
        /// </summary>
        public static async Task StartGame(string root)
        {
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            string token = BitConverter.ToString(bytes).Replace("-", "");
            string ticket = LauncherFolders.Ticket(root);
            Directory.CreateDirectory(Path.GetDirectoryName(ticket));
            using (var writer = new StreamWriter(ticket, false))
                await writer.WriteAsync(token);
            Process.Start(new ProcessStartInfo(Path.Combine(root, "Lorrabex2.exe"), "-ticket " + token) { WorkingDirectory = root, UseShellExecute = false });
        }
    }
}
