/*
 * Drives the Windows iSCSI initiator of a local or remote machine through WMI. Each public entry
 * point in iScsiOperator creates an MsiSCSIInitiator, which first calls
 * SessionManager.BeginNewSession. That call opens a root\Microsoft\Windows\Storage scope and a
 * root\WMI scope for the machine and caches them in a static list keyed by machine name;
 * FindSession then reconnects and returns the cached pair. Portals and targets are read and
 * changed through MSFT_iSCSITargetPortal and MSFT_iSCSITarget in the Storage scope, while login
 * sessions and their devices come from MSIscsiInitiator_SessionClass in root\WMI. Results are
 * integer codes, 0 on success, with lists handed back through out parameters.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;
using System.IO.Compression;
using Hypvmng;


namespace ISCSI
{
    /// <summary>
    /// Connection state for one machine: the Storage and root\WMI scopes, plus nSessionId, which
    /// holds the machine name used as the lookup key.
    /// </summary>
    public class GlobalVars
    {
        public bool objectInitiated;
        public ManagementScope m_storageScope;
        public ManagementScope m_storageWmi;
	public string nSessionId;
	public int wmiType;

	private void CleanUp()
	{
	    GC.Collect();
	}



    }

    public class SessionManager
    {
        /// <summary>
        /// Holds one entry per machine name. Entries are added only after both scopes connect and
        /// are never removed, so a later call for the same machine reuses the first call's
        /// credentials. Names compare ignoring case, but "", "localhost" and "." are distinct keys.
        /// </summary>
        static List<GlobalVars> GVSession = new List<GlobalVars>();
	/// <summary>
	/// Returns 0 when a new session is created, ErrorSessionAlreadyExists when one already exists
	/// for this machine, or the connect result. Callers treat ErrorSessionAlreadyExists as success.
	/// </summary>
	public static int BeginNewSession(string strTargetMachine, string strDomain, string strUsername, string strPassword)
	{
	Logger.WriteLogLine("BeginNewSession Start");
	    GlobalVars gbVars = FindSession(strTargetMachine);

	    // An existing session, even one opened with other credentials, makes this return
	    // ErrorSessionAlreadyExists without connecting again.
	    if (gbVars != null)
	    {
		Logger.WriteLogLine("Session already exists");
		return ErrorCodes.ErrorSessionAlreadyExists;
	    }

	    int nRet = 0;

        MsiSCSIInitiator.SplitAuthInfo(ref strUsername, ref strDomain);

	    gbVars = new GlobalVars();
	    nRet = MsiSCSIInitiator.GetManageObjectAndScope(strTargetMachine, strDomain, strUsername, strPassword, ref gbVars);

	    if (nRet > 0)
	    {
		Logger.WriteLogLine("Cannot create new session, aborting connection");
		return nRet;
	    }

	    // The machine name as passed in becomes the key, not the "." or empty form used for the
	    // connection itself.
	    gbVars.nSessionId = strTargetMachine;
	    // A failed connection is never stored, so the next call for that machine tries to connect
	    // again.
	    GVSession.Add(gbVars);

        Logger.WriteLogLine(string.Format("Added new session ID:{0}", strTargetMachine));
	    return 0;
	}

	public static GlobalVars FindSession(string strSessionId)
	{
	    foreach (GlobalVars gbVars in GVSession)
	    {
		if (string.Equals(strSessionId, gbVars.nSessionId, StringComparison.OrdinalIgnoreCase))
		{   
			// Connect is called on every lookup so that a cached session is re-established before
			// use. An exception from it is not caught here and reaches whoever called FindSession.
			if (gbVars.m_storageScope != null)
			{
				gbVars.m_storageScope.Connect();
			}
			if (gbVars.m_storageWmi != null)
			{
				gbVars.m_storageWmi.Connect();
			}
			return gbVars;
		}
	    }
	    return null;
	}
    }

    public class iScsiOperator
    {
        public static int IscsiAddTargetPortal(string strTargetMachine, string strDomain,  string strUserName, string strPassword, string strInitiatorname, string strIpAddress, ushort nPortNumber, bool bAddRemove)
        {
            // A fresh initiator is created per call and holds only m_strQuery, so the static
            // session list is the only state carried between calls.
            MsiSCSIInitiator initiator = new MsiSCSIInitiator();
            return initiator.AddTargetPortal(strTargetMachine, strDomain, strUserName,  strPassword, strInitiatorname, strIpAddress, nPortNumber, bAddRemove);
        }

        public static int IscsiGetPortalalList(string strTargetMachine, string strDomain,  string strUserName,  string strPassword, out List<CS_PORTAL_ITEM> lstPortals)
        {
            MsiSCSIInitiator initiator = new MsiSCSIInitiator();
            return initiator.GetPortalalList(strTargetMachine,  strDomain,  strUserName,  strPassword, out lstPortals);
        }

        public static int IscsiGetTargetsOnPortal(string strTargetMachine, string strDomain, string strUserName, string strPassword, string strPortalName, out List<CS_TARGET_ITEM> lstPortalTargets)
        {
            MsiSCSIInitiator initiator = new MsiSCSIInitiator();
            return initiator.GetTargetsOnPortal(strTargetMachine,  strDomain, strUserName, strPassword,strPortalName, out lstPortalTargets);
        }


        public static int IscsiConnectToTarget(out List<UInt32>nPhyDiskNums, bool bConnect, string strTargetMachine, string strDomain, string strUserName, string strPassword, string TargetPortalAddress,  string strTargetNodeAddress, UInt32 nPortalPortNumber)
        {
            MsiSCSIInitiator initiator = new MsiSCSIInitiator();
            return initiator.ConnectToTarget(out nPhyDiskNums,bConnect , strTargetMachine,  strDomain,  strUserName,  strPassword,  TargetPortalAddress, strTargetNodeAddress, nPortalPortNumber);
        }
    }

    public class MsiSCSIInitiator
    {
        /// <summary>
        /// The WQL text of the most recent query, overwritten by each method that searches.
        /// </summary>
        string m_strQuery;

        public MsiSCSIInitiator()
        {
        }

	public static void SplitAuthInfo(ref string strUserName, ref string strDomain)
	{
	    if (strUserName.IndexOf('\\')>0)
		{
			string[] sTmp;
			char[] sSeperators = {'\\'};

            sTmp = strUserName.Split(sSeperators);
            strDomain  = sTmp[0]; 
            strUserName = sTmp[1];
        }
	}


        //  an empty strTargetMachine or localhost means the local machine
	    public static int GetManageObjectAndScope(string strTargetMachine, string strDomain, string strUserName, string strPassword, ref GlobalVars gbVars)
	    {
		SplitAuthInfo(ref strUserName, ref strDomain);

        // bLocal is also set below for the exact, case-sensitive name "localhost", which clears
        // all credentials first.
        bool bLocal = strTargetMachine.Length == 0;
            
        int nRet = 0;

		string path;
		ConnectionOptions options = new ConnectionOptions();

        if (strTargetMachine== "localhost")
        {
            strTargetMachine = "";
            strDomain = "";
            strUserName = "";
            strPassword = "";
            bLocal = true;
        }

		// If objectInitiated is set, the scopes already in gbVars are kept and 0 is returned
		// without connecting.
		if (gbVars.objectInitiated)
		{
		    return 0;
		}
		else
		{
		    if (bLocal)
		    {
			options.Impersonation = ImpersonationLevel.Impersonate;
			options.Authentication = AuthenticationLevel.PacketPrivacy;
			options.EnablePrivileges = true;
            // A local connection uses "." as the machine in the namespace path and sends no user
            // name, password or authority.
            strTargetMachine = ".";
	    }
		    else
		    {
			options.Username = strUserName;
			options.Password = strPassword;
			options.Impersonation = ImpersonationLevel.Impersonate;
			options.Authentication = AuthenticationLevel.PacketPrivacy;
			options.EnablePrivileges = true;
            // Remote credentials are sent first with the NTLM domain authority; the later
            // fallbacks clear it.
            options.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);
		    }

		    // For machine "srv1" this builds \\srv1\root\Microsoft\Windows\Storage.
		    path = String.Format("\\\\{0}\\root\\Microsoft\\Windows\\Storage", strTargetMachine);

            // A scope that still fails after its retries makes the method return
            // ErrorGetHypervApi, so no broken session is kept.
            bool bConnected = false;

            try
            {
                gbVars.m_storageScope = new ManagementScope(path, options);
                gbVars.m_storageScope.Connect();
                bConnected = true;
            }
            catch (Exception )
            {
                bConnected = false;
            }

            path = String.Format("\\\\{0}\\root\\WMI", strTargetMachine);
            // The root\WMI connection has its own flag, so the fallbacks below retry the Storage
            // namespace when it failed, and root\WMI is retried after them.
            bool bWmiConnected = false;
            try
            {
                gbVars.m_storageWmi = new ManagementScope(path, options);
                gbVars.m_storageWmi.Connect();
                bWmiConnected = true;
            }
            catch (Exception )
            {
                bWmiConnected = false;
            }

            // This is the first fallback for the Storage scope. Locally it retries with null
            // options, which are the library defaults; remotely it retries with the same
            // NTLM-authority options.
            if (!bConnected)
            {
                try
                {
                    path = String.Format("\\\\{0}\\root\\Microsoft\\Windows\\Storage", strTargetMachine);
                    if (bLocal)
                        gbVars.m_storageScope = new ManagementScope(path, null);
                    else
                    {
                        gbVars.m_storageScope = new ManagementScope(path, options);
                        options.Authority = string.Format("NTLMDOMAIN:{0}", strDomain);
                    }
                    gbVars.m_storageScope.Connect();
                    bConnected = true;
                }
                catch (Exception )
                {
                    bConnected = false;
                }
            }

            // Second remote fallback: the Storage scope is tried with an empty authority. Clearing
            // the authority on the shared options object also carries into the root\WMI retry
            // below.
            if (!bConnected && !bLocal)
            {
                path = String.Format("\\\\{0}\\root\\Microsoft\\Windows\\Storage", strTargetMachine);
                options.Authority = "";
                try
                {
                    gbVars.m_storageScope = new ManagementScope(path, options);
                    gbVars.m_storageScope.Connect();
                    bConnected = true;
                }
                catch (Exception )
                {
                    bConnected = false;
                }
            }

            // Runs only if the empty-authority attempt just above also failed, and repeats it
            // unchanged.
            if (!bConnected && !bLocal)
            {
                path = String.Format("\\\\{0}\\root\\Microsoft\\Windows\\Storage", strTargetMachine);
                options.Authority = "";
                try
                {
                    gbVars.m_storageScope = new ManagementScope(path, options);
                    gbVars.m_storageScope.Connect();
                    bConnected = true;
                }
                catch (Exception )
                {
                    bConnected = false;
                }
            }

            // root\WMI is retried without the NTLM authority, as the Storage namespace is.
            if (!bWmiConnected && !bLocal)
            {
                // A local root\WMI failure gets no retry and goes straight to the error below.
                path = String.Format("\\\\{0}\\root\\WMI", strTargetMachine);
                options.Authority = "";
                try
                {
                    gbVars.m_storageWmi = new ManagementScope(path, options);
                    gbVars.m_storageWmi.Connect();
                    bWmiConnected = true;
                }
                catch (Exception )
                {
                    bWmiConnected = false;
                }
            }

            // Both scopes must be connected. Otherwise ErrorGetHypervApi is returned, and
            // BeginNewSession drops this gbVars instead of storing it.
            if (!bConnected || !bWmiConnected)
            {
                Logger.WriteLogLine("Cannot connect to the iSCSI namespaces of " + strTargetMachine);
                nRet = ErrorCodes.ErrorGetHypervApi;
            }
        };
        return nRet;
	}


        //initiatorname     is the iSCSI initiator name on your local computer
        //TargetPortalAddress   is the IP address or DNS name of the iSCSI target portal
        //TargetPortalPortNumber is the port number of the TCP connection with the target portal
        public int AddTargetPortal(string strTargetMachine, string strDomain, string strUserName, string strPassword, string strInitiatorname, string strIpAddress, ushort nPortNumber, bool bAddRemove)
        {
            Logger.WriteLogLine("Begin AddTargetPortal");
            int nRet = 0;

            // The session result is mapped: ErrorGetHypervApi becomes ErrorConnection,
            // ErrorSessionAlreadyExists counts as success, and any other positive code is returned
            // unchanged. GetPortalalList, GetTargetsOnPortal and ConnectToTarget open with the
            // same mapping.
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
            if (nRet > 0)
            {
		if (nRet == ErrorCodes.ErrorGetHypervApi)
		{
		    return ErrorCodes.ErrorConnection;
		}
		else if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
		{
		    nRet = 0;
		}
		else 
		    return nRet;
	    }

            // The session is looked up even after a new one is created, because BeginNewSession
            // returns only a code. This lookup also reconnects the scopes.
            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);

            if (gbVars == null)
            {
                return ErrorCodes.ErrorConnection;
            }

			if (bAddRemove)
			{
				Logger.WriteLogLine("Option Add Portal");
				// Adding calls the static New method of MSFT_iSCSITargetPortal in the Storage
				// scope with the initiator instance name, portal address and port.
				ManagementClass managementClass = new ManagementClass(gbVars.m_storageScope, new ManagementPath("MSFT_iSCSITargetPortal"), null);
				ManagementBaseObject inParams = managementClass.GetMethodParameters("New");
				inParams["InitiatorInstanceName"] = strInitiatorname;
				inParams["TargetPortalAddress"] = strIpAddress;
				inParams["TargetPortalPortNumber"] = nPortNumber;
				try
				{
					Logger.WriteLogLine(string.Format("New Portal Target,  InitiatorName {0}:IP Address {1}: Port {2} ", strInitiatorname,  strIpAddress,  nPortNumber));
					managementClass.InvokeMethod("New", inParams, null);
				}
				catch (Exception ex)
				{
					nRet = ErrorCodes.ErrorIscisiAddPortalItem;
					Logger.WriteLogLine(string.Format("Exception AddTargetPortal :{0}", ex.ToString()));
				}
				if (inParams != null)
				{
					inParams.Dispose();
				}
			}
			else
			{
				Logger.WriteLogLine("Option Remove Portal");
				// Removal finds the portal by address. When no portal matches, nothing is removed
				// and the method still returns 0.
				ManagementObject portal = GetOnePortalItem(gbVars, strIpAddress);
				if (portal !=null)
				{ 
					ManagementBaseObject outParams = portal.GetMethodParameters("Remove");
				
					// The Remove arguments are copied from the portal's own properties, so the
					// port and initiator used are the ones stored on the portal, not nPortNumber
					// or strInitiatorname.
					outParams["InitiatorInstanceName"] =portal["InitiatorInstanceName"];
					outParams["InitiatorPortalAddress"]=portal["InitiatorPortalAddress"];
					outParams["TargetPortalPortNumber"]=portal["TargetPortalPortNumber"];
					outParams["TargetPortalAddress"]= portal["TargetPortalAddress"];
					try
					{
						portal.InvokeMethod("Remove", outParams, null);
					}
					catch (Exception ex)
					{
                        nRet = ErrorCodes.ErrorIscisiRemovePortalItem;
                        Logger.WriteLogLine(string.Format("Exception Remove portal :{0}", ex.ToString()));
                    }
					portal.Dispose();
					outParams.Dispose();
				}
			}
            Logger.WriteLogLine("End AddTargetPortal");
            return nRet;
        }

		//----------------

		private ManagementObject GetOnePortalItem(GlobalVars gVars, string strPortalName)
        {
            // Scans every portal in the Storage scope and compares TargetPortalAddress ignoring
            // case. The loop does not stop at a match, so if several portals share the address,
            // the last one is returned.
            ManagementObject portal = null;
            m_strQuery = "SELECT * FROM MSFT_iSCSITargetPortal";
			try
			{
				ObjectQuery objQuery = new ObjectQuery(m_strQuery);
				ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(gVars.m_storageScope, objQuery);

				foreach (ManagementObject portalItem in objSearcher.Get())
				{
                    Logger.WriteLogLine(string.Format("Search for {0}- Found Portal:{1}",  strPortalName, portalItem["TargetPortalAddress"].ToString()));
                    if (string.Equals(strPortalName, portalItem["TargetPortalAddress"].ToString(), StringComparison.OrdinalIgnoreCase))
					{
						portal = portalItem;
						// Each matching portal is sent Update with its own address before being
						// returned; a failed Update is ignored.
						ManagementBaseObject inParams = portal.GetMethodParameters("Update");
						inParams["TargetPortalAddress"] = portal["TargetPortalAddress"];
						try
						{
							portal.InvokeMethod("Update", inParams, null);
						}
						catch (Exception)
						{
						}
					}
				}
			}
			catch (Exception ex)
			{
                // A failed query, or a portal whose address is null, ends the scan. It is logged,
                // and the match found so far, or null, is returned.
                Logger.WriteLogLine(string.Format("Exception GetOnePortalItem :{0}", ex.ToString()));
            }
			return portal;
		}

		public int GetPortalalList(string strTargetMachine, string strDomain, string strUserName, string strPassword,  out List<CS_PORTAL_ITEM> lstPortals)
		{
            List<CS_PORTAL_ITEM> tempListPortal = new List<CS_PORTAL_ITEM>();
			// The out list is assigned at once so every early return hands back an empty, non-null
			// list.
			lstPortals = tempListPortal;
            int nRet = 0;

            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
            if (nRet > 0)
            {
		if (nRet == ErrorCodes.ErrorGetHypervApi)
		{
		    return ErrorCodes.ErrorConnection;
		}
		else if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
		{
		    nRet = 0;
		}
		else 
		    return nRet;
	    }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
		return ErrorCodes.ErrorConnection;
            }

        m_strQuery = "SELECT * FROM MSFT_iSCSITargetPortal";
            try
            {
                ObjectQuery objQuery = new ObjectQuery(m_strQuery);
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(gbVars.m_storageScope, objQuery);

                ManagementObjectCollection objCollection = objSearcher.Get();

                if (objCollection != null)
                {
                    foreach (ManagementObject mo in objCollection)
                    {
                        CS_PORTAL_ITEM nextPortal = new CS_PORTAL_ITEM();
                        Logger.WriteLogLine(String.Format("Portal Address {0}:Port {1}.",mo["TargetPortalAddress"].ToString(), mo["TargetPortalPortNumber"].ToString()));
                        // A null property makes ToString throw, which ends the loop. The portals
                        // read before it stay in the list, and ErrorIscisiGetPortalList is
                        // returned.
                        nextPortal.strTargetPortalAddress = mo["TargetPortalAddress"].ToString();
                        nextPortal.strTargetPortalPortNumber = mo["TargetPortalPortNumber"].ToString(); 
                        nextPortal.strInitiatorInstanceName = mo["InitiatorInstanceName"].ToString();
                        tempListPortal.Add(nextPortal);
                    }

                }
            }
            catch (Exception ex)
            {
		nRet = ErrorCodes.ErrorIscisiGetPortalList;
                Logger.WriteLogLine(String.Format("Exception GetPortalList :{0}", ex.ToString()));
            }
            lstPortals = tempListPortal;
            Logger.WriteLogLine("End GetPortalList");
		    return nRet;
            
        }

		private ManagementObject GetOneTargetOnPortal(GlobalVars gVars, string strPortalName, string strTargetNodeAddress)
		{
            // Finds the portal by address, then walks the MSFT_iSCSITarget instances associated
            // with it. Returns the first whose NodeAddress matches ignoring case, or null when
            // either the portal or the target is missing.
            Logger.WriteLogLine("Begin GetOneTargetOnPortal");
            ManagementObject portal = GetOnePortalItem(gVars, strPortalName);
			if (portal == null)
			{ 
				return portal;
			}

			ManagementObjectCollection targets = portal.GetRelated("MSFT_iSCSITarget");
			foreach (ManagementObject target in targets)
			{
				string strTmpAddress = target["NodeAddress"].ToString();
				if (string.Equals(strTargetNodeAddress, strTmpAddress, StringComparison.OrdinalIgnoreCase))
				{
                    return target;
				}
			}
            Logger.WriteLogLine("End  GetOneTargetOnPortal");
            return null;
		}



        public int GetTargetsOnPortal(string strTargetMachine, string strDomain, string strUserName, string strPassword, string strPortalName, out List<CS_TARGET_ITEM> lstPortalTargets)
        {
            Logger.WriteLogLine("Begin GetTargetsOnPortal");
            List<CS_TARGET_ITEM> tempListPortalTargets = new List<CS_TARGET_ITEM>();
            lstPortalTargets = tempListPortalTargets;
            int nRet = 0;

            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);
            if (nRet > 0)
            {
		if (nRet == ErrorCodes.ErrorGetHypervApi)
		{
		    return ErrorCodes.ErrorConnection;
		}
		else if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
		{
		    nRet = 0;
		}
		else 
		    return nRet;
	    }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
		return ErrorCodes.ErrorConnection;
            }

            // The target walk below has no try block, so a failed GetRelated, or a null
            // NodeAddress or IsConnected, throws to the caller.
            ManagementObject portal = GetOnePortalItem(gbVars, strPortalName);


            lstPortalTargets = tempListPortalTargets;
            if (portal == null)
            {
                // ErrorIscisiPotalNotFound comes back together with the empty list.
                return ErrorCodes.ErrorIscisiPotalNotFound;
            }


            ManagementObjectCollection targets = portal.GetRelated("MSFT_iSCSITarget");
            foreach (ManagementObject target in targets)
            {
                CS_TARGET_ITEM nextTarget = new CS_TARGET_ITEM();
                nextTarget.strNodeAddress = target["NodeAddress"].ToString();
                nextTarget.bisConnected = (Boolean)target["IsConnected"];
                tempListPortalTargets.Add(nextTarget);
            }

            Logger.WriteLogLine("End  GetTargetsOnPortal");
            lstPortalTargets = tempListPortalTargets;
            return nRet;

        }

        private int RefreshTargetList(GlobalVars gVars, string TargetPortalAddress)
        {
            // Looks up the storage portal for the address, then calls Refresh on it once for each
            // MSIscsiInitiator_SendTargetPortalClass row in root\WMI with that PortalAddress. With
            // no such row, nothing is refreshed and 0 is returned.
            int nRet = 0;

            //Get Target Portal object
            ManagementObject targetPortal = GetOnePortalItem(gVars, TargetPortalAddress);

            //Read target portal
            string strEscapedAddress = (TargetPortalAddress ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            // The address is escaped for a single-quoted WQL literal. Backslashes are escaped
            // first so the backslash added before a quote is not doubled again: a'b becomes a\'b,
            // and a\b becomes a\\b.
            m_strQuery = String.Format("SELECT * FROM MSIscsiInitiator_SendTargetPortalClass where PortalAddress='{0}'", strEscapedAddress);
            ObjectQuery objQuery = new ObjectQuery(m_strQuery);
            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(gVars.m_storageWmi, objQuery);

            foreach (ManagementObject mo in objSearcher.Get())
            {
                try
                {
                    // A null portal makes this throw, which is recorded as
                    // ErrorIscisiRefreshTargetList just like a failed Refresh; later rows still
                    // try again.
                    targetPortal.InvokeMethod("Refresh", null);
                }
                catch (Exception ex)
                {
                    nRet = ErrorCodes.ErrorIscisiRefreshTargetList;
                    Logger.WriteLogLine(String.Format("Exception Refresh Targets :{0}", ex.ToString()));
                }
            }
            return nRet;
        }

        
        public int ConnectToTarget(out List<UInt32> nPhyDiskNums, bool bConnect, string strTargetMachine, string strDomain, string strUserName,  string strPassword, string TargetPortalAddress, string strTargetNodeAddress, uint nPortNum)
        {
            Logger.WriteLogLine("Begin ConnectToTarget");
            List<UInt32> tempListDisks = new List<UInt32>();
            // As in GetPortalalList, the out list is set first so early returns give an empty
            // list.
            nPhyDiskNums = tempListDisks;

            int nRet = 0;
            nRet = SessionManager.BeginNewSession(strTargetMachine, strDomain, strUserName, strPassword);

            if (nRet > 0)
            {
		if (nRet == ErrorCodes.ErrorGetHypervApi)
		{
		    return ErrorCodes.ErrorConnection;
		}
		else if (nRet == ErrorCodes.ErrorSessionAlreadyExists)
		{
		    nRet = 0;
		}
		else 
		    return nRet;
	    }

            GlobalVars gbVars = SessionManager.FindSession(strTargetMachine);
            if (gbVars == null)
            {
		return ErrorCodes.ErrorConnection;
            }



            // TargetPortalAddress must match a portal's TargetPortalAddress, and
            // strTargetNodeAddress a related target's NodeAddress. A miss on either returns
            // ErrorIscisiTargetNotFound.
            ManagementObject target = GetOneTargetOnPortal(gbVars, TargetPortalAddress, strTargetNodeAddress);
            if (target == null)
            {
                nPhyDiskNums = tempListDisks;
                return ErrorCodes.ErrorIscisiTargetNotFound;
            }

	    ManagementBaseObject inParams = null;

	    // Disconnecting works on the root\WMI session list rather than on the MSFT_iSCSITarget
	    // object found above. That object only confirms that the target exists.
	    if (bConnect == false)
		{
		    Logger.WriteLogLine("disconnect from target");

                m_strQuery = "SELECT * FROM MSIscsiInitiator_SessionClass";
                ObjectQuery objQuery = new ObjectQuery(m_strQuery);
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(gbVars.m_storageWmi, objQuery);

                foreach (ManagementObject iSCSISessionItem in objSearcher.Get())
		    {
                    if (string.Equals(iSCSISessionItem["TargetName"].ToString(), strTargetNodeAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        inParams = iSCSISessionItem.GetMethodParameters("Logout");
                        try
                        {
                            Logger.WriteLogLine("invoke Logout");
                            // A non-zero ReturnValue of Logout sets 204.
                            int nReturn = Convert.ToInt32(iSCSISessionItem.InvokeMethod("Logout", inParams, null).Properties["ReturnValue"].Value.ToString());
                            if (nReturn != 0)
                                nRet = ErrorCodes.ErrorIscisiLogoutTarget;

                            // Only the first session whose TargetName matches is logged out. If no
                            // session matches, nRet stays 0.
                            break;
                        }
                        catch (Exception ex)
                        {
                            nRet = ErrorCodes.ErrorIscisiLogoutTarget;
                            Logger.WriteLogLine(String.Format("Exception Logout Target :{0}", ex.ToString()));
                            break;
                        }
                    }
                }
                Logger.WriteLogLine("Complete disconnect from target");
            }

            else
            {
                // Connecting calls Connect on the target with its NodeAddress and the caller's
                // portal address and port. A failure sets ErrorIscisiConnectTarget, but the device
                // polling below still runs.
                inParams = target.GetMethodParameters("Connect");
                inParams["NodeAddress"] = target["NodeAddress"];
                inParams["TargetPortalAddress"] = TargetPortalAddress;

                inParams["TargetPortalPortNumber"] = nPortNum;

                try
                {
                    target.InvokeMethod("Connect", inParams, null);
                }
                catch (Exception ex)
                {
                    nRet = ErrorCodes.ErrorIscisiConnectTarget;
                    Logger.WriteLogLine(String.Format("Exception ConnectToTarget :{0}", ex.ToString()));
                }


		// nReCount counts the passes that found a matching session. Passes repeat every 500 ms
		// while devices are missing or unnamed, up to 10: passes 1 to 9 may sleep, giving at most
		// 4.5 s of waiting, and pass 10 keeps what it sees.
		int  nReCount = 0;
		Logger.WriteLogLine("Query for MSIscsiInitiator_SessionClass");
                m_strQuery = "SELECT * FROM MSIscsiInitiator_SessionClass";

		bool bReQuery = true;
		while (bReQuery)
		    {
                	bReQuery = false;
                	ObjectQuery objQuery1 = new ObjectQuery(m_strQuery);
                	ManagementObjectSearcher objSearcher1 = new ManagementObjectSearcher(gbVars.m_storageWmi, objQuery1);

                	// Each pass reads only the first session with a matching TargetName. If none
                	// matches, the loop ends after one pass with an empty list.
                	foreach (ManagementObject iSCSISessionItem in objSearcher1.Get())
                    {
                        if (string.Equals(iSCSISessionItem["TargetName"].ToString(), strTargetNodeAddress, StringComparison.OrdinalIgnoreCase))
                        {

                            nReCount++;

                            Logger.WriteLogLine(iSCSISessionItem["SessionId"].ToString());
                            Logger.WriteLogLine(iSCSISessionItem["InitiatorName"].ToString());
                            Logger.WriteLogLine(iSCSISessionItem["TargetName"].ToString());
                            Logger.WriteLogLine(Convert.ToString(iSCSISessionItem["Devices"]));

                            // A session that has no devices yet reports none (null).
                            ManagementBaseObject[] baseObjects = (ManagementBaseObject[])iSCSISessionItem["Devices"] ?? new ManagementBaseObject[0];

                            Logger.WriteLogLine(string.Format("There are {0} devices found ", baseObjects.Count()));
                            if (baseObjects.Count() == 0)
                            {
                                // On the tenth pass with still no devices, the loop ends and the
                                // list stays empty.
                                if (nReCount < 10)
                                {
                                    Thread.Sleep(500);
                                    bReQuery = true;
                                }
                                break;
                            }
                            foreach (ManagementBaseObject mbo in baseObjects)
                            {
                                // A device without a LegacyName (empty or null) is not ready yet,
                                // so any partial list is discarded and the whole session is read
                                // again. On the tenth pass the wait ends, and the list is kept with
                                // that device's number added; a null name then gives 205.
                                if (Convert.ToString(mbo["LegacyName"]).Length == 0)
                                {
                                    if (nReCount < 10)
                                    {
                                        tempListDisks.Clear();
                                        Thread.Sleep(500);
                                        bReQuery = true;
                                        break;
                                    }
                                }
                                // DeviceNumber is unboxed as uint and collected into the list
                                // handed back through nPhyDiskNums.
                                tempListDisks.Add((uint)mbo["DeviceNumber"]);
                                try
                                {
                                    Logger.WriteLogLine(mbo["LegacyName"].ToString());
                                }
                                catch (Exception)
                                {
                                    nRet = ErrorCodes.ErrorIscisiGetTargetDisks;
                                }
                            }
                            break;
                        }
                    }

                }
            }

		    // An empty list after connecting is only logged; it does not change the return code.
		    if (bConnect && tempListDisks.Count == 0)
		    {
		        Logger.WriteLogLine(string.Format("No devices could be found on the target."));
		    }

		    nPhyDiskNums = tempListDisks;
		    Logger.WriteLogLine("End ConnectToTarget");

		    // inParams holds the last parameter object created, from Logout or Connect, and is
		    // disposed together with the target.
		    if (inParams != null)
		    {
		        inParams.Dispose();
		    }
		    if (target != null)
		    {
		        target.Dispose();
		    }

		    return nRet;
        }
    }
}
