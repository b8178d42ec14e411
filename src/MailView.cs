using System.Collections.Generic;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Billedet af mailen, som rapporten gemmer (se MailPicture.ViewOf): kun offentlige felter og
    /// tomme konstruktører, så en genindlæst rapport (JavaScriptSerializer) stadig kan tegnes.
    /// </summary>
    internal class MailView
    {
        public string FromName = "", FromAddr = "", ReplyTo = "", Subject = "", Date = "";
        /// <summary>SPF/DKIM/DMARC-resultaterne i kort form, fx "SPF fail · DMARC fail".</summary>
        public string Auth = "";
        /// <summary>Brødteksten som stykker; et link bærer sit nummer i rapportens Links.</summary>
        public List<Piece> Body = new List<Piece>();

        public class Piece
        {
            public string Text = "";
            public int Link = -1;
        }
    }
}
