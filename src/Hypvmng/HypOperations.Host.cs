/*
 * Provides host-side WMI operations for a Hyper-V management layer: creating folders and shares on
 * a target machine, listing shares, cluster nodes and volumes, and giving drive letters to volumes
 * on a chosen disk so their mounts can be reported. Most public methods follow one pattern:
 * SessionManager.BeginNewSession for the machine, with an already existing session treated as
 * success, then SessionManager.FindSession to fetch the GlobalVars whose scopes (m_RootScope,
 * m_ClusterScope, m_MngScope) carry every query. CreateFolder and SetNetworkShare's create path
 * instead build their own GlobalVars through GetManageObjectAndScope after SplitAuthInfo. Commands
 * on the target run as processes started with Win32_Process.Create. GetMountsForDisk depends on
 * MountAndCheckVolumesDiskInfo running first, then reads the partition-to-logical-disk links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Principal;

namespace Hypvmng
{
    public partial class HypOperations
    {
        #region "Disk" operations

        /// <summary>
        /// Creates a directory on the target by starting "cmd.exe /c md" through Win32_Process on a
        /// freshly built scope, not on a shared session.
        /// </summary>
        public static int CreateFolder(string strFolderPath, string strTargetMachine, string strDomain, string strUserName, string strPassword)
        {
            Logger.WriteLogLine("Enter CreateFolder");
            // A path containing a double quote or a percent sign is refused with ErrorStartProcess
            // before any connection is made, because either character would change how cmd reads
            // the quoted md argument. A null path passes this check and reaches the command line
            // as empty quotes.
            if (strFolderPath != null && (strFolderPath.IndexOf('"') >= 0 || strFolderPath.IndexOf('%') >= 0))
            {
                // Invalid parameter
                return ErrorCodes.ErrorStartProcess;
            }
            // SplitAuthInfo may rewrite both values by reference, so it has to run before they are
            // passed to GetManageObjectAndScope.
            SplitAuthInfo(ref strUserName, ref strDomain);
            System.Threading.Thread.Sleep(100);
            int nRetVal = 0;
            GlobalVars gVars = new GlobalVars();
            nRetVal = GetManageObjectAndScope(strTargetMachine, strDomain, strUserName, strPassword, ref gVars, false);
            // Only a positive code counts as failure here. Zero and any negative value continue to
            // the process calls.
            if (nRetVal > 0)
            {
                Logger.WriteLogLine(string.Format("CreateFolder GetManageObjectAndScope failed with {0}", nRetVal));
                return nRetVal;
            }
            System.Threading.Thread.Sleep(100);
            // Win32_Process is bound to m_RootScope of the scope just built, so the command runs
            // on strTargetMachine.
            ManagementClass mc = new ManagementClass(gVars.m_RootScope, new ManagementPath("Win32_Process"), null);
            ManagementBaseObject inParams = mc.GetMethodParameters("Create");
            System.Threading.Thread.Sleep(100);
            inParams["CommandLine"] = string.Format("cmd.exe /c 'exit 10'");
            nRetVal = int.Parse(mc.InvokeMethod("Create", inParams, null).Properties["ReturnValue"].Value.ToString());
            System.Threading.Thread.Sleep(100);
            // The path is wrapped in double quotes so a name with spaces stays one argument. For
            // example C:\VM Store becomes cmd.exe /c md "C:\VM Store". The earlier check keeps a
            // quote inside the path from ending that wrapping.
            inParams["CommandLine"] = string.Format("cmd.exe /c md \"{0}\"", strFolderPath);
            ManagementBaseObject outParams = mc.InvokeMethod("Create", inParams, null);
            System.Threading.Thread.Sleep(100);
            Logger.WriteLogLine("Complete CreateFolder");
            // The returned value is Win32_Process.Create's ReturnValue, which is 0 when the
            // process was launched. Whether md itself succeeded, for example when the folder
            // already exists, is not observed here.
            return int.Parse(outParams.Properties["ReturnValue"].Value.ToString());
        }

        /// <summary>
        /// Lists every Win32_Share on the target as a "Name-[Path]" string, using the shared
        /// session rather than a new scope.
        /// </summary>
        public static int GetNetworkShares(string strTargetMachine, string strDomain, string strUserName, string strPassword, out List<string> listShares)
        {
            Logger.WriteLogLine("Start HypOperations::GetNetworkShares");
            List<string> shares = new List<string>();
            // The out list is assigned before any early return, so callers receive an empty list
            // on failure rather than null.
            listShares = shares;
            int nRetVal = 0;
            // This session setup is repeated in the other session-based methods. A fresh session
            // proceeds, and so does an already existing one (ErrorSessionAlreadyExists, reset to
            // 0). ErrorGetHypervApi is reported as ErrorConnection, and any other positive code is
            // returned unchanged.
            nRetVal = SessionManager.BeginNewSession(
                            strTargetMachine,
                            strDomain,
                            strUserName,
                            strPassword,
                            false,
                            false);
            if (nRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetVal)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == nRetVal)
                    {
                        // Session is initiated. Ignore the ICA staging location error here. 
                        nRetVal = 0;
                    }
                    else
                        return nRetVal;
                }
            }
            // The session is looked up by machine name, so it must be the same string that was
            // passed to BeginNewSession. A missing entry is reported as ErrorConnection.
            GlobalVars gVars = SessionManager.FindSession(strTargetMachine);
            if (gVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            string strQuery = "select * from win32_share";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gVars.m_RootScope, new ObjectQuery(strQuery));
            if (searcher == null)
            {
                return nRetVal;
            }
            foreach (ManagementObject mo in searcher.Get())
            {
                string strName = mo["Name"].ToString();
                // A null Path is written as empty, so a share named X with no path becomes "X-[]".
                string strPath = "";
                if (mo["Path"] != null)
                {
                    strPath = mo["Path"].ToString();
                }
                Logger.WriteLogLine(string.Format("Add share: {0}-[{1}]", strName, strPath));
                shares.Add(string.Format("{0}-[{1}]", strName, strPath));
            }
            listShares = shares;
            return nRetVal;
        }



        /// <summary>
        /// Returns the first Win32_Share whose Name equals strShare on the session's root scope. It
        /// returns null when the session cannot be opened or found, or when no share matches. Each
        /// share it examines is printed to the console.
        /// </summary>
        static ManagementObject FindNetworkShare(string strShare, string strTargetMachine, string strDomain, string strUserName, string strPassword)
        {
            string strQuery = "select * from win32_share";
            if (strShare.Length > 0)
            {
                // Backslashes and single quotes are escaped for the single-quoted WQL literal, so
                // a name a'b becomes a\'b in the query. An empty name keeps the unfiltered query.
                strQuery = string.Format("select * from win32_share where Name = '{0}'", strShare.Replace("\\", "\\\\").Replace("'", "\\'"));
            }
            int nRetVal = 0;
            nRetVal = SessionManager.BeginNewSession(
                            strTargetMachine,
                            strDomain,
                            strUserName,
                            strPassword,
                            false,
                            false);
            if (nRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetVal)
                {
                    return null;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == nRetVal)
                    {
                        // Session is initiated. Ignore the ICA staging location error here. 
                        nRetVal = 0;
                    }
                    else
                        return null;
                }
            }
            GlobalVars gVars = SessionManager.FindSession(strTargetMachine);
            if (gVars == null)
            {
                return null;
            }
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gVars.m_RootScope, new ObjectQuery(strQuery));
            if (searcher == null)
            {
                return null;
            }
            foreach (ManagementObject mo in searcher.Get())
            {
                Console.WriteLine("{0}", mo["Name"]);
                // The query already filters by name, so the first result is the match. With an
                // empty name the loop only prints names and then falls through to null.
                if (strShare.Length > 0)
                {
                    return mo;
                }
            }
            return null;
        }

        /// <summary>
        /// Reports each partition on disk nDiskNum that has a logical disk, together with the
        /// two-character drive letter it is mounted at. It first runs PhysicalDiskOperation with
        /// codes 4 and then 1 on the disk, ignoring their results, and waits one second. It then
        /// lets MountAndCheckVolumesDiskInfo give letters to volumes that have none, so those
        /// partitions can appear in the association query.
        /// </summary>
        public static int GetMountsForDisk(string strTargetMachine, string strDomain, string strUserName, string strPassword, int nDiskNum, out List<VolumeMountInfo> lstVolumeMountInfo)
        {
            Logger.WriteLogLine("GetMountsForDisk start");
            PhysicalDiskOperation(4, nDiskNum, strTargetMachine, strDomain, strUserName, strPassword);
            PhysicalDiskOperation(1, nDiskNum, strTargetMachine, strDomain, strUserName, strPassword);
            System.Threading.Thread.Sleep(1000);
            int nRetVal = 0;
            List<VolumeMountInfo> volumeMountInfo = new List<VolumeMountInfo>();
            // The out list is set before any early return and is the same instance that is filled
            // later. A failure after the session step therefore still returns whatever entries
            // were already added.
            lstVolumeMountInfo = volumeMountInfo;
            nRetVal = SessionManager.BeginNewSession(
                            strTargetMachine,
                            strDomain,
                            strUserName,
                            strPassword,
                            false,
                            false);
            if (nRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetVal)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == nRetVal)
                    {
                        // Session is initiated. Ignore the ICA staging location error here. 
                        nRetVal = 0;
                    }
                    else
                        return nRetVal;
                }
            }
            GlobalVars gVars = SessionManager.FindSession(strTargetMachine);
            if (gVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            // Runs before the query so any letters it assigns are already present. It ends with a
            // ten-second sleep of its own.
            MountAndCheckVolumesDiskInfo(gVars, nDiskNum);
            // Each Win32_LogicalDiskToPartition instance links a partition (Antecedent) to a
            // logical disk (Dependent). Links for every disk on the machine come back and are
            // filtered by disk number below.
            ObjectQuery query = new ObjectQuery("SELECT * FROM \tWin32_LogicalDiskToPartition");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gVars.m_RootScope, query);
            ManagementObjectCollection Collection = searcher.Get();
            try
            {
                Logger.WriteLogLine(string.Format("There are {0} objects", Collection.Count));
                foreach (ManagementObject service in Collection)
                {
                    try
                    {
                        // The Antecedent path is opened as the partition object to read DiskIndex
                        // (the disk) and Index (the partition on that disk).
                        ManagementObject diskInfo = new ManagementObject(gVars.m_RootScope, new ManagementPath(service["Antecedent"].ToString()), null);
                        Logger.WriteLogLine(string.Format("antecedent - {0}", service.ToString()));
                        // DiskIndex is boxed as a uint, so it is unboxed as uint and widened to
                        // long before it is compared with the int argument.
                        if (((long)((uint)diskInfo["DiskIndex"])) == nDiskNum)
                        {
                            string strVolumeInfo = service.ToString();
                            // ...\root\cimv2:Win32_LogicalDisk.DeviceID=\"F:\"
                            string strDriveLetter;
                            // The letter is cut out of the link's own path text: two characters
                            // after the marker are skipped for the leading escaped quote, then two
                            // are taken. For text ending DeviceID=\"F:\" this gives F:. If the
                            // marker is not found the letter is left empty, but the entry is still
                            // added.
                            const string strSearch = "cimv2:Win32_LogicalDisk.DeviceID=";
                            int nPosSeach = strVolumeInfo.IndexOf(strSearch);
                            if (nPosSeach > 0)
                            {
                                strDriveLetter = strVolumeInfo.Substring(nPosSeach + strSearch.Length + 2/*for leading \"*/, 2/*X:*/);
                            }
                            else
                            {
                                strDriveLetter = "";
                            }
                            Logger.WriteLogLine(string.Format("Drive letter is - {0}", strDriveLetter));
                            VolumeMountInfo info;
                            info = new VolumeMountInfo();
                            // The disk and partition numbers come from the partition object, while
                            // the mount point comes from the link text.
                            info.nDiskNum = (uint)diskInfo["DiskIndex"];
                            info.nPartNum = (uint)diskInfo["Index"];
                            info.strMountPoint = strDriveLetter;
                            volumeMountInfo.Add(info);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one link is logged and skipped, so the remaining links are
                        // still checked.
                        Logger.WriteLogLine(string.Format("Error acessing object {0}{1}", service.ToString(), ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine(string.Format("GetMountsForDisk Exception Information: {0}", ex.Message));
                // A failure of the enumeration as a whole returns the exception's HResult. Entries
                // already collected stay in the out list.
                nRetVal = ex.HResult;
            }
            lstVolumeMountInfo = volumeMountInfo;
            Logger.WriteLogLine("GetMountsForDisk end");
            return nRetVal;
        }
        #endregion

        /// <summary>
        /// Returns one ClusterInfo per node-to-network-interface link in the failover cluster the
        /// target belongs to. Each entry carries the cluster name, node name, node instance ID and
        /// interface address. The session is opened with its last flag set to true, unlike the
        /// other methods here, and gVars.m_ClusterScope must be connected.
        /// </summary>
        public static int GetClusterInformationStc(string strTargetMachine, string strDomain, string strUserName, string strPassword, out List<ClusterInfo> lstClusterInfo)
        {
            Logger.WriteLogLine("Start HypOperations::GetClusterInformation");
            int nRetVal = 0;
            List<ClusterInfo> clusterInfo = new List<ClusterInfo>();
            lstClusterInfo = clusterInfo;
            nRetVal = SessionManager.BeginNewSession(
                            strTargetMachine,
                            strDomain,
                            strUserName,
                            strPassword,
                            false,
                            true);
            if (nRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetVal)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == nRetVal)
                    {
                        // Session is initiated. Ignore the ICA staging location error here. 
                        nRetVal = 0;
                    }
                    else
                        return nRetVal;
                }
            }
            GlobalVars gVars = SessionManager.FindSession(strTargetMachine);
            if (gVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }
            // Cluster details need a connected cluster scope; 19 is returned when the host has
            // none (the session leaves m_ClusterScope null then).
            if (gVars.m_ClusterScope == null || gVars.m_ClusterScope.IsConnected == false)
            {
                return ErrorCodes.ErrorNotInCluster;
            }
            // This query and the two that follow all run on m_ClusterScope, not on m_RootScope.
            ObjectQuery NodeQuery = new ObjectQuery("SELECT * FROM \tMSCluster_Cluster");
            ManagementObjectSearcher NodeSearcher = new ManagementObjectSearcher(gVars.m_ClusterScope, NodeQuery);
            ManagementObjectCollection clusterColl = NodeSearcher.Get();
            string clusterName = "";
            try
            {
                // If several MSCluster_Cluster instances come back, the last name wins. If the
                // read fails, the name stays empty and node entries are still built.
                foreach (var obj in clusterColl)
                    clusterName = ((ManagementObject)obj)["Name"].ToString();
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine(string.Format("MSCluster_Cluster Information Exception : {0}", ex.Message));
            }
            NodeQuery = new ObjectQuery("SELECT * FROM \tMSCluster_ClusterSharedVolume");
            ManagementObjectSearcher CsvNodeSearcher = new ManagementObjectSearcher(gVars.m_ClusterScope, NodeQuery);
            clusterColl = CsvNodeSearcher.Get();
            string csvNodeName = "";
            try
            {
                // Shared volume names are written only to the log and are not part of the result.
                foreach (var obj in clusterColl)
                {
                    csvNodeName = ((ManagementObject)obj)["Name"].ToString();
                    Logger.WriteLogLine(string.Format("CSV Volume name : {0}", csvNodeName));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine(string.Format("MSCluster_ClusterSharedVolume Information Exception : {0}", ex.Message));
            }
            // Each MSCluster_NodeToNetworkInterface instance pairs a node (GroupComponent) with
            // one of its interfaces (PartComponent). A node with two interfaces therefore yields
            // two entries with the same name and different addresses.
            NodeQuery = new ObjectQuery("SELECT * FROM MSCluster_NodeToNetworkInterface");
            ManagementObjectSearcher NodeNetInterface = new ManagementObjectSearcher(gVars.m_ClusterScope, NodeQuery);
            clusterColl = NodeNetInterface.Get();

            try
            {
                foreach (ManagementObject node in clusterColl)
                {
                    ManagementObject groupComponent = null;
                    ManagementObject partComponent = null;
                    groupComponent = new ManagementObject(gVars.m_ClusterScope, new ManagementPath(node["GroupComponent"].ToString()), null);
                    partComponent = new ManagementObject(gVars.m_ClusterScope, new ManagementPath(node["PartComponent"].ToString()), null);
                    // Every property of both ends is logged before any of them is read.
                    System.Management.PropertyDataCollection groupProps = groupComponent.Properties;
                    Logger.PrintProps(ref groupProps);
                    groupProps = partComponent.Properties;
                    Logger.PrintProps(ref groupProps);
                    ClusterInfo info;
                    // Every field starts as "NA" and is replaced only when its property is
                    // non-null, so a missing value shows as NA instead of failing the entry.
                    info.strNodeInstanceID = "NA";
                    info.strNodeName = "NA";
                    info.strNodeAddress = "NA";
                    info.strClusterName = clusterName;
                    if (groupComponent["Name"] != null)
                    {
                        info.strNodeName = groupComponent["Name"].ToString();
                    }
                    if (groupComponent["NodeInstanceID"] != null)
                    {
                        info.strNodeInstanceID = groupComponent["NodeInstanceID"].ToString();
                    }
                    if (partComponent["Address"] != null)
                    {
                        info.strNodeAddress = partComponent["Address"].ToString();
                    }
                    clusterInfo.Add(info);
                }
                // lstClusterInfo already points to this list, so entries added before an exception
                // are still returned. The method returns nRetVal, which is 0 at this point even
                // when the catch below runs.
                lstClusterInfo = clusterInfo;
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine(string.Format("Cluster Information Exception : {0}", ex.Message));
            }
            Logger.WriteLogLine("End GetClusterInformation");
            return nRetVal;
        }

        /// <summary>
        /// Gives a free drive letter to each NTFS volume that has none and is not labelled
        /// Recovery. It keeps the letter only if the volume lies on disk nDiskNum and removes it
        /// otherwise. Letters are set and removed by starting mountvol through Win32_Process on
        /// gVars.m_RootScope. allocateVolumes tracks the letters in use as concatenated "X:" pairs.
        /// Errors in the per-volume work are logged rather than thrown, and the method ends with a
        /// ten-second sleep.
        /// </summary>
        public static void MountAndCheckVolumesDiskInfo(GlobalVars gVars, int nDiskNum)
        {
            Logger.WriteLogLine("Start MountAndCheckVolumesDiskInfo");
            // Reference: https://msdn.microsoft.com/en-us/library/aa394515(v=vs.85).aspx
            // Allocation : Typically, volumes are assigned drive letters A through Z. 
            // Drive letters A and B are typically reserved for floppy disk drives, 
            // which are represented by the Win32_LogicalDisk class. 
            // However, unlike other media found in a computer, 
            // floppy disk drives are not represented by the Win32_Volume class.
            string allocateVolumes = "";
            // The first pass collects letters already held by volumes, for example "C:D:". A
            // volume without a letter throws on ToString, and the empty catch skips it.
            string strQuery = "select * from Win32_Volume";
            ManagementObjectSearcher volumeSearcher = new ManagementObjectSearcher(gVars.m_RootScope, new ObjectQuery(strQuery));
            ManagementObjectCollection volumes = volumeSearcher.Get();
            foreach (ManagementObject vol in volumes)
            {
                try
                {
                    string driveLetter = vol["DriveLetter"].ToString();
                    allocateVolumes += driveLetter;
                }
                catch (Exception ex)
                {
                }
            }

            // The second pass walks the same collection to pick mount candidates.
            foreach (ManagementObject volume in volumes)
            {
                try
                {
                    string filesystem = "";
                    string label = "";
                    string driveLetter = "";
                    try
                    {
                        // These reads throw when a property is null. Because FileSystem is read
                        // first, a null value leaves filesystem empty and the catch below treats
                        // the volume as NTFS. A null DriveLetter reads as empty, which makes the
                        // volume a mount candidate, and the label is still read.
                        filesystem = volume["FileSystem"].ToString();
                        driveLetter = Convert.ToString(volume["DriveLetter"]);
                        label = volume["Label"].ToString();
                        Logger.WriteLogLine(string.Format("{0}", volume.ToString()));
                        Logger.WriteLogLine(string.Format("{0}:{1}:{2}", volume["DriveLetter"], volume["FileSystem"].ToString(), (uint)volume["DriveType"]));
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLogLine(string.Format("Exception - {0}", volume.ToString()));
                        // no Filesystem, assume not mount point. Attach this this disk.
                        if (filesystem.Length == 0)
                        {
                            filesystem = "NTFS";
                        }
                    }
                    // A candidate is an NTFS volume (or one whose file system could not be read)
                    // that has no drive letter and is not labelled Recovery in any letter case.
                    if (string.Equals(filesystem, "NTFS") && string.Equals(label, "Recovery", StringComparison.OrdinalIgnoreCase) == false && driveLetter.Length == 0)
                    {
                        Logger.WriteLogLine(string.Format("Volume [{0}] is not mount drive and check for disk number", volume.ToString()));
                        try
                        {
                            // Assigned non-existing character.
                            // Make sure Disk number..
                            driveLetter = "";
                            // Letters are tried from B to Z, and the first one missing from
                            // allocateVolumes is used. With allocateVolumes = "C:D:", B: is tried
                            // first and chosen.
                            bool bLetterAssigned = false;
                            // Find available mount point character. 
                            for (char c = 'B'; c <= 'Z'; c++)
                            {
                                driveLetter = c.ToString() + ":";
                                if (allocateVolumes.IndexOf(driveLetter) == -1)
                                {
                                    // try-catch mount volume just in case. 
                                    try
                                    {
                                        string testVolume = volume.ToString();
                                        // A volume whose object path is shorter than 53 characters
                                        // makes every letter skip through continue, so
                                        // bLetterAssigned stays false.
                                        if (testVolume.Length < 53) continue; // not mount point candidate
                                        // ...\root\cimv2:Win32_Volume.DeviceID="\\\\?\\Volume{GUID}\\"
                                        testVolume = testVolume.Substring(testVolume.Length - 53);
                                        testVolume = testVolume.Substring(0, testVolume.Length - 1);
                                        testVolume = testVolume.Replace(@"\\", @"\");
                                        Logger.WriteLogLine(string.Format("mountvol {0} {1}", driveLetter, testVolume));
                                        ManagementPath path = new ManagementPath("Win32_Process");
                                        ManagementClass mc = new ManagementClass(gVars.m_RootScope, path, null);
                                        ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                                        // The command is mountvol X: \\?\Volume{GUID}\. The Create
                                        // ReturnValue is not checked, so the letter is recorded as
                                        // used as soon as the process is started.
                                        inParams["CommandLine"] = string.Format("mountvol {0} {1}", driveLetter, testVolume);
                                        mc.InvokeMethod("Create", inParams, null);
                                        allocateVolumes += driveLetter;
                                        bLetterAssigned = true;
                                        break;
                                    }
                                    catch (Exception exloop)
                                    {
                                        Logger.WriteLogLine(string.Format("Drive Letter [{0}] is not mountable", driveLetter));
                                    }
                                }
                            }
                            // A volume that got no letter (its path is too short, or no letter is
                            // free) has nothing to check or remove.
                            if (!bLetterAssigned)
                                continue;
                            // Check with this if there is still a mount point assigned
                            string strFindQuery = string.Format("Select * from Win32_LogicalDisk where DeviceID=\"{0}\"", driveLetter);
                            Logger.WriteLogLine(strFindQuery);
                            // The new letter is looked up as a Win32_LogicalDisk. If none exists,
                            // the letter is removed with mountvol X: /D but stays in
                            // allocateVolumes, so later volumes in this call skip it.
                            ManagementObjectSearcher searcherFinder = new ManagementObjectSearcher(gVars.m_RootScope, new ObjectQuery(strFindQuery));
                            ManagementObjectCollection logicalDisks = searcherFinder.Get();
                            Logger.WriteLogLine(string.Format("{0} Win32_LogicalDisk were found", logicalDisks.Count));
                            if (logicalDisks.Count == 0)
                            {
                                Logger.WriteLogLine("No Win32_LogicalDisk foudn, remove mount point letter");
                                // remove mount point
                                ManagementPath path = new ManagementPath("Win32_Process");
                                ManagementClass mc = new ManagementClass(gVars.m_RootScope, path, null);
                                ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                                inParams["CommandLine"] = string.Format("mountvol {0} /D", driveLetter);
                                mc.InvokeMethod("Create", inParams, null);
                            }
                            else
                            {
                                // Check if Win32_LogicalDisk is for the right disk number.
                                foreach (ManagementObject disk in logicalDisks)
                                {
                                    try
                                    {
                                        Logger.WriteLogLine(disk.ToString());
                                        // Only the first related Win32_DiskPartition decides which
                                        // disk the logical disk lies on.
                                        ManagementObjectCollection partitions = disk.GetRelated("Win32_DiskPartition");
                                        ManagementObject partition = null;
                                        foreach (ManagementObject p in partitions)
                                        {
                                            partition = p;
                                            break;
                                        }
                                        if (partition == null)
                                        {
                                            Logger.WriteLogLine("Cannot confirm target disk, remove mount point letter");
                                            // Disk to find Partition Not Found. Remove.
                                            // remove mount point
                                            ManagementPath path = new ManagementPath("Win32_Process");
                                            ManagementClass mc = new ManagementClass(gVars.m_RootScope, path, null);
                                            ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                                            inParams["CommandLine"] = string.Format("mountvol {0} /D", driveLetter);
                                            mc.InvokeMethod("Create", inParams, null);
                                            // Drops the last "X:" pair, which is this volume's
                                            // letter because it was appended last, so the letter
                                            // can be offered to the next volume.
                                            allocateVolumes = allocateVolumes.Substring(0, allocateVolumes.Length - 2);
                                            continue;
                                        }
                                        // A matching disk index keeps the letter, and any other
                                        // index removes it, so only volumes on nDiskNum stay
                                        // mounted under new letters.
                                        if ((long)((uint)partition["DiskIndex"]) == nDiskNum)
                                        {
                                            // found target mount point, 
                                            Logger.WriteLogLine(string.Format("Volume was mounted at location {0}", driveLetter));
                                        }
                                        else
                                        {
                                            Logger.WriteLogLine("This is not the target disk, remove mount point letter");
                                            // remove mount point
                                            ManagementPath path = new ManagementPath("Win32_Process");
                                            ManagementClass mc = new ManagementClass(gVars.m_RootScope, path, null);
                                            ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                                            inParams["CommandLine"] = string.Format("mountvol {0} /D", driveLetter);
                                            mc.InvokeMethod("Create", inParams, null);
                                            allocateVolumes = allocateVolumes.Substring(0, allocateVolumes.Length - 2);
                                        }
                                        // The label is read again, this time from the logical
                                        // disk. If that read fails, label keeps the volume's
                                        // value, which already passed the Recovery check.
                                        try
                                        {
                                            label = disk["Label"].ToString();
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                        // A Recovery label found here removes the letter but does
                                        // not shorten allocateVolumes.
                                        if (string.Equals(label, "Recovery", StringComparison.OrdinalIgnoreCase))
                                        {
                                            Logger.WriteLogLine("This is a recovery volume, remove mount point letter");
                                            // remove mount point
                                            ManagementPath path = new ManagementPath("Win32_Process");
                                            ManagementClass mc = new ManagementClass(gVars.m_RootScope, path, null);
                                            ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                                            inParams["CommandLine"] = string.Format("mountvol {0} /D", driveLetter);
                                            mc.InvokeMethod("Create", inParams, null);
                                        }
                                        // Only the first logical disk handled without an exception
                                        // is checked.
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.WriteLogLine(string.Format("Failed with error: {0}", ex.Message));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLogLine(string.Format("Error: {0}", ex.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine(string.Format("Exception error: {0}", ex.Message));
                }

            }
            Logger.WriteLogLine("End MountAndCheckVolumesDiskInfo");
            // This wait applies on every call, after all mountvol processes have been started.
            System.Threading.Thread.Sleep(10000); // Hopefully it's enough time
        }

        /// <summary>
        /// Blocks the calling thread for nMins minutes in 250 ms steps, four per second. For nMins
        /// = 2 the loop runs 2*60*4 = 480 times, 120 seconds in all. Zero returns at once after the
        /// two log lines.
        /// </summary>
        static void DebugWaitMinutes(uint nMins)
        {
            Logger.WriteLogLine(string.Format("Debug: waiting {0} minutes", nMins));
            for (int i = 0; i < nMins * 60 * 4; i++)
            {
                System.Threading.Thread.Sleep(250);
            }
            Logger.WriteLogLine("Finished waiting");
        }

        /// <summary>
        /// Creates a share when bShare is true and otherwise deletes the share named strShareName.
        /// Creation uses its own scope from GetManageObjectAndScope and calls Win32_Share.Create
        /// with a security descriptor holding one ACE, for either Everyone or local Administrators.
        /// Deletion instead goes through FindNetworkShare and the shared session.
        /// </summary>
        public static int SetNetworkShare(bool bShare, bool bEveryone, string strFolderPath, string strShareName, int type,
            uint? maximumAllowed, string description, string password, string strTargetMachine, string strDomain, string strUserName, string strPassword)
        {
            Logger.WriteLogLine("Enter SetNetworkShare");
            GlobalVars gVars = new GlobalVars();
            // SplitAuthInfo rewrites strUserName and strDomain in place. The rewritten values are
            // also what the delete branch passes on to FindNetworkShare.
            SplitAuthInfo(ref strUserName, ref strDomain);
            int nRetVal = GetManageObjectAndScope(strTargetMachine, strDomain, strUserName, strPassword, ref gVars, false);
            ManagementClass mc = new ManagementClass(gVars.m_RootScope, new ManagementPath("Win32_Share"), null);
            // Reference :https://msdn.microsoft.com/en-us/library/aa389393(v=vs.85).aspx
            ManagementBaseObject inParams = null;
            if (bShare)
            {
                Logger.WriteLogLine("create share " + strFolderPath);
                inParams = mc.GetMethodParameters("Create");
                inParams["Path"] = strFolderPath;
                inParams["Name"] = strShareName;
                // The int argument is cast to uint because Win32_Share.Create takes Type as an
                // unsigned integer.
                inParams["Type"] = (uint)type;
                inParams["Description"] = description;

                SecurityIdentifier sid = null;
                if (bEveryone)
                {
                    // Everyone
                    sid = new SecurityIdentifier("S-1-1-0");
                }
                else
                {
                    // Default. Only Local Administrators Group Members
                    sid = new SecurityIdentifier("S-1-5-32-544");
                }

                // The SID is passed in binary form because Win32_Trustee.SID is a byte array. The
                // trustee, ACE and descriptor below are bound to the default local namespace, not
                // gVars.m_RootScope, and serve only as values carried inside the Access parameter.
                byte[] binaryForm = new byte[sid.BinaryLength];
                sid.GetBinaryForm(binaryForm, 0);

                //Create Trustee for ACE
                ManagementClass trustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
                trustee["SID"] = binaryForm;


                //Create ACE for Security Descriptor 
                ManagementClass ace = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                ace["AccessMask"] = 2032127;
                ace["AceFlags"] = 3;
                ace["AceType"] = 0;
                ace["Trustee"] = trustee;

                //Create Security Descriptor
                ManagementClass securityDescriptor = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                securityDescriptor["ControlFlags"] = 4; //SE_DACL_PRESENT 
                // The DACL holds a single ACE, so the chosen group is the only trustee named in
                // the share's permissions.
                securityDescriptor["DACL"] = new object[] { ace };

                // MaximumAllowed is set only when a value is given. Otherwise the parameter is
                // left unset.
                if (maximumAllowed != null)
                {
                    inParams["MaximumAllowed"] = maximumAllowed;
                }
                inParams["Access"] = securityDescriptor;
                // Win32_Share.Create returns 0 on success. Any other code is logged and returned
                // as is.
                nRetVal = Convert.ToInt32(mc.InvokeMethod("Create", inParams, null).Properties["ReturnValue"].Value.ToString());
                if (nRetVal != 0)
                {
                    Logger.WriteLogLine(string.Format("Create share ReturnValue: {0}", nRetVal));
                }
                return nRetVal;
            }
            else
            {
                ManagementObject share = FindNetworkShare(strShareName, strTargetMachine, strDomain, strUserName, strPassword);
                if (share != null)
                {
                    // The Delete result becomes the method result. When FindNetworkShare finds
                    // nothing, or cannot open its session, the method returns -555.
                    return Convert.ToInt32(share.InvokeMethod("Delete", new object[0]));
                }
                Logger.WriteLogLine("End SetNetworkShare");
                return -555;
            }
        }

        /// <summary>
        /// Gathers host facts for strTargetMachine: computer name, model, vendor, domain, logical
        /// CPU count, memory, OS caption and version, hypervisor presence, the session's wmiType,
        /// virtual switch names, and volumes with free space. Every out value is given an empty
        /// default first, so early returns and failed reads leave "", false or 0. Each property is
        /// read in its own try, so one missing value does not stop the others.
        /// </summary>
        public static int GetSystemInformation(string strTargetMachine, string strDomain, string strUserName, string strPassword, out string strName, out string strModel, out string strManufacture, out string strDomainName, out string strSystemFamily,
        out string strPhysicalMemory, out string strCPUCount, out bool bIsHypervisor, out int wmiHyperVersion, out string strOsVersion, out List<string> lstNetWorkSwitch, out List<string> lstVolumes)
        {
            Logger.WriteLogLine("Start HypOperations::GetSystemInformation");
            int nRetVal = 0;

            List<string> netWorkSwitch = new List<string>();
            List<string> volumes = new List<string>();
            lstVolumes = volumes;
            lstNetWorkSwitch = netWorkSwitch;

            strSystemFamily = "";
            strName = "";
            strModel = "";
            strManufacture = "";
            bIsHypervisor = false;
            strDomainName = "";
            strCPUCount = "";
            strPhysicalMemory = "";
            strOsVersion = "";
            wmiHyperVersion = 0;


            // bWriteLog is switched on only around the session setup and turned off right after
            // it.
            bWriteLog = true;
            nRetVal = SessionManager.BeginNewSession(
                            strTargetMachine,
                            strDomain,
                            strUserName,
                            strPassword,
                            true,
                            false);
            bWriteLog = false;
            if (nRetVal > 0)
            {
                if (ErrorCodes.ErrorGetHypervApi == nRetVal)
                {
                    return ErrorCodes.ErrorConnection;
                }
                else
                {
                    if (ErrorCodes.ErrorSessionAlreadyExists == nRetVal)
                    {
                        // Session is initiated. Ignore the ICA staging location error here. 
                        nRetVal = 0;
                    }
                    else
                        return nRetVal;
                }
            }
            GlobalVars gVars = SessionManager.FindSession(strTargetMachine);
            if (gVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }

            Logger.WriteLogLine("GetEthernetSwitchs");
            try
            {
                // A failure while enumerating switches keeps the names read so far and lets the
                // rest of the method run.
                foreach (ManagementObject mobj in GetEthernetSwitchs(gVars))
                {
                    netWorkSwitch.Add(mobj["ElementName"].ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine("No Switches could be found");
                Logger.WriteLogLine(ex.Message);
            }
            // When Win32_ComputerSystem cannot be read, Win32_Processor is used in its place, and
            // any property it lacks fails its own read below. If both objects are null, every read
            // throws and is caught, so the defaults stay.
            ManagementObject moComputerSystem = Utility.GetServiceObject(gVars.m_RootScope, "Win32_ComputerSystem", false);
            if (moComputerSystem == null){
                Logger.WriteLogLine("moComputerSystem is null, querying other object for information");
                moComputerSystem = Utility.GetServiceObject(gVars.m_RootScope, "Win32_Processor", false);
            }
            ManagementObject moOperatingSystem = Utility.GetServiceObject(gVars.m_RootScope, "Win32_OperatingSystem", false);
            if (moOperatingSystem == null)
                Logger.WriteLogLine("moOperatinSystem = null");

            string strQuery = "";
            try
            {
                try
                {
                    strName = moComputerSystem["Name"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("ComputerSystem null");
                }

                try
                {
                    strModel = moComputerSystem["Model"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("Model null");
                }
                try
                {
                    strManufacture = moComputerSystem["Manufacturer"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("Manufacturer null");
                }
                try
                {
                    // For wmiSystemClassV1 sessions the host counts as a hypervisor without
                    // reading HypervisorPresent.
                    if (wmiSystemClassV1 == gVars.wmiType)
                    {
                        bIsHypervisor = true;
                    }
                    else
                    {
                        bIsHypervisor = (bool)moComputerSystem["HypervisorPresent"];
                    }

                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("HypervisorPresent null");
                }
                try
                {
                    strDomainName = moComputerSystem["Domain"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("Domain null");
                }
                try
                {
                    strCPUCount = moComputerSystem["NumberOfLogicalProcessors"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("NumberOfLogicalProcessors null");
                }
                try
                {
                    strPhysicalMemory = moComputerSystem["TotalPhysicalMemory"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("TotalPhysicalMemory null, trying to acquire information from another source Win32_PhysicalMemory");
                    // As a fallback, memory is the sum of Capacity over the Win32_PhysicalMemory
                    // modules, so two modules of 8589934592 bytes give "17179869184". Any failed
                    // read leaves strPhysicalMemory empty rather than holding a partial sum.
                    ManagementObjectCollection moMemoryCollection = Utility.GetServiceObjects(gVars.m_RootScope, "Win32_PhysicalMemory");
                    ulong totalMemory = 0;
                    try
                    {
                        foreach (ManagementObject moMemory in moMemoryCollection)
                        {
                            totalMemory += (ulong)moMemory["Capacity"];
                            Logger.WriteLogLine(string.Format("Memory in slot {0}", (ulong)moMemory["Capacity"]));
                        }
                        strPhysicalMemory = string.Format("{0}", totalMemory);
                    }
                    catch (Exception ex1)
                    {
                        Logger.WriteLogLine("TotalPhysicalMemory Capacity null");
                    }
                }
                try
                {
                    strSystemFamily = moOperatingSystem["Caption"].ToString();
                    Logger.WriteLogLine(string.Format("Detected System Family{0}", strSystemFamily));
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("Caption null");
                }
                try
                {
                    moOperatingSystem["OSLanguage"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("OSLanguage null");
                }
                try
                {
                    moOperatingSystem["OSArchitecture"].ToString();
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("OSArchitecture null");
                }

                try
                {
                    // Version and build are joined as Version[BuildNumber], so "a.b.c" and "n"
                    // give "a.b.c[n]".
                    strOsVersion = moOperatingSystem["Version"].ToString() + string.Format("[{0}]", moOperatingSystem["BuildNumber"].ToString());
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("Version null");
                }

                try
                {
                    Logger.WriteLogLine("query Win32_Volume");
                    strQuery = "select * from Win32_Volume";
                    ManagementObjectSearcher volumeSearcher = new ManagementObjectSearcher(gVars.m_RootScope, new ObjectQuery(strQuery));
                    foreach (ManagementObject mobj in volumeSearcher.Get())
                    {
                        // A volume with no file system reads as empty and is not listed.
                        string strFileSystem = Convert.ToString(mobj["FileSystem"]);
                        Logger.WriteLogLine(strFileSystem);
                        // CSVFS volumes are listed by their Name. The DriveType and FreeSpace
                        // casts in this branch sit outside the inner try, so an exception here
                        // ends the whole volume scan through the outer catch.
                        if (strFileSystem == "CSVFS")
                        {
                            uint uiDriveType = (uint)mobj["DriveType"];
                            ulong freeSpace = (ulong)mobj["FreeSpace"];
                            // Only drive types 2, 3 and 4 with free space above zero are listed,
                            // each as "Name(FreeSpace)".
                            if (uiDriveType == 2 ||
                                uiDriveType == 3 ||
                                uiDriveType == 4)
                            {
                                if (freeSpace > 0)
                                {
                                    string names = mobj["Name"].ToString();
                                    string space = mobj["FreeSpace"].ToString();
                                    Logger.WriteLogLine(string.Format("{0}({1})", names, space));
                                    volumes.Add(string.Format("{0}({1})", names, space));
                                }
                            }

                        }
                        try
                        { 
                            // Any volume of those drive types that has a drive letter and free
                            // space above zero is also listed as "X:(FreeSpace)", for example
                            // "C:(1073741824)". A CSVFS volume that has a letter therefore appears
                            // twice.
                            if (mobj["DriveLetter"] != null && mobj["FreeSpace"] != null && mobj["DriveType"] != null)
                            {
                                uint uiDriveType = (uint)mobj["DriveType"];
                                ulong freeSpace = (ulong)mobj["FreeSpace"];
                                if (uiDriveType == 2 ||
                                    uiDriveType == 3 ||
                                    uiDriveType == 4)
                                {
                                    if (freeSpace > 0)
                                    {
                                        string driveLetter = mobj["DriveLetter"].ToString();
                                        string space = mobj["FreeSpace"].ToString();
                                        volumes.Add(string.Format("{0}({1})", driveLetter, space));
                                    }
                                }

                            }
                        }
                        catch(Exception iex)
                        {
                            Logger.WriteLogLine("EXCEPTION : HypOperations::GetSystemInformation:DriveLetter");
                            Logger.WriteLogLine(iex.Message);
                        }
                    }
                }
                catch (Exception iex)
                {
                    Logger.WriteLogLine("EXCEPTION : HypOperations::GetSystemInformation:Win32_Volume");
                    Logger.WriteLogLine(iex.Message);
                }
                Logger.WriteLogLine(string.Format("total volumes found : {0}", volumes.Count) );
                lstVolumes = volumes;
                // wmiHyperVersion is copied from the session's wmiType.
                wmiHyperVersion = gVars.wmiType;

            }
            catch (Exception ex)
            {
                Logger.WriteLogLine("EXCEPTION : HypOperations::GetSystemInformation");
                Logger.WriteLogLine(ex.Message);
                // Only an exception outside the per-property tries reaches this catch. It makes
                // the result ErrorGeneralException while keeping the out values read so far.
                nRetVal = ErrorCodes.ErrorGeneralException;
            }
            Logger.WriteLogLine("End HypOperations::GetSystemInformation");
            return nRetVal;
        }

        /// <summary>
        /// Returns the virtual switches from the session's m_MngScope, querying Msvm_VirtualSwitch
        /// for wmiSystemClassV1 sessions and Msvm_VirtualEthernetSwitch otherwise.
        /// </summary>
        static ManagementObjectCollection GetEthernetSwitchs(GlobalVars gbVars)
        {
            string strQuery = "";
            strQuery = "select * from Msvm_VirtualEthernetSwitch";
            if (wmiSystemClassV1 == gbVars.wmiType)
            {
                strQuery = "select * from Msvm_VirtualSwitch";
            }
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(gbVars.m_MngScope, new ObjectQuery(strQuery));
            return searcher.Get();
        }

        /// <summary>
        /// Connects gbVars.m_CimV2Scope to root\cimv2 on the target and sets wmiType to 2. It
        /// returns 0 at once when gbVars.objectInitiated is already true, and ErrorConnectRootScope
        /// when Connect throws.
        /// </summary>
        public static int GetManageObjectAndScopeNonHypv(string strTargetMachine, string strDomain, string strUserName, string strPassword, ref GlobalVars gbVars)
        {
            Logger.WriteLogLine("GetManageObjectAndScope");
            SplitAuthInfo(ref strUserName, ref strDomain);
            // An empty name and "localhost", which is cleared below, are local.
            bool fIsLocal = strTargetMachine.Length == 0 || strTargetMachine == "localhost";
            string strCimv2 = @"root\virtualization\cimv2";
            ConnectionOptions oConn = new ConnectionOptions();

            // Credentials are cleared for "localhost" because local WMI connections run under the
            // caller's identity. Only the local copies of the arguments change.
            if (strTargetMachine == "localhost")
            {
                //Set values for  whatif it's  local machine
                strTargetMachine = "";
                strDomain = "";
                strUserName = "";
                strPassword = "";
            }

            if (gbVars.objectInitiated)
                return 0;

            if (fIsLocal)
            {
                // Local connections use null options and the machine name ".", which gives
                // \\.\root\cimv2.
                oConn = null;
                strTargetMachine = ".";
                Logger.WriteLogLine("Is local connection");
            }
            else
            {
                oConn.Username = strUserName;
                oConn.Password = strPassword;
                oConn.Impersonation = ImpersonationLevel.Impersonate;
                // Remote connections authenticate as the given user with impersonation and packet
                // privacy. The authority names the domain, so domain EXAMPLE gives
                // NTLMDOMAIN:EXAMPLE.
                oConn.Authentication = AuthenticationLevel.PacketPrivacy;
                oConn.EnablePrivileges = true;
                oConn.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);
            }

             // This path replaces the virtualization namespace set above, for example
             // \\host1\root\cimv2 for a remote machine named host1.
             strCimv2 = string.Format(@"\\{0}\{1}", strTargetMachine, @"root\cimv2");

            // Make sure Cimv2 is connected. Only used for updating session state
            try
            {
                gbVars.m_CimV2Scope = new ManagementScope(strCimv2, oConn);
                gbVars.m_CimV2Scope.Connect();
                // wmiType is set only after a successful Connect. m_RootScope and objectInitiated
                // are left as they were.
                gbVars.wmiType = 2;
            }
            catch (Exception ex2)
            {
                Logger.WriteLogLine("1st failed to connect to [" + strCimv2 + "]");
                Logger.WriteLogLine("1st details..." + ex2.Message);
                return ErrorCodes.ErrorConnectRootScope;
            }
            return 0;
        }

    }
}
