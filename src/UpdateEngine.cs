/*
 * Brings an install folder in line with a remote manifest and records what it holds in a local
 * manifest. When a repair is forced, main.exe is missing or the local manifest lists no files, and
 * the manifest names a base archive, it downloads, optionally verifies and extracts that archive,
 * then rebuilds the local manifest from the extracted files. It then compares each listed file's
 * SHA-256 with a cached or freshly computed hash and downloads the differing ones, at most three
 * at a time, through temp .part files that must match the expected hash before being copied into
 * place. The local manifest and its version are saved only when every download succeeded.
 */
namespace CYLAVAN.Launcher;

internal sealed class UpdateEngine
{
    private readonly HttpDownloads _http;

    public UpdateEngine(HttpDownloads http) => _http = http;

    public async Task SyncAsync(
        string installPath,
        RemoteManifest manifest,
        bool forceRepair,
        IProgress<UpdateProgress> progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(installPath);
        var tmp = AppPaths.UpdateTempDir(installPath);
        Directory.CreateDirectory(tmp);

        var local = ConfigStore.LoadLocalManifest(installPath);
        // A repair trusts no cached hash, except those just taken from the extracted files.
        var useCachedHashes = !forceRepair;
        if ((forceRepair || !File.Exists(Path.Combine(installPath, "main.exe")) || local.Files.Count == 0)
            && !string.IsNullOrWhiteSpace(manifest.BaseArchive))
        {
            var archiveUrl = ResolveBaseUrl(manifest) + manifest.BaseArchive.TrimStart('/');

            var basePath = CombineWithin(tmp, manifest.BaseArchive);
            // The initial total is at least 1, so a missing or zero base size never reports a zero
            // total.
            progress.Report(new UpdateProgress("Downloading client base…", 0, Math.Max(1, manifest.BaseSize)));
            await _http.DownloadFileAsync(archiveUrl, basePath, manifest.BaseSize,
                new Progress<(long Done, long Total)>(p =>
                    progress.Report(new UpdateProgress("Downloading client base…", p.Done, p.Total))), ct).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(manifest.BaseSha256))
            {
                progress.Report(new UpdateProgress("Verifying base archive…", 0, 1));
                if (!HashUtil.EqualsHex(HashUtil.Sha256File(basePath), manifest.BaseSha256))
                    throw new InvalidOperationException("Base archive hash mismatch.");
            }

            progress.Report(new UpdateProgress("Extracting client…", 0, Math.Max(1, manifest.BaseSize)));
            // Extraction runs on the thread pool; the token only stops it from starting, not once
            // it is under way.
            await Task.Run(() => ArchiveExtract.ExtractTo(basePath, installPath,
                new Progress<(string Entry, long Done, long Total)>(p =>
                    progress.Report(new UpdateProgress("Extracting: " + p.Entry, p.Done, p.Total)))), ct).ConfigureAwait(false);

            try { File.Delete(basePath); } catch { /* ignore */ }
            // After extraction the local manifest holds the hashes of the extracted files, so the
            // per-file pass below fetches those the archive holds in an older form.
            local = new LocalManifest { Version = manifest.Version };
            foreach (var file in manifest.Files)
            {
                if (string.IsNullOrWhiteSpace(file.Path))
                    continue;
                var extracted = CombineWithin(installPath, file.Path.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(extracted))
                    local.Files[NormalizeKey(file.Path)] = HashUtil.Sha256File(extracted);
            }
            ConfigStore.SaveLocalManifest(installPath, local);
            useCachedHashes = true;
        }

        var toDownload = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            if (string.IsNullOrWhiteSpace(file.Path))
                continue;

            var rel = file.Path.Replace('/', Path.DirectorySeparatorChar);
            var dest = CombineWithin(installPath, rel);
            string? localHash = null;
            // On repair, hashes cached before this run are ignored, so every existing file is
            // rehashed from disk.
            if (useCachedHashes && local.Files.TryGetValue(NormalizeKey(file.Path), out var cached))
                localHash = cached;
            // A file with no usable cached hash is hashed from disk and the result cached; if the
            // file is missing, localHash stays null.
            if (localHash is null && File.Exists(dest))
            {
                localHash = HashUtil.Sha256File(dest);
                local.Files[NormalizeKey(file.Path)] = localHash;
            }

            // A cached hash for a file that no longer exists does not count, so deleted files are
            // fetched again.
            if (File.Exists(dest) && HashUtil.EqualsHex(localHash ?? "", file.Sha256))
                continue;

            toDownload.Add(file);
        }

        var totalBytes = toDownload.Sum(f => Math.Max(0, f.Size));
        var doneBytes = 0L;
        var filesBase = manifest.FilesBaseUrl.TrimEnd('/') + "/";

        // Limits downloads to three at once; Select is lazy, so the tasks start when WhenAll
        // enumerates them and each waits here for a slot.
        var sem = new SemaphoreSlim(3);
        try
        {
            var errors = new List<string>();
            var tasks = toDownload.Select(async file =>
            {
                // Cancellation while waiting lies outside the try, so it surfaces from WhenAll
                // instead of becoming an error entry, and no slot is released since none was
                // taken.
                await sem.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var rel = file.Path.Replace('\\', '/').TrimStart('/');
                    var url = filesBase + rel;
                    var localRel = file.Path.Replace('/', Path.DirectorySeparatorChar);
                    var dest = CombineWithin(installPath, localRel);
                    var tmpFile = CombineWithin(tmp, localRel + ".part");
                    Directory.CreateDirectory(Path.GetDirectoryName(tmpFile)!);

                    progress.Report(new UpdateProgress("Downloading " + file.Path, doneBytes, Math.Max(1, totalBytes)));
                    await _http.DownloadFileAsync(url, tmpFile, file.Size, progress: null, ct).ConfigureAwait(false);

                    var hash = HashUtil.Sha256File(tmpFile);
                    // A mismatched download is discarded and recorded, and the finally block still
                    // frees the slot.
                    if (!HashUtil.EqualsHex(hash, file.Sha256))
                    {
                        try { File.Delete(tmpFile); } catch { /* ignore */ }
                        lock (errors) errors.Add("Hash mismatch: " + file.Path);
                        return;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(tmpFile, dest, overwrite: true);
                    File.Delete(tmpFile);
                    // The tasks share the local manifest, so writes are locked; hashes are stored
                    // lowercased.
                    lock (local) local.Files[NormalizeKey(file.Path)] = file.Sha256.ToLowerInvariant();
                    Interlocked.Add(ref doneBytes, Math.Max(0, file.Size));
                    progress.Report(new UpdateProgress("Updated " + file.Path, doneBytes, Math.Max(1, totalBytes)));
                }
                catch (Exception ex)
                {
                    lock (errors) errors.Add(file.Path + ": " + ex.Message);
                }
                finally
                {
                    sem.Release();
                }
            });

            await Task.WhenAll(tasks).ConfigureAwait(false);
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join("\n", errors.Take(8)));

            local.Version = manifest.Version;
            ConfigStore.SaveLocalManifest(installPath, local);
            progress.Report(new UpdateProgress("Up to date", Math.Max(1, totalBytes), Math.Max(1, totalBytes)));
        }
        finally
        {
            sem.Dispose();
        }
    }

    private static string ResolveBaseUrl(RemoteManifest manifest)
    {
        if (manifest.Mirrors.Count > 0)
            return manifest.Mirrors[0].TrimEnd('/') + "/";

        var files = manifest.FilesBaseUrl.TrimEnd('/');
        // Example: a files URL of cdn/patch/files/ is trimmed to cdn/patch/files, then cut to
        // cdn/patch/.
        if (files.EndsWith("/files", StringComparison.OrdinalIgnoreCase))
            return files[..^"/files".Length] + "/";
        return HttpDownloads.DefaultBaseUrl;
    }

    /// <summary>
    /// Keys ignore slash direction, a leading slash and case, so \Data\Item.bmd and data/item.bmd
    /// share one entry.
    /// </summary>
    private static string NormalizeKey(string path) => path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();

    private static string CombineWithin(string baseDir, string relative)
    {
        var root = Path.GetFullPath(baseDir);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator keeps a sibling such as C:\Game2 from passing as inside C:\Game;
        // GetFullPath has already resolved .. segments, so ..\x throws.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Path outside of target folder: " + relative);
        return full;
    }
}

internal readonly record struct UpdateProgress(string Status, long Downloaded, long Total);
