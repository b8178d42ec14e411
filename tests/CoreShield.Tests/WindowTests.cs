using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    /// <summary>The window and the start, under Xvfb; offline, so nothing is fetched in the background.</summary>
    [Collection("Stub")]
    public class WindowTests
    {
        public WindowTests(Stub stub) { Theme.Init(); MainForm.Offline = true; }

        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, args);
        }

        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        [Fact]
        public void TheWindowBuildsAllFifteenPagesAndTheMenuShowsEach()
        {
            using (var f = new MainForm())
            {
                f.Show();
                var pages = Field<Dictionary<string, Control>>(f, "pages");
                Assert.Equal(15, pages.Count);
                var header = All(f).OfType<Header>().Single();
                var lockPage = Field<FlowLayoutPanel>(f, "lockPage");
                foreach (var name in pages.Keys.ToList())
                {
                    var nav = All(f).OfType<Btn>().Single(b => (string)b.Tag == name);
                    // The tool pages sit in the folded "Værktøjer" group.
                    if (!nav.Visible) Field<Btn>(f, "toolsBtn").PerformClick();
                    nav.PerformClick();
                    Application.DoEvents();
                    Assert.Equal(name, header.Title);
                    Assert.True(pages[name].Visible, name);
                    Assert.Single(pages.Values, p => p.Visible);
                    Assert.True(nav.Selected);
                    // Pro pages stay covered: the licence is not active here.
                    Assert.Equal(new[] { "Beskyttelse", "Sikkerhedstjek", "Netværk", "Firewall", "Historik" }.Contains(name), lockPage.Visible);
                }
                f.Close();
            }
        }

        [Fact]
        public void AScanFromTheScanningPageEndsInTheHistory()
        {
            string dir = Scratch.Dir("window-scan");
            File.WriteAllText(Path.Combine(dir, "eicar.com"), ScanTests.Eicar);
            using (var f = new MainForm())
            {
                f.Show();
                Call(f, "Go", "Scanning");
                Call(f, "StartScan", "Mappe: " + dir, new List<string> { dir }, true, false);
                for (int i = 0; i < 200 && Field<CancellationTokenSource>(f, "cts") != null; i++) { Application.DoEvents(); Thread.Sleep(25); }
                Assert.Null(Field<CancellationTokenSource>(f, "cts"));
                var rec = History.Load().First();
                Assert.Equal("Mappe: " + dir, rec.Type);
                Assert.Equal(1, rec.Files);
                Assert.Equal("EICAR-testfil (ufarlig)", rec.Threats.Single().Name);
                var results = Field<ListView>(f, "results");
                Assert.True(results.Items[0].Checked);
                Assert.StartsWith("Scanningen er færdig. 1 filer · 1 fund", Field<Label>(f, "scanHead").Text);
                f.Close();
            }
        }

        [Fact]
        public void AQuickScanListsAFindInDownloadsOnce()
        {
            Directory.CreateDirectory(Places.Downloads);
            string file = Path.Combine(Places.Downloads, "quick-" + Guid.NewGuid().ToString("N") + ".com");
            File.WriteAllText(file, ScanTests.Eicar);
            using (var f = new MainForm())
            {
                f.Show();
                Call(f, "Go", "Scanning");
                Call(f, "StartScan", "Hurtig scanning", Scanner.QuickRoots(), false, false);
                for (int i = 0; i < 400 && Field<CancellationTokenSource>(f, "cts") != null; i++) { Application.DoEvents(); Thread.Sleep(25); }
                Assert.Null(Field<CancellationTokenSource>(f, "cts"));
                Assert.Single(Field<ListView>(f, "results").Items.Cast<ListViewItem>(), i => i.Text == file);
                f.Close();
            }
        }

        [Fact]
        public void TheGuardQuarantinesAnEicarInDownloadsAndRunsTheScheduledScanWhenDue()
        {
            Settings.AutoQuarantine = true;
            Directory.CreateDirectory(Places.Downloads);
            string file = Path.Combine(Places.Downloads, "faktura-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".com");
            using (var f = new MainForm())
            {
                f.Show();
                var guard = Field<Guard>(f, "guard");
                // As ApplyGuard starts it behind the licence check.
                guard.Start();
                try
                {
                    File.WriteAllText(file, ScanTests.Eicar);
                    for (var w = Stopwatch.StartNew(); File.Exists(file) && w.Elapsed.TotalSeconds < 30; Thread.Sleep(25)) Application.DoEvents();
                    Assert.Equal("EICAR-testfil (ufarlig)", Quarantine.List().Single(q => q.Path == file).Name);

                    Settings.ScheduleHour = 0;
                    Settings.LastScheduled = DateTime.MinValue;
                    Settings.Schedule = "dagligt";
                    for (var w = Stopwatch.StartNew(); !History.Load().Any(r => r.Type == "Planlagt scanning (dagligt)") && w.Elapsed.TotalSeconds < 30; Thread.Sleep(25)) Application.DoEvents();
                    Assert.Contains(History.Load(), r => r.Type == "Planlagt scanning (dagligt)");
                }
                finally
                {
                    guard.Stop();
                    Settings.Schedule = "fra";
                    Settings.AutoQuarantine = false;
                }
                f.Close();
            }
        }

        internal static int Main(params string[] args)
        {
            return (int)typeof(MainForm).Assembly.GetType("DranoNia.CoreShield.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        [Fact]
        public void TheElevatedModesAreRoutedToTheirHandlers()
        {
            // /setstart: a machine-wide entry is turned off in StartupApproved.
            Assert.Equal(0, Main("/setstart", "reg", "0", B64("Run"), B64("Tool")));
            using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"))
                Assert.Equal(3, ((byte[])k.GetValue("Tool"))[0]);
            Assert.Equal(2, Main("/setstart", "reg", "0", B64("Elsewhere"), B64("Tool")));
            // /fwset refuses a program that isn't there before it touches the firewall.
            Assert.Equal(5, Main("/fwset", "block", Path.Combine(Scratch.Root, "findes-ikke.exe")));
            // /webset: WebTests.BlockingWritesHostsBetweenMarkersAndCleansUp.
            // /winget: ids it can't read are not run.
            Assert.Equal(2, Main("/winget", "%%%"));
            // /restorepoint needs Windows' System Restore, which this machine lacks.
            Assert.Equal(1, Main("/restorepoint"));
        }

        [Fact]
        public void APathIsHandedToTheRunningWindow()
        {
            bool created;
            using (var running = new EventWaitHandle(false, EventResetMode.AutoReset, ScanQueue.Signal, out created))
            {
                string file = Path.Combine(Scratch.Dir("explorer"), "faktura.pdf");
                File.WriteAllText(file, "x");
                Assert.Equal(0, Main(file));
                Assert.True(running.WaitOne(0));
                Assert.Equal(new[] { file }, ScanQueue.Take());
            }
        }
    }
}
