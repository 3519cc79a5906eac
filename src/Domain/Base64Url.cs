namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>
/// Decodes RFC 4648 §5 unpadded base64url, which is the alphabet JSON Web Keys and JWT segments use.
/// </summary>
public static class Base64Url
{
    /// <summary>True only for text that is non-null, in the spec's alphabet, and decodable.</summary>
    public static bool TryDecode(string? text, out byte[] bytes)
    {
        bytes = [];
        if (text is null)
        {
            return false;
        }

        foreach (var c in text)
        {
            // "=" is outside this set, so padded input is refused.
            var allowed = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';
            if (!allowed)
            {
                return false;
            }
        }

        // One leftover character holds only 6 bits and cannot end a whole byte, so such lengths
        // never decode.
        if (text.Length % 4 == 1)
        {
            return false;
        }

        var standard = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. Length 6 gets (4 − 2) % 4 = 2 "=", and length 8 gets none.
        standard = standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');

        try
        {
            bytes = Convert.FromBase64String(standard);
            return true;
        }
        catch (FormatException)
        {
            bytes = [];
            return false;
        }
    }
}
