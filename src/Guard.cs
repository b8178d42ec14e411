using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DranoNia.CoreShield
{
    // ============================================================================================
    //  Real-time protection. Watches the folders where a worm lands, and scans the instant
    //  a file appears there; plus removable drives the moment they are plugged in, and it
    //  runs the chosen scan on a schedule.
    //
    //  Folder watchers sit idle until something happens; a once-a-second sweep handles the
    //  queued files, the USB check and the schedule.
    // ============================================================================================
    internal class Guard : IDisposable
    {
        readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Maps each queued path to the time it becomes due for scanning. Access is guarded by
        /// locking this object.
        /// </summary>
        readonly Dictionary<string, DateTime> pending = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> drives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the folder label per queued path and is kept in step with pending under the same
        /// lock.
        /// </summary>
        readonly Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Timer tick;
        int busy;
        DateTime nextUsb;

        public event Action<Threat, string> Found;      // threat + label
        public event Action<string> ScheduledScan;      // "dagligt" / "ugentligt"

        public bool Running { get; private set; }

        // The real-time folders this machine has – shared by the sweep and the settings panel.
        public static List<KeyValuePair<string, string>> Folders()
        {
            var folders = new[]
            {
                new KeyValuePair<string, string>("Overførsler",        Places.Downloads),
                new KeyValuePair<string, string>("Skrivebord",         Places.Desktop),
                new KeyValuePair<string, string>("Opstart",            Places.Startup),
                new KeyValuePair<string, string>("Opstart (alle brugere)", Places.CommonStartup),
                new KeyValuePair<string, string>("Outlook-vedhæftninger",  Settings.OutlookAttachments ? Places.OutlookAttachments : null),
            };
            // Folders that are unset or absent on this machine are dropped, so Watch() only gets
            // existing directories.
            return folders.Where(kv => !string.IsNullOrEmpty(kv.Value) && Directory.Exists(kv.Value)).ToList();
        }

        public void Start()
        {
            // A second Start() while running would add duplicate watchers and timers.
            if (Running) return; Running = true;
            foreach (var kv in Folders())
                try { Watch(kv.Value, kv.Key); } catch (Exception) { }
            // Drives present at start are seeded as known, so only later insertions trigger a
            // scan.
            lock (drives) foreach (string d in Removable()) drives.Add(d);   // don't scan USB sticks already plugged in
            tick = new Timer(_ => Tick(), null, 1000, 1000);
        }

        public void Stop()
        {
            Running = false;
            if (tick != null) { tick.Dispose(); tick = null; }
            foreach (var w in watchers) w.Dispose();
            watchers.Clear();
            lock (pending) pending.Clear();
            // Clearing here means the next Start() seeds the drive list afresh.
            lock (drives) drives.Clear();                  // re-adopted in Start()
        }

        public void Dispose() { Stop(); }

        // --- 1. Dropped files -------------------------------------------------- //

        void Watch(string dir, string label)
        {
            var w = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 65536                       // default 8K overflows on a busy Downloads folder
            };
            FileSystemEventHandler handler = (s, e) => Queue(e.FullPath, label);
            w.Created += handler; w.Changed += handler;
            w.Renamed += (s, e) => Queue(e.FullPath, label);
            w.EnableRaisingEvents = true;
            watchers.Add(w);
        }

        void Queue(string path, string label)
        {
            if (!Scanner.Risky.Contains(Path.GetExtension(path))) return;
            // Each new event pushes the due time 1.5 s ahead. A file written in many chunks is
            // scanned once, about 1.5 s after its last change.
            lock (pending) { pending[path] = DateTime.Now.AddSeconds(1.5); labels[path] = label; }   // wait for the writer to finish
        }

        // --- the once-a-second sweep ------------------------------------------- //

        void Tick()
        {
            // The timer fires every second regardless, so an overlapping sweep returns at once
            // instead of scanning in parallel.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;     // previous sweep still running
            try
            {
                List<string> due;
                lock (pending)
                    due = pending.Where(kv => kv.Value <= DateTime.Now).Select(kv => kv.Key).ToList();
                foreach (string p in due)
                {
                    string label; lock (pending) { pending.Remove(p); labels.TryGetValue(p, out label); labels.Remove(p); }
                    CheckOne(p, label ?? "");
                }

                // Start and Stop touch the drive set from other threads, so the sweep holds its lock.
                if (Settings.Usb) lock (drives) Usb();
                Schedule();
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        void CheckOne(string path, string label)
        {
            if (!File.Exists(path)) return;
            // Up to five attempts, with 800 ms between locked-file retries, which waits about 4 s
            // at most (a sleep follows each locked attempt, the last one too).
            for (int tries = 0; tries < 5; tries++)
            {
                try
                {
                    var t = Scanner.Check(path);
                    if (t != null && Found != null) Found(t, label);
                }
                catch (IOException) { Thread.Sleep(800); continue; }   // still being written
                catch (UnauthorizedAccessException) { }
                // Reached after a scan or an access-denied error. Access denial is not retried.
                break;
            }
        }

        // --- 2. Removable drives ------------------------------------------------ //

        static IEnumerable<string> Removable()
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d => d.RootDirectory.FullName);
        }

        void Usb()
        {
            // Throttled so drive enumeration runs at most every three seconds, not every tick.
            if (DateTime.Now < nextUsb) return;                     // checked every three seconds at most
            nextUsb = DateTime.Now.AddSeconds(3);

            var now = Removable().ToList();
            // Copied with ToList() because drives is modified inside the loop.
            foreach (var d in now.Where(d => !drives.Contains(d)).ToList())
            {
                drives.Add(d);
                string root = d;
                // The drive scan runs on the thread pool so the sweep keeps going. Found may then
                // be raised from that thread.
                Task.Run(() =>
                {
                    var sc = new Scanner();
                    sc.Run(new[] { root });
                    if (Found != null) foreach (var t in sc.Found) Found(t, "USB-drev " + root);
                });
            }
            // Unplugged drives are forgotten, so reinserting a stick scans it again.
            drives.RemoveWhere(d => !now.Contains(d, StringComparer.OrdinalIgnoreCase));
        }

        // --- 3. The scheduled scan ---------------------------------------------- //

        void Schedule()
        {
            string when = Settings.Schedule;
            if (when == "fra" || ScheduledScan == null) return;
            DateTime now = DateTime.Now, last = Settings.LastScheduled;
            // A scan is "due" only after the configured hour of the day – and only once per day,
            // or, if weekly, per week. The stamp is stored before the event is raised.
            bool due = now.Hour >= Settings.ScheduleHour &&
                       (when == "dagligt" ? last.Date < now.Date : (now.Date - last.Date).TotalDays >= 7);
            if (!due) return;
            // The stamp is saved first so the next tick cannot fire again while a handler is still
            // running or has thrown.
            Settings.LastScheduled = now;
            ScheduledScan(when);
        }
    }
}
