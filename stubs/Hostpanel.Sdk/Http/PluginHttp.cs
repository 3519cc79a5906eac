// A stand-in for the host panel's SDK, which can't be had: only the members the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// The panel's rules for a plug-in's outbound calls: bounded in time on the given clock, bounded in
/// size, and answered by the host that was asked. Every breach is a PluginHttpException; the caller's
/// own cancellation stays a cancellation.
/// </summary>
public sealed class PluginHttp
{
    private readonly TimeProvider _time;

    public PluginHttp(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
    }

    /// <summary>Sends and returns once the headers are in; the body is read with ReadBoundedAsync.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        using var timer = new CancellationTokenSource(timeout, _time);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
        }
        catch (HttpRequestException exception)
        {
            throw new PluginHttpException($"{request.RequestUri} could not be reached.", exception);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException($"{request.RequestUri} did not answer in {timeout}.", exception);
        }
    }

    /// <summary>Refuses an answer that came from another host than the one asked, as after a redirect.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri address)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(address);
        Uri? final = response.RequestMessage?.RequestUri;
        if (final is not null && !string.Equals(final.IdnHost, address.IdnHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException($"The answer for {address.IdnHost} came from {final.IdnHost}.");
        }
    }

    /// <summary>The body's bytes, refused past maxBytes or the timeout.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        using var timer = new CancellationTokenSource(timeout, _time);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using Stream body = await response.Content.ReadAsStreamAsync(limit.Token);
            using var bytes = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await body.ReadAsync(chunk, limit.Token)) > 0)
            {
                if (bytes.Length + read > maxBytes)
                {
                    throw new PluginHttpException($"The answer is larger than {maxBytes} bytes.");
                }

                bytes.Write(chunk, 0, read);
            }

            return bytes.ToArray();
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            throw new PluginHttpException("The answer could not be read.", exception);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException($"The answer was not read in {timeout}.", exception);
        }
    }
}
