/*
 * Compiles filter text into one predicate over Packet. Tokens splits the text, then a
 * recursive-descent parser turns the tokens into nested delegates, with precedence rising from Or
 * through And and Not to Primary. All levels share a single token index passed by ref, and each
 * level advances it past what it consumed. A field followed by an operator goes to Compare, a
 * protocol keyword tests packet flags or Proto, and any other word or quoted string becomes a
 * case-insensitive text search. Each compiled IP matcher keeps its own cache of answers per
 * address string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Wireshark-agtigt filter, der kompileres til en prædikat over pakker:
    ///     ip.addr == 10.0.0.5 and tcp.port == 443
    ///     dns or http
    ///     ip.src == 192.168.0.0/24 && !arp
    ///     "paypal" or program = chrome.exe
    /// Mellemrum i en værdi skrives i anførselstegn.
    /// </summary>
    internal static class PacketFilter
    {
        static readonly string[] Protos = { "ip", "ipv4", "ipv6", "tcp", "udp", "icmp", "icmpv6",
            "igmp", "dns", "mdns", "llmnr", "tls", "http", "quic", "dhcp", "ntp", "ssdp", "nbns", "stun" };

        /// <summary>
        /// Null, empty or whitespace-only text gives a predicate that matches every packet.
        /// Leftover tokens are rejected: "dns http" parses "dns", stops at "http" because no and/or
        /// joins them, and then throws on "http".
        /// </summary>
        public static Func<Packet, bool> Parse(string text)
        {
            var tokens = Tokens(text ?? "");
            if (tokens.Count == 0) return delegate { return true; };
            int i = 0;
            var f = Or(tokens, ref i);
            if (i < tokens.Count) throw new FormatException("Forstår ikke \"" + tokens[i] + "\"");
            return f;
        }

        /// <summary>
        /// Quoted strings are kept with their quotes so Primary can tell a quoted search from a
        /// keyword; a lone "=" is read as "==", so "program = chrome.exe" compares like
        /// "program == chrome.exe".
        /// </summary>
        static List<string> Tokens(string s)
        {
            var r = new List<string>();
            // Reads the text left to right into operator, quoted-string and word tokens, skipping
            // whitespace between them.
            for (int i = 0; i < s.Length; ) {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '"') {
                    // The closing quote is simply the next quote character, so a quoted value
                    // cannot itself contain a quote.
                    int j = s.IndexOf('"', i + 1);
                    if (j < 0) throw new FormatException("Mangler et afsluttende \"");
                    r.Add(s.Substring(i, j - i + 1));
                    i = j + 1;
                } else {
                    // Fewer than two remaining characters leave two empty, so the last character
                    // falls through to the single-character checks.
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    // Two-character operators are matched before single characters; otherwise ">="
                    // would become ">" followed by a lone "=", which is read as "==".
                    if (two == "&&" || two == "||" || two == "==" || two == "!=" || two == ">=" || two == "<=") {
                        r.Add(two); i += 2;
                    } else if ("()!<>".IndexOf(c) >= 0) {
                        r.Add(c.ToString()); i++;
                    } else if (c == '=') {
                        r.Add("=="); i++;
                    } else {
                        int j = i;
                        while (j < s.Length && !char.IsWhiteSpace(s[j]) && "()!<>=&|\"".IndexOf(s[j]) < 0) j++;
                        // Reached for a lone "&" or "|", which no other branch accepts.
                        if (j == i) throw new FormatException("Forstår ikke \"" + c + "\"");
                        r.Add(s.Substring(i, j - i));
                        i = j;
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Tokens are lowercased, so keywords, operators and field names match in any case. Past
        /// the end it returns null, which Primary reports as a filter that ends too early.
        /// </summary>
        static string Peek(List<string> t, int i) { return i < t.Count ? t[i].ToLowerInvariant() : null; }

        /// <summary>
        /// Lowest precedence, and left-associative. The previous predicate is copied into x before
        /// a is reassigned, so each lambda calls the earlier predicate. Capturing a directly would
        /// make the lambda call itself without end.
        /// </summary>
        static Func<Packet, bool> Or(List<string> t, ref int i)
        {
            var a = And(t, ref i);
            while (Peek(t, i) == "||" || Peek(t, i) == "or") { i++; var b = And(t, ref i); var x = a;
                a = delegate(Packet p) { return x(p) || b(p); }; }
            return a;
        }

        /// <summary>
        /// Binds tighter than Or, so "dns or http and tcp" means dns || (http &amp;&amp; tcp).
        /// </summary>
        static Func<Packet, bool> And(List<string> t, ref int i)
        {
            var a = Not(t, ref i);
            while (Peek(t, i) == "&&" || Peek(t, i) == "and") { i++; var b = Not(t, ref i); var x = a;
                a = delegate(Packet p) { return x(p) && b(p); }; }
            return a;
        }

        /// <summary>
        /// Recurses on itself, so "not not arp" cancels out. The negation covers only one primary:
        /// "!dns or http" is (!dns) || http.
        /// </summary>
        static Func<Packet, bool> Not(List<string> t, ref int i)
        {
            if (Peek(t, i) == "!" || Peek(t, i) == "not") { i++; var a = Not(t, ref i);
                return delegate(Packet p) { return !a(p); }; }
            return Primary(t, ref i);
        }

        /// <summary>
        /// w is the lowercased current token. A "(" starts a full Or expression that must be closed
        /// by ")".
        /// </summary>
        static Func<Packet, bool> Primary(List<string> t, ref int i)
        {
            string w = Peek(t, i);
            if (w == null) throw new FormatException("Filteret slutter for tidligt");
            if (w == "(") {
                i++;
                var e = Or(t, ref i);
                if (Peek(t, i) != ")") throw new FormatException("Mangler )");
                i++;
                return e;
            }
            // The first token is consumed here, and the token after it decides whether this is a
            // field comparison or a standalone term.
            i++;
            string op = Peek(t, i);
            if (op == "==" || op == "!=" || op == ">" || op == "<" || op == ">=" || op == "<=" || op == "contains") {
                // The value keeps its original case and loses one pair of surrounding quotes.
                i++; string v = i < t.Count ? Unquote(t[i++]) : null;
                if (v == null) throw new FormatException("Mangler en værdi efter " + op);
                return Compare(w, op, v);
            }
            // A quoted term is always a text search, even when its content is a keyword: "\"dns\""
            // searches the text rather than testing the protocol.
            if (w.StartsWith("\"")) { string text = Unquote(t[i - 1]); return p => Text(p, text); }
            if (w == "advarsel" || w == "mistænkelig" || w == "warning") return p => p.Warning != null;
            if (Protos.Contains(w)) {
                switch (w) {
                    case "ip": case "ipv4": return p => !p.V6;
                    case "ipv6": return p => p.V6;
                    case "tcp": return p => p.Tcp;
                    case "udp": return p => p.Udp;
                    // Compares the lowercased keyword to Proto while ignoring case, so "tls"
                    // matches a Proto of "TLS".
                    default: return p => p.Proto.Equals(w, StringComparison.OrdinalIgnoreCase);
                }
            }
            // The original-case token is used, although Text ignores case anyway.
            string word = t[i - 1];
            return p => Text(p, word);
        }

        static string Unquote(string s) { return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s; }

        /// <summary>
        /// True if any of Info, Src, Dst, Program or Proto contains s, using the current culture's
        /// case-insensitive comparison.
        /// </summary>
        static bool Text(Packet p, string s)
        {
            var cmp = CultureInfo.CurrentCulture.CompareInfo;
            return cmp.IndexOf(p.Info, s, CompareOptions.IgnoreCase) >= 0 || cmp.IndexOf(p.Src, s, CompareOptions.IgnoreCase) >= 0
                || cmp.IndexOf(p.Dst, s, CompareOptions.IgnoreCase) >= 0 || cmp.IndexOf(p.Program, s, CompareOptions.IgnoreCase) >= 0
                || cmp.IndexOf(p.Proto, s, CompareOptions.IgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the predicate for "field op value". An unknown field throws, and an operator the
        /// field does not support falls through to the final throw.
        /// </summary>
        static Func<Packet, bool> Compare(string field, string op, string v)
        {
            switch (field) {
                case "ip": case "ip.addr": case "host":
                case "ipv6.addr": case "ip.src": case "ip.dst": case "ipv6.src": case "ipv6.dst": {
                    if (op != "==" && op != "!=") throw new FormatException("Brug == eller != med " + field);
                    var m = IpMatcher(v);
                    var f = field.EndsWith(".src") ? new Func<Packet, bool>(p => m(p.Src))
                          : field.EndsWith(".dst") ? new Func<Packet, bool>(p => m(p.Dst))
                          : new Func<Packet, bool>(p => m(p.Src) || m(p.Dst));
                    return op == "==" ? f : (Func<Packet, bool>)(p => !f(p));
                }
                case "port": case "tcp.port": case "udp.port": case "tcp.srcport": case "tcp.dstport": case "udp.srcport": case "udp.dstport": {
                    // Num throws unless the value is an integer. A tcp or udp prefix limits
                    // matches to that transport, while plain "port" accepts any packet.
                    int n = Num(v);
                    var kind = field.StartsWith("tcp") ? new Func<Packet, bool>(p => p.Tcp) : field.StartsWith("udp") ? new Func<Packet, bool>(p => p.Udp) : p => true;
                    var c = Cmp(op, n);
                    // A negative port value never matches, whatever the operator.
                    if (field.EndsWith("srcport")) return p => kind(p) && p.SrcPort >= 0 && c(p.SrcPort);
                    if (field.EndsWith("dstport")) return p => kind(p) && p.DstPort >= 0 && c(p.DstPort);
                    // "!=" requires both ports to differ from n, so "port != 443" also drops a
                    // packet going from 51000 to 443.
                    if (op == "!=") return p => kind(p) && p.SrcPort >= 0 && p.SrcPort != n && p.DstPort != n;
                    // Other operators match if either side satisfies them; "port > 1024" matches
                    // 443 to 51000 because the destination passes.
                    return p => kind(p) && ((p.SrcPort >= 0 && c(p.SrcPort)) || (p.DstPort >= 0 && c(p.DstPort)));
                }
                case "len": case "length": case "frame.len": {
                    var c = Cmp(op, Num(v)); return p => c(p.Length);
                }
                case "program": case "proc": case "process": {
                    // A trailing ".exe" is stripped, so "chrome" and "chrome.exe" both match a
                    // Program of "chrome" or "chrome.exe". "contains" also searches for the
                    // stripped name.
                    string name = v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? v.Substring(0, v.Length - 4) : v;
                    Func<Packet, bool> eq = p => p.Program.Equals(name, StringComparison.OrdinalIgnoreCase)
                        || p.Program.Equals(name + ".exe", StringComparison.OrdinalIgnoreCase);
                    if (op == "==") return eq;
                    if (op == "!=") return p => !eq(p);
                    if (op == "contains") return p => p.Program.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
                    // Operators such as ">" break out of the switch to the final throw.
                    break;
                }
                case "info": case "proto": case "protocol": {
                    // "info" reads Info, while "proto" and "protocol" read Proto.
                    Func<Packet, string> get = field == "info" ? new Func<Packet, string>(p => p.Info) : p => p.Proto;
                    if (op == "contains") return p => get(p).IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (op == "==") return p => get(p).Equals(v, StringComparison.OrdinalIgnoreCase);
                    if (op == "!=") return p => !get(p).Equals(v, StringComparison.OrdinalIgnoreCase);
                    break;
                }
                default: throw new FormatException("Kender ikke feltet \"" + field + "\" – prøv ip, port, tcp.port, udp.port, program, len, info eller proto");
            }
            throw new FormatException("Kan ikke bruge " + op + " med " + field);
        }

        /// <summary>
        /// Parsed with the invariant culture; NumberStyles.Integer allows a leading sign and
        /// surrounding whitespace, so "-1" and " 80 " are accepted.
        /// </summary>
        static int Num(string v)
        {
            int n;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) throw new FormatException("\"" + v + "\" er ikke et tal");
            return n;
        }

        /// <summary>
        /// Reached only from the numeric fields, so "contains" ends in the throw below.
        /// </summary>
        static Func<int, bool> Cmp(string op, int n)
        {
            switch (op) {
                case "==": return x => x == n;
                case "!=": return x => x != n;
                case ">": return x => x > n;
                case "<": return x => x < n;
                case ">=": return x => x >= n;
                case "<=": return x => x <= n;
            }
            throw new FormatException("Kan ikke bruge " + op + " med tal");
        }

        /// <summary>IP-adresse eller net på CIDR-form (192.168.0.0/24, fc00::/7).</summary>
        static Func<string, bool> IpMatcher(string v)
        {
            int slash = v.IndexOf('/');
            IPAddress net;
            if (!IPAddress.TryParse(slash < 0 ? v : v.Substring(0, slash), out net)) throw new FormatException("\"" + v + "\" er ikke en IP-adresse");
            byte[] n = net.GetAddressBytes();
            int bits = slash < 0 ? n.Length * 8 : Num(v.Substring(slash + 1));
            if (bits < 0 || bits > n.Length * 8) throw new FormatException("Ugyldig netmaske i \"" + v + "\"");
            // Der caches svar pr. adresse (også afviste), og cachen har et loft, så mange forskellige adresser ikke fylder hukommelsen.
            var cache = new Dictionary<string, bool>();
            return s => {
                bool cached;
                if (cache.TryGetValue(s, out cached)) return cached;
                // A string that does not parse as an address, such as an empty one, gives false.
                IPAddress a; bool result = IPAddress.TryParse(s, out a) && Prefix(a.GetAddressBytes(), n, bits);
                // Once 10000 entries are stored, new answers are still computed but no longer
                // remembered.
                if (cache.Count < 10000) cache[s] = result;
                return result;
            };
        }

        static bool Prefix(byte[] x, byte[] net, int bits)
        {
            if (x.Length != net.Length) return false;
            for (int i = 0; i < bits; i++)
                if (((x[i / 8] ^ net[i / 8]) & (0x80 >> i % 8)) != 0) return false;
            return true;
        }
    }
}
