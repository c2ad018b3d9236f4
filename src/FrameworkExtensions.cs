using System.Reflection;
using System.Windows.Forms;

namespace CYLAVAN.Launcher;

/// <summary>
/// Framework members of newer .NET that the launcher calls and net48 lacks.
/// </summary>
internal static class FrameworkExtensions
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Path)
    {
        public static bool EndsInDirectorySeparator(string path) =>
            path.Length > 0 && (path[^1] == Path.DirectorySeparatorChar || path[^1] == Path.AltDirectorySeparatorChar);
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName))
                File.Delete(destFileName);
            File.Move(sourceFileName, destFileName);
        }
    }

    extension(Environment)
    {
        /// <summary>
        /// The launcher exe's own path. The entry assembly, not the process: under Mono the process
        /// is mono itself.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// net48's dialog has no such option: it always shows the description above the folder
        /// tree.
        /// </summary>
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }
}
