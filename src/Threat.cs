using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace DranoNia.CoreShield {
  class Threat {
    public string Path;
    public string Name;
    public Kind Kind;
    public string Source;
    /// <summary>
    /// Virus means a harmful finding. Any other kind is shown as suspicious.
    /// </summary>
    public string KindText { get { return Kind == Kind.Virus ? "Skadelig" : "Mistænkelig"; } }
    public string Sha = "";

    public Threat() {
    }
  }
}

namespace DranoNia.CoreShield {
  static class Engine {
    public static JavaScriptSerializer Serializer() {
      // The default maximum length is too small for large definition sets, so it is raised to the
      // limit.
      return new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
    }

    /// <summary>
    /// A log kept like MailEvent's: one JSON object a line in Engine.Folder, newest first, broken
    /// lines skipped; times come back in local time.
    /// </summary>
    public static List<T> Lines<T>(string file, Func<T, DateTime> when, Action<T, DateTime> setWhen) where T : class {
      try {
        if (!File.Exists(file)) return new List<T>();
        var js = Serializer();
        return File.ReadAllLines(file, System.Text.Encoding.UTF8).Where(l => l.Length > 2)
          .Select(l => { try { return js.Deserialize<T>(l); } catch (Exception) { return null; } })
          .Where(x => x != null).Select(x => { setWhen(x, when(x).ToLocalTime()); return x; })
          .OrderByDescending(when).ToList();
      } catch (Exception) { return new List<T>(); }
    }

    /// <summary>Adds one line to such a log; only the newest 200 are kept.</summary>
    public static void AddLine(string file, object item) {
      try {
        var all = File.Exists(file) ? File.ReadAllLines(file, System.Text.Encoding.UTF8).ToList() : new List<string>();
        all.Add(Serializer().Serialize(item));
        Directory.CreateDirectory(Folder);
        File.WriteAllLines(file, all.Skip(Math.Max(0, all.Count - 200)), System.Text.Encoding.UTF8);
      } catch (Exception) { }
    }

    public static string Folder {
      // This is the per-user local data folder. The community set is saved here.
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DranoNia\\CoreShield"); }
    }
  }
}
