/*
 * Update checks and downloads against the stand-in update server on 127.0.0.1, the tests passing
 * the key it was started with. A rewriting handler in the client plays whoever alters the manifest
 * on its way.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PadPilot.Stubs;
using Xunit;

namespace PadPilot.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own temp folder, installer
/// bytes and server.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private const string Key = "PP1-test.key";
    private readonly string _folder = Directory.CreateTempSubdirectory("padpilot-update-").FullName;
    /// <summary>
    /// Random content means the download comparison checks the actual bytes, not just the size.
    /// </summary>
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(300_000);
    private readonly UpdateServer _server;

    public UpdaterTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "served"));
        File.WriteAllBytes(Path.Combine(_folder, "served", "PadPilot.exe"), _installer);
        // The server offers version 2.1.0 of the served file and is given Key, the same value each
        // check passes.
        _server = new UpdateServer(Path.Combine(_folder, "served", "PadPilot.exe"), "2.1.0", Key);
    }

    public void Dispose()
    {
        // The server is disposed before the folder is deleted, because the file it serves lives
        // inside that folder.
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task NewerVersionIsOfferedAndDownloadedWhole()
    {
        using var http = new HttpClient();
        // The current version 1.0.0 is older than 2.1.0, so an info comes back. A null return
        // means no update is offered.
        var info = await Updater.CheckAsync(http, _server.ManifestUrl, new Version(1, 0, 0), default, Key);
        Assert.Equal(new Version(2, 1, 0), info!.Version);
        var path = await Updater.DownloadAsync(http, info, Path.Combine(_folder, "download"), Key);
        Assert.Equal(_installer, File.ReadAllBytes(path));

        // An equal version is not newer, so no update is offered.
        Assert.Null(await Updater.CheckAsync(http, _server.ManifestUrl, new Version(2, 1, 0), default, Key));
    }

    [Fact]
    public async Task DownloadThatDoesntMatchIsDeleted()
    {
        using var http = new HttpClient();
        var info = await Updater.CheckAsync(http, _server.ManifestUrl, new Version(1, 0, 0), default, Key);
        var folder = Path.Combine(_folder, "download");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Updater.DownloadAsync(http, info! with { Sha256 = new string('0', 64) }, folder, Key));
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>Each way a manifest goes wrong comes out as the kind CheckForUpdate sorts it by.</summary>
    [Theory]
    [InlineData("tampered", typeof(InvalidDataException))]
    [InlineData("missing field", typeof(FormatException))]
    [InlineData("cut off", typeof(JsonException))]
    public async Task BadManifestIsRefused(string fault, Type expected)
    {
        // The tampered case edits the version text in place. The missing-field case drops sha256
        // but keeps the JSON valid. The cut-off case leaves half the text, which cannot parse.
        using var http = new HttpClient(new Rewrite(fault switch
        {
            "tampered" => text => text.Replace("2.1.0", "9.0.0"),
            "missing field" => text => { var o = JsonNode.Parse(text)!.AsObject(); o.Remove("sha256"); return o.ToJsonString(); },
            _ => text => text[..(text.Length / 2)],
        }));
        var ex = await Record.ExceptionAsync(() =>
            Updater.CheckAsync(http, _server.ManifestUrl, new Version(1, 0, 0), default, Key));
        // IsAssignableFrom lets derived exception types pass as well.
        Assert.IsAssignableFrom(expected, ex);
    }

    /// <summary>
    /// Wraps a real handler and replaces each response body with the changed text after reading it
    /// whole. Every request through this client is rewritten.
    /// </summary>
    private sealed class Rewrite(Func<string, string> change) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            response.Content = new StringContent(change(await response.Content.ReadAsStringAsync(token)));
            return response;
        }
    }
}
