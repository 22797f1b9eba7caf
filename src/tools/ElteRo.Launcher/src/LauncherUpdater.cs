using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElteRo.Launcher;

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
    public long Size { get; set; }
}

internal sealed class LauncherState
{
    public string Version { get; set; } = "0.0.0";
}
