/*
 * Turns text into numbers and numbers into text: an MD5-derived int for a string, and a string
 * built from an array of character codes.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class StringUtils
    {
        /// <summary>
        /// Obtains Int value from Md5 Hash.
        /// </summary>
        /// <param name="input">Input string to convert to Md5 Hash. </param>
        /// <returns></returns>
        public static int IntFromMd5Hash(string input)
        {
            //Usage to get Int.Max unique id.

            var md5 = MD5.Create();

            var inputBytes = Encoding.ASCII.GetBytes(input);
            var hash = md5.ComputeHash(inputBytes);
            var sb = new StringBuilder();

            if (hash.Length < 4) return 0;

            // Only the last four of the sixteen digest bytes are used, written as eight hex
            // digits; int.Parse reads them as a 32-bit two's-complement value, so "FFFFFFFF" gives
            // -1 and "7FFFFFFF" gives int.MaxValue.
            for (var i = hash.Length - 4; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return int.Parse(sb.ToString(), NumberStyles.HexNumber);
        }

        public static string ConvertASCIIToString(ushort[]values)
        {
            var result = String.Empty; 
            if (values.Length > 0)
            {
                foreach (var v in values)
                {
                    // ConvertFromUtf32 throws for codes in the surrogate range 0xD800 to 0xDFFF.
                    result += Char.ConvertFromUtf32(v);
                }
            }
            // NULs are stripped and the result trimmed only when a NUL is present, so {72, 105, 0,
            // 0} gives "Hi".
            if (result.Contains("\0"))
            {
                result = result.Replace("\0", "").Trim();
            }
            return result;
        }
    }
}
