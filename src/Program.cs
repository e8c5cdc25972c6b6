/*
 * Accepts exactly one argument, start or restart, and runs recovery under a three-minute overall
 * deadline.
 */
namespace PelviFen.Desktop.Recovery;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 1 || args[0] is not ("start" or "restart"))
        {
            await Console.Out.WriteLineAsync("Use start or restart. Paths and commands are not accepted.");
            return 2;
        }
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var result = await new LocalServerRecovery().RunAsync(args[0] == "restart", deadline.Token);
        await Console.Out.WriteLineAsync(result.SafeMessage);
        // Exit codes: 0 ready, 1 not ready, 2 bad arguments.
        return result.Ready ? 0 : 1;
    }
}
