using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Runs nine checks, each identified by a short key. Keys sets the result order, and every key
    /// must also appear in Titles and in the switch in One.
    /// </summary>
    internal static class Hardening
    {
        private const string Advanced = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced";

        public static readonly string[] Keys = {
            "av","fw","wu","uac","crypt","ss","ext","rdp","logon"
        };

        public static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            { "av",     "Antivirus med realtidsbeskyttelse" },
            { "fw",     "Firewall" },
            { "wu",     "Windows-opdateringer" },
            { "uac",    "Brugerkontokontrol (UAC)" },
            { "crypt",  "Drevkryptering (BitLocker)" },
            { "ss",     "SmartScreen" },
            { "ext",    "Vis filtypenavne" },
            { "rdp",    "Fjernskrivebord" },
            { "logon",  "Adgangskode ved logon" }
        };

        // Windows Update-historikken (WUA COM) og enkelte WMI-forespørgsler kan hænge.
        // Alt kører derfor på en egen tråd med tidsgrænse - ét hængende tjek må aldrig
        // lade programmet hænge. COM-objekter som Shell.Application kræver en STA-tråd.
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr a, IntPtr b);

        /// <summary>
        /// Runs all checks on a background STA thread, because Shell.Application needs one, and
        /// waits at most 60 seconds. result is assigned only after every check has finished, so a
        /// timeout never returns partial results. Instead every check reports that it took too
        /// long, while the thread keeps running in the background.
        /// </summary>
        public static System.Collections.Generic.List<SecCheck> Run()
        {
            System.Collections.Generic.List<SecCheck> result = null;
            Thread t = new Thread(delegate()
            {
                result = Keys.Select(One).ToList();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            t.Join(TimeSpan.FromSeconds(60));
            return result ?? Keys.Select(k => new SecCheck { Key = k, Head = Titles[k], Text = "Tjekket tog for lang tid." }).ToList();
        }

        /// <summary>
        /// Any exception becomes an Info result carrying the exception message, so one failing
        /// check does not stop the others.
        /// </summary>
        private static SecCheck One(string key)
        {
            SecCheck c = new SecCheck { Key = key, Head = Titles[key] };
            try
            {
                switch (key)
                {
                    case "av":     Antivirus(c); break;
                    case "fw":     Firewall(c); break;
                    case "wu":     Updates(c); break;
                    case "uac":    Uac(c); break;
                    case "crypt":  Encryption(c); break;
                    case "ss":     SmartScreen(c); break;
                    case "ext":    Extensions(c); break;
                    case "rdp":    RemoteDesktop(c); break;
                    case "logon":  AutoLogon(c); break;
                }
            }
            catch (Exception ex)
            {
                c.State = Sev.Info;
                c.Text = "Kunne ikke tjekkes: " + ex.Message;
            }
            return c;
        }

        // Altid registrets 64-bits visning, også når processen kører som 32-bit.
        private static RegistryKey Hklm
        {
            get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }
        }

        private static object Reg(RegistryKey root, string path, string name)
        {
            // Returns null for a missing key or value. Callers use ?? to substitute the value
            // Windows assumes when the setting is absent.
            using (RegistryKey k = root.OpenSubKey(path)) return k == null ? null : k.GetValue(name);
        }

        private static void Open(SecCheck c, string label, string target, string args = null)
        {
            c.FixLabel = label;
            c.Fix = delegate { Process.Start(new ProcessStartInfo(target, args ?? "") { UseShellExecute = true }); };
        }

        private static List<Tuple<string, int>> Products(string cls)
        {
            List<Tuple<string, int>> ps = new List<Tuple<string, int>>();
            // root\SecurityCenter2 exists only on client editions of Windows. Where it is missing
            // the query throws; One catches that, and Firewall catches it locally.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                       "root\\SecurityCenter2", "SELECT displayName, productState FROM " + cls))
            foreach (ManagementObject o in s.Get())
                ps.Add(Tuple.Create((string)o["displayName"], Convert.ToInt32(o["productState"])));
            return ps;
        }

        // ---- Antivirus ------------------------------------------------------------------

        private static void Antivirus(SecCheck c)
        {
            Open(c, "Åbn", "windowsdefender://threat/");

            // [displayName, productState]. productState:
            //   bit 12-15 = 1: aktiv
            //   bit 4-7 != 0: forældede definitioner
            List<Tuple<string, int>> all = Products("AntiVirusProduct");
            // For example, 0x61100 gives (>>12)&0xF = 1, so the product counts as active. 0x60100
            // gives 0, so it does not.
            List<Tuple<string, int>> active = all.Where(p => ((p.Item2 >> 12) & 0xF) == 1).ToList();

            if (active.Count == 0)
            {
                c.State = Sev.Warn;
                c.Text = all.Count == 0
                    ? "Windows kender ikke noget antivirus på denne pc."
                    : "Intet antivirus er slået til. Slå Microsoft Defender til igen.";
                return;
            }
            // For example, 0x61110 gives (>>4)&0xF = 1, which means outdated definitions.
            List<Tuple<string, int>> old = active.Where(p => ((p.Item2 >> 4) & 0xF) != 0).ToList();
            c.State = old.Count > 0 ? Sev.Advice : Sev.Ok;
            c.Text = string.Join(", ", active.Select(p => p.Item1)) + (old.Count > 0
                    ? " er slået til, men har forældede definitioner."
                    : " er slået til.");
            // The shortcut stays only when there is something to act on.
            if (c.State == Sev.Ok) c.Fix = null;
        }

        // ---- Firewall -------------------------------------------------------------------

        private static void Firewall(SecCheck c)
        {
            Open(c, "Åbn", "windowsdefender://network/");

            List<Tuple<string, int>> active;
            try
            {
                // A failed WMI query only drops the third-party explanation; the registry check
                // still runs.
                active = Products("FirewallProduct").Where(p => ((p.Item2 >> 12) & 0xF) == 1).ToList();
            }
            catch (Exception) { active = new List<Tuple<string, int>>(); }

            List<string> off = new List<string>();
            foreach (Tuple<string, string> prof in new[] {
                Tuple.Create("StandardProfile", "private netværk"),
                Tuple.Create("PublicProfile", "offentlige netværk") })
                if (Convert.ToInt32(Reg(Hklm,
                        @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + prof.Item1,
                        "EnableFirewall") ?? 1) == 0) off.Add(prof.Item2);

            if (off.Count == 0) { c.State = Sev.Ok; c.Text = "Windows Firewall er slået til for både private og offentlige netværk."; c.Fix = null; return; }
            else if (active.Count > 0)
            {
                c.State = Sev.Ok;
                c.Text = string.Join(", ", active.Select(p => p.Item1)) + " er slået til."; c.Fix = null;
            }
            else
            {
                c.State = Sev.Warn;
                c.Text = "Windows Firewall er slået fra for " + string.Join(" og ", off) + ".";
            }
        }

        // ---- Windows Update -------------------------------------------------------------

        private static void Updates(SecCheck c)
        {
            Open(c, "Åbn", "ms-settings:windowsupdate");

            // WUA-historikken rummer alle installationsforsøg, også dem der er mislykkedes.
            // Den seneste gennemførte installation tæller som sidste opdatering.
            object session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
            object searcher = Call(session, "CreateUpdateSearcher");
            int total = (int)Call(searcher, "GetTotalHistoryCount");

            DateTime last = DateTime.MinValue;
            if (total > 0)
            {
                // QueryHistory takes a start index and a count. At most 100 entries are read, so a
                // successful install older than those is not seen.
                object hist = Call(searcher, "QueryHistory", 0, Math.Min(total, 100));   // de 100 seneste er nok
                int n = (int)Get(hist, "Count");
                for (int i = 0; i < n; i++)
                {
                    object e = Get(hist, "Item", i);
                    if ((int)Get(e, "Operation") != 1) continue;         // 1 = installation
                    if ((int)Get(e, "ResultCode") != 2) continue;        // 2 = gennemført
                    // The history date is converted to local time before it is compared with
                    // DateTime.Now.
                    DateTime d = ((DateTime)Get(e, "Date")).ToLocalTime();
                    if (d > last) last = d;
                }
            }

            if (last == DateTime.MinValue)
            {
                c.State = Sev.Advice;
                c.Text = "CoreShield kan ikke se, hvornår Windows sidst blev opdateret.";
                return;
            }
            // The age is truncated to whole days. For example, 45.9 days gives 45, which is Ok; 46
            // gives Advice; 91 gives Warn.
            int days = (int)(DateTime.Now - last).TotalDays;
            c.State = days > 90 ? Sev.Warn : (days > 45 ? Sev.Advice : Sev.Ok);
            c.Text = "Sidste opdatering blev installeret " + last.ToString("d. MMMM yyyy", new CultureInfo("da-DK"))
                   + (days == 0 ? " (i dag)." : " (" + days + (days == 1 ? " dag" : " dage") + " siden).")
                   + (c.State > Sev.Ok ? " Søg efter opdateringer." : "");
            if (c.State == Sev.Ok) c.Fix = null;
        }

        // ---- UAC ------------------------------------------------------------------------

        private static void Uac(SecCheck c)
        {
            Open(c, "Åbn", "UserAccountControlSettings.exe");
            // A missing EnableLUA value counts as 1, meaning UAC is on.
            int enabled = Convert.ToInt32(Reg(Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") ?? 1);
            if (enabled == 0)
            {
                c.State = Sev.Warn;
                c.Text = "Slået helt fra: alle programmer kan ændre Windows uden at spørge.";
                return;
            }
            // A missing value defaults to 5. Only 0, which elevates without asking, is flagged.
            int admin = Convert.ToInt32(Reg(Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin") ?? 5);
            if (admin == 0)
            {
                c.State = Sev.Advice;
                c.Text = "Spørger aldrig, før et program får administratorrettigheder.";
                return;
            }
            c.State = Sev.Ok;
            c.Fix = null;
            c.Text = "Slået til: Windows spørger, før et program får administratorrettigheder.";
        }

        // ---- Kryptering -----------------------------------------------------------------

        private static void Encryption(SecCheck c)
        {
            string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";

            Type shell = Type.GetTypeFromProgID("Shell.Application");
            object app  = Activator.CreateInstance(shell);
            object self = Get(Call(app, "NameSpace", drive + "\\"), "Self");
            object val  = Call(self, "ExtendedProperty", "System.Volume.BitLockerProtection");
            // A null value, meaning the property is unavailable, is treated as 0 (unknown) and
            // ends in the Info branch.
            int state   = val == null ? 0 : Convert.ToInt32(val);
            // 0 ukendt, 1 krypteret, 2 ikke krypteret, 3 krypterer, 4 dekrypterer,
            // 5 suspenderet, 6 låst

            Open(c, "Åbn", "control.exe", "/name Microsoft.BitLockerDriveEncryption");

            switch (state)
            {
                // Encrypting (3) and locked (6) both count as protected.
                case 1:
                case 3:
                case 6:
                    c.State = Sev.Ok; c.Fix = null;
                    c.Text = drive + " er krypteret – en stjålet pc afslører ikke dine filer.";
                    break;
                case 5:
                    c.State = Sev.Advice;
                    c.Text = "Krypteringen af " + drive + " er sat på pause.";
                    break;
                case 2:
                // Decrypting (4) counts as not encrypted.
                case 4:
                    c.State = Sev.Advice;
                    c.Text = drive + " er ikke krypteret. Slå BitLocker til, så en stjålet pc ikke afslører dine filer.";
                    break;
                default:
                    c.State = Sev.Info; c.Fix = null;
                    c.Text = "BitLocker findes ikke i denne udgave af Windows (fx Windows Home).";
                    break;
            }
        }

        // ---- SmartScreen ----------------------------------------------------------------

        private static void SmartScreen(SecCheck c)
        {
            Open(c, "Åbn", "windowsdefender://appbrowser/");
            object policy = Reg(Hklm, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen");
            object shell  = Reg(Hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled");
            // SmartScreen counts as off if either the policy value is 0 or the Explorer value is
            // "Off". Anything else, including both values being absent, counts as on.
            if ((policy != null && Convert.ToInt32(policy) == 0) ||
                string.Equals(shell as string, "Off", StringComparison.OrdinalIgnoreCase))
            {
                c.State = Sev.Warn;
                c.Text = "Slået fra: Windows advarer ikke, før du starter ukendte programmer fra internettet.";
                return;
            }
            c.State = Sev.Ok;
            c.Fix = null;
            c.Text = "Slået til: Windows advarer, før du starter ukendte programmer fra internettet.";
        }

        // ---- Filendelser ----------------------------------------------------------------

        private static void Extensions(SecCheck c)
        {
            // A missing value counts as 1, which means extensions are hidden.
            int hide = Convert.ToInt32(Reg(Registry.CurrentUser, Advanced, "HideFileExt") ?? 1);
            if (hide == 0)
            {
                c.State = Sev.Ok;
                c.Text = "Stifinder viser filtypenavne, så \"faktura.pdf.exe\" ikke kan forklæde sig som en PDF.";
                return;
            }
            c.State = Sev.Advice;
            c.Text = "Stifinder skjuler filtypenavne: \"faktura.pdf.exe\" vises som \"faktura.pdf\". CoreShield kan rette det.";
            c.FixLabel = "Ret";
            // Writes the current user's setting. CreateSubKey also creates the key if it is
            // absent.
            c.Fix = delegate
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Advanced))
                    k.SetValue("HideFileExt", 0, RegistryValueKind.DWord);
                // Tells the shell that associations changed, so open Explorer windows pick up the
                // new setting.
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);   // SHCNE_ASSOCCHANGED
            };
        }

        // ---- Fjernskrivebord ------------------------------------------------------------

        private static void RemoteDesktop(SecCheck c)
        {
            Open(c, "Åbn", "ms-settings:remotedesktop");
            // A missing value counts as 1, which means connections are denied.
            int deny = Convert.ToInt32(Reg(Hklm, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") ?? 1);
            if (deny == 0)
            {
                c.State = Sev.Advice;
                c.Text = "Slået til: andre kan logge på pc'en over netværket. Slå det fra, hvis du ikke bruger det.";
                return;
            }
            c.State = Sev.Ok;
            c.Fix = null;
            c.Text = "Slået fra: ingen kan logge på pc'en over netværket.";
        }

        // ---- Automatisk logon -----------------------------------------------------------

        private static void AutoLogon(SecCheck c)
        {
            string k = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
            object auto = Reg(Hklm, k, "AutoAdminLogon");
            // AutoAdminLogon is stored as a string, and only exactly "1" counts as automatic
            // logon.
            if (auto as string == "1")
            {
                // Only the presence of DefaultPassword is checked; its content is never read.
                bool clear = Reg(Hklm, k, "DefaultPassword") != null;
                c.State = clear ? Sev.Warn : Sev.Advice;
                c.Text = "Windows logger automatisk på uden adgangskode" + (clear ? ", og adgangskoden står ukrypteret i registreringsdatabasen." : ".");
                // Open is called only on this path, so the Ok result has no shortcut.
                Open(c, "Åbn", "netplwiz.exe");
                return;
            }
            c.State = Sev.Ok;
            c.Text = "Windows beder om adgangskode, PIN eller Windows Hello, når du logger på.";
        }

        // ---- COM-hjælpere ---------------------------------------------------------------

        private static object Get(object o, string name, params object[] args)
        {
            // COM objects are used late-bound through reflection, so member names are checked only
            // at run time.
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args);
        }

        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
        }
    }
}
