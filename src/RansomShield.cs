using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DranoNia.CoreShield
{
    // Skjold mod ransomware. Det bider ikke på filerne – for bare at opdage en
    // kryptering må alle filerne læses, og så er skaden sket. I stedet ligger
    // der hele tiden små usynlige lokkefiler mellem brugerens **rigtige**
    // filer. Dem er der intet behov for at røre; men kryptering rammer dem
    // uvægerligt, og da kommer alarmen på under et sekund.
    internal class RansomSuspect { public int Pid; public string Path = "", Name = ""; public long Written; public bool Suspended; }
    internal class RansomAlarm
    {
        public DateTime When = DateTime.Now;
        public string Reason = "";
        public List<string> Files = new List<string>();
        public List<RansomSuspect> Suspects = new List<RansomSuspect>();
    }
    internal class RansomShield : IDisposable
    {
        // Rammen skal være stor nok til at kryptering (der gennemstrømmer
        // disken) skildes fra almindelig brug.
        public const string BaitName = "~$CoreShield-lokkefil";
        private const int Window = 20, Broken = 6;

        // Hvordan de enkelte formater starter – en fil der er krypteret, har
        // stadig sit gamle navn men ikke længere den rigtige start.
        private static readonly Dictionary<string, Func<byte[], bool>> Magic = new Dictionary<string, Func<byte[], bool>>(StringComparer.OrdinalIgnoreCase)
        {
            {".docx",Zip}, {".xlsx",Zip}, {".pptx",Zip}, {".odt",Zip}, {".ods",Zip}, {".odp",Zip}, {".zip",Zip}, {".epub",Zip},
            {".doc",Ole}, {".xls",Ole}, {".ppt",Ole}, {".msg",Ole},
            {".pdf",b=>Starts(b,37,80,68,70)},
            {".jpg",b=>Starts(b,255,216,255)}, {".jpeg",b=>Starts(b,255,216,255)},
            {".png",b=>Starts(b,137,80,78,71)},
            {".gif",b=>Starts(b,71,73,70,56)}, {".bmp",b=>Starts(b,66,77)},
            {".7z",b=>Starts(b,55,122,188,175)}, {".rar",b=>Starts(b,82,97,114,33)},
            {".mp3",b=>Starts(b,73,68,51)||(b.Length>1&&b[0]==0xFF&&(b[1]&0xE0)==0xE0)}, {".mp4",Mp4}, {".mov",Mp4}, {".m4a",Mp4}, {".heic",Mp4}, {".3gp",Mp4},
            {".psd",b=>Starts(b,56,66,80,83)},
        };

        // Endelser som programmer selv bruger, mens de gemmer eller henter –
        // en omdøbning hertil er ikke mistænkelig.
        private static readonly HashSet<string> Harmless = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".tmp",".bak",".old",".partial",".crdownload",".part",".download",".temp",".~tmp","" };

        // En løsesedel kaldes typisk noget med de ord. Vi kræver både navnet
        // og en endelse, som en instruktion til brugeren har.
        private static readonly Regex Note = new Regex(@"(decrypt|recover|restore|ransom|how[_ -]?to|read[_ -]?me|readme|unlock|!!!|files[_ -]?(are|were)[_ -]?encrypted)", RegexOptions.IgnoreCase);
        /// <summary>
        /// A note needs both a matching name and one of these extensions. A file called readme.docx
        /// does not count.
        /// </summary>
        private static readonly HashSet<string> NoteExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".txt", ".html", ".htm", ".hta", ".url" };

        public event Action<RansomAlarm> Alarm;

        public List<string> Folders = DefaultFolders();    // hvor lokkefilene skal ligge – de rigtige mapper
        public bool MakeBaits = true;                      // oprette dem selv, eller bruge de filer der ligger
        public HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // programmer der må skrive mange filer

        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private readonly Dictionary<string, DateTime> pending = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<DateTime, string>> hits = new List<KeyValuePair<DateTime, string>>();
        private readonly Dictionary<string, DateTime> notes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> baits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly IoSampler io = new IoSampler();
        private Timer tick;
        private int busy;
        private DateTime quietUntil = DateTime.MinValue;
        private string baitReason;

        public static List<string> DefaultFolders()
        {
            var d = new[] { Environment.SpecialFolder.Personal, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos };
            // Folders that resolve to an empty path or do not exist are left out. Duplicates, for
            // example when two special folders point to the same place, appear once.
            return d.Select(Environment.GetFolderPath).Where(p => p.Length > 0 && Directory.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static bool Starts(byte[] b, params int[] m)
        {
            // A file shorter than the pattern never matches.
            if (b.Length < m.Length) return false;
            // A negative value in the pattern matches any byte. Mp4 uses this for its first four
            // bytes.
            for (int i = 0; i < m.Length; i++) if (m[i] >= 0 && b[i] != m[i]) return false;
            return true;
        }

        private static bool Zip(byte[] b) { return Starts(b, 80, 75, 3, 4) || Starts(b, 80, 75, 5, 6); }
        private static bool Ole(byte[] b) { return Starts(b, 208, 207, 17, 224); }
        private static bool Mp4(byte[] b) { return Starts(b, -1, -1, -1, -1, 102, 116, 121, 112); }

        public bool Running { get { return tick != null; } }

        public void Start()
        {
            if (Running) return;
            // A folder that cannot be watched or baited is skipped, and the rest still start.
            foreach (string d in Folders)
            {
                try
                {
                    if (MakeBaits) Bait(d);
                    var w = new FileSystemWatcher(d) { IncludeSubdirectories = true, InternalBufferSize = 64 * 1024, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                    w.Changed += (s, e) => Changed(e.FullPath);
                    w.Created += (s, e) => Created(e.FullPath);
                    w.Deleted += (s, e) => Touched(e.FullPath, "slettet");
                    w.Renamed += (s, e) => Renamed(e.OldFullPath, e.FullPath);
                    // A buffer overflow means events were lost. It is recorded as one hit with a
                    // fixed label, so repeated overflows count once among the distinct files.
                    w.Error += (s, e) => Hit("(for mange ændringer på én gang)");
                    w.EnableRaisingEvents = true;
                    watchers.Add(w);
                }
                catch (Exception) { }
            }
            // The first I/O reading is taken at start, so the first alarm already has a baseline
            // to compare against.
            io.Sample();
            tick = new Timer(_ => Tick(), null, 500, 500);
        }

        public void Stop()
        {
            if (tick != null) { tick.Dispose(); tick = null; }
            foreach (var w in watchers) w.Dispose();
            watchers.Clear();
            // Hits and notes share the lock on pending, so clearing them all here is atomic with
            // respect to event handlers.
            lock (pending) { pending.Clear(); hits.Clear(); notes.Clear(); }
        }
        public void Dispose() { Stop(); }

        // Lokkefil med rigtigt format (Word er et ZIP-arkiv) og rigtigt navn,
        // men indholdet er aldeles godartet. Skjult og fylder næsten intet.
        private void Bait(string dir)
        {
            string p = Path.Combine(dir, BaitName + ".docx");
            // The path is registered before the file is written, so the watcher's own events for
            // creating the bait are routed to Touched.
            lock (pending) baits.Add(p);
            try
            {
                // An existing bait is kept only if it still begins with the expected bytes.
                // Otherwise it is recreated; a bait that can't be read is left as it is.
                if (File.Exists(p) && Starts(Head(p), 80, 75)) return;     // findes allerede og ser sådan ud
                // Hidden attributes are cleared first, because FileMode.Create can fail on a
                // hidden file.
                if (File.Exists(p)) File.SetAttributes(p, FileAttributes.Normal);
                using (var fs = new FileStream(p, FileMode.Create))
                using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("CoreShield.txt").Open(), Encoding.UTF8))
                    w.Write("Denne fil hører til CoreShields ransomware-skjold. Lad den ligge – den er skjult og fylder næsten intet.");
                File.SetAttributes(p, FileAttributes.Hidden);
            }
            catch (Exception) { }
        }

        // Fjerner lokkefilene fra mapperne igen.
        public static void RemoveBaits(IEnumerable<string> folders)
        {
            foreach (string d in folders)
            {
                string p = Path.Combine(d, BaitName + ".docx");
                try { if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } }
                catch (Exception) { }
            }
        }

        private bool IsBait(string path) { lock (pending) return baits.Contains(path); }
        /// <summary>
        /// Only the most recent bait event is kept as the reason. One touched bait is enough for an
        /// alarm in the next Check.
        /// </summary>
        private void Touched(string path, string what) { if (IsBait(path)) lock (pending) baitReason = "En lokkefil blev " + what + " (" + path + ")"; }

        // Kun formater vi kender starten på, kontrolleres – og først lidt efter
        // den sidste ændring, så filen er skrevet færdig.
        private void Changed(string path)
        {
            if (IsBait(path)) { Touched(path, "ændret"); return; }
            // Each new event pushes the due time 700 ms further out. A file is only examined once
            // writes to it have paused, and repeated events for one path collapse into one entry.
            if (Magic.ContainsKey(Path.GetExtension(path))) lock (pending) pending[path] = DateTime.Now.AddMilliseconds(700);
        }

        private void Created(string path)
        {
            string name = Path.GetFileName(path);
            if (NoteExt.Contains(Path.GetExtension(path)) && Note.IsMatch(name)) lock (pending) notes[Path.GetDirectoryName(path)] = DateTime.Now;
            // Det er også i mapper med **nye** filer, at formatet skal kontrolleres –
            // ellers kommer en krypteret kopi af en fil aldrig i tale.
            Changed(path);
        }

        private void Renamed(string from, string to)
        {
            if (IsBait(from)) { Touched(from, "omdøbt"); return; }
            string a = Path.GetExtension(from), b = Path.GetExtension(to);
            // En kendt fil der omdøbes til en ny, ukendt endelse (f.eks. .locked):
            if (Magic.ContainsKey(a) && !Magic.ContainsKey(b) && !Harmless.Contains(b) && !b.Equals(a, StringComparison.OrdinalIgnoreCase))
            { Hit(to); return; }
            // Ellers kontrolleres filen under sit nye navn.
            Changed(to);
        }
        private void Hit(string path) { lock (pending) hits.Add(new KeyValuePair<DateTime, string>(DateTime.Now, path)); }

        private static byte[] Head(string f)
        {
            // The file is shared for write and delete so that reading the head does not block the
            // program that is still writing it.
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var b = new byte[Math.Min(16L, fs.Length)]; int n = fs.Read(b, 0, b.Length);
                // Read may return fewer bytes than requested. The array is trimmed so callers see
                // only bytes that were actually read.
                return n == b.Length ? b : b.Take(n).ToArray();
            }
        }

        private void Tick()
        {
            // Timer callbacks can overlap when a tick runs longer than 500 ms. The flag makes an
            // overlapping tick return at once instead of checking the same files twice.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                io.Sample();
                List<string> due;
                lock (pending) due = pending.Where(kv => kv.Value <= DateTime.Now).Select(kv => kv.Key).ToList();
                foreach (string p in due)
                {
                    lock (pending) pending.Remove(p);
                    try
                    {
                        if (!File.Exists(p)) continue;
                        byte[] h = Head(p);
                        // A file with fewer than 4 bytes cannot be judged. It is dropped here. A
                        // later write raises Changed and queues it again.
                        if (h.Length < 4) continue;                       // stadig under skrivning, filen popper op igen
                        Func<byte[], bool> f;
                        // Only the extension decides which check applies. A file that keeps its
                        // name but loses its expected start counts as one hit.
                        if (Magic.TryGetValue(Path.GetExtension(p), out f) && !f(h)) Hit(p);
                    }
                    catch (Exception) { }
                }
                Check();
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        private void Check()
        {
            RansomAlarm a = null;
            List<string> files;
            lock (pending)
            {
                DateTime cut = DateTime.Now.AddSeconds(-Window);
                hits.RemoveAll(h => h.Key < cut);
                foreach (string k in notes.Where(kv => kv.Value < cut).Select(kv => kv.Key).ToList()) notes.Remove(k);
                // During a quiet period old entries are still trimmed, but a bait touch is dropped
                // rather than kept. Otherwise it would fire an alarm the moment the quiet period
                // ends.
                if (DateTime.Now < quietUntil) { baitReason = null; return; }
                // Hits are counted per distinct path, so one file that is rewritten or flagged
                // several times counts once toward Broken.
                files = hits.Select(h => h.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (baitReason != null) a = new RansomAlarm { Reason = baitReason };
                else if (files.Count >= Broken) a = new RansomAlarm { Reason = files.Count + " filer blev ødelagt eller omdøbt til en ukendt filtype inden for " + Window + " sekunder" };
                else if (notes.Count >= 3) a = new RansomAlarm { Reason = "Der dukkede løsesedler op i " + notes.Count + " mapper (" + string.Join(", ", notes.Keys.Take(3).Select(Path.GetFileName)) + ")" };
                if (a == null) return;
                a.Files = files.Take(50).ToList();
                // All evidence is cleared and alarms are held for 30 seconds, so one wave of
                // damage raises one alarm instead of one every 500 ms tick.
                hits.Clear(); notes.Clear(); baitReason = null;
                quietUntil = DateTime.Now.AddSeconds(30);
            }
            a.Suspects = io.Suspects(Allowed);
            foreach (var s in a.Suspects) s.Suspended = Proc.Suspend(s.Pid);
            // The baits are written again after the suspects are suspended. The alarm may have
            // been caused by a bait being encrypted, renamed or deleted, and the next attack needs
            // a fresh one.
            if (MakeBaits) foreach (string d in Folders) Bait(d);   // lokkefilene lægges på plads igen
            if (Alarm != null) Alarm(a);
        }

        // Brugeren har set på det – folk kan jo godt have sit store spil kørende.
        public void Quiet(int seconds) { lock (pending) quietUntil = DateTime.Now.AddSeconds(seconds); }
    }

    // Hvem har skrevet, der ikke er brugeren. Ransomware har brug for mange filer på kort tid;
    // her kigges der på hvor meget hver proces *personligt* har skrevet siden sidste tjek.
    internal class IoSampler
    {
        private Dictionary<int, long> prev = new Dictionary<int, long>(), last = new Dictionary<int, long>();
        private DateTime lastAt = DateTime.MinValue;

        public void Sample()
        {
            // Readings closer together than two seconds are skipped. This keeps the half-second
            // tick from walking every process each time.
            if (DateTime.Now - lastAt < TimeSpan.FromSeconds(2)) return;
            Take();
        }
        private void Take()
        {
            var d = new Dictionary<int, long>();
            foreach (var p in Process.GetProcesses())
                using (p) { long n; if (p.Id > 4 && Proc.Written(p.Id, out n)) d[p.Id] = n; }
            prev = last; last = d; lastAt = DateTime.Now;
        }

        // De op til tre programmer der har skrevet mest siden målingen før
        // alarmen – Windows' egne, vores egen og de tilladte undtages.
        public List<RansomSuspect> Suspects(HashSet<string> allowed)
        {
            // Prev is kept as the baseline because Take replaces it: after the swap, "last" holds
            // fresh counters and "before" holds the reading from at least two seconds earlier, so the
            // growth spans at least one sampling interval. If no earlier reading exists, the
            // single previous reading is used instead.
            var before = prev.Count > 0 ? prev : last; Take();               // før/efter i samme tick
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\";
            int me = Process.GetCurrentProcess().Id;
            var res = new List<RansomSuspect>();
            foreach (var kv in last.OrderByDescending(kv => kv.Value - (before.ContainsKey(kv.Key) ? before[kv.Key] : 0)))
            {
                long grew = kv.Value - (before.ContainsKey(kv.Key) ? before[kv.Key] : 0);
                // The list is sorted by growth, so the first process under 64 KB ends the search.
                // Later processes grew even less. At most three suspects are returned.
                if (grew < 64 * 1024 || res.Count >= 3) break;
                if (kv.Key == me) continue;
                string img = Proc.Image(kv.Key);
                if (img.Length == 0) continue;
                // Programs under the Windows folder and the allowed list are never suspected. The
                // allowed list matches the full image path, case-insensitively.
                if (img.StartsWith(win, StringComparison.OrdinalIgnoreCase) || allowed.Contains(img)) continue;
                res.Add(new RansomSuspect { Pid = kv.Key, Path = img, Name = Path.GetFileName(img), Written = grew });
            }
            return res;
        }
    }
}
