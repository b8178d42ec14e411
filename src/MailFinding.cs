namespace DranoNia.CoreShield
{
    /// <summary>
    /// Et fund i en mail: point, forklaring og hvor det vises på billedet af mailen
    /// (Where/Mark, med Hot fremhævet og Strike overstreget).
    /// </summary>
    internal class MailFinding
    {
        public int Points;
        public string Text = "";
        public Spot Where;
        public string Mark = "", Hot = "";
        public bool Strike;
        public string Label = "", Fix = "";
        /// <summary>Index into the report's links; -1 when the finding is not about a link.</summary>
        public int Link = -1;
    }

    /// <summary>Værdierne af MailReport.Verdict: 0 ren, 1 mistænkelig, 2 farlig.</summary>
    internal static class MailVerdict
    {
        public const int Bad = 2;
    }
}
