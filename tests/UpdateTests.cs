#if !NETFRAMEWORK
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace ApfsWin.Tests;

/// <summary>https on localhost with the website stand-in's certificate (trusted through SSL_CERT_FILE), serving Files.</summary>
sealed class TestSite : IAsyncDisposable
{
    public const string Url = "https://localhost:8444/";
    public readonly Dictionary<string, byte[]> Files = new();
    readonly WebApplication _app;

    public TestSite()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(8444, l => l.UseHttps(X509Certificate2.CreateFromPemFile(
            RunningService.Repo("stubs/website/localhost.crt"), RunningService.Repo("stubs/website/localhost.key")))));
        _app = builder.Build();
        _app.MapGet("/{name}", (string name) => Files.TryGetValue(name, out var f) ? Results.Bytes(f) : Results.NotFound());
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public class UpdateTests
{
    /// <summary>The private half of the key that the test build of FerryFS checks update.json with.</summary>
    const string TestKey = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgZtL4WcK6uAMdsz1Tnb0P2AUv4vh0XQ+Iq6vQ18d+stmhRANCAAQIjZ5CIvm4w5KSkc8ryXiQ/hhEzztnMuIMWkJYacIes2F+VnkrKM4wSHakYi0Gojf0g5I+IAnconv+vDSPuW8Y";
    static readonly DateTimeOffset Issued = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");

    public UpdateTests() => File.Delete(SettingsFile);

    static byte[] Signed(object manifest) => UpdateSignature.Sign(JsonSerializer.SerializeToUtf8Bytes(manifest), TestKey);

    [Fact]
    public async Task RunAsyncAppliesTheManifest()
    {
        await using var site = new TestSite();
        site.Files["update.json"] = Signed(new
        {
            version = "1.1.0", issued = Issued, notes = "Faster.",
            blockWrites = new Dictionary<string, string> { ["1.0.0"] = "Bad build." },
            writeDeadlines = new Dictionary<string, string> { ["1.0.0"] = "2020-01-01" },
        });
        Settings.Update(new() { ["updateurl"] = TestSite.Url + "update.json", ["writeconsent"] = "1" });
        var drives = Path.GetTempFileName();
        File.WriteAllText(drives, """[ { "id": "a", "name": "Work", "password": "pw1" } ]""");
        Environment.SetEnvironmentVariable("FERRYFS_DRIVES", drives);
        var settings = Settings.Load();
        var log = new List<string>();
        var mgr = new MountManager(settings, log.Add);
        Assert.Equal("OK", mgr.Unlock("a", "pw1", false));

        // One pass: the first check comes 30 s after the start; the lockout ends the test.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await Updates.RunAsync(mgr, settings, line => { log.Add(line); if (line.StartsWith("this version stopped")) cts.Cancel(); }, cts.Token);

        var saved = Settings.Load();
        Assert.Equal(new[] { "1.0.0|Bad build.", "1.0.0|2020-01-01", "1.1.0", "1.0.0" },
            new[] { saved.WritesBlocked, saved.WriteDeadlineSet, saved.UpdateNotified, saved.ExpiryNotified });
        Assert.Equal(Issued, saved.UpdateIssued);
        Assert.Equal(new[] { "mounted Work read-write", "writing turned off for this version: Bad build.", "mounted Work read-only" }, log.Take(3));
        Assert.Contains("this version stopped writing on 2020-01-01: Mac drives are read-only until FerryFS is updated", log);
        Assert.Single(log, l => l.StartsWith("notification: FerryFS 1.1.0 is available | Faster."));
        Assert.Single(log, l => l.StartsWith("notification: Update FerryFS to keep writing"));
    }

    [Fact]
    public async Task FetchAsyncTakesOnlyASignedDatedManifestNoOlderThanSeen()
    {
        await using var site = new TestSite();
        var url = TestSite.Url + "update.json";
        site.Files["update.json"] = Signed(new { version = "1.1.0", issued = Issued });
        Assert.Equal("1.1.0", (await Updates.FetchAsync(url)).Version);

        await Assert.ThrowsAsync<InvalidOperationException>(() => Updates.FetchAsync("http://localhost:8444/update.json"));
        var tampered = JsonNode.Parse(site.Files["update.json"])!;
        tampered["manifest"] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { version = "9.0.0", issued = Issued }));
        foreach (var refused in new[] {
            Encoding.UTF8.GetBytes(tampered.ToJsonString()),
            JsonSerializer.SerializeToUtf8Bytes(new { version = "1.1.0", issued = Issued }),     // not signed
            Signed(new { version = "1.1.0" }),
        })
        {
            site.Files["update.json"] = refused;
            await Assert.ThrowsAsync<InvalidDataException>(() => Updates.FetchAsync(url));
        }

        Settings.Update(new() { ["updateissued"] = Issued.ToString("o") });
        site.Files["update.json"] = Signed(new { version = "1.1.0", issued = Issued.AddDays(-1) });
        var older = await Assert.ThrowsAsync<InvalidDataException>(() => Updates.FetchAsync(url));
        Assert.Equal("update.json is older than one seen before", older.Message);
    }

    [Fact]
    public async Task DownloadInstallerAsyncKeepsOnlyAMatchingInstaller()
    {
        await using var site = new TestSite();
        site.Files["setup.exe"] = "setup"u8.ToArray();
        var path = await Updates.DownloadInstallerAsync(new UpdateInfo
            { Version = "1.1.0", Url = TestSite.Url + "setup.exe", Sha256 = Convert.ToHexString(SHA256.HashData("setup"u8)) });
        Assert.Equal("setup", File.ReadAllText(path));

        var wrong = new UpdateInfo { Version = "1.1.1", Url = TestSite.Url + "setup.exe", Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => Updates.DownloadInstallerAsync(wrong));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "FerryFS-Setup-1.1.1.exe")));
    }

    [Fact]
    public void UpdateInfoReadsWhatConcernsThisBuild()
    {
        var info = new UpdateInfo
        {
            Version = "1.10.0", Licence = "1.0", Notes = "Notes.",
            Changes = [new() { Version = "1.10.0", Items = ["New."] }, new() { Version = "0.9.0", Items = ["Old."] }, new() { Version = "1.2.0", Items = [] }],
            BlockWrites = new() { ["1.0.0"] = "Bad build.", ["1.1.0"] = "Other." },
            WriteDeadlines = new() { ["1.0.0"] = "2027-02-30" },
        };
        Assert.True(info.IsNewer);
        Assert.False(new UpdateInfo { Version = "1.00.0" }.IsNewer);
        Assert.False(new UpdateInfo { Version = "next" }.IsNewer);
        Assert.Equal(new[] { "1.10.0" }, info.ChangesSinceThis.Select(c => c.Version));
        Assert.Equal(new[] { "Notes." }, new UpdateInfo { Version = "1.1.0", Notes = " Notes. " }.ChangesSinceThis.Single().Items);
        Assert.True(info.LicenceChanged);
        Assert.False(new UpdateInfo { Licence = "1" }.LicenceChanged);
        Assert.Equal("Bad build.", info.BlockedReason);
        Assert.Null(info.WriteDeadlineSet);
        Assert.Equal("1.0.0|2027-03-01", new UpdateInfo { WriteDeadlines = new() { ["1.0.0"] = "2027-03-01" } }.WriteDeadlineSet);
    }

    [Fact]
    public void SignatureOpensOnlyWithItsOwnKey()
    {
        var (privateKey, publicKey) = UpdateSignature.NewKey();
        var manifest = "{}"u8.ToArray();
        Assert.Equal(manifest, UpdateSignature.Open(UpdateSignature.Sign(manifest, privateKey), publicKey));
        Assert.Throws<InvalidDataException>(() => UpdateSignature.Open(UpdateSignature.Sign(manifest, privateKey), UpdateSignature.NewKey().PublicKey));
    }

    [Fact]
    public void SettingsKeepWhatConcernsThisVersion()
    {
        File.WriteAllText(SettingsFile, """{ "readonly": "1", "updatenotified": "", "writesblocked": "0.9.0|Old build.", "writedeadline": "0.9.0|2020-01-01" }""");
        Settings.Update(new() { ["readonly"] = "", ["expirywarned"] = "1.0.0" });
        var s = Settings.Load();
        Assert.Equal((false, null, "1.0.0", "0.9.0|Old build."), (s.ReadOnly, s.UpdateNotified, s.ExpiryWarned, s.WritesBlocked));
        Assert.Null(s.BlockedReason);
        Assert.Equal(Program.BuildDate + Settings.WriteLifetime, s.WriteDeadline);
        Assert.False(s.Expired);
        Assert.True(s.IsExpired(s.WriteDeadline));

        s.WritesBlocked = "1.0.0|Bad build.";
        s.WriteDeadlineSet = "1.0.0|2030-05-01";
        Assert.Equal(("Bad build.", new DateTime(2030, 5, 1)), (s.BlockedReason, s.WriteDeadline));
    }
}
#endif
