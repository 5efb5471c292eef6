/*
 * Turns local column values into the text they travel as and turns hex text back into bytes.
 * StringToByteArray undoes the byte[] branch of GetStringOf.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SyncClientService.Helpers
{
    public static class Culture
    {
        // The text a local value travels as: "." decimals, dates as Firebird reads them back, BLOBs as hex.
        public static string GetStringOf(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return null;
                case DateTime date:
                    return date.ToString("yyyy-MM-dd HH:mm:ss.ffff", CultureInfo.InvariantCulture);
                case byte[] bytes:
                    // Each byte becomes two uppercase hex digits, so {0x89, 0xAB} becomes "89AB".
                    // An empty array gives an empty string, not null.
                    return string.Concat(bytes.Select(b => b.ToString("X2")));
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static byte[] StringToByteArray(string hex)
        {
            // Reads the text as pairs of digits, so a single trailing digit is ignored. Null stays
            // null.
            return hex == null
                ? null
                : Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
