using System;
using System.Collections.Generic;
using System.IO;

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
        public static List<ScanRecord> Load() { return Engine.Lines<ScanRecord>(File_, r => r.When, (r, t) => r.When = t); }

        public static void Add(ScanRecord r) { Engine.AddLine(File_, r); }
    }
}
