/*
 * HealthProbe against a local listener: a success status is Ready, an error status or no answer is
 * Unavailable with the fixed message, and the caller's cancellation still ends the call.
 */
using System.Net;
using System.Net.Sockets;
using PelviFen.Desktop.Core;

namespace PelviFen.Desktop.Recovery.Tests;

public sealed class HealthProbeTests
{
    /// <summary>
    /// A port that nothing listens on once this returns.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task ProbeAsync_IsReadyOnlyWhenTheSiteAnswersWithSuccess()
    {
        var port = FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        var answers = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/ok" ? 200 : 404;
                context.Response.Close();
            }
        });
        using var probe = new HealthProbe();
        Assert.Equal(HealthStatus.Ready, (await probe.ProbeAsync(new Uri($"http://127.0.0.1:{port}/ok"), default)).Status);
        var notFound = await probe.ProbeAsync(new Uri($"http://127.0.0.1:{port}/install.php"), default);
        await answers;
        listener.Stop();
        var silent = await probe.ProbeAsync(new Uri($"http://127.0.0.1:{FreePort()}/"), default);
        Assert.Equal(new HealthResult(HealthStatus.Unavailable, "The local server is not answering yet. Retry in a moment."), notFound);
        Assert.Equal(notFound, silent);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => probe.ProbeAsync(new Uri($"http://127.0.0.1:{port}/ok"), new CancellationToken(true)));
    }
}
