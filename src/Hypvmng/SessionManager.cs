/*
 * Keeps a process-wide, static list of WMI sessions, one for each target machine name, with names
 * compared case-insensitively. BeginNewSession connects and registers a session, and FindSession
 * returns a stored session after reconnecting each of its scopes.
 */
using System;
using System.Collections.Generic;
using System.Management;


namespace Hypvmng
{
    public class SessionManager
    {


        /// <summary>
        /// An entry is added only after GetManageObjectAndScope returns 0.
        /// </summary>
        static List<GlobalVars> GVSession = new List<GlobalVars>();

        /// <summary>
        /// Returns 0 when a new session is added, a positive code from GetManageObjectAndScope when
        /// connecting fails, and ErrorSessionAlreadyExists (100) when one exists. With forceConnect
        /// a new connection is still made, but it is then dropped and the stored entry stays as it
        /// was.
        /// </summary>
        public static int BeginNewSession(string strTargetMachine,
                                 string strDomain, string strUsername,
                                 string strPassword,
                                 bool forceConnect = false,
                                 bool bNonHypervConn = false)
        {
            GlobalVars GbVars;
            bool bExist = false;

            if ((GbVars = FindSession(strTargetMachine)) != null)
            {
                bExist = true;
                if (!forceConnect)
                    return ErrorCodes.ErrorSessionAlreadyExists;
            }

            string _strUsername = strUsername;
            string _strdomain = strDomain;

            int hr = 0;
            HypOperations.SplitAuthInfo(ref _strUsername, ref _strdomain);

            GbVars = new GlobalVars();
            // Create session
            hr = HypOperations.GetManageObjectAndScope(strTargetMachine,
                                                        _strdomain,
                                                        _strUsername,
                                                        strPassword,
                                                        ref GbVars,
                                                        bNonHypervConn);

            if (hr > 0)
            {
                Logger.WriteLogLine("Cannot create new session, aborting connection"); 
                return hr;
            }

            // this is adding for re-open same session for same machine
            if (bExist)
            {
                return ErrorCodes.ErrorSessionAlreadyExists; 
            }

            GbVars.nSessionId = strTargetMachine;
            GVSession.Add(GbVars);
            Logger.WriteLogLine(string.Format("Added new session ID:{0}", strTargetMachine));
            return 0;
        }

        public static GlobalVars FindSession(string strSessionId)
        {
            foreach (var item in GVSession)
            {
                if (string.Equals(strSessionId, item.nSessionId, StringComparison.OrdinalIgnoreCase))
                {
                    // Every lookup calls Connect on each scope that is not null, so a returned
                    // session has its scopes connected again.
                    if (item.m_MngScope != null) item.m_MngScope.Connect();
                    if (item.m_RootScope != null) item.m_RootScope.Connect();
                    if (item.m_ClusterScope != null) item.m_ClusterScope.Connect();
                    if (item.m_hypvClusterv2 != null) item.m_hypvClusterv2.Connect();
                    if (item.m_CimV2Scope != null) item.m_CimV2Scope.Connect();
                    return item;
                }
            }
            return null;
        }
    }

}
