/*
 * Hashes a string by XOR-ing each UTF-16 char into the running value and then multiplying, with
 * unchecked wraparound; null yields zero.
 */
namespace App
{
    internal sealed class StringHasher
    {
        internal static uint ComputeHash(string text)
        {
            unchecked
            {
                uint result = default(uint);
                if (text != null)
                {
                    result = 2166136261u;
                    for (int i = 0; i < text.Length; i++)
                    {
                        result = (text[i] ^ result) * 16777619u;
                    }
                }
                return result;
            }
        }
    }
}
