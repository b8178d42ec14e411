using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
        static class Program
        {
            public const string Version = "0.7.2";

            [STAThread]
            static int Main(string[] args)
            {
                // De tilstande, programmet starter sig selv i som administrator, og starten fra
                // Windows' Run-værdi, der lægger programmet ved systembakken.
                switch (args.Length > 0 ? args[0].ToLowerInvariant() : "")
                {
                    case "/setstart": return Autostart.Apply(args);
                    case "/fwset": return Firewall.Apply(args);
                    case "/webset": return Hosts.Apply(args);
                    case "/winget": return Winget.Apply(args);
                    case "/restorepoint": return Restore.Apply(args);
                    case "/hidden": MainForm.StartHidden = true; break;
                    case "": break;
                    default:
                        // Stier fra Stifinders "Scan med CoreShield" eller en åbnet .eml/.msg: en
                        // kørende forekomst tager dem; ellers sendes de til det vindue, der åbnes nu.
                        EventWaitHandle running;
                        bool other = EventWaitHandle.TryOpenExisting(ScanQueue.Signal, out running);
                        if (other) running.Dispose();
                        var send = new Thread(() => { foreach (var a in args) ScanQueue.Send(Path.GetFullPath(a)); }) { IsBackground = !other };
                        send.Start();
                        if (other) { send.Join(); return 0; }
                        break;
                }
                Theme.Init();
                Defs.LoadBest();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var form = new MainForm();
                if (!MainForm.StartHidden) { Application.Run(form); return 0; }
                // Skjult: vinduet skabes uden at blive vist; det lukker programmet, når det lukkes.
                var context = new ApplicationContext();
                form.FormClosed += (s, e) => context.ExitThread();
                form.CreateControl();
                IntPtr handle = form.Handle;
                Application.Run(context);
                return 0;
            }
        }

        class CleanItem
        {
            public string Key, Name, Text;
            /// <summary>
            /// A flag kept with the cleanup item; Size and Files hold its totals and Dirs its
            /// folders.
            /// </summary>
            public bool OnlyOld;
            public long Size;
            public int Files;
            public List<string> Dirs = new List<string>();
        }
}
