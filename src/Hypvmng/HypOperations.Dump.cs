/*
 * Writes one XML file for each computer system found through a Hyper-V WMI connection. A file
 * holds host details or guest exchange data, plus settings, controllers, disks, memory, processor
 * and checkpoints, and machines stored on a cluster shared volume also get a copy in a cache
 * folder on that volume. DumpAllVirtualMachines first splits the credentials with SplitAuthInfo,
 * then fills a GlobalVars through GetManageObjectAndScope. Its management scope, cluster scope,
 * WMI class generation and image management service are then read throughout the loop. Each
 * machine's file is opened, written top to bottom and closed within one loop pass, and
 * MoveFileToCSVLocation runs only after that close. DeleteAllTempCacheFiles clears those cache
 * folders and the local cache files and does not depend on a dump having run.
 */
namespace Hypvmng
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Security;
    using System.Text;
    using System.Xml.XPath;

    public partial class HypOperations
    {
        /// <summary>
        /// Returns the nonzero code from GetManageObjectAndScope when connection setup fails, and 0
        /// once every machine has been processed. strDumpPath is joined to file names by plain
        /// concatenation, so it needs a trailing separator: "D:\dump\" gives
        /// "D:\dump\&lt;name&gt;.xml". Exceptions raised outside the inner try blocks, such as a
        /// failure to create a file, leave the method and stop the remaining machines.
        /// </summary>
        public int DumpAllVirtualMachines(string strTargetMachine, string strDomain, string strUsername, string strPassword, string strDumpPath)
        {
            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start HypervOperations::DumpAllVirtualMachines");

            int result = 0;
            SplitAuthInfo(ref strUsername, ref strDomain);

           Int32 ret = 0;
           GlobalVars gbVars = new GlobalVars();
           
           // Any value above 0 from the connection setup is treated as failure and handed back
           // unchanged; on success gbVars holds the scopes, the service and the WMI generation
           // used by the rest of the method.
           ret = GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gbVars, false);
           if (ret > 0)
           {
               return ret;
           }
           // Each object in this collection is handled as one machine: its Name picks the file,
           // its Description takes part in the host check, and its associations are walked for the
           // rest of the dump.
           ManagementObjectCollection computerCollection = Utility.GetAllComputers(gbVars.m_MngScope);
           bool bIsCluster = false;
           string cacheLocation = "";
           foreach (ManagementObject computer in computerCollection)
           {
               // bIsCluster and cacheLocation live outside the loop but are reset at the top of
               // each pass, so a cluster path found for one machine never triggers a copy for the
               // next.
               bIsCluster = false;
               cacheLocation = "";
              
               
               bool isHostVm = false;
               string name = computer["Name"].ToString(); 
               // A machine counts as the host only when three checks all fail to look like a
               // guest: the name is not 36 characters, it does not hold exactly four hyphens, and
               // Description is present and is not "Microsoft Virtual Machine". A GUID-style name
               // in the 8-4-4-4-12 form has 36 characters and four hyphens and is never the host.
               // A name such as "HV01" has 4 characters and no hyphens, so with any other
               // description it sets isHostVm. A null Description keeps the item as a guest.
               if (name.Length != 36)
               {
                   Logger.WriteLogLine("Name is not 36 chars");
                   int MinusCount = name.Count(f => f == '-');
                   Logger.WriteLogLine(string.Format("Name has {0} - chars", MinusCount));
                   if (MinusCount != 4)
                   {
                       if ((computer["Description"] != null) && (false == String.Equals(computer["Description"].ToString(), "Microsoft Virtual Machine", StringComparison.OrdinalIgnoreCase)))
                       {
                           Logger.WriteLogLine("This item is the host item");
                           isHostVm = true;
                       }
                   }
               }

               // Host data goes to the fixed name HOSTDATA.xml, and each guest file is named after
               // its Name value. Passing false to StreamWriter truncates any file of the same name
               // left by an earlier run.
               StreamWriter file = null;
               if (isHostVm)
               {
                   file = new StreamWriter(strDumpPath + "HOSTDATA.xml", false, Encoding.UTF8);

               }
               else
               {
                    file = new StreamWriter(strDumpPath + name + ".xml", false, Encoding.UTF8);


               }
               Logger.WriteLogLine("Dump " + strDumpPath + name + ".xml");
               file.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
               Logger.WriteLogLine("Dump Msvm_ComputerSystem");
               // This root element stays open for the whole pass and is closed only just before
               // the file is closed, after the checkpoint total.
               file.WriteLine("<Msvm_ComputerSystem>");

               if (isHostVm)
               {
                   file.WriteLine("<Msvm_ComputerSystem_host>");

                   String strHostName;
                   String strHostModel;
                   String strHostManu;
                   String strHostDomainName;
                   String strHostSysFamily;
                   String strHostOsVersion;
                   String strHostMemory;
                   String strHostCPUNum;
                   Boolean isWinHost;
                   Int32 oSPlatform;
                   List<string> lstIpv4Address;
                   List<string> lstIpv6Address;
                   // Host details are queried from the target machine again with the same
                   // credentials rather than read from the computer object. Eight of the returned
                   // values are written inside the host element.
                   GetSystemInformation(strTargetMachine, strDomain, strUsername, strPassword, out strHostName, out strHostModel, out strHostManu, out strHostDomainName, out strHostSysFamily, out strHostMemory, out strHostCPUNum, out isWinHost, out oSPlatform, out strHostOsVersion, out lstIpv4Address, out lstIpv6Address);
                   file.WriteLine(string.Format("<host_name>{0}</host_name>", strHostName));
                   file.WriteLine(string.Format("<host_model>{0}</host_model>", strHostModel));
                   file.WriteLine(string.Format("<host_manufacture>{0}</host_manufacture>", strHostManu));
                   file.WriteLine(string.Format("<host_domain_name>{0}</host_domain_name>", strHostDomainName));
                   file.WriteLine(string.Format("<host_sys_fam>{0}</host_sys_fam>", strHostSysFamily));
                   file.WriteLine(string.Format("<host_os_version>{0}</host_os_version>", strHostOsVersion));
                   file.WriteLine(string.Format("<host_memory>{0}</host_memory>", strHostMemory));
                   file.WriteLine(string.Format("<host_cpu_num>{0}</host_cpu_num>", strHostCPUNum));
                   file.WriteLine("</Msvm_ComputerSystem_host>");
               }
              

              // The timestamp puts colons between every field in year, month, day, hour, minute,
              // second order, using the local clock of the machine running this code.
              file.WriteLine(string.Format("<DumpDate>{0}</DumpDate>", DateTime.Now.ToString("yyyy:MM:dd:HH:mm:ss")));

               // Cluster mode is decided once from the cluster scope's connection state (none on a
               // host without cluster), so every file in this run gets the same iscluster value.
               if (gbVars.m_ClusterScope != null && gbVars.m_ClusterScope.IsConnected)
               {
                   // Once the scope is connected, the shared volume listing below is written into
                   // each machine's file, not only into the host file.
                   file.WriteLine("<iscluster>true</iscluster>");
                   
                  
                   // Two relations are joined in memory. Each shared volume's partition from the
                   // first query is matched to the disk holding the same partition from the second
                   // query by comparing partition paths case-insensitively. The second result set
                   // is enumerated again for every shared volume, so the work grows as volumes
                   // times partitions.
                   ObjectQuery queryCSVtoPartition = new ObjectQuery("SELECT * FROM MSCluster_ClusterSharedVolumeToPartition");
                   ObjectQuery queryDisktoPartition = new ObjectQuery("SELECT * FROM MSCluster_DiskToDiskPartition");
                   ManagementObjectSearcher searchCSVtoPartition = new ManagementObjectSearcher(gbVars.m_ClusterScope, queryCSVtoPartition);
                   ManagementObjectSearcher searchDisktoPartition = new ManagementObjectSearcher(gbVars.m_ClusterScope, queryDisktoPartition);
                   ManagementObjectCollection moCsvPartitionResults =  searchCSVtoPartition.Get();
                   ManagementObjectCollection moDiskPartitionResults = searchDisktoPartition.Get();
                   // Any failure here drops the remaining volume entries with a log line, while
                   // the rest of the file is still written.
                   try
                   {
                       // count numbers the elements, so two matches give CSV1, CSV2 and a
                       // CSV_Total of 2. When nothing matches, no total element is written.
                       int count = 0;
                       foreach (ManagementObject moResult in moCsvPartitionResults)
                       {
                           ManagementObject moGroupComponent = null;
                           ManagementObject moPartComponent = null;

                           // The association's GroupComponent and PartComponent hold object paths,
                           // so they are turned back into objects bound to the cluster scope to
                           // read Name and PartitionNumber.
                           moGroupComponent = new ManagementObject(gbVars.m_ClusterScope, new ManagementPath(moResult["GroupComponent"].ToString()), null);
                           moPartComponent = new ManagementObject(gbVars.m_ClusterScope, new ManagementPath(moResult["PartComponent"].ToString()), null);
                     
                           foreach (ManagementObject moPartResult in moDiskPartitionResults)
                           {
                               ManagementObject moPartGroupComponent = null;

                               moPartGroupComponent = new ManagementObject(gbVars.m_ClusterScope, new ManagementPath(moPartResult["GroupComponent"].ToString()), null);
                               ManagementObject moPartPartComponent1 = new ManagementObject(gbVars.m_ClusterScope, new ManagementPath(moPartResult["PartComponent"].ToString()), null);
                              
                              
                               if (moPartPartComponent1.Path.ToString().Equals(moPartComponent.Path.ToString(), StringComparison.InvariantCultureIgnoreCase))
                               {
                                   count++;
                                   // Path is the Name of the shared volume object, Disk is the
                                   // Number of the disk that holds the matched partition, and
                                   // Partnum is that partition's PartitionNumber.
                                   file.WriteLine(string.Format("<CSV{0}><Path>{1}</Path><Disk>{2}</Disk><Partnum>{3}</Partnum></CSV{0}>", count, moGroupComponent["Name"].ToString(), moPartGroupComponent["Number"], moPartComponent["PartitionNumber"]));

                               }
                           }
                       }
                       if (count > 0)
                       { 
                           file.WriteLine(string.Format("<CSV_Total>{0}</CSV_Total>",count)); 
                       }
                   }
                   catch(Exception ex)
                   {
                       Logger.WriteLogLine("Failed to list the cluster shared volumes " + ex.Message);
                   }
               }
               else
               {
                   file.WriteLine("<iscluster>false</iscluster>");
               }
               
               // Guest exchange data comes from the exchange component related to the machine. It
               // is read before the machine's own properties are written, so Guest_ elements
               // appear near the top of the file.
               foreach (ManagementObject obj in computer.GetRelated("Msvm_KvpExchangeComponent"))
               {
                   Logger.WriteLogLine("Dump Msvm_KvpExchangeComponent");
                   // Each exchange item is a separate XML fragment. The Name value selects a
                   // property and the Data value holds its contents. Every lookup below is wrapped
                   // in its own try, so one failing lookup does not stop the others.
                   // A machine that is off or has no integration services reports no items.
                   foreach (string strItem in (String[])obj["GuestIntrinsicExchangeItems"] ?? new string[0])
                   {
                       try
                       {
                           Logger.WriteLogLine("Dump GuestIntrinsicExchangeItems");
                           // Each item is parsed on its own and tested against five keys in turn,
                           // and an item whose Name matches none of them writes nothing. Values
                           // pass through SecurityElement.Escape so characters such as & and < do
                           // not break the dump's XML.
                           XPathDocument doc = new XPathDocument(new StringReader(strItem));
                           XPathNavigator navigator = doc.CreateNavigator();
                           // The XPath selects the VALUE node only when its text equals the key,
                           // so a null navigator means the item describes some other property.
                           navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSName']");
                           Logger.WriteLogLine("Dump OSName");
                           try
                           {
                               if (navigator != null)
                               {
                                   // This path is absolute, so it searches from the document root
                                   // for the Data value even though the navigator sits on the Name
                                   // value.
                                   navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                   if (navigator != null)
                                   {
                                       file.WriteLine(string.Format("<Guest_OSname>{0}</Guest_OSname>", SecurityElement.Escape(navigator.Value)));
                                   }
                               }
                           }
                           catch (System.Exception)
                           {
                           }
                           try
                           {
                               Logger.WriteLogLine("Dump FullyQualifiedDomainName");
                               // The previous lookup moved navigator or set it to null, so it is
                               // recreated from the document before each new search.
                               navigator = doc.CreateNavigator();
                               navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'FullyQualifiedDomainName']");
                               if (navigator != null)
                               {
                                   navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                   if (navigator != null)
                                   {
                                       file.WriteLine(string.Format("<Guest_FullyQualifiedDomainName>{0}</Guest_FullyQualifiedDomainName>", SecurityElement.Escape(navigator.Value)));
                                   }
                               }
                           }
                           catch (Exception)
                           {
                           }
                           // Get Ipv4 address from guest
                           Logger.WriteLogLine("Dump NetworkAddressIPv4");
                           try
                           {
                               navigator = doc.CreateNavigator();
                               navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv4']");
                               if (navigator != null)
                               {
                                   navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                   if (navigator != null)
                                   {
                                       string ipv4Address = navigator.Value;
                                       // A Data value holding several addresses separated by
                                       // semicolons writes only the first, so "A;B" writes A.
                                       List<string> ipv4List = ipv4Address.Split(';').ToList();
                                       if (ipv4List.Count() > 1)
                                       {
                                           file.WriteLine(string.Format("<Guest_NetworkAddressIPv4>{0}</Guest_NetworkAddressIPv4>", SecurityElement.Escape(ipv4List[0])));
                                       }
                                       else
                                       {
                                           // A single value is written only when it has at most 15
                                           // characters, the length of a dotted IPv4 address made
                                           // of four three-digit parts; longer text is dropped.
                                           if (ipv4Address.Length <= 15)
                                           {
                                               file.WriteLine(string.Format("<Guest_NetworkAddressIPv4>{0}</Guest_NetworkAddressIPv4>", SecurityElement.Escape(ipv4Address)));
                                           }
                                       }
                                   }
                               }
                           }
                           catch (Exception)
                           {
                           }
                           // Get Ipv6 address from guest
                           Logger.WriteLogLine("Dump NetworkAddressIPv6");
                           try
                           {
                               navigator = doc.CreateNavigator();
                               navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv6']");
                               if (navigator != null)
                               {
                                   navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                   if (navigator != null)
                                   {
                                       string ipv6Address = navigator.Value;
                                       List<string> ipv6List = ipv6Address.Split(';').ToList();
                                       if (ipv6List.Count() > 1)
                                       {
                                           file.WriteLine(string.Format("<Guest_NetworkAddressIPv6>{0}</Guest_NetworkAddressIPv6>", SecurityElement.Escape(ipv6List[0])));
                                       }
                                       else
                                       {
                                           // The 45-character limit is the longest textual IPv6
                                           // form, one ending in a dotted IPv4 part; a longer
                                           // single value is dropped.
                                           if (ipv6Address.Length <= 45)
                                           {
                                               file.WriteLine(string.Format("<Guest_NetworkAddressIPv6>{0}</Guest_NetworkAddressIPv6>", SecurityElement.Escape(ipv6Address)));
                                           }
                                       }
                                   }
                               }
                           }
                           catch (Exception)
                           {
                           }
                           // Get os version from guest
                           Logger.WriteLogLine("Dump OSVersion");
                           try
                           {
                               navigator = doc.CreateNavigator();
                               navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSVersion']");
                               if (navigator != null)
                               {
                                   navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                   if (navigator != null)
                                   {
                                       file.WriteLine(string.Format("<Guest_OSVersion>{0}</Guest_OSVersion>", SecurityElement.Escape(navigator.Value)));
                                   }
                               }
                           }
                           catch (Exception)
                           {
                           }
                                                    }
                       catch (System.Exception error)
                       {
                           Logger.WriteLogLine("Failed to get GuestIntrinsicExchangeItems " + error.ToString());
                       }
                   }
               }
               PropertyDataCollection properties = computer.Properties;
               Logger.WriteLogLine("Dump WriteOutProps");
               // The machine's own properties follow the cluster and guest sections and come
               // before any setting data.
               WriteOutProps(ref file, ref properties);
               Logger.WriteLogLine("Finish WriteOutProps");

               ManagementObjectCollection mngSettingDataCollection = null;
               // The two generations in gbVars.wmiType choose different classes below. If neither
               // matches, or the V1 lookup throws, the collection stays null; the foreach then
               // throws into the catch that logs it, and the dump goes on with memory and
               // processor data.
               if (wmiSystemClassV1 == gbVars.wmiType)
               {
                   try
                   {
                       mngSettingDataCollection = computer.GetRelated("Msvm_VirtualSystemGlobalSettingData");
                   }
                   catch (System.Exception)
                   {
                   }
               }

               if (wmiSystemClassV2 == gbVars.wmiType)
               {
                   // Under V2 the setting data is reached through Msvm_SettingsDefineState; the
                   // remaining arguments are null or false, so no further role or qualifier filter
                   // applies.
                   mngSettingDataCollection = computer.GetRelated(
                                                    "MSVM_VirtualSystemSettingData",
                                                    "Msvm_SettingsDefineState",
                                                    null,
                                                    null,
                                                    null,
                                                    null,
                                                    false,
                                                    null);
               }
               try
               {
                   // The whole settings section runs inside one try. An exception at any point
                   // stops it part-way, keeping the elements already written but leaving out the
                   // closing VirtualSystemSettingData tag.
                   foreach (ManagementObject obj in mngSettingDataCollection)
                   {
                       //Dump Switches
                       file.WriteLine("<virtual_nic_switches>");
                       foreach (ManagementObject svmoRESDLan in obj.GetRelated(
                                                   "Msvm_SyntheticEthernetPortSettingData",
                                                   "Msvm_VirtualSystemSettingDataComponent",
                                                   null,
                                                   null,
                                                   null,
                                                   null,
                                                   false,
                                                   null))
                       {
                           try
                           {
                               // Each synthetic NIC's switch is taken from the first HostResource
                               // entry of its allocation setting data.
                               foreach (ManagementBaseObject epoNewEPort in svmoRESDLan.GetRelated("Msvm_EthernetPortAllocationSettingData"))
                               {
                                   var hostResource = (String[])((ManagementObject)epoNewEPort)["HostResource"];
                                   string switchInfo = string.Format("<switch>{0}</switch>", hostResource[0]);
                                   file.WriteLine(switchInfo);
                               }
                           }
                           catch (System.Exception)
                           {
                               // When the lookup or cast throws for a NIC, an empty switch element
                               // is written, so the number of switch elements need not equal the
                               // number of NICs.
                               file.WriteLine("<switch></switch>");
                           }
                       }

                       file.WriteLine("</virtual_nic_switches>");

                       Logger.WriteLogLine("Dump VirtualSystemSettingData");
                       properties = obj.Properties;
                       
                       try
                       {
                           // The version is the last character of VirtualSystemSubType, so a
                           // subtype ending in "2" gives 2.
                           file.WriteLine(string.Format("<hyperv_version>{0}</hyperv_version>", obj["VirtualSystemSubType"].ToString().Substring(obj["VirtualSystemSubType"].ToString().Length - 1)));
                       }
                       catch (Exception )
                       {
                           // A missing subtype makes ToString throw, and the version then defaults
                           // to 1.
                           file.WriteLine("<hyperv_version>1</hyperv_version>");
                       }
                       file.WriteLine("\r\n<VirtualSystemSettingData>");
                       
                       if (wmiSystemClassV1 == gbVars.wmiType)
                       {
                           // V1 settings keep the configuration folder in ExternalDataRoot and V2
                           // in ConfigurationDataRoot. The value chosen becomes cacheLocation, the
                           // copy target used after the file is closed.
                           cacheLocation = obj["ExternalDataRoot"].ToString();
                       }
                       else
                       {
                           cacheLocation = obj["ConfigurationDataRoot"].ToString();
                       }
                       Logger.WriteLogLine("Path found in configuration data root - " + cacheLocation);
                       
                       // Any path containing \CLUSTERSTORAGE\ marks the machine as clustered. The
                       // path is cut after its volume folder, for example
                       // "C:\ClusterStorage\Volume10" from "C:\ClusterStorage\Volume10\VMs\x".
                       if (cacheLocation.ToUpper().Contains("\\CLUSTERSTORAGE\\"))
                       {
                           bIsCluster = true;
                           // nVolumeEnd is the first backslash after the volume folder. When there
                           // is none, as in a path that ends at the volume, the whole path is
                           // kept.
                           int nVolumeEnd = cacheLocation.IndexOf('\\', cacheLocation.ToUpper().IndexOf("\\CLUSTERSTORAGE\\") + "\\CLUSTERSTORAGE\\".Length);
                           cacheLocation = nVolumeEnd < 0 ? cacheLocation : cacheLocation.Substring(0, nVolumeEnd);
                           Logger.WriteLogLine("Cluster volume detected at CSV path - " + cacheLocation);
                       }

                       WriteOutProps(ref file, ref properties);

                       int nVirtualDiskNum = 0;
                       {
                           ManagementObject settingData = null;
                           // Controllers and disks are read from the settings that
                           // Utility.GetVirtualMachineSettings returns for the machine, not from
                           // obj, while the properties written just above came from obj.
                           settingData = Utility.GetVirtualMachineSettings(computer);
                           {
                               ManagementObjectCollection managementObjects = settingData.GetRelated(
                                                                                    "Msvm_StorageAllocationSettingData",
                                                                                    "Msvm_VirtualSystemSettingDataComponent",
                                                                                    null,
                                                                                    null,
                                                                                    null,
                                                                                    null,
                                                                                    false,
                                                                                    null);
                               {
                                   ManagementObject controller = null;
                                   if (gbVars.wmiType == wmiSystemClassV2)
                                   {
                                       // The numbers 5 and 6 are passed as given, together with a
                                       // subtype that differs by generation and an address.
                                       // Address "0" and then "1" pick the two IDE controllers,
                                       // and each one found is written in its own element.
                                       controller = Utility.GetResourceAllocationsettingDataMsd(settingData, 5, "Microsoft:Hyper-V:Emulated IDE Controller", "", "0", true);
                                   }
                                   else
                                   {
                                       controller = Utility.GetResourceAllocationsettingDataMsd(settingData, 5, "Microsoft Emulated IDE Controller", "", "0", true);
                                   }

                                   // A controller that is not found writes nothing, so a file can
                                   // have IDE_CONTROLER_1 without IDE_CONTROLER_0.
                                   if (null != controller)
                                   {
                                       file.WriteLine("<IDE_CONTROLER_0>");
                                       properties = controller.Properties;
                                       WriteOutProps(ref file, ref properties);
                                       file.WriteLine("</IDE_CONTROLER_0>");
                                   }

                                   if (gbVars.wmiType == wmiSystemClassV2)
                                   {
                                       controller = Utility.GetResourceAllocationsettingDataMsd(settingData, 5, "Microsoft:Hyper-V:Emulated IDE Controller", "", "1", true);
                                   }
                                   else
                                   {
                                       controller = Utility.GetResourceAllocationsettingDataMsd(settingData, 5, "Microsoft Emulated IDE Controller", "", "1", true);
                                   }
                                   
                                   if (null != controller)
                                   {
                                       file.WriteLine("<IDE_CONTROLER_1>");
                                       properties = controller.Properties;
                                       WriteOutProps(ref file, ref properties);
                                       file.WriteLine("</IDE_CONTROLER_1>");
                                   }

                                   // SCSI controllers are looked up at addresses 0 through 3, with
                                   // the last argument false, unlike the IDE lookups. Missing ones
                                   // are skipped, so tag indexes can have gaps, such as
                                   // ParallelSCSIHBA2_0 followed by ParallelSCSIHBA2_2.
                                   for (uint controllerIndex = 0; controllerIndex < 4; controllerIndex++)
                                   {
                                       if (gbVars.wmiType ==wmiSystemClassV2 )
                                       {
                                           controller = Utility.GetResourceAllocationsettingDataMsd(
                                                                  settingData,
                                                                  6,
                                                                  "Microsoft:Hyper-V:Synthetic SCSI Controller",
                                                                  "",
                                                                  string.Format("{0}", controllerIndex),
                                                                  false);
                                       }
                                       else
                                       {
                                           controller = Utility.GetResourceAllocationsettingDataMsd(
                                                                  settingData,
                                                                  6,
                                                                  "Microsoft Synthetic SCSI Controller",
                                                                  "",
                                                                  string.Format("{0}", controllerIndex),
                                                                  false);
                                       }
                                       if (null != controller)
                                       {
                                           file.WriteLine(string.Format("<ParallelSCSIHBA2_{0}>", controllerIndex));
                                           properties = controller.Properties;
                                           WriteOutProps(ref file, ref properties);
                                           file.WriteLine(string.Format("</ParallelSCSIHBA2_{0}>", controllerIndex));
                                       }
                                   }

                                    // When an entry has no HostResource, or any step throws, the
                                    // disk number is not increased. An entry without HostResource
                                    // throws before its opening tag is written.
                                    foreach (ManagementObject storageSetting in managementObjects)
                                   {
                                       try
                                       {
                                           var hostResource = (String[])storageSetting["HostResource"];
                                           // Only & is escaped in the path. A failure after the
                                           // opening tag, for example in the size query, leaves an
                                           // element without its closing tag and does not raise
                                           // the disk count.
                                           string strPathLine = string.Format("<path>{0}</path>", hostResource[0].Replace("&","&amp;"));
                                           file.WriteLine(string.Format("<virtualDisk{0}>", nVirtualDiskNum));
                                           file.WriteLine(strPathLine);
                                           file.WriteLine(string.Format("<InstanceId>{0}</InstanceId>", storageSetting["InstanceId"]));
                                           Console.WriteLine(hostResource[0]);
                                           VmDiskInfo diskItem;
                                           diskItem.strInstanceUUID = storageSetting["InstanceID"].ToString();
                                           diskItem.strVirtualDisk = hostResource[0];
                                           diskItem.strDiskSize = "0";
                                           ManagementBaseObject getFileInfoParams = null;
                                           ManagementBaseObject getFileInfoOut = null;
                                           // GetVirtualHardDiskSettingData on the image management
                                           // service returns the disk's settings as an XML string.
                                           // A ReturnValue of 0 means the Size element is taken
                                           // from MaxInternalSize; any other value is printed to
                                           // the console, no Size is written and strDiskSize stays
                                           // "0".
                                           getFileInfoParams = gbVars.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskSettingData");
                                           getFileInfoParams["Path"] = diskItem.strVirtualDisk;
                                           getFileInfoOut = gbVars.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskSettingData", getFileInfoParams, null);
                                           if (getFileInfoOut != null)
                                           {
                                               if ((UInt32)getFileInfoOut["ReturnValue"] == 0)
                                               {
                                                   XPathDocument docs = new XPathDocument(new StringReader((string)getFileInfoOut["SettingData"]));
                                                   XPathNavigator navigator = docs.CreateNavigator();
                                                    navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                                                   if (navigator != null)
                                                   {
                                                       navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                                                       if (navigator != null)
                                                       {
                                                           diskItem.strDiskSize = navigator.Value;
                                                           file.WriteLine(string.Format("<Size>{0}</Size>", diskItem.strDiskSize));
                                                       }
                                                   }
                                               }
                                               else
                                               {
                                                   Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", ((UInt32)getFileInfoOut["ReturnValue"]));
                                               }

                                               // The parameter and result objects are disposed only
                                               // on the path where a result came back.
                                               getFileInfoParams.Dispose();
                                               getFileInfoOut.Dispose();
                                           }

                                           file.WriteLine(string.Format("</virtualDisk{0}>", nVirtualDiskNum));
                                           // The counter rises only after the closing tag, so disk
                                           // indexes are consecutive among the elements written in
                                           // full.
                                           nVirtualDiskNum++;
                                       }
                                       catch (System.Exception)
                                       {
                                           // Not the hyper-v virtual disk
                                       }
                                   }

                                   // With three storage entries where one throws, this writes 2,
                                   // and the elements are virtualDisk0 and virtualDisk1.
                                   file.WriteLine(string.Format("<VirtualDiskNum>{0}</VirtualDiskNum>\r\n", nVirtualDiskNum));
                                   file.WriteLine("</VirtualSystemSettingData>\r\n");
                                   // Leaves the loop over setting data after the first object, so
                                   // each file holds at most one VirtualSystemSettingData block.
                                   break;
                               }
                           }
                       }
                   }
               }
               catch (System.Exception ex)
               {
                   // Any exception in the settings section is logged in full, and the dump goes on
                   // with memory, processor and checkpoints.
                   Logger.WriteLogLine("Exception - " + ex.ToString());
               }

               // Get Msvm_MemorySettingData 
               try
               {
                   ManagementObject settingData = null;
                   // Settings are fetched again on their own, so a failure above does not prevent
                   // the memory and processor dump. A failure here skips both with a log line.
                   settingData = Utility.GetVirtualMachineSettings(computer);
                   // Each memory and each processor setting object gets its own element, in the
                   // order WMI returns them.
                   ManagementObjectCollection MsvmMemorySettingData = settingData.GetRelated("Msvm_MemorySettingData");
                   Logger.WriteLogLine("Dump Msvm_MemorySettingData");
                   foreach (ManagementObject obj in MsvmMemorySettingData)
                   {
                       file.WriteLine("\r\n<Msvm_MemorySettingData>");
                       properties = obj.Properties;
                       WriteOutProps(ref file, ref properties);
                       file.WriteLine("</Msvm_MemorySettingData>\r\n");
                   }
                   ManagementObjectCollection MsvmProcessorSettingData = settingData.GetRelated("Msvm_ProcessorSettingData");
                   Logger.WriteLogLine("Dump Msvm_ProcessorSettingData");
                   foreach (ManagementObject obj in MsvmProcessorSettingData)
                   {
                       file.WriteLine("\r\n<Msvm_ProcessorSettingData>");
                       properties = obj.Properties;
                       WriteOutProps(ref file, ref properties);
                       file.WriteLine("</Msvm_ProcessorSettingData>\r\n");
                   }
               }
               catch (System.Exception ex)
               {
                   // Only the message is logged here, and a failure in the memory part also skips
                   // the processor part because both share this try.
                   Logger.WriteLogLine("Failed to dump the memory and processor settings " + ex.Message);
               }

               ManagementObjectCollection mngSnapshotCollection = null;
               // Checkpoints are fetched for the machine's WMI generation through
               // Utility.GetVirtualSystemSnapshot, and the collection is walked outside any try.
               Utility.GetVirtualSystemSnapshot(computer, "", out mngSnapshotCollection, false, gbVars.wmiType);

               // checkpoint counts only virtualSnapshot elements and ends up as totalSnapshots.
               int checkpoint = 0;

               //snapshots can change structure when merging data.
               List<string> strCheckPointUUID = new List<string>();
               string strCheckPointEnd = "";
               foreach (ManagementObject moSnapshot in mngSnapshotCollection)
               {
                   Logger.WriteLogLine("Dump Checkpoint");
                   properties = moSnapshot.Properties;
                   
                   
                   // InstanceId values already written are kept in this list, so a snapshot
                   // returned twice is dumped once; the list starts empty for each machine.
                   if (!strCheckPointUUID.Contains(moSnapshot["InstanceId"].ToString()))
                   {
                       // Under V1, an entry whose SettingType is "3" is written as currentPoint
                       // and not counted; every other entry becomes virtualSnapshotN, with N
                       // starting at 0. strCheckPointEnd keeps the closing tag that matches the
                       // opening chosen here, for use after the disks and controllers.
                       if ((wmiSystemClassV1 == gbVars.wmiType) && (moSnapshot["SettingType"].ToString().Equals("3")))
                       {
                           file.WriteLine("\r\n<currentPoint>");
                           WriteOutProps(ref file, ref properties);
                           strCheckPointUUID.Add(moSnapshot["InstanceId"].ToString());
                           strCheckPointEnd = "</currentPoint>\r\n";
                       }
                       else
                       {
                           file.WriteLine(string.Format("\r\n<virtualSnapshot{0}>", checkpoint));
                           WriteOutProps(ref file, ref properties);
                           strCheckPointUUID.Add(moSnapshot["InstanceId"].ToString());
                           strCheckPointEnd = string.Format("</virtualSnapshot{0}>\r\n", checkpoint);
                           checkpoint = checkpoint + 1;
                       }

                       // virtualDisk numbers the disks within this checkpoint and restarts at 0
                       // for each one.
                       int virtualDisk = 0;
                       ManagementObject controller;

                       if (wmiSystemClassV1 == gbVars.wmiType)
                       {
                           // Under V1, every resource allocation setting of the snapshot is read,
                           // and only the two virtual hard disk subtypes are written. A resource
                           // without ResourceSubType throws into the empty catch.
                           foreach (ManagementObject diskSetting in moSnapshot.GetRelated(
                                                       "Msvm_ResourceAllocationSettingData",
                                                       "",
                                                       null,
                                                       null,
                                                       null,
                                                       null,
                                                       false,
                                                       null))
                           {
                               try
                               {

                                   if (diskSetting["ResourceSubType"].ToString()==  "Microsoft Virtual Hard Disk" || diskSetting["ResourceSubType"].ToString()== "Microsoft:Hyper-V:Virtual Hard Disk")
                                   {

                                       // Under V1 the path element comes from Connection, while
                                       // the size query uses the first HostResource entry.
                                       var connections = (String[])diskSetting["Connection"];
                                       file.WriteLine(string.Format("<virtualDisk{0}>", virtualDisk));
                                       properties = diskSetting.Properties;
                                       WriteOutProps(ref file, ref properties);
                                       file.WriteLine(string.Format("<path>{0}</path>", connections[0].Replace("&", "&amp;")));
                                       file.WriteLine(string.Format("<InstanceID>{0}</InstanceID>", diskSetting["InstanceID"]));
                                       var hostResources = (String[])diskSetting["HostResource"];
                                       Console.WriteLine(hostResources[0]);
                                       VmDiskInfo diskItem;
                                       diskItem.strInstanceUUID = diskSetting["InstanceID"].ToString();
                                       diskItem.strVirtualDisk = hostResources[0];
                                       diskItem.strDiskSize = "0";
                                       ManagementBaseObject getFileInfoParams = null;
                                       ManagementBaseObject getFileInfoOut = null;
                                       getFileInfoParams = gbVars.m_imageManagementSystemService.GetMethodParameters("GetVirtualHardDiskSettingData");
                                       getFileInfoParams["Path"] = diskItem.strVirtualDisk;
                                       getFileInfoOut = gbVars.m_imageManagementSystemService.InvokeMethod("GetVirtualHardDiskSettingData", getFileInfoParams, null);
                                       if (getFileInfoOut != null)
                                       {
                                           // The size lookup follows the same ReturnValue rule as
                                           // for the live settings, and a nonzero value leaves the
                                           // element without Size.
                                           if ((UInt32)getFileInfoOut["ReturnValue"] == 0)
                                           {
                                               XPathDocument docs = new XPathDocument(new StringReader((string)getFileInfoOut["SettingData"]));
                                               XPathNavigator navigator = docs.CreateNavigator();
                                               // Get the size
                                               navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']");
                                               if (navigator != null)
                                               {
                                                   navigator = navigator.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='MaxInternalSize']/VALUE/child::text()");
                                                   if (navigator != null)
                                                   {
                                                       diskItem.strDiskSize = navigator.Value;
                                                       file.WriteLine(string.Format("<Size>{0}</Size>", diskItem.strDiskSize));
                                                   }
                                               }
                                           }
                                           else
                                           {
                                               Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", ((UInt32)getFileInfoOut["ReturnValue"]));
                                           }

                                           getFileInfoParams.Dispose();
                                           getFileInfoOut.Dispose();
                                       }
                                       file.WriteLine(string.Format("</virtualDisk{0}>", virtualDisk));
                                       virtualDisk++;
                                   }
                               }
                               catch (System.Exception)
                               {
                                   // Not the hyper-v virtual disk
                               }
                           }

                           // Under V1 the count is written here and again after the storage loop
                           // below, which keeps raising the same counter. Two disks here and one
                           // below give VirtualDiskNum 2 and then 3.
                           file.WriteLine(string.Format("<VirtualDiskNum>{0}</VirtualDiskNum>\r\n", virtualDisk));
                       }

                       // The same IDE and SCSI controller lookups used for the live settings run
                       // against the snapshot itself.
                       if (gbVars.wmiType == wmiSystemClassV2)
                       {
                           controller = Utility.GetResourceAllocationsettingDataMsd(moSnapshot, 5, "Microsoft:Hyper-V:Emulated IDE Controller", "", "0", true);
                       }
                       else
                       {
                           controller = Utility.GetResourceAllocationsettingDataMsd(moSnapshot, 5, "Microsoft Emulated IDE Controller", "", "0", true);
                       }
                       if (null != controller)
                       {
                           file.WriteLine("<IDE_CONTROLER_0>");
                           properties = controller.Properties;
                           WriteOutProps(ref file, ref properties);
                           file.WriteLine("</IDE_CONTROLER_0>");
                       }

                       if (gbVars.wmiType == wmiSystemClassV2)
                       {
                           controller = Utility.GetResourceAllocationsettingDataMsd(moSnapshot, 5, "Microsoft:Hyper-V:Emulated IDE Controller", "", "1", true);
                       }
                       else
                       {
                           controller = Utility.GetResourceAllocationsettingDataMsd(moSnapshot, 5, "Microsoft Emulated IDE Controller", "", "1", true);
                       }
                       if (null != controller)
                       {
                           file.WriteLine("<IDE_CONTROLER_1>");
                           properties = controller.Properties;
                           WriteOutProps(ref file, ref properties);
                           file.WriteLine("</IDE_CONTROLER_1>");
                       }

                       for (uint controllerIndex = 0; controllerIndex < 4; controllerIndex++)
                       {
                           if (gbVars.wmiType == wmiSystemClassV2)
                           {
                                controller = Utility.GetResourceAllocationsettingDataMsd(
                                                      moSnapshot,
                                                      6,
                                                      "Microsoft:Hyper-V:Synthetic SCSI Controller",
                                                      "",
                                                      string.Format("{0}", controllerIndex),
                                                      false);
                           }
                           else
                           {

                              controller = Utility.GetResourceAllocationsettingDataMsd(
                                                      moSnapshot,
                                                      6,
                                                      "Microsoft Synthetic SCSI Controller",
                                                      "",
                                                      string.Format("{0}",controllerIndex),
                                                      false);
                           }
                           if (null != controller)
                           {
                               file.WriteLine(string.Format("<ParallelSCSIHBA2_{0}>", controllerIndex));
                               properties = controller.Properties;
                               WriteOutProps(ref file, ref properties);
                               file.WriteLine(string.Format("</ParallelSCSIHBA2_{0}>", controllerIndex));
                           }
                       }

                       // Storage allocation entries of the snapshot are written with path and
                       // InstanceID only, and no size query is made for them.
                       foreach (ManagementObject storageSetting in moSnapshot.GetRelated(
                                                   "Msvm_StorageAllocationSettingData",
                                                   "Msvm_VirtualSystemSettingDataComponent",
                                                   null,
                                                   null,
                                                   null,
                                                   null,
                                                   false,
                                                   null))
                       {
                           try
                           {
                               var hostResource = (String[])storageSetting["HostResource"];
                               // An entry without HostResource throws here, before its opening tag.
                               string strPathLine = string.Format("<path>{0}</path>", hostResource[0].Replace("&","&amp;"));
                               file.WriteLine(string.Format("<virtualDisk{0}>", virtualDisk));
                               file.WriteLine(strPathLine);
                               file.WriteLine(string.Format("<InstanceID>{0}</InstanceID>", storageSetting["InstanceID"]));
                               file.WriteLine(string.Format("</virtualDisk{0}>", virtualDisk));
                               virtualDisk++;
                           }
                           catch (System.Exception )
                           {
                               // Not the hyper-v virtual disk
                           }
                       }

                       file.WriteLine(string.Format("<VirtualDiskNum>{0}</VirtualDiskNum>\r\n", virtualDisk));
                       // Closes the currentPoint or virtualSnapshot element opened for this
                       // snapshot.
                       file.WriteLine(strCheckPointEnd);
                   }
               }
               // The total leaves out the V1 current point and any duplicate InstanceId.
               file.WriteLine(string.Format("<totalSnapshots>{0}</totalSnapshots>", checkpoint));
               file.WriteLine("</Msvm_ComputerSystem>");
               // The file is closed before the copy, so MoveFileToCSVLocation reads the finished
               // file.
               file.Close();
               if (bIsCluster == true)
               {
                   // Runs only when a settings path contained \CLUSTERSTORAGE\; cacheLocation then
                   // holds the cut volume root, and the source path is built from name.
                   MoveFileToCSVLocation(strDumpPath + name + ".xml", cacheLocation);
               }
           }
           Logger.WriteLogLine("Dump End");
           // result is never changed after its start value, so a run that gets through the loop
           // returns 0 whatever the inner catches logged.
           return result;
        }

        /// <summary>
        /// Copies the dump file into Windows\Temp\NJ\rzm_cache under the given volume root,
        /// overwriting a file of the same name, and leaves the source in place. For
        /// "C:\ClusterStorage\Volume1" and "D:\dump\abc.xml", the copy is
        /// "C:\ClusterStorage\Volume1\Windows\Temp\NJ\rzm_cache\abc.xml". Errors are not caught
        /// here and leave DumpAllVirtualMachines.
        /// </summary>
        static void MoveFileToCSVLocation(string strCurrentPath, string strNewPath)
        {
            string strTempPath="";
            // The check keeps exactly one backslash between the volume root and Windows, whether
            // or not the root already ends in one.
            if (strNewPath.EndsWith("\\"))
            {
                strTempPath = strNewPath + @"Windows\Temp\NJ\rzm_cache\";
            }
            else
            {
                strTempPath = strNewPath + @"\Windows\Temp\NJ\rzm_cache\";
            }
            // CreateDirectory makes any missing folders along the path and does nothing when the
            // folder already exists.
            System.IO.Directory.CreateDirectory(strTempPath);
            // Everything after the last backslash is the file name; with no backslash, LastIndexOf
            // gives -1, so the whole string is used.
            strTempPath += strCurrentPath.Substring(strCurrentPath.LastIndexOf('\\')+1);
            Logger.WriteLogLine("Copy cluster related files to path - " + strTempPath);
            System.IO.File.Copy(strCurrentPath, strTempPath, true);
        }

        /// <summary>
        /// Deletes the Windows\Temp\NJ\rzm_cache folder that MoveFileToCSVLocation fills under
        /// C:\ClusterStorage\Volume0 through Volume29, and then deletes the files in the local
        /// rzm_cache folder.
        /// </summary>
        public static void DeleteAllTempCacheFiles()
        {
           Logger.WriteLogLine("DeleteAllTempCacheFiles");
            // The volume loop sits inside one try, so an exception on one volume stops the later
            // volumes from being checked, and the local cleanup below still runs.
            try
            {
                // Volumes 0 through 29 on drive C are tried; folders outside that range or on
                // another drive are not checked.
                for (int i=0; i < 30; i++)
                {
                    string strTemp = string.Format(@"C:\ClusterStorage\Volume{0}\Windows\Temp\NJ\rzm_cache", i);
                    Logger.WriteLogLine("Checking cache " + strTemp);
                    if (System.IO.Directory.Exists(strTemp))
                    {
                        Logger.WriteLogLine(string.Format("Deleteing folder {0}", strTemp));
                        Directory.Delete(strTemp, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLogLine("Exception when deleting files: " + e.Message);
            }

           try
            {
                // Only files directly in the local folder are deleted, and subfolders stay. A
                // missing folder makes GetFiles throw, which is logged.
                Array.ForEach(System.IO.Directory.GetFiles(@"c:\windows\temp\NJ\rzm_cache"), System.IO.File.Delete);
            }
            catch (Exception e)
            {
                Logger.WriteLogLine("Exception when deleting files: " + e.Message);
            }
        }

        public static void SplitAuthInfo(ref string strUserName, ref string strDomain)
        {
            if (strUserName.IndexOf('\\') > 0)
            {
                string[] strItems = strUserName.Split('\\');
                strDomain = strItems[0];
                strUserName = strItems[1];
            }
        }
    }
}
