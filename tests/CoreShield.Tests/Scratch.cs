using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace DranoNia.CoreShield.Tests
{
    /// <summary>
    /// Before any test runs: HOME, the data folders, TMPDIR and Mono's registry point into a scratch
    /// folder, so no test touches this machine's real folders or registry.
    /// </summary>
    static class Scratch
    {
        public static string Root;

        [ModuleInitializer]
        internal static void Init()
        {
            // The runner may load the tests in more than one AppDomain of the same process; they
            // share the environment, so they share one root.
            Root = Environment.GetEnvironmentVariable("CORESHIELD_TEST_ROOT");
            if (Root != null) return;
            // Mono keeps the current-user registry and the user's folders (Downloads) under the HOME
            // the host started with, and its temp folder under the TMPDIR it started with; the run
            // settings give it both of its own, and what an earlier run left there goes first.
            foreach (string own in new[] { Environment.GetEnvironmentVariable("HOME"), Path.GetTempPath().TrimEnd('/') })
            {
                if (Path.GetFileName(own).StartsWith("coreshield-test-") && Directory.Exists(own))
                    Directory.Delete(own, true);
                Directory.CreateDirectory(own);
            }
            // Not in the temp folder, where the cleanup test removes old files and empty folders.
            Root = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "coreshield-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CORESHIELD_TEST_ROOT", Root);
            foreach (var v in new[] { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "TMPDIR", "MONO_REGISTRY_PATH" })
            {
                string d = Path.Combine(Root, v.ToLowerInvariant());
                Directory.CreateDirectory(d);
                Environment.SetEnvironmentVariable(v, d);
            }
        }

        /// <summary>A new empty folder under the scratch root.</summary>
        public static string Dir(string name)
        {
            string d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
