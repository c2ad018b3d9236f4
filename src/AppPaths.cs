namespace CYLAVAN.Launcher;

/// <summary>
/// File and folder names the launcher shares between the install folder and the user profile.
/// </summary>
internal static class AppPaths
{
    public const string LauncherExeName = "CYLAVAN.Launcher.exe";

    /// <summary>
    /// Under local application data, so the first start needs no dialog and no admin rights.
    /// </summary>
    public static string DefaultInstallPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYLAVAN MU");

    /// <summary>
    /// Inside the install folder, so a finished download is moved on the same drive.
    /// </summary>
    public static string UpdateTempDir(string installPath) => Path.Combine(installPath, "_update");

    public static string LocalManifestPath(string installPath) => Path.Combine(installPath, "local-manifest.json");
}
