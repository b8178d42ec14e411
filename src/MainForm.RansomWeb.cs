/*
 * Builds and drives two parts of the main window: the alert window shown when suspicious mass file
 * damage is detected, and the Web page for link checks, dangerous-site warnings and Windows-wide
 * blocking. A ransomware alarm closes any earlier alert, shows a tray balloon and opens a topmost
 * window from which the user resumes, kills and quarantines the suspects, or reaches restore help.
 * On the Web page, toggles call SetWeb, which runs an elevated hosts change in the background and
 * then calls FillWeb to reload the toggles from the real state. The shared filling flag stops
 * those programmatic toggle changes from starting SetWeb again. The wBusy flag allows only one
 * pending change at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Asks Windows to create a restore point when system protection is not reported as off, or
        /// else offers to open the System Protection dialog so the user can enable it.
        /// </summary>
        void MakeRestorePoint()
        {
            var active = Restore.Protected();
            // Only an explicit false from Restore.Protected skips the attempt. Any other result
            // tries to create the point.
            if (active != false)
            { status.Text = "Opretter gendannelsespunkt – godkend i Windows' dialog …"; Task.Run(Restore.Elevated).ContinueWith(t => status.Text = !t.IsFaulted && t.Result
                ? "Gendannelsespunktet er oprettet (Windows laver højst ét om dagen – findes der allerede et fra i dag, bruges det)."
                : "Gendannelsespunktet blev ikke oprettet.", TaskScheduler.FromCurrentSynchronizationContext()); return; }
            // Reaching this line means protection is off, so the question is only shown in that
            // case. If Process.Start fails, the error goes to the status bar.
            if (active == false && MessageBox.Show(this,
                "Systembeskyttelse er slået fra, så Windows kan ikke lave gendannelsespunkter.\n\n" +
                "Vil du åbne Systembeskyttelse og slå den til for drev C:? " +
                "(Vælg C:, klik Konfigurer og vælg \"Aktivér systembeskyttelse\".)",
                "CoreShield", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            { try { Process.Start("SystemPropertiesProtection.exe"); } catch (Exception ex) { status.Text = "Kunne ikke åbne: " + ex.Message; } }
        }

        /// <summary>
        /// Explains how to recover files through Previous Versions and then opens the user's
        /// Documents folder.
        /// </summary>
        void RestoreHelp()
        {
            MessageBox.Show(this,
                "Sådan henter du en ødelagt fil tilbage:\n\n" +
                "1. Højreklik på filen eller mappen i Stifinder, og vælg Egenskaber.\n" +
                "2. Vælg fanen Tidligere versioner.\n" +
                "3. Vælg en version fra før angrebet, og klik Gendan.\n\n" +
                "Det virker, når systembeskyttelse eller Filhistorik er slået til. " +
                "Har du OneDrive, kan du også gendanne hele mappen på onedrive.live.com " +
                "(Indstillinger → Gendan din OneDrive).\n\nCoreShield åbner nu mappen Dokumenter.",
                "Gendan filer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The path is wrapped in quotes so that a folder name containing spaces reaches
            // Explorer as one argument. Any failure to launch Explorer is ignored because the help
            // text has already been shown.
            try { Process.Start("explorer.exe", "\"" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\""); }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles a ransomware alarm by replacing any open alert window with a new one built from
        /// the alarm.
        /// </summary>
        void RansomAlarmed(RansomAlarm a)
        {
            // Closing the previous window first keeps at most one alert open. The IsDisposed check
            // avoids closing a window the user has already closed.
            if (rAlarm != null && !rAlarm.IsDisposed) rAlarm.Close();
            // The tray icon must be visible for the balloon tip to appear.
            tray.Visible = true;
            // When at least one suspect was suspended, the balloon names only the suspended
            // programs. Otherwise it gives a generic warning to open the app.
            tray.ShowBalloonTip(10000, "CoreShield: muligt ransomware-angreb",
                a.Suspects.Any(s => s.Suspended)
                    ? string.Join(", ", a.Suspects.Where(s => s.Suspended).Select(s => s.Name)) + " er sat på pause. Vælg, hvad der skal ske."
                    : "Mange filer bliver ødelagt lige nu. Åbn CoreShield.", ToolTipIcon.Error);
            rAlarm = RansomForm(a);
            rAlarm.Show(); rAlarm.Activate();
        }

        /// <summary>
        /// Builds, but does not show, the alert window. Whether any suspect is suspended decides
        /// the headline, the close-button label and whether the resume and kill buttons exist.
        /// </summary>
        public Form RansomForm(RansomAlarm a)
        {
            var paused = a.Suspects.Any(s => s.Suspended);
            var f = new Form
            {
                Text = "Ransomware-skjold – CoreShield", ClientSize = new Size(760, 540),
                StartPosition = FormStartPosition.CenterScreen, BackColor = Theme.Bg,
                ForeColor = Theme.Text, Font = fUi, MinimizeBox = false, ShowIcon = false, TopMost = true,
                AutoScaleMode = AutoScaleMode.Dpi, MinimumSize = new Size(600, 420)
            };
            var banner = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Theme.Err, Padding = new Padding(20, 14, 20, 10) };
            // The reason label is added before the title. Docking handles the last-added control
            // first, so the title ends up above the reason.
            banner.Controls.Add(new Label { Text = a.Reason + ".", Dock = DockStyle.Top, AutoSize = false, Height = 40, ForeColor = Color.White, UseMnemonic = false, AutoEllipsis = true });
            banner.Controls.Add(new Label { Text = paused ? "CoreShield har stoppet et muligt ransomware-angreb" : "Dine filer bliver måske krypteret lige nu",
                Dock = DockStyle.Top, AutoSize = false, Height = 40, ForeColor = Color.White, Font = new Font("Segoe UI", 16f, FontStyle.Bold) });

            var sus = List(new[] { "Program", "Sti", "Skrevet", "Status" }, new[] { 150, 330, 80, 120 });
            // Each row keeps its suspect in Tag. Written is formatted by Cleanup.Size, and the
            // status column says whether suspension succeeded.
            foreach (var s in a.Suspects)
                sus.Items.Add(new ListViewItem(new[] { s.Name, s.Path, Cleanup.Size(s.Written), s.Suspended ? "Sat på pause" : "Kunne ikke stoppes" })
                { Tag = s, ForeColor = Theme.Err });
            // With no suspects, a single placeholder row tells the user to close unknown programs
            // and disconnect the network, so the list is never left empty.
            if (a.Suspects.Count == 0)
                sus.Items.Add(new ListViewItem(new[] { "Ukendt", "CoreShield kunne ikke se, hvilket program der gør det. Luk programmer, du ikke kender, og slå netværket fra.", "", "" }) { ForeColor = Theme.Warn });

            var fil = List(new[] { "Berørte filer" }, new[] { 700 });
            foreach (var p in a.Files) fil.Items.Add(p);

            // The table has four rows: auto-sized headings alternate with the two lists, which
            // share the remaining height 40/60.
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Theme.Bg, Padding = new Padding(16, 4, 16, 0) };
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            Func<string, Label> head = s => new Label { Text = s, Font = fHead, AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 10, 0, 6) };
            Func<ListView, Card> card = l =>
            {
                l.Dock = DockStyle.Fill;
                return new Card { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 8), Controls = { l } };
            };
            body.Controls.Add(head("Program"), 0, 0);
            body.Controls.Add(card(sus), 0, 1);
            body.Controls.Add(head("Berørte filer (" + a.Files.Count + ")"), 0, 2);
            body.Controls.Add(card(fil), 0, 3);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, BackColor = Theme.Bg, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 12, 8, 0) };
            // Set by both the resume and kill actions before they close the window, so the
            // FormClosing prompt does not appear after a choice has been made.
            bool decided = false;
            var gendan = Wide(new Btn("Gendan filer …", Btn.Look.Plain), 130);
            gendan.Click += (s, e) => RestoreHelp();
            // With a paused suspect this button reads "later" instead of "close"; it still goes
            // through the FormClosing confirmation.
            var luk = Wide(new Btn(paused ? "Senere" : "Luk", Btn.Look.Plain), 90);
            luk.Click += (s, e) => f.Close();
            // The flow runs right to left, so the first button added sits at the far right and the
            // restore-help button, added last, ends up leftmost.
            bottom.Controls.Add(luk);
            if (paused)
            {
                var ok = Wide(new Btn("Det er mit program – fortsæt", Btn.Look.Plain), 220);
                ok.Click += (s, e) =>
                {
                    // The confirmation defaults to No (Button2), so pressing Enter does not let a
                    // possible ransomware process continue.
                    if (MessageBox.Show(f, "Er du sikker? Hvis det er ransomware, fortsætter det med at kryptere dine filer.\n\n" +
                        "CoreShield husker programmet og stopper det ikke igen.", "CoreShield",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    decided = true;
                    // Every suspect is resumed and its path appended to the allowed list. The
                    // case-insensitive Contains keeps a path that differs only in letter case from
                    // being added twice.
                    var tilladte = Settings.RansomAllowed;
                    foreach (var x in a.Suspects)
                    {
                        Proc.Resume(x.Pid);
                        if (!tilladte.Contains(x.Path, StringComparer.OrdinalIgnoreCase)) tilladte.Add(x.Path);
                    }
                    // The modified list is assigned back to the setting rather than only changed
                    // in place.
                    Settings.RansomAllowed = tilladte;
                    ApplyRansom(); ransom.Quiet(60);
                    status.Text = "Programmet fortsætter og er føjet til de tilladte.";
                    f.Close();
                };
                var stop = Wide(new Btn("Afslut og sæt i karantæne", Btn.Look.Primary), 210);
                stop.Click += (s, e) =>
                {
                    // The kill action has no confirmation of its own. Each suspect is killed and
                    // then quarantined as a virus-kind threat named after the alarm reason.
                    decided = true;
                    var ended = new List<string>(); bool failed = false;
                    foreach (var x in a.Suspects)
                    {
                        Proc.Kill(x.Pid);
                        // A quarantine failure for one suspect is recorded with a note on its name
                        // and does not stop the loop over the remaining suspects.
                        try { Quarantine.Add(new Threat { Path = x.Path, Name = "Ransomware (adfærd): " + a.Reason, Kind = Kind.Virus }); ended.Add(x.Name); }
                        catch (Exception) { ended.Add(x.Name + " (afsluttet, men filen kunne ikke flyttes)"); failed = true; }
                    }
                    status.Text = "Afsluttet og sat i karantæne: " + string.Join(", ", ended) + ".";
                    // The "and quarantined" wording is dropped when any quarantine failed.
                    MessageBox.Show(f, "Programmet er afsluttet" + (failed ? "." : " og sat i karantæne.") +
                        "\n\nKør en fuld scanning, og hent ødelagte filer tilbage med Gendan filer.", "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    f.Close();
                };
                bottom.Controls.Add(ok); bottom.Controls.Add(stop);
            }
            bottom.Controls.Add(gendan);
            // Form.Close called from code also reports UserClosing, which is why decided must be
            // set before the buttons call f.Close. While a suspect stays paused and nothing was
            // decided, the user is asked to confirm and No cancels the close.
            f.FormClosing += (s, e) =>
            {
                if (paused && !decided && e.CloseReason == CloseReason.UserClosing &&
                    MessageBox.Show(f, "Programmet forbliver på pause, indtil du vælger. Vil du lukke vinduet alligevel?", "CoreShield",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true;
            };
            // Fill must be docked last, so body is added first. The last-added banner claims the
            // top edge, and bottom takes the lower edge before body fills the rest.
            f.Controls.Add(body); f.Controls.Add(bottom); f.Controls.Add(banner);
            return f;
        }

        /// <summary>
        /// Returns a fixed sample alarm with one suspended suspect and five damaged files, for
        /// showing the alert window without a real detection. Written is 50331648 bytes, which is
        /// exactly 48 × 1048576, i.e. 48 MiB.
        /// </summary>
        public static RansomAlarm DemoRansom()
        {
            var a = new RansomAlarm { Reason = "18 filer blev ødelagt eller omdøbt til en ukendt filtype inden for 20 sekunder" };
            a.Suspects.Add(new RansomSuspect { Name = "invoice_viewer.exe", Path = @"C:\Users\Bruger\AppData\Local\Temp\invoice_viewer.exe", Written = 50331648, Suspended = true });
            foreach (var p in new[] { "Budget 2026.xlsx.locked", @"Ferie\IMG_2041.jpg.locked", @"Ferie\IMG_2042.jpg.locked", "Kontrakt.pdf.locked", "Opgave.docx.locked" })
                a.Files.Add(@"C:\Users\Bruger\Documents\" + p);
            return a;
        }

        // --- Web-siden ------------------------------------------------------

        void BuildWebPage()
        {
            // Page registers the scrolling panel under the name "Web", which is later compared
            // against page.
            var scroll = Page("Web", new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 0, 20, 0) });

            var linkRow = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Panel, Margin = new Padding(0, 10, 0, 0), WrapContents = false };
            wLink = new TextBox { Width = 440, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Bg, ForeColor = Theme.Text, Margin = new Padding(0, 4, 8, 0) };
            Cue(wLink, "Indsæt et link, fx https://eksempel.dk/login");
            var check = Wide(new Btn("Tjek", Btn.Look.Primary), 90);
            check.Click += (s, e) => CheckLink();
            // Enter runs the check directly. SuppressKeyPress stops the single-line box from also
            // handling the key.
            wLink.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CheckLink(); } };
            linkRow.Controls.AddRange(new Control[] { wLink, check });
            // A MaximumSize height of 0 with a fixed width lets the auto-sized label wrap onto
            // more lines instead of growing sideways.
            wResult = new Label { AutoSize = true, MaximumSize = new Size(W - 150, 0), ForeColor = Theme.Muted, Margin = new Padding(0, 8, 0, 0), UseMnemonic = false };
            var linkPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Theme.Panel, WrapContents = false, Margin = new Padding(0) };
            linkPanel.Controls.Add(linkRow); linkPanel.Controls.Add(wResult);
            scroll.Controls.Add(Setting(null, "link", "Tjek et link",
                "Er du i tvivl om et link fra en sms, mail eller annonce? Indsæt det her, før du åbner det. " +
                "CoreShield slår det op på listen over kendte phishing- og malware-sider og tjekker de typiske tegn på svindel. Gratis.", linkPanel));

            wWarn = new Toggle();
            wWarnInfo = new Label { AutoSize = true, MaximumSize = new Size(W - 150, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f), Margin = new Padding(0, 6, 0, 0), UseMnemonic = false };
            scroll.Controls.Add(Setting(wWarn, "web", "Advar om farlige sider",
                "CoreShield holder øje med, hvilke adresser pc'en slår op – i alle browsere og programmer – og advarer, " +
                "hvis en af dem står på listen. Windows beder om administrator-lov én gang, fordi det kører i baggrunden " +
                "for hele pc'en. Gratis. Vil du kun have advarsler i én browser, så slå det her fra, og brug browserudvidelsen nedenfor.", wWarnInfo));

            var setup = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Panel, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
            foreach (var b in new[] { new[] { "Chrome", "chrome" }, new[] { "Edge", "edge" }, new[] { "Firefox", "firefox" } })
            {
                var up = Wide(new Btn(b[0], Btn.Look.Plain), 110);
                // Each button's click handler captures its own key, so every button opens the
                // anchor for its own browser.
                var key = b[1];
                up.Click += (s, e) => OpenUrl("https://www.coreshield.example/coreshield-browser.html#" + key);
                setup.Controls.Add(up);
            }
            scroll.Controls.Add(Setting(null, "browser", "CoreShield til browseren",
                "Gratis udvidelse til Chrome, Edge og Firefox, der advarer, før en kendt phishing- eller malware-side åbner – " +
                "kun i den browser, du installerer den i. Den bruger samme liste og sender intet fra din browser. Vælg din browser:", setup));

            wBlock = new Toggle();
            wBlockInfo = new Label { AutoSize = true, MaximumSize = new Size(W - 150, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f), Margin = new Padding(0, 6, 0, 0), UseMnemonic = false };
            scroll.Controls.Add(Setting(wBlock, "shield", "Blokér farlige sider",
                "Siderne på listen blokeres i hele Windows, så de slet ikke kan åbnes – heller ikke fra et link i en mail. " +
                "Windows beder om administrator-lov, når du slår det til eller fra. Listen holdes opdateret automatisk.", wBlockInfo));

            wProNote = new Label { AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, UseMnemonic = false, Margin = new Padding(2, 0, 0, 10) };
            scroll.Controls.Add(wProNote);

            scroll.Controls.Add(new Label { Text = "Seneste advarsler", Font = fHead, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 4, 0, 8) });
            wList = List(new[] { "Tidspunkt", "Adresse", "Hvorfor" }, new[] { 130, 330, 260 });
            wList.Dock = DockStyle.Fill;
            scroll.Controls.Add(new Card { Size = new Size(W, 190), Padding = new Padding(10, 8, 10, 10), Margin = new Padding(0, 0, 0, 10), Controls = { wList } });
            scroll.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8.25f), UseMnemonic = false,
                Margin = new Padding(2, 0, 0, 16),
                Text = "Listerne kommer fra malware-filter (URLhaus – CC0, OpenPhish og PhishTank – CC BY-SA 4.0). Ingen liste er komplet – nye svindelsider dukker op hver dag."
            });

            // The filling flag marks changes made by FillWeb or DemoWeb, so only user clicks reach
            // SetWeb.
            wWarn.CheckedChanged += (s, e) => { if (!filling) SetWeb(wWarn.Checked, wBlock.Checked); };
            wBlock.CheckedChanged += (s, e) =>
            {
                if (filling) return;
                // Without Pro the toggle is switched back under filling, so the revert does not
                // re-enter this handler, and the Pro offer is shown instead.
                if (!Pro.Active)
                { filling = true; wBlock.Checked = false; filling = false;
                    ProNeeded("Blokering af farlige sider i hele Windows kræver CoreShield Pro.", "\"Tjek et link\" og advarsler om farlige sider er gratis."); return; }
                SetWeb(wWarn.Checked, wBlock.Checked);
            };
            // Found events are passed through NetInvoke before WebFound touches tray and list
            // controls. The watcher is disposed together with the form.
            webWatch.Found += e => NetInvoke(() => WebFound(e));
            FormClosed += (s, e) => webWatch.Dispose();
            WebList.LoadSaved();
        }

        /// <summary>
        /// Sets the box's placeholder text once its native handle exists, and again whenever the
        /// handle is recreated.
        /// </summary>
        static void Cue(TextBox t, string text)
        {
            t.HandleCreated += (s, e) => SendMessage(t.Handle, 0x1501, (IntPtr)1, text);   // pladsholdertekst
        }

        /// <summary>
        /// Shows what requires Pro together with what stays free, and opens the pricing page only
        /// on Yes.
        /// </summary>
        void ProNeeded(string what, string free)
        {
            if (MessageBox.Show(this, what + "\n\n" + free + " Vil du se, hvad Pro koster?",
                "CoreShield Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenUrl("https://www.coreshield.example/coreshield.html#pro");
        }

        /// <summary>
        /// Checks the typed link in the background and shows a colour-coded verdict. The text is
        /// read here on the UI thread before the task starts.
        /// </summary>
        void CheckLink()
        {
            var link = wLink.Text;
            wResult.ForeColor = Theme.Muted; wResult.Text = "Tjekker …";
            // If no list is loaded yet, one forced refresh is tried and any error is swallowed, so
            // the check still runs on the address alone.
            Task.Run(() => { if (WebList.Count == 0) { try { WebList.Refresh(true); } catch (Exception) { } } return LinkReport.Check(link); })
                .ContinueWith(t =>
                {
                    // A faulted check shows the innermost exception message in the warning colour
                    // instead of a verdict.
                    if (t.IsFaulted) { wResult.ForeColor = Theme.Warn; wResult.Text = t.Exception.GetBaseException().Message; return; }
                    var r = t.Result;
                    // Verdict 2 maps to the error colour and the "dangerous" prefix, 1 to the
                    // warning colour and the "suspicious" prefix, and any other value to the OK
                    // colour. A note is appended while the list is still empty.
                    wResult.ForeColor = r.Verdict == 2 ? Theme.Err : r.Verdict == 1 ? Theme.Warn : Theme.Ok;
                    wResult.Text = (r.Verdict == 2 ? "Farlig: " : r.Verdict == 1 ? "Mistænkelig: " : "Ingen tegn på fare: ") + r.Text +
                        (WebList.Count == 0 ? " (Listen kunne ikke hentes – kun adressen er tjekket.)" : "");
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Applies the warn and block choices through an elevated hosts update, then resynchronises
        /// the page with the real state.
        /// </summary>
        void SetWeb(bool warn, bool block)
        {
            // Ignores calls while a change is pending. Both toggles stay disabled until the
            // continuation runs.
            if (wBusy) return;
            wBusy = true; wWarn.Enabled = wBlock.Enabled = false;
            status.Text = "Gemmer – godkend i Windows' dialog …";
            string err = null;
            // A list refresh failure is ignored so the hosts change is still attempted. err is set
            // by the out parameter inside the task and only read in the continuation, after the
            // task has finished.
            Task.Run(() => { try { WebList.Refresh(false); } catch (Exception) { } return Hosts.Elevated(warn, block, out err); }).ContinueWith(t =>
            {
                wBusy = false; wWarn.Enabled = wBlock.Enabled = true;
                // If the task faulted or returned false, the success text is skipped. A null err
                // then falls back to the "Windows did not allow it" message.
                var ok = !t.IsFaulted && t.Result;
                // Reloading from the real state flips a toggle back when the elevated change was
                // refused.
                ApplyGuard(); FillWeb();
                status.Text = ok ? (block ? "Farlige sider er blokeret i hele Windows."
                    : warn ? "CoreShield advarer nu om farlige sider." : "Advarsler og blokering er slået fra.") : (err ?? "Ingen ændring – Windows fik ikke lov.");
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Reloads toggles, info texts and the last warnings from stored state under filling, so
        /// setting Checked does not call SetWeb.
        /// </summary>
        void FillWeb()
        {
            var st = Hosts.Status();
            filling = true;
            wWarn.Checked = WebState.Warn;
            // A non-empty hosts status string means blocking is active.
            wBlock.Checked = st.Length > 0;
            filling = false;
            // The count uses Danish N0 formatting, so 22418 is shown as "22.418".
            wWarnInfo.Text = WebList.Count == 0 ? "Listen er ikke hentet endnu – den hentes, når advarslerne er slået til."
                : "Listen: " + WebList.Count.ToString("N0", new System.Globalization.CultureInfo("da-DK")) + " farlige domæner, opdateret " + WebList.Updated.ToString("dd-MM-yyyy HH:mm") + "." +
                  (st.Length > 0 ? " Mens blokeringen er slået til, er advarslerne ikke nødvendige." : "");
            // The status has its outer parentheses trimmed and is cut at the first " – ", and any
            // remaining "(" becomes "· ". For example, "(A (B – C))" becomes "A · B".
            wBlockInfo.Text = st.Length > 0 ? "Slået til – opdateret " + st.Trim('(', ')').Split(new[] { " – " }, StringSplitOptions.None)[0].Replace("(", "· ") + "."
                : "Slået fra.";
            wProNote.Text = Pro.Active ? "" : "Blokering kræver CoreShield Pro. \"Tjek et link\" og advarsler er gratis.";
            wProNote.Visible = wProNote.Text.Length > 0;
            wList.Items.Clear();
            // At most 200 events are listed. When the listed entry differs from the contacted
            // host, it is shown in parentheses after the reason.
            foreach (var ev in WebEvent.Load().Take(200))
                wList.Items.Add(new ListViewItem(new[] { ev.When.ToString("dd-MM-yyyy HH:mm"), ev.Host, ev.KindText + (ev.Listed != ev.Host ? " (" + ev.Listed + ")" : "") }) { ForeColor = Theme.Err, Tag = ev });
            // The status bar is only changed when the Web page is the current page and no cts is
            // set.
            if (page == "Web" && cts == null) status.Text = wList.Items.Count == 0 ? "Ingen advarsler endnu." : wList.Items.Count + " advarsler.";
        }

        void ApplyWeb()
        {
            // The watcher only needs to run when warnings are on and blocking is off, because
            // blocked sites cannot be reached anyway. Start and Stop are only called when the
            // running state has to change.
            bool want = WebState.Warn && !WebState.Block;
            if (want && !webWatch.Running) webWatch.Start();
            else if (!want && webWatch.Running) webWatch.Stop();
        }

        /// <summary>
        /// Warns through a tray balloon. The reason text is lowercased to fit mid-sentence, and
        /// without Pro a hint about blocking is appended.
        /// </summary>
        void WebFound(WebEvent e)
        {
            tray.Visible = true;
            tray.ShowBalloonTip(10000, "Advarsel: farlig side", "Pc'en har kontaktet " + e.Host + " – " + e.KindText.ToLowerInvariant() +
                ". Luk siden, og indtast ikke adgangskoder eller kortoplysninger." + (Pro.Active ? "" : " Med Pro blokeres den slags sider helt."), ToolTipIcon.Warning);
            // The list is only refilled while the Web page is shown; otherwise the new event
            // appears the next time FillWeb runs.
            if (page == "Web") FillWeb();
        }

        /// <summary>
        /// Fills the Web page with fixed sample values under filling, so no elevated change is
        /// triggered, and hides the Pro note.
        /// </summary>
        public void DemoWeb()
        {
            filling = true; wWarn.Checked = true; wBlock.Checked = true; filling = false;
            wLink.Text = "http://mitid-bekraeft-konto.top/login";
            wResult.ForeColor = Theme.Err;
            wResult.Text = "Farlig: mitid-bekraeft-konto.top står på listen over phishing-sider. Åbn den ikke.";
            wWarnInfo.Text = "Listen: 22.418 farlige domæner, opdateret 05-11-2026 12:00. Mens blokeringen er slået til, er advarslerne ikke nødvendige.";
            wBlockInfo.Text = "Slået til – opdateret 2026-11-05 12:00 · 22418 domæner.";
            wProNote.Visible = false;
            wList.Items.Clear();
            foreach (var r in new[] { new[] { "05-11-2026 09:14", "postnord-levering.click", "Kendt phishing-side" }, new[] { "04-11-2026 21:40", "cdn.free-codecs-download.xyz", "Kendt malware-side" } })
                wList.Items.Add(new ListViewItem(r) { ForeColor = Theme.Err });
            status.Text = "2 advarsler.";
        }
    }
}
