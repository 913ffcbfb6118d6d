using System.Diagnostics;
using Xunit;
#if NETFRAMEWORK
using System.Windows.Forms;
#endif

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApfsWin.Tests;

/// <summary>The service (the net10.0 build) started as a process, on a drives file of the test's own.</summary>
sealed class RunningService : IDisposable
{
    public static string Repo(string path) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..", path));

    public readonly string DrivesFile = Path.GetTempFileName();
    readonly Process _process;

    public RunningService()
    {
        File.WriteAllText(DrivesFile, """
            [ { "id": "a", "name": "Work", "hint": "blue", "password": "pw1" },
              { "id": "b", "name": "Photos", "password": "pw2" } ]
            """);
        var start = new ProcessStartInfo("dotnet", $"\"{Repo("src/bin/Debug/net10.0/FerryFS.dll")}\" --service") { UseShellExecute = false };
        start.EnvironmentVariables["FERRYFS_DRIVES"] = DrivesFile;
        _process = Process.Start(start)!;
        ServicePipe.QueryLocked(10000);     // waits until it answers
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        File.Delete(DrivesFile);
    }
}

public class PromptTests
{
    [Fact]
    public void PipeAnswersWrongAndError()
    {
        using var service = new RunningService();
        Assert.Equal(new[] { "a", "b" }, ServicePipe.QueryLocked(3000).Select(v => v.Id));
        Assert.Equal("WRONG", ServicePipe.SendUnlock("a", "nope", false));
        Assert.StartsWith("ERROR ", ServicePipe.SendUnlock("c", "pw1", false));
        Assert.Equal("OK", ServicePipe.SendUnlock("a", "pw1", false));
        Assert.StartsWith("ERROR ", ServicePipe.SendUnlock("a", "pw1", false));
        Assert.Equal(new[] { "b" }, ServicePipe.QueryLocked(3000).Select(v => v.Id));
    }

#if NETFRAMEWORK
    [Fact]
    public void PromptAsksForEachLockedDriveInTurn()
    {
        using var service = new RunningService();
        var seen = new List<string>();
        using var driver = new DialogDriver(
            dlg =>
            {
                seen.AddRange(All(dlg).OfType<Label>().Select(l => l.Text));
                Click(dlg, "Unlock");                       // empty: nothing is sent
                seen.Add(Find<Label>(dlg).Text);
                Find<TextBox>(dlg).Text = "nope";
                Click(dlg, "Unlock");
                seen.Add(Find<Label>(dlg).Text);
                Find<TextBox>(dlg).Text = "pw1";
                Find<CheckBox>(dlg).Checked = true;
                Click(dlg, "Unlock");
            },
            dlg => { seen.Add(All(dlg).OfType<Label>().First().Text); Click(dlg, "Cancel"); });

        Assert.Equal(0, UnlockDialog.RunForAllLocked());
        Assert.Equal(0, driver.Closed);
        Assert.Equal("Hint: blue", seen[1]);
        Assert.Equal(new[] { "", "Wrong password, try again." }, seen.Skip(3).Take(2));
        Assert.Contains("“Photos”", seen[5]);
        Assert.Equal(new[] { "b" }, ServicePipe.QueryLocked(3000).Select(v => v.Id));
        Assert.Contains("\"remembered\": true", File.ReadAllText(service.DrivesFile));
    }

    [Fact]
    public void AskIsTrueWhenTheServiceTakesTheKey()
    {
        using var service = new RunningService();
        using var owner = new Form();
        using var driver = new DialogDriver(dlg => { Find<TextBox>(dlg).Text = "pw2"; Click(dlg, "Unlock"); });
        Assert.True(UnlockDialog.Ask(owner, new LockedVolume { Id = "b", Name = "Photos" }));
        Assert.Equal(0, driver.Closed);
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    static T Find<T>(Control c) where T : Control => All(c).OfType<T>().Last();
    static void Click(Control c, string button) => All(c).OfType<Button>().Single(b => b.Text == button).PerformClick();

    /// <summary>
    /// Runs each step on the next dialog that opens, from a timer on the dialogs' own thread. What is
    /// still open after the steps, or after 20 s, is closed and counted, so a broken dialog fails the
    /// test instead of hanging it.
    /// </summary>
    sealed class DialogDriver : IDisposable
    {
        readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
        public int Closed;

        public DialogDriver(params Action<UnlockDialog>[] steps)
        {
            var queue = new Queue<Action<UnlockDialog>>(steps);
            UnlockDialog? last = null;
            int ticks = 0;
            _timer.Tick += (_, _) =>
            {
                var open = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
                if (queue.Count > 0 && ++ticks < 200)
                {
                    if (open.OfType<UnlockDialog>().FirstOrDefault(f => f != last) is { } dlg) queue.Dequeue()(last = dlg);
                }
                else foreach (var f in open) { f.Close(); Closed++; }
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }
#endif
}
