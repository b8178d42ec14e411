/*
 * Wraps the native YARA-X C library to scan byte buffers against a rule pack. Load checks a "CSY2"
 * header, XOR-decodes and gunzips the body, turns it into native rules and a scanner, and swaps
 * them in under the gate lock. LoadSaved and Update feed Load from the local file or from the
 * server, and Update writes accepted packs back to disk. Match sets filename globals and runs the
 * scan; the library calls OnRule for each matching rule, which uses OnMeta to collect metadata and
 * stores the first rule that passes the prefix and score filters in found. All scanner state is
 * static and shared, so scans are serialised.
 */
using System.Runtime.InteropServices;

namespace DranoNia.CoreShield {
    internal static class Yara {
        /// <summary>
        /// 32L &lt;&lt; 20 is 33,554,432 bytes, that is 32 MiB.
        /// </summary>
        public const long MaxSize = 32L << 20;
        private const string Dll = "yara_x_capi.dll";

        /// <summary>
        /// The native scanner calls this with the matching rule's handle and the user value given
        /// at registration, which is always Zero here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RuleCallback(nint rule, nint user);
        // (metadata-værdier er struct'en YRX_METADATA { identifier; YRX_METADATA_VALUE })
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MetaCallback(nint meta, nint user);

        /// <summary>
        /// Each import that returns an int reports a status, and the code treats only 0 as success.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_rules_deserialize(byte[] data, nuint len, out nint rules);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void yrx_rules_destroy(nint rules);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_scanner_create(nint rules, out nint scanner);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void yrx_scanner_destroy(nint scanner);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_scanner_set_timeout(nint scanner, ulong seconds);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_scanner_on_matching_rule(nint scanner, RuleCallback cb, nint user);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_scanner_set_global_str(nint scanner, byte[] ident, byte[] value);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_scanner_scan(nint scanner, byte[] data, nuint len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_rule_identifier(nint rule, out nint ident, out nuint len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int yrx_rule_iter_metadata(nint rule, MetaCallback cb, nint user);

        private static readonly object gate = new object();
        /// <summary>
        /// Native handles, where Zero means no pack is loaded; Load always replaces both together.
        /// </summary>
        private static nint rules, scanner;
        /// <summary>
        /// Written by OnRule during a scan and read by Match afterwards; Match resets it to null
        /// before each scan.
        /// </summary>
        private static string found;

        // regler med disse præfikser er generiske/jagt-regler og tæller ikke som fund
        private static readonly string[] Skip = { "SUSP_", "HUNT_", "LOG_", "INFO_", "DEBUG_",
                                                  "TEST_", "GEN_SUSP", "SUSPICIOUS_" };

        // callbacks holdes i felter, så GC ikke fjerner dem mens native-koden bruger dem
        private static readonly RuleCallback onRule = new RuleCallback(OnRule);
        private static readonly MetaCallback onMeta = new MetaCallback(OnMeta);

        // pakkens version (filen er "CSY2" + version(4 LE) + antal(4 LE) + gzip, XOR'et)
        public static int Version;
        public static int Count;

        public static bool Loaded { get { return rules != System.IntPtr.Zero; } }
        private static string File_ { get { return System.IO.Path.Combine(Engine.Folder, "coreshield-yara-pro.bin"); } }
        private static byte[] Z(string s) { return System.Text.Encoding.UTF8.GetBytes(s + "\0"); }

        /// <summary>
        /// Recomputed on every access; SHA-256 yields 32 bytes, so the XOR key repeats every 32
        /// bytes.
        /// </summary>
        private static byte[] Key {
            get { using (var sha = System.Security.Cryptography.SHA256.Create())
                  { return sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes("CoreShield YARA-pakke 1")); } }
        }

        /// <summary>
        /// Skips the 12-byte header, then XORs body byte i with k[i % 32], so body byte 40 uses
        /// k[8]; a wrong key or a damaged body shows up as InvalidDataException from the gzip
        /// reader, which Load catches.
        /// </summary>
        private static byte[] Unpack(byte[] file) {
            var k = Key; var data = new byte[file.Length - 12];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(file[12 + i] ^ k[i % k.Length]);
            using (var gz = new System.IO.Compression.GZipStream(
                       new System.IO.MemoryStream(data), System.IO.Compression.CompressionMode.Decompress)) {
                var o = new System.IO.MemoryStream(); gz.CopyTo(o); return o.ToArray(); }
        }

        /// <summary>Versionen i en pakke-fil (CSY2…) — 0 hvis den ikke er en pakke.</summary>
        public static int VersionOf(byte[] file) {
            // Rejects null input, anything shorter than the 12-byte header (magic, version, count)
            // or a wrong magic; a pack whose stored version is 0 is rejected the same way by Load.
            if (file == null || file.Length < 12 || System.Text.Encoding.ASCII.GetString(file, 0, 4) != "CSY2") return 0;
            return System.BitConverter.ToInt32(file, 4);
        }

        /// <summary>Dekrypter og indlæs en pakke-fil; den erstatter den aktive
        /// regelsamling. False hvis filen eller YARA-biblioteket ikke kan bruges.</summary>
        public static bool Load(byte[] file) {
            int ver = VersionOf(file);
            if (ver == 0) return false;                      // ikke en pakke-fil
            byte[] bytes;
            try { bytes = Unpack(file); } catch (System.IO.InvalidDataException) { return false; }   // tampered/korrupt fil: afvis
            nint r, s;
            // The new rules and scanner are built before the lock is taken, so a bad pack leaves
            // the active pair untouched; if scanner creation fails the new rules are released, and
            // the three catches turn a missing or mismatched native library into false.
            try {
                if (yrx_rules_deserialize(bytes, (nuint)bytes.Length, out r) != 0) return false;   // korrupt pakke
                if (yrx_scanner_create(r, out s) != 0) { yrx_rules_destroy(r); return false; }
                yrx_scanner_set_timeout(s, 10);
                yrx_scanner_on_matching_rule(s, onRule, System.IntPtr.Zero);
                // Swapping under gate means Match never scans with a destroyed handle; the old
                // scanner is destroyed before the rules it was created from.
                lock (gate) {
                    if (scanner != System.IntPtr.Zero) yrx_scanner_destroy(scanner);
                    if (rules != System.IntPtr.Zero) yrx_rules_destroy(rules);
                    rules = r; scanner = s;
                    Version = ver;
                    // Count comes from the header at offset 8, not from the deserialised rules.
                    Count = System.BitConverter.ToInt32(file, 8);
                }
                return true;
            }
            catch (System.DllNotFoundException) { return false; }
            catch (System.BadImageFormatException) { return false; }
            catch (System.EntryPointNotFoundException) { return false; }
        }

        public static void LoadSaved() {
            // Load's result is ignored and every exception is swallowed, so a missing or bad saved
            // file just leaves the current pack in place.
            try { if (System.IO.File.Exists(File_)) Load(System.IO.File.ReadAllBytes(File_)); } catch (System.Exception) { }
        }

        /// <summary>Hent en nyere YARA-pakke (Pro), indlæs den og gem den lokalt.</summary>
        public static bool Update() {
            var token = Pro.Token;
            if (!Pro.Active || token == null) return false;
            try {
                // have carries the loaded version, which is 0 while nothing is loaded.
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(SiteConfig.At(SiteConfig.Url + "api/coreshield.php?action=yara_pro&have=" + Version));
                req.UserAgent = "DranoNia-CoreShield/" + Program.Version; req.Timeout = 120000;
                req.Headers["X-CC-Token"] = token;
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse()) {
                    // Any status other than 200 means no update.
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK) return false;      // 204: nyeste har vi
                    var ms = new System.IO.MemoryStream(); resp.GetResponseStream().CopyTo(ms);
                    var bytes = ms.ToArray();
                    // A pack that is not newer is ignored: with version 5 loaded, a returned
                    // version 5 gives false.
                    if (VersionOf(bytes) <= Version) return false;
                    // Loading before writing means only a pack that deserialised and got a scanner
                    // is saved to disk.
                    if (!Load(bytes)) return false;
                    System.IO.Directory.CreateDirectory(Engine.Folder);
                    System.IO.File.WriteAllBytes(File_, bytes);
                    return true;
                }
            } catch (System.Exception) { return false; }
        }

        // samtidige kald serialiseres: scanneren og 'found' deles mellem alle kald
        public static string Match(string name, byte[] data) {
            lock (gate) {
                // Returns null here as well as when no rule qualifies, so callers cannot tell the
                // two cases apart.
                if (scanner == System.IntPtr.Zero) return null;
                found = null;
                // filnavnet (uden sti) er "filename"; den fulde sti bæres med som "filepath"
                string fn = System.IO.Path.GetFileName(name);
                // The scanner is reused, so the globals are set again on every call; for
                // "C:\a\b.EXE" filename is "b.EXE" and extension is ".exe".
                yrx_scanner_set_global_str(scanner, Z("filename"), Z(fn));
                yrx_scanner_set_global_str(scanner, Z("filepath"), Z(name));
                yrx_scanner_set_global_str(scanner, Z("extension"),
                    Z(System.IO.Path.GetExtension(fn).ToLowerInvariant()));
                // OnRule runs while this call is in progress and still under the lock, so found
                // and meta are never shared with another scan; the scan status is ignored.
                yrx_scanner_scan(scanner, data, (nuint)data.Length);
                return found;
            }
        }

        private static void OnRule(nint rule, nint user) {
            // Once a qualifying rule has been stored, later matches in the same scan are ignored.
            if (found != null) return;
            nint ptr; nuint len;
            if (yrx_rule_identifier(rule, out ptr, out len) != 0) return;
            // Copies len bytes out of native memory because the identifier is not NUL-terminated
            // here.
            var b = new byte[(int)(uint)len]; Marshal.Copy(ptr, b, 0, b.Length);
            var ident = System.Text.Encoding.UTF8.GetString(b);
            // Prefix match ignores case, so "susp_x" is skipped just like "SUSP_X".
            foreach (var p in Skip) if (ident.StartsWith(p, System.StringComparison.OrdinalIgnoreCase)) return;
            // Each rule gets a fresh dictionary, which OnMeta fills during the next call.
            meta = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
            yrx_rule_iter_metadata(rule, onMeta, System.IntPtr.Zero);
            // score under 70 tæller ikke; uden score-felt tæller reglen
            object sc;
            // Only integer scores are compared: score 69 skips the rule, 70 keeps it, and a string
            // score or no score keeps it.
            if (meta.TryGetValue("score", out sc) && sc is long && (long)sc < 70) return;
            object o; meta.TryGetValue("author", out o);
            string a = o as string;
            // "Win_Trojan_X" with author "Ann" becomes "Win Trojan X (Ann)"; an author longer than
            // 40 characters is cut to 40 plus an ellipsis.
            found = ident.Replace('_', ' ')
                  + (string.IsNullOrEmpty(a) ? "" : " (" + (a.Length > 40 ? a.Substring(0, 40) + "…" : a) + ")");
        }

        /// <summary>
        /// Filled by OnMeta and read by OnRule, both only during a scan inside Match's lock.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, object> meta;
        private static void OnMeta(nint m, nint user) {
            // Reads the identifier pointer at offset 0, a kind int at 8 and the value at 16; kind
            // 0 is stored as a long and kind 3 as a string, and any other kind is dropped.
            var key = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(m, 0));
            if (key == null) return;
            int kind = Marshal.ReadInt32(m, 8);                     // det dokumenterede layout
            if (kind == 0) meta[key] = Marshal.ReadInt64(m, 16);
            else if (kind == 3) meta[key] = Utf8(Marshal.ReadIntPtr(m, 16));
        }
        private static string Utf8(nint p) {
            if (p == System.IntPtr.Zero) return null;
            // Counts bytes up to the NUL terminator, then decodes exactly those bytes as UTF-8.
            int n = 0; while (Marshal.ReadByte(p, n) != 0) n++;
            var b = new byte[n]; Marshal.Copy(p, b, 0, n); return System.Text.Encoding.UTF8.GetString(b);
        }
    }
}
