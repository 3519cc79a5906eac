/*
 * Checks the low-level readers the validator relies on: JsonWebToken.TryParse,
 * Base64Url.TryDecode, SigningKey.IsStrongEnough and IdTokenClaims.TryRead. Each reports malformed
 * input by returning false.
 */
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Tests;

public sealed class TokenPartsTests
{
    /// <summary>
    /// Rows: three segments parse. Two or five segments fail, as do an empty signature, padding
    /// inside a segment and empty text. The last two header rows have three unpadded segments yet
    /// still fail, so the header's content is checked too.
    /// </summary>
    [Theory]
    [InlineData("eyJhbGciOiJSUzI1NiJ9.e30.c2ln", true)]
    [InlineData("eyJhbGciOiJSUzI1NiJ9.e30", false)]
    [InlineData("eyJhbGciOiJSUzI1NiJ9.e30.c2ln.e30.c2ln", false)]
    [InlineData("eyJhbGciOiJSUzI1NiJ9.e30.", false)]
    [InlineData("eyJhbGciOiJSUzI1NiJ9.e30=.c2ln", false)]
    [InlineData("W10.e30.c2ln", false)]
    [InlineData("eyJhbGciOjF9.e30.c2ln", false)]
    [InlineData("", false)]
    public void JsonWebToken_takes_three_base64url_segments_and_a_header_with_a_string_alg(string text, bool parsed)
    {
        Assert.Equal(parsed, JsonWebToken.TryParse(text, out _));
    }

    [Fact]
    public void JsonWebToken_refuses_text_over_its_maximum_length()
    {
        // The text exceeds MaxLength by its prefix, so it is refused even though it has three
        // segments.
        Assert.False(JsonWebToken.TryParse("eyJhbGciOiJSUzI1NiJ9.e30." + new string('A', JsonWebToken.MaxLength), out _));
    }

    /// <summary>
    /// Two unpadded characters decode. Padding is refused, as are the standard alphabet's plus and
    /// slash, a length of five (one more than a multiple of four, which no encoding produces) and
    /// null.
    /// </summary>
    [Theory]
    [InlineData("QQ", true)]
    [InlineData("QQ==", false)]
    [InlineData("Q+/A", false)]
    [InlineData("QUJDR", false)]
    [InlineData(null, false)]
    public void Base64Url_refuses_padding_the_standard_alphabet_and_impossible_lengths(string? text, bool decoded)
    {
        Assert.Equal(decoded, Base64Url.TryDecode(text, out _));
    }

    [Fact]
    public void A_signing_key_needs_a_2048_bit_modulus()
    {
        // 256 bytes hold 2048 bits. A first byte of 0x7F leaves the top bit clear, giving 2047,
        // and 0x80 sets it, giving 2048.
        byte[] bits2047 = new byte[256];
        bits2047[0] = 0x7F;
        byte[] bits2048 = new byte[256];
        bits2048[0] = 0x80;
        byte[] bits2048WithLeadingZero = new byte[257];
        bits2048WithLeadingZero[1] = 0x80;
        Assert.False(new SigningKey("k", bits2047, [1, 0, 1]).IsStrongEnough);
        Assert.True(new SigningKey("k", bits2048, [1, 0, 1]).IsStrongEnough);
        // A leading zero byte is not counted, so 257 bytes starting with zero still hold a
        // 2048-bit modulus.
        Assert.True(new SigningKey("k", bits2048WithLeadingZero, [1, 0, 1]).IsStrongEnough);
        // An empty exponent makes the key too weak, whatever the modulus.
        Assert.False(new SigningKey("k", bits2048, []).IsStrongEnough);
    }

    /// <summary>
    /// Rows refuse an aud that is a number or an array with a non-string, an exp given as a string,
    /// a negative iat and a top-level array. A fractional exp is read. A given_name of the wrong
    /// type does not fail the read.
    /// </summary>
    [Theory]
    [InlineData("""{"aud":5}""", false)]
    [InlineData("""{"aud":["a",1]}""", false)]
    [InlineData("""{"exp":"1700000000"}""", false)]
    [InlineData("""{"iat":-1}""", false)]
    [InlineData("""[]""", false)]
    [InlineData("""{"aud":["a"],"exp":1700000000.9,"given_name":5}""", true)]
    public void IdTokenClaims_refuses_aud_exp_and_iat_of_the_wrong_json_type(string json, bool read)
    {
        Assert.Equal(read, IdTokenClaims.TryRead(System.Text.Encoding.UTF8.GetBytes(json), out IdTokenClaims? claims));
        // Only when the read succeeded must the mistyped given_name come back as null.
        Assert.True(!read || claims!.GivenName is null);
    }
}
