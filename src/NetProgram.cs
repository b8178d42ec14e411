using System.Collections.Generic;

namespace DranoNia.CoreShield
{
    class NetProgram
    {
        /// <summary>
        /// Path is null when the program's file location cannot be found.
        /// </summary>
        public string Name, Path, Warning;     // Path null = ikke til at se
        public int Connections, Listening;
        public bool Blocked;
        public HashSet<string> Remote = new HashSet<string>();
    }
}
