/*
 * Builds the lookup tables and summary rows for the main window, a dialog that adds an IMAP mail
 * account, and helpers that assemble raw network packets byte by byte. GroupSummary and
 * ProgramSummary turn LINQ groups of packets into per-address and per-program rows, and GroupBytes
 * and ProgramBytes read the byte total back out as a key. The page tables are all keyed by the
 * same page-name strings. The dialog tests a login on a worker task and sets Account only after
 * that succeeds. The packet helpers nest: payloads from Udp, Tcp, DnsQuery, DnsAnswer or
 * ClientHello are wrapped by Ip.
 */
using System;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;
using System.Drawing;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Count is the number of pairs in the group, and bytes sum as long so large totals cannot
        /// overflow int. Programs are the first three distinct non-empty names in group order, so
        /// packets seen from "a", "", "b", "a" give "a, b".
        /// </summary>
        static AddressRow<string, int, long, string> GroupSummary(IGrouping<string, Pair<string, Packet>> g)
        { return new AddressRow<string, int, long, string>(g.Key, g.Count(), g.Sum(x => (long)x.P.Length),
            string.Join(", ", g.Select(x => x.P.Program).Where(s => s.Length > 0).Distinct().Take(3))); }
        static long GroupBytes(AddressRow<string, int, long, string> x) { return x.Bytes; }

        /// <summary>
        /// Peers counts distinct addresses on either end of the program's packets, so the local
        /// address is included. Packets A→B and A→C give 3.
        /// </summary>
        static ProgramRow<string, int, long, int> ProgramSummary(IGrouping<string, Packet> g)
        { return new ProgramRow<string, int, long, int>(g.Key, g.Count(), g.Sum(p => (long)p.Length),
            g.Select(p => p.Dst).Concat(g.Select(p => p.Src)).Distinct().Count()); }
        static long ProgramBytes(ProgramRow<string, int, long, int> x) { return x.Bytes; }

        /// <summary>
        /// Packets with an empty Program fall under one shared "(ukendt)" group instead of an empty
        /// key.
        /// </summary>
        static string ProgramName(Packet p) { return p.Program.Length > 0 ? p.Program : "(ukendt)"; }

        Label SectionLabel(string s)
        { return new Label { Text = s, Font = fHead, AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 8, 0, 6) }; }

        /// <summary>
        /// Display order of the pages. Each of these 15 names is also a key in NavIcons and Subs,
        /// and ToolPages and ProPages hold only names from this list, so renaming a page means
        /// changing every table.
        /// </summary>
        static readonly string[] Pages = { "Oversigt", "Scanning", "Karantæne", "Beskyttelse", "Autostart", "Sikkerhedstjek",
            "E-mail", "Web", "Adgangskoder", "Netværk", "Firewall", "Kamera og mikrofon", "Vedligehold", "Historik", "Indstillinger" };
        /// <summary>
        /// Subset of Pages that share a tool grouping, matched by exact string.
        /// </summary>
        static readonly HashSet<string> ToolPages = new HashSet<string> { "E-mail", "Web", "Adgangskoder", "Netværk",
            "Firewall", "Kamera og mikrofon", "Vedligehold" };
        static Dictionary<string, string> NavIcons = new Dictionary<string, string> {
            {"Oversigt","home"},{"Scanning","scan"},{"Karantæne","quarantine"},{"Beskyttelse","shield"},
            {"Autostart","power"},{"E-mail","mail"},{"Web","web"},{"Vedligehold","broom"},
            {"Sikkerhedstjek","checklist"},{"Netværk","network"},{"Adgangskoder","key"},
            {"Firewall","firewall"},{"Kamera og mikrofon","camera"},{"Historik","history"},{"Indstillinger","settings"} };
        static Dictionary<string, string> Subs = new Dictionary<string, string> {
            {"Oversigt","Status for din pc og CoreShield"},{"Scanning","Find malware på din pc"},
            {"Karantæne","Filer, CoreShield har sat ud af spil"},
            {"Beskyttelse","Realtid, ransomware-skjold, USB-drev og planlagte scanninger"},
            {"Autostart","Programmer, der starter sammen med Windows"},
            {"E-mail","Tjek mails for virus og phishing"},{"Web","Advarsler om og blokering af farlige hjemmesider"},
            {"Vedligehold","Ryd op, og find forældede programmer"},
            {"Sikkerhedstjek","Er Windows sat sikkert op?"},{"Netværk","Se og analysér trafikken på dit netværk"},
            {"Adgangskoder","Er din adgangskode lækket?"},
            {"Firewall","Se, hvem der bruger nettet – og bloker programmer"},
            {"Kamera og mikrofon","Hvem har brugt kameraet og mikrofonen?"},
            {"Historik","Dine tidligere scanninger og rapporter"},
            {"Indstillinger","Opstart, systembakken og højreklikmenuen"} };

        /// <summary>
        /// Subset of Pages singled out by exact name, kept separate from ToolPages; some names
        /// appear in both.
        /// </summary>
        static HashSet<string> ProPages = new HashSet<string> { "Beskyttelse", "Sikkerhedstjek", "Netværk", "Firewall", "Historik" };

        /// <summary>A key and its packet: each packet once under its source and once under its destination.</summary>
        class Pair<TA, TP> { public readonly TA A; public readonly TP P; public Pair(TA a, TP p) { A = a; P = p; } }
        /// <summary>A statistics row per address: packets, bytes and the programs seen.</summary>
        class AddressRow<TA, TN, TB, TP>
        {
            public readonly TA Addr; public readonly TN N; public readonly TB Bytes; public readonly TP Progs;
            public AddressRow(TA addr, TN n, TB bytes, TP progs) { Addr = addr; N = n; Bytes = bytes; Progs = progs; }
        }
        /// <summary>A statistics row per program: packets, bytes and the number of addresses.</summary>
        class ProgramRow<TA, TN, TB, TP>
        {
            public readonly TA Name; public readonly TN N; public readonly TB Bytes; public readonly TP Peers;
            public ProgramRow(TA name, TN n, TB bytes, TP peers) { Name = name; N = n; Bytes = bytes; Peers = peers; }
        }

        /// <summary>
        /// Holds the controls of one security-check card together with the SecCheck it shows.
        /// </summary>
        class CheckCard { public Card Card; public PictureBox Icon; public Label Text; public Btn Fix; public SecCheck Check; }
    }

    // DIALOGEN TIL MAILKONTO
    class MailAccountForm : Form
    {
        public MailAccount Account;
        TextBox email, pass, host, port, user;
        Label note;
        Button save;

        public MailAccountForm(Font ui, Font head)
        {
            Text = "Tilføj mailkonto – CoreShield";
            ClientSize = new Size(520, 430);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowIcon = ShowInTaskbar = false;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = ui;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            // Vertical position shared by the row helper. Each call adds 36, so the five rows
            // leave y at 198 and the note starts at 202.
            int y = 18;
            // Adds a label at x 20 and a text box at x 170 on the current row, then moves y down.
            // The call order below therefore fixes the field order.
            Func<string, TextBox> row = label => {
                Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(20, y + 3) });
                var t = new TextBox { Location = new Point(170, y), Width = 330, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Panel, ForeColor = Theme.Text };
                Controls.Add(t); y += 36;
                return t;
            };
            email = row("E-mailadresse"); pass = row("App-adgangskode"); pass.UseSystemPasswordChar = true;
            host = row("IMAP-server"); port = row("Port (SSL)"); port.Text = "993"; user = row("Brugernavn");
            // When the email field loses focus, the server and user name are filled only if still
            // blank. Text the user has typed is never overwritten.
            email.Leave += (s, e) => { if (host.Text.Trim().Length == 0) host.Text = MailAccount.GuessHost(email.Text.Trim());
                if (user.Text.Trim().Length == 0) user.Text = email.Text.Trim(); Explain(); };
            email.TextChanged += (s, e) => Explain();

            note = new Label { Location = new Point(20, y + 4), Size = new Size(480, 150), ForeColor = Theme.Muted, UseMnemonic = false };
            Controls.Add(note);

            save = new Button { Text = "Test og gem", Location = new Point(300, 382), Width = 110, Height = 30 };
            save.Click += (s, e) => TestAndSave();
            var cancel = new Button { Text = "Annullér", DialogResult = DialogResult.Cancel, Location = new Point(416, 382), Width = 86, Height = 30 };
            Controls.Add(save); Controls.Add(cancel); AcceptButton = save; CancelButton = cancel;
            Explain();
        }

        /// <summary>
        /// Runs on every email change. Microsoft addresses disable Save and show a warning; any
        /// other address re-enables it and shows app-password help.
        /// </summary>
        void Explain()
        {
            var em = email.Text.Trim();
            if (MailAccount.IsMicrosoft(em))
            {
                note.ForeColor = Theme.Warn;
                note.Text = "Microsoft-konti (Outlook.com, Hotmail, Live) kan ikke bruges endnu: Microsoft har lukket for login med adgangskode og kræver Microsoft-login (OAuth).\n\n" +
                    "Brug i stedet \"Outlook-vedhæftninger\" og \"Tjek en e-mail\".";
                // Returns early, so the help text and the enabled state below are not applied for
                // Microsoft accounts.
                save.Enabled = false; return;
            }
            save.Enabled = true; note.ForeColor = Theme.Muted;
            note.Text = "Brug en app-adgangskode, ikke din normale adgangskode:\n" +
                "• Gmail: Google-konto → Sikkerhed → Totrinsbekræftelse → App-adgangskoder\n" +
                "• iCloud: appleid.apple.com → Log ind og sikkerhed → App-specifikke adgangskoder\n" +
                "• Eget domæne (fx one.com, Simply, Gigahost): din mailadgangskode – serveren står i webhotellets vejledning\n\n" +
                "Adgangskoden gemmes krypteret på pc'en, så kun din Windows-bruger kan læse den. CoreShield læser kun mails – den sender aldrig noget.";
        }

        void TestAndSave()
        {
            int portNo;
            // The port must parse as an integer. The password is checked untrimmed, while the
            // other fields are trimmed.
            if (email.Text.Trim().Length == 0 || pass.Text.Length == 0 || host.Text.Trim().Length == 0 || !int.TryParse(port.Text.Trim(), out portNo)) { MessageBox.Show(this, "Udfyld e-mail, adgangskode, server og port.", "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A blank user name falls back to the email address, matching the Leave handler.
            var a = new MailAccount { Email = email.Text.Trim(), Host = host.Text.Trim(), Port = portNo, User = user.Text.Trim().Length > 0 ? user.Text.Trim() : email.Text.Trim() };
            a.SetPassword(pass.Text);
            // Save is disabled during the test so a second click cannot start a parallel login.
            save.Enabled = false; UseWaitCursor = true; note.ForeColor = Theme.Muted; note.Text = "Forbinder til " + a.Host + " …";
            System.Threading.Tasks.Task.Run(delegate {
                // Runs off the UI thread. It connects with SSL, logs in with the stored password
                // and selects INBOX; any exception faults the task. The using block disposes the
                // connection in both cases.
                using (var im = new Imap()) { im.Connect(a.Host, a.Port, true); im.Login(a.User, a.GetPassword()); im.Run("SELECT INBOX", true); }
            }).ContinueWith(delegate(System.Threading.Tasks.Task t) {
                // The continuation uses the scheduler captured on the UI thread, so it can touch
                // controls directly.
                UseWaitCursor = false; save.Enabled = true;
                // GetBaseException unwraps the AggregateException so the IMAP or socket message is
                // shown.
                if (t.IsFaulted) { note.ForeColor = Theme.Err; note.Text = "Det virkede ikke: " + t.Exception.GetBaseException().Message + "\n\nTjek adgangskoden (app-adgangskode) og serveren."; return; }
                // Account is set only after a successful test, so a cancelled or failed dialog
                // leaves it null.
                a.Status = "Forbundet"; Account = a; DialogResult = DialogResult.OK; Close();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    // FÆLLES
    static class Demo
    {
        /// <summary>
        /// IPv4 header with no options: 0x45 is version 4 and a five-word header. Byte 6 sets Don't
        /// Fragment, TTL is 128, and bytes 2–3 hold the total length. A 10-byte UDP datagram gives
        /// 30 bytes. Each address gets four bytes, so src and dst must be IPv4.
        /// </summary>
        public static byte[] Ip(string src, string dst, int proto, byte[] payload)
        { var p = new byte[20 + payload.Length]; p[0] = 0x45; p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[6] = 0x40; p[8] = 0x80; p[9] = (byte)proto;
            IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 12); IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 16); payload.CopyTo(p, 20); return p; }
        /// <summary>
        /// UDP header: ports and length big-endian. The length covers header plus data, so 4 bytes
        /// of data give 12.
        /// </summary>
        public static byte[] Udp(int sp, int dp, byte[] data)
        { var u = new byte[8 + data.Length]; u[0]=(byte)(sp>>8);u[1]=(byte)sp;u[2]=(byte)(dp>>8);u[3]=(byte)dp;u[4]=(byte)(u.Length>>8);u[5]=(byte)u.Length; data.CopyTo(u,8);return u;}
        /// <summary>
        /// TCP header with sequence number 1, and acknowledgment 1 only when the ACK flag 0x10 is
        /// set. 0x50 means a five-word header, and the window is 250·256+240 = 64240.
        /// </summary>
        public static byte[] Tcp(int sp, int dp, int flags, byte[] data)
        { var t = new byte[20 + data.Length]; t[0]=(byte)(sp>>8);t[1]=(byte)sp;t[2]=(byte)(dp>>8);t[3]=(byte)dp;t[7]=1;t[11]=(byte)((flags&0x10)!=0?1:0);t[12]=0x50;t[13]=(byte)flags;t[14]=250;t[15]=240; data.CopyTo(t,20);return t;}
        /// <summary>
        /// DNS label encoding: each dot-separated part is prefixed by its length and the name ends
        /// with a zero byte. "a.dk" yields 1,a,2,d,k,0.
        /// </summary>
        static IEnumerable<byte> Name(string n) { foreach (var part in n.Split('.')) { var l = Encoding.ASCII.GetBytes(part); yield return (byte)l.Length; foreach (var b in l) yield return b; } yield return 0; }
        /// <summary>
        /// Twelve-byte header with the id in bytes 0–1, recursion desired, and one question of type
        /// A, class IN. "a.dk" gives 22 bytes.
        /// </summary>
        public static byte[] DnsQuery(int id, string name)
        { return new byte[] { 0, 0, 0x01, 0, 0, 1, 0, 0, 0, 0, 0, 0 }.Select((b, i) => i == 0 ? (byte)(id >> 8) : i == 1 ? (byte)id : b).Concat(Name(name)).Concat(new byte[] { 0, 1, 0, 1 }).ToArray(); }
        /// <summary>
        /// Response flags 0x8180 with one question and one answer. The answer name is the pointer
        /// 0xC0 12 back to the question name at offset 12. TTL is 300 seconds and data length 4, so
        /// ip must be IPv4.
        /// </summary>
        public static byte[] DnsAnswer(int id, string name, string ip)
        { return new byte[] { 0, 0, 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0 }.Select((b, i) => i == 0 ? (byte)(id >> 8) : i == 1 ? (byte)id : b).Concat(Name(name)).Concat(new byte[] { 0, 1, 0, 1, 0xc0, 12, 0, 1, 0, 1, 0, 0, 1, 44, 0, 4 })
            .Concat(IPAddress.Parse(ip).GetAddressBytes()).ToArray(); }
        /// <summary>
        /// TLS record holding a ClientHello whose only extension is server_name for host.
        /// </summary>
        public static byte[] ClientHello(string host)
        { var sni = Encoding.ASCII.GetBytes(host);
          // Extension type 0, then lengths sni+5, sni+3, name type 0 and sni, each two bytes
          // big-endian.
          var ext = new List<byte> { 0,0,(byte)((sni.Length+5)>>8),(byte)(sni.Length+5),(byte)((sni.Length+3)>>8),(byte)(sni.Length+3),0,(byte)(sni.Length>>8),(byte)sni.Length };
          ext.AddRange(sni);
          // Version 3,3, a 32-byte zero random, an empty session id, one cipher suite 0x1301 and
          // null compression. The final two bytes are overwritten with the extension length.
          var hs = new List<byte> { 3,3 }; hs.AddRange(new byte[32]); hs.AddRange(new byte[] { 0,0,2,0x13,1,1,0,0,0 }); hs[hs.Count-2]=(byte)(ext.Count>>8);hs[hs.Count-1]= (byte)ext.Count;
          hs.AddRange(ext);
          // Handshake type 1 with a three-byte length; the top byte is fixed at zero.
          var msg = new List<byte> { 1,0,(byte)(hs.Count>>8),(byte)hs.Count }; msg.AddRange(hs);
          // Handshake record type 22, version 3,1. For "a.dk": ext 13, hs 56, msg 60, record 65
          // bytes.
          var rec = new List<byte> { 22,3,1,(byte)(msg.Count>>8),(byte)msg.Count }; rec.AddRange(msg); return rec.ToArray(); }
    }
}
