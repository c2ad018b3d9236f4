/*
 * Turns loosely formatted version strings into four-part Version values and decides from them
 * whether the launcher must update.
 */
namespace CYLAVAN.Launcher;

internal static class VersionUtil
{
    public static Version Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return new Version(0, 0, 0, 0);
        var t = s.Trim();
        // Missing parts count as 0, not -1, so "1.0.0" and "1.0.0.0" compare equal.
        if (Version.TryParse(t, out var v))
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        var parts = t.Split('.');
        try
        {
            var a = parts.Length > 0 ? int.Parse(parts[0]) : 0;
            var b = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            var c = parts.Length > 2 ? int.Parse(parts[2]) : 0;
            var d = parts.Length > 3 ? int.Parse(parts[3]) : 0;
            return new Version(a, b, c, d);
        }
        catch
        {
            return new Version(0, 0, 0, 0);
        }
    }

    public static bool NeedsLauncherUpdate(string localVersion, string remoteLauncherVersion, string? minLauncher)
    {
        var localV = Parse(localVersion);
        var remoteV = Parse(remoteLauncherVersion);
        var minV = Parse(minLauncher);
        if (localV < minV)
            return true;
        return localV < remoteV;
    }
}
