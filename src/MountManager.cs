namespace ApfsWin;

/// <summary>
/// The drives the service has unlocked and mounted, on the service's own Settings: each is mounted
/// read-write only while those settings allow writing.
/// </summary>
sealed class MountManager(Settings settings, Action<string> log)
{
    readonly Dictionary<string, string> _mounted = new();     // id → name
    readonly object _lock = new();

    bool Writable => settings is { ReadOnly: false, WriteConsent: not null, BlockedReason: null, Expired: false };

    void Mount(string name) => log($"mounted {name} " + (Writable ? "read-write" : "read-only"));

    /// <summary>Applies change to the service's settings, then remounts every mounted drive.</summary>
    public void Remount(Action<Settings> change)
    {
        lock (_lock)
        {
            change(settings);
            foreach (var name in _mounted.Values) Mount(name);
        }
    }

    /// <summary>The connected locked drives, less those unlocked here.</summary>
    public List<LockedVolume> Locked()
    {
        lock (_lock) return Drives.Locked().Where(v => !_mounted.ContainsKey(v.Id)).ToList();
    }

    /// <summary>"OK" (and mounted), "WRONG", or "ERROR …" for a drive that isn't connected or locked.</summary>
    public string Unlock(string id, string password, bool remember)
    {
        lock (_lock)
        {
            if (Locked().Find(v => v.Id == id) is not { } vol) return "ERROR the drive is not connected or not locked";
            if (!Drives.Unlock(id, password, remember)) return "WRONG";
            _mounted[id] = vol.Name;
            Mount(vol.Name);
            return "OK";
        }
    }
}
