// Stand-in, not part of the product: the host's iSCSI initiator. The host file lists the targets
// that the network offers (MSFT_iSCSITarget with the portal address that offers them and the disk
// numbers of their LUNs); adding a portal discovers them, connecting logs in.
using System.Linq;

namespace System.Management
{
    internal static partial class HostMethods
    {
        const string Portal = "MSFT_iSCSITargetPortal", Target = "MSFT_iSCSITarget", PortalOfTarget = "MSFT_iSCSITargetToiSCSITargetPortal";

        /// <summary>Ties each offered target of the portal's address to the portal.</summary>
        static void Discover(CimNamespace ns, CimInstance portal)
        {
            foreach (var target in ns.OfClass(Target).Where(t => string.Equals((string)t["TargetPortalAddress"], (string)portal["TargetPortalAddress"], StringComparison.OrdinalIgnoreCase)))
            {
                target["IsDiscovered"] = true;
                if (!ns.Related(portal, Target, PortalOfTarget, null, null).Contains(target))
                    ns.Associate(PortalOfTarget, "iSCSITarget", target, "iSCSITargetPortal", portal);
            }
        }

        static void RegisterIscsi()
        {
            const string portalParams = "InitiatorInstanceName,InitiatorPortalAddress,TargetPortalAddress,TargetPortalPortNumber:uint16";
            // The authentication type and CHAP values are declared but never read, so discovery
            // succeeds with any of them. Windows uses them to authenticate to the portal.
            Reg(Portal, "New", portalParams + ",AuthenticationType,ChapUsername,ChapSecret", "CreatedTargetPortal:object", c =>
            {
                if (string.IsNullOrEmpty(c.InString("TargetPortalAddress"))) return InvalidParameter;
                var portal = c.Ns.OfClass(Portal).FirstOrDefault(p => string.Equals((string)p["TargetPortalAddress"], c.InString("TargetPortalAddress"), StringComparison.OrdinalIgnoreCase))
                    ?? New(c.Ns, Portal, ("InitiatorInstanceName", c.InString("InitiatorInstanceName") ?? "", true), ("InitiatorPortalAddress", c.InString("InitiatorPortalAddress") ?? "", true),
                        ("TargetPortalAddress", c.InString("TargetPortalAddress"), true), ("TargetPortalPortNumber", Convert.ToUInt16(c.In["TargetPortalPortNumber"] ?? (ushort)3260), true));
                Discover(c.Ns, portal);
                c.Out["CreatedTargetPortal"] = portal.Clone();
                return 0;
            });
            Reg(Portal, "Update", portalParams, "", c => { Discover(c.Ns, c.Target); return 0; });
            Reg(Portal, "Remove", portalParams, "", c =>
            {
                foreach (var target in c.Ns.Related(c.Target, Target, PortalOfTarget, null, null).ToList()) target["IsDiscovered"] = false;
                c.Ns.Remove(c.Target);
                return 0;
            });
            // AuthenticationType, ChapUsername, ChapSecret and IsPersistent are declared but never
            // read, so any credentials log in and nothing is kept across restarts. Windows
            // authenticates with them and, with IsPersistent, logs in again at startup.
            Reg(Target, "Connect", "NodeAddress,TargetPortalAddress,TargetPortalPortNumber:uint16,InitiatorPortalAddress,AuthenticationType,ChapUsername,ChapSecret,IsPersistent:boolean",
                "CreatediSCSISession:object", c =>
            {
                var wmi = c.Ns.Machine.Ns("root\\WMI");
                if (!Equals(c.Target["IsDiscovered"], true) || wmi == null) return InvalidParameter;
                if (Equals(c.Target["IsConnected"], true)) return 0;
                c.Target["IsConnected"] = true;
                var devices = ((uint[])c.Target["LunDeviceNumbers"] ?? new uint[0]).Select((number, lun) =>
                {
                    var device = new CimInstance("MSIscsiInitiator_DeviceOnSession");
                    device["LegacyName"] = "\\\\.\\PhysicalDrive" + number;
                    device["DeviceNumber"] = number;
                    device["ScsiLun"] = (byte)lun;
                    device["TargetName"] = c.Target["NodeAddress"];
                    New(c.Ns, "MSFT_Disk", ("ObjectId", "{1}\\\\" + c.Ns.Machine.Name + "\\iSCSI\\" + c.Target["NodeAddress"] + "\\" + lun, true), ("Number", number, false),
                        ("FriendlyName", "iSCSI LUN " + lun, false), ("BusType", (ushort)6, false), ("IsOffline", false, false), ("IsReadOnly", false, false),
                        ("PartitionStyle", (ushort)0, false), ("Location", c.Target["NodeAddress"], false));
                    return device;
                }).ToArray();
                var session = New(wmi, "MSIscsiInitiator_SessionClass", ("SessionId", "ffffe0000" + NewGuid().Substring(0, 8) + "-4000013700000002", true),
                    ("TargetName", c.Target["NodeAddress"], false), ("InitiatorName", "iqn.1991-05.com.microsoft:" + c.Ns.Machine.Name.ToLowerInvariant(), false),
                    ("ConnectionCount", (uint)1, false));
                session.Props.Add(new CimProp { Name = "Devices", Type = "object", IsArray = true, Value = devices });
                return 0;
            });
            Reg("MSIscsiInitiator_SessionClass", "Logout", "", "", c =>
            {
                var storage = c.Ns.Machine.Ns("root\\Microsoft\\Windows\\Storage");
                var target = storage.OfClass(Target).FirstOrDefault(t => (string)t["NodeAddress"] == (string)c.Target["TargetName"]);
                if (target != null) target["IsConnected"] = false;
                foreach (var disk in storage.OfClass("MSFT_Disk").Where(d => Equals(d["Location"], c.Target["TargetName"])).ToList()) storage.Remove(disk);
                c.Ns.Remove(c.Target);
                return 0;
            });
        }
    }
}
