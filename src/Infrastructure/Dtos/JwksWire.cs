using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Dtos;

/// <summary>
/// Only the keys array is mapped. System.Text.Json ignores other members by default, and every
/// entry stays an unchecked JwkWire.
/// </summary>
internal sealed record JwksWire(
    [property: JsonPropertyName("keys")] IReadOnlyList<JwkWire> Keys);

/// <summary>
/// A key as the provider prints it, without any validation. The domain does not have a second
/// copy of this shape: <see cref="Domain.SigningKey"/> is valid or does not exist, so nothing past
/// this boundary can hold an invalid one.
/// </summary>
internal sealed record JwkWire(
    [property: JsonPropertyName("kty")] string? KeyType,
    [property: JsonPropertyName("kid")] string? KeyId,
    [property: JsonPropertyName("use")] string? Use,
    [property: JsonPropertyName("alg")] string? Algorithm,
    [property: JsonPropertyName("n")] string? Modulus,
    [property: JsonPropertyName("e")] string? Exponent);
