/*
 * Builds a fixed-size borderless dialog that edits a ClassicClientSettings instance. The
 * constructor loads the settings, BuildUi lays out three panels of controls, and LoadValues copies
 * the stored values into them. The graphics controls and the quality preset combo drive each
 * other: picking a named preset writes its values through ApplySelectedPreset, and any manual edit
 * re-derives the preset name through MarkCustom and DetectPreset. The shared _loading flag keeps
 * these handlers from reacting to changes the code makes itself. SaveValues writes every control
 * back, saves, and closes only if the save succeeds.
 */
using System.Drawing.Text;

namespace ElteRo.Launcher;

internal sealed class LauncherSettingsForm : Form
{
    /// <summary>
    /// Entries must keep the "W × H" form with the × sign, because LoadValues builds that exact
    /// text to find the saved size and SaveValues splits on × to parse it back.
    /// </summary>
    private static readonly string[] Resolutions = ["1024 × 768", "1280 × 720", "1366 × 768", "1600 × 900", "1920 × 1080", "2560 × 1440", "3840 × 2160"];
    private readonly ClassicClientSettings _settings;
    private readonly ComboBox _resolution = new();
    private readonly ComboBox _language = new();
    private readonly ComboBox _font = new();
    private readonly Label _fontSample = new();
    private readonly ComboBox _preset = new();
    private readonly CheckBox _windowed = new() { Text = "Windowed mode" };
    private readonly CheckBox _vsync = new() { Text = "VSync" };
    private readonly CheckBox _unlimitedFps = new() { Text = "Unlimited FPS (when VSync is off)" };
    private readonly CheckBox _sortParticles = new() { Text = "Depth-sort transparent effects" };
    private readonly CheckBox _remaster = new() { Text = "Enable Classic Enhanced shader" };
    private readonly CheckBox _fxaa = new() { Text = "FXAA edge smoothing" };
    private readonly TrackBar _sound = new();
    private readonly TrackBar _music = new();
    private readonly TrackBar _zoom = new();
    private readonly TrackBar _cursorScale = new();
    private readonly TrackBar _sharpness = new();
    private readonly TrackBar _saturation = new();
    private readonly TrackBar _contrast = new();
    private readonly TrackBar _exposure = new();
    /// <summary>
    /// Font created for the preview label; this form owns it, replaces and disposes it in
    /// PreviewFont, and releases it in Dispose.
    /// </summary>
    private Font? _sampleFont;
    /// <summary>
    /// True while code sets control values itself, so MarkCustom and ApplySelectedPreset ignore the
    /// change events this causes.
    /// </summary>
    private bool _loading;

    public LauncherSettingsForm(string launcherRoot)
    {
        // Settings are loaded before BuildUi because PopulateFontChoices reads the saved font
        // family to add an entry for it; LoadValues runs last so every control exists and has its
        // range set.
        _settings = new ClassicClientSettings(launcherRoot);
        _settings.Load();
        BuildUi(); LoadValues();
    }

    private void BuildUi()
    {
        Text = "ElteRo Classic Enhanced Settings";
        ClientSize = new Size(980, 700);
        // Pins the window: minimum and maximum both equal the size that results from the client
        // size.
        MinimumSize = MaximumSize = Size;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(9, 14, 14);
        ForeColor = Color.FromArgb(220, 220, 210);
        Font = new Font("Segoe UI", 10);
        var top = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(13, 17, 18) };
        // The custom top bar and its title send left-button presses to DragWindow, since the form
        // has no system border.
        top.MouseDown += DragWindow; Controls.Add(top);
        var title = new Label { Text = "ELTERO  •  SETTINGS", ForeColor = Color.FromArgb(255, 213, 119), Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold), AutoSize = true, Location = new Point(17, 13) };
        title.MouseDown += DragWindow; top.Controls.Add(title);
        var close = MakeButton("×", new(936, 4), new(38, 34), false);
        close.Font = new Font("Segoe UI", 14);
        close.Click += (_, _) => Close(); top.Controls.Add(close);

        Controls.Add(new Label { Text = "CLASSIC ENHANCED SETTINGS", ForeColor = Color.FromArgb(255, 213, 119), Font = new Font("Segoe UI Semibold", 16, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Location = new(30, 47), Size = new(920, 40) });
        var display = MakePanel("DISPLAY & AUDIO", new(20, 92), new(300, 530));
        var graphics = MakePanel("ENHANCED GRAPHICS", new(340, 92), new(300, 530));
        var performance = MakePanel("PERFORMANCE & INTERFACE", new(660, 92), new(300, 530));
        Controls.Add(display); Controls.Add(graphics); Controls.Add(performance);

        AddLabeledCombo(display, "Resolution", _resolution, 45, Resolutions);
        AddLabeledCombo(display, "Language", _language, 105, ["English", "Português"]);
        AddCheckBox(display, _windowed, 168);
        AddTrackBar(display, "Sound volume", _sound, 215, 0, 10);
        AddTrackBar(display, "Music volume", _music, 295, 0, 10);
        AddLabeledCombo(display, "Game font", _font, 385, []);
        // The combo was added with an empty list, so it holds only the FontChoice entries added
        // here.
        PopulateFontChoices();
        _font.DropDownWidth = 420;
        _font.MaxDropDownItems = 12;
        _fontSample.Location = new(15, 450); _fontSample.Size = new(268, 50);
        _fontSample.ForeColor = Color.FromArgb(210, 201, 179);
        display.Controls.Add(_fontSample);
        // Attached before any selection exists; the first preview is drawn by LoadValues.
        _font.SelectedIndexChanged += (_, _) => PreviewFont();

        AddCheckBox(graphics, _remaster, 48);
        AddCheckBox(graphics, _fxaa, 78);
        AddLabeledCombo(graphics, "Quality preset", _preset, 115, ["Classic", "Enhanced (Recommended)", "Cinematic", "Custom"]);
        AddTrackBar(graphics, "Sharpness", _sharpness, 180, 0, 100, 10);
        AddTrackBar(graphics, "Saturation", _saturation, 250, 50, 150, 10);
        AddTrackBar(graphics, "Contrast", _contrast, 320, 50, 150, 10);
        AddTrackBar(graphics, "Exposure", _exposure, 390, 50, 150, 10);
        AddCheckBox(graphics, _sortParticles, 468);

        AddCheckBox(performance, _vsync, 48);
        AddCheckBox(performance, _unlimitedFps, 82);
        AddTrackBar(performance, "Maximum camera zoom", _zoom, 125, 100, 200, 10, "%");
        AddTrackBar(performance, "Cursor size", _cursorScale, 205, 75, 200, 25, "%");
        performance.Controls.Add(new Label { Text = "Mouse wheel controls live camera zoom.", ForeColor = Color.FromArgb(145, 160, 150), Location = new(15, 335), Size = new(268, 90) });
        graphics.Controls.Add(new Label { Text = "Changes apply on the next game launch.", ForeColor = Color.FromArgb(145, 160, 150), Location = new(15, 498), Size = new(268, 25) });
        _preset.SelectedIndexChanged += (_, _) => ApplySelectedPreset();
        // Every control a preset sets is watched, so a user edit re-detects the preset: values
        // that happen to match a named set show its name, and any others show Custom.
        foreach (Control control in new Control[] { _remaster, _fxaa, _sortParticles, _sharpness, _saturation, _contrast, _exposure })
            switch (control)
            {
                case CheckBox check: check.CheckedChanged += (_, _) => MarkCustom(); break;
                case TrackBar tracker: tracker.ValueChanged += (_, _) => MarkCustom(); break;
            }

        var cancel = MakeButton("CANCEL", new(20, 642), new(460, 38), false);
        cancel.Click += (_, _) => Close(); Controls.Add(cancel);
        var save = MakeButton("SAVE SETTINGS", new(500, 642), new(460, 38), true);
        save.Click += (_, _) => SaveValues(); Controls.Add(save);
    }

    /// <summary>
    /// Fills the font combo in a fixed order: three bundled entries, installed families sorted by
    /// current-culture name ignoring case, and then an extra entry for the saved family if it is
    /// none of these. The seen set is case-insensitive and seeded with the bundled families, so no
    /// family appears twice; an empty saved family is already in it, so the default gets no extra
    /// entry.
    /// </summary>
    private void PopulateFontChoices()
    {
        _font.Items.Add(new FontChoice("Default (bundled)", string.Empty));
        _font.Items.Add(new FontChoice("DejaVu Sans (bundled)", "DejaVu Sans"));
        _font.Items.Add(new FontChoice("Liberation Sans (bundled)", "Liberation Sans"));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty, "DejaVu Sans", "Liberation Sans" };
        List<string> installed = new();
        using (var collection = new InstalledFontCollection())
            foreach (var family in collection.Families)
                using (family) if (seen.Add(family.Name)) installed.Add(family.Name);
        installed.Sort(StringComparer.CurrentCultureIgnoreCase);
        foreach (var name in installed) _font.Items.Add(new FontChoice(name, name));
        if (seen.Add(_settings.FontFamily))
            _font.Items.Add(new FontChoice($"{_settings.FontFamily} (not installed; uses default)", _settings.FontFamily));
    }

    /// <summary>
    /// Bundled entries, an empty family or no selection show a note in the form's own font. Any
    /// other family is created at 10 points; if that throws ArgumentException, the sample text is
    /// shown in the form's font instead.
    /// </summary>
    private void PreviewFont()
    {
        var choice = _font.SelectedItem as FontChoice;
        Font? next = null;
        var builtIn = choice is null || choice.Family.Length == 0 || choice.Label.EndsWith("(bundled)", StringComparison.Ordinal);
        if (!builtIn && !string.IsNullOrEmpty(choice?.Family))
            try { next = new Font(choice!.Family, 10); } catch (ArgumentException) { }
        // The label is pointed at the new font before the old one is disposed, so it never holds a
        // disposed font.
        var old = _sampleFont; _sampleFont = next;
        _fontSample.Font = next ?? Font; _fontSample.Text = builtIn
            ? "Bundled game font. Applies on next launch."
            : "AaBb YyZz 0123456789\nApplies on next game launch.";
        old?.Dispose();
    }
    /// <summary>
    /// Releases the preview font, which no control owns.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _sampleFont?.Dispose(); base.Dispose(disposing); }

    /// <summary>
    /// Bordered panel with a gold heading inset 15 pixels on each side.
    /// </summary>
    private Panel MakePanel(string title, Point location, Size size)
    {
        var panel = new Panel { Location = location, Size = size, BorderStyle = BorderStyle.FixedSingle };
        panel.Controls.Add(new Label { Text = title, UseMnemonic = false, ForeColor = Color.FromArgb(255, 213, 119), Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold), Location = new(15, 10), Size = new(size.Width - 30, 26) });
        return panel;
    }
    /// <summary>
    /// Puts a caption at y and the drop-down list 24 pixels below it, both inset 15 pixels from
    /// each side of the parent; DropDownList limits the choice to the given values.
    /// </summary>
    private static void AddLabeledCombo(Control parent, string text, ComboBox combo, int y, string[] values)
    {
        var width = parent.Width - 30;
        parent.Controls.Add(new Label { Text = text, Location = new(15, y), Size = new(width, 22) });
        combo.Location = new(15, y + 24); combo.Size = new(width, 30);
        combo.DropDownStyle = ComboBoxStyle.DropDownList; combo.Items.AddRange(values); parent.Controls.Add(combo);
    }
    private void AddCheckBox(Control parent, CheckBox checkBox, int y)
    {
        checkBox.Location = new(15, y); checkBox.Size = new(parent.Width - 30, 25); checkBox.ForeColor = ForeColor;
        parent.Controls.Add(checkBox);
    }
    /// <summary>
    /// Places a caption on the left and a right-aligned value label whose right edge sits 15 pixels
    /// from the parent edge; on a 300-pixel panel the value label spans x 223 to 285 and the
    /// caption is 200 wide. The value text is set once the range is applied and then follows each
    /// ValueChanged with the suffix appended, so 150 with "%" reads "150%".
    /// </summary>
    private void AddTrackBar(Control parent, string text, TrackBar trackBar, int y, int min, int max, int tick = 1, string suffix = "")
    {
        var width = parent.Width - 30;
        var value = new Label { Location = new(parent.Width - 77, y), Size = new(62, 22), TextAlign = ContentAlignment.MiddleRight };
        parent.Controls.Add(new Label { Text = text, Location = new(15, y), Size = new(width - 70, 22) });
        parent.Controls.Add(value);
        trackBar.Location = new(10, y + 20); trackBar.Size = new(parent.Width - 20, 45);
        trackBar.Minimum = min; trackBar.Maximum = max; trackBar.TickFrequency = tick;
        value.Text = $"{trackBar.Value}{suffix}";
        trackBar.ValueChanged += (_, _) => value.Text = $"{trackBar.Value}{suffix}";
        parent.Controls.Add(trackBar);
    }

    /// <summary>
    /// Copies stored settings into the controls under _loading so no preset handler fires. An
    /// unknown resolution selects the first entry, and any language other than Português selects
    /// English. Track bar values other than zoom are assigned unclamped, so stored values must lie
    /// inside the ranges set in BuildUi.
    /// </summary>
    private void LoadValues()
    {
        _loading = true;
        var resolution = $"{_settings.Width} × {_settings.Height}";
        var index = _resolution.Items.IndexOf(resolution); _resolution.SelectedIndex = index >= 0 ? index : 0;
        _language.SelectedIndex = string.Equals(_settings.Language, "Português", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _font.SelectedIndex = 0; // Built-in until a saved family is found in the enumerated or sentinel entries below
        for (var i = 0; i < _font.Items.Count; i++)
            if (_font.Items[i] is FontChoice font && string.Equals(font.Family, _settings.FontFamily, StringComparison.OrdinalIgnoreCase))
            { _font.SelectedIndex = i; break; }
        PreviewFont();
        _windowed.Checked = _settings.Windowed; _vsync.Checked = _settings.VSync; _unlimitedFps.Checked = _settings.UnlimitedFps;
        _sortParticles.Checked = _settings.SortParticleDraws;
        _sound.Value = _settings.SoundVolume; _music.Value = _settings.MusicVolume;
        // A stored zoom of 1735 maps to 100%; for example, 2082 gives 2082 × 100 / 1735 = 120, and
        // any result outside 100 to 200 is clamped.
        _zoom.Value = Math.Clamp((int)Math.Round(_settings.Zoom * 100.0 / 1735.0), 100, 200);
        _cursorScale.Value = _settings.CursorScale;
        _remaster.Checked = _settings.RemasterEnabled; _fxaa.Checked = _settings.FxaaEnabled;
        _sharpness.Value = _settings.Sharpness; _saturation.Value = _settings.Saturation;
        _contrast.Value = _settings.Contrast; _exposure.Value = _settings.Exposure;
        var preset = DetectPreset(); var presetIndex = _preset.Items.IndexOf(preset);
        // The preset is set while _loading is still true, so ApplySelectedPreset does not
        // overwrite the loaded values; index 3 is Custom.
        _preset.SelectedIndex = presetIndex >= 0 ? presetIndex : 3; _loading = false;
    }
    // Determines whether the visible values still match a named starting point
    private string DetectPreset()
    {
        // The three value sets here must match the tuples in ApplySelectedPreset exactly; a named
        // preset matches only when all seven values are equal.
        if (!_remaster.Checked && !_fxaa.Checked && !_sortParticles.Checked && _sharpness.Value == 0 && _saturation.Value == 100 && _contrast.Value == 100 && _exposure.Value == 100) return "Classic";
        if (_remaster.Checked && _fxaa.Checked && _sortParticles.Checked && _sharpness.Value == 40 && _saturation.Value == 115 && _contrast.Value == 110 && _exposure.Value == 103) return "Enhanced (Recommended)";
        if (_remaster.Checked && _fxaa.Checked && _sortParticles.Checked && _sharpness.Value == 60 && _saturation.Value == 125 && _contrast.Value == 118 && _exposure.Value == 108) return "Cinematic";
        return "Custom";
    }
    // Promotes a named selection to every dependent control, then leaves Custom alone
    private void ApplySelectedPreset()
    {
        // Ignores changes made during loading or while a preset is being applied; choosing Custom
        // leaves the current values as they are.
        if (_loading || _preset.SelectedItem is not string preset || preset == "Custom") return;
        // _loading stays set while the seven controls change, so their handlers do not call
        // MarkCustom partway through.
        _loading = true;
        // The default arm supplies the Enhanced (Recommended) values.
        var values = preset switch
        {
            "Classic" => (Shader: false, Fxaa: false, Sort: false, Sharpness: 0, Saturation: 100, Contrast: 100, Exposure: 100),
            "Cinematic" => (Shader: true, Fxaa: true, Sort: true, Sharpness: 60, Saturation: 125, Contrast: 118, Exposure: 108),
            _ => (Shader: true, Fxaa: true, Sort: true, Sharpness: 40, Saturation: 115, Contrast: 110, Exposure: 103),
        };
        _remaster.Checked = values.Shader; _fxaa.Checked = values.Fxaa; _sortParticles.Checked = values.Sort;
        _sharpness.Value = values.Sharpness; _saturation.Value = values.Saturation;
        _contrast.Value = values.Contrast; _exposure.Value = values.Exposure;
        _loading = false;
    }
    // Converts a manual edit of a named starting point into the accurate Custom label
    private void MarkCustom() { if (!_loading) _preset.SelectedItem = DetectPreset(); }
    private void SaveValues()
    {
        // Nothing is saved and the form stays open if no resolution or language is selected.
        if (_resolution.SelectedItem is not string resolution || _language.SelectedItem is not string language) return;
        // Splitting "1920 × 1080" on × yields "1920 " and " 1080"; int.Parse accepts the
        // surrounding spaces by default.
        var parts = resolution.Split('×');
        _settings.Width = int.Parse(parts[0]); _settings.Height = int.Parse(parts[1]); _settings.Language = language;
        // The Default entry stores an empty family, as does having no selection.
        _settings.FontFamily = (_font.SelectedItem as FontChoice)?.Family ?? string.Empty;
        _settings.Windowed = _windowed.Checked; _settings.VSync = _vsync.Checked; _settings.UnlimitedFps = _unlimitedFps.Checked;
        _settings.SortParticleDraws = _sortParticles.Checked;
        _settings.SoundVolume = _sound.Value; _settings.MusicVolume = _music.Value;
        // The inverse of the load mapping: 120% becomes 1735 × 120 / 100 = 2082, and 200% gives
        // the upper bound 3470.
        _settings.Zoom = Math.Clamp((int)Math.Round(1735.0 * _zoom.Value / 100.0), 600, 3470);
        _settings.CursorScale = _cursorScale.Value;
        _settings.RemasterEnabled = _remaster.Checked; _settings.FxaaEnabled = _fxaa.Checked;
        _settings.Sharpness = _sharpness.Value; _settings.Saturation = _saturation.Value;
        _settings.Contrast = _contrast.Value; _settings.Exposure = _exposure.Value;
        // DialogResult is set and the form closed only after Save succeeds; on any exception the
        // message is shown and the dialog stays open with the edits kept.
        try { _settings.Save(); DialogResult = DialogResult.OK; Close(); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "ElteRo", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    /// <summary>
    /// Primary buttons get the red and gold scheme, others the dark green one.
    /// </summary>
    private static Button MakeButton(string text, Point location, Size size, bool primary)
    {
        var button = new Button { Text = text, Location = location, Size = size }; button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Color.FromArgb(117, 22, 27) : Color.FromArgb(20, 28, 26);
        button.ForeColor = primary ? Color.FromArgb(255, 213, 119) : Color.FromArgb(204, 207, 199);
        button.FlatAppearance.BorderColor = primary ? Color.FromArgb(210, 151, 52) : Color.FromArgb(72, 93, 80); return button;
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessage(nint handle, int message, int wParam, int lParam);
    /// <summary>
    /// Only left-button presses are handled; mouse capture is released before the message is sent
    /// to the form's handle.
    /// </summary>
    private void DragWindow(object? sender, MouseEventArgs e)
    { if (e.Button != MouseButtons.Left) return; ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
    /// <summary>
    /// Combo entry that pairs the visible Label, returned by ToString for display, with the Family
    /// name that gets saved.
    /// </summary>
    private sealed record FontChoice(string Label, string Family)
    {
        public override string ToString() => Label;
    }
}
