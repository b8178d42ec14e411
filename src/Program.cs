using System.Collections.Generic;

namespace DranoNia.CoreShield
{
        static class Program
        {
            public const string Version = "0.7.2";

            [System.STAThread]
            static int Main(string[] args)
            {
                C.Init();
                Defs.LoadBest();
                return 0;
            }
        }

        class CleanItem
        {
            public string Key, Name, Text;
            /// <summary>
            /// A flag kept with the cleanup item; Size and Files hold its totals and Dirs its
            /// folders.
            /// </summary>
            public bool OnlyOld;
            public long Size;
            public int Files;
            public List<string> Dirs = new List<string>();
        }
}
