/*
 * Builds three parts of the main window: a dialog for one checked e-mail, a demo routine for the
 * mail page, and the network capture page. The dialog shows the verdict, the findings, the
 * attachments and the links, plus a picture of the message that is rendered only when needed.
 * During a capture, a CaptureSession fills a queue. A 250 ms timer drains that queue on the form's
 * thread, and each packet is decoded, numbered and added to netAll, and also to netShown when it
 * passes the filter; netShown backs a virtual ListView. Session callbacks reach the form through
 * NetInvoke, and StopCapture drains the queue one last time before it clears netSession.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace DranoNia.CoreShield
{
    // ---------- E-mail ----------
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Builds and returns an unshown dialog for one MailReport. WinForms docks the controls
        /// added last first, so among the Top-docked header labels the verdict text (added last)
        /// ends up on top, then the advice, then sender and subject. In the same way the header
        /// sits above the toolbar, the buttons take the bottom, and the Fill-docked tab panel gets
        /// the rest. The picture is rendered lazily when the dialog is shown and after the user
        /// resizes it, and the dialog's Disposed handler releases the timer and the current bitmap.
        /// </summary>
        public Form MailReportForm(MailReport r)
        {
            Form f = new Form { Text = "E-mail – CoreShield", ClientSize = new Size(1000, 720), StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Bg, ForeColor = Theme.Text,
                Font = fUi, MinimizeBox = false, ShowIcon = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi, MinimumSize = new Size(640, 480) };
            // Bad maps to the error colour and verdict 1 to the warning colour; any other verdict
            // gets the OK colour. The same three-way choice picks the advice text below.
            Color fc = r.Verdict == MailVerdict.Bad ? Theme.Err : r.Verdict == 1 ? Theme.Warn : Theme.Ok;
            Panel header = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = fc, Padding = new Padding(20, 14, 20, 10) };
            // UseMnemonic is off so that an '&' in a sender or subject is shown as typed instead
            // of becoming an access-key underline.
            header.Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = false, Height = 26, Text = "Fra: " + r.From + "     Emne: " + r.Subject,
                ForeColor = Color.White, AutoEllipsis = true, UseMnemonic = false });
            header.Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = false, Height = 26, ForeColor = Color.White, UseMnemonic = false,
                Text = r.Verdict == MailVerdict.Bad ? "Åbn ikke vedhæftede filer, og klik ikke på links. Slet mailen."
                     : r.Verdict == 1 ? "Vær forsigtig – tjek afsenderen, før du klikker eller svarer."
                     : "CoreShield fandt ingen tegn på virus eller phishing." });
            header.Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = false, Height = 38, Text = r.VerdictText, ForeColor = Color.White,
                Font = new Font("Segoe UI", 17, FontStyle.Bold) });

            ListView why = List(new[] { "#", "Vurdering", "Hvorfor" }, new[] { 40, 110, 640 });
            // The numbering comes from Numbered(), while the rows are sorted by points, so a row's
            // number can differ from its position. A finding at index 2 of the numbered list shows
            // "3", and one missing from it (IndexOf gives -1, plus 1 gives 0) shows a blank.
            List<MailFinding> sigs = r.Numbered();
            foreach (MailFinding e in r.Findings.OrderByDescending(x => x.Points))
            {
                int no = sigs.IndexOf(e) + 1;
                // 99 points means dangerous (red), 3 or more a strong sign (warning colour), 1–2 a
                // plain sign, and 0 or less is info in muted text.
                why.Items.Add(new ListViewItem(new[] { no > 0 ? no.ToString() : "",
                    e.Points == 99 ? "Farlig" : e.Points >= 3 ? "Stærkt tegn" : e.Points > 0 ? "Tegn" : "Info", e.Text })
                { ForeColor = e.Points == 99 ? Theme.Err : e.Points >= 3 ? Theme.Warn : e.Points > 0 ? Theme.Text : Theme.Muted });
            }
            if (r.Findings.Count == 0)
                why.Items.Add(new ListViewItem(new[] { "", "", "Intet at bemærke ved afsender, links, tekst eller vedhæftede filer." }) { ForeColor = Theme.Muted });

            ListView files = List(new[] { "Vedhæftet fil", "Størrelse", "Resultat" }, new[] { 300, 90, 320 });
            foreach (MailAttachment a in r.Attachments)
                files.Items.Add(new ListViewItem(new[] { a.Name, SizeText(a.Data.Length), a.Note ?? "Intet fundet" })
                {
                    // Red wins over yellow. An attachment with a Threat of kind Virus is red even
                    // if it also has a note.
                    ForeColor = a.Threat != null && a.Threat.Kind == Kind.Virus ? Theme.Err : a.Note != null ? Theme.Warn : Theme.Text
                });
            if (r.Attachments.Count == 0)
                files.Items.Add(new ListViewItem(new[] { "Ingen vedhæftede filer", "", "" }) { ForeColor = Theme.Muted });

            ListView linksL = List(new[] { "Linktekst", "Adresse", "Vurdering" }, new[] { 220, 300, 200 });
            linksL.ShowItemToolTips = true;
            // Ordering descending on a bool puts the links that have an issue first, and the rest
            // keep their order. Only 150 rows are listed, while the heading still counts every
            // link.
            foreach (MailLink l in r.Links.OrderByDescending(l => l.Issue.Length > 0).Take(150))
            {
                linksL.Items.Add(new ListViewItem(new[] { l.Text, l.Url, l.Issue.Length > 0 ? l.Issue : "" })
                { ToolTipText = l.Url, ForeColor = l.Issue.Length > 0 ? Theme.Warn : Theme.Text });
            }
            if (r.Links.Count == 0)
                linksL.Items.Add(new ListViewItem(new[] { "Ingen links", "", "" }) { ForeColor = Theme.Muted });

            // The three headings size to their text, and the lists share the remaining height
            // 40/25/35.
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Theme.Bg,
                Padding = new Padding(16, 4, 16, 0) };
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            Func<string, Label> heading = s => new Label { Text = s, Font = fHead, AutoSize = true, ForeColor = Theme.Text,
                Margin = new Padding(0, 10, 0, 6) };
            // Docks the list to fill its card, so each list grows with its grid row.
            Func<ListView, Card> boxed = l => { l.Dock = DockStyle.Fill; return new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 8), Controls = { l } }; };
            grid.Controls.Add(heading("Hvorfor"), 0, 0);
            grid.Controls.Add(boxed(why), 0, 1);
            grid.Controls.Add(heading("Vedhæftede filer (" + r.Attachments.Count + ")"), 0, 2);
            grid.Controls.Add(boxed(files), 0, 3);
            grid.Controls.Add(heading("Links (" + r.Links.Count + ")"), 0, 4);
            grid.Controls.Add(boxed(linksL), 0, 5);

            // The PictureBox is sized to its image inside an auto-scrolling host, so a tall
            // rendering scrolls instead of being clipped.
            Panel picHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(238, 242, 250) };
            PictureBox pic = new PictureBox { SizeMode = PictureBoxSizeMode.Normal, Location = new Point(0, 0) };
            picHost.Controls.Add(pic);
            // drawnFor holds the logical width of the last rendering (0 = none yet). dpi stays 96
            // until the window handle exists.
            int drawnFor = 0; float dpi = 96f;
            f.HandleCreated += delegate {
                using (Graphics g = f.CreateGraphics()) dpi = g.DpiX;
            };
            Action paint = delegate {
                // Converts the host width minus a scrollbar to 96-dpi logical pixels, with a floor
                // of 760. Example: at 144 dpi, a 1400 px host with a 17 px bar gives 1383 × 96 /
                // 144 = 922, which is rendered at scale 1.5.
                int px = Math.Max(760, (int)((picHost.ClientSize.Width - SystemInformation.VerticalScrollBarWidth) * 96f / dpi));
                // Changes under 24 logical pixels do not trigger a re-render. Since px is at least
                // 760 and drawnFor starts at 0, the first call always renders.
                if (f.IsDisposed || Math.Abs(px - drawnFor) < 24 || picHost.ClientSize.Width < 50) return;
                drawnFor = px;
                // The old bitmap is disposed only after the new one is assigned, so the PictureBox
                // never paints a disposed image.
                Image old = pic.Image;
                pic.Image = MailPicture.Render(r, px, dpi / 96f);
                pic.Size = pic.Image.Size;
                if (old != null) old.Dispose();
            };
            System.Windows.Forms.Timer resizeTimer = new System.Windows.Forms.Timer { Interval = 150 };
            resizeTimer.Tick += delegate { resizeTimer.Stop(); paint(); };
            // Each resize restarts the 150 ms timer, so rendering happens once after the user
            // stops dragging, not on every resize step.
            picHost.Resize += delegate { resizeTimer.Stop(); resizeTimer.Start(); };
            f.Disposed += delegate { resizeTimer.Stop(); resizeTimer.Dispose(); if (pic.Image != null) pic.Image.Dispose(); };
            // The picture host and the detail grid both fill the same panel, and show() keeps
            // exactly one of them visible.
            Panel tab = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            tab.Controls.Add(picHost);
            tab.Controls.Add(grid);

            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Bg, Padding = new Padding(16, 10, 16, 0), WrapContents = false };
            Btn tPic = Wide(new Btn("Billede af mailen", Btn.Look.Primary), 170);
            Btn tInfo = Wide(new Btn("Detaljer", Btn.Look.Plain), 120);
            Btn tSave = Wide(new Btn("Gem billede …", Btn.Look.Plain), 140);
            // Switches between the picture and the details and swaps which button looks primary.
            // The buttons are invalidated so they repaint in their new style. Showing the picture
            // calls paint so a width change made while it was hidden is caught up, within the
            // 24-pixel threshold.
            Action<bool> show = delegate(bool p) {
                picHost.Visible = p; grid.Visible = !p; tSave.Visible = p;
                tPic.Style = p ? Btn.Look.Primary : Btn.Look.Plain;
                tInfo.Style = p ? Btn.Look.Plain : Btn.Look.Primary;
                tPic.Invalidate(); tInfo.Invalidate();
                if (p) paint();
            };
            tPic.Click += delegate { show(true); };
            tInfo.Click += delegate { show(false); };
            tSave.Click += delegate {
                using (SaveFileDialog d = new SaveFileDialog { Filter = "PNG-billede|*.png",
                    FileName = "CoreShield-mail-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".png" })
                {
                    if (d.ShowDialog(f) != DialogResult.OK) return;
                    // The saved PNG is rendered afresh at width 1000 and scale 1.5, independent of
                    // the on-screen size and DPI. A failure only shows a warning, and the dialog
                    // stays open.
                    try { using (Bitmap keep = MailPicture.Render(r, 1000, 1.5f)) keep.Save(d.FileName, System.Drawing.Imaging.ImageFormat.Png); }
                    catch (Exception x) { MessageBox.Show(f, "Billedet kunne ikke gemmes: " + x.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            };
            toolbar.Controls.AddRange(new Control[] { tPic, tInfo, tSave });
            // The first rendering waits until the dialog is shown, when the host has its real
            // size.
            f.Shown += delegate { show(true); };

            // With right-to-left flow, the first control added (Close) sits at the right edge, the
            // quarantine button goes to its left, and the note is furthest left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, BackColor = Theme.Bg, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 12, 8, 0) };
            Btn close = Wide(new Btn("Luk", Btn.Look.Plain), 90);
            close.Click += delegate { f.Close(); };
            buttons.Controls.Add(close);
            // Quarantine is offered only when the report points to a file that still exists and
            // the verdict is above 0.
            if (r.File != null && r.Verdict > 0 && File.Exists(r.File))
            {
                Btn q = Wide(new Btn("Sæt mailen i karantæne", Btn.Look.Primary), 200);
                q.Click += delegate {
                    // Bad is quarantined as Kind.Virus and any other positive verdict as
                    // Kind.Suspicious. On success the main status line is updated and the dialog
                    // closes; on failure it stays open with a warning.
                    try { Quarantine.Add(new Threat { Path = r.File, Name = "E-mail: " + r.Summary, Kind = r.Verdict == MailVerdict.Bad ? Kind.Virus : Kind.Suspicious });
                          status.Text = Path.GetFileName(r.File) + " er sat i karantæne."; f.Close(); }
                    catch (Exception x) { MessageBox.Show(f, "Kunne ikke sætte mailen i karantæne: " + x.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                buttons.Controls.Add(q);
            }
            Label note = new Label { AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(0, 9, 12, 0),
                Text = "Ingen kan garantere, at en mail er sikker – vær altid varsom." };
            buttons.Controls.Add(note);

            f.Controls.Add(tab);
            f.Controls.Add(toolbar);
            f.Controls.Add(buttons);
            f.Controls.Add(header);
            return f;
        }

        /// <summary>
        /// Replaces the mail page's event list with two sample events, turns on the three mail
        /// options and fills the status labels. It then runs MailCheck on a built-in sample message
        /// and returns that report.
        /// </summary>
        public MailReport DemoMail()
        {
            mEvents = new List<MailEvent>
            {
                new MailEvent { When = new DateTime(2026, 11, 5, 9, 41, 0), Account = "bruger@post.example",
                    From = "PayPal Service <service@paypa1-secure.xyz>", Subject = "Din konto er begrænset",
                    Verdict = "Farlig", Moved = true },
                new MailEvent { When = new DateTime(2026, 11, 5, 8, 12, 0), Account = "bruger@post.example",
                    From = "PostNord <info@pn-levering.top>", Subject = "Din pakke venter – betal told",
                    Verdict = "Mistænkelig" }
            };
            // filling is raised only while the three check boxes are set and lowered right after.
            filling = true; mWatch.Checked = mMove.Checked = mOutlook.Checked = true; filling = false;
            mAccounts.Text = "bruger@post.example  –  OK – 3 nye mails tjekket (05-11 09:41)";
            mProNote.Text = "Overvågningen kører – næste tjek inden for 3 minutter.";
            mList.Items.Clear();
            foreach (MailEvent e in mEvents)
            {
                // A row is red when its verdict is "Farlig" and in warning colour otherwise. "·
                // flyttet" is appended for events whose mail was moved.
                mList.Items.Add(new ListViewItem(new[] { e.When.ToString("dd-MM-yyyy HH:mm"), e.Account, e.From, e.Subject,
                    e.Verdict + (e.Moved ? " · flyttet" : "") }) { ForeColor = e.Verdict == "Farlig" ? Theme.Err : Theme.Warn });
            }
            MailMessage m = new MailMessage {
                FromName = "PayPal Service", FromAddr = "service@paypa1-secure.xyz",
                Subject = "Din konto er begrænset – handling påkrævet",
                ReplyTo = "support@mail-hjaelp.ru", Date = "Thu, 5 Nov 2026 09:41:12 +0100",
                AuthResults = "mx.post.example; spf=fail smtp.mailfrom=paypa1-secure.xyz; dkim=none; dmarc=fail header.from=paypa1-secure.xyz",
                Html = "<p>Kære kunde,</p>"
                     + "<p>Vi har registreret usædvanlig aktivitet på din PayPal-konto. For at beskytte dig har vi midlertidigt begrænset kontoen.</p>"
                     + "<p>Bekræft din konto inden for 24 timer, ellers bliver den lukket permanent.</p>"
                     + "<p>Log ind her: <a href=\"http://203.0.113.44/paypal/login\">www.paypal.com</a></p>"
                     + "<p>Du kan også <a href=\"https://bit.ly/3xYz\">se detaljer om aktiviteten</a> eller se den vedhæftede faktura.</p>"
                     + "<p>Med venlig hilsen<br>PayPal Kundeservice</p>",
                Attachments = { new MailAttachment { Name = "Faktura-2026-11.pdf.exe", Data = new byte[] { 0x4d, 0x5a, 0, 0 } } }
            };
            return MailCheck.Check(m);
        }

        /// <summary>
        /// Builds the network page: a toolbar, the virtual packet list over a split with the detail
        /// tree on the left and the hex view on the right, and a note line. netTimer is created
        /// here but not started; ToggleCapture starts it.
        /// </summary>
        void BuildNetPage()
        {
            Panel np = Page("Netværk", new Panel());
            FlowLayoutPanel tool = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Bg, Padding = new Padding(28, 0, 20, 0), WrapContents = false };
            netStart = Wide(new Btn("Start optagelse", Btn.Look.Primary), 140);
            netStart.Click += delegate { ToggleCapture(); };
            netFilter = new TextBox { Width = 250, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Panel, ForeColor = Theme.Text,
                Margin = new Padding(0, 6, 10, 0) };
            netFilter.HandleCreated += delegate{ SendMessage(netFilter.Handle, 0x1501, (IntPtr)1, "Filter – fx dns, tcp.port == 443 eller program == chrome"); };
            netFilterTimer = new System.Windows.Forms.Timer { Interval = 350 };
            netFilterTimer.Tick += delegate { netFilterTimer.Stop(); ApplyNetFilter(); };
            netFilter.TextChanged += delegate { netFilterTimer.Stop(); netFilterTimer.Start(); };   // ikke per tast – så løber en hurtigt læst optagelse ikke igennem hele filen for hvert et bogstav
            // Enter applies the filter at once, skipping the debounce. SuppressKeyPress keeps the
            // key from reaching the text box.
            netFilter.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; netFilterTimer.Stop(); ApplyNetFilter(); } };
            Btn open = Wide(new Btn("Åbn …", Btn.Look.Plain), 76);
            open.Click += delegate { OpenPcap(); };
            Btn save = Wide(new Btn("Gem …", Btn.Look.Plain), 76);
            save.Click += delegate { SavePcap(); };
            Btn stats = Wide(new Btn("Statistik", Btn.Look.Plain), 92);
            stats.Click += delegate { ShowNetStats(); };
            Btn clear = Wide(new Btn("Ryd", Btn.Look.Plain), 62);
            // The capture is cleared only after ConfirmDiscard agrees.
            clear.Click += delegate { if (ConfirmDiscard()) ClearNet(); };
            tool.Controls.AddRange(new Control[] { netStart, netFilter, open, save, stats, clear });

            netList = List(new[] { "Nr.", "Tid", "Kilde", "Destination", "Protokol", "Længde", "Program", "Info" }, new[] { 48, 58, 112, 112, 78, 68, 100, 200 });
            // In virtual mode the list stores no items, and VirtualListSize alone decides how many
            // rows it asks for.
            netList.VirtualMode = true; netList.MultiSelect = false; netList.VirtualListSize = 0;
            // Rows are read from netShown on demand. An index past its end passes null to NetItem
            // instead of throwing.
            netList.RetrieveVirtualItem += delegate(object s, RetrieveVirtualItemEventArgs e) { e.Item = NetItem(e.ItemIndex < netShown.Count ? netShown[e.ItemIndex] : null); };
            netList.SelectedIndexChanged += delegate { ShowPacket(); };
            netTree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text,
                HideSelection = false, ShowRootLines = true, LineColor = Theme.Muted };
            // A selected tree node's Tag is passed to MarkHex as a Node, and a Tag of any other
            // type arrives as null.
            netTree.AfterSelect += delegate(object s, TreeViewEventArgs e) { MarkHex(e.Node.Tag as Node); };
            netHex = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                WordWrap = false, Font = new Font("Consolas", 8.25f), BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text,
                HideSelection = false };
            // Detaljer til venstre, bytes til højre.
            SplitContainer lower = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, BackColor = Theme.Bg, SplitterWidth = 8 };
            lower.Panel1.Controls.Add(new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 6, 8), Controls = { netTree } });
            lower.Panel2.Controls.Add(new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 6, 8), Controls = { netHex } });
            netSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Theme.Bg, SplitterWidth = 8 };
            netSplit.Panel1.Controls.Add(InCard(netList));
            netSplit.Panel2.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(28, 0, 20, 0),
                Controls = { lower } });
            bool sized = false;
            // The splitters are set once, the first time the page is visible and at least 200 px
            // tall: 56 % for the list and 40 % of the lower width for the tree (a height of 600
            // gives 336). SplitterDistance throws when a value breaks the panels' limits, so a
            // failure here just keeps the default split.
            np.VisibleChanged += delegate { if (!sized && np.Visible && netSplit.Height >= 200) {
                sized = true;
                try { netSplit.SplitterDistance = netSplit.Height * 56 / 100; lower.SplitterDistance = lower.Width * 40 / 100; } catch { } } };
            netNote = new Label { Dock = DockStyle.Bottom, Height = 26, ForeColor = Theme.Muted, Padding = new Padding(28, 5, 0, 0),
                UseMnemonic = false, Text = "Optag kun på netværk, du selv har ansvaret for. HTTPS er krypteret – CoreShield ser hvem du taler med, ikke hvad der bliver sagt." };
            np.Controls.Add(netSplit);
            np.Controls.Add(netNote);
            np.Controls.Add(tool);
            netTimer = new System.Windows.Forms.Timer { Interval = 250 };
            netTimer.Tick += delegate { NetTick(); };
            // A running capture is stopped when the main form closes.
            FormClosed += delegate(object s, FormClosedEventArgs e) { if (netSession != null) netSession.Stop(); };
        }

        void ToggleCapture()
        {
            // A second click while a session runs stops it.
            if (netSession != null) { StopCapture("Optagelsen er stoppet."); return; }
            if (!ConfirmDiscard()) return;
            ClearNet();
            netProcs.Reset();
            CaptureSession s = new CaptureSession();
            // Both session events are marshalled through NetInvoke onto the form's thread.
            s.Message += delegate(string msg) { NetInvoke(delegate { NetMessage(msg); }); };
            // The identity check keeps a late Ended from an older session from stopping a newer
            // one.
            s.Ended += delegate { NetInvoke(delegate { if (netSession == s) StopCapture("Optagelsen er stoppet."); }); };
            bool ok;
            try { ok = s.Start(); }
            catch (Exception ex) { MessageBox.Show(this, "Optagelsen kunne ikke starte: " + ex.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A false return from Start leaves no session behind and only explains on the status
            // line.
            if (!ok) { status.Text = "Annulleret – optagelsen kræver administrator-lov, fordi den lytter på netkortet."; return; }
            // netSaved is reset so the new capture counts as unsaved.
            netSession = s; netSaved = false; netStart.Text = "Stop optagelse"; netTimer.Start();
            status.Text = "Starter optagelsen …";
        }

        /// <summary>
        /// Posts asynchronously and drops the call when the form has no handle or is disposed. An
        /// exception from BeginInvoke is swallowed too.
        /// </summary>
        void NetInvoke(Action a) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { } }
        /// <summary>
        /// Messages starting with "FEJL:" stop the capture without a status text and show the rest
        /// (Substring(5) drops the prefix). Any other message goes to the status line.
        /// </summary>
        void NetMessage(string m) { if (m.StartsWith("FEJL:")) { StopCapture(null); MessageBox.Show(this, m.Substring(5), "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); } else status.Text = m; }
        /// <summary>
        /// NetTick must run while netSession is still set, because it returns early on null. A null
        /// message leaves the status line untouched.
        /// </summary>
        void StopCapture(string message)
        {
            // Calling this again after a stop does nothing, for example when Ended arrives after a
            // manual stop.
            if (netSession == null) return;
            CaptureSession s = netSession;
            NetTick();                      // det sidste der nåede at blive læst
            netSession = null;
            s.Stop();
            netTimer.Stop();
            netStart.Text = "Start optagelse";
            if (message != null) status.Text = message + " " + netAll.Count.ToString("N0") + " pakker.";
            NetNote();
        }

        void NetTick()
        {
            if (netSession == null) return;
            int got = 0, before = netShown.Count;
            Packet p;
            // At most 20 000 packets are taken per tick so one tick cannot stall the UI; the
            // remainder waits for the next tick.
            while (got < 20000 && netSession.Queue.TryDequeue(out p))
            {
                if (netAll.Count >= NetMax)
                {
                    // The stop is posted rather than called here, because StopCapture calls
                    // NetTick and would re-enter this loop.
                    NetInvoke(delegate { StopCapture("Grænsen på " + NetMax.ToString("N0") + " pakker er nået – gem og ryd for at fortsætte."); });
                    break;
                }
                Decoder.Decode(p, false);
                netProcs.Fill(p);
                NetAdd(p);
                got++;
            }
            if (got == 0) return;
            // The list follows new packets only while nothing is selected, so a packet the user is
            // inspecting stays in view.
            bool follow = netList.SelectedIndices.Count == 0;
            netList.VirtualListSize = netShown.Count;
            if (follow && netShown.Count > before) netList.EnsureVisible(netShown.Count - 1);
            netList.Invalidate();
            NetNote();
        }

        void NetAdd(Packet p)
        {
            // netFirst is the first packet's time. No counts every packet from 1, so numbers stay
            // the same when the filter changes.
            if (netAll.Count == 0) netFirst = p.Time;
            p.No = netAll.Count + 1;
            netAll.Add(p);
            // netMatch is the current filter predicate, and only matching packets reach the
            // visible list.
            if (netMatch(p)) netShown.Add(p);
        }

        void NetNote()
        {
            // The warning count and the kilobytes cover only the shown packets. Example: 12 000
            // captured, 500 shown totalling 307 200 bytes gives "12,000 pakker · 500 vist · 300
            // KB", with the group separator following the current culture.
            int bad = netShown.Count(HasWarning);
            netNote.Text = netAll.Count == 0
                ? "Optag kun på netværk, du selv har ansvaret for. HTTPS er krypteret – CoreShield ser hvem du taler med, ikke hvad der bliver sagt."
                : netAll.Count.ToString("N0") + " pakker" + (netShown.Count != netAll.Count ? " · " + netShown.Count.ToString("N0") + " vist" : "")
                  + " · " + (netShown.Sum(PacketLength) / 1024.0).ToString("N0") + " KB"
                  + (bad > 0 ? " · " + bad + " mistænkelige (filter: advarsel)" : "");
            netNote.ForeColor = bad > 0 ? Theme.Warn : Theme.Muted;
        }
    }
}
