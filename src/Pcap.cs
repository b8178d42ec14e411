/*
 * Writes packets as classic pcap with the raw-IP link type, and reads classic pcap (either byte
 * order, microsecond or nanosecond stamps) or little-endian pcapng back into packet lists. Load
 * checks the first four bytes and either parses records itself or hands the whole buffer to
 * LoadNg. Both readers turn timestamps into UTC times counted from the Unix epoch and pass each
 * frame to Add. Add strips the link header, keeps only IPv4 and IPv6, numbers the packet and
 * decodes it. A truncated or malformed trailing record ends reading quietly instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DranoNia.CoreShield
{
    /// <summary>Gemmer/læser pakkerne i det klassiske pcap-format (åbnes i Wireshark).</summary>
    internal static class Pcap
    {
        public static void Save(string path, IEnumerable<Packet> packets)
        {
            using (var w = new BinaryWriter(File.Create(path))) {
                w.Write(0xA1B2C3D4u); w.Write((ushort)2); w.Write((ushort)4);
                // The two zero ints fill the time-zone and accuracy fields, and 65535 is the
                // snapshot length; BinaryWriter writes little-endian, which matches the magic
                // written first.
                w.Write(0); w.Write(0); w.Write(65535); w.Write(101); // linktype: ren IP
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                foreach (var p in packets) {
                    // Ticks are 100 ns, so dividing by 10 gives microseconds; 1.5 s after the
                    // epoch is 15,000,000 ticks, giving 1,500,000 µs, written as 1 s and 500000
                    // µs.
                    long us = (p.Time - epoch).Ticks / 10;
                    w.Write((uint)(us / 1000000)); w.Write((uint)(us % 1000000));
                    w.Write(p.Data.Length); w.Write(p.Data.Length);
                    w.Write(p.Data);
                }
            }
        }

        /// <summary>Læser pakkerne fra en pcap- eller pcapng-fil og dekoder dem.</summary>
        public static List<Packet> Load(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 24) throw new InvalidDataException("Filen er for kort til at være en pcap-fil.");
            uint magic = BitConverter.ToUInt32(b, 0);
            if (magic == 0x0A0D0D0A) return LoadNg(b);
            // The byte-swapped magics mean the file was written in the other byte order, and the
            // 3C4D variants mean the fraction field is in nanoseconds.
            bool swap = magic == 0xD4C3B2A1 || magic == 0x4D3CB2A1;
            bool nano = magic == 0xA1B23C4D || magic == 0x4D3CB2A1;
            if (!swap && magic != 0xA1B2C3D4 && magic != 0xA1B23C4D) throw new InvalidDataException("Ikke en pcap- eller pcapng-fil.");
            // When swapping, fields are assembled big-endian by hand; otherwise BitConverter reads
            // them in the machine's native order.
            Func<int, uint> u = o => swap
                ? (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3] : BitConverter.ToUInt32(b, o);
            int link = (int)(u(20) & 0xFFFF);
            var list = new List<Packet>();
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            int pos = 24;
            while (pos + 16 <= b.Length) {
                long sec = u(pos), frac = u(pos + 4);
                int incl = (int)u(pos + 8);
                pos += 16;
                // A record whose data would run past the end of the file stops the loop, so the
                // packets read so far are still returned.
                if (incl < 0 || pos + incl > b.Length) break;
                // The fraction becomes ticks: 1500 ns / 100 = 15 ticks, or 150 µs * 10 = 1500
                // ticks.
                Add(list, b, pos, incl, link, epoch.AddTicks(sec * 10000000 + (nano ? frac / 100 : frac * 10)));
                pos += incl;
            }
            return list;
        }

        static List<Packet> LoadNg(byte[] b)
        {
            var list = new List<Packet>();
            var links = new List<int>();
            var unit = new List<long>(); // tidsopløsning (enheder pr. sekund) for hvert interface
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            int pos = 0;
            while (pos + 12 <= b.Length) {
                uint type = BitConverter.ToUInt32(b, pos);
                int len = (int)BitConverter.ToUInt32(b, pos + 4);
                // A block length under 12 bytes or one running past the file ends parsing; this
                // also prevents looping forever when the length is zero.
                if (len < 12 || pos + len > b.Length) break;
                if (type == 0x0A0D0D0A && BitConverter.ToUInt32(b, pos + 8) != 0x1A2B3C4D)
                    throw new InvalidDataException("pcapng i big-endian understøttes ikke.");
                if (type == 1) {
                    // Interfaces are indexed in the order their description blocks appear, which
                    // is how packet blocks refer to them later.
                    links.Add(BitConverter.ToUInt16(b, pos + 8));
                    long res = 1000000; // standarden: mikrosekunder
                    int o = pos + 16;
                    // The options end 4 bytes before the block end, because the block length is
                    // repeated there.
                    while (o + 4 <= pos + len - 4) {
                        int code = BitConverter.ToUInt16(b, o), l = BitConverter.ToUInt16(b, o + 2);
                        if (code == 0) break;
                        // A resolution byte with the high bit set is a power of two, otherwise a
                        // power of ten: 6 gives 10^6 and 0x8A gives 2^10 = 1024 units per second.
                        if (code == 9 && l >= 1) { int r = b[o + 4]; res = (r & 0x80) != 0 ? 1L << (r & 0x7F) : (long)Math.Pow(10, r); }
                        o += 4 + ((l + 3) & ~3);
                    }
                    unit.Add(res);
                } else if (type == 6) {
                    int iface = (int)BitConverter.ToUInt32(b, pos + 8);
                    // The 64-bit timestamp is stored as the high word followed by the low word.
                    ulong ts = (ulong)BitConverter.ToUInt32(b, pos + 12) << 32 | BitConverter.ToUInt32(b, pos + 16);
                    int incl = (int)BitConverter.ToUInt32(b, pos + 20);
                    if (iface < links.Count && pos + 28 + incl <= b.Length)
                        Add(list, b, pos + 28, incl, links[iface], epoch.AddTicks((long)((decimal)ts * 10000000m / unit[iface])));
                } else if (type == 3 && links.Count > 0) { // Simple Packet Block – ingen tid
                    // The captured length is capped at the block size minus its 12-byte header and
                    // 4-byte trailer.
                    int incl = Math.Min(len - 16, (int)BitConverter.ToUInt32(b, pos + 8));
                    Add(list, b, pos + 12, incl, links[0], epoch);
                }
                pos += len;
            }
            return list;
        }

        internal static void Add(List<Packet> list, byte[] b, int off, int len, int link, DateTime time)
        {
            int skip; // længden af link-laget foran IP-pakken
            switch (link) {
                case 12: case 101: skip = 0; break;         // rå IP
                case 1: skip = 14; break;                   // Ethernet
                case 0: case 108: skip = 4; break;          // NULL, Loopback
                case 113: skip = 16; break;                 // Linux cooked
                case 228: case 229: skip = 0; break;
                case 276: skip = 20; break;                 // Linux cooked v2
                default: throw new InvalidDataException("Linktypen " + link + " understøttes ikke.");
            }
            if (link == 1) {
                // For Ethernet the EtherType is the last two bytes of the 14-byte header; each
                // 0x8100 or 0x88A8 tag moves it 4 bytes further in.
                int et = len >= skip ? Decoder.U16(b, off + skip - 2) : 0;
                while ((et == 0x8100 || et == 0x88A8) && len >= skip + 4) { et = Decoder.U16(b, off + skip + 2); skip += 4; }
                // Non-IP frames are dropped silently instead of raising an error.
                if (et != 0x0800 && et != 0x86DD) return;
            } else if (link == 113) {
                if (len < 16 || (Decoder.U16(b, off + 14) != 0x0800 && Decoder.U16(b, off + 14) != 0x86DD)) return;
            } else if (link == 276) {
                if (len < 20 || (Decoder.U16(b, off) != 0x0800 && Decoder.U16(b, off) != 0x86DD)) return;
            }
            if (len <= skip) return;
            var data = new byte[len - skip];
            Array.Copy(b, off + skip, data, 0, data.Length);
            // Only data whose first nibble is IP version 4 or 6 is kept.
            if (data[0] >> 4 != 4 && data[0] >> 4 != 6) return;
            // Numbers are 1-based and count only kept packets, so dropped frames leave no gaps.
            var p = new Packet { No = list.Count + 1, Time = time, Data = data };
            Decoder.Decode(p, false);
            list.Add(p);
        }
    }
}
