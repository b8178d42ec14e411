using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    // Vinduets ramme: felterne, de fælles byggeklodser til siderne, navigationen, scanningen og
    // det, vinduet selv sætter i gang, når det er skabt.
    internal partial class MainForm
    {
        /// <summary>Ingen netværk, ingen baggrundsindlæsning (Offline, sat af testene) / start ved systembakken (StartHidden, sat af starten med /hidden).</summary>
        public static bool Offline, StartHidden;

        /// <summary>Sidernes indholdsbredde ved 96 DPI.</summary>
        const int W = 760;
        /// <summary>Højst så mange pakker i en optagelse.</summary>
        const int NetMax = 200000;
        /// <summary>En linje i HexDump: adressen (6), 16 bytes (48), mellemrum, 16 tegn og linjeskift.</summary>
        const int HexLine = 73;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        Font fUi, fBold, fSmall, fHead, fTitle, fHero;
        int iconSize;
        Panel content, side, updateBar;
        FlowLayoutPanel nav, lockPage;
        Label brandName, updateText, status;
        Btn updateNow, updateLater, toolsBtn, lockLogin;
        bool toolsOpen, filling, exiting;
        Header title;
        Hero ovHero, lockHero;
        NotifyIcon tray;
        System.Windows.Forms.Timer progressTimer, beatTimer;
        Release release;

        // Scanning
        Control bQuick, bFull, bFolder;
        Label scanHead, scanFile, scanNote;
        Bar scanBar;
        Btn bStop, bQuarantine;
        ListView results;
        CancellationTokenSource cts;
        Scanner scanner;
        EventWaitHandle scanSignal;
        ScanRecord lastScan;

        // Karantæne, beskyttelse, autostart, sikkerhedstjek, indstillinger, historik
        ListView qList, aList, hList;
        Toggle cRealtime, cUsb, cAuto, cRansom, cStartup, cTray, cBeat, cShare;
        Label watchList, rInfo, aNote, checkSummary;
        ComboBox planBox, hourBox;
        Form rAlarm;
        Btn aOn, aOff;
        bool aLoading, cLoading;

        // E-mail, web, adgangskoder
        Toggle mWatch, mMove, mOutlook, wWarn, wBlock;
        Label mAccounts, mProNote, wWarnInfo, wBlockInfo, wResult, wProNote, pResult;
        ListView mList, wList;
        MailEvent balloonMail;
        DateTime balloonMailAt;
        TextBox wLink, pBox;
        Btn pShow, pCheck;
        bool wBusy;

        // Netværk og firewall
        ListView netList, fList;
        TreeView netTree;
        TextBox netHex, netFilter;
        System.Windows.Forms.Timer netFilterTimer, netTimer;
        SplitContainer netSplit;
        Btn netStart, fBlock, fAllow;
        Label netNote, fState, fNote;
        CaptureSession netSession;
        DateTime netFirst;
        bool fBusy;

        // Vedligehold
        ListView kList, vList;
        Label kNote, vNote;
        Btn kClean, vGet, vAll;
        bool kBusy, vBusy;

        // Kamera og mikrofon
        ListView camList;
        Label camNote;

        // ------------------------------------------------------------------ byggeklodser

        /// <summary>En side: fylder indholdsfeltet og vises af Go.</summary>
        T Page<T>(string name, T c) where T : Control
        {
            c.Dock = DockStyle.Fill;
            c.BackColor = Theme.Bg;
            c.Visible = false;
            pages[name] = c;
            content.Controls.Add(c);
            return c;
        }

        Btn Wide(Btn b, int width)
        {
            b.Size = new Size(width, 34);
            b.Margin = new Padding(0, 0, 8, 0);
            return b;
        }

        /// <summary>Et kort med ikon, overskrift, forklaring, evt. en kontakt til højre og noget nedenunder.</summary>
        Control Setting(Toggle toggle, string icon, string head, string text, Control extra)
        {
            var card = new Card { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(W, 0),
                MaximumSize = new Size(W, 0), Padding = new Padding(16, 14, 16, 14), Margin = new Padding(0, 0, 0, 12) };
            var grid = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, AutoSize = true, BackColor = Theme.Panel, Width = W - 32 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, iconSize + 18));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Theme.Panel, Margin = new Padding(0) };
            cell.Controls.Add(new Label { Text = head, Font = fHead, ForeColor = Theme.Text, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 4) });
            cell.Controls.Add(new Label { Text = text, ForeColor = Theme.Muted, AutoSize = true, MaximumSize = new Size(W - 150, 0), UseMnemonic = false, Margin = new Padding(0) });
            if (extra != null) cell.Controls.Add(extra);
            grid.Controls.Add(new PictureBox { Image = Icons.Get(icon, iconSize, Theme.Accent), Size = new Size(iconSize, iconSize), Margin = new Padding(0, 2, 0, 0) }, 0, 0);
            grid.Controls.Add(cell, 1, 0);
            if (toggle != null) { toggle.Margin = new Padding(12, 2, 0, 0); grid.Controls.Add(toggle, 2, 0); }
            card.Controls.Add(grid);
            grid.Location = new Point(card.Padding.Left, card.Padding.Top);
            return card;
        }

        ListView List(string[] columns, int[] widths)
        {
            var l = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, BackColor = Theme.Panel, ForeColor = Theme.Text, Dock = DockStyle.Fill };
            for (int i = 0; i < columns.Length; i++) l.Columns.Add(columns[i], widths[i]);
            return l;
        }

        /// <summary>En liste i et kort, der fylder resten af siden.</summary>
        Control InCard(Control c)
        {
            c.Dock = DockStyle.Fill;
            var outer = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(28, 0, 20, 4) };
            outer.Controls.Add(new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 10), Controls = { c } });
            return outer;
        }

        FlowLayoutPanel BottomBar()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, BackColor = Theme.Bg, WrapContents = false, Padding = new Padding(28, 8, 20, 4) };
        }

        /// <summary>Et felt på oversigten; værdien står i ovRows under overskriften.</summary>
        Control Tile(string caption, string icon)
        {
            var tile = new Card { Size = new Size((W - 32) / 3, 78), Margin = new Padding(0, 0, 14, 14), Padding = new Padding(14, 12, 10, 10) };
            var value = new Label { Dock = DockStyle.Fill, Font = fBold, ForeColor = Theme.Text, UseMnemonic = false, AutoEllipsis = true, Text = "–" };
            var head = new Label { Dock = DockStyle.Top, Height = fSmall.Height + 8, Font = fSmall, ForeColor = Theme.Muted, Text = caption.ToUpperInvariant(), UseMnemonic = false };
            var pic = new PictureBox { Dock = DockStyle.Left, Width = iconSize + 10, Image = Icons.Get(icon, iconSize, Theme.Accent) };
            tile.Controls.Add(value); tile.Controls.Add(head); tile.Controls.Add(pic);
            ovRows[caption] = value;
            return tile;
        }

        ComboBox Combo(int width, IEnumerable<string> items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Width = width, BackColor = Theme.Panel, ForeColor = Theme.Text };
            c.Items.AddRange(items.Cast<object>().ToArray());
            return c;
        }

        /// <summary>En lille knap nederst i menuen; teksten står som værktøjstip.</summary>
        Btn Tool(string text, string icon, EventHandler click)
        {
            var b = new Btn("", Btn.Look.Ghost) { Size = new Size(66, 36), Margin = new Padding(0, 0, 6, 0), Image = Icons.Get(icon, iconSize, Theme.NavText) };
            b.Click += click;
            footTips.SetToolTip(b, text);
            return b;
        }

        /// <summary>Et valg på scanningssiden: et kort, hvor hele fladen er knappen.</summary>
        Control ScanCard(string head, string sub, string icon, EventHandler click)
        {
            var card = new Card { Size = new Size(236, 86), Margin = new Padding(0, 0, 14, 0), Padding = new Padding(14, 14, 10, 10), Cursor = Cursors.Hand };
            var text = new Label { Dock = DockStyle.Fill, Text = sub, ForeColor = Theme.Muted, UseMnemonic = false };
            var top = new Label { Dock = DockStyle.Top, Height = fHead.Height + 6, Text = head, Font = fHead, ForeColor = Theme.Text, UseMnemonic = false };
            var pic = new PictureBox { Dock = DockStyle.Left, Width = iconSize + 12, Image = Icons.Get(icon, iconSize, Theme.Accent) };
            card.Controls.Add(text); card.Controls.Add(top); card.Controls.Add(pic);
            card.Click += click;
            foreach (Control c in card.Controls) c.Click += click;
            return card;
        }

        /// <summary>Kortet til et sikkerhedstjek; ShowChecks fylder det.</summary>
        Control MakeCheckCard(string key)
        {
            var cc = new CheckCard { Card = new Card { Size = new Size(W, 84), Margin = new Padding(0, 0, 0, 10), Padding = new Padding(16, 12, 16, 12) } };
            cc.Icon = new PictureBox { Dock = DockStyle.Left, Width = fUi.Height + 29 };
            cc.Text = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, UseMnemonic = false, Text = "Tjekkes …" };
            var head = new Label { Dock = DockStyle.Top, Height = fHead.Height + 6, Font = fHead, ForeColor = Theme.Text, Text = Hardening.Titles[key], UseMnemonic = false };
            cc.Fix = Wide(new Btn("Ret", Btn.Look.Primary), 90);
            cc.Fix.Visible = false;
            cc.Fix.Click += (s, e) =>
            {
                try { if (cc.Check != null && cc.Check.Fix != null) cc.Check.Fix(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                FillChecks(true);
            };
            var right = new Panel { Dock = DockStyle.Right, Width = 100, BackColor = Theme.Panel };
            right.Controls.Add(cc.Fix);
            cc.Fix.Location = new Point(10, 12);
            cc.Card.Controls.Add(cc.Text); cc.Card.Controls.Add(head); cc.Card.Controls.Add(right); cc.Card.Controls.Add(cc.Icon);
            checkCards[key] = cc;
            return cc.Card;
        }

        // ------------------------------------------------------------------ navigation

        /// <summary>Værktøjsgruppen i menuen foldes ud eller sammen.</summary>
        void OpenTools(bool open)
        {
            toolsOpen = open;
            toolsBtn.Chevron = open ? -1 : 1;
            nav.SuspendLayout();
            foreach (var b in navButtons) if (ToolPages.Contains((string)b.Tag)) b.Visible = open;
            nav.ResumeLayout();
        }

        void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>Viser en side med titel og markering i menuen; Pro-sider dækkes af låsesiden uden Pro.</summary>
        void Go(string name)
        {
            page = name;
            foreach (var p in pages) p.Value.Visible = p.Key == name;
            foreach (var b in navButtons) b.Selected = (string)b.Tag == name;
            if (ToolPages.Contains(name) && !toolsOpen) OpenTools(true);
            title.Title = name;
            title.Sub = Subs[name];
            title.Pill = ProPages.Contains(name) ? "PRO" : "";
            status.Text = "";
            bool locked = ProPages.Contains(name) && !Pro.Active;
            lockPage.Visible = locked;
            if (locked)
            {
                lockHero.Pill = "CoreShield Pro";
                lockHero.Head = name + " er en del af CoreShield Pro";
                lockHero.Sub = Pro.Status + " · " + Subs[name];
                lockLogin.Text = Pro.LoggedIn ? "Log ud" : "Log ind";
                return;
            }
            switch (name)
            {
                case "Oversigt": FillOverview(); break;
                case "Karantæne": FillQuarantine(); break;
                case "Beskyttelse": FillProtection(); break;
                case "Autostart": FillAutostart(false); break;
                case "Sikkerhedstjek": FillChecks(false); break;
                case "E-mail": FillMail(); break;
                case "Web": FillWeb(); break;
                case "Netværk": NetNote(); break;
                case "Firewall": FillFw(); break;
                case "Kamera og mikrofon": FillCam(DeviceUse.Load()); break;
                case "Vedligehold": FillCare(); break;
                case "Historik": FillHistory(); break;
                case "Indstillinger": FillSettings(); break;
            }
        }

        void FillOverview()
        {
            int found = open.Count;
            bool guarded = guard.Running;
            ovHero.Kind = found > 0 ? "bad" : guarded ? "shield" : "warn";
            ovHero.Pill = Pro.Active ? "CoreShield Pro" : "Gratis udgave";
            ovHero.Head = found > 0 ? found + " fund venter på dig"
                        : guarded ? "Din pc er beskyttet" : "CoreShield er klar";
            ovHero.Sub = found > 0 ? "Se fundene under Scanning, og sæt dem i karantæne."
                       : guarded ? "Realtidsbeskyttelsen holder øje med nye filer."
                       : "Scan din pc for at se, om der er noget at tage sig af.";
            ovRows["Virusdefinitioner"].Text = Defs.Date + " · " + Defs.Count.ToString("N0") + " trusler";
            ovRows["Sidste scanning"].Text = lastScan == null ? "Ingen endnu"
                : lastScan.When.ToString("dd-MM-yyyy HH:mm") + " · " + (lastScan.Threats.Count == 0 ? "ingen fund" : lastScan.Threats.Count + " fund");
            ovRows["Realtidsbeskyttelse"].Text = guarded ? "Slået til" : Pro.Active ? "Slået fra" : "Kræver Pro";
            ovRows["Realtidsbeskyttelse"].ForeColor = guarded ? Theme.Ok : Theme.Warn;
            int q = Quarantine.List().Count;
            ovRows["Karantæne"].Text = q == 0 ? "Tom" : q + (q == 1 ? " fil" : " filer");
            ovRows["Udgave"].Text = (Pro.Active ? "Pro" : "Gratis") + " · " + Program.Version;
            ovRows["Windows-sikkerhed"].Text = winSecurity;
        }

        void PickFolder()
        {
            using (var d = new FolderBrowserDialog { Description = "Vælg en mappe eller et drev, der skal scannes" })
                if (d.ShowDialog(this) == DialogResult.OK)
                    StartScan("Mappe: " + d.SelectedPath, new List<string> { d.SelectedPath }, true, false);
        }

        // ------------------------------------------------------------------ scanning

        /// <summary>
        /// Kører en Scanner på en baggrundstråd; fremdriften vises af progressTimer. Bagefter vises
        /// fundene, scanningen gemmes i historikken, og stier der kom ind imens, scannes.
        /// quiet: planlagt scanning – kun en ballon, hvis der er fund.
        /// </summary>
        void StartScan(string type, List<string> roots, bool everything, bool quiet)
        {
            if (cts != null) { status.Text = "En scanning kører allerede."; return; }
            cts = new CancellationTokenSource();
            var sc = new Scanner { Everything = everything, Cancel = cts.Token };
            scanner = sc;
            results.Items.Clear(); open.Clear();
            bQuarantine.Enabled = false; scanNote.Text = "";
            bQuick.Enabled = bFull.Enabled = bFolder.Enabled = false;
            bStop.Enabled = true;
            scanHead.Text = type + " …";
            scanBar.Busy = true;
            progressTimer.Start();
            Task.Run(() => sc.Run(roots)).ContinueWith(t =>
            {
                progressTimer.Stop();
                bool stopped = cts.IsCancellationRequested;
                cts = null; scanner = null;
                scanBar.Busy = false; scanBar.Value = 100;
                bStop.Enabled = false;
                bQuick.Enabled = bFull.Enabled = bFolder.Enabled = true;
                var rec = new ScanRecord { When = DateTime.Now, Type = type + (stopped ? " (stoppet)" : ""), Files = sc.Files };
                rec.Threats.AddRange(sc.Found);
                History.Add(rec);
                lastScan = rec;
                foreach (var th in sc.Found) { open.Add(th); AddResult(th); }
                bQuarantine.Enabled = results.Items.Count > 0;
                scanHead.Text = (t.IsFaulted ? "Scanningen fejlede: " + t.Exception.GetBaseException().Message + ". "
                                 : stopped ? "Scanningen blev stoppet. " : "Scanningen er færdig. ")
                                + sc.Files.ToString("N0") + " filer · " + (sc.Found.Count == 0 ? "ingen fund" : sc.Found.Count + " fund");
                scanFile.Text = sc.Skipped > 0 ? sc.Skipped.ToString("N0") + " filer kunne ikke læses (i brug eller ingen adgang)." : "";
                status.Text = sc.Found.Count == 0 ? "Ingen trusler fundet." : "Vælg de fund, der skal i karantæne.";
                if (quiet && sc.Found.Count > 0)
                    tray.ShowBalloonTip(8000, "CoreShield fandt " + sc.Found.Count + " fund", type + ": åbn CoreShield for at se dem.", ToolTipIcon.Warning);
                if (page == "Oversigt") FillOverview();
                ScanPending();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Status til DranoNia, når brugeren har slået det til; sendes uden at holde vinduet.</summary>
        void Beat()
        {
            if (Offline || !Settings.Heartbeat) return;
            var st = new Dictionary<string, object>
            {
                { "realtime", guard.Running }, { "ransom", ransom.Running }, { "pro", Pro.Active }, { "defs", Defs.Version },
            };
            Task.Run(() => Heartbeat.Send(st));
        }

        // ------------------------------------------------------------------ kamera og mikrofon

        void BuildCamPage()
        {
            var cam = Page<Panel>("Kamera og mikrofon", new Panel());
            var note = new Label {
                Text = "Apps, der har brugt kameraet eller mikrofonen, ifølge Windows. CoreShield giver besked, når en app begynder at bruge dem.",
                Dock = DockStyle.Top, Height = 34, ForeColor = Theme.Muted, Padding = new Padding(28, 0, 24, 0), UseMnemonic = false };
            camList = List(new[] { "App", "Kamera", "Mikrofon", "Placering" }, new[] { 190, 150, 150, 260 });
            var bottom = BottomBar();
            var refresh = Wide(new Btn("Opdatér", Btn.Look.Plain), 100);
            refresh.Click += (s, e) => FillCam(DeviceUse.Load());
            camNote = new Label { AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(4, 8, 0, 0), UseMnemonic = false };
            bottom.Controls.AddRange(new Control[] { refresh, camNote });
            cam.Controls.Add(InCard(camList));
            cam.Controls.Add(bottom);
            cam.Controls.Add(note);
            cmTimer.Tick += (s, e) => CamTick();
            FormClosed += (s, e) => cmTimer.Stop();
        }

        void FillCam(List<DeviceUse> uses)
        {
            Func<bool, DateTime?, string> when = (now, last) => now ? "Bruger det nu" : last.HasValue ? last.Value.ToString("dd-MM-yyyy HH:mm") : "–";
            camList.Items.Clear();
            foreach (var u in uses)
                camList.Items.Add(new ListViewItem(new[] { u.Name, when(u.CamNow, u.CamLast), when(u.MicNow, u.MicLast), u.Path ?? "" })
                    { Tag = u, ForeColor = u.InUse ? Theme.Warn : Theme.Text });
            int now = uses.Count(u => u.InUse);
            camNote.Text = uses.Count + " apps · " + (now == 0 ? "ingen bruger kameraet eller mikrofonen nu" : now + " bruger dem nu");
        }

        /// <summary>Overvågningen kører, mens CoreShield kører; den første aflæsning er udgangspunktet.</summary>
        void ApplyCam()
        {
            if (Offline || cmTimer.Enabled) return;
            cmActive = new HashSet<string>(DeviceUse.Load().Where(u => u.InUse).Select(u => u.Key), StringComparer.OrdinalIgnoreCase);
            cmTimer.Start();
        }

        void CamTick()
        {
            var uses = DeviceUse.Load();
            foreach (var u in uses.Where(u => u.InUse && !cmActive.Contains(u.Key)))
            {
                tray.Visible = true;
                tray.ShowBalloonTip(6000, "CoreShield: " + u.Name,
                    u.Name + " bruger nu " + (u.CamNow && u.MicNow ? "kameraet og mikrofonen" : u.CamNow ? "kameraet" : "mikrofonen") + ".", ToolTipIcon.Info);
            }
            cmActive = new HashSet<string>(uses.Where(u => u.InUse).Select(u => u.Key), StringComparer.OrdinalIgnoreCase);
            if (page == "Kamera og mikrofon") FillCam(uses);
        }

        // ------------------------------------------------------------------ start og luk

        bool begun;

        /// <summary>
        /// Det, vinduet sætter i gang af sig selv, når det er skabt (også skjult ved systembakken):
        /// beskyttelsen efter de gemte valg, og – med net – definitioner, opdateringer, licensen og
        /// statusbeskeden hver time.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (begun) return;
            begun = true;
            foreach (var b in navButtons) b.Image = Icons.Get(NavIcons[(string)b.Tag], iconSize, Theme.NavText);
            ApplyGuard();
            if (Offline) return;
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            UpdateDefs(false);
            CheckUpdate(false);
            Task.Run(() => Pro.Check()).ContinueWith(t => { ApplyGuard(); Go(page); }, ui);
            Task.Run(() => Hardening.Run()).ContinueWith(t =>
            {
                var av = t.IsFaulted ? null : t.Result.FirstOrDefault(c => c.Key == "av");
                winSecurity = av != null ? av.Text : "Kunne ikke læses";
                if (page == "Oversigt") FillOverview();
            }, ui);
            Beat();
            beatTimer = new System.Windows.Forms.Timer { Interval = Heartbeat.Minutes * 60 * 1000 };
            beatTimer.Tick += (s, a) => { Beat(); UpdateDefs(false); };
            beatTimer.Start();
        }

        /// <summary>Lukkes vinduet med systembakken slået til, kører CoreShield videre derfra.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && Settings.Tray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                tray.Visible = true;
                return;
            }
            tray.Visible = false;
            base.OnFormClosing(e);
        }
    }
}
