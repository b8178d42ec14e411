/*
 * Collects one mail's scan result: verdict, score, findings, attachments, links and view. Findings
 * feed both the ranked list and the one-line summary, which falls back to the verdict text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DranoNia.CoreShield
{
    internal class MailReport
    {
        public string File;
        public string Subject = "";
        public string From = "";
        public int Verdict;   // 0 ren, 1 mistænkelig, 2 farlig
        public int Score;
        public List<MailFinding> Findings = new List<MailFinding>();
        public List<MailAttachment> Attachments = new List<MailAttachment>();
        public List<MailLink> Links = new List<MailLink>();
        public MailView View = new MailView();
        /// <summary>
        /// Drops findings with zero or negative points, then sorts highest first; ties keep their
        /// list order.
        /// </summary>
        public List<MailFinding> Numbered()
        {
            return Findings.Where(x => x.Points > 0).OrderByDescending(x => x.Points).ToList();
        }
        public MailReport Light()
        {
            // Shallow copy, so Findings, Links and View stay shared with the original.
            var r = (MailReport)MemberwiseClone();
            // Only the attachments are rebuilt, carrying Name, Type and Note.
            r.Attachments = Attachments.Select(a => new MailAttachment { Name = a.Name, Type = a.Type, Note = a.Note }).ToList();
            return r;
        }
        public string VerdictText
        {
            // Any value other than MailVerdict.Bad or 1, including 0, yields the no-danger text.
            get { return Verdict == MailVerdict.Bad ? "Farlig" : (Verdict == 1 ? "Mistænkelig" : "Ingen tegn på fare"); }
        }
        public string Summary
        {
            get
            {
                // Same ranking as Numbered.
                var worst = Findings.Where(x => x.Points > 0).OrderByDescending(x => x.Points).FirstOrDefault();
                return worst != null ? worst.Text : VerdictText;
            }
        }
    }
}
