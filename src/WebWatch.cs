using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Threading;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Holder øje med de navne, hele pc'en slår op – i alle browsere og programmer – gennem Windows'
    /// DNS-klientlog, og melder dem, der står på listen. Loggen slås til af Hosts.Apply (administrator).
    /// </summary>
    class WebWatch : IDisposable
    {
        public const string Log = "Microsoft-Windows-DNS-Client/Operational";
        // 3006: et opslag begynder, 3008: det er færdigt. Navnet er første egenskab i begge.
        const string Query = "*[System[(EventID=3006 or EventID=3008)]]";

        IDisposable watcher;   // EventLogWatcher; raises its events on its own thread
        Timer timer;
        // Et navn slås op flere gange pr. side (A, AAAA, 3006 og 3008): én advarsel pr. ti minutter.
        readonly Dictionary<string, DateTime> told = new Dictionary<string, DateTime>();
        public event Action<WebEvent> Found;
        public bool Running { get; private set; }

        public void Start()
        {
            if (Running) return;
            try { watcher = Watch(); }
            catch (Exception) { return; }   // loggen findes ikke på denne Windows
            Running = true;
            // Listen holdes frisk i baggrunden; Refresh henter højst én gang i døgnet.
            timer = new Timer(_ => { try { WebList.Refresh(false); } catch (Exception) { } }, null, 10000, 60 * 60 * 1000);
        }

        IDisposable Watch()
        {
            var w = new EventLogWatcher(new EventLogQuery(Log, PathType.LogName, Query));
            w.EventRecordWritten += (s, e) =>
            {
                if (e.EventRecord == null) return;
                using (var r = e.EventRecord)
                    if (r.Properties.Count > 0) Seen(r.Properties[0].Value as string);
            };
            w.Enabled = true;
            return w;
        }

        public void Stop()
        {
            Running = false;
            if (watcher != null) { watcher.Dispose(); watcher = null; }
            if (timer != null) { timer.Dispose(); timer = null; }
        }

        public void Dispose() { Stop(); }

        /// <summary>One looked-up name: a listed one is saved as a WebEvent and raised through Found.</summary>
        internal void Seen(string name)
        {
            string listed, kind = WebList.Find(name, out listed);
            if (kind == null) return;
            string host = name.Trim().TrimEnd('.').ToLowerInvariant();
            lock (told)
            {
                DateTime last;
                if (told.TryGetValue(host, out last) && DateTime.Now - last < TimeSpan.FromMinutes(10)) return;
                told[host] = DateTime.Now;
            }
            var ev = new WebEvent { When = DateTime.Now, Host = host, Listed = listed, KindText = "Kendt " + kind + "-side" };
            WebEvent.Add(ev);
            var cb = Found;
            if (cb != null) cb(ev);
        }

        /// <summary>Slår DNS-klientloggen til; kræver administrator.</summary>
        public static void EnableLog()
        {
            using (var c = new EventLogConfiguration(Log))
                if (!c.IsEnabled) { c.IsEnabled = true; c.SaveChanges(); }
        }
    }
}
