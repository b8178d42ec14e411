using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Windows' systembeskyttelse (gendannelsespunkter): om den er slået til for systemdrevet, og
    /// et nyt punkt gennem WMI (root\default, SystemRestore) i en kopi af programmet, der kører
    /// som administrator.
    /// </summary>
    static class Restore
    {
        // Systembeskyttelsens liste over beskyttede drev, fx "\\?\Volume{…}\:(C%3A)".
        const string Clients = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
        const string SystemRestore = "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}";

        /// <summary>Whether restore points are on for the system drive; null when that can't be read.</summary>
        public static bool? Protected()
        {
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Clients))
                {
                    if (k == null) return null;
                    // Uden listen er intet drev beskyttet.
                    string drive = "(" + Environment.GetEnvironmentVariable("SystemDrive").Replace(":", "%3A") + ")";
                    return ((k.GetValue(SystemRestore) as string[]) ?? new string[0]).Any(v => v.IndexOf(drive, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Starts this program as administrator with /restorepoint and waits for it. False when the
        /// user declines the UAC prompt or the point could not be made.
        /// </summary>
        public static bool Elevated()
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "/restorepoint")
                    { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Win32Exception) { return false; }   // brugeren afviste
        }

        /// <summary>
        /// The /restorepoint mode: creates the point. Exit codes: 0 = done (Windows makes at most one
        /// a day and keeps today's), 1 = it failed.
        /// </summary>
        public static int Apply(string[] a)
        {
            try
            {
                using (var sr = new ManagementClass(@"\\.\root\default", "SystemRestore", null))
                {
                    ManagementBaseObject inp = sr.GetMethodParameters("CreateRestorePoint");
                    inp["Description"] = "CoreShield";
                    inp["RestorePointType"] = 0;     // APPLICATION_INSTALL, som Checkpoint-Computer
                    inp["EventType"] = 100;          // BEGIN_SYSTEM_CHANGE
                    return Convert.ToInt32(sr.InvokeMethod("CreateRestorePoint", inp, null)["ReturnValue"]) == 0 ? 0 : 1;
                }
            }
            catch (Exception) { return 1; }
        }
    }
}
