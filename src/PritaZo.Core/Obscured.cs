/*
 * Recovers UTF-8 text from embedded bytes by XORing each byte with a keystream derived from the
 * seed and the byte's position.
 */
using System.Text;

namespace PritaZo.Core;

internal static class Obscured
{
    public static string Decode(ReadOnlySpan<byte> data, uint seed)
    {
        var result = new byte[data.Length];
        var state = seed;
        for (var index = 0; index < data.Length; index++)
        {
            // Three xorshift steps advance the state before every byte, so one seed always yields
            // the same keystream; index * 31 + 7 is truncated to a byte.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            result[index] = (byte)(data[index] ^ (byte)(state >> 8) ^ (byte)(index * 31 + 7));
        }
        return Encoding.UTF8.GetString(result);
    }
}
