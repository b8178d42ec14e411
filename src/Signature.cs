/*
 * Checks a file's Authenticode signature with WinVerifyTrust, set up for a single file with no UI
 * and no revocation check, and maps the result to true, false or null (no answer). Publisher reads
 * the signer certificate's simple name. In Judge, these results decide whether a file counts as
 * Windows' own and what is shown as its signer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DranoNia.CoreShield
{
    /// <summary>Tjekker Authenticode-signaturen på en fil via WinVerifyTrust
    /// (WINTRUST_ACTION_GENERIC_VERIFY_V2).</summary>
    static class Signature
    {
        static readonly Guid Verify = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TrustFileInfo { public int Size; public string Path; public IntPtr Handle; public IntPtr KnownSubject; }

        /// <summary>
        /// The fields are passed by ref with sequential layout, so their order and sizes must match
        /// the native trust-data structure.
        /// </summary>
        struct TrustData
        {
            public int Size;                                   // struct-størrelse
            public IntPtr Policy, Sip;
            public int Ui, Revocation, Choice;                 // vælg FIL, ikke datastrøm
            public IntPtr File;
            public int StateAction;
            public IntPtr State, Url;
            public int Flags, Context;
            public IntPtr Settings;
        }

        const int NoSignature = unchecked((int)0x800B0100);

        /// <returns>true = gyldig signatur, false = signatur der fejler, null = ingen signatur</returns>
        public static bool? Valid(string path)
        {
            var f = new TrustFileInfo { Size = Marshal.SizeOf(typeof(TrustFileInfo)), Path = path };
            // TrustData holds only a pointer to the file info, so the struct is copied into
            // unmanaged memory. DestroyStructure frees the marshalled path string before the block
            // itself is freed.
            var p = Marshal.AllocHGlobal(f.Size);
            try
            {
                Marshal.StructureToPtr(f, p, false);
                var td = new TrustData
                {
                    Size = Marshal.SizeOf(typeof(TrustData)),
                    Ui = 2, Revocation = 0, Choice = 1,        // ingen brugerdialog, ingen revocation, filvalg
                    File = p,
                    Flags = 0x1000 | 0x10,                     // kun cachede URL'er, intet revocation-tjek
                };
                var hr = WinVerifyTrust(new IntPtr(-1), Verify, ref td);
                if (hr == 0) return true;
                // Ingen signatur, ukendt filtype eller fil der ikke kan læses = intet svar, ikke "fejlet".
                if (hr == NoSignature || hr == unchecked((int)0x800B0003) || hr == unchecked((int)0x80092003)) return null;
                // Any other nonzero result is treated as a failing signature.
                return false;
            }
            finally
            {
                Marshal.DestroyStructure(p, typeof(TrustFileInfo));
                Marshal.FreeHGlobal(p);
            }
        }

        public static string Publisher(string path)
        {
            // Any error, including a file with no signature, returns "ukendt".
            try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).GetNameInfo(X509NameType.SimpleName, false); }
            catch (Exception) { return "ukendt"; }
        }
    }
}
