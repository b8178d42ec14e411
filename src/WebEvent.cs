using System;
using System.Collections.Generic;
using System.IO;

namespace DranoNia.CoreShield
{
    /// <summary>En advarsel: pc'en slog en adresse op, som står på listen.</summary>
    class WebEvent
    {
        public DateTime When;
        public string Host = "", Listed = "", KindText = "";
        static string File_ { get { return Path.Combine(Engine.Folder, "webfund.txt"); } }

        /// <summary>Newest first; broken lines are skipped.</summary>
        public static List<WebEvent> Load() { return Engine.Lines<WebEvent>(File_, e => e.When, (e, t) => e.When = t); }

        /// <summary>Only the newest 200 are kept, like the mail findings.</summary>
        public static void Add(WebEvent e) { Engine.AddLine(File_, e); }
    }
}
