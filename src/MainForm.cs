/*
 * Builds and runs the e-mail page of the main window, which handles one-off checks of a single
 * mail and the background watch of configured mail accounts. A one-off check can start from the
 * picker button, from a drag onto the page, or from CheckMailFile. Each one runs its check on a
 * worker task, and ShowMailCheck shows the resulting report back on the UI thread. Watch results
 * arrive through the mailWatch events, which MailFound turns into stored events and a tray
 * balloon. FillMail copies settings, accounts and stored events into the page, using the shared
 * filling flag so that its own writes to the toggles are not taken as user changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    internal partial class MainForm : Form
    {
        // ------------------------------------------------------------------ E-mail

        private void BuildMailPage()
        {
            // Controls are stacked top to bottom with no wrapping and scroll when taller than the
            // page, so every setting block keeps the full width.
            var panel = Page("E-mail", new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 0, 20, 0) });

            var check = Wide(new Btn("Vælg e-mail …", Btn.Look.Primary), 140);
            check.Click += (s, e) => PickMail();
            var mailRow = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Panel, Margin = new Padding(0, 10, 0, 0), WrapContents = false };
            mailRow.Controls.Add(check);
            mailRow.Controls.Add(new Label { Text = "eller træk en .eml- eller .msg-fil herind", AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(4, 9, 0, 0) });
            panel.Controls.Add(Setting(null, "mail", "Tjek en e-mail",
                "CoreShield scanner de vedhæftede filer – også inde i zip – og tjekker afsender, links og tekst for phishing. Gem mailen fra Outlook (Filer → Gem som) eller træk den til skrivebordet først. Gratis.",
                mailRow));

            mWatch = new Toggle();
            var accRow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Theme.Panel, Margin = new Padding(0, 8, 0, 0), WrapContents = false };
            mAccounts = new Label { AutoSize = true, MaximumSize = new Size(634, 0), ForeColor = Theme.Text, UseMnemonic = false };
            var accBtns = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Panel, Margin = new Padding(0, 8, 0, 0), WrapContents = false };
            var addAcc = Wide(new Btn("Tilføj konto …", Btn.Look.Plain), 130);
            addAcc.Click += (s, e) => AddMailAccount();
            var delAcc = Wide(new Btn("Fjern konto …", Btn.Look.Plain), 130);
            delAcc.Click += (s, e) => RemoveMailAccount();
            var checkNow = Wide(new Btn("Tjek nu", Btn.Look.Plain), 90);
            // Checking the inbox by hand needs Pro and at least one saved account. The move
            // setting is copied into the watcher before CheckNow so that this check uses the
            // current value.
            checkNow.Click += (s, e) =>
            {
                if (!Pro.Active)
                {
                    ProNeeded();
                    return;
                }
                if (MailAccounts.Load().Count == 0)
                {
                    status.Text = "Tilføj en mailkonto først.";
                    return;
                }
                status.Text = "Tjekker indbakken …";
                mailWatch.Move = Settings.MailMove;
                mailWatch.CheckNow();
            };
            accBtns.Controls.AddRange(new Control[] { addAcc, delAcc, checkNow });
            accRow.Controls.Add(mAccounts);
            accRow.Controls.Add(accBtns);
            panel.Controls.Add(Setting(mWatch, "inbox", "Overvåg indbakken",
                "CoreShield tjekker nye mails i dine mailkonti hvert 3. minut og giver besked ved virus eller phishing. Mails bliver ikke markeret som læst. Gmail, iCloud, Yahoo og de fleste danske webhoteller virker med en app-adgangskode.",
                accRow));

            mMove = new Toggle();
            panel.Controls.Add(Setting(mMove, "quarantine", "Flyt farlige mails",
                "Mails med virus eller tydelig phishing flyttes til mappen \"CoreShield karantæne\" i din mailkonto, så du ikke kommer til at åbne dem. Du kan altid flytte dem tilbage.", null));

            mOutlook = new Toggle();
            panel.Controls.Add(Setting(mOutlook, "scan", "Outlook-vedhæftninger",
                "Scanner vedhæftede filer, så snart du åbner dem fra Outlook – sammen med realtidsbeskyttelsen. Det nye Outlook gemmer dem i Overførsler, som realtidsbeskyttelsen også holder øje med.", null));

            // The note wraps at the page width W. FillMail fills in its text, choosing one of
            // three messages from the Pro state, the watcher state and the account count.
            mProNote = new Label { AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, UseMnemonic = false, Margin = new Padding(2, 0, 0, 10) };
            panel.Controls.Add(mProNote);

            panel.Controls.Add(new Label { Text = "Seneste fund i indbakken", Font = fHead, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 4, 0, 8) });
            // Each row's Tag holds its MailEvent, which the double-click handler below reads back.
            mList = List(new[] { "Tidspunkt", "Konto", "Fra", "Emne", "Vurdering" }, new[] { 120, 150, 160, 190, 120 });
            mList.Dock = DockStyle.Fill;
            // A double-click opens the full saved report when one exists. For older or report-less
            // events it falls back to a message box built from the event's own fields.
            mList.DoubleClick += (s, e) =>
            {
                if (mList.SelectedItems.Count == 0) return;
                var ev = (MailEvent)mList.SelectedItems[0].Tag;
                var rep = ev.LoadReport();
                if (rep != null)
                    using (var f = MailReportForm(rep)) f.ShowDialog(this);
                else
                    MessageBox.Show(this, ev.Verdict + ": " + ev.Summary + "\n\nFra: " + ev.From + "\nEmne: " + ev.Subject + "\nKonto: " + ev.Account + (ev.Moved ? "\n\nMailen er flyttet til mappen \"CoreShield karantæne\"." : ""),
                        "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            panel.Controls.Add(new Card { Size = new Size(W, 210), Padding = new Padding(10, 8, 10, 10), Margin = new Padding(0, 0, 0, 16), Controls = { mList } });

            // All three toggles share one handler. It returns at once while filling is set, so
            // FillMail's programmatic writes never reach the settings or the guard.
            foreach (var t in new[] { mWatch, mMove, mOutlook })
                t.CheckedChanged += (s, e) =>
                {
                    if (filling)
                        return;
                    // Without Pro the switch is turned back off under filling, so the reset does
                    // not re-enter this handler, and then the upgrade prompt is shown.
                    if (!Pro.Active)
                    {
                        filling = true;
                        t.Checked = false;
                        filling = false;
                        ProNeeded();
                        return;
                    }
                    if (t == mWatch) Settings.MailWatch = t.Checked;
                    if (t == mMove) Settings.MailMove = t.Checked;
                    // The guard is stopped when it is running so that the new attachment setting
                    // takes effect on the next ApplyGuard call.
                    if (t == mOutlook)
                    {
                        Settings.OutlookAttachments = t.Checked;
                        if (guard.Running) guard.Stop();
                    }
                    ApplyGuard();
                    FillMail();
                };

            // Called after all controls have been added, because Droppable only wires controls
            // that already exist at the time of the call.
            Droppable(panel);

            // Watcher events may come from another thread, so each handler goes through NetInvoke
            // before it touches the form.
            mailWatch.Found += (a, r, moved) => NetInvoke(() => MailFound(a, r, moved));
            // After each watch pass the page is refreshed only when it is the visible page.
            mailWatch.Checked += () => NetInvoke(() => { if (page == "E-mail") FillMail(); });
            // The watcher lives as long as the form and is disposed when the form closes.
            FormClosed += (s, e) => mailWatch.Dispose();
        }

        /// <summary>
        /// Drag handlers are wired on the control and, recursively, on every child. Without the
        /// recursion, a drop onto a label or button inside the page would be refused.
        /// </summary>
        private void Droppable(Control c)
        {
            c.AllowDrop = true;
            c.DragEnter += (s, e) =>
            {
                // Dragged items are accepted either as real file paths or as the virtual-file
                // format that mail clients use when a message has not yet been saved to disk.
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent("FileGroupDescriptorW")
                    ? DragDropEffects.Copy : DragDropEffects.None;
            };
            c.DragDrop += (s, e) => MailDrop(e.Data);
            foreach (Control x in c.Controls)
                Droppable(x);
        }

        /// <summary>
        /// A real file path wins, and only the first dropped file is checked. Failing that, the
        /// in-memory message contents are read.
        /// </summary>
        private void MailDrop(IDataObject data)
        {
            var files = data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
            {
                CheckMailFile(files[0]);
                return;
            }
            try
            {
                // Any exception while reading the virtual contents is swallowed so that control
                // reaches the help message below.
                var ms = data.GetData("FileContents") as MemoryStream;
                if (ms != null && ms.Length > 0)
                {
                    // The bytes are copied out before the task starts, and "mail" is passed as the
                    // name for the parsed message.
                    ShowMailCheck(Task.Run(() => MailCheck.Check(Mail.Read(ms.ToArray(), "mail"))));
                    return;
                }
            }
            catch
            {
                // fald igennem til besked nedenfor
            }
            MessageBox.Show(this, "Outlook gav ikke mailen fra sig. Træk den til skrivebordet først (eller vælg Filer → Gem som), og træk så filen herind.",
                "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void PickMail()
        {
            using (var ofd = new OpenFileDialog
            {
                Filter = "E-mails (*.eml;*.msg)|*.eml;*.msg|Alle filer (*.*)|*.*",
                Title = "Vælg en e-mail"
            })
                if (ofd.ShowDialog(this) == DialogResult.OK)
                    CheckMailFile(ofd.FileName);
        }

        /// <summary>
        /// Switches to the e-mail page first, so the status text and report appear in context even
        /// when the check is started from elsewhere.
        /// </summary>
        public void CheckMailFile(string path)
        {
            if (page != "E-mail") Go("E-mail");
            ShowMailCheck(Task.Run(() => MailCheck.CheckFile(path)));
        }

        /// <summary>
        /// Must be called on the UI thread. The continuation is scheduled on that thread's
        /// synchronization context, so it can safely set the status and open the report dialog.
        /// </summary>
        private void ShowMailCheck(Task<MailReport> t)
        {
            status.Text = "Tjekker mailen …";
            t.ContinueWith(x =>
            {
                // On failure the innermost exception's message is shown and the status line is
                // cleared.
                if (x.IsFaulted)
                {
                    status.Text = "";
                    MessageBox.Show(this, "Mailen kunne ikke læses: " + x.Exception.GetBaseException().Message,
                        "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var rep = x.Result;
                // Example: a VerdictText of "Farlig" turns into a status line that ends in
                // "farlig.".
                status.Text = "Mailen er tjekket: " + rep.VerdictText.ToLowerInvariant() + ".";
                using (var f = MailReportForm(rep)) f.ShowDialog(this);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ProNeeded()
        {
            if (MessageBox.Show(this,
                    "Overvågning af indbakken, flytning af farlige mails og scanning af Outlook-vedhæftninger kræver CoreShield Pro.\n\n" +
                    "\"Tjek en e-mail\" er gratis. Vil du se, hvad Pro koster?",
                    "CoreShield Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenUrl("https://www.vendor.example/coreshield.html#pro");
        }

        /// <summary>
        /// The toggles show on only when Pro is active and the stored setting is true. A saved
        /// setting is therefore kept but shown as off once Pro lapses.
        /// </summary>
        private void FillMail()
        {
            filling = true;
            mWatch.Checked = Pro.Active && Settings.MailWatch;
            mMove.Checked = Pro.Active && Settings.MailMove;
            mOutlook.Checked = Pro.Active && Settings.OutlookAttachments;
            filling = false;
            var accs = MailAccounts.Load();
            // Each account line shows its last status, or a placeholder when the status is empty.
            // The check time is added only when it is set.
            mAccounts.Text = accs.Count == 0
                ? "Ingen mailkonti endnu."
                : string.Join("\n", accs.Select(a => a.Email + "  –  " + (a.Status.Length > 0 ? a.Status : "ikke tjekket endnu") + (a.Checked > DateTime.MinValue ? " (" + a.Checked.ToString("dd-MM HH:mm") + ")" : "")));
            mProNote.Text = Pro.Active
                ? mailWatch.Running ? "Overvågningen kører – næste tjek inden for 3 minutter." : (accs.Count == 0 ? "Tilføj en mailkonto for at overvåge indbakken." : "Overvågningen er slået fra.")
                : "Overvågning, flytning og Outlook-vedhæftninger kræver CoreShield Pro. \"Tjek en e-mail\" er gratis.";

            mEvents = MailEvent.Load();
            mList.Items.Clear();
            // At most 200 events are listed. Those with the verdict "Farlig" are drawn in the
            // error colour and all others in the warning colour.
            foreach (var ev in mEvents.Take(200))
            {
                var it = new ListViewItem(new[] { ev.When.ToString("dd-MM-yyyy HH:mm"), ev.Account, ev.From, ev.Subject, ev.Verdict + (ev.Moved ? " · flyttet" : "") });
                it.Tag = ev;
                it.ForeColor = ev.Verdict == "Farlig" ? Theme.Err : Theme.Warn;
                mList.Items.Add(it);
            }
            // The status line is left alone while another operation holds cts, so that its
            // progress text is not overwritten.
            if (page == "E-mail" && cts == null)
                status.Text = mEvents.Count == 0 ? "Ingen fund i indbakken." : (mEvents.Count + " fund i indbakken.");
        }

        /// <summary>
        /// The watcher runs only when all three conditions hold. For example, with Pro and the
        /// watch setting on but zero accounts, want is false and a running watcher is stopped.
        /// </summary>
        private void ApplyMail()
        {
            bool want = Pro.Active && Settings.MailWatch && MailAccounts.Load().Count > 0;
            mailWatch.Move = Settings.MailMove;
            if (want && !mailWatch.Running) mailWatch.Start();
            else if (!want && mailWatch.Running) mailWatch.Stop();
        }

        /// <summary>
        /// The report is saved before the event is added, so the balloon click and a later
        /// double-click can both reload it.
        /// </summary>
        private void MailFound(MailAccount a, MailReport r, bool moved)
        {
            var ev = new MailEvent
            {
                When = DateTime.Now,
                Account = a.Email,
                From = r.From,
                Subject = r.Subject,
                Verdict = r.VerdictText,
                Summary = r.Summary,
                Moved = moved
            };
            ev.SaveReport(r); // så ballonen kan vise detaljerne bagefter
            MailEvent.Add(ev);
            // The event and the time are remembered for OpenBalloonMail, which treats a balloon
            // click as meaning this mail.
            balloonMail = ev;
            balloonMailAt = DateTime.Now;
            tray.ShowBalloonTip(8000,
                r.Verdict == MailVerdict.Bad ? "CoreShield fandt en farlig mail" : "CoreShield fandt en mistænkelig mail",
                r.Subject + "\n" + r.Summary + (moved ? "\nFlyttet til \"CoreShield karantæne\"." : "") + "\nKlik for at se, hvorfor.",
                r.Verdict == MailVerdict.Bad ? ToolTipIcon.Error : ToolTipIcon.Warning);
            if (page == "E-mail") FillMail();
        }

        /// <summary>
        /// One use only: the pending event is cleared first. It opens the report only within 30
        /// seconds of the balloon, so a balloon shown at 12:00:00 and clicked at 12:00:25 opens,
        /// while a click at 12:00:40 returns false.
        /// </summary>
        private bool OpenBalloonMail()
        {
            var ev = balloonMail;
            balloonMail = null;
            if (ev == null || DateTime.Now - balloonMailAt > TimeSpan.FromSeconds(30))
                return false;
            var rep = ev.LoadReport();
            if (rep == null)
                return false;
            ShowWindow();
            Go("E-mail");
            using (var f = MailReportForm(rep)) f.ShowDialog(this);
            return true;
        }

        /// <summary>
        /// Adding an account needs Pro.
        /// </summary>
        private void AddMailAccount()
        {
            if (!Pro.Active)
            {
                ProNeeded();
                return;
            }
            using (var f = new MailAccountForm(fUi, fHead))
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // Any saved account with the same address, compared without regard to case, is
                    // dropped first, so re-adding an address replaces its entry instead of
                    // duplicating it.
                    var list = MailAccounts.Load().Where(a => !a.Email.Equals(f.Account.Email, StringComparison.OrdinalIgnoreCase)).ToList();
                    list.Add(f.Account);
                    MailAccounts.Save(list);
                    // Adding an account also turns on the inbox watch, so ApplyGuard can start it
                    // and the first check runs at once.
                    if (!Settings.MailWatch)
                        Settings.MailWatch = true;
                    ApplyGuard();
                    mailWatch.CheckNow();
                    FillMail();
                    status.Text = f.Account.Email + " er tilføjet – de " + MailWatch.FirstRun + " nyeste mails tjekkes nu.";
                }
        }

        /// <summary>
        /// Removing an account needs no Pro, so accounts can still be removed after Pro lapses.
        /// </summary>
        private void RemoveMailAccount()
        {
            var accs = MailAccounts.Load();
            if (accs.Count == 0)
            {
                status.Text = "Der er ingen mailkonti at fjerne.";
                return;
            }
            using (var f = new Form
            {
                Text = "Fjern mailkonto",
                ClientSize = new Size(420, 150),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowIcon = false,
                ShowInTaskbar = false,
                BackColor = Theme.Bg,
                ForeColor = Theme.Text,
                Font = fUi,
                AutoScaleMode = AutoScaleMode.Dpi,
            })
            {
                // The list is filled from the loaded accounts and the first one is preselected, so
                // SelectedItem is never null when OK is pressed.
                var pick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 24), Width = 380, FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel, ForeColor = Theme.Text };
                pick.Items.AddRange(accs.Select(a => (object)a.Email).ToArray());
                pick.SelectedIndex = 0;
                var ok = new Button { Text = "Fjern", DialogResult = DialogResult.OK, Location = new Point(220, 90), Width = 86 };
                var cancel = new Button { Text = "Annullér", DialogResult = DialogResult.Cancel, Location = new Point(314, 90), Width = 86 };
                f.Controls.AddRange(new Control[] { pick, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    var email = (string)pick.SelectedItem;
                    // Every account whose address equals the chosen one is removed. ApplyGuard and
                    // FillMail then stop the watcher and update the page if no accounts remain.
                    MailAccounts.Save(accs.Where(a => a.Email != email).ToList());
                    ApplyGuard();
                    FillMail();
                    status.Text = email + " er fjernet. Adgangskoden er slettet fra pc'en.";
                }
            }
        }
    }
}
