using System.Collections.Generic;

namespace DranoNia.CoreShield
{
    /// <summary>En læst mail (se Mail.Read). Tekstfelterne er aldrig null.</summary>
    internal class MailMessage
    {
        public string Subject = "", Date = "", AuthResults = "";
        public string FromName = "", FromAddr = "", ReplyTo = "";
        public string Text = "", Html = "";
        public List<MailAttachment> Attachments = new List<MailAttachment>();
    }

    /// <summary>En vedhæftet fil. Note er null, når intet er fundet.</summary>
    internal class MailAttachment
    {
        public string Name = "", Type = "";
        public byte[] Data = new byte[0];
        public string Note;
        public Threat Threat;
    }

    /// <summary>Et link i mailen: adressen, den viste tekst og hvad der er galt med det ("" = intet).</summary>
    internal class MailLink
    {
        public string Url = "", Text = "", Issue = "";
    }
}
