// Stand-in, not part of the product: the host's virtual machine methods (define, modify, add and
// remove resources, state changes, KVP items, thumbnails, destroy) done on the host model.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal static partial class HostMethods
    {
        const string VSMS = "Msvm_VirtualSystemManagementService";
        const uint InvalidParameter = 32773;

        static CimInstance Ref(HostCall c, string name)
        {
            string path = c.In[name] as string;
            return string.IsNullOrEmpty(path) ? null : c.Ns.Machine.ResolveAnywhere(path, c.Ns);
        }

        static string NewGuid() { return Guid.NewGuid().ToString().ToUpperInvariant(); }

        static string Now() { return DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff") + "-000"; }

        static CimInstance SettingsOf(CimInstance system)
        {
            return system.Ns.Related(system, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null).FirstOrDefault();
        }

        static CimInstance SystemOf(CimInstance settings)
        {
            return settings.Ns.Related(settings, null, "Msvm_SettingsDefineState", null, null).FirstOrDefault()
                ?? settings.Ns.Related(settings, null, "Msvm_SnapshotOfVirtualSystem", null, null).FirstOrDefault();
        }

        static IEnumerable<CimInstance> DevicesOf(CimInstance settings)
        {
            return settings.Ns.Related(settings, null, "Msvm_VirtualSystemSettingDataComponent", "PartComponent", "GroupComponent").ToList();
        }

        static CimInstance ByInstanceId(CimNamespace ns, string instanceId)
        {
            return ns.Instances.FirstOrDefault(i => i.Find("InstanceID") != null && string.Equals((string)i["InstanceID"], instanceId, StringComparison.OrdinalIgnoreCase));
        }

        static CimInstance SetKey(CimInstance inst, string name, object value)
        {
            inst[name] = value;
            inst.Find(name).Key = true;
            return inst;
        }

        /// <summary>The default settings of the primordial pool of a resource subtype.</summary>
        static CimInstance DefaultSettings(CimNamespace ns, string subType)
        {
            var pool = ns.OfClass("Msvm_ResourcePool").FirstOrDefault(p => Equals(p["Primordial"], true) &&
                string.Equals((string)p["ResourceSubType"], subType, StringComparison.OrdinalIgnoreCase));
            if (pool == null) return null;
            var caps = ns.Related(pool, "Msvm_AllocationCapabilities", "Msvm_ElementCapabilities", null, null).FirstOrDefault();
            if (caps == null) return null;
            return ns.AssociationsOf(caps, "Msvm_SettingsDefineCapabilities", null)
                .Where(a => Convert.ToUInt16(a.assoc["ValueRole"]) == 0)
                .Select(a => ns.Resolve((string)a.assoc["PartComponent"])).FirstOrDefault();
        }

        /// <summary>Adds a device setting to the settings of a system, with a new InstanceID under the system's id.</summary>
        static CimInstance AddDevice(CimInstance settings, CimInstance device)
        {
            string owner = ((string)settings["InstanceID"]).Substring("Microsoft:".Length);
            SetKey(device, "InstanceID", string.Format("Microsoft:{0}\\{1}", owner, NewGuid()));
            if (device.Is("Msvm_SyntheticEthernetPortSettingData") && string.IsNullOrEmpty((string)device["Address"]))
                device["Address"] = "00155D" + NewGuid().Substring(0, 6);
            settings.Ns.Add(device);
            settings.Ns.Associate("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", device);
            var parent = device.Find("Parent") == null ? null : settings.Ns.Machine.ResolveAnywhere((string)device["Parent"], settings.Ns);
            if (parent != null)
                settings.Ns.Associate("Msvm_ParentChildSettingData", "Antecedent", parent, "Dependent", device);
            return device;
        }

        /// <summary>A setting added through AddResourceSettings takes its class and ResourceType from its pool's default.</summary>
        static CimInstance FromDefault(CimNamespace ns, CimInstance given)
        {
            var def = DefaultSettings(ns, (string)given["ResourceSubType"]);
            if (def == null) return null;
            var device = new CimInstance(def.ClassName);
            device.CopyFrom(def, "InstanceID");
            device.CopyFrom(given, "InstanceID", "ResourceType");
            return device;
        }

        static CimInstance Device(string className, ushort type, string subType, string name, params (string, object)[] props)
        {
            var d = new CimInstance(className);
            d["ElementName"] = name;
            d["ResourceType"] = type;
            d["ResourceSubType"] = subType;
            foreach (var (n, v) in props) d[n] = v;
            return d;
        }

        /// <summary>Removes a system with its settings, snapshots, devices and the associations that name them.</summary>
        static void DestroySystem(CimInstance system)
        {
            var ns = system.Ns;
            foreach (var s in ns.Related(system, "Msvm_VirtualSystemSettingData", null, null, null).ToList()) DestroySettings(s);
            foreach (var d in ns.Related(system, null, "Msvm_SystemDevice", "PartComponent", "GroupComponent").ToList()) ns.Remove(d);
            ns.Remove(system);
        }

        /// <summary>Removes a device setting and the settings whose Parent it is (an adapter's port, a drive's disk).</summary>
        static void RemoveWithChildren(CimInstance device)
        {
            foreach (var child in device.Ns.Related(device, null, "Msvm_ParentChildSettingData", "Dependent", "Antecedent").ToList())
                RemoveWithChildren(child);
            device.Ns.Remove(device);
        }

        static readonly Dictionary<ushort, ushort> enabledStateOf = new Dictionary<ushort, ushort>
        {
            { 2, 2 }, { 3, 3 }, { 4, 3 }, { 6, 6 }, { 9, 9 }, { 10, 2 }, { 11, 2 }
        };

        static void RegisterVirtualMachines()
        {
            // ReferenceConfiguration is ignored in this stub, and nothing is written at the
            // ConfigurationFile path it sets; the Hyper-V service bases the new system on a given
            // reference configuration and creates that file on disk.
            Reg(VSMS, "DefineSystem", "SystemSettings,ResourceSettings:string[],ReferenceConfiguration:reference", "ResultingSystem:reference,Job:reference", c =>
            {
                var given = c.InString("SystemSettings");
                if (string.IsNullOrEmpty(given)) return InvalidParameter;
                string guid = NewGuid();
                var settings = CimXml.Parse(given);
                string root = (string)settings["ConfigurationDataRoot"] ?? "C:\\ProgramData\\Microsoft\\Windows\\Hyper-V";
                SetKey(settings, "InstanceID", "Microsoft:" + guid);
                settings["VirtualSystemIdentifier"] = guid;
                settings["VirtualSystemType"] = "Microsoft:Hyper-V:System:Realized";
                settings["CreationTime"] = Now();
                settings["ConfigurationDataRoot"] = root;
                settings["SnapshotDataRoot"] = (string)settings["SnapshotDataRoot"] ?? root;
                settings["SwapFileDataRoot"] = (string)settings["SwapFileDataRoot"] ?? root;
                settings["ConfigurationFile"] = root + "\\Virtual Machines\\" + guid + ".vmcx";
                settings["IsSaved"] = false;
                var system = New(c.Ns, "Msvm_ComputerSystem", ("CreationClassName", "Msvm_ComputerSystem", true), ("Name", guid, true),
                    ("ElementName", (string)settings["ElementName"], false), ("Description", "Microsoft Virtual Machine", false),
                    ("Caption", "Virtual Machine", false), ("EnabledState", (ushort)3, false), ("HealthState", (ushort)5, false));
                c.Ns.Add(settings);
                c.Ns.Associate("Msvm_SettingsDefineState", "ManagedElement", system, "SettingData", settings);
                AddDevice(settings, Device("Msvm_MemorySettingData", 4, "Microsoft:Hyper-V:Memory", "Memory", ("VirtualQuantity", 1024UL),
                    ("Reservation", 1024UL), ("Limit", 1048576UL), ("Weight", 5000u), ("DynamicMemoryEnabled", false), ("TargetMemoryBuffer", 20u),
                    ("AllocationUnits", "byte * 2^20")));
                AddDevice(settings, Device("Msvm_ProcessorSettingData", 3, "Microsoft:Hyper-V:Processor", "Processor", ("VirtualQuantity", 1UL),
                    ("Reservation", 0UL), ("Limit", 100000UL), ("Weight", 100u)));
                for (int i = 0; i < 2; i++)
                    AddDevice(settings, Device("Msvm_ResourceAllocationSettingData", 5, "Microsoft:Hyper-V:Emulated IDE Controller", "IDE Controller " + i,
                        ("Address", i.ToString())));
                var kvpSettings = AddDevice(settings, Device("Msvm_KvpExchangeComponentSettingData", 1, "Microsoft:Hyper-V:Key Value Pair Exchange",
                    "Key-Value Pair Exchange", ("HostExchangeItems", new string[0]), ("Enabled", true)));
                var kvp = New(c.Ns, "Msvm_KvpExchangeComponent", ("CreationClassName", "Msvm_KvpExchangeComponent", true),
                    ("DeviceID", "Microsoft:" + guid + "\\Kvp", true), ("SystemCreationClassName", "Msvm_ComputerSystem", true), ("SystemName", guid, true),
                    ("ElementName", "Key-Value Pair Exchange", false), ("GuestIntrinsicExchangeItems", (string[])null, false)); // no guest has reported yet
                c.Ns.Associate("Msvm_SystemDevice", "GroupComponent", system, "PartComponent", kvp);
                c.Ns.Associate("Msvm_ElementSettingData", "ManagedElement", kvp, "SettingData", kvpSettings);
                var export = New(c.Ns, "Msvm_VirtualSystemExportSettingData", ("InstanceID", "Microsoft:" + guid + "\\Export", true),
                    ("CopySnapshotConfiguration", (byte)0, false), ("CopyVmRuntimeInformation", true, false), ("CopyVmStorage", false, false),
                    ("CreateVmExportSubdirectory", true, false), ("SnapshotVirtualSystem", "", false), ("DifferentialBackupBase", "", false),
                    ("CaptureLiveState", (byte)0, false), ("BackupIntent", (byte)0, false));
                c.Ns.Associate("Msvm_SystemExportSettingData", "ManagedElement", system, "SettingData", export);
                foreach (string text in (string[])c.In["ResourceSettings"] ?? new string[0])
                {
                    var device = FromDefault(c.Ns, CimXml.Parse(text));
                    if (device != null) AddDevice(settings, device);
                }
                c.Out["ResultingSystem"] = system.FullPath;
                return c.Job(system);
            });
            Reg(VSMS, "ModifySystemSettings", "SystemSettings", "Job:reference", c =>
            {
                var given = CimXml.Parse(c.InString("SystemSettings"));
                var stored = ByInstanceId(c.Ns, (string)given["InstanceID"]);
                if (stored == null) return InvalidParameter;
                stored.CopyFrom(given, "VirtualSystemIdentifier", "VirtualSystemType", "ConfigurationFile");
                return c.Job(stored);
            });
            Reg(VSMS, "ModifyResourceSettings", "ResourceSettings:string[]", "ResultingResourceSettings:reference[],Job:reference", c =>
            {
                var changed = new List<string>();
                foreach (string text in (string[])c.In["ResourceSettings"] ?? new string[0])
                {
                    var given = CimXml.Parse(text);
                    var stored = ByInstanceId(c.Ns, (string)given["InstanceID"]);
                    if (stored == null) return InvalidParameter;
                    // Dynamic memory needs minimum <= startup <= maximum; a VM gets no more processors than the host has.
                    if (stored.Is("Msvm_MemorySettingData") && Equals(given["DynamicMemoryEnabled"], true) && !(Convert.ToUInt64(given["Reservation"]) <= Convert.ToUInt64(given["VirtualQuantity"])
                        && Convert.ToUInt64(given["VirtualQuantity"]) <= Convert.ToUInt64(given["Limit"])))
                        return c.Failed("The minimum memory must not exceed the startup memory, nor the startup memory the maximum.");
                    var host = c.Ns.Machine.Ns("root\\cimv2")?.OfClass("Win32_ComputerSystem").FirstOrDefault();
                    if (stored.Is("Msvm_ProcessorSettingData") && host != null && Convert.ToUInt64(given["VirtualQuantity"]) > Convert.ToUInt64(host["NumberOfLogicalProcessors"]))
                        return c.Failed("The virtual machine cannot have more processors than the host.");
                    stored.CopyFrom(given, "ResourceType");
                    changed.Add(stored.FullPath);
                }
                c.Out["ResultingResourceSettings"] = changed.ToArray();
                return c.Job();
            });
            Reg(VSMS, "AddResourceSettings", "AffectedConfiguration:reference,ResourceSettings:string[]", "ResultingResourceSettings:reference[],Job:reference", c =>
            {
                var settings = Ref(c, "AffectedConfiguration");
                if (settings == null || !settings.Is("Msvm_VirtualSystemSettingData")) return InvalidParameter;
                var added = new List<string>();
                foreach (string text in (string[])c.In["ResourceSettings"] ?? new string[0])
                {
                    var device = FromDefault(c.Ns, CimXml.Parse(text));
                    if (device == null) return InvalidParameter;
                    added.Add(AddDevice(settings, device).FullPath);
                }
                c.Out["ResultingResourceSettings"] = added.ToArray();
                return c.Job(settings);
            });
            Reg(VSMS, "RemoveResourceSettings", "ResourceSettings:reference[]", "Job:reference", c =>
            {
                var paths = (string[])c.In["ResourceSettings"] ?? new string[0];
                var devices = paths.Select(p => c.Ns.Machine.ResolveAnywhere(p, c.Ns)).ToList();
                if (devices.Count == 0 || devices.Any(d => d == null)) return InvalidParameter;
                foreach (var d in devices) RemoveWithChildren(d);
                return c.Job();
            });
            Reg(VSMS, "DestroySystem", "AffectedSystem:reference", "Job:reference", c =>
            {
                var system = Ref(c, "AffectedSystem");
                if (system == null) return InvalidParameter;
                DestroySystem(system);
                return c.Job();
            });
            // The requested state is set at once and TimeoutPeriod is ignored in this stub; the
            // Hyper-V service passes through transitional states while the job runs and applies
            // the timeout.
            HostHandler requestStateChange = c =>
            {
                ushort state;
                if (c.Target == null || !c.Target.Is("Msvm_ComputerSystem") || !enabledStateOf.TryGetValue(Convert.ToUInt16(c.In["RequestedState"]), out state))
                    return InvalidParameter;
                c.Target["EnabledState"] = state;
                return c.Job(c.Target);
            };
            Reg(VSMS, "RequestStateChange", "RequestedState:uint16,TimeoutPeriod:datetime", "Job:reference", requestStateChange);
            Reg("Msvm_ComputerSystem", "RequestStateChange", "RequestedState:uint16,TimeoutPeriod:datetime", "Job:reference", requestStateChange);
            Reg(VSMS, "AddKvpItems", "TargetSystem:reference,DataItems:string[]", "Job:reference", c =>
            {
                var system = Ref(c, "TargetSystem");
                var settings = system == null ? null : SettingsOf(system);
                var kvp = settings == null ? null : DevicesOf(settings).FirstOrDefault(d => d.Is("Msvm_KvpExchangeComponentSettingData"));
                if (kvp == null) return InvalidParameter;
                var items = ((string[])kvp["HostExchangeItems"] ?? new string[0]).ToList();
                foreach (string text in (string[])c.In["DataItems"] ?? new string[0])
                {
                    string name = (string)CimXml.Parse(text)["Name"];
                    if (items.Any(i => (string)CimXml.Parse(i)["Name"] == name)) return InvalidParameter;
                    items.Add(text);
                }
                kvp["HostExchangeItems"] = items.ToArray();
                return c.Job(system);
            });
            Reg(VSMS, "GetVirtualSystemThumbnailImage", "TargetSystem:reference,WidthPixels:uint16,HeightPixels:uint16", "ImageData:uint8[]", c =>
            {
                var settings = Ref(c, "TargetSystem");
                if (settings == null || !settings.Is("Msvm_VirtualSystemSettingData")) return InvalidParameter;
                // The buffer is always zero-filled and shows no screen in this stub; the Hyper-V
                // service returns the screen as 16-bit RGB565 pixels, which is why the size is
                // width times height times two, so 80 by 60 gives 9600 bytes.
                c.Out["ImageData"] = new byte[Convert.ToInt32(c.In["WidthPixels"]) * Convert.ToInt32(c.In["HeightPixels"]) * 2];
                return 0;
            });
        }
    }
}
