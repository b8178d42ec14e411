using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    /// <summary>In the stand-in's collection: VendorTests installs other definitions for a while.</summary>
    [Collection("Stub")]
    public class EngineTests
    {
        /// <summary>A definitions set in Defs' own format (gzip, "CSD1", version, labels, sorted entries).</summary>
        internal static byte[] DefsSet(int version, params KeyValuePair<byte[], string>[] rows)
        {
            var labels = rows.Select(r => r.Value).Distinct().ToList();
            var m = new MemoryStream();
            using (var gz = new GZipStream(m, CompressionMode.Compress, true))
            using (var w = new BinaryWriter(gz, Encoding.UTF8))
            {
                w.Write(Encoding.ASCII.GetBytes("CSD1")); w.Write(version); w.Write(labels.Count);
                foreach (var l in labels) w.Write(l);
                w.Write(rows.Length);
                foreach (var r in rows.OrderBy(r => BitConverter.ToString(r.Key)))
                { w.Write(r.Key); w.Write((ushort)labels.IndexOf(r.Value)); }
            }
            return m.ToArray();
        }

        [Fact]
        public void EmbeddedDefinitionsLoadAndLeaveAnUnlistedFileClean()
        {
            Defs.LoadBest();
            Assert.Equal(2026120100, Defs.Version);
            byte[] sample = Encoding.ASCII.GetBytes("MZ not really a program, just a sample for the hash test");
            string dir = Scratch.Dir("defs");
            File.WriteAllBytes(Path.Combine(dir, "sample.exe"), sample);
            Assert.Null(Scanner.Check(Path.Combine(dir, "sample.exe")));
        }

        [Fact]
        public void DamagedDefinitionsAreRefusedAndKeepTheLoadedSet()
        {
            Defs.LoadBest();
            Assert.Equal(0, Defs.VersionOf(new byte[] { 1, 2, 3 }));
            byte[] full = DefsSet(2026121500, new KeyValuePair<byte[], string>(new byte[32], "X"));
            Assert.ThrowsAny<Exception>(() => Defs.Load(full.Take(full.Length - 12).ToArray()));
            Assert.Equal(2026120100, Defs.Version);
        }

        [Fact]
        public void AutostartJudgesADownloadingRunEntry()
        {
            const string name = "CoreShieldTestUpdater";
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                k.SetValue(name, "powershell -w hidden -c \"IEX (New-Object Net.WebClient).DownloadString('http://x.example/a.ps1')\"");
            try
            {
                StartItem i = Autostart.List().Single(x => x.Name == name);
                Assert.Equal("Register (bruger)", i.Where);
                Assert.True(i.Missing);
                Assert.Equal(Kind.Suspicious, i.Threat.Kind);
                Assert.Equal("Henter kode fra internettet og kører den", i.Threat.Name);
            }
            finally
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) k.DeleteValue(name);
            }
        }

        [Theory]
        [InlineData("abc", "Meget svag: under 8 tegn kan gættes på kort tid.")]
        [InlineData("abcdefgh", "Svag: brug mindst 12 tegn og bland bogstaver, tal og tegn.")]
        [InlineData("Abcdefg1", "Middel: brug gerne mindst 12 tegn.")]
        [InlineData("abcdefghijkl", "Middel: bland gerne bogstaver med tal eller tegn.")]
        [InlineData("abcdefghijk1", "God længde.")]
        [InlineData("abcdefghijklmnop", "Stærk længde.")]
        public void PasswordStrength(string pw, string verdict)
        {
            Assert.Equal(verdict, Pwned.Strength(pw));
        }

        [Fact]
        public void CleanupTakesOldTempFilesAndTheTrash()
        {
            Func<string, CleanItem> item = key => Cleanup.Items().Single(i => i.Key == key);
            var temp = item("temp");
            Cleanup.Measure(temp);
            string fresh = Path.Combine(Path.GetTempPath(), "fresh.tmp"), old = Path.Combine(Path.GetTempPath(), "old.tmp");
            File.WriteAllBytes(fresh, new byte[100]);
            File.WriteAllBytes(old, new byte[250]);
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
            // The recycle bin is the user's trash here: a deleted file and its record.
            string trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Trash");
            Directory.CreateDirectory(Path.Combine(trash, "files"));
            Directory.CreateDirectory(Path.Combine(trash, "info"));
            File.WriteAllBytes(Path.Combine(trash, "files", "brev.docx"), new byte[300]);
            File.WriteAllText(Path.Combine(trash, "info", "brev.docx.trashinfo"), "[Trash Info]\n");

            var temp2 = item("temp");
            Cleanup.Measure(temp2);
            Assert.Equal(temp.Size + 250, temp2.Size);
            Assert.Equal(temp.Files + 1, temp2.Files);
            var bin = item("recycle");
            Cleanup.Measure(bin);
            Assert.Equal(300, bin.Size);
            Assert.Equal(1, bin.Files);

            Assert.True(Cleanup.Clean(temp2, CancellationToken.None) >= 250);
            Assert.Equal(300, Cleanup.Clean(bin, CancellationToken.None));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "info")));
            Cleanup.Measure(bin);
            Assert.Equal(0, bin.Files);
        }

        [Fact]
        public void OutdatedProgramsAreFoundWithTheEmbeddedRules()
        {
            var rules = Apps.Rules();
            var apps = new List<InstalledApp>
            {
                new InstalledApp { Name = "7-Zip 23.01 (x64)", Version = "23.01", Publisher = "Igor Pavlov" },
                new InstalledApp { Name = "VLC media player", Version = "3.0.21", Publisher = "VideoLAN" },
                new InstalledApp { Name = "Adobe Flash Player 32 NPAPI", Version = "32.0.0.465", Publisher = "Adobe" },
            };
            var found = Apps.Check(apps, rules);
            Assert.Equal(new[] { "7-Zip", "Adobe Flash Player" }, found.Select(f => f.Rule.name).ToArray());
            Assert.Equal("Version 23.01 er forældet – huller i udpakning af arkiver (CVE-2025-0411) (mindst 24.09)", found[0].Text);
        }

        [Fact]
        public void SettingsArePersistedUnderTheEngineFolder()
        {
            Settings.RansomAllowed = new List<string> { @"C:\spil\spil.exe" };
            string saved = File.ReadAllText(Path.Combine(Engine.Folder, "settings.json"));
            Assert.Contains("spil.exe", saved);
            var copy = Settings.RansomAllowed;
            copy.Add("other");
            Assert.Single(Settings.RansomAllowed);
        }
    }
}
