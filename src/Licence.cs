/*
 * The paid edition's licence: a trial that ends by time alone, a key that makes it Paid for good,
 * and a list of withdrawn keys fetched from beside the update manifest. A key is "PP1-" +
 * base64url(holder's name, UTF-8) + "." + base64url(ECDSA P-256 / SHA-256 signature of those
 * bytes, 64-byte r||s); only the maker's public half is in here, so no key can be made from this
 * file. The data folder keeps the accepted key (licence.key), the trial's start (trial.txt) and the
 * last withdrawn list (revoked.txt, one key fingerprint a line); the trial's start is also kept per
 * user in LocalApplicationData\PadPilot, so a fresh data folder doesn't start a fresh trial. State is
 * worked out on each read of Current from what Init, Activate and RefreshRevocationsAsync loaded.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace PadPilot;

internal static class Licence
{
    /// <summary>
    /// Whether this build is the paid edition; -p:Edition=Free defines FREE_EDITION, which has no
    /// Pro, follows no licence and never updates itself. Not a const, so callers' checks of it
    /// don't turn into unreachable code.
    /// </summary>
    public static readonly bool Paid =
#if FREE_EDITION
        false;
#else
        true;
#endif

    public enum State { Trial, Paid, Expired }

    /// <summary>How long the trial lasts from its start.</summary>
    internal const int TrialDays = 14;

    /// <summary>The maker's public key (SubjectPublicKeyInfo); its private half was never kept.</summary>
    private const string MakerKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIDe2skA6PN9KJ00XrUvaw1El9cmke2ab7NdMXs/EiGvgsq6juv22RiY96N6OSb/hBCQEjdbmuRy2ChhVnD8n0A==";
    private const string KeyPrefix = "PP1-";

    // The maker's addresses aren't known here: these placeholders reach no one (an empty number,
    // the reserved .example domain) until the maker fills them in.
    /// <summary>The payment page; empty makes Buy fall back to ContactLink.</summary>
    public static readonly string PaymentLink = "";
    /// <summary>The UPI id a person can pay to by hand.</summary>
    public static readonly string UpiId = "";
    /// <summary>The WhatsApp number in international form without "+", e.g. 9198xxxxxxxx.</summary>
    public static readonly string WhatsApp = "";
    public static readonly string Email = "licence@padpilot.example";

    private static string _folder = "";
    private static DateTime? _trialStart;
    /// <summary>The stored key and its fingerprint; both null unless the key verified.</summary>
    private static string? _key, _fingerprint;
    private static HashSet<string> _revoked = [];

    /// <summary>Fetches the withdrawn list; short, since it runs in the background every hour.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Paid while a verified key is stored and not withdrawn, Trial within TrialDays of the
    /// trial's start, else Expired. A clock set back before the start counts as Expired, so it
    /// can't bring an ended trial back.
    /// </summary>
    public static State Current
    {
        get
        {
            if (_key is not null && !Revoked) return State.Paid;
            var now = DateTime.UtcNow;
            // Subtracting rather than adding days: a start near DateTime.MaxValue can't overflow.
            return _trialStart is { } start && now >= start && now - start < TimeSpan.FromDays(TrialDays)
                ? State.Trial : State.Expired;
        }
    }

    /// <summary>The stored key is on the last withdrawn list fetched.</summary>
    public static bool Revoked => _fingerprint is not null && _revoked.Contains(_fingerprint);

    /// <summary>What updates are asked for with: the stored key while Paid, else null.</summary>
    public static string? UpdateKey => Current == State.Paid ? _key : null;

    /// <summary>
    /// Loads the key, the withdrawn list and the trial's start. The earliest start on record wins
    /// and is copied to both places; with none, registerHandler starts the trial now. Without
    /// registerHandler (a sandbox run) nothing is written outside the data folder, and no trial is
    /// started, so a fresh test folder never gets a trial of its own.
    /// </summary>
    public static void Init(string folder, bool registerHandler)
    {
        _folder = folder;
        _key = _fingerprint = null;
        // The free edition keeps no licence files at all.
        if (!Paid) return;

        if (Read("licence.key") is { } key && Check(key) is ({ }, var fingerprint, _))
            (_key, _fingerprint) = (key, fingerprint);
        _revoked = Fingerprints(Read("revoked.txt") ?? "");

        var userRecord = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PadPilot", "trial.txt");
        // A sandbox folder's own record can only have been written by hand, so it counts for nothing.
        var inFolder = registerHandler ? ParseDate(Read("trial.txt")) : null;
        var forUser = ParseDate(Read(userRecord));
        _trialStart = inFolder < forUser || forUser is null ? inFolder : forUser;
        if (!registerHandler) return;
        _trialStart ??= DateTime.UtcNow;
        var text = _trialStart.Value.ToString("o", CultureInfo.InvariantCulture);
        if (inFolder != _trialStart) Write("trial.txt", text);
        if (forUser != _trialStart) Write(userRecord, text);
    }

    /// <summary>
    /// Checks a pasted key: (holder, "") when accepted and stored, else (null, why). Empty text,
    /// text that isn't a key, a bad signature and a withdrawn key each have their own reason.
    /// </summary>
    public static (string? Holder, string Error) Activate(string key)
    {
        key = key.Trim();
        if (key.Length == 0) return (null, "Paste your licence key first.");
        var (holder, fingerprint, error) = Check(key);
        if (holder is null) return (null, error);
        if (_revoked.Contains(fingerprint!))
            return (null, "This licence key was withdrawn. Write to us if you think that's a mistake.");
        Write("licence.key", key);
        (_key, _fingerprint) = (key, fingerprint);
        return (holder, "");
    }

    /// <summary>
    /// Fetches the withdrawn list from beside the update manifest and keeps it; true when that
    /// changed Revoked. A network failure keeps the last list. Without a stored key there is
    /// nothing to withdraw, and a sandbox run asks only when PADPILOT_UPDATE_URL points it
    /// at this machine.
    /// </summary>
    public static async Task<bool> RefreshRevocationsAsync()
    {
        if (!Paid || _key is null) return false;
        if (AppEnv.Sandbox && !(Uri.TryCreate(Updater.ManifestUrl, UriKind.Absolute, out var at) && at.IsLoopback)) return false;
        string text;
        try
        {
            using var request = Updater.Request(new Uri(new Uri(Updater.ManifestUrl), "revoked.txt").AbsoluteUri, _key);
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Write("revocations", ex);
            return false;
        }
        var was = Revoked;
        _revoked = Fingerprints(text);
        Write("revoked.txt", text);
        return Revoked != was;
    }

    /// <summary>The page the Buy button opens.</summary>
    public static string BuyLink() => PaymentLink;

    /// <summary>
    /// A WhatsApp chat, or an email when asked for or when no WhatsApp number is filled in (an
    /// empty one would open WhatsApp's own page, which reaches a real service).
    /// </summary>
    public static string ContactLink(bool whatsApp) => whatsApp && WhatsApp.Length > 0
        ? "https://wa.me/" + WhatsApp
        : "mailto:" + Email;

    /// <summary>
    /// (holder, fingerprint, "") for a key the maker signed, else (null, null, why). The
    /// fingerprint hashes the name with only the signature's r half: s can be turned into n - s
    /// without the private key, which would let a withdrawn key come back under another spelling.
    /// </summary>
    private static (string? Holder, string? Fingerprint, string Error) Check(string key)
    {
        const string notAKey = "That isn't a PadPilot licence key. Copy the whole key from your email and try again.";
        if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal) || key[KeyPrefix.Length..].Split('.') is not [var name, var signed])
            return (null, null, notAKey);
        byte[] holder, signature;
        try { (holder, signature) = (System.Buffers.Text.Base64Url.DecodeFromChars(name), System.Buffers.Text.Base64Url.DecodeFromChars(signed)); }
        catch (FormatException) { return (null, null, notAKey); }

        using var maker = ECDsa.Create();
        maker.ImportSubjectPublicKeyInfo(Convert.FromBase64String(MakerKey), out _);
        if (holder.Length == 0 || !maker.VerifyData(holder, signature, HashAlgorithmName.SHA256))
            return (null, null, "This licence key doesn't check out. Make sure it was copied whole, or write to us.");
        return (Encoding.UTF8.GetString(holder),
                Convert.ToHexStringLower(SHA256.HashData([.. holder, .. signature.AsSpan(0, 32)])), "");
    }

    /// <summary>The withdrawn list's lines as a set, ignoring case, blanks and spaces.</summary>
    private static HashSet<string> Fingerprints(string text) =>
        text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static DateTime? ParseDate(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? date.ToUniversalTime() : null;

    /// <summary>A file's trimmed text (a name alone is in the data folder), or null when it can't be read.</summary>
    private static string? Read(string file)
    {
        try { return File.ReadAllText(Path.Combine(_folder, file)).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Writes a file (a name alone goes in the data folder); a failure is logged, and what was
    /// loaded still holds for this run.
    /// </summary>
    private static void Write(string file, string text)
    {
        var path = Path.Combine(_folder, file);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("licence: writing " + path, ex); }
    }
}
