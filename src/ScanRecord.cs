using System;
using System.Collections.Generic;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>En gemt scanning: hvornår, hvilken slags, hvor mange filer og fundene.</summary>
    class ScanRecord
    {
        public DateTime When;
        public string Type = "";
        public int Files;
        public List<Threat> Threats = new List<Threat>();

        /// <summary>The text "Gem rapport" saves.</summary>
        public string Report()
        {
            var sb = new StringBuilder();
            sb.AppendLine("CoreShield " + Program.Version + " – rapport over scanning");
            sb.AppendLine("Tidspunkt: " + When.ToString("dd-MM-yyyy HH:mm"));
            sb.AppendLine("Scanning: " + Type);
            sb.AppendLine("Filer scannet: " + Files.ToString("N0"));
            sb.AppendLine("Fund: " + (Threats.Count == 0 ? "ingen" : Threats.Count.ToString()));
            foreach (var t in Threats)
            {
                sb.AppendLine();
                sb.AppendLine(t.KindText + ": " + t.Name);
                sb.AppendLine("    " + t.Path);
            }
            return sb.ToString();
        }
    }
}
