using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CYLAVAN.Launcher.Tests;

/// <summary>
/// The start and the install folder: MainForm's bootstrap, the blocked-folder rules and the local
/// manifest.
/// </summary>
public sealed class InstallFolderTests
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Runs the window's start as the Shown event does and returns the status shown.
    /// </summary>
    private static async Task<string> StartAsync()
    {
        using var form = new MainForm();
        // BootstrapAsync is private and found by name; renaming it breaks these tests.
        var bootstrap = typeof(MainForm).GetMethod("BootstrapAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)bootstrap.Invoke(form, null)!;
        var status = (Label)typeof(MainForm).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        return status.Text;
    }

    [Fact]
    public async Task FirstStartCreatesAndSavesTheDefaultFolder()
    {
        // A new LocalConfig replaces whatever an earlier test saved. The default folder is deleted
        // so the start has to create it.
        ConfigStore.Save(new LocalConfig());
        if (Directory.Exists(AppPaths.DefaultInstallPath))
            Directory.Delete(AppPaths.DefaultInstallPath, recursive: true);

        Assert.Equal("Ready to install", await StartAsync());
        Assert.True(Directory.Exists(AppPaths.DefaultInstallPath));
        Assert.Equal(AppPaths.DefaultInstallPath, ConfigStore.Load()!.InstallPath);
    }

    [Fact]
    public async Task SavedFolderWithAClientIsUsedAndTheOldLauncherDeleted()
    {
        var folder = TestFiles.NewFolder();
        TestFiles.Write(folder, "main.exe", "client");
        // A leftover launcher .bak beside the client must be removed by the start.
        TestFiles.Write(folder, AppPaths.LauncherExeName + ".bak", "old launcher");
        ConfigStore.Save(new LocalConfig { InstallPath = folder });

        Assert.Equal("Ready", await StartAsync());
        Assert.Equal(folder, ConfigStore.Load()!.InstallPath);
        Assert.False(File.Exists(Path.Combine(folder, AppPaths.LauncherExeName + ".bak")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SavedFolderThatIsMissingOrBlockedGivesWayToTheDefault(bool blocked)
    {
        // The blocked case creates a real folder on the user's Desktop and does not remove it.
        var folder = blocked ? Path.Combine(Home, "Desktop", "CYLAVAN MU") : Path.Combine(TestFiles.NewFolder(), "gone");
        if (blocked)
            Directory.CreateDirectory(folder);
        ConfigStore.Save(new LocalConfig { InstallPath = folder });

        await StartAsync();
        Assert.Equal(AppPaths.DefaultInstallPath, ConfigStore.Load()!.InstallPath);
    }

    [Theory]
    [InlineData("Desktop", true)]
    [InlineData("Downloads", true)]
    [InlineData("Downloads/Games/CYLAVAN MU", true)]
    [InlineData("DESKTOP/CYLAVAN MU", true)]
    [InlineData("DesktopGames", false)]
    [InlineData("Downloads2/CYLAVAN MU", false)]
    public void DesktopAndDownloadsAndFoldersInsideThemAreBlocked(string relativeToHome, bool expected)
    {
        var blocked = InstallPathRules.IsBlocked(Path.Combine(Home, relativeToHome), out var reason);

        Assert.Equal(expected, blocked);
        if (expected)
            Assert.Contains("Antivirus may block", reason);
        else
            Assert.Equal("", reason);
    }

    [Fact]
    public void LocalManifestIsWrittenAndReadBack()
    {
        var folder = TestFiles.NewFolder();
        // A folder with no local manifest gives an empty file list instead of null or an
        // exception.
        Assert.Empty(ConfigStore.LoadLocalManifest(folder).Files);

        var manifest = new LocalManifest { Version = "7" };
        manifest.Files["data/local/text.txt"] = "ab12";
        ConfigStore.SaveLocalManifest(folder, manifest);

        var read = ConfigStore.LoadLocalManifest(folder);
        Assert.Equal("7", read.Version);
        Assert.Equal("ab12", read.Files["data/local/text.txt"]);
    }
}
