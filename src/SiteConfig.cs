namespace DranoNia.CoreShield {
    internal static class SiteConfig {
        public const string Url = "https://www.shieldvendor.example/";

        /// <summary>
        /// A vendor address as the code writes it, or, when CORESHIELD_SITE_URL is set (for example
        /// to the stand-in in stubs/), the same path and query on that base address.
        /// </summary>
        public static string At(string url) {
            string b = System.Environment.GetEnvironmentVariable("CORESHIELD_SITE_URL");
            return string.IsNullOrEmpty(b) ? url : b.TrimEnd('/') + url.Substring(url.IndexOf('/', url.IndexOf("//") + 2));
        }

        /// <summary>The Pwned Passwords range API's base address; CORESHIELD_PWNED_URL points it elsewhere.</summary>
        public static string PwnedUrl {
            get { return System.Environment.GetEnvironmentVariable("CORESHIELD_PWNED_URL") ?? "https://api.pwnedpasswords.com/"; }
        }
    }
}
