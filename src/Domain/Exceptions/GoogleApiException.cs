using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Exceptions;

/// <summary>
/// Google could not be reached, or refused, or answered with something unreadable. <b>Never a trust
/// decision:</b> only an id_token this plugin has proved builds a <c>SignInResult</c> success, and this
/// answer names nothing the code went on to trust.
/// </summary>
public sealed class GoogleApiException : Exception
{
    /// <summary>
    /// The message carries only the operation, the kind and the status, never a response body.
    /// </summary>
    public GoogleApiException(string operation, GoogleFailureKind kind, int? status = null)
        : base(BuildMessage(operation, kind, status))
    {
        Operation = operation;
        Kind = kind;
        Status = status;
    }

    /// <summary>What was being done when it failed, e.g. <c>exchange the code</c>.</summary>
    public string Operation { get; }

    public GoogleFailureKind Kind { get; }

    /// <summary>The HTTP status received, when there was one.</summary>
    public int? Status { get; }

    /// <summary>
    /// Example: "Google: exchange the code failed (Unavailable, HTTP 503)."
    /// </summary>
    private static string BuildMessage(string operation, GoogleFailureKind kind, int? status) =>
        status is { } code
            ? $"Google: {operation} failed ({kind}, HTTP {code})."
            : $"Google: {operation} failed ({kind}).";
}
