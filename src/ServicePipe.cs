using System.IO.Pipes;

namespace ApfsWin;

/// <summary>A locked encrypted Mac drive, as the service reports it.</summary>
sealed class LockedVolume
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The password hint; null when there is none.</summary>
    public string? Hint { get; set; }
}

/// <summary>
/// The prompt's side of the named pipe "FerryFS" that the service answers: one request per
/// connection, as BinaryWriter strings. A failed connection throws.
/// </summary>
static class ServicePipe
{
    public const string Name = "FerryFS";

    /// <summary>"locked" → a count, then id, name and hint ("" for none) of each drive.</summary>
    public static List<LockedVolume> QueryLocked(int timeout)
    {
        using var pipe = Connect(timeout, out var w, out var r);
        w.Write("locked");
        var locked = new List<LockedVolume>();
        for (int n = r.ReadInt32(); n > 0; n--)
            locked.Add(new LockedVolume { Id = r.ReadString(), Name = r.ReadString(), Hint = r.ReadString() is { Length: > 0 } h ? h : null });
        return locked;
    }

    /// <summary>"unlock", id, password, remember → "OK", "WRONG" or "ERROR &lt;text&gt;".</summary>
    public static string SendUnlock(string id, string password, bool remember)
    {
        using var pipe = Connect(3000, out var w, out var r);
        w.Write("unlock");
        w.Write(id);
        w.Write(password);
        w.Write(remember);
        return r.ReadString();
    }

    static NamedPipeClientStream Connect(int timeout, out BinaryWriter w, out BinaryReader r)
    {
        var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut);
        pipe.Connect(timeout);
        (w, r) = (new BinaryWriter(pipe), new BinaryReader(pipe));
        return pipe;
    }
}
