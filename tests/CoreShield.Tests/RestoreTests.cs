/*
 * Checks Restore.Protected against the SPP Clients key in the 64-bit HKLM view, with the system
 * drive set to C:. It expects null without the key, false with the key but no value, and true when
 * a multi-string entry names C:.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class RestoreTests
    {
        [Theory]
        [InlineData(false, null, null)]
        [InlineData(true, null, false)]
        [InlineData(true, @"\\?\Volume{1}\:(D%3A)|\\?\Volume{2}\:(C%3A)", true)]
        public void ProtectedReadsWhetherTheSystemDriveIsInSystemRestoresList(bool key, string drives, bool? expected)
        {
            const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
            Environment.SetEnvironmentVariable("SystemDrive", "C:");
            var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Passing false means no exception when the key is already absent.
            hklm.DeleteSubKeyTree(path, false);
            if (key)
                using (var k = hklm.CreateSubKey(path))
                    if (drives != null) k.SetValue("{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}", drives.Split('|'), RegistryValueKind.MultiString);
            Assert.Equal(expected, Restore.Protected());
        }
    }
}
