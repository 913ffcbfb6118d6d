using System.Globalization;
using System.Reflection;

namespace ApfsWin;

static class Program
{
    static readonly Assembly Self = typeof(Program).Assembly;

    /// <summary>
    /// The assembly version in three parts ("1.0.0"), which System.Version parses; the
    /// informational version can carry a "+commit" suffix.
    /// </summary>
    public static readonly string Version = Self.GetName().Version!.ToString(3);
    public const string LicenceVersion = "1";
    /// <summary>Set at build time; empty by default, which turns the update check off.</summary>
    public static readonly string Website = Metadata("Website"), UpdateKey = Metadata("UpdateKey");
    /// <summary>Stamped by the build (UTC); the write lifetime counts from it.</summary>
    public static readonly DateTime BuildDate = DateTime.ParseExact(Metadata("BuildDate"), "yyyy-MM-dd",
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    static string Metadata(string key)
        => Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";

    [STAThread]
    static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
#if NETFRAMEWORK
            case "--prompt": return UnlockDialog.RunForAllLocked();
#else
            case "--service": return Service.Run();
#endif
        }
        Console.Error.WriteLine("usage: FerryFS --prompt [--quiet] | --service");
        return 2;
    }
}
