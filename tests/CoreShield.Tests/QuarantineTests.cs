/*
 * Exercises the quarantine round trip. Add takes a scratch file as a threat, removes it from its
 * path and keeps a packed copy in Quarantine.Folder, and Data unpacks that copy. Restore or Delete
 * then ends the item. A missing file, or a path that is occupied again, throws an IOException and
 * leaves the list and the file as they were.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class QuarantineTests
    {
        /// <summary>
        /// Each call makes a new scratch folder, so the fixed name setup.exe never collides between
        /// tests.
        /// </summary>
        static string NewFile(byte[] data)
        {
            string p = Path.Combine(Scratch.Dir("karantaene"), "setup.exe");
            File.WriteAllBytes(p, data);
            return p;
        }

        /// <summary>
        /// Single throws unless the path is listed exactly once, so each test adds a given path
        /// only once.
        /// </summary>
        static QItem Add(string path)
        {
            Quarantine.Add(new Threat { Path = path, Name = "Ransomware (adfærd): test", Kind = Kind.Virus });
            return Quarantine.List().Single(q => q.Path == path);
        }

        [Fact]
        public void AddPacksAndRemovesTheFileAndRestoreBringsItBackByteForByte()
        {
            // Four fixed bytes followed by 5000 bytes of i*7 truncated to a byte: for example,
            // i=40 gives 280, which is stored as 24.
            byte[] data = new byte[] { 0x4D, 0x5A, 0x90, 0 }.Concat(Enumerable.Range(0, 5000).Select(i => (byte)(i * 7))).ToArray();
            string path = NewFile(data);
            var q = Add(path);
            Assert.False(File.Exists(path));
            Assert.Equal("Ransomware (adfærd): test", q.Name);
            // Den pakkede kopi ligger i karantænemappen, men ikke som den kørbare fil.
            Assert.DoesNotContain(Directory.GetFiles(Quarantine.Folder), f => File.ReadAllBytes(f).SequenceEqual(data));
            Assert.Equal(data, Quarantine.Data(q));
            Quarantine.Restore(q);
            Assert.Equal(data, File.ReadAllBytes(path));
            Assert.DoesNotContain(Quarantine.List(), x => x.Path == path);
        }

        [Fact]
        public void DeleteDropsTheItemAndItsPackedCopy()
        {
            string path = NewFile(new byte[] { 1, 2, 3 });
            var q = Add(path);
            // The count is taken after Add, so a drop of exactly one file shows that Delete
            // removed the packed copy and nothing else.
            int files = Directory.GetFiles(Quarantine.Folder).Length;
            Quarantine.Delete(q);
            Assert.DoesNotContain(Quarantine.List(), x => x.Path == path);
            Assert.Equal(files - 1, Directory.GetFiles(Quarantine.Folder).Length);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AddOfAMissingFileThrowsAndListsNothing()
        {
            string path = Path.Combine(Scratch.Dir("karantaene"), "væk.exe");
            Assert.ThrowsAny<IOException>(() => Quarantine.Add(new Threat { Path = path, Name = "x", Kind = Kind.Virus }));
            Assert.DoesNotContain(Quarantine.List(), x => x.Path == path);
        }

        [Fact]
        public void RestoreDoesNotOverwriteANewFileAndKeepsTheItem()
        {
            string path = NewFile(new byte[] { 9, 9, 9 });
            var q = Add(path);
            // A new file now occupies the original path, and Restore is expected to refuse rather
            // than overwrite it.
            File.WriteAllText(path, "ny fil");
            Assert.ThrowsAny<IOException>(() => Quarantine.Restore(q));
            Assert.Equal("ny fil", File.ReadAllText(path));
            Assert.Equal(new byte[] { 9, 9, 9 }, Quarantine.Data(Quarantine.List().Single(x => x.Path == path)));
        }
    }
}
