/*
 * Holds the shared constants: the library's error codes and their aliases, WMI class and property
 * names, CIM job states, Hyper-V method return codes, and plain data structs that carry VM,
 * snapshot, disk and NIC details. The name strings are used as WMI indexer keys, and the numeric
 * codes are what the migration and session code compares results against.
 */
using System;
using System.Collections.Generic;

namespace Hypvmng
{
    /// <summary>
    /// Error codes returned by this library. 0 is success and all failures are positive, which is
    /// why callers test for hr &gt; 0. Code 39 is not defined.
    /// </summary>
    public static class ErrorCodes
    {
        public const int NoError = 0;
        public const int ErrorCreateVm = 1;
        public const int ErrorGetContoller = 2;
        public const int ErrorSetPhyDisk = 3;
        public const int ErrorGetHypervApi = 4;
        public const int ErrorGetPhyDisk = 5;
        public const int ErrorCreateSCSICtrl = 6;
        public const int ErrorFindVm = 7;

        public const int ErrorBufferToSmall = 8;
        public const int ErrorGetVmSettings = 9;
        public const int ErrorCreateNetworkAdapter = 10;
        public const int ErrorChangeState = 11;
        public const int ErrorCreateVDisk = 12;
        public const int ErrorSystemInfo = 13;
        public const int ErrorConnection = 14;
        public const int ErrorGetCheckpoint = 15;
        public const int ErrorGeneralException = 16;
        public const int ErrorFindZeroVm = 17;

        public const int ErrorImportSystemDef = 18;

        public const int ErrorNotInCluster = 19;
        public const int ErrorSetVmMemory = 20;
        public const int ErrorStartProcess = 21;
        public const int ErrorMountFailed = 22;
        public const int ErrorUnMountFailed = 23;
        public const int ErrorSetParentVhdFailed = 24;
        public const int ErrorServiceAlreadyStarted = 25;
        public const int ErrorServiceAlreadyStopped = 26;
        public const int ErrorServiceOperation = 27;
        public const int ErrorConnectRootScope = 28;
        public const int ErrorShutdownRestart = 29;
        public const int ErrorCreateCheckpoint = 30;
        public const int ErrorCreateReferencePoint = 31;
        public const int ErrorExportCheckPoint = 32;
        public const int ErrorGetReferencePoints = 33;
        public const int ErrorCompleteDiskOperation = 34;
        public const int ErrorSetVmCpu = 35;
        public const int ErrorApplyCheckpoint = 36;
        public const int ErrorRemoveNetworkAdapter = 37;
        public const int ErrorDeleteCheckpoint = 38;
        public const int ErrorNoDeviceFound = 40;

        public const int ErrorRemoveDisk = 41;
        /// <summary>
        /// The migration code returns this for any failed or throwing MigrateVirtualSystemToHost
        /// call.
        /// </summary>
        public const int ErrorMigrateStrorage = 42;


        #region VM generation
        public const int validatePlannedSystemFailed = 50;
        public const int realizeSystemFailed = 51;
        public const int vmImportError = 52;
        #endregion

        /// <summary>
        /// Returned by BeginNewSession when a session for the machine exists; the callers shown
        /// treat it as success.
        /// </summary>
        public const int ErrorSessionAlreadyExists = 100;

        #region ISCSI
        public const int ErrorIscisiPotalNotFound = 200;
        public const int ErrorIscisiTargetNotFound = 201;
        public const int ErrorIscisiRefreshTargetList = 202;
        public const int ErrorIscisiConnectTarget = 203;
        public const int ErrorIscisiLogoutTarget = 204;
        public const int ErrorIscisiGetTargetDisks = 205;
        public const int ErrorIscisiGetPortalList = 206;
        public const int ErrorIscisiAddPortalItem = 207;
        public const int ErrorIscisiRemovePortalItem = 208;
        #endregion
    }


    /// <summary>
    /// Codes and values the session and host operations compare with. Each takes its value from
    /// ErrorCodes or ReturnCode where one of those already holds it.
    /// </summary>
    public static class HypInterface
    {
        public const int WMITYPE_2012 = 1;
        public const int WMITYPE_2012R2 = 2;

        /// <summary>
        /// Each RET_ constant equals the ErrorCodes value it is assigned from, so the two names can
        /// be compared with each other.
        /// </summary>
        public const int RET_SUCCESS = ErrorCodes.NoError;
        public const int RET_MAN_SCOPE_CONNECT_EXCEPTION = ErrorCodes.ErrorGetHypervApi;
        public const int RET_SESSION_EXISTED = ErrorCodes.ErrorSessionAlreadyExists;
        public const int RET_ERROR_NON_WMI_CLASS = ErrorCodes.ErrorConnectRootScope;
        public const int RET_ERROR_VM_NOT_EXISTS = ErrorCodes.ErrorFindVm;
        public const int RET_ERROR_VM_DATA_LOAD = ErrorCodes.ErrorGetVmSettings;
        public const int RET_ERROR_NETWORK_ADAPTER_ADD = ErrorCodes.ErrorCreateNetworkAdapter;
        public const int RET_ERROR_SHUTREST_OPERATION = ErrorCodes.ErrorShutdownRestart;
        public const int RET_ERROR_SHUTREST_WIN32OPER = ErrorCodes.ErrorGeneralException;
        public const int RET_ERROR_VM_REALIZEPLANNEDSYSTEM = ErrorCodes.realizeSystemFailed;

        /// <summary>
        /// These hold the same values as Constants.WMI_JOB_STATUS_STARTED and
        /// Constants.WMI_SUCCESS.
        /// </summary>
        public const UInt32 WMI_JOB_STARTED = ReturnCode.Started;
        public const UInt32 WMI_SUCCESS = ReturnCode.Completed;

        public const int SHUT_REST_HOST_SHUTDOWN = 0;
        public const int SHUT_REST_HOST_REST = 1;

        /// <summary>
        /// ValueRole of Msvm_SettingsDefineCapabilities.
        /// </summary>
        public enum VALUE_ROLE : UInt16
        {
            /// <summary>
            /// A value role of 0 marks the default capability setting.
            /// </summary>
            Default = 0
        }
    }

    /// <summary>
    /// Each member has the same integer as its ErrorCodes counterpart, so casting it to int gives
    /// that code.
    /// </summary>
    public enum ErrorCode
    {
        ERR_VM_CREATE = ErrorCodes.ErrorCreateVm,
        ERR_VM_NOT_FOUND = ErrorCodes.ErrorFindVm,
        ERR_INVALID_CREDENTIALS = ErrorCodes.ErrorConnection,
        ERR_CP_NOTFOUND = ErrorCodes.ErrorGetCheckpoint,
        ERR_VM_CHKPOINT_CREATE = ErrorCodes.ErrorCreateCheckpoint,
        ERR_CP_CONVERT = ErrorCodes.ErrorCreateReferencePoint,
        ERR_FAILED_TO_EXPORT_CP = ErrorCodes.ErrorExportCheckPoint
    }

    public static class Constants
    {
        public const UInt32 WMI_JOB_STATUS_STARTED = ReturnCode.Started;
        public const UInt32 WMI_SUCCESS = ReturnCode.Completed;
    }

    /// <summary>
    /// JobState of a CIM concrete job.
    /// </summary>
    public enum JobState : UInt16
    {
        /// <summary>
        /// MigrateVMStorageProgress treats 3 and 4 as in progress and 7 as done; every other value,
        /// including New (2) and Suspended (5), gives -3.
        /// </summary>
        New = 2,
        Starting = 3,
        Running = 4,
        Suspended = 5,
        ShuttingDown = 6,
        Completed = 7,
        Terminated = 8,
        Killed = 9,
        Exception = 10,
        Service = 11
    }

    public enum MigrationType : UInt16
    {
        /// <summary>
        /// 32769 selects a storage-only move; it has the same number as ReturnCode.AccessDenied but
        /// belongs to a different property.
        /// </summary>
        Storage = 32769
    }

    #region WMI class and property names
    /// <summary>
    /// The WMI indexer looks these strings up by name, so they must match the WMI schema spelling
    /// exactly.
    /// </summary>
    public static class Msvm_Names
    {
        public const string Msvm_VirtualSystemMigrationSettingData = "Msvm_VirtualSystemMigrationSettingData";
    }

    public static class Msvm_VirtualSystemMigrationService
    {
        public const string ComputerSystem = "ComputerSystem";
        public const string DestinationHost = "DestinationHost";
        public const string MigrationSettingData = "MigrationSettingData";
        public const string NewSystemSettingData = "NewSystemSettingData";
        public const string NewResourceSettingData = "NewResourceSettingData";
    }

    public static class Msvm_StorageAllocationSettingData
    {
        public const string HostResource = "HostResource";
        public const string PoolId = "PoolId";
    }

    public static class Msvm_VirtualSystemSettingData
    {
        public const string ConfigurationDataRoot = "ConfigurationDataRoot";
        public const string SnapshotDataRoot = "SnapshotDataRoot";
        public const string SwapFileDataRoot = "SwapFileDataRoot";
    }

    public static class Msvm_ConcreteJob
    {
        public const string JobState = "JobState";
        public const string PercentComplete = "PercentComplete";
    }

    public static class Msvm_VirtualSystemMigrationSettingData
    {
        public const string MigrationType = "MigrationType";
    }

    public static class Msvm_VirtualSystemMigrationCapabilities
    {
        public const string AsynchronousMethodsSupported = "AsynchronousMethodsSupported";
    }
    #endregion

    /// <summary>
    /// return code of hyper-v apis
    /// </summary>
    public static class ReturnCode
    {
        /// <summary>
        /// Completed (0) means the method finished during the call; Started (4096) means it
        /// returned an asynchronous job.
        /// </summary>
        public const UInt32 Completed = 0;
        public const UInt32 Started = 4096;
        public const UInt32 Failed = 32768;
        public const UInt32 AccessDenied = 32769;
        public const UInt32 NotSupported = 32770;
        public const UInt32 Unknown = 32771;
        public const UInt32 Timeout = 32772;
        public const UInt32 InvalidParameter = 32773;
        public const UInt32 SystemInUse = 32774;
        public const UInt32 InvalidState = 32775;
        public const UInt32 IncorrectDataType = 32776;
        public const UInt32 SystemNotAvailable = 32777;
        public const UInt32 OutofMemory = 32778;
    }

    public static class OtherResourceType
    {
        public const string DisketteController = "Microsoft Virtual Diskette Controller";
    }

    // Rezoom structs..
    public struct RezoomVmInfo
    {
        public string strVMname;
        public string strVMGUID;
        public string strVmConfigFile;
        public string strVmOsName;
        public string strVmDumpDate;
        public string strDnsName;
        public string strIpV4List;
        public string strIpV6List;
        public string strOsVersion;
        public string strMemory;
        public string strProcessorCount;
        public string strSnapshotCount;
        public string strSavedBin;
        public string strSavedVsv;
        public string strSavedVMRS;
        public string strSnapLocation;
        public bool isIDEPresent;
        public int nSCSIPresent;
        public bool isSaved;
        public int nHypVersion;
        public string strParentGUID;
        /// <summary>
        /// In a default-constructed struct these lists are null and must be created before items
        /// are added.
        /// </summary>
        public List<RezoomNicInfo> lstNicInfo;
        public List<RezoomDiskInfo> lstVirtualDisk;
        public List<RezoomVmSnapshotInfo> lstVirtualSnapshots;

    }

    public struct RezoomVmSnapshotInfo
    {
        public string strSSname;
        public string strSSCreateDate;
        public string strSSGUID;
        public string strSSConfigFile;
        public string strSSParentGUID;
        public string strSSSavedBin;
        public string strSSSavedVsv;
        public string strSSSavedVMRS;
        public bool isSaved;
        public bool isIDEPresent;
        public int nSCSIPresent;
        public List<RezoomDiskInfo> lstVirtualDisk;
    }

    public struct RezoomDiskInfo
    {
        public string strFileName;       // FileName
        public Int32 nControllerType;      // 0 - unknown, 1 - IDE, 2 - SCSI
        public Int32 nUnitNum;             // IDE - (  0 - 3 ) , SCSI( 0 - 63 )
        public bool isTarget;              // ? // not USED
        public bool isConfigFile;          // ? // not USED
        /// <summary>
        /// Unsigned 64-bit, so negative sizes cannot be stored.
        /// </summary>
        public UInt64 nSize;
    }

    public struct RezoomNicInfo
    {
        public string strSwitchName;
    }

    public struct RezoomImageError
    {

        /// <summary>
        /// Holds an error number together with its text.
        /// </summary>
        public Int32 errorCode;
        public string errorStr;
    }
}
