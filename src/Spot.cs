namespace DranoNia.CoreShield {
    /// <summary>Hvor fundet sidder.</summary>
    internal enum Spot { None, Name, Address, ReplyTo, Auth, Attachment, Link, Body }
}
