using Microsoft.Win32;
using System;

namespace Ixvanix.Common.Misc
{
    public static class OsVersionInfo
    {
        /// <summary>
        /// Environment.OSVersion reports 6.2 on Windows 10 to an app without a compatibility
        /// manifest, so the major version is read from the registry (Windows 10 and 11 give 10).
        /// </summary>
        public static bool IsWindow10OrLater()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            var major = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null);
            return major is int value && value >= 10;
        }
    }
}
