/*
 * A stand-in for the maker's update server, which can't be had here. It serves one installer on
 * 127.0.0.1 together with a manifest it works out itself: the version it is given, and the
 * installer's SHA-256 and the manifest's signature computed from the file and the key it is given.
 * Beside them is revoked.txt, the withdrawn-key list (the file of that name in the installer's
 * folder, empty if there is none). Only requests that carry the key in X-PadPilot-Key are answered;
 * any other gets 403. HttpListener does the HTTP; on Windows its 127.0.0.1 prefix may need a URL
 * reservation (netsh http add urlacl) when not run elevated. Run it with
 *   dotnet run --project stubs/UpdateServer -- <installer> <version> <key> [port]
 * and point PADPILOT_UPDATE_URL at the manifest address it prints.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PadPilot.Stubs;

public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _installer, _version, _key;

    /// <summary>Where the manifest is served, e.g. http://127.0.0.1:5080/manifest.json.</summary>
    public string ManifestUrl { get; }

    /// <summary>Starts serving at once; port 0 takes a free one.</summary>
    public UpdateServer(string installer, string version, string key, int port = 0)
    {
        (_installer, _version, _key) = (Path.GetFullPath(installer), version, key);
        if (port == 0)
        {
            // HttpListener can't be given port 0, so the OS picks a free one for a socket we let go of.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        ManifestUrl = $"http://127.0.0.1:{port}/manifest.json";
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        if (args.Length is < 3 or > 4)
        {
            Console.Error.WriteLine("usage: UpdateServer <installer> <version> <key> [port]");
            Environment.Exit(2);
        }
        using var server = new UpdateServer(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 0);
        Console.WriteLine("PADPILOT_UPDATE_URL=" + server.ManifestUrl);
        Console.WriteLine("Press Enter to stop.");
        Console.ReadLine();
    }

    /// <summary>Answers one request at a time until disposed.</summary>
    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var name = context.Request.RawUrl?.TrimStart('/') ?? "";
            var revoked = Path.Combine(Path.GetDirectoryName(_installer)!, "revoked.txt");
            var (status, body) = context.Request.Headers["X-PadPilot-Key"] != _key ? (403, [])
                : name == "manifest.json" ? (200, Manifest())
                : name == "revoked.txt" ? (200, File.Exists(revoked) ? File.ReadAllBytes(revoked) : [])
                : name == Path.GetFileName(_installer) ? (200, File.ReadAllBytes(_installer))
                : (404, Array.Empty<byte>());
            context.Response.StatusCode = status;
            context.Response.Close(body, willBlock: true);
        }
    }

    /// <summary>
    /// The manifest for the installer as it is now. The signature's canonical form (an HMAC-SHA256
    /// keyed with the key over the JSON array of the other four fields) must stay the same as
    /// Updater.Sign's in src/Updater.cs.
    /// </summary>
    private byte[] Manifest()
    {
        string version = _version, notes = "Served by the stand-in update server.", url = Path.GetFileName(_installer);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_installer)));
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_key),
            JsonSerializer.SerializeToUtf8Bytes(new[] { version, notes, url, sha256 })));
        return JsonSerializer.SerializeToUtf8Bytes(new { version, notes, url, sha256, signature });
    }

    public void Dispose() => _listener.Close();
}
