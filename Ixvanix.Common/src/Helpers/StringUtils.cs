/*
 * String helpers for hashing, truncating decimals, URL encoding, filtering characters, checking
 * case, extracting text from HTML and parsing to nullable value types. The methods are independent
 * and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HtmlAgilityPack;
using System.Web;

namespace Ixvanix.Common.Helpers
{
    public static class StringUtils
    {
        public static string CreateMd5(string input)
        {
            // Use input string to calculate MD5 hash
            using (var md5 = MD5.Create())
            {
                // Encoding.ASCII turns characters outside ASCII into '?', so different non-ASCII
                // characters hash the same.
                var inputBytes = Encoding.ASCII.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                var sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // X2 gives two uppercase hex digits per byte, so the 16-byte hash becomes 32
                    // characters.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        public static byte[] Sha256Hash(string value)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
        }

        /// <summary>
        /// Truncates rather than rounds: "12.3456" with 2 gives "12.34", and with 0 gives "12.",
        /// which TrimEnd turns into "12". Null places, no dot, or few enough digits return the
        /// input unchanged.
        /// </summary>
        public static string LimitDecimals(string value, int? decimalPlaces)
        {
            if (decimalPlaces == null)
                return value;
            if (string.IsNullOrEmpty(value) || !value.Contains("."))
                return value;

            var parts = value.Split('.');
            if (parts[1].Length <= decimalPlaces)
                return value;
            return (parts[0] + "." + parts[1].Substring(0, decimalPlaces.Value)).TrimEnd('.');
        }

        public static decimal LimitDecimals(decimal value, int? decimalPlaces)
        {
            // Round-trips through the invariant string form so the dot split applies; 1.239m with
            // 2 gives 1.23.
            return decimal.Parse(LimitDecimals(value.ToString(CultureInfo.InvariantCulture), decimalPlaces), CultureInfo.InvariantCulture);
        }

        public static string UpperCaseUrlEncode(this string s)
        {
            var temp = System.Web.HttpUtility.UrlEncode(s).ToCharArray();
            // HttpUtility.UrlEncode writes lowercase hex such as %2f. This loop uppercases the two
            // characters after each %, and it stops two short of the end so that i + 2 stays in
            // range.
            for (int i = 0; i < temp.Length - 2; i++)
            {
                if (temp[i] == '%')
                {
                    temp[i + 1] = char.ToUpper(temp[i + 1]);
                    temp[i + 2] = char.ToUpper(temp[i + 2]);
                }
            }

            // UrlEncode leaves ( ) ! unescaped and writes spaces as +, so they are escaped here; a
            // literal + was already encoded as %2B above.
            var dictionary = new Dictionary<string, string>
            {
                { "+", "%20" },
                { "(", "%28" },
                { ")", "%29" },
                { "!", "%21" }
            };
            var builder = new StringBuilder(new string(temp));
            foreach (var key in dictionary.Keys)
            {
                builder.Replace(key, dictionary[key]);
            }

            return builder.ToString();
        }

        public static string RemoveSpecialCharacters(this string str)
        {
            var sb = new StringBuilder();
            // Keeps only ASCII letters, digits, dot, underscore and hyphen; "a b/c.txt" gives
            // "abc.txt".
            foreach (var c in str.Where(c => c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c == '.' || c == '_' || c == '-'))
                sb.Append(c);
            return sb.ToString();
        }

        public static bool IsAllUpper(this string input)
        {
            // Non-letters are skipped, so "AB1" and the empty string both count as upper case.
            for (int i = 0; i < input.Length; i++)
            {
                if (Char.IsLetter(input[i]) && !Char.IsUpper(input[i]))
                    return false;
            }
            return true;
        }

        public static bool EqualsCaseInsensitive(this string thisString, string compareString)
        {
            return String.Equals(thisString, compareString, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool ContainsCaseInsensitive(this string source, string toCheck)
        {
            // A null source gives a null index, and comparing that null with 0 gives false.
            return source?.IndexOf(toCheck, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public static bool IsJsonArray(this string input)
        {
            // Checks only the first and last characters, so surrounding whitespace makes the
            // result false.
            return input.StartsWith("[") && input.EndsWith("]");
        }

        public static string GetHtmlSafeString(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            string html = "<html><body>" + input + "</body></html>";
            HtmlDocument htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(html);
            // InnerText keeps the text and drops the markup, so "<b>hi</b>" gives "hi".
            return htmlDoc.DocumentNode.InnerText;
        }

        public static T? ToNullable<T>(this string s)
            where T : struct
        {
            T? result = new T?();
            try
            {
                // Empty, whitespace-only or unconvertible input yields null, because the catch
                // swallows converter errors; "42" as int gives 42, and "abc" gives null.
                if (!string.IsNullOrEmpty(s) && s.Trim().Length > 0)
                {
                    System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                    result = (T)tc.ConvertFrom(s);
                }
            }
            catch { }
            return result;
        }
    }
}
