// Stand-in, not part of the product: the host's storage methods: virtual hard disk files (this
// machine's files, each holding its Msvm_VirtualHardDiskSettingData as CIM-XML text), host disks
// (MSFT_Disk) and storage migration, done on the host model.
using System.IO;
using System.Linq;

namespace System.Management
{
    internal static partial class HostMethods
    {
        /// <summary>A host path as this machine's File calls resolve it: backslashes are folder separators.</summary>
        internal static string HostFile(string path)
        {
            return path == null ? null : path.Replace('\\', '/');
        }

        /// <summary>Creates the folder of a host file and returns the file.</summary>
        static string InFolder(string file)
        {
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return file;
        }

        static CimInstance ReadVhd(string path)
        {
            return File.Exists(HostFile(path)) ? CimXml.Parse(File.ReadAllText(HostFile(path))) : null;
        }

        static void WriteVhd(CimInstance vhd)
        {
            File.WriteAllText(InFolder(HostFile((string)vhd["Path"])), CimXml.Write(vhd));
        }

        /// <summary>Moves a host file, creating the folder it goes to.</summary>
        static void MoveHostFile(string from, string to)
        {
            if (HostFile(from) != HostFile(to)) File.Move(HostFile(from), InFolder(HostFile(to)));
        }

        static void RegisterStorage()
        {
            const string IMS = "Msvm_ImageManagementService";
            Reg(IMS, "CreateVirtualHardDisk", "VirtualDiskSettingData", "Job:reference", c =>
            {
                var vhd = CimXml.Parse(c.InString("VirtualDiskSettingData"));
                var path = (string)vhd["Path"];
                if (string.IsNullOrEmpty(path) || File.Exists(HostFile(path))) return InvalidParameter;
                var type = Convert.ToUInt16(vhd["Type"]);
                if (type == 4)
                {
                    var parent = ReadVhd((string)vhd["ParentPath"]);
                    if (parent == null) return InvalidParameter;
                    vhd["MaxInternalSize"] = parent["MaxInternalSize"];
                }
                else if (type != 2 && type != 3) return InvalidParameter;
                vhd.ClassName = "Msvm_VirtualHardDiskSettingData";
                WriteVhd(vhd);
                return c.Job();
            });
            Reg(IMS, "GetVirtualHardDiskSettingData", "Path", "SettingData,Job:reference", c =>
            {
                var vhd = ReadVhd(c.InString("Path"));
                if (vhd == null) return InvalidParameter;
                c.Out["SettingData"] = CimXml.Write(vhd);
                return 0;
            });
            Reg(IMS, "SetParentVirtualHardDisk", "ChildPath,ParentPath,LeafPath,IgnoreIDMismatch:boolean", "Job:reference", c =>
            {
                var child = ReadVhd(c.InString("ChildPath"));
                if (child == null || ReadVhd(c.InString("ParentPath")) == null) return InvalidParameter;
                child["Path"] = c.InString("ChildPath");
                child["ParentPath"] = c.InString("ParentPath");
                child["Type"] = (ushort)4;
                WriteVhd(child);
                return c.Job();
            });

            Reg("MSFT_Disk", "Offline", "", "ExtendedStatus:object", c => { c.Target["IsOffline"] = true; return 0; });
            Reg("MSFT_Disk", "Online", "", "ExtendedStatus:object", c => { c.Target["IsOffline"] = false; return 0; });
            // Only the recorded partition properties change here and no data is erased, though
            // RemoveData, RemoveOEM and ZeroOutEntireDisk are accepted; the storage provider
            // really removes the disk's partitions and data.
            Reg("MSFT_Disk", "Clear", "RemoveData:boolean,RemoveOEM:boolean,ZeroOutEntireDisk:boolean", "ExtendedStatus:object", c =>
            {
                if (Equals(c.Target["IsReadOnly"], true)) return 40003; // access denied: the disk is read-only
                c.Target["PartitionStyle"] = (ushort)0;
                c.Target["NumberOfPartitions"] = 0u;
                return 0;
            });
            Reg("MSFT_Disk", "Initialize", "PartitionStyle:uint16", "ExtendedStatus:object", c =>
            {
                if (Convert.ToUInt16(c.Target["PartitionStyle"]) != 0) return 41001; // the disk has already been initialized
                c.Target["PartitionStyle"] = Convert.ToUInt16(c.In["PartitionStyle"] ?? (ushort)2);
                return 0;
            });
            Reg("MSFT_Disk", "SetAttributes", "IsReadOnly:boolean,Signature:uint32,Guid", "ExtendedStatus:object", c =>
            {
                // Signature and Guid are ignored in this stub; the storage provider writes them to
                // the disk as its MBR signature or GPT identifier.
                if (c.In["IsReadOnly"] != null) c.Target["IsReadOnly"] = c.In["IsReadOnly"];
                return 0;
            });

            // DestinationHost and MigrationSettingData are ignored in this stub, which only moves
            // files on this machine and rewrites the stored paths and data roots; the Hyper-V
            // service can move the machine or its storage to another host.
            Reg("Msvm_VirtualSystemMigrationService", "MigrateVirtualSystemToHost",
                "ComputerSystem:reference,DestinationHost,MigrationSettingData,NewSystemSettingData,NewResourceSettingData:string[]", "Job:reference", c =>
            {
                var system = Ref(c, "ComputerSystem");
                if (system == null || SettingsOf(system) == null) return InvalidParameter;
                foreach (string text in (string[])c.In["NewResourceSettingData"] ?? new string[0])
                {
                    var given = CimXml.Parse(text);
                    var stored = ByInstanceId(c.Ns, (string)given["InstanceID"]);
                    if (stored == null) return InvalidParameter;
                    string from = ((string[])stored["HostResource"])?.FirstOrDefault(), to = ((string[])given["HostResource"])?.FirstOrDefault();
                    if (from != null && to != null && File.Exists(HostFile(from)))
                    {
                        if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && File.Exists(HostFile(to)))
                            return c.Failed("The destination file exists already.");
                        MoveHostFile(from, to);
                        var vhd = ReadVhd(to);
                        if (vhd != null) { vhd["Path"] = to; WriteVhd(vhd); }
                    }
                    stored["HostResource"] = given["HostResource"];
                }
                if (!string.IsNullOrEmpty(c.InString("NewSystemSettingData")))
                {
                    var given = CimXml.Parse(c.InString("NewSystemSettingData"));
                    var settings = SettingsOf(system);
                    foreach (var root in new[] { "ConfigurationDataRoot", "SnapshotDataRoot", "SwapFileDataRoot" })
                        settings[root] = given[root];
                }
                return c.Job(system);
            });
        }
    }
}
