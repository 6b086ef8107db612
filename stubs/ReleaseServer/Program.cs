// Stand-in for the launcher's release server. It publishes a folder as a release in the format that
// the launcher's Updater reads, computed from the files at start: "release.json" lists the version,
// the date, each file (path, size, sha256, blob name, blob size) and the launcher's own entry; each
// blob is the file gzip-compressed, served at "blobs/<name>". Each request is printed on a line.
// Usage: ReleaseServer <folder> <port> [<launcher exe>]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage : ReleaseServer <dossier> <port> [<lanceur.exe>]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var blobs = new Dictionary<string, byte[]>();

// Files sharing a Sha256 share one blob.
object Entry(string file, string path)
{
    var bytes = File.ReadAllBytes(file);
    var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
    var blob = sha + ".gz";
    if (!blobs.ContainsKey(blob))
    {
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal))
            gzip.Write(bytes);
        blobs[blob] = packed.ToArray();
    }
    return new { Path = path, Size = bytes.LongLength, Sha256 = sha, Blob = blob, BlobSize = (long)blobs[blob].Length };
}

var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList();
var entries = files.Select(f => Entry(f, Path.GetRelativePath(folder, f).Replace('\\', '/'))).ToList();
var launcher = args.Length > 2 ? Entry(args[2], Path.GetFileName(args[2])) : null;

// The version starts with the newest file's time and ends with a digest of the list, so any change
// to the files gives a new version.
var newest = files.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.UtcNow).Max();
var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entries))))[..8];
var version = newest.ToString("yyyy-MM-dd-HHmmss") + "-" + digest;
var release = JsonSerializer.SerializeToUtf8Bytes(new
{
    Version = version,
    Date = newest.ToString("yyyy-MM-dd HH:mm:ss"),
    Files = entries,
    Launcher = launcher
});

var prefix = "http://127.0.0.1:" + args[1] + "/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("Serveur " + prefix + " : version " + version + ", " + entries.Count + " fichiers de " + folder);

while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url.AbsolutePath;
    Console.WriteLine(context.Request.HttpMethod + " " + path);

    var body = path == "/release.json" ? release
        : path.StartsWith("/blobs/") && blobs.TryGetValue(Uri.UnescapeDataString(path["/blobs/".Length..]), out var blob) ? blob
        : null;
    context.Response.StatusCode = body == null ? 404 : 200;
    if (body != null)
    {
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
    }
    context.Response.Close();
}
