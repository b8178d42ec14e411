namespace DranoNia.CoreShield
{
    /// <summary>Programmet bag en forbindelse.</summary>
    class ProcInfo
    {
        public int Pid;
        /// <summary>
        /// Path is null when the program's file cannot be seen; Warning is set later, once the
        /// program has been judged.
        /// </summary>
        public string Name, Path, Warning;
    }
}
