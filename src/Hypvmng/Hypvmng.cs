/*
 * Keeps a process-wide text log and a holder for one management session's WMI handles. Each
 * WriteLogLine falls back to a default relative path when no log file is set. Then, under one
 * lock, it rotates the file if it has reached half the size set in the registry, and appends a
 * timestamped line. PrintProps writes a WMI object's properties to both the console and that log.
 * GlobalVars holds a session's scopes, service objects and credentials, and its finalizer disposes
 * the service objects that CleanUp lists.
 */
using System;
using System.IO;
using System.Threading;
using System.Management;
using Microsoft.Win32;
using System.IO.Compression;

namespace Hypvmng
{
	public static class Logger
	{
	    private static string m_strLogFile;
        // One line is written, and the file rotated, by one thread at a time.
        private static readonly object m_LogLock = new object();
        
        public static void SetLogFile(string strNewLogFile)
        {
            m_strLogFile = strNewLogFile;
        }

        public static string GetLogFile()
        {
            return m_strLogFile;
        }

		public static void WriteLogLine(string strNewLogLine)
		{
            // Every failure here, whether a bad path or a failed rotation, is swallowed, so
            // logging never throws to the caller.
            try
            {
                if (m_strLogFile == "" || m_strLogFile == null)
                {
                    m_strLogFile = ".\\logs\\Hypvmng.dll.log";
                }

                lock (m_LogLock)
                {
                    PurgeLog();
                    File.AppendAllText(m_strLogFile, DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss     ") + strNewLogLine + Environment.NewLine);
                }
            }
            catch (Exception)
            {

            }
        }

        private static void PurgeLog()
        {
            FileInfo fi = new FileInfo(m_strLogFile);
            Int64 n64Size = 0;

            if (fi.Exists)
            {
                int maxSizeMB = 10;
                 
                try
                {
                    // A missing key makes GetValue return null and the int cast throw. That, or a
                    // value not stored as a DWORD, leaves the default of 10.
                    maxSizeMB = (int)Registry.GetValue(keyName: @"HKEY_LOCAL_MACHINE\Software\Melnonia\Hypvmngdll", valueName: "maxSizeMB", defaultValue: 10);

                }
                catch (Exception)
                {
                }

                n64Size = fi.Length;
                
                // Rotation happens at half the configured size: 10 gives 5 * 1024 * 1024 =
                // 5,242,880 bytes. The division is integer, so 11 also gives 5 MB, and 1 gives 0,
                // which rotates any existing file.
                if ((maxSizeMB / 2) * 1024 * 1024 <= n64Size)
                {
                    // The rotated copy has a fixed name in the log's directory, so only one older
                    // generation is kept and the previous one is deleted first.
                    string old = Path.Combine(fi.Directory.FullName, "Hypvmng.dll.1.log");
                    FileInfo oldFi = new FileInfo(old);

                    if (oldFi.Exists)
                    {
                        oldFi.Delete();
                    }

                    // After the move nothing exists at the log path, so the append that follows
                    // creates a fresh file. The 5-second sleep runs while the lock is held, so
                    // other WriteLogLine callers wait that long.
                    fi.MoveTo(old);
                    Thread.Sleep(5000);
                }
            }
        }

		public static void PrintProps(ref PropertyDataCollection properties)
		{
			Console.WriteLine("-------------------");
			foreach (PropertyData property in properties)
			{
				try
				{
					// A null Value makes ToString throw before either write, so that property is
					// skipped silently.
					Console.WriteLine(string.Format("<{0}>{1}</{0}>", property.Name, property.Value.ToString()));
					Logger.WriteLogLine(string.Format("<{0}>{1}</{0}>", property.Name, property.Value.ToString()));
				}
				catch (Exception)
				{
					continue;
				}
			}
		}
	}

	public class GlobalVars
	{
		public bool objectInitiated;
		public ManagementObject m_virtualSystemService;
		public ManagementObject m_win32Share;
		public ManagementObject m_imageManagementSystemService;
		public ManagementObject m_virtualSystemSnapshotService;
		public ManagementObject m_virtualSystemSnapshotServiceHyp;
		public ManagementObject m_VirtualSystemMigrationService;
		public ManagementObject m_VmGuestService;
		public ManagementClass m_VmMigrationService;
		public ManagementClass m_KvpExchangeDataItem;
		public ManagementObject m_hostInstance;
		public ManagementScope m_MngScope;
		public ManagementScope m_RootScope;
		public ManagementScope m_ClusterScope;
		public ManagementScope m_hypvClusterv2;
		public ManagementScope m_DedupeScope;
		public ManagementScope m_CimV2Scope;
		public ManagementScope m_StorageScope;
		public int wmiType;
		public string nSessionId;
		public string strTargetMachine = "";
		public string strDomain = "";
		public string strUsername = "";
		public string strPassword = "";

		private void CleanUp()
		{
			if (m_virtualSystemService != null)
			{
				m_virtualSystemService.Dispose();
			}
			if (m_win32Share != null)
			{
				m_win32Share.Dispose();
			}
			if (m_imageManagementSystemService != null)
			{
				m_imageManagementSystemService.Dispose();
			}
			if (m_virtualSystemSnapshotService != null)
			{
				m_virtualSystemSnapshotService.Dispose();
			}
			if (m_KvpExchangeDataItem != null)
			{
				m_KvpExchangeDataItem.Dispose();
			}
			if (m_hostInstance != null)
			{
				m_hostInstance.Dispose();
			}
			if (m_VirtualSystemMigrationService != null)
			{
				m_VirtualSystemMigrationService.Dispose();
			}
			if (m_VmGuestService != null)
			{
				m_VmGuestService.Dispose();
			}
			GC.Collect();
		}

		~GlobalVars()
		{
			CleanUp();
		}
	}
}
