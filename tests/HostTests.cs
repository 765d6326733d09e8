using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hypvmng.Tests
{
    /// <summary>
    /// Points the stand-in at the host files beside the tests: HV01 (stubs/host.xml, the local
    /// host, clustered) and HVSOLO (standalone.xml, no cluster).
    /// </summary>
    public abstract class HostTests
    {
        protected const string Local = "", Host = "HV01", Solo = "HVSOLO", Domain = "CORP", User = "admin", Password = "Passw0rd!";

        static HostTests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Environment.SetEnvironmentVariable("HYPVMNG_HOST", Path.Combine(dir, "host.xml") + ":" + Path.Combine(dir, "standalone.xml"));
        }
    }

    /// <summary>Host tests that keep their files in a temporary folder of their own.</summary>
    public abstract class FolderTests : HostTests, IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "hypvmng-" + Guid.NewGuid().ToString("N"));

        protected FolderTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }
    }
}
