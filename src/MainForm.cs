/*
 * Runs the launcher window. On first show it settles an install folder from saved config, a
 * default folder or a folder dialog, then waits for Play or Repair. A play run fetches the remote
 * manifest, lets SelfUpdate replace and restart the launcher if needed, syncs client files through
 * UpdateEngine and then starts the game through GameConnect. When the manifest or launcher-update
 * step fails and a client is already present, a normal Play still launches the game; Repair does
 * not. The _busy flag, set through SetBusy, keeps Play, Repair, Browse and Settings from starting
 * anything while a run is in progress.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CYLAVAN.Launcher;

public sealed class MainForm : Form
{
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly Label _detail;
    private readonly Button _play;
    private readonly Button _repair;
    private readonly Button _settings;
    private readonly Button _browse;
    private readonly Label _pathLabel;
    private readonly TextBox _pathBox;
    /// <summary>
    /// Null until a saved, default or picked folder is accepted; Play and Repair return at once
    /// while it is empty.
    /// </summary>
    private string? _installPath;
    /// <summary>
    /// Replaced at the start of each play run; its token goes to the manifest fetch, the launcher
    /// download and the client sync.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Checked by every button handler, because SetBusy only changes the buttons' look and never
    /// disables them.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Makes the Shown handler start bootstrap only once, even if the form is shown again.
    /// </summary>
    private bool _bootstrapped;
    /// <summary>
    /// Raised before and after each client sync. A progress callback compares it with the value it
    /// captured and drops its report once they differ.
    /// </summary>
    private int _progressEpoch;

    public MainForm()
    {
        Text = "CYLAVAN MU Launcher";
        Width = 540;
        Height = 310;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 22, 28);
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Segoe UI", 9.5f);

        try
        {
            // The loose app.ico, first under Assets and then in the base folder, is used only if
            // extracting the executable's own icon returns null. Any exception falls back to the
            // stock application icon.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (!File.Exists(iconPath))
                iconPath = Path.Combine(AppContext.BaseDirectory, "app.ico");
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath)
                ?? (File.Exists(iconPath) ? new System.Drawing.Icon(iconPath) : System.Drawing.SystemIcons.Application);
        }
        catch
        {
            Icon = System.Drawing.SystemIcons.Application;
        }

        _status = new Label { AutoSize = false, Bounds = new Rectangle(16, 14, 490, 24), Text = "Starting…", Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
        _pathLabel = new Label { AutoSize = false, Bounds = new Rectangle(16, 44, 120, 22), Text = "Install folder:", ForeColor = Color.FromArgb(160, 170, 180) };
        _pathBox = new TextBox { Bounds = new Rectangle(16, 68, 380, 26), ReadOnly = true, BackColor = Color.FromArgb(28, 34, 42), ForeColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle };
        _browse = new Button { Text = "Browse…", Bounds = new Rectangle(404, 66, 100, 28) };
        StyleButton(_browse);
        _browse.Click += (_, _) => BrowseFolder();
        // A range of 0–1000 gives tenth-of-a-percent steps; UpdateBar scales byte counts into it.
        _bar = new ProgressBar { Bounds = new Rectangle(16, 110, 490, 22), Minimum = 0, Maximum = 1000 };
        _detail = new Label { AutoSize = false, Bounds = new Rectangle(16, 140, 490, 40), ForeColor = Color.FromArgb(180, 190, 200) };
        _play = new Button { Text = "Play", Bounds = new Rectangle(16, 200, 150, 36) };
        StyleButton(_play);
        // Play and Repair share RunPlayAsync. forceRepair is passed to the sync and also turns off
        // every fallback that would launch an installed client after a failure.
        _play.Click += async (_, _) => await RunPlayAsync(forceRepair: false);
        _repair = new Button { Text = "Repair", Bounds = new Rectangle(176, 200, 150, 36) };
        StyleButton(_repair);
        _repair.Click += async (_, _) => await RunPlayAsync(forceRepair: true);
        _settings = new Button { Text = "Settings", Bounds = new Rectangle(336, 200, 150, 36) };
        StyleButton(_settings);
        _settings.Click += (_, _) => OpenSettings();

        Controls.AddRange([_status, _pathLabel, _pathBox, _browse, _bar, _detail, _play, _repair, _settings]);

        Shown += (_, _) =>
        {
            if (_bootstrapped)
                return;
            _bootstrapped = true;
            // Queues bootstrap on the UI thread to run after the Shown handler returns. The task
            // is discarded because BootstrapAsync catches its own exceptions.
            BeginInvoke(new Action(() => _ = BootstrapAsync()));
        };
    }

    /// <summary>
    /// Only picks the folder and sets the status text, and downloads nothing; installing waits for
    /// the first Play. Each exit path calls SetBusy(false) so the buttons take their active look
    /// once a path exists.
    /// </summary>
    private async Task BootstrapAsync()
    {
        try
        {
            // With preferDefaultWithoutPrompt the folder dialog appears only if the default folder
            // cannot be created.
            if (!EnsureInstallPath(preferDefaultWithoutPrompt: true))
            {
                _status.Text = "Choose install folder";
                _detail.Text = "Click Browse… then Play.";
                SetBusy(false);
                return;
            }

            // Removes a launcher .bak left in the folder by an earlier self-update.
            SelfUpdate.CleanupBak(_installPath!);
            RefreshPathUi();

            if (IsClientInstalled(_installPath!))
            {
                _status.Text = "Ready";
                _detail.Text = "Click Play to update (if needed) and start. Use Settings for resolution, sound, window mode.";
                SetBusy(false);
                return;
            }

            _status.Text = "Ready to install";
            _detail.Text = "Default folder is selected. Click Browse… to change, then Play to download (~560 MB).";
            SetBusy(false);
        }
        catch (Exception ex)
        {
            _status.Text = "Error";
            _detail.Text = ex.Message;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Either file is enough, so a folder holding only the local manifest and no main.exe still
    /// counts as installed.
    /// </summary>
    private static bool IsClientInstalled(string installPath)
    {
        return File.Exists(Path.Combine(installPath, "main.exe")) ||
               File.Exists(AppPaths.LocalManifestPath(installPath));
    }

    private void RefreshPathUi()
    {
        _pathBox.Text = _installPath ?? "";
    }

    /// <summary>
    /// Tries in order: the saved path if it exists and is not blocked, then the default folder when
    /// preferDefaultWithoutPrompt is set, then the folder dialog. Returns true only when
    /// _installPath has been set.
    /// </summary>
    private bool EnsureInstallPath(bool preferDefaultWithoutPrompt)
    {
        var saved = ConfigStore.Load();
        if (saved != null && !string.IsNullOrWhiteSpace(saved.InstallPath))
        {
            var trimmed = saved.InstallPath.Trim();
            if (Directory.Exists(trimmed) && !InstallPathRules.IsBlocked(trimmed, out _))
            {
                _installPath = trimmed;
                return true;
            }

            // A saved path that is missing or blocked is cleared from config so it is not tried
            // again on the next start.
            ConfigStore.Save(new LocalConfig { InstallPath = "" });
        }

        if (preferDefaultWithoutPrompt)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DefaultInstallPath);
                _installPath = AppPaths.DefaultInstallPath;
                ConfigStore.Save(new LocalConfig { InstallPath = _installPath });
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not create default install folder:\n" + AppPaths.DefaultInstallPath + "\n\n" + ex.Message,
                    "CYLAVAN MU",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        return PromptForInstallPath();
    }

    /// <summary>
    /// Returns false on cancel or when the folder cannot be created, leaving _installPath
    /// unchanged. A blocked pick shows the reason and reopens the dialog, repeating until an
    /// allowed folder is chosen or the user cancels.
    /// </summary>
    private bool PromptForInstallPath()
    {
        try
        {
            // Created so the dialog can open in the default folder; a failure here is ignored.
            Directory.CreateDirectory(AppPaths.DefaultInstallPath);
        }
        catch
        {
        }

        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose install folder (NOT Desktop or Downloads — antivirus may block them)",
            UseDescriptionForTitle = true,
            SelectedPath = !string.IsNullOrEmpty(_installPath) ? _installPath : AppPaths.DefaultInstallPath
        };
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
            return false;

        var picked = dlg.SelectedPath.Trim();
        if (InstallPathRules.IsBlocked(picked, out var reason))
        {
            MessageBox.Show(this, reason, "CYLAVAN MU", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return PromptForInstallPath();
        }

        try
        {
            Directory.CreateDirectory(picked);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Cannot create folder:\n" + ex.Message, "CYLAVAN MU", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        _installPath = picked;
        // Saving the choice makes EnsureInstallPath pick it up first on the next start.
        ConfigStore.Save(new LocalConfig { InstallPath = picked });
        return true;
    }

    private void OpenSettings()
    {
        if (_busy)
            return;

        using var settings = new SettingsForm();
        settings.ShowDialog(this);
    }

    /// <summary>
    /// After a successful pick the status says whether the new folder already holds a client.
    /// SetBusy(false) then refreshes the button looks, since Play and Repair look active only once
    /// a path is set.
    /// </summary>
    private void BrowseFolder()
    {
        if (_busy)
            return;

        var before = _installPath;
        if (!PromptForInstallPath())
        {
            if (!string.IsNullOrEmpty(before))
                _installPath = before;
            RefreshPathUi();
            return;
        }

        RefreshPathUi();
        _status.Text = IsClientInstalled(_installPath!) ? "Folder updated" : "Ready to install";
        _detail.Text = IsClientInstalled(_installPath!)
            ? "Click Play to update and start."
            : "Click Play to download the client into this folder.";
        SetBusy(false);
    }

    /// <summary>
    /// Steps run in a fixed order: folder check, copying the launcher into the folder, manifest
    /// fetch, launcher self-update, client sync, game launch. The outer finally clears the busy
    /// state on every exit, including the early offline and fallback returns.
    /// </summary>
    private async Task RunPlayAsync(bool forceRepair)
    {
        if (_busy || string.IsNullOrEmpty(_installPath))
            return;

        // A blocked folder stops the run before anything is written and sends the user to the
        // folder dialog.
        if (InstallPathRules.IsBlocked(_installPath, out var blockReason))
        {
            _status.Text = "Unsafe install folder";
            _detail.Text = blockReason.Replace('\n', ' ');
            MessageBox.Show(this, blockReason, "CYLAVAN MU", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            BrowseFolder();
            return;
        }

        SetBusy(true);
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        try
        {
            Directory.CreateDirectory(_installPath);
            // Puts a launcher copy in the install folder before the desktop shortcut is made to
            // point at it.
            SelfUpdate.EnsureInstallCopy(_installPath);

            try
            {
                // Best-effort; a shortcut failure never stops the run.
                ShortcutHelper.CreateDesktopShortcut(Path.Combine(_installPath, AppPaths.LauncherExeName), _installPath);
            }
            catch
            {
            }

            using var http = new HttpDownloads();

            _status.Text = "Checking for updates…";
            _detail.Text = "";
            _bar.Value = 0;

            RemoteManifest manifest;
            try
            {
                manifest = await http.GetManifestAsync(ct);
            }
            catch (Exception ex) when (!forceRepair && IsClientInstalled(_installPath!))
            {
                _status.Text = "Updates unavailable — starting offline";
                _detail.Text = ex.Message;

                var offlineHost = "mu.game-server.example";
                var offlinePort = 44405;
                GameConnect.Launch(_installPath!, offlineHost, offlinePort);
                _status.Text = "Game started (offline mode)";
                _detail.Text = $"Could not reach update server. Launched with {offlineHost}:{offlinePort}.";
                return;
            }

            if (manifest == null)
                throw new InvalidOperationException("Could not reach update server and no installed client was found.");

            // An empty host or a port of zero or less in the manifest falls back to the same fixed
            // values used offline.
            var host = string.IsNullOrWhiteSpace(manifest.Host) ? "mu.game-server.example" : manifest.Host;
            var port = manifest.Port > 0 ? manifest.Port : 44405;

            _status.Text = "Checking launcher…";
            var launcherProgress = new Progress<(long Got, long Total)>(p =>
            {
                UpdateBar(p.Got, p.Total);
                _detail.Text = "Downloading launcher… " + FormatBytes(p.Got) + " / " + FormatBytes(p.Total);
            });

            var (restarting, launcherError) = await SelfUpdate
                .TryUpdateAndRestartAsync(_installPath!, manifest, http, launcherProgress, ct);

            // Once SelfUpdate has started the replaced launcher, this instance exits without
            // syncing or launching the game.
            if (restarting)
            {
                Application.Exit();
                return;
            }

            if (launcherError != null)
            {
                // With a client present, a failed launcher update is reported but the game starts
                // anyway. Under Repair, or with no client, the run stops here.
                if (!forceRepair && IsClientInstalled(_installPath!))
                {
                    _status.Text = "Launcher update skipped — starting game";
                    _detail.Text = launcherError;
                    GameConnect.Launch(_installPath!, host, port);
                    LaunchStats.PingFireAndForget();
                    _status.Text = "Game started";
                    _detail.Text = "Launcher update failed, but the game was started anyway.";
                    return;
                }

                _status.Text = "Launcher update failed";
                _detail.Text = launcherError;
                SetBusy(false);
                return;
            }

            // Runs again after the self-update step; when no update was needed it repeats the
            // earlier copy.
            SelfUpdate.EnsureInstallCopy(_installPath!);

            try
            {
                var engine = new UpdateEngine(http);
                var epoch = ++_progressEpoch;
                var progress = new Progress<UpdateProgress>(p =>
                {
                    if (epoch != _progressEpoch)
                        return;
                    _status.Text = p.Status;
                    UpdateBar(p.Downloaded, p.Total);
                    if (p.Total > 0)
                    {
                        // A total of exactly 100 with Downloaded at most 100 is shown as a
                        // percentage, so 42 of 100 reads "42 %". Other totals are shown as byte
                        // sizes.
                        _detail.Text = p.Total == 100 && p.Downloaded <= 100
                            ? $"{p.Downloaded} %"
                            : FormatBytes(p.Downloaded) + " / " + FormatBytes(p.Total);
                    }
                });

                await engine.SyncAsync(_installPath!, manifest, forceRepair, progress, ct);
            }
            catch (Exception ex) when (!forceRepair && File.Exists(Path.Combine(_installPath!, "main.exe")))
            {
                _status.Text = "Client update skipped — starting game";
                _detail.Text = ex.Message;
            }
            finally
            {
                // Invalidates this run's progress callbacks, also when the sync fails or is
                // cancelled, so late reports don't replace the launch, error or cancel status.
                _progressEpoch++;
            }

            _status.Text = "Starting game…";
            _detail.Text = $"{host}:{port}";
            GameConnect.Launch(_installPath!, host, port);
            LaunchStats.PingFireAndForget();
            _status.Text = "Game started";
            _detail.Text = "You can close this window or press Play again.";
        }
        catch (OperationCanceledException)
        {
            // Leaves _detail showing the last progress or status message.
            _status.Text = "Cancelled";
        }
        catch (Exception ex)
        {
            _status.Text = "Error";
            _detail.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// A total of zero or less switches to marquee and leaves Value as it was. Otherwise the bar is
    /// scaled to 0–1000, so 280 MB of 560 MB gives 500; Clamp keeps over-reports at 1000.
    /// </summary>
    private void UpdateBar(long done, long total)
    {
        if (total <= 0)
        {
            _bar.Style = ProgressBarStyle.Marquee;
            return;
        }

        _bar.Style = ProgressBarStyle.Continuous;
        _bar.Value = (int)Math.Clamp(done * 1000.0 / total, 0, 1000);
    }

    /// <summary>
    /// Play and Repair look active only when idle with a folder set; Settings and Browse look
    /// active whenever the form is idle.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        var active = !busy && !string.IsNullOrEmpty(_installPath);
        ApplyButtonLook(_play, active);
        ApplyButtonLook(_repair, active);
        ApplyButtonLook(_settings, !busy);
        ApplyButtonLook(_browse, !busy);
        UseWaitCursor = busy;
    }

    private static void StyleButton(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.BackColor = Color.FromArgb(28, 34, 42);
        b.ForeColor = Color.WhiteSmoke;
        b.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(40, 48, 58);
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(36, 44, 54);
    }

    private static void ApplyButtonLook(Button b, bool active)
    {
        // Buttons stay enabled in every state, so only the colours show which are active.
        b.Enabled = true;
        b.ForeColor = active ? Color.WhiteSmoke : Color.FromArgb(140, 148, 158);
        b.BackColor = Color.FromArgb(28, 34, 42);
        b.FlatAppearance.BorderColor = active ? Color.FromArgb(220, 220, 220) : Color.FromArgb(90, 96, 104);
    }

    /// <summary>
    /// Uses 1024-based units with one decimal below a gigabyte and two decimals above, so 1536
    /// gives "1.5 KB" and 512 gives "512 B".
    /// </summary>
    private static string FormatBytes(long n)
    {
        if (n < 1024) return $"{n} B";
        if (n < 1024 * 1024) return $"{n / 1024.0:0.0} KB";
        if (n < 1024L * 1024 * 1024) return $"{n / (1024.0 * 1024):0.0} MB";
        return $"{n / (1024.0 * 1024 * 1024):0.00} GB";
    }
}
