using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BraleVo
{
    public static class ComplementInstaller
    {
        /// <summary>
        /// The installers ship with the client as manifest files. The one called name, in any
        /// folder, runs elevated only once it matches its manifest entry.
        /// </summary>
        public static ProcessStartInfo CreateStartInfo(string root, string name, PatchManifest manifest)
        {
            PatchFile entry = manifest.files.FirstOrDefault(f => Path.GetFileName(f.path) == name);
            if (entry == null || !PatchEngine.Matches(Path.Combine(root, entry.path), entry))
                throw new IOException("O instalador " + name + " não foi encontrado ou está danificado. Clique em Tentar novamente para verificar a instalação.");
            string file = Path.GetFullPath(Path.Combine(root, entry.path));
            return new ProcessStartInfo(file) { Verb = "runas", UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) };
        }
    }
}
