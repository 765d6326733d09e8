/*
 * Drives Hyper-V through WMI to list and export backup reference points, convert recovery
 * checkpoints into reference points, create checkpoints and new machines, set notes and memory,
 * and restart the RezoomMount helper process. Most methods that take host credentials first open
 * or reuse a per-host session through SessionManager, treating an already existing session as
 * success, and then fetch that host's GlobalVars, whose scope and service objects carry every
 * later WMI call. The machine is found by name and identifier through Utility.GetTargetComputer
 * before the WMI method is invoked. A Started return value is followed by Utility.JobCompleted,
 * which waits on the job; a 0 return means the call finished synchronously. The wmiType value
 * chooses between the v1 and v2 method names and parameter shapes, and results come back as int
 * status codes where 0 means success.
 */
using System;
using System.Management;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Returns, through objReferencePoints, the objects of class
        /// Msvm_VirtualSystemReferencePoint related to the machine under any association. Returns 0
        /// on success. Returns ERR_INVALID_CREDENTIALS when the session cannot be opened or found,
        /// ERR_VM_NOT_FOUND when the machine lookup fails, and ErrorGetReferencePoints when
        /// GetRelated throws. objReferencePoints stays null on every failure path.
        /// </summary>
        public static int VmGetReferencePoints(string strVmName, string strVmUUID, string strTargetMachine, string strDomain, string strUsername, string strPassword, out ManagementObjectCollection objReferencePoints)
        {
            Logger.WriteLogLine("VmGetReferencePoints Start");
            
            // Assigned before any early return because an out parameter must be set on every path
            // out of the method.
            objReferencePoints = null;
            int nStatus = 0;
            // Every session call in this file passes the same two false flags. A positive result
            // is an error code. ErrorSessionAlreadyExists means this host already has an open
            // session, so it is treated as success and that session is used below.
            int nLocalStatus = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (nLocalStatus > 0)
            {
                // ErrorGetHypervApi is reported to the caller as a credentials failure rather than
                // passed through unchanged; other positive codes are returned as they are.
                if (ErrorCodes.ErrorGetHypervApi == nLocalStatus)
                {
                    return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nLocalStatus)
                {
                    nLocalStatus = 0;
                }
                else
                {
                    return nLocalStatus;
                }
            }

            // The session is found by host name alone, so the domain and user take no part in this
            // lookup once a session exists.
            GlobalVars objVariables = SessionManager.FindSession(strTargetMachine);
            if (objVariables == null)
            {
                // A session that cannot be found after a successful begin is also reported as a
                // credentials failure.
                return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
            }

            // The machine is matched by name and identifier. Every lookup in this file passes the
            // same false flag.
            ManagementObject virtualMachine = Utility.GetTargetComputer(strVmName, objVariables.m_MngScope, strVmUUID, false);

            if (virtualMachine == null)
            {
                nStatus = (int)ErrorCode.ERR_VM_NOT_FOUND;
                return nStatus;
            }

            try
            {
                // An empty relationship class matches any association. The machine takes the
                // Antecedent role and each returned reference point the Dependent role.
                objReferencePoints = virtualMachine.GetRelated("Msvm_VirtualSystemReferencePoint", "", null, null, "Dependent", "Antecedent", false, null);
            }
            catch (Exception e)
            {
                Logger.WriteLogLine(string.Format("Exception: VmExportVmBackupCheckpoint failed with error {0}", e.ToString()));
                nStatus = ErrorCodes.ErrorGetReferencePoints;
            }
            Logger.WriteLogLine("VmGetReferencePoints End");
            return nStatus;
        }

        /// <summary>
        /// Exports one checkpoint of the machine as a differential backup. The base is the
        /// reference point whose InstanceID equals strReferenceId, and files go directly into
        /// strExportDestitnation with no machine subdirectory. Returns 0 on success or
        /// ERR_VM_NOT_FOUND. Returns ERR_CP_NOTFOUND when the checkpoint lookup yields no object,
        /// and a positive status from that lookup as it is. Returns ERR_FAILED_TO_EXPORT_CP when
        /// the export fails or anything in the export block throws.
        /// </summary>
        public static int VmExportVmBackupCheckpoint(string inStrVmName, string inStrIdGuid, string strChekpointUUIID, string strReferenceId, string strExportDestitnation, string strTargetMachine, string strDomain,
                                            string strUsername, string strPassword)
        {
            Logger.WriteLogLine("VmExportVmBackupCheckpoint Start");
            
            int nStatus = 0;
            ManagementBaseObject outParams = null;
            ManagementBaseObject inParams = null;

            // Same session handling as VmGetReferencePoints: an already existing session counts as
            // success, and ErrorGetHypervApi becomes a credentials error.
            int nLocalStatus = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (nLocalStatus > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nLocalStatus)
                {
                    return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nLocalStatus)
                {
                    nLocalStatus = 0;
                }
                else
                {
                    return nLocalStatus;
                }
            }

            GlobalVars objVariables = SessionManager.FindSession(strTargetMachine);
            if (objVariables == null)
            {
                return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
            }

            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName, objVariables.m_MngScope, inStrIdGuid, false);

            if (virtualMachine == null)
            {
                nStatus = (int)ErrorCode.ERR_VM_NOT_FOUND;
            }
            else
            {
                ManagementObjectCollection vmSnapshot;
                Utility.GetVirtualSystemSnapshot(virtualMachine, strChekpointUUIID, out vmSnapshot, false, objVariables.wmiType);
                ManagementObject snapShotTarget = null;
                // The export goes ahead only when this status is zero or negative and an object
                // came back. A positive status skips the export and is returned as it is.
                nStatus = HypOperations.GetCheckPointObject(inStrVmName, inStrIdGuid, strChekpointUUIID, strTargetMachine, strDomain, strUsername, strPassword, out snapShotTarget);

                if (0 >= nStatus)
                {
                    if (null == snapShotTarget)
                    {
                        nStatus = (int)ErrorCode.ERR_CP_NOTFOUND;
                    }
                    else
                    {
                        try
                        {
                            ManagementObjectCollection resPoints;
                            // Runs the same session setup and machine lookup again for the same
                            // host and machine, then gives the full set of reference points to
                            // scan.
                            nStatus = HypOperations.VmGetReferencePoints(inStrVmName, inStrIdGuid, strTargetMachine, strDomain, strUsername, strPassword, out resPoints);

                            ManagementObject diffBaseRP = null;
                            // Linear scan with a case-sensitive, ordinal InstanceID comparison.
                            // The first match wins and ends the loop.
                            foreach (ManagementObject resPoint in resPoints)
                            {
                                if (strReferenceId.Equals(resPoint["InstanceID"].ToString()))
                                {
                                    diffBaseRP = resPoint;
                                    break;
                                }
                            }

                            // The export setting data is read from the machine through
                            // Msvm_SystemExportSettingData and edited only in memory. It reaches
                            // the host as text in the ExportSystemDefinition call below.
                            ManagementObject exportSettingsObject = Utility.GetFirstObjectFromCollection(
                                    virtualMachine.GetRelated(
                                    "Msvm_VirtualSystemExportSettingData",
                                    "Msvm_SystemExportSettingData",
                                    null,
                                    null, null, null,
                                    false,
                                    null),
                                    false
                                );

                            // These settings copy storage but not runtime state and create no
                            // export subdirectory. They tie the export to the chosen checkpoint,
                            // with the matched reference point as the differential base.
                            exportSettingsObject["CopySnapshotConfiguration"] = 3;
                            exportSettingsObject["CopyVmRuntimeInformation"] = false;
                            exportSettingsObject["CopyVmStorage"] = true;
                            exportSettingsObject["CreateVmExportSubdirectory"] = false;
                            exportSettingsObject["SnapshotVirtualSystem"] = snapShotTarget.Path.Path;
                            exportSettingsObject["DifferentialBackupBase"] = diffBaseRP.Path.Path;

                            // Parameters come from the virtual system management service held by
                            // the session, and the same service runs the call.
                            inParams = objVariables.m_virtualSystemService.GetMethodParameters("ExportSystemDefinition");
                            inParams["ComputerSystem"] = virtualMachine.Path.Path;
                            inParams["ExportDirectory"] = strExportDestitnation;
                            // The edited settings instance is serialized as CIM DTD 2.0 text and
                            // passed as the ExportSettingData argument.
                            inParams["ExportSettingData"] = exportSettingsObject.GetText(TextFormat.CimDtd20);

                            outParams = objVariables.m_virtualSystemService.InvokeMethod("ExportSystemDefinition", inParams, null);
                            // ReturnCode.Started means the method started an asynchronous
                            // job, and JobCompleted waits on it. A failed job sets
                            // ERR_FAILED_TO_EXPORT_CP.
                            if (((uint)outParams["ReturnValue"]) == ReturnCode.Started)
                            {
                                if (Utility.JobCompleted(outParams, objVariables.m_MngScope))
                                    Logger.WriteLogLine("VmExportVmBackupCheckpoint Task Completed");
                                else
                                    nStatus = (int)ErrorCode.ERR_FAILED_TO_EXPORT_CP;
                            }
                            else if (((uint)outParams["ReturnValue"]) == 0)
                            {
                                // A 0 return means the export finished within the call, so there
                                // is no job to wait on.
                                Logger.WriteLogLine("VmExportVmBackupCheckpoint Task Completed");
                            }
                            else
                            {
                                Logger.WriteLogLine(string.Format("VmExportVmBackupCheckpoint with error {0}", outParams["ReturnValue"]));
                                nStatus = (int)ErrorCode.ERR_FAILED_TO_EXPORT_CP;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLogLine(string.Format("Exception: VmExportVmBackupCheckpoint failed with error {0}", ex.ToString()));
                            nStatus = (int)ErrorCode.ERR_FAILED_TO_EXPORT_CP;
                        }
                    }
                }
            }
            // Cleanup runs on every path past the machine lookup. inParams and outParams are still
            // null when the export block was never entered, so only the objects that exist are
            // disposed.
            if (null != inParams)
                inParams.Dispose();

            if (null != outParams)
                outParams.Dispose();

            if (null != virtualMachine)
                virtualMachine.Dispose();
            Logger.WriteLogLine("VmExportVmBackupCheckpoint End");
            return nStatus;
        }

        /// <summary>
        /// Saves the machine's thumbnail to strFilename at 320 by 240; true when VMGetSystemThumbNail
        /// returns 0.
        /// </summary>
        public static bool GetVmThumbNail(string strFilename, string strVmName, string strVmUUID, string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            bool success = VMGetSystemThumbNail(strVmName, strVmUUID, strFilename, 320, 240, strTargetMachine, strDomain, strUsername, strPassword) == 0;
            return success;
        }

        /// <summary>
        /// Converts a recovery checkpoint into a reference point and returns its properties in
        /// refPointInfo. Returns 0 on success or ERR_INVALID_CREDENTIALS, ERR_VM_NOT_FOUND or
        /// ERR_CP_NOTFOUND. Returns ERR_CP_CONVERT when the checkpoint has another type, when the
        /// job or call fails, or when an exception occurs. refPointInfo is a new object on every
        /// path, but it is filled only when the conversion ran as a job that completed.
        /// </summary>
        public static int VmConvertVmBackupCheckpoint(string inStrVmName, string inStrIdGuid, string strChekpointUUIID, string strTargetMachine, string strDomain,
                                                        string strUsername, string strPassword, out VmReferencePoint refPointInfo)
        {
            Logger.WriteLogLine("ConvertVmBackupCheckpoint Start");
            // Created before any early return so the out parameter is always set and the logging
            // below always has an object to read.
            refPointInfo = new VmReferencePoint();

            // Runs before the session opens, so BeginNewSession and the checkpoint lookup receive
            // the user and domain values that SplitAuthInfo rewrites.
            SplitAuthInfo(ref strUsername, ref strDomain);
            int nStatus = 0;
            ManagementBaseObject outParams = null;
            ManagementBaseObject inParams = null;
            nStatus = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);

            if (nStatus > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nStatus)
                {
                    return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nStatus)
                {
                    nStatus = 0;
                }
                else
                {
                    return nStatus;
                }
            }

            GlobalVars objVariables = SessionManager.FindSession(strTargetMachine);
            if (objVariables == null)
            {
                return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
            }

            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName, objVariables.m_MngScope, inStrIdGuid, false);

            if (virtualMachine == null)
            {
                nStatus = (int)ErrorCode.ERR_VM_NOT_FOUND;
            }
            else
            {
                ManagementObjectCollection vmSnapshot;
                Utility.GetVirtualSystemSnapshot(virtualMachine, strChekpointUUIID, out vmSnapshot, false, objVariables.wmiType);
                ManagementObject virtualSystemSnapshot = null;
                nStatus = HypOperations.GetCheckPointObject(inStrVmName, inStrIdGuid, strChekpointUUIID, strTargetMachine, strDomain, strUsername, strPassword, out virtualSystemSnapshot);

                if (0 >= nStatus)
                {
                    if (null == virtualSystemSnapshot)
                    {
                        nStatus = (int)ErrorCode.ERR_CP_NOTFOUND;
                    }
                    else
                    {
                        try
                        {
                            string virtualSystemType = (string)virtualSystemSnapshot["VirtualSystemType"];
                            Logger.WriteLogLine(string.Format("Target ConvertVmBackupCheckpoint {0}, type {1}", virtualSystemSnapshot.Path.Path, virtualSystemType));

                            // Only checkpoints whose VirtualSystemType matches the recovery type,
                            // ignoring case, are converted. Any other type jumps straight to
                            // cleanup, so the refPointInfo logging block is skipped.
                            if (!virtualSystemType.Equals("Microsoft:Hyper-V:Snapshot:Recovery", StringComparison.InvariantCultureIgnoreCase))
                            {
                                Logger.WriteLogLine(string.Format("Checkpoint type mismatch, CP type {0}", virtualSystemType));
                                nStatus = (int)ErrorCode.ERR_CP_CONVERT; // checkpoint type mismatch
                                goto closeConnection;
                            }
                            else
                            {
                                // The conversion is invoked on the snapshot service, not on the
                                // system service that the export uses.
                                inParams = objVariables.m_virtualSystemSnapshotService.GetMethodParameters("ConvertToReferencePoint");
                                inParams["AffectedSnapshot"] = virtualSystemSnapshot.Path.Path;

                                outParams = objVariables.m_virtualSystemSnapshotService.InvokeMethod("ConvertToReferencePoint", inParams, null);
                                if (((uint)outParams["ReturnValue"]) == ReturnCode.Started)//check job creation
                                {
                                    if (Utility.JobCompleted(outParams, objVariables.m_MngScope))
                                    {
                                        Logger.WriteLogLine("ConvertVmBackupCheckpoint Task Completed");
                                        // The finished job is re-read from the path held in
                                        // outParams["Job"]. The new reference point is then
                                        // reached through the job's associations, not through the
                                        // method's output.
                                        ManagementObject snapshotJob = new ManagementObject(objVariables.m_MngScope, new ManagementPath((string)outParams["Job"]), null);
                                        var _ = snapshotJob.Properties;
                                        // The first related Msvm_VirtualSystemReferencePoint is
                                        // taken as the result of the conversion.
                                        ManagementObject resPoint = Utility.GetFirstObjectFromCollection(snapshotJob.GetRelated("Msvm_VirtualSystemReferencePoint"), false);
                                        var __ = resPoint.Properties;
                                        refPointInfo.srtInstanceID = (string)resPoint["InstanceID"];
                                        refPointInfo.strElementName = (string)resPoint["ElementName"];
                                        refPointInfo.strVirtualSystemIdentifier = (string)resPoint["VirtualSystemIdentifier"];
                                        refPointInfo.nReferencePointType = (UInt16)resPoint["ReferencePointType"];// UInt16
                                        refPointInfo.nConsistencyLevel = (UInt16)resPoint["ConsistencyLevel"];// UInt16
                                        // Each array is copied into a new List<string>, so
                                        // refPointInfo holds no reference to the WMI property
                                        // arrays.
                                        refPointInfo.lstVirtualDiskIdentifiers = new List<string>((string[])resPoint["VirtualDiskIdentifiers"]);// string[] array
                                        refPointInfo.ResilientChangeTrackingIdentifiers = new List<string>((string[])resPoint["ResilientChangeTrackingIdentifiers"]);// string[] array
                                    }
                                    else
                                    {
                                        Logger.WriteLogLine("ConvertVmBackupCheckpoint Task Failed");
                                        nStatus = (int)ErrorCode.ERR_CP_CONVERT;
                                    }
                                }
                                else if (((uint)outParams["ReturnValue"]) == 0)
                                {
                                    // A synchronous 0 return creates no job to read from, so
                                    // refPointInfo keeps the values set by new VmReferencePoint().
                                    Logger.WriteLogLine("ConvertVmBackupCheckpoint Task Completed");
                                }
                                else
                                {
                                    Logger.WriteLogLine(string.Format("ConvertVmBackupCheckpointfailed with error {0}", outParams["ReturnValue"]));
                                    nStatus = (int)ErrorCode.ERR_CP_CONVERT;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLogLine(string.Format("Exception: ConvertVmBackupCheckpoint failed with error {0}", ex.ToString()));
                            nStatus = (int)ErrorCode.ERR_CP_CONVERT;
                        }

                        // The logging block has its own try, so any exception raised while writing
                        // the fields leaves nStatus as the conversion set it.
                        try
                        {
                            Logger.WriteLogLine("RCT Reference object");
                            Logger.WriteLogLine("--------------------");

                            Logger.WriteLogLine(string.Format("   refPointInfo.srtInstanceID {0}", refPointInfo.srtInstanceID));
                            Logger.WriteLogLine(string.Format("   refPointInfo.strElementName {0}", refPointInfo.strElementName));
                            Logger.WriteLogLine(string.Format("   refPointInfo.strVirtualSystemIdentifier {0}", refPointInfo.strVirtualSystemIdentifier));
                            Logger.WriteLogLine(string.Format("   refPointInfo.nReferencePointType {0}", refPointInfo.nReferencePointType));
                            Logger.WriteLogLine(string.Format("   refPointInfo.nConsistencyLevel {0}", refPointInfo.nConsistencyLevel));
                            foreach (string vd in refPointInfo.lstVirtualDiskIdentifiers)
                            {
                                Logger.WriteLogLine(string.Format("   refPointInfo.lstVirtualDiskIdentifiers {0}", vd));
                            }
                            foreach (string vd in refPointInfo.ResilientChangeTrackingIdentifiers)
                            {
                                Logger.WriteLogLine(string.Format("   refPointInfo.ResilientChangeTrackingIdentifiers {0}", vd));
                            }

                            Logger.WriteLogLine("--------------------");
                        }
                        catch(Exception ex)
                        {

                        }
                    }
                }
            }

        // Reached by falling through and by the goto after a type mismatch. Only objects that were
        // created are disposed.
        closeConnection:
            if (null != inParams)
                inParams.Dispose();

            if (null != outParams)
                outParams.Dispose();

            if (null != virtualMachine)
                virtualMachine.Dispose();
            Logger.WriteLogLine("ConvertVmBackupCheckpoint End");
            return nStatus;
        }


        /// <summary>
        /// Creates a checkpoint of the machine and, when strChekpointName is not empty, renames it.
        /// Returns the checkpoint identifier, and on job-based creation the machine's disk paths.
        /// nType gives the snapshot type directly below 40000 and packs a type and a consistency
        /// level from 40000 up. Returns 0 on success or ERR_INVALID_CREDENTIALS, ERR_VM_NOT_FOUND
        /// or ERR_VM_CHKPOINT_CREATE.
        /// </summary>
        public static int VmCreateCheckpoint(string inStrVmName, string inStrIdGuid, string strChekpointName, int nType, string strTargetMachine, string strDomain,
                                                        string strUsername, string strPassword, out string outStrCheckPointId, out List<string> lstVirtualDisks)
        {
            Logger.WriteLogLine("VmCreateCheckpoint Start");

            SplitAuthInfo(ref strUsername, ref strDomain);
            int nStatus = 0;
            ManagementBaseObject outParams = null;
            ManagementBaseObject inParams = null;
            // lstDisks and lstVirtualDisks point to the same list. The caller always receives a
            // list, empty on failure, and disks added later through lstVirtualDisks reach it.
            List<String> lstDisks = new List<String>();
            lstVirtualDisks = lstDisks;
            // Set before the session opens so every early return hands back an empty identifier
            // rather than an unassigned one.
            outStrCheckPointId = "";
            nStatus = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (nStatus > 0)
            {
                if(ErrorCodes.ErrorGetHypervApi == nStatus)
                {
                    return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
                }
                else if(ErrorCodes.ErrorSessionAlreadyExists == nStatus)
                {
                    nStatus = 0;
                }
                else
                {
                    return nStatus;
                }
            }

            GlobalVars objVariables = SessionManager.FindSession(strTargetMachine);
            if (objVariables == null)
            {
                return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
            }
            
            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName, objVariables.m_MngScope, inStrIdGuid, false);

            if (virtualMachine == null)
            {
                Logger.WriteLogLine("No Matching VM found");
                nStatus = (int)ErrorCode.ERR_VM_NOT_FOUND;
            }
            else
            {
                ManagementObject virtualMachineSetting = null;
                // The machine's current setting data is read before the checkpoint is taken. The
                // disk lists further down come from this object, not from the new checkpoint.
                virtualMachineSetting = Utility.GetFirstObjectFromCollection(
                                virtualMachine.GetRelated(
                               "Msvm_VirtualSystemSettingData",
                               "Msvm_SettingsDefineState",
                               null,
                               null, null, null,
                               false,
                               null),
                               false
                               );

                // On v1 the create call takes only the source system. The type and consistency
                // level play no part, and the name is applied afterwards.
                if( wmiSystemClassV1 == objVariables.wmiType)
                {
                    inParams = objVariables.m_virtualSystemService.GetMethodParameters("CreateVirtualSystemSnapshot");
                    inParams["SourceSystem"] = virtualMachine.Path.Path;
                    outParams = objVariables.m_virtualSystemService.InvokeMethod("CreateVirtualSystemSnapshot", inParams, null);
                }
                if(wmiSystemClassV2 == objVariables.wmiType)
                {
                    try
                    {
                        ManagementClass classSystemSnapshotSettings = new ManagementClass(objVariables.m_MngScope, new ManagementPath("Msvm_VirtualSystemSnapshotSettingData"), null);
                        int consistencyLvl = 0;
                        string strSnapshotSettings = null;
                        Logger.WriteLogLine(string.Format("snapshotType is set to: {0}", nType));
                        // The listed codes map as follows: 40000, 40001 and 40002 give nType 32768
                        // with level 0, 1 and 2, and 40010, 40011 and 40012 give nType 2 with
                        // level 0, 1 and 2. For example, 40011 becomes nType 2 with level 1. An
                        // unlisted code of 40000 or more, such as 40005, keeps its value as nType
                        // with level 0.
                        if (nType >= 40000)
                        {
                            switch (nType)
                            {
                                case 40000:
                                    nType = 32768;
                                    consistencyLvl = 0;
                                    break;
                                case 40001:
                                    nType = 32768;
                                    consistencyLvl = 1;
                                    break;
                                case 40002:
                                    nType = 32768;
                                    consistencyLvl = 2;
                                    break;
                                case 40010:
                                    nType = 2;
                                    consistencyLvl = 0;
                                    break;
                                case 40011:
                                    nType = 2;
                                    consistencyLvl = 1;
                                    break;
                                case 40012:
                                    nType = 2;
                                    consistencyLvl = 2;
                                    break;
                                default:
                                    break;
                            }

                            Logger.WriteLogLine(string.Format("nType is set to: {0}", nType));
                            Logger.WriteLogLine(string.Format("nConLvl is set to: {0}", consistencyLvl));
                            // settingData carries the consistency level to CreateSnapshot.
                            ManagementObject settingData = classSystemSnapshotSettings.CreateInstance();
                            settingData["ConsistencyLevel"] = consistencyLvl;
                            settingData["IgnoreNonSnapshottableDisks"] = true;
                            // The settings instance is turned into WMI DTD 2.0 text because
                            // SnapshotSettings is passed as a string.
                            strSnapshotSettings = settingData.GetText(TextFormat.WmiDtd20);
                            Logger.WriteLogLine(settingData.ToString());
                        }

                        inParams = objVariables.m_virtualSystemSnapshotService.GetMethodParameters("CreateSnapshot");
                        inParams["AffectedSystem"] = virtualMachine.Path.Path;
                        inParams["SnapshotType"] = nType;
                        // strSnapshotSettings is still null when nType was below 40000, so no
                        // setting data is sent with those codes.
                        inParams["SnapshotSettings"] = strSnapshotSettings;
                        outParams = objVariables.m_virtualSystemSnapshotService.InvokeMethod("CreateSnapshot", inParams, null);
                    }
                    catch(Exception ex)
                    {
                        // Any failure while building or invoking the v2 call jumps straight to
                        // cleanup with ERR_VM_CHKPOINT_CREATE and skips the return-value checks.
                        Logger.WriteLogLine(string.Format("Exception: Create virtual system snapshot failed with error {0}", ex.ToString()));
                        nStatus = (int)ErrorCode.ERR_VM_CHKPOINT_CREATE;
                        goto CloseConnection;
                    }
                }
                // Some VMMS method return success but put error message on strerror so VMMS needed polling to see if error has been updated
                if (((uint)outParams["ReturnValue"]) == ReturnCode.Started)
                {
                    // Naming, the identifier and the disk list are produced only when the job
                    // completes. A failed job leaves outStrCheckPointId empty and the list
                    // untouched.
                    if (Utility.JobCompleted(outParams, objVariables.m_MngScope))
                    {
                        //snapshot result
                        ManagementObjectCollection virtualMachineSnapshots;
                        ManagementObject virtualSystemSnapshot = null;
                        // With an empty identifier and the true flag, the returned object is the
                        // one this method renames and reports as the new checkpoint.
                        virtualSystemSnapshot = Utility.GetVirtualSystemSnapshot(virtualMachine, "", out virtualMachineSnapshots, true, objVariables.wmiType);

                        // Renaming sets ElementName on the fetched object and writes it back. v1
                        // also names the machine in ComputerSystem, while v2 passes only the
                        // settings text.
                        if (wmiSystemClassV1 == objVariables.wmiType && strChekpointName.Length > 0)
                        {
                            inParams = objVariables.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystem");
                            virtualSystemSnapshot["ElementName"] = strChekpointName;// label
                            inParams["SystemSettingData"] = virtualSystemSnapshot.GetText(TextFormat.WmiDtd20);
                            inParams["ComputerSystem"] = virtualMachine.Path.Path;
                            outParams = objVariables.m_virtualSystemService.InvokeMethod("ModifyVirtualSystem", inParams, null);
                        }
                        if (wmiSystemClassV2 == objVariables.wmiType && strChekpointName.Length > 0)
                        {
                            inParams = objVariables.m_virtualSystemService.GetMethodParameters("ModifySystemSettings");
                            virtualSystemSnapshot["ElementName"] = strChekpointName;// label
                            inParams["SystemSettings"] = virtualSystemSnapshot.GetText(TextFormat.WmiDtd20);
                            outParams = objVariables.m_virtualSystemService.InvokeMethod("ModifySystemSettings", inParams, null);
                        }

                        // Checkpoint Id
                        outStrCheckPointId = virtualSystemSnapshot["InstanceID"].ToString().Substring(10, 36);
                        // Virtual Disks
                        if(wmiSystemClassV1 == objVariables.wmiType)
                        {
                            // On v1, every related resource allocation is checked, and the first
                            // Connection entry is kept for each one whose ResourceSubType is the
                            // virtual hard disk subtype. An item that throws, for example one with
                            // no Connection array, is skipped.
                            foreach (ManagementObject vmItems in
                                virtualMachineSetting.GetRelated(
                                        "Msvm_ResourceAllocationSettingData",
                                        "",
                                        null,
                                        null, null, null,
                                        false,
                                        null))
                            {
                                try
                                {
                                    if (vmItems["ResourceSubType"].ToString() == "Microsoft Virtual Hard Disk")
                                    {
                                        string[] connections = (string[])vmItems["Connection"];
                                        System.Console.WriteLine(connections[0]);
                                        lstVirtualDisks.Add(connections[0]);
                                    }
                                }
                                catch (Exception dex)
                                {
                                }
                            }
                        }
                        if(wmiSystemClassV2 == objVariables.wmiType)
                        {
                            // On v2, the first HostResource entry is kept for each storage
                            // allocation linked through Msvm_VirtualSystemSettingDataComponent. An
                            // item that throws is skipped and the loop goes on.
                            foreach (ManagementObject vmItems in
                                virtualMachineSetting.GetRelated(
                                        "Msvm_StorageAllocationSettingData",
                                        "Msvm_VirtualSystemSettingDataComponent",
                                        null,
                                        null, null, null,
                                        false,
                                        null))
                            {
                                try
                                {
                                    string[] hostResources = (string[])vmItems["HostResource"];
                                    System.Console.WriteLine(hostResources[0]);
                                    lstVirtualDisks.Add(hostResources[0]);
                                }
                                catch (Exception dex)
                                {
                                }
                            }

                            // Logs the checkpoint's configuration file and data root paths for
                            // diagnosis. The values change nothing in the result.
                            Logger.WriteLogLine((string)virtualSystemSnapshot["ConfigurationFile"]);
                            Logger.WriteLogLine((string)virtualSystemSnapshot["SnapshotDataRoot"]);
                            Logger.WriteLogLine((string)virtualSystemSnapshot["SnapshotDataRoot"]);
                        }

                        if (null != virtualSystemSnapshot)
                            virtualSystemSnapshot.Dispose();
                    }
                    else
                    {
                        Logger.WriteLogLine("Failed to create snapshot VM");
                        nStatus = (int)ErrorCode.ERR_VM_CHKPOINT_CREATE;
                    }
                }
                else if (((uint)outParams["ReturnValue"]) == 0)
                {
                    Logger.WriteLogLine("Snapshot was created successfully.");
                    ManagementObjectCollection virtualMachineSnapshots;
                    ManagementObject virtualSystemSnapshot = null;
                    virtualSystemSnapshot = Utility.GetVirtualSystemSnapshot(virtualMachine, "", out virtualMachineSnapshots, true, objVariables.wmiType);
                    // On the synchronous path, the same 36-character slice is returned, and no
                    // disks are listed.
                    outStrCheckPointId = virtualSystemSnapshot["InstanceID"].ToString().Substring(10, 36);
                    if (null != virtualSystemSnapshot)
                        virtualSystemSnapshot.Dispose();
                }
                else
                {
                    // Logs both the numeric return value and the whole output object before the
                    // status is set.
                    Logger.WriteLogLine(string.Format("Create virtual system snapshot failed with error {0}", outParams["ReturnValue"]));
                    Logger.WriteLogLine(string.Format("Create virtual system snapshot failed with error {0}", outParams.ToString()));
                    nStatus = (int)ErrorCode.ERR_VM_CHKPOINT_CREATE;
                }
            }

            // Reached by falling through and by the goto from the v2 exception. Only objects that
            // were created are disposed.
            CloseConnection:
            if (null != inParams)
                inParams.Dispose();

            if (null != outParams)
                outParams.Dispose();

            if (null != virtualMachine)
                virtualMachine.Dispose();
            Logger.WriteLogLine("VmCreateCheckpoint End");
            return nStatus;
        }


        /// <summary>
        /// Defines a new machine from its name, notes, version, configuration path and secure boot
        /// choice. It then sets memory and processor count and adds nAddSCSI SCSI controllers.
        /// outStrGuid receives the identifier parsed from the new machine's path. The status
        /// returned is that of the last step run, so a memory or processor failure is logged but
        /// can be overwritten by a later success.
        /// </summary>
        public static int VmCreateMachine(string inStrVmName, int nRam, int nCpu, out string outStrGuid, int nVer, int nAddSCSI, string strNotes, string strTargetMachine,
                                                       string strDomain, string strUsername, string strPassword, string strConfigPath, bool nEnbSecureBoot, bool bDynamicMemory, int strMin,int strMax, int strTarget)
        {
            Logger.WriteLogLine("VmCreateMachine started");
            Logger.WriteLogLine(string.Format("strNotes [{0}], nVer [{1}], nCpu [{2}]], nRam [{3}], nAddSCSI [{4}], config-path [{5}], secureboot [{6}], vm-ver[{7}]", strNotes, nVer,nCpu, nRam, nAddSCSI, strConfigPath, nEnbSecureBoot, nVer ));
            
            int nStatus = 0;
            ManagementObject vm = null;
            string strGuid = "";
            // Assigned early to satisfy the out rule, then assigned again at the end of the
            // method.
            outStrGuid = strGuid;

            nStatus = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (nStatus > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nStatus)
                {
                    return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nStatus)
                {
                    nStatus = 0;
                }
                else
                {
                    return nStatus;
                }
            }

            GlobalVars objVariables = SessionManager.FindSession(strTargetMachine);
            if (objVariables == null)
            {
                return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
            }
            

            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;

            // Create VM
            if (wmiSystemClassV1 == objVariables.wmiType)
            {
                inParams= objVariables.m_virtualSystemService.GetMethodParameters("DefineVirtualSystem");
                // The v1 call always passes false for secure boot. Only the v2 definition below
                // passes nEnbSecureBoot.
                inParams["SystemsettingData"] = HypOperations.GetVirtualSystemGlobalSettingDataInstance(objVariables.m_MngScope, inStrVmName, strNotes, nVer, objVariables.wmiType, strConfigPath, false);
                inParams["ResourcesettingData"] = null;
                inParams["Sourcesetting"] = null;
                Logger.WriteLogLine("DefineVirtualSystem started");
                outParams = objVariables.m_virtualSystemService.InvokeMethod("DefineVirtualSystem", inParams, null);
            }
            if( wmiSystemClassV2 == objVariables.wmiType)
            {
                inParams = objVariables.m_virtualSystemService.GetMethodParameters("DefineSystem");
                inParams["SystemSettings"] = HypOperations.GetVirtualSystemGlobalSettingDataInstance(objVariables.m_MngScope, inStrVmName, strNotes, nVer, objVariables.wmiType,strConfigPath, nEnbSecureBoot);
                inParams["ResourceSettings"] = null;
                inParams["ReferenceConfiguration"] = null;
                Logger.WriteLogLine("DefineSystem started");
                Logger.WriteLogLine(inParams["SystemSettings"].ToString());
                outParams = objVariables.m_virtualSystemService.InvokeMethod("DefineSystem", inParams, null);
            }

            // Some VMMS method return success but put error message on strerror so VMMS needed polling to see if error has been updated
            if (((uint)outParams["ReturnValue"]) == ReturnCode.Started)
            {
                if (Utility.JobCompleted(outParams, objVariables.m_MngScope))
                {
                    Logger.WriteLogLine(string.Format("Completed creating the VM"));
                    // The new machine's path is returned in DefinedSystem on v1 and in
                    // ResultingSystem on v2.
                    if (wmiSystemClassV1 == objVariables.wmiType)
                        vm = new ManagementObject((string)outParams["DefinedSystem"]);

                    if ( wmiSystemClassV2 == objVariables.wmiType)
                        vm = new ManagementObject((string)outParams["ResultingSystem"]);
                }
                else
                {
                    // A failed job ends creation with ERR_VM_CREATE. The goto skips the setters,
                    // and outStrGuid is then set to the empty string.
                    Logger.WriteLogLine(string.Format("ERROR: Couldn't create the machine {0}", (int)ErrorCode.ERR_VM_CREATE));
                    nStatus = (int)ErrorCode.ERR_VM_CREATE;
                    goto closeConnection;
                }
            }
            else if (((uint)outParams["ReturnValue"]) == 0)
            {
                Logger.WriteLogLine(string.Format("Completed creating the VM"));
                if (wmiSystemClassV1 == objVariables.wmiType)
                    vm = new ManagementObject((string)outParams["DefinedSystem"]);
                if (wmiSystemClassV2 == objVariables.wmiType)
                    vm = new ManagementObject((string)outParams["ResultingSystem"]);
            }
            else
            {
                // Any return value other than Started or 0 also ends with ERR_VM_CREATE and an
                // empty outStrGuid.
                nStatus = (int)ErrorCode.ERR_VM_CREATE;
                goto closeConnection;
            }

            // ToString on the ManagementObject gives its path text, which is split on commas. A
            // token reading Name="<36-character id>" starts with the five characters of Name=, so
            // index 6 also skips the opening quote and the next 36 characters are the identifier.
            // If no token starts with Name=, strGuid keeps the whole path text.
            strGuid = vm.ToString();
            string[] pathTokens = strGuid.Split(',');
            for (int i = 0; i < pathTokens.Length; i++)
            {
                if (pathTokens[i].StartsWith("Name="))
                {
                    strGuid = pathTokens[i].Substring(6, 36);
                    Logger.WriteLogLine(string.Format("Aquired new system ID: {0}", strGuid));
                    break;
                }
            }
            // The machine is looked up again by the parsed identifier, so the setters below work
            // on an object taken from the session scope.
            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName, objVariables.m_MngScope, strGuid, false);

            if (virtualMachine == null)
            {
                Logger.WriteLogLine("Couldn't find the target vm ");
                nStatus = (int)ErrorCode.ERR_VM_NOT_FOUND;
                goto closeConnection;
            }
            else
            {
                // set VM NOTES 
                if (wmiSystemClassV1 == objVariables.wmiType)
                {
                    // Only v1 gets a separate notes update here. Both types pass strNotes to
                    // GetVirtualSystemGlobalSettingDataInstance when the machine is defined.
                    SetVmNotes(virtualMachine, strNotes, objVariables);
                }

                // Corresponds to the machine Preferences --> Memory
                Logger.WriteLogLine(string.Format("Setting RAM size to {0}", nRam));
                // The amounts are passed as decimal strings, and the dynamic memory minimum,
                // maximum and target come from the int parameters.
                nStatus = HypOperations.SetVmRamSize(virtualMachine, string.Format("{0}", nRam), objVariables, bDynamicMemory, string.Format("{0}", strMin), string.Format("{0}", strMax), string.Format("{0}", strTarget));
                if (nStatus > 0)
                {
                    Logger.WriteLogLine(string.Format("ERROR: Setting RAM size to {0}", nRam));
                }

                // Corresponds to the machine Preferences --> Processor
                Logger.WriteLogLine(string.Format("Setting CPU number {0}", nCpu));
                nStatus = HypOperations.SetCpuCount(virtualMachine, (UInt64)nCpu, objVariables);
                
                if(nStatus > 0)
                {
                    Logger.WriteLogLine(string.Format("ERROR: Setting CPU number {0}", nCpu));
                }

                // Each pass adds one controller, found by name and parsed identifier. Only the
                // status of the last call is kept, and with nAddSCSI at 0 or below no controller
                // is added.
                for (int i = 0; i < nAddSCSI; i++)
                {
                    Logger.WriteLogLine(string.Format("Adding SCSI controller({0})", i));
                    nStatus = HypOperations.AddSCSIController(inStrVmName, strGuid, objVariables);
                }
            }

        closeConnection:
            if (null != inParams)
                inParams.Dispose();

            if (null != outParams)
                outParams.Dispose();

            // Set here so that every path through the label, success or failure, hands back the
            // current strGuid.
            outStrGuid = strGuid;
            Logger.WriteLogLine("VmCreateMachine end");

            return nStatus;
        }
        
        /// <summary>
        /// Update the Notes section for the virtual machine
        /// </summary>
        /// <param name="virtualMachine"></param>
        /// <param name="strNotes"></param>
        /// <param name="gbVars"></param>
        /// <returns></returns>
        public static int SetVmNotes(ManagementObject virtualMachine, string strNotes, GlobalVars gbVars)
        {
            ManagementObject virtualMachineSettings = null;
            // The settings are reached with the machine in the ManagedElement role and the
            // settings in the SettingData role. If several match, the loop keeps the last one.
            foreach (ManagementObject setting in
                    virtualMachine.GetRelated(
                            "Msvm_VirtualSystemSettingData",
                             "Msvm_SettingsDefineState",
                            null,
                            null, "SettingData", "ManagedElement",
                            false,
                            null))
            {
                virtualMachineSettings = (ManagementObject)setting;
            }
            
            ManagementBaseObject inParameters = null;
            ManagementBaseObject outParameters = null;
            
            if (wmiSystemClassV1 == gbVars.wmiType)
            {
                try
                {
                    // v1 stores Notes as a single string, while v2 below stores it as a
                    // one-element string array.
                    virtualMachineSettings["Notes"] = strNotes;
                    inParameters = gbVars.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystem");
                    inParameters["ComputerSystem"] = virtualMachine.Path.Path;
                    inParameters["SystemSettingData"] = virtualMachineSettings.GetText(TextFormat.CimDtd20);
                    outParameters = gbVars.m_virtualSystemService.InvokeMethod("ModifyVirtualSystem", inParameters, null);
                }
                catch(Exception ex)
                {
                    Logger.WriteLogLine("ModifyVirtualSystem Exception thrown");
                    Logger.WriteLogLine(ex.ToString());
                    return ErrorCodes.ErrorGetVmSettings;
                }
            }
            if (wmiSystemClassV2 == gbVars.wmiType)
            {
                // v2 sends only the settings text, with no separate machine path as v1 does, and
                // gets no exception handling.
                virtualMachineSettings["Notes"] = new string[] { strNotes };
                inParameters = gbVars.m_virtualSystemService.GetMethodParameters("ModifySystemSettings");
                inParameters["SystemSettings"] = virtualMachineSettings.GetText(TextFormat.CimDtd20);
                outParameters = gbVars.m_virtualSystemService.InvokeMethod("ModifySystemSettings", inParameters, null);
            }
            // For wmiType other than 1 or 2, outParameters is null and this cast throws. A failed
            // v1 call returns ErrorGetVmSettings; otherwise the method returns 0, whatever the
            // result.
            if (((uint)outParameters["ReturnValue"]) == ReturnCode.Started)
            {
                if (!Utility.JobCompleted(outParameters, gbVars.m_MngScope))
                    Console.WriteLine("Failed to Modify VM");
            }
            else if (((uint)outParameters["ReturnValue"]) != 0)
            {
                Console.WriteLine("Failed to modify VM. Error {0}", outParameters["ReturnValue"]);
            }
            return 0;
        }


        #region RezoomMount Methods

        /// <summary>
        /// Kill a rezoomount process with a given procID
        /// </summary>
        /// <param name="procID"></param>
        /// <returns></returns>
        public static bool KillRezoomMnt(Int32 procID)
        {
            // Process.GetProcessById throws when no process has that id, so false is returned only
            // for a process that has already exited. Kill does not wait for the process to exit.
            bool returnValue = false;
            Logger.WriteLogLine("killing a rezoommount process");
            using( Process proc = Process.GetProcessById(procID))
            {
                if (null != proc && !proc.HasExited)
                {
                    proc.Kill();
                    returnValue = true;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Run Rezoom mount process
        /// Returns the id of the started process
        /// </summary>
        /// <returns></returns>
        public static int CheckAndRunRezoomMnt()
        {
            int procId = -1;
            Process[] proc;
            // Every running process named RezoomMount is killed before a new one is started. An
            // exception from KillRezoomMnt stops the method before the start.
            proc = Process.GetProcessesByName("RezoomMount");
            if (0 < proc.Length)
            {
                for (int i = 0; i < proc.Length; i++)
                {
                    //there is a rezoomount process, lets kill it
                    Logger.WriteLogLine("Killing rezoommount process before starting a new one");
                    KillRezoomMnt(proc[i].Id);
                }
            }

            Logger.WriteLogLine("starting a rezoommount process");
            Process rezoommountProc = new Process();
            rezoommountProc.StartInfo.FileName = "RezoomMount.exe";
            rezoommountProc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            rezoommountProc.Start();
            // The id is read before Dispose. Dispose releases this Process object and does not
            // stop the started process.
            procId = rezoommountProc.Id;
            Logger.WriteLogLine(string.Format("The rezoommount procid is {0}", rezoommountProc.Id));
            rezoommountProc.Dispose();

            return (procId);
        }

        #endregion


        /// <summary>
        /// This is for changing memory settings
        /// </summary>
        /// <param name="inStrVmName"></param>
        /// <param name="inStrIdGuid"></param>
        /// <param name="strTargetMachine"></param>
        /// <param name="strDomain"></param>
        /// <param name="strUsername"></param>
        /// <param name="strPassword"></param>
        /// <param name="strNewRam"></param>
        /// <returns></returns>
        public static int VmSetVmRamSize(string inStrVmName, string inStrIdGuid, string strTargetMachine, string strDomain, string strUsername, string strPassword, string strNewRam,
                                        bool bUseDynamicMemory, string strMinRam, string strMaxRam)
        {
            // Finds the machine and applies memory settings through SetVmRamSize, returning that
            // method's status. Session handling matches the other entry points.
            int nStatus = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            if (nStatus > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nStatus)
                {
                    return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nStatus)
                {
                    nStatus = 0;
                }
                else
                {
                    return nStatus;
                }
            }

            GlobalVars objVariables = SessionManager.FindSession(strTargetMachine);
            if (objVariables == null)
            {
                return (int)ErrorCode.ERR_INVALID_CREDENTIALS;
            }
            
            ManagementObject targetComputer = Utility.GetTargetComputer(inStrVmName, objVariables.m_MngScope, inStrIdGuid, false);

            // Unlike the other lookups in this file, a missing machine here returns -1 rather than
            // ERR_VM_NOT_FOUND.
            if (targetComputer == null)
            {
                Logger.WriteLogLine("Error getting target vm");
                nStatus = -1;
                return nStatus;
            }

            // The target memory buffer keeps its default.
            nStatus = SetVmRamSize(targetComputer, strNewRam, objVariables, bUseDynamicMemory, strMinRam, strMaxRam);
            
            return nStatus;
        }
    }
}
