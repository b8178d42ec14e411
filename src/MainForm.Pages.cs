/*
 * Runs the main window's page logic: right-click scan requests, results and quarantine, real-time
 * alerts, protection and settings pages, startup programs, Windows checks, history, updates and
 * screenshot demos. A background thread waits on a named event and hands the queued paths to the
 * UI thread, where ScanPending de-duplicates them and either checks a single mail file or starts a
 * scan. Slow reads (startup programs, Windows checks, definitions, program updates) run in
 * Task.Run. Their continuations are scheduled on the caller's synchronization context, so they
 * must be started from the UI thread. Each list row carries its model object in Tag, and later
 * actions read it back from there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace DranoNia.CoreShield
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Starts one background thread that serves scan requests signalled by name from outside
        /// the window, for as long as the window accepts BeginInvoke.
        /// </summary>
        private void ListenForScans()
        {
            bool created;
            // The auto-reset event lets each WaitOne consume one signal. The name under Local\
            // makes it reachable by any process in the same session that opens the same name;
            // created is not used afterwards.
            scanSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\DranoNia.CoreShield.Scan", out created);
            var thread = new System.Threading.Thread(() =>
            {
                while (true)
                {
                    scanSignal.WaitOne();
                    // Der kan komme flere på én gang: vent et øjeblik, og saml alt,
                    // der er kommet – så ét vindue og én popop dækker det hele.
                    System.Threading.Thread.Sleep(400);
                    // An empty batch means an earlier wake-up already took everything, so the loop
                    // goes back to waiting.
                    var more = ScanQueue.Take();
                    if (more.Count == 0) continue;
                    try
                    {
                        // Everything that touches controls or pendingPaths runs inside this
                        // delegate on the UI thread. The background thread only reads ScanQueue.
                        BeginInvoke((Action)(() =>            // BeginInvoke: aldrig frys shell'en, som ventede
                        {
                            pendingPaths.AddRange(more);
                            ShowWindow();
                            Go("Scanning");
                            ScanPending();
                        }));
                    }
                    catch (InvalidOperationException) { return; } // vinduet er lukket
                }
            }) { IsBackground = true };
            thread.Start();
        }

        // Den valgte/trukkede fil kører først, og vinduet åbnes.
        private void ScanPending()
        {
            // If a scan is under way, the paths stay in pendingPaths and are only picked up by a
            // later call.
            if (cts != null || pendingPaths.Count == 0) return;   // vent, til scanningen er færdig, før en ny starter
            // Duplicates are removed case-insensitively, so "C:\a.txt" and "c:\A.TXT" scan once,
            // and paths that no longer exist are dropped. A batch that ends up empty does nothing.
            var items = pendingPaths.Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => System.IO.File.Exists(p) || System.IO.Directory.Exists(p)).ToList();
            pendingPaths.Clear();
            if (items.Count == 0) return;
            if (!Visible) ShowWindow();
            // En enkelt mailfil (.eml/.msg) tjekkes som mail i stedet for at blive scannet.
            if (items.Count == 1 && File.Exists(items[0])
                && new[] { ".eml", ".msg" }.Contains(Path.GetExtension(items[0]).ToLowerInvariant()))
            { CheckMailFile(items[0]); return; }
            // The mail check above returns before this point, so it never switches to the scanning
            // page.
            Go("Scanning");
            // Mærket viser, hvad der scannes.
            var label = items.Count == 1 ? Path.GetFileName(items[0].TrimEnd('\\')) : items.Count + " elementer";
            // For a drive root such as "C:\", TrimEnd gives "C:" and GetFileName returns an empty
            // string, so the full path is shown instead.
            if (label.Length == 0)
                label = items[0];
            StartScan("Højreklik: " + label, items, true, false);
        }

        /// <summary>
        /// Copies scanner to a local first, so the null check and the reads below all use the same
        /// object even if the field changes meanwhile.
        /// </summary>
        private void ShowProgress()
        {
            var s = scanner;
            if (s == null) return;
            int found;
            // Count is read under a lock on the Found list itself. Any writer that locks the same
            // list cannot change it halfway through the read.
            lock (s.Found) found = s.Found.Count;
            // N0 uses the current culture, so 18412 shows with a thousands separator, e.g.
            // "18.412" under Danish settings.
            status.Text = s.Files.ToString("N0") + " filer scannet" + (found > 0 ? " · " + found + " fund" : "");
            scanFile.Text = s.Current;
        }

        private void AddResult(Threat t)
        {
            // The Threat in Tag is what QuarantineChecked and ShowInFolder read back later.
            var it = new ListViewItem(new[] { t.Path, t.Name, t.KindText }) { Tag = t };
            it.Checked = t.Kind == Kind.Virus;          // virusfund er markeret som standard
            it.ForeColor = t.Kind == Kind.Virus ? Theme.Err : Theme.Warn;
            results.Items.Add(it);
        }

        /// <summary>
        /// Moves every checked result to quarantine one by one. A failure on one file does not stop
        /// the rest.
        /// </summary>
        private void QuarantineChecked()
        {
            var done = 0; var failed = new List<string>();
            // The checked items are copied to a list first, because removing rows from results
            // during the loop would change CheckedItems while it is being enumerated.
            foreach (ListViewItem it in results.CheckedItems.Cast<ListViewItem>().ToList())
            {
                var t = (Threat)it.Tag;
                // The row and the open entry are only removed when Quarantine.Add returns without
                // throwing. Failed files stay listed and stay checked.
                try { Quarantine.Add(t); results.Items.Remove(it); open.Remove(t); done++; }
                catch (Exception ex) { failed.Add(Path.GetFileName(t.Path) + ": " + ex.Message); }
            }
            scanNote.Text = done + " i karantæne" + (failed.Count > 0 ? " · " + failed.Count + " kunne ikke flyttes" : "");
            if (failed.Count > 0)
                MessageBox.Show(this, "Disse filer kunne ikke sættes i karantæne (de er måske i brug, eller CoreShield har ikke adgang):\n\n" + string.Join("\n", failed),
                    "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The button stays enabled while any rows remain, including rows that failed to move.
            bQuarantine.Enabled = results.Items.Count > 0;
        }

        /// <summary>
        /// Acts only on the first selected row, and only when the file still exists on disk.
        /// </summary>
        private static void ShowInFolder(ListView l)
        {
            if (l.SelectedItems.Count == 0) return;
            var t = l.SelectedItems[0].Tag as Threat;
            // The path is quoted after /select, so Explorer gets paths with spaces as one
            // argument.
            if (t != null && File.Exists(t.Path)) Process.Start("explorer.exe", "/select,\"" + t.Path + "\"");
        }

        // ---------- Realtidsbeskyttelse ----------
        // Et fund lægges i karantæne, hvis det er slået til – ellers vises det.
        private void GuardFound(Threat t, string where)
        {
            // The record is built once. It goes to History either after a successful
            // auto-quarantine or on the fallback path below, never on both.
            var rec = new ScanRecord { When = System.DateTime.Now, Type = "Realtid: " + where, Files = 1 };
            rec.Threats.Add(t);
            // Only virus hits are moved automatically. Suspicious hits always fall through to the
            // visible-result path.
            if (t.Kind == Kind.Virus && Settings.AutoQuarantine)
            {
                try
                {
                    Quarantine.Add(t);
                    History.Add(rec);
                    tray.ShowBalloonTip(6000, "CoreShield satte en fil i karantæne", t.Name + "\n" + Path.GetFileName(t.Path), ToolTipIcon.Warning);
                    // Only the page currently shown is refreshed. Other pages get their data when
                    // they are next filled.
                    if (page == "Karantæne") FillQuarantine();
                    if (page == "Oversigt") FillOverview();
                    return;
                }
                catch (Exception)
                {
                    // kunne ikke flyttes: vis fundet i stedet
                }
            }
            // Reached when auto-quarantine is off, when the hit is not a virus, or when
            // Quarantine.Add threw. The hit is then added to open and results like a scan result.
            History.Add(rec);
            open.Add(t);
            AddResult(t);
            bQuarantine.Enabled = true;
            tray.ShowBalloonTip(6000, "CoreShield fandt en " + t.KindText.ToLowerInvariant() + " fil", t.Name + "\n" + Path.GetFileName(t.Path), ToolTipIcon.Warning);
            if (page == "Oversigt") FillOverview();
        }

        // ---------- Karantæne ----------
        private void FillQuarantine()
        {
            // qItems keeps the listed entries. Each row also holds its QItem in Tag for QAction.
            qItems = Quarantine.List();
            qList.Items.Clear();
            foreach (var q in qItems)
                qList.Items.Add(new ListViewItem(new[] { q.Path, q.Name, q.When.ToString("dd-MM-yyyy HH:mm") }) { Tag = q });
            status.Text = qItems.Count == 0 ? "Karantænen er tom." : qItems.Count + " filer i karantæne";
        }

        /// <summary>
        /// Restores or deletes every selected quarantine entry after one confirmation for the whole
        /// selection.
        /// </summary>
        private void QAction(bool restore)
        {
            var sel = qList.SelectedItems.Cast<ListViewItem>().Select(i => (QItem)i.Tag).ToList();
            if (sel.Count == 0) { status.Text = "Vælg en eller flere filer først."; return; }
            var msg = restore ? "Gendan " + sel.Count + " fil(er)? De kan være skadelige."
                              : "Slet " + sel.Count + " fil(er) permanent? Det kan ikke fortrydes.";
            if (MessageBox.Show(this, msg, "CoreShield", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            foreach (var q in sel)
            {
                // Each entry is handled separately: an error shows its own message box, and the
                // loop then continues with the next entry.
                try { if (restore) Quarantine.Restore(q); else Quarantine.Delete(q); }
                catch (Exception ex) { MessageBox.Show(this, Path.GetFileName(q.Path) + ": " + ex.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            // The list is rebuilt from Quarantine.List(), so it reflects whatever actually
            // succeeded.
            FillQuarantine();
        }

        // ---------- Beskyttelse, indstillinger, historik ----------
        private void FillProtection()
        {
            // filling stays true while the controls are set from Settings, so any handler that
            // tests it can tell these changes from user edits. It is lowered before FillRansom
            // runs.
            filling = true;
            cRealtime.Checked = Settings.Realtime;
            cUsb.Checked = Settings.Usb;
            cAuto.Checked = Settings.AutoQuarantine;
            // An unknown Schedule value makes IndexOf return -1, which Math.Max turns into index
            // 0, "fra".
            planBox.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "fra", "dagligt", "ugentligt" }, Settings.Schedule));
            // The hour is clamped into the 24 entries, so 30 selects 23 and -1 selects 0.
            hourBox.SelectedIndex = Math.Max(0, Math.Min(23, Settings.ScheduleHour));
            // Each watched folder becomes its own line of the form "key:  value".
            watchList.Text = string.Join("\n", Guard.Folders().Select(kv => kv.Key + ":  " + kv.Value));
            filling = false;
            FillRansom();
        }

        private void FillSettings()
        {
            filling = true;
            cStartup.Checked = Settings.StartWithWindows;
            cTray.Checked = Settings.Tray;
            cBeat.Checked = Settings.Heartbeat;
            cShare.Checked = Settings.Community;
            filling = false;
        }

        // ---------- Autostart ----------
        private void FillAutostart(bool force)
        {
            // Skips the reload if one is already running, if Offline is set, or if the last load
            // was under two minutes ago and force is false. For example, a reload one minute after
            // the last one only runs when force is true.
            if (aLoading || Offline || (!force && (DateTime.Now - aLoaded).TotalMinutes < 2)) return;
            aLoading = true;
            aNote.Text = "Tjekker programmerne …";
            Task.Run(() => Autostart.List())
                .ContinueWith(t =>
                {
                    // aLoaded is also stamped on failure, so a failed read is not retried within
                    // two minutes unless forced.
                    aLoading = false; aLoaded = DateTime.Now;
                    if (t.IsFaulted) { aNote.Text = "Kunne ikke læse autostart: " + t.Exception.GetBaseException().Message; return; }
                    // Runs on the UI thread because of the context captured when FillAutostart was
                    // called.
                    ShowAutostart(t.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ShowAutostart(List<StartItem> items)
        {
            aList.Items.Clear();
            foreach (var it in items)
            {
                // Column order is Name, Publisher, Status, Where, Verdict. SetStart relies on
                // Status being sub-item 2. The full command is shown as the tooltip.
                var row = new ListViewItem(new[] { it.Name, it.Publisher, it.Status, it.Where, it.Verdict })
                { Tag = it, ToolTipText = it.Command };
                Tint(row);
                aList.Items.Add(row);
            }
            StartSummary();
            StartButtons();
            if (page == "Autostart") status.Text = "Hold musen over et program for at se hele kommandoen. Højreklik for flere valg.";
        }

        /// <summary>
        /// Picks the row colour from the item in Tag.
        /// </summary>
        private static void Tint(ListViewItem it)
        {
            var i = (StartItem)it.Tag;
            // A disabled program is always muted, whatever its Level. Otherwise Level 2 is
            // coloured as an error, 1 as a warning, and anything else as normal text.
            it.ForeColor = !i.Enabled ? Theme.Muted : i.Level == 2 ? Theme.Err : i.Level == 1 ? Theme.Warn : Theme.Text;
        }

        private void StartSummary()
        {
            // Counts are taken from the rows themselves, so the summary follows any change
            // SetStart made to an item.
            var all = aList.Items.Cast<ListViewItem>().Select(x => (StartItem)x.Tag).ToList();
            var on = all.Count(i => i.Enabled);
            // Only enabled items with a Level above 0 count as worth checking. For example, six
            // programs with four enabled and one of them at Level 1 give "6 programmer · 4
            // aktiveret · 1 bør tjekkes".
            var watch = all.Count(i => i.Enabled && i.Level > 0);
            aNote.Text = all.Count + " programmer · " + on + " aktiveret · " + (watch == 0 ? "intet at bemærke" : watch + " bør tjekkes");
        }

        private void StartButtons()
        {
            // With nothing selected, both buttons are disabled.
            var i = aList.SelectedItems.Count == 0 ? null : (StartItem)aList.SelectedItems[0].Tag;
            aOn.Enabled = i != null && !i.Enabled;
            aOff.Enabled = i != null && i.Enabled;
        }

        /// <summary>
        /// Enables or disables the selected startup program, with a second, elevated attempt when
        /// the first one is denied access.
        /// </summary>
        private void SetStart(bool on)
        {
            if (aList.SelectedItems.Count == 0) { status.Text = "Vælg et program først."; return; }
            var row = aList.SelectedItems[0];
            var it = (StartItem)row.Tag;
            // Asking for the state the item already has does nothing.
            if (it.Enabled == on) return;
            try { Autostart.SetEnabled(it, on); }
            catch (UnauthorizedAccessException)
            {
                // Kører for alle brugere på pc'en – det kræver administrator
                if (MessageBox.Show(this, it.Name + " starter for alle brugere på pc'en, så det kræver administrator at " +
                    (on ? "aktivere" : "deaktivere") + " den.\n\nVil du fortsætte? Windows spørger om lov.",
                    "CoreShield", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                // Elevated returning false means the elevated attempt was cancelled. As with every
                // other exit in these catch blocks, the method returns before the row is touched.
                try { if (!Autostart.Elevated(it, on)) { status.Text = "Annulleret – intet er ændret."; return; } }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // These UI updates run only after a direct or elevated change succeeded. They read
            // it.Status and it.Enabled as they are after the change.
            row.SubItems[2].Text = it.Status;
            Tint(row);
            StartButtons();
            StartSummary();
            status.Text = it.Name + (on ? " starter igen med Windows" : " starter ikke længere med Windows") + " – fra næste gang, du logger på.";
        }

        private void ShowStartFile()
        {
            if (aList.SelectedItems.Count == 0) return;
            var it = (StartItem)aList.SelectedItems[0].Tag;
            if (File.Exists(it.File)) Process.Start("explorer.exe", "/select,\"" + it.File + "\"");
            else status.Text = "Filen findes ikke: " + it.File;
        }

        // ---------- Sikkerhedstjek ----------
        private void FillChecks(bool force)
        {
            // Same guard as FillAutostart: no overlapping runs, nothing when Offline, and at most
            // one unforced run every two minutes.
            if (cLoading || Offline || (!force && (DateTime.Now - cLoaded).TotalMinutes < 2)) return;
            cLoading = true;
            checkSummary.Text = "Tjekker Windows …";
            Task.Run(() => Hardening.Run())
                .ContinueWith(t =>
                {
                    cLoading = false; cLoaded = DateTime.Now;
                    // On failure the cards keep their previous content; only the summary text
                    // changes.
                    if (t.IsFaulted) { checkSummary.Text = "Kunne ikke tjekke Windows."; return; }
                    ShowChecks(t.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ShowChecks(List<SecCheck> list)
        {
            // Siden fyldes mange gange – det gamle ikon frigives, ellers vokser
            // forbruget af grafikressourcer for hvert tjek.
            int s = fUi.Height + 17;
            foreach (var c in list)
            {
                CheckCard card;
                // Only checks whose Key has a card in checkCards are drawn. Any other keys are
                // skipped, though they still count in the summary below.
                if (!checkCards.TryGetValue(c.Key, out card)) continue;
                card.Check = c;
                // Advice is shown in the warning colour and Warn in the error colour; any other
                // state is muted.
                var col = c.State == Sev.Ok ? Theme.Ok : c.State == Sev.Advice ? Theme.Warn : c.State == Sev.Warn ? Theme.Err : Theme.Muted;
                var old = card.Icon.Image;
                card.Icon.Image = Icons.Badge(c.State == Sev.Ok ? "ok" : c.State == Sev.Advice ? "warn" : c.State == Sev.Warn ? "bad" : "info", s, col, Theme.Tint);
                // The old image is disposed only after the new one has been assigned, so the
                // PictureBox never holds a disposed image.
                if (old != null) old.Dispose();
                card.Text.Text = c.Text;
                card.Fix.Visible = c.Fix != null;
                // A FixLabel of exactly "Ret" gets the primary button style; any other label gets
                // the flat style.
                if (c.Fix != null) { card.Fix.Text = c.FixLabel; card.Fix.Style = c.FixLabel == "Ret" ? Btn.Look.Primary : Btn.Look.Flat; card.Fix.Invalidate(); }
            }
            var ok = list.Count(c => c.State == Sev.Ok);
            // Info checks are left out of the total. For example, 6 Ok and 3 Advice give "6 af 9 i
            // orden" in the warning colour, because ok < rest and no check is Warn.
            var rest = list.Count(c => c.State != Sev.Info);
            checkSummary.Text = ok + " af " + rest + " i orden";
            checkSummary.ForeColor = list.Any(c => c.State == Sev.Warn) ? Theme.Err : ok < rest ? Theme.Warn : Theme.Ok;
        }

        // ---------- Realtidsbeskyttelsen starter og stopper efter de gemte valg ----------
        private void ApplyGuard()
        {
            // Real-time scanning runs only when Pro.Active and Settings.Realtime are both true.
            // Start and Stop are only called when the state actually has to change.
            var want = Pro.Active && Settings.Realtime;
            if (want && !guard.Running) guard.Start();
            else if (!want && guard.Running) guard.Stop();
            ApplyMail();
            ApplyWeb();
            ApplyCam();
            ApplyRansom();
            // Oversigten og statusfarven skal vise det nye med det samme
            tray.Visible = guard.Running || mailWatch.Running || webWatch.Running || ransom.Running || StartHidden || Settings.Tray;
            if (page == "Oversigt") FillOverview();
        }

        private void FillHistory()
        {
            hItems = History.Load();
            hList.Items.Clear();
            foreach (var s in hItems)
            {
                // The last column shows at most the first three distinct threat names, or "Ingen"
                // when there are none.
                var it = new ListViewItem(new[] { s.When.ToString("dd-MM-yyyy HH:mm"), s.Type, s.Files.ToString("N0"),
                    s.Threats.Count == 0 ? "Ingen" : string.Join(", ", s.Threats.Select(t => t.Name).Distinct().Take(3)) + (s.Threats.Count > 3 ? " …" : "") }) { Tag = s };
                it.ForeColor = s.Threats.Count > 0 ? Theme.Err : Theme.Text;
                hList.Items.Add(it);
            }
            status.Text = hItems.Count + " scanninger gemt";
        }

        private void SaveReport()
        {
            if (hList.SelectedItems.Count == 0) { status.Text = "Vælg en scanning først."; return; }
            var s = (ScanRecord)hList.SelectedItems[0].Tag;
            // The suggested file name comes from the scan time in year-month-day-hourminute order.
            using (var sf = new SaveFileDialog { Filter = "Tekstfil (*.txt)|*.txt", FileName = "CoreShield-rapport-" + s.When.ToString("yyyy-MM-dd-HHmm") })
            {
                if (sf.ShowDialog(this) != DialogResult.OK) return;
                // UTF8Encoding(true) writes a byte order mark, so editors read the Danish letters
                // in the report as UTF-8.
                File.WriteAllText(sf.FileName, s.Report(), new System.Text.UTF8Encoding(true));
                status.Text = "Rapporten er gemt.";
            }
        }

        // ---------- Opdateringer ----------
        private void UpdateDefs(bool manual)
        {
            // Automatic runs stay silent while loading and on failure. Only a manual request
            // reports progress and errors.
            if (manual) status.Text = "Henter virusdefinitioner …";
            Task.Run(() => Defs.Update())
                .ContinueWith(t =>
                {
                    if (t.IsFaulted) { if (manual) status.Text = "Kunne ikke hente virusdefinitioner. Tjek din internetforbindelse."; return; }
                    // In an automatic run, a message appears only when new definitions were
                    // actually fetched, i.e. when Update returned true.
                    if (manual || t.Result) status.Text = t.Result ? "Nye virusdefinitioner: " + Defs.Date + " (" + Defs.Count.ToString("N0") + " kendte trusler)."
                                                                   : "Du har de nyeste virusdefinitioner (" + Defs.Date + ").";
                    if (page == "Oversigt") FillOverview();   // vis den nye status straks
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void CheckUpdate(bool manual)
        {
            if (manual) status.Text = "Søger efter opdateringer …";
            Task.Run(() => Updater.Check())
                .ContinueWith(t =>
                {
                    if (t.IsFaulted) { if (manual) status.Text = "Kunne ikke søge efter opdateringer. Tjek din internetforbindelse."; return; }
                    // The found release is kept for RunUpdate, which reads its version, hash and
                    // download URL.
                    release = t.Result;
                    // A newer release is announced in the bar even in an automatic run. "Up to
                    // date" is only reported when requested manually.
                    if (release != null) ShowUpdate("CoreShield " + release.Version + " er klar – du har " + Program.Version + ".");
                    else if (manual) status.Text = "Du har den nyeste version (" + Program.Version + ").";
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void ShowUpdate(string text)
        {
            updateText.Text = text;
            // Re-enables both buttons, which RunUpdate disables while downloading. This also makes
            // ShowUpdate the way back after a failed download.
            updateNow.Enabled = updateLater.Enabled = true;
            updateBar.Visible = true;
        }

        /// <summary>
        /// Needs a non-null release, which only CheckUpdate sets.
        /// </summary>
        private void RunUpdate()
        {
            // When Updater.Installed is false, the download page opens in the browser instead and
            // nothing is downloaded here.
            if (!Updater.Installed) { OpenUrl("https://www.dranonia.example/coreshield-download.html"); return; }
            updateNow.Enabled = updateLater.Enabled = false;
            updateText.Text = "Henter version " + release.Version + " …";
            var web = new System.Net.WebClient();
            var path = Updater.Target(release);
            // WebClient raises these events through the synchronization context captured when the
            // download starts, so started from the UI thread they may set updateText directly.
            web.DownloadProgressChanged += (_, e) => updateText.Text = "Henter version " + release.Version + " … " + e.ProgressPercentage + " %";
            web.DownloadFileCompleted += (_, e) =>
            {
                // The client is disposed in the completion handler, because the download is still
                // running when RunUpdate returns.
                web.Dispose();
                if (e.Error != null) { ShowUpdate("Opdateringen kunne ikke hentes. Prøv igen."); return; }
                // If Updater.Matches returns false for the file and release.Sha, the file is
                // deleted and the bar is offered again instead of installing.
                if (!Updater.Matches(path, release.Sha)) { File.Delete(path); ShowUpdate("Den hentede fil var ikke i orden, så den er ikke installeret. Prøv igen."); return; }
                updateText.Text = "Installerer – CoreShield lukker og starter igen af sig selv …";
                Updater.Install(path);
                // exiting is set before Application.Exit, so closing code that tests it can tell
                // this exit from a normal close.
                exiting = true; Application.Exit();
            };
            web.DownloadFileAsync(new Uri(Updater.Url(release)), path);
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            // Any failure is shown in a message box.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "CoreShield"); }
        }

        // ---------- Skærmbilleder til teksten ----------
        public void Shot(string path)
        {
            // Draws the whole form at its current size into a bitmap and saves it to path.
            using (var bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(path);
            }
            // Notér, om den viste side ruller, så skærmbillederne kan tjekkes.
            var p = pages.Values.FirstOrDefault(c => c.Visible);
            // For a Scroller the measurement uses its Body. For other pages the page itself is
            // used if it is a ScrollableControl.
            var body = p is Scroller ? ((Scroller)p).Body : p as ScrollableControl;
            // Appends one tab-separated line to rulle.txt next to the image: the file name without
            // extension, "rulle" or "ok", the client height, and the height of the content.
            if (body != null)
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "rulle.txt"),
                    Path.GetFileNameWithoutExtension(path) + "\t" +
                    (body.HorizontalScroll.Visible || (body.VerticalScroll.Visible && !(p is Scroller)) ? "rulle" : "ok") +
                    "\t" + body.ClientSize.Height + "\t" + body.DisplayRectangle.Height + "\r\n");
        }

        // ---------- Til billederne af programmet: alle sider med stof på ----------
        public void DemoResults()
        {
            // Replaces any real results with three sample threats and a matching lastScan.
            // DemoClear relies on lastScan having been set here.
            results.Items.Clear(); open.Clear();
            var demo = new[]
            {
                new Threat { Path = @"C:\Users\Bruger\Downloads\faktura_2026.pdf.exe", Name = "Dobbelt filtype: ligner .pdf, men er .exe", Kind = Kind.Suspicious },
                new Threat { Path = @"C:\Users\Bruger\Downloads\setup_crack.exe", Name = "AgentTesla", Sha = new string('a', 64), Kind = Kind.Virus },
                new Threat { Path = @"C:\Users\Bruger\Desktop\eicar.com", Name = "EICAR-testfil (ufarlig)", Kind = Kind.Virus },
            };
            // AddResult checks the two Virus samples and leaves the Suspicious one unchecked.
            foreach (var t in demo) { AddResult(t); open.Add(t); }
            bQuarantine.Enabled = true;
            scanHead.Text = "Scanningen er færdig. 18.412 filer · 3 fund";
            lastScan = new ScanRecord { When = DateTime.Now, Type = "Hurtig scanning", Files = 18412 };
            lastScan.Threats.AddRange(demo);
        }

        /// <summary>
        /// Rydder fundene, så billederne viser en pc uden fund.
        /// </summary>
        public void DemoClear()
        {
            // Needs lastScan to be non-null, as DemoResults leaves it.
            open.Clear(); results.Items.Clear(); lastScan.Threats.Clear();
            winSecurity = "Microsoft Defender Antivirus: slået til";
        }

        public void DemoChecks()
        {
            // With MaxValue, Now minus the last load time is negative and so always under two
            // minutes. Unforced FillAutostart and FillChecks calls then return early, while forced
            // ones still load.
            aLoaded = cLoaded = DateTime.MaxValue;        // billeddemoen må ikke overskrives af en rigtig indlæsning
            ShowAutostart(new List<StartItem>
            {
                new StartItem { Name = "Updater", Where = "Register (bruger)",
                    Command = @"C:\Users\Bruger\AppData\Roaming\upd\svchost.exe", File = "x", Company = "Microsoft Corporation",
                    Threat = new Threat { Name = "Udgiver sig for Windows-filen svchost.exe, men ligger uden for Windows-mappen", Kind = Kind.Suspicious } },
                new StartItem { Name = "GameHelper", Where = "Opstart-mappe (bruger)", Command = @"C:\Tools\helper.exe", File = "x", Company = "Helper Tools" },
                new StartItem { Name = "Microsoft Teams", Where = "Store-app", Command = "msteams_autostarter.exe", File = "x", Signed = true, Signer = "Microsoft", PackageKey = "x" },
                new StartItem { Name = "OneDrive", Where = "Register (bruger)", Command = "OneDrive.exe /background", File = "x", Signed = true, Signer = "Microsoft Corporation" },
                new StartItem { Name = "SecurityHealth", Where = "Register (alle)", Command = "SecurityHealthSystray.exe", File = "x", Windows = true },
                new StartItem { Name = "Spotify", Where = "Register (bruger)", Command = "Spotify.exe /minimized", File = "x", Signed = true, Signer = "Spotify AB", Enabled = false },
            });
            // mk builds a check whose Fix is an empty action whenever a label is given, so the
            // card shows a Fix button with that label.
            Func<string, int, string, string, SecCheck> mk = (k, st, text, fix) =>
                new SecCheck { Key = k, State = st, Text = text, FixLabel = fix, Fix = fix == null ? null : (Action)(() => { }) };
            // The keys must match checkCards entries, because ShowChecks skips any key without a
            // card.
            ShowChecks(new List<SecCheck>
            {
                mk("av", Sev.Ok, "Microsoft Defender Antivirus er slået til.", null),
                mk("fw", Sev.Ok, "Windows Firewall er slået til for både private og offentlige netværk.", null),
                mk("wu", Sev.Advice, "Sidste opdatering blev installeret 12. september 2026 (53 dage siden). Søg efter opdateringer.", "Åbn"),
                mk("uac", Sev.Ok, "Slået til: Windows spørger, før et program får administratorrettigheder.", null),
                mk("crypt", Sev.Advice, "C: er ikke krypteret. Slå BitLocker til, så en stjålet pc ikke afslører dine filer.", "Åbn"),
                mk("ss", Sev.Ok, "Slået til: Windows advarer, før du starter ukendte programmer fra internettet.", null),
                mk("ext", Sev.Advice, "Stifinder skjuler filtypenavne: \"faktura.pdf.exe\" vises som \"faktura.pdf\". CoreShield kan rette det.", "Ret"),
                mk("rdp", Sev.Ok, "Slået fra: ingen kan logge på pc'en over netværket.", null),
                mk("logon", Sev.Ok, "Windows beder om adgangskode, PIN eller Windows Hello, når du logger på.", null),
            });
        }

        public void DemoGuard(bool on)
        {
            // Starts or stops real-time scanning directly, without looking at Pro.Active or
            // Settings.Realtime.
            if (on) guard.Start(); else guard.Stop();
        }

        /// <summary>
        /// True when the packet carries any Warning text.
        /// </summary>
        private static bool HasWarning(Packet x)
        {
            return x.Warning != null;
        }

        private static long PacketLength(Packet x)
        {
            return x.Length;
        }

        /// <summary>
        /// Emits the same packet twice, once under its source and once under its destination.
        /// Grouping by PairKey therefore puts each packet under both endpoints.
        /// </summary>
        private static IEnumerable<Pair<string, Packet>> BothEnds(Packet p)
        {
            return new[] { new Pair<string, Packet>(p.Src, p), new Pair<string, Packet>(p.Dst, p) };
        }

        /// <summary>
        /// Returns the endpoint string that BothEnds stored in A.
        /// </summary>
        private static string PairKey(Pair<string, Packet> x)
        {
            return x.A;
        }
    }
}
