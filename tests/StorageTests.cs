/*
 * Exercises virtual and physical disks, network adapters and storage migration on the local host,
 * reading each result back through WMI rather than relying on the return code alone. Vhd creates a
 * disk file in dir, a folder inherited from FolderTests. VhdSettings reads a disk file's settings
 * back through the image management service. Drives lists every resource setting tied to a VM's
 * settings object, and Controller, Adapters and PortSwitch narrow that list down. Most tests
 * create a VM through VirtualMachineTests.CreateVm, attach or add something, then find it again
 * among the VM's settings by subtype, address or host resource path, and close with the error
 * codes unknown input returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Xunit;

namespace Hypvmng.Tests
{
    public class StorageTests : FolderTests
    {
        /// <summary>
        /// Returns dir and name joined with a forward slash; the tests use type 2 for fixed, 3 for
        /// dynamic and 4 with a parent and size 0 for differencing, and 1UL &lt;&lt; 30 is
        /// 1073741824. The 3 after the type is the same in every call.
        /// </summary>
        string Vhd(string name, ushort type = 3, ulong size = 1UL << 30, string parent = "")
        {
            Assert.Equal(0, HypOperations.CreateVirtualDisk(name, dir, parent, type, 3, size, Local, "", "", ""));
            return dir + "/" + name;
        }

        /// <summary>The image service's answer for a VHD file, as a caller reads it.</summary>
        static ManagementBaseObject VhdSettings(string path)
        {
            // The return value is ignored, since beginning a host that is already open returns 100
            // rather than zero, as SessionTests shows.
            SessionManager.BeginNewSession(Local, "", "", "");
            ManagementObject service = SessionManager.FindSession(Local).m_imageManagementSystemService;
            ManagementBaseObject inParams = service.GetMethodParameters("GetVirtualHardDiskSettingData");
            inParams["Path"] = path;
            ManagementBaseObject outParams = service.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null);
            Assert.Equal(0u, outParams["ReturnValue"]);
            // SettingData is XML text; each PROPERTY element's NAME and VALUE are copied onto a
            // Msvm_VirtualHardDiskSettingData class object, so every property reads back as a
            // string, which is why the tests compare against text such as "2", and a PROPERTY
            // without VALUE becomes null.
            var doc = System.Xml.Linq.XDocument.Parse((string)outParams["SettingData"]);
            var settings = new ManagementClass(new ManagementPath("Msvm_VirtualHardDiskSettingData"), null);
            foreach (var p in doc.Root.Elements("PROPERTY"))
                settings[(string)p.Attribute("NAME")] = (string)p.Element("VALUE");
            return settings;
        }

        /// <summary>
        /// Returns every setting associated with the VM's settings through
        /// Msvm_VirtualSystemSettingDataComponent: drives, controllers, disk images and network
        /// ports alike. It queries afresh on each call, so counts taken before and after a change
        /// differ.
        /// </summary>
        static List<ManagementObject> Drives(string guid) =>
            VirtualMachineTests.Settings(guid).GetRelated(null, "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null)
                .Cast<ManagementObject>().ToList();

        /// <summary>
        /// Picks the single device of that subtype, and, when address is not null, at that
        /// controller address; Single stops the test if none or several match.
        /// </summary>
        static ManagementObject Controller(string guid, string subType, string address) =>
            Drives(guid).Single(d => (string)d["ResourceSubType"] == subType && (address == null || (string)d["Address"] == address));

        [Fact]
        public void VirtualDisksAreCreatedFixedDynamicAndDifferencing()
        {
            // 2UL << 30 is 2147483648, which MaxInternalSize must echo back as decimal text.
            string fixedDisk = Vhd("fixed.vhdx", 2, 2UL << 30);
            string dynamicDisk = Vhd("dynamic.vhdx", 3, 4UL << 30);
            // Although size 0 is passed, the child's MaxInternalSize matches its fixed parent's
            // 2147483648.
            string child = Vhd("child.vhdx", 4, 0, fixedDisk);
            Assert.Equal("2", VhdSettings(fixedDisk)["Type"]);
            Assert.Equal((2UL << 30).ToString(), VhdSettings(fixedDisk)["MaxInternalSize"]);
            Assert.Equal((4UL << 30).ToString(), VhdSettings(dynamicDisk)["MaxInternalSize"]);
            // Only the dynamic disk's block size is checked; 33554432 is 32 MiB.
            Assert.Equal("33554432", VhdSettings(dynamicDisk)["BlockSize"]);
            Assert.Equal(fixedDisk, VhdSettings(child)["ParentPath"]);
            Assert.Equal((2UL << 30).ToString(), VhdSettings(child)["MaxInternalSize"]);
        }

        [Fact]
        public void ParentOfADifferencingDiskIsSet()
        {
            string first = Vhd("first.vhdx"), second = Vhd("second.vhdx");
            Vhd("diff.vhdx", 4, 0, first);
            // Setting a new parent renames the child: diff.vhdx is gone and diff.avhdx now names
            // second as its parent.
            Assert.Equal(0, HypOperations.SetParentVirtualDisk(dir + "/diff.vhdx", second, false, Local, "", "", ""));
            Assert.False(File.Exists(dir + "/diff.vhdx"));
            Assert.Equal(second, VhdSettings(dir + "/diff.avhdx")["ParentPath"]);
            // The renamed .avhdx can itself be given a new parent, back to first, without a
            // further rename.
            Assert.Equal(0, HypOperations.SetParentVirtualDisk(dir + "/diff.avhdx", first, false, Local, "", "", ""));
            Assert.Equal(first, VhdSettings(dir + "/diff.avhdx")["ParentPath"]);
        }

        [Fact]
        public void VirtualDiskIsAttachedToIdeAndScsi()
        {
            string guid = VirtualMachineTests.CreateVm("vm-attach", scsi: 1);
            string disk = Vhd("attach.vhdx"), disk2 = Vhd("attach2.vhdx");
            // The controller string is a bus and a number, and the last argument ends up as the
            // drive's AddressOnParent; the VM is named here and given by GUID in the next call.
            Assert.Equal(0, HypOperations.AttachVirtualDisk("vm-attach", "", disk, "IDE 0", 1));
            Assert.Equal(0, HypOperations.AttachVirtualDisk("", guid, disk2, "SCSI 0", 3));
            ManagementObject drive = Drives(guid).Single(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Synthetic Disk Drive" && (string)d["AddressOnParent"] == "1");
            Assert.Equal(17, Convert.ToInt32(drive["ResourceType"]));
            // The drive's Parent is the WMI path of IDE controller 0, so the drive sits on the
            // controller named in the call.
            Assert.Equal(Controller(guid, "Microsoft:Hyper-V:Emulated IDE Controller", "0").Path.Path, drive["Parent"]);
            // The disk file hangs under the drive as a Msvm_StorageAllocationSettingData whose
            // first HostResource is the file path; other settings may have no HostResource, hence
            // the ?. before FirstOrDefault.
            ManagementObject image = Drives(guid).Single(d => ((string[])d["HostResource"])?.FirstOrDefault() == disk);
            Assert.Equal("Msvm_StorageAllocationSettingData", image.Path.ClassName);
            Assert.Equal(drive.Path.Path, image["Parent"]);
            Assert.Contains(Drives(guid), d => ((string[])d["HostResource"])?.FirstOrDefault() == disk2);
            // SATA 0 gives 2, and so does SCSI 1 on a VM created with scsi: 1, which holds only
            // SCSI controller 0.
            Assert.Equal(2, HypOperations.AttachVirtualDisk("vm-attach", "", disk, "SATA 0", 0));
            Assert.Equal(2, HypOperations.AttachVirtualDisk("vm-attach", "", disk, "SCSI 1", 0));
            // An unknown VM name gives 7, as VmDeleteMachine, VMChangeStateMachine and
            // MigrateVMStorage also do in these tests.
            Assert.Equal(7, HypOperations.AttachVirtualDisk("no-such-vm", "", disk, "IDE 0", 0));
        }

        [Fact]
        public void PhysicalDiskAndDvdDriveAreAttached()
        {
            string guid = VirtualMachineTests.CreateVm("vm-physical");
            // Physical disk 1 goes to IDE 1 slot 0; passing 1000 on the next call puts a synthetic
            // DVD drive into slot 1 instead.
            Assert.Equal(0, HypOperations.AttachPhysicalDisk("vm-physical", "", 1, "IDE 1", 0, Local, "", "", ""));
            Assert.Equal(0, HypOperations.AttachPhysicalDisk("vm-physical", "", 1000, "IDE 1", 1, Local, "", "", ""));
            ManagementObject physical = Drives(guid).Single(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Physical Disk Drive");
            // Only the ending of the HostResource path is compared, leaving out the server and
            // namespace prefix.
            Assert.EndsWith("Msvm_DiskDrive.CreationClassName=\"Msvm_DiskDrive\",DeviceID=\"Microsoft:00000001-0000-0000-0000-000000000000\",SystemCreationClassName=\"Msvm_ComputerSystem\",SystemName=\"HV01\"",
                ((string[])physical["HostResource"])[0]);
            Assert.Equal("0", physical["AddressOnParent"]);
            Assert.Equal("1", Drives(guid).Single(d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Synthetic DVD Drive")["AddressOnParent"]);
            // Disk number 9 gives 5; an unknown host gives 4, the same code a session begin
            // returns for it.
            Assert.Equal(5, HypOperations.AttachPhysicalDisk("vm-physical", "", 9, "IDE 1", 0, Local, "", "", ""));
            Assert.Equal(4, HypOperations.AttachPhysicalDisk("vm-physical", "", 1, "IDE 0", 0, "NOSUCHHOST", Domain, User, Password));
        }

        [Fact]
        public void AddVirtualDiskAddsAndRemovesDrives()
        {
            string guid = VirtualMachineTests.CreateVm("vm-adddisk", scsi: 1);
            string disk = Vhd("added.vhdx");
            // This overload has no leading bool and adds the file disk to IDE 0 slot 0, with -1 in
            // the disk number place; the overload that starts with a bool adds on false and
            // removes on true.
            Assert.Equal(0, HypOperations.AddVirtualDisk("vm-adddisk", "", -1, disk, "IDE 0", 0, Local, "", "", ""));
            Assert.Contains(Drives(guid), d => ((string[])d["HostResource"])?.FirstOrDefault() == disk);
            // With disk number 2 and an empty path, a physical disk is added to SCSI 0 slot 1.
            Assert.Equal(0, HypOperations.AddVirtualDisk(false, "vm-adddisk", "", 2, "", "SCSI 0", 1, Local, "", "", ""));
            Assert.Equal(0, HypOperations.AddVirtualDisk("vm-adddisk", "", 1000, "", "IDE 1", 0, Local, "", "", ""));
            // The count is taken after all three adds, so the removal below can be measured
            // against it.
            int before = Drives(guid).Count;

            Assert.Equal(0, HypOperations.AddVirtualDisk(true, "vm-adddisk", "", -1, disk, "IDE 0", 0, Local, "", "", ""));
            // Removing the file disk takes away two settings, the disk image among them.
            Assert.Equal(before - 2, Drives(guid).Count);
            Assert.DoesNotContain(Drives(guid), d => ((string[])d["HostResource"])?.FirstOrDefault() == disk);
            // Removing the same disk a second time gives 40.
            Assert.Equal(40, HypOperations.AddVirtualDisk(true, "vm-adddisk", "", -1, disk, "IDE 0", 0, Local, "", "", ""));
            Assert.Equal(0, HypOperations.AddVirtualDisk(true, "vm-adddisk", "", 2, "", "SCSI 0", 1, Local, "", "", ""));
            // After removal by disk number no physical disk drive is left.
            Assert.DoesNotContain(Drives(guid), d => (string)d["ResourceSubType"] == "Microsoft:Hyper-V:Physical Disk Drive");
            // Disk number 9 gives 5 here, as it does for AttachPhysicalDisk.
            Assert.Equal(5, HypOperations.AddVirtualDisk(false, "vm-adddisk", "", 9, "", "SCSI 0", 1, Local, "", "", ""));
        }

        /// <summary>
        /// Reads the host's MSFT_Disk of that number from the storage namespace; the number is
        /// joined straight into the query text.
        /// </summary>
        static ManagementObject HostDisk(int number) =>
            HostJobTests.HostObjects("root\\Microsoft\\Windows\\Storage", "SELECT * FROM MSFT_Disk WHERE Number = " + number).Single();

        [Fact]
        public void PhysicalDiskOperationsChangeTheHostDisk()
        {
            // Operation codes are applied to host disk 2 in this order, each checked by its
            // effect: 4 leaves it writable, 3 sets partition style 1, 2 puts it back to 0, 0 takes
            // it offline and 1 brings it online.
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(4, 2, Local, "", "", ""));
            Assert.False((bool)HostDisk(2)["IsReadOnly"]);
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(3, 2, Local, "", "", ""));
            Assert.Equal((ushort)1, HostDisk(2)["PartitionStyle"]);
            // Repeating operation 3 on a disk already at style 1 gives 41001, so the order of
            // these steps matters.
            Assert.Equal(41001, HypOperations.PhysicalDiskOperation(3, 2, Local, "", "", ""));
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(2, 2, Local, "", "", ""));
            Assert.Equal((ushort)0, HostDisk(2)["PartitionStyle"]);
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(0, 2, Local, "", "", ""));
            Assert.True((bool)HostDisk(2)["IsOffline"]);
            Assert.Equal(0, HypOperations.PhysicalDiskOperation(1, 2, Local, "", "", ""));
            Assert.False((bool)HostDisk(2)["IsOffline"]);
        }

        [Fact]
        public void MountsOfADiskAreListed()
        {
            // Disk 1 holds two lettered volumes, E: and F:, on partitions 0 and 1 in that order.
            Assert.Equal(0, HypOperations.GetMountsForDisk(Local, "", "", "", 1, out List<VolumeMountInfo> mounts));
            Assert.Equal(new[] { "E:", "F:" }, mounts.Select(m => m.strMountPoint));
            Assert.All(mounts, m => Assert.Equal(1u, m.nDiskNum));
            Assert.Equal(new[] { 0u, 1u }, mounts.Select(m => m.nPartNum));
            // The command lines of host processes show which mountvol calls the listing made.
            var started = HostJobTests.HostObjects("root\\cimv2", "SELECT * FROM Win32_Process").Select(p => (string)p["CommandLine"]).ToList();
            // Unlettered NTFS volumes, but for the Recovery one, get a free letter for the check
            // and lose it again when no logical disk of this disk stands behind it.
            Assert.DoesNotContain(started, l => l.Contains("Volume{3f2e1d0c-0000-0000-0000-400000000000}"));
            Assert.Contains("mountvol B: \\\\?\\Volume{3f2e1d0c-0000-0000-0000-600000000000}\\", started);
            Assert.Contains("mountvol B: /D", started);
        }

        /// <summary>
        /// The switch name is quoted straight into the WQL text, and Single requires exactly one
        /// switch of that name.
        /// </summary>
        static ManagementObject Switch(string name) =>
            HostJobTests.HostObjects("root\\virtualization\\v2", "SELECT * FROM Msvm_VirtualEthernetSwitch WHERE ElementName = '" + name + "'").Single();

        static List<ManagementObject> Adapters(string guid) =>
            Drives(guid).Where(d => d.Path.ClassName == "Msvm_SyntheticEthernetPortSettingData").ToList();

        /// <summary>
        /// Follows the adapter to its single port allocation and returns its first HostResource,
        /// the path of the switch it connects to.
        /// </summary>
        static string PortSwitch(ManagementObject adapter) =>
            ((string[])adapter.GetRelated("Msvm_EthernetPortAllocationSettingData").Cast<ManagementObject>().Single()["HostResource"])[0];

        [Fact]
        public void NetworkAdaptersAreAddedConnectedAndRemoved()
        {
            string guid = VirtualMachineTests.CreateVm("vm-nic");
            // The first adapter is added by VM name with a fixed MAC on the external switch; the
            // second by GUID with an empty MAC, and the asserts below find it holding a
            // 12-character address.
            Assert.Equal(0, HypOperations.AddNetworkAdapter("vm-nic", "", Local, "", "", "", "External Switch", "00155DAABBCC"));
            Assert.Equal(0, HypOperations.AddNetworkAdapter("", guid, Local, "", "", "", "Internal Switch", ""));
            List<ManagementObject> adapters = Adapters(guid);
            ManagementObject fixedMac = adapters.Single(a => (string)a["Address"] == "00155DAABBCC");
            Assert.True((bool)fixedMac["StaticMacAddress"]);
            // The adapter's ElementName starts with "NetWork Adapter(" and is what
            // ConnectInterfaceToSwitch is given below to find it.
            Assert.StartsWith("NetWork Adapter(", (string)fixedMac["ElementName"]);
            Assert.Equal(Switch("External Switch").Path.Path, PortSwitch(fixedMac));
            Assert.Equal(12, ((string)adapters.Single(a => a != fixedMac)["Address"]).Length);

            // ConnectInterfaceToSwitch needs a session, so one is begun and looked up first;
            // GetTargetComputer finds the VM by name in that session's scope.
            SessionManager.BeginNewSession(Local, "", "", "");
            GlobalVars session = SessionManager.FindSession(Local);
            HypOperations.ConnectInterfaceToSwitch(Utility.GetTargetComputer("vm-nic", session.m_MngScope, "", false),
                (string)fixedMac["ElementName"], Switch("Internal Switch"), session);
            // The adapter is found again by its MAC, and its port must now point at the internal
            // switch.
            Assert.Equal(Switch("Internal Switch").Path.Path, PortSwitch(Adapters(guid).Single(a => (string)a["Address"] == "00155DAABBCC")));

            // Removing all adapters also removes their port allocation settings.
            Assert.Equal(0, HypOperations.RemoveAllNetworkAdapter("vm-nic", "", Local, "", "", ""));
            Assert.Empty(Adapters(guid));
            Assert.DoesNotContain(Drives(guid), d => d.Path.ClassName == "Msvm_EthernetPortAllocationSettingData");
            // An unknown VM here gives the named constant RET_ERROR_VM_NOT_EXISTS.
            Assert.Equal(HypInterface.RET_ERROR_VM_NOT_EXISTS, HypOperations.AddNetworkAdapter("no-such-vm", "", Local, "", "", "", "External Switch", ""));
        }

        [Fact]
        public void StorageMigrationMovesDisksAndRoots()
        {
            string guid = VirtualMachineTests.CreateVm("vm-migrate");
            string disk = Vhd("migrate.vhdx");
            Assert.Equal(0, HypOperations.AttachVirtualDisk("vm-migrate", "", disk, "IDE 0", 0));
            string target = dir + "/moved";
            // Moves the VM's storage under target and hands back the job path through job.
            Assert.Equal(0, Msvm_Migration.MigrateVMStorage(Local, "", "", "", "vm-migrate", "", target, true, out string job));
            Assert.Contains("Msvm_ConcreteJob", job);
            // Progress is asked for by job path and reads 100 once the move has finished.
            Assert.Equal(100, Msvm_Migration.MigrateVMStorageProgress(Local, "", "", "", job));
            Assert.False(File.Exists(disk));
            // The disk lands in a Virtual Hard Disks folder under target, and the VM's
            // HostResource holds it with backslashes although target was built with a forward
            // slash.
            Assert.True(File.Exists(target + "/Virtual Hard Disks/migrate.vhdx"));
            Assert.Contains(Drives(guid), d => ((string[])d["HostResource"])?.FirstOrDefault() == target + "\\Virtual Hard Disks\\migrate.vhdx");
            // The snapshot data root is moved to target along with the disks.
            Assert.Equal(target, VirtualMachineTests.Settings(guid)["SnapshotDataRoot"]);
            GlobalVars session = SessionManager.FindSession(Local);
            // GetMigrationCapabilities takes the session by ref and returns zero for the local
            // host.
            Assert.Equal(0, Msvm_Migration.GetMigrationCapabilities(ref session));
            Assert.Equal(7, Msvm_Migration.MigrateVMStorage(Local, "", "", "", "no-such-vm", "", target, true, out job));
            // A migration job that fails is no progress.
            VirtualMachineTests.CreateVm("vm-migrate2");
            // Vhd reuses the name migrate.vhdx, which already sits under target after the first
            // move; starting the second move still returns zero.
            Assert.Equal(0, HypOperations.AttachVirtualDisk("vm-migrate2", "", Vhd("migrate.vhdx"), "IDE 0", 0));
            Assert.Equal(0, Msvm_Migration.MigrateVMStorage(Local, "", "", "", "vm-migrate2", "", target, true, out job));
            // Progress reports the job that did not complete as -3 rather than throwing.
            Assert.Equal(-3, Msvm_Migration.MigrateVMStorageProgress(Local, "", "", "", job));
        }
    }
}
