/*
 * Replaces the install folder's launcher with the newer build named in the remote manifest and
 * starts it, and keeps a copy of the running launcher in that folder. An update downloads to a
 * .new file in the update temp folder and checks its SHA-256 against the manifest. It then moves
 * the current executable aside to .bak and moves the new one into place; CleanupBak deletes that
 * .bak on a later run. Failures during download, swap and start are returned as an error string
 * rather than thrown.
 */
using System.Diagnostics;
using System.Reflection;

namespace CYLAVAN.Launcher;

internal static class SelfUpdate
{
    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public static void CleanupBak(string installPath)
    {
        var bak = Path.Combine(installPath, AppPaths.LauncherExeName + ".bak");
        try
        {
            if (File.Exists(bak))
                File.Delete(bak);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Restarting is true only after the new launcher has been put in place and started. (false,
    /// null) means no update was needed.
    /// </summary>
    public static async Task<(bool Restarting, string? Error)> TryUpdateAndRestartAsync(
        string installPath,
        RemoteManifest manifest,
        HttpDownloads http,
        IProgress<(long Got, long Total)>? progress,
        CancellationToken ct)
    {
        if (!VersionUtil.NeedsLauncherUpdate(CurrentVersion, manifest.LauncherVersion, manifest.MinLauncher))
            return (false, null);

        if (string.IsNullOrWhiteSpace(manifest.LauncherUrl) || string.IsNullOrWhiteSpace(manifest.LauncherSha256))
            return (false, "Manifest missing launcherUrl/launcherSha256.");

        Directory.CreateDirectory(installPath);
        var updateDir = AppPaths.UpdateTempDir(installPath);
        Directory.CreateDirectory(updateDir);
        var newPath = Path.Combine(updateDir, AppPaths.LauncherExeName + ".new");

        try
        {
            await http.DownloadFileAsync(manifest.LauncherUrl, newPath, 0, progress, ct).ConfigureAwait(false);

            var hash = HashUtil.Sha256File(newPath);
            // A mismatched download is deleted so it is never moved into place.
            if (!HashUtil.EqualsHex(hash, manifest.LauncherSha256))
            {
                try
                {
                    File.Delete(newPath);
                }
                catch
                {
                }

                return (false, "Launcher download hash mismatch — update aborted.");
            }

            var target = Path.Combine(installPath, AppPaths.LauncherExeName);
            var bak = target + ".bak";
            _ = Path.GetFullPath(Environment.ProcessPath ?? "");

            try
            {
                if (File.Exists(bak))
                    File.Delete(bak);

                // The current file is moved aside rather than deleted, so TryRollback can restore
                // it if the move-in or the start fails.
                if (File.Exists(target))
                    File.Move(target, bak);

                File.Move(newPath, target, overwrite: true);
            }
            catch (Exception ex)
            {
                TryRollback(target, bak);
                return (false, "Could not replace launcher: " + ex.Message);
            }

            try
            {
                Process.Start(new ProcessStartInfo(target)
                {
                    WorkingDirectory = installPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                TryRollback(target, bak);
                return (false, "Updated launcher but failed to start: " + ex.Message);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            // Also catches download errors and cancellation, which the caller sees as a plain
            // error string.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Acts only when a .bak exists: it deletes whatever is at target and moves the backup back.
    /// Errors are swallowed.
    /// </summary>
    private static void TryRollback(string target, string bak)
    {
        try
        {
            if (File.Exists(bak))
            {
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(bak, target);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the running executable to the folder's launcher name unless it already runs from
    /// there. Paths are compared case-insensitively after resolving them to full paths, and copy
    /// errors are ignored.
    /// </summary>
    public static void EnsureInstallCopy(string installPath)
    {
        Directory.CreateDirectory(installPath);
        var target = Path.Combine(installPath, AppPaths.LauncherExeName);
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self) || !File.Exists(self))
            return;

        if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            File.Copy(self, target, overwrite: true);
        }
        catch
        {
        }
    }
}
