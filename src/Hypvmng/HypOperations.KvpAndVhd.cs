using System;
using System.Management;
using System.Threading;
using System.IO;
using System.Xml.XPath;
using System.Security.Principal;

namespace Hypvmng
{
    public partial class HypOperations
    {
        /// <summary>
        /// Queries the VM's key-value pair exchange component settings, prints their properties and
        /// returns in strValue the Data of the host item whose Name is strKey.
        /// </summary>
        /// <param name="inStrVmName">
        /// The name of the virtual machine to be managed.
        /// This parameter is required when strIdGuid is NULL or empty
        /// </param>
        /// <param name="inStrIdGuid">
        /// Specify the GUID associated with the virtual machine.
        /// If strVmName parameter is set, this parameter is ignored.
        /// This parameter is required when strVmName parameter is NULL or Empty
        /// </param>
        /// <param name="strKey">
        /// Specify the key of the key-value pair to be queried on
        /// </param>
        /// <param name="strValue">
        /// The value of the key; empty when the VM has no host item of that name.
        /// </param>
        /// <param name="strTargetMachine">
        /// Specifies that the operations reside on a remote machine
        /// (that is, the root of the WMI Name Space is to be connected to the targetMachine).
        /// If strTargetMachine is NULL, the root of the WMI Name Space is to be connected to the ‘local’ machine.
        /// </param>
        /// <param name="strDomain">
        /// Specifies the domain of the user that must be authenticated to connect to strTargetMachine.
        /// This parameter is ignored if strTargetMachine is local.
        /// </param>
        /// <param name="strUsername">
        /// Specifies the user Id that must be authenticated
        /// </param>
        /// <param name="strPassword">
        /// Specifies the password to be used
        /// </param>
        /// <returns>
        /// 0: succeeded
        /// 1: General internal error
        /// 2: failed to connect to a remote machine
        /// 3: Invalid Input Parameter
        /// 5: No more system memory
        /// 7: VM is not found
        /// 14: Wrong username login/Password
        /// </returns>
        public static int VmGetKeyPairValue(string inStrVmName, string inStrIdGuid,
            string strKey, out string strValue,
            string strTargetMachine, string strDomain,
            string strUsername, string strPassword)
        {
            strValue = "";

            int rc = SessionManager.BeginNewSession(strTargetMachine, strDomain,
                strUsername, strPassword, false, false);
            // 4 from BeginNewSession maps to the wrong-logon code, and 100 is accepted as success,
            // meaning a session can be reused; other positive values are returned unchanged.
            if (rc > 0)
            {
                //failed to connect host
                if (ErrorCodes.ErrorGetHypervApi == rc)
                {
                    return Utility.DRVMNG_E_WRONG_USER_LOGON;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == rc)
                {
                    rc = Utility.DRVMNG_S_OK;
                }
                else
                {
                    return rc;
                }
            }

            // The session is looked up by host name after it is opened; a missing entry is
            // reported as a logon failure.
            GlobalVars gVarTemp = SessionManager.FindSession(strTargetMachine);
            if (null == gVarTemp)
            {
                return Utility.DRVMNG_E_WRONG_USER_LOGON;
            }

            ManagementObject Msvm_ComputerSystem = Utility.GetTargetComputer(inStrVmName,
                gVarTemp.m_MngScope, inStrIdGuid, false);
            if (null == Msvm_ComputerSystem)
            {
                rc = Utility.DRVMNG_E_VM_NOT_FOUND;
                return rc;
            }

            //find kvp pairs:
            ManagementObjectCollection kvpComCol = Msvm_ComputerSystem.GetRelated("Msvm_KvpExchangeComponent");
            // A machine with no exchange component returns the session result with nothing
            // printed.
            if (kvpComCol.Count > 0)
            {
                foreach (ManagementObject mObj_kvpCom in kvpComCol)
                {
                    ManagementObjectCollection kvpComSetCol = mObj_kvpCom.GetRelated("Msvm_KvpExchangeComponentSettingData");
                    if (kvpComSetCol.Count > 0)
                    {
                        foreach (ManagementObject mObj_kvpComSet in kvpComSetCol)
                        {
                            PropertyDataCollection propCol = mObj_kvpComSet.Properties;
                            PrintProps(ref propCol);
                            // Each host item is an XML INSTANCE document, read as the guest items
                            // are: its Data when its Name is the key.
                            foreach (string kvpItem in (string[])mObj_kvpComSet["HostExchangeItems"] ?? new string[0])
                            {
                                XPathNavigator xn = new XPathDocument(new StringReader(kvpItem)).CreateNavigator();
                                if (xn.SelectSingleNode(string.Format("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = '{0}']", strKey)) == null)
                                    continue;
                                xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                strValue = xn == null ? "" : xn.Value;
                            }
                        }
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// this function adds a KeyValue Pair to the virtual machine's key-value pair table.
        /// </summary>
        /// <param name="inStrVmName">
        /// The name of the virtual machine to be managed.
        /// This parameter is required when strIdGuid is NULL or empty
        /// </param>
        /// <param name="inStrIdGuid">
        /// Specify the GUID associated with the virtual machine.
        /// If strVmName parameter is set, this parameter is ignored.
        /// This parameter is required when strVmName parameter is NULL or Empty
        /// </param>
        /// <param name="strKey">
        /// Key to insert
        /// </param>
        /// <param name="strValue">
        /// Value to insert
        /// </param>
        /// <param name="strTargetMachine">
        /// Specifies that the operations reside on a remote machine
        /// (that is, the root of the WMI Name Space is to be connected to the targetMachine).
        /// If strTargetMachine is NULL, the root of the WMI Name Space is to be connected to the ‘local’ machine.
        /// </param>
        /// <param name="strDomain">
        /// Specifies the domain of the user that must be authenticated to connect to strTargetMachine.
        /// This parameter is ignored if strTargetMachine is local.
        /// </param>
        /// <param name="strUsername">
        /// Specifies the user Id that must be authenticated.
        /// </param>
        /// <param name="strPassword">
        /// Specifies the password to be used.
        /// </param>
        /// <returns>
        /// 0: succeeded
        /// 1: General internal error
        /// 2: failed to connect to a remote machine
        /// 3: Invalid Input Parameter
        /// 5: No more system memory
        /// 7: VM is not found
        /// 14: Wrong username login/Password
        /// </returns>
        public static int VmAddKeyPair(string inStrVmName, string inStrIdGuid,
            string strKey, string strValue,
            string strTargetMachine, string strDomain,
            string strUsername, string strPassword)
        {
            ManagementObject targetComputer = null;
            ManagementObject kvpExchangeDataItemInstance = null;
            ManagementBaseObject methodParams = null;
            ManagementBaseObject outParams = null;

            int rc = SessionManager.BeginNewSession(strTargetMachine, strDomain,
                strUsername, strPassword, false, false);
            if (rc > 0)
            {
                //failed to connect host
                if (ErrorCodes.ErrorGetHypervApi == rc)
                {
                    return Utility.DRVMNG_E_WRONG_USER_LOGON;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == rc)
                {
                    rc = Utility.DRVMNG_S_OK;
                }
                else
                {
                    return rc;
                }
            }

            GlobalVars gVarTemp = SessionManager.FindSession(strTargetMachine);
            if (null == gVarTemp)
            {
                return Utility.DRVMNG_E_WRONG_USER_LOGON;
            }

            targetComputer = Utility.GetTargetComputer(inStrVmName, gVarTemp.m_MngScope, inStrIdGuid, false);
            if (null == targetComputer)
            {
                rc = Utility.DRVMNG_E_VM_NOT_FOUND;
                return rc;
            }

            //add key value pair
            kvpExchangeDataItemInstance = gVarTemp.m_KvpExchangeDataItem.CreateInstance();
            kvpExchangeDataItemInstance["Name"] = strKey;
            kvpExchangeDataItemInstance["Data"] = strValue;
            //Source means host or guest.
            kvpExchangeDataItemInstance["Source"] = (int)Utility.KeyValueSourceIndex.Host;

            String[] dataItems = new String[1];
            // AddKvpItems takes each item as an embedded-instance string in WMI DTD 2.0 text, not
            // as an object reference.
            dataItems[0] = kvpExchangeDataItemInstance.GetText(TextFormat.WmiDtd20);

            if (Utility.MSVM_SUPPORT_VM_WMI_V1 == gVarTemp.wmiType)       //v1
            {
                methodParams = gVarTemp.m_hostInstance.GetMethodParameters("AddKvpItems");
                methodParams["TargetSystem"] = targetComputer.Path.Path;
                methodParams["DataItems"] = dataItems;
                outParams = gVarTemp.m_hostInstance.InvokeMethod("AddKvpItems", methodParams, null);
            }
            if (Utility.MSVM_SUPPORT_VM_WMI_V2 == gVarTemp.wmiType)       //v2
            {
                methodParams = gVarTemp.m_hostInstance.GetMethodParameters("AddKvpItems");
                methodParams["TargetSystem"] = targetComputer.Path.Path;
                methodParams["DataItems"] = dataItems;
                outParams = gVarTemp.m_hostInstance.InvokeMethod("AddKvpItems", methodParams, null);
            }

            // 4096 means the call became a job; success is decided only after JobCompleted; 0 is
            // immediate success and any other value maps to 1.
            if ((uint)outParams.Properties["ReturnValue"].Value == ReturnCode.Started)
            {
                if (Utility.JobCompleted(outParams, gVarTemp.m_MngScope))
                {
                    rc = Utility.DRVMNG_S_OK;
                }
                else
                {
                    rc = 1;
                }
            }
            else if ((uint)outParams.Properties["ReturnValue"].Value == 0u)
            {
                rc = Utility.DRVMNG_S_OK;
            }
            else
            {
                rc = 1;
            }

            if (methodParams != null)
            {
                methodParams.Dispose();
            }
            if (outParams != null)
            {
                outParams.Dispose();
            }

            return rc;
        }

        /// <summary>
        /// We shouldn't use this version of the DLL function
        /// </summary>
        /// <param name="inStrVmName"></param>
        /// <param name="inStrIdGuid"></param>
        /// <param name="strKey"></param>
        /// <param name="strValue"></param>
        /// <param name="strTargetMachine"></param>
        /// <param name="strDomain"></param>
        /// <param name="strUsername"></param>
        /// <param name="strPassword"></param>
        /// <returns></returns>
        public static int VmAddKeyPair1(string inStrVmName, string inStrIdGuid,
            string strKey, string strValue,
            string strTargetMachine, string strDomain,
            string strUsername, string strPassword)
        {
            // The user and domain are split before connecting, so a combined user name can carry
            // the domain.
            SplitAuthInfo(ref strUsername, ref strDomain);

            ManagementObject targetComputer = null;
            ManagementObject kvpExchangeDataItemInstance = null;
            ManagementBaseObject methodParams = null;
            ManagementBaseObject outParams = null;

            int rc = 0;
            GlobalVars gVarTemp = new GlobalVars();
            // Unlike the other methods this one builds its own GlobalVars each call instead of
            // reusing a cached session.
            rc = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gVarTemp, false);
            if (rc > 0)
            {
                //failed to connect host
                return rc;
            }

            targetComputer = Utility.GetTargetComputer(inStrVmName, gVarTemp.m_MngScope, inStrIdGuid, false);
            if (null == targetComputer)
            {
                rc = Utility.DRVMNG_E_VM_NOT_FOUND;
                return rc;
            }

            kvpExchangeDataItemInstance = gVarTemp.m_KvpExchangeDataItem.CreateInstance();
            kvpExchangeDataItemInstance["Name"] = strKey;
            kvpExchangeDataItemInstance["Data"] = strValue;
            //Source means host or guest.
            kvpExchangeDataItemInstance["Source"] = (int)Utility.KeyValueSourceIndex.Host;

            String[] dataItems = new String[1];
            dataItems[0] = kvpExchangeDataItemInstance.GetText(TextFormat.WmiDtd20);

            if (Utility.MSVM_SUPPORT_VM_WMI_V1 == gVarTemp.wmiType)       //v1
            {
                methodParams = gVarTemp.m_hostInstance.GetMethodParameters("AddKvpItems");
                methodParams["TargetSystem"] = targetComputer.Path.Path;
                methodParams["DataItems"] = dataItems;
                outParams = gVarTemp.m_hostInstance.InvokeMethod("AddKvpItems", methodParams, null);
            }
            if (Utility.MSVM_SUPPORT_VM_WMI_V2 == gVarTemp.wmiType)       //v2
            {
                methodParams = gVarTemp.m_hostInstance.GetMethodParameters("AddKvpItems");
                methodParams["TargetSystem"] = targetComputer.Path.Path;
                methodParams["DataItems"] = dataItems;
                outParams = gVarTemp.m_hostInstance.InvokeMethod("AddKvpItems", methodParams, null);
            }

            if ((uint)outParams.Properties["ReturnValue"].Value == ReturnCode.Started)
            {
                if (Utility.JobCompleted(outParams, gVarTemp.m_MngScope))
                {
                    rc = Utility.DRVMNG_S_OK;
                }
                else
                {
                    rc = 1;
                }
            }
            else if ((uint)outParams.Properties["ReturnValue"].Value == 0u)
            {
                rc = Utility.DRVMNG_S_OK;
            }
            else
            {
                rc = 1;
            }

            if (methodParams != null)
            {
                methodParams.Dispose();
            }
            if (outParams != null)
            {
                outParams.Dispose();
            }
            return rc;
        }

        /// <summary>
        /// destroys a virtual machine
        /// </summary>
        /// <param name="inStrVmName">
        /// The name of the virtual machine to be managed.
        /// This parameter is required when strIdGuid is NULL or empty
        /// </param>
        /// <param name="inStrIdGuid">
        /// Specify the GUID associated with the virtual machine.
        /// If strVmName parameter is set, this parameter is ignored.
        /// This parameter is required when strVmName parameter is NULL or Empty
        /// </param>
        /// <param name="strTargetMachine">
        /// Specifies that the operations reside on a remote machine
        /// (that is, the root of the WMI Name Space is to be connected to the targetMachine).
        /// If strTargetMachine is NULL, the root of the WMI Name Space is to be connected to the ‘local’ machine.
        /// </param>
        /// <param name="strDomain">
        /// Specifies the domain of the user that must be authenticated to connect to strTargetMachine.
        /// This parameter is ignored if strTargetMachine is local.
        /// </param>
        /// <param name="strUsername">
        /// Specifies the user Id that must be authenticated.
        /// </param>
        /// <param name="strPassword">
        /// Specifies the password to be used.
        /// </param>
        /// <returns>
        /// 0: succeeded
        /// 1: General internal error
        /// 2: failed to connect to a remote machine
        /// 3: Invalid Input Parameter
        /// 5: No more system memory
        /// 7: VM is not found
        /// 14: Wrong username login/Password
        /// </returns>
        public static int VmDeleteMachine(string inStrVmName, string inStrIdGuid,
            string strTargetMachine, string strDomain,
            string strUsername, string strPassword)
        {
            Logger.WriteLogLine("VmDeleteMachine Start");

            ManagementObject targetComputer = null;
            ManagementBaseObject methodParams = null;
            ManagementBaseObject outParams = null;

            int rc = SessionManager.BeginNewSession(strTargetMachine, strDomain,
                strUsername, strPassword, false, false);
            if (rc > 0)
            {
                //failed to connect host
                if (ErrorCodes.ErrorGetHypervApi == rc)
                {
                    return Utility.DRVMNG_E_WRONG_USER_LOGON;
                }
                else if (ErrorCodes.ErrorSessionAlreadyExists == rc)
                {
                    rc = Utility.DRVMNG_S_OK;
                }
                else
                {
                    return rc;
                }
            }

            GlobalVars gVarTemp = SessionManager.FindSession(strTargetMachine);
            if (null == gVarTemp)
            {
                return Utility.DRVMNG_E_WRONG_USER_LOGON;
            }

            targetComputer = Utility.GetTargetComputer(inStrVmName, gVarTemp.m_MngScope, inStrIdGuid, false);
            if (null == targetComputer)
            {
                rc = Utility.DRVMNG_E_VM_NOT_FOUND;
                Logger.WriteLogLine("VmDeleteMachine End");
                return rc;
            }

            // If wmiType is neither v1 nor v2 no method runs and outParams stays null, so the
            // return-value check below throws.
            if (Utility.MSVM_SUPPORT_VM_WMI_V1 == gVarTemp.wmiType)       //v1
            {
                methodParams = gVarTemp.m_virtualSystemService.GetMethodParameters("DestroyVirtualSystem");
                methodParams["ComputerSystem"] = targetComputer.Path.Path;
                outParams = gVarTemp.m_virtualSystemService.InvokeMethod("DestroyVirtualSystem", methodParams, null);
            }

            if (Utility.MSVM_SUPPORT_VM_WMI_V2 == gVarTemp.wmiType)       //v2
            {
                methodParams = gVarTemp.m_virtualSystemService.GetMethodParameters("DestroySystem");
                // v2 DestroySystem is given the ManagementPath object, while v1
                // DestroyVirtualSystem is given the path string.
                methodParams["AffectedSystem"] = targetComputer.Path;
                outParams = gVarTemp.m_virtualSystemService.InvokeMethod("DestroySystem", methodParams, null);
            }

            // 4096 means the service started an asynchronous job; the result is known only after
            // JobCompleted waits on it.
            if ((uint)outParams.Properties["ReturnValue"].Value == ReturnCode.Started)
            {
                if (Utility.JobCompleted(outParams, gVarTemp.m_MngScope))
                {
                    rc = Utility.DRVMNG_S_OK;
                }
                else
                {
                    rc = 1;
                }
            }
            else if ((uint)outParams.Properties["ReturnValue"].Value == 0u)
            {
                rc = Utility.DRVMNG_S_OK;
            }
            else
            {
                rc = 1;
            }

            if (methodParams != null)
            {
                methodParams.Dispose();
            }
            if (outParams != null)
            {
                outParams.Dispose();
            }
            Logger.WriteLogLine("VmDeleteMachine End");
            return rc;
        }

        /// <summary>
        /// Set the parent virtual disk of a another virtual disk
        /// </summary>
        /// <param name="strFilePathChild"></param>
        /// <param name="strFileParentPath"></param>
        /// <param name="bIgnoreIdMismatch"></param>
        /// <param name="strTargetMachine"></param>
        /// <param name="strDomain"></param>
        /// <param name="strUsername"></param>
        /// <param name="strPassword"></param>
        /// <returns></returns>
        public static int SetParentVirtualDisk(string strFilePathChild, string strFileParentPath, bool bIgnoreIdMismatch, string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            Logger.WriteLogLine("SetParentVirtualHardDisk start");
            SplitAuthInfo(ref strUsername, ref strDomain);

            int rc = 0;
            GlobalVars gVarTemp = new GlobalVars();
            rc = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gVarTemp, false);
            if (rc > 0)
            {
                //failed to connect host
                return rc;
            }

            ManagementBaseObject inparams = null;
            ManagementBaseObject outparams = null;

            Logger.WriteLogLine("strFilePathChild=" + strFilePathChild);
            Logger.WriteLogLine("strFileParentPath=" + strFileParentPath);
            //Rename vhdx to avhdx (or vhd to avhd)

            String strDifferencingVirtualHardDiskName = strFilePathChild;
            // strFilePathChild must have at least three characters or Substring throws.
            if (strFilePathChild.Substring(strFilePathChild.Length - 3).Equals("hdx", StringComparison.InvariantCultureIgnoreCase))
            {
                strDifferencingVirtualHardDiskName = strFilePathChild.Replace(".vhdx", ".avhdx");
            }
            // The second test overrides the first only for names ending in "vhd"; "disk.vhdx"
            // becomes "disk.avhdx" and "disk.vhd" becomes "disk.avhd". Other endings, and names
            // that already end in .avhdx or .avhd, keep the name, and then neither the delete nor
            // the move below runs.
            if (strFilePathChild.Substring(strFilePathChild.Length - 3).Equals("vhd", StringComparison.InvariantCultureIgnoreCase))
            {
                strDifferencingVirtualHardDiskName = strFilePathChild.Replace(".vhd", ".avhd");
            }

            //force move, delete the old file if it exists and don't clobber.
            if (!string.Equals(strDifferencingVirtualHardDiskName, strFilePathChild))
            {
                try
                {
                    // Any file already at the new name is removed first; a failed delete is
                    // ignored and File.Move will then throw.
                    File.Delete(strDifferencingVirtualHardDiskName);
                }
                catch (Exception)
                { }
                // File.Move throws if the child file does not exist; the target name was cleared
                // just above so the move does not fail on an existing file.
                File.Move(strFilePathChild, strDifferencingVirtualHardDiskName);
            }

            strFilePathChild = strDifferencingVirtualHardDiskName;

            if (Utility.MSVM_SUPPORT_VM_WMI_V1 == gVarTemp.wmiType)
            {
                Logger.WriteLogLine("Calling  ReconnectParentVirtualHardDisk");
                inparams = gVarTemp.m_imageManagementSystemService.GetMethodParameters("ReconnectParentVirtualHardDisk");
                // Specify the VHD Settings
                inparams["ChildPath"] = strFilePathChild;
                inparams["ParentPath"] = strFileParentPath;
                // The v1 method takes no IgnoreIDMismatch argument, so bIgnoreIdMismatch is used
                // only on v2.
                outparams = gVarTemp.m_imageManagementSystemService.InvokeMethod("ReconnectParentVirtualHardDisk", inparams, null);
            }
            if (Utility.MSVM_SUPPORT_VM_WMI_V2 == gVarTemp.wmiType)
            {
                Logger.WriteLogLine("Calling  SetParentVirtualHardDisk");
                inparams = gVarTemp.m_imageManagementSystemService.GetMethodParameters("SetParentVirtualHardDisk");
                // Specify the VHD Settings
                inparams["ChildPath"] = strFilePathChild;
                inparams["ParentPath"] = strFileParentPath;
                inparams["IgnoreIDMismatch"] = bIgnoreIdMismatch;
                outparams = gVarTemp.m_imageManagementSystemService.InvokeMethod("SetParentVirtualHardDisk", inparams, null);
            }

            if ((uint)outparams.Properties["ReturnValue"].Value == ReturnCode.Started)
            {
                if (!Utility.JobCompleted(outparams, gVarTemp.m_MngScope))
                {
                    // 24 is the failure code used by this method for both a failed job and a
                    // non-zero, non-job return value.
                    rc = ErrorCodes.ErrorSetParentVhdFailed;
                }
            }
            else if ((uint)outparams.Properties["ReturnValue"].Value == 0u)
            {
                //operation completed
            }
            else
            {
                Logger.WriteLogLine(String.Format("SetParentVirtualHardDisk was not successful: error [{0}].",
                (uint)(outparams.Properties["ReturnValue"].Value)));
                rc = ErrorCodes.ErrorSetParentVhdFailed;
            }
            Logger.WriteLogLine("SetParentVirtualHardDisk End");
            return rc;
        }

        /// <summary>
        /// Create a virtual disk given a type and format
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="strFilePath"></param>
        /// <param name="strFileParentPath"></param>
        /// <param name="nType"></param>
        /// <param name="nFormat"></param>
        /// <param name="nMaxInternalSize"></param>
        /// <param name="strTargetMachine"></param>
        /// <param name="strDomain"></param>
        /// <param name="strUsername"></param>
        /// <param name="strPassword"></param>
        /// <returns></returns>
        public static int CreateVirtualDisk(String strFileName, String strFilePath, String strFileParentPath, UInt16 nType, UInt16 nFormat, UInt64 nMaxInternalSize,
            string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {
            Logger.WriteLogLine("CreateVirtualDisk start");

            // Doubled backslashes are collapsed once here, e.g. "C:\\VMs\\disk" becomes
            // "C:\VMs\disk"; strFileParentPath must not be null or this throws.
            strFilePath = strFilePath.Replace(@"\\", @"\");
            strFileParentPath = strFileParentPath.Replace(@"\\", @"\");
            // Set only when the parent name ends in "vhd"; it later forces MaxInternalSize to 0
            // for the v2 create.
            bool bRenameParent = false;

            SplitAuthInfo(ref strUsername, ref strDomain);

            int rc = 0;
            GlobalVars gVarTemp = new GlobalVars();
            rc = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gVarTemp, false);
            if (rc > 0)
            {
                //failed to connect host
                return rc;
            }

            //Note that it may be necessary to (re)use these instances
            Logger.WriteLogLine("CreateVirtualDisk creating objects");
            Logger.WriteLogLine("strFilePath -" + strFilePath + "\\" + strFileName);
            Logger.WriteLogLine("strFileParentPath -" + strFileParentPath);
            Logger.WriteLogLine(String.Format("nType - {0}", nType));
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;
            ManagementPath mngPath = null;
            ManagementClass vHDSettingClass = null;
            ManagementObject vHDSettingDataInstance = null;

            //Set default data
            uint BlockSize = 0x200000;
            uint LogicalSectorSize = 0x200;
            uint PhysicalSectorSize = 0x200;

            /// <remarks>
            /// From MSDN:
            /// 
            /// The parent virtual hard disk and the differential virtual hard disk must reside on the same file system, otherwise the operation will fail.
            /// </remarks>
            //Delete first to garuntee creation of the VHD
            Logger.WriteLogLine("Delete existing files" + strFilePath + "\\" + strFileName);
            try
            {
                // The target file is deleted first so the create call does not fail on an existing
                // file; a failed delete is only logged.
                File.Delete(strFilePath + "\\" + strFileName);
            }
            catch (Exception)
            {
                Logger.WriteLogLine("No files deleted");
            }
            // Waits one second after the delete, before the new disk is created at the same path.
            System.Threading.Thread.Sleep(1000);


            // Only nType 2, 3 and 4 are handled on v1; any other value leaves outParams null and
            // the return-value check below throws.
            if (Utility.MSVM_SUPPORT_VM_WMI_V1 == gVarTemp.wmiType)
            {
                // Create a Fixed VHD
                if (nType == 2)//2 = fixed, 3 = dynamic 4 = differential VHD
                {
                    Logger.WriteLogLine("Call CreateFixedVirtualHardDisk on ntype 2");
                    inParams = gVarTemp.m_imageManagementSystemService.GetMethodParameters("CreateFixedVirtualHardDisk");
                    // Specify the VHD Settings
                    inParams["Path"] = (strFilePath + "\\" + strFileName);
                    inParams["MaxInternalSize"] = nMaxInternalSize;
                    outParams = gVarTemp.m_imageManagementSystemService.InvokeMethod("CreateFixedVirtualHardDisk", inParams, null);
                }

                // Create a Dynamic VHD
                if (nType == 3)//2 = fixed, 3 = dynamic 4 = differential VHD
                {
                    // Despite this log text, this branch calls CreateDynamicVirtualHardDisk.
                    Logger.WriteLogLine("Call CreateFixedVirtualHardDisk on ntype 3");
                    inParams = gVarTemp.m_imageManagementSystemService.GetMethodParameters("CreateDynamicVirtualHardDisk");
                    // Specify the VHD Settings
                    inParams["Path"] = (strFilePath + "\\" + strFileName);
                    inParams["MaxInternalSize"] = nMaxInternalSize;
                    outParams = gVarTemp.m_imageManagementSystemService.InvokeMethod("CreateDynamicVirtualHardDisk", inParams, null);
                }

                // Specified file can be anywhere as long as CreatePath is the folder of ParentPath
                if (nType == 4)//2 = fixed, 3 = dynamic 4 = differential VHD
                {
                    Logger.WriteLogLine("Call CreateDifferencingVirtualHardDisk on ntype 4");
                    //We're going to rename .avhd to .vhd
                    if (strFileParentPath.Length > 0) //it better be if it's differential
                    {
                        Logger.WriteLogLine("Parent path was found at " + strFileParentPath);
                        String strParentFile = strFileParentPath;
                        if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("hdx", StringComparison.InvariantCultureIgnoreCase))
                        {
                            strParentFile = strFileParentPath.Replace(".avhdx", ".vhdx");
                        }
                        if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("vhd", StringComparison.InvariantCultureIgnoreCase))
                        {
                            strParentFile = strFileParentPath.Replace(".avhd", ".vhd");
                            bRenameParent = true;
                        }
                        // The parent is renamed on disk before the differencing disk is created,
                        // so from here on the parent file exists only under strParentFile even if
                        // the later call fails.
                        File.Move(strFileParentPath, strParentFile);
                        strFileParentPath = strParentFile; // update variable
                    }

                    String strFile = strFilePath + "\\" + strFileName;

                    // Specify the VHD Settings
                    inParams = gVarTemp.m_imageManagementSystemService.GetMethodParameters("CreateDifferencingVirtualHardDisk");
                    Logger.WriteLogLine("inParams[Path] -" + strFile.Replace(@"\\", @"\"));
                    Logger.WriteLogLine("inParams[ParentPath] -" + strFileParentPath.Replace(@"\\", @"\"));
                    inParams["Path"] = strFile.Replace(@"\\", @"\");
                    inParams["ParentPath"] = strFileParentPath.Replace(@"\\", @"\");
                    outParams = gVarTemp.m_imageManagementSystemService.InvokeMethod("CreateDifferencingVirtualHardDisk", inParams, null);
                }
            }
            ///////////////////////////////////////////////////////////////////////////
            if (Utility.MSVM_SUPPORT_VM_WMI_V2 == gVarTemp.wmiType)
            {
                Logger.WriteLogLine("create Msvm_VirtualHardDiskSettingData");
                // The v2 interface takes a whole Msvm_VirtualHardDiskSettingData instance,
                // serialised to text, instead of separate per-type methods.
                mngPath = new ManagementPath("Msvm_VirtualHardDiskSettingData");

                Logger.WriteLogLine("create vHDSettingClass");
                vHDSettingClass = new ManagementClass(gVarTemp.m_MngScope, mngPath, null);

                Logger.WriteLogLine("vHDSettingClass CreateInstance");
                vHDSettingDataInstance = vHDSettingClass.CreateInstance();

                //Set block size based on the format
                if (nFormat == (UInt16)Utility.VirtualHardDiskFormat.VHD)
                {
                    BlockSize = 0x200000;
                    PhysicalSectorSize = 0x200;
                }
                if (nFormat == (UInt16)Utility.VirtualHardDiskFormat.VHDX)
                {
                    // VHDX defaults are a 32 MB block (0x2000000) and a 4096-byte physical sector;
                    // VHD keeps 2 MB (0x200000) and 512 bytes. The logical sector size stays 512
                    // for both.
                    BlockSize = 0x2000000;
                    PhysicalSectorSize = 0x1000;
                }


                Logger.WriteLogLine("set data for vHDSettingDataInstance");

                String strFile = strFilePath + "\\" + strFileName;
                vHDSettingDataInstance["Type"] = (UInt16)nType;
                vHDSettingDataInstance["Format"] = (UInt16)nFormat;
                vHDSettingDataInstance["Path"] = strFile.Replace(@"\\", @"\");
                vHDSettingDataInstance["MaxInternalSize"] = nMaxInternalSize;
                vHDSettingDataInstance["BlockSize"] = BlockSize;
                vHDSettingDataInstance["LogicalSectorSize"] = LogicalSectorSize;
                vHDSettingDataInstance["PhysicalSectorSize"] = PhysicalSectorSize;

                // Any non-empty parent path is treated as a differencing request here, whatever
                // nType says; an empty parent path skips the parent query and leaves the defaults
                // in place.
                if (strFileParentPath.Length > 0) //it better be if it's differential
                {
                    Logger.WriteLogLine("Parent path was found at " + strFileParentPath);
                    String strParentFile = strFileParentPath;
                    if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("hdx", StringComparison.InvariantCultureIgnoreCase))
                    {
                        strParentFile = strFileParentPath.Replace(".avhdx", ".vhdx");
                    }
                    // The "vhd" test also matches ".avhd" endings, so a name like "base.avhd"
                    // becomes "base.vhd" and bRenameParent is set; a ".vhdx" name ends in "hdx"
                    // and matches only the first test.
                    if (strFileParentPath.Substring(strFileParentPath.Length - 3).Equals("vhd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        strParentFile = strFileParentPath.Replace(".avhd", ".vhd");
                        bRenameParent = true;
                    }
                    // Both paths are normalised before the move so that the file moved and the
                    // path sent to the service name the same file.
                    File.Move(strFileParentPath.Replace(@"\\", @"\"), strParentFile.Replace(@"\\", @"\"));
                    strFileParentPath = strParentFile.Replace(@"\\", @"\"); //update variable
                    vHDSettingDataInstance["ParentPath"] = strFileParentPath;
                    //By this point, we should have a valid parent VHD, we should query it for proper parameters.
                    inParams = gVarTemp.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskSettingData");
                    inParams["Path"] = strFileParentPath;
                    outParams = gVarTemp.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null);
                    if ((uint)outParams.Properties["ReturnValue"].Value == ReturnCode.Started)
                    {
                        if (!Utility.JobCompleted(outParams, gVarTemp.m_MngScope))
                        {
                            // A failed or unfinished query job sets 12 but still goes on to call
                            // CreateVirtualHardDisk, whose own result check can then set rc again.
                            rc = ErrorCodes.ErrorCreateVDisk;
                        }
                    }
                    else if ((uint)outParams.Properties["ReturnValue"].Value == 0u)
                    {
                        //it's chill
                        PropertyDataCollection dataCol = outParams.Properties;
                        PrintProps(ref dataCol);
                        // SettingData is an embedded instance in WMI DTD 2.0 XML, so each property
                        // is read with an XPath over /INSTANCE/PROPERTY rather than through a
                        // typed object.
                        XPathDocument doc = new XPathDocument(new StringReader(outParams["SettingData"].ToString()));
                        XPathNavigator nav = doc.CreateNavigator();

                        XPathNavigator node;
                        // The PROPERTY element is checked first and its VALUE text second, because
                        // a property with no value has the element but no VALUE child; either
                        // missing leaves the earlier value in place.
                        node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                        if (node != null)
                        {
                            node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                            if (node != null)
                            {
                                // Values read from the parent's setting data are strings from the
                                // XML text; they overwrite the defaults and the caller's values so
                                // the child matches the parent's geometry.
                                vHDSettingDataInstance["MaxInternalSize"] = node.Value; //Get the amount
                            }
                        }

                        node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='PhysicalSectorSize']");
                        if (node != null)
                        {
                            node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='PhysicalSectorSize']/VALUE/child::text()");
                            if (node != null)
                            {
                                vHDSettingDataInstance["PhysicalSectorSize"] = node.Value;
                            }
                        }

                        node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='BlockSize']");
                        if (node != null)
                        {
                            node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='BlockSize']/VALUE/child::text()");
                            if (node != null)
                            {
                                vHDSettingDataInstance["BlockSize"] = node.Value;
                            }
                        }

                        node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='LogicalSectorSize']");
                        if (node != null)
                        {
                            node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='LogicalSectorSize']/VALUE/child::text()");
                            if (node != null)
                            {
                                vHDSettingDataInstance["LogicalSectorSize"] = node.Value;
                            }
                        }

                        node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Format']");
                        if (node != null)
                        {
                            node = nav.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Format']/VALUE/child::text()");
                            if (node != null)
                            {
                                vHDSettingDataInstance["Format"] = node.Value;
                            }
                        }
                        if (bRenameParent)
                        {
                            // For a .avhd parent the size is reset to 0 after the parent's values
                            // are copied, so this overrides the MaxInternalSize taken from the
                            // parent.
                            vHDSettingDataInstance["MaxInternalSize"] = 0;
                        }
                    }
                    else
                    {
                        Logger.WriteLogLine(String.Format("CreateVirtualHardDisk was not successful: error [{0}].",
                        (uint)(outParams.Properties["ReturnValue"].Value)));
                        rc = ErrorCodes.ErrorCreateVDisk;
                    }
                }
                Logger.WriteLogLine("Calling WMI method CreateVirtualHardDisk");
                inParams = gVarTemp.m_imageManagementSystemService.GetMethodParameters("CreateVirtualHardDisk");
                inParams["VirtualDiskSettingData"] = vHDSettingDataInstance.GetText(TextFormat.WmiDtd20);
                outParams = gVarTemp.m_imageManagementSystemService.InvokeMethod("CreateVirtualHardDisk", inParams, null);
            }
            Logger.WriteLogLine("Check on CreateVirtualHardDisk progress");
            if ((uint)outParams.Properties["ReturnValue"].Value == ReturnCode.Started)
            {
                if (!Utility.JobCompleted(outParams, gVarTemp.m_MngScope))
                {
                    Logger.WriteLogLine(String.Format("CreateVirtualHardDisk was not successful: error [{0}].",
                    (uint)(outParams.Properties["ReturnValue"].Value)));
                    Logger.WriteLogLine(strFilePath + "\\" + strFileName);
                    rc = ErrorCodes.ErrorCreateVDisk;
                }
            }
            else if ((uint)outParams.Properties["ReturnValue"].Value == 0u)
            {
                //operation completed
            }
            else
            {
                Logger.WriteLogLine(String.Format("CreateVirtualHardDisk was not successful: error [{0}].",
                (uint)(outParams.Properties["ReturnValue"].Value)));
                rc = ErrorCodes.ErrorCreateVDisk;
            }

            if (vHDSettingClass != null)
            {
                vHDSettingClass.Dispose();
            }
            if (vHDSettingDataInstance != null)
            {
                vHDSettingDataInstance.Dispose();
            }
            Logger.WriteLogLine("CreateVirtualDisk End");
            return rc;
        }
    }
}
