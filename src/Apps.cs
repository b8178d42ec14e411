/*
 * Finds installed desktop programs in the registry's uninstall lists, loads a list of rules for
 * programs with known weaknesses, and matches the two into findings. Rules come from a downloaded
 * copy saved under Engine.Folder when that copy parses to at least one rule; otherwise they come
 * from the list embedded in the assembly. Refresh replaces the saved copy at most once a day, and
 * only with text that parses. Check takes the output of Installed and Rules and applies the first
 * rule whose pattern matches each program name. On a Windows 10 build it also puts an
 * end-of-support finding first.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DranoNia.CoreShield {
    internal class AppRule {
        /// <summary>
        /// match is a case-insensitive regular expression tested against the program name. min is
        /// the lowest version that is not reported, and it is compared through Compare.
        /// </summary>
        public string name = "", match = "", min = "", why = "", url = "", winget = "";
        /// <summary>
        /// An eol rule reports every matching program, whatever its version.
        /// </summary>
        public bool eol;
    }
    internal class AppRules {
        public List<AppRule> rules;
        public string updated = "", about = "";
    }
    internal class InstalledApp {
        public string Name, Version, Publisher;
    }
    internal class AppFinding {
        public InstalledApp App;
        public AppRule Rule;
        public string Text {
            // End-of-life findings show only the reason. Other findings show the installed
            // version, the reason and the required minimum.
            get { return Rule.eol ? Rule.why : "Version " + App.Version + " er forældet – " + Rule.why + " (mindst " + Rule.min + ")"; }
        }
    }

    // Programmer med kendte svagheder: listen opdateres af og til
    // og hentes af computeren selv; der installeres ikke noget automatisk
    internal static class Apps {
        static string Saved { get { return Path.Combine(Engine.Folder, "coreshield-apps.json"); } }

        // Det, der står i Programmer og funktioner: systemkomponenter og
        // poster med en forælderpost springes over
        public static List<InstalledApp> Installed() {
            // Entries are keyed on name plus version, ignoring case, so the same program seen in
            // more than one view collapses to one entry. The view read later wins.
            var found = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
            // Both the 64-bit and 32-bit views of the machine hive are read, because 32-bit
            // installers register under the separate 32-bit view.
            var views = new[] {
                Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64),
                Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32),
                Tuple.Create(RegistryHive.CurrentUser,  RegistryView.Registry64),
            };
            foreach (var view in views) {
                try {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(view.Item1, view.Item2))
                    using (RegistryKey list = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                        // A view without the uninstall key is skipped.
                        if (list == null) continue;
                        foreach (string sub in list.GetSubKeyNames()) {
                            try {
                                using (RegistryKey k = list.OpenSubKey(sub)) {
                                    string name = k.GetValue("DisplayName") as string;
                                    if (string.IsNullOrWhiteSpace(name)) continue;
                                    // A SystemComponent value that is not a number makes Convert
                                    // throw, and the catch below then drops only that entry.
                                    if (Convert.ToInt32(k.GetValue("SystemComponent", 0)) == 1) continue;
                                    if (k.GetValue("ParentKeyName") != null) continue;
                                    var app = new InstalledApp {
                                        Name      = name.Trim(),
                                        Version   = ((k.GetValue("DisplayVersion") as string) ?? "").Trim(),
                                        Publisher = ((k.GetValue("Publisher") as string) ?? "").Trim(),
                                    };
                                    found[app.Name + "|" + app.Version] = app;
                                }
                            } catch (Exception) { }
                        }
                    }
                } catch (Exception) { }
            }
            return found.Values.OrderBy(a => a.Name).ToList();
        }

        // Brugte sidste gang; i nødstilfælde står listen inde i programmet
        public static List<AppRule> Rules() {
            try {
                // A saved file that cannot be read or yields no rules falls through to the
                // embedded list.
                if (File.Exists(Saved)) {
                    var fromFile = Parse(File.ReadAllText(Saved, Encoding.UTF8));
                    if (fromFile.Count > 0) return fromFile;
                }
            } catch (Exception) { }
            using (Stream s = typeof(Apps).Assembly.GetManifestResourceStream("coreshield-apps.json"))
            using (var r = new StreamReader(s, Encoding.UTF8)) return Parse(r.ReadToEnd());
        }

        public static List<AppRule> Parse(string json) {
            AppRules doc = Engine.Serializer().Deserialize<AppRules>(json);
            if (doc == null || doc.rules == null) return new List<AppRule>();
            // Rules without a pattern are dropped, so a page that deserializes without usable
            // rules counts as empty.
            return doc.rules.Where(x => x != null && !string.IsNullOrEmpty(x.match)).ToList();
        }

        // Højst ét forsøg i døgnet, ellers bruges den sidst hentede liste; tallet i adressen omgår mellemlagre
        public static void Refresh() {
            try {
                // The age check uses the file's write time. A failed download leaves that time
                // unchanged, so the next call tries again.
                if (File.Exists(Saved) && DateTime.Now - File.GetLastWriteTime(Saved) < TimeSpan.FromDays(1)) return;
                // TLS 1.2 is added to the enabled protocols without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string fresh;
                using (var c = new WebClient { Encoding = Encoding.UTF8 })
                    fresh = c.DownloadString(SiteConfig.At("https://updates.example/coreshield-apps.json?t=")
                        + DateTime.UtcNow.Ticks);
                if (Parse(fresh).Count == 0) return;             // fejlside i stedet
                Directory.CreateDirectory(Engine.Folder);
                // The file is written without a byte-order mark, and this write also restarts the
                // one-day wait.
                File.WriteAllText(Saved, fresh, new UTF8Encoding(false));
            } catch (Exception) { }                               // der beholdes det, der virker
        }

        // Versioner regnes i led (10.6.5.65533 > 10.6.5.65466); intet tal skjuler sig bag en tekst
        public static int Compare(string a, string b) {
            // Only the first five digit runs are used. A run longer than 12 digits becomes
            // long.MaxValue instead of overflowing long.Parse. For example, "2.1 build 7" gives
            // [2, 1, 7].
            Func<string, long[]> nums = v => Regex.Matches(v ?? "", @"\d+").Cast<Match>().Take(5)
                .Select(m => m.Value.Length > 12 ? long.MaxValue : long.Parse(m.Value)).ToArray();
            long[] x = nums(a), y = nums(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                // Missing parts count as 0, so "1.2" and "1.2.0" compare equal.
                long u = i < x.Length ? x[i] : 0, v = i < y.Length ? y[i] : 0;
                if (u != v) return u.CompareTo(v);
            }
            return 0;
        }

        public static List<AppFinding> Check(List<InstalledApp> apps, List<AppRule> rules) {
            var findings = new List<AppFinding>();
            foreach (InstalledApp app in apps) {
                foreach (AppRule r in rules) {
                    // An invalid pattern throws ArgumentException, and only that rule is skipped.
                    bool hit; try { hit = Regex.IsMatch(app.Name, r.match, RegexOptions.IgnoreCase); }
                    catch (ArgumentException) { continue; }
                    if (!hit) continue;
                    // The first matching rule decides, whether or not it yields a finding. A
                    // non-eol rule reports only when min and the version are both present, the
                    // version holds a digit, and the version is lower than min. For example,
                    // version "1.2" against min "1.10" compares [1, 2] with [1, 10], and 2 < 10,
                    // so it is reported.
                    if (!r.eol && !(r.min.Length > 0 && app.Version.Length > 0 && Regex.IsMatch(app.Version, @"\d")
                                    && Compare(app.Version, r.min) < 0)) break;
                    findings.Add(new AppFinding { App = app, Rule = r });
                    break;
                }
            }
            // Windows' egen livsforløb: fra 14. oktober 2025 findes der ikke længere almindelige
            // sikkerhedsopdateringer til Windows 10 (Extended Security Updates findes, men skal købes eller
            // aktiveres gennem Windows Update – ikke noget programmet kan tilmelde en pc til fra bunden).
            int build = 0;
            // If the key or value cannot be read, build stays 0 and no Windows finding is added.
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    int.TryParse(k.GetValue("CurrentBuildNumber", "0").ToString(), out build); } catch (Exception) { }
            // Builds from 10240 up to but not including 22000 count as Windows 10. Insert(0) puts
            // this finding ahead of the program findings.
            if (build >= 10240 && build < 22000)
                findings.Insert(0, new AppFinding {
                    App  = new InstalledApp { Name = "Windows 10", Version = "build " + build, Publisher = "Microsoft" },
                    Rule = new AppRule {
                        name = "Windows 10", eol = true,
                        url  = "https://www.microsoft.com/da-dk/windows/end-of-support",
                        why  = "Windows 10 får ikke længere sikkerhedsopdateringer (siden 14. oktober 2025), "
                             + "medmindre pc'en er tilmeldt Extended Security Updates. Opgradér til Windows 11, hvis pc'en kan",
                    }
                });
            return findings;
        }
    }
}
