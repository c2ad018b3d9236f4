using System.Net.Http;

namespace CYLAVAN.Launcher;

/// <summary>
/// Counts game starts on the update server. Nothing waits for the answer and every failure is
/// dropped, so a dead server neither delays nor breaks a start.
/// </summary>
internal static class LaunchStats
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static void PingFireAndForget()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var response = await Client.GetAsync(HttpDownloads.BaseUrl + "stats/launch").ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }
}
