namespace CYLAVAN.Launcher;

/// <summary>
/// Folders the game must not be installed in: antivirus scanners watch Desktop and Downloads and
/// may block or quarantine the client's files there.
/// </summary>
internal static class InstallPathRules
{
    public static bool IsBlocked(string path, out string reason)
    {
        var full = Normalize(path);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var blocked = new[]
        {
            ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Downloads", Path.Combine(profile, "Downloads"))
        };

        foreach (var (name, folder) in blocked)
        {
            if (string.IsNullOrEmpty(folder))
                continue;
            var root = Normalize(folder);
            // The separator keeps a sibling such as "DesktopGames" from matching "Desktop".
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"The {name} folder can't be used for the game:\n{root}\n\n" +
                         "Antivirus may block games there. Choose another folder, for example " + AppPaths.DefaultInstallPath;
                return true;
            }
        }

        reason = "";
        return false;
    }

    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
