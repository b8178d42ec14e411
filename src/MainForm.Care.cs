/*
 * Runs the maintenance page, which has two independent halves: a cleanup list filled from Cleanup,
 * and an outdated-programs list filled from Apps and acted on through Winget. Each half works the
 * same way: a Fill method runs the scan on a worker task, then a continuation on the UI thread
 * rebuilds the ListView, sets the note label and re-enables the buttons. The flags kBusy and vBusy
 * allow one operation per half at a time, and kLoaded and vLoaded throttle unforced rescans. Each
 * real row's Tag holds its CleanItem or AppFinding, and rows without a Tag are placeholders that
 * the action code skips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    // Siden „Vedligehold" — Windows-oprydning (gratis) og forældede programmer (Pro).
    internal partial class MainForm
    {
        private void BuildCarePage()
        {
            // The panel flows top-down without wrapping, so headings, explanation labels, list
            // cards and button rows stack vertically and the page scrolls when they are taller
            // than the window.
            var p = Page<FlowLayoutPanel>("Vedligehold", new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(28, 0, 20, 0),
            });

            Func<string, Label> head = t => new Label
            {
                Text = t, Font = fHead, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 2, 0, 2),
            };

            // ── Windows: oprydning ────────────────────────────────────────────
            p.Controls.Add(head("Ryd op"));
            p.Controls.Add(new Label
            {
                Text = "Fjern filer, som Windows og programmerne kan undvære. Dine egne dokumenter, billeder og overførsler røres ikke. Gratis.",
                AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted,
                UseMnemonic = false, Margin = new Padding(0, 0, 0, 8),
            });

            // The checkboxes let the user pick which items RunCleanup handles, and FillCleanup
            // sets their initial state from each item's measured size and key.
            kList = List(new[] { "Hvad", "Størrelse", "Forklaring" }, new[] { 170, 90, 460 });
            kList.CheckBoxes = true;
            p.Controls.Add(new Card { Size = new Size(W, 200), Padding = new Padding(10, 8, 10, 10), Margin = new Padding(0, 0, 0, 8), Controls = { kList } });
            // Docking after the list is placed in the card makes it fill the card's padded
            // 200-pixel area.
            kList.Dock = DockStyle.Fill;

            var kb = new FlowLayoutPanel { Width = W, Height = 44, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 14) };
            kClean = Wide(new Btn("Ryd op", Btn.Look.Primary), 110);
            kClean.Click += (s, e) => RunCleanup();
            var kAgain = Wide(new Btn("Analysér igen", Btn.Look.Plain), 130);
            // The forced scan skips the two-minute throttle in FillCleanup, but kBusy still blocks
            // a scan while another scan or a cleanup is running.
            kAgain.Click += (s, e) => FillCleanup(true);
            kNote = new Label { AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(4, 8, 0, 0), UseMnemonic = false };
            kb.Controls.AddRange(new Control[] { kClean, kAgain, kNote });
            p.Controls.Add(kb);

            // ── Programmer ───────────────────────────────────────────────────
            p.Controls.Add(head("Forældede programmer"));
            p.Controls.Add(new Label
            {
                Text = "Programmer med kendte sikkerhedshuller eller uden opdateringer er en af de mest almindelige veje ind for angribere. "
                     + "CoreShield holder dine programmer op mod en liste, der opdateres løbende. Kræver CoreShield Pro.",
                AutoSize = true, MaximumSize = new Size(W, 0), ForeColor = Theme.Muted,
                UseMnemonic = false, Margin = new Padding(0, 0, 0, 8),
            });

            vList = List(new[] { "Program", "Version", "Problem" }, new[] { 200, 110, 410 });
            // Hele problemet i en tooltip.
            vList.ShowItemToolTips = true;
            // Double-clicking runs the same action as the primary button, whose caption AppButtons
            // sets from the selected finding.
            vList.DoubleClick += (s, e) => FixApp();
            // Every selection change re-evaluates which action the primary button offers and
            // whether it is enabled.
            vList.SelectedIndexChanged += (s, e) => AppButtons();
            p.Controls.Add(new Card { Size = new Size(W, 200), Padding = new Padding(10, 8, 10, 10), Margin = new Padding(0, 0, 0, 8), Controls = { vList } });
            vList.Dock = DockStyle.Fill;

            var vb = new FlowLayoutPanel { Width = W, Height = 44, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 16) };
            vGet = Wide(new Btn("Opdatér", Btn.Look.Primary), 140);
            vGet.Click += (s, e) => FixApp();
            // The button starts disabled because nothing is selected yet, and AppButtons enables
            // it once a finding with an available action is selected.
            vGet.Enabled = false;
            vAll = Wide(new Btn("Opdatér alle", Btn.Look.Plain), 120);
            // Only rows whose Tag is an AppFinding accepted by Updatable are sent, which excludes
            // placeholder rows and end-of-life findings; an empty result makes UpdateApps return
            // at once.
            vAll.Click += (s, e) => UpdateApps(vList.Items.Cast<ListViewItem>()
                .Select(i => i.Tag as AppFinding).Where(f => f != null && Updatable(f)).ToList());
            vAll.Enabled = false;
            var vAgain = Wide(new Btn("Tjek igen", Btn.Look.Plain), 100);
            // The forced recheck skips the five-minute throttle, but FillApps still requires Pro
            // and no running operation.
            vAgain.Click += (s, e) => FillApps(true);
            vNote = new Label { AutoSize = true, ForeColor = Theme.Muted, Padding = new Padding(4, 8, 0, 0), UseMnemonic = false };
            vb.Controls.AddRange(new Control[] { vGet, vAll, vAgain, vNote });
            p.Controls.Add(vb);
        }

        /// <summary>
        /// Both calls are unforced, so returning to the page within the throttle windows (two
        /// minutes for cleanup, five for programs) keeps the current lists.
        /// </summary>
        private void FillCare() { FillCleanup(false); FillApps(false); }

        // ── Ryd op ───────────────────────────────────────────────────────────

        private void FillCleanup(bool force)
        {
            // The method returns early during a running scan or cleanup, or when an unforced call
            // comes within two minutes of the last load; for example, an unforced call one minute
            // after loading leaves the list as it is.
            if (kBusy || (!force && DateTime.Now - kLoaded < TimeSpan.FromMinutes(2))) return;
            // The clean button stays disabled during the scan so a run cannot start on stale rows,
            // and the continuation re-enables it only when something can be freed.
            kBusy = true; kClean.Enabled = false;
            kNote.Text = "Analyserer …";
            // Listing and measuring every item runs on a worker thread, and the continuation is
            // scheduled on the UI synchronization context so it may touch the controls.
            System.Threading.Tasks.Task.Run(() => { var l = Cleanup.Items(); foreach (var i in l) Cleanup.Measure(i); return l; })
                .ContinueWith(t =>
                {
                    // The timestamp is set even when the scan fails, so the throttle also holds
                    // off unforced retries after an error.
                    kBusy = false; kLoaded = DateTime.Now;
                    kList.Items.Clear();
                    if (t.IsFaulted) { kNote.Text = "Kunne ikke analysere: " + t.Exception.GetBaseException().Message; return; }
                    foreach (var it in t.Result)
                    {
                        // Items with no files show a dash instead of a size.
                        var li = new ListViewItem(new[] { it.Name, it.Files == 0 ? "–" : Cleanup.Size(it.Size), it.Text }) { Tag = it };
                        // Only items with measured bytes start checked, and the item keyed
                        // "recycle" never does, so emptying the recycle bin always needs an
                        // explicit tick from the user.
                        li.Checked = it.Size > 0 && it.Key != "recycle";
                        li.ForeColor = it.Files == 0 ? Theme.Muted : Theme.Text;
                        kList.Items.Add(li);
                    }
                    // The total counts every item, checked or not, and decides both the note text
                    // and whether the clean button is enabled.
                    long total = t.Result.Sum(i => i.Size);
                    kNote.Text = total == 0 ? "Der er intet at rydde op." : Cleanup.Size(total) + " kan frigøres.";
                    kClean.Enabled = total > 0;
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RunCleanup()
        {
            // Items checked but measured at zero bytes, and rows without an item, are dropped
            // here, so an empty list after filtering gets the hint rather than a run.
            var chosen = kList.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => i.Tag as CleanItem)
                              .Where(i => i != null && i.Size > 0).ToList();
            if (chosen.Count == 0) { kNote.Text = "Sæt flueben ved det, der skal ryddes op."; return; }
            // Emptying the recycle bin cannot be undone, so choosing the "recycle" item asks for
            // confirmation, and any answer other than Yes cancels the whole run, not only that
            // item.
            if (chosen.Any(i => i.Key == "recycle") &&
                MessageBox.Show(this, "Papirkurven tømmes – filerne kan ikke gendannes bagefter. Fortsæt?", "CoreShield",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            kBusy = true; kClean.Enabled = false;
            kNote.Text = "Rydder op …";
            // Items are cleaned one after another on a worker thread and the byte counts from
            // Clean are summed; with CancellationToken.None, a started run cannot be stopped.
            System.Threading.Tasks.Task.Run(() => chosen.Sum(i => Cleanup.Clean(i, System.Threading.CancellationToken.None)))
                .ContinueWith(t =>
                {
                    // kBusy must be cleared before the FillCleanup(true) call below, because that
                    // method returns immediately while kBusy is set.
                    kBusy = false;
                    // A faulted run shows its error instead of the bytes freed.
                    long freed = t.IsFaulted ? 0 : t.Result;
                    status.Text = t.IsFaulted ? "Oprydningen mislykkedes: " + t.Exception.GetBaseException().Message
                                              : "Oprydning færdig: " + Cleanup.Size(freed) + " frigjort.";
                    FillCleanup(true);
                    // This note is set just after the rescan starts, so it replaces the
                    // "Analyserer …" text until the rescan's continuation overwrites it with the
                    // new total.
                    kNote.Text = t.IsFaulted ? status.Text : Cleanup.Size(freed) + " frigjort. Filer i brug blev sprunget over.";
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ── Programmer ───────────────────────────────────────────────────────

        private AppFinding SelectedFinding() => vList.SelectedItems.Count > 0 ? vList.SelectedItems[0].Tag as AppFinding : null;
        /// <summary>
        /// A Winget update is offered only for findings that are not end of life and have a
        /// non-empty winget id, and only when Winget.Exe was found; otherwise FixApp falls back to
        /// uninstalling or the download link.
        /// </summary>
        private static bool Updatable(AppFinding f) => !f.Rule.eol && f.Rule.winget.Length > 0 && Winget.Exe != null;

        private void AppButtons()
        {
            var f = SelectedFinding();
            // The caption follows the same priority as FixApp: no selection or an updatable
            // finding shows the update caption, an end-of-life finding shows the uninstall
            // caption, and any other finding shows the download caption.
            vGet.Text = f == null || Updatable(f) ? "Opdatér" : f.Rule.eol ? "Afinstallér …" : "Hent opdatering";
            // The button is enabled only when the selected finding has at least one of the three
            // actions, so a finding that is neither updatable nor end of life and has an empty url
            // leaves it disabled.
            vGet.Enabled = f != null && !vBusy && (Updatable(f) || f.Rule.eol || f.Rule.url.Length > 0);
            // This checks every row rather than the selection, so "update all" is available
            // whenever any listed finding can go through Winget.
            vAll.Enabled = !vBusy && vList.Items.Cast<ListViewItem>().Any(i => i.Tag is AppFinding && Updatable((AppFinding)i.Tag));
        }

        private void FixApp()
        {
            var f = SelectedFinding();
            // Double-clicking also reaches this method, so this check covers cases where the
            // button's disabled state would not.
            if (f == null || vBusy) return;
            // The order matches AppButtons: winget update first, then end-of-life uninstall, then
            // the download link.
            if (Updatable(f)) { UpdateApps(new List<AppFinding> { f }); return; }
            // End-of-life programs are not uninstalled by the code; instead it opens the Programs
            // and Features control panel and tells the user which entry to remove.
            if (f.Rule.eol)
            {
                // Windows tillader ikke at køre en afinstallation uden om brugeren — vis siden og lad ham vælge.
                try { System.Diagnostics.Process.Start("appwiz.cpl"); status.Text = "Find " + f.App.Name + " i listen, og vælg Fjern."; }
                catch (Exception e) { status.Text = "Kunne ikke åbne Programmer og funktioner: " + e.Message; }
            }
            else if (f.Rule.url.Length > 0)
                OpenUrl(f.Rule.url);
        }

        // Opdatér ét eller alle programmer med ét enkelt spørgsmål til Windows' adminrettigheder.
        private void UpdateApps(List<AppFinding> list)
        {
            if (list.Count == 0 || vBusy) return;
            // vBusy is set before AppButtons runs, so both update buttons are disabled while the
            // update is running.
            vBusy = true; AppButtons();
            // The worker fills this list, and it is read only in the continuation, which runs
            // after the worker has finished.
            var done = new List<string>();
            System.Threading.Tasks.Task.Run(() =>
            {
                string err;
                // All winget ids go to one elevated call first, so the user answers a single
                // elevation prompt, and on success every rule name counts as updated.
                if (Winget.UpgradeElevated(list.Select(f => f.Rule.winget).ToList(), out err)) { done.AddRange(list.Select(f => f.Rule.name)); return; }
                // In the per-program fallback, only programs whose first tuple element is true are
                // recorded, so a partial success names just those programs.
                foreach (var f in list) if (Winget.Upgrade(f.Rule.winget).Item1) done.Add(f.Rule.name);      // virkede det ikke for alle, prøv hver for sig
            }).ContinueWith(t =>
            {
                // vBusy must be cleared before FillApps(true), which returns at once while vBusy
                // is set; FillApps then calls AppButtons to re-enable the buttons.
                vBusy = false;
                // For example, if two of three fallback updates succeed, the status names just
                // those two programs.
                status.Text = done.Count > 0 ? string.Join(", ", done) + " er opdateret." : "Opdateringen blev ikke gennemført.";
                FillApps(true);
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void FillApps(bool force)
        {
            // Without an active Pro licence, the list gets one untagged explanation row and both
            // update buttons are disabled; this check comes before the busy and throttle checks,
            // so it also applies to forced calls.
            if (!Pro.Active)
            {
                vList.Items.Clear();
                vList.Items.Add(new ListViewItem(new[]
                    { "Kræver CoreShield Pro", "", "Med Pro finder CoreShield programmer med kendte sikkerhedshuller og viser, hvor du henter en ny version." })
                { ForeColor = Theme.Muted });
                vNote.Text = "";
                vGet.Enabled = vAll.Enabled = false;
                return;
            }
            // The throttle is five minutes here, so an unforced call four minutes after the last
            // load returns without rescanning.
            if (vBusy || (!force && DateTime.Now - vLoaded < TimeSpan.FromMinutes(5))) return;
            vBusy = true;
            vNote.Text = "Tjekker programmerne …";
            System.Threading.Tasks.Task.Run(() =>
            {
                // The worker refreshes Apps before reading the installed list, then pairs the
                // number of installed programs with the findings from checking them against
                // Apps.Rules.
                Apps.Refresh();
                var apps = Apps.Installed();
                return Tuple.Create(apps.Count, Apps.Check(apps, Apps.Rules()));
            }).ContinueWith(t =>
            {
                // As with the cleanup scan, the timestamp is set even when the check fails.
                vBusy = false; vLoaded = DateTime.Now;
                vList.Items.Clear();
                if (t.IsFaulted) { vNote.Text = "Kunne ikke tjekke: " + t.Exception.GetBaseException().Message; return; }
                foreach (var f in t.Result.Item2)
                {
                    var li = new ListViewItem(new[] { f.App.Name, f.App.Version, f.Text }) { Tag = f, ToolTipText = f.Text };
                    // End-of-life findings are coloured as errors and all other findings as
                    // warnings.
                    li.ForeColor = f.Rule.eol ? Theme.Err : Theme.Warn;
                    vList.Items.Add(li);
                }
                // When there are no findings, an untagged "all fine" row is added; because it has
                // no Tag, SelectedFinding and the update-all filter both ignore it.
                if (t.Result.Item2.Count == 0)
                    vList.Items.Add(new ListViewItem(new[] { "Alt ser fint ud", "", "Ingen af dine programmer står på listen over forældede programmer." })
                    { ForeColor = Theme.Ok });
                // For example, 142 checked programs with 3 findings gives "142 programmer tjekket
                // · 3 bør opdateres eller fjernes".
                vNote.Text = t.Result.Item1 + " programmer tjekket · " +
                             (t.Result.Item2.Count == 0 ? "ingen problemer" : t.Result.Item2.Count + " bør opdateres eller fjernes");
                AppButtons();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        // --------------------------------------------------------------------
        // Demo-tal til billedet.
        // --------------------------------------------------------------------
        public void DemoCare()
        {
            // Setting both load times to now makes unforced FillCleanup and FillApps calls within
            // their throttle windows return without replacing the fixed rows.
            kLoaded = vLoaded = DateTime.Now;
            kList.Items.Clear();
            // These rows carry no Tag, so RunCleanup finds nothing to clean and only shows its
            // hint; only the recycle-bin row starts unchecked, matching the rule in FillCleanup.
            foreach (var row in new[]
            {
                new[] { "Midlertidige filer", "1,4 GB", "Filer, programmer har lagt i din Temp-mappe (kun dem, der er mere end et døgn gamle)" },
                new[] { "Browser-cache", "862 MB", "Chrome, Edge, Firefox, Brave, Opera og Vivaldi" },
                new[] { "Shader-cache", "315 MB", "Grafikkortets og DirectX' mellemlager til spil" },
                new[] { "Fejlrapporter", "48 MB", "Rapporter om programmer, der er gået ned" },
                new[] { "Papirkurven", "2,1 GB", "Filer, du har slettet – de kan ikke gendannes bagefter" },
            }) kList.Items.Add(new ListViewItem(row) { Checked = row[0] != "Papirkurven" });
            // This note is fixed text, not a sum of the rows above.
            kNote.Text = "4,7 GB kan frigøres.";
            kClean.Enabled = true;

            // The program rows use the same colours as FillApps, warning for outdated and error
            // for end of life, and without a Tag they give SelectedFinding nothing to act on.
            vList.Items.Clear();
            var winrar = new ListViewItem(new[] { "WinRAR 6.24 (64-bit)", "6.24.0",
                "Version 6.24.0 er forældet – ældre versioner har et hul (CVE-2025-8088), som bruges i angreb med særlige arkiver (mindst 7.13)" });
            winrar.ForeColor = Theme.Warn; vList.Items.Add(winrar);
            var vlc = new ListViewItem(new[] { "VLC media player", "3.0.18",
                "Version 3.0.18 er forældet – ældre versioner har huller, der kan misbruges med særlige videofiler (mindst 3.0.21)" });
            vlc.ForeColor = Theme.Warn; vList.Items.Add(vlc);
            var flash = new ListViewItem(new[] { "Adobe Flash Player 32 NPAPI", "32.0.0.465",
                "Flash Player er udgået siden 2020 og får ingen sikkerhedsopdateringer – afinstallér det" });
            flash.ForeColor = Theme.Err; vList.Items.Add(flash);
            vNote.Text = "142 programmer tjekket · 3 bør opdateres eller fjernes";
        }
    }
}
