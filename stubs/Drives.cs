// Stand-in for the Mac drives connected to this PC and their FileVault password check, which the
// real service reads from the disks. Reads the JSON file that FERRYFS_DRIVES names (none: no
// drives) afresh on each call: a list of { "id", "name", "hint", "password", "remembered" }.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ApfsWin;

static class Drives
{
    static string? FilePath => Environment.GetEnvironmentVariable("FERRYFS_DRIVES");

    static JsonArray Read() => FilePath is { Length: > 0 } path ? JsonNode.Parse(File.ReadAllText(path))!.AsArray() : [];

    /// <summary>The drives whose password is not remembered.</summary>
    public static List<LockedVolume> Locked()
        => Read().Where(d => d!["remembered"]?.GetValue<bool>() != true)
            .Select(d => new LockedVolume { Id = (string)d!["id"]!, Name = (string)d["name"]!, Hint = (string?)d["hint"] })
            .ToList();

    /// <summary>Compares the password; with remember, the drive is asked for no more.</summary>
    public static bool Unlock(string id, string password, bool remember)
    {
        var drives = Read();
        var drive = drives.First(d => (string)d!["id"]! == id)!;
        if ((string?)drive["password"] != password) return false;
        if (remember)
        {
            drive["remembered"] = true;
            File.WriteAllText(FilePath!, drives.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        return true;
    }
}
