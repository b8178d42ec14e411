/*
 * Builds the entire main window in one constructor. It creates the fonts, then the left column
 * with its brand block, menu buttons and footer tools. It then adds an update banner, a header, a
 * status line and one content page per section, and wires each button and toggle to its handler.
 * Each settings toggle writes to Settings only while `filling` is false, so loading stored values
 * into the controls is not saved back as a user change. At the end it sets the z-order of the
 * pages and the lock page, wires the tray icon, the progress timer and the guard events, loads the
 * last scan and shows the overview page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DranoNia.CoreShield {
    internal partial class MainForm : Form {
        /// <summary>
        /// A three-second Windows Forms timer. Its Tick events run on the UI thread. This
        /// constructor neither starts it nor attaches a handler.
        /// </summary>
        private readonly System.Windows.Forms.Timer cmTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        /// <summary>
        /// Compares names ordinal and case-insensitively, so entries that differ only in letter
        /// case count as one.
        /// </summary>
        private HashSet<string> cmActive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Load timestamps, here and in vLoaded, aLoaded and cLoaded, start at DateTime.MinValue,
        /// so they are earlier than any real load time until they are set.
        /// </summary>
        private DateTime kLoaded = DateTime.MinValue;
        private DateTime vLoaded = DateTime.MinValue;
        private readonly MailWatch mailWatch = new MailWatch();
        private List<MailEvent> mEvents = new List<MailEvent>();
        /// <summary>
        /// netAll keeps every packet. netShown holds the subset accepted by netMatch.
        /// </summary>
        private readonly List<Packet> netAll = new List<Packet>();
        private List<Packet> netShown = new List<Packet>();
        /// <summary>
        /// The starting filter returns true for every packet, so with no filter chosen netShown can
        /// hold everything in netAll.
        /// </summary>
        private Func<Packet, bool> netMatch = p => true;
        private readonly ProcessMap netProcs = new ProcessMap();
        private bool netSaved = true;
        private readonly RansomShield ransom = new RansomShield();
        private readonly WebWatch webWatch = new WebWatch();
        private readonly List<Btn> navButtons = new List<Btn>();
        private readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        /// <summary>
        /// Name of the current page. The About dialog and the login button call Go(page) to redraw
        /// whichever page is showing. It starts on the same page that the last line of the
        /// constructor opens.
        /// </summary>
        private string page = "Oversigt";
        private readonly Dictionary<string, Label> ovRows = new Dictionary<string, Label>();
        /// <summary>
        /// Placeholder text until a Windows security status replaces it.
        /// </summary>
        private string winSecurity = "Henter …";
        private readonly List<Threat> open = new List<Threat>();
        private List<QItem> qItems = new List<QItem>();
        private List<ScanRecord> hItems = new List<ScanRecord>();
        private DateTime aLoaded = DateTime.MinValue;
        private readonly Dictionary<string, CheckCard> checkCards = new Dictionary<string, CheckCard>();
        private DateTime cLoaded = DateTime.MinValue;
        private readonly List<string> pendingPaths = new List<string>();
        private readonly Guard guard = new Guard();
        private readonly ToolTip footTips = new ToolTip();

        public MainForm() {
            // The fonts are created first because almost every control below uses them, and
            // iconSize is derived from fUi.
            fUi = new Font("Segoe UI", 9.75f);
            fBold = new Font("Segoe UI Semibold", 9.75f);
            fSmall = new Font("Segoe UI Semibold", 8.25f);
            fHead = new Font("Segoe UI Semibold", 11.25f);
            fTitle = new Font("Segoe UI", 17f, FontStyle.Bold);
            fHero = new Font("Segoe UI", 19f, FontStyle.Bold);
            Text = "CoreShield";
            Font = fUi;
            // Icon size follows the body font. For example, a font height of 17 pixels gives
            // 21-pixel icons.
            iconSize = fUi.Height + 4;
            // Pixel sizes in this constructor are written for 96 DPI. With DPI scaling the form
            // scales them, so at 144 DPI the 1100-pixel client width becomes 1650.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1100, 700); MinimumSize = new Size(1000, 660);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            side = new Panel { Dock = DockStyle.Left, Width = 260, BackColor = Theme.Nav };
            // Docking runs in reverse z-order, and Controls.Add appends to the back. Adding
            // content (Fill) before side (Left) therefore lets the side panel claim its 260 pixels
            // first, and content fills the rest.
            Controls.Add(content); Controls.Add(side);

            nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Nav,
                Padding = new Padding(14, 4, 14, 0) };
            var brand = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Nav };
            var logo = new PictureBox { BackColor = Theme.Nav };
            var ver = new Label { Text = "ANTIVIRUS · " + Program.Version, Font = fSmall, ForeColor = Theme.NavMuted, AutoSize = true, BackColor = Theme.Nav };
            brand.Controls.Add(logo); brand.Controls.Add(brandName = new Label {
                Text = "CoreShield", Font = new Font("Segoe UI", 14.25f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, BackColor = Theme.Nav });
            brand.Controls.Add(ver);
            // Recomputed on every layout. ls is the square logo size, and top centres it in the
            // 78-pixel brand bar. With label heights of 25 and 14, ls = 33, top = (78 - 33) / 2 =
            // 22, and the logo x is 14 * 3 / 2 = 21.
            brand.Layout += (s, e) => {
                int ls = brandName.Height + ver.Height - 6, top = (brand.Height - ls) / 2;
                // The logo bitmap is regenerated only when its size changes. The old image is
                // disposed first, so repeated layouts do not leak bitmaps.
                if (logo.Height != ls) { if (logo.Image != null) logo.Image.Dispose(); logo.Image = Icons.Logo(ls, Theme.Accent2, Color.White); }
                logo.Bounds = new Rectangle(nav.Padding.Left * 3 / 2, top, ls, ls);
                // The gap to the title is a fifth of the logo size, and the version label's bottom
                // edge sits 2 pixels below the logo's bottom edge.
                brandName.Location = new Point(logo.Right + ls / 5, top - 2);
                ver.Location = new Point(brandName.Left + 2, top + ls - ver.Height + 2);
            };
            var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, BackColor = Theme.Nav, Padding = new Padding(14, 10, 14, 10) };
            // Draws a faint separator at y = 2 above the footer, using white at alpha 30 and inset
            // 22 pixels from each side.
            foot.Paint += (s, e) => { using (var line = new Pen(Color.FromArgb(30, 255, 255, 255))) e.Graphics.DrawLine(line, 22, 2, foot.Width - 22, 2); };
            // nav (Fill) is added before foot (Bottom) and brand (Top), so those two dock first
            // and the menu takes the space between them.
            side.Controls.Add(nav); side.Controls.Add(foot); side.Controls.Add(brand);
            foot.Controls.Add(Tool("Definitioner", "refresh", (s, e) => UpdateDefs(true)));
            foot.Controls.Add(Tool("Opdateringer", "update", (s, e) => CheckUpdate(true)));
            // After the modal About dialog closes, the current page is shown again through
            // Go(page).
            foot.Controls.Add(Tool("Om CoreShield", "info", (s, e) => { using (var about = new AboutForm()) about.ShowDialog(this); Go(page); }));

            nav.Controls.Add(new Label { Text = "MENU", Font = fSmall, ForeColor = Theme.NavMuted, AutoSize = true, BackColor = Theme.Nav,
                Margin = new Padding(12, 2, 0, 4) });
            // The first page found in ToolPages triggers the single collapsible "Værktøjer"
            // header; toolsBtn != null stops any second header. Each tool page button is added
            // after that header, starts hidden, is 218 pixels wide and has a 14-pixel left indent.
            // 14 + 218 = 232, so its right edge lines up with the 232-pixel main buttons. The
            // click handler captures name.
            foreach (string p in Pages) {
                string name = p;
                if (ToolPages.Contains(p) && toolsBtn == null) {
                    toolsBtn = new Btn("Værktøjer", Btn.Look.Nav) { Size = new Size(232, 34), Margin = new Padding(0, 0, 0, 2), Chevron = 1 };
                    toolsBtn.Click += (s, e) => OpenTools(!toolsOpen);
                    nav.Controls.Add(toolsBtn);
                }
                var btn = new Btn(p, Btn.Look.Nav) { Size = ToolPages.Contains(p) ? new Size(218, 28) : new Size(232, 34),
                    Margin = new Padding(ToolPages.Contains(p) ? 14 : 0, 0, 0, 2), Tag = p, Visible = !ToolPages.Contains(p) };
                btn.Click += (s, e) => Go(name);
                nav.Controls.Add(btn);
                navButtons.Add(btn);
            }

            // Hidden at start. "Senere" only hides it again and changes no other state.
            updateBar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Theme.Accent, Visible = false };
            updateText = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, Font = fBold, UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(28, 0, 0, 0) };
            var ubRight = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 380, FlowDirection = FlowDirection.RightToLeft,
                BackColor = Theme.Accent, Padding = new Padding(0, 9, 14, 0) };
            updateLater = Wide(new Btn("Senere", Btn.Look.Ghost), 90); updateLater.Click += (s, e) => { updateBar.Visible = false; };
            var changelog = Wide(new Btn("Hvad er nyt?", Btn.Look.Ghost), 110);
            changelog.Click += (s, e) => OpenUrl("https://www.vendor.example/coreshield-versionslog.html");
            updateNow = Wide(new Btn("Opdatér nu", Btn.Look.OnHero), 110); updateNow.Click += (s, e) => RunUpdate();
            // Gives all three banner buttons the same height of 32 and an 8-pixel left margin.
            foreach (Btn b in new[] { updateLater, changelog, updateNow }) { b.Height = 32; b.Margin = new Padding(8, 0, 0, 0); }
            // In a RightToLeft flow the first control sits at the right edge, so updateLater is
            // rightmost and updateNow ends up leftmost.
            ubRight.Controls.AddRange(new Control[] { updateLater, changelog, updateNow });
            // updateText (Fill) is added before ubRight (Right), so the button panel docks first
            // and the text fills what is left.
            updateBar.Controls.Add(updateText); updateBar.Controls.Add(ubRight);

            title = new Header { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Bg, TitleFont = fTitle, PillFont = fSmall };
            status = new Label { Dock = DockStyle.Bottom, Height = 32, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(28, 0, 0, 0), UseMnemonic = false };

            var oversigt = Page<FlowLayoutPanel>("Oversigt", new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 0, 20, 0) });
            ovHero = new Hero { Size = new Size(W, 212), Margin = new Padding(0, 0, 0, 16), PillFont = fSmall, HeadFont = fHero, SubFont = fUi };
            var bQ = Wide(new Btn("Hurtig scanning", Btn.Look.OnHero), 150);
            // Switches to the Scanning page before StartScan, so the scan's progress appears on
            // the page the user is looking at. The full scan below differs only in its roots and a
            // first flag of true.
            bQ.Click += (s, e) => { Go("Scanning"); StartScan("Hurtig scanning", Scanner.QuickRoots(), false, false); };
            var bF = Wide(new Btn("Fuld scanning", Btn.Look.Ghost), 130);
            bF.Click += (s, e) => { Go("Scanning"); StartScan("Fuld scanning", Scanner.FullRoots(), true, false); };
            // The full-scan button x of 188 is 28 + the 150-pixel quick button + a 10-pixel gap.
            bQ.Location = new Point(28, 152); bF.Location = new Point(188, 152);
            ovHero.Controls.AddRange(new Control[] { bQ, bF });
            oversigt.Controls.Add(ovHero);
            var tiles = new FlowLayoutPanel { Width = W, MaximumSize = new Size(W, 0), AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 10) };
            // ticon and tcap are parallel arrays: index i pairs an icon with a caption. The loop
            // runs over tcap.Length, so both must stay six long and in the same order.
            string[] ticon = { "refresh", "scan", "shield", "quarantine", "info", "web" };
            string[] tcap = { "Virusdefinitioner", "Sidste scanning", "Realtidsbeskyttelse", "Karantæne", "Udgave", "Windows-sikkerhed" };
            for (int i = 0; i < tcap.Length; i++) {
                var tile = Tile(tcap[i], ticon[i]);
                // The tiles at i = 2 and i = 5 get a margin of zero on all sides except 14 at the
                // bottom.
                if (i % 3 == 2) tile.Margin = new Padding(0, 0, 0, 14);
                tiles.Controls.Add(tile);
            }
            oversigt.Controls.Add(tiles);
            oversigt.Controls.Add(new Label {
                Text = "CoreShield finder kendt malware ud fra virusdefinitioner og advarer om filer, der opfører sig mistænkeligt: forklædte programmer, scripts og genveje, der henter og kører kode, og Office-makroer, der starter programmer – også inde i zip-filer. Brug det sammen med Microsoft Defender, som er indbygget i Windows – CoreShield er et ekstra lag, ikke en erstatning.",
                AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, UseMnemonic = false, Margin = new Padding(2, 0, 0, 20) });

            var scan = Page<Panel>("Scanning", new Panel());
            var choices = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 104, BackColor = Theme.Bg, Padding = new Padding(28, 0, 0, 0) };
            bQuick = ScanCard("Hurtig scanning", "Hvor malware oftest lander", "scan", (s, e) => StartScan("Hurtig scanning", Scanner.QuickRoots(), false, false));
            bFull = ScanCard("Fuld scanning", "Alle filer på dine diske", "shield", (s, e) => StartScan("Fuld scanning", Scanner.FullRoots(), true, false));
            bFolder = ScanCard("Vælg mappe …", "En mappe eller et drev", "folder", (s, e) => PickFolder());
            choices.Controls.AddRange(new Control[] { bQuick, bFull, bFolder });
            var mon = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = Theme.Bg, Padding = new Padding(28, 0, 20, 14) };
            var card = new Card { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 12) };
            scanHead = new Label { Dock = DockStyle.Top, Height = fHead.Height + 6, Font = fHead, ForeColor = Theme.Text, UseMnemonic = false, AutoEllipsis = true,
                Text = "Klar til at scanne" };
            scanFile = new Label { Dock = DockStyle.Top, Height = fUi.Height + 8, ForeColor = Theme.Muted, AutoEllipsis = true, UseMnemonic = false,
                Text = "Hurtig scanning tager et par minutter. Fuld scanning kan tage lang tid på store diske." };
            scanBar = new Bar { Dock = DockStyle.Bottom, Height = 8, BackColor = Theme.Panel };
            bStop = Wide(new Btn("Stop", Btn.Look.Plain), 90);
            bStop.Location = new Point(0, 6);
            var stopCol = new Panel { Dock = DockStyle.Right, Width = 90, BackColor = Theme.Panel };
            stopCol.Controls.Add(bStop);
            // cts exists only while a scan runs. Stop requests cancellation through it, and a null
            // cts makes the click do nothing.
            bStop.Click += (s, e) => { if (cts != null) cts.Cancel(); };
            bStop.Enabled = false;
            // After these adds, scanFile sits at the front of the z-order, so it docks last and
            // lands below scanHead. The bar docks at the bottom, and the stop column plus a
            // 12-pixel spacer dock at the right.
            card.Controls.Add(scanFile);
            card.Controls.Add(scanHead);
            card.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 12, BackColor = Theme.Panel });
            card.Controls.Add(stopCol);
            card.Controls.Add(scanBar);
            scanFile.BringToFront();
            mon.Controls.Add(card);
            results = List(new[] { "Fil", "Fund", "Art" }, new[] { 380, 270, 100 });
            // The checkboxes mark which results the quarantine button acts on.
            results.CheckBoxes = true;
            results.DoubleClick += (s, e) => ShowInFolder(results);
            var scanBottom = BottomBar();
            bQuarantine = Wide(new Btn("Sæt valgte i karantæne", Btn.Look.Primary), 200);
            bQuarantine.Click += (s, e) => QuarantineChecked();
            bQuarantine.Enabled = false;
            var show = Wide(new Btn("Vis i mappe", Btn.Look.Plain), 120);
            show.Click += (s, e) => ShowInFolder(results);
            var sand = Wide(new Btn("Åbn i sandkasse", Btn.Look.Plain), 150);
            sand.Click += (s, e) => {
                // Prefers the first selected row and falls back to the first checked row. The
                // result is null when the list has neither.
                var li = results.SelectedItems.Count > 0 ? results.SelectedItems[0] : results.CheckedItems.Count > 0 ? results.CheckedItems[0] : null;
                var t = li == null ? null : li.Tag as Threat;
                // Refuses when no threat is chosen or the file has since been deleted or moved.
                // Otherwise the sandbox gets the file name and a delegate that reads the bytes,
                // not the bytes themselves.
                if (t == null || !File.Exists(t.Path)) { status.Text = "Vælg et fund, hvis fil stadig findes."; return; }
                Sandbox.Run(this, Path.GetFileName(t.Path), () => File.ReadAllBytes(t.Path)); };
            scanNote = new Label { AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(4, 8, 0, 0), UseMnemonic = false };
            scanBottom.Controls.AddRange(new Control[] { bQuarantine, show, sand, scanNote });
            // The list card is added first, so the bottom bar, the monitor and the choices dock
            // before it and it takes the remaining space.
            scan.Controls.Add(InCard(results));
            scan.Controls.Add(scanBottom);
            scan.Controls.Add(mon);
            scan.Controls.Add(choices);

            var quar = Page<Panel>("Karantæne", new Panel());
            qList = List(new[] { "Fil", "Fund", "Sat i karantæne" }, new[] { 360, 260, 130 });
            var qNote = new Label {
                Text = "Filer i karantæne er pakket ned, så de ikke kan starte. Gendan kun en fil, hvis du er sikker på, at den er ufarlig.",
                Dock = DockStyle.Top, Height = 34, ForeColor = Theme.Muted, Padding = new Padding(28, 0, 24, 0), UseMnemonic = false };
            var qBottom = BottomBar();
            var rest = Wide(new Btn("Gendan", Btn.Look.Plain), 110);
            // The same QAction handler serves both buttons: true for "Gendan" and false for "Slet
            // permanent".
            rest.Click += (s, e) => QAction(true);
            var del = Wide(new Btn("Slet permanent", Btn.Look.Plain), 140);
            del.Click += (s, e) => QAction(false);
            var qSand = Wide(new Btn("Åbn i sandkasse", Btn.Look.Plain), 150);
            qSand.Click += (s, e) => {
                var q = qList.SelectedItems.Count == 0 ? null : qList.SelectedItems[0].Tag as QItem;
                if (q == null) { status.Text = "Vælg en fil i karantænen."; return; }
                // A quarantined item is read through Quarantine.Data(q) and not from q.Path,
                // because the stored copy is the packed one.
                Sandbox.Run(this, Path.GetFileName(q.Path), () => Quarantine.Data(q)); };
            qBottom.Controls.AddRange(new Control[] { rest, del, qSand });
            quar.Controls.Add(InCard(qList));
            quar.Controls.Add(qBottom);
            quar.Controls.Add(qNote);

            var prot = Page<FlowLayoutPanel>("Beskyttelse", new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 0, 20, 0) });
            cRealtime = new Toggle(); cUsb = new Toggle(); cAuto = new Toggle();
            watchList = new Label { AutoSize = true, MaximumSize = new Size(634, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f),
                Margin = new Padding(0, 6, 0, 0), UseMnemonic = false };
            prot.Controls.Add(Setting(cRealtime, "shield", "Realtidsbeskyttelse",
                "Scanner nye filer i Overførsler, på Skrivebordet og i Opstart, så snart de er gemt.", watchList));
            BuildRansom(prot);
            prot.Controls.Add(Setting(cUsb, "usb", "USB-drev", "Scanner USB-drev, når de sættes i.", null));
            prot.Controls.Add(Setting(cAuto, "quarantine", "Automatisk karantæne",
                "Skadelige filer sættes i karantæne med det samme. Mistænkelige filer bliver kun vist.", null));
            planBox = Combo(130, new[] { "Fra", "Dagligt", "Ugentligt" });
            hourBox = Combo(80, Enumerable.Range(0, 24).Select(h => h.ToString("00") + ":00"));
            var schedule = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Panel, Margin = new Padding(0, 8, 0, 0) };
            schedule.Controls.AddRange(new Control[] { planBox, new Label { Text = "efter kl.", AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(6, 6, 0, 0) }, hourBox });
            prot.Controls.Add(Setting(null, "history", "Planlagt scanning", "En hurtig scanning, der kører, mens CoreShield er åben eller ligger ved systembakken.", schedule));
            // Each toggle handler returns early while filling is true. Realtime and tray changes
            // also call ApplyGuard so the guard picks up the new setting.
            cRealtime.CheckedChanged += (s, e) => { if (!filling) { Settings.Realtime = cRealtime.Checked; ApplyGuard(); } };
            cUsb.CheckedChanged += (s, e) => { if (!filling) Settings.Usb = cUsb.Checked; };
            cAuto.CheckedChanged += (s, e) => { if (!filling) Settings.AutoQuarantine = cAuto.Checked; };
            planBox.SelectedIndexChanged += (s, e) => { if (!filling) Settings.Schedule = new[] { "fra", "dagligt", "ugentligt" }[planBox.SelectedIndex]; };
            hourBox.SelectedIndexChanged += (s, e) => { if (!filling) Settings.ScheduleHour = hourBox.SelectedIndex; };

            var startup = Page<Panel>("Autostart", new Panel());
            aList = List(new[] { "Navn", "Udgiver", "Status", "Starter fra", "Vurdering" }, new[] { 175, 165, 95, 165, 175 });
            // Single selection only: every action below reads SelectedItems[0].
            aList.MultiSelect = false; aList.ShowItemToolTips = true;
            aList.DoubleClick += (s, e) => ShowStartFile();
            aList.SelectedIndexChanged += (s, e) => StartButtons();
            var aIntro = new Label {
                Text = "Det samme som Jobliste → Startapps. Usignerede og mistænkelige står øverst. Deaktiver kun det, du kender – det kan aktiveres igen.",
                Dock = DockStyle.Top, Height = 34, ForeColor = Theme.Muted, Padding = new Padding(28, 0, 24, 0), UseMnemonic = false };
            var aBottom = BottomBar();
            aOff = Wide(new Btn("Deaktiver", Btn.Look.Plain), 100); aOff.Click += (s, e) => SetStart(false);
            aOn = Wide(new Btn("Aktivér", Btn.Look.Plain), 100); aOn.Click += (s, e) => SetStart(true);
            var aLoc = Wide(new Btn("Åbn filplacering", Btn.Look.Plain), 140); aLoc.Click += (s, e) => ShowStartFile();
            var aRef = Wide(new Btn("Opdatér", Btn.Look.Plain), 100); aRef.Click += (s, e) => FillAutostart(true);
            aNote = new Label { AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(4, 8, 0, 0), UseMnemonic = false };
            var aMenu = new ContextMenuStrip();
            var mOn = aMenu.Items.Add("Aktivér", null, (s, e) => SetStart(true));
            var mOff = aMenu.Items.Add("Deaktiver", null, (s, e) => SetStart(false));
            aMenu.Items.Add(new ToolStripSeparator());
            aMenu.Items.Add("Åbn filplacering", null, (s, e) => ShowStartFile());
            // Copies the Command of the selected StartItem, and does nothing when no row is
            // selected.
            aMenu.Items.Add("Kopiér kommandoen", null, (s, e) => { if (aList.SelectedItems.Count > 0) Clipboard.SetText(((StartItem)aList.SelectedItems[0].Tag).Command); });
            // Cancels the menu when no row is selected. Otherwise only the action that changes the
            // current state is enabled: "Aktivér" for a disabled item and "Deaktiver" for an
            // enabled one.
            aMenu.Opening += (s, e) => {
                if (aList.SelectedItems.Count == 0) { e.Cancel = true; return; }
                var it = (StartItem)aList.SelectedItems[0].Tag; mOn.Enabled = !it.Enabled; mOff.Enabled = it.Enabled; };
            aList.ContextMenuStrip = aMenu;
            aBottom.Controls.AddRange(new Control[] { aOff, aOn, aLoc, aRef, aNote });
            startup.Controls.Add(InCard(aList));
            startup.Controls.Add(aBottom);
            startup.Controls.Add(aIntro);

            var fix = Page<FlowLayoutPanel>("Sikkerhedstjek", new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 0, 20, 0) });
            var fBar = new FlowLayoutPanel { Width = W, Height = 44, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 6) };
            var check = Wide(new Btn("Tjek igen", Btn.Look.Plain), 110); check.Click += (s, e) => FillChecks(true);
            checkSummary = new Label { AutoSize = true, Font = fHead, ForeColor = Theme.Text, Padding = new Padding(10, 7, 0, 0), UseMnemonic = false };
            fBar.Controls.AddRange(new Control[] { check, checkSummary });
            fix.Controls.Add(fBar);
            // Adds one check card per Hardening key, in the order the keys are enumerated.
            foreach (string c in Hardening.Keys) fix.Controls.Add(MakeCheckCard(c));

            // The remaining pages come from helper builders, in this order.
            BuildMailPage();
            BuildWebPage();
            BuildPassPage();
            BuildNetPage();
            BuildFwPage();
            BuildCamPage();
            BuildCarePage();

            var opts = Page<FlowLayoutPanel>("Indstillinger", new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 0, 20, 0) });
            cStartup = new Toggle(); cTray = new Toggle();
            opts.Controls.Add(Setting(cStartup, "home", "Start med Windows",
                "CoreShield starter ved systembakken, når du logger på – uden at vinduet åbner.", null));
            opts.Controls.Add(Setting(cTray, "info", "Bliv ved systembakken",
                "Når du lukker vinduet, kører CoreShield videre ved systembakken: henter nye virusdefinitioner, og du kan starte en hurtig scanning fra ikonet. Højreklik på ikonet for at afslutte.", null));
            opts.Controls.Add(Setting(null, "scan", "Scan med CoreShield",
                "Højreklik på en fil, en mappe eller et drev i Stifinder, og vælg Scan med CoreShield. I Windows 11 står den under Vis flere indstillinger. Menupunktet kommer med, når CoreShield installeres.", null));
            cBeat = new Toggle();
            opts.Controls.Add(Setting(cBeat, "network", "Send status til DranoNia",
                "Én gang i timen sendes computerens navn, Windows-version, CoreShield-version og om beskyttelsen er slået til – ingen filer, filnavne eller adresser. Bruges til at se, om CoreShield kører og er opdateret.", null));
            // Besides storing the setting, calls Beat() right away instead of waiting for the next
            // interval.
            cBeat.CheckedChanged += (s, e) => { if (!filling) { Settings.Heartbeat = cBeat.Checked; Beat(); } };
            cShare = new Toggle();
            opts.Controls.Add(Setting(cShare, "shield", "Del fund med DranoNia (Pro)",
                "Når en fil sættes i karantæne, sendes kun dens fingeraftryk (SHA-256), navnet på fundet og størrelsen – aldrig filnavn eller indhold. Når DranoNia har tjekket et fund, beskytter det alle Pro-computere og kommer med i CoreShields offentlige fund-feed.", null));
            cShare.CheckedChanged += (s, e) => { if (!filling) Settings.Community = cShare.Checked; };
            opts.Controls.Add(new Label {
                AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, UseMnemonic = false, Margin = new Padding(2, 4, 0, 0),
                Text = "Alt her er gratis. Med CoreShield Pro holder den også øje med nye filer og USB-drev, mens den ligger ved systembakken." });
            // Changing the Start-with-Windows setting can throw. The error message goes to the
            // status line, and the toggle keeps its new visual state.
            cStartup.CheckedChanged += (s, e) => {
                if (filling) return;
                try { Settings.StartWithWindows = cStartup.Checked; }
                catch (Exception ex) { status.Text = "Kunne ikke ændre opstart: " + ex.Message; } };
            cTray.CheckedChanged += (s, e) => { if (!filling) { Settings.Tray = cTray.Checked; ApplyGuard(); } };

            var hist = Page<Panel>("Historik", new Panel());
            hList = List(new[] { "Tidspunkt", "Scanning", "Filer", "Fund" }, new[] { 140, 240, 80, 290 });
            // Double-clicking a history row does the same as the "Gem rapport …" button.
            hList.DoubleClick += (s, e) => SaveReport();
            var hBottom = BottomBar();
            var rep = Wide(new Btn("Gem rapport …", Btn.Look.Plain), 140); rep.Click += (s, e) => SaveReport();
            hBottom.Controls.Add(rep);
            hist.Controls.Add(InCard(hList));
            hist.Controls.Add(hBottom);

            // Pro-side, til brugere uden en gyldig nøgle.
            lockPage = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(28, 0, 20, 0), Visible = false };
            // Button x positions: tryPro at 28, lockLogin at 178 (28 + 140 + 10) and aboutPro at
            // 292 (178 + 104 + 10).
            lockHero = new Hero { Size = new Size(W, 300), Kind = "lock", PillFont = fSmall,
                HeadFont = new Font("Segoe UI", 16f, FontStyle.Bold), SubFont = fUi, TextWidth = 500 };
            lockLogin = Wide(new Btn("Log ind", Btn.Look.Ghost), 104);
            lockLogin.Click += (s, e) => {
                // The same button logs out when a session exists and otherwise opens the login
                // dialog. Both paths then call ApplyGuard and Go(page), so protection and the
                // visible page reflect the new Pro state.
                if (Pro.LoggedIn) { Pro.Logout(); ApplyGuard(); Go(page); return; }
                using (var f = new LoginForm()) f.ShowDialog(this);
                ApplyGuard(); Go(page); };
            var tryPro = Wide(new Btn("Prøv Pro gratis", Btn.Look.OnHero), 140);
            tryPro.Click += (s, e) => OpenUrl("https://www.vendor.example/priser.html");
            var aboutPro = Wide(new Btn("Læs om Pro", Btn.Look.Ghost), 116);
            aboutPro.Click += (s, e) => OpenUrl("https://www.vendor.example/coreshield.html#pro");
            tryPro.Location = new Point(28, 240); lockLogin.Location = new Point(178, 240); aboutPro.Location = new Point(292, 240);
            lockHero.Controls.AddRange(new Control[] { tryPro, lockLogin, aboutPro });
            lockPage.Controls.Add(lockHero);

            // updateBar, added last, docks first at the very top, then the header below it, then
            // the status line at the bottom. Bringing each page and then lockPage to the front
            // makes them dock last, in the space left over, with the lock page on top of all
            // pages.
            content.Controls.Add(lockPage);
            content.Controls.Add(status);
            content.Controls.Add(title);
            content.Controls.Add(updateBar);
            foreach (Control c in pages.Values) c.BringToFront();
            lockPage.BringToFront();

            // Systembakken: når vinduet lukkes, fortsætter beskyttelsen som ikon nede ved uret.
            tray = new NotifyIcon { Icon = Icon, Text = "CoreShield", Visible = false };
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Åbn CoreShield", null, (s, e) => ShowWindow());
            trayMenu.Items.Add("Hurtig scanning", null, (s, e) => { ShowWindow(); Go("Scanning"); StartScan("Hurtig scanning", Scanner.QuickRoots(), false, false); });
            trayMenu.Items.Add(new ToolStripSeparator());
            // Sets exiting to true before Close(), so the flag is already set when the form's
            // closing events run.
            trayMenu.Items.Add("Afslut", null, (s, e) => { exiting = true; Close(); });
            tray.ContextMenuStrip = trayMenu;
            tray.DoubleClick += (s, e) => ShowWindow();
            // A balloon click first tries OpenBalloonMail. The window is shown only when that
            // returns false.
            tray.BalloonTipClicked += (s, e) => { if (!OpenBalloonMail()) ShowWindow(); };
            // Ticks every 250 ms, so ShowProgress runs four times a second while the timer is
            // enabled.
            progressTimer = new System.Windows.Forms.Timer { Interval = 250 };
            progressTimer.Tick += (s, e) => ShowProgress();

            // Vagten melder fund og planlagte scanninger tilbage på UI-tråden.
            guard.Found += (t, where) => BeginInvoke(new Action(() => GuardFound(t, where)));
            // A scheduled scan starts only when cts is null, meaning no scan is running, and it
            // passes true as the last flag. The plan name becomes part of the scan title.
            guard.ScheduledScan += plan => BeginInvoke(new Action(() => { if (cts == null) StartScan("Planlagt scanning (" + plan + ")", Scanner.QuickRoots(), false, true); }));

            // Hands the scanner the quarantine folder as its Skip value.
            Scanner.Skip = Quarantine.Folder;
            // Takes the first history record, or null when the history is empty.
            lastScan = History.Load().FirstOrDefault();
            // ListenForScans runs only when Offline is false.
            if (!Offline) ListenForScans();
            // Opens the overview last, once every page and field it may read exists.
            Go("Oversigt");
        }
    }
}
