using System.Diagnostics;

namespace CYLAVAN.Launcher;

/// <summary>
/// Starts the game client. The launcher starts itself elevated in helper mode, and that helper
/// starts main.exe, so the launcher window itself never runs elevated.
/// </summary>
internal static class GameConnect
{
    public static void Launch(string installPath, string host, int port)
    {
        RequireClient(installPath);
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--launch-game \"{installPath}\" {host} {port}")
        {
            Verb = "runas",
            UseShellExecute = true,
            WorkingDirectory = installPath
        });
    }

    /// <summary>
    /// Helper mode: the client reads its server from its command line.
    /// </summary>
    public static void LaunchElevatedChild(string installPath, string host, int port)
    {
        var mainExe = RequireClient(installPath);
        Process.Start(new ProcessStartInfo(mainExe, $"connect /u{host} /p{port}")
        {
            WorkingDirectory = installPath,
            UseShellExecute = false
        });
    }

    private static string RequireClient(string installPath)
    {
        var mainExe = Path.Combine(installPath, "main.exe");
        if (!File.Exists(mainExe))
            throw new FileNotFoundException("Game client not found: " + mainExe + ". Click Repair to install it.", mainExe);
        return mainExe;
    }
}
