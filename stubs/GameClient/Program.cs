// Stand-in for the game client main.exe, which can't be had here. It records the command line and
// working directory it was started with in launch.txt beside it, and ends.
namespace CYLAVAN.Stubs;

internal static class Program
{
    private static void Main(string[] args)
    {
        var record = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launch.txt");
        File.AppendAllText(record, string.Join(" ", args) + Environment.NewLine +
                                   "working directory: " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
