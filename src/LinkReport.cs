using System;

namespace DranoNia.CoreShield
{
    /// <summary>"Tjek et link": listen over farlige sider først, så de typiske tegn på svindel.</summary>
    class LinkReport
    {
        public int Verdict;     // 0 ingen tegn på fare, 1 mistænkelig, 2 farlig
        public string Text = "";

        public static LinkReport Check(string link)
        {
            // Et link uden http:// fra en sms eller annonce tjekkes som det, browseren ville åbne.
            string s = (link ?? "").Trim();
            Uri u;
            if (!Uri.TryCreate(s.Contains("://") ? s : "http://" + s, UriKind.Absolute, out u)
                || (u.Scheme != "http" && u.Scheme != "https") || u.Host.Length == 0)
                throw new FormatException("Det ligner ikke et link – indsæt hele adressen, fx https://eksempel.dk/login.");

            string listed, kind = WebList.Find(u.Host, out listed);
            if (kind != null)
                return new LinkReport { Verdict = 2, Text = listed + " står på listen over " + kind + "-sider. Åbn den ikke." };
            // Samme vægte som i mailene: 3 point er et forklædt link, 1-2 et tegn, der bør vække mistanke.
            int pts;
            string issue = MailCheck.UrlIssue(u, out pts);
            if (issue != null) return new LinkReport { Verdict = pts >= 3 ? 2 : 1, Text = issue + "." };
            return new LinkReport { Text = "Linket fører til " + MailCheck.Registrable(u.Host) + ", som ikke står på listen. Tjek, at det er den side, du venter." };
        }
    }
}
