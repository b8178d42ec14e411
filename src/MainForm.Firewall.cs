/*
 * Lists the programs that are using the network right now and lets the user block or allow one in
 * Windows Firewall. FillFw gets the programs from ProcessMap on a worker task and adds the paths
 * that Firewall.Blocked reports, so blocked programs stay listed even when they are not running,
 * and then rebuilds the list on the UI thread. SetBlocked makes the change through an elevated
 * Firewall call and then rescans. The fBusy flag keeps a scan and a change from overlapping, and
 * FwButtons recomputes both buttons from the selection and that flag after each step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    // Siden „Firewall" — hvilke programmer der bruger nettet, og en ren Windows-firewall-blokering af dem.
    internal partial class MainForm
    {
        private void BuildFwPage()
        {
            var p = Page<FlowLayoutPanel>("Firewall", new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(28, 0, 20, 0),
            });

            // FillFw sets this label's colour and text from whether the firewall is enabled.
            fState = new Label { AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, UseMnemonic = false, Margin = new Padding(0, 0, 0, 8) };
            p.Controls.Add(fState);

            fList = List(new[] { "Program", "Forbindelser", "Lytter", "Status" }, new[] { 220, 100, 70, 330 });
            fList.ShowItemToolTips = true;
            fList.SelectedIndexChanged += (s, e) => FwButtons();
            fList.Dock = DockStyle.Fill;
            p.Controls.Add(new Card { Size = new Size(W, 380), Padding = new Padding(10, 8, 10, 10), Margin = new Padding(0, 0, 0, 8), Controls = { fList } });

            var b = new FlowLayoutPanel { Width = W, Height = 44, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 8) };
            fBlock = Wide(new Btn("Blokér", Btn.Look.Primary), 110);
            fBlock.Click += (s, e) => SetBlocked(true);
            fAllow = Wide(new Btn("Tillad igen", Btn.Look.Plain), 120);
            fAllow.Click += (s, e) => SetBlocked(false);
            var again = Wide(new Btn("Opdatér", Btn.Look.Plain), 100);
            again.Click += (s, e) => FillFw();
            fNote = new Label { AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(4, 8, 0, 0), UseMnemonic = false };
            b.Controls.AddRange(new Control[] { fBlock, fAllow, again, fNote });
            p.Controls.Add(b);

            p.Controls.Add(new Label
            {
                Text = "Et blokeret program kan hverken sende eller modtage noget på nettet – heller ikke, når det startes igen. " +
                       "Programmer i Windows-mappen kan ikke blokeres. Windows beder om administrator-lov, hver gang du blokerer eller tillader et program.",
                AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted, Font = new System.Drawing.Font("Segoe UI", 8.25f),
                UseMnemonic = false, Margin = new Padding(2, 0, 0, 16),
            });
            // This runs once after the page is built, while nothing is selected, so both buttons
            // start disabled.
            FwButtons();
        }

        private NetProgram SelectedProgram() => fList.SelectedItems.Count > 0 ? fList.SelectedItems[0].Tag as NetProgram : null;

        private void FwButtons()
        {
            var p = SelectedProgram();
            // Blocking needs a selected program that has a known path, is not already blocked, and
            // for which Firewall.Refuse returns null; pathless processes, shown as system
            // processes, can never be blocked here.
            fBlock.Enabled = !fBusy && p != null && p.Path != null && !p.Blocked && Firewall.Refuse(p.Path) == null;
            // Allowing needs only a blocked selection, which includes blocked paths that have no
            // running process.
            fAllow.Enabled = !fBusy && p != null && p.Blocked;
        }

        private void FillFw()
        {
            // Unlike the maintenance page, there is no time throttle here; only a running scan or
            // change stops a refresh.
            if (fBusy) return;
            fBusy = true;
            fNote.Text = "Henter forbindelserne …";
            System.Threading.Tasks.Task.Run(() =>
            {
                var map = new ProcessMap();
                var progs = map.Programs();
                var blocked = Firewall.Blocked();
                foreach (var prog in progs) prog.Blocked = prog.Path != null && blocked.Contains(prog.Path);
                // The match ignores letter case, so a blocked path that differs from a running
                // program's path only in case does not add a second row.
                Func<string, bool> missing = path =>
                    !progs.Any(n => string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase));
                foreach (var path in blocked.Where(missing))
                    progs.Add(new NetProgram { Name = System.IO.Path.GetFileName(path), Path = path, Blocked = true });
                return Tuple.Create(progs, Firewall.Enabled());
            })
            .ContinueWith(t =>
            {
                fBusy = false;
                fList.Items.Clear();
                // After a failure the buttons are recomputed, and because the list is now empty,
                // both end up disabled.
                if (t.IsFaulted) { fNote.Text = "Kunne ikke hente forbindelserne: " + t.Exception.GetBaseException().Message; FwButtons(); return; }

                var fwOn = t.Result.Item2;
                // Only an explicit false shows the warning; any other result shows the normal
                // explanation.
                fState.ForeColor = fwOn == false ? Theme.Err : Theme.Muted;
                fState.Text = fwOn == false
                    ? "Windows Firewall er slået fra – blokeringer virker først, når den er slået til igen (Windows-sikkerhed → Firewall og netværksbeskyttelse)."
                    : "Programmer, der bruger nettet lige nu. Vælg et program, og klik Blokér for at lukke det ude.";

                // Blocked programs come first, then programs with a warning, then the rest by
                // connection count, so a warned program with 2 connections is listed before an
                // unwarned one with 38.
                foreach (var prog in t.Result.Item1
                    .OrderByDescending(n => n.Blocked).ThenByDescending(n => n.Warning != null).ThenByDescending(n => n.Connections))
                {
                    // The status text is chosen in order: blocked, then the program's own warning,
                    // then "system process" for a missing path, then the remote-address count with
                    // Danish plural (1 gives "adresse", 3 gives "adresser"), and finally
                    // local-only.
                    string status = prog.Blocked ? "Blokeret af CoreShield"
                        : prog.Warning ?? (prog.Path == null ? "Systemproces" : prog.Remote.Count > 0 ? "Taler med " + prog.Remote.Count + " adresse" + (prog.Remote.Count == 1 ? "" : "r") : "Kun lokalt");
                    // The tooltip shows the path, or the name when there is no path, plus at most
                    // eight remote addresses; with 21 addresses it shows the first eight followed
                    // by " …".
                    var li = new ListViewItem(new[] { prog.Name, prog.Connections.ToString(), prog.Listening.ToString(), status })
                    {
                        Tag = prog,
                        ToolTipText = (prog.Path ?? prog.Name) + (prog.Remote.Count > 0 ? "\n" + string.Join(", ", prog.Remote.Take(8)) + (prog.Remote.Count > 8 ? " …" : "") : ""),
                    };
                    li.ForeColor = prog.Blocked ? Theme.Muted : prog.Warning != null ? Theme.Err : Theme.Text;
                    fList.Items.Add(li);
                }
                // Blocked rows are counted separately, so the "bruger nettet" count covers only
                // unblocked programs.
                int shown = t.Result.Item1.Count(x => !x.Blocked), blockedN = t.Result.Item1.Count(x => x.Blocked);
                fNote.Text = shown + " programmer bruger nettet" + (blockedN > 0 ? " · " + blockedN + " blokeret" : "");
                FwButtons();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void SetBlocked(bool block)
        {
            var p = SelectedProgram();
            if (p == null || p.Path == null || fBusy) return;
            // Only blocking asks for confirmation and shows the full path; allowing goes straight
            // to the elevation prompt.
            if (block && MessageBox.Show(this, "Blokér " + p.Name + " i Windows Firewall?\n\n" + p.Path +
                "\n\nProgrammet kan så hverken sende eller modtage noget på nettet, til du klikker Tillad igen.",
                "CoreShield", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            fBusy = true; FwButtons();
            status.Text = (block ? "Blokerer " : "Tillader ") + p.Name + " – godkend i Windows' dialog …";
            // The path is copied before the worker starts, and the worker fills err, which is read
            // in the continuation after the worker has finished.
            string err = null; var path = p.Path;
            // Firewall.Elevated makes the change through an elevated call, which is why the status
            // text asks the user to approve Windows' dialog.
            System.Threading.Tasks.Task.Run(() => { string e; var ok = Firewall.Elevated(block, path, out e); err = e; return ok; })
                .ContinueWith(t =>
                {
                    // fBusy must be cleared before FillFw, which returns immediately while fBusy
                    // is set; the rescan then updates the row and the buttons.
                    fBusy = false;
                    status.Text = t.Result ? p.Name + (block ? " er blokeret." : " må bruge nettet igen.")
                                           : "Ændringen blev ikke lavet" + (err != null ? ": " + err : ".");
                    FillFw();
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void DemoFw()
        {
            fList.Items.Clear();
            foreach (var r in new[]
            {
                new[] { "helper.exe", "2", "0", "Usigneret program i appdata\\roaming", "e" },
                new[] { "spotify.exe", "0", "0", "Blokeret af CoreShield", "b" },
                new[] { "chrome.exe", "38", "2", "Taler med 21 adresser", "" },
                new[] { "Teams.exe", "12", "1", "Taler med 6 adresser", "" },
                new[] { "OneDrive.exe", "4", "0", "Taler med 3 adresser", "" },
                new[] { "svchost.exe", "9", "14", "Taler med 5 adresser", "" },
                new[] { "System", "0", "6", "Systemproces", "" },
            })
            {
                // Each demo row has a fifth code used only for colour, "e" for error and "b" for
                // blocked; only the first four values become columns.
                var li = new ListViewItem(r.Take(4).ToArray());
                li.ForeColor = r[4] == "e" ? Theme.Err : r[4] == "b" ? Theme.Muted : Theme.Text;
                // The rows carry no Tag, so SelectedProgram returns null for them and both buttons
                // stay disabled.
                fList.Items.Add(li);
            }
            fState.Text = "Programmer, der bruger nettet lige nu. Vælg et program, og klik Blokér for at lukke det ude.";
            // This note is fixed text, not a count of the rows above.
            fNote.Text = "6 programmer bruger nettet · 1 blokeret";
        }
    }
}
