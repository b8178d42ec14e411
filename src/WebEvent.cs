using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DranoNia.CoreShield
{
    /// <summary>En advarsel: pc'en slog en adresse op, som står på listen.</summary>
    class WebEvent
    {
        public DateTime When;
        public string Host = "", Listed = "", KindText = "";
        static string File_ { get { return Path.Combine(Engine.Folder, "webfund.txt"); } }

        /// <summary>Newest first; broken lines are skipped.</summary>
        public static List<WebEvent> Load()
        {
            try
            {
                if (!File.Exists(File_)) return new List<WebEvent>();
                var js = Engine.Serializer();
                return File.ReadAllLines(File_, Encoding.UTF8).Where(l => l.Length > 2)
                    .Select(l => { try { return js.Deserialize<WebEvent>(l); } catch (Exception) { return null; } })
                    .Where(e => e != null).OrderByDescending(e => e.When).ToList();
            }
            catch (Exception) { return new List<WebEvent>(); }
        }

        public static void Add(WebEvent e)
        {
            try
            {
                var all = File.Exists(File_) ? File.ReadAllLines(File_, Encoding.UTF8).ToList() : new List<string>();
                all.Add(Engine.Serializer().Serialize(e));
                Directory.CreateDirectory(Engine.Folder);
                // Kun de nyeste 200 gemmes, ligesom mailfundene.
                File.WriteAllLines(File_, all.Skip(Math.Max(0, all.Count - 200)), Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }
}
