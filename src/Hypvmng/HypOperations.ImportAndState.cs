/*
 * Drives Hyper-V and Windows services through WMI: it imports a VM from a definition file, changes
 * and reads a VM's power state, saves a VM thumbnail, opens a console window, starts or stops
 * services and adds a SCSI controller. The VM methods that take connection details open or reuse a
 * session per target machine through SessionManager and then call methods on the services held in
 * GlobalVars. Each WMI call treats a job-started return as a job to wait on with
 * Utility.JobCompleted, WMI success as done at once, and any other code as failure. An import runs
 * ImportSystemDefinition, rewrites every returned setting data (name, folders, disk paths, NIC
 * switches), removes missing or recovery checkpoints, and then validates the planned system before
 * realizing or destroying it. Results are int codes where 0 means success, except
 * VMGetMachineState, which returns the VM's EnabledState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Hypvmng
{
    public partial class HypOperations
    {

        /// <summary>
        /// Returns 0 when the planned system passes validation, either at once or after its job
        /// ends, and validatePlannedSystemFailed on a failed job, any other return code or an
        /// exception; the parameter objects are disposed on every path before returning.
        /// </summary>
        public static int ValidatePlannedSystem(ref GlobalVars gbVars, ManagementBaseObject outParamsRef, string strNewVmName)
        {
            Logger.WriteLogLine("Begin ValidatePlannedSystem");
            int ret = 0;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            try
            {
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("ValidatePlannedSystem");
                // The planned system comes from the "ImportedSystem" output of
                // ImportSystemDefinition, so outParamsRef must be the out parameters of that call
                // and not of any later one.
                inParams["PlannedSystem"] = outParamsRef["ImportedSystem"];
                outParams = gbVars.m_virtualSystemService.InvokeMethod("ValidatePlannedSystem", inParams, null);
                // The ReturnValue is cast to UInt32 before each comparison, so a missing or
                // differently typed ReturnValue throws and ends in the catch with the failure
                // code.
                if ((UInt32)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                {
                    if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == true)
                    {
                        Logger.WriteLogLine("Completed job ValidatePlannedSystem");
                    }
                    else
                    {
                        Logger.WriteLogLine("Failed to ValidatePlannedSystem");
                        ret = ErrorCodes.validatePlannedSystemFailed;
                    }
                }
                else if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
                {
                    Logger.WriteLogLine("Completed ValidateImportedSystem");
                    ret = 0;
                }
                else
                {
                    Logger.WriteLogLine(string.Format("ValidatePlannedSystem Error  [{0}]", outParams["ReturnValue"]));
                    ret = ErrorCodes.validatePlannedSystemFailed;
                }
            } // try 
            catch (Exception exc)
            {
                Logger.WriteLogLine(exc.ToString());
                ret = ErrorCodes.validatePlannedSystemFailed;
            } // catch 
            // Disposal sits after the try/catch so that it runs on success, on WMI failure and
            // after an exception alike.
            if (inParams != null) { inParams.Dispose(); }
            if (outParams != null) { outParams.Dispose(); }
            Logger.WriteLogLine("End ValidatePlannedSystem");
            return ret;
        } // End of ValidatePlannedSystem


        /// <summary>
        /// Points each synthetic NIC of a setting data at a virtual switch, taking the switch names
        /// from a semicolon-separated list in NIC order, and writes each port allocation back with
        /// ModifyResourceSettings; ret is never changed, so the method returns 0 whether or not the
        /// changes or an exception occurred.
        /// </summary>
        private static int ImportChangeNicSetting(ManagementObject managementObject, ManagementObjectCollection switches,
            string  vNicSwitchesIn, ref GlobalVars gbVars)
        {
            int ret = 0;
            ManagementBaseObject inParams = null;
            // Names are matched by position: the first NIC returned gets the first name, the
            // second NIC the second name, and so on.
            string[] vNicSwitches = vNicSwitchesIn.Split(';');
            string switchName = "";
            try
            {
                int count = 0;
                foreach (ManagementObject settingData in managementObject.GetRelated("Msvm_SyntheticEthernetPortSettingData",
                    "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
                {
                    ManagementObject target = null;
                    // When there are more NICs than names, every extra NIC reuses the last name.
                    // For example, "LAN;DMZ" with three NICs gives LAN, DMZ, DMZ.
                    if (count >= vNicSwitches.Count())
                    {
                        count = vNicSwitches.Count() - 1 ;
                    }

                    switchName = vNicSwitches[count];
                    foreach (ManagementObject obj in switches)
                    {
                        // The name must equal a switch's ElementName exactly, with case counted;
                        // the first switch that matches is taken.
                        if (obj["ElementName"].ToString() == switchName)
                        {
                            target = obj;
                            Logger.WriteLogLine("found target switch");
                            break;
                        }
                    }
                    foreach (ManagementObject portAllocationSD in settingData.GetRelated("Msvm_EthernetPortAllocationSettingData"))
                    {
                        if (target != null)
                        {
                            // Attach 
                            Logger.WriteLogLine(string.Format("Setting virtual switch to: {0}", switchName));

                            // With a matching switch the port is given the switch's WMI path as
                            // HostResource and EnabledState 2.
                            portAllocationSD["HostResource"] = new string[] { target.Path.Path };
                            portAllocationSD["EnabledState"] = 2;
                        }
                        else
                        {

                            // Detach 
                            Logger.WriteLogLine("Setting virtual switch to nothing");
                            // With no matching switch the port is given the name from the list as
                            // HostResource and EnabledState 3 instead of a switch path.
                            portAllocationSD["HostResource"] = new string[1] { switchName };
                            portAllocationSD["EnabledState"] = 3;
                        }
                        // ModifyResourceSettings is invoked once per port allocation, and its
                        // return value and any job it starts are not checked.
                        inParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings");
                        inParams["ResourceSettings"] = new string[] { portAllocationSD.GetText(TextFormat.WmiDtd20) };
                        gbVars.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", inParams, null);
                    }
                    count += 1;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLogLine(e.ToString());
            }
            // Exceptions inside the loop are logged and stop the remaining NICs, but the caller
            // still receives 0.
            return ret;
        }

        /// <summary>
        /// Rewrites the drive part of each disk path in a setting data to the given drive letter
        /// and saves each disk with ModifyResourceSettings; it returns 0, or the return code of the
        /// last disk whose change failed, and returns 0 when no disk settings are found.
        /// </summary>
        private static int FixVhdPaths (ref GlobalVars gbVars, ManagementObject settingData, string vhdFolderPath)
        {
            int ret = 0;
            ManagementObject[] vhdSettings = Utility.GetVhdSettingsFromVirtualMachineSettings(settingData);
            if (vhdSettings != null)
            {
                foreach (ManagementObject diskResourceSetting in vhdSettings)
                {
                    using (diskResourceSetting)
                    {
                        // Only the first entry of HostResource is read and rewritten, and the disk
                        // setting is disposed at the end of each pass by the using block.
                        string oldPath = ((string[])diskResourceSetting["HostResource"])[0];
                        string newPath = "";
                        // A path containing "ClusterStorage" has its first 26 characters replaced;
                        // any other path has its first 3 replaced. For example, "C:\VMs\a.vhdx"
                        // with vhdFolderPath "E" gives "E:\VMs\a.vhdx". Replace swaps every
                        // occurrence of that prefix in the path, not only the leading one.
                        if (oldPath.Contains("ClusterStorage") == true)
                        {
                            newPath = oldPath.Replace(oldPath.Substring(0, 26), vhdFolderPath + ":\\");
                        }
                        else
                        {
                            newPath = oldPath.Replace(oldPath.Substring(0, 3), vhdFolderPath + ":\\");
                        }
                        Logger.WriteLogLine(oldPath);
                        Logger.WriteLogLine(newPath);
                        string[] hostResources = new string[] { newPath };
                        diskResourceSetting["HostResource"] = hostResources;
                        using (ManagementBaseObject inParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings"))
                        {
                            // The disk setting is serialized as CIM DTD 2.0 text, which is the
                            // form ModifyResourceSettings takes for ResourceSettings.
                            string[] strResSettings = { diskResourceSetting.GetText(TextFormat.CimDtd20) };
                            inParams["ResourceSettings"] = strResSettings;
                            using (ManagementBaseObject outParams = gbVars.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", inParams, null))
                            {
                                if ((UInt32)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                                {
                                    if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == false)
                                    {
                                        Logger.WriteLogLine("Failed to to modify disk resource");
                                        // For a failed job the stored code is the original
                                        // job-started ReturnValue, not the job's own error code.
                                        ret = (int)(UInt32)outParams["ReturnValue"];
                                    }
                                }
                                else if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
                                {
                                    Logger.WriteLogLine("success modify disk resource");
                                }
                                else
                                {
                                    Console.WriteLine("Failed to to modify disk resource with error {0}", outParams["ReturnValue"]);
                                    ret = (int)(UInt32)outParams["ReturnValue"];
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Removes an import that did not validate: every related setting data is destroyed as a
        /// snapshot, with the outcome only logged, and then the planned system itself is destroyed
        /// with DestroySystem, whose result is not checked.
        /// </summary>
        public static void destoryPlannedSystem(ref GlobalVars gbVars, ManagementObject objPlannedSystem)
        {
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            // The in and out parameters created for each snapshot in this loop are replaced on the
            // next pass, and only the last pair is disposed at the end.
            foreach (ManagementObject objVSSetting in objPlannedSystem.GetRelated("Msvm_VirtualSystemsettingData"))
            {
                Logger.WriteLogLine(string.Format("Destroying CheckPoint{0}, of type - {1}.",
                objVSSetting["ElementName"], objVSSetting["VirtualSystemType"]));
                inParams = gbVars.m_virtualSystemSnapshotService.GetMethodParameters("DestroySnapshot");
                inParams["AffectedSnapshot"] = objVSSetting.Path.Path;
                outParams = gbVars.m_virtualSystemSnapshotService.InvokeMethod("DestroySnapshot", inParams, null);
                if ((uint)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                {
                    if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == true)
                    {
                        Logger.WriteLogLine("Finished destroying check point");
                    }
                    else
                    {
                        Logger.WriteLogLine("Failed destroying check point");
                    }
                }
                else if ((uint)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
                {

                    if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == true)
                    {
                        Logger.WriteLogLine("Finished destroying check point");
                    }
                    else
                    {
                        Logger.WriteLogLine("Failed destroying check point");
                    }
                }
                else
                {
                    Logger.WriteLogLine("Failed destroying check point - " + outParams["ReturnValue"].ToString());
                }
            }
            // Destroy failed import
            Logger.WriteLogLine("Destroying failed vm import");
            // DestroySystem runs after the loop so that the checkpoints of the planned system are
            // gone before the system is removed.
            inParams = gbVars.m_virtualSystemService.GetMethodParameters("DestroySystem");
            inParams["AffectedSystem"] = objPlannedSystem.Path.Path;
            outParams = gbVars.m_virtualSystemService.InvokeMethod("DestroySystem", inParams, null);
            if (outParams != null) { outParams.Dispose(); }
            if (inParams != null) { inParams.Dispose(); }
        }


        /// <summary>
        /// Imports a VM from strImportDefinitionPath with a new system identifier, returns the new
        /// VM's Name through strGUID, and then renames it, moves its folders, disks and NICs, drops
        /// missing or recovery checkpoints, validates and realizes it. The return is 0 on success,
        /// a session or connection code, -2 or -3 for session problems, vmImportError for a failed
        /// job or exception, 42 for another import error, or the validation or realization result.
        /// </summary>
        public static int ImportVM(string strTargetMachine, string strDomain, string strUserName, string strPassword,
            string strImportDefinitionPath, string strSnapshotFolder, string strNewDrive, string strNewVmName, string strNewNetwork,
            UInt32 nCpuCount, out string strGUID)
        {
            strGUID = "";
            Logger.WriteLogLine("ImportVM start");
            Logger.WriteLogLine(strImportDefinitionPath);
            Logger.WriteLogLine(strSnapshotFolder);
            Logger.WriteLogLine(strNewDrive);

            int nRes = -1;
            // A positive result is an error, except ErrorSessionAlreadyExists, which means a
            // session for this machine is already open and is reused; ErrorGetHypervApi becomes
            // ErrorConnection and any other code becomes -2.
            nRes = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword, false, false);
            if (nRes > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRes)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == nRes)
                    {
                        nRes = 0;
                    }
                    else
                    {
                        return -2;
                    }
                }
            }
            // The session is looked up by machine name, so BeginNewSession must have stored it
            // under the same strTargetMachine.
            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return -3;
            }
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            Logger.WriteLogLine("Set up function ImportSystemDefinition");
            inParams = gbVars.m_virtualSystemService.GetMethodParameters("ImportSystemDefinition");
            inParams["SystemDefinitionFile"] = strImportDefinitionPath;
            inParams["SnapshotFolder"] = strSnapshotFolder;
            // GenerateNewSystemIdentifier is set so the imported VM gets a new Name, which is then
            // returned as strGUID and can coexist with the VM it was exported from.
            inParams["GenerateNewSystemIdentifier"] = true;
            try
            {
                outParams = gbVars.m_virtualSystemService.InvokeMethod("ImportSystemDefinition", inParams, null);
                if ((UInt32)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                {

                    // When the import runs as a job, the planned system is read back once the job
                    // has completed, and the renaming, path fixing and realizing below run as for
                    // an import that completed at once.
                    if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == true)
                    {
                        Logger.WriteLogLine("Completed job ImportSystemDefinition");
                    }
                    else
                    {
                        Logger.WriteLogLine("Failed to ImportSystemDefinition");
                        nRes = ErrorCodes.vmImportError;
                        if (inParams != null) { inParams.Dispose(); }
                        if (outParams != null) { outParams.Dispose(); }

                        return nRes;
                    }
                    Logger.WriteLogLine("Started ImportSystemDefinition");
                    nRes = 0;
                }
                {
                    // This block runs for both an immediate success and a completed job, because a
                    // failed job has already returned above.
                    if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS || (UInt32)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                    {
                        Logger.WriteLogLine("Completed ImportSystemDefinition");
                        // The imported system is bound through its path in the same management
                        // scope so that its properties and related settings can be read.
                        ManagementObject objPlannedSystem = new ManagementObject(gbVars.m_MngScope, new ManagementPath(outParams["ImportedSystem"].ToString()), null);
                        ManagementObject importedSystem = objPlannedSystem;

                        // strVmName is read from the imported system, while the new name used
                        // below comes from strNewVmName.
                        string strVmName = importedSystem["ElementName"].ToString();

                        // Get the new UUID and return via parameters
                        string newID = importedSystem["Name"].ToString();
                        strGUID = newID;


                        // The collection is enumerated twice, once to modify every setting and
                        // once to destroy unwanted checkpoints, so the second pass sees the same
                        // set of objects.
                        ManagementObjectCollection coll = importedSystem.GetRelated("Msvm_VirtualSystemsettingData");
                        ManagementObjectCollection switches = GetEthernetSwitchs(gbVars);
                        Logger.WriteLogLine("Network switches:" + strNewNetwork);
                        foreach (ManagementObject objVSSetting in coll)
                        {
                            Logger.WriteLogLine(string.Format("Found CheckPoint{0}, of type - {1}.",
                            objVSSetting["ElementName"], objVSSetting["VirtualSystemType"]));

                            // The configuration and swap folders are set to the parent of the
                            // snapshot folder. For example, "D:\VM\Snapshots" gives "D:\VM". A
                            // folder with no backslash makes Substring throw, and the outer catch
                            // then ends the import with vmImportError.
                            string parentFolder = strSnapshotFolder.Substring(0, strSnapshotFolder.LastIndexOf("\\"));
                            Logger.WriteLogLine("Parent: " + parentFolder);
                            try
                            {
                                // Only the setting whose type is
                                // "Microsoft:Hyper-V:System:Planned" is renamed; checkpoint
                                // settings keep their names but still get the new folders.
                                if (String.Equals(objVSSetting["VirtualSystemType"].ToString(),
                                    "Microsoft:Hyper-V:System:Planned", StringComparison.OrdinalIgnoreCase)) 
                                {
                                    objVSSetting["ElementName"] = strNewVmName;
                                    Logger.WriteLogLine("Vm New Name: " + strNewVmName);
                                }
                                objVSSetting["SnapshotDataRoot"] = strSnapshotFolder;
                                objVSSetting["ConfigurationDataRoot"] = parentFolder;
                                objVSSetting["SwapFileDataRoot"] = parentFolder;

                                ManagementBaseObject settingsInParams = null;
                                ManagementBaseObject settingsOutParams = null;
                                // A checkpoint holding saved state has that state cleared with
                                // ClearSnapshotState before the settings are written, and the
                                // result of that call is not checked.
                                if ((bool)objVSSetting["IsSaved"])
                                {
                                    Logger.WriteLogLine("Removing saved state of checkpoint");
                                    settingsInParams = gbVars.m_virtualSystemSnapshotService.GetMethodParameters("ClearSnapshotState");
                                    settingsInParams["SnapshotSettingData"] = objVSSetting.Path.Path;
                                    settingsOutParams = gbVars.m_virtualSystemSnapshotService.InvokeMethod("ClearSnapshotState", settingsInParams, null);
                                }

                                Logger.WriteLogLine("Object New SnapshotDataRoot: " + strSnapshotFolder);
                                Logger.WriteLogLine("Object New ConfigurationDataRoot: " + parentFolder);
                                Logger.WriteLogLine("Object New SwapFileDataRoot: " + parentFolder);

                                // The changed roots and name are written back as WMI DTD 2.0 text;
                                // a failure here is only logged and the import goes on.
                                settingsInParams = gbVars.m_virtualSystemService.GetMethodParameters("ModifySystemSettings");
                                settingsInParams["SystemSettings"] = objVSSetting.GetText(TextFormat.WmiDtd20);
                                settingsOutParams = gbVars.m_virtualSystemService.InvokeMethod("ModifySystemSettings", settingsInParams, null);
                                if ((UInt32)settingsOutParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                                {
                                    if (Utility.JobCompleted(settingsOutParams, gbVars.m_MngScope) == true)
                                    {
                                        Logger.WriteLogLine("ModifySystemSettings succeeded.");
                                    }
                                    else
                                    {
                                        Logger.WriteLogLine(string.Format("ModifySystemSettings failed, with  eerror {0}",
                                                   (UInt32)settingsOutParams["ReturnValue"]));
                                    }
                                }
                                else if ((UInt32)settingsOutParams["ReturnValue"] == Constants.WMI_SUCCESS)
                                {
                                    Logger.WriteLogLine("ModifySystemSettings succeeded.");
                                }
                                else
                                {

                                    Logger.WriteLogLine(string.Format("ModifySystemSettings failed, with  eerror {0}",
                                              (UInt32)settingsOutParams["ReturnValue"]));
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLogLine(e.ToString());
                            }

                            // Both results overwrite nRes and are then overwritten again by the
                            // later steps, so disk or NIC problems do not change the value
                            // returned.
                            nRes = FixVhdPaths(ref gbVars, objVSSetting, strNewDrive);
                            nRes = ImportChangeNicSetting(objVSSetting, switches, strNewNetwork, ref gbVars);
                        }
                        // Delete unwanted checkpoint - missing and destroying
                        Dictionary<string, bool> mapIDdelete = new Dictionary<string,bool>();
                        foreach (ManagementObject objVSSetting in coll)
                        {
                            if (String.Equals(objVSSetting["VirtualSystemType"].ToString(),
                                "Microsoft:Hyper-V:Snapshot:Missing", StringComparison.OrdinalIgnoreCase) ||
                                String.Equals(objVSSetting["VirtualSystemType"].ToString(),
                                "Microsoft:Hyper-V:Snapshot:Recovery", StringComparison.OrdinalIgnoreCase) )
                            {
                                Logger.WriteLogLine("Destroying missing/recovery checkpoint - " + objVSSetting["ElementName"].ToString());
                                inParams = gbVars.m_virtualSystemSnapshotService.GetMethodParameters("DestroySnapshot");
                                inParams["AffectedSnapshot"] = objVSSetting.Path.Path;
                                ManagementBaseObject destroyOutParams = gbVars.m_virtualSystemSnapshotService.InvokeMethod("DestroySnapshot", inParams, null);
                                // DestroySnapshot has already been invoked by this point, so the
                                // duplicate check affects only the logging and the map, not
                                // whether the call is made.
                                if (mapIDdelete.ContainsKey(objVSSetting["InstanceID"].ToString()) == true)
                                {
                                    Logger.WriteLogLine("Duplicate instance of checkpoint, ignoring ");
                                }
                                else
                                {
                                    if ((UInt32)destroyOutParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                                    {
                                        if (Utility.JobCompleted(destroyOutParams, gbVars.m_MngScope) == true)
                                        {
                                            Logger.WriteLogLine("Finished destroying check point");
                                            mapIDdelete.Add(objVSSetting["InstanceID"].ToString(), true);
                                        }
                                        else
                                        {
                                            Logger.WriteLogLine("Failed destroying check point");
                                        }
                                    }
                                    else if ((UInt32)destroyOutParams["ReturnValue"] == Constants.WMI_SUCCESS)
                                    {

                                        if (Utility.JobCompleted(destroyOutParams, gbVars.m_MngScope) == true)
                                        {
                                            Logger.WriteLogLine("Finished destroying check point");
                                            mapIDdelete.Add(objVSSetting["InstanceID"].ToString(), true);
                                        }
                                        else
                                        {
                                            Logger.WriteLogLine("Failed destroying check point");
                                        }
                                    }
                                    else
                                    {
                                        Logger.WriteLogLine("Failed destroying check point - " + destroyOutParams["ReturnValue"].ToString());
                                    }
                                    if (destroyOutParams != null) { destroyOutParams.Dispose(); }
                                }
                            }
                        }
                        // The switch list is applied once more to the planned system object
                        // itself, after the per-setting pass above.
                        nRes = ImportChangeNicSetting(objPlannedSystem, switches, strNewNetwork, ref gbVars);
                        // Validation takes the out parameters of ImportSystemDefinition, which is
                        // why outParams is still held open here.
                        nRes = ValidatePlannedSystem(ref gbVars, outParams, strNewVmName);
                        if (nRes == 0)
                        {
                            nRes = RealizePlannedSystem(ref gbVars, outParams);
                        }
                        else
                        {
                            Logger.WriteLogLine("");
                            destoryPlannedSystem(ref gbVars, objPlannedSystem);
                        }
                        // The result of validation or realization is returned.
                    }
                    else
                    {
                        Logger.WriteLogLine(string.Format("ImportSystemDefinition Error  [{0}]", outParams["ReturnValue"]));
                        // Any ReturnValue other than success or job-started ends the import with
                        // the code 42.
                        nRes = 42;


                    }
                }
            } // try 
            catch (Exception exc)
            {
                // An exception ends the import with vmImportError.
                Logger.WriteLogLine(exc.ToString());
                nRes = ErrorCodes.vmImportError;
            } // catch 
            if (inParams != null) { inParams.Dispose(); }
            if (outParams != null) { outParams.Dispose(); }
            return nRes;


        } // End of ImportVM




        /// <summary>
        /// Starts (0), stops (1) or restarts (2) one of five named services by serviceID, using a
        /// CIM v2 connection instead of a Hyper-V session. With bWait set it polls GetServiceState
        /// once a second for up to 10 tries, and it returns 0, a connection code,
        /// ErrorServiceAlreadyStarted, ErrorServiceAlreadyStopped or ErrorServiceOperation.
        /// </summary>
        public static int ServiceOperation(string strTargetMachine, string strDomain, string strUsername, string strPassword,
            int nOperation, int serviceID, bool bWait)
        {
            Logger.WriteLogLine("Call ServiceOperation start");
            int ret = 0;
            GlobalVars gbVars = new GlobalVars();

            // A failed connection returns its code at once; otherwise the connection result (0)
            // is kept as the return value if no matching service is found.
            ret = GetManageObjectAndScopeNonHypv(strTargetMachine, strDomain, strUsername, strPassword, ref gbVars);
            if (ret > 0)
                return ret;


            string strService = "";
            // Any serviceID outside 0 to 4 leaves strService unset, and the query below is built
            // from it as it stands.
            switch (serviceID)
            {
                case 0:
                    strService = "AipService";
                    break;
                case 1:
                    strService = "MCService";
                    break;
                case 2:
                    strService = "SbyAipService";
                    break;
                case 3:
                    strService = "ICService";
                    break;
                case 4:
                    strService = "MSiSCSI";
                    break;

                default:
                    break;



            }

            string strQuery = "Select * From Win32_Service Where name = '" + strService + "'";
            ManagementBaseObject outParams = null;

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gbVars.m_CimV2Scope, new ObjectQuery(strQuery));
            if (searcher == null)
            {
                return ret;
            }
            ManagementObjectCollection svcCollection = searcher.Get();
            try
            {
                foreach (ManagementObject service in svcCollection)
                {
                    // The operation codes are checked one after another, and a start on a service
                    // already in the "Running" state returns at once without calling StartService.
                    if (nOperation == 0)
                    {
                        Logger.WriteLogLine("Service Start operation:" + strService);
                        if(service["State"].ToString().Equals("Running", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return ErrorCodes.ErrorServiceAlreadyStarted;
                        }
                        outParams = service.InvokeMethod("StartService", null, null);
                    }
                    if (1 == nOperation)
                    {
                        Logger.WriteLogLine("Service Stop operation:" + strService);
                        if (service["State"].ToString().Equals("Stopped", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return ErrorCodes.ErrorServiceAlreadyStopped;
                        }
                        outParams = service.InvokeMethod("StopService", null, null);
                    }

                    int nCount = 0;
                    if (2 == nOperation)
                    {
                        Logger.WriteLogLine("Restart Service:" + strService);

                        //Stop Operation
                        Logger.WriteLogLine("Service Stop operation:" + strService);
                        // Restart skips the already-stopped check and always calls StopService,
                        // then polls until the state is 1 before calling StartService, which runs
                        // even if the stop timed out or returned an error.
                        outParams = service.InvokeMethod("StopService", null, null);
                        if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
                        {
                            nCount = 0;
                            // Each poll waits one second, so a stop that never reaches state 1
                            // ends after about 10 seconds with ErrorServiceOperation and the loop
                            // exits.
                            while (1 != GetServiceState(strService, gbVars))
                            {
                                Thread.Sleep(1000);
                                nCount++;
                                if (nCount == 10)
                                {
                                    ret = ErrorCodes.ErrorServiceOperation;
                                    Logger.WriteLogLine("The stop operation timed out");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Logger.WriteLogLine("operation returned error:" + outParams["ReturnValue"]?.ToString());

                        }

                        
                        // Start Operation
                        Logger.WriteLogLine("Service Start operation:" + strService);
                        outParams = service.InvokeMethod("StartService", null, null);
                    }
                    // Without bWait the method leaves after issuing the call, without reading its
                    // ReturnValue, and returns the value ret had before.
                    if (bWait == false)
                        break;
                    if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
                    {
                        ret = 0;

                        // After a successful stop the code waits for state 1 and then leaves;
                        // after a start or restart it skips this and waits for state 0 below.
                        if (nOperation == 1)
                        {
                            nCount = 0;
                            while (1 != GetServiceState(strService, gbVars))
                            {
                                Thread.Sleep(1000);
                                nCount++;
                                if (nCount == 10)
                                {
                                    ret = ErrorCodes.ErrorServiceOperation;
                                    Logger.WriteLogLine("The stop operation timed out");
                                    break;
                                }
                            }
                        }
                        if (nOperation == 1)
                            break;
                        nCount = 0;
                        // ret is reset to 0 above, so a start that reaches state 0 within 10
                        // one-second polls returns 0, and otherwise ErrorServiceOperation is
                        // returned.
                        while (0 != GetServiceState(strService, gbVars))
                        {
                            Thread.Sleep(1000);
                            nCount++;
                            if (nCount == 10)
                            {
                                ret = ErrorCodes.ErrorServiceOperation;
                                Logger.WriteLogLine("The start operation timed out");
                                break;
                            }
                        }
                        break;
                    }
                    else
                    {
                        Logger.WriteLogLine("operation returned error:" + outParams["ReturnValue"]?.ToString());
                        ret = ErrorCodes.ErrorServiceOperation;
                        break;
                    }


                }
            }
            catch(Exception ex)
            {
                Logger.WriteLogLine("Service operation exception:" + ex.ToString());
                return ErrorCodes.ErrorServiceOperation;
            }
            Logger.WriteLogLine("End ServiceOperation");
            return ret;
        } // End of ServiceOperation


        /// <summary>
        /// Adds a synthetic SCSI controller to the VM found by name and GUID and returns 0,
        /// ErrorGetContoller when the VM is not found, or ErrorCreateSCSICtrl when the add fails.
        /// The WMI method and the controller's resource subtype depend on gbVars.wmiType.
        /// </summary>
        public static int AddSCSIController(string strVmName, string strIdGuid, GlobalVars gbVars)
        {
            int ret = 0;
            ManagementObject objSettings = null;
            ManagementObject objVhdSD = null;
            ManagementObject objComputer = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            // Get the Target VM
            objComputer = Utility.GetTargetComputer(strVmName, gbVars.m_MngScope, strIdGuid, false);
            if (objComputer == null)
            {
                ret = ErrorCodes.ErrorGetContoller;
                return ret;
            }
            // The settings object is needed only by the V2 branch, which targets the VM's
            // configuration instead of the computer system.
            objSettings = Utility.GetVirtualMachineSettings(objComputer);
            // Create new RAId
            if (wmiSystemClassV1 == gbVars.wmiType)
            {
                // is Windows 8 
                Logger.WriteLogLine("Calling AddVirtualSystemResources");
                objVhdSD = Utility.GetResourceAllocationsettingDataDefault(gbVars.m_MngScope, 6,
                "Microsoft Synthetic SCSI Controller", "");
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                inParams["TargetSystem"] = objComputer.Path.Path;
                inParams["ResourcesettingData"] = new string[] { objVhdSD.GetText(TextFormat.CimDtd20) };
                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
            }
            // outParams is assigned only in the V1 and V2 branches, and the ReturnValue check
            // below reads it after either one.
            if (wmiSystemClassV2 == gbVars.wmiType)
            {
                // is windows 8.1
                Logger.WriteLogLine("Get GetResourceAllocationSettingData");
                objVhdSD = Utility.GetResourceAllocationsettingDataDefault(gbVars.m_MngScope, 6,
                "Microsoft:Hyper-V:Synthetic SCSI Controller", "");
                Logger.WriteLogLine("Get AddResourceSettings method");
                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                Logger.WriteLogLine("Set AffectedConfiguration");
                inParams["AffectedConfiguration"] = objSettings.Path.Path;
                string strResSettings = objVhdSD.GetText(TextFormat.CimDtd20);
                Logger.WriteLogLine("Set ResourceSettings");
                inParams["ResourceSettings"] = new string[] { strResSettings };
                Logger.WriteLogLine("Call AddResourceSettings");
                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);

            }
            // A started job counts as success only if JobCompleted reports completion; immediate
            // success gives 0 and any other code gives ErrorCreateSCSICtrl.
            if ((UInt32)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
            {

                if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == false)
                {
                    ret = ErrorCodes.ErrorCreateSCSICtrl;
                }
            }
            else if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
            {
                ret = 0;
            }
            else
            {
                ret = ErrorCodes.ErrorCreateSCSICtrl;
            }
            Logger.WriteLogLine("Clean up for AddSCSIController");
            if (objSettings != null) { objSettings.Dispose(); }
            if (objComputer != null) { objComputer.Dispose(); }
            if (objVhdSD != null) { objVhdSD.Dispose(); }
            if (inParams != null) { inParams.Dispose(); }
            if (outParams != null) { outParams.Dispose(); }
            return ret;

        } // End of AddSCSIController



        /// <summary>
        /// Opens a console window for the VM on the local machine by starting vmconnect.exe, first
        /// from the Hyper-V folder under Program Files and then from Sysnative. The method does not
        /// wait for the process and returns 0 whether or not it started.
        /// </summary>
        public static int VMRunVMConnect(string inStrVmName, string inStrIdGuid)
        {
            Logger.WriteLogLine("VMRunVMConnect Start");
            string strPath;
            int ret = 0;
            try
            {
                // If neither path exists, the second path is still used and Process.Start throws,
                // which the catch only logs.
                strPath = string.Format("{0}\\vmconnect.exe", "C:\\Program Files\\Hyper-V");
                if (!File.Exists(strPath))
                {
                    Logger.WriteLogLine("system32 vmconnect.exe not found");
                    strPath = string.Format("{0}\\vmconnect.exe", "C:\\Windows\\Sysnative");
                }
                if (!File.Exists(strPath))
                {
                    Logger.WriteLogLine("Sysnative vmconnect.exe not found");
                }
                Logger.WriteLogLine(string.Format("{0} localhost \"{1}\" -G {{{2}}}", strPath, inStrVmName, inStrIdGuid));
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = strPath;
                // The doubled braces in the format string give literal braces, so a VM "Web01" is
                // passed as: localhost "Web01" -G {guid}, with the GUID wrapped in braces.
                proc.StartInfo.Arguments = string.Format("localhost \"{0}\" -G {{{1}}}", inStrVmName, inStrIdGuid);
                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                proc.Start();
            }
            catch (Exception exc)
            {
                Logger.WriteLogLine(exc.ToString());
            }
            Logger.WriteLogLine("VMRunVMConnect ");
            return ret;
        } // End of VMRunVMConnect


        /// <summary>
        /// Writes raw 16-bit RGB565 pixel data of nX by nY pixels to strFile as a PNG; imageData
        /// must hold at least nX * nY * 2 bytes, or the row copy throws.
        /// </summary>
        private static void SaveImageData(string strFile, byte[] imageData, int nX, int nY) 
        { 
             System.Drawing.Bitmap test = new System.Drawing.Bitmap(nX, nY, 
                 System.Drawing.Imaging.PixelFormat.Format16bppRgb565); 
             System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, nX, nY); 
             System.Drawing.Imaging.BitmapData bmpData = test.LockBits(rect, 
                 System.Drawing.Imaging.ImageLockMode.ReadWrite, 
                 System.Drawing.Imaging.PixelFormat.Format16bppRgb565); 
 
 
            IntPtr ptr = bmpData.Scan0; 
            // The buffer is sized by Stride, not by nX * 2, because bitmap rows can be padded; for
            // example nX = 81 gives 162 bytes of pixels per row and a stride of 164.
            byte[] rgbValues = new byte[nY* bmpData.Stride]; 


            // Rows are copied one at a time so each source row of nX * 2 bytes lands at the start
            // of its padded destination row, leaving the padding bytes at zero.
            for (int counter = 0; counter < nY; counter++) 
             { 
                 System.Buffer.BlockCopy(imageData, counter * nX*2, rgbValues, counter * 
                     bmpData.Stride, nX*2); 
             } 
             // The whole padded buffer is copied into the locked bitmap memory in one call, and
             // UnlockBits must follow before the bitmap can be saved.
             System.Runtime.InteropServices.Marshal.Copy(rgbValues, 0, ptr, rgbValues.Length);
            test.UnlockBits(bmpData); 
 
 
            test.Save(strFile, System.Drawing.Imaging.ImageFormat.Png); 
            test.Dispose();
             
        }
        /// <summary>
        /// Fetches a thumbnail of the VM at resX by resY pixels and saves it as a PNG at
        /// strFilePath, writing the outcome to the console. It returns a session or connection
        /// code, -1 when the VM is not found, and 0 otherwise, even when the thumbnail call fails.
        /// </summary>
        public static int VMGetSystemThumbNail(string inStrVmName, string inStrIdGuid, string strFilePath, int resX, int resY,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            int ret = 0;

            int nRes = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (nRes > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRes)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == nRes)
                    {
                        nRes = 0;
                    }
                    else
                    {
                        return nRes;
                    }
                }
            }
            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }



            // Get the Target VM
            ManagementObject objVM = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid, false);
            if (objVM == null)
            {
                Logger.WriteLogLine("Error getting target vm");
                nRes = -1;
                return nRes;
            }
            // The settings are reached through Msvm_SettingsDefineState with the VM as
            // ManagedElement, and only the first setting returned is used as the thumbnail target.
            ManagementObjectCollection settingsCollection = objVM.GetRelated(
                "Msvm_VirtualSystemsettingData",
                "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null);
            ManagementObject vmSettings = null;
            foreach (System.Management.ManagementBaseObject settings in settingsCollection)
            {
                vmSettings = (ManagementObject)settings;
                break;
            }
            // The requested width and height must match the pixel size passed to SaveImageData
            // below, which lays out the returned bytes using resX and resY.
            ManagementBaseObject	inParams = gbVars.m_virtualSystemService.GetMethodParameters("GetVirtualSystemThumbnailImage");


            inParams["HeightPixels"] = resY;
            inParams["WidthPixels"] = resX;
            inParams["TargetSystem"] = vmSettings.Path.Path ;
            ManagementBaseObject outParams = gbVars.m_virtualSystemService.InvokeMethod("GetVirtualSystemThumbnailImage", inParams, null);
            if ((UInt32)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
            {
                if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == true)
                {
                    SaveImageData(strFilePath, (byte[])outParams["ImageData"], resX, resY);
                    Console.WriteLine("VM '{0}' thumbnail were retrieved successfully.", objVM["ElementName"]);
                }
                else
                {
                    Console.WriteLine("Failed to retrieve VM thumbnail");
                }
            }
            else if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
            {
                SaveImageData(strFilePath, (byte[])outParams["ImageData"], resX, resY);
                Console.WriteLine("VM '{0}' thumbnail were retrieved successfully.", objVM["ElementName"]);
            }
            else
            {
                Console.WriteLine("Failed to retrieve VM thumbnail with error {0}", outParams["ReturnValue"]);
            }


            return ret;
        }

        /// <summary>
        /// Returns the VM's EnabledState as an int, or a session or connection code when the
        /// connection fails.
        /// </summary>
        public static int VMGetMachineState( string inStrVmName, string inStrIdGuid, string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {

            int ret = 0;


            ret = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (ret > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == ret)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == ret)
                    {
                        ret = 0;
                    }
                    else
                    {
                        return ret;
                    }
                }
            }
            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            // Get the Target VM
            ManagementObject objVM = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid, false);
            // When no VM is found ret is -1, and reading EnabledState on the null object throws,
            // which the empty catch swallows, so -1 is returned.
            if (objVM == null)
            {
                ret = -1;
            }


            try
            {
                // If the value cannot be parsed, ret keeps its earlier value of 0.
                ret = Int32.Parse(objVM["EnabledState"].ToString());
            }
            catch (Exception)
            {
            }


            return ret;
        } // VMGetMachineState


        /// <summary>
        /// Asks the VM to move to nNewState through RequestStateChange and returns 0 on success,
        /// ErrorFindVm when the VM is not found, ErrorChangeState on failure, or a session or
        /// connection code.
        /// </summary>
        public static int VMChangeStateMachine(string inStrVmName, string inStrIdGuid, int nNewState,
            string strTargetMachine, string strDomain, string strUsername,
            string strPassword)

        {

            Logger.WriteLogLine("VMChangeStateMachine Start");
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            int ret = 0;
            ret = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (ret > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == ret)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == ret)
                    {
                        ret = 0;
                    }
                    else
                    {
                        return ret;
                    }
                }
            }
            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }


            // Get the Target VM
            ManagementObject objVM = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid, false);
            if (objVM == null)
            {
                ret = ErrorCodes.ErrorFindVm;
            }
            else
            {
                // Both WMI versions take the same steps: the parameter shape comes from the
                // virtual system service, and the method is invoked on the VM object itself.
                if (wmiSystemClassV1 == gbVars.wmiType)
                {
                    // is Windows 8 
                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("RequestStateChange");
                    inParams["RequestedState"] = nNewState;
                    outParams = objVM.InvokeMethod("RequestStateChange", inParams, null);
                }
                if (wmiSystemClassV2 == gbVars.wmiType)
                {
                    // is blue or V.next code
                    inParams = gbVars.m_virtualSystemService.GetMethodParameters("RequestStateChange");
                    inParams["RequestedState"] = nNewState;
                    outParams = objVM.InvokeMethod("RequestStateChange", inParams, null);
                }
                // A started job counts as success only once JobCompleted confirms it; immediate
                // success is 0 and any other code is ErrorChangeState.
                if ((UInt32)outParams["ReturnValue"] == Constants.WMI_JOB_STATUS_STARTED)
                {
                    if (Utility.JobCompleted(outParams, gbVars.m_MngScope) == true)
                    {
                        ret = 0;
                    }
                    else
                    {
                        ret = ErrorCodes.ErrorChangeState;
                    }
                }
                else if ((UInt32)outParams["ReturnValue"] == Constants.WMI_SUCCESS)
                {
                    ret = 0;
                }
                else
                {
                    ret = ErrorCodes.ErrorChangeState;
                }
            }
            if (inParams != null) { inParams.Dispose(); }
            if (outParams != null) { outParams.Dispose(); }
            Logger.WriteLogLine("VMChangeStateMachine End");
            return ret;

        } // VMChangeStateMachine

        /// <summary>
        /// Prints each property to the console as &lt;Name&gt;Value&lt;/Name&gt;, one line per
        /// property.
        /// </summary>
        public static void PrintProps(ref PropertyDataCollection properties)
        {
            foreach (PropertyData prop in properties)
            {
                try
                {
                    // A property with a null value throws in ToString, and the catch prints a
                    // fallback line for that property instead of stopping the loop.
                    Console.WriteLine(String.Format("<{0}>{1}</{0}>",
                                      prop.Name, prop.Value.ToString()));
                }
                catch (Exception)
                {
                    Console.WriteLine("Failed to write out prop for " + prop.ToString());

                } // try 
            } // foreach  
        } // PrintProps

        /// <summary>
        /// Writes each property to the log as &lt;Name&gt;Value&lt;/Name&gt; between a start banner
        /// and an end banner; the end banner is written even if the loop fails.
        /// </summary>
        public static void LogProps(ref PropertyDataCollection properties)
        {
            try
            {
                Logger.WriteLogLine("***********************************PropertyDataCollection*************************************");

                foreach (PropertyData prop in properties)
                {
                    try
                    {
                        Logger.WriteLogLine(String.Format("<{0}>{1}</{0}>",
                                          prop.Name, prop.Value.ToString()));
                    }
                    catch (Exception)
                    {
                        // The fallback message for a property that cannot be written goes to the
                        // console, not to the log.
                        Console.WriteLine("Failed to write out prop for " + prop.ToString());

                    } // try 
                } // foreach  

            }
            catch (Exception)
            {
            }
            Logger.WriteLogLine("************************************End  PropertyDataCollection*******************************");
        }

    } // class
} // namespace
