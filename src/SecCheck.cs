using System;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// One security-check result, identified by Key, with an optional extra action button.
    /// </summary>
    internal class SecCheck
    {
        public string Key;                         // unik nøgle
        public string Head, Text = "", FixLabel;   // titel / besked / tekst på knappen med ekstra handling
        public Action Fix;                         // udføres af knappen med ekstra handling
        public int  State = Sev.Info;
    }

    /// <summary>SecCheck.State: ok, råd, advarsel, kun til orientering.</summary>
    internal static class Sev
    {
        public const int Ok = 0, Advice = 1, Warn = 2, Info = 3;
    }
}
