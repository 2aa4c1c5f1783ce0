/*
 * Brings a client folder up to date from a patch server. UpdateAsync first rolls back any cut-off
 * commit, then downloads a JSON manifest, hashes each listed file to find stale ones and downloads
 * those into a staging folder, checking each one. Commit writes a journal naming every file it
 * will replace or retire, moves originals into a backup folder and staged files into place, then
 * deletes the journal and clears both folders. Progress restarts from 0 in each phase. The
 * volatile committing flag is written on the worker thread and read by the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BraleVo
{
    /// <summary>
    /// Property names are lower case to match the manifest's JSON keys, as System.Text.Json matches
    /// names case-sensitively by default.
    /// </summary>
    public sealed class PatchManifest
    {
        public int schema { get; set; }
        public string channel { get; set; }
        public string version { get; set; }
        public string title { get; set; }
        public string notes { get; set; }
        public List<PatchFile> files { get; set; }
        public List<string> retired_files { get; set; }
    }

    public sealed class PatchFile
    {
        /// <summary>
        /// Relative to the client root and separated by '/', since the download URL is built by
        /// splitting on '/'.
        /// </summary>
        public string path { get; set; }
        /// <summary>
        /// Compared as lowercase hex in Matches, so uppercase values never match.
        /// </summary>
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    public sealed class PatchProgress
    {
        public string Status, File;
        public double Percent;

        public PatchProgress(string status, string file, double percent)
        {
            Status = status;
            File = file;
            Percent = percent;
        }
    }

    /// <summary>
    /// Journal written to disk before any file is moved; Rollback reads it back.
    /// </summary>
    public sealed class Transaction
    {
        public List<TransactionEntry> entries { get; set; }
    }

    public sealed class TransactionEntry
    {
        public string path { get; set; }
        /// <summary>
        /// Whether the target was present when the journal was written. It decides whether Rollback
        /// restores a backup or only deletes what Commit put in place.
        /// </summary>
        public bool existed { get; set; }
    }

    /// <summary>
    /// Brings the client folder root up to date from the patch server at apiBase. Files are
    /// replaced under a journal, so a commit that is cut off is rolled back at the next run.
    /// </summary>
    public sealed class PatchEngine
    {
        private readonly string root, apiBase;
        private readonly bool forceDownload;
        private volatile bool committing;

        public PatchEngine(string root, string apiBase, bool forceDownload)
        {
            this.root = root;
            this.apiBase = apiBase;
            this.forceDownload = forceDownload;
        }

        /// <summary>
        /// True only while files are being replaced. The window reads it from the UI thread.
        /// </summary>
        public bool Committing { get { return committing; } }

        public async Task<PatchManifest> UpdateAsync(IProgress<PatchProgress> progress, CancellationToken token)
        {
            // Restores a cut-off commit and empties the staging and backup folders, so checks see
            // the real files and downloads start clean.
            Rollback();
            using (var client = new WebClient())
            using (token.Register(client.CancelAsync))
            {
                try
                {
                    progress.Report(new PatchProgress("Buscando atualizações...", "", 0));
                    PatchManifest manifest = JsonSerializer.Deserialize<PatchManifest>(await client.DownloadDataTaskAsync(apiBase + "manifest"));
                    // Only schema 1 is accepted; any other value stops the update with a message
                    // to get a newer launcher.
                    if (manifest.schema != 1)
                        throw new InvalidDataException("Esta versão do launcher está desatualizada. Baixe o launcher novo no site.");

                    var stale = new List<PatchFile>();
                    for (int i = 0; i < manifest.files.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        PatchFile file = manifest.files[i];
                        // For example, with 4 files, i = 2 reports 50.
                        progress.Report(new PatchProgress("Verificando arquivos...", file.path, 100.0 * i / manifest.files.Count));
                        if (forceDownload || !Matches(Path.Combine(root, file.path), file))
                            stale.Add(file);
                    }

                    string staging = LauncherFolders.Staging(root);
                    for (int i = 0; i < stale.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        PatchFile file = stale[i];
                        progress.Report(new PatchProgress("Baixando arquivos...", file.path, 100.0 * i / stale.Count));
                        string staged = Path.Combine(staging, file.path);
                        Directory.CreateDirectory(Path.GetDirectoryName(staged));
                        // Each path segment is escaped on its own, so slashes stay separators:
                        // "data/my file.grf" becomes "files/data/my%20file.grf".
                        await client.DownloadFileTaskAsync(apiBase + "files/" + string.Join("/", file.path.Split('/').Select(Uri.EscapeDataString)), staged);
                        // A download that fails the size or hash check stops the update before any
                        // installed file is touched.
                        if (!Matches(staged, file))
                            throw new InvalidDataException("O arquivo " + file.path + " baixado não confere com a atualização. Tente novamente.");
                    }
                    // This is the last cancellation point; after it the commit always runs to the
                    // end.
                    token.ThrowIfCancellationRequested();
                    Commit(stale, manifest.retired_files ?? new List<string>(), progress);
                    progress.Report(new PatchProgress("Pronto para jogar.", "", 100));
                    return manifest;
                }
                catch (WebException) when (token.IsCancellationRequested)
                {
                    // Cancelling aborts a waiting request, which surfaces as WebException.
                    throw new OperationCanceledException(token);
                }
            }
        }

        /// <summary>
        /// True when file exists with entry's size and SHA-256.
        /// </summary>
        public static bool Matches(string file, PatchFile entry)
        {
            // The size check comes first, so a file of the wrong size is never hashed.
            var info = new FileInfo(file);
            if (!info.Exists || info.Length != entry.size)
                return false;
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = info.OpenRead())
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == entry.sha256;
        }

        private void Commit(List<PatchFile> stale, List<string> retired, IProgress<PatchProgress> progress)
        {
            // The token is not checked here, so a patch is never cut off halfway.
            committing = true;
            try
            {
                // Stale files come first and retired files after them; the loop below uses i <
                // stale.Count to tell them apart.
                var journal = new Transaction { entries = new List<TransactionEntry>() };
                foreach (PatchFile file in stale)
                    journal.entries.Add(new TransactionEntry { path = file.path, existed = File.Exists(Path.Combine(root, file.path)) });
                // Retired files that are already absent get no entry, so Rollback leaves them
                // alone.
                foreach (string path in retired.Where(p => File.Exists(Path.Combine(root, p))))
                    journal.entries.Add(new TransactionEntry { path = path, existed = true });
                string journalFile = LauncherFolders.Journal(root);
                Directory.CreateDirectory(Path.GetDirectoryName(journalFile));
                // The journal is on disk before the first move, so a crash inside the loop leaves
                // it for the next Rollback.
                File.WriteAllText(journalFile, JsonSerializer.Serialize(journal));

                for (int i = 0; i < journal.entries.Count; i++)
                {
                    TransactionEntry entry = journal.entries[i];
                    progress.Report(new PatchProgress("Aplicando atualização...", entry.path, 100.0 * i / journal.entries.Count));
                    string target = Path.Combine(root, entry.path);
                    // The backup folder was emptied by the Rollback at the start of the update, so
                    // this move does not find a file already there.
                    if (entry.existed)
                        Move(target, Path.Combine(LauncherFolders.Backups(root), entry.path));
                    // Entries past the replaced files are retired files, which only go to the backup.
                    if (i < stale.Count)
                        Move(Path.Combine(LauncherFolders.Staging(root), entry.path), target);
                }
                // With the journal gone, Rollback only deletes the backups and the staged files.
                File.Delete(journalFile);
                Rollback();
            }
            finally { committing = false; }
        }

        /// <summary>
        /// Puts back what a cut-off commit's journal names, then deletes the journal, the backups
        /// and the staged files. After a finished commit the journal is already gone.
        /// </summary>
        private void Rollback()
        {
            string journal = LauncherFolders.Journal(root), backups = LauncherFolders.Backups(root);
            if (File.Exists(journal))
            {
                // Example: an entry with existed true whose backup is present has the new file at
                // target; that file is deleted and the backup moved back. An entry with existed
                // false only has its new file deleted.
                foreach (TransactionEntry entry in JsonSerializer.Deserialize<Transaction>(File.ReadAllText(journal)).entries)
                {
                    string target = Path.Combine(root, entry.path), backup = Path.Combine(backups, entry.path);
                    // An original that is not in the backup was never moved and still stands.
                    if (entry.existed && !File.Exists(backup))
                        continue;
                    if (File.Exists(target))
                        File.Delete(target);
                    if (entry.existed)
                        Move(backup, target);
                }
                // The journal is deleted only after every entry is handled; an exception before
                // this leaves it for the next run.
                File.Delete(journal);
            }
            // Both folders are deleted recursively, whether or not a journal was found.
            foreach (string folder in new[] { backups, LauncherFolders.Staging(root) })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Creates the parent directory first; the two-argument File.Move throws when the
        /// destination already exists.
        /// </summary>
        private static void Move(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Move(from, to);
        }
    }
}
