/*
 * Checks the IIS configuration against the protected installation record, then brings up the
 * database service, the IIS services, the application pool and the site, and polls the site until
 * it answers. RunAsync runs every step in order. All three configuration checks finish before any
 * service or IIS state is touched, so a mismatch returns without side effects. Each appcmd call
 * goes through CommandAsync, which throws on a nonzero exit or after 20 seconds. EnsureService
 * blocks on the service controller, so it runs on the thread pool, and every failure becomes a
 * RecoveryResult with a fixed message.
 */
using System.Diagnostics;
using System.ServiceProcess;
using PelviFen.Desktop.Core;

namespace PelviFen.Desktop.Recovery;

/// <summary>
/// SafeMessage is always one of the fixed texts below or the probe's own SafeMessage, never
/// exception detail.
/// </summary>
public sealed record RecoveryResult(bool Ready, string SafeMessage);

public sealed class LocalServerRecovery
{
    /// <summary>
    /// Built once from the Windows folder rather than found through the search path, so appcmd
    /// always runs from System32\inetsrv.
    /// </summary>
    private static readonly string AppCmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "appcmd.exe");
    /// <summary>
    /// With restart, the database service is stopped and started, the pool recycled and the site
    /// stopped and started. Without it, only pieces found stopped are started.
    /// </summary>
    public async Task<RecoveryResult> RunAsync(bool restart, CancellationToken token)
    {
        try
        {
            var installation = TrustedInstallationReader.Read();
            if (installation is null) return new(false, "Trusted local installation details are missing. Run the desktop installer or contact your administrator.");
            // Trailing backslashes are trimmed on both sides, so "D:\Srv\www\" and "D:\Srv\www"
            // compare equal.
            var expected = Path.GetFullPath(Path.Combine(installation.InstallRoot, "www")).TrimEnd('\\');
            var physicalPath = (await CommandAsync(token, "list", "vdir", "PelviFenCMS/", "/text:physicalPath")).Trim();
            // Empty or relative appcmd output fails IsPathFullyQualified before GetFullPath can
            // resolve it against the current folder.
            if (!Path.IsPathFullyQualified(physicalPath) || !string.Equals(expected, Path.GetFullPath(physicalPath).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return new(false, "The named Norbevia IIS site does not match the installed server folder. No recovery changes were made.");
            var pool = (await CommandAsync(token, "list", "app", "PelviFenCMS/", "/text:applicationPool")).Trim();
            if (pool != "PelviFenCMSPool") return new(false, "The Norbevia application pool does not match. No recovery changes were made.");
            var binding = (await CommandAsync(token, "list", "site", "PelviFenCMS", "/text:bindings")).Split(',').Select(v => v.Trim()).Any(v => v == $"http/127.0.0.1:{installation.WebPort}:" || v == $"http/*:{installation.WebPort}:");
            if (!binding) return new(false, "The Norbevia web port does not match the trusted installation details.");

            // The database comes up first and is the only service restarted. WAS is ensured before
            // W3SVC, which depends on it.
            await Task.Run(() => EnsureService("PelviFenMariaDB", restart, token), token);
            await Task.Run(() => EnsureService("WAS", false, token), token);
            await Task.Run(() => EnsureService("W3SVC", false, token), token);

            // A stopped pool is started. A pool in any other state is recycled only on restart.
            var poolState = (await CommandAsync(token, "list", "apppool", "PelviFenCMSPool", "/text:state")).Trim();
            if (poolState == "Stopped") await CommandAsync(token, "start", "apppool", "/apppool.name:PelviFenCMSPool");
            else if (restart) await CommandAsync(token, "recycle", "apppool", "/apppool.name:PelviFenCMSPool");
            var siteState = (await CommandAsync(token, "list", "site", "PelviFenCMS", "/text:state")).Trim();
            // On restart a started site is stopped here and started again by the next line.
            if (restart && siteState == "Started") await CommandAsync(token, "stop", "site", "/site.name:PelviFenCMS");
            if (restart || siteState == "Stopped") await CommandAsync(token, "start", "site", "/site.name:PelviFenCMS");
            using var probe = new HealthProbe();
            // Without config.php the site is not configured yet, so install.php is probed instead
            // of the root.
            var path = File.Exists(Path.Combine(installation.InstallRoot, "www", "config", "config.php")) ? "" : "install.php";
            var endpoint = new Uri($"http://127.0.0.1:{installation.WebPort}/{path}");
            var result = new HealthResult(HealthStatus.Unavailable, "Waiting for the server.");
            // Three probes one second apart. If none reports Ready, the last probe's message is
            // returned.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                result = await probe.ProbeAsync(endpoint, token);
                if (result.Status == HealthStatus.Ready) return new(true, "The local server is ready.");
                await Task.Delay(1000, token);
            }
            return new(false, result.SafeMessage);
        }
        catch (OperationCanceledException)
        {
            return new(false, "Local server recovery was cancelled or timed out. Retry when ready.");
        }
        catch
        {
            return new(false, "Local server recovery failed. Check the Norbevia database service and IIS site in Windows administration tools.");
        }
    }
    /// <summary>
    /// Each WaitForStatus waits up to 25 seconds and throws on timeout. The token is checked only
    /// before and after, not during the waits.
    /// </summary>
    private static void EnsureService(string name, bool restart, CancellationToken token)
    {
        using var service = new ServiceController(name);
        token.ThrowIfCancellationRequested();
        if (restart && service.Status == ServiceControllerStatus.Running)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
        }
        // ServiceController caches Status, so it is refreshed before each read to see the effect
        // of Stop or a wait.
        service.Refresh();
        // A service that is still stopping cannot be started, so it is first waited to Stopped.
        if (service.Status == ServiceControllerStatus.StopPending) service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
        service.Refresh();
        if (service.Status == ServiceControllerStatus.Stopped) service.Start();
        // Also waits out StartPending. A service in a state not handled above, such as Paused,
        // times out here.
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(25));
        token.ThrowIfCancellationRequested();
    }
    private static async Task<string> CommandAsync(CancellationToken token, params string[] arguments)
    {
        // Cancelled by the caller or after 20 seconds, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        var info = new ProcessStartInfo(AppCmd) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // ArgumentList passes each argument separately, so none is split or interpreted by a
        // shell.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("IIS command could not start.");
        // Both streams are read while waiting, so a full pipe buffer cannot stall appcmd.
        var output = process.StandardOutput.ReadToEndAsync(deadline.Token);
        var error = process.StandardError.ReadToEndAsync(deadline.Token);
        try { await process.WaitForExitAsync(deadline.Token); }
        catch { if (!process.HasExited) process.Kill(true); throw; }
        // Standard error is drained but its text is discarded.
        await error;
        if (process.ExitCode != 0) throw new InvalidOperationException($"IIS command failed ({process.ExitCode}).");
        return await output;
    }
}
