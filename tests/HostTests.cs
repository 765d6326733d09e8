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
}
