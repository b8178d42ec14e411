using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    /// <summary>En app der har brugt kameraet eller mikrofonen — og om den bruger dem nu.</summary>
    class DeviceUse
    {
        public string Key;                 // appens pakke eller sti
        public string Name, Path;
        public DateTime? CamLast, MicLast; // sidste gang den brugte det (null = ukendt)
        public bool CamNow, MicNow;        // bruger den det lige nu
        /// <summary>
        /// Computed from the two live flags only; the last-use times do not affect it.
        /// </summary>
        public bool InUse { get { return CamNow || MicNow; } }

        const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

        /// <summary>
        /// The apps that used the camera or microphone, from Windows' consent store (HKCU and HKLM):
        /// one row per app, those in use now first, then the most recent.
        /// </summary>
        public static List<DeviceUse> Load()
        {
            var apps = new Dictionary<string, DeviceUse>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (var cam in new[] { true, false })
                    try
                    {
                        using (var k = root.OpenSubKey(Store + (cam ? "webcam" : "microphone")))
                        {
                            if (k == null) continue;
                            foreach (var sub in k.GetSubKeyNames())
                            {
                                if (!sub.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase)) { Read(apps, k, sub, sub, cam); continue; }
                                // Programmer uden pakke står under deres sti, med # for \.
                                using (var np = k.OpenSubKey(sub))
                                    foreach (var p in np.GetSubKeyNames()) Read(apps, np, p, p.Replace('#', '\\'), cam);
                            }
                        }
                    }
                    catch (Exception) { }
            return apps.Values.OrderByDescending(u => u.InUse)
                .ThenByDescending(u => new[] { u.CamLast, u.MicLast }.Max()).ToList();
        }

        // LastUsedTimeStart/-Stop er FILETIME; i brug lige nu, når den er startet og ikke stoppet.
        static void Read(Dictionary<string, DeviceUse> apps, RegistryKey parent, string sub, string key, bool cam)
        {
            try
            {
                long start, stop;
                using (var k = parent.OpenSubKey(sub))
                {
                    start = Convert.ToInt64(k.GetValue("LastUsedTimeStart", 0L));
                    stop = Convert.ToInt64(k.GetValue("LastUsedTimeStop", 0L));
                }
                if (start <= 0 && stop <= 0) return;   // har lov, men har aldrig brugt det
                bool path = key.Contains("\\");
                DeviceUse u;
                if (!apps.TryGetValue(key, out u))
                    apps[key] = u = new DeviceUse { Key = key, Path = path ? key : null,
                        Name = path ? System.IO.Path.GetFileNameWithoutExtension(key.Substring(key.LastIndexOf('\\') + 1)) : key.Split('_')[0] };
                DateTime? last = DateTime.FromFileTime(stop > 0 ? stop : start);
                bool now = start > 0 && stop == 0;
                if (cam) { if (u.CamLast == null || last > u.CamLast) u.CamLast = last; u.CamNow |= now; }
                else { if (u.MicLast == null || last > u.MicLast) u.MicLast = last; u.MicNow |= now; }
            }
            catch (Exception) { }
        }
    }
}
