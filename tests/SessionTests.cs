/*
 * Checks how sessions are opened and what they hold, then reads host information through them. A
 * session begun for localhost is looked up under the upper-case name and must carry every WMI
 * service object and a connected cluster scope. Remote sessions with a bad password or an unknown
 * host return 4 and leave no entry behind, while a second begin for an already open host, in other
 * case, returns 100. The host information and switch list tests compare against the fixed values
 * the host under test reports.
 */
using System.Collections.Generic;
using Xunit;

namespace Hypvmng.Tests
{
    public class SessionTests : HostTests
    {
        [Fact]
        public void LocalSessionFindsEveryService()
        {
            // Empty domain, user and password are passed for the local machine.
            Assert.Equal(0, SessionManager.BeginNewSession("localhost", "", "", ""));
            // The session begun as localhost is found under LOCALHOST.
            GlobalVars session = SessionManager.FindSession("LOCALHOST");
            Assert.Equal(2, session.wmiType);
            Assert.NotNull(session.m_virtualSystemService);
            Assert.NotNull(session.m_imageManagementSystemService);
            Assert.NotNull(session.m_VirtualSystemMigrationService);
            Assert.NotNull(session.m_virtualSystemSnapshotService);
            Assert.NotNull(session.m_virtualSystemSnapshotServiceHyp);
            Assert.NotNull(session.m_win32Share);
            // Besides the virtualization services, the session must hold a cluster scope that is
            // already connected.
            Assert.True(session.m_ClusterScope.IsConnected);
        }

        [Fact]
        public void RemoteSessionChecksCredentials()
        {
            Assert.Equal(4, SessionManager.BeginNewSession(Host, "", Domain + "\\" + User, "wrong"));
            // A begin that returns 4 leaves no session under that host name.
            Assert.Null(SessionManager.FindSession(Host));
            Assert.Equal(4, SessionManager.BeginNewSession("NOSUCHHOST", Domain, User, Password));
            Assert.Null(SessionManager.FindSession("NOSUCHHOST"));
            // With the right password the joined form returns zero.
            Assert.Equal(0, SessionManager.BeginNewSession(Host, "", Domain + "\\" + User, Password));
            // Beginning again for the same host, in lower case and with domain and user split,
            // returns 100 rather than zero.
            Assert.Equal(100, SessionManager.BeginNewSession(Host.ToLower(), Domain, User, Password));
        }

        [Fact]
        public void SystemInformationComesFromTheHost()
        {
            // Every value comes back through out parameters: strings apart from the hypervisor
            // flag, the WMI version and the two lists.
            int hr = HypOperations.GetSystemInformation(Local, "", "", "", out string name, out string model, out string manufacturer,
                out string domain, out string family, out string memory, out string cpus, out bool hypervisor, out int wmiVersion,
                out string osVersion, out List<string> switches, out List<string> volumes);
            Assert.Equal(0, hr);
            Assert.Equal("HV01", name);
            Assert.Equal("PowerEdge R740", model);
            Assert.Equal("Dell Inc.", manufacturer);
            Assert.Equal("corp.example.com", domain);
            Assert.Equal("Microsoft Windows Server 2019 Datacenter", family);
            // The OS version is the version string followed by the build number in brackets.
            Assert.Equal("10.0.17763[17763]", osVersion);
            Assert.Equal("137322242048", memory);
            Assert.Equal("16", cpus);
            Assert.True(hypervisor);
            Assert.Equal(2, wmiVersion);
            Assert.Equal(new[] { "External Switch", "Internal Switch" }, switches);
            // Each volume is its name followed by a number in parentheses; a mounted folder such
            // as the cluster storage path keeps its trailing backslash.
            Assert.Equal(new[] { "C:(214748364800)", "D:(1649267441664)", "C:\\ClusterStorage\\Volume1\\(912680550400)", "E:(536870912000)", "F:(107374182400)" }, volumes);
            // An empty optical drive has no file system; the volumes after it are still listed.
            Assert.Equal(0, HypOperations.GetSystemInformation(Solo, Domain, User, Password, out name, out model, out manufacturer, out domain, out family,
                out memory, out cpus, out hypervisor, out wmiVersion, out osVersion, out switches, out volumes));
            // Solo, reached with domain, user and password rather than as Local, reports just the
            // one volume.
            Assert.Equal(new[] { "C:(64424509440)" }, volumes);
        }

        [Fact]
        public void EthernetSwitchListNamesTheSwitches()
        {
            // Here the out list comes first, before host and credentials, and it names the same
            // two switches GetSystemInformation reports.
            Assert.Equal(0, HypOperations.GetEthernetSwitchList(out List<string> switches, Local, "", "", ""));
            Assert.Equal(new[] { "External Switch", "Internal Switch" }, switches);
        }
    }
}
