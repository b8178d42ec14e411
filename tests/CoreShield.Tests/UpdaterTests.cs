using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class UpdaterTests
    {
        [Theory]
        [InlineData("lower", true)]
        [InlineData("upper", true)]
        [InlineData("other", false)]
        public void AReleaseIsAcceptedOnlyWhenItsSha256Matches(string which, bool ok)
        {
            string path = Path.Combine(Scratch.Dir("opdatering"), "coreshield-setup.exe");
            File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            string hex;
            // Lowercase hex, two digits per byte, which makes 64 characters.
            using (var h = SHA256.Create()) hex = string.Concat(h.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
            // Uppercase must still match, while 64 'a's give a wrong digest of the right length.
            string sha = which == "lower" ? hex : which == "upper" ? hex.ToUpperInvariant() : new string('a', 64);
            Assert.Equal(ok, Updater.Matches(path, sha));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("0.7.2", true)]
        [InlineData("0.7.1", false)]
        public void InstalledOnlyWhenThisVersionIsListedAsInstalled(string listed, bool installed)
        {
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CoreShield";
            // Passing false means no exception when the key is absent, so every case starts
            // without an entry.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            if (listed != null)
                using (var k = Registry.CurrentUser.CreateSubKey(key)) { k.SetValue("DisplayName", "CoreShield"); k.SetValue("DisplayVersion", listed); }
            // A listed 0.7.1 still gives false.
            Assert.Equal(installed, Updater.Installed);
        }
    }
}

namespace DranoNia.CoreShield.Tests
{
    [Collection("Stub")]
    public class UpdaterServerTests
    {
        readonly Stub stub;
        public UpdaterServerTests(Stub stub) { this.stub = stub; }

        [Fact]
        public void CheckFindsANewerReleaseAndItsDownloadMatches()
        {
            byte[] setup = { 0x4D, 0x5A, 9, 9, 9 };
            string sha;
            using (var h = SHA256.Create()) sha = string.Concat(h.ComputeHash(setup).Select(b => b.ToString("x2")));
            File.WriteAllBytes(Path.Combine(stub.Data, "coreshield-setup-0.8.0.exe"), setup);
            File.WriteAllText(Path.Combine(stub.Data, "coreshield-version.json"), "{\"Version\":\"0.8.0\",\"Sha\":\"" + sha + "\"}");
            Release r = Updater.Check();
            Assert.Equal("0.8.0", r.Version);
            using (var wc = new System.Net.WebClient()) wc.DownloadFile(Updater.Url(r), Updater.Target(r));
            Assert.True(Updater.Matches(Updater.Target(r), r.Sha));

            File.WriteAllText(Path.Combine(stub.Data, "coreshield-version.json"), "{\"Version\":\"0.7.2\",\"Sha\":\"" + sha + "\"}");
            Assert.Null(Updater.Check());
        }
    }
}
