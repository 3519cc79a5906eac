namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;

/// <summary>The keys a token's signatures are checked against, looked up by <c>kid</c>.</summary>
public sealed class SigningKeySet
{
    public SigningKeySet(IEnumerable<SigningKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Ordinal, so kids that differ only in case are different keys.
        _keys = new Dictionary<string, SigningKey>(StringComparer.Ordinal);
        foreach (SigningKey key in keys)
        {
            // For a duplicate kid the first key wins and later ones are dropped without error.
            _keys.TryAdd(key.KeyId, key);
        }
    }

    private readonly Dictionary<string, SigningKey> _keys;

    /// <summary>A set with no keys; nothing verifies against it.</summary>
    public static SigningKeySet Empty { get; } = new(Array.Empty<SigningKey>());

    /// <summary>How many keys this set holds.</summary>
    public int Count => _keys.Count;

    /// <summary>Finds the key a header named; false when no key answers to it.</summary>
    public bool TryFind(string? keyId, out SigningKey? key)
    {
        key = null;
        // A header with no kid never finds a key.
        if (keyId is null)
        {
            return false;
        }

        if (_keys.TryGetValue(keyId, out SigningKey? found))
        {
            key = found;
            return true;
        }

        return false;
    }
}
