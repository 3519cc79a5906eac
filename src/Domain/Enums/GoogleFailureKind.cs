namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;

/// <summary>What went wrong with a call to Google, as far as the panel needs to know.</summary>
public enum GoogleFailureKind
{
    /// <summary>Google could not be reached, did not answer in time, or said it is busy.</summary>
    Unavailable,

    /// <summary>Google answered with something that could not be read or was not acceptable.</summary>
    UnreadableAnswer,

    /// <summary>Google refused the code: expired, used, or not bound to this redirect and verifier.</summary>
    GrantRefused,

    /// <summary>Google refused the panel's own client credentials.</summary>
    ClientRefused,
}
