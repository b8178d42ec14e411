/*
 * Keeps the Pro subscription state for the current Windows user and passes scan paths from one
 * program instance to another. Pro signs in over a cookie-bound web session, exchanges it for a
 * device token stored with DPAPI, and then uses that token in Check to fetch the licence and cache
 * it with a timestamp that Active trusts for a limited offline window. Load, Check and Forget
 * share the static fields Licensed, Email, Until and checkedAt, and every Call shares the cookie
 * jar and csrf value. ScanQueue appends paths to a text file and sets a named event, and the
 * running instance drains the file with Take.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DranoNia.CoreShield {
    // Abonnementet. Ingen nøgler i klienten: den sender e‑mail og kode til dranonia.dk, som afgør
    // om Pro er købt for kontoen.
    // Svaret gemmes krypteret i %LocalAppData% og bruges, indtil det er for gammelt.
    internal static class Pro {
        private const string App = "coreshield-pro"; // serverens produktnavn
        /// <summary>
        /// Kept as a string and parsed by Active on every read.
        /// </summary>
        private const string OfflineDays = "14";     // antal dage en gemt status gælder uden kontakt til serveren

        /// <summary>
        /// One container serves every call, so the session cookie from the "me" request carries
        /// into login, MFA and pro_token.
        /// </summary>
        private static readonly CookieContainer jar = new CookieContainer();
        /// <summary>
        /// Empty until a response supplies one; after that it is sent with every later call.
        /// </summary>
        private static string csrf = "";

        /// <summary>
        /// When set, Active is true regardless of licence or cache age; nothing in Pro sets it.
        /// </summary>
        public static bool Forced;
        public static bool Licensed;
        public static string Email = "", Until = "";
        /// <summary>
        /// MinValue means never checked, which makes the age check in Active fail.
        /// </summary>
        private static DateTime checkedAt = DateTime.MinValue;

        static Pro() {
            // ORs in TLS 1.2 so protocols that are already enabled stay on. Load then runs once,
            // on first use of the class, so cached status exists before any network call.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Load();
        }

        public static bool Active {
            get {
                if (Forced) return true;
                // Age must be at most 14 days, and checkedAt may be at most a day in the future,
                // which catches a clock set back. For example, a check 10 days ago stays active,
                // while one 15 days ago does not until Check succeeds.
                return Licensed && (DateTime.Now - checkedAt).TotalDays <= int.Parse(OfflineDays) && checkedAt <= DateTime.Now.AddDays(1);
            }
        }
        /// <summary>
        /// Decrypts the file on every call, so an unreadable token counts as logged out.
        /// </summary>
        public static bool LoggedIn { get { return Read(TokenFile) != null; } }
        public static string Token { get { return Read(TokenFile); } }
        public static string Status {
            get {
                if (Active) return "CoreShield Pro er aktiv" + (Email.Length > 0 ? " · " + Email : "");
                if (!LoggedIn) return "Gratis udgave";
                return "Gratis udgave · " + Email + " har ingen Pro-licens";
            }
        }

        // --- persistens (token og status beskyttes med Windows' DPAPI, der er bundet til brugeren) ---

        private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DranoNia\\CoreShield"); } }
        private static string TokenFile { get { return Path.Combine(Dir, "pro-token.bin"); } }
        private static string StatusFile { get { return Path.Combine(Dir, "pro-status.bin"); } }

        private static string Read(string file) {
            // Returns null for a missing file, data protected for another user or damaged, or an
            // I/O error; other exceptions propagate.
            try { return File.Exists(file) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) : null; }
            catch (CryptographicException) { return null; }
            catch (IOException) { return null; }
        }
        private static void Write(string file, string text) {
            Directory.CreateDirectory(Dir);
            // Overwrites the whole file; errors are not caught here.
            File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }
        private static void Load() {
            var s = Read(StatusFile);
            if (s == null) return;
            // Expects the four lines Check writes: flag, email, until and a round-trip timestamp.
            // With fewer than four, the in-memory defaults stay.
            var p = s.Split('\n');
            if (p.Length < 4) return;
            Licensed = p[0] == "1";
            Email = p[1];
            Until = p[2];
            // If parsing fails, checkedAt becomes MinValue, so a stored "1" still leaves Active
            // false.
            DateTime.TryParse(p[3], null, DateTimeStyles.RoundtripKind, out checkedAt);
        }
        private static void Forget() {
            Licensed = false; Email = Until = ""; checkedAt = DateTime.MinValue;
            // Deletion errors are ignored, so the in-memory state is cleared even if a file stays
            // behind.
            foreach (var f in new[] { TokenFile, StatusFile })
                try { File.Delete(f); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }

        // --- serveren ---

        private static Dictionary<string, object> Call(string path, string method, object body, string token) {
            var r = (HttpWebRequest)WebRequest.Create(SiteConfig.At("https://www.dranonia.dk/" + path));
            r.Method = method;
            r.CookieContainer = jar;
            r.UserAgent = "DranoNia-CoreShield/0.7.2";
            r.Timeout = 30000;
            r.Accept = "application/json";
            if (csrf.Length > 0) r.Headers["X-CSRF-Token"] = csrf;
            // Only the installer calls pass a token; web-session calls pass null.
            if (token != null) r.Headers["X-CC-Token"] = token;
            if (body != null) {
                var data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                r.ContentType = "application/json";
                r.ContentLength = data.Length;
                using (var s = r.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)r.GetResponse(); }
            catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw new ApiException(0, "Ingen forbindelse til dranonia.dk."); }
            using (resp) {
                Dictionary<string, object> json;
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    // A null result or a body that is not a JSON object becomes an empty
                    // dictionary, so the status check below still runs.
                    try { json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd()) ?? new Dictionary<string, object>(); }
                    catch (ArgumentException) { json = new Dictionary<string, object>(); }
                    catch (InvalidOperationException) { json = new Dictionary<string, object>(); }
                }
                object c;
                // Taken from any reply, error replies included, before the status is checked.
                if (json.TryGetValue("csrf", out c) && c is string) csrf = (string)c;
                int status = (int)resp.StatusCode;
                // A 401 carrying a "message" string throws with that text; without one, the text
                // reads "...fejl 401.".
                if (status >= 400) throw new ApiException(status, Str(json, "message") ?? ("Serveren svarede med fejl " + status + "."));
                return json;
            }
        }
        /// <summary>
        /// Yields a value only when it is a string; a null dictionary, as from a missing "user",
        /// gives null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : null; }

        // True betyder at kontoen har to‑faktor‑godkendelse og at koden skal sendes med Mfa.
        public static bool Login(string email, string password) {
            // Fills the jar with a session and the csrf value before the POST login needs them.
            Call("api/auth.php?action=me", "GET", null, null); // henter csrf og sessionen
            var r = Call("api/auth.php?action=login", "POST", new Dictionary<string, object> { { "email", email }, { "password", password } }, null);
            object m;
            // Only a boolean true counts; a missing key or any other type means no MFA step.
            return r.TryGetValue("mfa_required", out m) && m is bool && (bool)m;
        }
        /// <summary>
        /// Relies on the session cookie from the preceding Login in the same process.
        /// </summary>
        public static void Mfa(string code) { Call("api/auth.php?action=mfa_login", "POST", new Dictionary<string, object> { { "code", code } }, null); }

        // Opretter et login der kun duer til installeren. Websessionen logges ud bagefter.
        public static void CreateToken() {
            // Uses the signed-in web session, so it must follow a successful Login, and Mfa where
            // required.
            var r = Call("api/installer.php?action=pro_token&app=" + App, "POST", new Dictionary<string, object> { { "device", Environment.MachineName } }, null);
            var t = Str(r, "token");
            // Nothing is written when the reply lacks a token string.
            if (t == null) throw new ApiException(500, "Serveren gav ikke noget login.");
            Write(TokenFile, t);
            // The token is already saved, so a failed logout is ignored.
            try { Call("api/auth.php?action=logout", "POST", new Dictionary<string, object>(), null); } catch (ApiException) { }
        }

        public static void Check() {
            var t = Read(TokenFile);
            // Without a token, the cached status is left as it is.
            if (t == null) return;
            Dictionary<string, object> r;
            try { r = Call("api/installer.php?action=pro_check&app=" + App, "GET", null, t); }
            catch (ApiException ex) {
                // Other errors keep the cache, so Active can stay true within the offline window.
                if (ex.Status == 401) Forget(); // login tilbagekaldt eller udløbet
                throw;
            }
            // "user" must be a nested object; otherwise Email becomes empty.
            var user = r.ContainsKey("user") ? r["user"] as Dictionary<string, object> : null;
            object lic;
            Licensed = r.TryGetValue("licensed", out lic) && lic is bool && (bool)lic;
            Email = Str(user, "email") ?? "";
            Until = Str(r, "until") ?? "";
            checkedAt = DateTime.Now;
            // Written in the exact format Load parses back.
            Write(StatusFile, (Licensed ? "1" : "0") + "\n" + Email + "\n" + Until + "\n" + checkedAt.ToString("o"));
        }
        public static void Logout() {
            var t = Read(TokenFile);
            // The server logout is best effort; an ApiException still lets Forget run.
            if (t != null) try { Call("api/installer.php?action=pro_logout&app=" + App, "POST", new Dictionary<string, object>(), t); } catch (ApiException) { }
            Forget();
        }
    }

    // Scan der kommer ind udefra, fx fra en anden start af programmet. Den kørende forekomst
    // får besked via en navngivet hændelse.
    internal static class ScanQueue {
        /// <summary>
        /// The Local\ prefix places the event in the current session's namespace.
        /// </summary>
        public const string Signal = @"Local\DranoNia.CoreShield.Scan";
        private static string File_ { get { return System.IO.Path.Combine(Engine.Folder, "scan-koe.txt"); } }

        // Lægger stien i køen og vækker den kørende forekomst.
        public static void Send(string path) {
            System.IO.Directory.CreateDirectory(Engine.Folder);
            // 50 tries of 50 ms each; if all fail, the path is lost, but the event is still set.
            for (int i = 0; i < 50; i++) { // op til ~2,5 sekunder, hvis filen er optaget
                try { System.IO.File.AppendAllText(File_, path + Environment.NewLine, System.Text.Encoding.UTF8); break; }
                catch (System.IO.IOException) { System.Threading.Thread.Sleep(50); }
            }
            // Up to about 5 seconds; if no event appears, the path stays in the file for a later
            // Take.
            for (int i = 0; i < 50; i++) { // vent lidt på at forekomsten er startet og har åbnet hændelsen
                System.Threading.EventWaitHandle ev;
                if (System.Threading.EventWaitHandle.TryOpenExisting(Signal, out ev)) {
                    using (ev) ev.Set();
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        public static List<string> Take() {
            for (int i = 0; i < 20; i++) {
                try {
                    if (!System.IO.File.Exists(File_)) return new List<string>();
                    string[] lines;
                    // The file is read and emptied under one handle that shares nothing, so a Send
                    // meanwhile waits and retries instead of being lost.
                    using (var fs = new System.IO.FileStream(File_, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) {
                        // Splitting on both CR and LF yields empty entries, which are dropped
                        // below.
                        lines = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8).ReadToEnd().Split('\r', '\n');
                        fs.SetLength(0);
                    }
                    // Drops blank lines and any repeat of a path that differs only by case,
                    // keeping the first spelling and the order; the lines themselves are not
                    // trimmed.
                    return lines.Where(l => l.Trim().Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                }
                catch (System.IO.IOException) { System.Threading.Thread.Sleep(50); }
            }
            // After 20 busy tries, about 1 second, the result is empty and the file is kept for
            // the next call.
            return new List<string>();
        }
    }
}
