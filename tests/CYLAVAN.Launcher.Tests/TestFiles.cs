using Xunit;

// The tests share the environment: the update server address and the user's saved settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYLAVAN.Launcher.Tests;

internal static class TestFiles
{
    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "cylavan-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void Write(string folder, string relativePath, string text)
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// For work another process or thread finishes: waits up to ten seconds.
    /// </summary>
    public static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }
}
