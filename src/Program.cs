using System.Collections.Generic;

namespace DranoNia.CoreShield
{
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
