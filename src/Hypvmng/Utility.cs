using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace Hypvmng
{
    /// <summary>
    /// Lookups and job handling shared by the host operations: computer systems, their settings,
    /// controllers, default resource settings, disks, snapshots and WMI jobs.
    /// </summary>
    public static class Utility
    {
        public const int DRVMNG_S_OK = ErrorCodes.NoError;
        public const int DRVMNG_E_WRONG_USER_LOGON = ErrorCodes.ErrorConnection;
        public const int DRVMNG_E_VM_NOT_FOUND = ErrorCodes.ErrorFindVm;

        public const int MSVM_SUPPORT_VM_WMI_V1 = 1;
        public const int MSVM_SUPPORT_VM_WMI_V2 = 2;

        /// <summary>
        /// Source of a KVP exchange data item.
        /// </summary>
        public enum KeyValueSourceIndex
        {
            Host = 0
        }

        public enum VirtualHardDiskFormat : UInt16
        {
            VHD = 2,
            VHDX = 3
        }

        /// <summary>
        /// Returns the Msvm_ComputerSystem whose Name is strIdGuid or, when strIdGuid is empty,
        /// whose ElementName is strVmName; null when none. With bLogProps the found item's
        /// properties are written to the log.
        /// </summary>
        public static ManagementObject GetTargetComputer(string strVmName, ManagementScope scope, string strIdGuid, bool bLogProps)
        {
            string strWhere = string.IsNullOrEmpty(strIdGuid)
                ? string.Format("ElementName = '{0}'", Quote(strVmName))
                : string.Format("Name = '{0}'", Quote(strIdGuid));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Msvm_ComputerSystem WHERE " + strWhere));
            ManagementObject computer = GetFirstObjectFromCollection(searcher.Get(), false);
            if (computer == null)
            {
                Logger.WriteLogLine("GetTargetComputer: no computer system where " + strWhere);
            }
            else if (bLogProps)
            {
                PropertyDataCollection properties = computer.Properties;
                Logger.PrintProps(ref properties);
            }
            return computer;
        }

        static string Quote(string strValue)
        {
            return (strValue ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// The first instance of strClassName in scope, or null when there is none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string strClassName, bool bLogProps)
        {
            ManagementObject service = GetFirstObjectFromCollection(GetServiceObjects(scope, strClassName), false);
            if (service != null && bLogProps)
            {
                PropertyDataCollection properties = service.Properties;
                Logger.PrintProps(ref properties);
            }
            return service;
        }

        /// <summary>
        /// All instances of strClassName in scope, or null when there is none.
        /// </summary>
        public static ManagementObjectCollection GetServiceObjects(ManagementScope scope, string strClassName)
        {
            using (ManagementClass serviceClass = new ManagementClass(scope, new ManagementPath(strClassName), null))
            {
                ManagementObjectCollection services = serviceClass.GetInstances();
                return services.Count == 0 ? null : services;
            }
        }

        /// <summary>
        /// Every Msvm_ComputerSystem of the scope, the host item among them.
        /// </summary>
        public static ManagementObjectCollection GetAllComputers(ManagementScope scope)
        {
            return new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Msvm_ComputerSystem")).Get();
        }

        /// <summary>
        /// The current Msvm_VirtualSystemSettingData of a computer system, or null.
        /// </summary>
        public static ManagementObject GetVirtualMachineSettings(ManagementObject virtualMachine)
        {
            return GetFirstObjectFromCollection(virtualMachine.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState",
                null, null, "SettingData", "ManagedElement", false, null), false);
        }

        /// <summary>
        /// A controller of the VM's current settings; see GetResourceAllocationsettingDataMsd.
        /// </summary>
        public static ManagementObject GetResourceAllocationsettingData(ManagementObject virtualMachine, uint nResourceType, string strResourceSubType,
            string strOtherResourceType, string strIndex, bool bByAddress)
        {
            ManagementObject settings = GetVirtualMachineSettings(virtualMachine);
            return settings == null ? null : GetResourceAllocationsettingDataMsd(settings, nResourceType, strResourceSubType, strOtherResourceType, strIndex, bByAddress);
        }

        /// <summary>
        /// A Msvm_ResourceAllocationSettingData of the settings with that ResourceType and
        /// ResourceSubType (and OtherResourceType when one is given): with bByAddress, the one whose
        /// Address is strIndex; otherwise the strIndex-th of them, counted from 0. Null when none.
        /// </summary>
        public static ManagementObject GetResourceAllocationsettingDataMsd(ManagementObject settings, uint nResourceType, string strResourceSubType,
            string strOtherResourceType, string strIndex, bool bByAddress)
        {
            int nIndex = 0;
            foreach (ManagementObject resource in settings.GetRelated("Msvm_ResourceAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent",
                null, null, null, null, false, null))
            {
                if (Convert.ToUInt32(resource["ResourceType"]) != nResourceType ||
                    !string.Equals((string)resource["ResourceSubType"], strResourceSubType, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrEmpty(strOtherResourceType) && !string.Equals((string)resource["OtherResourceType"], strOtherResourceType))
                    continue;
                if (bByAddress ? string.Equals((string)resource["Address"], strIndex) : (nIndex++).ToString() == strIndex)
                    return resource;
            }
            return null;
        }

        /// <summary>
        /// The default settings of the primordial pool of that subtype, marked by
        /// Msvm_SettingsDefineCapabilities with ValueRole Default; null when there is no such pool.
        /// </summary>
        public static ManagementObject GetResourceAllocationsettingDataDefault(ManagementScope scope, uint nResourceType, string strResourceSubType, string strOtherResourceType)
        {
            string strQuery = string.Format("SELECT * FROM Msvm_ResourcePool WHERE ResourceType = {0} AND ResourceSubType = '{1}' AND Primordial = True",
                nResourceType, Quote(strResourceSubType));
            if (!string.IsNullOrEmpty(strOtherResourceType))
                strQuery += string.Format(" AND OtherResourceType = '{0}'", Quote(strOtherResourceType));
            ManagementObject pool = GetFirstObjectFromCollection(new ManagementObjectSearcher(scope, new ObjectQuery(strQuery)).Get(), false);
            return pool == null ? null : HypOperations.GetDefaultObjectFromResourcePool(pool, scope);
        }

        /// <summary>
        /// The first object of the collection, or null for a null or empty collection. With
        /// bLogProps its properties are written to the log.
        /// </summary>
        public static ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection, bool bLogProps)
        {
            if (collection == null)
                return null;
            foreach (ManagementObject item in collection)
            {
                if (bLogProps)
                {
                    PropertyDataCollection properties = item.Properties;
                    Logger.PrintProps(ref properties);
                }
                return item;
            }
            return null;
        }

        /// <summary>
        /// The host disk (Msvm_DiskDrive) with that drive number, or null.
        /// </summary>
        public static ManagementObject GetSystemDisk(int nDiskNum, ManagementScope scope)
        {
            return GetFirstObjectFromCollection(new ManagementObjectSearcher(scope,
                new ObjectQuery(string.Format("SELECT * FROM Msvm_DiskDrive WHERE DriveNumber = {0}", nDiskNum))).Get(), false);
        }

        /// <summary>
        /// The virtual hard disk storage settings (ResourceType 31) of a settings object, or null
        /// when it has none.
        /// </summary>
        public static ManagementObject[] GetVhdSettingsFromVirtualMachineSettings(ManagementObject settings)
        {
            List<ManagementObject> vhds = new List<ManagementObject>();
            foreach (ManagementObject storage in settings.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent",
                null, null, null, null, false, null))
            {
                if (Convert.ToUInt32(storage["ResourceType"]) == 31)
                    vhds.Add(storage);
            }
            return vhds.Count == 0 ? null : vhds.ToArray();
        }

        /// <summary>
        /// Fills snapshots with every snapshot settings object of the system. Returns the one whose
        /// InstanceID holds strSnapshotId, or, for an empty id with bNewest, the newest by
        /// CreationTime; null otherwise.
        /// </summary>
        public static ManagementObject GetVirtualSystemSnapshot(ManagementObject system, string strSnapshotId, out ManagementObjectCollection snapshots, bool bNewest, int wmiType)
        {
            snapshots = system.GetRelated("Msvm_VirtualSystemSettingData",
                wmiType == MSVM_SUPPORT_VM_WMI_V1 ? "Msvm_PreviousSettingData" : "Msvm_SnapshotOfVirtualSystem",
                null, null, null, null, false, null);
            ManagementObject found = null;
            foreach (ManagementObject snapshot in snapshots)
            {
                string strInstanceId = (string)snapshot["InstanceID"] ?? "";
                if (!string.IsNullOrEmpty(strSnapshotId))
                {
                    if (strInstanceId.IndexOf(strSnapshotId, StringComparison.OrdinalIgnoreCase) >= 0)
                        return snapshot;
                }
                else if (bNewest && (found == null || string.CompareOrdinal(Convert.ToString(snapshot["CreationTime"]), Convert.ToString(found["CreationTime"])) > 0))
                {
                    found = snapshot;
                }
            }
            return found;
        }

        /// <summary>
        /// True at once when the out-parameters carry no job. Otherwise waits on the
        /// Msvm_ConcreteJob until it leaves the starting and running states, and says whether it
        /// completed.
        /// </summary>
        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope)
        {
            string strJobPath = outParams["Job"] as string;
            if (string.IsNullOrEmpty(strJobPath))
                return true;

            ManagementObject job = new ManagementObject(scope, new ManagementPath(strJobPath), null);
            job.Get();
            while ((UInt16)job[Msvm_ConcreteJob.JobState] == (UInt16)JobState.Starting ||
                   (UInt16)job[Msvm_ConcreteJob.JobState] == (UInt16)JobState.Running)
            {
                Thread.Sleep(500);
                job.Get();
            }
            bool bCompleted = (UInt16)job[Msvm_ConcreteJob.JobState] == (UInt16)JobState.Completed;
            if (!bCompleted)
            {
                Logger.WriteLogLine(string.Format("Job failed: {0} {1}", job["ErrorCode"], job["ErrorDescription"]));
            }
            return bCompleted;
        }
    }
}
