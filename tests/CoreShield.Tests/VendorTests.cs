using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    /// <summary>The jobs that talk to the vendor's server and the range API, against the stand-in.</summary>
    [Collection("Stub")]
    public class VendorTests
    {
        readonly string data;

        public VendorTests(Stub stub) { data = stub.Data; }

        [Fact]
        public void DefsUpdateInstallsNewSetAndScannerFindsFile()
        {
            string dir = Scratch.Dir("defs"), file = Path.Combine(dir, "regning.exe");
            File.WriteAllBytes(file, Guid.NewGuid().ToByteArray());
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
            // The first line is the set's version, then each line holds a SHA-256 and a name. Only
            // the middle hash matches the file, so exactly one finding is expected.
            File.WriteAllLines(Path.Combine(data, "defs.txt"), new[] { "2099010100", new string('f', 64) + " Orm.Z", hash + " Trojan.Regning", new string('0', 64) + " Orm.A" });
            try
            {
                Assert.True(Defs.Update());
                Assert.Equal(2099010100, Defs.Version);
                // A second update from the same list returns false once that version is installed.
                Assert.False(Defs.Update());
                var sc = new Scanner();
                sc.Run(new[] { dir });
                Threat t = Assert.Single(sc.Found);
                Assert.Equal("Trojan.Regning", t.Name);
                Assert.Equal(Kind.Virus, t.Kind);
            }
            finally
            {
                // The embedded set again, for the other tests.
                File.Delete(Path.Combine(Engine.Folder, "coreshield-defs.bin"));
                // Reloading after the delete gives later tests the embedded set rather than this
                // one.
                Defs.LoadBest();
            }
        }

        [Fact]
        public void HeartbeatArrives()
        {
            string mark = Guid.NewGuid().ToString("N");
            Heartbeat.Send(new Dictionary<string, object> { { "note", mark } });
            var beat = File.ReadLines(Path.Combine(data, "heartbeats.jsonl"))
                .Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).Single(b => (string)b["note"] == mark);
            Assert.Equal(Heartbeat.Id(), beat["id"]);
            Assert.Equal("0.7.2", beat["version"]);
        }

        [Fact]
        public void PwnedCountsListedPassword()
        {
            File.WriteAllLines(Path.Combine(data, "pwned.txt"), new[] { "sommer2024", "hunter2", "sommer2024", "sommer2024" });
            // Duplicate lines count: the password listed three times gives 3, and one not listed
            // gives 0.
            Assert.Equal(3, Pwned.Count("sommer2024"));
            Assert.Equal(0, Pwned.Count("kaffekop-vindue-17"));
        }
    }
}
