using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows.Forms;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Åbner en fil i Windows Sandbox. Sandkassen ser kun en mappe med netop den fil, og kun til
    /// læsning.
    /// </summary>
    static class Sandbox
    {
        const string Inside = @"C:\Users\WDAGUtilityAccount\Desktop\CoreShield";

        /// <summary>The bytes are read only when Windows Sandbox is there to start.</summary>
        public static void Run(IWin32Window owner, string name, Func<byte[]> data)
        {
            string exe = Path.Combine(Environment.SystemDirectory, "WindowsSandbox.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show(owner, "Windows Sandbox findes ikke på denne pc.\n\nDen følger med Windows 10 og 11 Pro og Enterprise: " +
                    "slå \"Windows Sandbox\" til under Windows-funktioner (optionalfeatures.exe), og genstart pc'en.",
                    "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "CoreShield-sandkasse", Guid.NewGuid().ToString("N"));
                string files = Path.Combine(dir, "fil");
                Directory.CreateDirectory(files);
                File.WriteAllBytes(Path.Combine(files, name), data());
                string wsb = Path.Combine(dir, "CoreShield.wsb");
                File.WriteAllText(wsb, "<Configuration><MappedFolders><MappedFolder><HostFolder>" + SecurityElement.Escape(files) +
                    "</HostFolder><SandboxFolder>" + Inside + "</SandboxFolder><ReadOnly>true</ReadOnly></MappedFolder></MappedFolders>" +
                    "<LogonCommand><Command>explorer.exe " + Inside + "</Command></LogonCommand></Configuration>");
                Process.Start(new ProcessStartInfo(exe, "\"" + wsb + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "Filen kunne ikke åbnes i sandkassen: " + ex.Message, "CoreShield", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
