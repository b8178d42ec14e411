using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Listerne over kendte phishing- og malware-domæner fra malware-filter (phishing: OpenPhish og
    /// PhishTank; malware: URLhaus). Hentes fra CoreShields server og gemmes i Engine.Folder.
    /// </summary>
    static class WebList
    {
        // Rækkefølgen tæller: står et domæne på begge lister, gælder den første.
        static readonly string[] Kinds = { "phishing", "malware" };
        /// <summary>Domain → kind; swapped as a whole, so readers on other threads never see half a list.</summary>
        static volatile Dictionary<string, string> list = new Dictionary<string, string>();

        static string Saved(string kind) { return Path.Combine(Engine.Folder, "coreshield-web-" + kind + ".txt"); }

        public static int Count { get { return list.Count; } }
        /// <summary>When the saved lists were fetched (DateTime.MinValue before the first).</summary>
        public static DateTime Updated { get; private set; }
        public static IEnumerable<string> Domains { get { return list.Keys; } }

        public static void LoadSaved()
        {
            var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var when = DateTime.MinValue;
            foreach (var kind in Kinds)
            {
                try
                {
                    if (!File.Exists(Saved(kind))) continue;
                    Parse(File.ReadAllText(Saved(kind), Encoding.UTF8), kind, all);
                    if (File.GetLastWriteTime(Saved(kind)) > when) when = File.GetLastWriteTime(Saved(kind));
                }
                catch (Exception) { }
            }
            list = all; Updated = when;
        }

        // Ét domæne pr. linje; linjer med # er kommentarer. Giver antallet af domæner i teksten.
        static int Parse(string text, string kind, Dictionary<string, string> into)
        {
            int n = 0;
            foreach (var line in text.Split('\n'))
            {
                string d = line.Trim().TrimEnd('.').ToLowerInvariant();
                if (d.Length == 0 || d.StartsWith("#")) continue;
                if (!into.ContainsKey(d)) into[d] = kind;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Henter listerne – højst én gang i døgnet, medmindre force. Kaster ved fejl; så beholdes
        /// de gemte lister.
        /// </summary>
        public static void Refresh(bool force)
        {
            if (!force && Count > 0 && DateTime.Now - Updated < TimeSpan.FromDays(1)) return;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var fresh = new Dictionary<string, string>();
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
                foreach (var kind in Kinds)
                {
                    fresh[kind] = c.DownloadString(SiteConfig.At("https://updates.example/coreshield-web-" + kind + ".txt?t=" + DateTime.UtcNow.Ticks));
                    // En tom liste er en fejlside, ikke en liste uden farlige sider.
                    if (Parse(fresh[kind], kind, new Dictionary<string, string>()) == 0)
                        throw new InvalidDataException("Listen over " + kind + "-sider kunne ikke hentes.");
                }
            Directory.CreateDirectory(Engine.Folder);
            foreach (var kv in fresh) File.WriteAllText(Saved(kv.Key), kv.Value, new UTF8Encoding(false));
            LoadSaved();
        }

        /// <summary>
        /// The kind ("phishing" or "malware") when the host or any parent domain of it is listed,
        /// with the listed domain; else null.
        /// </summary>
        public static string Find(string host, out string listed)
        {
            var d = list;
            string h = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            while (h.Length > 0)
            {
                string kind;
                if (d.TryGetValue(h, out kind)) { listed = h; return kind; }
                int dot = h.IndexOf('.');
                if (dot < 0) break;
                h = h.Substring(dot + 1);
            }
            listed = null;
            return null;
        }
    }
}
