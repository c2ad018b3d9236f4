using System.Security.Cryptography;

namespace CYLAVAN.Launcher;

internal static class HashUtil
{
    /// <summary>
    /// Lower-case hex, the form the manifest and the local manifest store.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    public static bool EqualsHex(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
