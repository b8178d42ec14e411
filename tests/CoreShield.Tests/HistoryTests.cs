using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void LoadGivesNewestFirstAndReportListsTheFindings()
        {
            var old = new ScanRecord { When = new DateTime(2026, 3, 1, 9, 15, 0), Type = "Historik-test A", Files = 12 };
            var now = new ScanRecord { When = new DateTime(2026, 3, 2, 14, 5, 0), Type = "Historik-test B", Files = 1 };
            now.Threats.Add(new Threat { Path = @"C:\Users\Bruger\Downloads\setup_crack.exe", Name = "AgentTesla", Kind = Kind.Virus });
            History.Add(now);
            History.Add(old);
            var mine = History.Load().Where(r => r.Type.StartsWith("Historik-test")).ToList();
            Assert.Equal(new[] { "Historik-test B", "Historik-test A" }, mine.Select(r => r.Type));
            Assert.Equal(now.When, mine[0].When);
            string report = mine[0].Report();
            Assert.Contains("02-03-2026 14:05", report);
            Assert.Contains("Skadelig: AgentTesla", report);
            Assert.Contains(@"C:\Users\Bruger\Downloads\setup_crack.exe", report);
            Assert.Contains("Fund: ingen", mine[1].Report());
        }

        [Fact]
        public void ABrokenLineDoesNotLoseTheOtherRecords()
        {
            History.Add(new ScanRecord { When = DateTime.Now, Type = "Brudt linje før" });
            File.AppendAllText(Path.Combine(Engine.Folder, "historik.txt"), "{\"When\":ødelagt\n");
            History.Add(new ScanRecord { When = DateTime.Now, Type = "Brudt linje efter" });
            var types = History.Load().Select(r => r.Type).ToList();
            Assert.Contains("Brudt linje før", types);
            Assert.Contains("Brudt linje efter", types);
        }
    }
}
