/*
 * Drives three parts of the main window: a packet list, the password check and the ransomware
 * shield settings. The packet list can be filled from a live capture, a loaded capture file or
 * generated demo traffic, and a selected packet is shown as a decoded tree and a hex dump. The
 * packet views share netAll (every packet), netShown (the filtered subset that backs the virtual
 * ListView) and netSaved, and each reset, filter or load must keep netShown and VirtualListSize in
 * step. File loading and the password lookup run through Task.Run with continuations on the UI
 * synchronization context, so those continuations can touch controls directly. The ransomware
 * toggle writes to Settings and then calls ApplyGuard and FillRansom, and the filling flag stops
 * FillRansom's own assignment from re-entering that handler.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DranoNia.CoreShield {
    partial class MainForm : Form {

        #region Network tab

        // Live og indlæst optagelse.

        bool ConfirmDiscard() {
            // Nothing is lost when the packets are already saved or the list is empty. Otherwise
            // the dialog defaults to No (Button2), so pressing Enter keeps the packets.
            if (netSaved || netAll.Count == 0) return true;
            return MessageBox.Show(this, "De " + netAll.Count.ToString("N0") + " pakker er ikke gemt. Vil du kassere dem?", "CoreShield", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Stops any running capture first so no packets arrive while the lists are emptied.
        /// VirtualListSize drops to 0 so the virtual list asks for no rows. The list then counts as
        /// saved because there is nothing left to lose.
        /// </summary>
        void ClearNet() {
            if (netSession != null) StopCapture(null);
            netAll.Clear();
            netShown = new List<Packet>();
            netList.SelectedIndices.Clear();
            netList.VirtualListSize = 0;
            netTree.Nodes.Clear();
            netHex.Clear();
            netSaved = true;
            NetNote();
        }

        /// <summary>
        /// Builds one row for the virtual list. A null packet gives eight empty cells so the row
        /// still fills every column. The time column is seconds since netFirst, so a packet 1.5 s
        /// after the first shows 1.500. A warning is put in front of the Info text and turns the
        /// row the warning colour.
        /// </summary>
        ListViewItem NetItem(Packet p) {
            if (p == null) return new ListViewItem(new[] { "", "", "", "", "", "", "", "" });
            string warning = p.Warning;   // den dyre opslag én gang pr. pakke og visning – den ses hver gang den vises
            var it = new ListViewItem(new[] { p.No.ToString(), (p.Time - netFirst).TotalSeconds.ToString("0.000"), p.Src, p.Dst,
                p.Proto, p.Length.ToString(), p.Program, warning != null ? "⚠ " + warning + " · " + p.Info : p.Info });
            it.ForeColor = warning != null ? Theme.Warn : Theme.Text;
            return it;
        }

        /// <summary>
        /// If the filter text does not parse, the field is tinted 25 % toward the error colour and
        /// the method returns, so the previous netMatch and netShown stay in effect. Valid
        /// non-empty text is tinted 18 % toward the ok colour, and empty text gets the plain panel
        /// colour.
        /// </summary>
        void ApplyNetFilter() {
            Func<Packet, bool> match;
            try { match = PacketFilter.Parse(netFilter.Text); }
            catch (FormatException e) { netFilter.BackColor = Mix(Theme.Panel, Theme.Err, 0.25f); status.Text = "Filter: " + e.Message; return; }
            netFilter.BackColor = netFilter.Text.Trim().Length == 0 ? Theme.Panel : Mix(Theme.Panel, Theme.Ok, 0.18f);
            netMatch = match;
            // The selection is cleared before netShown is replaced so no selected index points
            // into the old list. The tree and hex view are emptied because the packet they showed
            // may no longer be visible.
            netList.SelectedIndices.Clear();
            netShown = netAll.Where(match).ToList();
            netList.VirtualListSize = netShown.Count;
            netList.Invalidate();
            netTree.Nodes.Clear();
            netHex.Clear();
            NetNote();
            status.Text = netFilter.Text.Trim().Length == 0 ? "Viser alle pakker." : "Filteret viser " + netShown.Count.ToString("N0") + " af " + netAll.Count.ToString("N0") + " pakker.";
        }

        /// <summary>
        /// Blends each colour channel linearly and drops alpha, so the result is opaque. For
        /// example a.R=40, b.R=200 and t=0.25 give 40 + 160 × 0.25 = 80; fractions are truncated by
        /// the int cast.
        /// </summary>
        static Color Mix(Color a, Color b, float t) { return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)); }

        /// <summary>
        /// Only the first selected row is used. The bounds check covers an index left over after
        /// netShown shrank.
        /// </summary>
        void ShowPacket() {
            if (netList.SelectedIndices.Count == 0) return;
            int i = netList.SelectedIndices[0];
            if (i < 0 || i >= netShown.Count) return;
            Packet p = netShown[i];
            var nodes = Decoder.Decode(p, true);
            // The header node has Start and Len of 0, so MarkHex clears the hex highlight when it
            // is picked instead of marking bytes.
            var head = new Node { Text = "Pakke " + p.No + ": " + p.Length + " bytes", Start = 0, Len = 0 };
            // The stored time is converted to local time and shown to the microsecond.
            head.Add("Tidspunkt: " + p.Time.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss.ffffff"), 0, 0);
            if (p.Proc != null) head.Add("Program: " + p.Proc.Name + " (pid " + p.Proc.Pid + ")" + (p.Proc.Path != null ? " – " + p.Proc.Path : ""), 0, 0);
            if (p.Warning != null) head.Add("Advarsel: " + p.Warning, 0, 0);   // også ved frys og live: programmet kan stoppes under fanen Forbindelser
            netTree.BeginUpdate();
            netTree.Nodes.Clear();
            foreach (var n in new[] { head }.Concat(nodes)) netTree.Nodes.Add(TreeNodeOf(n));
            // Only the top-level nodes are expanded, so deeper decoder detail stays collapsed
            // until opened.
            foreach (TreeNode n in netTree.Nodes) n.Expand();
            netTree.EndUpdate();
            netHex.Text = HexDump(p.Data);
        }

        /// <summary>
        /// Copies the Node tree recursively and keeps each Node in Tag, so a selected TreeNode
        /// still carries its byte range.
        /// </summary>
        static TreeNode TreeNodeOf(Node n) {
            var t = new TreeNode(n.Text) { Tag = n };
            foreach (var k in n.Kids) t.Nodes.Add(TreeNodeOf(k));
            return t;
        }

        /// <summary>
        /// Each row holds 16 bytes: a 4-digit hex offset, two spaces, 16 three-character byte cells
        /// (padded with spaces on a short last row), a space, 16 ASCII characters with
        /// non-printables shown as '.', and CRLF. MarkHex works out positions from HexLine, so this
        /// layout must match that row width. An empty array gives an empty string.
        /// </summary>
        static string HexDump(byte[] d) {
            var sb = new StringBuilder(d.Length / 16 * HexLine + HexLine);
            for (int r = 0; r < d.Length; r += 16) {
                sb.Append(r.ToString("x4")).Append("  ");
                for (int i = 0; i < 16; i++) sb.Append(r + i < d.Length ? d[r + i].ToString("x2") + " " : "   ");
                sb.Append(' ');
                for (int i = 0; i < 16; i++) sb.Append(r + i < d.Length ? (d[r + i] >= 32 && d[r + i] < 127 ? (char)d[r + i] : '.') : ' ');
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        void MarkHex(Node n) {
            if (n == null || n.Len <= 0) { netHex.Select(0, 0); return; }
            int a = n.Start;
            int b = n.Start + n.Len - 1;
            // A byte at offset a is on row a/16. Its hex pair starts after the 6-character offset
            // prefix, with 3 characters per byte. For Start=20 and Len=4: a=20 gives HexLine+6+12,
            // and b=23 gives HexLine+6+21+2, which ends after both hex digits of byte 23.
            int startChar = (a / 16) * HexLine + 6 + (a % 16) * 3;
            int endChar = (b / 16) * HexLine + 6 + (b % 16) * 3 + 2;
            // The end is clamped so the selection cannot run past the text.
            if (endChar > netHex.TextLength) endChar = netHex.TextLength;
            netHex.Select(startChar, Math.Max(0, endChar - startChar));
            netHex.ScrollToCaret();
        }

        /// <summary>
        /// Saves netShown, so an active filter limits what is written. If writing fails, a message
        /// is shown and the method returns before netSaved can change.
        /// </summary>
        void SavePcap() {
            if (netShown.Count == 0) { status.Text = "Der er ingen pakker at gemme."; return; }
            using (var d = new SaveFileDialog {
            Filter = "Netværksoptagelse (*.pcap)|*.pcap",
            FileName = "CoreShield-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".pcap" }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try { Pcap.Save(d.FileName, netShown); }
                catch (Exception ex) { MessageBox.Show(this, "Kunne ikke gemme: " + ex.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (netShown.Count == netAll.Count) netSaved = true;   // kun en fuld gemning regnes som gemt; en filtreret gemt udvalg kasserer stadig pakkerne
                status.Text = "Gemte " + netShown.Count.ToString("N0") + " pakker" + (netShown.Count != netAll.Count ? " (dem filteret viser)" : "") + " – kan åbnes i Wireshark.";
            }
        }

        /// <summary>
        /// The discard question comes before the file dialog. ClearNet runs only after OK, so
        /// cancelling keeps the current packets.
        /// </summary>
        void OpenPcap() {
            if (!ConfirmDiscard()) return;
            using (var d = new OpenFileDialog { Filter = "Netværksoptagelser (*.pcap;*.pcapng;*.cap)|*.pcap;*.pcapng;*.cap|Alle filer (*.*)|*.*" }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                ClearNet();
                status.Text = "Åbner " + Path.GetFileName(d.FileName) + " …";
                string file = d.FileName;
                // Pcap.Load runs on the thread pool, and the continuation runs on the UI context
                // so it can update the list. On failure only the base exception's message is
                // shown.
                Task.Run(() => Pcap.Load(file)).ContinueWith(t => {
                    if (t.IsFaulted) { status.Text = "Kunne ikke åbne filen: " + t.Exception.GetBaseException().Message; return; }
                    // At most NetMax packets are taken. Each goes through ProcessMap.Ports before
                    // NetAdd. VirtualListSize is set once after the whole batch rather than per
                    // packet.
                    foreach (var p in t.Result.Take(NetMax)) { ProcessMap.Ports(p); NetAdd(p); }
                    netList.VirtualListSize = netShown.Count;
                    netList.Invalidate();
                    NetNote();
                    status.Text = Path.GetFileName(file) + ": " + netAll.Count.ToString("N0") + " pakker (programmerne kendes kun ved live-optagelse).";
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Statistics come from netShown, so they follow the active filter.
        /// </summary>
        void ShowNetStats() {
            if (netShown.Count == 0) { status.Text = "Der er ingen pakker at vise statistik for."; return; }
            // Each packet is expanded with BothEnds and grouped by PairKey. Only the 200 groups
            // with the most bytes are kept, while the program list further down has no limit.
            var byHost = netShown.SelectMany(BothEnds).GroupBy(PairKey).Select(GroupSummary)
                .OrderByDescending(GroupBytes).Take(200).ToList();
            var byProg = netShown.GroupBy(ProgramName).Select(ProgramSummary)
                .OrderByDescending(ProgramBytes).ToList();

            // The window is modal and disposed by the using block when it closes.
            using (var w = new Form {
            Text = "Statistik – CoreShield",
            ClientSize = new Size(760, 560),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Bg, ForeColor = Theme.Text, Font = fUi,
            MinimizeBox = false, ShowIcon = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi }) {
                var lvHost = List(new[] { "Adresse", "Pakker", "Bytes", "Programmer" }, new[] { 260, 80, 100, 280 });
                foreach (var r in byHost) lvHost.Items.Add(new ListViewItem(new[] { r.Addr, r.N.ToString("N0"), SizeText(r.Bytes), r.Progs }));
                var lvProg = List(new[] { "Program", "Pakker", "Bytes", "Adresser" }, new[] { 260, 80, 100, 280 });
                foreach (var r in byProg) lvProg.Items.Add(new ListViewItem(new[] { r.Name, r.N.ToString("N0"), SizeText(r.Bytes), r.Peers.ToString("N0") }));
                Func<string, Label> head = t => new Label { Text = t, AutoSize = false, Height = 22, Dock = DockStyle.Top, Font = fBold, ForeColor = Theme.Text, BackColor = Color.Transparent, UseMnemonic = false };
                var box = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, BackColor = Theme.Bg, Padding = new Padding(16, 8, 16, 16) };
                box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                box.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
                box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                box.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                // The count in each heading is the number of listed rows, so the address heading
                // shows at most 200.
                box.Controls.Add(head("Hvem taler mest – adresser (" + byHost.Count + ")"), 0, 0);
                box.Controls.Add(new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 10), Controls = { lvHost } }, 0, 1);
                box.Controls.Add(head("Programmer (" + byProg.Count + ")"), 0, 2);
                box.Controls.Add(new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 10), Controls = { lvProg } }, 0, 3);
                lvHost.Dock = lvProg.Dock = DockStyle.Fill;
                w.Controls.Add(box);
                w.ShowDialog(this);
            }
        }

        /// <summary>
        /// Uses 1024-based units and formats with the current culture. 1023 gives "1023 B", 1536
        /// gives "1.5 KB" and 1048576 gives "1.0 MB".
        /// </summary>
        static string SizeText(long b) { return b >= 1024 ? (b >= 1048576 ? (b / 1048576.0).ToString("N1") + " MB" : (b / 1024.0).ToString("N1") + " KB") : b + " B"; }

        /// <summary>
        /// Replaces the list with hand-built packets passed through NetAdd. It uses three process
        /// records, one carrying a Warning so warning rows and details can be seen, and several
        /// packets have no process.
        /// </summary>
        public void DemoNet() {
            ClearNet();
            var chrome = new ProcInfo { Pid = 8812, Name = "chrome.exe", Path = @"C:\Program Files\Google\Chrome\Application\chrome.exe" };
            var svc = new ProcInfo { Pid = 2044, Name = "svchost.exe" };
            var weird = new ProcInfo { Pid = 6120, Name = "helper.exe", Path = @"C:\Users\Bruger\AppData\Roaming\helper.exe", Warning = "Usigneret program i appdata\\roaming" };
            var t0 = new DateTime(2026, 11, 5, 9, 14, 2, DateTimeKind.Utc);
            int ms = 0;
            // ms is a captured variable raised inside the argument, so the first packet is at t0 +
            // 23 ms and each later one 23 ms after the previous.
            Action<byte[], ProcInfo> add = (data, proc) => NetAdd(new Packet(t0.AddMilliseconds(ms += 23), data, proc));
            const string me = "192.168.1.20", dns = "192.168.1.1";
            add(Demo.Ip(me, dns, 17, Demo.Udp(53122, 53, Demo.DnsQuery(0x3f21, "www.dranonia.dk"))), svc);
            add(Demo.Ip(dns, me, 17, Demo.Udp(53, 53122, Demo.DnsAnswer(0x3f21, "www.dranonia.dk", "203.0.113.20"))), svc);
            add(Demo.Ip(me, "203.0.113.20", 6, Demo.Tcp(50412, 443, 0x02, new byte[0])), chrome);                 // SYN
            add(Demo.Ip("203.0.113.20", me, 6, Demo.Tcp(443, 50412, 0x12, new byte[0])), chrome);                 // SYN+ACK
            add(Demo.Ip(me, "203.0.113.20", 6, Demo.Tcp(50412, 443, 0x10, new byte[0])), chrome);
            add(Demo.Ip(me, "203.0.113.20", 6, Demo.Tcp(50412, 443, 0x18, Demo.ClientHello("www.dranonia.dk"))), chrome);
            add(Demo.Ip("203.0.113.20", me, 6, Demo.Tcp(443, 50412, 0x18, new byte[] { 22, 3, 3, 0, 4, 2, 0, 0, 0 })), chrome);
            add(Demo.Ip(me, "203.0.113.20", 6, Demo.Tcp(50412, 443, 0x18, new byte[] { 0x17, 3, 3, 0, 32 }.Concat(new byte[32]).ToArray())), chrome);
            add(Demo.Ip(me, dns, 17, Demo.Udp(53123, 53, Demo.DnsQuery(0x3f22, "update.helper-cdn.net"))), svc);
            add(Demo.Ip(me, "185.220.101.7", 6, Demo.Tcp(50413, 4444, 0x02, new byte[0])), weird);                   // usigneret program
            add(Demo.Ip(me, "8.8.8.8", 1, new byte[] { 8, 0, 0xf7, 0xfd, 0, 1, 0, 1 }), null);                       // ping ud
            add(Demo.Ip("8.8.8.8", me, 1, new byte[] { 0, 0, 0xff, 0xfd, 0, 1, 0, 1 }), null);                       // ping svar
            add(Demo.Ip(me, "239.255.255.250", 17, Demo.Udp(50000, 1900, Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n\r\n"))), null);   // SSDP
            add(Demo.Ip(me, "203.0.113.20", 6, Demo.Tcp(50414, 80, 0x18, Encoding.ASCII.GetBytes("GET /coreshield.html HTTP/1.1\r\nHost: dranonia.dk\r\n\r\n"))), chrome);
            // VirtualListSize has to cover index 5 before that row can be selected.
            netList.VirtualListSize = netShown.Count;
            if (netList.Handle != IntPtr.Zero) netList.SelectedIndices.Add(5);   // ClientHello
            ShowPacket();
            // Vis TLS-forklaringen til.
            foreach (TreeNode n in netTree.Nodes)
                if (n.Text.StartsWith("Transport Layer")) { n.ExpandAll(); netTree.SelectedNode = (n.Nodes.Cast<TreeNode>().LastOrDefault() ?? n); }
            netSaved = true;   // en genereret demo er ikke noget at kassere
            NetNote();
        }

        #endregion

        #region Passwords tab

        /// <summary>
        /// Builds the password page. The input row (box, show/hide, check) and the result label
        /// share one cell inside the first Setting row.
        /// </summary>
        void BuildPassPage() {
            var page = Page("Adgangskoder", new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 0, 20, 0) });
            var inputLine = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Panel, Margin = new Padding(0, 10, 0, 0), WrapContents = false };

            pBox = new TextBox { Width = 360, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Bg, ForeColor = Theme.Text, Margin = new Padding(0, 4, 8, 0), UseSystemPasswordChar = true };
            Cue(pBox, "Skriv adgangskoden her");
            pShow = Wide(new Btn("Vis", Btn.Look.Plain), 70);
            // Flips the masking and changes the button text to match the new state.
            pShow.Click += delegate { pBox.UseSystemPasswordChar = !pBox.UseSystemPasswordChar; pShow.Text = pBox.UseSystemPasswordChar ? "Vis" : "Skjul"; };
            pCheck = Wide(new Btn("Tjek", Btn.Look.Primary), 90);
            pCheck.Click += delegate { CheckPassword(); };
            // SuppressKeyPress keeps Return from reaching the single-line box, so Enter only
            // starts the check.
            pBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CheckPassword(); } };
            inputLine.Controls.AddRange(new Control[] { pBox, pShow, pCheck });

            // A MaximumSize height of 0 lets the AutoSize label wrap at the given width while
            // growing downward.
            pResult = new Label { AutoSize = true, MaximumSize = new Size(W - 150, 0), ForeColor = Theme.Muted, Margin = new Padding(0, 8, 0, 0), UseMnemonic = false };
            var checkCell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Theme.Panel, WrapContents = false, Margin = new Padding(0) };
            checkCell.Controls.Add(inputLine);
            checkCell.Controls.Add(pResult);

            page.Controls.Add(Setting(null, "key", "Er din adgangskode lækket?",
            "Tjek om en adgangskode står i en af de mange lister over lækkede adgangskoder, som hackere bruger, når de prøver at logge ind. Adgangskoden forlader aldrig din pc – kun de første 5 tegn af et fingeraftryk af den sendes til Have I Been Pwned. Gratis.",
            checkCell));
            page.Controls.Add(Setting(null, "lock", "Gode vaner",
            "Brug en lang adgangskode – gerne en sætning på mindst 12–16 tegn – og aldrig den samme to steder. En adgangskode-manager husker dem for dig. Slå totrinsbekræftelse til (fx MitID, en app eller sms) på mail, bank og sociale medier: så hjælper en lækket adgangskode ikke alene.", null));
            page.Controls.Add(new Label {
            AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8.25f), UseMnemonic = false, Margin = new Padding(2, 4, 0, 16),
            Text = "Lækkede adgangskoder fra Have I Been Pwned (Pwned Passwords, CC BY 4.0). CoreShield gemmer aldrig de adgangskoder, du tjekker." });
        }

        /// <summary>
        /// Empty input returns before any lookup starts. Otherwise the box is cleared at once, and
        /// the text lives on only in the local captured by the task.
        /// </summary>
        void CheckPassword() {
            string pw = pBox.Text;
            if (pw.Length == 0) { pResult.ForeColor = Theme.Muted; pResult.Text = "Skriv en adgangskode først."; return; }
            pBox.Clear();
            // The button stays disabled until the continuation runs, which keeps checks from
            // overlapping.
            pCheck.Enabled = false;
            pResult.ForeColor = Theme.Muted;
            pResult.Text = "Tjekker …";
            // Strength is computed on the UI thread before the lookup, so it can still be shown
            // when the lookup fails.
            string strength = Pwned.Strength(pw);   // lokal styrkevurdering
            Task.Run(() => Pwned.Count(pw)).ContinueWith(t => {
                pCheck.Enabled = true;
                if (t.IsFaulted) {
                    pResult.ForeColor = Theme.Warn;
                    pResult.Text = "Kunne ikke tjekke lige nu (" + t.Exception.GetBaseException().Message + "). " + strength;
                    return;
                }
                int count = t.Result;
                // Any count above 0 counts as leaked. Only the not-found text adds the strength
                // note.
                pResult.ForeColor = count > 0 ? Theme.Err : Theme.Ok;
                pResult.Text = count > 0
                    ? "Lækket: adgangskoden er set " + count.ToString("N0") + " gange i lækkede lister. Skift den alle steder, hvor du bruger den."
                    : "Ikke fundet i lækkede lister. " + strength;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        #endregion

        #region Ransomware (under Skærmilleder og Indstillinger)

        /// <summary>
        /// Adds the shield toggle, the status label and two action buttons to the given panel. It
        /// also wires the shield's Alarm event, which goes through NetInvoke to RansomAlarmed, and
        /// disposes the shield when the form closes.
        /// </summary>
        void BuildRansom(FlowLayoutPanel prot) {
            cRansom = new Toggle();
            var cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Theme.Panel, WrapContents = false, Margin = new Padding(0) };
            rInfo = new Label { AutoSize = true, MaximumSize = new Size(W - 150, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f), Margin = new Padding(0, 6, 0, 0), UseMnemonic = false };
            var bar = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Panel, Margin = new Padding(0, 8, 0, 0), WrapContents = false };
            Btn point = Wide(new Btn("Opret gendannelsespunkt", Btn.Look.Plain), 190);
            point.Click += delegate { MakeRestorePoint(); };
            Btn help = Wide(new Btn("Gendan filer …", Btn.Look.Plain), 130);
            help.Click += delegate { RestoreHelp(); };
            bar.Controls.AddRange(new Control[] { point, help });
            cell.Controls.Add(rInfo);
            cell.Controls.Add(bar);
            prot.Controls.Add(Setting(cRansom, "lock", "Ransomware-skjold",
            "Stopper programmer, der begynder at kryptere eller ødelægge dine filer i Dokumenter, Billeder, Skrivebord, Musik og Videoer. Programmet sættes på pause, og du vælger, om det skal fjernes. CoreShield lægger skjulte lokkefiler i mapperne – lad dem ligge.", cell));

            // The filling check ignores changes that FillRansom makes itself. Turning the shield
            // off stops it and then removes the bait files from its folders, before ApplyGuard and
            // FillRansom refresh the state and text.
            cRansom.CheckedChanged += delegate { if (filling) return; Settings.Ransom = cRansom.Checked; if (!cRansom.Checked) { ransom.Stop(); RansomShield.RemoveBaits(ransom.Folders); } ApplyGuard(); FillRansom(); };
            ransom.Alarm += a => NetInvoke(() => RansomAlarmed(a));
            FormClosed += delegate { ransom.Dispose(); };
        }

        /// <summary>
        /// Sets the toggle inside the filling guard so Settings is not written back.
        /// Restore.Protected is three-valued: true, false and null each get their own sentence,
        /// with null meaning unreadable. Folders and allowed programs appear by last path segment
        /// only, and the allowed line is left out when the list is empty.
        /// </summary>
        void FillRansom() {
            filling = true;
            cRansom.Checked = Settings.Ransom;
            filling = false;
            bool? points = Restore.Protected();
            rInfo.Text = (ransom.Running ? "Holder øje med: " + string.Join(", ", ransom.Folders.Select(Path.GetFileName)) + "." : "Slået fra.")
                + "\nSystembeskyttelse (gendannelsespunkter): " + (points == true ? "slået til – ødelagte filer kan ofte hentes tilbage under Tidligere versioner." : points == false ? "slået fra – slå den til, så du kan hente filer tilbage efter et angreb." : "kunne ikke læses.")
                + (Settings.RansomAllowed.Count > 0 ? "\nTilladte programmer: " + string.Join(", ", Settings.RansomAllowed.Select(Path.GetFileName)) + "." : "");
        }

        /// <summary>
        /// The shield runs only when both Pro.Active and Settings.Ransom are true. Allowed is
        /// rebuilt on every call as a case-insensitive set, so paths differing only in letter case
        /// match. Start and Stop are called only on a state change, so calling this again with
        /// unchanged settings does nothing more.
        /// </summary>
        void ApplyRansom() {
            bool on = Pro.Active && Settings.Ransom;
            ransom.Allowed = new HashSet<string>(Settings.RansomAllowed, StringComparer.OrdinalIgnoreCase);
            if (on && !ransom.Running) ransom.Start();
            else if (!on && ransom.Running) ransom.Stop();
        }

        #endregion

    }
}
