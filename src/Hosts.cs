using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DranoNia.CoreShield
{
    // ============================================================================================
    //  Blokering af farlige sider i hele Windows: domænerne på listen peger på 0.0.0.0 i
    //  hosts-filen, mellem CoreShields egne markører, så kun CoreShields linjer fjernes igen.
    // ============================================================================================
    static class Hosts
    {
        const string Begin = "# CoreShield blokerer farlige sider ", End = "# CoreShield slut";

        /// <summary>
        /// The hosts file that is written: Windows' own, or "hosts" in Engine.Folder where there is no
        /// system folder (under Mono).
        /// </summary>
        internal static string File_ = Sys == "" ? Path.Combine(Engine.Folder, "hosts") : Path.Combine(Sys, @"drivers\etc\hosts");

        static string Sys { get { return Environment.GetFolderPath(Environment.SpecialFolder.System); } }

        /// <summary>
        /// "" when not blocking, else the time and count from the start marker:
        /// "yyyy-MM-dd HH:mm (N domæner)".
        /// </summary>
        public static string Status()
        {
            try
            {
                foreach (var l in File.ReadLines(File_))
                    if (l.StartsWith(Begin)) return l.Substring(Begin.Length);
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>Replaces CoreShield's block with these domains; null only removes it.</summary>
        static void Write(ICollection<string> domains)
        {
            var keep = new List<string>();
            bool ours = false;
            foreach (var l in File.Exists(File_) ? File.ReadAllLines(File_) : new string[0])
            {
                if (l.StartsWith(Begin)) ours = true;
                else if (ours && l == End) ours = false;
                else if (!ours) keep.Add(l);
            }
            if (domains != null)
            {
                keep.Add(Begin + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " (" + domains.Count + " domæner)");
                keep.AddRange(domains.Select(d => "0.0.0.0 " + d));
                keep.Add(End);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(File_));
            File.WriteAllLines(File_, keep);
        }

        /// <summary>
        /// The elevated copy: a[0] is "/webset", a[1] warn and a[2] block ("1" or "0"). Exit codes:
        /// 0 = done, 1 = the change failed, 2 = arguments not recognised.
        /// </summary>
        public static int Apply(string[] a)
        {
            if (a.Length != 3) return 2;
            try
            {
                bool warn = a[1] == "1", block = a[2] == "1";
                if (block) WebList.LoadSaved();
                Write(block ? WebList.Domains.ToList() : null);
                // Advarslerne læser Windows' DNS-log, som kun en administrator kan slå til.
                if (warn) WebWatch.EnableLog();
                WebState.Save(warn, block);
                return 0;
            }
            catch (Exception) { return 1; }
        }

        /// <summary>
        /// Starter programmet selv som administrator med /webset. False med err null: Windows fik
        /// ikke lov.
        /// </summary>
        public static bool Elevated(bool warn, bool block, out string err)
        {
            err = null;
            try
            {
                var psi = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath,
                                               "/webset " + (warn ? "1" : "0") + " " + (block ? "1" : "0"));
                psi.Verb = "runas"; psi.UseShellExecute = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (var p = Process.Start(psi))
                {
                    // En lang liste giver en stor hosts-fil; højst to minutter.
                    p.WaitForExit(120000);
                    if (!p.HasExited) { err = "Ændringen tog for lang tid."; return false; }
                    if (p.ExitCode != 0) { err = "Ændringen kunne ikke gemmes (fejlkode " + p.ExitCode + ")."; return false; }
                    return true;
                }
            }
            catch (Win32Exception) { return false; }   // brugeren afviste
        }
    }
}
