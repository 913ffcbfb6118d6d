using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ApfsWin;

/// <summary>
/// The update manifest (update.json): the latest version, its installer and the installer's
/// SHA-256, release notes, and per-version write blocks and write deadlines. Versions compare as
/// numbers (System.Version), not dates.
/// </summary>
sealed class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("url")] public string? Url { get; init; }
    // SHA-256 of the Setup exe at Url. DownloadInstallerAsync refuses an installer that doesn't
    // match it.
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
    [JsonPropertyName("page")] public string? Page { get; init; }
    // Release notes of the latest version; the fallback for ChangesSinceThis when there is no
    // changes list.
    [JsonPropertyName("notes")] public string? Notes { get; init; }
    [JsonPropertyName("changes")] public List<ReleaseChanges>? Changes { get; init; }
    /// <summary>Whether Version is newer than this build.</summary>
    public bool IsNewer => IsNewerThanThis(Version);

    /// <summary>
    /// Per version: why writing is turned off for it. Applied by Updates.Apply.
    /// </summary>
    [JsonPropertyName("blockWrites")] public Dictionary<string, string>? BlockWrites { get; init; }

    /// <summary>
    /// Per version: a new write deadline, as yyyy-MM-dd. Applied by Updates.Apply.
    /// </summary>
    [JsonPropertyName("writeDeadlines")] public Dictionary<string, string>? WriteDeadlines { get; init; }

    /// <summary>
    /// When the manifest was written. Updates.FetchAsync refuses a manifest without it, or older
    /// than one seen before.
    /// </summary>
    [JsonPropertyName("issued")] public DateTimeOffset? Issued { get; init; }

    /// <summary>This version's entry in BlockWrites, if any.</summary>
    public string? BlockedReason => BlockWrites is { } map ? map.GetValueOrDefault(Program.Version) : null;
    /// <summary>
    /// This version's writeDeadlines entry as "version|yyyy-MM-dd", or null when there is none or
    /// it is not a date. Applied by Updates.Apply.
    /// </summary>
    public string? WriteDeadlineSet => WriteDeadlines is { } dates
        && dates.GetValueOrDefault(Program.Version) is { } d
        && DateTime.TryParseExact(d, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
            ? Program.Version + "|" + d : null;
    /// <summary>
    /// The changes newer than this build; without a changes list, the notes as one entry.
    /// </summary>
    public List<ReleaseChanges> ChangesSinceThis
        => Changes is { Count: > 0 } c
            ? c.Where(release => IsNewerThanThis(release.Version) && release.Items is { Count: > 0 }).ToList()
            : !string.IsNullOrWhiteSpace(Notes) ? new() { new() { Version = Version, Items = [Notes.Trim()] } } : new();
    /// <summary>
    /// An unparsable version on either side counts as not newer. Versions compare field by field,
    /// so "1.10" is newer than "1.9", which a string comparison would get wrong.
    /// </summary>
    static bool IsNewerThanThis(string version)
        => System.Version.TryParse(version, out var v) && System.Version.TryParse(Program.Version, out var mine) && v > mine;
    /// <summary>
    /// The licence version the manifest names; LicenceChanged when it differs from this build's.
    /// </summary>
    [JsonPropertyName("licence")] public string? Licence { get; init; }
    /// <summary>
    /// A plain string comparison, so "1" and "1.0" count as different licence versions.
    /// </summary>
    public bool LicenceChanged => Licence != Program.LicenceVersion;
}

/// <summary>One published release's "what changed", as update.json lists it.</summary>
sealed class ReleaseChanges
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("items")] public List<string>? Items { get; init; }
}

static class Updates
{
    /// <summary>update.json on the website; empty when this build has no website or update key.</summary>
    public static readonly string DefaultUrl = Program.Website.Length > 0 && Program.UpdateKey.Length > 0
        ? Program.Website + "/update.json" : "";

    /// <summary>
    /// A new client per call, disposed by each caller's using.
    /// </summary>
    static HttpClient Client()
        => new() { Timeout = TimeSpan.FromSeconds(30), DefaultRequestHeaders = { UserAgent = { new("FerryFS", Program.Version) } } };
    static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30), Retry = TimeSpan.FromMinutes(5),
        Interval = TimeSpan.FromHours(1);

    /// <summary>Fetches and validates update.json - used by the checker below and by the page.</summary>
    public static async Task<UpdateInfo> FetchAsync(string url, CancellationToken ct = default)
    {
        // Refused before the network: an address without https, or no key to verify the
        // manifest with.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The update address must use https.");
        if (Program.UpdateKey.Length == 0)
            throw new InvalidOperationException("This build has no key to check update.json with.");
        using var http = Client();
        // Raw bytes, not ReadFromJsonAsync: the envelope needs them to verify
        // (UpdateSignature.Open).
        var envelope = await http.GetByteArrayAsync(url, ct);
        UpdateInfo? info;
        // JSON "null" deserializes to null, which the issued-date check below rejects.
        try { info = JsonSerializer.Deserialize<UpdateInfo>(UpdateSignature.Open(envelope, Program.UpdateKey)); }
        // Anything that is not a signed manifest.
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
            { throw new InvalidDataException($"{url} is not a valid update file: {ex.Message}"); }
        // Without an issued date the manifest can't be checked against the one seen before.
        if (info?.Issued is not { } issued) throw new InvalidDataException("update.json has no date");
        // Only a strictly older date is refused, so fetching the same manifest again passes.
        if (Settings.Load().UpdateIssued is { } seen && issued < seen)
            throw new InvalidDataException("update.json is older than one seen before");
        return info;
    }

    /// <summary>
    /// Downloads the installer update.json points at to the temp folder and checks it against the
    /// manifest's SHA-256; returns its path. Public: the Updates page's Install button uses it.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(UpdateInfo info, CancellationToken ct = default)
    {
        if (info.Url is not { } url || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("update.json has no https installer address.");
        // 64 is the hex length of a 32-byte SHA-256. Only the length is checked here; a value that
        // is not hex simply fails the comparison below.
        if (info.Sha256 is not { Length: 64 } pinned)
            throw new InvalidDataException("update.json has no SHA-256 for the installer.");
        // One file per release version.
        var path = Path.Combine(Path.GetTempPath(), $"FerryFS-Setup-{info.Version}.exe");
        {
            // Saved first, then the hash checked on the file itself.
            using var http = Client();
            await using var src = await http.GetStreamAsync(url, ct);
            // The inner using closes the written file before it is reopened for hashing.
            await using (var dst = File.Create(path)) await src.CopyToAsync(dst, ct);
        }
        {
            byte[] hash;
            // Closed before the check, so a mismatched file can be deleted (Windows refuses an open one).
            await using (var dst = File.OpenRead(path)) hash = await SHA256.HashDataAsync(dst, ct);
            if (!Convert.ToHexString(hash).Equals(pinned, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatched file is removed so it cannot be run later from the temp folder.
                File.Delete(path);
                throw new InvalidDataException("The downloaded installer does not match update.json (SHA-256); it was not started.");
            }
        }
        return path;
    }

    /// <summary>
    /// The background check: first after FirstCheck, then every Interval (Retry while failing).
    /// Applies what the manifest says and watches this version's write lifetime.
    /// </summary>
    public static async Task RunAsync(MountManager mgr, Settings settings, Action<string> log, CancellationToken ct)
    {
        try
        {
        // Starts from the stored state, so the first CheckLifetime logs and remounts only on a
        // real change.
        bool expired = settings.Expired;
        // The loop runs even with checking off, because the write lifetime must still be watched.
        bool checking = settings.UpdateUrl.Length > 0;
        if (!checking) log("update check is off: this build has no website or update key set");
        await Task.Delay(FirstCheck, ct);
        bool failing = false;
        while (true)
        {
            try
            {
                if (checking) Apply(await FetchAsync(settings.UpdateUrl, ct), mgr, settings, log);
                failing = false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Logged once per outage, not on every retry.
                if (!failing) log("update check: " + ex.Message);
                failing = true;
            }
            // Runs on every pass, whether the fetch failed or checking is off.
            expired = CheckLifetime(expired, mgr, settings, log);
            // While failing, the next try comes after 5 minutes instead of 1 hour.
            await Task.Delay(failing ? Retry : Interval, ct);
        }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Remounts everything when this version stops writing at its lockout (or is given back one),
    /// and toasts once at the lockout; returns the new expired state for RunAsync.
    /// </summary>
    static bool CheckLifetime(bool wasExpired, MountManager mgr, Settings settings, Action<string> log)
    {
        var now = DateTime.UtcNow;
        bool expired = settings.IsExpired(now);
        // The expiry toasts open the Updates page, when there is an update address.
        bool toast = settings is { ReadOnly: false, WriteConsent: not null };
        string? expiry = settings.UpdateUrl.Length > 0 ? "ferryfs:updates" : null;
        if (expired != wasExpired)
        {
            log(expired
                ? $"this version stopped writing on {settings.WriteDeadline:yyyy-MM-dd}: Mac drives are read-only until FerryFS is updated"
                : $"this version writes again, until {settings.WriteDeadline:yyyy-MM-dd}");
            // Remount so the mounts pick up the new state.
            mgr.Remount(_ => { });
        }
        // At most one of the two toasts fires per pass. Each is recorded with the version, so an
        // update gets its own toasts again.
        if (expired && toast && settings.ExpiryNotified != Program.Version)
        {
            // Once per version.
            Settings.Update(new() { ["expirynotified"] = Program.Version });
            settings.ExpiryNotified = Program.Version;
            Notifications.Send("Update FerryFS to keep writing",
                $"This version of FerryFS is more than {Settings.WriteLifetime.TotalDays:F0} days old, so your Mac drives are read-only now. Install the latest FerryFS to write to them again.", log, expiry);
        }
        else if (!expired && toast && now >= settings.WriteDeadline - TimeSpan.FromDays(30)
            && settings.ExpiryWarned != Program.Version)
        {
            // Once per version, within 30 days of the deadline.
            Settings.Update(new() { ["expirywarned"] = Program.Version });
            settings.ExpiryWarned = Program.Version;
            Notifications.Send(
                $"FerryFS {Program.Version} stops writing on {settings.WriteDeadline:d MMMM yyyy}",
                "Install the latest FerryFS before then to keep writing to Mac drives. Reading keeps working either way.", log, expiry);
        }
        return expired;
    }

    /// <summary>
    /// Notifies once per new version. Persisted so a restart doesn't repeat it and a version read
    /// on another day isn't announced again. A write block and a deadline extension are applied
    /// here too, and a removed one is lifted.
    /// </summary>
    static void Apply(UpdateInfo info, MountManager mgr, Settings settings, Action<string> log)
    {
        // Remember the newest issued date, so FetchAsync refuses an older manifest.
        if (info.Issued is { } issued && (issued > settings.UpdateIssued || settings.UpdateIssued is null))
        {
            Settings.Update(new() { ["updateissued"] = issued.ToString("o", System.Globalization.CultureInfo.InvariantCulture) });
            settings.UpdateIssued = info.Issued;
        }
        // The write block for this version: recorded when it appears, lifted when it goes.
        var block = info.BlockedReason;
        // A changed reason text also counts as a change. The reason is stored with the version
        // prefix, and an empty string clears it.
        if (block != settings.BlockedReason)
        {
            var value = block is null ? "" : Program.Version + "|" + block;
            Settings.Update(new() { ["writesblocked"] = value });
            log(block is null ? "writing allowed again for this version"
                : "writing turned off for this version: " + block);
            mgr.Remount(s => s.WritesBlocked = block is null ? null : value);
            // A read-only setup loses nothing, so it gets no toast.
            if (block != null && !settings.ReadOnly)
                Notifications.Send("Writing to Mac drives is turned off",
                    $"{block} Your Mac drives stay readable. Install the latest FerryFS to write to them again.", log,
                    "ferryfs:updates");
        }
        // The extension applies before the update notification below. Moving the deadline resets
        // both expiry warnings.
        var deadline = info.WriteDeadlineSet;
        // A deadline that is removed or not a valid date is stored as "", which drops the
        // extension.
        if (deadline != settings.WriteDeadlineSet)
        {
            Settings.Update(new() { ["writedeadline"] = deadline ?? "", ["expirywarned"] = "", ["expirynotified"] = "" });
            settings.WriteDeadlineSet = deadline;
            settings.ExpiryWarned = settings.ExpiryNotified = null;   // the deadline just moved: both warnings start over
            log($"write deadline of this version: {settings.WriteDeadline:yyyy-MM-dd}");
        }
        // UpdateNotified is persisted, so each new version is announced once, even across
        // restarts.
        if (info.IsNewer && info.Version != settings.UpdateNotified)
        {
            Settings.Update(new() { ["updatenotified"] = info.Version });
            settings.UpdateNotified = info.Version;
            log("update available: " + info.Version);
            // The notes, when there are any, lead the toast text.
            Notifications.Send("FerryFS " + info.Version + " is available",
                (string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes.Trim() + " ") + "Click to see what’s new and update.", log,
                "ferryfs:updates");
        }
    }

}

/// <summary>
/// Signed update manifests: ECDSA P-256 over the exact manifest bytes, carried base64 in a
/// { "manifest", "signature" } JSON envelope, so what is verified is exactly what is then read
/// for its fields. Private half PKCS#8, public half SPKI, both base64.
/// </summary>
public static class UpdateSignature
{
    sealed record Envelope(
        [property: JsonPropertyName("manifest")] string Manifest,
        [property: JsonPropertyName("signature")] string Signature);
    /// <summary>
    /// The indentation only makes the envelope readable; Open ignores whitespace, since the
    /// signature covers the decoded manifest bytes.
    /// </summary>
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>A fresh key pair, both halves base64, the private one PKCS#8.</summary>
    public static (string PrivateKey, string PublicKey) NewKey()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
                Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Wraps the manifest bytes and their signature in the { "manifest", "signature" } envelope.
    /// </summary>
    public static byte[] Sign(byte[] manifest, string privateKey)
    {
        // Curve and key come from the imported PKCS#8 data.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey.Trim()), out _);
        var sig = ecdsa.SignData(manifest, HashAlgorithmName.SHA256);
        // The manifest travels base64, so re-indenting the envelope cannot change the signed
        // bytes.
        return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(manifest), Convert.ToBase64String(sig)), Indented);
    }

    /// <summary>
    /// Checks the envelope's signature with the public key and returns the manifest bytes.
    /// </summary>
    public static byte[] Open(ReadOnlySpan<byte> envelope, string publicKey)
    {
        byte[] manifest, signature;
        try
        {
            // An envelope of JSON "null" is treated like any other malformed input.
            var e = JsonSerializer.Deserialize<Envelope>(envelope)
                ?? throw new FormatException();
            // The record's strings are declared non-null, but JSON may omit the fields, so they
            // are checked here.
            manifest = Convert.FromBase64String(e.Manifest ?? throw new FormatException());
            signature = Convert.FromBase64String(e.Signature ?? throw new FormatException());
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new InvalidDataException("not a signed update file");
        }
        using var ecdsa = ECDsa.Create();
        // A malformed publicKey throws from here without being turned into InvalidDataException.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // A bad signature raises InvalidDataException, which FetchAsync rewraps with the address.
        if (!ecdsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("the update file is not signed by FerryFS's publisher");
        return manifest;
    }
}
