using System;

namespace AMService
{
    /// <summary>
    /// State of service
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// Stopped through Paused use the Windows service status codes 1 to 7, so those must keep
        /// their values; -1 and 0 lie outside that range and are never reported by the host.
        /// </summary>
        Unknown = -1,           // The state cannot be (has not been) retrieved.
        NotFound = 0,           // The service is not known on the host server.
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    /// <summary>
    /// Control options for the service
    /// </summary>
    public enum ServiceControl
    {
        /// <summary>
        /// These values are the Windows service control codes and are passed as is, so they must
        /// not be renumbered.
        /// </summary>
        Stop = 0x00000001,
        Pause = 0x00000002,
        Continue = 0x00000003,
        Interrogate = 0x00000004,
        Shutdown = 0x00000005,
        ParamChange = 0x00000006,
        NetBindAdd = 0x00000007,
        NetBindRemove = 0x00000008,
        NetBindEnable = 0x00000009,
        NetBindDisable = 0x0000000A
    }

    /// <summary>
    /// Service config access rights
    /// </summary>
    [Flags]
    public enum ServiceAccessRights
    {
        /// <summary>
        /// Bits match the Windows per-service access rights; AllAccess works out to 0xF01FF.
        /// </summary>
        QueryConfig = 0x00000001,
        ChangeConfig = 0x00000002,
        QueryStatus = 0x00000004,
        EnumerateDependants = 0x00000008,
        Start = 0x00000010,
        Stop = 0x00000020,
        PauseContinue = 0x00000040,
        Interrogate = 0x00000080,
        UserDefinedControl = 0x00000100,

        /// <summary>
        /// Delete (0x10000) is one of the bits inside StandardRightsRequired (0xF0000), so
        /// AllAccess includes it without naming it.
        /// </summary>
        Delete = 0x00010000,
        StandardRightsRequired = 0xF0000,

        AllAccess = (StandardRightsRequired | QueryConfig | ChangeConfig |
        QueryStatus | EnumerateDependants | Start | Stop | PauseContinue |
        Interrogate | UserDefinedControl)
    }

    /// <summary>
    /// The boot flag
    /// </summary>
    public enum ServiceBootFlag
    {
        /// <summary>
        /// Values are the Windows service start types 0 to 4; Start means boot start.
        /// </summary>
        Start = 0x00000000,
        SystemStart = 0x00000001,
        AutoStart = 0x00000002,
        DemandStart = 0x00000003,
        Disabled = 0x00000004
    }

    /// <summary>
    /// ServiceCtrl SCM access rights 
    /// system Access flags
    /// </summary>
    [Flags]
    public enum ScmAccessRights
    {
        Connect = 0x0001,
        CreateService = 0x0002,
        EnumerateService = 0x0004,
        Lock = 0x0008,
        QueryLockStatus = 0x0010,
        ModifyBootConfig = 0x0020,
        StandardRightsRequired = 0xF0000,
        /// <summary>
        /// Works out to 0xF003F: the six low rights give 0x3F, plus 0xF0000.
        /// </summary>
        AllAccess = (StandardRightsRequired | Connect | CreateService |
        EnumerateService | Lock | QueryLockStatus | ModifyBootConfig)
    }

    /// <summary>
    /// The severity of the error, and action taken,
    /// if this service fails to start.
    /// </summary>
    public enum ServiceError
    {
        /// <summary>
        /// Values are the Windows error control levels for a service that fails to start.
        /// </summary>
        Ignore = 0x00000000,
        Normal = 0x00000001,
        Severe = 0x00000002,
        Critical = 0x00000003
    }
}
