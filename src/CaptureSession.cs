using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Live optagelse fra netkortene gennem pcap: Npcap (wpcap.dll) på Windows, libpcap under Mono.
    /// Hvert netkort læses i sin egen tråd, og pakkerne lægges i Queue fra IP-headeren og frem.
    /// </summary>
    internal class CaptureSession
    {
        /// <summary>Packets from the IP header on, stamped in UTC, not yet taken by the window.</summary>
        public readonly ConcurrentQueue<Packet> Queue = new ConcurrentQueue<Packet>();
        /// <summary>Status texts; errors start with "FEJL:".</summary>
        public event Action<string> Message;
        /// <summary>Raised once every card has stopped being read, also after Stop.</summary>
        public event Action Ended;

        /// <summary>Open handles; a reader removes its own under this lock before closing it.</summary>
        readonly List<IntPtr> handles = new List<IntPtr>();
        volatile bool stopped;
        int running;

        const int PCAP_ERROR_BREAK = -2, PCAP_ERROR_PERM_DENIED = -8;

        [DllImport("wpcap.dll")] static extern int pcap_findalldevs(out IntPtr devs, StringBuilder err);
        [DllImport("wpcap.dll")] static extern void pcap_freealldevs(IntPtr devs);
        [DllImport("wpcap.dll")] static extern IntPtr pcap_create(string device, StringBuilder err);
        [DllImport("wpcap.dll")] static extern int pcap_set_timeout(IntPtr p, int ms);
        [DllImport("wpcap.dll")] static extern int pcap_activate(IntPtr p);
        [DllImport("wpcap.dll")] static extern IntPtr pcap_geterr(IntPtr p);
        [DllImport("wpcap.dll")] static extern int pcap_datalink(IntPtr p);
        [DllImport("wpcap.dll")] static extern int pcap_next_ex(IntPtr p, out IntPtr header, out IntPtr data);
        [DllImport("wpcap.dll")] static extern void pcap_breakloop(IntPtr p);
        [DllImport("wpcap.dll")] static extern void pcap_close(IntPtr p);

        /// <summary>
        /// Opens every network card that has an address. False when the cards may not be opened
        /// without administrator rights; other failures throw.
        /// </summary>
        public bool Start()
        {
            var err = new StringBuilder(256);
            IntPtr all;
            if (pcap_findalldevs(out all, err) != 0) throw new InvalidOperationException(err.ToString());
            var names = new List<string>();
            try {
                // pcap_if: next, name, description, addresses, flags. Pseudo-devices such as "any"
                // have no addresses and are skipped, so no packet is read twice.
                for (IntPtr d = all; d != IntPtr.Zero; d = Marshal.ReadIntPtr(d))
                    if (Marshal.ReadIntPtr(d, 3 * IntPtr.Size) != IntPtr.Zero) names.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(d, IntPtr.Size)));
            } finally { if (all != IntPtr.Zero) pcap_freealldevs(all); }
            string fail = "Der er intet netkort at optage på.";
            foreach (string name in names) {
                IntPtr h = pcap_create(name, err);
                if (h == IntPtr.Zero) { fail = err.ToString(); continue; }
                // The timeout lets a reader see Stop even when no packets arrive.
                pcap_set_timeout(h, 250);
                int rc = pcap_activate(h);
                if (rc < 0) {
                    fail = Marshal.PtrToStringAnsi(pcap_geterr(h));
                    pcap_close(h);
                    if (rc != PCAP_ERROR_PERM_DENIED) continue;
                    // Uden administrator-lov må netkortene ikke åbnes – som når brugeren siger nej.
                    foreach (IntPtr o in handles) pcap_close(o);
                    handles.Clear();
                    return false;
                }
                handles.Add(h);
            }
            if (handles.Count == 0) throw new InvalidOperationException(fail);
            running = handles.Count;
            foreach (IntPtr h in handles.ToArray()) { IntPtr x = h; new Thread(() => Read(x)) { IsBackground = true, Name = "Optagelse" }.Start(); }
            Say("Optager på " + running + " netkort …");
            return true;
        }

        /// <summary>Stops the readers; calling it again does nothing more.</summary>
        public void Stop()
        {
            stopped = true;
            lock (handles) foreach (IntPtr h in handles) pcap_breakloop(h);
        }

        void Read(IntPtr h)
        {
            int link = pcap_datalink(h);
            // pcap_pkthdr starts with a struct timeval of two C longs: 4 bytes each on Windows and
            // in 32-bit processes (16-byte header), 8 on 64-bit Linux (24 bytes). The microseconds
            // fit in the low 4 bytes of theirs.
            int l = Environment.OSVersion.Platform == PlatformID.Win32NT ? 4 : IntPtr.Size;
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var one = new List<Packet>(1);
            try {
                while (!stopped) {
                    IntPtr hdr, data;
                    int rc = pcap_next_ex(h, out hdr, out data);
                    if (rc == 0) continue;
                    if (rc < 0) { if (rc != PCAP_ERROR_BREAK && !stopped) Say("FEJL:" + Marshal.PtrToStringAnsi(pcap_geterr(h))); break; }
                    long sec = l == 8 ? Marshal.ReadInt64(hdr) : Marshal.ReadInt32(hdr), us = Marshal.ReadInt32(hdr, l);
                    var b = new byte[Marshal.ReadInt32(hdr, 2 * l)];
                    Marshal.Copy(data, b, 0, b.Length);
                    // The same link-layer stripping as for files; frames that are not IP are dropped.
                    Pcap.Add(one, b, 0, b.Length, link, epoch.AddTicks(sec * 10000000 + us * 10));
                    foreach (Packet p in one) Queue.Enqueue(p);
                    one.Clear();
                }
            } catch (Exception e) { Say("FEJL:" + e.Message); }
            finally {
                lock (handles) handles.Remove(h);
                pcap_close(h);
                if (Interlocked.Decrement(ref running) == 0) { Action e = Ended; if (e != null) e(); }
            }
        }

        void Say(string m) { Action<string> e = Message; if (e != null) e(m); }
    }
}
