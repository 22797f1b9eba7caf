// Stand-in for the update server behind game-portal.example, which can't be had here.
// Arguments: the folder to serve, the port, the version and the news text. It listens on 127.0.0.1 only;
// GET /manifest.json is computed at each request from the files under the folder's files/, every other path is served as it is.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

var folder = Path.GetFullPath(args[0]);
var files = Path.Combine(folder, "files");
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    var path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
    var body = context.Request.Url.AbsolutePath == "/manifest.json" ? JsonSerializer.SerializeToUtf8Bytes(new
    {
        Version = args[2],
        News = args[3],
        BaseUrl = "files/",
        Files = Directory.Exists(files) ? Directory.GetFiles(files, "*", SearchOption.AllDirectories).Select(Describe).ToList() : [],
    }) : File.Exists(path) ? File.ReadAllBytes(path) : null;
    context.Response.StatusCode = body is null ? 404 : 200;
    if (body is not null) context.Response.OutputStream.Write(body, 0, body.Length);
    context.Response.Close();
}

object Describe(string file)
{
    using var sha256 = SHA256.Create();
    using var stream = File.OpenRead(file);
    return new
    {
        Path = file.Substring(files.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
        Sha256 = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant(),
        Size = stream.Length,
    };
}
