using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Tjekker adgangskoder mod Have I Been Pwneds "Pwned Passwords"-tjeneste.
    /// K-anonymitet: kun de første fem tegn af SHA-1-hashen sendes – aldrig adgangskoden selv.
    /// </summary>
    internal static class Pwned
    {
        public const string Credit = "Lækkede adgangskoder fra Have I Been Pwned (Pwned Passwords, CC BY 4.0).";

        /// <summary>Antal gange adgangskodens hash er set i hackede lister. 0 = ikke set.</summary>
        public static int Count(string password)
        {
            string hash;
            using (var sha = SHA1.Create())
                hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("X2")));
            // Tls12 is added to the process-wide protocol setting; .NET 4.5 does not enable it by
            // default.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(SiteConfig.PwnedUrl + "range/" + hash.Substring(0, 5));
            req.UserAgent = "DranoNia-CoreShield/" + Program.Version;
            req.Headers["Add-Padding"] = "true"; // fylder svaret op, så længden afslører mindre om hvilken adgangskode det er
            req.Timeout = 15000;
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.ASCII)) {
                string line; string rest = hash.Substring(5); int n;
                while ((line = reader.ReadLine()) != null) {
                    int colon = line.IndexOf(':');
                    // Each line has a 35-character hash suffix, then ":" and a count; padding
                    // lines carry a count of 0.
                    if (colon == 35 && string.CompareOrdinal(line, 0, rest, 0, 35) == 0
                        && int.TryParse(line.Substring(36).Trim(), out n))
                        return n;
                }
                // A suffix that never appears means the password was not found.
                return 0;
            }
        }

        /// <summary>En simpel vurdering af nok længde og variation i tegnene. Ikke et sikkerhedsmål i sig selv.</summary>
        public static string Strength(string pw)
        {
            // Counts the character kinds from 0 to 4; the "other" kind includes spaces.
            int classes = (pw.Any(char.IsLower) ? 1 : 0) + (pw.Any(char.IsUpper) ? 1 : 0)
                        + (pw.Any(char.IsDigit) ? 1 : 0) + (pw.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            // Length is checked first, so a short password is rated "very weak" no matter how
            // varied it is.
            if (pw.Length < 8) return "Meget svag: under 8 tegn kan gættes på kort tid.";
            if (pw.Length < 12) return classes < 3 ? "Svag: brug mindst 12 tegn og bland bogstaver, tal og tegn."
                                                   : "Middel: brug gerne mindst 12 tegn.";
            if (pw.Length < 16) return classes < 2 ? "Middel: bland gerne bogstaver med tal eller tegn." : "God længde.";
            return "Stærk længde.";
        }
    }
}
