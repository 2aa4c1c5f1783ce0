using System.Collections.Generic;

namespace BraleVo
{
    /// <summary>
    /// title and notes may be null; the window shows default text in their place.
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
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    public sealed class PatchProgress
    {
        public string Status, File;
        /// <summary>
        /// On a 0–100 scale, matching both progress bars and shown floored as a whole percent.
        /// </summary>
        public double Percent;

        public PatchProgress(string status, string file, double percent)
        {
            Status = status;
            File = file;
            Percent = percent;
        }
    }

    public sealed class Transaction
    {
        public List<TransactionEntry> entries { get; set; }
    }

    public sealed class TransactionEntry
    {
        public string path { get; set; }
        public bool existed { get; set; }
    }
}
