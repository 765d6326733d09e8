/*
 * Exercises the iSCSI operator against the local host. A target portal is added with a fixed
 * initiator instance on port 3260, then read back through the portal and target lists and removed
 * again. A target behind it is logged into and out of, and its disk numbers and connected flags
 * are checked along the way. Portals and Targets assert a zero return before handing back their
 * list, so any nonzero status stops the calling test inside the helper. The login test removes the
 * portal in a finally block, so a failed assertion does not leave the portal for the next test. A
 * last test starts the mount helper process and kills it by its id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ISCSI;
using Xunit;

namespace Hypvmng.Tests
{
    public class IscsiTests : HostTests
    {
        /// <summary>
        /// Backup is the one target the login test connects to; the other target behind the portal
        /// is told apart only by having a different node address.
        /// </summary>
        const string PortalAddress = "127.0.0.1", Backup = "iqn.1991-05.com.microsoft:storage01-backup-target";

        /// <summary>
        /// The three empty strings passed after Local are domain, user and password, in the order
        /// the remote test below passes Domain, User and a password.
        /// </summary>
        static List<CS_PORTAL_ITEM> Portals()
        {
            Assert.Equal(0, iScsiOperator.IscsiGetPortalalList(Local, "", "", "", out List<CS_PORTAL_ITEM> portals));
            return portals;
        }

        static List<CS_TARGET_ITEM> Targets()
        {
            Assert.Equal(0, iScsiOperator.IscsiGetTargetsOnPortal(Local, "", "", "", PortalAddress, out List<CS_TARGET_ITEM> targets));
            return targets;
        }

        [Fact]
        public void PortalIsAddedListedAndRemoved()
        {
            // The final true adds the portal; the same call with false, further down, removes it
            // and is given an empty initiator instance.
            Assert.Equal(0, iScsiOperator.IscsiAddTargetPortal(Local, "", "", "", "ROOT\\ISCSIPRT\\0000_0", PortalAddress, 3260, true));
            CS_PORTAL_ITEM portal = Portals().Single();
            Assert.Equal(PortalAddress, portal.strTargetPortalAddress);
            Assert.Equal("3260", portal.strTargetPortalPortNumber);
            Assert.Equal("ROOT\\ISCSIPRT\\0000_0", portal.strInitiatorInstanceName);
            // Two targets are discovered behind the portal, and the login test relies on exactly
            // one of them being Backup.
            Assert.Equal(2, Targets().Count);

            Assert.Equal(0, iScsiOperator.IscsiAddTargetPortal(Local, "", "", "", "", PortalAddress, 3260, false));
            Assert.Empty(Portals());
            // Once the portal is gone, asking for its targets returns 200, and the out list is
            // still set, empty rather than null.
            Assert.Equal(200, iScsiOperator.IscsiGetTargetsOnPortal(Local, "", "", "", PortalAddress, out List<CS_TARGET_ITEM> none));
            Assert.Empty(none);
        }

        [Fact]
        public void RemoteSessionNeedsBothNamespaces()
        {
            // The remote host with a wrong password makes the list call return 14.
            Assert.Equal(14, iScsiOperator.IscsiGetPortalalList(Host, Domain, User, "wrong", out _));
            // A domain the NTLM authority rejects is retried without it, for root\WMI as well.
            Assert.Equal(0, iScsiOperator.IscsiGetPortalalList(Host, "OTHER", User, Password, out _));
        }

        [Fact]
        public void TargetLogsInWithItsDisksAndLogsOut()
        {
            Assert.Equal(0, iScsiOperator.IscsiAddTargetPortal(Local, "", "", "", "ROOT\\ISCSIPRT\\0000_0", PortalAddress, 3260, true));
            try
            {
                // Logging in hands back, through the out list, the disk numbers the target brings
                // to the host, here 5 and 6 in that order.
                Assert.Equal(0, iScsiOperator.IscsiConnectToTarget(out List<uint> disks, true, Local, "", "", "", PortalAddress, Backup, 3260));
                Assert.Equal(new uint[] { 5, 6 }, disks);
                Assert.True(Targets().Single(t => t.strNodeAddress == Backup).bisConnected);
                Assert.False(Targets().Single(t => t.strNodeAddress != Backup).bisConnected);

                // The same call with false logs out; disks is passed again only to fill the out
                // parameter.
                Assert.Equal(0, iScsiOperator.IscsiConnectToTarget(out disks, false, Local, "", "", "", PortalAddress, Backup, 3260));
                Assert.False(Targets().Single(t => t.strNodeAddress == Backup).bisConnected);
                // After logout no MSIscsiInitiator_SessionClass instance is left in root\WMI.
                Assert.Empty(HostJobTests.HostObjects("root\\WMI", "SELECT * FROM MSIscsiInitiator_SessionClass"));
                // A node address the portal does not report gives 201.
                Assert.Equal(201, iScsiOperator.IscsiConnectToTarget(out disks, true, Local, "", "", "", PortalAddress, "iqn.no-such-target", 3260));
            }
            finally
            {
                // The return value is not checked here, so cleanup adds no second assertion on top
                // of one that already stopped the test.
                iScsiOperator.IscsiAddTargetPortal(Local, "", "", "", "", PortalAddress, 3260, false);
            }
        }

        [Fact]
        public void MountHelperIsStartedAndKilled()
        {
            // CheckAndRunRezoomMnt returns a process id, which GetProcessById turns into a handle
            // the test can watch.
            int id = HypOperations.CheckAndRunRezoomMnt();
            using (Process helper = Process.GetProcessById(id))
            {
                try
                {
                    Assert.False(helper.HasExited);
                    // KillRezoomMnt returns true for the given id, and the wait then confirms the
                    // process ended within ten seconds.
                    Assert.True(HypOperations.KillRezoomMnt(id));
                    Assert.True(helper.WaitForExit(10000));
                }
                finally
                {
                    // Kills the helper directly if the test stopped before it exited, so the
                    // process does not outlive the test.
                    if (!helper.HasExited) helper.Kill();
                }
            }
        }
    }
}
