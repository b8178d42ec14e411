/*
 * Decodes a raw IPv4 or IPv6 packet layer by layer: it fills summary fields on the Packet
 * (addresses, ports, protocol name, one-line info) and, when a tree is requested, adds Node
 * entries that each carry a byte offset and length. Decode parses the IP header, walks IPv6
 * extension headers, then hands control to a transport decoder (TCP, UDP, ICMP), which picks an
 * application decoder (TLS, HTTP, DNS, DHCP or a UDP service label) from the payload bytes or the
 * ports. Bounds-checked reads go through Need, U16, U32 and Ip, which throw
 * IndexOutOfRangeException when a read would pass the buffer end. Decode's catch turns any such
 * failure into a truncation message unless Info was already set. When tree is false, every decoder
 * receives a null Node and only sets Packet fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>Dekoder pakkerne lag for lag og bygger feltbeskrivelser.</summary>
    internal static class Decoder
    {
        /// <summary>
        /// Compared ordinally against the first eight payload bytes by IsHttp. Every prefix is at
        /// most eight characters long, so that window is enough for a match.
        /// </summary>
        static readonly string[] HttpStarts = { "GET ", "POST ", "PUT ", "HEAD ", "DELETE ", "OPTIONS ", "PATCH ", "CONNECT ", "HTTP/1." };
        /// <summary>
        /// Port labels appended in parentheses to the TCP and UDP port fields by Service. They are
        /// for display only, because decoder selection uses its own port checks.
        /// </summary>
        static readonly Dictionary<int, string> Services = new Dictionary<int, string>
        {
            {20,"FTP-data"},{21,"FTP"},{22,"SSH"},{23,"Telnet"},{25,"SMTP"},{53,"DNS"},{67,"DHCP"},{68,"DHCP"},
            {80,"HTTP"},{110,"POP3"},{123,"NTP"},{135,"RPC"},{137,"NetBIOS"},{139,"NetBIOS"},{143,"IMAP"},
            {443,"HTTPS"},{445,"SMB"},{465,"SMTPS"},{587,"SMTP"},{993,"IMAPS"},{995,"POP3S"},{1900,"SSDP"},
            {3389,"Fjernskrivebord"},{5353,"mDNS"},{5355,"LLMNR"},{8080,"HTTP"}};

        /// <summary>Returnerer den øverste felt­gruppe (IP og det derunder) som træ.</summary>
        public static List<Node> Decode(Packet p, bool tree)
        {
            // The root exists only when a tree is wanted. A null root tells every helper to skip
            // node building, and Kids then returns null.
            Node root = tree ? new Node() : null;
            const string BYTES = " bytes";
            const string FLAG_NONE = "ingen";
            const string TRUNCATED = "Afkortet eller ugyldig pakke";

            byte[] d = p.Data;
            // Any exception thrown below ends in the catch, including a Need failure deep inside a
            // DNS or TCP decoder. A decoder that already wrote Info keeps its text, and any nodes
            // already added stay in the tree.
            try
            {
                // Handled separately because reading d[0] would otherwise throw and produce the
                // generic truncation message.
                if (d.Length == 0) { p.Info = "Tom pakke"; return Kids(root); }
                // The high nibble of the first byte selects the IP version. For example, 0x45
                // gives 4 and 0x60 gives 6.
                int version = d[0] >> 4;
                int proto, total, o;
                if (version == 4)
                {
                    Need(d, 0, 20);
                    // The header length is counted in 32-bit words, so 0x45 gives 5 * 4 = 20
                    // bytes.
                    int ihl = (d[0] & 0x0F) * 4;
                    // The total is capped to the captured length so that later decoders use it as
                    // their end. If the header claims less than its own header length, the whole
                    // buffer is used instead.
                    total = Math.Min(U16(d, 2), d.Length);
                    if (total < ihl) total = d.Length;
                    proto = d[9];
                    p.Src = Ip(d, 12, 4); p.Dst = Ip(d, 16, 4);
                    // Holds the flags and the fragment offset. The offset sits in the low 13 bits
                    // in 8-byte units, so 0x00B9 gives 185 * 8 = 1480.
                    int ff = U16(d, 6);
                    p.Proto = "IPv4";
                    if (root != null)
                    {
                        Node n = root.Add("Internet Protocol version 4, kilde: " + p.Src + ", destination: " + p.Dst, 0, ihl);
                        n.Add("Version: 4", 0, 1);
                        n.Add("Headerlængde: " + ihl + BYTES, 0, 1);
                        n.Add("Samlet længde: " + U16(d, 2), 2, 2);
                        n.Add("Identifikation: 0x" + U16(d, 4).ToString("x4"), 4, 2);
                        // Don't Fragment is checked first, so a header with both bits set is
                        // labelled only with that flag.
                        n.Add("Flag: " + ((ff & 0x4000) != 0 ? "Fragmentér ikke" : (ff & 0x2000) != 0 ? "Flere fragmenter" : FLAG_NONE) + ", fragment-offset: " + (ff & 0x1FFF) * 8, 6, 2);
                        n.Add("TTL: " + d[8], 8, 1);
                        n.Add("Protokol: " + ProtoName(proto) + " (" + proto + ")", 9, 1);
                        n.Add("Header-kontrolsum: 0x" + U16(d, 10).ToString("x4"), 10, 2);
                        n.Add("Kilde: " + p.Src, 12, 4);
                        n.Add("Destination: " + p.Dst, 16, 4);
                    }
                    o = ihl;
                    // Only fragments with a nonzero offset stop here, because they carry no
                    // transport header. A first fragment with More Fragments set is still decoded
                    // further.
                    if ((ff & 0x1FFF) != 0) { p.Info = "Fragment af " + ProtoName(proto) + " (offset " + (ff & 0x1FFF) * 8 + ")"; return Kids(root); }
                }
                else if (version == 6)
                {
                    Need(d, 0, 40);
                    p.V6 = true;
                    int next = d[6];
                    // The IPv6 payload length excludes the fixed 40-byte header, so 40 is added
                    // before capping to the captured length.
                    total = Math.Min(40 + U16(d, 4), d.Length);
                    p.Src = Ip(d, 8, 16); p.Dst = Ip(d, 24, 16);
                    p.Proto = "IPv6";
                    Node n = null;
                    if (root != null)
                    {
                        n = root.Add("Internet Protocol version 6, kilde: " + p.Src + ", destination: " + p.Dst, 0, 40);
                        n.Add("Version: 6", 0, 1);
                        n.Add("Data-længde: " + U16(d, 4), 4, 2);
                        n.Add("Næste header: " + ProtoName(next) + " (" + next + ")", 6, 1);
                        n.Add("Hop-grænse: " + d[7], 7, 1);
                        n.Add("Kilde: " + p.Src, 8, 16);
                        n.Add("Destination: " + p.Dst, 24, 16);
                    }
                    o = 40;
                    // Walks the extension headers named by ProtoName for 0, 43, 44 and 60, each of
                    // which starts with a next-header byte. A fragment header is always 8 bytes.
                    // The others take (length byte + 1) * 8, so a length byte of 1 gives 16. If
                    // fewer than 8 bytes remain, the loop stops with proto still naming the
                    // extension header, and the switch's default case handles it.
                    while (next == 0 || next == 43 || next == 44 || next == 60)
                    {
                        if (o + 8 > total) break;
                        int nn = d[o];
                        int len = next == 44 ? 8 : (d[o + 1] + 1) * 8;
                        if (n != null) n.Add("Udvidelsesheader: " + ProtoName(next), o, Math.Min(len, total - o));
                        // The fragment offset is the upper 13 bits of the 16-bit field at o + 2,
                        // hence the shift by 3. A nonzero offset ends decoding, as it does for
                        // IPv4.
                        if (next == 44 && U16(d, o + 2) >> 3 != 0) { p.Info = "Fragment af " + ProtoName(nn); return Kids(root); }
                        next = nn; o += len;
                    }
                    proto = next;
                }
                else { p.Proto = "?"; p.Info = "Ukendt pakketype (version " + version + ")"; return Kids(root); }

                // From here, o points at the transport header and total marks the end of the IP
                // payload for every decoder.
                switch (proto)
                {
                    case 6: Tcp(p, d, o, total, root); break;
                    case 17: Udp(p, d, o, total, root); break;
                    case 1: Icmp(p, d, o, total, root, false); break;
                    case 58: Icmp(p, d, o, total, root, true); break;
                    case 2: p.Proto = "IGMP"; p.Info = "Gruppemedlemskab (multicast)"; if (root != null) root.Add("Internet Group Management Protocol", o, total - o); break;
                    default: p.Proto = ProtoName(proto); p.Info = "Protokol " + proto; break;
                }
            }
            catch (Exception) { if (p.Info.Length == 0) p.Info = TRUNCATED; }
            return Kids(root);
        }

        /// <summary>
        /// The throwaway root is never returned. Callers receive its children, starting with the IP
        /// header node.
        /// </summary>
        static List<Node> Kids(Node t) { return t == null ? null : t.Kids; }

        // ------------------------------------------------------------------ TCP
        static void Tcp(Packet p, byte[] d, int off, int end, Node t)
        {
            Need(d, off, 20);
            p.Tcp = true;
            p.SrcPort = U16(d, off); p.DstPort = U16(d, off + 2);
            // U32 returns long, so sequence numbers above 2^31 print as unsigned values.
            long seq = U32(d, off + 4), ack = U32(d, off + 8);
            // The header length is the high nibble of byte 12 in 32-bit words: 0x50 gives 20, and
            // 0x80 gives 32 when options are present.
            int hl = (d[off + 12] >> 4) * 4, flags = d[off + 13], win = U16(d, off + 14);
            // The payload length is measured against the IP end and clamped at 0 when the header
            // length exceeds what remains.
            int pl = off + hl, plen = Math.Max(0, end - pl);
            List<string> fl = new List<string>();
            // Flags are listed in a fixed order rather than bit order, so 0x12 gives "SYN, ACK".
            if ((flags & 0x02) != 0) fl.Add("SYN"); if ((flags & 0x01) != 0) fl.Add("FIN");
            if ((flags & 0x04) != 0) fl.Add("RST"); if ((flags & 0x08) != 0) fl.Add("PSH");
            if ((flags & 0x10) != 0) fl.Add("ACK"); if ((flags & 0x20) != 0) fl.Add("URG");
            string f = string.Join(", ", fl);
            p.Proto = "TCP";
            p.Info = p.SrcPort + " → " + p.DstPort + " [" + f + "] Seq=" + seq + ((flags & 0x10) != 0 ? " Ack=" + ack : "") + " Win=" + win + " Len=" + plen;
            if (t != null)
            {
                Node n = t.Add("Transmission Control Protocol, kildeport: " + p.SrcPort + ", destinationsport: " + p.DstPort + ", længde: " + plen, off, Math.Min(hl, end - off));
                n.Add("Kildeport: " + p.SrcPort + Service(p.SrcPort), off, 2);
                n.Add("Destinationsport: " + p.DstPort + Service(p.DstPort), off + 2, 2);
                n.Add("Sekvensnummer: " + seq, off + 4, 4);
                n.Add("Kvitteringsnummer: " + ack, off + 8, 4);
                n.Add("Headerlængde: " + hl + " bytes", off + 12, 1);
                n.Add("Flag: " + (f.Length > 0 ? f : "ingen"), off + 13, 1);
                n.Add("Vindue: " + win, off + 14, 2);
                n.Add("Kontrolsum: 0x" + U16(d, off + 16).ToString("x4"), off + 16, 2);
            }
            // Stops when there is no payload or the payload starts beyond the captured bytes.
            // Otherwise the length is trimmed to what was actually captured.
            if (plen <= 0 || pl >= d.Length) return;
            plen = Math.Min(plen, d.Length - pl);
            // Recognises TLS by a record type from 20 to 23 followed by a version major byte of 3
            // (for example 16 03 01), without looking at ports. DNS over TCP begins after a 2-byte
            // length prefix, hence pl + 2, and plen > 14 covers that prefix plus the 12-byte
            // header.
            if (plen >= 6 && d[pl] >= 20 && d[pl] <= 23 && d[pl + 1] == 3) Tls(p, d, pl, pl + plen, t);
            else if (IsHttp(d, pl, plen)) Http(p, d, pl, pl + plen, t);
            else if ((p.SrcPort == 53 || p.DstPort == 53) && plen > 14) Dns(p, d, pl + 2, pl + plen, t, "DNS");
            else if (t != null) t.Add("Data (" + plen + " bytes)", pl, plen);
        }

        // ------------------------------------------------------------------ UDP
        static void Udp(Packet p, byte[] d, int off, int end, Node t)
        {
            Need(d, off, 8);
            p.Udp = true;
            p.SrcPort = U16(d, off); p.DstPort = U16(d, off + 2);
            // The payload is clamped to both the IP end and the buffer length. The UDP length
            // field is only displayed.
            int pl = off + 8, plen = Math.Max(0, Math.Min(end, d.Length) - pl);
            p.Proto = "UDP";
            p.Info = p.SrcPort + " → " + p.DstPort + " Len=" + plen;
            if (t != null)
            {
                Node n = t.Add("User Datagram Protocol, kildeport: " + p.SrcPort + ", destinationsport: " + p.DstPort, off, 8);
                n.Add("Kildeport: " + p.SrcPort + Service(p.SrcPort), off, 2);
                n.Add("Destinationsport: " + p.DstPort + Service(p.DstPort), off + 2, 2);
                n.Add("Længde: " + U16(d, off + 4), off + 4, 2);
                n.Add("Kontrolsum: 0x" + U16(d, off + 6).ToString("x4"), off + 6, 2);
            }
            if (plen == 0) return;
            int e = pl + plen;
            // A port matches in either direction. The first matching branch wins, so source 53
            // with destination 5353 is decoded as DNS.
            Func<int, bool> port = x => p.SrcPort == x || p.DstPort == x;
            // plen is nonzero here, so the first payload byte exists for the NTP and QUIC checks.
            // NTP mode is the low 3 bits, with 3 meaning client and 4 meaning server. For QUIC on
            // 443 or 80, the high bit marks a long header and bits 4–5 select the type, so 0xC3
            // gives (0xC3 >> 4) & 3 = 0, which is Initial.
            if (port(53)) Dns(p, d, pl, e, t, "DNS");
            else if (port(5353)) Dns(p, d, pl, e, t, "mDNS");
            else if (port(5355)) Dns(p, d, pl, e, t, "LLMNR");
            else if (port(67) || port(68)) Dhcp(p, d, pl, e, t);
            else if (port(123)) { p.Proto = "NTP"; p.Info = "Tidssynkronisering (" + ((d[pl] & 7) == 3 ? "forespørgsel" : (d[pl] & 7) == 4 ? "svar" : "tilstand " + (d[pl] & 7)) + ")"; Data(t, "Network Time Protocol", pl, plen); }
            else if (port(137)) { p.Proto = "NBNS"; p.Info = "NetBIOS-navneopslag"; Data(t, "NetBIOS Name Service", pl, plen); }
            else if (port(1900)) { p.Proto = "SSDP"; p.Info = FirstLine(d, pl, e); Data(t, "Simple Service Discovery Protocol", pl, plen); }
            else if (port(3478) || port(19302)) { p.Proto = "STUN"; p.Info = "Forbindelsesopsætning (STUN)"; Data(t, "Session Traversal Utilities for NAT", pl, plen); }
            else if (port(443) || port(80)) { p.Proto = "QUIC"; p.Info = (d[pl] & 0x80) != 0 ? "QUIC " + new[] { "Initial", "0-RTT", "Handshake", "Retry" }[(d[pl] >> 4) & 3] + " (lang header)" : "QUIC beskyttet data (kort header)"; Data(t, "QUIC", pl, plen); }
            else if (t != null) t.Add("Data (" + plen + " bytes)", pl, plen);
        }

        // ------------------------------------------------------------------ ICMP
        static void Icmp(Packet p, byte[] d, int off, int end, Node t, bool v6)
        {
            Need(d, off, 4);
            int ty = d[off], code = d[off + 1];
            p.Proto = v6 ? "ICMPv6" : "ICMP";
            string what;
            if (!v6) what = ty == 8 ? "Ping-forespørgsel" : ty == 0 ? "Ping-svar" : ty == 3 ? "Destination kan ikke nås (" + Unreach(code) + ")" : ty == 11 ? "TTL udløbet undervejs" : ty == 5 ? "Omdirigering" : "Type " + ty + ", kode " + code;
            else what = ty == 128 ? "Ping-forespørgsel" : ty == 129 ? "Ping-svar" : ty == 133 ? "Router-forespørgsel" : ty == 134 ? "Router-annoncering" : ty == 135 ? "Naboforespørgsel" : ty == 136 ? "Nabo-annoncering" : ty == 143 ? "Multicast-lytterrapport" : ty == 1 ? "Destination kan ikke nås" : ty == 3 ? "Hop-grænse overskredet" : "Type " + ty + ", kode " + code;
            // Echo types differ between the versions (8/0 against 128/129). The identifier and
            // sequence are added only when 8 bytes exist, which is checked directly so that a
            // short ping does not throw.
            bool ping = v6 ? ty == 128 || ty == 129 : ty == 8 || ty == 0;
            if (ping && off + 8 <= d.Length) what += " id=0x" + U16(d, off + 4).ToString("x4") + ", seq=" + U16(d, off + 6);
            // Neighbour solicitation and advertisement carry their target address at offset 8 of
            // the message.
            if (v6 && (ty == 135 || ty == 136) && off + 24 <= d.Length) what += " for " + Ip(d, off + 8, 16);
            p.Info = what;
            if (t != null)
            {
                Node n = t.Add((v6 ? "Internet Control Message Protocol v6" : "Internet Control Message Protocol") + ": " + what, off, end - off);
                n.Add("Type: " + ty, off, 1); n.Add("Kode: " + code, off + 1, 1);
                n.Add("Kontrolsum: 0x" + U16(d, off + 2).ToString("x4"), off + 2, 2);
            }
        }

        /// <summary>
        /// Labels the codes of IPv4 type 3. Unknown codes are shown as numbers.
        /// </summary>
        static string Unreach(int code) { return code == 13 ? "blokeret af filter" : code == 4 ? "skal fragmenteres" : code == 3 ? "porten er lukket" : code == 1 ? "værten" : code == 0 ? "netværket" : "kode " + code; }

        // ------------------------------------------------------------------ DNS
        static void Dns(Packet p, byte[] d, int b, int end, Node t, string name)
        {
            // b must be the start of the DNS message, because compression pointers in Name are
            // offsets from b. This is why the TCP caller skips the length prefix.
            Need(d, b, 12);
            end = Math.Min(end, d.Length);
            int id = U16(d, b), fl = U16(d, b + 2), qd = U16(d, b + 4), an = U16(d, b + 6), ns = U16(d, b + 8), ar = U16(d, b + 10);
            // The top bit marks a response and the low 4 bits hold the result code. For example,
            // 0x8183 is a response with code 3.
            bool resp = (fl & 0x8000) != 0;
            int rc = fl & 0x0F;
            p.Proto = name;
            Node n = t == null ? null : t.Add((name == "DNS" ? "Domain Name System" : name) + " (" + (resp ? "svar" : "forespørgsel") + ")", b, end - b);
            if (n != null)
            {
                n.Add("Transaktions-id: 0x" + id.ToString("x4"), b, 2);
                n.Add("Flag: 0x" + fl.ToString("x4") + (resp ? " svar" : " forespørgsel") + (rc != 0 ? ", fejl: " + Rcode(rc) : ""), b + 2, 2);
                n.Add("Spørgsmål: " + qd + ", svar: " + an + ", autoritet: " + ns + ", ekstra: " + ar, b + 4, 8);
            }
            int pos = b + 12;
            StringBuilder sb = new StringBuilder(resp ? "Svar" : "Forespørgsel");
            sb.Append(" 0x").Append(id.ToString("x4"));
            // The question group node starts with length 0 and grows as each question is parsed.
            Node qn = n == null || qd == 0 ? null : n.Add("Spørgsmål", pos, 0);
            for (int i = 0; i < qd && pos < end; i++)
            {
                // Each question is a name followed by a 2-byte type and a 2-byte class. The class
                // is skipped by the +4.
                int qs = pos; string nm = Name(d, b, ref pos); int qt = U16(d, pos); pos += 4;
                sb.Append(' ').Append(RType(qt)).Append(' ').Append(nm);
                if (qn != null) { qn.Add(nm + ": type " + RType(qt), qs, pos - qs); qn.Len = pos - qn.Start; }
            }
            if (rc != 0) sb.Append(" – ").Append(Rcode(rc));
            Node answerNode = n == null || an == 0 ? null : n.Add("Svar", pos, 0);
            List<string> ans = new List<string>();
            // Each record's fixed part after the name is type (2), class (2), TTL (4) and data
            // length (2). The loop ends after an records or when fewer than 10 bytes remain at the
            // record start.
            for (int i = 0; i < an && pos + 10 <= end; i++)
            {
                int rs = pos; string nm = Name(d, b, ref pos);
                int rtype = U16(d, pos), rl = U16(d, pos + 8); long ttl = U32(d, pos + 4);
                // Need checks the record data against the whole buffer, not against end.
                pos += 10; Need(d, pos, rl);
                // A is read as 4 bytes and AAAA as 16. Name-valued types are read through the copy
                // dp, so pos is unaffected, and MX skips its 2-byte preference. TXT shows only the
                // first string, limited to rl - 1 bytes. Anything else shows its size.
                int data = pos; string val;
                if (rtype == 1 && rl == 4) val = Ip(d, pos, 4);
                else if (rtype == 28 && rl == 16) val = Ip(d, pos, 16);
                else if (rtype == 5 || rtype == 12 || rtype == 2 || rtype == 15) { int dp = data; if (rtype == 15) dp += 2; val = dp > 0 ? Name(d, b, ref dp) : ""; }
                else if (rtype == 16 && rl > 0) val = "\"" + Encoding.UTF8.GetString(d, pos + 1, Math.Min(d[pos], rl - 1)) + "\"";
                else val = rl + " bytes";
                // pos advances by the declared data length, however much the value parser read.
                pos += rl;
                ans.Add(RType(rtype) + " " + val);
                if (answerNode != null) { answerNode.Add(nm + ": " + RType(rtype) + " " + val + " (TTL " + ttl + " s)", rs, pos - rs); answerNode.Len = pos - answerNode.Start; }
            }
            // At most four answers appear in the summary, followed by an ellipsis.
            if (ans.Count > 0) sb.Append(" → ").Append(string.Join(", ", ans.Take(4))).Append(ans.Count > 4 ? " …" : "");
            p.Info = sb.ToString();
        }

        /// <summary>
        /// Labels are length-prefixed and end at a zero byte. A byte with its top two bits set
        /// starts a 14-bit pointer from b, so C0 0C jumps to offset 12. After a jump, pos stays
        /// just past the first pointer, where the name ends in the message. The hop limit of 32
        /// stops pointer loops.
        /// </summary>
        static string Name(byte[] d, int b, ref int pos)
        {
            List<string> parts = new List<string>();
            int p = pos; int hops = 0; bool jumped = false;
            while (true)
            {
                Need(d, p, 1);
                int len = d[p];
                if (len == 0) { p++; break; }
                if ((len & 0xC0) == 0xC0) { Need(d, p, 2); if (!jumped) pos = p + 2; jumped = true; p = b + ((len & 0x3F) << 8 | d[p + 1]); if (++hops > 32) break; continue; }
                Need(d, p + 1, len); parts.Add(Encoding.UTF8.GetString(d, p + 1, len)); p += 1 + len;
            }
            if (!jumped) pos = p;
            // A name with no labels is shown as "<rod>".
            return parts.Count > 0 ? string.Join(".", parts) : "<rod>";
        }

        static string RType(int t)
        {
            switch (t) { case 1: return "A"; case 2: return "NS"; case 5: return "CNAME"; case 6: return "SOA"; case 12: return "PTR"; case 15: return "MX"; case 16: return "TXT"; case 28: return "AAAA"; case 33: return "SRV"; case 65: return "HTTPS"; case 255: return "ANY"; default: return "TYPE" + t; }
        }
        static string Rcode(int r) { return r == 3 ? "navnet findes ikke" : r == 2 ? "serverfejl" : r == 5 ? "afvist" : "fejl " + r; }

        // ------------------------------------------------------------------ TLS
        static void Tls(Packet p, byte[] d, int pl, int end, Node t)
        {
            // The record header is a type byte, a 2-byte version and a 2-byte length.
            int rt = d[pl], ver = U16(d, pl + 1), len = U16(d, pl + 3);
            p.Proto = "TLS";
            // Type 22 takes the default label, so any type outside 20, 21 and 23 is called a
            // handshake.
            string what = rt == 23 ? "Krypterede data" : rt == 21 ? "Advarsel (alert)" : rt == 20 ? "Skift til kryptering" : "Handshake";
            Node n = t == null ? null : t.Add("Transport Layer Security", pl, end - pl);
            if (n != null) { n.Add("Indholdstype: " + what + " (" + rt + ")", pl, 1); n.Add("Version: " + TlsVer(ver), pl + 1, 2); n.Add("Længde: " + len, pl + 3, 2); }
            // Requires the 5-byte record header plus the 4-byte handshake header. Handshake type 1
            // is a Client Hello, 2 is a Server Hello and 11 is a certificate.
            if (rt == 22 && pl + 9 <= end)
            {
                int hp = pl + 5, ht = d[hp];
                if (ht == 1)
                {
                    what = "Client Hello";
                    string sni = null, alpn = null;
                    // Errors while walking a truncated Client Hello are swallowed, so an SNI or
                    // ALPN found before the cut is still reported.
                    try
                    {
                        // Skips the handshake header (4), the client version (2) and the random
                        // (32). Then it skips the session ID (1-byte length), cipher suites
                        // (2-byte length) and compression methods (1-byte length) to reach the
                        // extensions' 2-byte length.
                        int o = hp + 4 + 2 + 32;
                        o += 1 + d[o]; o += 2 + U16(d, o); o += 1 + d[o];
                        int extEnd = Math.Min(o + 2 + U16(d, o), d.Length); o += 2;
                        while (o + 4 <= extEnd)
                        {
                            int et = U16(d, o), el = U16(d, o + 2);
                            // In the SNI extension (type 0), the list length takes 2 bytes and the
                            // name type takes 1, so the name length is at o + 7 and the name
                            // starts at o + 9. In ALPN (type 16), only the first protocol is read:
                            // its length is at o + 6 and its text starts at o + 7.
                            if (et == 0 && el > 5) { int ll = U16(d, o + 7); Need(d, o + 9, ll); sni = Encoding.ASCII.GetString(d, o + 9, ll); if (n != null) n.Add("Servernavn (SNI): " + sni, o + 9, ll); }
                            if (et == 16 && el > 3) { Need(d, o + 7, d[o + 6]); alpn = Encoding.ASCII.GetString(d, o + 7, d[o + 6]); }
                            o += 4 + el;
                        }
                    }
                    catch (Exception) { }
                    if (sni != null) what += " (" + sni + ")";
                    // The ALPN node has no recorded offset, so it is placed at the handshake start
                    // with length 0.
                    if (alpn != null && n != null) n.Add("Protokol (ALPN): " + alpn, hp, 0);
                }
                else if (ht == 2) what = "Server Hello";
                else if (ht == 11) what = "Certifikat";
            }
            p.Info = what;
        }
        /// <summary>
        /// Maps the record version field to a name and falls back to hex for other values.
        /// </summary>
        static string TlsVer(int v) { return v == 0x0304 ? "TLS 1.3" : v == 0x0303 ? "TLS 1.2" : v == 0x0302 ? "TLS 1.1" : v == 0x0301 ? "TLS 1.0" : "0x" + v.ToString("x4"); }

        // ------------------------------------------------------------------ HTTP
        static bool IsHttp(byte[] d, int pl, int plen)
        {
            if (plen < 8) return false;
            // Payloads shorter than 8 bytes are never classed as HTTP.
            string s = Encoding.ASCII.GetString(d, pl, Math.Min(8, plen));
            return HttpStarts.Any(h => s.StartsWith(h, StringComparison.Ordinal));
        }
        static void Http(Packet p, byte[] d, int pl, int end, Node t)
        {
            p.Proto = "HTTP";
            // At most 4096 bytes are decoded as ASCII and split on CRLF.
            string text = Encoding.ASCII.GetString(d, pl, Math.Min(end - pl, 4096));
            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Host is looked up case-insensitively, and only among the header lines before the
            // first blank line.
            string host = lines.Skip(1).TakeWhile(l => l.Length > 0).FirstOrDefault(l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase));
            // The host is appended only for requests, since responses start with "HTTP/".
            // Substring(5) drops the "Host:" prefix.
            p.Info = lines[0] + (host != null && !lines[0].StartsWith("HTTP/") ? "  (" + host.Substring(5).Trim() + ")" : "");
            if (t == null) return;
            Node n = t.Add("Hypertext Transfer Protocol (ukrypteret)", pl, end - pl);
            int at = pl;
            // Node offsets assume that each line is followed by two CRLF bytes. At most 40 header
            // lines are added, stopping at the blank line.
            foreach (string l in lines.TakeWhile(l => l.Length > 0).Take(40)) { n.Add(l, at, l.Length); at += l.Length + 2; }
        }

        // ------------------------------------------------------------------ DHCP
        static void Dhcp(Packet p, byte[] d, int pl, int end, Node t)
        {
            p.Proto = "DHCP";
            // The first byte (op) gives request or reply, and option 53 later overrides this with
            // the message type.
            string typ = d[pl] == 1 ? "forespørgsel" : "svar";
            int o = pl + 240;
            // Options are walked only when the four-byte value at offset 236 matches, starting at
            // offset 240.
            if (o <= end && U32(d, pl + 236) == 0x63825363)
                while (o + 2 <= end && d[o] != 255)
                {
                    // Pad (0) is a single byte and 255 ends the options. Other options are code,
                    // length and data, so 35 01 05 gives "ACK".
                    if (d[o] == 0) { o++; continue; }
                    if (d[o] == 53 && o + 2 < end) { string[] nm = { "", "Discover", "Offer", "Request", "Decline", "ACK", "NAK", "Release", "Inform" }; typ = d[o + 2] < nm.Length ? nm[d[o + 2]] : "type " + d[o + 2]; }
                    o += 2 + d[o + 1];
                }
            // The address at offset 16 is shown only when its first byte is nonzero.
            p.Info = "DHCP " + typ + (d[pl + 16] != 0 ? " – adresse " + Ip(d, pl + 16, 4) : "");
            Data(t, "Dynamic Host Configuration Protocol", pl, end - pl);
        }

        static void Data(Node t, string name, int start, int len) { if (t != null) t.Add(name, start, len); }
        /// <summary>
        /// Returns the text before the first CR within 200 bytes. When there is no CR, or the CR
        /// comes first, the whole text is returned.
        /// </summary>
        static string FirstLine(byte[] d, int pl, int end)
        {
            string s = Encoding.ASCII.GetString(d, pl, Math.Min(end - pl, 200));
            int i = s.IndexOf('\r'); return i > 0 ? s.Substring(0, i) : s;
        }
        static string Service(int port) { string s; return Services.TryGetValue(port, out s) ? " (" + s + ")" : ""; }

        /// <summary>
        /// Public helper that maps an IP protocol or next-header number to a label. Unknown numbers
        /// become "IP-" followed by the number.
        /// </summary>
        public static string ProtoName(int p)
        {
            switch (p)
            {
                case 0: return "Hop-by-hop"; case 1: return "ICMP"; case 2: return "IGMP"; case 6: return "TCP"; case 17: return "UDP";
                case 41: return "IPv6"; case 43: return "Routing"; case 44: return "Fragment"; case 47: return "GRE";
                case 50: return "ESP"; case 51: return "AH"; case 58: return "ICMPv6"; case 60: return "Destinationsvalg"; case 89: return "OSPF";
                case 103: return "PIM"; case 112: return "VRRP";
                default: return "IP-" + p;
            }
        }

        // ------------------------------------------------------------------ læserhjælpere
        static void Need(byte[] d, int off, int len)
        {
            // Each bounds failure becomes an exception that Decode's catch reports. The check is
            // against the whole buffer, not the IP payload end.
            if (off < 0 || len < 0 || off + len > d.Length) throw new IndexOutOfRangeException();
        }
        /// <summary>
        /// Reads big-endian, so 01 BB gives 443.
        /// </summary>
        public static int U16(byte[] d, int o) { Need(d, o, 2); return d[o] << 8 | d[o + 1]; }
        static long U32(byte[] d, int o) { Need(d, o, 4); return (long)d[o] << 24 | (long)d[o + 1] << 16 | (long)d[o + 2] << 8 | d[o + 3]; }
        static string Ip(byte[] d, int o, int len)
        {
            Need(d, o, len);
            byte[] b = new byte[len]; Array.Copy(d, o, b, 0, len);
            // A length of 4 gives dotted IPv4 text and 16 gives IPv6 text, formatted by IPAddress.
            return new IPAddress(b).ToString();
        }
    }
}
