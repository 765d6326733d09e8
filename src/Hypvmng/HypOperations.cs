/*
 * Builds and reads Hyper-V data through WMI. GetVirtualSystemGlobalSettingDataInstance creates a
 * new virtual-system setting-data instance of either the v1 or the v2 class, fills it from its
 * arguments and returns it serialized as CIM DTD 2.0 XML text. GetDedpExcludeFiles queries the
 * local Deduplication namespace and copies each volume's exclusion settings into a list.
 * GetVmInformationExt fills a guest-info structure from two sources: the guest's key-value
 * exchange items, parsed as XML, and the first memory and processor settings of the VM. Every
 * method reports progress and failures through Logger, and none of them rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Xml.XPath;
using System.Linq;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Hypvmng
{
    public partial class HypOperations
    {

        /// <summary>
        /// These are the wmiType selector values. 1 picks Msvm_VirtualSystemGlobalsettingData. 2
        /// picks Msvm_VirtualSystemSettingData and also turns on the properties only that class
        /// gets: boot order, secure boot, configuration root and notes.
        /// </summary>
        public const int wmiSystemClassV1 = 1;
        public const int wmiSystemClassV2 = 2;

        bool bIsLocked;
        /// <summary>
        /// This is static, so one value is shared by every instance; it starts false.
        /// </summary>
        public static bool bWriteLog = false;

        private void LockAndWait(bool bLock)
        {
            if (bIsLocked)
            {
                    return;
            }

        }

        #region VM Setting functions

        /// <summary>
        /// Builds the instance in memory and returns its XML text rather than the object, so the
        /// WMI objects can be disposed before returning. When wmiType is 2, strConfigPath must not
        /// be null because its Length is read. bEnableSecureBoot matters only when wmiType is 2 and
        /// nVer is 2.
        /// </summary>
        private static string GetVirtualSystemGlobalSettingDataInstance(ManagementScope scope, string strVmName, string strNotes, int nVer, int wmiType, string strConfigPath, bool bEnableSecureBoot = true)
        {
            Logger.WriteLogLine("Begin GetVirtualSystemGlobalSettingDataInstance");

            ManagementPath path = null;

            // This default stays when nVer is neither 1 nor 2. For example, nVer 3 sends "1.0" as
            // VirtualSystemSubType.
            string strVirtualSubType = "1.0";

            // The two checks are independent. A wmiType other than 1 or 2 leaves path null when
            // the class is constructed.
            if (wmiSystemClassV1 == wmiType)
            {
                path = new ManagementPath("Msvm_VirtualSystemGlobalsettingData");
            }

            if (wmiSystemClassV2 == wmiType)
            {
                path = new ManagementPath("Msvm_VirtualSystemSettingData");
            }

            if (1 == nVer)
            {
                strVirtualSubType = "Microsoft:Hyper-V:Subtype:1";
            }

            if (2 == nVer)
            {
                strVirtualSubType = "Microsoft:Hyper-V:Subtype:2";
            }

            // The class is bound to the caller's scope; passing null options uses the default get
            // options.
            ManagementClass cv = new ManagementClass(scope, path, null);

            ManagementObject inst = null;

            // If CreateInstance throws, the exception is logged and inst stays null, so the first
            // property assignment below throws a NullReferenceException.
            try
            {
                inst = cv.CreateInstance();
            }
            catch (Exception e)
            {
                Logger.WriteLogLine(e.ToString());
            }

            // These three properties are set only on the v2 class.
            if (wmiSystemClassV2 == wmiType)
            {
                ushort [] BootOrder = new ushort[4] { 2, 1, 3, 0 };
                Logger.WriteLogLine("Set boot order 2,1,3,0");
                inst["BootOrder"] = BootOrder;

                // With nVer 1, SecureBootEnabled is left unset whatever bEnableSecureBoot says.
                if (2 == nVer)
                {                   
                    inst["SecureBootEnabled"] = bEnableSecureBoot;
                }

                // An empty path leaves ConfigurationDataRoot unset, so the class default applies.
                if (strConfigPath.Length > 0)
                {
                    inst["ConfigurationDataRoot"] = strConfigPath;
                }
            }
            
            inst["ElementName"] = strVmName;
            inst["Description"] = "Melnonia Virtual Machine";
            inst["Caption"] = "Melnonia Virtual machine";

            if (wmiSystemClassV2 == wmiType)
            {
                // Notes is an array property, so the single note is wrapped in a one-element
                // array.
                inst["Notes"] = new string[] { strNotes };
            }

            // Both assignments share one try block. If setting the subtype throws,
            // AutomaticSnapshotsEnabled is never set either. The instance is still serialized and
            // returned without them.
            try
            {
                inst["VirtualSystemSubType"] = strVirtualSubType;
                Logger.WriteLogLine("Set AutomaticSnapshotsEnabled = false");
                inst["AutomaticSnapshotsEnabled"] = false;
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine(ex.ToString());
            }

            // The text is taken before Dispose, so the returned string outlives the WMI objects.
            string s = inst.GetText(TextFormat.CimDtd20);


            if (inst != null)
            {
                inst.Dispose();
            }

            if (cv != null)
            {
                cv.Dispose();
            }
 
            Logger.WriteLogLine("End GetVirtualSystemGlobalSettingDataInstance");
            return s;
        }
        #endregion
        /// <summary>
        /// Returns nMult times 11; for example 3 gives 33. In the default unchecked context a large
        /// nMult wraps around instead of throwing.
        /// </summary>
        public static int TestThisFunction(int nMult)
        {
            return (nMult * 11);
        }

        /// <summary>
        /// Writes each property as an XML-like element, escaping '&amp;', '&lt;' and '&gt;' in its
        /// value. A property whose Value is null throws inside the try and is skipped without
        /// notice.
        /// </summary>
        static void WriteOutProps(ref StreamWriter outputFile, ref PropertyDataCollection properties)
        {
            foreach (var property in properties)
            {
                try
                {
                    // Only '&' is escaped in property names, while the value also has '<' and '>'
                    // escaped. For example, a value "a<b" is written as "a&lt;b".
                    outputFile.WriteLine($"<{property.Name.Replace("&", "&amp;")}>{property.Value.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")}</{property.Name.Replace("&", "&amp;")}>");
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Sends the same element format as WriteOutProps to Logger, one line per property, but
        /// escapes only '&amp;' in the value. A property with a null Value throws inside the try
        /// and is skipped without notice.
        /// </summary>
        static void WriteOutPropsLog(ref PropertyDataCollection properties)
        {
            foreach (var property in properties)
            {
                try
                {
                    Logger.WriteLogLine($"<{property.Name.Replace("&", "&amp;")}>{property.Value.ToString().Replace("&", "&amp;")}</{property.Name.Replace("&", "&amp;")}>");
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Results come back through the out list. The return value is 0 on every path, including
        /// connection failure, so callers can only tell success from an empty list by its contents.
        /// </summary>
        public static int GetDedpExcludeFiles(out List<DeduplicationInfo> lstDedupInfo)
        {
            Logger.WriteLogLine("Start HypervOperations::GetDedpExcludeFiles");
            int nRet = 0;
            List<DeduplicationInfo> dedupInfo = new List<DeduplicationInfo>();
            // The out list is bound before connecting, so on any early return the caller still
            // receives an empty, non-null list.
            lstDedupInfo = dedupInfo;
            GlobalVars glb = new GlobalVars();
            
            try
            {
                // "." gives the path \\.\root\Microsoft\Windows\Deduplication on the local
                // machine.
                string sScope = string.Format("\\\\{0}\\root\\Microsoft\\Windows\\Deduplication", ".");
                glb.m_DedupeScope = new ManagementScope(sScope, null);
                glb.m_DedupeScope.Connect();
            }
            catch (Exception e)
            {
                Logger.WriteLogLine("Cannot create dedup object, does this machine support deduplication and is it enabled? : " + e.Message);
                // A machine without deduplication ends here with 0 and an empty list, the same
                // result as a machine with no dedup volumes.
                return 0;
            }

            // If the scope is not connected, the query is skipped and the list stays empty.
            if (glb.m_DedupeScope.IsConnected)
            {
                Logger.WriteLogLine("Query for deduplication information");
                ObjectQuery oq = new ObjectQuery("SELECT * FROM MSFT_DedupVolume");
                ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(glb.m_DedupeScope, oq);
                ManagementObjectCollection executeObj = oSearcher.Get();
                // One try block wraps the whole loop. An exception on any volume stops the loop
                // there, while the volumes already added stay in the list.
                try
                {
                    foreach (ManagementObject oReturn in executeObj)
                    {
                        // Declared without new, so every field must be assigned below before the
                        // value is added. A new field in DeduplicationInfo must get an assignment
                        // here or this code no longer compiles.
                        DeduplicationInfo dedp;

                        #region Loop through and copy data for each Dedup volume found
                        // The unboxing cast throws if Enabled is null, and ToString throws if
                        // VolumeId or Volume is null. Either failure ends the loop through the
                        // catch.
                        dedp.Enabled = (bool)oReturn["Enabled"];
                        dedp.VolumeId = oReturn["VolumeId"].ToString();
                        dedp.Volume = oReturn["Volume"].ToString();
                        dedp.ExcludeFileType = (string[])oReturn["ExcludeFileType"];
                        // This is not read from WMI. It is a new one-element array whose only
                        // entry is null.
                        dedp.ExcludeFileTypeDefault = new string[1];
                        dedp.ExcludeFolder = (string[])oReturn["ExcludeFolder"];
                        dedp.NoCompressionFileType = (string[])oReturn["NoCompressionFileType"];
                        Logger.WriteLogLine(String.Format("Item Enabled {0}", dedp.Enabled));
                        if (dedp.VolumeId != null)
                            Logger.WriteLogLine(String.Format("Item VolumeId {0}", dedp.VolumeId));
                        if (dedp.Volume != null)
                            Logger.WriteLogLine(String.Format("Item Volume {0}", dedp.Volume));
                        if (dedp.ExcludeFileType != null)
                            Logger.WriteLogLine(String.Format("Item ExcludeFileType {0}", (object)dedp.ExcludeFileType));
                        if (dedp.ExcludeFileTypeDefault != null)
                            Logger.WriteLogLine(String.Format("Item ExcludeFileTypeDefault {0}", (object)dedp.ExcludeFileTypeDefault));
                        if (dedp.ExcludeFolder != null)
                            Logger.WriteLogLine(String.Format("Item ExcludeFolder {0}", (object)dedp.ExcludeFolder));
                        if (dedp.NoCompressionFileType != null)
                            Logger.WriteLogLine(String.Format("Item NoCompressionFileType {0}", (object)dedp.NoCompressionFileType));

                        dedupInfo.Add(dedp);
                        #endregion
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLogLine("Error aquiring deduplication information: " + e.ToString());
                }
            }
            Logger.WriteLogLine("Complete GetDedpExcludeFiles");
            return nRet;
        }

        /// <summary>
        /// Fills pExtInfo in place and always returns 0. Any field whose source is missing or
        /// unreadable keeps the value it had on entry. The KVP part and the memory/CPU part sit in
        /// separate try blocks, so a failure in the first does not stop the second.
        /// </summary>
        public static int GetVmInformationExt(ref VmGuestInfo pExtInfo, ManagementObject computer)
        {
            int retVal = 0;
            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start HypervOperations::GetVmInformation");
            try
            {
                // Each item in GuestIntrinsicExchangeItems is an XML INSTANCE string holding a
                // Name property and a Data property.
                ManagementObjectCollection kvps = computer.GetRelated("Msvm_KvpExchangeComponent");
                if (kvps != null)
                {
                    foreach (ManagementObject moKvp in kvps)
                    {
                        // If the property is null, the cast yields null and foreach throws. The
                        // catch at the end of this block then skips all remaining KVP components.
                        foreach (String kvpItem in (string[])moKvp["GuestIntrinsicExchangeItems"])
                        {
                            try
                            {
                                // Each item is parsed once. Every key below has its own try, so a
                                // failure on one key does not stop the others. The navigator is
                                // rebuilt from xm before each key because xn has been moved or set
                                // to null.
                                XPathDocument xm = new XPathDocument(new StringReader(kvpItem));
                                XPathNavigator xn = xm.CreateNavigator();
                                // The first select only confirms that this item's Name is OSName.
                                // The second select is absolute from the root, so it reads the
                                // Data value of the same item.
                                xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSName']");
                                try
                                {
                                    if (xn != null)
                                    {
                                        xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (xn != null)

                                            pExtInfo.strGuestOsName = xn.Value;
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    xn = xm.CreateNavigator();
                                    xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'FullyQualifiedDomainName']");
                                    if (xn != null)
                                    {
                                        xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (xn != null)
                                            pExtInfo.strFullyQualifiedDomainName = xn.Value;
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    xn = xm.CreateNavigator();
                                    xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv4']");
                                    if (xn != null)
                                    {
                                        xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (xn != null)
                                        {
                                            string s = xn.Value;
                                            List<String> pList = s.Split(new Char[] { ';' }).ToList();
                                            if (pList.Count > 1)
                                            {
                                                pExtInfo.strNetworkAddressIPv4 = pList[0];
                                            }
                                            else if (s.Length <= 15)
                                            {
                                                pExtInfo.strNetworkAddressIPv4 = s;
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    xn = xm.CreateNavigator();
                                    xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv6']");
                                    if (xn != null)
                                    {
                                        xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (xn != null)
                                        {
                                            string s = xn.Value;
                                            // Works like the IPv4 case but allows up to 45
                                            // characters for a single entry.
                                            List<String> pList = s.Split(new Char[] { ';' }).ToList();
                                            if (pList.Count > 1)  
                                            {
                                                pExtInfo.strNetworkAddressIPv6 = pList[0];
                                            }
                                            else if (s.Length <= 45)
                                            {
                                                pExtInfo.strNetworkAddressIPv6 = s;
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    xn = xm.CreateNavigator();
                                    xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSVersion']");
                                    if (xn != null)
                                    {
                                        xn = xn.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (xn != null)

                                            pExtInfo.strGuestOSVersion = xn.Value;
                                    }
                                }
                                catch (Exception) { }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteLogLine("Failed to get GuestIntrinsicExchangeItems " + e.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine("GetVmInformation Exception:" + ex.ToString());
            }

            try
            {
                ManagementObject vmManagementObject = null;
                // If this returns null, the GetRelated call below throws and the exception is
                // logged. In that case both memory and CPU fields stay unchanged.
                vmManagementObject = Utility.GetVirtualMachineSettings(computer);
                // Only the first memory setting is read. A null property makes ToString throw,
                // which leaves the remaining memory fields and all CPU fields unset.
                foreach (ManagementObject memSetting in vmManagementObject.GetRelated("Msvm_MemorySettingData"))
                {
                    pExtInfo.strMemDynamicMemoryEnabled = memSetting["DynamicMemoryEnabled"].ToString();
                    pExtInfo.strMemTargetMemoryBuffer = memSetting["TargetMemoryBuffer"].ToString();
                    pExtInfo.strMemVirtualQuantity = memSetting["VirtualQuantity"].ToString();
                    pExtInfo.strMemWeight = memSetting["Weight"].ToString();
                    pExtInfo.strMemLimit = memSetting["Limit"].ToString();
                    break;
                }

                // Only the first processor setting is read.
                foreach (ManagementObject cpuSetting in vmManagementObject.GetRelated("Msvm_ProcessorSettingData"))
                {
                    pExtInfo.strCpuVirtualQuantity = cpuSetting["VirtualQuantity"].ToString();
                    pExtInfo.strCpuLimit = cpuSetting["Limit"].ToString();
                    pExtInfo.strCpuReservation = cpuSetting["Reservation"].ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine("GetVmInformation Exception:" + ex.ToString());
            }

            Logger.WriteLogLine("End HypervOperations::GetVmInformation");
            return retVal;
        }
    }
}
