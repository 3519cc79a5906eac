using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure;

// The provider's own data, and in particular its signing keys, is the one piece of process state
// the provider owns. It is learned while outside the authenticity boundary, so it must not be
// open to tampering: one writer, an expiry, and a guarantee that a reader holds a consistent
// value rather than one half of a new value and half of an old one.

internal sealed class ProviderMetadataCache
{
    /// <summary>
    /// A day. Metadata changes because Google changes it, and that is a deployment event.
    /// </summary>
    public static readonly TimeSpan MetadataLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// An hour. A key that Google has just retired is accepted for at most an hour after.
    /// </summary>
    public static readonly TimeSpan KeyLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Caps how often we go back for keys when asked to refresh them. This is the whole of our defence
    /// against someone who will pay to find out what memory and outbound connections cost us, by handing us
    /// tokens with an unknown key id.
    /// </summary>
    public static readonly TimeSpan MinKeyRefreshInterval = TimeSpan.FromMinutes(1);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private ProviderMetadata? _metadata;
    private DateTimeOffset _metadataReadAt;
    private SigningKeySet? _keys;
    private DateTimeOffset _keysReadAt;

    /// <summary>
    /// Holds the gate across the fetch on purpose. Without it, when the provider is unreachable a run of
    /// callbacks would each wait out a timeout and each count as a failure. Behind the gate one caller
    /// pays for the refetch and the rest reuse it.
    /// </summary>
    public async Task<ProviderMetadata> GetMetadataAsync(
        Func<CancellationToken, Task<ProviderMetadata>> fetch,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // WaitAsync sits outside the try, so a call cancelled while waiting throws without
        // releasing a slot it never took.
        await _gate.WaitAsync(ct);
        try
        {
            if (_metadata is null || now - _metadataReadAt >= MetadataLifetime)
            {
                // The value and its timestamp change only after fetch completes. If it throws, the
                // previous metadata and read time stay as they were, and the finally still
                // releases the gate.
                _metadata = await fetch(ct);
                _metadataReadAt = now;
            }
            return _metadata;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SigningKeySet> GetKeysAsync(
        Func<CancellationToken, Task<SigningKeySet>> fetch,
        bool refresh,
        DateTimeOffset now,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Before the first fetch _keysReadAt is its default, but _keys is null then, so the
            // age does not matter.
            var age = now - _keysReadAt;
            // A refresh request reuses keys read under a minute ago and refetches anything older.
            // Read 30 s ago it reuses them; read 90 s ago it fetches. Without refresh, keys last
            // an hour.
            if (_keys is not null && (refresh ? age < MinKeyRefreshInterval : age < KeyLifetime))
            {
                return _keys;
            }

            _keys = await fetch(ct);
            _keysReadAt = now;
            // A null from fetch is stored as is, so the next call fetches again, but this caller
            // gets an empty set rather than null.
            return _keys ?? SigningKeySet.Empty;
        }
        finally
        {
            _gate.Release();
        }
    }
}
