// Stand-in, not part of the product: the host's checkpoint, reference point, export and import
// methods, done on the host model. An export writes the VM's definition (its instances as
// CIM-XML) into the export folder; an import reads such a file back as a planned system.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    internal static partial class HostMethods
    {
        const string VSSS = "Msvm_VirtualSystemSnapshotService";

        static bool IsAssociation(CimInstance inst)
        {
            return inst.Props.Count(p => p.Type == "reference" && !p.IsArray) >= 2;
        }

        /// <summary>
        /// Copies the devices of one settings object to another, each with a new InstanceID under
        /// the target, keeping the Parent links among the copies.
        /// </summary>
        static void CopyDevices(CimInstance from, CimInstance to)
        {
            var ns = from.Ns;
            string owner = ((string)to["InstanceID"]).Substring("Microsoft:".Length);
            var copies = new List<(CimInstance copy, string oldPath)>();
            foreach (var device in DevicesOf(from))
            {
                var copy = device.Clone();
                copy.Ns = null;
                SetKey(copy, "InstanceID", string.Format("Microsoft:{0}\\{1}", owner, NewGuid()));
                copies.Add((copy, CimPath.Canonical(device.RelPath)));
            }
            foreach (var (copy, _) in copies) ns.Add(copy);
            foreach (var (copy, _) in copies)
            {
                var parent = copy.Find("Parent") == null ? null : (string)copy["Parent"];
                var mapped = parent == null ? default : copies.FirstOrDefault(c => c.oldPath == CimPath.Canonical(parent));
                if (mapped.copy != null)
                {
                    copy["Parent"] = mapped.copy.FullPath;
                    ns.Associate("Msvm_ParentChildSettingData", "Antecedent", mapped.copy, "Dependent", copy);
                }
                ns.Associate("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", to, "PartComponent", copy);
            }
        }

        static void DestroySettings(CimInstance settings)
        {
            foreach (var d in DevicesOf(settings)) settings.Ns.Remove(d);
            settings.Ns.Remove(settings);
        }

        /// <summary>Changes an instance's class or keys and points every association that names it at its new path.</summary>
        static void Rekey(CimInstance inst, Action change)
        {
            var ends = inst.Ns.AssociationsOf(inst, null, null).Select(a => a.end).ToList();
            change();
            foreach (var end in ends) end.Value = inst.FullPath;
        }

        /// <summary>The running configuration goes on in a new differencing disk over each disk of the settings.</summary>
        static void NewDifferencingDisks(CimInstance settings, string guid)
        {
            foreach (var disk in DevicesOf(settings).Where(d => d.Is("Msvm_StorageAllocationSettingData")))
            {
                string path = ((string[])disk["HostResource"])?.FirstOrDefault();
                var parent = path == null ? null : ReadVhd(path);
                if (parent == null) continue;
                string ext = Path.GetExtension(path);
                string child = path.Substring(0, path.Length - ext.Length) + "_" + guid + (ext.Equals(".vhd", StringComparison.OrdinalIgnoreCase) ? ".avhd" : ".avhdx");
                var vhd = parent.Clone();
                vhd["Path"] = child;
                vhd["ParentPath"] = path;
                vhd["Type"] = (ushort)4;
                WriteVhd(vhd);
                disk["HostResource"] = new[] { child };
            }
        }

        static readonly string[] keptSettings = { "InstanceID", "VirtualSystemIdentifier", "VirtualSystemType", "ElementName", "ConfigurationFile", "CreationTime", "ConsistencyLevel" };

        static void RegisterCheckpoints()
        {
            Reg(VSSS, "CreateSnapshot", "AffectedSystem:reference,SnapshotSettings,SnapshotType:uint16", "ResultingSnapshot:reference,Job:reference", c =>
            {
                var system = Ref(c, "AffectedSystem");
                var current = system == null ? null : SettingsOf(system);
                ushort type = Convert.ToUInt16(c.In["SnapshotType"] ?? (ushort)2);
                if (current == null || (type != 2 && type != 32768)) return InvalidParameter;
                string guid = NewGuid();
                var snapshot = current.Clone();
                snapshot.Ns = null;
                SetKey(snapshot, "InstanceID", "Microsoft:" + guid);
                snapshot["VirtualSystemType"] = type == 2 ? "Microsoft:Hyper-V:Snapshot:Realized" : "Microsoft:Hyper-V:Snapshot:Recovery";
                snapshot["ElementName"] = string.Format("{0} - ({1:M/d/yyyy - h:mm:ss tt})", system["ElementName"], DateTime.Now);
                snapshot["CreationTime"] = Now();
                snapshot["ConfigurationFile"] = current["SnapshotDataRoot"] + "\\Snapshots\\" + guid + ".vmcx";
                snapshot["IsSaved"] = Convert.ToUInt16(system["EnabledState"]) == 2;
                c.Ns.Add(snapshot);
                c.Ns.Associate("Msvm_SnapshotOfVirtualSystem", "Antecedent", system, "Dependent", snapshot);
                if (!string.IsNullOrEmpty(c.InString("SnapshotSettings")))
                    snapshot["ConsistencyLevel"] = Convert.ToUInt16(CimXml.Parse(c.InString("SnapshotSettings"))["ConsistencyLevel"]);
                CopyDevices(current, snapshot);
                NewDifferencingDisks(current, guid);
                c.Out["ResultingSnapshot"] = snapshot.FullPath;
                return c.Job(snapshot);
            });
            Reg(VSSS, "ApplySnapshot", "Snapshot:reference", "Job:reference", c =>
            {
                var snapshot = Ref(c, "Snapshot");
                var system = snapshot == null ? null : SystemOf(snapshot);
                var current = system == null ? null : SettingsOf(system);
                if (current == null || current == snapshot) return InvalidParameter;
                if (Convert.ToUInt16(system["EnabledState"]) == 2) return 32775; // invalid state: the VM is running
                foreach (var d in DevicesOf(current)) c.Ns.Remove(d);
                current.CopyFrom(snapshot, keptSettings);
                CopyDevices(snapshot, current);
                NewDifferencingDisks(current, NewGuid());
                return c.Job(system);
            });
            Reg(VSSS, "DestroySnapshot", "AffectedSnapshot:reference", "Job:reference", c =>
            {
                var snapshot = Ref(c, "AffectedSnapshot");
                if (snapshot == null || !snapshot.Is("Msvm_VirtualSystemSettingData")) return InvalidParameter;
                // Only the checkpoint's settings and devices are removed from the model, and no
                // disk file is touched, so the running configuration keeps using its differencing
                // disk. Hyper-V, unlike this stub, merges a deleted checkpoint's differencing disk
                // back into its parent.
                DestroySettings(snapshot);
                return c.Job();
            });
            Reg(VSSS, "ClearSnapshotState", "SnapshotSettingData:reference", "Job:reference", c =>
            {
                var snapshot = Ref(c, "SnapshotSettingData");
                if (snapshot == null) return InvalidParameter;
                // Only the IsSaved flag changes and no file is deleted, whereas Hyper-V discards
                // the checkpoint's saved state data.
                snapshot["IsSaved"] = false;
                return c.Job();
            });
            Reg(VSSS, "ConvertToReferencePoint", "AffectedSnapshot:reference,ReferencePointSettings", "ResultingReferencePoint:reference,Job:reference", c =>
            {
                var snapshot = Ref(c, "AffectedSnapshot");
                var system = snapshot == null ? null : SystemOf(snapshot);
                if (system == null || (string)snapshot["VirtualSystemType"] != "Microsoft:Hyper-V:Snapshot:Recovery") return InvalidParameter;
                var disks = DevicesOf(snapshot).Where(d => d.Is("Msvm_StorageAllocationSettingData")).ToList();
                var point = New(c.Ns, "Msvm_VirtualSystemReferencePoint", ("InstanceID", ((string)snapshot["InstanceID"]).Replace("Microsoft:", "Microsoft:ReferencePoint:"), true),
                    ("ElementName", snapshot["ElementName"], false), ("VirtualSystemIdentifier", system["Name"], false),
                    ("ReferencePointType", (ushort)1, false), ("ConsistencyLevel", Convert.ToUInt16(snapshot["ConsistencyLevel"]), false), ("CreationTime", snapshot["CreationTime"], false),
                    ("VirtualDiskIdentifiers", disks.Select(d => (string)d["InstanceID"]).ToArray(), false),
                    ("ResilientChangeTrackingIdentifiers", disks.Select(d => "rctX:" + NewGuid() + ":0").ToArray(), false));
                c.Ns.Associate("Msvm_ReferencePointOfVirtualSystem", "Antecedent", system, "Dependent", point);
                DestroySettings(snapshot);
                c.Out["ResultingReferencePoint"] = point.FullPath;
                return c.Job(point);
            });

            Reg(VSMS, "ExportSystemDefinition", "ComputerSystem:reference,ExportDirectory,ExportSettingData", "Job:reference", c =>
            {
                var system = Ref(c, "ComputerSystem");
                var options = string.IsNullOrEmpty(c.InString("ExportSettingData")) ? new CimInstance("Msvm_VirtualSystemExportSettingData") : CimXml.Parse(c.InString("ExportSettingData"));
                string snapshotPath = (string)options["SnapshotVirtualSystem"], basePath = (string)options["DifferentialBackupBase"];
                var snapshot = string.IsNullOrEmpty(snapshotPath) ? null : c.Ns.Machine.ResolveAnywhere(snapshotPath, c.Ns);
                var basePoint = string.IsNullOrEmpty(basePath) ? null : c.Ns.Machine.ResolveAnywhere(basePath, c.Ns);
                if (system == null || string.IsNullOrEmpty(c.InString("ExportDirectory")) || (snapshotPath != null && snapshot == null) || (basePath != null && basePoint == null))
                    return InvalidParameter;
                string dir = c.InString("ExportDirectory").TrimEnd('\\', '/');
                if (Equals(options["CreateVmExportSubdirectory"], true)) dir += "\\" + system["ElementName"];
                // The definition: the system, its settings, the one snapshot named (if any), their
                // devices and the associations among them.
                var settings = new List<CimInstance> { SettingsOf(system) };
                if (snapshot != null) settings.Add(snapshot);
                var items = new List<CimInstance> { system };
                var doc = new StringBuilder();
                doc.AppendFormat("<DEFINITION SYSTEM=\"{0}\" BASE=\"{1}\">", system["Name"],
                    basePoint == null ? "" : Security.SecurityElement.Escape((string)basePoint["InstanceID"]));
                foreach (var s in settings)
                {
                    items.Add(s);
                    items.AddRange(DevicesOf(s));
                }
                var keys = new HashSet<string>(items.Select(i => CimPath.Canonical(i.RelPath)));
                var assocs = c.Ns.Instances.Where(a => IsAssociation(a) && a.Props.Where(p => p.Type == "reference" && !p.IsArray && p.Value != null)
                    .All(p => keys.Contains(CimPath.Canonical((string)p.Value)))).ToList();
                foreach (var i in items.Concat(assocs)) doc.Append(CimXml.Write(i));
                doc.Append("</DEFINITION>");
                string definition = HostFile(dir + "\\Virtual Machines\\" + system["Name"] + ".xml");
                if (File.Exists(definition)) return c.Failed("The folder holds an export of this machine already.");
                // The definition is written as CIM-XML inside a DEFINITION element. Hyper-V writes
                // its own configuration file format instead, so an export made here can be read
                // back only by this stub's ImportSystemDefinition.
                File.WriteAllText(InFolder(definition), doc.ToString());
                if (!Equals(options["CopyVmStorage"], false))
                    foreach (var disk in items.Where(i => i.Is("Msvm_StorageAllocationSettingData")))
                    {
                        string path = ((string[])disk["HostResource"])?.FirstOrDefault();
                        if (path == null || !File.Exists(HostFile(path))) continue;
                        File.Copy(HostFile(path), InFolder(HostFile(dir + "\\Virtual Hard Disks\\" + Path.GetFileName(HostFile(path)))), true);
                    }
                return c.Job(system);
            });
            Reg(VSMS, "ImportSystemDefinition", "SystemDefinitionFile,SnapshotFolder,GenerateNewSystemIdentifier:boolean", "ImportedSystem:reference,Job:reference", c =>
            {
                string file = HostFile(c.InString("SystemDefinitionFile"));
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return InvalidParameter;
                var xml = new XmlDocument();
                xml.Load(file);
                var read = xml.DocumentElement.SelectNodes("INSTANCE").Cast<XmlElement>().Select(CimXml.Read).ToList();
                string oldId = xml.DocumentElement.GetAttribute("SYSTEM");
                bool newId = !Equals(c.In["GenerateNewSystemIdentifier"], false);
                // Every GUID of the definition is new when a new identifier is asked for; the system's own one is kept otherwise.
                var guids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string Map(string id) => Regex.Replace(id, "[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}", m =>
                {
                    if (!newId && string.Equals(m.Value, oldId, StringComparison.OrdinalIgnoreCase)) return m.Value;
                    if (!guids.TryGetValue(m.Value, out string g)) guids[m.Value] = g = NewGuid();
                    return g;
                });
                var system = read.FirstOrDefault(i => i.Is("Msvm_ComputerSystem"));
                if (system == null) return InvalidParameter;
                if (c.Ns.OfClass("Msvm_ComputerSystem").Concat(c.Ns.OfClass("Msvm_PlannedComputerSystem")).Any(s => string.Equals((string)s["Name"], Map(oldId), StringComparison.OrdinalIgnoreCase)))
                    return 32784; // the identifier is in use already
                var paths = new Dictionary<string, CimInstance>();
                CimInstance planned = null;
                foreach (var inst in read.Where(i => !IsAssociation(i)))
                {
                    string oldPath = CimPath.Canonical(inst.RelPath);
                    if (inst == system)
                    {
                        inst.ClassName = "Msvm_PlannedComputerSystem";
                        inst["CreationClassName"] = "Msvm_PlannedComputerSystem";
                        inst["Name"] = Map(oldId);
                        planned = inst;
                    }
                    else
                    {
                        inst["InstanceID"] = Map((string)inst["InstanceID"]);
                        if (inst.Find("VirtualSystemIdentifier") != null) inst["VirtualSystemIdentifier"] = Map(oldId);
                        if ((string)inst["VirtualSystemType"] == "Microsoft:Hyper-V:System:Realized")
                        {
                            inst["VirtualSystemType"] = "Microsoft:Hyper-V:System:Planned";
                            inst["SnapshotDataRoot"] = c.InString("SnapshotFolder") ?? inst["SnapshotDataRoot"];
                        }
                    }
                    paths[oldPath] = c.Ns.Add(inst);
                }
                foreach (var assoc in read.Where(IsAssociation))
                {
                    var ends = assoc.Props.Where(p => p.Type == "reference" && !p.IsArray).ToList();
                    if (ends.Any(e => e.Value == null || !paths.ContainsKey(CimPath.Canonical((string)e.Value)))) continue;
                    foreach (var e in ends) e.Value = paths[CimPath.Canonical((string)e.Value)].FullPath;
                    c.Ns.Add(assoc);
                }
                foreach (var device in paths.Values.Where(d => d.Find("Parent") != null && d["Parent"] != null))
                {
                    var parent = paths.TryGetValue(CimPath.Canonical((string)device["Parent"]), out var p) ? p : null;
                    if (parent != null) device["Parent"] = parent.FullPath;
                }
                c.Out["ImportedSystem"] = planned.FullPath;
                return c.Job(planned);
            });
            Reg(VSMS, "ValidatePlannedSystem", "PlannedSystem:reference", "Job:reference", c =>
            {
                var planned = Ref(c, "PlannedSystem");
                // Gives success at once after checking only that the reference is a planned system
                // with settings. Hyper-V also validates the planned system's configuration against
                // the host.
                return planned != null && planned.Is("Msvm_PlannedComputerSystem") && SettingsOf(planned) != null ? 0u : InvalidParameter;
            });
            Reg(VSMS, "RealizePlannedSystem", "PlannedSystem:reference", "ResultingSystem:reference,Job:reference", c =>
            {
                var planned = Ref(c, "PlannedSystem");
                var settings = planned == null ? null : SettingsOf(planned);
                if (settings == null || !planned.Is("Msvm_PlannedComputerSystem")) return InvalidParameter;
                Rekey(planned, () =>
                {
                    planned.ClassName = "Msvm_ComputerSystem";
                    planned["CreationClassName"] = "Msvm_ComputerSystem";
                });
                planned["ElementName"] = settings["ElementName"];
                planned["Description"] = "Microsoft Virtual Machine";
                planned["EnabledState"] = (ushort)3;
                settings["VirtualSystemType"] = "Microsoft:Hyper-V:System:Realized";
                c.Out["ResultingSystem"] = planned.FullPath;
                return c.Job(planned);
            });
        }
    }
}
