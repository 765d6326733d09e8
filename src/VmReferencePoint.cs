/*
 * Plain data holder for one VM reference point: its type and consistency level as integers, its
 * name and identifiers, and lists of disk and change-tracking identifiers, which stay null unless
 * assigned.
 */
using System.Management;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;


public struct VmReferencePoint
{
    public int nReferencePointType;
    public int nConsistencyLevel;
    public string strElementName;
    public string srtInstanceID;
    public string strVirtualSystemIdentifier;
    public List<string> lstVirtualDiskIdentifiers;
    public List<string> ResilientChangeTrackingIdentifiers;
}
