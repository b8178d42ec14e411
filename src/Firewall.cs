using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DranoNia.CoreShield
{
    // ============================================================================================
    //  Firewall blocks. These are the ordinary Windows Firewall rules CoreShield adds – managed
    //  through COM object HNetCfg.FwPolicy2 – so they appear under "Windows Defender Firewall →
    //  Advanced settings → Inbound/Outbound rules", can be switched off there, and survive a
    //  restart. CoreShield's own rules are grouped "CoreShield", so a restore wipes only its own.
    // ============================================================================================
    internal static class Firewall
    {
        public const string Group = "CoreShield";

        private const int In = 1, Out = 2;   // NET_FW_RULE_DIR
        private const int Block = 0;         // NET_FW_ACTION

        /// <summary>
        /// Creates a fresh late-bound firewall policy object on every call, so each operation sees
        /// the current rule set.
        /// </summary>
        private static object Policy() => Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

        private static object Get(object o, string prop, params object[] args) =>
            o.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, o, args);

        private static void Set(object o, string prop, object value) =>
            o.GetType().InvokeMember(prop, BindingFlags.SetProperty, null, o, new[] { value });

        // Is the firewall switched on at all? Checks the active profiles only – domain/private/public.
        // Any failure talking to the firewall gives null.
        public static bool? Enabled()
        {
            try
            {
                // CurrentProfileTypes is a bit mask of the active profiles, and several can be
                // active at once.
                var p = Policy(); var active = (int)Get(p, "CurrentProfileTypes");
                // Inactive profiles are ignored. A single active profile with the firewall off
                // makes the answer false.
                foreach (int prof in new[] { 1, 2, 4 })            // Domain, Private, Public
                    if ((active & prof) != 0 && !(bool)Get(p, "FirewallEnabled", prof)) return false;
                return true;
            }
            catch (Exception) { return null; }
        }

        // Has any application been blocked? Returns the set of blocked executable paths.
        public static HashSet<string> Blocked()
        {
            // Case-insensitive because Windows paths differ only in case between the UI and the
            // stored rule.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (object rule in (System.Collections.IEnumerable)Get(Policy(), "Rules"))
                {
                    // Rules outside the CoreShield group are never reported, even if they block
                    // the same program.
                    if (Get(rule, "Grouping") as string != Group) continue;
                    string app = Get(rule, "ApplicationName") as string;
                    if (!string.IsNullOrEmpty(app)) paths.Add(app);
                }
            }
            catch (Exception) { }
            return paths;
        }

        // Refuse anything that would be foolish or dangerous to block. Returns a reason, or null if OK.
        // Apply() repeats the check, so it holds whoever calls it.
        public static string Refuse(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "Programmet findes ikke længere.";
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase))
                return "Programmer i Windows-mappen kan ikke blokeres – det kan få Windows til at holde op med at virke.";
            // Compared against our own executable so the tool cannot cut itself off from the
            // network.
            if (string.Equals(path, System.Windows.Forms.Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                return "CoreShield kan ikke blokere sig selv.";
            return null;
        }

        // Add CoreShield's own blocking rules. Each blocks the executable both ways – outbound
        // and inbound.
        public static int Apply(string[] a)
        {
            try
            {
                // The argument layout follows Elevated(): a[0] is "/fwset", a[1] is "block" or
                // "allow", and a[2] is the path.
                bool block = a[1] == "block";
                // Normalised so the comparison with ApplicationName below matches however the path
                // was typed.
                string exe = Path.GetFullPath(a[2]);
                // Re-check here: the UI hides protected programs, but argv is what the elevated
                // child trusts.
                if (block && Refuse(exe) != null) return 5;

                object rules = Get(Policy(), "Rules");
                // Names are collected first and removed afterwards, so the COM rule collection is
                // not changed while it is being enumerated.
                var names = new List<string>();
                foreach (object r in (System.Collections.IEnumerable)rules)
                    if (Get(r, "Grouping") as string == Group && string.Equals(Get(r, "ApplicationName") as string, exe, StringComparison.OrdinalIgnoreCase))
                        names.Add((string)Get(r, "Name"));
                // Existing rules for this program are dropped before any new ones are added.
                // Blocking twice therefore leaves exactly one pair, and "allow" is just this
                // removal.
                foreach (string n in names.Distinct())                         // only CoreShield's own rules
                    rules.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, rules, new object[] { n });

                // An allow stops here, once the program's own rules are gone.
                if (!block) return 0;

                // Produces two rules named "... (ud)" and "... (ind)" for the same program.
                foreach (int dir in new[] { Out, In })                         // outbound, then inbound
                {
                    object rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                    // The full path keeps the name unique, because Remove goes by name and two
                    // programs may share a file name.
                    Set(rule, "Name", "CoreShield: blokér " + exe + (dir == Out ? " (ud)" : " (ind)"));
                    Set(rule, "Description", "Oprettet af CoreShield – fjernes under Værktøjer → Firewall eller ved afinstallation.");
                    Set(rule, "ApplicationName", exe);
                    Set(rule, "Direction", dir);
                    Set(rule, "Action", Block);         // NET_FW_ACTION_BLOCK
                    // Setting every bit covers domain, private, public and any future profile.
                    Set(rule, "Profiles", 0x7FFFFFFF);  // all profiles
                    Set(rule, "Grouping", Group);       // so a restore can erase the lot
                    Set(rule, "Enabled", true);
                    rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, rules, new object[] { rule });
                }
                return 0;
            }
            catch (Exception) { return 2; }
        }

        /// <summary>
        /// Removes every rule in the CoreShield group for every program, and leaves other rules
        /// untouched.
        /// </summary>
        public static int Clear()
        {
            try
            {
                object rules = Get(Policy(), "Rules");
                var names = new List<string>();
                foreach (object r in (System.Collections.IEnumerable)rules)
                    if (Get(r, "Grouping") as string == Group) names.Add((string)Get(r, "Name"));
                foreach (string n in names.Distinct())
                    rules.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, rules, new object[] { n });
                return 0;
            }
            catch (Exception) { return 2; }
        }

        // Run the GUI copy of ourselves elevated just to do this.
        public static bool Elevated(bool block, string path, out string error)
        {
            // The elevated child's exit code is mapped here: 0 means success, 5 means refused, and
            // anything else means the firewall rejected it.
            error = null;
            try
            {
                var psi = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath,
                                               "/fwset " + (block ? "block" : "allow") + " \"" + path + "\"");
                psi.Verb = "runas"; psi.UseShellExecute = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (var p = Process.Start(psi))
                {
                    // Waits at most 60 seconds, so a stuck child cannot freeze the caller forever.
                    p.WaitForExit(60000);
                    if (!p.HasExited) { error = "tog for lang tid"; return false; }
                    // The worker only returns the code, so the refusal text is rebuilt locally from
                    // the same check.
                    if (p.ExitCode == 5) { error = Refuse(path); return false; }      // refused on the worker side
                    if (p.ExitCode != 0) { error = "Windows Firewall afviste ændringen"; return false; }
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception) { error = "annulleret"; return false; }  // cancelled the UAC prompt
        }
    }
}
