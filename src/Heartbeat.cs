using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Builds and sends the status heartbeat. No method here ever throws to the caller; every
    /// failure is swallowed.
    /// </summary>
    internal static class Heartbeat
    {
        public const int Minutes = 60;

        /// <summary>
        /// Returns a 32-character lowercase hex id. Only the first 16 of the 32 SHA-256 bytes are
        /// kept, and each byte becomes two hex digits.
        /// </summary>
        public static string Id()
        {
            string guid = null;
            try
            {
                // The 64-bit view makes a 32-bit process read the real key instead of the
                // WOW6432Node copy.
                using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = local.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (key != null) guid = key.GetValue("MachineGuid") as string;
                }
            }
            catch (Exception)
            {
            }
            // This fallback is used when the GUID can't be read or is empty. In that case the id
            // changes if the machine or user is renamed.
            if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName + "|" + Environment.UserName;

            using (SHA256 sha = SHA256.Create())
            {
                // Lowercasing makes the id independent of how the GUID is cased. The prefix makes
                // it differ from a plain hash of the same value.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("coreshield|" + guid.ToLowerInvariant()));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds text such as "Windows 11 Pro 23H2 (build 22631)". Any failure, including a
        /// missing key where v is null, yields just "Windows".
        /// </summary>
        public static string Windows()
        {
            try
            {
                using (RegistryKey v = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                   .OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    string name = v.GetValue("ProductName") as string ?? "Windows";
                    int build;
                    // If the value is missing or not numeric, build stays 0 and the build suffix
                    // is left out.
                    int.TryParse(v.GetValue("CurrentBuildNumber") as string, out build);
                    // ProductName still says "Windows 10" on Windows 11, so the build number
                    // decides. For example, "Windows 10 Home" with build 22631 becomes "Windows 11
                    // Home".
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    string display = v.GetValue("DisplayVersion") as string;
                    return name + (string.IsNullOrEmpty(display) ? "" : " " + display)
                                + (build > 0 ? " (build " + build + ")" : "");
                }
            }
            catch (Exception)
            {
                return "Windows";
            }
        }

        /// <summary>
        /// Adds or overwrites id, computer, windows and version in the caller's own dictionary
        /// before serializing it.
        /// </summary>
        public static void Send(Dictionary<string, object> status)
        {
            try
            {
                status["id"] = Id();
                status["computer"] = Environment.MachineName;
                status["windows"] = Windows();
                status["version"] = Program.Version;

                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(SiteConfig.At("https://api.vendor.example/api/coreshield.php?action=beat"));
                wr.Method = "POST";
                wr.UserAgent = "DranoNia-CoreShield/" + Program.Version;
                // The call blocks for up to 20 seconds per request stage if the server does not
                // answer.
                wr.Timeout = 20000;
                wr.ContentType = "application/json";
                string token = Pro.Token;
                // The header is sent only when a token exists.
                if (token != null) wr.Headers["X-CC-Token"] = token;

                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(status));
                // ContentLength must be the UTF-8 byte count, not the string length. Danish
                // letters such as æ take two bytes each.
                wr.ContentLength = data.Length;
                using (Stream s = wr.GetRequestStream()) s.Write(data, 0, data.Length);
                // Only the status matters here. The response is disposed unread to free the
                // connection.
                using (wr.GetResponse()) { }
            }
            catch (Exception)
            {
            }
        }
    }
}
