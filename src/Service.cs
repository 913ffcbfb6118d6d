using System.IO.Pipes;

namespace ApfsWin;

/// <summary>
/// --service: answers the prompt on the pipe and runs the background update check, until Ctrl+C.
/// Logs to standard output.
/// </summary>
static class Service
{
    public static int Run()
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        Action<string> log = Console.WriteLine;
        var settings = Settings.Load();
        var mgr = new MountManager(settings, log);
        log($"FerryFS {Program.Version} service started");
        Task.WaitAll(Serve(mgr, log, cts.Token), Updates.RunAsync(mgr, settings, log, cts.Token));
        return 0;
    }

    /// <summary>
    /// One connection at a time, on one server stream, so the socket stays open between them; a
    /// connection that fails is logged and serving goes on.
    /// </summary>
    static async Task Serve(MountManager mgr, Action<string> log, CancellationToken ct)
    {
        using var pipe = new NamedPipeServerStream(ServicePipe.Name, PipeDirection.InOut, 1);
        while (true)
        {
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { return; }
            try
            {
                var (r, w) = (new BinaryReader(pipe), new BinaryWriter(pipe));
                switch (r.ReadString())
                {
                    case "locked":
                        var locked = mgr.Locked();
                        w.Write(locked.Count);
                        foreach (var vol in locked) { w.Write(vol.Id); w.Write(vol.Name); w.Write(vol.Hint ?? ""); }
                        break;
                    case "unlock":
                        w.Write(mgr.Unlock(r.ReadString(), r.ReadString(), r.ReadBoolean()));
                        break;
                }
            }
            catch (Exception ex) { log("pipe: " + ex.Message); }
            pipe.Disconnect();
        }
    }
}
