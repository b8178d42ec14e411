/*
 * Turns raw mail bytes into a MailMessage. Read looks at the first four bytes: files that start
 * like a compound file go to Msg, and everything else goes to Mime. Mime reads the bytes as
 * Latin-1, splits the header from the body, unfolds the header fields, fills the sender fields
 * through Fill, and hands the body to Part. Part walks the MIME tree recursively, adding text,
 * HTML and attachments to the same MailMessage. Msg uses Cfb to list the named streams of a .msg
 * file and reads its properties from them. Multipart nesting stops at depth 12, opening of
 * attached mail stops at depth 4, and attachments are capped at 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DranoNia.CoreShield
{
    // E-mail-læser: læser .eml og Outlooks .msg til en MailMessage med emne, afsender,
    // brødtekst (tekst og HTML) og vedhæftninger.
    //
    // Bevidst robust over komplet: man kan ikke forhåndsvurdere hver afsenders MIME-stil,
    // så læseren tåler multipart (alle dybder, ét niveau af genbrugt grænse), base64,
    // quoted-printable, linjeskiftstyper, Outlook-CF/LF, RFC 2231 filnavne, inline billeder
    // og e-mail indeni e-mail.
    internal static class Mail
    {
        public static MailMessage Read(byte[] raw, string name)
        {
            // Only the first four bytes are checked here. Cfb checks the full 8-byte signature and
            // throws InvalidDataException on a mismatch.
            return (raw.Length >= 8 && raw[0] == 0xD0 && raw[1] == 0xCF &&
                    raw[2] == 0x11 && raw[3] == 0xE0) ? Msg(raw) : Mime(raw);
        }

        // Rå filbytes som Latin-1-tegn (0–255), ikke kodesidetegn: sådan bevares hver byte
        // uanset hvilken kodeside mailen selv fortæller den er i.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public static MailMessage Mime(byte[] raw, int depth = 0)
        {
            MailMessage m = new MailMessage();
            // One char per byte, so Decode can get the exact bytes back with Latin1.GetBytes.
            string all = Latin1.GetString(raw), head, body;
            Split(all, out head, out body);
            Dictionary<string, string> h = Headers(head);
            Fill(m, h);
            Part(m, h, body, depth);
            return m;
        }

        // Adskil hoved og brødtekst ved den første tomme linje (CRLF eller LF).
        // Mangler den tomme linje helt, er det hele hoved.
        private static void Split(string s, out string head, out string body)
        {
            // "\r\n\r\n" contains no "\n\n", so j only finds a bare-LF blank line. Whichever blank
            // line comes first wins. For example, "A: 1\n\nB" gives i = -1 and j = 4, so head is
            // "A: 1" and body is "B".
            int i = s.IndexOf("\r\n\r\n", StringComparison.Ordinal), n = 4;
            int j = s.IndexOf("\n\n", StringComparison.Ordinal);
            if (i < 0 || (j >= 0 && j < i)) { i = j; n = 2; }
            if (i < 0) { head = s; body = ""; return; }
            head = s.Substring(0, i);
            body = s.Substring(i + n);
        }

        // Alle felter (folding foldet ud; første forekomst af et felt gælder).
        private static Dictionary<string, string> Headers(string head)
        {
            Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string key = null;
            StringBuilder val = new StringBuilder();
            // Stores the pending field. Later duplicates are ignored because of ContainsKey, and a
            // null key (a line without a usable colon) stores nothing.
            Action add = () => { if (key != null && !h.ContainsKey(key)) h[key] = val.ToString().Trim(); };
            string s = head.Replace("\r\n", "\n");
            foreach (string line in s.Split('\n'))
            {
                // A line that starts with a space or tab continues the previous field and is
                // joined with a single space.
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t')) { val.Append(' ').Append(line.Trim()); continue; }
                add();
                int c = line.IndexOf(':');
                // A colon at position 0 or no colon drops the field. Continuation lines that
                // follow it are collected but never stored.
                if (c <= 0) { key = null; continue; }
                key = line.Substring(0, c).Trim();
                val.Clear().Append(line.Substring(c + 1));
            }
            add();
            return h;
        }

        /// <summary>
        /// Missing fields come back as "", so callers can use .Length without a null check.
        /// </summary>
        private static string H(Dictionary<string, string> h, string k) { string v; return h.TryGetValue(k, out v) ? v : ""; }

        private static void Fill(MailMessage m, Dictionary<string, string> h)
        {
            m.Subject = Words(H(h, "Subject"));
            m.Date = H(h, "Date");
            m.AuthResults = H(h, "Authentication-Results");
            // The Reply-To display name is read into rn and then discarded.
            Address(Words(H(h, "From")), out m.FromName, out m.FromAddr);
            string rn;
            Address(Words(H(h, "Reply-To")), out rn, out m.ReplyTo);
        }

        // "Navn <adresse>" (også med anførselstegn) eller bare adressen.
        public static void Address(string v, out string name, out string addr)
        {
            v = v.Trim(); Match m = Regex.Match(v, "<([^>]*)>");
            if (m.Success) { addr = m.Groups[1].Value.Trim(); name = v.Substring(0, m.Index).Trim().Trim('"').Trim(); }
            else { addr = v.Trim('"'); name = ""; }
        }

        // RFC 2047: =?charset?B|Q?...?=. Først rettes UTF-8 læst som Latin-1 (se Utf8()),
        // tilstødende kodede ord sættes sammen, og hvert ord afkodes i sin egen kodeside.
        // '_' som blank gælder kun i den kodede tekst.
        public static string Words(string v)
        {
            v = Utf8(v);
            // Removes the whitespace between two encoded words while keeping both markers. Each
            // word is still decoded on its own by the next regex.
            v = Regex.Replace(v, @"\?=\s+=\?", "?==?");
            return Regex.Replace(v, @"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=", x =>
            {
                // If the charset, base64 or QP step throws, the encoded word is left exactly as it
                // was written.
                try
                {
                    Encoding e = Charset(x.Groups[1].Value);
                    byte[] b = x.Groups[2].Value.ToUpperInvariant() == "B"
                        ? Convert.FromBase64String(Pad(x.Groups[3].Value))
                        : Qp(x.Groups[3].Value.Replace('_', ' '), true);
                    return e.GetString(b);
                }
                catch (Exception) { return x.Value; }
            });
        }

        // Er teksten gyldig UTF-8 læst som Latin-1, afkodes den som UTF-8; ellers er den uændret.
        private static string Utf8(string latin)
        {
            // Pure ASCII returns at once. Otherwise the strict decoder (throwOnInvalid) must
            // accept the bytes; for example, "Ã¸" (C3 B8) becomes "ø".
            byte[] b = Latin1.GetBytes(latin);
            if (!b.Any(x => x >= 128)) return latin;
            try { return new UTF8Encoding(false, true).GetString(b); } catch (Exception) { return latin; }
        }

        private static string Pad(string b64)
        {
            // Strips whitespace and any existing '=' and then pads to a multiple of 4. For
            // example, 10 chars get 2 '=' and 8 chars get none. A length of 4k+1 stays invalid,
            // and callers catch that error.
            b64 = Regex.Replace(b64, "[^A-Za-z0-9+/]", "");
            return b64 + new string('=', (4 - b64.Length % 4) % 4);
        }

        private static Encoding Charset(string name)
        {
            // Cuts an RFC 2231 language suffix such as "utf-8*da". Empty or unknown names fall
            // back to UTF-8, and "utf8" is mapped to "utf-8".
            name = (name ?? "").Trim().Trim('"');
            int s = name.IndexOf('*');
            if (s > 0) name = name.Substring(0, s);
            try { return name.Length == 0 ? Encoding.UTF8 : Encoding.GetEncoding(name.Equals("utf8", StringComparison.OrdinalIgnoreCase) ? "utf-8" : name); }
            catch (Exception) { return Encoding.UTF8; }
        }

        // "type; charset="UTF-8"; name*0*="..."; name*1*="...";" (RFC 2231-udvidelser).
        private static string Params(string v, Dictionary<string, string> p)
        {
            // Splits on semicolons outside double quotes. parts[0] is the bare type or disposition
            // value.
            List<string> parts = new List<string>();
            StringBuilder cur = new StringBuilder(); bool q = false;
            foreach (char c in v)
            {
                if (c == '"') q = !q;
                if (c == ';' && !q) { parts.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(c);
            }
            parts.Add(cur.ToString());
            var cont = new SortedDictionary<string, string>();
            string charset = "utf-8";
            foreach (string part in parts.Skip(1))
            {
                int c = part.IndexOf('=');
                if (c <= 0) continue;
                string k = part.Substring(0, c).Trim().ToLowerInvariant();
                string val = part.Substring(c + 1).Trim().Trim('"');
                // Matches keys such as "filename*", "filename*0" and "filename*1*". Group 2 is the
                // segment number and group 3 is the trailing star.
                Match m = Regex.Match(k, @"^(\w+)\*(\d+)?(\*)?$");
                if (m.Success)
                {
                    // Percent-decoding applies only to extended segments or the unnumbered "name*"
                    // form. charset is passed by ref, so a later segment without its own charset
                    // prefix uses the one from the first segment.
                    if (m.Groups[3].Success || !m.Groups[2].Success) val = Rfc2231(val, ref charset);
                    // Zero-padding to four digits makes the SortedDictionary order segments by
                    // number. For example, "name|0002" comes before "name|0010".
                    cont[m.Groups[1].Value + "|" + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value).ToString("d4") : "0000")] = val;
                }
                else p[k] = Words(val);
            }
            // Joins the segments in order. This runs after the plain parameters, so a continued
            // value overwrites a plain one with the same name. For example,
            // filename*0*=utf-8''%C3%A6 and filename*1*=.pdf give "æ.pdf".
            foreach (var kv in cont.GroupBy(kv => kv.Key.Split('|')[0]))
                p[kv.Key] = string.Concat(kv.Select(x => x.Value));
            return parts[0].Trim().ToLowerInvariant();
        }

        private static string Rfc2231(string v, ref string charset)
        {
            // Takes the form "charset'language'value". An empty charset keeps the current one.
            Match m = Regex.Match(v, @"^([^']*)'[^']*'(.*)$");
            if (m.Success) { if (m.Groups[1].Value.Length > 0) charset = m.Groups[1].Value; v = m.Groups[2].Value; }
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < v.Length; i++)
            {
                int b;
                // "%XX" becomes one byte. Any other char, including a '%' with no hex after it, is
                // cast straight to a byte.
                if (v[i] == '%' && i + 3 <= v.Length && int.TryParse(v.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out b))
                { bytes.Add((byte)b); i += 2; } else bytes.Add((byte)v[i]);
            }
            return Charset(charset).GetString(bytes.ToArray());
        }

        private static void Part(MailMessage m, Dictionary<string, string> h, string body, int depth)
        {
            Dictionary<string, string> cp = new Dictionary<string, string>();
            // An absent Content-Type becomes "", which is then treated as text/plain.
            string type = Params(H(h, "Content-Type"), cp); if (type.Length == 0) type = "text/plain";
            Dictionary<string, string> cd = new Dictionary<string, string>();
            string disp = Params(H(h, "Content-Disposition"), cd);
            // A filename from Content-Disposition takes priority over name from Content-Type.
            string name; if (!cd.TryGetValue("filename", out name) && !cp.TryGetValue("name", out name)) name = null;

            // Past depth 12 a multipart is not split. It falls through and is appended as text
            // unless it has an attachment disposition or a name.
            if (type.StartsWith("multipart/") && depth < 12)
            {
                string boundary;
                // A multipart without a boundary adds nothing to the message.
                if (!cp.TryGetValue("boundary", out boundary) || boundary.Length == 0) return;
                // Matches "--boundary" or "--boundary--" at the start of the body or after a
                // newline, followed only by blanks before the line end. parts[0] is the preamble,
                // and a non-blank epilogue after the closing boundary is parsed as one more part.
                string[] parts = Regex.Split(body, @"(?:^|\r?\n)" + Regex.Escape("--" + boundary) + @"(?:--)?[ \t]*(?:\r?\n|$)");
                foreach (string p in parts.Skip(1))
                {
                    if (p.Trim().Length == 0) continue;
                    string ph, pb; Split(p, out ph, out pb);
                    if (ph.Length > 0 && !ph.Contains(":")) { pb = p; ph = ""; } // grænsen var citeret ét niveau længere nede
                    // Every level appends to the same MailMessage m.
                    Part(m, Headers(ph), pb, depth + 1);
                }
                return;
            }

            byte[] data = Decode(H(h, "Content-Transfer-Encoding"), body);
            // A part counts as an attachment if its disposition is "attachment", if it has any
            // file name, or if its type is not text, multipart or message/delivery-status. Inline
            // images therefore count too.
            bool att = disp == "attachment" || name != null || (!type.StartsWith("text/") && !type.StartsWith("multipart/") && type != "message/delivery-status");
            if (type == "message/rfc822" && name == null) name = "vedhæftet mail.eml";
            if (att)
            {
                if (m.Attachments.Count < 100)
                    m.Attachments.Add(new MailAttachment { Name = name ?? "uden navn" + Ext(type), Type = type, Data = data });
                // depth counts multipart levels as well, so a mail attached deep inside multiparts
                // is stored as an attachment but not opened. Attachments found inside get names
                // like "outer › inner", and the same cap of 100 applies.
                if (type == "message/rfc822" && depth < 4)
                {
                    MailMessage inner = Mime(data, depth + 1);
                    foreach (MailAttachment a in inner.Attachments) { a.Name = name + " › " + a.Name; if (m.Attachments.Count < 100) m.Attachments.Add(a); }
                    m.Html += inner.Html; m.Text += "\n" + inner.Text;
                }
                return;
            }
            string cs;
            // Parts without a charset parameter are decoded as UTF-8.
            string text = Charset(cp.TryGetValue("charset", out cs) ? cs : "utf-8").GetString(data);
            // HTML parts are joined as they are, while text parts are separated by a newline.
            if (type == "text/html") m.Html += text; else m.Text += (m.Text.Length > 0 ? "\n" : "") + text;
        }

        private static string Ext(string type)
        {
            // Only a few types get an extension; every other type gets "".
            switch (type)
            {
                case "application/pdf": return ".pdf";
                case "application/zip": case "application/x-zip-compressed": return ".zip";
                case "image/png": return ".png";
                case "image/jpeg": return ".jpg";
                case "text/html": return ".html";
                case "application/x-msdownload": return ".exe";
                default: return "";
            }
        }

        private static byte[] Decode(string cte, string body)
        {
            cte = cte.Trim().ToLowerInvariant();
            // Invalid base64 gives an empty byte array instead of throwing.
            if (cte == "base64")
            {
                try { return Convert.FromBase64String(Pad(body)); } catch (FormatException) { return new byte[0]; }
            }
            if (cte == "quoted-printable") return Qp(body, false);
            // Other encodings (absent, 7bit, 8bit, binary) get the original bytes back through
            // Latin-1.
            return Latin1.GetBytes(body);
        }

        // Bløde linjeskift og =XX. Øvrige tegn går som Latin-1-byte videre til
        // charset-afkodningen (se Latin1-noten øverst).
        private static byte[] Qp(string s, bool header)
        {
            List<byte> o = new List<byte>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '=')
                {
                    // "=\n" and "=\r\n" are soft line breaks and are dropped entirely.
                    if (i + 1 < s.Length && s[i + 1] == '\n') { i += 1; continue; }
                    if (i + 2 < s.Length && s[i + 1] == '\r' && s[i + 2] == '\n') { i += 2; continue; }
                    int x;
                    // For example, "caf=C3=A9" gives the bytes 63 61 66 C3 A9, which UTF-8 decodes
                    // to "café". A '=' without two hex digits is kept as a literal '='.
                    if (i + 2 < s.Length && int.TryParse(s.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out x)) { o.Add((byte)x); i += 2; continue; }
                }
                o.Add((byte)c);
            }
            return o.ToArray();
        }

        // Outlook-.msg via minimal CFB-læser.
        private static MailMessage Msg(byte[] raw)
        {
            Cfb c = new Cfb(raw);
            MailMessage m = new MailMessage();
            // Index 0 is the root storage, and its children hold the message-level streams.
            List<Cfb.Entry> dir = c.Children(0);
            // Unicode-felter (001F) er UTF-16, 8-bit-felter (001E) i systemets kodeside;
            // afsluttende nuller trimmes.
            Func<IEnumerable<Cfb.Entry>, string, string> S = (items, id) =>
            {
                Cfb.Entry e = items.FirstOrDefault(x => x.Name.Equals("__substg1.0_" + id + "001F", StringComparison.OrdinalIgnoreCase));
                if (e != null) return Encoding.Unicode.GetString(c.Read(e)).TrimEnd('\0');
                e = items.FirstOrDefault(x => x.Name.Equals("__substg1.0_" + id + "001E", StringComparison.OrdinalIgnoreCase));
                return e == null ? "" : Encoding.Default.GetString(c.Read(e)).TrimEnd('\0');
            };
            // Looks for the stream whose name ends in the 0102 tag and returns its raw bytes, or
            // null if there is none.
            Func<IEnumerable<Cfb.Entry>, string, byte[]> B = (items, id) =>
            {
                Cfb.Entry e = items.FirstOrDefault(x => x.Name.Equals("__substg1.0_" + id + "0102", StringComparison.OrdinalIgnoreCase));
                return e == null ? null : c.Read(e);
            };
            // transport-headers (felt 007D) giver tillige DKIM-resultatet
            string th = S(dir, "007D");
            // The header text is parsed by the same Headers and Fill used for .eml files, so those
            // values take priority.
            if (th.Length > 0) Fill(m, Headers(th));
            // Property streams are used only where the transport headers left a value empty.
            if (m.Subject.Length == 0) m.Subject = S(dir, "0037");
            if (m.FromAddr.Length == 0) { m.FromName = S(dir, "0C1A"); m.FromAddr = S(dir, "5D01"); if (m.FromAddr.Length == 0) m.FromAddr = S(dir, "0C1F"); }
            m.Text = S(dir, "1000");
            byte[] html = B(dir, "1013");
            // A binary HTML stream is decoded as UTF-8. Otherwise the string form is tried, which
            // returns "" if absent.
            m.Html = html != null ? Encoding.UTF8.GetString(html) : S(dir, "1013");
            // Only storages (Type 1) with the attachment prefix are read, and at most the first
            // 100.
            foreach (Cfb.Entry e in dir.Where(x => x.Type == 1 && x.Name.StartsWith("__attach_version1.0_", StringComparison.OrdinalIgnoreCase)).Take(100))
            {
                List<Cfb.Entry> a = c.Children(e.Index).ToList();
                // Tries three name properties in turn and keeps the first one that is not empty.
                string nm = S(a, "3707"); if (nm.Length == 0) nm = S(a, "3704"); if (nm.Length == 0) nm = S(a, "3001");
                byte[] bytes = B(a, "3701");
                // Attachment storages without a binary data stream are skipped, and Type is left
                // unset.
                if (bytes != null) m.Attachments.Add(new MailAttachment { Name = nm.Length > 0 ? nm : "uden navn", Data = bytes });
            }
            return m;
        }
    }

    /// <summary>
    /// A minimal reader for the compound file format. The constructor builds the sector table
    /// (FAT), the mini table and the directory. Read returns a stream's bytes, and Children lists a
    /// storage's direct entries.
    /// </summary>
    internal class Cfb
    {
        /// <summary>
        /// One 128-byte directory record. Left, Right and Child are directory indexes, and a
        /// negative value means none. Start is a sector in the FAT or the mini FAT, chosen by Size
        /// against cutoff.
        /// </summary>
        public class Entry
        {
            public int Index;
            public string Name = "";
            public int Type;
            public int Left;
            public int Right;
            public int Child;
            public int Start;
            public long Size;
        }

        private readonly byte[] d;
        private readonly int sec;
        /// <summary>
        /// fat[s] is the sector that follows s. Any negative value ends the chain.
        /// </summary>
        private readonly List<int> fat = new List<int>();
        private readonly List<int> miniFat = new List<int>();
        private readonly List<Entry> dir = new List<Entry>();
        /// <summary>
        /// The root entry's stream, which holds every stream smaller than cutoff in 64-byte mini
        /// sectors.
        /// </summary>
        private readonly byte[] ministream;
        private readonly long cutoff;

        public Cfb(byte[] data)
        {
            d = data;
            if (d.Length < 512 || BitConverter.ToUInt64(d, 0) != 0xE11AB1A1E011CFD0) throw new InvalidDataException("Ikke en Outlook-mail (.msg).");
            // The sector shift is stored at offset 30; for example, 9 gives 512 bytes and 12 gives
            // 4096.
            sec = 1 << BitConverter.ToUInt16(d, 30);
            // Standard header fields: first directory sector (48), first mini FAT sector (60),
            // first DIFAT sector (68) and DIFAT count (72).
            int dirC = I(48), miniC = I(60), extC = I(68), extN = I(72);
            cutoff = (uint)I(56);
            var ids = new List<int>();
            // The header holds 109 FAT sector ids starting at offset 76. Negative markers are
            // skipped.
            for (int i = 0; i < 109; i++) { int s = I(76 + i * 4); if (s >= 0) ids.Add(s); }
            // Each DIFAT sector holds sec/4 - 1 ids plus the next DIFAT sector in its last 4
            // bytes. The loop is capped at 1000 sectors.
            for (int e = 0; e < extN && extC >= 0 && e < 1000; e++)
            {
                int o = Off(extC);
                for (int i = 0; i < sec / 4 - 1; i++) { int s = I(o + i * 4); if (s >= 0) ids.Add(s); }
                extC = I(o + sec - 4);
            }
            foreach (int id in ids)
            {
                int o = Off(id);
                for (int i = 0; i < sec / 4 && o + i * 4 + 4 <= d.Length; i++) fat.Add(I(o + i * 4));
            }
            // A size of -1 keeps the whole chain without trimming.
            byte[] dirBytes = Chain(dirC, -1);
            for (int o = 0; o + 128 <= dirBytes.Length; o += 128)
            {
                // The name length is in bytes and includes the terminating null; subtracting 2
                // removes it. For example, nl = 10 gives 8 bytes, which is 4 chars.
                int nl = BitConverter.ToUInt16(dirBytes, o + 64);
                dir.Add(new Entry { Index = o / 128, Name = nl >= 2 ? Encoding.Unicode.GetString(dirBytes, o, Math.Min(nl, 64) - 2) : "",
                    Type = dirBytes[o + 66], Left = BitConverter.ToInt32(dirBytes, o + 68), Right = BitConverter.ToInt32(dirBytes, o + 72),
                    Child = BitConverter.ToInt32(dirBytes, o + 76), Start = BitConverter.ToInt32(dirBytes, o + 116), Size = BitConverter.ToUInt32(dirBytes, o + 120) });
            }
            if (dir.Count == 0) throw new InvalidDataException("Tom .msg-fil.");
            ministream = Chain(dir[0].Start, dir[0].Size);
            byte[] mf = Chain(miniC, -1);
            for (int o = 0; o + 4 <= mf.Length; o += 4) miniFat.Add(BitConverter.ToInt32(mf, o));
        }

        private int I(int o) { return BitConverter.ToInt32(d, o); }
        /// <summary>
        /// The header fills sector -1, so sector s starts at (s+1)*sec. It throws only when the
        /// start lies at or past the end of the file; a partial last sector is allowed.
        /// </summary>
        private int Off(int s) { long p = (s + 1L) * sec; if (p + sec > d.Length && p >= d.Length) throw new InvalidDataException("Ødelagt .msg-fil."); return (int)p; }

        private byte[] Chain(int start, long size)
        {
            MemoryStream o = new MemoryStream();
            int s = start, guard = 0;
            // guard stops cyclic chains after fat.Count + 1 steps. Out-of-range ids also end the
            // chain.
            while (s >= 0 && s < fat.Count && guard++ <= fat.Count)
            {
                int p = Off(s);
                o.Write(d, p, Math.Min(sec, d.Length - p));
                s = fat[s];
            }
            byte[] b = o.ToArray();
            if (size >= 0 && size < b.Length) Array.Resize(ref b, (int)size);
            return b;
        }

        public byte[] Read(Entry e)
        {
            // Large streams go through the normal FAT. Smaller ones are gathered from the mini
            // stream using miniFat.
            if (e.Size >= cutoff) return Chain(e.Start, e.Size);
            MemoryStream o = new MemoryStream();
            int s = e.Start, guard = 0;
            // Stops at a chain end, on a cycle, past the mini stream, or once Size bytes are
            // collected.
            while (s >= 0 && s < miniFat.Count && guard++ <= miniFat.Count && o.Length < e.Size)
            {
                int p = s * 64;
                if (p >= ministream.Length) break;
                o.Write(ministream, p, Math.Min(64, ministream.Length - p));
                s = miniFat[s];
            }
            byte[] b = o.ToArray();
            if (e.Size < b.Length) Array.Resize(ref b, (int)e.Size);
            return b;
        }

        // Red-black-træet gennemløbes i orden; allerede besøgte indgange følges ikke igen.
        public List<Entry> Children(int index)
        {
            // Returns only direct children, by in-order walk of the sibling tree (left, node,
            // right). The seen set makes sure a looping tree visits each entry only once.
            List<Entry> o = new List<Entry>();
            HashSet<int> seen = new HashSet<int>();
            Stack<int> st = new Stack<int>();
            int n = dir[index].Child;
            while ((n >= 0 && n < dir.Count) || st.Count > 0)
            {
                while (n >= 0 && n < dir.Count && seen.Add(n)) { st.Push(n); n = dir[n].Left; }
                if (st.Count == 0) break;
                Entry e = dir[st.Pop()];
                o.Add(e);
                n = e.Right;
            }
            return o;
        }
    }
}
