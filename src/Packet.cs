using System;

namespace DranoNia.CoreShield
{
    /// <summary>En opfanget pakke fra IP-headeren og frem, med det Decoder har læst ud af den.</summary>
    class Packet
    {
        public int No;
        /// <summary>Time is UTC.</summary>
        public DateTime Time;
        /// <summary>The packet from the IP header on; the link layer is already stripped.</summary>
        public byte[] Data;
        public string Src = "", Dst = "", Proto = "", Info = "";
        public bool V6, Tcp, Udp;
        /// <summary>-1 when the packet has no ports.</summary>
        public int SrcPort = -1, DstPort = -1;
        public string PortWarning;
        public ProcInfo Proc;

        public Packet() { }

        /// <summary>A packet from its bytes, decoded at once, with the program that owns it.</summary>
        public Packet(DateTime time, byte[] data, ProcInfo proc)
        {
            Time = time; Data = data; Proc = proc;
            Decoder.Decode(this, false);
        }

        public int Length { get { return Data.Length; } }
        /// <summary>The owning program's name, "" when it is not known.</summary>
        public string Program { get { return Proc != null ? Proc.Name : ""; } }
        /// <summary>The port warning first, else the owning program's.</summary>
        public string Warning { get { return PortWarning ?? (Proc != null ? Proc.Warning : null); } }
    }
}
