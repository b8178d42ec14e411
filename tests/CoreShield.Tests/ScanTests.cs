/*
 * Scans one folder holding the EICAR test string, a .pdf the scanner should call a disguised
 * program, and a plain text file, and expects both planted findings.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class ScanTests
    {
        internal const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        [Fact]
        public void FolderScanFindsEicarAndDisguisedProgram()
        {
            string dir = Scratch.Dir("scan");
            File.WriteAllText(Path.Combine(dir, "test.com"), Eicar);
            File.WriteAllBytes(Path.Combine(dir, "faktura.pdf"), new byte[] { 0x4D, 0x5A, 0x90, 0, 3, 0, 0, 0 });
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "intet her");
            var sc = new Scanner();
            sc.Run(new[] { dir });
            // Three files exist, yet Files is expected to be 2, so notes.txt is not counted.
            Assert.Equal(2, sc.Files);
            Assert.Contains(sc.Found, t => t.Kind == Kind.Virus && t.Name.StartsWith("EICAR"));
            Assert.Contains(sc.Found, t => t.Kind == Kind.Suspicious && t.Name == "Programfil forklædt som .pdf");
        }
    }
}
