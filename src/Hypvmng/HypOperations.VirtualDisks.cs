/*
 * Adds drives and virtual hard disk files to a Hyper-V virtual machine through WMI, removes them,
 * applies checkpoints, and logs an object's properties. Each public entry point first opens or
 * reuses a session for the target host through SessionManager. It then reads that host's shared
 * GlobalVars: its management scope, its service objects, and wmiType, which picks between two sets
 * of WMI names and methods (V1 AddVirtualSystemResources, V2 AddResourceSettings). Adding takes
 * two calls in order. The first creates a drive on the chosen controller, and the second, only
 * when a file path is given, adds a virtual hard disk whose parent is the drive the first call
 * returned. Where a call's ReturnValue is checked, a started job is waited on through
 * Utility.JobCompleted, and outcomes come back as ErrorCodes integers.
 */
using System;
using System.Linq;
using System.Management;

namespace Hypvmng
{
    public partial class HypOperations
    {

        /// <summary>
        /// Adds a drive to a controller of the VM and, when strVirtualDiskFile is not empty, a
        /// virtual hard disk file under that drive; returns an ErrorCodes value, 0 when every step
        /// succeeded. nPhyHardDiskNum picks the drive: 1000 builds an optical drive through
        /// GetOpticalDrive, -1 an empty synthetic disk drive, and any other value the host disk of
        /// that number found by Utility.GetSystemDisk. strContoller must be one of "IDE 0", "IDE
        /// 1", "SCSI 0" to "SCSI 3"; nControllerUnitNum is passed on as a string to the settings
        /// builders.
        /// </summary>
        public static int AddVirtualDisk(string inStrVmName, string inStrIdGuid, int nPhyHardDiskNum, string strVirtualDiskFile,
            String strContoller, int nControllerUnitNum,
            String strTargetMachine, String strDomain, String strUsername, String strPassword)
        {
            const uint Resource_SCSI_Controller = 6;
            const uint Resource_IDE_Controller = 5;

            // Every WMI object the method may hold is declared up front as null so the cleanup
            // block at the end can dispose whichever of these variables were set, whatever path
            // was taken.
            ManagementObject virtualMachine = null;
            ManagementBaseObject inParams = null;
            ManagementObject PhyHardDiskObj = null;
            ManagementBaseObject outParams = null;
            ManagementObject vsmsEmulatedIDEController = null;
            ManagementObject vsmsDefineSystem = null;
            ManagementObject vsmsOldSystem = null;

            // Holds the result; the add steps below run only while it stays 0, so the first error
            // recorded stops the remaining add work and is what the caller gets back.
            int nRetCode = 0;

            // The opening and closing log lines bracket the call, but the closing one is written
            // only on paths that reach cleanup, not on the early returns before the VM lookup.
            Logger.WriteLogLine("AddVirtualDisk");
            // Both passes collapse doubled backslashes to single ones. A run of four becomes two
            // after the first pass and one after the second, so up to four in a row end up as one
            // backslash. A share path keeps its leading two.
            bool bSharePath = strVirtualDiskFile.StartsWith("\\\\");
            strVirtualDiskFile = strVirtualDiskFile.Replace("\\\\", "\\");
            strVirtualDiskFile = strVirtualDiskFile.Replace("\\\\", "\\");
            if (bSharePath)
                strVirtualDiskFile = "\\" + strVirtualDiskFile;
            // Logs the normalised path, so the log shows the string that will actually be sent to
            // WMI, not the caller's input.
            Logger.WriteLogLine(string.Format("Disk: {0}, Controller: {1}, Unit: {2}", strVirtualDiskFile, strContoller, nControllerUnitNum));

            //found session
            nRetCode = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            // Only positive codes are handled as errors here. An existing session for the host is
            // reused and counted as success, a Hyper-V API failure is reported as ErrorConnection,
            // and any other positive code is returned unchanged. These early returns happen before
            // any of this method's WMI objects are set, so nothing needs disposing.
            if (0 < nRetCode)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetCode)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nRetCode)
                {
                    nRetCode = 0;
                }
                else
                {
                    return nRetCode;
                }
            }
            // The session's GlobalVars carry the scope, the virtual system service and wmiType for
            // the host; a missing entry right after BeginNewSession is reported as a connection
            // error.
            GlobalVars gbDiskVars = SessionManager.FindSession(strTargetMachine);
            if (null == gbDiskVars)
            {
                return ErrorCodes.ErrorConnection;
            }

            // Get target VM object
            virtualMachine = Utility.GetTargetComputer(inStrVmName, gbDiskVars.m_MngScope, inStrIdGuid, false);
            // The VM is looked up by name and id guid; when none is found, no controller or disk
            // work runs and the method falls through to cleanup with ErrorFindVm.
            if (null == virtualMachine)
            {
                nRetCode = ErrorCodes.ErrorFindVm;
            }
            else
            {
                // strControllerLun holds the controller's index within its kind, "0" to "3", and
                // is passed to the lookup to choose among controllers of the same type; it is not
                // read after the lookup.
                string strControllerLun = "";
                // Names must match exactly apart from case: "ide 0" matches, but "IDE0" or " IDE
                // 0" falls to the final else. The IDE branches search from the VM object itself
                // with GetResourceAllocationsettingData, while the SCSI branches first read the VM
                // settings and search from them with GetResourceAllocationsettingDataMsd.
                if (strContoller.Equals("IDE 0", StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.WriteLogLine("FIND IDE 0");
                    strControllerLun = "0";
                    // The V1 and V2 name sets use different element names for the same controller,
                    // so the name passed is chosen by wmiType; with any other wmiType neither call
                    // runs and the controller variable stays null.
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                            "Microsoft Emulated IDE Controller", "", strControllerLun, true);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                                                    "Microsoft:Hyper-V:Emulated IDE Controller", "", strControllerLun, true);
                    }
                }
                else if (strContoller.Equals("IDE 1", StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.WriteLogLine("FIND IDE 1");
                    strControllerLun = "1";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                                                    "Microsoft Emulated IDE Controller", "", strControllerLun, true);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                                                    "Microsoft:Hyper-V:Emulated IDE Controller", "", strControllerLun, true);
                    }
                }
                else if (strContoller.Equals("SCSI 0", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 0");
                    strControllerLun = "0";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        // Unlike the IDE lookup, the SCSI search starts from vsmsOldSystem, the VM
                        // settings read just above, and passes false as its last argument where
                        // the IDE lookups pass true. Despite its name, vsmsEmulatedIDEController
                        // holds the SCSI controller on this path.
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else if (strContoller.Equals("SCSI 1", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 1");
                    strControllerLun = "1";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else if (strContoller.Equals("SCSI 2", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 2");
                    strControllerLun = "2";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else if (strContoller.Equals("SCSI 3", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 3");
                    strControllerLun = "3";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else
                {
                    // Any other name, including an empty string, is rejected here before any
                    // controller lookup is made.
                    Logger.WriteLogLine("NO Controller set");
                    nRetCode = ErrorCodes.ErrorGetContoller;
                }

                // Two cases meet here: an unknown name has already set ErrorGetContoller, while a
                // known name whose lookup found nothing, or an unrecognised wmiType, still has 0
                // and gets the same code. The two are logged differently so they can be told
                // apart.
                if (null == vsmsEmulatedIDEController)
                {
                    if (0 == nRetCode)
                    {
                        Logger.WriteLogLine("No Controller found");
                        nRetCode = ErrorCodes.ErrorGetContoller;
                    }
                }
                else
                {
                    // Only a real host disk number needs a lookup; 1000 and -1 select the optical
                    // and synthetic drive cases, which have no host disk. PhyHardDiskObj is read
                    // only in the branches for other numbers, and those run only after this lookup
                    // succeeded.
                    if (1000 != nPhyHardDiskNum && -1 != nPhyHardDiskNum)
                    {
                        Logger.WriteLogLine("Set phyiscal disk");
                        // The disk number is looked up in the session's management scope; a null
                        // result sets ErrorGetPhyDisk, which skips both add calls.
                        PhyHardDiskObj = Utility.GetSystemDisk(nPhyHardDiskNum, gbDiskVars.m_MngScope);
                        if (null == PhyHardDiskObj)
                        {
                            nRetCode = ErrorCodes.ErrorGetPhyDisk;
                        }
                    }

                    // From here the path splits by wmiType: V1 calls AddVirtualSystemResources
                    // with TargetSystem set to the VM path, and V2 calls AddResourceSettings with
                    // AffectedConfiguration set to the VM settings path. Each passes a one-element
                    // string array holding the string returned by GetOpticalDrive or
                    // GetDiskSettings.
                    if (0 == nRetCode)
                    {
                        // Set disk path and add resource
                        if (wmiSystemClassV1 == gbDiskVars.wmiType)
                        {
                            inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                            // Example: nPhyHardDiskNum 1000 with "IDE 1" and unit 0 passes the IDE
                            // 1 controller path and the unit string "0" to GetOpticalDrive, and no
                            // host disk at all.
                            if (1000 == nPhyHardDiskNum)
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetOpticalDrive(gbDiskVars.m_MngScope, "", vsmsEmulatedIDEController.Path.Path,
                                            String.Format("{0}", nControllerUnitNum), gbDiskVars);
                                inParams["ResourcesettingData"] = strResourceSettings;
                            }
                            else if (-1 == nPhyHardDiskNum)
                            {
                                // -1 asks for a synthetic disk drive with no host disk path; the
                                // disk file, if any, is added by the second call below.
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                                "Microsoft Synthetic Disk Drive", "", vsmsEmulatedIDEController.Path.Path,
                                                String.Format("{0}", nControllerUnitNum), gbDiskVars, false);
                                inParams["ResourcesettingData"] = strResourceSettings;
                            }
                            else
                            {
                                // Any other number passes the WMI path of the host disk found
                                // above in the slot that the synthetic case leaves empty.
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                    "Microsoft Physical Disk Drive", PhyHardDiskObj.Path.Path, vsmsEmulatedIDEController.Path.Path,
                                    String.Format("{0}", nControllerUnitNum), gbDiskVars, false);
                                inParams["ResourcesettingData"] = strResourceSettings;
                            }

                            inParams["TargetSystem"] = virtualMachine.Path.Path;
                            // This call's output feeds both the return-value check below and, on
                            // success, the NewResources path that becomes the parent for the disk
                            // file.
                            outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                        }
                        if (wmiSystemClassV2 == gbDiskVars.wmiType)
                        {
                            Logger.WriteLogLine("Prepare AddResourceSettings");
                            // The IDE branches never read the VM settings, so on V2 they are
                            // fetched here for every controller; this object is what
                            // AddResourceSettings is given as AffectedConfiguration.
                            vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);
                            inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                            if (1000 == nPhyHardDiskNum)
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetOpticalDrive(gbDiskVars.m_MngScope, "", vsmsEmulatedIDEController.Path.Path,
                                            String.Format("{0}", nControllerUnitNum), gbDiskVars);
                                inParams["ResourceSettings"] = strResourceSettings;
                            }
                            else if (-1 == nPhyHardDiskNum)
                            {
                                Logger.WriteLogLine("Setting up DiskSynthetic2, " + vsmsEmulatedIDEController.Path.Path);
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                                "Microsoft:Hyper-V:Synthetic Disk Drive", "", vsmsEmulatedIDEController.Path.Path,
                                                String.Format("{0}", nControllerUnitNum), gbDiskVars, false);

                                inParams["ResourceSettings"] = strResourceSettings;
                            }
                            else
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                    "Microsoft:Hyper-V:Physical Disk Drive", PhyHardDiskObj.Path.Path, vsmsEmulatedIDEController.Path.Path,
                                    String.Format("{0}", nControllerUnitNum), gbDiskVars, false);

                                inParams["ResourceSettings"] = strResourceSettings;
                            }

                            // V2 names the settings object here where V1 names the VM itself as
                            // TargetSystem.
                            inParams["AffectedConfiguration"] = vsmsOldSystem.Path.Path;
                            outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                        }

                        // wait for job to complete or pass
                        if ((UInt32)outParams["ReturnValue"] == ReturnCode.Started)
                        {
                            // A started job is waited on through JobCompleted in the session's
                            // scope. A false result and any other nonzero ReturnValue both become
                            // ErrorSetPhyDisk, which is also the code reported when the drive
                            // being added is optical or synthetic.
                            if (!Utility.JobCompleted(outParams, gbDiskVars.m_MngScope))
                            {
                                nRetCode = ErrorCodes.ErrorSetPhyDisk;
                            }
                        }
                        else if ((UInt32)outParams["ReturnValue"] != 0)
                        {
                            nRetCode = ErrorCodes.ErrorSetPhyDisk;
                        }
                        if (0 == nRetCode)
                        {
                            // This separator goes to the console, not to the log.
                            Console.WriteLine("---------------------------------------");
                            if (wmiSystemClassV1 == gbDiskVars.wmiType)
                            {
                                // vsmsDefineSystem is set once the first call has succeeded, at once
                                // or through its job. If it failed, the virtual-hard-disk step
                                // below is skipped.
                                vsmsDefineSystem = new ManagementObject(((string[])outParams["NewResources"])[0]);
                            }
                            if (wmiSystemClassV2 == gbDiskVars.wmiType)
                            {
                                // The first entry is the path of the setting the first call
                                // created; wrapping it lets the second call pass that path in the
                                // slot where the first call passed the controller's path.
                                vsmsDefineSystem = new ManagementObject(((string[])outParams["ResultingResourceSettings"])[0]);
                            }
                        }

                        // add virtual disk file to disk
                        if (0 == nRetCode && strVirtualDiskFile.Length > 0)
                        {
                            // The first call's parameters are released before a new set is built
                            // for the second call.
                            if (inParams != null)
                            {
                                inParams.Dispose();
                            }

                            // Set disk path and add resource
                            if (wmiSystemClassV1 == gbDiskVars.wmiType)
                            {
                                inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                                // On V1 the second call still follows nPhyHardDiskNum: only -1
                                // builds the virtual hard disk with the file path under the drive
                                // from the first call, while 1000 and host disk numbers build the
                                // same kind of drive the first call built.
                                if (1000 == nPhyHardDiskNum)
                                {
                                    String[] strResourceSettings = new String[1];
                                    strResourceSettings[0] = GetOpticalDrive(gbDiskVars.m_MngScope, "", vsmsEmulatedIDEController.Path.Path,
                                                String.Format("{0}", nControllerUnitNum), gbDiskVars);
                                    inParams["ResourcesettingData"] = strResourceSettings;
                                }
                                else if (-1 == nPhyHardDiskNum)
                                {
                                    // The file path fills the slot the host disk path used, and
                                    // the drive path from vsmsDefineSystem fills the controller
                                    // slot. The unit string is empty, and the last argument is
                                    // true, where every drive-building call passes false.
                                    String[] strResourceSettings = new String[1];
                                    strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 21,
                                        "Microsoft Virtual Hard Disk", strVirtualDiskFile, vsmsDefineSystem.Path.Path, "",
                                        gbDiskVars, true);

                                    inParams["ResourcesettingData"] = strResourceSettings;
                                }
                                else
                                {
                                    String[] strResourceSettings = new String[1];
                                    strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                        "Microsoft Physical Disk Drive", PhyHardDiskObj.Path.Path, vsmsEmulatedIDEController.Path.Path, String.Format("{0}", nControllerUnitNum),
                                        gbDiskVars, false);

                                    inParams["ResourcesettingData"] = strResourceSettings;
                                }

                                inParams["TargetSystem"] = virtualMachine.Path.Path;
                                outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                            }
                            if (wmiSystemClassV2 == gbDiskVars.wmiType)
                            {
                                // On V2 the file is always added as a virtual hard disk under the
                                // drive from the first call, whatever nPhyHardDiskNum is.
                                Logger.WriteLogLine("Setting up AddResourceSettings, " + strVirtualDiskFile);
                                inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 21,
                                    "Microsoft:Hyper-V:Virtual Hard Disk", strVirtualDiskFile, vsmsDefineSystem.Path.Path, "",
                                    gbDiskVars, true);

                                inParams["ResourceSettings"] = strResourceSettings;

                                // Like the first call, this one passes the VM's settings path as
                                // AffectedConfiguration.
                                inParams["AffectedConfiguration"] = vsmsOldSystem.Path.Path;
                                outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                            }

                            // wait for job to complete or pass
                            if ((UInt32)outParams["ReturnValue"] == ReturnCode.Started)
                            {
                                // The second call's result is judged the same way as the first and
                                // also maps to ErrorSetPhyDisk. The drive created by the first
                                // call stays on the VM when this step fails.
                                if (!Utility.JobCompleted(outParams, gbDiskVars.m_MngScope))
                                {
                                    nRetCode = ErrorCodes.ErrorSetPhyDisk;
                                }
                            }
                            else if ((UInt32)outParams["ReturnValue"] != 0)
                            {
                                nRetCode = ErrorCodes.ErrorSetPhyDisk;
                            }
                        }
                        // Runs on every V2 host that reached the add step, whether or not the add
                        // calls succeeded. Its outcome never changes nRetCode, since it returns
                        // nothing and catches its own errors.
                        if (wmiSystemClassV2 == gbDiskVars.wmiType)
                        {
                            SetGeneration2BootOrder(virtualMachine, gbDiskVars);
                        }
                    }
                }
            }

            // cleanup
            if (inParams != null)
            {
                // Reached on every path after the session was found, including failures, so the
                // objects held in these variables are released here before the result is returned.
                inParams.Dispose();
            }
            if (virtualMachine != null)
            {
                virtualMachine.Dispose();
            }
            if (PhyHardDiskObj != null)
            {
                PhyHardDiskObj.Dispose();
            }
            if (vsmsEmulatedIDEController != null)
            {
                vsmsEmulatedIDEController.Dispose();
            }
            if (outParams != null)
            {
                outParams.Dispose();
            }
            if (vsmsOldSystem != null)
            {
                vsmsOldSystem.Dispose();
            }
            if (vsmsDefineSystem != null)
            {
                vsmsDefineSystem.Dispose();
            }

            Logger.WriteLogLine("Finish AddVirtualDisk");
            // Returns 0, or the code set by the step that failed.
            return nRetCode;
        }

        /// <summary>
        /// Does the same add as the overload above when bRemoveDisk is false. When it is true on a
        /// V2 host, -1 removes the virtual hard disk whose file matches strVirtualDiskFile together
        /// with its drive, and a host disk number removes the physical drive at nControllerUnitNum
        /// on the named controller. On a V1 host bRemoveDisk changes nothing and the disk is added.
        /// A removal returns ErrorNoDeviceFound when nothing matched and ErrorRemoveDisk when a
        /// physical removal throws.
        /// </summary>
        public static int AddVirtualDisk(bool bRemoveDisk, string inStrVmName, string inStrIdGuid, int nPhyHardDiskNum, string strVirtualDiskFile,
            String strContoller, int nControllerUnitNum,
            String strTargetMachine, String strDomain, String strUsername, String strPassword)
        {
            // Resource_Physical_Disk is used only by the filter in the physical-drive removal
            // below.
            const uint Resource_Physical_Disk = 17;
            const uint Resource_SCSI_Controller = 6;
            const uint Resource_IDE_Controller = 5;

            ManagementObject virtualMachine = null;
            ManagementBaseObject inParams = null;
            ManagementObject PhyHardDiskObj = null;
            ManagementBaseObject outParams = null;
            ManagementObject vsmsEmulatedIDEController = null;
            ManagementObject vsmsDefineSystem = null;
            ManagementObject vsmsOldSystem = null;

            int nRetCode = 0;

            Logger.WriteLogLine("AddVirtualDisk");
            // The normalised path is also what the removal branch compares with each disk's
            // HostResource, so doubled backslashes from the caller still match a stored path
            // written with single ones.
            bool bSharePath = strVirtualDiskFile.StartsWith("\\\\");
            strVirtualDiskFile = strVirtualDiskFile.Replace("\\\\", "\\");
            strVirtualDiskFile = strVirtualDiskFile.Replace("\\\\", "\\");
            if (bSharePath)
                strVirtualDiskFile = "\\" + strVirtualDiskFile;
            Logger.WriteLogLine(string.Format("Disk: {0}, Controller: {1}, Unit: {2}", strVirtualDiskFile, strContoller, nControllerUnitNum));

            //found session
            nRetCode = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            // Session handling is the same as in the first overload: an existing session counts as
            // success, a Hyper-V API failure becomes ErrorConnection, and other positive codes are
            // returned at once.
            if (0 < nRetCode)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetCode)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nRetCode)
                {
                    nRetCode = 0;
                }
                else
                {
                    return nRetCode;
                }
            }
            GlobalVars gbDiskVars = SessionManager.FindSession(strTargetMachine);
            if (null == gbDiskVars)
            {
                return ErrorCodes.ErrorConnection;
            }

            // Get target VM object
            virtualMachine = Utility.GetTargetComputer(inStrVmName, gbDiskVars.m_MngScope, inStrIdGuid, false);
            // Without a VM, neither an add nor a removal runs; control goes to the cleanup label
            // with ErrorFindVm.
            if (null == virtualMachine)
            {
                nRetCode = ErrorCodes.ErrorFindVm;
            }
            else
            {
                string strControllerLun = "";
                // The controller lookup matches the first overload. For a removal it also supplies
                // the controller path that a physical drive's Parent must equal.
                if (strContoller.Equals("IDE 0", StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.WriteLogLine("FIND IDE 0");
                    strControllerLun = "0";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                            "Microsoft Emulated IDE Controller", "", strControllerLun, true);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                                                    "Microsoft:Hyper-V:Emulated IDE Controller", "", strControllerLun, true);
                    }
                }
                else if (strContoller.Equals("IDE 1", StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.WriteLogLine("FIND IDE 1");
                    strControllerLun = "1";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                                                    "Microsoft Emulated IDE Controller", "", strControllerLun, true);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingData(virtualMachine, Resource_IDE_Controller,
                                                    "Microsoft:Hyper-V:Emulated IDE Controller", "", strControllerLun, true);
                    }
                }
                else if (strContoller.Equals("SCSI 0", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 0");
                    strControllerLun = "0";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else if (strContoller.Equals("SCSI 1", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 1");
                    strControllerLun = "1";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else if (strContoller.Equals("SCSI 2", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 2");
                    strControllerLun = "2";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else if (strContoller.Equals("SCSI 3", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Get current VM data
                    vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);

                    Logger.WriteLogLine("FIND SCSI 3");
                    strControllerLun = "3";
                    if (wmiSystemClassV1 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                    if (wmiSystemClassV2 == gbDiskVars.wmiType)
                    {
                        vsmsEmulatedIDEController = Utility.GetResourceAllocationsettingDataMsd(vsmsOldSystem, Resource_SCSI_Controller,
                                                    "Microsoft:Hyper-V:Synthetic SCSI Controller", "", strControllerLun, false);
                    }
                }
                else
                {
                    Logger.WriteLogLine("NO Controller set");
                    nRetCode = ErrorCodes.ErrorGetContoller;
                }

                // A removal also needs a controller: without one it ends here with
                // ErrorGetContoller before any search for the device.
                if (null == vsmsEmulatedIDEController)
                {
                    if (0 == nRetCode)
                    {
                        Logger.WriteLogLine("No Controller found");
                        nRetCode = ErrorCodes.ErrorGetContoller;
                    }
                }
                else
                {
                    // When removing on a wmiType 2 host, no host physical disk is looked up, so
                    // PhyHardDiskObj stays null. A wmiType 1 host adds the disk and needs it.
                    if (1000 != nPhyHardDiskNum && -1 != nPhyHardDiskNum && !(bRemoveDisk && wmiSystemClassV2 == gbDiskVars.wmiType))
                    {
                        Logger.WriteLogLine("Set physical disk");
                        PhyHardDiskObj = Utility.GetSystemDisk(nPhyHardDiskNum, gbDiskVars.m_MngScope);
                        if (null == PhyHardDiskObj)
                        {
                            nRetCode = ErrorCodes.ErrorGetPhyDisk;
                        }
                    }

                    if (0 == nRetCode)
                    {
                        // Set disk path and add resource
                        if (wmiSystemClassV1 == gbDiskVars.wmiType)
                        {
                            // The V1 branch ignores bRemoveDisk, so on a V1 host a removal request
                            // adds a drive just as the first overload does.
                            inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                            if (1000 == nPhyHardDiskNum)
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetOpticalDrive(gbDiskVars.m_MngScope, "", vsmsEmulatedIDEController.Path.Path,
                                            String.Format("{0}", nControllerUnitNum), gbDiskVars);
                                inParams["ResourcesettingData"] = strResourceSettings;
                            }
                            else if (-1 == nPhyHardDiskNum)
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                                "Microsoft Synthetic Disk Drive", "", vsmsEmulatedIDEController.Path.Path,
                                                String.Format("{0}", nControllerUnitNum), gbDiskVars, false);
                                inParams["ResourcesettingData"] = strResourceSettings;
                            }
                            else
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                    "Microsoft Physical Disk Drive", PhyHardDiskObj.Path.Path, vsmsEmulatedIDEController.Path.Path,
                                    String.Format("{0}", nControllerUnitNum), gbDiskVars, false);
                                inParams["ResourcesettingData"] = strResourceSettings;
                            }

                            inParams["TargetSystem"] = virtualMachine.Path.Path;
                            outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                        }
                        // The V2 dispatch checks 1000 first, so a removal request with 1000 still
                        // adds an optical drive. -1 adds a synthetic drive only when not removing,
                        // and bRemoveDisk with any other number goes to the removal branch.
                        if (wmiSystemClassV2 == gbDiskVars.wmiType)
                        {

                            Logger.WriteLogLine("Prepare AddResourceSettings");
                            // These settings serve both as AffectedConfiguration for an add and as
                            // the object whose related settings the removal branch searches.
                            vsmsOldSystem = Utility.GetVirtualMachineSettings(virtualMachine);
                            inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                            if (1000 == nPhyHardDiskNum)
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetOpticalDrive(gbDiskVars.m_MngScope, "", vsmsEmulatedIDEController.Path.Path,
                                            String.Format("{0}", nControllerUnitNum), gbDiskVars);
                                inParams["ResourceSettings"] = strResourceSettings;
                            }
                            else if (-1 == nPhyHardDiskNum && !bRemoveDisk)
                            {
                                Logger.WriteLogLine("Setting up DiskSynthetic2, " + vsmsEmulatedIDEController.Path.Path);
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                                "Microsoft:Hyper-V:Synthetic Disk Drive", "", vsmsEmulatedIDEController.Path.Path,
                                                String.Format("{0}", nControllerUnitNum), gbDiskVars, false);
                                inParams["ResourceSettings"] = strResourceSettings;
                            }
                            else if (bRemoveDisk)
                            {
                                // bFound records whether a matching device was removed; after the
                                // search it decides between 0 and ErrorNoDeviceFound.
                                bool bFound = false;

                                //remove-disk
                                if (-1 == nPhyHardDiskNum)
                                {
                                    // The logged path is the normalised one, the same string
                                    // compared below.
                                    Logger.WriteLogLine(string.Format("Removing Virtual Disk-{0}", strVirtualDiskFile));

                                    // Lists the storage settings tied to the VM settings through
                                    // Msvm_VirtualSystemSettingDataComponent; each one's
                                    // HostResource holds the file path it refers to.
                                    ManagementObjectCollection colWmi = vsmsOldSystem.GetRelated(
                                        "Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent",
                                        null, null, null, null, false, null);

                                    foreach (ManagementObject mo in colWmi)
                                    {
                                        // Guards the next pass after a match, though each match
                                        // path also breaks out directly.
                                        if (bFound)
                                        {
                                            break;
                                        }

                                        // Only the first HostResource entry is compared, without
                                        // regard to case, with the normalised path. Example: a
                                        // caller's c:\\vms\\A.vhdx becomes c:\vms\A.vhdx and
                                        // matches a stored C:\VMs\a.vhdx.
                                        String[] listPath = (String[])mo["HostResource"];
                                        string folder = listPath[0];
                                        if (folder.Equals(strVirtualDiskFile,
                                            StringComparison.InvariantCultureIgnoreCase))
                                        {

                                            try
                                            {
                                                Logger.WriteLogLine("removing file from synthetic disk");
                                                // Two removals in order: first the disk-file setting
                                                // itself, named by its object path through
                                                // ManagementObject.ToString, then the drive named by
                                                // its Parent property, so the drive the file sat in
                                                // goes as well.
                                                inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("RemoveResourceSettings");
                                                string[] resSettings = new string[1];
                                                resSettings[0] = mo.ToString();
                                                inParams["ResourceSettings"] = resSettings;
                                                ManagementBaseObject outParams0 = gbDiskVars.m_virtualSystemService.InvokeMethod("RemoveResourceSettings", inParams, null);

                                                Logger.WriteLogLine("removing synthetic disk");
                                                inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("RemoveResourceSettings");
                                                resSettings = new string[1];
                                                resSettings[0] = mo["Parent"].ToString();
                                                inParams["ResourceSettings"] = resSettings;
                                                ManagementBaseObject outParams1 = gbDiskVars.m_virtualSystemService.InvokeMethod("RemoveResourceSettings", inParams, null);

                                                // A match counts as found once both calls return
                                                // without throwing.
                                                bFound = true;

                                                break;
                                            }
                                            catch (Exception ex)
                                            {
                                                // An exception from either call is only logged:
                                                // bFound stays false, the loop ends, and the method
                                                // returns ErrorNoDeviceFound even if the first
                                                // removal had already gone through.
                                                Logger.WriteLogLine("Failed  the file from synthetic disk: " + ex.Message);
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {

                                    //remove the disk here
                                    ManagementObjectCollection colWmi = vsmsOldSystem.GetRelated(
                                        "Msvm_ResourceAllocationSettingData", "", null, null, null, null, false, null);

                                    // With an empty relationship class, GetRelated returns every
                                    // related Msvm_ResourceAllocationSettingData, so the loop
                                    // filters by type, unit and controller. nPhyHardDiskNum is
                                    // only logged here; the drive is found by its position, not by
                                    // which host disk it holds.
                                    Logger.WriteLogLine(string.Format("Removing Physical Disk-{0} from controller:{1}, unit:{2}",
                                        nPhyHardDiskNum, strContoller, nControllerUnitNum));


                                    foreach (ManagementObject mo in colWmi)
                                    {
                                        // Entries whose ResourceType, read as UInt16, is not
                                        // Resource_Physical_Disk are skipped.
                                        if ((UInt16)mo["ResourceType"] != Resource_Physical_Disk)
                                        {
                                            continue;
                                        }

                                        //unit number
                                        if (nControllerUnitNum != int.Parse(mo["AddressOnParent"].ToString()))
                                        {
                                            continue;
                                        }

                                        //revised rules - should find parent
                                        if (!vsmsEmulatedIDEController.Path.Path.Equals(
                                                mo["Parent"].ToString()))
                                        {
                                            continue;
                                        }

                                        // Example: "SCSI 0" with unit 2 matches only a
                                        // physical-disk entry whose AddressOnParent parses to 2
                                        // and whose Parent string equals the SCSI 0 controller
                                        // path exactly. The Parent check uses ordinal,
                                        // case-sensitive Equals.
                                        try
                                        {
                                            inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("RemoveResourceSettings");
                                            string[] resSettings = new string[1];
                                            resSettings[0] = mo.ToString();
                                            inParams["ResourceSettings"] = resSettings;
                                            ManagementBaseObject outParams1 = gbDiskVars.m_virtualSystemService.InvokeMethod("RemoveResourceSettings", inParams, null);

                                            // The first match is removed and the loop stops, so at
                                            // most one drive goes per call.
                                            bFound = true;
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.WriteLogLine("Failed to remove physical disk");
                                            // Unlike the virtual-hard-disk case, an exception here
                                            // becomes ErrorRemoveDisk and jumps straight to
                                            // cleanup.
                                            nRetCode = ErrorCodes.ErrorRemoveDisk;
                                            goto cleanup;
                                        }
                                    }
                                }
                                // A removal ends here with 0, or 40 when nothing matched, and goes
                                // on to the cleanup at the end of the method.
                                if (!bFound)
                                {
                                    Logger.WriteLogLine("No device could be found to remove");
                                    nRetCode = ErrorCodes.ErrorNoDeviceFound;
                                }
                                // The jump skips the return-value check, the file stage and the
                                // boot-order swap below, so a removal never runs any of them.
                                goto cleanup;
                            }
                            else
                            {
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                    "Microsoft:Hyper-V:Physical Disk Drive", PhyHardDiskObj.Path.Path, vsmsEmulatedIDEController.Path.Path,
                                    String.Format("{0}", nControllerUnitNum), gbDiskVars, false);

                                inParams["ResourceSettings"] = strResourceSettings;
                            }

                            inParams["AffectedConfiguration"] = vsmsOldSystem.Path.Path;
                            outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                        }

                        // wait for job to complete or pass
                        if ((UInt32)outParams["ReturnValue"] == ReturnCode.Started)
                        {
                            if (!Utility.JobCompleted(outParams, gbDiskVars.m_MngScope))
                            {
                                nRetCode = ErrorCodes.ErrorSetPhyDisk;
                            }
                        }
                        else if ((UInt32)outParams["ReturnValue"] != 0)
                        {
                            nRetCode = ErrorCodes.ErrorSetPhyDisk;
                        }
                        if (0 == nRetCode)
                        {
                            Console.WriteLine("---------------------------------------");
                            if (wmiSystemClassV1 == gbDiskVars.wmiType)
                            {
                                vsmsDefineSystem = new ManagementObject(((string[])outParams["NewResources"])[0]);
                            }
                            if (wmiSystemClassV2 == gbDiskVars.wmiType)
                            {
                                vsmsDefineSystem = new ManagementObject(((string[])outParams["ResultingResourceSettings"])[0]);
                            }
                        }

                        // add virtual disk file to disk
                        if (0 == nRetCode && strVirtualDiskFile.Length > 0)
                        {
                            // As in the first overload, this stage runs only when the first add
                            // succeeded and set vsmsDefineSystem, and only for a non-empty file
                            // path.
                            if (inParams != null)
                            {
                                inParams.Dispose();
                            }

                            // Set disk path and add resource
                            if (wmiSystemClassV1 == gbDiskVars.wmiType)
                            {
                                inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                                if (1000 == nPhyHardDiskNum)
                                {
                                    String[] strResourceSettings = new String[1];
                                    strResourceSettings[0] = GetOpticalDrive(gbDiskVars.m_MngScope, "", vsmsEmulatedIDEController.Path.Path,
                                                String.Format("{0}", nControllerUnitNum), gbDiskVars);
                                    inParams["ResourcesettingData"] = strResourceSettings;
                                }
                                else if (-1 == nPhyHardDiskNum)
                                {
                                    String[] strResourceSettings = new String[1];
                                    strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 21,
                                        "Microsoft Virtual Hard Disk", strVirtualDiskFile, vsmsDefineSystem.Path.Path, "",
                                        gbDiskVars, true);

                                    inParams["ResourcesettingData"] = strResourceSettings;
                                }
                                else
                                {
                                    String[] strResourceSettings = new String[1];
                                    strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 22,
                                        "Microsoft Physical Disk Drive", PhyHardDiskObj.Path.Path, vsmsEmulatedIDEController.Path.Path, String.Format("{0}", nControllerUnitNum),
                                        gbDiskVars, false);

                                    inParams["ResourcesettingData"] = strResourceSettings;
                                }

                                inParams["TargetSystem"] = virtualMachine.Path.Path;
                                outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
                            }
                            if (wmiSystemClassV2 == gbDiskVars.wmiType)
                            {
                                Logger.WriteLogLine("Setting up AddResourceSettings, " + strVirtualDiskFile);
                                inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                                String[] strResourceSettings = new String[1];
                                strResourceSettings[0] = GetDiskSettings(gbDiskVars.m_MngScope, 21,
                                    "Microsoft:Hyper-V:Virtual Hard Disk", strVirtualDiskFile, vsmsDefineSystem.Path.Path, "",
                                    gbDiskVars, true);

                                inParams["ResourceSettings"] = strResourceSettings;

                                inParams["AffectedConfiguration"] = vsmsOldSystem.Path.Path;
                                outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
                            }

                            // wait for job to complete or pass
                            if ((UInt32)outParams["ReturnValue"] == ReturnCode.Started)
                            {
                                if (!Utility.JobCompleted(outParams, gbDiskVars.m_MngScope))
                                {
                                    nRetCode = ErrorCodes.ErrorSetPhyDisk;
                                }
                            }
                            else if ((UInt32)outParams["ReturnValue"] != 0)
                            {
                                nRetCode = ErrorCodes.ErrorSetPhyDisk;
                            }
                        }

                        if (wmiSystemClassV2 == gbDiskVars.wmiType)
                        {
                            // Reached only for adds, whether or not they succeeded; removals have
                            // already jumped to cleanup.
                            SetGeneration2BootOrder(virtualMachine, gbDiskVars);
                        }
                    }
                }
            }

        // Shared exit for normal completion and for both jumps from the removal branch; it
        // releases the objects held in these variables before nRetCode is returned.
        cleanup:
            if (inParams != null)
            {
                inParams.Dispose();
            }
            if (virtualMachine != null)
            {
                virtualMachine.Dispose();
            }
            if (PhyHardDiskObj != null)
            {
                PhyHardDiskObj.Dispose();
            }
            if (vsmsEmulatedIDEController != null)
            {
                vsmsEmulatedIDEController.Dispose();
            }
            if (outParams != null)
            {
                outParams.Dispose();
            }
            if (vsmsOldSystem != null)
            {
                vsmsOldSystem.Dispose();
            }
            if (vsmsDefineSystem != null)
            {
                vsmsDefineSystem.Dispose();
            }

            // Unlike the first overload, this closing line is also written after a removal, since
            // both removal jumps land above it.
            Logger.WriteLogLine("Finish AddVirtualDisk");
            return nRetCode;
        }
        /// <summary>
        /// This swaps the first two entries of BootSourceOrder and writes the settings back. It
        /// needs at least two boot sources: with fewer, the index throws, and the catch only logs
        /// it. Entries after the second keep their places.
        /// </summary>
        static void SetGeneration2BootOrder(ManagementObject vm, GlobalVars gbDiskVars)
        {
            Logger.WriteLogLine("call SetGeneration2BootOrder");
            try
            {
                // The settings are read again here, after the add calls, so the order written back
                // starts from the host's current list.
                using (ManagementObject settings = Utility.GetVirtualMachineSettings(vm))
                {
                    // A null BootSourceOrder makes the Clone below throw; like a short list, that
                    // ends in the catch.
                    string[] bootorder = (string[])settings["BootSourceOrder"];

                    //1. Describe the new boot order - flip the order
                    string[] newBootOrder = (string[])bootorder.Clone();
                    // Example: a list of A, B, C becomes B, A, C.
                    newBootOrder[0] = bootorder[1];
                    newBootOrder[1] = bootorder[0];

                    // This changes only the local copy; nothing reaches the host until
                    // ModifySystemSettings is called with it.
                    settings["BootSourceOrder"] = newBootOrder;

                    // ModifySystemSettings takes the whole settings instance as text, so the
                    // modified object is serialised with GetText in the WMI DTD 2.0 format rather
                    // than passed by path.
                    using (ManagementBaseObject inParams = gbDiskVars.m_virtualSystemService.GetMethodParameters("ModifySystemSettings"))
                    {
                        // Add the new data to the inParameters object
                        inParams["SystemSettings"] = settings.GetText(TextFormat.WmiDtd20);

                        //2. Invoke the method - Modify Virtual System Settings
                        using (ManagementBaseObject outParams = gbDiskVars.m_virtualSystemService.InvokeMethod("ModifySystemSettings", inParams, null))
                        {
                        }
                        // Logged as soon as InvokeMethod returns without an exception.
                        Logger.WriteLogLine("Successfully modified boot order");

                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, whether a cast, index or WMI exception, ends here with a log line
                // only, and the caller is not told.
                Logger.WriteLogLine("Error setting boot order");
                return;
            }
        }

        /// <summary>
        /// Reverts a VM to the checkpoint given by strChekpointUUIID and returns an ErrorCodes
        /// value. V1 hosts call ApplyVirtualSystemSnapshot on the virtual system service with both
        /// the snapshot and the VM; V2 hosts call ApplySnapshot on the snapshot service, which
        /// takes only the snapshot.
        /// </summary>
        public static int VmApplyCheckpoint(string inStrVmName, string inStrIdGuid, string strChekpointUUIID,
            String strTargetMachine, String strDomain, String strUsername, String strPassword)
        {
            Logger.WriteLogLine("VmApplyCheckpoint");

            // inParams and outParams start null so cleanup disposes them only when a call was
            // actually prepared.
            int nRetCode = 0;
            ManagementBaseObject outParams = null;
            ManagementBaseObject inParams = null;


            //found session
            nRetCode = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            // Session handling matches AddVirtualDisk: an existing session counts as success, and
            // other positive codes end the call before any object is held.
            if (0 < nRetCode)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetCode)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == nRetCode)
                {
                    nRetCode = 0;
                }
                else
                {
                    return nRetCode;
                }
            }
            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (null == gbVars)
            {
                return ErrorCodes.ErrorConnection;
            }

            // Get target VM object
            ManagementObject virtualMachine = Utility.GetTargetComputer(inStrVmName, gbVars.m_MngScope, inStrIdGuid, false);
            // Without a VM, no checkpoint lookup runs and ErrorFindVm is returned after cleanup.
            if (null == virtualMachine)
            {
                nRetCode = ErrorCodes.ErrorFindVm;
            }
            else
            {
                // get Checkpoint snapshot
                ManagementObjectCollection snapshots;
                Utility.GetVirtualSystemSnapshot(virtualMachine, strChekpointUUIID, out snapshots, false, gbVars.wmiType);

                // get checkpoint snapshot by name
                ManagementObject checkpoint = null;

                // The checkpoint comes from GetCheckPointObject, which is handed the VM identity,
                // the checkpoint id and the connection details again rather than the objects
                // already found here.
                nRetCode = GetCheckPointObject(inStrVmName, inStrIdGuid, strChekpointUUIID,
                                strTargetMachine, strDomain, strUsername, strPassword, out checkpoint);

                // A positive code from the lookup skips the apply and is returned as is. Zero or
                // negative lets it continue, and a null checkpoint then becomes
                // ErrorGetCheckpoint.
                if (0 >= nRetCode)
                {
                    if (null == checkpoint)
                    {
                        nRetCode = ErrorCodes.ErrorGetCheckpoint;
                    }
                    else
                    {
                        // apply snapshot
                        if (wmiSystemClassV1 == gbVars.wmiType)
                        {
                            Logger.WriteLogLine("Calling ApplyVirtualSystemSnapshot");
                            // SnapshotSettingData and ComputerSystem both take object paths, not
                            // the objects themselves.
                            inParams = gbVars.m_virtualSystemService.GetMethodParameters("ApplyVirtualSystemSnapshot");
                            inParams["SnapshotSettingData"] = checkpoint.Path.Path;
                            inParams["ComputerSystem"] = virtualMachine.Path.Path;

                            // Execute the method
                            outParams = gbVars.m_virtualSystemService.InvokeMethod("ApplyVirtualSystemSnapshot", inParams, null);
                        }
                        if (wmiSystemClassV2 == gbVars.wmiType)
                        {
                            Logger.WriteLogLine("Calling ApplySnapshot");
                            // The V2 call goes to m_virtualSystemSnapshotService, not the virtual
                            // system service the disk methods use.
                            inParams = gbVars.m_virtualSystemSnapshotService.GetMethodParameters("ApplySnapshot");
                            inParams["Snapshot"] = checkpoint.Path.Path;

                            // Execute the method
                            outParams = gbVars.m_virtualSystemSnapshotService.InvokeMethod("ApplySnapshot", inParams, null);
                        }

                        // wait for job to complete or pass
                        if ((UInt32)outParams["ReturnValue"] == ReturnCode.Started)
                        {
                            // A started job is waited on. A false result, or any nonzero
                            // ReturnValue other than Started, becomes ErrorApplyCheckpoint, and in
                            // the second case the raw value is written to the log.
                            if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                            {
                                Logger.WriteLogLine("Failed to apply checkpoint");
                                nRetCode = ErrorCodes.ErrorApplyCheckpoint;
                            }
                        }
                        else if ((UInt32)outParams["ReturnValue"] == 0)
                        {
                            Logger.WriteLogLine("checkpoint was applied successfully.");
                        }
                        else
                        {
                            Logger.WriteLogLine(string.Format("apply virtual checkpoint failed with error {0}", outParams["ReturnValue"]));
                            nRetCode = ErrorCodes.ErrorApplyCheckpoint;
                        }
                    }
                }
            }

            // cleanup
            if (inParams != null)
            {
                // Cleanup here covers the call parameters, the call result and the VM object.
                inParams.Dispose();
            }

            if (outParams != null)
            {
                outParams.Dispose();
            }

            if (virtualMachine != null)
            {
                virtualMachine.Dispose();
            }


            Logger.WriteLogLine("End VmApplyCheckpoint");
            // Returns the lookup's code when nothing replaced it, which can be zero or a negative
            // value from GetCheckPointObject.
            return nRetCode;
        }

        /// <summary>
        /// Writes each property of theObj to the log as a name and value between two marker lines.
        /// </summary>
        public static void ListProps(ManagementObject theObj)
        {
            PropertyDataCollection ps = theObj.Properties;
            Logger.WriteLogLine("--------------------Properties -------------------");
            foreach (PropertyData p in ps)
            {
                try
                {
                    // A property whose Value is null makes ToString throw, and the catch then logs
                    // just the name, so empty properties still appear. Array values show only
                    // their type name, since ToString on an array does not list its items.
                    Logger.WriteLogLine(string.Format("Name - {0} -> Value - {1} ", p.Name, p.Value.ToString()));
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine(string.Format("Name - {0} ", p.Name));
                }
            }
            Logger.WriteLogLine("--------------END  Properties -------------------");
            return;
        }
    }
}
