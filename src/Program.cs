/*
 * Entry point with two modes. Given --launch-game plus install path, host and port, it only calls
 * GameConnect.LaunchElevatedChild and exits, showing any failure in a message box and setting exit
 * code 1. Otherwise a named session-local mutex lets only one launcher window run at a time.
 */
using System.Windows.Forms;

namespace CYLAVAN.Launcher;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // This mode is checked before the mutex, so a launch-game child can run while the launcher
        // window is open.
        if (args.Length >= 4 &&
            string.Equals(args[0], "--launch-game", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var installPath = args[1];
                var host = args[2];
                if (!int.TryParse(args[3], out var port))
                    throw new ArgumentException("Invalid port.");

                GameConnect.LaunchElevatedChild(installPath, host, port);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CYLAVAN MU", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
            return;
        }

        // The instance that creates and owns the mutex runs the window; the mutex is disposed
        // after Application.Run returns.
        var mutex = new Mutex(true, @"Local\CYLAVAN.MU.Launcher", out var newInstance);
        try
        {
            if (!newInstance)
            {
                MessageBox.Show(
                    "CYLAVAN MU Launcher is already running.\n" +
                    "If you do not see it, end CYLAVAN.Launcher.exe in Task Manager and try again.",
                    "CYLAVAN MU",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Application.Run(new MainForm());
        }
        finally
        {
            mutex.Dispose();
        }
    }
}
