/*
 * Scanning files and folders for threats. Run sends each root to One, directly or through Walk,
 * and One calls Check, which reads content through Examine and falls back to the file-name rule.
 * Examine checks in a fixed order: the EICAR test string, the hash definitions, Yara patterns, and
 * then one heuristic chosen by extension, recursing into zip archives through Archive. The
 * counters, Current and Found live on the instance and are updated as the scan goes, while
 * CheckBytes, QuickRoots and FullRoots are static helpers usable without a scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Skanning: kendte trusler (hash-databasen), eicar og heuristiske adfærdsregler.
    /// </summary>
    class Scanner
    {
        /// <summary>
        /// 256 MiB: Examine returns null for anything larger, so such files are not even hashed.
        /// </summary>
        public const long MaxSize = 256L * 1024 * 1024;

        /// <summary>Filtyper, der overhovedet kan bære en trussel — resten springes over.</summary>
        public static readonly HashSet<string> Risky = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { ".exe",".dll",".sys",".scr",".com",".pif",".cpl",".ocx",
          ".bat",".cmd",".ps1",".psm1",".vbs",".vbe",".js",".jse",".wsf",".wsh",".hta",".msi",".msp",".msix",".appx",
          ".lnk",".url",".jar",".reg",".iso",".img",".vhd",".vhdx",
          ".zip",".rar",".7z",".gz",".tar",".cab",".doc",".docm",".xls",".xlsm",".xlsb",".ppt",".pptm",
          ".rtf",".pdf",".one",".chm",".apk",".sct","" };

        /// <summary>
        /// Extensions a user would open without suspicion. They are used both for the
        /// disguised-program check and as the inner part of a double extension.
        /// </summary>
        static readonly HashSet<string> Decoy = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { ".pdf",".doc",".docx",".xls",".xlsx",".ppt",".pptx",".txt",".jpg",".jpeg",".png",".gif",".mp3",".mp4",".avi",".mov",".zip",".rar" };
        /// <summary>
        /// The outer extensions that make a double extension dangerous: "faktura.pdf.exe" has
        /// ".exe" here and ".pdf" in Decoy.
        /// </summary>
        static readonly HashSet<string> Runs = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { ".exe",".scr",".com",".pif",".bat",".cmd",".vbs",".vbe",".js",".jse",".wsf",".hta",".ps1",".lnk",".cpl",".msi" };
        static readonly HashSet<string> Scripts = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { ".ps1",".psm1",".bat",".cmd",".vbs",".js",".wsf",".wsh",".hta",".sct" };
        static readonly HashSet<string> Macros = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { ".doc",".dot",".docm",".dotm",".xls",".xla",".xlsm",".xlsb",".xlam",".ppt",".pptm",".ppsm" };
        /// <summary>
        /// A PE file carrying one of these names outside the Windows folder, or inside an archive,
        /// is reported as an impostor.
        /// </summary>
        static readonly HashSet<string> SystemNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "svchost.exe","lsass.exe","csrss.exe","winlogon.exe","smss.exe","services.exe","wininit.exe","spoolsv.exe","taskhostw.exe","dllhost.exe","rundll32.exe","conhost.exe","explorer.exe","lsm.exe" };

        const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        /// <summary>
        /// Files counts every file handed to One, including ones later skipped; Skipped counts both
        /// unreadable directories and unreadable files.
        /// </summary>
        public int Files, Skipped;
        public readonly List<Threat> Found = new List<Threat>();
        public string Current = "";
        /// <summary>
        /// A folder prefix; every directory whose path starts with it is left out by Walk, while
        /// files given directly to Run are not checked against it.
        /// </summary>
        public static string Skip = "";
        /// <summary>
        /// When true, Walk scans every file instead of only the extensions in Risky.
        /// </summary>
        public bool Everything;
        public CancellationToken Cancel;

        /// <summary>
        /// Each root may be a file or a directory; paths that are neither are ignored without
        /// counting. Cancellation is checked before each root.
        /// </summary>
        public void Run(IEnumerable<string> roots)
        {
            foreach (string root in roots)
            {
                if (Cancel.IsCancellationRequested) return;
                if (File.Exists(root)) One(root);
                else if (Directory.Exists(root)) Walk(root);
            }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack.
        /// </summary>
        void Walk(string root)
        {
            Stack<string> todo = new Stack<string>();
            todo.Push(root);
            while (todo.Count > 0 && !Cancel.IsCancellationRequested)
            {
                string dir = todo.Pop();
                // Mappen i Skip og alt derunder springes over.
                if (Skip.Length > 0 && dir.StartsWith(Skip, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Subdirectories are pushed before this folder's files are scanned. If
                    // enumeration throws partway through, the rest of this folder is lost, but
                    // folders already pushed are still visited.
                    foreach (string sub in Directory.EnumerateDirectories(dir))
                        // Symbolske links og mappe-punkter springes over — filerne derunder vises ellers to gange.
                        if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) == 0) todo.Push(sub);
                    foreach (string f in Directory.EnumerateFiles(dir))
                    {
                        if (Cancel.IsCancellationRequested) return;
                        if (!Everything && !Risky.Contains(Path.GetExtension(f))) continue;
                        One(f);
                    }
                }
                catch (UnauthorizedAccessException) { Skipped++; }
                catch (IOException) { Skipped++; }
            }
        }

        /// <summary>
        /// Current is set before the check so a progress display shows the file being worked on.
        /// </summary>
        void One(string f)
        {
            Current = f;
            Files++;
            // En fil kan også være indlæst af Windows i det øjeblik skanningen rammer den.
            for (int tryn = 0; tryn < 2; tryn++)
            {
                try
                {
                    // Found is only added to under a lock on the list itself.
                    Threat t = Check(f);
                    if (t != null) lock (Found) Found.Add(t);
                }
                catch (UnauthorizedAccessException) { Skipped++; }
                catch (IOException) { if (tryn == 1) Skipped++; else System.Threading.Thread.Sleep(300); continue; }
                break;
            }
        }

        /// <summary>
        /// Content wins over the name rule, so a file that is both known malware and double-named
        /// is reported by its content.
        /// </summary>
        public static Threat Check(string path)
        {
            try
            {
                return Content(path) ?? ByName(path);
            }
            catch (Exception ex)
            {
                // Only read failures fall back to the name rule; any other exception propagates
                // unchanged.
                if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
                // Låst eller utilgængelig: navnefælden kan alligevel bruges, den kræver ikke at filen læses.
                Threat byName = ByName(path);
                if (byName != null) return byName;
                // Rethrowing lets One retry once or count the file as skipped.
                throw;
            }
        }

        /// <summary>Det samme gennemsyn, men på bytes man har ved hånden — til e-postvedhæftninger og downloads.</summary>
        public static Threat CheckBytes(string name, byte[] data)
        {
            // Replacing invalid characters, for example "a:b.exe" becoming "a_b.exe", gives the
            // Path calls in Examine and NameRule a name without them.
            char[] bad = Path.GetInvalidFileNameChars();
            name = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
            Threat t = Examine(name, name, () => new MemoryStream(data, false), data.Length, 0);
            if (t != null) return t;
            // Examine applies the name rule only inside archives, so the top-level name is checked
            // here, just as ByName does for files on disk.
            string rule = NameRule(Path.GetFileName(name));
            return rule != null ? new Threat { Path = name, Name = rule, Kind = Kind.Suspicious } : null;
        }

        static Threat Content(string path)
        {
            FileInfo fi = new FileInfo(path);
            // FileShare.ReadWrite and Delete let the file be read while another process has it
            // open for writing or deletion.
            return Examine(path, path, () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536), fi.Length, 0);
        }

        static Threat Examine(string path, string name, Func<Stream> open, long length, int depth)
        {
            // The same size limit applies to zip entries, whose declared length is passed in.
            if (length > MaxSize) return null;     // for stor til at tjekke uden at holde hverken maskine eller hukommelse fast
            using (SHA256 sha = SHA256.Create())
            {
                // The first 128 bytes are kept separately for the EICAR and MZ checks while still
                // being fed into the hash; Fill keeps reading until the buffer is full or the
                // stream ends.
                byte[] head = new byte[128];
                int n;
                using (Stream s = open())
                {
                    n = Fill(s, head);
                    sha.TransformBlock(head, 0, n, null, 0);
                    byte[] buf = new byte[65536];
                    int r;
                    while ((r = s.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, r, null, 0);
                    // Finalising with an empty block completes the SHA-256 over everything fed in
                    // so far.
                    sha.TransformFinalBlock(buf, 0, 0);
                }
                byte[] h = sha.Hash;
                string hex = string.Concat(h.Select(b => b.ToString("x2")));
                // Fundet i et arkiv får navnet på indmaden, ikke kun arkivfilen.
                string inner = depth == 0 ? "" : " – i arkivet: " + name.Substring(name.IndexOf(" › ") + 3);

                // EICAR er en standardtestfil, som enhver virusskanner skal melde
                if (length <= 128 && Encoding.ASCII.GetString(head, 0, n).TrimEnd().StartsWith(Eicar))
                    return new Threat { Path = path, Name = "EICAR-testfil (ufarlig)" + inner, Sha = hex, Kind = Kind.Virus };

                // Known threats are matched on the full SHA-256 digest.
                string known = Defs.Lookup(h);
                if (known != null) return new Threat { Path = path, Name = known + inner, Sha = hex, Kind = Kind.Virus, Source = "definitioner" };

                string low = Path.GetExtension(name).ToLowerInvariant();
                string fn = Path.GetFileName(name);
                bool exe = n >= 2 && head[0] == 0x4D && head[1] == 0x5A;       // MZ — en Windows-fil

                // Mønstre for ondsindet kode (Yara), når Pro-funktionen er aktiv
                if (Pro.Active && Yara.Loaded && length <= Yara.MaxSize && (exe || Risky.Contains(low)))
                {
                    // ReadAll opens a fresh stream through the factory, because the one used for
                    // hashing is already consumed and disposed.
                    string yara = Yara.Match(name, ReadAll(open));
                    if (yara != null) return new Threat { Path = path, Name = yara + inner, Sha = hex, Kind = Kind.Virus, Source = "yara" };
                }

                string why = null;
                // Only the first matching branch of this chain runs. An MZ file named .zip or .rar
                // is not called disguised; a .zip falls through to archive scanning.
                if (exe && Decoy.Contains(low) && low != ".zip" && low != ".rar")
                    why = "Programfil forklædt som " + low;
                else if (exe && SystemNames.Contains(fn) && (depth > 0 || !Rules.InWindows(path)))
                    why = "Udgiver sig for Windows-filen " + fn.ToLowerInvariant() + ", men ligger uden for Windows-mappen";
                else if (Scripts.Contains(low) && length <= 2 * 1024 * 1024)
                    why = Rules.Script(Rules.Text(ReadAll(open)));
                else if (low == ".lnk" && length <= 64 * 1024)
                    why = Rules.Shortcut(ReadAll(open));
                else if (Macros.Contains(low) && length <= 32L * 1024 * 1024)
                    why = Rules.Macro(ReadAll(open));
                else if (low == ".zip" && depth < 2)
                {
                    Threat t = Archive(path, name, open, depth);
                    if (t != null) return t;
                }

                // Inside an archive the name rule is applied here, for example to "report.pdf.exe"
                // found as a zip entry.
                if (why == null && depth > 0) why = NameRule(fn);
                return why == null ? null : new Threat { Path = path, Name = why + inner, Sha = hex, Kind = Kind.Suspicious };
            }
        }

        /// <summary>Indholdet i et zip — det der rammes, når brugeren scanner arkivet.</summary>
        static Threat Archive(string path, string name, Func<Stream> open, int depth)
        {
            // first holds the earliest suspicious entry; a virus hit returns at once and takes
            // precedence.
            Threat first = null;
            long done = 0;
            int count = 0;
            try
            {
                using (Stream raw = open())
                using (ZipArchive zip = new ZipArchive(raw, ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        if (e.Name.Length == 0) continue;                          // mapper
                        // Limits are 5000 file entries and 1 GiB of declared uncompressed size in
                        // total. Entries over MaxSize are skipped but still count towards that
                        // total.
                        if (++count > 5000 || (done += e.Length) > 1024L * 1024 * 1024) break; // zip-bombe
                        if (e.Length > MaxSize) continue;
                        ZipArchiveEntry entry = e;
                        Threat t;
                        try { t = Examine(path, name + " › " + e.FullName, () => entry.Open(), e.Length, depth + 1); }
                        catch (Exception x) { if (x is InvalidDataException || x is IOException || x is ArgumentException || x is NotSupportedException) continue; throw; }
                        if (t == null) continue;
                        // Nested zips recurse only while depth is below 2: the outer zip at depth
                        // 0, a zip inside it at depth 1, and a zip found at depth 2 is not opened.
                        if (t.Kind == Kind.Virus) return t;
                        if (first == null) first = t;
                    }
            }
            catch (InvalidDataException) { }
            // A corrupt archive ends the loop through the outer catch, and whatever suspicious
            // entry was found before that is still returned.
            return first;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so it is looped; the result is below
        /// the buffer length only at end of stream.
        /// </summary>
        static int Fill(Stream s, byte[] buf)
        {
            int n = 0, r;
            while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0) n += r;
            return n;
        }

        /// <summary>
        /// Loads the whole stream into memory; callers bound the size before calling it.
        /// </summary>
        static byte[] ReadAll(Func<Stream> open)
        {
            using (Stream s = open())
            {
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>Det der kan rammes uden at læse filen — navnefælden.</summary>
        static Threat ByName(string path)
        {
            string why = NameRule(Path.GetFileName(path));
            return why != null ? new Threat { Path = path, Name = why, Kind = Kind.Suspicious } : null;
        }

        /// <summary>Skjult filtype med U+202E, og filtyper der ligner noget andet.</summary>
        static string NameRule(string file)
        {
            if (file.IndexOf('\u202E') >= 0) return "Skjult filtype: navnet vendes om med et usynligt tegn";
            string ext = Path.GetExtension(file);
            // For "photo.jpg.scr" ext is ".scr" and under is ".jpg", which produces a
            // double-extension finding.
            string under = Path.GetExtension(Path.GetFileNameWithoutExtension(file));
            return Runs.Contains(ext) && Decoy.Contains(under) ? "Dobbelt filtype: ligner " + under.ToLowerInvariant() + ", men er " + ext.ToLowerInvariant() : null;
        }

        /// <summary>De steder virus almindeligvis ligger — hurtigt.</summary>
        public static List<string> QuickRoots()
        {
            List<string> r = new List<string>
            {
                Places.Downloads, Places.Desktop,
                Path.GetTempPath(),
                Places.Startup, Places.CommonStartup,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            };
            // Folders that do not exist or are listed twice, for example Documents equal to the
            // profile folder, are removed, and so is one inside another, such as Startup inside
            // ApplicationData, which is scanned with that folder.
            Func<string, string> dir = p => p.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Every path ends with exactly one separator, so "C:\Users\A\" is not taken as a
            // prefix of "C:\Users\AB\". Duplicates are then removed without regard to case.
            r = r.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p)).Select(dir).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A folder lying inside another remaining folder is dropped, since walking the outer
            // folder covers it. Distinct runs first, so two equal entries cannot drop each other.
            return r.Where(p => !r.Any(o => o != p && p.StartsWith(o, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        public static List<string> FullRoots()
        {
            // Only fixed drives that are ready are listed, so removable, network and optical
            // drives are left out.
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToList();
        }
    }
}
