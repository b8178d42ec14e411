using System;
using System.IO;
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

    public static string Folder {
      // This is the per-user local data folder. The community set is saved here.
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DranoNia\\CoreShield"); }
    }
  }
}
