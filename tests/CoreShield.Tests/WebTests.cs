using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    [Collection("Stub")]
    public class WebTests
    {
        readonly Stub stub;
        public WebTests(Stub stub) { this.stub = stub; }

        /// <summary>Saved lists as a download leaves them in Engine.Folder, then loaded.</summary>
        static void SavedLists()
        {
            Directory.CreateDirectory(Engine.Folder);
            // Comment lines, a blank line and a CRLF ending surround the names. Because
            // both.example appears in both lists, the count of distinct domains is 3.
            File.WriteAllText(Path.Combine(Engine.Folder, "coreshield-web-phishing.txt"), "# Title: phishing-filter\nmitid-bekraeft.top\r\nboth.example\n\n");
            File.WriteAllText(Path.Combine(Engine.Folder, "coreshield-web-malware.txt"), "# URLhaus\ncdn.codecs.xyz\nboth.example\n");
            WebList.LoadSaved();
        }

        [Theory]
        [InlineData("mitid-bekraeft.top", "phishing", "mitid-bekraeft.top")]
        [InlineData("Login.MitID-bekraeft.top.", "phishing", "mitid-bekraeft.top")]
        [InlineData("both.example", "phishing", "both.example")]
        [InlineData("codecs.xyz", null, null)]
        [InlineData("fake-mitid-bekraeft.top", null, null)]
        public void ListFindsHostAndParentDomains(string host, string kind, string listed)
        {
            SavedLists();
            string l;
            // Case and a trailing dot are ignored, and a subdomain matches its listed parent.
            // Neither a name merely ending in the same text (fake-mitid-bekraeft.top) nor a parent
            // of a listed name (codecs.xyz) matches.
            Assert.Equal(kind, WebList.Find(host, out l));
            Assert.Equal(listed, l);
            Assert.Equal(3, WebList.Count);
        }

        [Theory]
        [InlineData("login.mitid-bekraeft.top/bekraeft", 2, "mitid-bekraeft.top står på listen over phishing-sider. Åbn den ikke.")]
        [InlineData("https://paypal-konto.example.com/login", 2, "Ligner PayPal, men paypal-konto.example.com er ikke PayPals.")]
        [InlineData("https://bit.ly/3xYz", 1, "Forkortet link – du kan ikke se, hvor det fører hen.")]
        [InlineData(" https://www.dr.dk/nyheder ", 0, "Linket fører til dr.dk, som ikke står på listen. Tjek, at det er den side, du venter.")]
        public void LinkGetsItsVerdict(string link, int verdict, string text)
        {
            SavedLists();
            var r = LinkReport.Check(link);
            Assert.Equal(text, r.Text);
            Assert.Equal(verdict, r.Verdict);
        }

        [Fact]
        public void LinkWithoutAHostIsRefused()
        {
            // A scheme with no host throws FormatException instead of giving a verdict.
            Assert.Throws<FormatException>(() => LinkReport.Check("http://"));
        }

        [Fact]
        public void RefreshFetchesAtMostDailyAndKeepsTheListOnFailure()
        {
            File.WriteAllText(Path.Combine(stub.Data, "coreshield-web-phishing.txt"), "# phishing\nnew-phish.example\n");
            File.WriteAllText(Path.Combine(stub.Data, "coreshield-web-malware.txt"), "# malware\nnew-malware.example\nx.example\n");
            // true forces a fetch. The new lists replace the saved ones, still giving three
            // domains, and x.example covers a.x.example as malware.
            WebList.Refresh(true);
            string l;
            Assert.Equal(3, WebList.Count);
            Assert.Equal("malware", WebList.Find("a.x.example", out l));
            Assert.True(DateTime.Now - WebList.Updated < TimeSpan.FromMinutes(5));

            File.WriteAllText(Path.Combine(stub.Data, "coreshield-web-malware.txt"), "# malware\n");   // an empty list
            // false skips the fetch because the lists were fetched today, so the empty malware
            // list goes unread.
            WebList.Refresh(false);   // fetched today: not again
            // Forced, the empty list throws, and reloading the saved files shows the previous
            // lists survived.
            Assert.Throws<InvalidDataException>(() => WebList.Refresh(true));
            WebList.LoadSaved();
            Assert.Equal("phishing", WebList.Find("new-phish.example", out l));
            Assert.Equal(3, WebList.Count);
        }

        [Fact]
        public void BlockingWritesHostsBetweenMarkersAndCleansUp()
        {
            SavedLists();
            // The stand-in for Windows' hosts file, with lines of its own that blocking keeps.
            var own = new[] { "# eget", "127.0.0.1 localhost", "10.0.0.5 nas" };
            Directory.CreateDirectory(Path.GetDirectoryName(Hosts.File_));
            File.WriteAllLines(Hosts.File_, own);

            Assert.Equal(0, WindowTests.Main("/webset", "0", "1"));
            var lines = File.ReadAllLines(Hosts.File_);
            Assert.Equal(own, lines.Take(3));
            Assert.Equal(new[] { "0.0.0.0 both.example", "0.0.0.0 cdn.codecs.xyz", "0.0.0.0 mitid-bekraeft.top" },
                lines.Where(l => l.StartsWith("0.0.0.0")).OrderBy(l => l));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d \(3 domæner\)$", Hosts.Status());
            Assert.True(WebState.Block);
            Assert.False(WebState.Warn);

            // Blocking again replaces the block instead of adding a second one.
            Assert.Equal(0, WindowTests.Main("/webset", "0", "1"));
            Assert.Equal(lines.Length, File.ReadAllLines(Hosts.File_).Length);

            Assert.Equal(0, WindowTests.Main("/webset", "0", "0"));
            // Turning blocking off leaves exactly the file's own three lines and an empty Status.
            Assert.Equal(own, File.ReadAllLines(Hosts.File_));
            Assert.Equal("", Hosts.Status());
            Assert.False(WebState.Block);
            // Main returns 2 when /webset gets only one argument.
            Assert.Equal(2, WindowTests.Main("/webset", "1"));
        }

        [Fact]
        public void WatchRaisesFoundOnceForAListedName()
        {
            SavedLists();
            var found = new List<WebEvent>();
            using (var w = new WebWatch())
            {
                w.Found += found.Add;
                w.Seen("www.dr.dk");
                // After normalising case and the trailing dot, this lookup and the next are the
                // same name, so only one Found event is raised.
                w.Seen("Login.MitID-bekraeft.top.");
                w.Seen("login.mitid-bekraeft.top");   // the same name looked up again
            }
            var e = Assert.Single(found);
            Assert.Equal("login.mitid-bekraeft.top", e.Host);
            Assert.Equal("mitid-bekraeft.top", e.Listed);
            Assert.Equal("Kendt phishing-side", e.KindText);
            // The event is also saved, and the first item WebEvent.Load returns is this event.
            var saved = WebEvent.Load().First();
            Assert.Equal(e.Host, saved.Host);
            Assert.Equal(e.KindText, saved.KindText);
        }
    }
}
