/*
 * Changes the memory size and processor count of a Hyper-V virtual machine through WMI, attaches a
 * virtual hard disk file or a host physical disk or optical drive to one of its IDE or SCSI
 * controllers, runs storage operations on host disks and lists virtual switch names. The public
 * entry points first get a GlobalVars session, mostly through SessionManager.BeginNewSession and
 * FindSession, where an existing session counts as success. They then look up the VM with
 * Utility.GetTargetComputer. Most methods branch on gbVars.wmiType between two WMI class sets.
 * They edit or build a setting object, serialize it with GetText and invoke a method on
 * gbVars.m_virtualSystemService. A ReturnValue of ReturnCode.Started is then waited on with
 * Utility.JobCompleted, and any other non-zero value is an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Adjusts RAM.
        /// </summary>

        public static int SetVmRamSize(ManagementObject virtualMachine, string strNewRam, GlobalVars gbVars, bool bUseDynamicMemory = false,
            string strMinRam = "512", string strMaxRam = "4192", string strTargetBuffer = "20")
        {
            // With dynamic memory, the minimum, maximum and buffer arguments become the
            // reservation, limit and target buffer of the memory setting.
            Logger.WriteLogLine(string.Format("Ram options: bUseDynamicMemory-{0},  strMinRam-{1}, strMaxRam-{2}, strTargetBuffer-{3}",
                bUseDynamicMemory, strMinRam, strMaxRam, strTargetBuffer));
            // The VM's settings object is fetched first because the memory setting is reached from
            // it through GetRelated. The V2 dynamic branch also edits it and sends it back.
            ManagementObject virtualMachineSettings = null;
            virtualMachineSettings = Utility.GetVirtualMachineSettings(virtualMachine);
            // Both parameter objects are declared outside the using block because outParams is
            // read after the settings collection has been disposed.
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            using (ManagementObjectCollection memorySettings = virtualMachineSettings.GetRelated("Msvm_MemorySettingData"))
            {
                // Only the first memory setting related to the VM settings is edited and sent.
                ManagementObject memory = Utility.GetFirstObjectFromCollection(memorySettings, false);

                // V1 writes strNewRam to VirtualQuantity, Limit and Reservation alike, so the
                // memory is pinned to one size. For example, "2048" gives 2048 for all three.
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    memory["VirtualQuantity"] = strNewRam;
                    memory["Limit"] = strNewRam;
                    memory["Reservation"] = strNewRam;

                    // V1 passes the VM path as ComputerSystem plus an array of serialized setting
                    // texts, which here holds only the memory setting.
                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");
                    inParams["ComputerSystem"] = virtualMachine.Path.Path;
                    inParams["ResourcesettingData"] = new string[] { memory.GetText(TextFormat.CimDtd20) };
                    outParams = gbVars.m_virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", inParams, null);
                }

                // V2 either turns on dynamic memory with separate bounds or sets one fixed size,
                // depending on bUseDynamicMemory.
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    if (bUseDynamicMemory)
                    {
                        Logger.WriteLogLine("dynamic ram enabled ");
                        try
                        {
                            Logger.WriteLogLine("disable virtual numa");
                            // disable virtual numa
                            using (ManagementBaseObject inParam2 = gbVars.m_virtualSystemService.GetMethodParameters("ModifySystemSettings"))
                            {

                                // Virtual NUMA is switched off on the system settings object
                                // itself through a separate ModifySystemSettings call. This
                                // happens before the memory setting is changed.
                                virtualMachineSettings["VirtualNumaEnabled"] = false;
                                // System settings are sent as WmiDtd20 text, while the resource
                                // settings in this code are sent as CimDtd20 text.
                                inParam2["SystemSettings"] = virtualMachineSettings.GetText(TextFormat.WmiDtd20);
                                using (ManagementBaseObject outParam2 = gbVars.m_virtualSystemService.InvokeMethod("ModifySystemSettings", inParam2, null))
                                {
                                }
                            }

                            // set ram params
                            Logger.WriteLogLine("set RAM params");
                            // A failure in this block is logged and returned, so no partial
                            // memory setting is sent.
                            memory["DynamicMemoryEnabled"] = true;
                            // With the defaults and strNewRam "1024", the setting gets
                            // VirtualQuantity 1024, Reservation 512, Limit 4192 and
                            // TargetMemoryBuffer 20.
                            memory["VirtualQuantity"] = strNewRam;
                            memory["Reservation"] = strMinRam;
                            memory["Limit"] = strMaxRam;
                            memory["TargetMemoryBuffer"] = strTargetBuffer;
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLogLine("**Exception occured :" + ex.ToString());
                            return ErrorCodes.ErrorSetVmMemory;
                        }

                    }
                    else
                    {
                        // Fixed V2 memory sets only VirtualQuantity, so Limit and Reservation keep
                        // whatever values the fetched setting already held.
                        memory["DynamicMemoryEnabled"] = false;
                        memory["VirtualQuantity"] = strNewRam;
                    }

                    // Unlike the V1 call, only the setting text is passed here and no VM path is
                    // set.
                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings");
                    inParams["ResourceSettings"] = new string[] { memory.GetText(TextFormat.CimDtd20) };
                    outParams = gbVars.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", inParams, null);
                }
            }

            // ReturnValue 4096 means the service started an asynchronous job. JobCompleted waits
            // on that job. A failed job or any other non-zero value returns ErrorSetVmMemory.
            if ((UInt32)(outParams["ReturnValue"]) == ReturnCode.Started)
            {
                if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                {
                    return ErrorCodes.ErrorSetVmMemory;
                }
            }
            else if ((UInt32)(outParams["ReturnValue"]) != 0)
            {
                // The raw service code goes only to the log. The caller sees just
                // ErrorSetVmMemory.
                Logger.WriteLogLine(string.Format("Error woth code {0}", (UInt32)(outParams["ReturnValue"])));
                return ErrorCodes.ErrorSetVmMemory;
            }
            // 0 means the memory change finished, either at once or through its job.
            return 0;
        }

        /// <summary>
        /// Adjust CPU count
        /// </summary>
        public static int VmSetCpuCount(string inStrVmName, string inStrIdGuid, string strTargetMachine, string strDomain, string strUsername, string strPassword, UInt64 strCpuCount)
        {
            int errorCode;
            // Opens a session for the target host, or reuses one. A positive code is an error,
            // with one exception: ErrorSessionAlreadyExists is reset to 0 and the method goes on.
            // ErrorGetHypervApi is mapped to ErrorConnection, and other codes are returned
            // unchanged.
            errorCode = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);
            if (errorCode > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == errorCode)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == errorCode)
                {
                    errorCode = 0;
                }
                else
                {
                    return errorCode;
                }
            }
            // The session is looked up under the same machine name it was opened with. A null
            // result is reported as ErrorConnection.
            GlobalVars gbvars = SessionManager.FindSession(strTargetMachine);
            if (gbvars == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            // The VM is matched by name and GUID string inside the session's management scope.
            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName, gbvars.m_MngScope, inStrIdGuid, false);
            if (virtualMachine == null)
            {
                Logger.WriteLogLine("Error getting target vm");
                // A missing VM returns -1 here instead of an ErrorCodes value.
                errorCode = -1;
                return errorCode;
            }

            // The change itself is done by SetCpuCount, and its code is passed back unchanged.
            return SetCpuCount(virtualMachine, strCpuCount, gbvars);
        }

        /// <summary>
        /// Adjust CPU count
        /// </summary>
        public static int SetCpuCount(ManagementObject virtualMachine, UInt64 strCpuCount, GlobalVars gbVars)
        {
            Logger.WriteLogLine(string.Format("SetCpuCount to {0}", strCpuCount));
            // The processor setting is reached from the VM's settings object through GetRelated.
            // Only its first entry is edited.
            using (ManagementObjectCollection processorSettings = Utility.GetVirtualMachineSettings(virtualMachine).GetRelated("Msvm_ProcessorSettingData"))
            {
                ManagementObject processorData = Utility.GetFirstObjectFromCollection(processorSettings, false);
                ManagementBaseObject inParams = null;
                ManagementBaseObject outParams = null;
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    // The count goes into VirtualQuantity as a UInt64. For example, 4 asks for
                    // four virtual processors. The V2 branch writes the same field and differs
                    // only in the method it invokes.
                    processorData["VirtualQuantity"] = strCpuCount;
                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");
                    inParams["ComputerSystem"] = virtualMachine.Path.Path;
                    inParams["ResourcesettingData"] = new string[] { processorData.GetText(TextFormat.CimDtd20) };
                    outParams = gbVars.m_virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", inParams, null);
                }

                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    processorData["VirtualQuantity"] = strCpuCount;
                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings");
                    inParams["ResourceSettings"] = new string[] { processorData.GetText(TextFormat.CimDtd20) };
                    outParams = gbVars.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", inParams, null);
                }
                // A rejected count or a failed job returns ErrorSetVmCpu.
                if ((UInt32)outParams["ReturnValue"] == ReturnCode.Started ? !Utility.JobCompleted(outParams, gbVars.m_MngScope) : (UInt32)outParams["ReturnValue"] != 0)
                {
                    // When the job path fails, the logged code is 4096, because outParams still
                    // holds the start result and not the job's outcome.
                    Logger.WriteLogLine(string.Format("Error setting CPU count, code {0}", outParams["ReturnValue"]));
                    return ErrorCodes.ErrorSetVmCpu;
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds the serialized text for a new physical disk drive setting. It creates an empty
        /// Msvm_ResourceAllocationSettingData instance in the scope and sets ResourceType 22 and
        /// the subtype for the WMI version. It puts the controller path in Parent and the host disk
        /// path as the only HostResource entry. The channel string goes into Address for V1 and
        /// AddressOnParent for V2, so unit 1 becomes "1". Only the CimDtd20 text is returned, which
        /// lets the class and the instance be disposed before returning.
        /// </summary>
        private static string GetPhysicalDiskSettings(ManagementScope scope, string strPDisk, string strPControll, string strChannel, Hypvmng.GlobalVars gbDiskVars)
        {
            ManagementPath path = new ManagementPath(Convert.ToString("Msvm_ResourceAllocationSettingData"));
            ManagementClass ethernetSettingsClass = new ManagementClass(scope, path, null);
            ManagementObject phydisksettingdata = ethernetSettingsClass.CreateInstance();
            string[] hostResource = new string[] { strPDisk };

            phydisksettingdata["ResourceType"] = (ushort)22;
            if (wmiSystemClassV1 == gbDiskVars.wmiType)
            {
                phydisksettingdata["ResourceSubType"] = "Microsoft Physical Disk Drive";
                phydisksettingdata["Address"] = strChannel;
            }

            if (wmiSystemClassV2 == gbDiskVars.wmiType)
            {
                phydisksettingdata["ResourceSubType"] = "Microsoft:Hyper-V:Physical Disk Drive";
                phydisksettingdata["AddressOnParent"] = strChannel;
            }

            phydisksettingdata["Parent"] = strPControll;
            phydisksettingdata["HostResource"] = hostResource;

            string strSettings = phydisksettingdata.GetText(TextFormat.CimDtd20);

            ethernetSettingsClass.Dispose();
            phydisksettingdata.Dispose();

            return strSettings;
        }

        /// <summary>
        /// Adds a virtual disk (a '.vhd' file on the host's filesystem)
        /// to a virtual controller (IDE0, IDE1, SCSI0, SCSI1, etc.)
        /// at a unit number. Unit numbers only make sense on IDE and SCSI
        /// devices, I think.
        /// strContoller in such format: 'IDE 0'
        /// </summary>

        public static int AttachVirtualDisk(string inStrVmName, string inStrIdGuid, string strVirtualDiskFile, 
            string strContoller, int nControllerUnitNum)
        {
            Logger.WriteLogLine("AddVirtualDisk");
            Logger.WriteLogLine(string.Format("Disk: {0}, Controller: {1}, Unit: {2}", strVirtualDiskFile, strContoller, nControllerUnitNum));
            ManagementObject controller = null;
            ManagementBaseObject outParams = null;
            ManagementObject verifiedVhdObject = null;
            ManagementBaseObject inParams = null;
            ManagementObject virtualMachine = null;
            ManagementObject servicesettings = null;
            int errorCode;
            // This entry point opens its session with empty machine and credential strings, and
            // later finds it under the empty name.
            errorCode = SessionManager.BeginNewSession("", "", "", "");
            // The shared bWriteLog flag is cleared on every call, before the session result is
            // checked.
            bWriteLog = false;
            if (errorCode > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == errorCode)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == errorCode)
                {
                    errorCode = 0;
                }
                else
                {
                    return errorCode;
                }                
            }

            GlobalVars gbVars = SessionManager.FindSession("");
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            virtualMachine = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid, false);
            // From here on, failures jump to Cleanup. There the WMI objects gathered so far are
            // disposed and the closing log line is written.
            if (virtualMachine == null)
            {
                errorCode = ErrorCodes.ErrorFindVm;
                goto Cleanup;
            }

            // The controller number is handed to the lookup helpers as a string. For example,
            // "SCSI 2" gives "2". Names are matched ignoring case, so "scsi 2" also matches, but
            // the single space must be there.
            string strCtrlParentPath = "";

            // Find the IDE/SCSI Controller
            // 0
            if (strContoller.Equals("IDE 0", StringComparison.InvariantCultureIgnoreCase))
            {
                // IDE controllers are looked up from the VM object with resource type 5 and the
                // subtype for the WMI version.
                Logger.WriteLogLine("FIND IDE 0");
                strCtrlParentPath = "0";
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft Emulated IDE Controller", "", strCtrlParentPath, true);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft:Hyper-V:Emulated IDE Controller", "", strCtrlParentPath, true);
                }
            }
            // 1
            else if (strContoller.Equals("IDE 1", StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.WriteLogLine("FIND IDE 1");
                strCtrlParentPath = "1";
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft Emulated IDE Controller", "", strCtrlParentPath, true);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft:Hyper-V:Emulated IDE Controller", "", strCtrlParentPath, true);
                }
            }
            // 0
            else if (strContoller.Equals("SCSI 0", StringComparison.InvariantCultureIgnoreCase))
            {
                // SCSI controllers are looked up from the VM settings object with resource type 6
                // through GetResourceAllocationsettingDataMsd. servicesettings is kept so that
                // Cleanup can dispose it.
                servicesettings = Utility.GetVirtualMachineSettings(virtualMachine);
                Logger.WriteLogLine("FIND SCSI 0");
                strCtrlParentPath = "0";

                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft:Hyper-V:Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
            }
            // 1
            else if (strContoller.Equals("SCSI 1", StringComparison.InvariantCultureIgnoreCase))
            {
                servicesettings = Utility.GetVirtualMachineSettings(virtualMachine);
                Logger.WriteLogLine("FIND SCSI 1");
                strCtrlParentPath = "1";

                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft:Hyper-V:Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
            }
            // 2
            else if (strContoller.Equals("SCSI 2", StringComparison.InvariantCultureIgnoreCase))
            {
                servicesettings = Utility.GetVirtualMachineSettings(virtualMachine);
                Logger.WriteLogLine("FIND SCSI 2");
                strCtrlParentPath = "2";

                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft:Hyper-V:Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
            }
            // 3
            else if (strContoller.Equals("SCSI 3", StringComparison.InvariantCultureIgnoreCase))
            {
                servicesettings = Utility.GetVirtualMachineSettings(virtualMachine);
                Logger.WriteLogLine("FIND SCSI 3");
                strCtrlParentPath = "3";

                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingDataMsd(servicesettings,
                        6, "Microsoft:Hyper-V:Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);
                }
            }
            else
            {
                // Any other controller string, such as "IDE 2" or "SCSI 4", ends here with
                // ErrorGetContoller.
                Logger.WriteLogLine("NO Controller set");
                errorCode = ErrorCodes.ErrorGetContoller;
                goto Cleanup;
            }
            
            if (controller == null)
            {
                // A valid name whose controller does not exist on this VM ends with the same
                // ErrorGetContoller.
                Logger.WriteLogLine("No Controller found");
                errorCode = ErrorCodes.ErrorGetContoller;
                goto Cleanup;
            }

            //
            // Step 1: add disk settings with "Add..."
            //

            if (wmiSystemClassV1 == gbVars.wmiType)
            {
                // sinnvoller name waere hier "AddVirtualSystemResourceSettings"
                Logger.WriteLogLine("Prepare AddVirtualSystemResources");
                // Step 1 adds a synthetic disk drive of type 22 under the controller, with an
                // empty file argument and the unit number as address. For example,
                // nControllerUnitNum 1 gives "1".
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                inParams["ResourcesettingData"] = new string[] {
                    GetDiskSettings(gbVars.m_MngScope, 22, "Microsoft Synthetic Disk Drive",
                    "", controller.Path.Path, string.Format("{0}", nControllerUnitNum), gbVars, false) };
                inParams["TargetSystem"] = virtualMachine.Path.Path;
                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
            }
            if (wmiSystemClassV2 == gbVars.wmiType)
            {
                Logger.WriteLogLine("Prepare AddResourceSettings");
                // The VM settings path is what AddResourceSettings receives as
                // AffectedConfiguration, so it is fetched here for both controller kinds.
                servicesettings = Utility.GetVirtualMachineSettings(virtualMachine);

                // sinnvoller name waere hier "AddVirtualSystemResourceSettings"
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                Logger.WriteLogLine("Setting up DiskSynthetic2, " + controller.Path.Path);
                inParams["ResourceSettings"] = new string[] {
                    GetDiskSettings(gbVars.m_MngScope, 22, "Microsoft:Hyper-V:Synthetic Disk Drive",
                    "", controller.Path.Path, string.Format("{0}", nControllerUnitNum), gbVars, false) }; //controller
                inParams["AffectedConfiguration"] = servicesettings.Path.Path;
                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
            }

            // The new drive's path is read once the call has succeeded, at once (0) or through its
            // job (4096). If it failed, step 2 is skipped.
            if ((UInt32)(outParams["ReturnValue"]) == ReturnCode.Started)
            {
                if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                {
                    errorCode = ErrorCodes.ErrorSetPhyDisk;
                }
            }
            else if ((UInt32)(outParams["ReturnValue"]) != 0)
            {
                errorCode = ErrorCodes.ErrorSetPhyDisk;
            }
            if (0 == errorCode)
            {
                // After a successful step 1, outParams holds the path of the created drive: in
                // NewResources for V1 and in ResultingResourceSettings for V2. Only the first
                // entry is used because a single setting was added.
                PropertyDataCollection pdc = outParams.Properties;

                System.Console.WriteLine("---------------------------------------");
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    verifiedVhdObject = new ManagementObject(((string[])outParams["NewResources"])[0]);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    verifiedVhdObject = new System.Management.ManagementObject(((string[])outParams["ResultingResourceSettings"])[0]);
                }
            }

            //
            // Step 2: If we're actually inserting a .vhd file, modify the settings (again)
            //

            if (0 == errorCode && strVirtualDiskFile.Length > 0)
            {
                // Step 1's inParams is disposed here because the variable is reassigned below, and
                // Cleanup disposes only the last object it holds.
                if (inParams != null)
                    inParams.Dispose();

                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                    // Step 2 adds a virtual hard disk setting of type 21. Its parent is the drive
                    // created in step 1 and its file is strVirtualDiskFile, and its address
                    // argument is empty.
                    inParams["ResourcesettingData"] = new string[] { GetDiskSettings(gbVars.m_MngScope, 21,
                        "Microsoft Virtual Hard Disk", strVirtualDiskFile, verifiedVhdObject.Path.Path, "", gbVars, true) }; //controller
                    inParams["TargetSystem"] = virtualMachine.Path.Path;
                    outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                }


                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    // An empty strVirtualDiskFile skips this whole step, so only the empty drive
                    // is attached and the method returns 0.
                    Logger.WriteLogLine("Setting up AddResourceSettings, " + strVirtualDiskFile);

                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                    inParams["ResourceSettings"] = new string[] { GetDiskSettings(gbVars.m_MngScope,
                        21, "Microsoft:Hyper-V:Virtual Hard Disk",
                        strVirtualDiskFile, verifiedVhdObject.Path.Path, "", gbVars, true) }; //controller
                    // Like step 1, this step passes the settings path as AffectedConfiguration.
                    inParams["AffectedConfiguration"] = servicesettings.Path.Path;
                    outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                }


                // The check is the same as in step 1. If the insert fails, the drive from step 1
                // stays attached and the method returns ErrorSetPhyDisk.
                if ((UInt32)(outParams["ReturnValue"]) == ReturnCode.Started)
                {
                    if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                    {
                        errorCode = ErrorCodes.ErrorSetPhyDisk;
                    }
                }
                else if ((UInt32)(outParams["ReturnValue"]) != 0)
                {
                    errorCode = ErrorCodes.ErrorSetPhyDisk;
                }
            }

        // Every path after session setup reaches this label. The null checks skip objects that
        // were never assigned on the way here.
        Cleanup:
            if (inParams != null)
                inParams.Dispose();
            if (virtualMachine != null)
                virtualMachine.Dispose();
            if (controller != null)
                controller.Dispose();
            if (verifiedVhdObject != null)
                verifiedVhdObject.Dispose();
            if (servicesettings != null)
                servicesettings.Dispose();
            if (outParams != null)
                outParams.Dispose();
            // The log line records the final code, which is 0 on success.
            Logger.WriteLogLine(string.Format("Finish AddVirtualDisk [{0}]", errorCode));
            return errorCode;
        }

        /// <summary>
        /// Attachs a physical disk (an actual physical disk on the host) to a virtual controller (IDE0, IDE1, SCSI0, SCSI1, etc.)
        /// at a unit number (the unit numbers only make sense on IDE and SCSI devices, I think).
        ///
        /// Before using this function, the required physical disk needs to be brought Offline.
        /// </summary>
        public static int AttachPhysicalDisk(string inStrVmName, string inStrIdGuid, int nPhyHardDiskNum, string strContoller, int nControllerUnitNum,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            Logger.WriteLogLine("AttachPhysicalDisk start");
            Logger.WriteLogLine(string.Format("target disk {0}", nPhyHardDiskNum));

            ManagementObject controller = null;
            ManagementBaseObject outParams = null;
            ManagementObject phyHdObject = null;
            ManagementBaseObject inParams = null;
            ManagementObject virtualMachine = null;
            int errorCode = 0;

            GlobalVars gbVars = new GlobalVars();

            // This method builds its own GlobalVars through GetManageObjectAndScope on the target
            // machine. It does not use SessionManager.
            errorCode = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gbVars, false);

            // Only a positive code stops here. On success, gbVars has been filled through the ref
            // argument.
            if (errorCode > 0)
            {
                return errorCode;
            }

            virtualMachine = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid, true);
            if (virtualMachine == null)
            {
                errorCode = ErrorCodes.ErrorFindVm;
                goto Cleanup;
            }

            // Find the IDE/SCSI Controller
            string strCtrlParentPath = "";
            // Only "IDE 0", "IDE 1" and "SCSI 0" are accepted here. The SCSI controller is looked
            // up from the VM with GetResourceAllocationsettingData rather than from the settings
            // object.
            if (strContoller.Equals("IDE 0", StringComparison.InvariantCultureIgnoreCase))
            {
                strCtrlParentPath = "0";
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft Emulated IDE Controller", "", strCtrlParentPath, true);

                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft:Hyper-V:Emulated IDE Controller", "", strCtrlParentPath, true);

                }
            }
            else if (strContoller.Equals("IDE 1", StringComparison.InvariantCultureIgnoreCase))
            {
                strCtrlParentPath = "1";
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft Emulated IDE Controller", "", strCtrlParentPath, true);

                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        5, "Microsoft:Hyper-V:Emulated IDE Controller", "", strCtrlParentPath, true);

                }
            }
            else if (strContoller.Equals("SCSI 0", StringComparison.InvariantCultureIgnoreCase))
            {
                strCtrlParentPath = "0";
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        6, "Microsoft Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);

                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    controller = Utility.GetResourceAllocationsettingData(virtualMachine,
                        6, "Microsoft:Hyper-V:Synthetic SCSI Controller",
                        "", strCtrlParentPath, false);

                }
            }

            else
            {
                // Any other controller name ends with ErrorGetContoller, as does a known name
                // whose controller is missing.
                errorCode = ErrorCodes.ErrorGetContoller;
                goto Cleanup;
            }

            if (controller == null)
            {
                errorCode = ErrorCodes.ErrorGetContoller;
                goto Cleanup;
            }

            //
            // Step 1: add disk settings with "Add..."
            //          
            if (1000 != nPhyHardDiskNum)
            {
                // Any nPhyHardDiskNum other than 1000 must match a host disk found by
                // Utility.GetSystemDisk, or the method ends with ErrorGetPhyDisk.
                phyHdObject = Utility.GetSystemDisk(nPhyHardDiskNum, gbVars.m_MngScope);
                if (phyHdObject == null)
                {
                    errorCode = ErrorCodes.ErrorGetPhyDisk;
                    goto Cleanup;
                }
            }


            if (wmiSystemClassV1 == gbVars.wmiType)
            {
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                // The value 1000 builds a GetOpticalDrive setting with an empty first argument on
                // the controller at the given unit. Any other value builds a
                // GetPhysicalDiskSettings text from the host disk's WMI path.
                if (1000 == nPhyHardDiskNum)
                    inParams["ResourcesettingData"] = new string[] { GetOpticalDrive(gbVars.m_MngScope, "",
                        controller.Path.Path, string.Format("{0}", nControllerUnitNum), gbVars) };
                else
                    inParams["ResourcesettingData"] = new string[] { GetPhysicalDiskSettings(gbVars.m_MngScope, phyHdObject.Path.Path, 
                        controller.Path.Path, string.Format("{0}", nControllerUnitNum), gbVars) };

                inParams["TargetSystem"] = virtualMachine.Path.Path;
                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
            }
            if (wmiSystemClassV2 == gbVars.wmiType)
            {
                // V2 needs the VM settings path as AffectedConfiguration.
                System.Management.ManagementObject serviceSetting = Utility.GetVirtualMachineSettings(virtualMachine);

                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                if (1000 == nPhyHardDiskNum)
                    inParams["ResourceSettings"] = new string[] { GetOpticalDrive(gbVars.m_MngScope, "", 
                        controller.Path.Path, string.Format("{0}", nControllerUnitNum), gbVars) };
                else
                    inParams["ResourceSettings"] = new string[] { GetPhysicalDiskSettings(gbVars.m_MngScope, phyHdObject.Path.Path, 
                        controller.Path.Path, string.Format("{0}", nControllerUnitNum), gbVars) };

                inParams["AffectedConfiguration"] = serviceSetting.Path.Path;
                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
            }

            // A failed add or job sets ErrorSetPhyDisk and also shows a Windows Forms message box,
            // which blocks the call until it is dismissed.
            if ((UInt32)(outParams["ReturnValue"]) == ReturnCode.Started)
            {
                if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                {
                    errorCode = ErrorCodes.ErrorSetPhyDisk;
                    System.Windows.Forms.MessageBox.Show("error");
                }
            }
            else if ((UInt32)(outParams["ReturnValue"]) != 0)
            {
                errorCode = ErrorCodes.ErrorSetPhyDisk;
                System.Windows.Forms.MessageBox.Show("error");
            }

            Logger.WriteLogLine("AttachPhysicalDisk End");

        // Failures after the scope has been built jump here. The objects are disposed explicitly
        // instead of through using blocks.
        Cleanup:
            if (inParams != null)
                inParams.Dispose();
            if (virtualMachine != null)
                virtualMachine.Dispose();
            if (phyHdObject != null)
                phyHdObject.Dispose();
            if (controller != null)
                controller.Dispose();
            if (virtualMachine != null)
                virtualMachine.Dispose();

            return errorCode;
        }

        /// <summary>
        /// Performs an operation on a physical disk of the host:
        /// 0 puts it Offline (needed before attaching it to a virtual machine),
        /// 1 puts it back Online, 2 clears it, 3 initializes it and
        /// 4 clears its read-only attribute.
        /// Returns error code 34 if the operation fails with an exception.
        /// </summary>
        public static int PhysicalDiskOperation(int nOperation, int nPhyDiskNum, 
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            Logger.WriteLogLine("PhysicalDiskOperation Start");
            Logger.WriteLogLine(string.Format("Operation: {0}, PhyDiskNum: {1}", nOperation, nPhyDiskNum));
            int errorCode;
            // The session handling is the same as in VmSetCpuCount: an existing session counts as
            // success and ErrorGetHypervApi becomes ErrorConnection.
            errorCode = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);
            if (errorCode > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == errorCode)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == errorCode)
                {
                    errorCode = 0;
                }
                else
                {
                    return errorCode;
                }
            }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            try
            {
                string strQuery = "";

                strQuery = "select * from MSFT_Disk";
                // Host disks are listed through MSFT_Disk in the session's storage scope,
                // m_StorageScope, not in the virtualization scope used elsewhere in this code.
                ManagementObjectSearcher disksearcher = new ManagementObjectSearcher(gbVars.m_StorageScope, new ObjectQuery(strQuery));
                ManagementObjectCollection disks = disksearcher.Get();

                ManagementBaseObject inParams = null;

                foreach (ManagementObject disk in disks)
                {
                    PropertyDataCollection ppp2 = disk.Properties;

                    // Number is read as UInt32 and widened before the compare, so disk 2 matches
                    // nPhyDiskNum 2 and a negative nPhyDiskNum matches no disk.
                    if ((long)(UInt32)disk["Number"] == nPhyDiskNum)
                    {
                        try
                        {
                            ManagementPath diskpath = new ManagementPath("MSFT_Disk");
                            ManagementClass diskClass = new ManagementClass(gbVars.m_StorageScope, diskpath, null);

                            Logger.WriteLogLine("Target physical disk found.");

                            string methodstr = "";
                            // Each case names the MSFT_Disk method and fills its parameters. Clear
                            // removes data and OEM partitions without zeroing the whole disk, and
                            // SetAttributes only clears IsReadOnly.
                            switch (nOperation)
                            {
                                case 0: //put offline
                                    Logger.WriteLogLine("Setting up operation -offline-.");
                                    inParams = disk.GetMethodParameters("Offline");
                                    methodstr = "Offline";
                                    break;
                                case 1: //put online
                                    Logger.WriteLogLine("Setting up operation -online-.");
                                    inParams = disk.GetMethodParameters("Online");
                                    methodstr = "Online";
                                    break;
                                case 2: //Clear
                                    Logger.WriteLogLine("Setting up operation -clear-.");
                                    inParams = disk.GetMethodParameters("Clear");
                                    inParams["RemoveData"] = true;
                                    inParams["RemoveOEM"] = true;
                                    inParams["ZeroOutEntireDisk"] = false;
                                    methodstr = "Clear";
                                    break;
                                case 3: //Initialize
                                    Logger.WriteLogLine("Setting up operation -initialize-.");
                                    inParams = disk.GetMethodParameters("Initialize");
                                    inParams["PartitionStyle"] = 1;
                                    methodstr = "Initialize";
                                    break;
                                case 4: //SetAttributes
                                    Logger.WriteLogLine("Setting up operation -SetAttributes-.");
                                    inParams = disk.GetMethodParameters("SetAttributes");
                                    inParams["IsReadOnly"] = false;
                                    methodstr = "SetAttributes";
                                    break;
                            }
                            // The storage method's ReturnValue becomes the result, so a non-zero
                            // storage code reaches the caller unchanged and 0 means success. The
                            // first disk with a matching number ends the method.
                            errorCode = Convert.ToInt32(
                                disk.InvokeMethod(methodstr, inParams, null).Properties["ReturnValue"].Value.ToString()
                                                );

                            if (errorCode != 0) //Error Identitfied
                                Logger.WriteLogLine(string.Format("PhysicalDiskOperation Error - Method {1} ReturnValue: {0}", errorCode, methodstr));


                            Logger.WriteLogLine("PhysicalDiskOperation End");
                            return errorCode;
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLogLine("**Exception occured :" + ex.ToString());
                            // An exception on the matching disk is logged and recorded as
                            // ErrorCompleteDiskOperation, and the loop goes on over the remaining
                            // disks.
                            errorCode = ErrorCodes.ErrorCompleteDiskOperation;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine("**Exception occured :" + ex.ToString());
                // An exception while querying the disks is logged and recorded as
                // ErrorCompleteDiskOperation.
                errorCode = ErrorCodes.ErrorCompleteDiskOperation;
            }
            Logger.WriteLogLine("PhysicalDiskOperation End");
            return errorCode;
        }


        /// <summary>
        /// Returns the ElementName of each switch that GetEthernetSwitchs finds for the session's
        /// host. The out list is assigned before the session step, so a caller gets an empty list
        /// whenever the method returns early with an error code.
        /// </summary>
        public static int GetEthernetSwitchList(out List<string> lstNetWorkSwitch, string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            Logger.WriteLogLine("GetEthernetSwitchList Start");
            int errorCode;
            List<string> lstSwitch = new List<string>();
            lstNetWorkSwitch = lstSwitch;
            ManagementObjectCollection switches;
            //check for authenticated user connection
            errorCode = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword);
            if (errorCode > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == errorCode)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == errorCode)
                {
                    errorCode = 0;
                }
                else
                {
                    return errorCode;
                }
            }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            // The switch query uses the session found above. The names are added in the order the
            // collection yields them.
            switches = GetEthernetSwitchs(gbVars);
            foreach (ManagementObject pvSwitch in switches)
            {
                lstSwitch.Add(pvSwitch["ElementName"].ToString());
            }
            lstNetWorkSwitch = lstSwitch;

            Logger.WriteLogLine("GetEthernetSwitchList End");
            return errorCode;
        }
    }
}
