/*
 * Shares findings between Pro users. Report uploads one detected file's hash and details in the
 * background. Update fetches the shared hash set, passes it to Defs.LoadCommunity and saves the
 * raw JSON, which LoadSaved reloads on the next start. Version records the loaded set and is sent
 * with each Update, and any failure leaves the previous set in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DranoNia.CoreShield {
  // Fællesskabet: Pro-brugeres fund sendes til serveren, og alle Pro-brugere
  // henter det fælles sæt af hashes som ekstra definitioner.
  static class Community {
    /// <summary>
    /// Stays 0 until Use loads a set, so a first Update with no saved file sends have=0.
    /// </summary>
    public static int Version = 0;  // fællessættets versionsnummer (server)
    static string File_ { get { return Path.Combine(Engine.Folder, "coreshield-faelles.json"); } }

    /// <summary>
    /// Builds the request for one API action with a 30-second timeout and the token in a header;
    /// callers can append more query parameters to action, as Update does.
    /// </summary>
    static HttpWebRequest Request(string action, string token) {
      HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(SiteConfig.At("https://www.dranonia.dk/api/coreshield.php?action=" + action));
      rq.UserAgent = "DranoNia-CoreShield/" + Program.Version;
      rq.Timeout = 30000;
      rq.Headers["X-CC-Token"] = token;
      return rq;
    }

    // Et fund sendes til fællessættets kvalitetssikring.
    public static void Report(string sha, string name, string source, long size, bool restored) {
      string tok = Pro.Token;
      // The token is read once, so the upload task uses the value that passed this check; a hash
      // that is not 64 characters long (hex SHA-256) is dropped.
      if (!Pro.Active || tok == null || !Settings.Community || sha == null || sha.Length != 64) {
        return;
      }
      if (name != null && name.StartsWith("EICAR", StringComparison.OrdinalIgnoreCase)) {
        return;  // testfilen skal ikke ind i fællessættet
      }
      // The JSON is built on the calling thread and only the upload runs on a pool thread; every
      // network or server error is discarded.
      string js = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
        { "id", Heartbeat.Id() }, { "sha256", sha.ToLowerInvariant() },
        { "name", name ?? "" }, { "source", source },
        { "size", size }, { "restored", restored }
      });
      Task.Run(delegate {
        try {
          HttpWebRequest rq = Request("report", tok);
          rq.Method = "POST"; rq.ContentType = "application/json";
          byte[] b = Encoding.UTF8.GetBytes(js);
          rq.ContentLength = b.Length;
          using (Stream s = rq.GetRequestStream()) {
            s.Write(b, 0, b.Length);
          }
          using (rq.GetResponse()) {
          }
        } catch (Exception) {
        }
      });
    }

    // Hvor fundet stammer fra: fundets egen kilde, ransomware-vagten,
    // e-mail-scanningen, en regel eller definitionerne.
    public static string SourceOf(Threat t) {
      // The checks run in this order, so an explicit Source always wins; a Virus-kind threat named
      // "Ransomware x" with no Source gives "ransomware".
      if (!string.IsNullOrEmpty(t.Source)) {
        return t.Source;
      }
      if (t.Name != null && t.Name.StartsWith("Ransomware", StringComparison.OrdinalIgnoreCase)) {
        return "ransomware";
      }
      if (t.Name != null && t.Name.StartsWith("E-mail", StringComparison.OrdinalIgnoreCase)) {
        return "e-mail";
      }
      if (t.Kind != Kind.Virus) {
        return "regel";
      }
      return "definitioner";
    }

    public static void LoadSaved() {
      if (!File.Exists(File_)) {
        return;
      }
      try {
        Use(File.ReadAllText(File_, Encoding.UTF8));
      } catch (Exception) {
      }
    }

    static bool Use(string json) {
      var rows = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json);
      // Each "hashes" entry must be an array starting with two strings; any other shape throws
      // before Version changes.
      var list = ((ArrayList)rows["hashes"]).Cast<ArrayList>().Select(a => new KeyValuePair<string, string>((string)a[0], (string)a[1])).ToList();
      Defs.LoadCommunity(list);
      Version = Convert.ToInt32(rows["version"]);
      return true;
    }

    public static bool Update() {
      string tok = Pro.Token;
      if (!Pro.Active || tok == null) {
        return false;
      }
      try {
        using (HttpWebResponse rs = (HttpWebResponse)Request("community&have=" + Version, tok).GetResponse()) {
          if (rs.StatusCode != HttpStatusCode.OK) {   // uændret sæt = tom side
            return false;
          }
          string js;
          using (StreamReader sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) {
            js = sr.ReadToEnd();
          }
          if (!Use(js)) {
            return false;
          }
          // The file is written only after Use succeeded, so a reply that fails to parse never
          // overwrites the saved set.
          Directory.CreateDirectory(Engine.Folder);
          File.WriteAllText(File_, js, Encoding.UTF8);  // gemmes til næste start
          return true;
        }
      } catch (Exception) {
        return false;  // ikke i Pro (403) eller offline – det gamle sæt gælder
      }
    }
  }
}
