using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>En udgivelse af CoreShield på DranoNias server: versionen og installationsfilens SHA-256.</summary>
    class Release
    {
        public string Version = "", Sha = "";
    }

    /// <summary>Programopdateringer hentes fra samme server som virusdefinitionerne.</summary>
    static class Updater
    {
        /// <summary>The newer release on the server, or null when this version is the newest. Throws when offline.</summary>
        public static Release Check()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string js;
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                js = wc.DownloadString(SiteConfig.At("https://updates.example/coreshield-version.json?t=") + DateTime.UtcNow.Ticks);
            Release r = Engine.Serializer().Deserialize<Release>(js);
            return r != null && Apps.Compare(r.Version, Program.Version) > 0 ? r : null;
        }

        /// <summary>
        /// True when this copy is the installed one: CoreShield with this version is listed under
        /// Programmer og funktioner. Otherwise the download page is the way to update.
        /// </summary>
        public static bool Installed
        {
            get { return Apps.Installed().Any(a => a.Name == "CoreShield" && Apps.Compare(a.Version, Program.Version) == 0); }
        }

        public static string Url(Release r) { return SiteConfig.At("https://updates.example/coreshield-setup-") + r.Version + ".exe"; }

        public static string Target(Release r) { return Path.Combine(Path.GetTempPath(), "coreshield-setup-" + r.Version + ".exe"); }

        /// <summary>Whether the file's SHA-256 is the release's (hex, either case).</summary>
        public static bool Matches(string path, string sha)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream s = File.OpenRead(path))
                return string.Equals(string.Concat(h.ComputeHash(s).Select(b => b.ToString("x2"))), sha, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Starts the installer; it closes CoreShield's files and starts it again. The caller exits.</summary>
        public static void Install(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
