/*
 * Scores a parsed email for phishing signs and returns a report holding findings, a total score
 * and a verdict. Check runs four passes in a fixed order (attachments, sender, links, content).
 * Each pass appends weighted MailFinding entries to the same report through Add, and the link pass
 * also fills the report's Links list, which the view builder reads afterwards. A weight of 99
 * marks a virus: it forces the worst verdict but is left out of the sum, while the other weights
 * add up to a score that is compared against 3 and 6. Static tables of extensions, brand domains,
 * hosting suffixes, shorteners and pressure phrases drive every check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace DranoNia.CoreShield
{
    // Checker email for det typiske: falske afsendere, links der forklæder sig, presset
    // tekst og vedhæftede filer. Ingen af delene kan se en mail ekspedieret – men
    // sammen dækker de langt det meste.
    internal static class MailCheck
    {
        /// <summary>
        /// Extensions treated as runnable content. They are compared against Path.GetExtension
        /// results, which include the leading dot, so every entry must keep its dot. The set is
        /// used by the attachment pass, the double-extension test in OnFile and the download test
        /// in Weak.
        /// </summary>
        static readonly HashSet<string> Programs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".scr", ".com", ".pif", ".cpl", ".msi", ".bat", ".cmd", ".ps1", ".vbs", ".vbe",
            ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".lnk", ".reg", ".sct", ".chm", ".one"
        };
        /// <summary>
        /// Disk image extensions. Attachments with these weigh 3, and Weak treats a link whose path
        /// ends in one the same way as a program download.
        /// </summary>
        static readonly HashSet<string> Disks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".iso", ".img", ".vhd", ".vhdx" };

        // Hvilke mærker der må sende fra hvilke domæner. Afsenderen må gerne kalde sig hvad
        // som helst – det afgørende er, hvor mailen kommer fra: det står kun i domænet.
        static readonly Dictionary<string, string[]> Brands = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "PayPal",         new[] { "paypal.com", "paypal.dk" } },
            { "Microsoft",      new[] { "microsoft.com", "office.com", "outlook.com", "live.com", "microsoftonline.com", "office365.com", "sharepoint.com" } },
            { "Office 365",     new[] { "microsoft.com", "office.com", "microsoftonline.com", "office365.com" } },
            { "Apple",          new[] { "apple.com", "icloud.com", "itunes.com" } },
            { "iCloud",         new[] { "apple.com", "icloud.com" } },
            { "Netflix",        new[] { "netflix.com" } },
            { "MitID",          new[] { "mitid.dk", "nets.eu", "digst.dk" } },
            { "NemID",          new[] { "nemid.nu", "nets.eu" } },
            { "Skattestyrelsen",new[] { "skat.dk", "sktst.dk" } },
            { "SKAT",           new[] { "skat.dk", "sktst.dk" } },
            { "e-Boks",         new[] { "e-boks.dk", "e-boks.com" } },
            { "Digital Post",   new[] { "borger.dk", "digitaliser.dk", "e-boks.dk", "mitpost.dk" } },
            { "borger.dk",      new[] { "borger.dk" } },
            { "PostNord",       new[] { "postnord.dk", "postnord.com", "postnord.se" } },
            { "GLS",            new[] { "gls-group.eu", "gls.dk", "gls-group.com" } },
            { "DHL",            new[] { "dhl.com", "dhl.dk", "dhl.de" } },
            { "DAO",            new[] { "dao.as" } },
            { "UPS",            new[] { "ups.com" } },
            { "FedEx",          new[] { "fedex.com" } },
            { "Danske Bank",    new[] { "danskebank.dk", "danskebank.com" } },
            { "Nordea",         new[] { "nordea.dk", "nordea.com" } },
            { "Jyske Bank",     new[] { "jyskebank.dk" } },
            { "Sydbank",        new[] { "sydbank.dk" } },
            { "Arbejdernes Landsbank", new[] { "al-bank.dk" } },
            { "MobilePay",      new[] { "mobilepay.dk", "mobilepay.fi" } },
            { "Nets",           new[] { "nets.eu", "nets.dk" } },
            { "Dankort",        new[] { "nets.eu", "dankort.dk" } },
            { "Amazon",         new[] { "amazon.com", "amazon.de", "amazon.co.uk", "amazon.se", "amazon.fr" } },
            { "Facebook",       new[] { "facebook.com", "facebookmail.com", "meta.com" } },
            { "Instagram",      new[] { "instagram.com", "mail.instagram.com", "facebookmail.com" } },
            { "Spotify",        new[] { "spotify.com" } },
            { "Steam",          new[] { "steampowered.com", "steamcommunity.com" } },
            { "Google",         new[] { "google.com", "accounts.google.com" } },
            { "YouSee",         new[] { "yousee.dk", "tdc.dk" } },
            { "Telenor",        new[] { "telenor.dk" } },
            { "Norlys",         new[] { "norlys.dk" } },
            { "Coinbase",       new[] { "coinbase.com" } }
        };

        // Navne som optræder som ord i domænet – "paypal" i paypa1.net er et klart tegn.
        static readonly Dictionary<string, string> BrandWords = new Dictionary<string, string>
        {
            { "paypal", "PayPal" }, { "microsoft", "Microsoft" }, { "office365", "Office 365" },
            { "icloud", "iCloud" }, { "netflix", "Netflix" }, { "mitid", "MitID" }, { "nemid", "NemID" },
            { "skattestyrelsen", "Skattestyrelsen" }, { "eboks", "e-Boks" }, { "e-boks", "e-Boks" },
            { "postnord", "PostNord" }, { "danskebank", "Danske Bank" }, { "nordea", "Nordea" },
            { "mobilepay", "MobilePay" }, { "coinbase", "Coinbase" }, { "dankort", "Dankort" }
        };

        // Ligner domæner, der i virkeligheden er et gratis webhotel eller en filserver,
        // som angriberne bare lånermed en underdomæne.
        static readonly string[] FreeHosts =
        {
            ".web.app", ".firebaseapp.com", ".pages.dev", ".workers.dev", ".ngrok.io", ".ngrok-free.app",
            ".000webhostapp.com", ".weebly.com", ".glitch.me", ".repl.co", ".r2.dev",
            ".blob.core.windows.net", "storage.googleapis.com", ".ipfs.io", ".myshopify.com",
            ".github.io", ".netlify.app", ".vercel.app", ".wixsite.com", ".square.site"
        };

        // To-delte endelser, som ikke er et firmas eget domæne: “x.amazon.co.uk” er Amazon.
        static readonly HashSet<string> TwoPart = new HashSet<string>
        { "co.uk", "org.uk", "ac.uk", "com.au", "co.jp", "co.nz", "com.br", "co.za", "com.tr", "com.cn" };

        static readonly HashSet<string> Shorteners = new HashSet<string>
        { "bit.ly", "tinyurl.com", "is.gd", "cutt.ly", "rebrand.ly", "shorturl.at", "rb.gy",
          "t.ly", "ow.ly", "buff.ly", "tiny.cc", "s.id" };

        /// <summary>
        /// Groups 1 to 3 hold the href value when it is double-quoted, single-quoted or unquoted;
        /// only one of them succeeds per match. Group 4 holds the inner HTML up to the first
        /// closing tag. Singleline lets the link text span several lines.
        /// </summary>
        internal static readonly Regex Href = new Regex(
            @"<a\b[^>]*?\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))[^>]*>(.*?)</a\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Stops at whitespace, angle brackets, quotes, ')' and ']', so a URL written inside
        /// parentheses or markup does not swallow the closing character.
        /// </summary>
        internal static readonly Regex Bare = new Regex(@"https?://[^\s<>""'\)\]]+", RegexOptions.IgnoreCase);
        static readonly Regex LooksLikeDomain =
            new Regex(@"^(https?://)?(www\.)?([a-z0-9-]+\.)+[a-z]{2,}(/\S*)?$", RegexOptions.IgnoreCase);

        // Det typiske sprog i phishing-mails.
        static readonly string[] Pressure =
        {
            "bekræft din konto", "bekræft dine oplysninger", "bekræft din identitet",
            "opdater dine oplysninger", "opdatér dine oplysninger", "din konto er blevet spærret",
            "din konto er spærret", "din konto vil blive lukket", "din konto bliver lukket",
            "inden for 24 timer", "inden 24 timer", "indtast din adgangskode",
            "betalingen blev afvist", "mislykket betaling", "betalingen mislykkedes",
            "din pakke venter", "pakken kunne ikke leveres", "betal told",
            "kortoplysninger", "usædvanlig aktivitet", "usædvanligt login",
            "din adgangskode udløber", "adgangskoden udløber", "du har vundet",
            "du har modtaget en refusion", "tilbagebetaling på", "klik her for at undgå",
            "verify your account", "confirm your identity", "update your payment",
            "account has been suspended", "account will be closed", "account has been locked",
            "within 24 hours", "unusual sign-in", "unusual activity", "password expires",
            "your password will expire", "payment was declined", "package is on hold",
            "you have won", "claim your refund"
        };

        /// <summary>
        /// Reads the whole file into memory before parsing. Exceptions from File.ReadAllBytes reach
        /// the caller unchanged.
        /// </summary>
        public static MailReport CheckFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            MailReport r = Check(Mail.Read(data, path));
            // Set after Check returns, because Check works on a MailMessage and never sees the
            // path.
            r.File = path;
            return r;
        }

        /// <summary>
        /// The order of the passes matters. Links must run before MailPicture.ViewOf, which reads
        /// r.Links. Scoring must run last, because the link pass can zero the points of earlier
        /// link findings after they were added.
        /// </summary>
        public static MailReport Check(MailMessage m)
        {
            var r = new MailReport
            {
                Subject = m.Subject,
                From = m.FromName.Length > 0 ? m.FromName + " <" + m.FromAddr + ">" : m.FromAddr,
                Attachments = m.Attachments
            };

            Attachments(m, r);
            Sender(m, r);
            Links(m, r);
            Content(m, r);

            r.View = MailPicture.ViewOf(m, r.Links);
            // Example: findings weighing 3, 1, 2 and 99 give a score of 6. The 99 marker is
            // excluded from the sum, and findings zeroed by the link pass add nothing.
            r.Score = r.Findings.Where(f => f.Points < 99).Sum(f => f.Points);
            // Example: a score of 4 with no marker gives 1. A score of 6 gives Bad, and so does a
            // single virus finding when the score is 0. A score below 3 gives 0.
            r.Verdict = r.Findings.Any(f => f.Points == 99) || r.Score >= 6 ? MailVerdict.Bad : (r.Score >= 3 ? 1 : 0);
            return r;
        }

        /// <summary>
        /// Returns the new finding so the caller can fill in Where, Mark, Hot, Label and Fix.
        /// Findings keep insertion order, and the link pass relies on that when it keeps points
        /// only on the first two strong link findings.
        /// </summary>
        static MailFinding Add(MailReport r, int points, string text)
        {
            var f = new MailFinding { Points = points, Text = text };
            r.Findings.Add(f);
            return f;
        }

        static void OnFile(MailFinding f, string name, string label)
        {
            f.Where = Spot.Attachment;
            f.Mark = name;
            f.Label = label;
            // Example: for "notes.pdf.exe", ext is ".exe" and inner is ".pdf". For "notes.exe",
            // inner is empty and the label stays as given. Inner must be 2 to 5 characters
            // including the dot, so a long middle part such as ".backup" is not treated as a
            // disguise.
            string ext = Path.GetExtension(name), inner = Path.GetExtension(Path.GetFileNameWithoutExtension(name));
            f.Hot = ext;
            // En fil som hedder "faktura.pdf.exe" – den rigtige endelse står på slutningen.
            if (inner.Length > 1 && inner.Length <= 5 && Programs.Contains(ext))
            {
                // Replaces the caller's label but keeps the finding's weight, so a disguised
                // program is scored like any other program attachment.
                f.Label = "Program forklædt som " + inner.TrimStart('.').ToUpperInvariant();
                f.Fix = "Navnet ender på " + ext + " – det er et program, ikke en " + inner.TrimStart('.').ToUpperInvariant() + "-fil";
            }
        }

        /// <summary>
        /// Each attachment gets at most one finding, because the first branch of the chain that
        /// applies wins. A zip without encryption falls through to nothing: the archive list below
        /// does not contain ".zip".
        /// </summary>
        static void Attachments(MailMessage m, MailReport r)
        {
            foreach (MailAttachment a in m.Attachments)
            {
                // Empty when the name has no extension, and an empty value matches none of the
                // tests below.
                string ext = Path.GetExtension(a.Name);
                // If the scanner throws, this call does not assign Threat, and the extension
                // checks below decide instead.
                try { a.Threat = Scanner.CheckBytes(a.Name, a.Data); } catch { /* intet fund */ }

                // A scanner result takes precedence over all extension checks. Only Kind.Virus
                // gets the 99 marker, and any other detection weighs 3.
                if (a.Threat != null && a.Threat.Kind == Kind.Virus)
                {
                    OnFile(Add(r, 99, "Vedhæftet fil \"" + a.Name + "\": " + a.Threat.Name), a.Name, "Virus i vedhæftet fil");
                    // Copies the threat name onto the attachment so the attachment list can show
                    // it next to the file.
                    a.Note = a.Threat.Name;
                }
                else if (a.Threat != null)
                {
                    OnFile(Add(r, 3, "Vedhæftet fil \"" + a.Name + "\": " + a.Threat.Name), a.Name, "Farlig vedhæftet fil");
                    a.Note = a.Threat.Name;
                }
                else if (Programs.Contains(ext))
                {
                    a.Note = "Programfil – kan køre kode";
                    OnFile(Add(r, 3, "Programfil vedhæftet (" + a.Name + ") – åbn den kun, hvis du venter den"), a.Name, "Program vedhæftet");
                }
                else if (Disks.Contains(ext))
                {
                    a.Note = "Diskbillede";
                    OnFile(Add(r, 3, "Diskbillede vedhæftet (" + a.Name + ") – bruges ofte til at snige malware forbi"), a.Name, "Diskbillede vedhæftet");
                }
                else if (ext.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
                         ext.Equals(".htm", StringComparison.OrdinalIgnoreCase) ||
                         ext.Equals(".shtml", StringComparison.OrdinalIgnoreCase))
                {
                    // The form test only looks for ASCII markup: a "<form" tag or a password input
                    // type. A match anywhere in the page raises the weight from 1 to 3.
                    string html = System.Text.Encoding.UTF8.GetString(a.Data);
                    bool form = Regex.IsMatch(html, @"<form|type\s*=\s*[""']?password", RegexOptions.IgnoreCase);
                    a.Note = form ? "HTML-side med loginformular" : "HTML-side";
                    OnFile(Add(r, form ? 3 : 1, form
                        ? "Vedhæftet HTML-fil med en loginformular (" + a.Name + ") – en klassisk falsk login-side"
                        : "Vedhæftet HTML-fil (" + a.Name + ")"),
                        a.Name, form ? "Falsk login-side vedhæftet" : "HTML-fil vedhæftet");
                }
                else if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) && Encrypted(a.Data))
                {
                    // Reached only when Encrypted found the encryption bit. Such a zip cannot be
                    // scanned, so it weighs the same as a program.
                    a.Note = "Krypteret zip – kan ikke scannes";
                    OnFile(Add(r, 3, "Krypteret zip-fil (" + a.Name + ") – kan ikke scannes og bruges ofte til at skjule malware"), a.Name, "Krypteret zip");
                }
                else if (ext.Length > 0 && (".rar .7z .ace .arj .cab .gz .tar").Split(' ').Contains(ext.ToLowerInvariant()))
                {
                    // The extension is lowercased before the lookup, so ".RAR" matches too. These
                    // archives weigh only 1.
                    a.Note = "Arkiv – kun zip kan scannes indeni";
                    OnFile(Add(r, 1, "Arkiv vedhæftet (" + a.Name + "), som CoreShield ikke kan se ind i"), a.Name, "Arkiv, der ikke kan scannes");
                }
            }
        }

        /// <summary>
        /// Scans at most the first 1,048,576 bytes for a ZIP local file header signature. It reads
        /// bit 0 of the general-purpose flag, two bytes past the version field at offset 6, and
        /// only for the first header found. The "i + 8 &lt; z.Length" test keeps every read offset
        /// inside the array. If no signature is found, the result is false.
        /// </summary>
        static bool Encrypted(byte[] z)
        {
            for (int i = 0; i + 8 < z.Length && i < 1048576; i++)
                if (z[i] == 0x50 && z[i + 1] == 0x4b && z[i + 2] == 3 && z[i + 3] == 4)
                    return (z[i + 6] & 1) != 0;   // bit 0 i flagfeltet = kryptering
            return false;
        }

        static bool OfBrand(string domain, string brand)
        {
            string[] own;
            // A brand that is not in the table gives false. The "." prefix in the suffix test
            // makes "mail.example.com" belong to "example.com", while "badexample.com" does not.
            return Brands.TryGetValue(brand, out own) &&
                   own.Any(o => domain.Equals(o, StringComparison.OrdinalIgnoreCase) ||
                                domain.EndsWith("." + o, StringComparison.OrdinalIgnoreCase));
        }

        static string DomainOf(string addr)
        {
            int at = addr.LastIndexOf('@');
            return at >= 0 ? addr.Substring(at + 1).Trim().TrimEnd('>').ToLowerInvariant() : "";
        }

        // Det egentlige domæne af en værtsnavn: "mail.firma.dk" og "firma.dk" er det samme firma.
        public static string Registrable(string host)
        {
            // Lowercases the host and drops one trailing root dot before splitting.
            string h = host.ToLowerInvariant().TrimEnd('.');
            string[] part = h.Split('.');
            // Hosts with one or two labels are returned unchanged, so "example.com" gives
            // "example.com".
            if (part.Length <= 2) return string.Join(".", part);
            string two = part[part.Length - 2] + "." + part[part.Length - 1];
            // Example: "a.b.example.com" gives "com" as the last part and "example.com" as the
            // pair, and "example.com" is not in TwoPart, so "example.com" is returned.
            if (!TwoPart.Contains(two)) return two;
            // Example: "mail.example.co.uk" gives the pair "co.uk", which is in TwoPart, so one
            // more label is added: "example.co.uk".
            return part[part.Length - 3] + "." + two;
        }

        /// <summary>
        /// Runs independent checks in sequence (address in the display name, brand name versus
        /// sending domain, Reply-To domain, and authentication results), so one mail can collect
        /// several sender findings.
        /// </summary>
        static void Sender(MailMessage m, MailReport r)
        {
            string from = DomainOf(m.FromAddr);

            // En helt anden adresse gemmer sig som visningsnavn: "paypal@falskmail.dk".
            Match guise = Regex.Match(m.FromName, @"[\w.+-]+@[\w-]+(\.[\w-]+)+");
            // Flags only an address that differs from the real From address. A display name that
            // repeats the sender's own address passes.
            if (guise.Success && !guise.Value.Equals(m.FromAddr, StringComparison.OrdinalIgnoreCase))
            {
                MailFinding g = Add(r, 3, "Afsendernavnet viser adressen " + guise.Value + ", men mailen kommer fra " + m.FromAddr);
                g.Where = Spot.Name;
                g.Mark = guise.Value;
                g.Hot = guise.Value;
                g.Strike = true;
                g.Label = "Falsk adresse i afsendernavnet";
                g.Fix = "Kommer i virkeligheden fra " + m.FromAddr;
            }

            // Afsenderens navn er ikke en adresse, men hvis det har et mærke i sig
            // og domænet ikke passer, er det reelt en forfalskning.
            foreach (string brand in Brands.Keys)
                if (from.Length > 0 && Regex.IsMatch(m.FromName, @"(^|[^\p{L}])" + Regex.Escape(brand) + @"($|[^\p{L}])", RegexOptions.IgnoreCase) && !OfBrand(from, brand))
                {
                    // The brand must stand as a whole word, with no letter on either side, so a
                    // brand name inside a longer word does not match. The break limits this check
                    // to one finding per mail.
                    MailFinding f = Add(r, 3, "Afsenderen kalder sig \"" + m.FromName + "\", men mailen kommer fra " + from + " – ikke fra " + brand);
                    f.Where = Spot.Address;
                    f.Mark = m.FromAddr;
                    f.Hot = from;
                    f.Label = "Afsenderen er ikke " + brand;
                    // Names at most the first two domains listed for the brand.
                    f.Fix = brand + " skriver fra " + string.Join(" eller ", Brands[brand].Take(2)) + " – ikke fra " + from;
                    break;
                }

            // Svar går til et andet sted end afsenderens egen adresse.
            string reply = DomainOf(m.ReplyTo);
            // Compares registrable domains, so replies going to another subdomain of the sender's
            // own domain are not flagged. Both domains must be known.
            if (reply.Length > 0 && from.Length > 0 && Registrable(reply) != Registrable(from))
            {
                MailFinding f = Add(r, 1, "Svar sendes til et andet domæne (" + reply + ") end afsenderens (" + from + ")");
                f.Where = Spot.ReplyTo;
                f.Mark = m.ReplyTo;
                f.Hot = reply;
                f.Label = "Svar går et andet sted hen";
                f.Fix = "Afsenderen er " + from + ", men svar går til " + reply;
            }

            // SPF/DKIM/DMARC – afsenderens domæne har svaret på, om mailen er reel.
            string auth = m.AuthResults.ToLowerInvariant();
            // Shared helper that places an authentication finding on the Auth spot with a short
            // mark and label.
            System.Action<MailFinding, string, string> spot = (f, mark, label) =>
            { f.Where = Spot.Auth; f.Mark = mark; f.Label = label; };
            // The header text was lowercased above, so these case-sensitive patterns still match
            // any casing. DMARC and SPF are checked independently: a mail failing both scores 3 +
            // 3 = 6, which is enough for Bad on its own.
            if (Regex.IsMatch(auth, @"\bdmarc=fail"))
                spot(Add(r, 3, "Afsenderens domæne afviser mailen (DMARC fejlede) – afsenderen er sandsynligvis forfalsket"), "DMARC", "Afsenderen er forfalsket");
            // "fail" and "softfail" exclude each other here, so a hard fail is never also counted
            // as a softfail.
            if (Regex.IsMatch(auth, @"\bspf=fail"))
                spot(Add(r, 3, "Mailen kommer fra en server, som afsenderens domæne ikke tillader (SPF fejlede)"), "SPF", "Sendt fra en fremmed server");
            else if (Regex.IsMatch(auth, @"\bspf=softfail"))
                spot(Add(r, 1, "Afsenderens domæne genkender ikke serveren (SPF softfail)"), "SPF", "Ukendt afsenderserver");
            // DKIM failure weighs only 1.
            if (Regex.IsMatch(auth, @"\bdkim=fail"))
                spot(Add(r, 1, "Mailens digitale signatur passer ikke (DKIM fejlede)"), "DKIM", "Signaturen passer ikke");
        }

        /// <summary>
        /// First gathers links from HTML anchors and then bare URLs from the plain text; a bare URL
        /// already used as an anchor href is skipped. At most 300 links are gathered. Each link is
        /// then rated, and findings are deduplicated and capped.
        /// </summary>
        static void Links(MailMessage m, MailReport r)
        {
            var seen = new HashSet<string>();
            foreach (Match am in Href.Matches(m.Html))
            {
                // Takes whichever of the three href groups matched and HTML-decodes it, so "&amp;"
                // in a query string becomes "&" before Uri parsing.
                string url = WebUtility.HtmlDecode(am.Groups[1].Success ? am.Groups[1].Value : (am.Groups[2].Success ? am.Groups[2].Value : am.Groups[3].Value)).Trim();
                // Inner tags such as an image become spaces, so a link that wraps only an image
                // ends up with empty text and skips the text-versus-address comparison.
                string text = WebUtility.HtmlDecode(Regex.Replace(am.Groups[4].Value, "<[^>]+>", " ")).Trim();
                text = Regex.Replace(text, @"\s+", " ");
                // The key joins URL and text, so the same URL with different link text is kept as
                // two links.
                if (seen.Add(url + "\n" + text) && r.Links.Count < 300)
                    r.Links.Add(new MailLink { Url = url, Text = text });
            }
            // Ren tekst inden for hrefs blev nævnt ovenfor – her samles resten.
            foreach (Match u in Bare.Matches(m.Text))
                if (seen.Add(u.Value + "\n") && !r.Links.Any(l => l.Url == u.Value) && r.Links.Count < 300)
                    r.Links.Add(new MailLink { Url = u.Value });

            // Once set, later non-brand text mismatches are kept on the link with 0 points, so
            // only the first one scores 2.
            bool phishy = false;       // et link er reelt forklædt
            // After the loop, if more than two link findings weigh 3 or more, every one after the
            // first two (in Add order) drops to 0 but stays in the list. Example: four
            // brand-lookalike links on different hosts score 3 + 3 + 0 + 0.
            bool strongLink = false;   // et link er rigtig farligt – resten så tæller mindre

            // Det samme mærke må aldrig give mere end ét fund: mange links til samme
            // firma er normalt – folk linker til både logo, hjemmeside og sig selv.
            var counted = new HashSet<string>();

            // Navngivne links: <a href="https://microsoft.com">https://xyz.evil.com</a>
            for (int o = 0; o < r.Links.Count; o++)
            {
                MailLink l = r.Links[o];
                Uri u;
                // Relative links and other non-absolute values are skipped without a finding.
                if (!Uri.TryCreate(l.Url, UriKind.Absolute, out u)) continue;
                if (u.Scheme != "http" && u.Scheme != "https") continue;

                string host = u.Host.ToLowerInvariant();
                bool thisLink = false;
                // The text comparison only runs when Strong finds nothing, so an IP or lookalike
                // host is reported by its own rule instead.
                string issue = Strong(u, out int points);
                if (issue == null && l.Text.Length > 0 && LooksLikeDomain.IsMatch(l.Text)) // teksten ligner en adresse
                {
                    // Adressen står kun i ormerket – "Se https://firma.dk i aften".
                    string shownRaw = l.Text.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? l.Text : "http://" + l.Text;
                    Uri shown;
                    if (Uri.TryCreate(shownRaw, UriKind.Absolute, out shown) && Registrable(shown.Host) != Registrable(host))
                    {
                        // Text showing a brand's own domain makes the mismatch weigh 3; any other
                        // shown domain weighs 2.
                        bool isBrand = Brands.Keys.Any(delegate (string b) { return OfBrand(shown.Host.ToLowerInvariant(), b); });
                        points = isBrand ? 3 : 2;
                        issue = "Viser " + shown.Host + ", men fører til " + host;
                        thisLink = true;
                        if (!isBrand) { if (phishy) points = 0; phishy = true; }
                    }
                }
                // Weak is consulted only when neither the strong rules nor the text comparison
                // produced an issue.
                if (issue == null) issue = Weak(u, out points);
                if (issue == null) continue;
                l.Issue = issue;
                // Set before the zero-point check, so even a zeroed strong issue enables the cap
                // after the loop.
                if (points >= 3) strongLink = true;
                // The issue stays on the link for display, but no finding is created.
                if (points <= 0) continue;                                   // indlagt som information
                // The key is the first word of the issue plus the host. All issues of one kind
                // start with the same word, so repeated links of the same kind to one host give a
                // single finding, while other hosts are counted separately.
                if (!counted.Add(issue.Split(' ')[0] + host)) continue;       // samme mistanke + adresse
                MailFinding fi = Add(r, points, "Link: " + issue);
                // Hidden means the text shows an address that is not where the link goes: either
                // the text-mismatch case, or address-like text that does not contain the real
                // host.
                bool hidden = thisLink || (l.Text.Length > 0 && LooksLikeDomain.IsMatch(l.Text) &&
                                           l.Text.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0);
                // Link holds the index into r.Links, which ties the finding to the exact link.
                fi.Where = Spot.Link; fi.Link = o; fi.Mark = l.Text.Length > 0 ? l.Text : l.Url;
                // For hidden links the real host goes only into Fix, and the shown text is struck
                // through.
                fi.Hot = hidden ? "" : host; fi.Strike = hidden;
                fi.Label = thisLink ? "Linket fører et andet sted hen" : LinkLabel(issue);
                fi.Fix = hidden ? "Fører i virkeligheden til " + host : "Fører til " + host;
            }

            // Flere stærkt forklædte links i samme mail er bevidst: mange falske mails indeholder
            // et helt sæt (logo, knap, fodnote) – kun de to første af dem tæller med.
            if (strongLink && r.Findings.Count(f => f.Text.StartsWith("Link:") && f.Points >= 3) > 2)
                foreach (MailFinding f in r.Findings.Where(f => f.Text.StartsWith("Link:") && f.Points >= 3).Skip(2).ToList())
                    f.Points = 0;
        }
        /// <summary>
        /// Maps issue texts from Strong and Weak to short labels by their opening words, so
        /// rewording an issue there also requires changing the prefix here. Issues not listed, such
        /// as internationalised domains or file-like domain endings, get the generic label.
        /// </summary>
        static string LinkLabel(string issue)
        {
            if (issue.StartsWith("Går til en IP")) return "Link til en IP-adresse";
            // "Ligner " is 7 characters. Example: "Ligner X, men ..." gives "X", because the name
            // runs up to the first comma.
            if (issue.StartsWith("Ligner ")) return "Link, der efterligner " + issue.Substring(7).Split(',')[0];
            if (issue.StartsWith("Forkortet")) return "Skjult adresse (forkortet link)";
            if (issue.StartsWith("Henter")) return "Linket henter en fil";
            if (issue.StartsWith("Adressen indeholder @")) return "Snydeadresse med @";
            if (issue.StartsWith("Gratis webhotel")) return "Link til gratis webhotel";
            return "Mistænkeligt link";
        }

        // Grove tegn på et forklædt link, og hvor meget de vejer.
        public static string UrlIssue(Uri u, out int pts)
        {
            // When Strong finds nothing, Weak overwrites pts. When neither rule applies, the
            // result is null and pts is 0.
            return Strong(u, out pts) ?? Weak(u, out pts);
        }

        /// <summary>
        /// Rules are tried in order (IP host, user info, internationalised label, brand word), and
        /// the first hit wins.
        /// </summary>
        static string Strong(Uri u, out int pts)
        {
            string host = u.Host.ToLowerInvariant();
            pts = 0;
            IPAddress ip;
            // Brackets are trimmed so IPv6 literal hosts parse as addresses too.
            if (IPAddress.TryParse(host.Trim('[', ']'), out ip))
            { pts = 3; return "Går til en IP-adresse i stedet for et navn"; }
            if (u.UserInfo.Length > 0)
            { pts = 3; return "Adressen indeholder @ – den rigtige adresse står efter @"; }

            string[] parts = host.Split('.');

            // Internationale tegn skaber forvekslelige domæner (xn--...)
            if (parts.Any(p => p.StartsWith("xn--")))
            { pts = 2; return "Internationaliseret domæne (" + host + ") – kan ligne et kendt navn"; }

            // Et mærkenavn midt i værtsnavnet, hvor domænet ikke hører til firmaet.
            foreach (var kv in BrandWords)
                if (host.Contains(kv.Key) && !OfBrand(host, kv.Value))
                { pts = 3; return "Ligner " + kv.Value + ", men " + host + " er ikke " + kv.Value + "s"; }
            return null;
        }

        /// <summary>
        /// Rules are tried in order (file-like top-level domain, program or disk download, archive
        /// download, shortener, free host), and the first hit wins.
        /// </summary>
        static string Weak(Uri u, out int pts)
        {
            string host = u.Host.ToLowerInvariant();
            pts = 0;

            // ".zip" og ".mov" ligner filendelser – og findes reelt som domæner (mov også)
            if (host.EndsWith(".zip") || host.EndsWith(".mov"))
            { pts = 2; return "Domænet ender på " + Path.GetExtension(u.Host) + " og ligner et filnavn"; }

            // Linket henter en fil – især et program taget for et dokument
            string ext = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
            if (Programs.Contains(ext) || Disks.Contains(ext))
            { pts = 2; return "Henter en programfil (" + ext + ")"; }
            if (ext == ".zip" || ext == ".rar" || ext == ".7z")
            { pts = 1; return "Henter et arkiv (" + ext + ")"; }

            if (Shorteners.Contains(host))
            { pts = 1; return "Forkortet link – du kan ikke se, hvor det fører hen"; }

            // Gratis webhoteller/filservere: max 1 alene – fører domænet andet hen, får linkteksten tyngden
            if (FreeHosts.Any(f => ("." + host).EndsWith(f)))
            { pts = 1; return "Gratis webhotel, som ofte bruges til falske sider"; }
            return null;
        }

        static void Content(MailMessage m, MailReport r)
        {
            // Joins plain text with tag-stripped, decoded HTML, then lowercases it and collapses
            // whitespace, so a phrase broken across lines or tags still matches the lowercase
            // entries in Pressure.
            string text = (m.Text + " " + WebUtility.HtmlDecode(Regex.Replace(m.Html, "<[^>]+>", " "))).ToLowerInvariant();
            text = Regex.Replace(text, @"\s+", " ");

            // Each phrase is tested once, so a phrase found in both the text and the HTML counts
            // only once.
            var hits = Pressure.Where(p => text.Contains(p)).ToList();
            if (hits.Count >= 2)
            {
                // Two or more distinct phrases weigh 2. Mark lists at most four of them, one per
                // line.
                MailFinding f = Add(r, 2, "Teksten presser på (\"" + hits[0] + "\", \"" + hits[1] + "\") – et typisk tegn på phishing");
                f.Where = Spot.Body;
                f.Mark = string.Join("\n", hits.Take(4));
                f.Label = "Pres og trusler i teksten";
                f.Fix = "Rigtige firmaer giver dig ikke frister som \"" + hits[0] + "\"";
            }
            else if (hits.Count == 1)
                Add(r, 0, "Teksten nævner \"" + hits[0] + "\"");

            // Any form tag in the HTML body weighs 3. This check is separate from the form test on
            // attached HTML files, so both can fire for the same mail.
            if (Regex.IsMatch(m.Html, @"<form\b", RegexOptions.IgnoreCase))
            {
                MailFinding f = Add(r, 3, "Mailen indeholder en formular – rigtige firmaer beder dig ikke udfylde oplysninger direkte i en mail");
                f.Where = Spot.Body;
                f.Label = "Formular i mailen";
            }
        }
    }
}
