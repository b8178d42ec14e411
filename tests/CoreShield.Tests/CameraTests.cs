using System;
using Microsoft.Win32;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class CameraTests
    {
        const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

        static void Used(RegistryKey root, string sub, DateTime start, DateTime? stop)
        {
            using (var k = root.CreateSubKey(Store + sub))
            {
                k.SetValue("Value", "Allow");
                k.SetValue("LastUsedTimeStart", start.ToFileTime(), RegistryValueKind.QWord);
                k.SetValue("LastUsedTimeStop", stop.HasValue ? stop.Value.ToFileTime() : 0L, RegistryValueKind.QWord);
            }
        }

        [Fact]
        public void ConsentStoreGivesUsesMergedPerApp()
        {
            // Only HKLM (in the scratch folder) is written; the reader takes HKCU the same way.
            var lm = Registry.LocalMachine;
            var t = new DateTime(2026, 11, 5, 9, 0, 0);
            Used(lm, @"webcam\Microsoft.WindowsCamera_8wekyb3d8bbwe", t, t.AddMinutes(5));
            Used(lm, @"webcam\NonPackaged\C:#Program Files#Zoom#bin#Zoom.exe", t.AddHours(2), null);
            Used(lm, @"microphone\NonPackaged\C:#Program Files#Zoom#bin#Zoom.exe", t, t.AddHours(1));
            using (var k = lm.CreateSubKey(Store + @"microphone\NonPackaged\C:#Spil#spil.exe"))
                k.SetValue("Value", "Allow");   // allowed, never used

            var uses = DeviceUse.Load();

            Assert.Equal(2, uses.Count);
            var zoom = uses[0];   // in use now comes first
            // Mono's registry keeps key names in lower case.
            Assert.Equal(@"C:\Program Files\Zoom\bin\Zoom.exe", zoom.Path, ignoreCase: true);
            Assert.Equal("Zoom", zoom.Name, ignoreCase: true);
            Assert.True(zoom.CamNow);
            Assert.False(zoom.MicNow);
            Assert.Equal(t.AddHours(2), zoom.CamLast);
            Assert.Equal(t.AddHours(1), zoom.MicLast);
            var camera = uses[1];
            Assert.Equal("Microsoft.WindowsCamera", camera.Name, ignoreCase: true);
            Assert.Equal("Microsoft.WindowsCamera_8wekyb3d8bbwe", camera.Key, ignoreCase: true);
            Assert.Null(camera.Path);
            Assert.False(camera.InUse);
            Assert.Equal(t.AddMinutes(5), camera.CamLast);
            Assert.Null(camera.MicLast);
        }
    }
}
