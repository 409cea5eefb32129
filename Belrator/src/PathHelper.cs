using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ixvanix.Common.Helpers
{
    /// <summary>
    /// File paths given on the command line, by drag and drop or by another instance, and the
    /// .belrator file association of the current user.
    /// </summary>
    public static class PathHelper
    {
        private const string Extension = ".belrator";
        private const string ProgId = "Belrator.NotesFile";
        private const string ClassesKey = @"Software\Classes\";

        /// <summary>
        /// Opens .belrator files with this exe, for the current user only (no admin rights needed).
        /// </summary>
        public static void RegisterFileAssociations()
        {
            var exePath = (Assembly.GetEntryAssembly() ?? typeof(PathHelper).Assembly).Location;
            using (var extKey = Registry.CurrentUser.CreateSubKey(ClassesKey + Extension))
            {
                extKey.SetValue(string.Empty, ProgId);
            }

            using (var progIdKey = Registry.CurrentUser.CreateSubKey(ClassesKey + ProgId))
            {
                progIdKey.SetValue(string.Empty, "Belrator notes");
                using (var iconKey = progIdKey.CreateSubKey("DefaultIcon"))
                {
                    iconKey.SetValue(string.Empty, $"\"{exePath}\",0");
                }

                using (var commandKey = progIdKey.CreateSubKey(@"shell\open\command"))
                {
                    commandKey.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
                }
            }

            NotifyShell();
        }

        public static void RemoveFileAssociations()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + Extension, false);
            Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + ProgId, false);
            NotifyShell();
        }

        /// <summary>
        /// A path given relative to this process's working folder, made to stand on its own, so
        /// the running instance (with its own working folder) can open it. Null stays null.
        /// </summary>
        public static string MakeRelative(string path)
        {
            return NormalizePath(path);
        }

        /// <summary>
        /// The full path of a file path as typed or passed (quotes and spaces around it removed);
        /// null for an empty one.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return Path.GetFullPath(path.Trim().Trim('"'));
        }

        // Explorer caches file associations until told they changed.
        private static void NotifyShell()
        {
            SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    }
}
