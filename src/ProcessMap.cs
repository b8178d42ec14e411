/*
 * Maps captured TCP and UDP packets to the local process that owns the connection and flags known
 * risky ports. Load snapshots the Windows TCP and UDP owner tables for IPv4 and IPv6 into conns.
 * Fill matches each packet against that snapshot and caches results per connection in known and
 * per pid in procs. Reset refreshes the local addresses and forces the next lookup to reload.
 * Programs rebuilds the snapshot and groups it per program for the network list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace DranoNia.CoreShield {
  class ProcessMap {
    /// <summary>
    /// Keys are "t|localIp|localPort|remoteIp|remotePort" for rows with a remote side, or
    /// "t|localPort" for the port alone ("u|" for UDP); values are pids.
    /// </summary>
    readonly Dictionary<string, int> conns = new Dictionary<string, int>();
    /// <summary>
    /// Entries are never removed, so the first owner found for a tuple is kept.
    /// </summary>
    readonly Dictionary<string, ProcInfo> known = new Dictionary<string, ProcInfo>();
    readonly Dictionary<int, ProcInfo> procs = new Dictionary<int, ProcInfo>();
    /// <summary>
    /// Holds addresses in the same text form that Addr produces, so Fill can compare them with
    /// packet addresses to tell direction.
    /// </summary>
    HashSet<string> local = new HashSet<string>();
    DateTime loaded = DateTime.MinValue;

    // Kendte usikre porte – et varsel, ikke en dom. En pakke med dem er ikke nødvendigvis ondsindet.
    static readonly Dictionary<int, string> BadPorts = new Dictionary<int, string> {
      { 4444, "bruges ofte af bagdøre (fx Metasploit)" },
      { 1337, "bruges ofte af bagdøre" },
      { 31337, "bruges ofte af bagdøre" },
      { 12345, "bruges ofte af bagdøre" },
      { 6666, "IRC – bruges af botnet" },
      { 6667, "IRC – bruges af botnet" },
      { 6697, "IRC – bruges af botnet" },
      { 9001, "Tor" },
      { 9030, "Tor" },
      { 9050, "Tor" },
      { 9150, "Tor" }
    };

    /// <summary>
    /// The destination port is checked before the source port, and only the first match is kept;
    /// negative ports are skipped.
    /// </summary>
    public static void Ports(Packet p) {
      string why;
      foreach (int port in new int[] { p.DstPort, p.SrcPort }) {
        if (port < 0) {
          continue;
        }
        if (BadPorts.TryGetValue(port, out why)) {
          p.PortWarning = "Port " + port + " " + why;
          break;
        }
      }
    }

    public void Reset() {
      // Clean drops the IPv6 scope suffix, so these strings match the ones built from the
      // connection tables.
      local = new HashSet<string>(
        NetworkInterface.GetAllNetworkInterfaces()
          .SelectMany(n => n.GetIPProperties().UnicastAddresses)
          .Select(u => Clean(u.Address)));
      // Tvangsgenindlæs: efter et netskift skal forbindelserne slås op straks
      // og ikke vente på 300 ms-grænsen.
      loaded = DateTime.MinValue;
    }

    static string Clean(IPAddress a) { return new IPAddress(a.GetAddressBytes()).ToString(); }

    const int TCP_TABLE_OWNER_PID_ALL = 5, UDP_TABLE_OWNER_PID = 1;
    const int AF_INET = 2, AF_INET6 = 23;

    [DllImport("iphlpapi.dll")]
    static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int af, int cls, int reserved);
    [DllImport("iphlpapi.dll")]
    static extern int GetExtendedUdpTable(IntPtr table, ref int size, bool sort, int af, int cls, int reserved);

    public void Fill(Packet p) {
      if (!p.Tcp && !p.Udp) {
        return;
      }
      bool fromUs = local.Contains(p.Src) || !local.Contains(p.Dst);
      string ourIp = fromUs ? p.Src : p.Dst, remoteIp = fromUs ? p.Dst : p.Src;
      int ourPort = fromUs ? p.SrcPort : p.DstPort, remotePort = fromUs ? p.DstPort : p.SrcPort;

      string warn;
      // The remote port is tried first; only if it is harmless does Ports check both ports, which
      // can still flag our own port.
      if (BadPorts.TryGetValue(remotePort, out warn)) {
        p.PortWarning = "Port " + remotePort + " " + warn;
      } else {
        Ports(p);
      }

      string key = (p.Tcp ? "t" : "u") + "|" + ourIp + "|" + ourPort + "|" + remoteIp + "|" + remotePort;
      ProcInfo hit;
      if (known.TryGetValue(key, out hit)) {
        p.Proc = hit;
        return;
      }

      int pid = Lookup(p.Tcp, ourIp, ourPort, remoteIp, remotePort);
      // On a miss the tables are reloaded at most once per 300 ms, so a burst of unknown packets
      // does not re-read them each time.
      if (pid < 0 && (DateTime.UtcNow - loaded).TotalMilliseconds > 300) {
        Load();
        pid = Lookup(p.Tcp, ourIp, ourPort, remoteIp, remotePort);
      }
      // Ikke cachet ved fejl: forbindelsen kan findes ved et senere opslag.
      if (pid < 0) {
        return;
      }

      p.Proc = known[key] = Proc(pid);
    }

    // Alle programmer i netlisten, med antal forbindelser og oplyste modparter.
    public List<NetProgram> Programs() {
      // Always reloads first; programs are grouped case-insensitively by path, or by name when
      // there is no path.
      Load();
      var res = new Dictionary<string, NetProgram>(StringComparer.OrdinalIgnoreCase);
      var est = new HashSet<string>();
      Func<int, NetProgram> byPid = delegate(int pid) {
        var pi = Proc(pid);
        string id = pi.Path ?? pi.Name;
        NetProgram n;
        if (!res.TryGetValue(id, out n)) {
          res[id] = n = new NetProgram { Name = pi.Name, Path = pi.Path };
        }
        if (n.Warning == null) {
          n.Warning = pi.Warning;
        }
        return n;
      };
      // Full-tuple keys have four separators, and pid 0 is skipped. est records
      // pid|protocol|localPort for each connection, so the pass below can skip ports the same
      // process already uses for a connection.
      foreach (KeyValuePair<string, int> c in conns.Where(k => k.Key.Count(ch => ch == '|') == 4 && k.Value != 0)) {
        var f = c.Key.Split('|');
        var n = byPid(c.Value);
        n.Connections++;
        if (f[3] != "127.0.0.1" && f[3] != "::1") {
          n.Remote.Add(f[3]);
        }
        est.Add(c.Value + "|" + f[0] + "|" + f[2]);
      }
      foreach (KeyValuePair<string, int> c in conns.Where(k => k.Key.Count(ch => ch == '|') == 1 && k.Value != 0)) {
        if (!est.Contains(c.Value + "|" + c.Key)) {
          // Kun lyttende forbindelser: en klient skal ikke stå som server,
          // og en klient har ikke tilhørende forbindelser.
          byPid(c.Value).Listening++;
        }
      }
      return res.Values.OrderByDescending(n => n.Connections).ThenBy(n => n.Name).ToList();
    }

    int Lookup(bool tcp, string lip, int lport, string rip, int rport) {
      int pid;
      string pre = tcp ? "t|" : "u|";
      // An exact tuple is tried first, then the owner of the local port; UDP rows are stored by
      // port only, so UDP always resolves through the port key.
      if (conns.TryGetValue(pre + lip + "|" + lport + "|" + rip + "|" + rport, out pid)) {
        return pid;
      }
      if (conns.TryGetValue(pre + lport, out pid)) {
        return pid;
      }
      return -1;
    }

    ProcInfo Proc(int pid) {
      ProcInfo pi;
      if (procs.TryGetValue(pid, out pi)) {
        return pi;
      }
      pi = new ProcInfo { Pid = pid };
      // Pids 0 and 4 get fixed names. Other pids try the image path, then the process name, and
      // lastly a "pid N" label if the process cannot be opened.
      if (pid == 4) {
        pi.Name = "System";               // kernel-pid'en har ingen image
      } else if (pid == 0) {
        pi.Name = "System (inaktiv)";
      } else {
        pi.Path = CoreShield.Proc.ImagePath(pid);
        if (pi.Path != null) {
          pi.Name = Path.GetFileName(pi.Path);
        } else {
          try {
            using (Process pr = Process.GetProcessById(pid)) {
              pi.Name = pr.ProcessName + ".exe";
            }
          } catch (Exception) {
            pi.Name = "pid " + pid;
          }
        }
      }
      // The entry is cached before Judge finishes, so callers that arrive early see a null
      // Warning.
      procs[pid] = pi;
      if (pi.Path != null) {
        Task.Run(() => pi.Warning = Judge(pi.Path));  // først når programmet spørges om
      }
      return pi;
    }

    static string Judge(string path) {  // programmet køres aldrig, det vurderes kun
      try {
        Threat x = Scanner.Check(path);
        if (x != null) {
          return x.KindText + ": " + x.Name;
        }
        // A Scanner.Check hit is reported first. Otherwise a file under one of these folders is
        // flagged when Signature.Valid is not true: C:\Users\x\Downloads\a.exe gives "Usigneret
        // program i downloads".
        string[] folders = new string[] { "\\appdata\\local\\temp\\", "\\appdata\\roaming\\", "\\downloads\\", "\\overførsler\\", "\\users\\public\\", "\\programdata\\" };
        string low = path.ToLowerInvariant();
        foreach (string t in folders) {
          if (low.Contains(t) && Signature.Valid(path) != true) {
            return "Usigneret program i " + t.Trim('\\');
          }
        }
      } catch (Exception) {
      }
      return null;
    }

    void Load() {
      // The time is stamped before reading, so Fill's 300 ms limit counts from the start of this
      // load; clearing conns removes ports that have closed.
      loaded = DateTime.UtcNow;
      conns.Clear();
      Table(true, AF_INET);
      Table(true, AF_INET6);
      Table(false, AF_INET);
      Table(false, AF_INET6);
    }

    void Table(bool tcp, int af) {
      // The first call, with no buffer, only reports the size needed. Up to three attempts follow,
      // and a nonzero result moves to the next attempt with the size that call left.
      int size = 0;
      Func<IntPtr, int> get = buf => tcp
        ? GetExtendedTcpTable(buf, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0)
        : GetExtendedUdpTable(buf, ref size, false, af, UDP_TABLE_OWNER_PID, 0);
      get(IntPtr.Zero);
      for (int attempt = 0; attempt < 3 && size > 0; attempt++) {
        IntPtr buf = Marshal.AllocHGlobal(size);
        try {
          if (get(buf) != 0) {
            continue;
          }
          int num = Marshal.ReadInt32(buf);
          bool v6 = af == AF_INET6;
          // Row sizes follow the owner-pid structures. An IPv4 TCP row holds state, local address,
          // local port, remote address, remote port and pid, 4 bytes each. IPv6 rows use 16-byte
          // addresses plus scope ids, which puts the pid at offset 52 for TCP and 24 for UDP.
          int row = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
          byte[] b = new byte[num * row];
          // The rows start after the 4-byte row count.
          Marshal.Copy(buf + 4, b, 0, b.Length);
          for (int i = 0; i < num; i++) {
            int o = i * row;
            string la, ra = null;
            int lp, rp = 0, pid;
            if (!v6) {
              int k = tcp ? 4 : 0;
              la = Addr(b, o + k, 4);
              // A port sits in network byte order in the first two bytes of its field, so bytes
              // 0x01 0xBB read as 443.
              lp = (b[o + k + 4] << 8) | b[o + k + 5];
              if (tcp) {
                ra = Addr(b, o + 12, 4);
                rp = (b[o + 16] << 8) | b[o + 17];
                pid = BitConverter.ToInt32(b, o + 20);
              } else {
                pid = BitConverter.ToInt32(b, o + 8);
              }
            } else {
              la = Addr(b, o, 16);
              lp = (b[o + 20] << 8) | b[o + 21];
              if (tcp) {
                ra = Addr(b, o + 24, 16);
                rp = (b[o + 44] << 8) | b[o + 45];
                pid = BitConverter.ToInt32(b, o + 52);
              } else {
                pid = BitConverter.ToInt32(b, o + 24);
              }
            }
            string pre = tcp ? "t|" : "u|";
            if (ra != null && rp != 0) {
              conns[pre + la + "|" + lp + "|" + ra + "|" + rp] = pid;
            }
            // The port key goes to the first row on that port but is overwritten by a TCP row with
            // no remote port, so a listening socket takes the port over connections using it.
            if (!conns.ContainsKey(pre + lp) || (tcp && rp == 0)) {
              conns[pre + lp] = pid;
            }
          }
        } finally {
          Marshal.FreeHGlobal(buf);
        }
        // This is reached only after a successful parse; a failing call continues to the next
        // attempt instead.
        break;
      }
    }

    static string Addr(byte[] b, int o, int len) {
      byte[] a = new byte[len];
      Array.Copy(b, o, a, 0, len);
      return new IPAddress(a).ToString();
    }
  }
}
