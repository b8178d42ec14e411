namespace DranoNia.CoreShield {
    internal static class SiteConfig {
        public const string Url = "https://www.shieldvendor.example/";
    }
}
