/*
 * Builds a fixed-size dark dialog that shows the client settings loaded from a ClientSettings
 * instance and writes them back only when Save is clicked. The constructor loads the settings
 * once, lays out each row top to bottom by advancing a running y offset, and seeds every control
 * from the loaded values, clamping indexes and the volume into range. The Save handler copies the
 * control states into that same captured settings object, calls Save and closes with OK; Cancel
 * closes without writing anything.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CYLAVAN.Launcher;

internal sealed class SettingsForm : Form
{
    private readonly ComboBox _resolution = new();
    private readonly ComboBox _colorDepth = new();
    private readonly ComboBox _language = new();
    private readonly CheckBox _windowMode = new();
    private readonly CheckBox _music = new();
    private readonly CheckBox _sound = new();
    private readonly TrackBar _volume = new();
    private readonly Label _volumeValue = new();

    public SettingsForm()
    {
        Text = "Client settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(400, 320);
        BackColor = Color.FromArgb(18, 22, 28);
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Segoe UI", 9.5f);

        // The same object is captured by the Save handler below, which overwrites only the fields
        // this dialog edits before saving it.
        var cfg = new ClientSettings();
        cfg.Load();

        // Each row starts at y; labels sit at x 16 and inputs at x 160, raised 2 pixels to line up
        // with the label text.
        var y = 16;
        AddLabel("Resolution", 16, y);
        _resolution.DropDownStyle = ComboBoxStyle.DropDownList;
        _resolution.SetBounds(160, y - 2, 220, 26);
        foreach (var (_, name) in ClientSettings.Resolutions)
            _resolution.Items.Add(name);
        _resolution.SelectedIndex = Math.Clamp(cfg.ResolutionIndex, 0, _resolution.Items.Count - 1);
        y += 36;

        AddLabel("Color depth", 16, y);
        _colorDepth.DropDownStyle = ComboBoxStyle.DropDownList;
        _colorDepth.SetBounds(160, y - 2, 220, 26);
        _colorDepth.Items.AddRange(new object[] { "16-bit", "32-bit" });
        // Any stored depth other than 0 selects 32-bit, and Save writes back the index, so a
        // stored 2 is shown as 32-bit and saved as 1.
        _colorDepth.SelectedIndex = cfg.ColorDepth == 0 ? 0 : 1;
        y += 36;

        AddLabel("Language", 16, y);
        _language.DropDownStyle = ComboBoxStyle.DropDownList;
        _language.SetBounds(160, y - 2, 220, 26);
        _language.Items.AddRange(ClientSettings.LanguageNames);
        _language.SelectedIndex = Math.Clamp(cfg.LanguageIndex, 0, _language.Items.Count - 1);
        y += 40;

        StyleCheck(_windowMode, "Window mode", 16, y, cfg.WindowMode);
        y += 30;
        StyleCheck(_music, "Music", 16, y, cfg.MusicEnabled);
        y += 30;
        StyleCheck(_sound, "Sound", 16, y, cfg.SoundEnabled);
        y += 36;

        AddLabel("Volume", 16, y);
        _volume.SetBounds(160, y - 4, 180, 45);
        _volume.Minimum = 0;
        _volume.Maximum = 9;
        _volume.TickFrequency = 1;
        // A stored level outside 0–9 is clamped, so 12 shows as 9 and is saved as 9.
        _volume.Value = Math.Clamp(cfg.VolumeLevel, 0, 9);
        _volume.ValueChanged += (_, _) => _volumeValue.Text = _volume.Value.ToString();
        _volumeValue.SetBounds(348, y, 40, 22);
        // The ValueChanged handler was attached after Value was set, so the label's first text has
        // to be set here.
        _volumeValue.Text = _volume.Value.ToString();
        y += 52;

        var save = new Button { Text = "Save" };
        save.SetBounds(150, y, 100, 32);
        StyleButton(save);
        save.Click += (_, _) =>
        {
            cfg.ResolutionIndex = _resolution.SelectedIndex;
            cfg.ColorDepth = _colorDepth.SelectedIndex;
            cfg.LanguageIndex = _language.SelectedIndex;
            cfg.WindowMode = _windowMode.Checked;
            cfg.MusicEnabled = _music.Checked;
            cfg.SoundEnabled = _sound.Checked;
            cfg.VolumeLevel = _volume.Value;
            cfg.Save();
            DialogResult = DialogResult.OK;
            Close();
        };

        var cancel = new Button { Text = "Cancel" };
        cancel.SetBounds(260, y, 100, 32);
        StyleButton(cancel);
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        // Labels were already added by AddLabel; this adds the inputs and the two buttons.
        Controls.AddRange(new Control[]
        {
            _resolution, _colorDepth, _language, _windowMode, _music, _sound, _volume, _volumeValue, save, cancel
        });
    }

    private void AddLabel(string text, int x, int y)
    {
        var lbl = new Label { Text = text, AutoSize = false };
        lbl.SetBounds(x, y, 140, 22);
        lbl.ForeColor = Color.FromArgb(180, 190, 200);
        Controls.Add(lbl);
    }

    private void StyleCheck(CheckBox c, string text, int x, int y, bool on)
    {
        c.Text = text;
        c.SetBounds(x, y, 280, 24);
        c.Checked = on;
        c.ForeColor = Color.WhiteSmoke;
        // Copies the form's background, which the constructor sets before any checkbox is styled.
        c.BackColor = BackColor;
        c.FlatStyle = FlatStyle.Flat;
    }

    private static void StyleButton(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.BackColor = Color.FromArgb(28, 34, 42);
        b.ForeColor = Color.WhiteSmoke;
        b.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        b.FlatAppearance.BorderSize = 1;
    }
}
