/*
 * Tests for the update engine, the launcher's self-update and launch stats, run against a local
 * UpdateServer that serves a client folder from a fresh temporary root. Each test instance writes
 * two client files, starts a server over that folder and points the CYLAVAN_UPDATE_URL environment
 * variable at it. Assertions check which paths the server saw requested, what ended up in the
 * install folder and what the local manifest records. Dispose releases the shared HttpDownloads
 * and the server.
 */
using System.Net.Http;
using CYLAVAN.Stubs;
using Xunit;

namespace CYLAVAN.Launcher.Tests;

/// <summary>
/// Play and Repair against the update server stand-in: manifest, base archive, per-file hashes,
/// the launcher's own update and the launch count.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    private readonly string _root = TestFiles.NewFolder();
    private readonly string _client;
    private readonly string _install;
    private readonly UpdateServer _server;
    private readonly HttpDownloads _http = new();

    public UpdateTests()
    {
        _client = Path.Combine(_root, "client");
        _install = Path.Combine(_root, "install");
        TestFiles.Write(_client, "main.exe", "client v1");
        TestFiles.Write(_client, "Data/Local/Text.txt", "text v1");
        _server = Serve(_client);
    }

    private UpdateServer Serve(string clientDir, string? launcherPath = null)
    {
        // Each server gets its own storage folder through a new Guid, so a second server started
        // inside a test does not share files with the one built in the constructor.
        var server = new UpdateServer(clientDir, Path.Combine(_root, "server-" + Guid.NewGuid().ToString("N")), 0, launcherPath, "9.9.9");
        // The environment variable is process-wide, so the most recent Serve call decides which
        // server later requests reach.
        Environment.SetEnvironmentVariable("CYLAVAN_UPDATE_URL", server.Url);
        return server;
    }

    private Task SyncAsync(RemoteManifest manifest, bool forceRepair = false) =>
        new UpdateEngine(_http).SyncAsync(_install, manifest, forceRepair, new Progress<UpdateProgress>(), CancellationToken.None);

    /// <summary>
    /// Fetches the manifest anew on every call, so it reflects the client folder as it is now;
    /// tests that need an outdated manifest pass one to the overload above.
    /// </summary>
    private async Task SyncAsync(bool forceRepair = false) =>
        await SyncAsync(await _http.GetManifestAsync(CancellationToken.None), forceRepair);

    private string Installed(string relativePath) => File.ReadAllText(Path.Combine(_install, relativePath));

    /// <summary>
    /// Manifest fetches are dropped so that assertions see only content downloads, in the order
    /// they were requested.
    /// </summary>
    private string[] Downloads => _server.Requests.Where(r => r != "/manifest.json").ToArray();

    [Fact]
    public async Task EmptyFolderGetsTheArchiveThenFilesOnlyTheListHolds()
    {
        // Written after the server was started, so this file arrives as its own download rather
        // than inside base.7z.
        TestFiles.Write(_client, "Data/Patch.txt", "patch");

        await SyncAsync();

        Assert.Equal(["/base.7z", "/files/Data/Patch.txt"], Downloads);
        Assert.Equal("client v1", Installed("main.exe"));
        Assert.Equal("text v1", Installed("Data/Local/Text.txt"));
        Assert.Equal("patch", Installed("Data/Patch.txt"));
        var local = ConfigStore.LoadLocalManifest(_install);
        // Three entries: the two files from the archive plus Patch.txt.
        Assert.Equal(3, local.Files.Count);
        Assert.Equal(HashUtil.Sha256File(Path.Combine(_client, "main.exe")), local.Files["main.exe"]);
    }

    [Fact]
    public async Task EmptyFolderGetsFilesChangedSinceTheArchiveWasPacked()
    {
        TestFiles.Write(_client, "Data/Local/Text.txt", "text v2");

        await SyncAsync();
        // The second sync must fetch nothing, which keeps the list at exactly two downloads.
        await SyncAsync();

        Assert.Equal(["/base.7z", "/files/Data/Local/Text.txt"], Downloads);
        Assert.Equal("text v2", Installed("Data/Local/Text.txt"));
    }

    [Fact]
    public async Task InstalledClientDownloadsOnlyTheChangedFile()
    {
        await SyncAsync();
        TestFiles.Write(_client, "Data/Local/Text.txt", "text v2");

        await SyncAsync();

        Assert.Equal(["/base.7z", "/files/Data/Local/Text.txt"], Downloads);
        Assert.Equal("text v2", Installed("Data/Local/Text.txt"));
    }

    [Fact]
    public async Task DownloadFailingItsHashKeepsTheInstalledCopyAndLocalManifest()
    {
        // Installs text v1, which the failed sync below must leave in place.
        await SyncAsync();
        var localBefore = File.ReadAllText(AppPaths.LocalManifestPath(_install));
        TestFiles.Write(_client, "Data/Local/Text.txt", "text v2");
        // The manifest is taken while the file holds text v2, then the server content changes to
        // v3, so the downloaded bytes fail the manifest's hash.
        var manifest = await _http.GetManifestAsync(CancellationToken.None);
        TestFiles.Write(_client, "Data/Local/Text.txt", "text v3");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SyncAsync(manifest));

        Assert.Contains("Data/Local/Text.txt", error.Message);
        Assert.Equal("text v1", Installed("Data/Local/Text.txt"));
        Assert.Equal(localBefore, File.ReadAllText(AppPaths.LocalManifestPath(_install)));
    }

    [Fact]
    public async Task RepairExtractsTheArchiveAgainAndRehashesEveryFile()
    {
        TestFiles.Write(_client, "Data/Patch.txt", "patch");
        await SyncAsync();
        TestFiles.Write(_install, "Data/Local/Text.txt", "damaged");
        TestFiles.Write(_install, "Data/Patch.txt", "damaged");

        await SyncAsync(forceRepair: true);

        // Repair repeats the fresh-install sequence: the archive again, then Patch.txt.
        Assert.Equal(["/base.7z", "/files/Data/Patch.txt", "/base.7z", "/files/Data/Patch.txt"], Downloads);
        Assert.Equal("text v1", Installed("Data/Local/Text.txt"));
        Assert.Equal("patch", Installed("Data/Patch.txt"));
    }

    [Fact]
    public async Task UnreachableServerFailsTheManifestFetch()
    {
        // With the server gone, the manifest request cannot connect.
        _server.Dispose();

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => _http.GetManifestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task LauncherDownloadFailingItsHashLeavesTheInstallCopy()
    {
        var launcher = Path.Combine(_root, "new", AppPaths.LauncherExeName);
        TestFiles.Write(Path.GetDirectoryName(launcher)!, AppPaths.LauncherExeName, "launcher 9.9.9");
        using var server = Serve(_client, launcher);
        var manifest = await _http.GetManifestAsync(CancellationToken.None);
        // Changing the file after the manifest was read makes the served launcher disagree with
        // its listed hash.
        File.WriteAllText(launcher, "tampered");
        TestFiles.Write(_install, AppPaths.LauncherExeName, "launcher 1.0.0");

        var (restarting, error) = await SelfUpdate.TryUpdateAndRestartAsync(_install, manifest, _http, null, CancellationToken.None);

        Assert.False(restarting);
        Assert.Contains("hash mismatch", error);
        Assert.Equal("launcher 1.0.0", Installed(AppPaths.LauncherExeName));
        Assert.Contains("/launcher/CYLAVAN.Launcher.exe", server.Requests);
    }

    [Fact]
    public async Task LauncherOfTheSameVersionWithMorePartsIsNotUpdated()
    {
        var manifest = new RemoteManifest { LauncherVersion = SelfUpdate.CurrentVersion + ".0" };

        var (restarting, error) = await SelfUpdate.TryUpdateAndRestartAsync(_install, manifest, _http, null, CancellationToken.None);

        Assert.False(restarting);
        Assert.Null(error);
    }

    [Fact]
    public void GameStartIsCounted()
    {
        LaunchStats.PingFireAndForget();

        // The ping runs in the background, so the test polls until the server has logged the
        // request.
        Assert.True(TestFiles.Eventually(() => _server.Requests.Contains("/stats/launch")));
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
    }
}
