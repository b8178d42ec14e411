/*
 * Holds three sorted tables of SHA-256 hashes, each paired with an index into a label array: the
 * main database, the Pro database and a community list. LoadBest fills the main and Pro tables
 * from the embedded resource and saved files. Update downloads newer ones and saves them, and
 * LoadCommunity builds the third table from hex strings. Every loader parses into locals first and
 * then swaps the arrays in under gate, so Lookup always searches one complete set per table.
 * Lookup binary-searches the tables in that order, and the Pro and community tables only count and
 * match while Pro.Active is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// CoreShields database af kendte trusler. Pro-databasen følger med, hvis firmaet har en aktiv
    /// abonnementstoken. Kun SHA-256-hashes af filerne — aldrig selve virusprøverne.
    /// </summary>
    static class Defs
    {
        /// <summary>
        /// Read by Date as ten digits. It stays 0 until a database loads, so any saved file with a
        /// positive version beats the empty state.
        /// </summary>
        public static int Version;                         // yyyyMMddHH
        /// <summary>
        /// Record i spans bytes i*32 to i*32+31. Find relies on the records being in ascending
        /// unsigned byte order, which Parse takes as given from the file.
        /// </summary>
        static byte[] hashes = new byte[0];                // sorteret, 32 bytes pr. trussel
        /// <summary>
        /// names[i] is the index into labels for hash record i, so one label can be shared by many
        /// hashes.
        /// </summary>
        static ushort[] names = new ushort[0];             // 2 bytes pr. trussel
        static string[] labels = new string[0];            // 0-baseret ordbog til #0, #1, ...

        public static int ProVersion;                      // Pro-databasens version
        static byte[] proHashes = new byte[0];
        static ushort[] proNames = new ushort[0];
        static string[] proLabels = new string[0];

        /// <summary>
        /// Built by LoadCommunity rather than from a file, and searched only after the main and Pro
        /// tables miss.
        /// </summary>
        static string[] comLabels = new string[0];         // fælles trusler fra fællesskabet
        static byte[] comHashes = new byte[0];
        static ushort[] comNames = new ushort[0];

        /// <summary>
        /// Pro and community entries are added only while Pro.Active is true, matching what Lookup
        /// actually searches.
        /// </summary>
        public static int Count { get { return (names == null ? 0 : names.Length) + (Pro.Active ? (proNames == null ? 0 : proNames.Length) + (comNames == null ? 0 : comNames.Length) : 0); } }
        /// <summary>
        /// Guards every swap of a table's arrays and every lookup, so a search never pairs hashes
        /// from one load with names from another.
        /// </summary>
        static readonly object gate = new object();

        static string SavedFile { get { return Path.Combine(Engine.Folder, "coreshield-defs.bin"); } }
        static string ProFile { get { return Path.Combine(Engine.Folder, "coreshield-defs-pro.bin"); } }

        public static string Date
        {
            get
            {
                // Digits 0–3, 4–5 and 6–7 become a dash-separated date, and digits 8–9 the hour
                // after " kl. ". Any other length, such as "0" before a load, gives a dash.
                string v = Version.ToString();
                return v.Length != 10 ? "–" : v.Substring(0, 4) + "-" + v.Substring(4, 2) + "-" + v.Substring(6, 2) + " kl. " + v.Substring(8, 2);
            }
        }

        /// <summary>Fra ressourcen, særskilt hvis den nyeste ikke er hentet endnu.</summary>
        static byte[] Embedded()
        {
            // Returns null when the assembly has no resource of that name, so LoadBest goes on
            // with the saved file alone.
            using (Stream s = typeof(Defs).Assembly.GetManifestResourceStream("coreshield-defs.bin"))
            {
                if (s == null) return null;
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        public static void LoadBest()
        {
            // The embedded copy loads first. The saved download replaces it only when its version
            // is strictly higher.
            byte[] emb = Embedded();
            if (emb != null) Load(emb);
            try
            {
                if (File.Exists(SavedFile))
                {
                    byte[] saved = File.ReadAllBytes(SavedFile);
                    if (VersionOf(saved) > Version) Load(saved);
                }
            }
            catch { /* beskadiget fil — behold den indbyggede */ }
            // Failures with the Pro file are ignored, leaving the Pro table as it was.
            try { if (File.Exists(ProFile)) LoadPro(File.ReadAllBytes(ProFile)); } catch { }
            Yara.LoadSaved();
            Community.LoadSaved();
        }

        /// <summary>Versionen i en databasefil uden at læse hele den ind (til kontrol ved hentning).</summary>
        public static int VersionOf(byte[] gz)
        {
            try
            {
                // Only the 4-byte magic and the version are decompressed. Bad gzip data, a short
                // stream or a wrong magic all return 0, which the callers' greater-than checks
                // reject.
                using (BinaryReader r = new BinaryReader(new GZipStream(new MemoryStream(gz), CompressionMode.Decompress)))
                    return Encoding.ASCII.GetString(r.ReadBytes(4)) == "CSD1" ? r.ReadInt32() : 0;
            }
            catch { return 0; }
        }

        public static void Load(byte[] gz)
        {
            int v; string[] lab; byte[] h; ushort[] nm;
            // Parse throws on a bad file before anything is assigned, so the previous table stays
            // in effect.
            Parse(gz, out v, out lab, out h, out nm);
            lock (gate) { Version = v; labels = lab; hashes = h; names = nm; }
        }

        public static void LoadPro(byte[] gz)
        {
            int v; string[] lab; byte[] h; ushort[] nm;
            Parse(gz, out v, out lab, out h, out nm);
            lock (gate) { ProVersion = v; proLabels = lab; proHashes = h; proNames = nm; }
        }

        /// <summary>
        /// Fælles definitioner fra fællesskabet. Ligger som en tredje, lille database
        /// ved siden af CoreShields og Pro.
        /// </summary>
        public static void LoadCommunity(List<KeyValuePair<string, string>> list)
        {
            // Only keys of exactly 64 characters are kept. A 64-character key with non-hex
            // characters makes Convert.ToByte throw out of this method before anything is
            // replaced.
            List<KeyValuePair<string, string>> rows = list.Where(kv => kv.Key != null && kv.Key.Length == 64).ToList();
            var sorted = rows.Select(kv => new
            {
                H = Enumerable.Range(0, 32).Select(i => Convert.ToByte(kv.Key.Substring(i * 2, 2), 16)).ToArray(),
                N = (kv.Value ?? "") + " (CoreShield-fællesskab)"
            }).OrderBy(r => r.H, Comparer<byte[]>.Create(delegate(byte[] a, byte[] b) {
                // Bytes compare as unsigned values, the same order Find uses, which is what lets
                // the binary search work on this table.
                for (int i = 0; i < 32; i++) { int c = a[i].CompareTo(b[i]); if (c != 0) return c; }
                return 0;
            })).ToList();
            // Identical labels collapse into one entry, so three rows with the same value share
            // one label and their names entries hold the same index.
            string[] lab = sorted.Select(r => r.N).Distinct().ToArray();
            Dictionary<string, int> ix = lab.Select((n, i) => new { n = n, i = i }).ToDictionary(x => x.n, x => x.i);
            byte[] h = new byte[sorted.Count * 32];
            ushort[] nm = new ushort[sorted.Count];
            for (int i = 0; i < sorted.Count; i++) { Buffer.BlockCopy(sorted[i].H, 0, h, i * 32, 32); nm[i] = (ushort)ix[sorted[i].N]; }
            lock (gate) { comLabels = lab; comHashes = h; comNames = nm; }
        }

        static void Parse(byte[] gz, out int version, out string[] lab, out byte[] h, out ushort[] nm)
        {
            // Layout: the ASCII magic "CSD1", a 32-bit version, a label count followed by that
            // many length-prefixed UTF-8 strings, an entry count, then per entry 32 hash bytes and
            // a 16-bit label index. BinaryReader reads all the numbers little-endian.
            using (BinaryReader r = new BinaryReader(new GZipStream(new MemoryStream(gz), CompressionMode.Decompress), Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "CSD1") throw new InvalidDataException("Ukendt definitionsfil.");
                version = r.ReadInt32();
                int nL = r.ReadInt32(); lab = new string[nL];
                for (int i = 0; i < nL; i++) lab[i] = r.ReadString();
                int n = r.ReadInt32();
                // Entries are stored in file order, so the file must already be sorted ascending
                // for Find to work.
                h = new byte[n * 32]; nm = new ushort[n];
                for (int i = 0; i < n; i++)
                {
                    // ReadBytes reads on until it has all 32 bytes or the stream ends. Fewer means
                    // the file is truncated, and it throws so the old database stays in place.
                    byte[] e = r.ReadBytes(32);
                    if (e.Length != 32) throw new InvalidDataException("Definitionsfilen er afkortet.");
                    Buffer.BlockCopy(e, 0, h, i * 32, 32);
                    nm[i] = r.ReadUInt16();
                }
            }
        }

        public static string Lookup(byte[] sha)
        {
            // Pro.Active is read once before taking the lock. The main table is searched first,
            // and the Pro and community tables only on a miss, so the first match wins.
            bool pro = Pro.Active;
            lock (gate)
            {
                return Find(hashes, names, labels, sha) ?? (pro ? Find(proHashes, proNames, proLabels, sha) ?? Find(comHashes, comNames, comLabels, sha) : null);
            }
        }

        static string Find(byte[] hashes, ushort[] names, string[] labels, byte[] sha)
        {
            // Searches whole 32-byte records. A null or empty names array leaves hi at -1 and
            // returns null at once.
            int lo = 0, hi = names == null ? -1 : names.Length - 1;
            while (lo <= hi)
            {
                // Example with three records: lo 0, hi 2, mid 1. If record 1 is lower than sha at
                // its first differing byte, c is negative and the search continues on record 2
                // alone.
                int mid = (lo + hi) / 2, c = 0;
                for (int i = 0; i < 32 && c == 0; i++) c = hashes[mid * 32 + i].CompareTo(sha[i]);
                if (c == 0) return labels[names[mid]];
                if (c < 0) lo = mid + 1; else hi = mid - 1;
            }
            return null;
        }

        /// <summary>Henter nyere definitioner. Returnerer true, hvis databasen blev opdateret.</summary>
        public static bool Update()
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            byte[] data;
            using (WebClient wc = new WebClient())
                data = wc.DownloadData(SiteConfig.At("https://updates.example/coreshield-defs.bin?t=" + DateTime.UtcNow.Ticks));
            // The single | evaluates all three updates even when an earlier one returns true.
            bool changed = UpdatePro() | Yara.Update() | Community.Update();
            // An equal or older main download is not loaded, but the result still reports changes
            // in the other tables.
            if (VersionOf(data) <= Version) return changed;
            // Loading before writing means a file that fails to parse throws here and is never
            // saved over the current one.
            Load(data);
            Directory.CreateDirectory(Engine.Folder);
            File.WriteAllBytes(SavedFile, data);
            return true;
        }

        /// <summary>Henter Pro-databasen med firmaets token. Uændret (304) eller ugyldig (401) giver ingenting.</summary>
        static bool UpdatePro()
        {
            string token = Pro.Token;
            if (!Pro.Active || token == null) return false;
            try
            {
                // have sends the current Pro version. A non-OK status returns false, and so does
                // any exception, including a network failure or an error status thrown by
                // GetResponse.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(SiteConfig.At("https://updates.example/api/coreshield.php?action=defs_pro&have=" + ProVersion));
                req.UserAgent = "DranoNia-CoreShield/" + Program.Version;
                // 60,000 ms, one minute, for the request.
                req.Timeout = 60000;
                req.Headers["X-CC-Token"] = token;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return false;     // uændret — allerede nyeste
                    MemoryStream m = new MemoryStream();
                    resp.GetResponseStream().CopyTo(m);
                    byte[] data = m.ToArray();
                    // A response no newer than the loaded Pro table is discarded, so the Pro file
                    // is rewritten only on an actual upgrade.
                    if (VersionOf(data) <= ProVersion) return false;
                    LoadPro(data);
                    Directory.CreateDirectory(Engine.Folder);
                    File.WriteAllBytes(ProFile, data);
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
