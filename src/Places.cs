/*
 * Resolves the user folders the quick scan starts from: Downloads from the registry with a
 * fallback under the profile, and the others through Environment.GetFolderPath.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    static class Places
    {
        /// <summary>Windows' egne Downloads-mappe — den kan være flyttet hen, hvor brugeren har den.</summary>
        public static string Downloads
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                    {
                        // The value stored under that GUID name is read. A missing key, a missing
                        // value or a non-string value falls through to the default path below.
                        string p = k == null ? null : k.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
                        if (!string.IsNullOrEmpty(p)) return Environment.ExpandEnvironmentVariables(p);
                    }
                }
                catch { }
                // Also used when reading the registry throws. It gives the Downloads folder inside
                // the user profile.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        /// <summary>
        /// GetFolderPath returns an empty string when a folder is unavailable, and QuickRoots
        /// removes such entries.
        /// </summary>
        public static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

        public static string OutlookAttachments
        {
            get
            {
                // Built without checking that the folder exists, so callers must cope with a path
                // that is not there.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\INetCache\Content.Outlook");
            }
        }


        /// <summary>Programmer, der starter med Windows — den personlige mappe (Start-menuens Startup-mappe).</summary>
        public static string Startup { get { return Environment.GetFolderPath(Environment.SpecialFolder.Startup); } }

        /// <summary>Programmer, der starter med Windows for alle brugere.</summary>
        public static string CommonStartup { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup); } }
    }
}
