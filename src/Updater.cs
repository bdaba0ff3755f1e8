/*
 * Asks the update server whether a newer version exists and downloads it. Every request carries the
 * licence key in the X-PadPilot-Key header, and the manifest is JSON {version, notes, url, sha256,
 * signature}, where signature is the lowercase hex HMAC-SHA256, keyed with that licence key, of
 * Sign's canonical form of the other four fields. url may be relative to the manifest's address.
 * The failures come out as the kinds PadPilotApp.CheckForUpdate sorts: a missing field is
 * FormatException, JSON cut off is JsonException, a mis-signed manifest or a download whose SHA-256
 * differs is InvalidDataException, and the network's own failures pass through.
 * stubs/UpdateServer signs its manifests with the same one-line canonical form.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PadPilot;

/// <summary>A newer version on offer, and what its download needs.</summary>
internal sealed record UpdateInfo(Version Version, string Notes, Uri Download, string Sha256);

internal static class Updater
{
    /// <summary>The request header the licence key travels in.</summary>
    private const string KeyHeader = "X-PadPilot-Key";

    /// <summary>Updates are asked for with the licence key, so only a paid, licensed copy can check.</summary>
    public static bool CanCheck => Licence.UpdateKey is not null;

    /// <summary>
    /// PADPILOT_UPDATE_URL, else the maker's address (a placeholder in the reserved .example domain
    /// until the maker fills it in). The withdrawn-key list sits beside it.
    /// </summary>
    public static string ManifestUrl => Environment.GetEnvironmentVariable("PADPILOT_UPDATE_URL")
                                        ?? "https://updates.padpilot.example/padpilot/manifest.json";

    /// <summary>
    /// Fetches and verifies the manifest at url; null when its version isn't newer than current.
    /// A null key can't verify anything, so its answer is refused as unverified.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, string url, Version current,
                                                     CancellationToken token, string? key)
    {
        using var request = Request(url, key);
        using var response = await http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var manifest = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));

        string Field(string name) =>
            manifest.RootElement.ValueKind == JsonValueKind.Object
            && manifest.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()! : throw new FormatException($"The update manifest has no {name}.");
        var (version, notes, download, sha256) = (Field("version"), Field("notes"), Field("url"), Field("sha256"));
        if (key is null || !string.Equals(Field("signature"), Sign(key, version, notes, download, sha256),
                                          StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update manifest's signature doesn't match.");

        var offered = Version.TryParse(version, out var v) ? v : throw new FormatException($"'{version}' isn't a version.");
        // A Uri over a bad address throws UriFormatException, itself a FormatException.
        return offered > current ? new UpdateInfo(offered, notes, new Uri(new Uri(url), download), sha256) : null;
    }

    /// <summary>
    /// Downloads the installer into folder and returns its path once its SHA-256 matches the
    /// manifest's; otherwise, or when the download fails part-way, the file is deleted.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo info, string folder, string? key)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(info.Download.LocalPath));
        using var request = Request(info.Download.AbsoluteUri, key);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        try
        {
            await using (var file = File.Create(path)) await response.Content.CopyToAsync(file);
            await using (var file = File.OpenRead(path))
                if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file)), info.Sha256,
                                   StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The download didn't match the update's checksum, so it was deleted.");
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// The manifest's signature: lowercase hex HMAC-SHA256 keyed with the licence key over the JSON
    /// array [version, notes, url, sha256], which keeps the fields' boundaries unambiguous.
    /// </summary>
    private static string Sign(string key, string version, string notes, string url, string sha256) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key),
            JsonSerializer.SerializeToUtf8Bytes(new[] { version, notes, url, sha256 })));

    /// <summary>A GET that carries the key, since the server answers only requests that do.</summary>
    internal static HttpRequestMessage Request(string url, string? key)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (key is not null) request.Headers.Add(KeyHeader, key);
        return request;
    }
}
