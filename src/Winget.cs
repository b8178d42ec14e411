using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DranoNia.CoreShield {
    internal static class Winget {
        /// <summary>
        /// winget exit codes as signed ints; the unchecked cast keeps the HRESULT bit pattern so it
        /// compares equal to Process.ExitCode.
        /// </summary>
        const int NoUpgrade  = unchecked((int)0x8A15002B); // appen om opdateret (eller nyere end i kataloget)
        const int NotInstalled = unchecked((int)0x8A150014);
        const int NoPackage  = unchecked((int)0x8A150010);

        // Ingen administrator herfra – det bliver Windows' og winget' eget spørgsmål
        public static string Exe {
            get {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        @"Microsoft\WindowsApps\winget.exe");
                // Null means winget is absent for this user; every caller must check before
                // starting a process.
                return File.Exists(p) ? p : null;
            }
        }

        public static Tuple<bool, string> Upgrade(string id) {
            if (Exe == null) return Tuple.Create(false, "winget findes ikke på pc'en (kræver App Installer fra Microsoft Store)");
            // Quotes are stripped and trailing backslashes trimmed so the id cannot close the
            // quoted argument or escape its closing quote.
            var psi = new ProcessStartInfo(Exe, "upgrade --id \"" + (id ?? "").Replace("\"", "").TrimEnd('\\') + "\" -e --silent"
                + " --accept-package-agreements --accept-source-agreements --disable-interactivity") {
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            using (var proc = Process.Start(psi)) {
                // Both pipes are drained without awaiting, so a full pipe cannot block winget and
                // a winget that never exits still reaches the timeout below.
                proc.StandardOutput.ReadToEndAsync();   // tøm bufferen i baggrunden
                proc.StandardError.ReadToEndAsync();
                // Waits up to 20 minutes (20 * 60 * 1000 ms); on timeout the process is killed and
                // the kill failure ignored.
                if (!proc.WaitForExit(20 * 60 * 1000)) {
                    try { proc.Kill(); } catch (Exception) { }
                    return Tuple.Create(false, "tog for lang tid");
                }
                if (proc.ExitCode == 0)        return Tuple.Create(true,  "opdateret");
                // Already up to date counts as success, not as an error.
                if (proc.ExitCode == NoUpgrade) return Tuple.Create(true,  "har allerede den nyeste version i winget");
                if (proc.ExitCode == NotInstalled || proc.ExitCode == NoPackage)
                    return Tuple.Create(false, "winget genkender ikke den installerede udgave – brug Hent opdatering");
                return Tuple.Create(false, "fejl 0x" + proc.ExitCode.ToString("X8"));
            }
        }

        // Flere programmer med ét spørgsmål om administrator: programmet selv kører dem med /winget.
        public static bool UpgradeElevated(List<string> ids, out string error) {
            error = null;
            if (Exe == null) { error = "winget findes ikke på pc'en"; return false; }
            // Base64 keeps every id a single command-line argument.
            var arg = "/winget " + string.Join(" ", ids.Select(id => Convert.ToBase64String(Encoding.UTF8.GetBytes(id ?? ""))));
            try {
                using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, arg) { Verb = "runas", UseShellExecute = true })) {
                    p.WaitForExit();
                    if (p.ExitCode != 0) { error = "winget kunne ikke opdatere alle programmerne"; return false; }
                    return true;
                }
            } catch (Win32Exception) { error = "annulleret"; return false; }
        }

        /// <summary>
        /// The elevated /winget mode: a[1..] are the base64 ids. 0 = all updated, 1 = one or more
        /// failed, 2 = arguments not recognised.
        /// </summary>
        public static int Apply(string[] a) {
            List<string> ids;
            try { ids = a.Skip(1).Select(x => Encoding.UTF8.GetString(Convert.FromBase64String(x))).ToList(); }
            catch (FormatException) { return 2; }
            if (ids.Count == 0) return 2;
            // Every id is tried, also after one fails.
            return ids.Select(Upgrade).ToList().All(r => r.Item1) ? 0 : 1;
        }
    }
}
