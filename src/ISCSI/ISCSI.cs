/*
 * Plain data holders for an iSCSI target portal (address, port as a string, initiator instance)
 * and for a target node with its connected flag.
 */
using System.Management;

namespace ISCSI
{
    public struct CS_PORTAL_ITEM
    {
        public string strTargetPortalAddress;
        public string strTargetPortalPortNumber;
        public string strInitiatorInstanceName; 
    }

    public struct CS_TARGET_ITEM
    {
        public string strNodeAddress;
        public bool   bisConnected;
    }
}
