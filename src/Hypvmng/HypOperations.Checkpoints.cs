/*
 * Manages Hyper-V checkpoints over WMI: it lists guest machines, lists a machine's checkpoints
 * with their disks plus an entry for the current state, finds and destroys one checkpoint, and
 * imports a machine from a definition. Each public method first gets a GlobalVars connection,
 * either built fresh through GetManageObjectAndScope or reused through SessionManager by target
 * machine name. It then looks up the machine through Utility and branches on gblVar.wmiType
 * between the two WMI class families. Calls that return ReturnCode.Started are awaited through
 * Utility.JobCompleted. Every method returns an ErrorCodes value, where zero means success.
 * VmDeleteCheckpoint finds its target through GetCheckPointObject, and VmGetCheckpoints reads disk
 * sizes through GetHDDSize.
 */
namespace Hypvmng
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Xml;
    using System.Xml.XPath;

    /// <summary> Class implementing all operations available in HypVmngX64.</summary>
    public partial class HypOperations
    {
        /// <summary>Destroys the virtual hard disk snapshot for the specified checkpoint of the specified virtual machine.</summary>
        /// <param name="inStrVmName">Name of the virtual machine in question.</param>
        /// <param name="inStrIdGuid">UUID of the virtual machine in question.</param>
        /// <param name="strChekpointUUIID">UUID of the virtual hard disk snapshot for the specified checkpoint in question.</param>
        /// <param name="strTargetMachine">Target hypervisor machine.</param>
        /// <param name="strDomain">Domain.</param>
        /// <param name="strUsername">User name.</param>
        /// <param name="strPassword">Password.</param>
        /// <returns>zero for success other than zero for failure. The error messages can be found in the readme file.</returns>
        public static int VmDeleteCheckpoint(string inStrVmName, string inStrIdGuid, string strChekpointUUIID, string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {

            // The user name and domain are split once here, and the split values are later passed
            // to GetCheckPointObject, which hands its credentials to BeginNewSession as given
            // without splitting them again.
            SplitAuthInfo(ref strUsername, ref strDomain);
        
            int result = 0;

            ManagementBaseObject outParams = null;
            ManagementBaseObject inParams = null;
            GlobalVars gblVar = new GlobalVars();

            // The connection is built into a local GlobalVars instead of being looked up in
            // SessionManager. Only a positive code counts as failure, so a zero or negative value
            // flows on into result.
            result = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gblVar, false);
            if(0 < result)
            {
                return result;
            }

            // The machine is matched by name and GUID within the connection's scope. When none is
            // found, the result is ErrorFindVm and no WMI delete call is made, but the disposal
            // block at the end still runs.
            ManagementObject vmObj = Utility.GetTargetComputer(inStrVmName, gblVar.m_MngScope, inStrIdGuid, false);

            if (null == vmObj)
            {
                result = ErrorCodes.ErrorFindVm;
            }
            else
            {
                ManagementObjectCollection snapShotCollection;
                Utility.GetVirtualSystemSnapshot(vmObj, strChekpointUUIID, out snapShotCollection, false, gblVar.wmiType);
                System.Management.ManagementObject checkPointObject = null;
                // GetCheckPointObject opens or reuses a SessionManager session for the same target
                // and matches the UUID against each snapshot's InstanceID. When nothing matches,
                // it returns 0 with a null object, which is why a null check follows.
                result = GetCheckPointObject(inStrVmName, inStrIdGuid, strChekpointUUIID, strTargetMachine, strDomain, strUsername, strPassword, out checkPointObject);
                // A zero or negative code from the lookup is treated as success, the same as the
                // connection check above.
                if (0 >= result)
                {
                    if (null == checkPointObject)
                    {
                        result = ErrorCodes.ErrorGetCheckpoint;
                    }
                    else
                    {
                        // The first class family removes the snapshot through the virtual system
                        // management service. The second destroys it through the separate snapshot
                        // service. Both take the checkpoint's WMI object path as a string.
                        if (wmiSystemClassV1 == gblVar.wmiType)
                        {
                            inParams = gblVar.m_virtualSystemService.GetMethodParameters("RemoveVirtualSystemSnapshot");
                            inParams["SnapshotSettingData"] = checkPointObject.Path.Path;
                            outParams = gblVar.m_virtualSystemService.InvokeMethod("RemoveVirtualSystemSnapshot", inParams, null);
                        }

                        if (wmiSystemClassV2 == gblVar.wmiType)
                        {
                            inParams = gblVar.m_virtualSystemSnapshotService.GetMethodParameters("DestroySnapshot");
                            inParams["AffectedSnapshot"] = checkPointObject.Path.Path;
                            outParams = gblVar.m_virtualSystemSnapshotService.InvokeMethod("DestroySnapshot", inParams, null);
                        }

                        // 4096 means the request started an asynchronous job, so completion is
                        // awaited. A failed delete sets ErrorDeleteCheckpoint.
                        if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
                        {
                            // JobCompleted follows the job referenced in outParams until it ends.
                            // A false result marks the delete as failed even though the call
                            // itself was accepted.
                            if (Utility.JobCompleted(outParams, gblVar.m_MngScope) == false)
                            {
                                Console.WriteLine("Failed to delete checkpoint");
                                result = ErrorCodes.ErrorDeleteCheckpoint;
                            }
                        }
                        else if ((uint)0 == (uint)outParams["ReturnValue"])
                        {
                            Console.WriteLine("checkpoint was deleted successfully.");
                        }
                        else
                        {
                            Console.WriteLine("delete virtual checkpoint snapshot failed with error {0}", outParams["ReturnValue"]);
                            result = ErrorCodes.ErrorDeleteCheckpoint;
                        }
                    }
                }
            }

            // Cleanup runs on every path past the connection step, including when the machine or
            // the checkpoint was not found. Only the objects created in this method are disposed
            // here.
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (outParams != null)
            {
                outParams.Dispose();
            }
            if (vmObj != null)
            {
                vmObj.Dispose();
            }
            return result;
        }


        /// <summary>Gets all guest machines running in the specified hypervisor.</summary>
        /// <param name="strTargetMachine">Target hypervisor machine.</param>
        /// <param name="strDomain">Domain.</param>
        /// <param name="strUsername">User name.</param>
        /// <param name="strPassword">Password.</param>
        /// <param name="lstGuestInfo">The informaion object for the virtual machine.</param>
        /// <returns>zero for success other than zero for failure. The error messages can be found in the readme file.</returns>
        public static int VmGetGuestMachinesStc(string strTargetMachine, string strDomain, string strUsername, string strPassword, ref List<VmGuestInfo> lstGuestInfo)
        {
            // A static entry point that creates an instance and forwards every argument unchanged.
            // The caller's list is filled in place through the ref parameter.
            HypOperations HypOps = new HypOperations();
            return HypOps.VmGetGuestMachines( strTargetMachine,  strDomain,  strUsername,  strPassword, ref lstGuestInfo);
        }

        /// <summary>
        /// Builds one VmGuestInfo per machine found on the host and appends it to lstGuestInfo. The
        /// list is never cleared, so a list passed in with entries keeps them and new entries
        /// follow after them.
        /// </summary>
        public int VmGetGuestMachines(string strTargetMachine, string strDomain, string strUsername, string strPassword, ref List<VmGuestInfo> lstGuestInfo)
        {
 
            Logger.WriteLogLine("Enter HypOperations:VmGetGuestMachines");

            SplitAuthInfo(ref strUsername, ref strDomain);
            int result = 0;

            // Only a positive code is an error. A missing Hyper-V API is reported as a connection
            // error, and an existing session for the target is reused by resetting result to 0.
            result = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (result > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == result)
                {
                    return ErrorCodes.ErrorConnection;
                }
                if ( ErrorCodes.ErrorSessionAlreadyExists == result)
                {
                    result = 0;
                }
                else
                {
                    return result;
                }
            }

            // The session is looked up by target machine name alone. The credentials take no part
            // in this lookup.
            GlobalVars gblVar = SessionManager.FindSession(strTargetMachine);
            if ( null == gblVar)
            {
                return ErrorCodes.ErrorConnection;
            }

            // A null collection returns ErrorFindZeroVm. An empty collection skips the loop and
            // returns 0 with nothing added to the list.
            ManagementObjectCollection vmObj = Utility.GetAllComputers(gblVar.m_MngScope);

            if (null == vmObj)
            {
                result = ErrorCodes.ErrorFindZeroVm;
                return result;
            }

            foreach (ManagementObject mo in vmObj)
            {

                // The outer try covers reading the machine's name and UUID. If either read throws,
                // the guest is not added to the list.
                try
                {
                    Logger.WriteLogLine("Get guest information for " + mo.ToString());

                    VmGuestInfo guestInfo = new VmGuestInfo();

                    guestInfo.lstMacAddress = new List<string>();

                    // ElementName is stored as the display name and Name as the UUID. The UUID's
                    // length decides below whether extended information is read.
                    guestInfo.strGuestName = mo["ElementName"].ToString();
                    guestInfo.strGuestUUID = mo["Name"].ToString();

                    // default values
                    guestInfo.strCpuLimit = "";
                    // Every string field starts empty so that fields GetVmInformationExt leaves
                    // unset are logged and returned as "" rather than null.
                    guestInfo.strCpuReservation = "";
                    guestInfo.strCpuSocketCount = "";
                    guestInfo.strCpuThreadsEnabled = "";
                    guestInfo.strCpuVirtualQuantity = "";
                    guestInfo.strCpuWeight = "";
                    guestInfo.strFullyQualifiedDomainName = "";
                    guestInfo.strGuestNotes = "";
                    guestInfo.strGuestOsName = "";
                    guestInfo.strGuestOSVersion = "";
                    guestInfo.strMemDynamicMemoryEnabled = "";
                    guestInfo.strMemTargetMemoryBuffer = "";
                    guestInfo.strMemVirtualQuantity = "";
                    guestInfo.strMemWeight = "";
	                guestInfo.strMemLimit = "";	
                    guestInfo.strNetworkAddressIPv4 = "";
                    guestInfo.strNetworkAddressIPv6 = "";
                    guestInfo.strVmGeneration = "";

                    try
                    {
                        // The machine's setting data supplies the generation string from
                        // VirtualSystemSubType. BIOSSerialNumber is only written to the log.
                        ManagementObject settingData = Utility.GetVirtualMachineSettings(mo);
                        Logger.WriteLogLine("BIOSSerialNumber:" + settingData["BIOSSerialNumber"]);
                        guestInfo.strVmGeneration = settingData["VirtualSystemSubType"].ToString();
                            // network settings
                        foreach (ManagementObject netSetData in settingData.GetRelated("Msvm_SyntheticEthernetPortSettingData",
                        "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
                        {
                            // One MAC address is added for each synthetic Ethernet port setting,
                            // in the order WMI returns them. No other adapter class is queried.
                            string strTmpMac = ((ManagementObject)netSetData)["Address"].ToString();
                            guestInfo.lstMacAddress.Add(strTmpMac);
                        }// end foreach

                        Logger.WriteLogLine("strGuestName:" + guestInfo.strGuestName);
                        Logger.WriteLogLine("strGuestUUID:" + guestInfo.strGuestUUID);

                        // Extended CPU, memory, OS and network details are read only when the UUID
                        // is at least 36 characters long. Shorter UUIDs keep the empty defaults.
                        if (guestInfo.strGuestUUID.Length >= 36 )
                        {
                            // An earlier 16 from another guest is kept.
                            int nExtResult = GetVmInformationExt(ref guestInfo, mo);
                            if (0 == result)
                                result = nExtResult;

                            Logger.WriteLogLine("strCpuLimit:" + guestInfo.strCpuLimit);
                            Logger.WriteLogLine("strCpuReservation:" + guestInfo.strCpuReservation);
                            Logger.WriteLogLine("strCpuSocketCount:" + guestInfo.strCpuSocketCount);
                            Logger.WriteLogLine("strCpuThreadsEnabled:" + guestInfo.strCpuThreadsEnabled);
                            Logger.WriteLogLine("strCpuVirtualQuantity:" + guestInfo.strCpuVirtualQuantity);
                            Logger.WriteLogLine("strCpuWeight:" + guestInfo.strCpuWeight);
                            Logger.WriteLogLine("strFullyQualifiedDomainName:" + guestInfo.strFullyQualifiedDomainName);
                            Logger.WriteLogLine("strGuestName:" + guestInfo.strGuestName);
                            Logger.WriteLogLine("strGuestNotes:" + guestInfo.strGuestNotes);
                            Logger.WriteLogLine("strGuestOsName:" + guestInfo.strGuestOsName);
                            Logger.WriteLogLine("strGuestOSVersion:" + guestInfo.strGuestOSVersion);
                            Logger.WriteLogLine("strGuestUUID:" + guestInfo.strGuestUUID);
                            Logger.WriteLogLine("strMemDynamicMemoryEnabled:" + guestInfo.strMemDynamicMemoryEnabled);
                            Logger.WriteLogLine("strMemTargetMemoryBuffer:" + guestInfo.strMemTargetMemoryBuffer);
                            Logger.WriteLogLine("strMemVirtualQuantity:" + guestInfo.strMemVirtualQuantity);
                            Logger.WriteLogLine("strMemWeight:" + guestInfo.strMemWeight);
                            Logger.WriteLogLine("strMemLimit:" + guestInfo.strMemLimit);
                            Logger.WriteLogLine("strNetworkAddressIPv4:" + guestInfo.strNetworkAddressIPv4);
                            Logger.WriteLogLine("strNetworkAddressIPv6:" + guestInfo.strNetworkAddressIPv6);
                        }


                    }
                    catch (Exception error)
                    {
                        // A failure while reading settings, MAC addresses or extended details is
                        // logged, and the guest is still added with whatever was filled in before
                        // the exception.
                        Logger.WriteLogLine(error.ToString());
                    }

                    // The entry is added after the inner try, so it is added whether or not that
                    // block threw.
                    lstGuestInfo.Add(guestInfo);
                }
                catch (Exception )
                {
                    // The guest is dropped and result is set to ErrorGeneralException, replacing
                    // any earlier code. The loop then continues with the next machine.
                    Logger.WriteLogLine("Something bad happened");
                    result = ErrorCodes.ErrorGeneralException;
                }
            }

            // The logged count includes any entries the caller's list already held before this
            // call.
            Logger.WriteLogLine( string.Format("End HypOperations:VmGetGuestMachines({0} items)", lstGuestInfo.Count));
            return result;
        }

        /// <summary>Gets all checkpoints for the specified virtual machine.</summary>
        /// <param name="strVmName">Name of the virtual machine in question.</param>
        /// <param name="strVMIdGuid">UUID of the virtual machine in question.</param>
        /// <param name="strChekpointUUID">Optional UUID of the checkpoint in question - Just provide an empty string if this parameter should not be used.</param>
        /// <param name="strTargetMachine">Target hypervisor machine.</param>
        /// <param name="strDomain">Domain.</param>
        /// <param name="strUsername">User name.</param>
        /// <param name="strPassword">Password.</param>
        /// <param name="lstCheckPointData">List of checkpoints found on the virtual machine in question.</param>
        /// <returns>zero for success other than zero for failure. The error messages can be found in the readme file.</returns>
        public static int VmGetCheckpoints(string strVmName, string strVMIdGuid,  string strChekpointUUID,  string strTargetMachine, string strDomain, string strUsername, string strPassword, out List<VmCheckPointData> lstCheckPointData)
        {
            Logger.WriteLogLine("Call VmGetCheckpoints");
            SplitAuthInfo(ref strUsername, ref strDomain);

            int result = 0;

            List<VmCheckPointData> lstCheckPoints = new List<VmCheckPointData>();
            // The out parameter points at the working list from the start, so every early return
            // hands back an empty list. At the end it is replaced by a sorted copy.
            lstCheckPointData = lstCheckPoints;
        
            // The session handling matches VmGetGuestMachines: a missing API maps to
            // ErrorConnection, and an existing session is reused.
            result = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (result > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == result)
                {
                    return ErrorCodes.ErrorConnection;
                }
                if (ErrorCodes.ErrorSessionAlreadyExists == result)
                {
                    result = 0;
                }
                else
                {
                    return result;
                }
            }

            GlobalVars gblVar = SessionManager.FindSession(strTargetMachine);
            if (null == gblVar)
            {
                return ErrorCodes.ErrorConnection;
            }

            // When the machine is not found, ErrorFindVm is returned and the out list stays empty.
            ManagementObject vmObj = Utility.GetTargetComputer(strVmName, gblVar.m_MngScope, strVMIdGuid, false);
            if (vmObj == null)
            {
                result = ErrorCodes.ErrorFindVm;
                return result;
            }

            ManagementObjectCollection snapShotCollection = null;
            // An empty UUID filter asks for all of the machine's snapshots, using the class family
            // given by wmiType.
            Utility.GetVirtualSystemSnapshot(vmObj, "", out snapShotCollection, false, gblVar.wmiType);
            // The first settings object linked through Msvm_SettingsDefineState is kept. Its disks
            // describe the current state and are read after the checkpoint loop.
            ManagementObject vmCurrentSetting = Utility.GetFirstObjectFromCollection(vmObj.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, null, null, false, null), false);

            // When the machine GUID given equals the fixed ID that this method assigns to its
            // current-state entry (case-insensitive), the snapshot loop is skipped entirely and
            // only the current-state entry is returned.
            if (!strVMIdGuid.Equals("{f4eb167b-138d-404d-8eb8-b2126813951e}", StringComparison.InvariantCultureIgnoreCase))
            {
                bool bCheckPoint = true;

                foreach (ManagementObject mo in snapShotCollection)
                {
                    // The checkpoint UUID is the 36 characters starting at index 10 of InstanceID.
                    // So a value passed with braces, 38 characters long, never matches. An
                    // InstanceID shorter than 46 characters makes Substring throw, and nothing in
                    // this method catches that.
                    string strSSUUID = mo["InstanceID"].ToString().Substring(10, 36);
                    // An empty strChekpointUUID keeps every checkpoint. Otherwise only the
                    // checkpoint whose extracted UUID is exactly equal keeps its entry, using an
                    // ordinal, case-sensitive comparison.
                    if ( 0 < strChekpointUUID.Length)
                    {
                        if ( strSSUUID == strChekpointUUID)
                        {
                            bCheckPoint = true;
                        }
                        else
                        {
                            bCheckPoint = false;
                        }
                    }
                    else
                    {
                        bCheckPoint = true;
                    }

                    if (bCheckPoint)
                    {
                        Logger.WriteLogLine(string.Format("checkpoint UUID {0}", strSSUUID));
                        List<VmDiskInfo> lstDiskInfo = new List<VmDiskInfo>();

                        VmCheckPointData vmCheckPointData = new VmCheckPointData();
                        vmCheckPointData.strCheckpointName = mo["ElementName"].ToString();
                        vmCheckPointData.strCheckpointID = strSSUUID;
                        // CreationTime is kept as the raw WMI datetime string. It later serves as
                        // the sort key for the whole list.
                        vmCheckPointData.strCheckpointDate = mo["CreationTime"].ToString();

                        if (wmiSystemClassV1 == gblVar.wmiType)
                        {
                            // For the first class family, every related resource allocation
                            // setting is read, and only those whose ResourceSubType names a
                            // virtual hard disk are kept. The disk path is the first element of
                            // Connection.
                            foreach (ManagementObject hdd in mo.GetRelated("Msvm_ResourceAllocationSettingData", "", null, null, null, null, false, null))
                            {
                                try
                                {
                                    if (hdd["ResourceSubType"].ToString() == "Microsoft Virtual Hard Disk")
                                    {
                                        string[] s = (string[])hdd["Connection"];
                                        System.Console.WriteLine(s[0]);
                                        VmDiskInfo vmDiskInfo;
                                        vmDiskInfo.strVirtualDisk = s[0];
                                        vmDiskInfo.strDiskSize = "0";
                                        vmDiskInfo.strInstanceUUID = hdd["InstanceID"].ToString();
                                        // The size comes from GetHDDSize, which returns "0" when
                                        // the WMI call or the XML lookup fails. Such a disk is
                                        // then discarded below.
                                        vmDiskInfo.strDiskSize = GetHDDSize(gblVar, vmDiskInfo.strVirtualDisk, "GetVirtualHardDiskInfo", "Info", false);

                                        try
                                        {
                                            // A disk is kept only if its size parses as a positive
                                            // Int64. For example, "10737418240" is kept, while "0"
                                            // or text that does not parse is logged as discarded.
                                            if (0 >= Int64.Parse(vmDiskInfo.strDiskSize))
                                            {
                                                Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                                // The continue statement leaves the try and catch
                                                // blocks and moves to the next disk of this
                                                // checkpoint.
                                                continue;
                                            }
                                        }
                                        catch
                                        {
                                            Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                            continue;
                                        }
                                        Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                        lstDiskInfo.Add(vmDiskInfo);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception for one disk, such as a missing property or an
                                    // empty Connection array, is logged. That disk is skipped and
                                    // the remaining disks are still read.
                                    Logger.WriteLogLine(ex.ToString());
                                }
                            }
                        }

                        if (wmiSystemClassV2 == gblVar.wmiType)
                        {
                            // For the second class family, storage allocation settings linked
                            // through Msvm_VirtualSystemSettingDataComponent are read. Their first
                            // HostResource element is the disk path.
                            foreach (ManagementObject hdd in mo.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
                            {
                                try
                                {
                                    string[] s = (string[])hdd["HostResource"];
                                    Console.WriteLine(s[0]);
                                    VmDiskInfo vmDiskInfo;
                                    vmDiskInfo.strInstanceUUID = hdd["InstanceID"].ToString();
                                    vmDiskInfo.strVirtualDisk = s[0];
                                    vmDiskInfo.strDiskSize = "0";
                                    // The size is looked up through GetVirtualHardDiskSettingData
                                    // and its SettingData property. The discard rule that follows
                                    // is the same as for the first class family.
                                    vmDiskInfo.strDiskSize = GetHDDSize(gblVar, vmDiskInfo.strVirtualDisk, "GetVirtualHardDiskSettingData", "SettingData", false);

                                    try
                                    {
                                        if (0 >= Int64.Parse(vmDiskInfo.strDiskSize))
                                        {
                                            Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                        Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                        continue;
                                    }
                                    Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                    lstDiskInfo.Add(vmDiskInfo);
                                }
                                catch (Exception ex)
                                {
                                    Logger.WriteLogLine(string.Format("Exception:{0}", ex.ToString()));
                                }
                            }
                        }

                        // The checkpoint keeps its list of disks even when every disk was
                        // discarded and the list is empty.
                        vmCheckPointData.lstSnapshotVirtualDisk = lstDiskInfo;
       
                        // A checkpoint whose ID is already in the list is not added again. Reusing
                        // bCheckPoint as the flag means only the first entry with a given ID
                        // survives.
                        foreach (VmCheckPointData checkpoint in lstCheckPoints)
                        {
                            if (checkpoint.strCheckpointID == vmCheckPointData.strCheckpointID)
                            {
                                bCheckPoint = false;
                                break;
                            }
                        }
      
                        if (bCheckPoint)
                        {
                            lstCheckPoints.Add(vmCheckPointData);
                        }
                    }
                }
            }



            // The current state is represented as a pseudo-checkpoint with a fixed ID and an empty
            // date. Its disks are read from vmCurrentSetting using the same rules as the
            // checkpoint disks.
            VmCheckPointData vmCurrentCheckPointData = new VmCheckPointData();
            vmCurrentCheckPointData.strCheckpointName = "-NJCURRENTNJ-";
            vmCurrentCheckPointData.strCheckpointID = "{f4eb167b-138d-404d-8eb8-b2126813951e}";
            vmCurrentCheckPointData.strCheckpointDate = "";
            List<VmDiskInfo> lstCurrentDiskInfo = new List<VmDiskInfo>();

            Logger.WriteLogLine(string.Format("-NJCURRENTNJ- UUID {0}", vmCurrentCheckPointData.strCheckpointID));

            // The first class family filters disks by ResourceSubType and takes the path from
            // Connection, as in the checkpoint loop.
            if (wmiSystemClassV1 == gblVar.wmiType)
            {
                foreach (ManagementObject hdd in vmCurrentSetting.GetRelated("Msvm_ResourceAllocationSettingData", "", null, null, null, null, false, null))
                {
                    try
                    {
                        if (hdd["ResourceSubType"].ToString() == "Microsoft Virtual Hard Disk")
                        {
                            string[] s = (string[])hdd["Connection"];
                            VmDiskInfo vmDiskInfo;
                            vmDiskInfo.strInstanceUUID = hdd["InstanceID"].ToString();
                            vmDiskInfo.strVirtualDisk = s[0];
                            vmDiskInfo.strDiskSize = "0";
                            vmDiskInfo.strDiskSize = GetHDDSize(gblVar, vmDiskInfo.strVirtualDisk, "GetVirtualHardDiskInfo", "Info", false);

                            try
                            {
                                if (0 >= Int64.Parse(vmDiskInfo.strDiskSize))
                                {
                                    Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                    continue;
                                }
                            }
                            catch
                            {
                                Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                continue;
                            }
                            Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                            lstCurrentDiskInfo.Add(vmDiskInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLogLine(string.Format("Exception:{0}", ex.ToString()));
                    }
                }
            }

            if (wmiSystemClassV2 == gblVar.wmiType)
            {
                foreach (ManagementObject hdd in vmCurrentSetting.GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
                {
                    try
                    {
                        string[] s = (string[])hdd["HostResource"];
                        VmDiskInfo vmDiskInfo;
                        vmDiskInfo.strInstanceUUID = hdd["InstanceID"].ToString();
                        vmDiskInfo.strVirtualDisk = s[0];
                        // Only this lookup reports a null WMI result to the console. Every other
                        // GetHDDSize call in this method passes false.
                        vmDiskInfo.strDiskSize = GetHDDSize(gblVar, vmDiskInfo.strVirtualDisk, "GetVirtualHardDiskSettingData", "SettingData", true);
                        try
                        {
                            if (0 >= Int64.Parse(vmDiskInfo.strDiskSize))
                            {
                                Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                                continue;
                            }
                        }
                        catch
                        {
                            Logger.WriteLogLine(string.Format("---discarding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                            continue;
                        }

                        Logger.WriteLogLine(string.Format("---adding disk File:{0}  Size:{1} UUID:{2}", vmDiskInfo.strVirtualDisk, vmDiskInfo.strDiskSize, vmDiskInfo.strInstanceUUID));
                        lstCurrentDiskInfo.Add(vmDiskInfo);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLogLine(ex.ToString());
                    }
                }      
            }

            vmCurrentCheckPointData.lstSnapshotVirtualDisk = lstCurrentDiskInfo; 

            // The current state is matched to a checkpoint by comparing the path of the first disk
            // only; an entry without disks matches nothing.
            for (int count = 0; count < lstCheckPoints.Count; count++)
            {
                if (vmCurrentCheckPointData.lstSnapshotVirtualDisk.Count > 0 && lstCheckPoints[count].lstSnapshotVirtualDisk.Count > 0 &&
                    vmCurrentCheckPointData.lstSnapshotVirtualDisk[0].strVirtualDisk == lstCheckPoints[count].lstSnapshotVirtualDisk[0].strVirtualDisk)
                {
                    // For example, if the current state's first disk path equals that of
                    // checkpoint B, the current entry takes B's ID, date and name with a suffix
                    // appended, and B is removed. When several checkpoints match, the last one's
                    // values are the ones kept.
                    vmCurrentCheckPointData.strCheckpointID = lstCheckPoints[count].strCheckpointID;
                    vmCurrentCheckPointData.strCheckpointDate = lstCheckPoints[count].strCheckpointDate;
                    vmCurrentCheckPointData.strCheckpointName = lstCheckPoints[count].strCheckpointName + "--NJCURRENTNJ-";
                    // Removing an element shifts the next element into this index, so the index
                    // steps back to check it too.
                    lstCheckPoints.RemoveAt(count);
                    count--;
                }
            }

            // The current-state entry is always added, even when it has no disks and matched no
            // checkpoint.
            lstCheckPoints.Add(vmCurrentCheckPointData);

            // The sort is by date string. An unmatched current-state entry has an empty date and
            // sorts before every checkpoint. WMI datetime strings start with the year, so among
            // themselves they sort by time. OrderBy is stable, so entries with equal dates keep
            // their order.
            lstCheckPointData = lstCheckPoints.OrderBy(o => o.strCheckpointDate).ToList();     
            Logger.WriteLogLine("End VmGetCheckpoints");

            return result;
        }

        /// <summary>
        /// Returns the MaxInternalSize value of a virtual disk as a string, read through the image
        /// management service method named by strMethodName. It returns "0" when the call returns
        /// nothing, returns a non-zero code, or its XML lacks the property.
        /// </summary>
        private static string GetHDDSize(GlobalVars gblVar, string strVirtualDisk, string strMethodName, string strResultProperty, bool bReportWmiFailure)
        {
            string hddSize = "0";
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            // The method's only input is the disk path. The caller chooses which method to call
            // and which output property holds the result.
            inParams = gblVar.m_imageManagementSystemService.GetMethodParameters(strMethodName);
            inParams["Path"] = strVirtualDisk;
            outParams = gblVar.m_imageManagementSystemService.InvokeMethod(strMethodName, inParams, null);

            if (outParams != null)
            {
                // Only an immediate ReturnValue of 0 is parsed. A call that returns any other
                // code, including one that starts a job, leaves the size at "0".
                if ((uint)outParams["ReturnValue"] == 0)
                {
                    PropertyDataCollection coll = outParams.Properties;
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    // DTD processing is switched off and no resolver is set, so parsing the
                    // returned text never loads an external document.
                    readerSettings.DtdProcessing = DtdProcessing.Ignore;
                    readerSettings.XmlResolver = null;
                    XPathDocument doc;
                    // The result property holds an embedded instance as CIM-XML text. It is loaded
                    // into an XPathDocument for querying.
                    using (XmlReader reader = XmlReader.Create(new StringReader((string)outParams[strResultProperty]), readerSettings))
                    {
                        doc = new XPathDocument(reader);
                    }
                    XPathNavigator nav = doc.CreateNavigator();
                    // The property node is checked first and its VALUE text second. If either one
                    // is missing, the size stays "0".
                    nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");

                    if (nav != null)
                    {
                        nav = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                        if (nav != null)
                        {
                            hddSize = nav.Value;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", (uint)outParams["ReturnValue"]);
                }
                // The parameter objects are disposed only in this branch. When outParams is null,
                // inParams is not disposed.
                inParams.Dispose();
                outParams.Dispose();
            }
            else if (bReportWmiFailure)
            {
                // A null result is printed only when the caller asked for it. Either way the
                // method returns "0".
                Console.WriteLine("WMI failed");
            }

            return hddSize;
        }




        /// <summary> Get the checkpoint ManagementObject.</summary>
        /// <param name="strVmName">Name of the virtual machine in question.</param>
        /// <param name="strVMIdGuid">UUID of the virtual machine in question.</param>
        /// <param name="strChekpointUUID">Optional UUID of the checkpoint in question - Just provide an empty string if this parameter should not be used.</param>
        /// <param name="strTargetMachine">Target hypervisor machine.</param>
        /// <param name="strDomain">Domain.</param>
        /// <param name="strUsername">User name.</param>
        /// <param name="strPassword">Password.</param>
        /// <param name="checkPointObject">Pointer to the requested ManagementObject.</param>
        /// <returns>zero for success other than zero for failure. The error messages can be found in the readme file.</returns>
        public static int GetCheckPointObject(string strVmName, string strVMIdGuid, string strChekpointUUID, string strTargetMachine, string strDomain, string strUsername, string strPassword, out ManagementObject checkPointObject)
        {
            // Finds the snapshot object whose UUID matches on the named machine. It returns 0 with
            // a null object when there is no match, so callers must check the object as well as
            // the code.
            Logger.WriteLogLine("GetCheckPointObject");
            Logger.WriteLogLine(string.Format( "vmName {0}, vmUUId: {1}, ssUUID{2}", strVmName, strVMIdGuid, strChekpointUUID) );

            // The out object is set to null before any early return, so callers always receive an
            // assigned value.
            checkPointObject = null;
            int result = 0;
            
            // The session handling matches the other methods, but SplitAuthInfo is not called, so
            // the credentials reach BeginNewSession exactly as passed.
            result = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (result > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == result)
                {
                    return ErrorCodes.ErrorConnection;
                }
                if (ErrorCodes.ErrorSessionAlreadyExists == result)
                {
                    result = 0;
                }
                else
                {
                    return result;
                }
            }

            GlobalVars gblVar = SessionManager.FindSession(strTargetMachine);
            if (null == gblVar)
            {
                return ErrorCodes.ErrorConnection;
            }


            ManagementObject vmObj = Utility.GetTargetComputer(strVmName, gblVar.m_MngScope, strVMIdGuid, false);
            if (vmObj == null)
            {
                result = ErrorCodes.ErrorFindVm;
                return result;
            }

            ManagementObjectCollection snapShotCollection = null;
            // All snapshots are fetched, and the UUID match is done in the loop below rather than
            // by the fetch.
            Utility.GetVirtualSystemSnapshot(vmObj, "", out snapShotCollection, false, gblVar.wmiType);

            foreach (ManagementObject mo in snapShotCollection)
            {
                // The first snapshot whose 36-character UUID equals the argument wins. An empty
                // argument never matches because the extracted text always has 36 characters.
                if (mo["InstanceID"].ToString().Substring(10, 36) == strChekpointUUID)
                {
                    checkPointObject = mo;
                    break;
                }
            }

            Logger.WriteLogLine("End GetCheckPointObject");
            // Reaching this point returns 0 whether or not a checkpoint was found.
            return result;
        }


        /// <summary>Imports the specified definition for the specified target and domain.</summary>
        /// <param name="strTargetMachine">Target hypervisor machine.</param>
        /// <param name="strDomain">Domain.</param>
        /// <param name="strUsername">User name.</param>
        /// <param name="strPassword">Password.</param>
        /// <param name="strPathToXml">Path to XML document.</param>
        /// <param name="strPathToSsFolder">Path to the location for the imported EVM file.</param>
        /// <returns> zero for success other than zero for failure. The error messages can be found in the readme file.</returns>
        public static int StcImportFromXml(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strPathToXml, string strPathToSsFolder)
        {
            // Imports a machine into the target host. The first class family imports from the
            // snapshot folder alone. The second imports the definition file together with that
            // folder, clears leftover checkpoints, and then realizes the planned machine.
            Logger.WriteLogLine("ImportSystemDefinition for " + strPathToXml + " [" + strPathToSsFolder + "]");

            SplitAuthInfo(ref strUsername, ref strDomain);
            int result = 0;

            ManagementBaseObject outParams = null;
            ManagementBaseObject inParams = null;
            GlobalVars gblVar = new GlobalVars();

            // The connection is built fresh, as in VmDeleteCheckpoint. Only a positive code ends
            // the method early.
            result = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gblVar, false);
            if ( 0 < result)
            {
                return result;
            }
            ManagementBaseObject inParamsT = null;
            ManagementBaseObject outParamsT = null;

            if ( wmiSystemClassV1 == gblVar.wmiType)
            {
                try
                {
                    inParamsT = gblVar.m_virtualSystemService.GetMethodParameters("GetVirtualSystemImportSettingData");
                    inParamsT["ImportDirectory"] = strPathToSsFolder;
                    // For wmiType 1 the import setting data read from the folder is passed, with
                    // that folder, to ImportVirtualSystemEx.
                    outParamsT = gblVar.m_virtualSystemService.InvokeMethod("GetVirtualSystemImportSettingData", inParamsT, null);
                    // The import setting data read from the folder is serialized to CIM-XML text,
                    // because ImportVirtualSystemEx takes it as a string parameter.
                    string strImportSettingData = ((ManagementBaseObject)outParamsT["ImportSettingData"]).GetText(TextFormat.CimDtd20);
                    inParamsT = gblVar.m_virtualSystemService.GetMethodParameters("ImportVirtualSystemEx");
                    inParamsT["ImportDirectory"] = strPathToSsFolder;
                    inParamsT["ImportSettingData"] = strImportSettingData;
                    outParamsT = gblVar.m_virtualSystemService.InvokeMethod("ImportVirtualSystemEx", inParamsT, null);
                    // A started job that fails, or any immediate return other than 0, sets
                    // ErrorImportSystemDef.
                    if ((uint)outParamsT["ReturnValue"] == ReturnCode.Started)
                    {
                        if (Utility.JobCompleted(outParamsT, gblVar.m_MngScope) == false)
                        {
                            Logger.WriteLogLine( "Failed to ImportSystemDefinition for VM" );
                            result = ErrorCodes.ErrorImportSystemDef;
                        }
                    }
                    else if ((uint)0 != (uint)outParamsT["ReturnValue"])
                    {
                        result = ErrorCodes.ErrorImportSystemDef;
                    }
                }
                catch(Exception)
                {
                    Logger.WriteLogLine("StcImportFromXml Exception thrown.(v1)");
                    result = ErrorCodes.ErrorImportSystemDef;
                }
            }

            if (wmiSystemClassV2 == gblVar.wmiType)
            {
                try
                {
                    Logger.WriteLogLine("Calling funtion ImportSystemDefinition");

                    // ImportSystemDefinition is called on the virtual system management service.
                    // It takes the definition file path and the folder holding the snapshots.
                    inParamsT = gblVar.m_virtualSystemService.GetMethodParameters("ImportSystemDefinition");
                    inParamsT["SystemDefinitionFile"] = strPathToXml;
                    inParamsT["SnapshotFolder"] = strPathToSsFolder;
                    // Passing false keeps the system identifier stored in the definition instead
                    // of generating a new one.
                    inParamsT["GenerateNewSystemIdentifier"] = false;
                    outParamsT = gblVar.m_virtualSystemService.InvokeMethod("ImportSystemDefinition", inParamsT, null);
    
                    Logger.WriteLogLine("Checking return value for funtion ImportSystemDefinition");

                    if ((uint)outParamsT["ReturnValue"] == ReturnCode.Started)
                    {
                        if (Utility.JobCompleted(outParamsT, gblVar.m_MngScope) == false)
                        {
                            Logger.WriteLogLine( "Failed to ImportSystemDefinition for VM" );
                            result = ErrorCodes.ErrorImportSystemDef;
                        }
                    }
                    else if ((uint)0 != (uint)outParamsT["ReturnValue"])
                    {
                        result = ErrorCodes.ErrorImportSystemDef;
                    }
                    // An import whose job completed goes on like one that completed at once.
                    if (0 == result)
                    {
                        Logger.WriteLogLine( "ImportSystemDefinition for VM succeeded" );
                        // The ImportedSystem path returned by the call is bound to a
                        // ManagementObject in the same scope. That object is both the source for
                        // the checkpoint scan and the argument to RealizePlannedSystem.
                        ManagementObject importedSystem = new ManagementObject(gblVar.m_MngScope, new ManagementPath(outParamsT["ImportedSystem"].ToString()), null);

// workaround code for when import adds missing check point and then throws exception

		        Logger.WriteLogLine("Verify VSS created check points.");
                    ManagementObjectCollection snapShotCollection;
                    // Checkpoints of type Missing or Recovery left behind by the import are
                    // removed before the planned system is realized. The collection is read again
                    // on each of the five passes, so a destroyed checkpoint is not destroyed again.
                    for (int i = 0; i < 5; i++)
                    {
                        // The snapshot list is fetched from the imported planned system, not from
                        // a realized machine.
                        Utility.GetVirtualSystemSnapshot( importedSystem, "", out snapShotCollection, false, gblVar.wmiType);
                        foreach (ManagementObject mo in snapShotCollection)
                        {
                            Logger.WriteLogLine( string.Format( "Found CheckPoint{0}, of type - {1}.", mo["ElementName"], mo["VirtualSystemType"] ) );
                            // A checkpoint is removed only if its VirtualSystemType equals one of
                            // the two strings, compared ordinally and ignoring case.
                            if (string.Equals(mo["VirtualSystemType"].ToString(), "Microsoft:Hyper-V:Snapshot:Missing", StringComparison.OrdinalIgnoreCase) 
                            || string.Equals(mo["VirtualSystemType"].ToString(), "Microsoft:Hyper-V:Snapshot:Recovery", StringComparison.OrdinalIgnoreCase)
                            )
                            {
                                Logger.WriteLogLine( string.Format( "Removing CheckPoint{0}, of type - {1}.", mo["ElementName"], mo["VirtualSystemType"] ) );
                                inParams = gblVar.m_virtualSystemSnapshotService.GetMethodParameters("DestroySnapshot");
                                inParams["AffectedSnapshot"] = mo.Path.Path;
                                // Removal goes through the snapshot service's DestroySnapshot, the
                                // same call used by VmDeleteCheckpoint.
                                outParams = gblVar.m_virtualSystemSnapshotService.InvokeMethod("DestroySnapshot", inParams, null);
            
                                if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
                                {
                                    if (Utility.JobCompleted(outParams, gblVar.m_MngScope))
                                    {
                                        Logger.WriteLogLine( "1 Finished deleteing missing check point" );
                                    }
                                    else
                                    {
                                        // A failed removal is only logged. It leaves result
                                        // unchanged, and realization still goes ahead.
                                        Logger.WriteLogLine( "2 Failed deleteing missing check point" );
                                    }
                                }
                                else if ((uint)0 == (uint)outParams["ReturnValue"])
                                {
                                    if (Utility.JobCompleted(outParams, gblVar.m_MngScope))
                                    {
                                        Logger.WriteLogLine( "1 Finished deleteing missing check point" );
                                    }
                                    else
                                    {
                                        Logger.WriteLogLine( "2 Failed deleteing missing check point" );
                                    }
                                }
                                else
                                {
                                    Logger.WriteLogLine( "4 Failed deleteing missing check point" );
                                }
                                
                            }
                        }
                    }
		    // end workaround



                        Logger.WriteLogLine( "Realizing planned imported config" );
                        // RealizePlannedSystem receives importedSystem.Path as a ManagementPath
                        // object, unlike the delete calls, which pass the path string.
                        inParams = gblVar.m_virtualSystemService.GetMethodParameters("RealizePlannedSystem");
                        // A failed job or a return other than 0 or 4096 sets result to 18.
                        inParams["PlannedSystem"] = importedSystem.Path;
                        outParams = gblVar.m_virtualSystemService.InvokeMethod("RealizePlannedSystem", inParams, null);
        
                        if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
                        {
                            if (Utility.JobCompleted(outParams, gblVar.m_MngScope) == false)
                            {
                                Logger.WriteLogLine( "RealizePlannedSystem for VM failed" );
                                result = ErrorCodes.ErrorImportSystemDef;
                            }
                            else
                            {
                                // Success is only logged; result stays at the 0 it had on entering
                                // this block.
                                Logger.WriteLogLine( "RealizePlannedSystem for VM succeeded" );
                            }
                        }
                        else if ((uint)0 != (uint)outParams["ReturnValue"])
                        {
                            result = ErrorCodes.ErrorImportSystemDef;
                        }
                    }
                }
                catch (Exception error)
                {
                    // This catch covers every step of the second class family, including the
                    // checkpoint cleanup and the realization.
                    Logger.WriteLogLine("StcImportFromXml Exception thrown.(v2)");            
                    // Exceptions during import are logged after a one-second pause and set result
                    // to 18.
                    System.Threading.Thread.Sleep(1000);
                    Logger.WriteLogLine(error.ToString());
                    result = ErrorCodes.ErrorImportSystemDef;
                
                }
            }
     
            // When wmiType matches neither class family, no import is attempted, and the value
            // left by GetManageObjectAndScope is returned.
            Logger.WriteLogLine("End Import returning next.");
            return result;
        }
    }
}
