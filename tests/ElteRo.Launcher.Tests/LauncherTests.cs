/*
 * End-to-end tests of the launcher window, UpdaterService and the launcher executable, run against
 * an UpdateServer.exe process that one fixture starts under mono on a free loopback port for the
 * whole class. Each test gets a new class instance whose constructor points ELTERO_MANIFEST_URL at
 * that server and clears Root/Game and launcher-state.json, and Dispose clears them again. Tests
 * run one at a time because they share that environment variable and folder. SettingsTests also
 * uses the static helpers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteRo.Launcher.Tests;

// Serves the stand-in's sample folder, with the game-client stand-in as Main.exe, on 127.0.0.1
public sealed class UpdateServerFixture : IDisposable
{
    private readonly Process _server;

    public UpdateServerFixture()
    {
        // Main.exe from the test output is served with the other files, so an install downloads it
        // and PLAY NOW can start it. The copy overwrites one left by an earlier run.
        File.Copy(Path.Combine(LauncherTests.Root, "Main.exe"), Path.Combine(Served, "files", "Main.exe"), true);
        var port = LauncherTests.FreePort();
        ManifestUrl = $"http://127.0.0.1:{port}/manifest.json";
        // The arguments are the folder, port, version and news text, which is why the tests expect
        // "Version 1.2.3" and that news label.
        _server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(LauncherTests.Root, "UpdateServer.exe")}\" \"{Served}\" {port} 1.2.3 \"Stand-in news\"") { UseShellExecute = false })!;
        // Blocks until a TCP connect succeeds, so no test requests the manifest before the server
        // listens.
        LauncherTests.WaitUntil(() => { try { using var client = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
    }

    /// <summary>
    /// An auto-property initializer runs before the constructor body, so Served is already set when
    /// the constructor copies Main.exe.
    /// </summary>
    public string Served { get; } = Path.Combine(LauncherTests.Root, "sample");

    public string ManifestUrl { get; }

    public void Dispose() => _server.Kill();
}

public sealed class LauncherTests : IClassFixture<UpdateServerFixture>, IDisposable
{
    /// <summary>
    /// The test output folder holds the executables, launcher-state.json and the Game folder the
    /// launcher installs into.
    /// </summary>
    internal static readonly string Root = AppContext.BaseDirectory;
    private readonly UpdateServerFixture _server;

    public LauncherTests(UpdateServerFixture server)
    {
        _server = server;
        // Set anew for each test because two tests replace it with a URL to a port where nothing
        // listens.
        Environment.SetEnvironmentVariable("ELTERO_MANIFEST_URL", server.ManifestUrl);
        ResetRoot();
    }

    public void Dispose() => ResetRoot();

    [Fact]
    public void InstallDownloadsEveryFileRecordsTheVersionAndWritesTheItemGlow()
    {
        // An existing Data folder and a leftover .download file; the last assertion expects that
        // leftover to be removed.
        Directory.CreateDirectory(GamePath("Data"));
        File.WriteAllText(GamePath("x.download"), "left by an interrupted update");
        using var form = ShowLauncher();

        Assert.Equal("●  Game ready. Version 1.2.3", Status(form).Text);
        Assert.Contains(Find<Label>(form), label => label.Text == "Stand-in news");
        // Cutting Served plus "/files/" leaves the relative path, e.g.
        // .../sample/files/Data/Sample.txt gives Data/Sample.txt.
        foreach (var served in Directory.GetFiles(Path.Combine(_server.Served, "files"), "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(GamePath(served.Substring(_server.Served.Length + "/files/".Length))));
        Assert.Contains("1.2.3", File.ReadAllText(Path.Combine(Root, "launcher-state.json")));
        Assert.Contains("\"Espada Lendária\"", File.ReadAllText(GamePath("Data/ItemGlow.json")));
        Assert.False(File.Exists(GamePath("x.download")));
    }

    [Fact]
    public void SameVersionDownloadsNothingAndRepairRestoresADamagedFile()
    {
        // The first launch installs version 1.2.3, so the second finds the same version recorded.
        ShowLauncher().Dispose();
        File.WriteAllText(GamePath("Data/Sample.txt"), "damaged");

        using var form = ShowLauncher();
        Assert.Equal("●  Game ready. Version 1.2.3", Status(form).Text);
        // A matching version leaves the damaged file untouched; only REPAIR restores it.
        Assert.Equal("damaged", File.ReadAllText(GamePath("Data/Sample.txt")));

        Button(form, "REPAIR").PerformClick();
        WaitUntil(() => Button(form, "REPAIR").Enabled);
        Assert.Equal(File.ReadAllText(Path.Combine(_server.Served, "files/Data/Sample.txt")), File.ReadAllText(GamePath("Data/Sample.txt")));
    }

    [Fact]
    public void UnreachableServerFailsTheCheckAndDisablesPlay()
    {
        // FreePort's listener is already stopped, so the connection is refused.
        Environment.SetEnvironmentVariable("ELTERO_MANIFEST_URL", $"http://127.0.0.1:{FreePort()}/manifest.json");
        using var form = ShowLauncher();

        Assert.Equal("●  Update verification failed.", Status(form).Text);
        Assert.False(Button(form, "PLAY NOW").Enabled);
    }

    [Fact]
    public async Task ApplyRejectsADownloadWhoseSha256DiffersAndLeavesNothingBehind()
    {
        using var updater = new UpdaterService(Root);
        var manifest = await updater.GetManifestAsync(CancellationToken.None);
        // The digest of one file is replaced so it no longer matches the served content.
        manifest.Files.Single(file => file.Path == "Data/Sample.txt").Sha256 = new string('0', 64);

        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(manifest, false, new Progress<(long, long, string)>(), CancellationToken.None));
        Assert.False(File.Exists(GamePath("Data/Sample.txt")));
        Assert.False(File.Exists(GamePath("Data/Sample.txt.download")));
    }

    [Fact]
    public void PlayFinishesTheStagedClientStartsItInGameAndCloses()
    {
        // No using here, because PLAY NOW is expected to dispose the form.
        var form = ShowLauncher();
        // A staged client next to Main.exe, which Play is expected to consume.
        File.Copy(Path.Combine(Root, "Main.exe"), GamePath("Main.next.exe"));

        Button(form, "PLAY NOW").PerformClick();

        Assert.True(form.IsDisposed);
        Assert.False(File.Exists(GamePath("Main.next.exe")));
        // The client runs as a separate process, so its log can appear after the click has
        // returned.
        WaitUntil(() => File.Exists(GamePath("started.log")));
        // The log starts with the client's working directory, which must be the Game folder.
        Assert.StartsWith(Path.Combine(Root, "Game") + " ", File.ReadAllText(GamePath("started.log")));
    }

    [Fact]
    public void VerifyUpdateExitsWithZeroOnlyForAGoodManifest()
    {
        Assert.Equal(0, RunLauncher("--verify-update"));
        Environment.SetEnvironmentVariable("ELTERO_MANIFEST_URL", $"http://127.0.0.1:{FreePort()}/manifest.json");
        // RunLauncher passes the changed variable to the child, so this run cannot reach the
        // server.
        Assert.NotEqual(0, RunLauncher("--verify-update"));
    }

    [Theory]
    [InlineData("--render-preview", 1100, 650)]
    [InlineData("--render-settings-preview", 980, 700)]
    public void PreviewWritesAPngOfTheWindowsSize(string option, int width, int height)
    {
        // A new GUID folder, so no file left by an earlier run can pass the size check.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "preview.png");
        Assert.Equal(0, RunLauncher(option, file));
        // The file stays locked while the image is open, hence the using.
        using var image = Image.FromFile(file);
        Assert.Equal(new Size(width, height), image.Size);
    }

    /// <summary>
    /// GamePath(string.Empty) is the Game folder itself.
    /// </summary>
    internal static string GamePath(string path) => Path.Combine(Root, "Game", path);

    internal static void ResetRoot()
    {
        // Directory.Delete throws on a missing folder, so it is checked first. File.Delete needs
        // no check.
        if (Directory.Exists(GamePath(string.Empty))) Directory.Delete(GamePath(string.Empty), true);
        File.Delete(Path.Combine(Root, "launcher-state.json"));
    }

    /// <summary>
    /// Walks the tree depth first, putting each control before its descendants, so controls nested
    /// in panels are found too.
    /// </summary>
    internal static IEnumerable<T> Find<T>(Control parent) where T : Control
        => parent.Controls.Cast<Control>().SelectMany(child => Find<T>(child).Prepend(child)).OfType<T>();

    /// <summary>
    /// Single throws on zero or several matches, so button texts must be unique in the form.
    /// </summary>
    internal static Button Button(Control parent, string text) => Find<Button>(parent).Single(button => button.Text == text);

    /// <summary>
    /// DoEvents pumps the UI message loop, so the form's event handlers and continuations can run
    /// on this thread. The condition is polled every 20 ms and fails after 30 seconds.
    /// </summary>
    internal static void WaitUntil(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, which is then released for the caller.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // As Program starts it: the check runs on Shown and is over when REPAIR is enabled again
    private static LauncherForm ShowLauncher()
    {
        var form = new LauncherForm(true);
        form.Show();
        WaitUntil(() => Button(form, "REPAIR").Enabled);
        return form;
    }

    /// <summary>
    /// The status label is the only one whose text begins with the bullet.
    /// </summary>
    private static Label Status(Control form) => Find<Label>(form).Single(label => label.Text.StartsWith("●"));

    private static int RunLauncher(params string[] args)
    {
        // Each argument is quoted, so paths with spaces reach the launcher whole.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Root, "ElteRo.Launcher.exe")}\" " + string.Join(" ", args.Select(arg => $"\"{arg}\""))) { UseShellExecute = false };
        // Hands the URL the current test is using to the child process.
        start.EnvironmentVariables["ELTERO_MANIFEST_URL"] = Environment.GetEnvironmentVariable("ELTERO_MANIFEST_URL");
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
