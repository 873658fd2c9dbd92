/*
 * An interface exposing a string Identifier, and a 32-bit FNV-1a string hasher.
 */
namespace NorvoZo
{
    interface IIdentifiable
    {
        string Identifier { get; }
    }
}

internal sealed class Fnv1aHasher
{
    // Compute the FNV-1a hash for a given string.
    internal static uint ComputeStringHash(string s)
    {
        // Null gives 0, while an empty string gives the unchanged basis; each step XORs a whole
        // UTF-16 char, not single bytes.
        uint hash = 0;

        if (s != null)
        {
            hash = 0x811C9DC5;
            for (int i = 0; i < s.Length; i++)
            {
                hash = ((uint)s[i] ^ hash) * 16777619;
            }
        }
        return hash;
    }
}
