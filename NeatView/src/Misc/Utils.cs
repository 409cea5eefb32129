/*
 * Small helpers for reflection construction, MD5 hex hashing, and measuring a zero-terminated
 * buffer of 16-bit units.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Misc
{
    public static class Utils
    {
        public static T Instantiate<T>(Type type, params object[] par) where T : class
        {
            System.Reflection.BindingFlags w =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;
            System.Globalization.CultureInfo c = null;
            // The NonPublic flag lets private and internal constructors run, and the arguments in
            // par choose the overload. The result is null when the new object is not a T.
            object obj = Activator.CreateInstance(type, w, null, par, c);
            return obj as T;
        }

        public static string CalculateMd5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte, so the 16-byte digest becomes 32
                // characters.
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads 16-bit units until one is zero and returns the byte length without the terminator:
        /// for "ab\0", i stops at 2 and the result is 4.
        /// </summary>
        public static int GetByteArrayLength(IntPtr ptr)
        {
            int i = 0;
            while (System.Runtime.InteropServices.Marshal.ReadInt16(ptr, i * 2) != 0) i++;
            return i * 2;
        }
    }
}
