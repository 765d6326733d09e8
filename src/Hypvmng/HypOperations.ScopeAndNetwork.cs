/*
 * Opens WMI connections to a Hyper-V host and uses them to manage VM network adapters, build
 * device settings text, read service states, shut down or restart the host and realize imported
 * VMs. GetManageObjectAndScope fills a GlobalVars with scopes and service objects. It tries the v2
 * virtualization namespace and then the v1 namespace, and records in wmiType which one answered.
 * The other members branch on wmiType to choose 2012 or 2012R2 property and method names. The
 * operations that take a target and credentials first call SessionManager.BeginNewSession, then
 * look up the GlobalVars for that target with FindSession. Hyper-V methods that start a job are
 * waited on through Utility.JobCompleted before their result is judged, and outcomes are reported
 * as int codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Management;


using System.Security;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Hypvmng
{    
    public partial class HypOperations
    {
        /// <summary>
        /// Fills gbVars with the WMI scopes and service objects the other operations use. Returns 0
        /// on success. Returns RET_MAN_SCOPE_CONNECT_EXCEPTION when no virtualization namespace
        /// answers and bNonHyperVConn is false. Returns RET_ERROR_NON_WMI_CLASS when the cimv2 and
        /// service setup throws. With bNonHyperVConn true, a failed Hyper-V connect is only logged
        /// and setup goes on. The cluster, deduplication and storage scopes are optional: their
        /// failures are logged and never change the return value.
        /// </summary>
        public static int GetManageObjectAndScope(string strTargetMachine,
                                                  string strDomain,
                                                  string strUserName,
                                                  string strPassword, 
                                                  ref GlobalVars gbVars,
                                                  bool bNonHyperVConn = false)
        {
            // This line, the end line and several failure lines are written regardless of
            // bWriteLog; the other log lines in this method depend on that flag.
            Logger.WriteLogLine("GetManageObjectAndScope");
            
            
            
            // User name and domain are passed by ref, so whatever SplitAuthInfo leaves in them is
            // used for the credentials, the stored session values and the NTLMDOMAIN authority.
            SplitAuthInfo(ref strUserName,ref strDomain);
            // Local mode is decided from the target as passed in: an empty name or "localhost",
            // which is blanked further down.
            bool bLocal = (strTargetMachine.Length == 0 || strTargetMachine == "localhost");

            // nRet stays 0 unless the cimv2 and service setup block fails. A failed Hyper-V
            // connect either returns early or is only logged, and does not set nRet.
            int nRet = 0;
  
            String strVirtualizationNamespace = "root\\virtualization\\v2";

            // current root namespace scope
            string strRootScope = "root\\";
            
            // prepare mscluster root
            string strMSClusterRootScope = "root\\mscluster";

            // Windows 2012 deduplication root
            string strDedupRootScope = "root\\Microsoft\\Windows\\Deduplication";

            // Windows 2012 Storage object root
            string strStorageScopeRootScope = "root\\Microsoft\\Windows\\Deduplication";

            



            // One ConnectionOptions object is shared by every remote scope built below. A change
            // to its Authority during a retry therefore also applies to the cimv2, cluster,
            // deduplication and storage connections made after it.
            ConnectionOptions connOptions = new ConnectionOptions();
            
            // Only the exact, case-sensitive string "localhost" clears the target and credentials.
            // Any other non-empty name, including the machine's own, is treated as remote.
            if( ( strTargetMachine == "localhost" ) )
            {
                strTargetMachine = "";
                strDomain = "";
                strUserName = "";
                strPassword = "";
            }

            // A GlobalVars that already finished setup returns 0 at once, before any stored field
            // is touched, so the arguments of a repeated call are ignored.
            if( gbVars.objectInitiated == true )
                return 0;


            #region debug
            // For "localhost" the blanked values are stored. For an empty target, the credentials
            // are stored as SplitAuthInfo left them.
            gbVars.strTargetMachine = strTargetMachine;
            gbVars.strDomain = strDomain;
            gbVars.strUsername = strUserName;
            gbVars.strPassword = strPassword;
            #endregion

            if(bLocal)
            {
                // Local WMI connections reject explicit user credentials, so the options are
                // dropped and "." names the local machine in every namespace path below.
                connOptions = null;
                strTargetMachine = ".";
                
                if (bWriteLog)
                    Logger.WriteLogLine("Is local connection");
            }
            else
            {
                // Remote calls impersonate the caller, use PacketPrivacy so the traffic is
                // encrypted, and let WMI enable the privileges the account holds.
                connOptions.Username = strUserName;
                connOptions.Password = strPassword;
                connOptions.Impersonation = ImpersonationLevel.Impersonate;
                connOptions.Authentication = AuthenticationLevel.PacketPrivacy;
                connOptions.EnablePrivileges = true; 

                // The authority tells WMI to use NTLM with the given domain. The third and fourth
                // attempts below retry with it cleared.
                connOptions.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);

            }

            // Example: target "hv01" gives \\hv01\root\virtualization\v2. A local call, whose
            // target is now ".", gives \\.\root\virtualization\v2.
            strVirtualizationNamespace = string.Format("\\\\{0}\\root\\virtualization\\v2", strTargetMachine);
            
            
            // Only machine, domain and user are written to the log, never the password.
            if (bWriteLog)
            {
                Logger.WriteLogLine (strTargetMachine);
                Logger.WriteLogLine (strDomain);
                Logger.WriteLogLine (strUserName);
            }

            bool bSucc = false;




            #region connect WMI object
            #region connect first time to WMI for manipulate virtual by v2
            // Up to four attempts run in order, and each later one is guarded by !bSucc, so the
            // first that connects wins. The order is: v2, then v1 with the NTLM authority, then,
            // for remote targets only, v2 and then v1 with the authority cleared. The namespace
            // that answers sets wmiType, which every 2012/2012R2 branch in this class reads.
            try
            {
                gbVars.m_MngScope = new ManagementScope(strVirtualizationNamespace, connOptions);
                gbVars.m_MngScope.Connect();    // if failed , will get exception 
                gbVars.wmiType = HypInterface.WMITYPE_2012R2;  // turn on 2012R2  feature , so process nano server and other 2012R2 and above
                bSucc = true;
            }
            catch (Exception e)
            {
                bSucc = false;

                if (bWriteLog)
                {
                    Logger.WriteLogLine("1st failed to connect to [" + strVirtualizationNamespace + "]");
                    Logger.WriteLogLine("1st details..." + e.Message);
                }
            }
            #endregion

            #region connect second time to WMI for manipulate virtual                
            if (!bSucc)
            {
                // namespace for 2012 is 'root\virtualization'
                try
                {
                    // The v1 namespace drops the \v2 suffix, e.g. \\hv01\root\virtualization.
                    strVirtualizationNamespace = string.Format("\\\\{0}\\root\\virtualization", strTargetMachine);
                    if (bLocal )
                    {
                        // Local retries pass null options for the same reason connOptions was
                        // nulled above.
                        gbVars.m_MngScope = new ManagementScope(strVirtualizationNamespace, null);
                    }
                    else
                    {
                        gbVars.m_MngScope = new ManagementScope(strVirtualizationNamespace, connOptions);
                        connOptions.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);
                    }
                    gbVars.m_MngScope.Connect();   // if failed , will get exception 
                    gbVars.wmiType = HypInterface.WMITYPE_2012;  // turn on 2012 feature
                    bSucc = true;
                }
                catch (Exception e)
                {
                    bSucc = false;
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("2nd failed to connect to ...[" + strVirtualizationNamespace + "]");
                        Logger.WriteLogLine("2nd details..." + e.Message);                    
                    }
                    
                }

            }
            #endregion
            #region connect third time to WMI for manipulate virtual 
            // Local targets skip these two attempts; connOptions is null for them, so assigning
            // Authority would throw.
            if (!bSucc && !bLocal)
            {
                strVirtualizationNamespace = string.Format("\\\\{0}\\root\\virtualization\\v2", strTargetMachine);
                // Clearing Authority changes the shared options. Every scope opened after this
                // keeps the empty authority, including the fourth attempt and all the optional
                // namespaces.
                connOptions.Authority = "";
                try
                {
                    gbVars.m_MngScope = new ManagementScope(strVirtualizationNamespace, connOptions);

                    gbVars.m_MngScope.Connect();    // if failed , will get exception 
                    gbVars.wmiType = HypInterface.WMITYPE_2012R2;  // turn on 2012R2  feature , so process nano server and other 2012R2 and above
                    bSucc = true;
                }
                catch (Exception e)
                {
                    bSucc = false;
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("3rd failed to connect to ..." + strVirtualizationNamespace);
                        Logger.WriteLogLine("3rd details..." + e.Message);                        
                    }
                }
                
            }
            #endregion
            #region connect fourth time to WMI for manipulate virtual 
            if (!bSucc && !bLocal)
            {
                // Last attempt: the v1 namespace with the cleared authority.
                strVirtualizationNamespace = string.Format("\\\\{0}\\root\\virtualization", strTargetMachine);
                connOptions.Authority = "";
                try
                {
                    gbVars.m_MngScope = new ManagementScope(strVirtualizationNamespace, connOptions);
                    gbVars.m_MngScope.Connect();   // if failed , will get exception 
                    gbVars.wmiType = HypInterface.WMITYPE_2012;  // turn on 2012 feature
                    bSucc = true;
                }
                catch (Exception e)
                {
                    bSucc = false;
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("4th failed to connect to ..." + strVirtualizationNamespace);
                        Logger.WriteLogLine("4th details..." + e.Message);                    
                    }
                }

            }
            #endregion

            // When setup continues after a failed connect, m_MngScope holds the scope from the
            // last failed attempt, and the service lookups below run against it.
            if( !bSucc )
            {
                if (bWriteLog)                
                    Logger.WriteLogLine("Connection failed, return failure.");                
                
                if(!bNonHyperVConn)
                    return HypInterface.RET_MAN_SCOPE_CONNECT_EXCEPTION;
                else
                {
                    if (bWriteLog)
                        Logger.WriteLogLine("Warning: cannot connect to Hyper-v WMI object, will continue non hyper-v connections");
                    
                }
            }


            #endregion


            #region connected to root\cimv2 namespace
            // The steps from cimv2 through m_hostInstance share one try. An exception at any step
            // skips the rest, leaves objectInitiated false and makes the method return
            // RET_ERROR_NON_WMI_CLASS, while the cluster and storage steps below still run.
            try
            {
                // cimv2 is opened with the same shared options and stored as m_RootScope, the
                // scope ShutRestOperation later queries for Win32_OperatingSystem.
                strRootScope = string.Format("\\\\{0}\\root\\cimv2", strTargetMachine);
                
                if (bWriteLog)
                    Logger.WriteLogLine("Connecting to root..." + strRootScope);
                
                gbVars.m_RootScope = new ManagementScope(strRootScope, connOptions);
                gbVars.m_RootScope.Connect();


                #region prepare m_win32Share
                if (bWriteLog)
                    Logger.WriteLogLine("Get object Win32_Share from :" + strRootScope);

                // A null service object is only logged. The session can therefore finish setup
                // with some of these fields null, and later callers must handle that.
                gbVars.m_win32Share = Utility.GetServiceObject(gbVars.m_RootScope, "Win32_Share", false);
                if (gbVars.m_win32Share == null)
                {
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("gbVars.m_win32Share is null");
                        Logger.WriteLogLine(gbVars.m_RootScope.ToString());
                    }                
                }
                #endregion
                // The Hyper-V services are looked up on m_MngScope, whichever of the v1 or v2
                // namespaces connected.
                gbVars.m_virtualSystemService = Utility.GetServiceObject(gbVars.m_MngScope, "Msvm_VirtualSystemManagementService", false);
                
                if (gbVars.m_virtualSystemService == null)
                {
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("gbVars.m_virtualSystemService = null");
                        Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                    }
                }

                gbVars.m_imageManagementSystemService = Utility.GetServiceObject(gbVars.m_MngScope, "Msvm_ImageManagementService", false);
                
                if (gbVars.m_imageManagementSystemService == null)
                {
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("gbVars.m_imageManagementSystemService = null");
                        Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                    }
                }

                // The migration lookup has its own try. An exception here is logged and setup
                // continues, unlike the lookups above it.
                try
                {
                    gbVars.m_VirtualSystemMigrationService = Utility.GetServiceObject(gbVars.m_MngScope, "Msvm_VirtualSystemMigrationService", false);
                    if (gbVars.m_VirtualSystemMigrationService == null)
                    {
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("gbVars.m_VirtualSystemMigrationService = null");
                            Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                        }
                    }
                }
                catch
                {
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("gbVars.m_VirtualSystemMigrationService is not found");
                        Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                    }
                }
                // The guest service and KVP exchange classes are bound to m_MngScope by path for
                // later use; creating them does not list any instances.
                gbVars.m_VmGuestService = new ManagementClass(gbVars.m_MngScope, new ManagementPath("Msvm_GuestService"), null);
                if (gbVars.m_VmGuestService == null)
                {
                    if (bWriteLog)
                    {
                        Logger.WriteLogLine("gbVars.m_VmGuestService = null");
                        Logger.WriteLogLine(gbVars.m_RootScope.ToString());
                    }
                }


                
                gbVars.m_KvpExchangeDataItem = new ManagementClass(gbVars.m_MngScope, new ManagementPath("Msvm_KvpExchangeDataItem"), null);


                // The snapshot service is looked up only when the v2 namespace answered. On v1,
                // m_virtualSystemSnapshotService is not assigned here.
                if (HypInterface.WMITYPE_2012R2 == gbVars.wmiType)
                {
                    gbVars.m_virtualSystemSnapshotService = Utility.GetServiceObject(gbVars.m_MngScope, "Msvm_VirtualSystemSnapshotService", false);
                    if (gbVars.m_virtualSystemSnapshotService == null)
                    {
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("gbVars.m_virtualSystemSnapshotService = null");
                            Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                        }
                    }
                }

                //
                // For new operations
                //
                ManagementPath virtualManagementServicePath = new ManagementPath("Msvm_VirtualSystemManagementService");
                ManagementClass virtualManagementService = new ManagementClass(gbVars.m_MngScope, virtualManagementServicePath, null);
                // Only the first Msvm_VirtualSystemManagementService instance is kept as
                // m_hostInstance; with none, the field is left as it was.
                foreach (ManagementObject virtualHost in virtualManagementService.GetInstances())
                {
                    gbVars.m_hostInstance = virtualHost;
                    break;
                }

                // Set only after every step in this try succeeded, so a failed setup is redone in
                // full by the next call instead of returning early.
                gbVars.objectInitiated = true;

            }
                #region exception catch
            catch (Exception e)
            {
                Logger.WriteLogLine("Connection exception: " + e.Message);
              
                // This code becomes the return value, but the cluster, deduplication and storage
                // steps still run first.
                nRet = HypInterface.RET_ERROR_NON_WMI_CLASS;
            }
            #endregion
            #endregion

 
            #region main connect to MsCluster
            // The cluster namespaces are optional. A failed Connect sets the field to null, so
            // callers can test m_ClusterScope or m_hypvClusterv2 for null to tell whether the host
            // is clustered.
            try
            {
                strMSClusterRootScope = string.Format("\\\\{0}\\root\\MSCluster", strTargetMachine);
                gbVars.m_ClusterScope = new ManagementScope(strMSClusterRootScope, connOptions);
                gbVars.m_ClusterScope.Connect();
            }
            catch (Exception)
            {
                gbVars.m_ClusterScope = null;
                Logger.WriteLogLine("Cannot detect cluster wim object MSCluster, this is apparently not a clustered machine");
            }

            try
            {
                // strMSClusterRootScope is reused for this second path, e.g.
                // \\hv01\root\HyperVCluster\V2.
                strMSClusterRootScope = string.Format("\\\\{0}\\root\\HyperVCluster\\V2", strTargetMachine);
                gbVars.m_hypvClusterv2 = new ManagementScope(strMSClusterRootScope, connOptions);
                gbVars.m_hypvClusterv2.Connect();

                // On the Hyper-V cluster scope, the snapshot service is again taken only for the
                // v2 schema. If this lookup throws, the catch nulls m_hypvClusterv2 as well.
                if (HypInterface.WMITYPE_2012R2 == gbVars.wmiType)
                {
                    gbVars.m_virtualSystemSnapshotServiceHyp = Utility.GetServiceObject(gbVars.m_hypvClusterv2, "Msvm_VirtualSystemSnapshotService", false);
                    if (gbVars.m_virtualSystemSnapshotServiceHyp == null)
                    {
                        if (bWriteLog)
                        {
                            Logger.WriteLogLine("Cannot obtain object Msvm_VirtualSystemSnapshotService from " + strMSClusterRootScope);
                            Logger.WriteLogLine(gbVars.m_MngScope.ToString());
                        }
                    }
                }

 
                
            }
            catch(Exception)
            {
                gbVars.m_hypvClusterv2 = null;
                if (bWriteLog)
                {
                    Logger.WriteLogLine("Cannot detect cluster wim object HyperVCluster, this is apparently not a hyper-v clustered machine");
                }
            }
            #endregion



            #region Windows 2012 dedup service
            // The deduplication scope is stored before Connect, so when Connect fails,
            // m_DedupeScope keeps an unconnected scope rather than null. The storage scope below
            // behaves the same way.
            try
            {
                strDedupRootScope = string.Format("\\\\{0}\\root\\Microsoft\\Windows\\Deduplication", strTargetMachine);
                gbVars.m_DedupeScope = new ManagementScope(strDedupRootScope, connOptions);
                gbVars.m_DedupeScope.Connect();
            }
            catch (Exception)
            {
                // ignore namespace find failed
                Logger.WriteLogLine("Cannot create dedup object @" + strDedupRootScope);
            }
            #endregion

            #region Windows 2012 Storage service
            try
            {
                // Example: \\hv01\root\Microsoft\Windows\Storage.
                strStorageScopeRootScope = string.Format("\\\\{0}\\root\\Microsoft\\Windows\\Storage", strTargetMachine);
                gbVars.m_StorageScope = new ManagementScope(strStorageScopeRootScope, connOptions);
                gbVars.m_StorageScope.Connect();
            }
            catch (Exception)
            {
                Logger.WriteLogLine("Cannot create StorageObject @" + strStorageScopeRootScope);
            }
            #endregion

            Logger.WriteLogLine("GetManageObjectAndScope End");

            // 0 is returned even when some optional namespaces failed.
            return nRet;
        }


        /// <summary>
        /// Builds a Msvm_ResourceAllocationSettingData instance in memory on the given scope and
        /// returns it as CIM DTD 2.0 text, a string that can be passed as an embedded instance.
        /// Nothing is written to the host. The schema in gbVars.wmiType picks the address property:
        /// Address on 2012, AddressOnParent on 2012R2.
        /// </summary>
        private static string GetDiskSettings(ManagementScope scope,
                                      UInt16 n16ResourceType, 
                                      string strResourceSubType, 
                                      string strPDisk, 
                                      string strPControll,
                                      string strChannel,
                                      GlobalVars gbVars,
                                      bool isConnection = false)
        {
            Logger.WriteLogLine("GetDiskSettings");
            Logger.WriteLogLine(string.Format("Parameters n16ResourceType{0}  strResourceSubType{1} strPDisk{2} strPControll{3} strChannel{4}",
                n16ResourceType, strResourceSubType, strPDisk, strPControll, strChannel));
            string strEmbeddedInstance = string.Empty;

            ManagementPath resourceAllocationSettingDataPath = new ManagementPath("Msvm_ResourceAllocationSettingData");
            ManagementClass resourceAllocationSettingDataClass = new ManagementClass(scope, resourceAllocationSettingDataPath, null);
            ManagementObject resourceAllocationSettingDataObject = resourceAllocationSettingDataClass.CreateInstance();
          
            // Connection and HostResource are string arrays, so strPDisk is wrapped in a
            // one-element array that serves both.
            string[] strDestRes = new string[1];
            strDestRes[0] = strPDisk;
            resourceAllocationSettingDataObject["ResourceType"] = n16ResourceType;
            

            // With isConnection the channel is not set at all. Example: strPDisk "D:\a.iso" with
            // isConnection true yields Connection and HostResource both ["D:\a.iso"] and no
            // Address.
            if (gbVars.wmiType == HypInterface.WMITYPE_2012)
            {
                // setting 2012 properties
                resourceAllocationSettingDataObject["ResourceSubType"] = strResourceSubType;                
                if (isConnection)
                {
                    resourceAllocationSettingDataObject["Connection"] = strDestRes;
                }
                else
                {
                    resourceAllocationSettingDataObject["Address"] = strChannel;
                }

            }

            // The 2012R2 branch differs only in the address property name. A wmiType matching
            // neither branch leaves ResourceSubType and the address unset; only ResourceType,
            // Parent and HostResource are filled.
            if (gbVars.wmiType == HypInterface.WMITYPE_2012R2)
            {
                // setting 2012R2 properties
                resourceAllocationSettingDataObject["ResourceSubType"] = strResourceSubType;
                
                if (isConnection)
                {
                    resourceAllocationSettingDataObject["Connection"] = strDestRes;
                }
                else
                {
                    resourceAllocationSettingDataObject["AddressOnParent"] = strChannel;
                }
            }
            // Parent is the controller path string as given and is set for every schema.
            resourceAllocationSettingDataObject["Parent"] = strPControll;

            // An empty strPDisk leaves HostResource unset, so the text carries no host resource.
            if (strPDisk.Length > 0)
            {
                resourceAllocationSettingDataObject["HostResource"] = strDestRes;
            }

            // Get embedded instance
            strEmbeddedInstance = resourceAllocationSettingDataObject.GetText(TextFormat.CimDtd20);
            // The text is captured before either object is disposed, so the returned string does
            // not depend on them.
            if (null != resourceAllocationSettingDataClass)
                resourceAllocationSettingDataClass.Dispose();

            if (null != resourceAllocationSettingDataObject)
                resourceAllocationSettingDataObject.Dispose();


            Logger.WriteLogLine("GetDiskSettings value: "+strEmbeddedInstance.ToString());
            return strEmbeddedInstance;
        }

        /// <summary>
        /// Returns default DVD drive settings taken from gbVars.m_MngScope, with address and parent
        /// set, as CIM DTD 2.0 text. gbVars.wmiType must be one of the two schema types. For any
        /// other value, the settings object is still null when Parent is assigned, and that
        /// assignment throws.
        /// </summary>
        private static string GetOpticalDrive(ManagementScope scope,
                                              string strPDisk,
                                              string strPControll,
                                              string strChannel,
                                              GlobalVars gbVars)
        {
            string strEmbeddedInstance;

            // Get an optical drive resource SCSI
            ManagementObject resourceAllocationSettingDataDvd = null;
            if (gbVars.wmiType == HypInterface.WMITYPE_2012)
            {
                // The subtype name differs by schema: the plain name on 2012, the
                // Microsoft:Hyper-V: prefixed name on 2012R2.
                resourceAllocationSettingDataDvd = Utility.GetResourceAllocationsettingDataDefault(gbVars.m_MngScope, 16, "Microsoft Synthetic DVD Drive", null);
                resourceAllocationSettingDataDvd["Address"] = strChannel;
            }

            if (gbVars.wmiType == HypInterface.WMITYPE_2012R2)
            {
                resourceAllocationSettingDataDvd = Utility.GetResourceAllocationsettingDataDefault(gbVars.m_MngScope, 16, "Microsoft:Hyper-V:Synthetic DVD Drive", null);
                resourceAllocationSettingDataDvd["AddressOnParent"] = strChannel;
            }

            resourceAllocationSettingDataDvd["Parent"] = strPControll;

            // Get embedded instance
            strEmbeddedInstance = resourceAllocationSettingDataDvd.GetText(TextFormat.CimDtd20);
            if (null != resourceAllocationSettingDataDvd)
                resourceAllocationSettingDataDvd.Dispose();

            
            return strEmbeddedInstance;
        }


        /// <summary>
        /// Finds the default settings object of a resource pool. It goes from the pool to its first
        /// Msvm_AllocationCapabilities through Msvm_ElementCapabilities. From there it takes the
        /// Msvm_SettingsDefineCapabilities link whose ValueRole is Default, then the object named
        /// by that link's PartComponent. The result is loaded, bound to scope and owned by the
        /// caller, who fills it in and serializes it. A missing default throws ManagementException.
        /// </summary>
        internal static ManagementObject GetDefaultObjectFromResourcePool(ManagementObject resourcePool, ManagementScope scope)
        {
            using (ManagementObjectCollection allocationCapabilities =
            resourcePool.GetRelated(
            "Msvm_AllocationCapabilities",
            "Msvm_ElementCapabilities",
            null, null, null, null, false, null))
            {

                using (ManagementObject capabilities = Utility.GetFirstObjectFromCollection(allocationCapabilities, false))
                {

                    ManagementObject defaultCapability = null;


                    // get the default settings
                    foreach (ManagementObject capability in
                    capabilities.GetRelationships("Msvm_SettingsDefineCapabilities"))
                    {

                        // The first Default link ends the loop and stays undisposed until its
                        // PartComponent is read; each non-matching link is disposed as the loop
                        // passes it.
                        if ((UInt16)capability["ValueRole"] == (UInt16)HypInterface.VALUE_ROLE.Default)
                        {
                            defaultCapability = capability;
                            break;
                        }
                        if (null != capability)
                            capability.Dispose();
                    }


                    if (defaultCapability == null)
                    {
                        throw new ManagementException(
                        "Unable to find the default settings!");
                    }


                    // PartComponent holds the WMI object path of the default settings instance,
                    // not the object itself.
                    string defaultSettings =
                   (string)defaultCapability["PartComponent"];


                    if (null != defaultCapability)
                        defaultCapability.Dispose();


                    ManagementObject defaultSetting =
                    new ManagementObject(defaultSettings);
                    // Setting Scope makes the path resolve over the session's connection and
                    // credentials. Get then loads the properties at once, so a bad path fails here
                    // rather than at first property access.
                    defaultSetting.Scope = scope;


                    defaultSetting.Get();


                    return defaultSetting;
                }
            }
        }



        /// <summary>
        /// Picks the primordial pool by a ResourceType value that depends on the schema, and
        /// returns that pool's default port allocation settings. For a wmiType matching neither
        /// branch, the query is still null when the searcher is built.
        /// </summary>
        private static ManagementObject GetDefaultEthernetPortAllocationSettingData(GlobalVars gbVars)
        {
            ObjectQuery query = null;

            if (gbVars.wmiType == HypInterface.WMITYPE_2012)
            {
                query = new ObjectQuery(
                    @"select * from Msvm_ResourcePool where ResourceType = 10 and Primordial = True");
            }
            if (gbVars.wmiType == HypInterface.WMITYPE_2012R2)
            {
                 query = new ObjectQuery(
                    @"select * from Msvm_ResourcePool where ResourceType = 33 and Primordial = True");
            }

            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(gbVars.m_MngScope, query);
            // Only the first matching pool is used.
            return GetDefaultObjectFromResourcePool(Utility.GetFirstObjectFromCollection(searcher.Get(), false), gbVars.m_MngScope);
        }

        
        /// <summary>
        /// Returns the default synthetic Ethernet port settings: v1 uses the "Microsoft Synthetic
        /// Ethernet Port" subtype and every other wmiType uses the v2 name.
        /// </summary>
        private static ManagementObject GetDefaultSyntheticAdapter(GlobalVars gbVars)
        {
            ObjectQuery query = null;
            if (gbVars.wmiType == HypInterface.WMITYPE_2012)
            {
                query = new ObjectQuery(
                    @"select * from Msvm_ResourcePool where ResourceSubType = 'Microsoft Synthetic Ethernet Port' and Primordial = True");
            }
            else
            {
                query = new ObjectQuery(
                    @"select * from Msvm_ResourcePool where ResourceSubType = 'Microsoft:Hyper-V:Synthetic Ethernet Port' and Primordial = True");
            }


            ManagementObjectSearcher searcher =
            new ManagementObjectSearcher(gbVars.m_MngScope, query);
            
            // As with the port allocation settings, the first primordial pool found supplies the
            // defaults. AddNetworkAdapter fills the returned object before serializing it.
            return GetDefaultObjectFromResourcePool(Utility.GetFirstObjectFromCollection(searcher.Get(), false), gbVars.m_MngScope);
        }


        /// <summary>
        /// Every allocation settings object under each synthetic adapter named networkInterfaceName
        /// is pointed at ethernetSwitch and enabled, with one ModifyResourceSettings call per
        /// object. Adapters sharing that name are all reconnected, and WMI exceptions propagate to
        /// the caller.
        /// </summary>
        public static void ConnectInterfaceToSwitch(ManagementObject virtualMachine,
                                 string networkInterfaceName,
                                  ManagementObject ethernetSwitch,
                                 GlobalVars gbNetWork)
        {


            // first, get the virtual machine settings of the VM
            ManagementObject vmSettings = Utility.GetVirtualMachineSettings(virtualMachine);


            // find the adpater, and change the connection

            foreach (ManagementObject adapter in vmSettings.GetRelated("Msvm_SyntheticEthernetPortSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
            {
                // ElementName is compared with object.Equals, so the match is exact and
                // case-sensitive, and an adapter with no ElementName throws here.
                if (adapter["ElementName"].Equals(networkInterfaceName))
                {
                    Console.WriteLine("Adapter found: " + networkInterfaceName);
                    // OK yes we found the adapter, now let's find the networkconnection object
                    foreach (ManagementObject networkAdapter in adapter.GetRelated("Msvm_EthernetPortAllocationSettingData"))
                    {

                        // HostResource takes the switch's full WMI path string as a one-element
                        // array; EnabledState is set to 2 alongside it.
                        networkAdapter["HostResource"] = new string[] { ethernetSwitch.Path.Path };
                        networkAdapter["EnabledState"] = 2;

                        ManagementBaseObject modifySettingParam = gbNetWork.m_virtualSystemService.GetMethodParameters("ModifyResourceSettings");
                        // The settings are serialized as WMI DTD 2.0 text after both properties
                        // are set, so the call carries the new values.
                        modifySettingParam["ResourceSettings"] = new string[] { networkAdapter.GetText(TextFormat.WmiDtd20) };

                        // The method is invoked on gbNetWork's virtual system service, not on a
                        // service found through virtualMachine.
                        gbNetWork.m_virtualSystemService.InvokeMethod("ModifyResourceSettings", modifySettingParam, null);
                        
                    }
                }
            }
        }

        /// <summary>
        /// Removes every synthetic network adapter from the VM, one call per adapter. A failure on
        /// one adapter is logged and the loop goes on, and the method then returns
        /// ErrorRemoveNetworkAdapter. RemoveResourceSettings is the v2 method name. On v1 the call
        /// throws and is caught for each adapter.
        /// </summary>
        public static int RemoveAllNetworkAdapter(string strVmName, string strIdGuid, string strTargetMachine, string strDomain, string strUsername, string strPassword)
        {

            Logger.WriteLogLine("RemoveAllNetworkAdapter start");
            int nRet = HypInterface.RET_SUCCESS;
            ManagementObject virtualMachine = null;
            ManagementObject virtualMachineData = null;

            // Positive results are handled below. A connect exception becomes
            // RET_ERROR_NON_WMI_CLASS, an existing session is treated as success, and any other
            // positive code is returned as is.
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            // bWriteLog is a static flag. Turning it off here also silences the gated logging of
            // every later call in the process, including GetManageObjectAndScope.
            HypOperations.bWriteLog = false;

            if (nRet > 0)
            {
                // connect failed, exit
                if (nRet == HypInterface.RET_MAN_SCOPE_CONNECT_EXCEPTION)
                {
                    return HypInterface.RET_ERROR_NON_WMI_CLASS;
                }

                // if the session already started, try to continue operatoion
                if (nRet == HypInterface.RET_SESSION_EXISTED)
                {
                    nRet = HypInterface.RET_SUCCESS;
                }

                else
                {
                    return nRet;
                }
            }

            // A missing session returns RET_ERROR_NON_WMI_CLASS, the same code as a failed
            // connect.
            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (null == gbVars)
                return HypInterface.RET_ERROR_NON_WMI_CLASS;

            // The VM is found by name and strIdGuid on the session's Hyper-V scope.
            virtualMachine = Utility.GetTargetComputer(strVmName, gbVars.m_MngScope, strIdGuid, false);
            if (virtualMachine == null)
                return HypInterface.RET_ERROR_VM_NOT_EXISTS;


            virtualMachineData = Utility.GetVirtualMachineSettings(virtualMachine);

            if (virtualMachineData == null)
                return HypInterface.RET_ERROR_VM_DATA_LOAD;

            virtualMachineData = Utility.GetVirtualMachineSettings(virtualMachine);

           

            // Each synthetic Ethernet port settings object is removed with its own call, so
            // adapters removed before a failing one stay removed.
            foreach (ManagementObject cntlVirtualMachineData in virtualMachineData.GetRelated("Msvm_SyntheticEthernetPortSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
            {
                String strExist = cntlVirtualMachineData["ElementName"].ToString();

                
                Logger.WriteLogLine("Removing adapter : " + strExist);

                try
                {
                    ManagementBaseObject remArgs = gbVars.m_virtualSystemService.GetMethodParameters("RemoveResourceSettings");
                    string[] setting = new string[1];
                    // The settings object is passed by its WMI path string, not as embedded text.
                    setting[0] = cntlVirtualMachineData.Path.Path;
                    remArgs["ResourceSettings"] = setting;

                    ManagementBaseObject remOut = gbVars.m_virtualSystemService.InvokeMethod("RemoveResourceSettings", remArgs, null);
                    // When a job started, failure means the job did not complete; otherwise,
                    // failure means ReturnValue is not WMI_SUCCESS. Either way the throw lands in
                    // the catch below, so a failed removal never stops the loop.
                    if ((UInt32)remOut["ReturnValue"] == HypInterface.WMI_JOB_STARTED ? !Utility.JobCompleted(remOut, gbVars.m_MngScope) : (UInt32)remOut["ReturnValue"] != HypInterface.WMI_SUCCESS)
                        throw new Exception(string.Format("RemoveResourceSettings returned {0}", remOut["ReturnValue"]));
                }
                catch (Exception)
                {
                    Logger.WriteLogLine("Error removing adapter");
                    // The error code is never reset. One failed adapter makes the whole call
                    // report ErrorRemoveNetworkAdapter even if the others were removed.
                    nRet = ErrorCodes.ErrorRemoveNetworkAdapter;

                }

            }
            Logger.WriteLogLine("RemoveAllNetworkAdapter end");
            return nRet;

        }

        /// <summary>
        /// Adds a synthetic adapter with a generated name, then looks it up by that name to connect
        /// it to the switch whose ElementName equals strNetworkName. A non-empty strAddressMAc is
        /// set on the adapter's settings as its static MAC address. A failure while adding the
        /// adapter sets an error code, but the switch step still runs.
        /// </summary>
        public static int AddNetworkAdapter(string strVmName,
                                            string strIdGuid,
                                            string strTargetMachine,
                                            string strDomain,
                                            string strUsername,
                                            string strPassword,
                                            string strNetworkName,
                                            string strAddressMAc)
        {
            Logger.WriteLogLine("AddNetworkAdapter start");
            int nRet = HypInterface.RET_SUCCESS;

            ManagementObject virtualMachine = null;
            ManagementObject virtualMachineData = null;
            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;

            ManagementObject newSyntheticAdapter = null;
            
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);
            HypOperations.bWriteLog = false;

            // Same session handling as RemoveAllNetworkAdapter: a connect exception becomes
            // RET_ERROR_NON_WMI_CLASS, an existing session continues, and other positive codes are
            // returned.
            if (nRet > 0)
            {
                // connect failed, exit
                if (nRet == HypInterface.RET_MAN_SCOPE_CONNECT_EXCEPTION)
                {
                    return HypInterface.RET_ERROR_NON_WMI_CLASS;
                }

                // if the session already started, try to continue operatoion
                if (nRet == HypInterface.RET_SESSION_EXISTED)
                {
                    nRet = HypInterface.RET_SUCCESS;
                }
                else 
                {
                    return nRet;
                }
            }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (null == gbVars)
                return HypInterface.RET_ERROR_NON_WMI_CLASS;

            virtualMachine = Utility.GetTargetComputer(strVmName, gbVars.m_MngScope, strIdGuid, false);
            if (virtualMachine == null)
                return HypInterface.RET_ERROR_VM_NOT_EXISTS;


            virtualMachineData = Utility.GetVirtualMachineSettings(virtualMachine);

            if (virtualMachineData == null)
                return HypInterface.RET_ERROR_VM_DATA_LOAD;

            // Switches are matched on ElementName with an exact, case-sensitive comparison, and
            // the first match wins.
            ManagementObjectCollection networkSwitchs = GetEthernetSwitchs(gbVars);
            
            ManagementObject networkSwitch = null;

            // When no switch matches, networkSwitch stays null, and the adapter is added and left
            // unconnected.
            foreach (ManagementObject nnswitch in networkSwitchs)
            {
                
                if (nnswitch["ElementName"].ToString().Equals(strNetworkName))
                {
                    networkSwitch = nnswitch;
                    break;
                }
            }


            Random random = new Random();
            // The generated name is how the adapter is found again after the add. It is "NetWork
            // Adapter(" plus 10 characters drawn from the 36 upper-case letters and digits, plus
            // ")", e.g. "NetWork Adapter(Q7K2M0ZX4B)".
            string strAdapterName = String.Format("NetWork Adapter({0})", new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 10).Select(s => s[random.Next(s.Length)]).ToArray()));

            if (gbVars.wmiType == HypInterface.WMITYPE_2012)
            {
                // requestedResources is built but never passed on.
                string[] requestedResources = networkSwitch == null ? new string[0] : new string[] { networkSwitch.Path.Path };

                // On 2012, a default synthetic port object gets the name, a new braced GUID as its
                // only VirtualSystemIdentifiers entry and an optional static MAC. It is then sent
                // to AddVirtualSystemResources with the VM path as TargetSystem.
                newSyntheticAdapter = GetDefaultSyntheticAdapter(gbVars);
                newSyntheticAdapter["ElementName"] = strAdapterName;

                string[] systemIdentifiers = new string[1];
                systemIdentifiers[0] = "{" + Guid.NewGuid().ToString() + "}";
                newSyntheticAdapter["VirtualSystemIdentifiers"] = systemIdentifiers;
                // strAddressMAc is passed through unchanged; an empty string leaves the default
                // object's address settings as they were.
                if (strAddressMAc.Length > 0)
                {
                    newSyntheticAdapter["Address"] = strAddressMAc;
                    newSyntheticAdapter["StaticMacAddress"] = true;
                }

                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
                inParams["TargetSystem"] = virtualMachine.Path.Path;
                // The v1 method takes CIM DTD 2.0 text here, while the v2 branch below sends WMI
                // DTD 2.0.
                inParams["ResourcesettingData"] = new string[] { newSyntheticAdapter.GetText(TextFormat.CimDtd20) };

                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);
            }



            

            ManagementObject addedAdapter = null;

            if (gbVars.wmiType == HypInterface.WMITYPE_2012R2)
            {
                // AddResourceSettings method is used instead of AddVirtualSystemResources..
                newSyntheticAdapter = GetDefaultSyntheticAdapter(gbVars);
                newSyntheticAdapter["ElementName"] = strAdapterName;

                string[] systemIdentifiers = new string[1];
                systemIdentifiers[0] = "{" + Guid.NewGuid().ToString() + "}";
                newSyntheticAdapter["VirtualSystemIdentifiers"] = systemIdentifiers;
                if (strAddressMAc.Length > 0)
                {
                    newSyntheticAdapter["Address"] = strAddressMAc;
                    newSyntheticAdapter["StaticMacAddress"] = true;
                }

                inParams = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                // v2 targets the VM's settings object through AffectedConfiguration rather than
                // the computer system path.
                inParams["AffectedConfiguration"] = virtualMachineData.Path.Path;
                inParams["ResourceSettings"] = new string[] { newSyntheticAdapter.GetText(TextFormat.WmiDtd20) };


                outParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", inParams, null);
               
            }



            // outParams is set only by one of the two schema branches, so this check presumes
            // wmiType is 2012 or 2012R2.
            if ((UInt32)outParams["ReturnValue"] == HypInterface.WMI_JOB_STARTED)
            {
                // Synthetic Ethernet Port is a synchronouse operation
                if (!Utility.JobCompleted(outParams, gbVars.m_MngScope))
                {                    
                    nRet = HypInterface.RET_ERROR_NETWORK_ADAPTER_ADD;                    
                }
            }
            else if ((UInt32)outParams["ReturnValue"] != HypInterface.WMI_SUCCESS)
            {
                // Error
                nRet = HypInterface.RET_ERROR_NETWORK_ADAPTER_ADD;
            }
            // The new adapter's path is read once the add has succeeded, at once or through its job.
            if (nRet == HypInterface.RET_SUCCESS)
            {
                // Ok
                nRet = HypInterface.RET_SUCCESS;
                if (gbVars.wmiType == HypInterface.WMITYPE_2012)
                {
                    // The new adapter's path is the first entry of NewResources on v1 and of
                    // ResultingResourceSettings on v2. addedAdapter stays null when the add
                    // failed.
                    addedAdapter = new ManagementObject(((string[])outParams["NewResources"])[0]);
                }
                if (gbVars.wmiType == HypInterface.WMITYPE_2012R2)
                {
                    addedAdapter = new ManagementObject(((string[])outParams["ResultingResourceSettings"])[0]);
                }

            }

            // The switch step runs only when a switch matched, and it runs even if the add failed.
            // The settings are re-read so that the related list includes the new adapter.
            if (networkSwitch != null)
            {
                virtualMachineData = Utility.GetVirtualMachineSettings(virtualMachine);

                foreach (ManagementObject cntlVirtualMachineData in virtualMachineData.GetRelated("Msvm_SyntheticEthernetPortSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
                {
                    
                    // Matching by the generated name picks out the adapter just added from any
                    // that already existed.
                    if (cntlVirtualMachineData["ElementName"].ToString().Equals(strAdapterName))
                    {
                        Console.WriteLine("Adapter found: " + strAdapterName);


                        // A fresh default port allocation object is fetched for each matching
                        // adapter and filled differently per schema.
                        ManagementObject allocationSettingData = GetDefaultEthernetPortAllocationSettingData(gbVars);
                        ManagementBaseObject modifySettingParam = null;
                        ManagementBaseObject modifyOutParams = null;

                        // v1 connects by setting Connection to the switch path and modifying the
                        // VM's resources through ModifyVirtualSystemResources.
                        if (gbVars.wmiType == HypInterface.WMITYPE_2012)
                        {
                            allocationSettingData["Connection"] = new String[] { networkSwitch.Path.Path };

                            modifySettingParam = gbVars.m_virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");
                            modifySettingParam["ComputerSystem"] = virtualMachine.Path.Path;
                            modifySettingParam["ResourcesettingData"] = new string[] { allocationSettingData.GetText(TextFormat.WmiDtd20) };



                            modifyOutParams = gbVars.m_virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", modifySettingParam, null);
                        }


                        

                        // v2 adds a new allocation settings object whose Parent is the added
                        // adapter and whose HostResource is the switch. addedAdapter must be
                        // non-null here, which holds only when the add succeeded.
                        if (gbVars.wmiType == HypInterface.WMITYPE_2012R2)
                        {
                            // please reference http://msdn.microsoft.com/en-us/library/hh850237.aspx


                            // sets the parent on the allocationSettingData object
                            allocationSettingData["Parent"] = addedAdapter.Path.Path;
                            allocationSettingData["HostResource"] = new String[] { networkSwitch.Path.Path };

                            // method to invoke. Using AddResourceSettings instead of ModifyVirtualSystemResources (Although MS marks it obsolete)..
                            modifySettingParam = gbVars.m_virtualSystemService.GetMethodParameters("AddResourceSettings");
                            modifySettingParam["AffectedConfiguration"] = virtualMachineData.Path.Path;
                            modifySettingParam["ResourceSettings"] = new string[] { allocationSettingData.GetText(TextFormat.WmiDtd20) };



                            modifyOutParams = gbVars.m_virtualSystemService.InvokeMethod("AddResourceSettings", modifySettingParam, null);

                        }


                        // A failed job or an error code of the switch step sets
                        // RET_ERROR_NETWORK_ADAPTER_ADD.
                        UInt32 returnValue = (UInt32)modifyOutParams["ReturnValue"];

                        // A WMI_SUCCESS here sets nRet to RET_SUCCESS even if an earlier step had
                        // set an error. A failed job or any other code sets
                        // RET_ERROR_NETWORK_ADAPTER_ADD.
                        if ((UInt32)modifyOutParams["ReturnValue"] == HypInterface.WMI_JOB_STARTED)
                        {
                            // Synthetic Ethernet Port modification is a synchronouse operation
                            if (!Utility.JobCompleted(modifyOutParams, gbVars.m_MngScope))
                                nRet = HypInterface.RET_ERROR_NETWORK_ADAPTER_ADD;
                        }
                        else if ((UInt32)modifyOutParams["ReturnValue"] == HypInterface.WMI_SUCCESS)
                        {
                            // Ok
                            nRet = HypInterface.RET_SUCCESS;
                        }
                        else
                        {
                            nRet = HypInterface.RET_ERROR_NETWORK_ADAPTER_ADD;
                        }
                    }
                }
            }

            Logger.WriteLogLine("AddNetworkAdapter End");


            // These five objects are released only on this final path; the early returns above
            // leave before it.
            if (null != virtualMachine)
                virtualMachine.Dispose();
            if (null != virtualMachineData)
                virtualMachineData.Dispose();
            if (null != inParams)
                inParams.Dispose();
            if (null != outParams)
                outParams.Dispose();
            if (null != newSyntheticAdapter)
                newSyntheticAdapter.Dispose();

            return nRet;
        }


        ////////////////
        //
        ///////////////

        // Service state info: Running = 0, Stopped = 1, Paused = 2, Start Pending = 3, Stop Pending = 4, Continue Pending = 5, Pause Pending = 6
        public static int GetServiceState(string svcName, GlobalVars gbVars)
        {
            // -1 is returned when no service has that name or when its State is not one of the
            // seven strings below.
            int nRet = -1;
            string svcState = string.Empty;

            // Retrieve the service state
            string safeSvcName = (svcName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            // The name is escaped for a WQL string literal: backslashes are doubled and single
            // quotes get a backslash, so "a'b" becomes name = 'a\'b'. A null name is treated as
            // empty. The query runs on gbVars.m_CimV2Scope.
            string queryService = "Select * From Win32_Service Where name = '" + safeSvcName + "'";

            // Establish the searcher object for querying services
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gbVars.m_CimV2Scope, new ObjectQuery(queryService));
            if (null == searcher)
                return nRet;  // return -1
            
            // Question each service state and return the result with an array of management objects
            foreach (ManagementObject mngService in searcher.Get())
            {
                // State property returns a string value of the current state from the service: Run Stop..
                try
                {
                    // State is trimmed and compared exactly, so any other spelling falls to
                    // default and leaves nRet unchanged.
                    svcState = mngService.Properties["State"].Value.ToString().Trim();
                    switch (svcState)
                    {
                        case "Running":
                            nRet = 0;
                            Logger.WriteLogLine("The status is: Running");
                            break;
                        case "Stopped":
                            nRet = 1;
                            Logger.WriteLogLine("The status is: Stopped");
                            break;
                        case "Paused":
                            nRet = 2;
                            Logger.WriteLogLine("The status is: Paused");
                            break;
                        case "Start Pending":
                            nRet = 3;
                            Logger.WriteLogLine("The status is: Start Pending");
                            break;
                        case "Stop Pending":
                            nRet = 4;
                            Logger.WriteLogLine("The status is: Stop Pending");
                            break;
                        case "Continue Pending":
                            nRet = 5;
                            Logger.WriteLogLine("The status is: Continue Pending");
                            break;
                        case "Pause Pending":
                            nRet = 6;
                            Logger.WriteLogLine("The status is: Pause Pending");
                            break;
                        default:
                            break;

                    }
                    
                }
                catch (Exception e)
                {
                    // Errors while reading State, such as a null value, reach the caller instead
                    // of becoming -1.
                    throw e;
                }

            } 
            // If several services match, the state of the last one read is returned.
            return nRet;  
        }
        ///
        /// ShutRestOperation SHUT_REST_HOST,
        ///
        /// operation shutdown:0
        /// operation rest:1
        public static int ShutRestOperation(string strTargetMachine,
                                        string strDomain,
                                        string strUsername,
                                        string strPassword,
                                        int nOperation)
        {
            Logger.WriteLogLine("Call ShutRestOperation start");
            int nRet = HypInterface.RET_SUCCESS;
            // Session handling matches the network operations: a connect exception becomes
            // RET_ERROR_NON_WMI_CLASS, an existing session continues, and other positive codes are
            // returned.
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUsername, strPassword, false, false);

            if (nRet > 0)
            {
                // connect failed, exit
                if (nRet == HypInterface.RET_MAN_SCOPE_CONNECT_EXCEPTION)
                {
                    return HypInterface.RET_ERROR_NON_WMI_CLASS;
                }

                // if the session already started, try to continue operatoion
                if (nRet == HypInterface.RET_SESSION_EXISTED)
                {
                    nRet = HypInterface.RET_SUCCESS;
                }
                else
                {
                    return nRet;
                }

            }

            // The session's m_RootScope is the cimv2 scope opened during setup, where
            // Win32_OperatingSystem lives.
            GlobalVars OSOperation = SessionManager.FindSession(strTargetMachine);
            if (null == OSOperation)
                return HypInterface.RET_ERROR_NON_WMI_CLASS;

            String queryOS = "Select * From Win32_OperatingSystem";
            try
            {
                ManagementBaseObject outParams = null;

                ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(OSOperation.m_RootScope, new ObjectQuery(queryOS));
                if (null == searcher1)
                    return nRet;

                // Each Win32_OperatingSystem instance gets the call, and outParams keeps the
                // result of the last one.
                foreach (ManagementObject mngOSes in searcher1.Get())
                {
                    // Any nOperation other than the two constants invokes nothing and leaves
                    // outParams null. The ReturnValue read below then throws, and the catch
                    // returns RET_ERROR_SHUTREST_WIN32OPER.
                    if (nOperation == HypInterface.SHUT_REST_HOST_SHUTDOWN)
                    {
                        Logger.WriteLogLine("operation shutdown");
                        outParams = mngOSes.InvokeMethod("Shutdown", null, null);
                    }
                    
                    if (nOperation == HypInterface.SHUT_REST_HOST_REST)
                    {
                        Logger.WriteLogLine("operation reboot");
                        outParams = mngOSes.InvokeMethod("Reboot", null, null);
                    }
                }
                
                // A non-zero ReturnValue from Shutdown or Reboot is logged with its value and maps
                // to RET_ERROR_SHUTREST_OPERATION.
                if ((UInt32)outParams["ReturnValue"] != 0)
                {
                    Logger.WriteLogLine("ShutRestOperation error:" + outParams["ReturnValue"].ToString());
                    nRet = HypInterface.RET_ERROR_SHUTREST_OPERATION;
                }
            }
            catch (Exception e)
            {
                // A connection or invocation exception is logged in full and returns
                // RET_ERROR_SHUTREST_WIN32OPER.
                Logger.WriteLogLine("ShutRestOperation exception:" + e.ToString());
                nRet = HypInterface.RET_ERROR_SHUTREST_WIN32OPER;
                return nRet;
            }

            Logger.WriteLogLine("Finish ShutRestOperation start");

            return nRet;
        }


        /// <summary>
        /// Realizes the planned system named in outParamsRef["ImportedSystem"] through
        /// RealizePlannedSystem on the session's virtual system service, and waits on the job when
        /// one starts. Returns 0 on success. Returns RET_ERROR_VM_REALIZEPLANNEDSYSTEM on a failed
        /// job, an error return code or an exception during the call.
        /// </summary>
        public static int RealizePlannedSystem(ref GlobalVars gbVars,
                                        ManagementBaseObject outParamsRef)
        {
            Logger.WriteLogLine("Set up function RealizePlannedSystem");
            int nRet = 0;

            ManagementBaseObject inParams = null;
            ManagementBaseObject outParams = null;

            // GetMethodParameters and the read of ImportedSystem sit outside the try, so an
            // exception here reaches the caller and skips the disposal below.
            inParams = gbVars.m_virtualSystemService.GetMethodParameters("RealizePlannedSystem");
            inParams["PlannedSystem"] = outParamsRef["ImportedSystem"];
            
            try
            {
                outParams = gbVars.m_virtualSystemService.InvokeMethod("RealizePlannedSystem", inParams, null);


                // When a job starts, its outcome through Utility.JobCompleted alone decides
                // success; only a failed job sets the error code.
                if ((UInt32)outParams["ReturnValue"] == HypInterface.WMI_JOB_STARTED)
                {
                    if (Utility.JobCompleted(outParams, gbVars.m_MngScope))
                    {
                       Console.WriteLine("Completed job RealizePlannedSystem");
                    }
                    else
                    {                        
                        Console.WriteLine("Failed to RealizePlannedSystem"); 
                        nRet=HypInterface.RET_ERROR_VM_REALIZEPLANNEDSYSTEM;
                    }


                }
                else if ((UInt32)outParams["ReturnValue"] == HypInterface.WMI_SUCCESS)
                {
                    Logger.WriteLogLine("Completed RealizePlannedSystem");
                    
                   // WMI_SUCCESS
                    nRet = 0;
                }
                else
                {
                    Logger.WriteLogLine (String.Format("RealizePlannedSystem Error  [{0}]", outParams["ReturnValue"]));
                    nRet = HypInterface.RET_ERROR_VM_REALIZEPLANNEDSYSTEM;                    
                }
            }
            catch (Exception e)
            {                                       
                Logger.WriteLogLine(e.ToString());                
                nRet = HypInterface.RET_ERROR_VM_REALIZEPLANNEDSYSTEM;
            }

            // Both parameter objects are disposed on every path that reaches here, including after
            // a caught exception.
            if (null != inParams)
                inParams.Dispose();

            if (null != outParams)
                outParams.Dispose();
            
            return nRet;
        }

    
    }    
}
