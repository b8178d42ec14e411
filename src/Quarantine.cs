using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>En fil i karantæne: hvor den lå, hvad der blev fundet, og hvor den pakkede kopi ligger.</summary>
    class QItem
    {
        public string Path = "", Name = "", Id = "", Sha = "", Source = "";
        public DateTime When;
        public long Size;
    }

    /// <summary>
    /// Karantænen: filen pakkes ned (gzip) under Engine.Folder, så den ikke kan starte, og
    /// originalen slettes. Et indeks husker, hvor hver fil lå.
    /// </summary>
    static class Quarantine
    {
        static readonly object gate = new object();

        /// <summary>The folder scans skip (Scanner.Skip), so stored findings are not found again.</summary>
        public static string Folder { get { return Path.Combine(Engine.Folder, "Karantæne"); } }
        static string Index { get { return Path.Combine(Folder, "karantaene.json"); } }
        static string Packed(QItem q) { return Path.Combine(Folder, q.Id + ".gz"); }

        /// <summary>
        /// Throws when the file can't be read or removed; the packed copy is then dropped again, so
        /// nothing is half in quarantine.
        /// </summary>
        public static void Add(Threat t)
        {
            var q = new QItem { Path = t.Path, Name = t.Name, When = DateTime.Now, Id = Guid.NewGuid().ToString("N"),
                                Sha = t.Sha ?? "", Source = Community.SourceOf(t), Size = new FileInfo(t.Path).Length };
            lock (gate)
            {
                Directory.CreateDirectory(Folder);
                try
                {
                    using (var src = File.OpenRead(t.Path))
                    using (var gz = new GZipStream(File.Create(Packed(q)), CompressionMode.Compress))
                        src.CopyTo(gz);
                    // Fund uden hash (ransomware, e-mail) får filens egen, så fællesskabet kan bruge dem.
                    if (q.Sha.Length != 64)
                        using (var sha = SHA256.Create()) using (var s = File.OpenRead(t.Path))
                            q.Sha = string.Concat(sha.ComputeHash(s).Select(b => b.ToString("x2")));
                    File.Delete(t.Path);
                }
                catch (Exception) { File.Delete(Packed(q)); throw; }
                var all = List(); all.Add(q); Save(all);
            }
            Community.Report(q.Sha, q.Name, q.Source, q.Size, false);
        }

        /// <summary>Newest first. A missing or unreadable index gives an empty list.</summary>
        public static List<QItem> List()
        {
            lock (gate)
            {
                try
                {
                    var list = File.Exists(Index) ? Engine.Serializer().Deserialize<List<QItem>>(File.ReadAllText(Index, Encoding.UTF8)) : null;
                    // JSON-tider læses som UTC; listen viser lokal tid.
                    return (list ?? new List<QItem>()).Select(q => { q.When = q.When.ToLocalTime(); return q; }).OrderByDescending(q => q.When).ToList();
                }
                catch (Exception) { return new List<QItem>(); }
            }
        }

        /// <summary>
        /// Unpacks the file to its original path. An existing file there is not overwritten: that
        /// throws and the item stays in quarantine.
        /// </summary>
        public static void Restore(QItem q)
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(q.Path));
                using (var gz = new GZipStream(File.OpenRead(Packed(q)), CompressionMode.Decompress))
                using (var dst = new FileStream(q.Path, FileMode.CreateNew))
                    gz.CopyTo(dst);
                Remove(q);
            }
            // En gendannet fil tæller som et muligt falsk fund.
            Community.Report(q.Sha, q.Name, q.Source, q.Size, true);
        }

        public static void Delete(QItem q)
        {
            lock (gate) Remove(q);
        }

        /// <summary>The original bytes, unpacked in memory.</summary>
        public static byte[] Data(QItem q)
        {
            using (var gz = new GZipStream(File.OpenRead(Packed(q)), CompressionMode.Decompress))
            using (var m = new MemoryStream())
            {
                gz.CopyTo(m);
                return m.ToArray();
            }
        }

        static void Remove(QItem q)
        {
            File.Delete(Packed(q));
            Save(List().Where(x => x.Id != q.Id).ToList());
        }

        static void Save(List<QItem> all)
        {
            File.WriteAllText(Index, Engine.Serializer().Serialize(all), new UTF8Encoding(false));
        }
    }
}
