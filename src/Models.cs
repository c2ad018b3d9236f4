/*
 * Defines the JSON shapes read and written through System.Text.Json. RemoteManifest describes
 * launcher and client versions, the server address and the client files. LocalConfig stores the
 * chosen install folder, and LocalManifest records what is installed. A field missing from the
 * JSON keeps the default set here.
 */
using System.Text.Json.Serialization;

namespace CYLAVAN.Launcher;

public sealed class RemoteManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0";

    [JsonPropertyName("launcherVersion")]
    public string LauncherVersion { get; set; } = "1.0.0";

    [JsonPropertyName("launcherUrl")]
    public string LauncherUrl { get; set; } = "";

    [JsonPropertyName("launcherSha256")]
    public string LauncherSha256 { get; set; } = "";

    /// <summary>
    /// Mapped from min_launcher, unlike the camelCase names around it. SelfUpdate passes it
    /// together with LauncherVersion to decide whether the launcher needs an update.
    /// </summary>
    [JsonPropertyName("min_launcher")]
    public string MinLauncher { get; set; } = "1.0.0";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "mu.game-server.example";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 44405;

    [JsonPropertyName("baseArchive")]
    public string BaseArchive { get; set; } = "base.7z";

    [JsonPropertyName("baseSize")]
    public long BaseSize { get; set; }

    [JsonPropertyName("baseSha256")]
    public string BaseSha256 { get; set; } = "";

    [JsonPropertyName("filesBaseUrl")]
    public string FilesBaseUrl { get; set; } = "";

    /// <summary>
    /// Starts empty when the JSON has no mirrors entry.
    /// </summary>
    [JsonPropertyName("mirrors")]
    public List<string> Mirrors { get; set; } = [];

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = [];
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

public sealed class LocalConfig
{
    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = "";
}

public sealed class LocalManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>
    /// A new LocalManifest starts with a dictionary whose keys compare without regard to case.
    /// </summary>
    [JsonPropertyName("files")]
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
