/*
 * Registers Google as the "google" sign-in provider: a challenge builds the consent redirect from
 * the configured client, and a callback builds a fresh GoogleSignInFlow around a GoogleOidcClient
 * to prove the returned code. Client settings are read again on every call, so each entry point
 * checks them itself. The HTTP client, clock, endpoints and metadata cache are created once per
 * plugin and shared by every callback it handles.
 */
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.SignIn;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Application;

/// <summary>
/// <c>google</c> in the sign-in registry: the consent redirect, and the callback that proves a
/// code-exchanged id_token. The panel binds the account; this class decides who Google says it is.
/// </summary>
public sealed class GoogleSignInPlugin : ISignInPlugin
{
    /// <summary>The feature identity.</summary>
    public const string PluginId = "google-signin";

    /// <summary>The registry key the panel matches a linked account to this provider by.</summary>
    public const string GoogleProviderKey = "google";

    private readonly GoogleSettingsReader _settings;
    private readonly ILogger<GoogleSignInPlugin> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly GoogleEndpoints _endpoints;
    /// <summary>
    /// One cache for the plugin's lifetime, handed to each per-callback client, so what it holds
    /// outlives a single sign-in.
    /// </summary>
    private readonly ProviderMetadataCache _cache;

    /// <summary>
    /// Host entry point: takes a named client from the factory under the feature identity, the
    /// system clock and the published Google endpoints; the internal overload lets those be
    /// replaced.
    /// </summary>
    public GoogleSignInPlugin(IConfiguration configuration, ILogger<GoogleSignInPlugin> logger, IHttpClientFactory httpClientFactory)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), TimeProvider.System,
            GoogleEndpoints.Published)
    {
    }

    internal GoogleSignInPlugin(IConfiguration configuration, ILogger<GoogleSignInPlugin> logger, HttpClient httpClient,
        TimeProvider time, GoogleEndpoints endpoints)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(endpoints);
        _settings = new GoogleSettingsReader(configuration);
        _logger = logger;
        _http = httpClient;
        _time = time;
        _endpoints = endpoints;
        _cache = new ProviderMetadataCache();
    }

    public string ProviderKey => GoogleProviderKey;

    /// <summary>True only when the config carries both client values, validated.</summary>
    public bool IsConfigured => _settings.TryReadClient(out _);

    public Task<SignInChallenge> CreateChallengeAsync(SignInChallengeContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ct.ThrowIfCancellationRequested();

        // ReadClient is not guarded here, unlike the TryReadClient used by IsConfigured and
        // CompleteAsync; the work is synchronous, so the result is wrapped in a completed task.
        GoogleClientOptions client = _settings.ReadClient();
        return Task.FromResult(new SignInChallenge(
            AuthorizationAddress.Build(_endpoints.Authorization, client.ClientId, context, client.HostedDomain),
            SignInResponseMode.ProviderRedirect));
    }

    public async Task<SignInResult> CompleteAsync(SignInCallbackContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Missing configuration ends as a misconfiguration failure rather than an exception, so
        // the panel still gets a result to show.
        if (!_settings.TryReadClient(out GoogleClientOptions? client) || client is null)
        {
            _logger.LogWarning("Google sign-in is not configured.");
            return SignInResult.Failed(SignInFailureReason.ProviderMisconfigured);
        }

        // A new flow and client per callback; only the shared HTTP client, clock, endpoints and
        // cache carry over between callbacks.
        var flow = new GoogleSignInFlow(new GoogleOidcClient(_http, new PluginHttp(_time), client, _endpoints, _cache, _time),
            client.ClientId, client.HostedDomain, _time, _logger);
        return await flow.CompleteAsync(context, ct);
    }
}
