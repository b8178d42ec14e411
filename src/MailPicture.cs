/*
 * Turns a read mail into a stored MailView and draws a MailReport's view as a bitmap. ViewOf
 * copies the header fields, shortens the SPF/DKIM/DMARC results, and splits the body into pieces,
 * where a link piece carries its index in the report's link list. Render runs a Painter twice: the
 * first pass measures only (height 0) and returns the total height, and the second pass paints
 * onto a bitmap of that size. Painter numbers the findings in the order of MailReport.Numbered and
 * finds each one's Mark in the sender, reply-to, auth, body or attachment text as a Hit. Styled
 * then cuts the text into Spans, and Flow wraps them, moving the shared y cursor down the picture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Billedet af mailen: afsender, emne og tekst, som modtageren ser dem, med fundenes numre
    /// (samme numre som listen "Hvorfor", MailReport.Numbered) dér hvor de sidder.
    /// </summary>
    internal static class MailPicture
    {
        // Så meget af brødteksten kommer med på billedet.
        const int MaxBody = 20000;

        public static MailView ViewOf(MailMessage m, List<MailLink> links)
        {
            var v = new MailView { FromName = m.FromName, FromAddr = m.FromAddr, ReplyTo = m.ReplyTo, Subject = m.Subject, Date = m.Date };
            // Første resultat af hver slags: "spf=fail ... dmarc=fail" giver "SPF fail · DMARC fail".
            v.Auth = string.Join("  ·  ", Regex.Matches(m.AuthResults, @"\b(spf|dkim|dmarc)=(\w+)", RegexOptions.IgnoreCase).Cast<Match>()
                .GroupBy(x => x.Groups[1].Value.ToUpperInvariant()).Select(x => x.Key + " " + x.First().Groups[2].Value.ToLowerInvariant()));
            // HTML is used as soon as it has any non-whitespace; otherwise the plain-text body is
            // split around bare URLs.
            if (m.Html.Trim().Length > 0)
            {
                // Drops head, style, script and title elements with their contents, plus comments,
                // so their text never reaches the body. Singleline lets the lazy .*? span lines,
                // and \1 makes the closing tag match the opening name.
                string html = Regex.Replace(m.Html, @"<(head|style|script|title)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // at marks the end of the previous anchor, so each gap between anchors is added
                // exactly once.
                int at = 0;
                foreach (Match a in MailCheck.Href.Matches(html))
                {
                    // The markup between the previous anchor and this one becomes readable text.
                    Add(v, Plain(html.Substring(at, a.Index - at)), -1);
                    // Url og tekst som i MailCheck.Links, så linket findes igen i rapportens liste.
                    string url = WebUtility.HtmlDecode(a.Groups[1].Success ? a.Groups[1].Value : (a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Value)).Trim();
                    // Markup inside the anchor text becomes spaces, then entities are decoded and
                    // whitespace runs collapsed, so "<b>Log</b>  ind" ends as "Log ind".
                    string text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(a.Groups[4].Value, "<[^>]+>", " ")).Trim(), @"\s+", " ");
                    // Empty link text falls back to showing the url. The index comes from an exact
                    // url and text match against the report's links; with duplicates FindIndex
                    // returns the first, and no match gives -1, which draws the piece as plain
                    // text.
                    Add(v, text.Length > 0 ? text : url, links.FindIndex(l => l.Url == url && l.Text == text));
                    at = a.Index + a.Length;
                }
                // The tail after the last anchor, or the whole HTML when there are no anchors.
                Add(v, Plain(html.Substring(at)), -1);
            }
            else
            {
                // CRLF becomes LF so Flow sees each line break as a single "\n" token.
                string text = m.Text.Replace("\r\n", "\n");
                int at = 0;
                foreach (Match u in MailCheck.Bare.Matches(text))
                {
                    Add(v, text.Substring(at, u.Index - at), -1);
                    // Bare URLs are matched on Url alone, since plain text has no separate link
                    // text.
                    Add(v, u.Value, links.FindIndex(l => l.Url == u.Value));
                    at = u.Index + u.Length;
                }
                Add(v, text.Substring(at), -1);
            }
            return v;
        }

        static void Add(MailView v, string text, int link)
        {
            // The running length is recomputed from every piece already stored.
            int have = v.Body.Sum(p => p.Text.Length);
            // Only the first piece is trimmed at the start, so the body does not open with blank
            // lines.
            if (v.Body.Count == 0) text = text.TrimStart();
            // Empty pieces are skipped, and once MaxBody characters are stored, every later piece
            // is dropped.
            if (text.Length == 0 || have >= MaxBody) return;
            // Example: with 19990 characters stored and a 30-character piece, 10 characters are
            // kept plus " …", so the total can run two characters past MaxBody.
            if (have + text.Length > MaxBody) text = text.Substring(0, MaxBody - have) + " …";
            v.Body.Add(new MailView.Piece { Text = text, Link = link });
        }

        // HTML som læsbar tekst: blokke giver linjeskift, øvrige mærker fjernes.
        static string Plain(string html)
        {
            // All whitespace, including source newlines, becomes one space first, so only tags
            // decide where lines break.
            string s = Regex.Replace(html, @"\s+", " ");
            // br and block tags, opening or closing, become line breaks.
            s = Regex.Replace(s, @"<br\b[^>]*>|</?(p|div|tr|li|ul|ol|h[1-6]|table|blockquote)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            // The end of a table cell becomes a space, so columns do not run together.
            s = Regex.Replace(s, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
            // Tags are stripped before entities are decoded, so an encoded "&lt;b&gt;" stays
            // visible text instead of being removed as a tag.
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]+>", ""));
            // Each run of spaces and newlines becomes "\n" if it holds one newline and "\n\n" if
            // it holds more; "</p> <p>" gives "\n \n" and so a paragraph break.
            return Regex.Replace(s, @" *\n[ \n]*", x => x.Value.Count(c => c == '\n') > 1 ? "\n\n" : "\n");
        }

        /// <summary>
        /// The layout code is shared by both passes, so the measured height matches what is
        /// painted.
        /// </summary>
        public static Bitmap Render(MailReport r, int width, float scale)
        {
            float h;
            // Measuring needs a Graphics, so a 1×1 bitmap serves as the surface.
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            using (Painter p = new Painter(g, r, 0)) h = p.Paint(width);
            // Example: width 800 at scale 1.5 gives a 1200-pixel-wide bitmap; both sides are at
            // least 1 pixel.
            Bitmap bmp = new Bitmap(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)Math.Ceiling(h * scale)));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // The painter keeps working in unscaled units, and the transform enlarges
                // everything it draws.
                g.ScaleTransform(scale, scale);
                // A fresh Painter gets the measured height, so the white card frame fits, and it
                // starts with an empty badged set.
                using (Painter p = new Painter(g, r, h)) p.Paint(width);
            }
            return bmp;
        }

        // Et stykke tekst med ét udseende. No er fundets nummer (0 = intet); Badge tegner nummeret.
        class Span { public string Text = ""; public Font Font; public Color Color; public int No, Badge; public bool Strike, Link; }

        // Et fund i en tekst: [Start, Start+Len) fremhæves, [HotStart, +HotLen) med rødt.
        class Hit { public int Start, Len, No, HotStart = -1, HotLen; public bool Strike, Badge; }

        /// <summary>
        /// Red and Amber mark findings worth at least 3 points and fewer points (see Of); RedBack
        /// and AmberBack are their text-background tints.
        /// </summary>
        static readonly Color Backdrop = Color.FromArgb(238, 242, 250), Line = Color.FromArgb(219, 226, 241),
            Ink = Color.FromArgb(12, 18, 64), Muted = Color.FromArgb(91, 100, 136), Blue = Color.FromArgb(29, 91, 255),
            Red = Color.FromArgb(200, 30, 45), Amber = Color.FromArgb(194, 122, 0),
            RedBack = Color.FromArgb(255, 224, 224), AmberBack = Color.FromArgb(255, 241, 204);

        /// <summary>
        /// Holds the layout state (y, left, right) and the fonts, and disposes the fonts and the
        /// format when done.
        /// </summary>
        sealed class Painter : IDisposable
        {
            /// <summary>
            /// M is the margin around the white card and P the padding inside it; text runs from
            /// M+P to width−M−P.
            /// </summary>
            const float M = 16, P = 28;
            readonly Graphics g;
            readonly MailReport r;
            readonly float height;   // 0: kun mål
            /// <summary>
            /// The findings in number order; finding nos[k] has number k+1, matching the list in
            /// the report.
            /// </summary>
            readonly List<MailFinding> nos;
            /// <summary>
            /// Numbers that already have a badge somewhere in the picture.
            /// </summary>
            readonly HashSet<int> badged = new HashSet<int>();
            readonly Font ui = new Font("Segoe UI", 14, GraphicsUnit.Pixel), bold, big, small;
            /// <summary>
            /// A typographic format measures without the extra padding of the default one; with
            /// MeasureTrailingSpaces set below, tokens made only of spaces get a real width.
            /// </summary>
            readonly StringFormat fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
            float y, left, right;

            public Painter(Graphics g, MailReport r, float height)
            {
                this.g = g; this.r = r; this.height = height;
                nos = r.Numbered();
                bold = new Font(ui, FontStyle.Bold);
                big = new Font("Segoe UI", 20, FontStyle.Bold, GraphicsUnit.Pixel);
                small = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel);
                fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.SmoothingMode = SmoothingMode.AntiAlias;
            }

            public void Dispose() { ui.Dispose(); bold.Dispose(); big.Dispose(); small.Dispose(); fmt.Dispose(); }

            /// <summary>
            /// During the measuring pass every drawing call is skipped, but the cursor moves the
            /// same way.
            /// </summary>
            bool Draw { get { return height > 0; } }

            public float Paint(int width)
            {
                // A report with no view still paints, using an empty view that shows "(intet
                // emne)".
                MailView v = r.View ?? new MailView();
                left = M + P; right = width - M - P; y = M + P;
                if (Draw)
                {
                    g.Clear(Backdrop);
                    using (Brush b = new SolidBrush(Color.White)) g.FillRectangle(b, M, M, width - 2 * M, height - 2 * M);
                    using (Pen pen = new Pen(Line)) g.DrawRectangle(pen, M, M, width - 2 * M, height - 2 * M);
                }

                string from = v.FromName.Length > 0 ? v.FromName + " <" + v.FromAddr + ">" : v.FromAddr;
                string body = string.Concat(v.Body.Select(x => x.Text));
                // One flag per body character, set below for characters that belong to link
                // pieces.
                bool[] link = new bool[body.Length];
                List<string> files = r.Attachments.Select(a => a.Name).ToList();
                List<Hit> fromHits = new List<Hit>(), replyHits = new List<Hit>(), authHits = new List<Hit>(), bodyHits = new List<Hit>();
                // One hit list per attachment, in the same order as files.
                List<Hit>[] fileHits = files.Select(x => new List<Hit>()).ToArray();

                for (int k = 0; k < nos.Count; k++)
                {
                    MailFinding f = nos[k];
                    int no = k + 1;
                    switch (f.Where)
                    {
                        // Find rejects a match that ends past the name, so an empty name never
                        // gets a hit.
                        case Spot.Name: Keep(fromHits, Find(from, f.Mark, 0, v.FromName.Length, f, no)); break;
                        case Spot.Address: Keep(fromHits, Find(from, f.Mark, v.FromName.Length, from.Length, f, no)); break;
                        case Spot.ReplyTo: Keep(replyHits, Find(v.ReplyTo, f.Mark, 0, v.ReplyTo.Length, f, no)); break;
                        case Spot.Auth: Keep(authHits, Find(v.Auth, f.Mark, 0, v.Auth.Length, f, no)); break;
                        case Spot.Attachment:
                            // The first attachment with exactly that name gets the whole name
                            // marked.
                            int i = files.FindIndex(x => x == f.Mark);
                            if (i >= 0) Keep(fileHits[i], Mark(files[i], 0, files[i].Length, f, no));
                            break;
                        case Spot.Link:
                            // at follows each piece's start offset in the joined body text.
                            int at = 0, found = 0;
                            foreach (MailView.Piece p in v.Body)
                            {
                                // Every piece with the finding's link index is marked, so a link
                                // that appears several times is marked each time.
                                if (f.Link >= 0 && p.Link == f.Link) { Keep(bodyHits, Mark(body, at, p.Text.Length, f, no)); found++; }
                                at += p.Text.Length;
                            }
                            // If no piece carries the link (index -1 or not in the body), the
                            // finding falls back to a text search for Mark.
                            if (found == 0) Keep(bodyHits, Find(body, f.Mark, 0, body.Length, f, no));
                            break;
                        case Spot.Body:
                            // Mark can hold several lines; each is searched separately, and only
                            // its first occurrence is marked.
                            foreach (string s in f.Mark.Split('\n')) Keep(bodyHits, Find(body, s, 0, body.Length, f, no));
                            // Intet bestemt sted (fx en formular): nummeret står foran teksten.
                            if (!bodyHits.Any(x => x.No == no)) Keep(bodyHits, new Hit { No = no });
                            break;
                    }
                }
                int pos = 0;
                // Sets the link flags piece by piece; pos is the piece's start offset in the
                // joined body text.
                foreach (MailView.Piece p in v.Body) { if (p.Link >= 0) for (int i = 0; i < p.Text.Length; i++) link[pos + i] = true; pos += p.Text.Length; }

                // A missing subject is shown as a muted placeholder.
                Flow(new List<Span> { new Span { Text = v.Subject.Length > 0 ? v.Subject : "(intet emne)", Font = big, Color = v.Subject.Length > 0 ? Ink : Muted } });
                y += 8;
                Row("Fra:", from, fromHits);
                if (v.ReplyTo.Length > 0) Row("Svar til:", v.ReplyTo, replyHits);
                // The date row never has findings.
                if (v.Date.Length > 0) Row("Dato:", v.Date, new List<Hit>());
                if (v.Auth.Length > 0) Row("Godkendelse:", v.Auth, authHits);
                Rule();
                Flow(Styled(body, ui, Ink, bodyHits, link));
                if (files.Count > 0)
                {
                    Rule();
                    Flow(new List<Span> { new Span { Text = "Vedhæftede filer (" + files.Count + ")", Font = bold, Color = Muted } });
                    // Attachments pass no link flags, so they never get link colouring.
                    for (int i = 0; i < files.Count; i++) Flow(Styled(files[i], ui, Ink, fileHits[i], null));
                }
                // The legend lists every finding with its badge; these badge spans bypass Keep, so
                // each number appears here whether or not it was placed in the text.
                if (nos.Count > 0)
                {
                    Rule();
                    for (int k = 0; k < nos.Count; k++)
                    {
                        MailFinding f = nos[k];
                        // The label is preferred; the finding's text is the fallback.
                        var s = new List<Span> { new Span { Badge = k + 1 }, new Span { Text = f.Label.Length > 0 ? f.Label : f.Text, Font = bold, Color = Ink } };
                        if (f.Fix.Length > 0) s.Add(new Span { Text = " – " + f.Fix, Font = ui, Color = Muted });
                        Flow(s);
                    }
                }
                // Adds the bottom padding and margin to match the top; Render uses this as the
                // bitmap height.
                return y + P + M;
            }

            // Det første sted et fund tegnes, får det sit nummer.
            void Keep(List<Hit> hits, Hit h)
            {
                // Find returns null when the text is not found, and then nothing is kept.
                if (h == null) return;
                // HashSet.Add returns false for a number already present, so only the first kept
                // hit of each finding carries a badge, in the order Paint processes them.
                h.Badge = badged.Add(h.No);
                hits.Add(h);
            }

            static Hit Find(string text, string what, int from, int to, MailFinding f, int no)
            {
                // An empty Mark never matches, and a start past the end would make IndexOf throw.
                if (string.IsNullOrEmpty(what) || from > text.Length) return null;
                // Only the first case-insensitive occurrence at or after from is tried.
                int i = text.IndexOf(what, from, StringComparison.OrdinalIgnoreCase);
                // A match that runs past to is rejected, and later occurrences are not searched.
                return i < 0 || i + what.Length > to ? null : Mark(text, i, what.Length, f, no);
            }

            static Hit Mark(string text, int start, int len, MailFinding f, int no)
            {
                Hit h = new Hit { Start = start, Len = len, No = no, Strike = f.Strike };
                // Det varme stykke står sidst i det markerede: domænet i adressen, endelsen i filnavnet.
                int k = f.Hot.Length > 0 ? text.Substring(start, len).LastIndexOf(f.Hot, StringComparison.OrdinalIgnoreCase) : -1;
                if (k >= 0) { h.HotStart = start + k; h.HotLen = f.Hot.Length; }
                return h;
            }

            void Row(string label, string value, List<Hit> hits)
            {
                // The row label is inserted as a muted span before the styled value.
                List<Span> s = Styled(value, ui, Ink, hits, null);
                s.Insert(0, new Span { Text = label + " ", Font = ui, Color = Muted });
                Flow(s);
            }

            void Rule()
            {
                // The line sits 10 pixels below y, in the middle of the 20-pixel gap.
                if (Draw) using (Pen pen = new Pen(Line)) g.DrawLine(pen, left, y + 10, right, y + 10);
                y += 20;
            }

            List<Span> Styled(string text, Font font, Color color, List<Hit> hits, bool[] link)
            {
                int n = text.Length;
                // Per character: the finding number for the background (0 = none), red highlight,
                // and strikethrough.
                int[] no = new int[n]; bool[] hot = new bool[n], strike = new bool[n];
                // Numre tegnes efter tegn nr. i (-1: foran teksten).
                var badges = new Dictionary<int, List<int>>();
                foreach (Hit h in hits)
                {
                    // Where hits overlap, the first hit keeps the number for the background, while
                    // strikethrough from any hit sticks.
                    for (int i = h.Start; i < h.Start + h.Len; i++) { if (no[i] == 0) no[i] = h.No; strike[i] |= h.Strike; }
                    // The loop condition ends at once when HotStart is -1.
                    for (int i = h.HotStart; i >= 0 && i < h.HotStart + h.HotLen; i++) hot[i] = true;
                    if (!h.Badge) continue;
                    // The badge goes after the hit's last character; for Len 0 that is Start−1.
                    List<int> b; int end = h.Start + h.Len - 1;
                    if (!badges.TryGetValue(end, out b)) badges[end] = b = new List<int>();
                    b.Add(h.No);
                }
                var o = new List<Span>();
                // Emits every badge whose position is i.
                Action<int> badge = i => { List<int> b; if (badges.TryGetValue(i, out b)) o.AddRange(b.Select(x => new Span { Badge = x })); };
                badge(-1);
                for (int i = 0; i < n;)
                {
                    int j = i + 1;
                    while (j < n && no[j] == no[i] && hot[j] == hot[i] && strike[j] == strike[i] && (link == null || link[j] == link[i]) && !badges.ContainsKey(j - 1)) j++;
                    bool ln = link != null && link[i];
                    // Red highlight overrides everything, drawn bold and red; otherwise link
                    // characters are blue.
                    o.Add(new Span { Text = text.Substring(i, j - i), Font = hot[i] ? bold : font, Color = hot[i] ? Red : ln ? Blue : color, No = no[i], Strike = strike[i], Link = ln });
                    badge(j - 1);
                    i = j;
                }
                return o;
            }

            float Width(string s, Font f) { return g.MeasureString(s, f, PointF.Empty, fmt).Width; }

            // Ombryder stykkerne mellem left og right fra y; ord bredere end linjen deles.
            void Flow(List<Span> spans)
            {
                // The line height is the tallest font among the spans plus 6; a badge-only row
                // uses the UI font.
                float lh = spans.Where(s => s.Font != null).Select(s => s.Font.GetHeight(g)).DefaultIfEmpty(ui.GetHeight(g)).Max() + 6;
                float x = left;
                foreach (Span s in spans)
                {
                    if (s.Badge > 0)
                    {
                        // The badge circle is one UI line high plus 2, wraps like a word, and is
                        // centred vertically in the line.
                        float d = ui.GetHeight(g) + 2;
                        if (x + d > right && x > left) { x = left; y += lh; }
                        Badge(x + 2, y + (lh - d) / 2, d, s.Badge);
                        x += d + 4;
                        continue;
                    }
                    // Tokens are a single newline, a run of whitespace without newlines, or a
                    // word.
                    foreach (Match t in Regex.Matches(s.Text, @"\n|[^\S\n]+|\S+"))
                    {
                        string w = t.Value;
                        if (w == "\n") { x = left; y += lh; continue; }
                        bool blank = w.Trim().Length == 0;
                        // Whitespace at the start of a line is dropped.
                        if (blank && x == left) continue;
                        float ww = Width(w, s.Font);
                        // A token that does not fit moves to a new line unless it is already at
                        // the line start; whitespace that would start the new line is dropped.
                        if (x + ww > right && x > left) { x = left; y += lh; if (blank) continue; }
                        // A word wider than the whole line is cut into chunks, each on its own
                        // line, until the rest fits.
                        while (ww > right - left)
                        {
                            int k = Fit(w, s.Font, right - left);
                            Put(s, w.Substring(0, k), x, lh);
                            x = left; y += lh; w = w.Substring(k); ww = Width(w, s.Font);
                        }
                        Put(s, w, x, lh);
                        x += ww;
                    }
                }
                // Moves y below the last line, so the next Flow always starts on a new line.
                y += lh;
            }

            int Fit(string w, Font f, float room)
            {
                // Binary search for the longest prefix that fits. The result is at least 1, so the
                // split loop always progresses, and at most Length−1, so some part is always left
                // over.
                int lo = 1, hi = w.Length - 1;
                while (lo < hi) { int mid = (lo + hi + 1) / 2; if (Width(w.Substring(0, mid), f) <= room) lo = mid; else hi = mid - 1; }
                return lo;
            }

            /// <summary>
            /// Findings worth 3 points or more get the hard colour, all others the soft one.
            /// </summary>
            Color Of(int no, Color hard, Color soft) { return nos[no - 1].Points >= 3 ? hard : soft; }

            void Put(Span s, string w, float x, float lh)
            {
                if (!Draw) return;
                float ww = Width(w, s.Font), fh = s.Font.GetHeight(g), ty = y + (lh - fh) / 2;
                // Finding text gets a tinted background just inside the line height.
                if (s.No > 0) using (Brush b = new SolidBrush(Of(s.No, RedBack, AmberBack))) g.FillRectangle(b, x, y + 1, ww, lh - 2);
                using (Brush b = new SolidBrush(s.Color)) g.DrawString(w, s.Font, b, x, ty, fmt);
                // Links are underlined in their own colour, just under the text.
                if (s.Link) using (Pen pen = new Pen(s.Color)) g.DrawLine(pen, x, ty + fh - 1, x + ww, ty + fh - 1);
                if (s.Strike) using (Pen pen = new Pen(Red, 1.6f)) g.DrawLine(pen, x, ty + fh / 2 + 1, x + ww, ty + fh / 2 + 1);
            }

            void Badge(float x, float top, float d, int no)
            {
                if (!Draw) return;
                // The circle's colour follows the finding's points, and the number is centred in
                // small white text.
                using (Brush b = new SolidBrush(Of(no, Red, Amber))) g.FillEllipse(b, x, top, d, d);
                string s = no.ToString();
                SizeF z = g.MeasureString(s, small, PointF.Empty, fmt);
                g.DrawString(s, small, Brushes.White, x + (d - z.Width) / 2, top + (d - z.Height) / 2, fmt);
            }
        }
    }
}
