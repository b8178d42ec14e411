using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Brugerens indstillinger. Gemmes straks i Engine.Folder ved hver ændring; alt går gennem
    /// samme lås, så vagtens timertråd kan læse dem samtidig med vinduet.
    /// </summary>
    static class Settings
    {
        static readonly object gate = new object();
        static Dictionary<string, object> values;

        static string File { get { return Path.Combine(Engine.Folder, "settings.json"); } }

        /// <summary>Kaldes under låsen; filen læses første gang.</summary>
        static Dictionary<string, object> Values()
        {
            if (values == null)
            {
                try { values = Engine.Serializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(File, Encoding.UTF8)); }
                catch (Exception) { }
                if (values == null) values = new Dictionary<string, object>();
            }
            return values;
        }

        static T Get<T>(string key, T fallback)
        {
            lock (gate)
            {
                object v;
                if (!Values().TryGetValue(key, out v) || v == null) return fallback;
                try { return (T)Engine.Serializer().ConvertToType(v, typeof(T)); } catch (Exception) { return fallback; }
            }
        }

        static void Set(string key, object value)
        {
            lock (gate)
            {
                Values()[key] = value;
                Directory.CreateDirectory(Engine.Folder);
                System.IO.File.WriteAllText(File, Engine.Serializer().Serialize(values), new UTF8Encoding(false));
            }
        }

        public static bool Realtime { get { return Get("Realtime", true); } set { Set("Realtime", value); } }
        public static bool Usb { get { return Get("Usb", true); } set { Set("Usb", value); } }
        public static bool AutoQuarantine { get { return Get("AutoQuarantine", false); } set { Set("AutoQuarantine", value); } }
        /// <summary>"fra", "dagligt" eller "ugentligt".</summary>
        public static string Schedule { get { return Get("Schedule", "fra"); } set { Set("Schedule", value); } }
        public static int ScheduleHour { get { return Get("ScheduleHour", 12); } set { Set("ScheduleHour", value); } }
        public static DateTime LastScheduled
        {
            get { return new DateTime(Get("LastScheduled", 0L), DateTimeKind.Local); }
            set { Set("LastScheduled", value.Ticks); }
        }
        public static bool OutlookAttachments { get { return Get("OutlookAttachments", false); } set { Set("OutlookAttachments", value); } }
        public static bool Ransom { get { return Get("Ransom", false); } set { Set("Ransom", value); } }
        /// <summary>En kopi; ændringer gemmes ved at skrive hele listen tilbage.</summary>
        public static List<string> RansomAllowed { get { return new List<string>(Get("RansomAllowed", new List<string>())); } set { Set("RansomAllowed", value.ToList()); } }
        public static bool Community { get { return Get("Community", false); } set { Set("Community", value); } }
        public static bool Heartbeat { get { return Get("Heartbeat", false); } set { Set("Heartbeat", value); } }
        public static bool Tray { get { return Get("Tray", true); } set { Set("Tray", value); } }
        public static bool MailWatch { get { return Get("MailWatch", false); } set { Set("MailWatch", value); } }
        public static bool MailMove { get { return Get("MailMove", false); } set { Set("MailMove", value); } }

        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run", RunName = "CoreShield";

        /// <summary>Run-værdien i HKCU; programmet startes skjult i bakken derfra.</summary>
        public static bool StartWithWindows
        {
            get
            {
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run)) return k != null && k.GetValue(RunName) != null; }
                catch (Exception) { return false; }
            }
            set
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run))
                    if (value) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\" /hidden");
                    else k.DeleteValue(RunName, false);
            }
        }
    }
}
