/*
 * Checks that RansomShield raises its alarm within 30 seconds and names the culprit among its
 * suspects. A Python child keeps overwriting .docx files in a watched scratch folder with random
 * bytes and renaming them. The theory runs once with the shield's bait file free and once with the
 * test holding it open exclusively. The alarm handler resumes any suspect the shield suspended, so
 * the finally block can then kill and await the child.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    public class RansomTests
    {
        /// <summary>Rewrites every document in the folder with random bytes and renames it to .locked, over and over.</summary>
        const string Encrypter = @"import os, sys, time
d = sys.argv[1]
while True:
    for f in os.listdir(d):
        p = os.path.join(d, f)
        if f.endswith(('.docx', '.locked')):
            with open(p, 'wb') as o: o.write(os.urandom(262144))
            if f.endswith('.docx'): os.rename(p, p[:-5] + '.locked')
    time.sleep(0.05)
";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]      // a bait that can't be read, as when another program holds it
        public void AProcessEncryptingTheFolderRaisesTheAlarmAndIsNamed(bool baitInUse)
        {
            string dir = Scratch.Dir("ransom"), script = Path.Combine(Scratch.Dir("ransom-child"), "encrypt.py");
            File.WriteAllText(script, Encrypter);
            // Ten small .docx files give the script something to rewrite.
            for (int i = 0; i < 10; i++) File.WriteAllBytes(Path.Combine(dir, "brev" + i + ".docx"), new byte[] { 80, 75, 3, 4, 20, 0, 8, 0 });
            RansomAlarm alarm = null;
            var raised = new ManualResetEventSlim();
            string bait = Path.Combine(dir, RansomShield.BaitName + ".docx");
            // With baitInUse, FileShare.None stops the shield from reading the bait. Otherwise the
            // using gets null, which C# allows, and nothing is held.
            using (baitInUse ? new FileStream(bait, FileMode.Create, FileAccess.ReadWrite, FileShare.None) : null)
            using (var shield = new RansomShield { Folders = new List<string> { dir } })
            {
                shield.Alarm += a =>
                {
                    foreach (var s in a.Suspects) if (s.Suspended) Proc.Resume(s.Pid);
                    alarm = a;
                    raised.Set();
                };
                shield.Start();
                var child = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + dir + "\"") { UseShellExecute = false });
                try
                {
                    // The 30-second bound makes a missing alarm fail the test instead of hanging
                    // it.
                    Assert.True(raised.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Contains(alarm.Suspects, s => s.Pid == child.Id);
                }
                finally
                {
                    if (!child.HasExited) child.Kill();
                    child.WaitForExit();
                }
            }
        }
    }
}
