using Microsoft.Win32;

namespace CYLAVAN.Launcher;

/// <summary>
/// The game client's options, kept where the client reads them: the current user's registry key
/// Software\Webzen\Mu\Config. A missing key or value keeps the default below.
/// </summary>
internal sealed class ClientSettings
{
    private const string KeyPath = @"Software\Webzen\Mu\Config";

    /// <summary>
    /// In the order of the client's resolution index.
    /// </summary>
    public static readonly (int Index, string Name)[] Resolutions =
    [
        (0, "640 × 480"),
        (1, "800 × 600"),
        (2, "1024 × 768"),
        (3, "1280 × 1024")
    ];

    /// <summary>
    /// The client's language codes, each beside the name shown for it.
    /// </summary>
    private static readonly string[] LanguageCodes = ["Eng", "Por", "Spn"];

    public static readonly string[] LanguageNames = ["English", "Português", "Español"];

    public int ResolutionIndex { get; set; } = 1;

    /// <summary>
    /// 0 is 16-bit, 1 is 32-bit.
    /// </summary>
    public int ColorDepth { get; set; } = 1;

    public int LanguageIndex { get; set; }

    public bool WindowMode { get; set; }

    public bool MusicEnabled { get; set; } = true;

    public bool SoundEnabled { get; set; } = true;

    /// <summary>
    /// 0 to 9.
    /// </summary>
    public int VolumeLevel { get; set; } = 5;

    public void Load()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (key == null)
            return;

        ResolutionIndex = ReadInt(key, "Resolution", ResolutionIndex);
        ColorDepth = ReadInt(key, "ColorDepth", ColorDepth);
        // An unknown language code keeps the default.
        var code = key.GetValue("LangSelection") as string;
        var index = Array.FindIndex(LanguageCodes, c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            LanguageIndex = index;
        WindowMode = ReadInt(key, "WindowMode", WindowMode ? 1 : 0) != 0;
        MusicEnabled = ReadInt(key, "MusicOnOff", MusicEnabled ? 1 : 0) != 0;
        SoundEnabled = ReadInt(key, "SoundOnOff", SoundEnabled ? 1 : 0) != 0;
        VolumeLevel = ReadInt(key, "VolumeLevel", VolumeLevel);
    }

    public void Save()
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("Resolution", ResolutionIndex, RegistryValueKind.DWord);
        key.SetValue("ColorDepth", ColorDepth, RegistryValueKind.DWord);
        key.SetValue("LangSelection", LanguageCodes[LanguageIndex], RegistryValueKind.String);
        key.SetValue("WindowMode", WindowMode ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("MusicOnOff", MusicEnabled ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("SoundOnOff", SoundEnabled ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("VolumeLevel", VolumeLevel, RegistryValueKind.DWord);
    }

    private static int ReadInt(RegistryKey key, string name, int fallback) =>
        key.GetValue(name) is int value ? value : fallback;
}
