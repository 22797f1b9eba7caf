/*
 * Keeps a Game folder in step with a remote JSON manifest and records the installed version in
 * launcher-state.json beside that folder. GetManifestAsync downloads and validates the manifest;
 * ApplyAsync then replaces each listed file whose SHA-256 does not match and writes the manifest
 * version to the state file only after all files are in place. Each download goes to a .download
 * file beside its target and is moved over the target once its hash checks out;
 * CleanupKnownObsoleteFilesAsync deletes such leftovers. The manifest address comes from
 * ELTERO_MANIFEST_URL when that is set and non-empty, and other downloads resolve relative to it.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElteRo.Launcher;

/// <summary>
/// Shape of the manifest JSON, read with case-insensitive property names; BaseUrl is prefixed to
/// each file path to form its download address.
/// </summary>
internal sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string News { get; set; } = string.Empty;
    public List<UpdateFile> Files { get; set; } = [];
}

internal sealed class UpdateFile
{
    public string Path { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// Declared byte count, used only for progress totals.
    /// </summary>
    public long Size { get; set; }
}

internal sealed class LauncherState
{
    /// <summary>
    /// Version reported when no state file exists.
    /// </summary>
    public string Version { get; set; } = "0.0.0";
}

internal sealed class UpdaterService : IDisposable
{
    private const string GameExecutableName = "Main.exe";
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions ItemGlowOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly string _gameDirectory;
    private readonly string _statePath;
    private readonly Uri _manifestUri = new(Environment.GetEnvironmentVariable("ELTERO_MANIFEST_URL") is { Length: > 0 } url ? url : "https://game-portal.example/mu/update/manifest.json");
    private readonly HttpClient _http = new();

    public UpdaterService(string root)
    {
        _gameDirectory = Path.GetFullPath(Path.Combine(root, "Game"));
        _statePath = Path.Combine(root, "launcher-state.json");
    }

    /// <summary>
    /// A missing state file or a JSON null both yield 0.0.0.
    /// </summary>
    public string GetInstalledVersion()
        => File.Exists(_statePath) ? (JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(_statePath), ReadOptions) ?? new()).Version : new LauncherState().Version;

    public async Task<UpdateManifest> GetManifestAsync(CancellationToken token)
    {
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(await DownloadAsync(_manifestUri, token), ReadOptions) ?? throw new InvalidDataException("The update manifest is empty.");
        if (string.IsNullOrWhiteSpace(manifest.Version)) throw new InvalidDataException("The update manifest has no version.");
        foreach (var file in manifest.Files)
        {
            // Rejects an empty path, a hash that is not exactly 64 hex digits, a rooted path, or a
            // path that resolves outside the game folder. For example, "..\Main.exe" resolves
            // beside Game and fails the ordinal prefix test; the trailing separator in that test
            // also stops a sibling folder such as GameX from passing.
            if (file.Path.Length == 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit)
                || Path.IsPathRooted(file.Path) || !GetGamePath(file.Path).StartsWith(_gameDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("The update manifest lists an invalid file: " + file.Path);
        }
        return manifest;
    }

    // Downloads every file whose SHA-256 differs, so an update and a repair are the same check
    public async Task ApplyAsync(UpdateManifest manifest, bool repair, IProgress<(long Received, long Total, string File)> progress, CancellationToken token)
    {
        // Progress totals use the declared sizes, so the reported counts are only as accurate as
        // the manifest.
        var total = manifest.Files.Sum(file => file.Size);
        var done = 0L;
        foreach (var file in manifest.Files)
        {
            var target = GetGamePath(file.Path);
            if (!File.Exists(target) || !HasSha256(target, file.Sha256))
            {
                var download = target + ".download";
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A relative BaseUrl resolves against the manifest address; reading headers only
                // streams the body instead of buffering it.
                using (var response = await _http.GetAsync(new Uri(_manifestUri, manifest.BaseUrl + file.Path), HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    using var source = await response.Content.ReadAsStreamAsync();
                    using var output = File.Create(download);
                    var buffer = new byte[81920];
                    for (int read, received = 0; (read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0;)
                    {
                        await output.WriteAsync(buffer, 0, read, token);
                        received += read;
                        // Reports bytes of the finished files plus what has arrived of this one.
                        progress.Report((done + received, total, file.Path));
                    }
                }

                // On a mismatch the partial download is removed and the whole update aborts; files
                // already moved stay in place, but the state file is not written, so the old
                // version stays recorded.
                if (!HasSha256(download, file.Sha256))
                {
                    File.Delete(download);
                    throw new InvalidDataException("The download of " + file.Path + " failed its SHA-256 check.");
                }

                // Overwrites the target; only an IOException on the game executable is redirected,
                // and any other failure propagates.
                try { File.Move(download, target, true); }
                catch (IOException) when (target == GetGamePath(GameExecutableName))
                {
                    // The running game holds Main.exe: PLAY NOW finishes the update
                    File.Move(download, GetGamePath("Main.next.exe"), true);
                }
            }

            // Advances by the declared size whether or not the file was downloaded, so files that
            // already match still move the bar.
            done += file.Size;
            progress.Report((done, total, file.Path));
        }

        progress.Report((total, total, "Ready"));
        File.WriteAllText(_statePath, JsonSerializer.Serialize(new LauncherState { Version = manifest.Version }));
    }

    public Task CleanupKnownObsoleteFilesAsync(CancellationToken token)
    {
        // Deletes .download leftovers anywhere under the game folder, synchronously, and skips a
        // missing folder.
        if (Directory.Exists(_gameDirectory))
            foreach (var file in Directory.GetFiles(_gameDirectory, "*.download", SearchOption.AllDirectories)) File.Delete(file);
        return Task.CompletedTask;
    }

    public async Task RefreshItemGlowConfigurationAsync(CancellationToken token)
    {
        // Fetched from the manifest's folder and parsed first, so invalid JSON throws before
        // anything is written; it is then saved indented under Game/Data.
        using var document = JsonDocument.Parse(await DownloadAsync(new Uri(_manifestUri, "ItemGlow.json"), token));
        var path = GetGamePath(Path.Combine("Data", "ItemGlow.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(document.RootElement, ItemGlowOptions));
    }

    public void Dispose() => _http.Dispose();

    private string GetGamePath(string path) => Path.GetFullPath(Path.Combine(_gameDirectory, path));

    private async Task<byte[]> DownloadAsync(Uri address, CancellationToken token)
    {
        // Buffers the whole body and throws on a non-success status.
        using var response = await _http.GetAsync(address, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    private static bool HasSha256(string path, string expected)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        // BitConverter gives uppercase pairs with dashes; once they are removed, the comparison
        // ignores case, so manifest hashes may use either case.
        return string.Equals(BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty), expected, StringComparison.OrdinalIgnoreCase);
    }
}
