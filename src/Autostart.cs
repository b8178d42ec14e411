/*
 * Collects the programs Windows starts automatically and wraps each one in a StartItem. Sources
 * are the Run keys for the current user and the machine (64-bit and WOW6432Node), the user and
 * common Startup folders, Store app startup tasks, and scheduled tasks outside the \Microsoft
 * folders. List gathers every source, runs Judge on each item, and sorts the result. SetEnabled
 * switches an item on or off by writing StartupApproved, the package State value or the task's
 * Enabled flag, so the entry itself stays in place. When admin rights are needed, Elevated
 * restarts the executable with /setstart, and Apply decodes those arguments and calls SetEnabled
 * in the elevated process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    /// <summary>Opstart: læser de steder Windows starter programmer fra og slår dem til eller fra
    /// uden at fjerne selve posten, så det altid kan angres.</summary>
    static class Autostart
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// This path is only read through the machine key opened in the 64-bit view, so it reaches
        /// the 32-bit Run entries explicitly instead of through registry redirection.
        /// </summary>
        const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The trailing backslash lets the StartupApproved subkey name ("Run", "Run32" or
        /// "StartupFolder") be appended directly, as IsApproved and SetEnabled do.
        /// </summary>
        const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        const string AppModel = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\";

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern int SHLoadIndirectString(string source, StringBuilder output, int size, IntPtr reserved);

        /// <summary>
        /// Registry catches its own exceptions, and Packages and Tasks are wrapped here, so a
        /// failure in one of these sources keeps the items already collected from the others.
        /// </summary>
        public static List<StartItem> List()
        {
            var list = new List<StartItem>();
            // The 64-bit view keeps the plain Run path from being redirected to WOW6432Node when
            // the process runs as 32-bit.
            var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            Registry(list, Microsoft.Win32.Registry.CurrentUser, Run, "Run", "Register (bruger)", false);
            Registry(list, machine, Run, "Run", "Register (alle)", true);
            Registry(list, machine, Run32, "Run32", "Register (alle, 32-bit)", true);
            Folder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Opstart-mappe (bruger)", false);
            Folder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Opstart-mappe (alle)", true);
            try { Packages(list); } catch (Exception) { }
            try { Tasks(list); } catch (Exception) { }

            // Every item is judged before sorting, so the ordering sees the fields Judge fills in.
            foreach (var i in list) Judge(i);
            // Farligst forrest, derefter alfabetisk
            return list.OrderByDescending(i => i.Level).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // ---------------------------------------------------------- kilderne

        static void Registry(List<StartItem> list, RegistryKey root, string path, string approved, string where, bool machine)
        {
            // Reading the whole key sits in one try, so an error partway through the values keeps
            // the items added before it.
            try
            {
                using (var k = root.OpenSubKey(path))
                {
                    if (k == null) return;
                    // An empty value name is the key's default value; it is shown as "(standard)",
                    // but ValueName keeps the empty string because StartupApproved is looked up by
                    // the real name.
                    foreach (var name in k.GetValueNames())
                    {
                        var cmd = k.GetValue(name) as string;
                        // `as string` turns values that are not strings into null, so those values
                        // and blank commands are skipped.
                        if (string.IsNullOrWhiteSpace(cmd)) continue;
                        list.Add(new StartItem
                        {
                            Name = name.Length == 0 ? "(standard)" : name, Where = where, Command = cmd,
                            File = FileOf(cmd), Approved = approved, ValueName = name, Machine = machine,
                            Enabled = IsApproved(machine, approved, name)
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only files directly in the folder are listed. ValueName is the file name with its
        /// extension, because StartupApproved\StartupFolder uses that as its value name.
        /// </summary>
        static void Folder(List<StartItem> list, string dir, string where, bool machine)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            foreach (var full in Directory.GetFiles(dir))
            {
                var file = Path.GetFileName(full);
                // The folder's desktop.ini is a settings file, not a program, so it is skipped.
                if (file.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                var item = new StartItem
                {
                    Name = Path.GetFileNameWithoutExtension(full), Where = where, Command = full, File = full,
                    Approved = "StartupFolder", ValueName = file, Machine = machine,
                    Enabled = IsApproved(machine, "StartupFolder", file)
                };
                // Genvejen peger på det egentlige program
                if (Path.GetExtension(full).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The shortcut is read through late-bound WScript.Shell. If this fails or
                        // the target is empty, the item keeps the .lnk path as both File and
                        // Command.
                        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        var lnk = Call(shell, "CreateShortcut", full);
                        var target = (string)Get(lnk, "TargetPath");
                        var args = (string)Get(lnk, "Arguments");
                        if (!string.IsNullOrEmpty(target))
                        {
                            item.File = target;
                            // The target is quoted so that a later FileOf-style parse keeps a path
                            // with spaces whole.
                            item.Command = "\"" + target + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args);
                        }
                    }
                    catch (Exception) { }
                }
                list.Add(item);
            }
        }

        // Apps der starter med Windows: SystemAppData\<pakke>_<udgiver>\<opgave> med State i hver opgave.
        // Opgave-id'et er også nøglen i appens manifest — når den findes dér, har vi både navn
        // og starteren med det samme.
        static void Packages(List<StartItem> list)
        {
            using (var users = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AppModel + "SystemAppData"))
            using (var packages = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AppModel + @"Repository\Packages"))
            {
                // Both the per-user task states and the package repository are needed; if either
                // key is missing, no Store items are produced.
                if (users == null || packages == null) return;
                var all = packages.GetSubKeyNames();
                foreach (var full in users.GetSubKeyNames())
                {
                    // The name is split at its last underscore, e.g. "Vendor.App_abc123" gives
                    // pkgName "Vendor.App" and pubId "abc123". Names with no underscore, or one
                    // only at the start, are skipped.
                    var cut = full.LastIndexOf('_');
                    if (cut <= 0) continue;
                    var pkgName = full.Substring(0, cut);
                    var pubId = full.Substring(cut + 1);
                    foreach (var tid in SubKeys(users, full))
                    {
                        object state;
                        using (var k = users.OpenSubKey(full + "\\" + tid)) state = k == null ? null : k.GetValue("State");
                        // A State that is not a DWORD cannot be mapped to on or off, so that task
                        // is ignored.
                        if (!(state is int)) continue;

                        // Several installed versions can match name and publisher; the highest
                        // version (the part after the name) is taken as the current one.
                        Version pv;
                        var pkgFull = all.Where(p => p.StartsWith(pkgName + "_", StringComparison.OrdinalIgnoreCase)
                            && p.EndsWith("_" + pubId, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(p => Version.TryParse(p.Substring(pkgName.Length + 1).Split('_')[0], out pv) ? pv : new Version()).FirstOrDefault();
                        if (pkgFull == null) continue; // pakken er væk, resten er historik

                        string root = null, label = null;
                        using (var pk = packages.OpenSubKey(pkgFull))
                        {
                            // PackageRootFolder is the install folder that holds AppxManifest.xml
                            // and the executable path given in it.
                            root = pk == null ? null : pk.GetValue("PackageRootFolder") as string;
                            label = pk == null ? null : pk.GetValue("DisplayName") as string;
                        }
                        if (root == null) continue;

                        string opgave = null, exe = null, udgiver = null;
                        try
                        {
                            var m = new XmlDocument();
                            m.Load(Path.Combine(root, "AppxManifest.xml"));
                            // Elements are compared by LocalName, so manifest namespace prefixes
                            // don't matter. If the manifest cannot be loaded, opgave, exe and
                            // udgiver stay null and the name and signer fall back to other
                            // sources.
                            foreach (XmlElement e in m.GetElementsByTagName("*"))
                            {
                                if (e.LocalName == "PublisherDisplayName") udgiver = e.InnerText.Trim();
                                if (e.LocalName != "StartupTask" || e.GetAttribute("TaskId") != tid) continue;
                                opgave = e.GetAttribute("DisplayName");
                                // The executable is taken from the nearest ancestor of the
                                // matching StartupTask that has an Executable attribute.
                                for (var p = e.ParentNode as XmlElement; p != null && exe == null; p = p.ParentNode as XmlElement)
                                    if (p.HasAttribute("Executable")) exe = p.GetAttribute("Executable");
                            }
                        }
                        catch (Exception) { }

                        // Executable is relative to the package root. Without one, File stays
                        // null, so Judge marks the item missing.
                        var file = exe == null ? null : Path.Combine(root, exe);
                        var s = (int)state;
                        // State 2 or 4 counts as enabled, and 3 or 4 as set by policy; for
                        // example, 4 is on and locked, so SetEnabled refuses it. The name falls
                        // back from the task's display name to the package's, then to the last
                        // dotted part of pkgName ("Vendor.App" → "App"). Signed is preset true,
                        // but Judge clears it when the file is missing.
                        list.Add(new StartItem
                        {
                            Name = Resource(pkgFull, pkgName, opgave) ?? Resource(pkgFull, pkgName, label) ?? pkgName.Split('.').Last(),
                            Where = "Store-app", Command = file ?? pkgFull, File = file,
                            PackageKey = AppModel + @"SystemAppData\" + full + "\\" + tid,
                            Enabled = s == 2 || s == 4, Policy = s == 3 || s == 4,
                            Signed = true, Signer = udgiver ?? "Microsoft Store"
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty array for a missing subkey, so callers can loop without a null check.
        /// </summary>
        static string[] SubKeys(RegistryKey k, string name) { using (var s = k.OpenSubKey(name)) return s == null ? new string[0] : s.GetSubKeyNames(); }

        // Navnene i Store-pakker slås op som "@{pakke?ms-resource://...}"
        static string Resource(string fullName, string pkgName, string s)
        {
            // Null or blank gives null so the caller's ?? chain moves on; plain text without the
            // ms-resource: prefix is already a display name.
            if (string.IsNullOrWhiteSpace(s)) return null;
            if (!s.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) return s;
            var rest = s.Substring(12);
            var forms = rest.StartsWith("//") ? new[] { "ms-resource:" + rest }
                : rest.StartsWith("/") ? new[] { "ms-resource://" + pkgName + rest }
                : new[] { "ms-resource://" + pkgName + "/Resources/" + rest, "ms-resource://" + pkgName + "/" + rest };
            foreach (var form in forms)
            {
                var sb = new StringBuilder(512);
                // The first form that succeeds with non-empty text wins. The full package name
                // selects the installed package whose resources are read.
                if (SHLoadIndirectString("@{" + fullName + "?" + form + "}", sb, sb.Capacity, IntPtr.Zero) == 0 && sb.Length > 0)
                    return sb.ToString();
            }
            return null;
        }

        /// <summary>
        /// Walks the task folder tree depth-first with an explicit stack, starting at the root "\".
        /// </summary>
        static void Tasks(List<StartItem> list)
        {
            var svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            Call(svc, "Connect");
            var stack = new Stack<object>();
            stack.Push(Call(svc, "GetFolder", "\\"));
            while (stack.Count > 0)
            {
                var folder = stack.Pop();
                var path = (string)Get(folder, "Path");
                // The skip comes before subfolders are pushed, so every folder below \Microsoft is
                // skipped as well.
                if (path.StartsWith("\\Microsoft", StringComparison.OrdinalIgnoreCase)) continue; // Microsoft lader vi være i fred
                var tasks = Call(folder, "GetTasks", 1);
                // The scheduler's COM collections are 1-based, so the index runs from 1 to Count
                // inclusive.
                for (int c = (int)Get(tasks, "Count"), i = 1; i <= c; i++)
                {
                    var t = Get(tasks, "Item", i);
                    var xml = (string)Get(t, "Xml");
                    // Kun <Command> og <Arguments> fra opgavens xml regnes med
                    var m = Regex.Match(xml, @"<Command>(.*?)</Command>(?:\s*<Arguments>(.*?)</Arguments>)?", RegexOptions.Singleline);
                    if (!m.Success) continue;
                    // The XML is entity-encoded, so &quot; and similar entities are decoded before
                    // quotes are stripped.
                    var exe = Environment.ExpandEnvironmentVariables(WebUtility.HtmlDecode(m.Groups[1].Value).Trim().Trim('"'));
                    // When there are no Arguments, the unmatched group's value is the empty
                    // string, so the command gets no trailing text.
                    var args = WebUtility.HtmlDecode(m.Groups[2].Value);
                    list.Add(new StartItem
                    {
                        Name = (string)Get(t, "Name"), Where = "Planlagt opgave",
                        Command = "\"" + exe + "\"" + (args.Length > 0 ? " " + args : ""),
                        File = FileOf("\"" + exe + "\""), TaskPath = (string)Get(t, "Path"),
                        Enabled = (bool)Get(t, "Enabled")
                    });
                }
                var sub = Call(folder, "GetFolders", 0);
                for (int c = (int)Get(sub, "Count"), i = 1; i <= c; i++) stack.Push(Get(sub, "Item", i));
            }
        }

        // ---------------------------------------------------------- bedømmelse

        static void Judge(StartItem i)
        {
            // Filen findes ikke
            if (string.IsNullOrEmpty(i.File) || !File.Exists(i.File))
            {
                // Nothing can be scanned or checked for a signature, and Signed is cleared even on
                // Store items; the script check further down still runs.
                i.Missing = true;
                i.Signed = false;
            }
            // Store-apps er allerede signeret af pakken — kun scanneren kigger på dem.
            else if (i.PackageKey != null)
            {
                // Scanner errors are swallowed, which leaves Threat null so the script checks
                // below still apply.
                try { i.Threat = Scanner.Check(i.File); } catch (Exception) { }
            }
            else
            {
                // En fil i Windows-mappen regnes kun for Windows' egen, hvis signaturen ikke fejler.
                var sig = Signature.Valid(i.File);
                // Under the Windows folder, a file counts as Windows' own when its signature is
                // valid or absent. A failing signature (false) sends it through the publisher and
                // Scanner checks like any other file.
                i.Windows = Rules.InWindows(i.File) && (sig == true || sig == null);
                if (!i.Windows)
                {
                    i.Signed = sig == true; // den egentlige påvisning laver Scanner
                    // The publisher name comes only from a valid signature; unsigned files fall
                    // back to the version resource's CompanyName.
                    if (i.Signed) i.Signer = Signature.Publisher(i.File);
                    else try { i.Company = (FileVersionInfo.GetVersionInfo(i.File).CompanyName ?? "").Trim(); } catch (Exception) { }
                    try { i.Threat = Scanner.Check(i.File); } catch (Exception) { }
                }
            }
            // Runs for every item with no threat so far, including missing files and Store apps.
            if (i.Threat == null)
            {
                // Et script i kommandolinjen markeres som mistænkeligt; Windows' egne script-værter
                // tjekkes for scripts i AppData/Temp.
                var script = Rules.Script(i.Command);
                // File may be null for a missing item, so the threat path falls back to "".
                if (script != null) i.Threat = new Threat { Path = i.File ?? "", Name = script, Kind = Kind.Suspicious };
                else if (i.Windows)
                {
                    void UserScript()
                    {
                        i.Threat = new Threat { Path = i.File, Name = "Starter et script fra AppData/Temp", Kind = Kind.Suspicious };
                    }
                    // Finds the first absolute drive-letter path in the command that ends in a
                    // script extension; for example, wscript.exe "C:\Data\run.vbs" captures
                    // C:\Data\run.vbs, which is scanned if it exists.
                    var hit = Regex.Match(i.Command, @"[""']?([a-z]:\\[^""']+?\.(ps1|vbs|js|bat|cmd|hta|wsf))", RegexOptions.IgnoreCase);
                    if (hit.Success && File.Exists(hit.Groups[1].Value))
                        try { i.Threat = Scanner.Check(hit.Groups[1].Value); } catch (Exception) { }
                    // If the script was not found or the scan found nothing, a known script host
                    // whose command mentions an AppData or Temp folder is still flagged.
                    if (i.Threat == null && Regex.IsMatch(Path.GetFileName(i.File), @"^(powershell|pwsh|wscript|cscript|mshta)\.exe$", RegexOptions.IgnoreCase)
                        && Regex.IsMatch(i.Command, @"\\(appdata|temp)\\", RegexOptions.IgnoreCase))
                        UserScript();
                }
            }
        }

        // "C:\mappe\program.exe" -args  →  C:\mappe\program.exe
        public static string FileOf(string cmd)
        {
            try
            {
                // Example: "%ProgramFiles%\App\app.exe" -min is expanded first. On any exception
                // the current cmd is returned unchanged.
                cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
                if (cmd.StartsWith("\""))
                {
                    var end = cmd.IndexOf('"', 1);
                    // If the closing quote is missing or the quotes are empty (end ≤ 1), the whole
                    // command is stripped of quotes instead.
                    return Resolve(end > 1 ? cmd.Substring(1, end - 1) : cmd.Trim('"'));
                }
                // Uden anførselstegn kan stien selv indeholde blanke: den længste del af
                // kommandoen der er en fil (evt. med .exe) vinder.
                var dele = cmd.Split(' ');
                // Tries the longest prefix first. For C:\Program Files\App\app.exe -min, the full
                // text fails and the two-word prefix "C:\Program Files\App\app.exe" is returned if
                // it exists.
                for (var n = dele.Length; n >= 1; n--)
                {
                    var sti = string.Join(" ", dele, 0, n);
                    if (File.Exists(sti)) return sti;
                    if (File.Exists(sti + ".exe")) return sti + ".exe";
                }
                // When no prefix is an existing file, the first word is resolved as a bare program
                // name.
                return Resolve(dele[0]);
            }
            catch (Exception) { return cmd; }
        }
        static string Resolve(string f)
        {
            // Any backslash counts as a path, so relative paths are returned without lookup.
            if (f.IndexOf('\\') >= 0) return f; // allerede en sti
            // A bare name such as "rundll32" is tried as given and with .exe, first in the system
            // directory and then in the Windows folder. If nothing exists, it is returned
            // unchanged and Judge marks it missing.
            foreach (var name in new[] { f, f + ".exe" })
            {
                var a = Path.Combine(Environment.SystemDirectory, name);
                if (File.Exists(a)) return a;
                var b = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), name);
                if (File.Exists(b)) return b;
            }
            return f;
        }

        // ---------------------------------------------------------- slå til/fra (angreligt)
        // Kun StartupApproved ændres; selve posten bliver liggende, så et program aldrig
        // falder helt ud af listen.

        static bool IsApproved(bool machine, string approved, string name)
        {
            try
            {
                var root = machine ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) : Microsoft.Win32.Registry.CurrentUser;
                using (var k = root.OpenSubKey(ApprovedKey + approved))
                {
                    var b = k == null ? null : k.GetValue(name) as byte[];
                    // A missing key, missing value or empty data means enabled. Otherwise the low
                    // bit of the first byte decides: 2 is on and 3 is off. Read errors also count
                    // as enabled.
                    return b == null || b.Length == 0 || (b[0] & 1) == 0;
                }
            }
            catch (Exception) { return true; }
        }

        public static void SetEnabled(StartItem i, bool on)
        {
            // The branch is picked by PackageKey first, then TaskPath; everything else is a Run or
            // Startup-folder entry handled through StartupApproved.
            if (i.PackageKey != null)
            {
                if (i.Policy) throw new InvalidOperationException(i.Name + " styres af en politik på pc'en og kan ikke ændres her.");
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(i.PackageKey, true))
                {
                    if (k == null) throw new InvalidOperationException(i.Name + " er ikke installeret længere.");
                    // Writes 2 for on and 1 for off, values that Packages reads back as enabled
                    // and disabled.
                    k.SetValue("State", on ? 2 : 1, RegistryValueKind.DWord);
                }
            }
            else if (i.TaskPath != null)
            {
                // Planlagte opgaver har deres eget Enabled-flag.
                var svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                // A fresh connection is made, and TaskPath is the full path, looked up from the
                // root folder.
                Call(svc, "Connect");
                var root = Call(svc, "GetFolder", "\\");
                var task = Call(root, "GetTask", i.TaskPath);
                try { Set(task, "Enabled", on); }
                catch (TargetInvocationException ex)
                {
                    // Invocation pakker den oprindelige fejl ind — og rettighedsfejlen ville
                    // ellers gå tabt (den er det eneste signal til at spørge om løft).
                    if (ex.InnerException is UnauthorizedAccessException) throw ex.InnerException;
                    // Any other inner error is also rethrown as UnauthorizedAccessException with
                    // its message, so this branch surfaces a single exception type.
                    throw new UnauthorizedAccessException(ex.InnerException.Message);
                }
            }
            else
            {
                var root = i.Machine ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) : Microsoft.Win32.Registry.CurrentUser;
                // CreateSubKey creates the StartupApproved subkey if it does not exist yet.
                using (var k = root.CreateSubKey(ApprovedKey + i.Approved))
                {
                    var b = new byte[12];
                    b[0] = (byte)(on ? 2 : 3);                 // 2 = aktiv, 3 = slået fra
                    // Turning off also stores the current UTC FILETIME in bytes 4–11, in machine
                    // byte order. Turning on leaves them zero.
                    if (!on) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(b, 4);
                    k.SetValue(i.ValueName, b, RegistryValueKind.Binary);
                }
            }
            // Only reached when no branch threw, so the item never shows a state that was not
            // saved.
            i.Enabled = on;
        }

        // Starter programmet selv som administrator med /setstart, når ændringen kræver det
        // (hele maskinen eller en planlagt opgave).
        public static bool Elevated(StartItem i, bool on)
        {
            // Base64 of UTF-8 keeps names with spaces or quotes as single arguments, e.g.
            // "/setstart reg 0 <base64 of Run> <base64 of value name>".
            Func<string, string> enc = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            var arg = "/setstart " + (i.TaskPath != null
                ? "task " + (on ? 1 : 0) + " " + enc(i.TaskPath)
                : "reg " + (on ? 1 : 0) + " " + enc(i.Approved) + " " + enc(i.ValueName));
            try
            {
                // WaitForExit blocks until the elevated copy finishes; Apply's exit codes 1
                // (failure) and 2 (bad arguments) both become an exception here.
                using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, arg)
                    { Verb = "runas", UseShellExecute = true }))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new InvalidOperationException("Ændringen kunne ikke gemmes (fejlkode " + p.ExitCode + ").");
                }
            }
            catch (Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223) return false; // brugeren afviste
                throw;
            }
            // The local item changes only after the elevated process reported 0.
            i.Enabled = on;
            return true;
        }

        /// <summary>
        /// a[1] is "task" or "reg", a[2] is "1" or "0", and the remaining items are base64. Too few
        /// items or bad base64 throw and give 1; an unknown form gives 2.
        /// </summary>
        public static int Apply(string[] a)
        {
            Func<string, string> dec = s => Encoding.UTF8.GetString(Convert.FromBase64String(s));
            try
            {
                var on = a[2] == "1";
                // Registry changes made here always go to the machine hive, and only for the three
                // StartupApproved names listed.
                if (a[1] == "task" && a.Length == 4)
                    SetEnabled(new StartItem { TaskPath = dec(a[3]) }, on);
                else if (a[1] == "reg" && a.Length == 5
                    && new[] { "Run", "Run32", "StartupFolder" }.Contains(dec(a[3])))   // kun de tre vi selv kender
                    SetEnabled(new StartItem { Machine = true, Approved = dec(a[3]), ValueName = dec(a[4]) }, on);
                else return 2;
                return 0;
            }
            catch (Exception) { return 1; }
        }

        // COM-objekterne (WScript.Shell, Schedule.Service) bindes sent i stedet for at kræve en reference.
        static object Get(object o, string name, params object[] args)
        {
            // InvokeMember on a COM object dispatches by name at run time. Get's args serve
            // indexed properties such as Item(i).
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args);
        }
        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
        }
        static void Set(object o, string name, object v)
        {
            o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { v });
        }
    }
}
