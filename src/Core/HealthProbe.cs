/*
 * The probe that asks the local site whether it answers. Its result carries a fixed message, never
 * exception detail.
 */
namespace PelviFen.Desktop.Core;

public enum HealthStatus { Ready, Unavailable }

public sealed record HealthResult(HealthStatus Status, string SafeMessage);

public sealed class HealthProbe : IDisposable
{
    // A probe that hangs gives up after ten seconds so the caller can try again.
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Ready when the site answers with a success status. No answer, an error status or a timeout
    /// is Unavailable; a cancellation of <paramref name="token"/> still throws.
    /// </summary>
    public async Task<HealthResult> ProbeAsync(Uri endpoint, CancellationToken token)
    {
        try
        {
            using var response = await client.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, token);
            if (response.IsSuccessStatusCode) return new(HealthStatus.Ready, "The local server answered.");
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !token.IsCancellationRequested) { }
        return new(HealthStatus.Unavailable, "The local server is not answering yet. Retry in a moment.");
    }
    public void Dispose() => client.Dispose();
}
