/*
 * Builds a list of cleanup categories (old temp files, browser caches, GPU shader caches, crash
 * reports and the recycle bin), then measures and deletes their contents. Items returns CleanItem
 * objects whose Dirs hold only existing, de-duplicated folders. Measure and Clean walk those
 * folders through Files, so both apply the same file rules. The recycle bin has no folders and is
 * recognised by its Key, then handled through two shell32 calls instead. Size turns byte counts
 * into Danish-formatted text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DranoNia.CoreShield {
    // Sikker oprydning: små cacher, fejlrapporter, midlertidige filer og papirkurven.
    // Registreringsdatabasen, brugerens egne data og programmernes indstillinger røres ikke.
    internal static class Cleanup {
        /// <summary>
        /// Fills the caller-allocated buffer with the bin's total size and item count. A null root
        /// queries all drives, and it returns an HRESULT where 0 means success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin(string root, IntPtr info);

        /// <summary>
        /// Returns an HRESULT. Clean reports bytes freed only when this is 0.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, int flags);

        /// <summary>
        /// Looked up again on every access, not cached.
        /// </summary>
        static string Local {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        // Cachene ligger under hver Chromium-profil i userData ("Default",
        // "Profile 1"...) samt direkte i userData.
        static IEnumerable<string> Chromium(string userData) {
            if (!Directory.Exists(userData)) yield break;
            // Every subfolder is tried as a profile. Folders that are not profiles contain none of
            // the cache paths, so they yield nothing.
            foreach (string profile in Directory.GetDirectories(userData)) {
                foreach (string c in new[] { @"Cache\Cache_Data", "Code Cache", "GPUCache", @"Service Worker\CacheStorage" }) {
                    string path = Path.Combine(profile, c);
                    if (Directory.Exists(path)) yield return path;
                }
            }
            foreach (string c in new[] { "ShaderCache", "GrShaderCache" }) {
                string path = Path.Combine(userData, c);
                if (Directory.Exists(path)) yield return path;
            }
        }

        public static List<CleanItem> Items() {
            var browser = new List<string>();
            foreach (string b in new[] {
                @"Google\Chrome\User Data", @"Microsoft\Edge\User Data",
                @"BraveSoftware\Brave-Browser\User Data", @"Vivaldi\User Data"
            }) browser.AddRange(Chromium(Path.Combine(Local, b)));

            // Opera keeps one fixed cache folder per edition rather than one per profile, so no
            // profile scan is done.
            foreach (string o in new[] { @"Opera Software\Opera Stable\Cache", @"Opera Software\Opera GX Stable\Cache" }
                .Select(x => Path.Combine(Local, x)).Where(Directory.Exists)) browser.Add(o);

            // Firefox: kun cache2, i hver profil – alt i Profiles hører ikke til
            string ff = Path.Combine(Local, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(ff))
                browser.AddRange(Directory.GetDirectories(ff).Select(p => Path.Combine(p, "cache2")).Where(Directory.Exists));

            var items = new List<CleanItem> {
                new CleanItem {
                    Key = "temp", Name = "Midlertidige filer",
                    Text = "Filer, programmer har lagt i din Temp-mappe (kun dem, der er mere end et døgn gamle)",
                    Dirs = { Path.GetTempPath() }, OnlyOld = true
                },
                new CleanItem {
                    Key = "browser", Name = "Browser-cache",
                    Text = "Chrome, Edge, Firefox, Brave, Opera og Vivaldi – siderne indlæses en anelse langsommere første gang. Luk browseren for at få det hele med",
                    Dirs = browser
                },
                new CleanItem {
                    Key = "shader", Name = "Shader-cache",
                    Text = "Grafikkortets og DirectX' mellemlager til spil – bygges op igen automatisk",
                    Dirs = { Path.Combine(Local, "D3DSCache"), Path.Combine(Local, @"NVIDIA\DXCache"),
                             Path.Combine(Local, @"NVIDIA\GLCache"), Path.Combine(Local, @"AMD\DxCache"),
                             Path.Combine(Local, @"AMD\DxcCache") }
                },
                new CleanItem {
                    Key = "wer", Name = "Fejlrapporter",
                    Text = "Rapporter om programmer, der er gået ned (Windows Fejlrapportering)",
                    Dirs = { Path.Combine(Local, @"Microsoft\Windows\WER\ReportArchive"),
                             Path.Combine(Local, @"Microsoft\Windows\WER\ReportQueue"),
                             Path.Combine(Local, "CrashDumps") }
                },
                new CleanItem {
                    Key = "recycle", Name = "Papirkurven",
                    Text = "Filer, du har slettet – de kan ikke gendannes bagefter"
                },
            };
            // Drops folders that don't exist right now and collapses paths that differ only in
            // letter case, since Windows paths are case-insensitive.
            foreach (var i in items) i.Dirs = i.Dirs.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return items;
        }

        /// <summary>
        /// Walks each folder depth-first with an explicit stack rather than recursion. For the
        /// recycle bin it yields nothing.
        /// </summary>
        static IEnumerable<FileInfo> Files(CleanItem i) {
            if (i.Key == "recycle") yield break;
            // Taken once per walk. A temp file written 10 hours ago is skipped, while one written
            // 30 hours ago is yielded.
            DateTime cutoff = DateTime.Now.AddDays(-1);
            foreach (string dir in i.Dirs) {
                var stack = new Stack<string>();
                stack.Push(dir);
                while (stack.Count > 0) {
                    string folder = stack.Pop();
                    string[] subs, fs;
                    // A folder that can't be listed, for example because access is denied or it
                    // vanished, is skipped along with all its files.
                    try { subs = Directory.GetDirectories(folder); fs = Directory.GetFiles(folder); }
                    catch (Exception) { continue; }
                    // Junctions and symbolic links are not followed, so the walk cannot leave the
                    // cache folder or loop back on itself.
                    foreach (string s in subs)
                        try { if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) == 0) stack.Push(s); }
                        catch (Exception) { }
                    foreach (string f in fs) {
                        FileInfo fi;
                        try { fi = new FileInfo(f); if (i.OnlyOld && fi.LastWriteTime > cutoff) continue; }
                        catch (Exception) { continue; }
                        yield return fi;
                    }
                }
            }
        }

        public static void Measure(CleanItem i) {
            // The item count comes back as a long and is narrowed to int here.
            if (i.Key == "recycle") {
                long size, items; Recycle(out size, out items);
                i.Size = size; i.Files = (int)items; return;
            }
            long total = 0; int count = 0;
            // Length can throw if the file disappeared after listing. Such a file is left out of
            // both totals.
            foreach (FileInfo f in Files(i)) { try { total += f.Length; count++; } catch (Exception) { } }
            i.Size = total; i.Files = count;
        }

        public static long Clean(CleanItem i, System.Threading.CancellationToken cancel) {
            if (i.Key == "recycle") {
                long size, items; Recycle(out size, out items);
                // When the bin is empty, the shell is not asked to empty it.
                if (items == 0) return size;
                return SHEmptyRecycleBin(IntPtr.Zero, null, 0x1 | 0x2 | 0x4) == 0 ? size : 0;    // lydløs, uden bekræftelse
            }
            long freed = 0;
            // The walk is completed into a list before anything is deleted. Cancellation is
            // checked between files, and the partial total is returned.
            foreach (FileInfo f in Files(i).ToList()) {
                if (cancel.IsCancellationRequested) break;
                try {
                    // Read before deleting, since the length can't be read once the file is gone.
                    long len = f.Length;
                    // The read-only flag is cleared because deleting a read-only file fails.
                    if ((f.Attributes & FileAttributes.ReadOnly) != 0)
                        f.Attributes = f.Attributes & ~FileAttributes.ReadOnly;
                    f.Delete();
                    // Only files whose deletion succeeded are counted. Locked or in-use files stay
                    // and add nothing.
                    freed += len;
                } catch (Exception) { }
            }
            // Runs even after cancellation, pruning whatever folders the deletions emptied.
            foreach (string dir in i.Dirs) RemoveEmpty(dir, keep: true);
            return freed;
        }

        // Tomme undermapper fjernes nedefra; selve mappen bliver stående.
        // Fejl, f.eks. mapper i brug, ignoreres.
        static void RemoveEmpty(string dir, bool keep) {
            try {
                // Children are handled before the parent, so a folder that becomes empty once its
                // subfolders are removed can be removed too.
                foreach (string sub in Directory.GetDirectories(dir))
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) RemoveEmpty(sub, false);
                // Only folders below the root are deleted, and only when they have no files or
                // folders left.
                if (!keep && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            } catch (Exception) { }
        }

        static void Recycle(out long size, out long items) {
            size = items = 0;
            // The query structure is a 32-bit cbSize followed by two 64-bit values. The first
            // value starts at offset 8 on 64-bit and at 4 on 32-bit, giving cbSize 24 or 20.
            int off = IntPtr.Size == 8 ? 8 : 4;
            // 32 bytes covers the larger 24-byte layout.
            IntPtr info = Marshal.AllocHGlobal(32);
            try {
                Marshal.WriteInt32(info, off + 16);                     // cbSize, de øvrige felter nulstilles
                // On failure both outputs stay 0.
                if (SHQueryRecycleBin(null, info) != 0) return;
                size  = Marshal.ReadInt64(info, off);
                items = Marshal.ReadInt64(info, off + 8);
            } finally { Marshal.FreeHGlobal(info); }
        }

        /// <summary>
        /// Thresholds are binary. Gigabytes get one decimal and the other units are rounded. For
        /// example, 1610612736 gives "1,5 GB", 1600 gives "2 KB" and 900 gives "900 byte".
        /// </summary>
        public static string Size(long b) {
            // The Danish culture gives a comma as the decimal separator.
            var ci = new System.Globalization.CultureInfo("da-DK");
            if (b >= 1024L * 1024 * 1024) return (b / 1073741824.0).ToString("0.0", ci) + " GB";
            if (b >= 1024 * 1024) return (b / 1048576.0).ToString("0", ci) + " MB";
            if (b >= 1024) return (b / 1024.0).ToString("0", ci) + " KB";
            return b + " byte";
        }
    }
}
