using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Dtos;

/// <summary>
/// The answer to a code exchange, or the reason there wasn't one. The two are kept apart because
/// <see cref="Domain.Exceptions.GoogleApiException"/> must be able to say <em>why</em> the exchange failed: an
/// error nobody can see is not something anybody can fix.
/// </summary>
internal sealed record TokenWire([property: JsonPropertyName("id_token")] string? IdToken);

/// <summary>
/// Only the error code of a failed exchange is mapped, so that code is all it can report.
/// </summary>
internal sealed record TokenErrorWire([property: JsonPropertyName("error")] string? Error);
