// Stand-in for Windows toast notifications, which this machine has not: each one goes to the log,
// with the ferryfs: address that a click on it would open.
namespace ApfsWin;

static class Notifications
{
    public static void Send(string title, string body, Action<string> log, string? launch)
        => log($"notification: {title} | {body}" + (launch is null ? "" : " | opens " + launch));
}
