/*
 * Moves a Hyper-V virtual machine's storage to a new folder on the same host through WMI, then
 * reports the progress of the job that the move starts. MigrateVMStorage opens or reuses a session
 * through SessionManager and finds the VM. It rewrites each disk path to sit under
 * newLocation\Virtual Hard Disks\, and can also repoint the VM's configuration, snapshot and swap
 * roots. It then calls MigrateVirtualSystemToHost with storage-migration settings built by
 * GetMigrationSettingData and hands back the job path in strJobId. MigrateVMStorageProgress takes
 * that path and turns the job's JobState into a percentage or a negative code. Sessions are keyed
 * by target machine name, so the session that MigrateVMStorage opens is found again by later
 * progress polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Management;

namespace Hypvmng
{
    public class Msvm_Migration
    {
        /// <summary>
        /// Creates a local, unsaved Msvm_VirtualSystemMigrationSettingData instance with
        /// MigrationType set to storage (32769) and returns it as CIM DTD 2.0 text, because the
        /// migration method takes embedded instances as strings; the instance is never written to
        /// the server.
        /// </summary>
        private static string GetMigrationSettingData(ref GlobalVars gbVars)
        {
            ManagementObject mObj = null;
            ManagementPath path = new ManagementPath(Msvm_Names.Msvm_VirtualSystemMigrationSettingData);
            using (ManagementClass vmMigrationMgtClass = new ManagementClass(gbVars.m_MngScope, path, null))
            {
                mObj = vmMigrationMgtClass.CreateInstance();
            }


            // The cast matches the UInt16 base type of the MigrationType enum.
            UInt16 migrationType = (UInt16)MigrationType.Storage;
            mObj[Msvm_VirtualSystemMigrationSettingData.MigrationType] = migrationType;
            return mObj.GetText(TextFormat.CimDtd20);
        }

        /// <summary>
        /// List migration capabilities
        /// </summary>
        /// <param name="gbVars"></param>
        /// <returns></returns>
        public static int GetMigrationCapabilities(ref GlobalVars gbVars)
        {

            // hr is never assigned again, so the method returns 0 whether the query succeeds or
            // throws.
            int hr = 0;

            try
            {
                string sqlQuery = string.Format("select * from Msvm_VirtualSystemMigrationCapabilities");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(gbVars.m_MngScope, new ObjectQuery(sqlQuery));
                ManagementObjectCollection queryCollection = searcher.Get();

                ManagementObject vmCap = null;

                // Only the first capabilities instance is used; if the query returns none, vmCap
                // stays null, the next read throws and the empty catch swallows it.
                foreach (ManagementBaseObject o in queryCollection)
                {
                    vmCap = (ManagementObject)o;
                    break;
                }


                UInt16[] supportedMethods = (UInt16[])vmCap[Msvm_VirtualSystemMigrationCapabilities.AsynchronousMethodsSupported];
                foreach (UInt16 t in supportedMethods)
                {
                    string strTemp = string.Format("{0}", t);
                }

                PropertyDataCollection props = vmCap.Properties;
                // Writes every property of the capabilities object to the log; the log is the only
                // output of this method.
                Logger.PrintProps(ref props);
                queryCollection.Dispose();
                searcher.Dispose();
            }
            catch (Exception)
            {
            }

            return hr;
        }


        /// <summary>
        /// Returns PercentComplete (0 to 100) while the job is Starting or Running, 100 when
        /// Completed, -3 for any other state or when no session is found, -2 when opening the
        /// session fails, and ErrorConnection (14) when the Hyper-V API cannot be reached; strJobID
        /// is the WMI job path that MigrateVMStorage returns in strJobId.
        /// </summary>
        public static int MigrateVMStorageProgress(string strTargetMachine, string strDomain, string strUserName,
                                              string strPassword, string strJobID)
        {

            UInt16 jobState;
            int progress = -1;

            // If a session for this machine already exists, BeginNewSession returns
            // ErrorSessionAlreadyExists (100), which is taken as success, and progress is reset to
            // 0 before the lookup.
            progress = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
            if (progress > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == progress)
                    return ErrorCodes.ErrorConnection;
                else if (ErrorCodes.ErrorSessionAlreadyExists == progress)
                    progress = 0;
                else
                    return -2;
            }


            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
                return -3;

            String strPath = strJobID;
            ManagementObject mObj = null;
            mObj = new ManagementObject(gbVars.m_MngScope, new ManagementPath(strPath), null);
            // Get loads the job's current properties from the server, so each poll reads a fresh
            // JobState rather than an earlier value.
            mObj.Get();

            jobState = (UInt16)mObj[Msvm_ConcreteJob.JobState];
            // A job that ended in the Exception state is one of the other states and gives -3.
            if ((JobState)jobState == JobState.Starting ||
                (JobState)jobState == JobState.Running)
            {
                // For example, a running job at 37 percent returns 37.
                progress = (UInt16)mObj[Msvm_ConcreteJob.PercentComplete];
            }
            else if ((JobState)jobState == JobState.Completed)
            {
                progress = 100;

            }
            else
            {
                Logger.WriteLogLine(string.Format("Job state: {0}", (UInt16)mObj[Msvm_ConcreteJob.JobState]));
                progress = -3;
            }
            // Exceptions during disposal are ignored, so the progress value already computed is
            // always returned.
            try
            {
                if (mObj != null)
                {
                    mObj.Dispose();
                    mObj = null;
                }
            }
            catch (Exception)
            {
            }
            return progress;
        }

        /// <summary>
        /// Returns NoError with strJobId set when the move starts as a job, or NoError with
        /// strJobId left as "" when it finishes at once. Otherwise it returns ErrorMigrateStrorage
        /// (42) for another return value or an exception in the call, ErrorFindVm (7) when the VM
        /// is not found, ErrorConnection (14) on a connection failure, or the positive code from
        /// BeginNewSession.
        /// </summary>
        public static int MigrateVMStorage(string strTargetMachine, string strDomain, string strUserName,
                                              string strPassword, string inStrVmName, string inStrIdGuid,
                                              string newLocation, bool bMigrateVmSettings, out string strJobId)
        {

                // Every call waits five seconds before doing any work.
                System.Threading.Thread.Sleep(5000);


                int hr = 0;
                strJobId = "";
                Logger.WriteLogLine("Begin MigrateVMStorage");
                string strUser = strUserName;
                string strDomainLocal = strDomain;
                // User and domain are passed by reference, and the values left after SplitAuthInfo
                // are the ones used to open the session.
                HypOperations.SplitAuthInfo(ref strUser, ref strDomainLocal);
                hr = 0;
                hr = SessionManager.BeginNewSession(strTargetMachine, strDomainLocal, strUser, strPassword);
                // Positive codes are errors; 100 means a session for this machine already exists,
                // so it is reused and hr becomes NoError.
                if (hr > 0)
                {
                    if (ErrorCodes.ErrorGetHypervApi == hr)
                        return ErrorCodes.ErrorConnection;
                    else if (ErrorCodes.ErrorSessionAlreadyExists == hr)
                        hr = ErrorCodes.NoError;
                    else
                        return hr;
                }

                GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
                if (gbVars == null)
                    return ErrorCodes.ErrorConnection;

                ManagementObject computerSystem = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid, false);
                // A VM that cannot be found by name and id GUID ends the method with ErrorFindVm
                // before any settings are read.
                if (computerSystem == null)
                {
                    hr = ErrorCodes.ErrorFindVm; return hr;
                }

                using (ManagementObject systemSettings = Utility.GetVirtualMachineSettings(computerSystem))
                {
                    String[] resourceDataSettings = null;
                    ManagementObject[] vhdSettings = Utility.GetVhdSettingsFromVirtualMachineSettings(systemSettings);
                    if (vhdSettings != null)
                    {
                        // Holds one serialized setting per disk entry, indexed like vhdSettings;
                        // entries that are neither a disk image nor an ISO are still serialized,
                        // unchanged.
                        resourceDataSettings = new String[vhdSettings.Length];
                        for (uint resourceIndex = 0; resourceIndex < vhdSettings.Length; resourceIndex++)
                        {
                            using (ManagementObject vhdResourceSetting = vhdSettings[resourceIndex])
                            {

                                PropertyDataCollection props = vhdResourceSetting.Properties;
                                Logger.PrintProps(ref props);
                                // Only the first HostResource path is checked. A path ending in
                                // "avhd" also ends in "vhd", so the first test already matches it.
                                // For example, "D:\VMs\disk.vhdx" passes the vhdx test.
                                string strSource = ((string[])vhdResourceSetting[Msvm_StorageAllocationSettingData.HostResource])[0];
                                if (string.Equals(strSource.Substring(strSource.Length - 3), "vhd", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(strSource.Substring(strSource.Length - 4), "avhd", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(strSource.Substring(strSource.Length - 4), "vhdx", StringComparison.OrdinalIgnoreCase))
                                {
                                    string fileName = Path.GetFileName(strSource);
                                    // With newLocation "E:\Move" and fileName "disk.vhdx" this
                                    // gives "E:\Move\Virtual Hard Disks\disk.vhdx"; the first
                                    // argument already ends in a backslash, so Path.Combine adds
                                    // no second one.
                                    string strDestination = Path.Combine(newLocation + "\\Virtual Hard Disks\\", fileName);

                                    Logger.WriteLogLine(strDestination);
                                    vhdResourceSetting[Msvm_StorageAllocationSettingData.HostResource] = new String[] { strDestination };
                                    // PoolId is set to an empty string alongside the new path.
                                    vhdResourceSetting[Msvm_StorageAllocationSettingData.PoolId] = "";
                                }
                                else if (string.Equals(strSource.Substring(strSource.Length - 3), "iso", StringComparison.OrdinalIgnoreCase))
                                {
                                    // An ISO image keeps its source path, so it is not moved.
                                    vhdResourceSetting[Msvm_StorageAllocationSettingData.HostResource] = new String[] { strSource };
                                    Logger.WriteLogLine(strSource);
                                }

                                // The text is captured here, after the edits, and this string is
                                // what goes into the migration call; changes made to the object
                                // after this line would not be sent.
                                resourceDataSettings[resourceIndex] = vhdResourceSetting.GetText(TextFormat.CimDtd20);
                                Logger.WriteLogLine(string.Format("SASDS[{0}] - {1}", resourceIndex, vhdResourceSetting.ToString()));
                            } // using ( ManagementObject vhdResourceSetting = vhdSettings[resourceIndex] )
                        } // for ( uint resourceIndex = 0; resourceIndex < vhdSettings.Length; resourceIndex++ )
                    } // if ( vhdSettings != null )
                    else
                    {
                        Logger.WriteLogLine("No VHDs found associated with the VM. Skipping VHDXs...");
                    }

                    // When false, the system settings keep their current roots and only the disk
                    // paths change.
                    if (bMigrateVmSettings)
                    {
                        Logger.WriteLogLine(string.Format("New Location [{0}]", newLocation));
                        systemSettings[Msvm_VirtualSystemSettingData.ConfigurationDataRoot] = newLocation;
                        systemSettings[Msvm_VirtualSystemSettingData.SnapshotDataRoot] = newLocation;
                        systemSettings[Msvm_VirtualSystemSettingData.SwapFileDataRoot] = newLocation;
                    }

                    ManagementBaseObject moveInputParam = null, moveOutputParam = null;
                    // This runs before the try block, so an exception here leaves the method
                    // rather than becoming ErrorMigrateStrorage.
                    string strMigrationSettingData = GetMigrationSettingData(ref gbVars);
                    try
                    {
                        Logger.WriteLogLine(string.Format("Target Vm [{0}]", computerSystem.Path.Path));

                        moveInputParam = gbVars.m_VirtualSystemMigrationService.GetMethodParameters("MigrateVirtualSystemToHost");
                        moveInputParam[Msvm_VirtualSystemMigrationService.ComputerSystem] = computerSystem.Path.Path;
                        // No destination host is given; with the storage migration type, the VM
                        // stays on the current host.
                        moveInputParam[Msvm_VirtualSystemMigrationService.DestinationHost] = null;
                        moveInputParam[Msvm_VirtualSystemMigrationService.MigrationSettingData] = strMigrationSettingData;
                        moveInputParam[Msvm_VirtualSystemMigrationService.NewSystemSettingData] = systemSettings.GetText(TextFormat.CimDtd20);
                        // This is null when the VM has no disk settings.
                        moveInputParam[Msvm_VirtualSystemMigrationService.NewResourceSettingData] = resourceDataSettings;


                        //Perform storage migration
                        moveOutputParam = gbVars.m_VirtualSystemMigrationService.InvokeMethod("MigrateVirtualSystemToHost", moveInputParam, null);

                        // A return value of Started (4096) means an asynchronous job whose path is
                        // in the "Job" output; Completed (0) means the move finished during the
                        // call.
                        if ((uint)moveOutputParam["ReturnValue"] == ReturnCode.Started)
                        {
                            strJobId = (string)moveOutputParam["Job"];
                            hr = ErrorCodes.NoError;
                        }
                        else if ((uint)moveOutputParam["ReturnValue"] == ReturnCode.Completed)
                        {
                            hr = ErrorCodes.NoError;
                        }
                        else
                        {
                            Logger.WriteLogLine(string.Format("MigrateVirtualSystemToHost Error  [{0}]", moveOutputParam["ReturnValue"]));
                            hr = ErrorCodes.ErrorMigrateStrorage;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLogLine(ex.ToString());
                        hr = ErrorCodes.ErrorMigrateStrorage;
                    }

                    // Both parameter objects are disposed after the try block, whether or not the
                    // call threw.
                    if (moveInputParam != null) moveInputParam.Dispose();
                    if (moveOutputParam != null) moveOutputParam.Dispose();
                } // using ( systemSettings )

                Logger.WriteLogLine("End MigrateVMStorage");
                return hr;

        }

    }

}
