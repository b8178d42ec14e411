using System;

namespace DranoNia.CoreShield
{
    /// <summary>En app der har brugt kameraet eller mikrofonen — og om den bruger dem nu.</summary>
    class DeviceUse
    {
        public string Key;                 // appens pakke eller sti
        public string Name, Path;
        public DateTime? CamLast, MicLast; // sidste gang den brugte det (null = ukendt)
        public bool CamNow, MicNow;        // bruger den det lige nu
        /// <summary>
        /// Computed from the two live flags only; the last-use times do not affect it.
        /// </summary>
        public bool InUse { get { return CamNow || MicNow; } }
    }
}
