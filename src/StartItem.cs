/*
 * Holds one startup entry's flags and sources, and derives its publisher, verdict text and 0–2
 * risk level by checking those flags in a fixed order where the first match wins.
 */
namespace DranoNia.CoreShield
{
    internal class StartItem
    {
        public string Name, Where, Command, File;
        public bool Missing, Signed, Windows, Machine;
        public Threat Threat;
        public string Approved;   // kilden under StartupApproved (Run, Run32, StartupFolder)
        public string ValueName;  // registry-navnet (hvis det finnes)
        public string TaskPath;   // planlagt opgave
        public string PackageKey;
        public bool Policy;
        public string Signer = "", Company = "";
        /// <summary>
        /// Entries count as enabled unless set otherwise, and Status turns this flag into Danish
        /// display text.
        /// </summary>
        public bool Enabled = true;
        public string Status { get { return Enabled ? "Aktiveret" : "Deaktiveret"; } }
        public string Publisher {
            get {
                // Missing is checked first, so a missing file shows an empty publisher even when
                // Signed is true.
                if (Missing) return "";
                if (Signed) return Signer;
                if (Windows) return "Microsoft Windows";
                return Company;
            }
        }
        // et klart, alment svar: hvad er det – og skal du agte på det?
        public string Verdict {
            get {
                // A threat overrides every flag; with no threat, Missing plus Windows yields the
                // missing-file text.
                if (Threat != null) return Threat.KindText + ": " + Threat.Name;
                if (Missing) return "Filen findes ikke længere";
                if (Windows) return "Windows' egen";
                if (Signed) return "Signeret";
                return "Usigneret – tjek udgiveren";
            }
        }
        // 0 = i orden, 1 = til eftersyn, 2 = højrisiko
        public int Level
        {
            get
            {
                // A threat whose Kind is the enum's default value rates 2; any other kind rates 1.
                if (Threat != null) return Threat.Kind != default(Kind) ? 1 : 2;
                if (Missing || Windows || Signed) return 0;
                // Only an existing, unsigned, non-Windows entry without a threat reaches this
                // line.
                return 1;
            }
        }
    }
}
