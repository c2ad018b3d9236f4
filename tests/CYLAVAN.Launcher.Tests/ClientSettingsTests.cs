using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CYLAVAN.Launcher.Tests;

/// <summary>
/// The Settings dialog and the registry key the game client reads.
/// </summary>
public sealed class ClientSettingsTests
{
    private const string KeyPath = @"Software\Webzen\Mu\Config";

    /// <summary>
    /// Reads a private field of SettingsForm by name; renaming that field turns this into a
    /// NullReferenceException rather than a clear failure.
    /// </summary>
    private static T Field<T>(SettingsForm form, string name) =>
        (T)typeof(SettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Single throws unless exactly one button carries this exact text, so renaming or duplicating
    /// a button breaks every test that clicks it.
    /// </summary>
    private static void Click(SettingsForm form, string button) =>
        form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();

    [Fact]
    public void DialogShowsStoredValuesAndSaveWritesThemWhereTheClientReadsThem()
    {
        // These tests write the real key under HKEY_CURRENT_USER, so the stored values must be
        // seeded first for the dialog to have something to show.
        new ClientSettings { ResolutionIndex = 3, ColorDepth = 0, LanguageIndex = 1, WindowMode = true, VolumeLevel = 2 }.Save();

        using (var form = new SettingsForm())
        {
            form.Show();
            Assert.Equal(3, Field<ComboBox>(form, "_resolution").SelectedIndex);
            Assert.Equal(0, Field<ComboBox>(form, "_colorDepth").SelectedIndex);
            Assert.True(Field<CheckBox>(form, "_windowMode").Checked);
            Field<ComboBox>(form, "_language").SelectedIndex = 2;
            Field<TrackBar>(form, "_volume").Value = 9;
            Click(form, "Save");
        }

        using var key = Registry.CurrentUser.OpenSubKey(KeyPath)!;
        // Language index 2 is stored as the text code "Spn", not as the number.
        Assert.Equal("Spn", key.GetValue("LangSelection"));
        Assert.Equal(9, key.GetValue("VolumeLevel"));
        Assert.Equal(3, key.GetValue("Resolution"));
        var loaded = new ClientSettings();
        loaded.Load();
        Assert.Equal((3, 0, 2, true, 9), (loaded.ResolutionIndex, loaded.ColorDepth, loaded.LanguageIndex, loaded.WindowMode, loaded.VolumeLevel));
    }

    [Fact]
    public void CancelWritesNothing()
    {
        // Seeding 4 first means any write of the 8 set below would show up on Load.
        new ClientSettings { VolumeLevel = 4 }.Save();

        using (var form = new SettingsForm())
        {
            form.Show();
            Field<TrackBar>(form, "_volume").Value = 8;
            Click(form, "Cancel");
        }

        var loaded = new ClientSettings();
        loaded.Load();
        Assert.Equal(4, loaded.VolumeLevel);
    }

    [Fact]
    public void MissingKeyOrValueKeepsTheDefaults()
    {
        // Taken from a fresh instance without Load, so these are the built-in defaults.
        var defaults = new ClientSettings();
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
        var loaded = new ClientSettings();
        loaded.Load();
        Assert.Equal((defaults.ResolutionIndex, defaults.VolumeLevel), (loaded.ResolutionIndex, loaded.VolumeLevel));

        // Only Resolution exists now, and the same instance is loaded again, so every other field
        // must keep its value when its registry value is absent.
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            key.SetValue("Resolution", 2, RegistryValueKind.DWord);
        loaded.Load();
        Assert.Equal((2, defaults.LanguageIndex, defaults.MusicEnabled, defaults.VolumeLevel),
            (loaded.ResolutionIndex, loaded.LanguageIndex, loaded.MusicEnabled, loaded.VolumeLevel));
    }
}
