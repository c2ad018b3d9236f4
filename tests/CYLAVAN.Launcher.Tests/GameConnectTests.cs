using Xunit;

namespace CYLAVAN.Launcher.Tests;

/// <summary>
/// Starting the game client, with the stand-in main.exe that records how it was started.
/// </summary>
public sealed class GameConnectTests
{
    [Fact]
    public void FolderWithoutClientIsReported()
    {
        var folder = TestFiles.NewFolder();

        // Both entry points must check for main.exe before starting anything and must name it in
        // the message.
        Assert.Contains("main.exe", Assert.Throws<FileNotFoundException>(() => GameConnect.Launch(folder, "127.0.0.1", 55901)).Message);
        Assert.Contains("main.exe", Assert.Throws<FileNotFoundException>(() => GameConnect.LaunchElevatedChild(folder, "127.0.0.1", 55901)).Message);
    }

    [Fact]
    public void HelperModeStartsMainExeInTheFolderWithTheServer()
    {
        // The folder name holds a space, so the working directory check also covers a path with
        // spaces.
        var folder = Path.Combine(TestFiles.NewFolder(), "CYLAVAN MU");
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "main.exe"), Path.Combine(folder, "main.exe"));
        var record = Path.Combine(folder, "launch.txt");

        GameConnect.LaunchElevatedChild(folder, "127.0.0.1", 55901);

        Assert.True(TestFiles.Eventually(() => File.Exists(record) && File.ReadAllLines(record).Length == 2));
        Assert.Equal(["connect /u127.0.0.1 /p55901", "working directory: " + folder], File.ReadAllLines(record));
    }
}
