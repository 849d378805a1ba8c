/*
 * String helpers for translating resource keys, parsing hex into bytes and hashing with 32-bit
 * FNV-1a. ConfigKey uses that hash as its ID.
 */
namespace MivaRa.Extensions
{
    public static class StringExtensions
    {
        public static string Translate(this string key)
        {
            return TranslateExtension.Translate(key);
        }

        public static byte[] ToByteArray(this string hexString)
        {
            // Expects an even number of hex digits, two per byte, in either case: "0aFF" gives {
            // 0x0A, 0xFF }.
            var arr = new byte[hexString.Length >> 1];
            for (var i = 0; i < hexString.Length; i += 2)
            {
                arr[i >> 1] = System.Convert.ToByte(hexString.Substring(i, 2), 16);
            }

            return arr;
        }

        public static uint FNV1a(this string s)
        {
            const uint initial = 2166136261, prime = 16777619;

            var hash = initial;
            foreach (var c in s)
            {
                // Each UTF-16 char is XORed whole, not byte by byte, and the multiply wraps modulo
                // 2^32.
                hash ^= c;
                hash *= prime;
            }

            return hash;
        }
    }
}
