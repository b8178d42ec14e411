using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Historikken over scanninger. Én JSON-linje pr. scanning i Engine.Folder, ligesom
    /// mailfundene; de nyeste 200 gemmes.
    /// </summary>
    static class History
    {
        static string File_ { get { return Path.Combine(Engine.Folder, "historik.txt"); } }

        /// <summary>Newest first. Broken lines are skipped rather than failing the whole load.</summary>
        public static List<ScanRecord> Load()
        {
            try
            {
                if (!File.Exists(File_)) return new List<ScanRecord>();
                var js = Engine.Serializer();
                return File.ReadAllLines(File_, Encoding.UTF8).Where(l => l.Length > 2).Select(l => { try { return js.Deserialize<ScanRecord>(l); } catch (Exception) { return null; } })
                    .Where(r => r != null).Select(r => { r.When = r.When.ToLocalTime(); return r; })   // JSON-tider læses som UTC
                    .OrderByDescending(r => r.When).ToList();
            }
            catch (Exception) { return new List<ScanRecord>(); }
        }

        public static void Add(ScanRecord r)
        {
            try
            {
                var all = File.Exists(File_) ? File.ReadAllLines(File_, Encoding.UTF8).ToList() : new List<string>();
                all.Add(Engine.Serializer().Serialize(r));
                Directory.CreateDirectory(Engine.Folder);
                // Kun de nyeste 200 – filen vokser ikke uden grænse.
                File.WriteAllLines(File_, all.Skip(Math.Max(0, all.Count - 200)), Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }
}
