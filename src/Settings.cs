using System.Globalization;
using System.Text.Json;

namespace ApfsWin;

/// <summary>
/// The service's settings: one JSON object of strings in settings.json beside the program. A
/// missing or empty key loads as null.
/// </summary>
sealed class Settings
{
    static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "settings.json");
    /// <summary>How long a version writes, counted from its build date, unless update.json moves its deadline.</summary>
    public static readonly TimeSpan WriteLifetime = TimeSpan.FromDays(180);

    public string UpdateUrl { get; init; } = Updates.DefaultUrl;
    public bool ReadOnly { get; init; }
    /// <summary>Set when the user agrees to write to Mac drives.</summary>
    public string? WriteConsent { get; init; }
    public DateTimeOffset? UpdateIssued { get; set; }
    public string? UpdateNotified { get; set; }
    /// <summary>"version|reason".</summary>
    public string? WritesBlocked { get; set; }
    /// <summary>"version|yyyy-MM-dd".</summary>
    public string? WriteDeadlineSet { get; set; }
    public string? ExpiryWarned { get; set; }
    public string? ExpiryNotified { get; set; }

    /// <summary>The reason when WritesBlocked names this version.</summary>
    public string? BlockedReason => ForThisVersion(WritesBlocked);
    /// <summary>The date when WriteDeadlineSet names this version, else the build date plus WriteLifetime.</summary>
    public DateTime WriteDeadline
        => DateTime.TryParseExact(ForThisVersion(WriteDeadlineSet), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : Program.BuildDate + WriteLifetime;
    public bool IsExpired(DateTime now) => now >= WriteDeadline;
    public bool Expired => IsExpired(DateTime.UtcNow);

    static string? ForThisVersion(string? value)
        => value?.Split('|', 2) is [var version, var rest] && version == Program.Version ? rest : null;

    static Dictionary<string, string> Read()
        => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(FilePath)) ?? new() : new();

    public static Settings Load()
    {
        var keys = Read();
        string? Get(string key) => keys.GetValueOrDefault(key) is { Length: > 0 } v ? v : null;
        return new Settings
        {
            UpdateUrl = Get("updateurl") ?? Updates.DefaultUrl,
            ReadOnly = Get("readonly") == "1",
            WriteConsent = Get("writeconsent"),
            UpdateIssued = Get("updateissued") is { } issued ? DateTimeOffset.ParseExact(issued, "o", CultureInfo.InvariantCulture) : null,
            UpdateNotified = Get("updatenotified"),
            WritesBlocked = Get("writesblocked"),
            WriteDeadlineSet = Get("writedeadline"),
            ExpiryWarned = Get("expirywarned"),
            ExpiryNotified = Get("expirynotified"),
        };
    }

    /// <summary>Writes only the given keys; "" removes one.</summary>
    public static void Update(Dictionary<string, string> changes)
    {
        var keys = Read();
        foreach (var (key, value) in changes)
            if (value.Length == 0) keys.Remove(key); else keys[key] = value;
        File.WriteAllText(FilePath, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
    }
}
