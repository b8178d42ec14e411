namespace DranoNia.CoreShield {
    /// <summary>Fundets art.</summary>
    internal enum Kind { Virus, Suspicious }
}
