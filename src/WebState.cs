using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Advarsler og blokering, som de er gemt. Læses igen ved hver brug, fordi det er en kopi af
    /// programmet med administrator-lov (Hosts.Apply), der skriver dem.
    /// </summary>
    static class WebState
    {
        static string File_ { get { return Path.Combine(Engine.Folder, "webstate.json"); } }

        public static bool Warn { get { return Read("Warn"); } }
        public static bool Block { get { return Read("Block"); } }

        static bool Read(string key)
        {
            try
            {
                var d = Engine.Serializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(File_, Encoding.UTF8));
                object v;
                return d.TryGetValue(key, out v) && v is bool && (bool)v;
            }
            catch (Exception) { return false; }   // intet gemt endnu = slået fra
        }

        public static void Save(bool warn, bool block)
        {
            Directory.CreateDirectory(Engine.Folder);
            File.WriteAllText(File_, Engine.Serializer().Serialize(new Dictionary<string, object> { { "Warn", warn }, { "Block", block } }), new UTF8Encoding(false));
        }
    }
}
