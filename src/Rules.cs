using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Skannerens adfærdsregler: scripts og genveje, der henter og kører kode, og Office-makroer,
    /// der starter programmer. Hver regel giver en begrundelse på dansk eller null.
    /// </summary>
    static class Rules
    {
        const RegexOptions I = RegexOptions.IgnoreCase;

        // Hentning fra nettet i PowerShell, VBScript/JScript og Windows' egne værktøjer.
        static readonly Regex Download = new Regex(
            @"DownloadString|DownloadFile|DownloadData|Invoke-WebRequest|\biwr\b|Invoke-RestMethod|\birm\b|Start-BitsTransfer|" +
            @"bitsadmin[^\r\n]*/transfer|certutil[^\r\n]*-urlcache|URLDownloadToFile|MSXML2\.(Server)?XMLHTTP|WinHttp\.WinHttpRequest|" +
            @"Microsoft\.XMLHTTP|Net\.WebClient|\b(curl|wget)(\.exe)?\s+[^\r\n]*https?://", I);
        // At køre noget: udtryk, programmer og Windows' script-værter.
        static readonly Regex Execute = new Regex(
            @"\bIEX\b|Invoke-Expression|Start-Process|Invoke-Item|\.ShellExecute|WScript\.Shell|Shell\.Application|\.Run\s*\(?|" +
            @"\brundll32\b|\bregsvr32\b|\bmshta\b|\bstart\s+[^\r\n]*\.exe|&\s*\(?\s*\$|\bcmd(\.exe)?\s+/c\b|\.exe\b", I);
        static readonly Regex Encoded = new Regex(@"\b(powershell|pwsh)(\.exe)?\b[^\r\n]*\s-e(nc(odedcommand)?|c)?\s+[A-Za-z0-9+/=]{20,}", I);
        static readonly Regex RemoteHost = new Regex(@"\b(mshta|regsvr32|rundll32)(\.exe)?\b[^\r\n]*(https?|javascript|vbscript):", I);

        static readonly Regex AutoRun = new Regex(@"\b(Auto_?Open|AutoExec|AutoClose|Auto_Close|Document_Open|Document_Close|Workbook_Open|Workbook_Activate|DocumentOpen)\b", I);
        static readonly Regex Starts = new Regex(@"\bShell\s*\(|WScript\.Shell|Shell\.Application|ShellExecute|CreateProcess|Win32_Process|\bpowershell\b|cmd(\.exe)?\s*/c|\.Run\b|MacScript", I);

        /// <summary>Filen ligger i Windows-mappen (eller en mappe derunder).</summary>
        public static bool InWindows(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(win)) return false;
            string full;
            try { full = Path.GetFullPath(path); } catch (Exception) { return false; }
            return full.StartsWith(win.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Et scripts tekst: UTF-16 med eller uden BOM, ellers UTF-8.</summary>
        public static string Text(byte[] data)
        {
            if (data == null) return "";
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            // Uden BOM: mange nuller på de ulige pladser betyder UTF-16 LE.
            int zeros = 0, n = Math.Min(data.Length, 512);
            for (int i = 1; i < n; i += 2) if (data[i] == 0) zeros++;
            if (n >= 4 && zeros > n / 4) return Encoding.Unicode.GetString(data);
            return new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
        }

        /// <summary>Et script eller en kommandolinje, der henter og kører kode.</summary>
        public static string Script(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (Encoded.IsMatch(text)) return "Kører en skjult, kodet PowerShell-kommando";
            if (RemoteHost.IsMatch(text)) return "Kører et script direkte fra internettet";
            if (Download.IsMatch(text) && Execute.IsMatch(text)) return "Henter kode fra internettet og kører den";
            return null;
        }

        /// <summary>En genvej (.lnk), hvis mål eller argumenter henter og kører kode.</summary>
        public static string Shortcut(byte[] data)
        {
            // Genvejens tekster (mål, argumenter) står som UTF-16 eller ANSI; læs dem begge.
            if (data == null || data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C) return null;
            string text = Strings(Encoding.Unicode.GetString(data, 0, data.Length & ~1)) + "\n" + Strings(Encoding.GetEncoding(1252).GetString(data));
            string why = Script(text);
            return why == null ? null : "Genvej: " + why.Substring(0, 1).ToLowerInvariant() + why.Substring(1);
        }

        // Tegnrækker på mindst fire læselige tegn, en pr. linje.
        static string Strings(string s)
        {
            return string.Join("\n", Regex.Matches(s, @"[\x20-\x7E\u00A0-\u00FF]{4,}").Cast<Match>().Select(m => m.Value));
        }

        /// <summary>Et Office-dokument med en makro, der starter et program af sig selv.</summary>
        public static string Macro(byte[] data)
        {
            if (data == null || data.Length < 8) return null;
            // OOXML (docm/xlsm/pptm) er et zip; makroerne ligger i vbaProject.bin.
            if (data[0] == 'P' && data[1] == 'K')
            {
                try
                {
                    using (var zip = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read))
                        foreach (var e in zip.Entries.Where(e => e.Name.Equals("vbaProject.bin", StringComparison.OrdinalIgnoreCase) && e.Length <= Scanner.MaxSize))
                            using (var s = e.Open())
                            {
                                var m = new MemoryStream();
                                s.CopyTo(m);
                                string why = Macro(m.ToArray());
                                if (why != null) return why;
                            }
                }
                catch (InvalidDataException) { }
                return null;
            }
            string code = VbaSource(data);
            if (code.Length == 0 || !Starts.IsMatch(code)) return null;
            return AutoRun.IsMatch(code) ? "Office-makro, der starter et program, når dokumentet åbnes"
                 : Download.IsMatch(code) ? "Office-makro, der henter og starter et program" : null;
        }

        /// <summary>
        /// VBA-kildekoden i et dokument: hvert modul ligger komprimeret (MS-OVBA) og begynder med
        /// "Attribute VB_"; de findes ved at lede efter begyndelsen og pakkes ud derfra.
        /// </summary>
        static string VbaSource(byte[] d)
        {
            var all = new StringBuilder();
            byte[] mark = Encoding.ASCII.GetBytes("Attribut");
            for (int i = 4; i + mark.Length <= d.Length; i++)
            {
                if (d[i] != mark[0] || d[i - 4] != 1 || d[i - 1] != 0 || (d[i - 2] & 0x70) != 0x30) continue;
                bool hit = true;
                for (int k = 1; k < mark.Length && hit; k++) hit = d[i + k] == mark[k];
                if (hit) all.Append(Decompress(d, i - 4)).Append('\n');
            }
            return all.ToString();
        }

        static string Decompress(byte[] d, int pos)
        {
            var outb = new MemoryStream();
            pos++;                                                      // signaturbyten 0x01
            while (pos + 2 <= d.Length)
            {
                int header = d[pos] | d[pos + 1] << 8;
                if ((header & 0x7000) != 0x3000) break;
                int end = Math.Min(d.Length, pos + (header & 0x0FFF) + 3);
                pos += 2;
                long start = outb.Length;
                if ((header & 0x8000) == 0)
                {
                    outb.Write(d, pos, Math.Min(4096, end - pos));
                    pos = end;
                    continue;
                }
                while (pos < end)
                {
                    int flags = d[pos++];
                    for (int bit = 0; bit < 8 && pos < end; bit++)
                    {
                        if ((flags & (1 << bit)) == 0) { outb.WriteByte(d[pos++]); continue; }
                        if (pos + 2 > end) return Encoding.GetEncoding(1252).GetString(outb.ToArray());
                        int token = d[pos] | d[pos + 1] << 8;
                        pos += 2;
                        int done = (int)(outb.Length - start), bits = 4;
                        while ((1 << bits) < done) bits++;
                        bits = Math.Max(bits, 4);
                        int len = (token & (0xFFFF >> bits)) + 3, off = (token >> (16 - bits)) + 1;
                        if (off > done) return Encoding.GetEncoding(1252).GetString(outb.ToArray());
                        byte[] buf = outb.GetBuffer();
                        for (int k = 0; k < len; k++) { outb.WriteByte(buf[outb.Length - off]); buf = outb.GetBuffer(); }
                    }
                }
            }
            return Encoding.GetEncoding(1252).GetString(outb.ToArray());
        }
    }
}
