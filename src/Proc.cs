/*
 * Acts on other processes by id through Win32 and ntdll calls: it reads total bytes written from
 * the IO counters, suspends or resumes a process, kills it and waits, and finds its program file.
 * Each call opens a handle with only the access right it needs and closes it in a finally block,
 * even on an early return. Failures come back as false, null or "" rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>Andre processer: hvor meget de har skrevet, pause, fortsæt, afslut og programfil.</summary>
    static class Proc
    {
        /// <summary>
        /// The six ulongs must stay in this order to match the native IO counters layout that
        /// GetProcessIoCounters fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }

        const int PROCESS_SUSPEND_RESUME = 0x0800;
        /// <summary>
        /// One right serves both Written and ImagePath.
        /// </summary>
        const int PROCESS_QUERY_LIMITED_INFO = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")]
        static extern bool GetProcessIoCounters(IntPtr h, out IoCounters c);
        [DllImport("ntdll.dll")]
        static extern int NtSuspendProcess(IntPtr h);
        [DllImport("ntdll.dll")]
        static extern int NtResumeProcess(IntPtr h);

        /// <summary>Bytes processen har skrevet i alt; false når den ikke kan læses.</summary>
        public static bool Written(int pid, out long bytes)
        {
            bytes = 0;
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFO, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                IoCounters c;
                if (!GetProcessIoCounters(h, out c)) return false;
                bytes = (long)c.WriteBytes;
                return true;
            }
            finally { CloseHandle(h); }
        }

        public static bool Suspend(int pid) { return Call(pid, NtSuspendProcess); }
        public static bool Resume(int pid) { return Call(pid, NtResumeProcess); }

        /// <summary>
        /// NtSuspendProcess and NtResumeProcess return an NTSTATUS, where 0 means success, so any
        /// other status gives false.
        /// </summary>
        static bool Call(int pid, Func<IntPtr, int> nt)
        {
            IntPtr h = OpenProcess(PROCESS_SUSPEND_RESUME, false, pid);
            if (h == IntPtr.Zero) return false;
            try { return nt(h) == 0; }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// A missing pid, denied access or any other exception gives false. A process that outlasts
        /// the 5000 ms wait still returns true.
        /// </summary>
        public static bool Kill(int pid)
        {
            // Waits for the exit, so the program file is let go before it is quarantined.
            try { using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } return true; }
            catch (Exception) { return false; }
        }

        /// <summary>Programfilens fulde sti, "" når den ikke kan ses.</summary>
        public static string Image(int pid) { return ImagePath(pid) ?? ""; }

        internal static string ImagePath(int pid) {
          IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFO, false, pid);
          if (h == IntPtr.Zero) {
            return null;
          }
          try {
            // A path longer than 1024 characters makes the query fail, so ImagePath returns null
            // and Image returns "".
            StringBuilder s = new StringBuilder(1024);
            // The size is passed in characters and returns the length written.
            int n = s.Capacity;
            return QueryFullProcessImageName(h, 0, s, ref n) ? s.ToString() : null;
          } finally {
            CloseHandle(h);
          }
        }
    }
}
