/*
 * Stand-in, off Windows, for the Windows service manager (System.ServiceProcess.ServiceController).
 * A service is installed when its state file System32/config/services/NAME exists beside the
 * program; the file holds the service's status, which Start and Stop change at once.
 */
namespace System.ServiceProcess;

internal enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

internal sealed class ServiceController(string name) : IDisposable
{
    private readonly string file = Path.Combine(AppContext.BaseDirectory, "System32", "config", "services", name);
    private ServiceControllerStatus? status;
    /// <summary>
    /// Cached until Refresh, as the real one is.
    /// </summary>
    public ServiceControllerStatus Status => status ??= File.Exists(file) ? Enum.Parse<ServiceControllerStatus>(File.ReadAllText(file).Trim()) : throw new InvalidOperationException($"Service {name} was not found on this computer.");
    public void Refresh() => status = null;
    public void Start() => Set(ServiceControllerStatus.Running);
    public void Stop() => Set(ServiceControllerStatus.Stopped);
    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var start = DateTime.UtcNow;
        for (Refresh(); Status != desiredStatus; Refresh())
        {
            if (DateTime.UtcNow - start > timeout) throw new TimeoutException($"Service {name} did not reach {desiredStatus} in time.");
            Thread.Sleep(250);
        }
    }
    public void Dispose() { }
    private void Set(ServiceControllerStatus value)
    {
        // Reading Status throws for a service that is not installed.
        _ = Status;
        File.WriteAllText(file, value.ToString());
    }
}
