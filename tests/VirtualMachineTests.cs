/*
 * Exercises creating, listing, state changes, resizing, notes, key-value pairs, deleting, dumping
 * and thumbnails of virtual machines on the local host. CreateVm fixes the arguments most tests
 * share and returns the new GUID; Guest finds a machine in the guest list by name; Settings and
 * Devices read a machine's settings object and its resource settings by subtype straight from
 * root\virtualization\v2. StorageTests builds on the same helpers. Several tests also check
 * machines the host already reports, such as WebServer01 and Database01, and the codes returned
 * for a VM that does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Xunit;

namespace Hypvmng.Tests
{
    public class VirtualMachineTests : HostTests
    {
        /// <summary>Creates a VM on the local host and returns its GUID.</summary>
        internal static string CreateVm(string name, int ram = 2048, int cpus = 2, int scsi = 0, bool dynamic = false)
        {
            // Only name, RAM, CPU count, SCSI controller count and the dynamic flag vary; notes
            // are always "notes of" plus the name, and with dynamic set the 512 passed here reads
            // back as the memory Reservation.
            Assert.Equal(0, HypOperations.VmCreateMachine(name, ram, cpus, out string guid, 2, scsi, "notes of " + name, Local, "", "", "", "", true, dynamic, 512, 8192, 20));
            return guid;
        }

        /// <summary>
        /// Lists every guest through VmGetGuestMachinesStc and picks the one of this name; Single
        /// stops the test if two guests share it.
        /// </summary>
        internal static VmGuestInfo Guest(string name)
        {
            var guests = new List<VmGuestInfo>();
            Assert.Equal(0, HypOperations.VmGetGuestMachinesStc(Local, "", "", "", ref guests));
            return guests.Single(g => g.strGuestName == name);
        }

        internal static ManagementObject Settings(string guid)
        {
            // Selects the settings whose InstanceID is Microsoft: followed by the GUID; Single
            // stops the test if no such machine exists.
            return HostJobTests.HostObjects("root\\virtualization\\v2", "SELECT * FROM Msvm_VirtualSystemSettingData WHERE InstanceID = 'Microsoft:" + guid + "'").Single();
        }

        internal static List<ManagementObject> Devices(string guid, string subType)
        {
            // Same association as Drives in StorageTests, filtered by ResourceSubType so memory,
            // processors and controllers can be read or counted.
            return Settings(guid).GetRelated(null, "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null).Cast<ManagementObject>()
                .Where(d => (string)d["ResourceSubType"] == subType).ToList();
        }

        [Fact]
        public void CreatedMachineReadsBackItsSettings()
        {
            string guid = CreateVm("vm-create", 2048, 4, 2);
            // 36 characters is the hyphenated GUID form without braces.
            Assert.Equal(36, guid.Length);
            VmGuestInfo guest = Guest("vm-create");
            Assert.Equal(guid, guest.strGuestUUID);
            Assert.Equal("2048", guest.strMemVirtualQuantity);
            // Guest info holds its values as strings, even the dynamic memory flag, written as
            // "False".
            Assert.Equal("False", guest.strMemDynamicMemoryEnabled);
            Assert.Equal("4", guest.strCpuVirtualQuantity);
            Assert.Equal("Microsoft:Hyper-V:Subtype:2", guest.strVmGeneration);
            Assert.Equal(new[] { "notes of vm-create" }, (string[])Settings(guid)["Notes"]);
            Assert.Equal(2, Devices(guid, "Microsoft:Hyper-V:Synthetic SCSI Controller").Count);
            // A second machine of the same name takes its own settings; the first keeps its own.
            string twinGuid = CreateVm("vm-create", 6144, 3, 1);
            Assert.Equal(6144UL, Devices(twinGuid, "Microsoft:Hyper-V:Memory").Single()["VirtualQuantity"]);
            Assert.Equal(3UL, Devices(twinGuid, "Microsoft:Hyper-V:Processor").Single()["VirtualQuantity"]);
            Assert.Single(Devices(twinGuid, "Microsoft:Hyper-V:Synthetic SCSI Controller"));
            Assert.Equal(2048UL, Devices(guid, "Microsoft:Hyper-V:Memory").Single()["VirtualQuantity"]);
            Assert.Equal(4UL, Devices(guid, "Microsoft:Hyper-V:Processor").Single()["VirtualQuantity"]);

            string dynamicGuid = CreateVm("vm-dynamic", 4096, 1, 0, true);
            // VirtualQuantity is the 4096 asked for and Reservation the 512 that CreateVm always
            // passes.
            ManagementObject memory = Devices(dynamicGuid, "Microsoft:Hyper-V:Memory").Single();
            Assert.True((bool)memory["DynamicMemoryEnabled"]);
            Assert.Equal(4096UL, memory["VirtualQuantity"]);
            Assert.Equal(512UL, memory["Reservation"]);
            // The dynamic memory machine has virtual NUMA off in its settings.
            Assert.False((bool)Settings(dynamicGuid)["VirtualNumaEnabled"]);
        }

        [Fact]
        public void GuestListReportsKvpDataOfTheGuests()
        {
            VmGuestInfo web = Guest("WebServer01");
            Assert.Equal("5C9B1F7E-3A2D-4E8B-9C1F-6D7E8F9A0B1C", web.strGuestUUID);
            Assert.Equal(new[] { "00155D010A01" }, web.lstMacAddress);
            Assert.Equal("Windows Server 2019 Datacenter", web.strGuestOsName);
            Assert.Equal("web01.corp.example.com", web.strFullyQualifiedDomainName);
            Assert.Equal("192.0.2.21", web.strNetworkAddressIPv4);
            Assert.Equal("fe80::1c2d:3e4f:5a6b:7c8d%4", web.strNetworkAddressIPv6);
            Assert.Equal("10.0.17763", web.strGuestOSVersion);
            Assert.Equal("4096", web.strMemVirtualQuantity);
            Assert.Equal("2", web.strCpuVirtualQuantity);
            // Database01 reports an empty OS name, not null.
            Assert.Equal("", Guest("Database01").strGuestOsName);
            // The host itself appears in the guest list, with its name where a UUID would be.
            Assert.Equal("HV01", Guest("HV01").strGuestUUID);
        }

        [Fact]
        public void MachineStateChangesAndReadsBack()
        {
            string guid = CreateVm("vm-state");
            // A new machine reads back state 3; the changes below ask for 2, 6 and 3 again, and
            // each reads back the number asked for, whether the VM is given by name or by GUID.
            Assert.Equal(3, HypOperations.VMGetMachineState("vm-state", "", Local, "", "", ""));
            Assert.Equal(0, HypOperations.VMChangeStateMachine("vm-state", "", 2, Local, "", "", ""));
            Assert.Equal(2, HypOperations.VMGetMachineState("", guid, Local, "", "", ""));
            Assert.Equal(0, HypOperations.VMChangeStateMachine("", guid, 6, Local, "", "", ""));
            Assert.Equal(6, HypOperations.VMGetMachineState("vm-state", "", Local, "", "", ""));
            Assert.Equal(0, HypOperations.VMChangeStateMachine("vm-state", "", 3, Local, "", "", ""));
            Assert.Equal(3, HypOperations.VMGetMachineState("vm-state", "", Local, "", "", ""));
            // A state of 12345 gives 11; an unknown VM gives 7.
            Assert.Equal(11, HypOperations.VMChangeStateMachine("vm-state", "", 12345, Local, "", "", ""));
            Assert.Equal(7, HypOperations.VMChangeStateMachine("no-such-vm", "", 2, Local, "", "", ""));
        }

        [Fact]
        public void MemoryAndCpusOfAnExistingMachineChange()
        {
            CreateVm("vm-resize");
            // Sizes travel as strings: the memory size, the dynamic flag, then minimum and
            // maximum.
            Assert.Equal(0, HypOperations.VmSetVmRamSize("vm-resize", "", Local, "", "", "", "3072", false, "512", "4096"));
            Assert.Equal(0, HypOperations.VmSetCpuCount("vm-resize", "", Local, "", "", "", 6));
            VmGuestInfo guest = Guest("vm-resize");
            Assert.Equal("3072", guest.strMemVirtualQuantity);
            Assert.Equal("6", guest.strCpuVirtualQuantity);
            // Dynamic memory takes the minimum and maximum asked for; a change the host refuses is an error.
            Assert.Equal(0, HypOperations.VmSetVmRamSize("vm-resize", "", Local, "", "", "", "4096", true, "1024", "8192"));
            ManagementObject memory = Devices(guest.strGuestUUID, "Microsoft:Hyper-V:Memory").Single();
            Assert.Equal(1024UL, memory["Reservation"]);
            Assert.Equal(8192UL, memory["Limit"]);
            // A 2048 memory size with a 4096 minimum is refused with ErrorSetVmMemory, and 64 CPUs
            // with ErrorSetVmCpu.
            Assert.Equal(ErrorCodes.ErrorSetVmMemory, HypOperations.VmSetVmRamSize("vm-resize", "", Local, "", "", "", "2048", true, "4096", "8192"));
            Assert.Equal(ErrorCodes.ErrorSetVmCpu, HypOperations.VmSetCpuCount("vm-resize", "", Local, "", "", "", 64));
            // For an unknown VM both resize calls give -1, not 7.
            Assert.Equal(-1, HypOperations.VmSetCpuCount("no-such-vm", "", Local, "", "", "", 2));
            Assert.Equal(-1, HypOperations.VmSetVmRamSize("no-such-vm", "", Local, "", "", "", "2048", false, "512", "4096"));
        }

        [Fact]
        public void NotesAndScsiControllersOfAnExistingMachineChange()
        {
            string guid = CreateVm("vm-notes");
            SessionManager.BeginNewSession(Local, "", "", "");
            GlobalVars session = SessionManager.FindSession(Local);
            // SetVmNotes takes the machine object GetTargetComputer found, and Notes reads back as
            // a one-element array holding only the new text.
            Assert.Equal(0, HypOperations.SetVmNotes(Utility.GetTargetComputer("vm-notes", session.m_MngScope, "", false), "changed notes", session));
            Assert.Equal(new[] { "changed notes" }, (string[])Settings(guid)["Notes"]);
            // CreateVm passes no SCSI controllers by default, so after one AddSCSIController
            // exactly one is present; an unknown VM gives 2.
            Assert.Equal(0, HypOperations.AddSCSIController("vm-notes", "", session));
            Assert.Single(Devices(guid, "Microsoft:Hyper-V:Synthetic SCSI Controller"));
            Assert.Equal(2, HypOperations.AddSCSIController("no-such-vm", "", session));
        }

        [Fact]
        public void KeyValuePairsReachTheHostAndReadBack()
        {
            string guid = CreateVm("vm-kvp");
            Assert.Equal(0, HypOperations.VmAddKeyPair("vm-kvp", "", "Role", "web", Local, "", "", ""));
            // VmAddKeyPair1 is given the GUID here, and VmGetKeyPairValue reads back pairs written
            // by either call.
            Assert.Equal(0, HypOperations.VmAddKeyPair1("", guid, "Tier", "front", Local, "", "", ""));
            Assert.Equal(0, HypOperations.VmGetKeyPairValue("vm-kvp", "", "Role", out string role, Local, "", "", ""));
            Assert.Equal("web", role);
            Assert.Equal(0, HypOperations.VmGetKeyPairValue("", guid, "Tier", out string tier, Local, "", "", ""));
            Assert.Equal("front", tier);
            // A key that was never set still returns zero, with an empty value.
            Assert.Equal(0, HypOperations.VmGetKeyPairValue("vm-kvp", "", "Missing", out string missing, Local, "", "", ""));
            Assert.Equal("", missing);
            // Adding a key that already exists returns 1.
            Assert.Equal(1, HypOperations.VmAddKeyPair("vm-kvp", "", "Role", "again", Local, "", "", ""));
            Assert.Equal(7, HypOperations.VmAddKeyPair("no-such-vm", "", "Role", "web", Local, "", "", ""));
        }

        [Fact]
        public void DeletedMachineIsGone()
        {
            string guid = CreateVm("vm-delete");
            // Deleting removes the settings object, and deleting the same name again gives 7.
            Assert.Equal(0, HypOperations.VmDeleteMachine("vm-delete", "", Local, "", "", ""));
            Assert.Empty(HostJobTests.HostObjects("root\\virtualization\\v2", "SELECT * FROM Msvm_VirtualSystemSettingData WHERE InstanceID = 'Microsoft:" + guid + "'"));
            Assert.Equal(7, HypOperations.VmDeleteMachine("vm-delete", "", Local, "", "", ""));
        }

        [Fact]
        public void DumpWritesHostAndMachineFiles()
        {
            // A unique temp folder ending in the separator, so file names can be appended to it
            // directly.
            string dir = Path.Combine(Path.GetTempPath(), "hypvmng-dump-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            try
            {
                // The dump writes HOSTDATA.xml for the host and a file named by GUID for each
                // machine.
                Assert.Equal(0, new HypOperations().DumpAllVirtualMachines(Local, "", "", "", dir));
                string host = File.ReadAllText(dir + "HOSTDATA.xml");
                Assert.Contains("<host_name>HV01</host_name>", host);
                Assert.Contains("<iscluster>true</iscluster>", host);
                // Cluster shared volumes are numbered from CSV1, each with path, disk and
                // partition number.
                Assert.Contains("<CSV1><Path>Cluster Disk 1</Path><Disk>3</Disk><Partnum>2</Partnum></CSV1>", host);
                string web = File.ReadAllText(dir + "5C9B1F7E-3A2D-4E8B-9C1F-6D7E8F9A0B1C.xml");
                Assert.Contains("<Guest_OSname>Windows Server 2019 Datacenter</Guest_OSname>", web);
                Assert.Contains("<IDE_CONTROLER_0>", web);
                Assert.Contains("<VirtualQuantity>4096</VirtualQuantity>", web);
                Assert.Contains("<totalSnapshots>0</totalSnapshots>", web);
                // Parsing shows the machine file is well-formed XML, not only that it contains the
                // tags.
                System.Xml.Linq.XDocument.Parse(web);

                string guid = CreateVm("vm-dump");
                // The folder is passed without its trailing separator, as Vhd in StorageTests
                // passes dir.
                Assert.Equal(0, HypOperations.CreateVirtualDisk("dump.vhdx", dir.TrimEnd(Path.DirectorySeparatorChar), "", 3, 3, 3UL << 30, Local, "", "", ""));
                Assert.Equal(0, HypOperations.AttachVirtualDisk("vm-dump", "", dir + "dump.vhdx", "IDE 0", 0));
                // The checkpoint makes the dumped snapshot count 1.
                Assert.Equal(0, HypOperations.VmCreateCheckpoint("vm-dump", "", "dumped", 2, Local, "", "", "", out string id, out _));
                Assert.Equal(0, new HypOperations().DumpAllVirtualMachines(Local, "", "", "", dir));
                string dumped = File.ReadAllText(dir + guid + ".xml");
                // 3UL << 30 is 3221225472, which the dump records as the attached disk's Size.
                Assert.Contains("<Size>" + (3UL << 30) + "</Size>", dumped);
                Assert.Contains("<ElementName>dumped</ElementName>", dumped);
                Assert.Contains("<totalSnapshots>1</totalSnapshots>", dumped);

                // Dumping Solo writes HOSTDATA.xml again in the same folder, now with iscluster
                // false.
                Assert.Equal(0, new HypOperations().DumpAllVirtualMachines(Solo, Domain, User, Password, dir));
                Assert.Contains("<iscluster>false</iscluster>", File.ReadAllText(dir + "HOSTDATA.xml"));
            }
            finally
            {
                // Deletes the folder and every dump file in it, even when an assertion stopped the
                // test.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ThumbnailIsAskedOfTheHost()
        {
            string file = Path.Combine(Path.GetTempPath(), "thumb-" + Guid.NewGuid().ToString("N") + ".png");
            // An unknown VM gives -1 from VMGetSystemThumbNail and false from GetVmThumbNail.
            Assert.Equal(-1, HypOperations.VMGetSystemThumbNail("no-such-vm", "", file, 80, 60, Local, "", "", ""));
            Assert.False(HypOperations.GetVmThumbNail(file, "no-such-vm", "", Local, "", "", ""));
            // Mono's libgdiplus refuses LockBits in Format16bppRgb565, so saving the image the host
            // answered fails here, in SaveImageData.
            Exception saving = Record.Exception(() => HypOperations.VMGetSystemThumbNail("WebServer01", "", file, 80, 60, Local, "", "", ""));
            // The stack trace is checked, so the test passes only while the exception comes from
            // SaveImageData.
            Assert.Contains("SaveImageData", saving.StackTrace);
        }

        [Fact]
        public void VmConnectIsNotOnThisMachine()
        {
            // VMRunVMConnect still returns zero on this machine.
            Assert.Equal(0, HypOperations.VMRunVMConnect("WebServer01", "5C9B1F7E-3A2D-4E8B-9C1F-6D7E8F9A0B1C"));
        }
    }
}
