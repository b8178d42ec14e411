/*
 * Tests the rules that name suspicious content: script command lines, shortcut files, and Office
 * macros in compound-file and zip form. It also checks the scanner applying them to a document
 * inside a zip. Lnk and VbaDoc build minimal inputs by hand. A rule returns null when it finds
 * nothing, and otherwise the Danish reason.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("IEX (New-Object Net.WebClient).DownloadString('http://x.example/a')", "Henter kode fra internettet og kører den")]
        [InlineData("powershell.exe -NoP -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQA", "Kører en skjult, kodet PowerShell-kommando")]
        [InlineData("mshta http://x.example/a.hta", "Kører et script direkte fra internettet")]
        [InlineData("Invoke-WebRequest http://x.example/report.csv -OutFile report.csv", null)]
        [InlineData("Start-Process notepad.exe", null)]
        [InlineData(null, null)]
        public void ScriptRule(string text, string why)
        {
            // The benign download, the process start and null input all expect null back rather
            // than an exception.
            Assert.Equal(why, Rules.Script(text));
        }

        [Fact]
        public void TextReadsUtf16AndUtf8()
        {
            // Text with and without the UTF-16 little-endian byte order mark, and UTF-8 text with
            // its mark, must all decode to the plain string.
            Assert.Equal("iex x", Rules.Text(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("iex x")).ToArray()));
            Assert.Equal("iex x", Rules.Text(Encoding.Unicode.GetBytes("iex x")));
            Assert.Equal("ære", Rules.Text(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("ære")).ToArray()));
        }

        /// <summary>A .lnk: the 0x4C header, then the arguments as UTF-16.</summary>
        static byte[] Lnk(string args)
        {
            // The first four bytes hold 0x4C, the header size, in the machine's byte order; the
            // rest of the 76-byte header stays zero.
            var b = new byte[0x4C];
            BitConverter.GetBytes(0x4C).CopyTo(b, 0);
            // The target path, a NUL, then the arguments follow, all in UTF-16 with no length
            // fields.
            return b.Concat(Encoding.Unicode.GetBytes("C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\0" + args)).ToArray();
        }

        [Fact]
        public void ShortcutRule()
        {
            Assert.Equal("Genvej: henter kode fra internettet og kører den",
                Rules.Shortcut(Lnk("-w hidden -c iex (iwr http://x.example/p.ps1)")));
            Assert.Null(Rules.Shortcut(Lnk("-NoExit")));
            // The same kind of command in ASCII, but without the 0x4C header, must give null.
            Assert.Null(Rules.Shortcut(Encoding.ASCII.GetBytes("not a shortcut at all, no header here ............................ iex (iwr http://x)")));
        }

        /// <summary>VBA source in MS-OVBA's compressed container, all literal tokens, inside some OLE-like bytes.</summary>
        internal static byte[] VbaDoc(string source)
        {
            var m = new MemoryStream();
            m.Write(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0 }, 0, 10);
            byte[] src = Encoding.ASCII.GetBytes(source);
            // Signature byte 1 opens the compressed container.
            m.WriteByte(1);
            for (int at = 0; at < src.Length; at += 4096)
            {
                var chunk = new MemoryStream();
                for (int i = at; i < Math.Min(src.Length, at + 4096); i += 8)
                {
                    // A zero flag byte marks the following eight or fewer bytes as literals. For
                    // example, 20 source bytes become three flag bytes plus 20 literals, 23 bytes
                    // in all.
                    chunk.WriteByte(0);
                    chunk.Write(src, i, Math.Min(8, Math.Min(src.Length, at + 4096) - i));
                }
                // The low 12 bits hold the chunk size including its 2-byte header, minus 3, and
                // 0xB000 sets the compressed flag and signature bits. For the 23-byte example this
                // gives 0xB000 | 22 = 0xB016, written low byte first.
                int header = 0xB000 | (int)(chunk.Length + 2 - 3);
                m.WriteByte((byte)header); m.WriteByte((byte)(header >> 8));
                chunk.WriteTo(m);
            }
            m.Write(new byte[16], 0, 16);
            return m.ToArray();
        }

        const string AutoShell = "Attribute VB_Name = \"ThisDocument\"\r\nSub AutoOpen()\r\n  Shell \"cmd /c calc.exe\"\r\nEnd Sub\r\n";

        [Fact]
        public void MacroRuleInOleAndOoxml()
        {
            Assert.Equal("Office-makro, der starter et program, når dokumentet åbnes", Rules.Macro(VbaDoc(AutoShell)));
            // Neither a macro without Shell nor a Shell call outside an auto-open procedure is
            // flagged.
            Assert.Null(Rules.Macro(VbaDoc("Attribute VB_Name = \"Module1\"\r\nSub Sum()\r\n  Range(\"A1\").Value = 2\r\nEnd Sub\r\n")));
            Assert.Null(Rules.Macro(VbaDoc("Attribute VB_Name = \"Module1\"\r\nSub Knap()\r\n  Shell \"notepad.exe\"\r\nEnd Sub\r\n")));

            var zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after disposing the archive, which is
            // what writes the zip's central directory.
            using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var s = z.CreateEntry("word/vbaProject.bin").Open()) { byte[] v = VbaDoc(AutoShell); s.Write(v, 0, v.Length); }
            Assert.Equal("Office-makro, der starter et program, når dokumentet åbnes", Rules.Macro(zip.ToArray()));
        }

        [Fact]
        public void ScannerAppliesTheRulesInsideZip()
        {
            string dir = Scratch.Dir("rules");
            string path = Path.Combine(dir, "pakke.zip");
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("readme.txt").Open())) w.Write("hej");
                byte[] doc = VbaDoc(AutoShell);
                using (var s = z.CreateEntry("docs/faktura.doc").Open()) s.Write(doc, 0, doc.Length);
            }
            // The harmless readme is passed over. The finding is Suspicious rather than Virus, and
            // the archive entry's path is appended after the reason.
            Threat t = Scanner.Check(path);
            Assert.Equal(Kind.Suspicious, t.Kind);
            Assert.Equal("Office-makro, der starter et program, når dokumentet åbnes – i arkivet: docs/faktura.doc", t.Name);
        }
    }
}
