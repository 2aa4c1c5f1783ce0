using System.Net;
using System.Net.Sockets;
using BraleVo;
using BraleVo.Stubs;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Progress has no handler here, so every report is dropped.
    /// </summary>
    private static readonly IProgress<PatchProgress> Ignored = new Progress<PatchProgress>();

    /// <summary>
    /// Each call makes a new uniquely named temp folder, so tests never share a client root or a
    /// release.
    /// </summary>
    private static string NewFolder() => Directory.CreateTempSubdirectory("bralevo").FullName;

    private static void Write(string file, string text)
    {
        // Parent folders are created first so nested paths such as data/b.bin can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    /// <summary>A release folder for the patch server stand-in.</summary>
    private static string Release(params (string Path, string Text)[] files)
    {
        string folder = NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        // The first test relies on old.txt being retired, and it checks the title and version
        // against this file.
        File.WriteAllText(Path.Combine(folder, "release.json"), """{"version":"1.2","title":"Nova temporada","retired_files":["old.txt"]}""");
        foreach (var (path, text) in files)
            Write(Path.Combine(folder, "files", path), text);
        return folder;
    }

    /// <summary>Reports on the engine's own thread, so Committing is read as it is then.</summary>
    private sealed class Sync(Action<PatchProgress> report) : IProgress<PatchProgress>
    {
        /// <summary>
        /// The handler runs inside the Report call, unlike Progress&lt;T&gt;, which can post the
        /// call to a captured context.
        /// </summary>
        public void Report(PatchProgress value) => report(value);
    }

    [Fact]
    public async Task UpdateFillsTheClientThenReplacesOnlyWhatDiffersAndDeletesRetiredFiles()
    {
        using var server = new PatchServer(Release(("a.txt", "new a"), ("data/b.bin", "b")));
        string root = NewFolder();
        PatchEngine engine = new PatchEngine(root, server.BaseUrl, false);
        var seen = new List<(double Percent, bool Committing)>();
        // Each report records its percent together with the engine's Committing flag at that
        // moment.
        var progress = new Sync(p => seen.Add((p.Percent, engine.Committing)));

        PatchManifest manifest = await engine.UpdateAsync(progress, CancellationToken.None);
        Assert.Equal(("Nova temporada", "1.2"), (manifest.title, manifest.version));
        Assert.Equal("b", File.ReadAllText(Path.Combine(root, "data/b.bin")));
        Assert.Contains(seen, s => s.Committing);
        // The last report is 100 percent, and Committing is false again once the update returns.
        Assert.Equal((100, false), (seen[^1].Percent, engine.Committing));

        Write(Path.Combine(root, "a.txt"), "changed");
        Write(Path.Combine(root, "old.txt"), "retired");
        // b.bin keeps its content but gets a year-2000 timestamp, so the check after the second
        // update shows it was not rewritten; only a.txt differs.
        File.SetLastWriteTimeUtc(Path.Combine(root, "data/b.bin"), new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        await engine.UpdateAsync(progress, CancellationToken.None);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.Equal(2000, File.GetLastWriteTimeUtc(Path.Combine(root, "data/b.bin")).Year);
        Assert.False(File.Exists(Path.Combine(root, "old.txt")));
        // After a successful update, staging, backups and the journal leave nothing behind in
        // launcher/.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "launcher")));
    }

    [Fact]
    public async Task AFileChangedOnTheServerAfterPublishingIsRefusedAndNothingIsCommitted()
    {
        string release = Release(("a.txt", "new a"));
        using var server = new PatchServer(release);
        // The manifest hashes were taken when the server started, so the bytes served for a.txt no
        // longer match their entry.
        File.WriteAllText(Path.Combine(release, "files", "a.txt"), "bad a");
        string root = NewFolder();
        Write(Path.Combine(root, "a.txt"), "old a");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new PatchEngine(root, server.BaseUrl, false).UpdateAsync(Ignored, CancellationToken.None));
        Assert.Contains("a.txt", error.Message);
        Assert.Equal("old a", File.ReadAllText(Path.Combine(root, "a.txt")));
        // With no journal left, the client files were never touched by a commit.
        Assert.False(File.Exists(LauncherFolders.Journal(root)));
    }

    [Fact]
    public async Task ACutOffCommitIsRolledBackEvenWhenTheServerIsNotThere()
    {
        string root = NewFolder();
        Write(Path.Combine(root, "a.txt"), "new a");
        Write(Path.Combine(LauncherFolders.Backups(root), "a.txt"), "old a");
        Write(Path.Combine(root, "b.txt"), "new b");
        // c.txt was not reached: its original still stands and has no backup.
        Write(Path.Combine(root, "c.txt"), "old c");
        // The journal lists all three files; existed false marks b.txt as new, so undoing it means
        // deleting it.
        File.WriteAllText(LauncherFolders.Journal(root), """{"entries":[{"path":"a.txt","existed":true},{"path":"b.txt","existed":false},{"path":"c.txt","existed":true}]}""");
        string gone;
        // Disposing the server at once leaves a URL on a port that nothing serves.
        using (var server = new PatchServer(Release()))
            gone = server.BaseUrl;

        // The update fails with WebException, yet the assertions below show the journal was still
        // undone.
        await Assert.ThrowsAsync<WebException>(() => new PatchEngine(root, gone, false).UpdateAsync(Ignored, CancellationToken.None));
        Assert.Equal("old a", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "b.txt")));
        Assert.Equal("old c", File.ReadAllText(Path.Combine(root, "c.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "launcher")));
    }

    [Fact]
    public async Task CancellingEndsAnUpdateThatWaitsOnTheServer()
    {
        // Nothing ever accepts or answers on this socket, so the request waits until the 300 ms
        // token cancels it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var engine = new PatchEngine(NewFolder(), $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/patch/", false);
        // ThrowsAnyAsync also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.UpdateAsync(Ignored, new CancellationTokenSource(300).Token));
        silent.Stop();
    }

    [Fact]
    public async Task OnlyAnInstallerThatMatchesTheManifestRunsElevated()
    {
        using var server = new PatchServer(Release(("redist/VisualCpp_AIO.exe", "installer")));
        string root = NewFolder();
        PatchManifest manifest = await new PatchEngine(root, server.BaseUrl, false).UpdateAsync(Ignored, CancellationToken.None);
        string installer = Path.Combine(root, "redist", "VisualCpp_AIO.exe");

        var info = ComplementInstaller.CreateStartInfo(root, "VisualCpp_AIO.exe", manifest);
        Assert.Equal((installer, "runas", true), (info.FileName, info.Verb, info.UseShellExecute));
        // A name with no manifest entry is refused.
        Assert.Throws<IOException>(() => ComplementInstaller.CreateStartInfo(root, "NetFramework481.exe", manifest));
        // One changed letter breaks the hash, so the same installer is refused from then on.
        File.WriteAllText(installer, "installeR");
        Assert.Throws<IOException>(() => ComplementInstaller.CreateStartInfo(root, "VisualCpp_AIO.exe", manifest));
    }

    [Fact]
    public void AFailedUpdateKeepsItsLastErrorLog()
    {
        string root = NewFolder();
        LauncherFolders.WriteLog(root, "last-error.log", "first");
        LauncherFolders.WriteLog(root, "last-error.log", "second");
        Assert.Equal("second", File.ReadAllText(Path.Combine(root, "launcher", "logs", "last-error.log")));
    }

    [Fact]
    public async Task PlayStartsTheClientWithTheTicketItWrote()
    {
        string root = NewFolder();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "game", "Lorrabex2.exe"), Path.Combine(root, "Lorrabex2.exe"));
        await LaunchTicket.StartGame(root);
        string started = Path.Combine(root, "started.txt");
        // Process.Start does not wait for the client, so this polls up to 100 times, 100 ms apart,
        // until started.txt exists and is not empty.
        for (int i = 0; i < 100 && (!File.Exists(started) || new FileInfo(started).Length == 0); i++)
            await Task.Delay(100);
        Assert.Equal("ticket ok\n", File.ReadAllText(started));
    }
}
