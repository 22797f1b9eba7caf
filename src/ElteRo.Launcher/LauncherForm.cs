/*
 * Builds a borderless launcher window, checks the installed client against a manifest fetched
 * through UpdaterService, and starts the game once it is ready. The constructor creates the
 * updater and the controls, and unless told not to, it runs the update check when the form is
 * first shown. Closing the form cancels the shared token and disposes the updater.
 * CheckForUpdatesAsync changes the visible state through SetBusy and SetReady, which enable PLAY
 * only when the launcher is idle and the game executable exists. StartGame first moves a staged
 * executable into place if one is waiting, then launches the game and closes the launcher.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace ElteRo.Launcher;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Together with GameExecutableName, this forms the path under the launcher's base directory
    /// that SetBusy and StartGame check, for example root\Game\Main.exe.
    /// </summary>
    private const string GameDirectoryName = "Game";
    private const string GameExecutableName = "Main.exe";

    /// <summary>
    /// These Win32 calls are used only by DragWindow, because the borderless form has no system
    /// title bar.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr handle, int message, int wParam, int lParam);

    /// <summary>
    /// The launcher's base directory. The updater and the settings dialog receive it, and every
    /// game path is built from it.
    /// </summary>
    private readonly string _root = AppContext.BaseDirectory;
    private readonly UpdaterService _updater;
    /// <summary>
    /// Cancelled and disposed when the form closes. Each updater call in CheckForUpdatesAsync takes
    /// its token, and that method ignores an OperationCanceledException once this source is
    /// cancelled.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Label _status = new();
    private readonly Label _version = new();
    private readonly Label _news = new();
    private readonly LauncherProgressBar _progress = new();
    private readonly Color _gold = Color.FromArgb(210, 151, 52);
    private readonly Color _goldBright = Color.FromArgb(255, 213, 119);
    private readonly Color _emerald = Color.FromArgb(40, 125, 91);
    private readonly Color _red = Color.FromArgb(153, 26, 34);
    /// <summary>
    /// Assigned in BuildUi, which the constructor runs before any handler can read these fields.
    /// </summary>
    private Button _play = null!;
    private Button _repair = null!;
    private Button _settings = null!;

    /// <summary>
    /// Pass false to skip the automatic check. PLAY and REPAIR then stay disabled, as BuildUi
    /// leaves them.
    /// </summary>
    public LauncherForm(bool checkForUpdates = true)
    {
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ShowIcon = true;
        // The updater must exist before BuildUi runs, because BuildUi reads the installed version
        // for the version label.
        _updater = new UpdaterService(_root);
        BuildUi();
        if (checkForUpdates)
        {
            // Runs after the window is visible, so the status text and the animated bar show
            // during the check.
            Shown += async (_, _) => await CheckForUpdatesAsync(false);
        }

        FormClosed += (_, _) =>
        {
            // Cancel runs first so that a check still being awaited sees the cancellation and
            // takes the silent catch instead of the error path.
            _shutdown.Cancel();
            _updater.Dispose();
            _shutdown.Dispose();
        };
    }

    private void BuildUi()
    {
        Text = "ElteRo Classic Launcher";
        ClientSize = new Size(1100, 650);
        // Locks the size so the absolute pixel positions used for every control below stay valid.
        MinimumSize = MaximumSize = Size;
        StartPosition = FormStartPosition.CenterScreen;
        // With no border or title bar, the header panel takes over dragging, minimising and
        // closing.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(6, 9, 11);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        DoubleBuffered = true;
        // Leaves a one-pixel margin so docked children do not cover the gold frame that
        // OnPaintBackground draws on the outermost pixels.
        Padding = new Padding(1);

        var top = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(13, 17, 18) };
        // The header and both of its labels send left presses to DragWindow, so each of them works
        // as a handle.
        top.MouseDown += DragWindow;
        Controls.Add(top);

        var logoText = new Label { Text = "ELTERO", Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold), ForeColor = _goldBright, AutoSize = true, Location = new Point(17, 13) };
        logoText.MouseDown += DragWindow;
        top.Controls.Add(logoText);
        var season = new Label { Text = "EUROPE  •  SEASON 6", Font = new Font("Segoe UI Semibold", 8.5F), ForeColor = Color.FromArgb(108, 132, 119), AutoSize = true, Location = new Point(130, 14) };
        season.MouseDown += DragWindow;
        top.Controls.Add(season);
        // X positions 1008 and 1053 put the 44-pixel buttons against the right edge of the
        // 1100-pixel header, ending at 1097.
        var minimize = MakeWindowButton("—", 1008);
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        top.Controls.Add(minimize);
        var close = MakeWindowButton("×", 1053);
        close.Font = new Font("Segoe UI", 15F);
        close.Click += (_, _) => Close();
        top.Controls.Add(close);
        top.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(112, 92, 42) });

        var logo = new PictureBox { Size = new Size(650, 512), Location = new Point(8, 66), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Image = LoadLogo() };
        Controls.Add(logo);
        var languages = new Label { Text = "PORTUGUÊS  •  ENGLISH", ForeColor = Color.FromArgb(166, 178, 169), Font = new Font("Segoe UI Semibold", 9.5F), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(176, 578), Size = new Size(320, 24) };
        Controls.Add(languages);

        // An alpha of 223 on the back colour lets a little of the painted background show through.
        // The Paint handler adds two frames.
        var panel = new Panel { Location = new Point(675, 72), Size = new Size(386, 518), BackColor = Color.FromArgb(223, 12, 16, 17), Padding = new Padding(28) };
        panel.Paint += (_, e) =>
        {
            // Draws the outer frame on the panel's last pixels and an inner one inset by 5. Width
            // - 11 puts the inner right edge at Width - 6, which is 5 pixels inside the outer edge
            // at Width - 1.
            using var outline = new Pen(Color.FromArgb(100, 142, 102, 40));
            e.Graphics.DrawRectangle(outline, 0, 0, panel.Width - 1, panel.Height - 1);
            using var inner = new Pen(Color.FromArgb(52, 41, 91, 70));
            e.Graphics.DrawRectangle(inner, 5, 5, panel.Width - 11, panel.Height - 11);
        };
        Controls.Add(panel);
        var title = new Label { Text = "THE LEGEND AWAKENS", Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold), ForeColor = _goldBright, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(27, 30), Size = new Size(330, 32) };
        panel.Controls.Add(title);
        var goldLine = new Panel { Location = new Point(28, 73), Size = new Size(330, 1), BackColor = Color.FromArgb(145, 105, 43) };
        panel.Controls.Add(goldLine);
        var mode = new Label { Text = "CLASSIC ENHANCED", Font = new Font("Segoe UI Semibold", 8.5F), ForeColor = _emerald, AutoSize = true, Location = new Point(28, 96) };
        panel.Controls.Add(mode);
        // This default news text is repeated in CheckForUpdatesAsync for when the manifest has no
        // news.
        _news.Text = "Season 6 Episode 3 · Classic Enhanced\n\nThe old world. Awakened.\n\nClassic systems. Remastered rendering. Dense hunting grounds. One shared world.";
        _news.ForeColor = Color.FromArgb(205, 207, 199); _news.Font = new Font("Segoe UI", 10.5F); _news.Location = new Point(28, 122); _news.Size = new Size(330, 86);
        panel.Controls.Add(_news);
        var statusTitle = new Label { Text = "GAME STATUS", Font = new Font("Segoe UI Semibold", 8.5F), ForeColor = _emerald, AutoSize = true, Location = new Point(28, 220) };
        panel.Controls.Add(statusTitle);
        _status.Text = "●  Checking for updates..."; _status.ForeColor = Color.FromArgb(217, 219, 211); _status.Font = new Font("Segoe UI Semibold", 9.5F); _status.Location = new Point(28, 247); _status.Size = new Size(330, 24);
        panel.Controls.Add(_status);
        // Read once while building the UI. SetReady refreshes it after an update.
        _version.Text = "CLIENT  " + _updater.GetInstalledVersion(); _version.ForeColor = Color.FromArgb(112, 121, 116); _version.Font = new Font("Segoe UI", 8.5F); _version.Location = new Point(28, 274); _version.Size = new Size(330, 19);
        panel.Controls.Add(_version);
        // The bar starts animating because the form opens in the checking state.
        _progress.Location = new Point(28, 305); _progress.Size = new Size(330, 8); _progress.IsBusy = true;
        panel.Controls.Add(_progress);
        _play = MakeButton("PLAY NOW", new Point(28, 340), new Size(330, 72), true);
        // PLAY starts disabled. Only SetBusy can enable it, which it does when a check ends idle
        // and the executable is present.
        _play.Enabled = false;
        _play.Click += (_, _) => StartGame();
        panel.Controls.Add(_play);
        _repair = MakeButton("REPAIR", new Point(28, 425), new Size(102, 43), false);
        _repair.Enabled = false;
        // Runs the same check with repair set, which bypasses the shortcut taken when the
        // installed version already matches.
        _repair.Click += async (_, _) => await CheckForUpdatesAsync(true);
        panel.Controls.Add(_repair);
        _settings = MakeButton("SETTINGS", new Point(142, 425), new Size(102, 43), false);
        _settings.Click += (_, _) => OpenSettings();
        panel.Controls.Add(_settings);
        var website = MakeButton("WEBSITE", new Point(256, 425), new Size(102, 43), false);
        website.Click += (_, _) => OpenUrl("https://game-portal.example/mu/");
        panel.Controls.Add(website);
        // Added to the form, not to the panel, so its location is in form coordinates.
        var footer = new Label { Text = "GAME-PORTAL.EXAMPLE", ForeColor = Color.FromArgb(104, 93, 68), Font = new Font("Segoe UI Semibold", 8F), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(700, 607), Size = new Size(336, 20) };
        Controls.Add(footer);
    }

    /// <summary>
    /// Paints the whole backdrop: a dark diagonal gradient, a faint red glow behind the logo area,
    /// the gold outer frame, and a green rule 24 pixels above the bottom edge. When the client area
    /// is empty, for example while minimised, it falls back to the base painting, because a
    /// gradient brush cannot be built on an empty rectangle.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            base.OnPaintBackground(e);
            return;
        }

        using var background = new LinearGradientBrush(ClientRectangle, Color.FromArgb(11, 17, 15), Color.FromArgb(4, 6, 8), 20F);
        e.Graphics.FillRectangle(background, ClientRectangle);
        // The glow fades from a 45-alpha red at (330, 390) to transparent at the corners of the
        // 650-pixel-wide left region.
        using var glow = new PathGradientBrush([new Point(0, 160), new Point(650, 160), new Point(650, 650), new Point(0, 650)])
        {
            CenterPoint = new PointF(330, 390),
            CenterColor = Color.FromArgb(45, _red),
            SurroundColors = [Color.Transparent, Color.Transparent, Color.Transparent, Color.Transparent],
        };
        e.Graphics.FillRectangle(glow, new Rectangle(0, 90, 660, 550));
        using var pen = new Pen(Color.FromArgb(95, _gold));
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        using var underline = new Pen(Color.FromArgb(100, _emerald));
        e.Graphics.DrawLine(underline, 30, Height - 24, Width - 30, Height - 24);
    }

    /// <summary>
    /// A flat, borderless header button placed one pixel below the top. It is not a tab stop, so
    /// keyboard focus skips it.
    /// </summary>
    private Button MakeWindowButton(string text, int x)
    {
        var button = new Button { Text = text, Location = new Point(x, 1), Size = new Size(44, 40), FlatStyle = FlatStyle.Flat, TabStop = false, BackColor = Color.Transparent, ForeColor = Color.FromArgb(170, 176, 172), Font = new Font("Segoe UI", 12F), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0; button.FlatAppearance.MouseOverBackColor = Color.FromArgb(46, 34, 28);
        return button;
    }

    /// <summary>
    /// When primary is true, this gives the large red PLAY style. Otherwise it gives the smaller
    /// dark style used by the secondary buttons.
    /// </summary>
    private Button MakeButton(string text, Point location, Size size, bool primary)
    {
        var button = new Button { Text = text, Location = location, Size = size, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", primary ? 17F : 9F, primary ? FontStyle.Bold : FontStyle.Regular) };
        button.BackColor = primary ? Color.FromArgb(117, 22, 27) : Color.FromArgb(20, 28, 26);
        button.ForeColor = primary ? _goldBright : Color.FromArgb(204, 207, 199);
        button.FlatAppearance.BorderColor = primary ? _gold : Color.FromArgb(72, 93, 80);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(151, 30, 36) : Color.FromArgb(29, 43, 37);
        button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(91, 15, 21) : Color.FromArgb(13, 21, 18);
        return button;
    }

    /// <summary>
    /// Fetches the manifest, updates the news, and removes known obsolete files. If the installed
    /// version matches the manifest and this is not a repair, it stops there. Otherwise it applies
    /// the manifest with progress reporting. Both successful paths refresh the item glow
    /// configuration and end in SetReady.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool repair)
    {
        SetBusy(true, repair ? "●  Checking game files..." : "●  Checking for updates...");
        try
        {
            var manifest = await _updater.GetManifestAsync(_shutdown.Token);
            _news.Text = string.IsNullOrWhiteSpace(manifest.News) ? "Season 6 Episode 3 · Classic Enhanced\n\nThe old world. Awakened.\n\nClassic systems. Remastered rendering. Dense hunting grounds. One shared world." : manifest.News;
            await _updater.CleanupKnownObsoleteFilesAsync(_shutdown.Token);
            var installed = _updater.GetInstalledVersion();
            // The comparison ignores case, so installed "1.2A" matches manifest "1.2a" and no
            // download happens. A repair always continues to ApplyAsync.
            if (!repair && string.Equals(installed, manifest.Version, StringComparison.OrdinalIgnoreCase))
            {
                await _updater.RefreshItemGlowConfigurationAsync(_shutdown.Token);
                SetReady("●  Game ready. Version " + manifest.Version);
                return;
            }

            _status.Text = repair ? "●  Repairing game files..." : "●  Updating to " + manifest.Version + "...";
            // Progress<T> captures the UI context when it is created here, so this callback can
            // update controls directly. A reported file name of "Ready" marks the final step.
            var progress = new Progress<(long Received,long Total,string File)>(value =>
            {
                _status.Text = value.File == "Ready" ? "●  Finalizing..." : "●  Downloading " + Path.GetFileName(value.File);
                _progress.IsBusy = false;
                // Scales to 0..1000 with integer math, so 250 of 1000 bytes gives 250. A zero or
                // unknown total shows a full bar instead of dividing by zero.
                _progress.Value = value.Total <= 0 ? 1000 : (int)Math.Clamp(value.Received * 1000 / value.Total, 0, 1000);
            });
            await _updater.ApplyAsync(manifest, repair, progress, _shutdown.Token);
            await _updater.RefreshItemGlowConfigurationAsync(_shutdown.Token);
            SetReady("●  Game ready. Version " + manifest.Version);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any failure other than close-time cancellation ends here. PLAY is disabled again
            // after SetBusy because SetBusy would enable it whenever the executable exists. The
            // error message is kept in the status label's Tag.
            _news.Text = "Secure update check failed.\nCheck your connection, then retry.";
            SetBusy(false, "●  Update verification failed.");
            _play.Enabled = false;
            _status.Tag = exception.Message;
        }
    }

    /// <summary>
    /// Switches between the busy and idle states. Busy shows amber text, disables PLAY, REPAIR and
    /// SETTINGS, and animates the bar. Idle shows green text, fills the bar, and enables PLAY only
    /// if the executable exists.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        _status.Text = status; _status.ForeColor = busy ? Color.FromArgb(214, 176, 97) : Color.FromArgb(105, 205, 145);
        _play.Enabled = !busy && File.Exists(GetGameExecutablePath());
        _repair.Enabled = !busy;
        _settings.Enabled = !busy;
        _progress.IsBusy = busy;
        if (!busy) _progress.Value = 1000;
    }

    /// <summary>
    /// Re-reads the installed version, which the update may have changed, before returning to idle.
    /// </summary>
    private void SetReady(string status)
    {
        _version.Text = "CLIENT  " + _updater.GetInstalledVersion();
        SetBusy(false, status);
    }

    /// <summary>
    /// If Main.next.exe is staged, it first replaces Main.exe. If that move throws IOException, for
    /// example while the running game holds the file, the user is asked to close the game and
    /// nothing is launched.
    /// </summary>
    private void StartGame()
    {
        var gameDirectory = Path.Combine(_root, GameDirectoryName);
        var executable = GetGameExecutablePath();
        var staged = Path.Combine(gameDirectory, "Main.next.exe");
        if (File.Exists(staged))
        {
            try { File.Move(staged, executable, true); }
            catch (IOException) { MessageBox.Show(this, "Close the running game, then press PLAY again to finish the client update.", "ElteRo", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        }

        if (!File.Exists(executable))
        {
            MessageBox.Show(this, "Game files are missing. Use Check / Repair.", "ElteRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Starts the game with the game folder as its working directory, then closes the launcher,
        // which triggers the cancellation and disposal set up in the constructor.
        Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = gameDirectory, UseShellExecute = true });
        Close();
    }

    private string GetGameExecutablePath() => Path.Combine(_root, GameDirectoryName, GameExecutableName);

    /// <summary>
    /// Opens the settings dialog modally, but only when Game\config.ini exists under the root.
    /// </summary>
    private void OpenSettings()
    {
        if (!File.Exists(Path.Combine(_root, GameDirectoryName, "config.ini")))
        {
            MessageBox.Show(this, "Classic client configuration is missing.", "ElteRo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var settings = new LauncherSettingsForm(_root);
        settings.ShowDialog(this);
    }

    private static void OpenUrl(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Finds the embedded logo by the end of its resource name and returns null when it is absent.
    /// The pixels are copied into a new Bitmap because a Bitmap built from a stream needs that
    /// stream to stay open, and the stream is disposed here.
    /// </summary>
    private static Image? LoadLogo()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(value => value.EndsWith("ElteRo-Logo.png", StringComparison.OrdinalIgnoreCase));
        if (resource == null) return null;
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        using var original = new Bitmap(stream);
        return new Bitmap(original);
    }

    /// <summary>
    /// Acts only on the left button. Mouse capture is released before the message is sent to the
    /// form's handle with the fixed arguments shown.
    /// </summary>
    private void DragWindow(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture(); SendMessage(Handle, 161, 2, 0);
    }
}
