/*
 * Exercises the checkpoint operations of HypOperations on the local host: creating, listing,
 * finding, applying and deleting checkpoints, turning backup checkpoints into reference points,
 * exporting them, and importing the exported definitions. Each test builds its own VM with
 * VmWithDisk, and files go under the per-instance folder dir from FolderTests. xUnit makes a new
 * instance for each test, so every test gets a fresh folder, which is deleted on disposal. The
 * helpers Checkpoint and Checkpoints assert success, so a failed create or list stops the test at
 * that call. Exported chains checkpoint, conversion and export, and the three import tests start
 * from the definition file it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Xunit;

namespace Hypvmng.Tests
{
    /// <summary>
    /// Inherits Local and the other host constants from HostTests, and dir from FolderTests.
    /// </summary>
    public class CheckpointTests : FolderTests
    {
        /// <summary>A VM with one VHD on IDE 0 and a network adapter on the external switch.</summary>
        string VmWithDisk(string name, int ram = 2048)
        {
            // CreateVm comes first because attaching the disk and adding the adapter both find the
            // VM by name.
            string guid = VirtualMachineTests.CreateVm(name, ram);
            // 8UL << 30 is 8,589,934,592 bytes (8 GiB); the file lands at dir/name.vhdx, which is
            // the path attached on the next line.
            Assert.Equal(0, HypOperations.CreateVirtualDisk(name + ".vhdx", dir, "", 3, 3, 8UL << 30, Local, "", "", ""));
            Assert.Equal(0, HypOperations.AttachVirtualDisk(name, "", dir + "/" + name + ".vhdx", "IDE 0", 0));
            Assert.Equal(0, HypOperations.AddNetworkAdapter(name, "", Local, "", "", "", "External Switch", ""));
            return guid;
        }

        static string Checkpoint(string vm, string name, int type)
        {
            // Discards the out disk list; a test that checks it calls VmCreateCheckpoint directly,
            // as the first test does.
            Assert.Equal(0, HypOperations.VmCreateCheckpoint(vm, "", name, type, Local, "", "", "", out string id, out List<string> disks));
            return id;
        }

        static List<VmCheckPointData> Checkpoints(string vm, string guid)
        {
            // The list holds the current state, named -NJCURRENTNJ-, as well as the real
            // checkpoints.
            Assert.Equal(0, HypOperations.VmGetCheckpoints(vm, guid, "", Local, "", "", "", out List<VmCheckPointData> list));
            return list;
        }

        [Fact]
        public void CheckpointsAreCreatedListedAndFound()
        {
            string guid = VmWithDisk("vm-cp");
            Assert.Equal(0, HypOperations.VmCreateCheckpoint("vm-cp", "", "standard", 40010, Local, "", "", "", out string standard, out List<string> disks));
            // 36 characters is a GUID in hyphenated form without braces: 32 hex digits and 4
            // hyphens.
            Assert.Equal(36, standard.Length);
            // The VM has one disk, so the checkpoint reports one differencing .avhdx for it.
            Assert.Single(disks);
            Assert.EndsWith(".avhdx", disks[0]);
            string recovery = Checkpoint("vm-cp", "recovery", 40001);
            // An unknown VM name yields ERR_VM_NOT_FOUND rather than a host error, and both out
            // values are discarded.
            Assert.Equal((int)ErrorCode.ERR_VM_NOT_FOUND, HypOperations.VmCreateCheckpoint("no-such-vm", "", "x", 2, Local, "", "", "", out _, out _));

            List<VmCheckPointData> list = Checkpoints("vm-cp", guid);
            // Ordered by date, the current state (which has none) first.
            Assert.Equal(new[] { "-NJCURRENTNJ-", "standard", "recovery" }, list.Select(c => c.strCheckpointName));
            // The current state carries a fixed braced identifier, while the checkpoints carry the
            // IDs that creation returned.
            Assert.Equal(new[] { "{f4eb167b-138d-404d-8eb8-b2126813951e}", standard, recovery }, list.Select(c => c.strCheckpointID));
            // list[1] is the standard checkpoint, and its disk is the base .vhdx; the size comes
            // back as a decimal string, "8589934592".
            Assert.Equal((8UL << 30).ToString(), list[1].lstSnapshotVirtualDisk.Single().strDiskSize);
            Assert.Equal(dir + "/vm-cp.vhdx", list[1].lstSnapshotVirtualDisk.Single().strVirtualDisk);
            // The current state runs on the differencing disk made by the checkpoints.
            Assert.EndsWith(".avhdx", list[0].lstSnapshotVirtualDisk.Single().strVirtualDisk);
            // A machine without disks lists its checkpoints too.
            string diskless = VirtualMachineTests.CreateVm("vm-nodisk");
            // Listing has to cope with a checkpoint that has no disks.
            string empty = Checkpoint("vm-nodisk", "empty", 2);
            Assert.Contains(Checkpoints("vm-nodisk", diskless), c => c.strCheckpointID == empty);

            // Type 40001 was used for recovery, and the host object reports that checkpoint as a
            // Recovery snapshot.
            Assert.Equal(0, HypOperations.GetCheckPointObject("vm-cp", "", recovery, Local, "", "", "", out ManagementObject found));
            Assert.Equal("Microsoft:Hyper-V:Snapshot:Recovery", found["VirtualSystemType"]);
            // An unknown ID still returns 0 and only sets the out object to null, so a caller must
            // check the object and not just the return code.
            Assert.Equal(0, HypOperations.GetCheckPointObject("vm-cp", "", Guid.NewGuid().ToString().ToUpper(), Local, "", "", "", out found));
            Assert.Null(found);
        }

        [Fact]
        public void AppliedCheckpointBringsTheOldMemoryBack()
        {
            string guid = VmWithDisk("vm-apply", 2048);
            // The checkpoint captures 2048 MB; the RAM is raised to 4096 afterwards so that
            // applying it shows a visible change.
            string id = Checkpoint("vm-apply", "before", 2);
            Assert.Equal(0, HypOperations.VmSetVmRamSize("vm-apply", "", Local, "", "", "", "4096", false, "512", "4096"));
            Assert.Equal("4096", VirtualMachineTests.Guest("vm-apply").strMemVirtualQuantity);
            Assert.Equal(0, HypOperations.VMChangeStateMachine("vm-apply", "", 2, Local, "", "", ""));
            // After state request 2, applying is refused with ErrorApplyCheckpoint. After request
            // 3 on the next line, applying succeeds.
            Assert.Equal(ErrorCodes.ErrorApplyCheckpoint, HypOperations.VmApplyCheckpoint("vm-apply", "", id, Local, "", "", ""));
            Assert.Equal(0, HypOperations.VMChangeStateMachine("vm-apply", "", 3, Local, "", "", ""));
            Assert.Equal(0, HypOperations.VmApplyCheckpoint("vm-apply", "", id, Local, "", "", ""));
            // Applying the checkpoint restores the memory setting that was saved at checkpoint
            // time.
            Assert.Equal("2048", VirtualMachineTests.Guest("vm-apply").strMemVirtualQuantity);
            // The current state goes on in a new disk over the checkpoint's, so both are listed.
            Assert.Equal(new[] { "-NJCURRENTNJ-", "before" }, Checkpoints("vm-apply", guid).Select(c => c.strCheckpointName));
            // An ID that matches no checkpoint returns 15, the same code a repeated delete gets
            // below.
            Assert.Equal(15, HypOperations.VmApplyCheckpoint("vm-apply", "", Guid.NewGuid().ToString().ToUpper(), Local, "", "", ""));
        }

        [Fact]
        public void DeletedCheckpointIsGone()
        {
            string guid = VmWithDisk("vm-cpdel");
            string id = Checkpoint("vm-cpdel", "doomed", 2);
            Assert.Equal(0, HypOperations.VmDeleteCheckpoint("vm-cpdel", "", id, Local, "", "", ""));
            Assert.DoesNotContain(Checkpoints("vm-cpdel", guid), c => c.strCheckpointID == id);
            // The ID is already gone, so the second delete returns 15 instead of 0.
            Assert.Equal(15, HypOperations.VmDeleteCheckpoint("vm-cpdel", "", id, Local, "", "", ""));
        }

        [Fact]
        public void BackupCheckpointsBecomeReferencePointsAndExport()
        {
            string guid = VmWithDisk("vm-backup");
            // Type 40002 makes a checkpoint that can be converted; the type-2 one below is there
            // to show that conversion refuses it.
            string first = Checkpoint("vm-backup", "full", 40002);
            string standard = Checkpoint("vm-backup", "standard", 2);
            Assert.Equal(0, HypOperations.VmConvertVmBackupCheckpoint("vm-backup", "", first, Local, "", "", "", out VmReferencePoint point));
            Assert.Equal("full", point.strElementName);
            // The reference point has one disk identifier and one change-tracking identifier,
            // matching the VM's single disk.
            Assert.Equal(2, point.nConsistencyLevel);
            Assert.Equal(guid, point.strVirtualSystemIdentifier);
            Assert.Single(point.lstVirtualDiskIdentifiers);
            Assert.Single(point.ResilientChangeTrackingIdentifiers);
            // A standard (type 2) checkpoint cannot be converted and yields ERR_CP_CONVERT.
            Assert.Equal((int)ErrorCode.ERR_CP_CONVERT, HypOperations.VmConvertVmBackupCheckpoint("vm-backup", "", standard, Local, "", "", "", out _));
            // Conversion consumes the checkpoint: it no longer appears among the checkpoints and
            // remains only as a reference point.
            Assert.DoesNotContain(Checkpoints("vm-backup", guid), c => c.strCheckpointID == first);

            Assert.Equal(0, HypOperations.VmGetReferencePoints("vm-backup", "", Local, "", "", "", out ManagementObjectCollection points));
            // The host lists exactly one reference point, with the same InstanceID that conversion
            // returned.
            Assert.Equal(new[] { point.srtInstanceID }, points.Cast<ManagementObject>().Select(p => (string)p["InstanceID"]));
            // The value is a boxed ushort, so the expected value is cast; a boxed int 2 would not
            // compare equal.
            Assert.Equal((ushort)2, points.Cast<ManagementObject>().Single()["ConsistencyLevel"]);

            string second = Checkpoint("vm-backup", "incremental", 40001);
            string export = dir + "/export";
            // An unknown base reference point fails the export before anything is written, so the
            // folder does not exist afterwards.
            Assert.Equal((int)ErrorCode.ERR_FAILED_TO_EXPORT_CP, HypOperations.VmExportVmBackupCheckpoint("vm-backup", "", second, "Microsoft:NoSuchPoint", export, Local, "", "", ""));
            Assert.False(Directory.Exists(export));
            Assert.Equal(0, HypOperations.VmExportVmBackupCheckpoint("vm-backup", "", second, point.srtInstanceID, export, Local, "", "", ""));
            string definition = File.ReadAllText(export + "/Virtual Machines/" + guid + ".xml");
            // The definition names the reference point as its BASE and refers to the exported
            // checkpoint by its ID.
            Assert.Contains("BASE=\"" + point.srtInstanceID + "\"", definition);
            Assert.Contains("Microsoft:" + second, definition);
            // The disks of the running state and of the exported checkpoint are copied.
            Assert.Equal(2, Directory.GetFiles(export + "/Virtual Hard Disks", "vm-backup_*.avhdx").Length);
            // The host's export job fails on a folder that holds this machine's export already.
            Assert.Equal((int)ErrorCode.ERR_FAILED_TO_EXPORT_CP, HypOperations.VmExportVmBackupCheckpoint("vm-backup", "", second, point.srtInstanceID, export, Local, "", "", ""));
        }

        /// <summary>Exports a VM with a recovery checkpoint and returns the definition file.</summary>
        string Exported(string vm, string guid)
        {
            // The first recovery checkpoint becomes the reference point. The "next" checkpoint is
            // created inside the export call's arguments, so it is made only after the conversion.
            string id = Checkpoint(vm, "backup", 40001);
            Assert.Equal(0, HypOperations.VmConvertVmBackupCheckpoint(vm, "", id, Local, "", "", "", out VmReferencePoint point));
            Assert.Equal(0, HypOperations.VmExportVmBackupCheckpoint(vm, "", Checkpoint(vm, "next", 40001), point.srtInstanceID, dir + "/" + vm, Local, "", "", ""));
            // This path follows the export layout checked above: Virtual Machines/<guid>.xml under
            // the export folder.
            return dir + "/" + vm + "/Virtual Machines/" + guid + ".xml";
        }

        [Fact]
        public void ExportedDefinitionImportsAsANewMachine()
        {
            string definition = Exported("vm-source", VmWithDisk("vm-source"));
            // The import takes a snapshot folder, a drive letter for the disks, a new name and the
            // switch to connect, and it returns the new machine's GUID.
            Assert.Equal(0, HypOperations.ImportVM(Local, "", "", "", definition, "D:\\Imported\\Snapshots", "E", "vm-imported", "Internal Switch", 2, out string guid));
            VmGuestInfo imported = VirtualMachineTests.Guest("vm-imported");
            Assert.Equal(guid, imported.strGuestUUID);
            // Importing gives the copy a fresh identifier instead of the source's.
            Assert.NotEqual(VirtualMachineTests.Guest("vm-source").strGuestUUID, guid);
            ManagementObject settings = VirtualMachineTests.Settings(guid);
            Assert.Equal("Microsoft:Hyper-V:System:Realized", settings["VirtualSystemType"]);
            Assert.Equal("D:\\Imported\\Snapshots", settings["SnapshotDataRoot"]);
            var devices = settings.GetRelated(null, "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null).Cast<ManagementObject>().ToList();
            // The disk path is moved onto drive E, as requested.
            Assert.StartsWith("E:\\", ((string[])devices.Single(d => d.Path.ClassName == "Msvm_StorageAllocationSettingData")["HostResource"])[0]);
            string internalSwitch = HostJobTests.HostObjects("root\\virtualization\\v2", "SELECT * FROM Msvm_VirtualEthernetSwitch WHERE ElementName = 'Internal Switch'").Single().Path.Path;
            // The adapter is reconnected to the Internal Switch by that switch's WMI path, not the
            // source's External Switch.
            Assert.Equal(internalSwitch, ((string[])devices.Single(d => d.Path.ClassName == "Msvm_EthernetPortAllocationSettingData")["HostResource"])[0]);
            // The exported "next" checkpoint does not come across as a checkpoint of the imported
            // machine.
            Assert.DoesNotContain(Checkpoints("vm-imported", guid), c => c.strCheckpointName == "next");
            // No planned system is left behind once the import is realized.
            Assert.Empty(HostJobTests.HostObjects("root\\virtualization\\v2", "SELECT * FROM Msvm_PlannedComputerSystem"));

            // A definition file that does not exist returns 42.
            Assert.Equal(42, HypOperations.ImportVM(Local, "", "", "", dir + "/missing.xml", "D:\\Imported\\Snapshots", "E", "vm-missing", "Internal Switch", 2, out _));
            // A relative snapshot folder is refused with vmImportError, although the definition is
            // the same one that imported above.
            Assert.Equal(ErrorCodes.vmImportError, HypOperations.ImportVM(Local, "", "", "", definition, "Snapshots", "E", "vm-unrooted", "Internal Switch", 2, out _));
        }

        [Fact]
        public void PlannedSystemIsValidatedOrDestroyed()
        {
            string definition = Exported("vm-planned", VmWithDisk("vm-planned"));
            // BeginNewSession must run before FindSession can return the session that holds the
            // virtual system service.
            SessionManager.BeginNewSession(Local, "", "", "");
            GlobalVars session = SessionManager.FindSession(Local);
            ManagementBaseObject inParams = session.m_virtualSystemService.GetMethodParameters("ImportSystemDefinition");
            inParams["SystemDefinitionFile"] = definition;
            inParams["SnapshotFolder"] = dir;
            inParams["GenerateNewSystemIdentifier"] = true;
            // Calling the WMI method directly leaves a planned system that is not realized, which
            // ValidatePlannedSystem and RealizePlannedSystem can then work on.
            ManagementBaseObject imported = session.m_virtualSystemService.InvokeMethod("ImportSystemDefinition", inParams, null);
            Assert.Equal(0, HypOperations.ValidatePlannedSystem(ref session, imported, "vm-planned-copy"));
            // Destroying removes the planned system, so both calls after it fail with their own
            // error codes.
            HypOperations.destoryPlannedSystem(ref session, new ManagementObject((string)imported["ImportedSystem"]));
            Assert.Empty(HostJobTests.HostObjects("root\\virtualization\\v2", "SELECT * FROM Msvm_PlannedComputerSystem"));
            Assert.Equal(ErrorCodes.validatePlannedSystemFailed, HypOperations.ValidatePlannedSystem(ref session, imported, "vm-planned-copy"));
            Assert.Equal(HypInterface.RET_ERROR_VM_REALIZEPLANNEDSYSTEM, HypOperations.RealizePlannedSystem(ref session, imported));
        }

        [Fact]
        public void DefinitionImportsWithItsOwnIdentifier()
        {
            string source = VmWithDisk("vm-restore");
            string definition = Exported("vm-restore", source);
            // The source VM is deleted first, so the import can bring back its identifier.
            Assert.Equal(0, HypOperations.VmDeleteMachine("vm-restore", "", Local, "", "", ""));
            Assert.Equal(0, HypOperations.StcImportFromXml(Local, "", "", "", definition, dir));
            // StcImportFromXml keeps the identifier from the definition, unlike ImportVM.
            Assert.Equal(source, VirtualMachineTests.Guest("vm-restore").strGuestUUID);
            // Only the current state comes back; neither exported checkpoint is restored as a
            // checkpoint.
            Assert.Equal(new[] { "-NJCURRENTNJ-" }, Checkpoints("vm-restore", source).Select(c => c.strCheckpointName));
        }
    }
}
