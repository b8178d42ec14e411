using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DranoNia.CoreShield.Tests
{
    /// <summary>Test classes that use the vendor's stand-in join this collection and take Stub.</summary>
    [CollectionDefinition("Stub")]
    public class StubCollection : ICollectionFixture<Stub> { }

    /// <summary>
    /// The vendor's stand-in (stubs/vendor_server.py) for the tests: the one .ci/run started
    /// (CORESHIELD_STUB_DATA names its data folder), else one started here and stopped after the
    /// collection. Either way CORESHIELD_SITE_URL and CORESHIELD_PWNED_URL point at it.
    /// </summary>
    public sealed class Stub : IDisposable
    {
        /// <summary>The stand-in's data folder: the lists it answers from and what it received.</summary>
        public readonly string Data;
        readonly Process server;

        public Stub()
        {
            Data = Environment.GetEnvironmentVariable("CORESHIELD_STUB_DATA");
            if (Data != null && Environment.GetEnvironmentVariable("CORESHIELD_SITE_URL") != null) return;
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "vendor_server.py"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            Data = Scratch.Dir("stub");
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "vendor_server.py") + "\" 0 \"" + Data + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string url = server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("CORESHIELD_SITE_URL", url);
            Environment.SetEnvironmentVariable("CORESHIELD_PWNED_URL", url);
        }

        public void Dispose()
        {
            if (server == null) return;
            server.Kill();
            server.WaitForExit();
        }
    }
}
