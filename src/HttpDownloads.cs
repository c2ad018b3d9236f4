using System.Net.Http;
using System.Text.Json;

namespace CYLAVAN.Launcher;

/// <summary>
/// The update server's client: its manifest and the files it names. One instance serves one Play
/// run.
/// </summary>
internal sealed class HttpDownloads : IDisposable
{
    public const string DefaultBaseUrl = "https://downloads.example/updates/";

    private readonly HttpClient _client = new();

    /// <summary>
    /// The update server's address, ending in one slash. CYLAVAN_UPDATE_URL replaces the built-in
    /// one, so runs and tests can use a server on this machine.
    /// </summary>
    public static string BaseUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("CYLAVAN_UPDATE_URL");
            return (string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url!.Trim()).TrimEnd('/') + "/";
        }
    }

    /// <summary>
    /// Throws when the server can't be reached or answers with an error, so the caller can start
    /// the game offline.
    /// </summary>
    public async Task<RemoteManifest> GetManifestAsync(CancellationToken ct)
    {
        using var response = await _client.GetAsync(BaseUrl + "manifest.json", ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonSerializer.Deserialize<RemoteManifest>(json)!;
    }

    /// <summary>
    /// Streams the response into destPath. The total reported is the response's length, or
    /// expectedSize when the server sends none.
    /// </summary>
    public async Task DownloadFileAsync(
        string url,
        string destPath,
        long expectedSize,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken ct)
    {
        using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? expectedSize;

        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var target = File.Create(destPath);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            done += read;
            progress?.Report((done, total));
        }
    }

    public void Dispose() => _client.Dispose();
}
