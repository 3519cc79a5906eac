using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Dtos;

/// <summary>
/// The wire shape of OpenID Connect discovery. It stops here: the domain only ever sees
/// <see cref="ProviderMetadata"/>, so a change to this contract cannot reach into the flow
/// maths. Every reference is held as text rather than parsed, because this is the boundary.
/// </summary>
internal sealed record DiscoveryWire(
    [property: JsonPropertyName("issuer")] string? Issuer,
    [property: JsonPropertyName("token_endpoint")] string? TokenEndpoint,
    [property: JsonPropertyName("jwks_uri")] string? JwksUri);
