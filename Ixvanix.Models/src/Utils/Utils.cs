/*
 * Two static helpers: an MD5 hash of a string as uppercase hex, and reading an embedded text
 * resource from an assembly.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Ixvanix.Models.Utils
{
    public static class Utils
    {
        /// <summary>
        /// https://stackoverflow.com/a/24031467
        /// </summary>
        public static string CalculateMd5Hash(string input)
        {
            MD5 md5 = MD5.Create();
            // The input is encoded as UTF-8 before hashing, so the same text always yields the
            // same 16-byte hash.
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // X2 writes each byte as two uppercase hex digits, for example 10 as 0A, giving a
                // 32-character string.
                sb.Append(hash[i].ToString("X2"));
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// https://stackoverflow.com/a/3314213
        /// </summary>
        public static string? GetTextResource(string resourceName, Assembly assembly = null)
        {
            // The default is the assembly that holds this Utils class.
            if(assembly == null)
                assembly = Assembly.GetExecutingAssembly();          

            Stream? stream = assembly.GetManifestResourceStream(resourceName);

            if (stream != null)
            {
                string result = new StreamReader(stream).ReadToEnd();
                stream.Close();
                
                return result;
            }

            // A missing resource name yields null rather than an exception.
            return null;
        }
    }
}
