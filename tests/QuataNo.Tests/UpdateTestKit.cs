/*
 * Builds throwaway update releases and a local HTTP server for update tests. Release zips random
 * bytes into a fresh temp folder and derives a matching manifest, an envelope signed under key id
 * "main", and settings that trust that key. LoopbackServer serves Bodies by URL path on a
 * background loop and records each request.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using QuataNo.RealLauncher.Update;

namespace QuataNo.Tests;

/// <summary>
/// A release made on the spot: a zipped package, a fresh P-256 key and settings that trust it.
/// </summary>
internal sealed class Release : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("release-").FullName;
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PackagePath => Path.Combine(Folder, "package.zip");
    public byte[] PackageBytes => File.ReadAllBytes(PackagePath);

    public Release(string entryPoint = "app/QuataNoLauncher.exe", int size = 1000)
    {
        // The archive is disposed when the constructor ends, and only then is the zip fully
        // written, so PackageBytes reflects the finished file.
        using var archive = ZipFile.Open(PackagePath, ZipArchiveMode.Create);
        using (var stream = archive.CreateEntry(entryPoint, CompressionLevel.NoCompression).Open())
            stream.Write(RandomNumberGenerator.GetBytes(size));
    }

    /// <summary>
    /// Size and upper-case hex SHA-256 are read from the written package, so the manifest matches
    /// it byte for byte.
    /// </summary>
    public LauncherUpdateManifest Manifest(string packageUrl, string version = "1.1.0") =>
        new(1, "real-launcher", "win-x64", "stable", version, "1.0.0", false, DateTimeOffset.UtcNow,
            "https://example.invalid/notes", "app/QuataNoLauncher.exe",
            new UpdatePackage(packageUrl, PackageBytes.Length, Convert.ToHexString(SHA256.HashData(PackageBytes))));

    /// <summary>
    /// The key id "main" matches the entry Settings puts in PublicKeys, so verification finds this
    /// key.
    /// </summary>
    public byte[] Envelope(LauncherUpdateManifest manifest) => UpdateSecurity.CreateSignedEnvelope(manifest, "main", Key);

    public UpdateSettings Settings(string manifestUrl, string token = "", long bytesPerSecond = 0, bool authenticode = false) => new()
    {
        ManifestUrl = manifestUrl,
        AllowInsecureLoopback = true,
        RequireAuthenticode = authenticode,
        DeliveryBearerToken = token,
        MaximumDownloadBytesPerSecond = bytesPerSecond,
        PublicKeys = new() { ["main"] = Key.ExportSubjectPublicKeyInfoPem() },
    };

    public void Dispose() => Key.Dispose();
}

/// <summary>
/// A small HTTP server on 127.0.0.1 that serves fixed bodies and records each request.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly Dictionary<string, byte[]> Bodies = new();
    public readonly List<HttpListenerRequest> Requests = new();
    public bool HonourRange = true;
    public string BaseUrl { get; }

    public LoopbackServer()
    {
        // Binding port 0 makes the OS pick a free port; the socket is released before the listener
        // claims it.
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private static int FreePort()
    {
        using var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Dispose closes the listener, which makes this call throw and ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            lock (Requests) Requests.Add(context.Request);
            var response = context.Response;
            // Bodies are keyed by absolute path, such as "/package.zip"; unknown paths get 404.
            if (!Bodies.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                response.StatusCode = 404;
                response.Close();
                continue;
            }
            var range = context.Request.Headers["Range"];
            var start = 0;
            // Only the form "bytes=N-" is handled: "bytes=400-" on a 1000-byte body gives 206,
            // Content-Range bytes 400-999/1000 and 600 bytes.
            if (HonourRange && range is not null && range.StartsWith("bytes="))
            {
                start = int.Parse(range[6..].TrimEnd('-'));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
            }
            response.ContentLength64 = body.Length - start;
            // A write failure is swallowed so the loop keeps serving.
            try { await response.OutputStream.WriteAsync(body.AsMemory(start)); response.Close(); }
            catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Close();
}
