/*
 * Plain data holders for a guest VM's details, its checkpoints, its virtual disks and volume
 * mounts. Memory, CPU, size and date values are kept as strings rather than numbers. The list
 * fields are null in a default-constructed struct until a list is assigned.
 */
using System;
using System.Collections.Generic;


public struct VmGuestInfo
{
    public string strGuestName;
    public string strGuestUUID;
    public string strGuestNotes;
    /// <summary>
    /// One entry for each MAC address; null until assigned.
    /// </summary>
    public List<string> lstMacAddress;
    public string strGuestOsName;
    public string strFullyQualifiedDomainName;
    public string strNetworkAddressIPv4;
    public string strNetworkAddressIPv6;
    public string strGuestOSVersion;
    public string strMemLimit;
    public string strMemWeight;
    public string strMemVirtualQuantity;
    public string strMemTargetMemoryBuffer;
    public string strMemDynamicMemoryEnabled; 
    public string strCpuVirtualQuantity;
    public string strCpuReservation;
    public string strCpuLimit;
    public string strCpuWeight;
    public string strCpuSocketCount;
    public string strCpuThreadsEnabled;
    public string strVmGeneration;
}



public struct VmCheckPointData
{
    public string strCheckpointName;
    public string strCheckpointID;
    public string strCheckpointDate;
    /// <summary>
    /// The disks that belong to this checkpoint, each held as a VmDiskInfo.
    /// </summary>
    public List<VmDiskInfo> lstSnapshotVirtualDisk;


}

public struct VmDiskInfo
{
    public string strInstanceUUID;
    public string strVirtualDisk;
    public string strDiskSize;
}



public struct VolumeMountInfo
{
    public string strMountPoint;   // like C:  D:
    /// <summary>
    /// Disk and partition numbers are unsigned.
    /// </summary>
    public UInt32 nDiskNum;
    public UInt32 nPartNum;
};
