/*
 * Declares the Win32 entry points, constants, structs and enums that the session launcher uses to
 * find a user's session, copy its token, build that user's environment and start a process for
 * that user. Each struct mirrors a native layout field for field, so reordering, adding or
 * retyping a field changes what native code reads and writes.
 */
using System.Runtime.InteropServices;

namespace MireZa.TordeTra.Interop;

internal static class NativeMethods
{
    public const uint WTS_CURRENT_SERVER_HANDLE = 0;
    /// <summary>
    /// Passed to DuplicateTokenEx to request every access right the caller is allowed on the new
    /// token, instead of listing individual rights.
    /// </summary>
    public const uint MAXIMUM_ALLOWED = 0x02000000;
    public const uint TOKEN_DUPLICATE = 0x0002;
    public const uint TOKEN_QUERY = 0x0008;
    public const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    /// <summary>
    /// Tells CreateProcessAsUser that the environment block is UTF-16, which is what
    /// CreateEnvironmentBlock produces; without it the block would be read as ANSI.
    /// </summary>
    public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    public const uint CREATE_NO_WINDOW = 0x08000000;

    /// <summary>
    /// Returns uint.MaxValue when no session is attached to the physical console, and the launcher
    /// checks for that value.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

    /// <summary>
    /// Declared without a CharSet, so the default Ansi setting binds the ANSI export and the
    /// returned station names are single-byte strings, matching the LPStr field of
    /// WTS_SESSION_INFO.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSEnumerateSessions(IntPtr hServer, uint Reserved, uint Version,
        out IntPtr ppSessionInfo, out uint pCount);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId,
        WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

    /// <summary>
    /// Releases the buffer returned by WTSEnumerateSessions once the caller has read it.
    /// </summary>
    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess,
        ref SECURITY_ATTRIBUTES lpTokenAttributes, SECURITY_IMPERSONATION_LEVEL ImpersonationLevel,
        TOKEN_TYPE TokenType, out IntPtr phNewToken);

    /// <summary>
    /// Bound with the Unicode setting, so the strings here and those in STARTUPINFO are marshalled
    /// as UTF-16.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
        ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes,
        bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);
}

internal struct PROCESS_INFORMATION
{
    public IntPtr hProcess;
    public IntPtr hThread;
    public uint dwProcessId;
    public uint dwThreadId;
}

/// <summary>
/// Callers set nLength to the marshalled size of this struct; the bool field marshals by default as
/// a four-byte BOOL, which keeps that size aligned with the native record.
/// </summary>
internal struct SECURITY_ATTRIBUTES
{
    public int nLength;
    public IntPtr lpSecurityDescriptor;
    public bool bInheritHandle;
}

internal enum SECURITY_IMPERSONATION_LEVEL
{
    SecurityAnonymous = 0,
    SecurityIdentification = 1,
    SecurityImpersonation = 2,
    SecurityDelegation = 3
}

/// <summary>
/// Field order and types follow the native startup record; cb must hold its marshalled size, and
/// lpDesktop picks the window station and desktop the new process attaches to.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct STARTUPINFO
{
    public int cb;
    public string lpReserved;
    public string lpDesktop;
    public string lpTitle;
    public uint dwX;
    public uint dwY;
    public uint dwXSize;
    public uint dwYSize;
    public uint dwXCountChars;
    public uint dwYCountChars;
    public uint dwFillAttribute;
    public uint dwFlags;
    public ushort wShowWindow;
    public ushort cbReserved2;
    public IntPtr lpReserved2;
    public IntPtr hStdInput;
    public IntPtr hStdOutput;
    public IntPtr hStdError;
}

internal enum TOKEN_TYPE
{
    TokenPrimary = 1,
    TokenImpersonation = 2
}

internal enum WTS_CONNECTSTATE_CLASS
{
    WTSActive = 0,
    WTSConnected = 1,
    WTSConnectQuery = 2,
    WTSShadow = 3,
    WTSDisconnected = 4,
    WTSIdle = 5,
    WTSListen = 6,
    WTSReset = 7,
    WTSDown = 8,
    WTSInit = 9
}

internal enum WTS_INFO_CLASS
{
    WTSInitialProgram = 0,
    WTSApplicationName = 1,
    WTSWorkingDirectory = 2,
    WTSOEMId = 3,
    WTSSessionId = 4,
    WTSUserName = 5,
    WTSWinStationName = 6,
    WTSDomainName = 7,
    WTSConnectState = 8,
    WTSClientBuildNumber = 9,
    WTSClientName = 10,
    WTSClientDirectory = 11,
    WTSClientProductId = 12,
    WTSClientHardwareId = 13,
    WTSClientAddress = 14,
    WTSClientDisplay = 15,
    WTSClientProtocolType = 16,
    WTSIdleTime = 17,
    WTSLogonTime = 18,
    WTSIncomingBytes = 19,
    WTSOutgoingBytes = 20,
    WTSIncomingFrames = 21,
    WTSOutgoingFrames = 22,
    WTSClientInfo = 23,
    WTSSessionInfo = 24,
    WTSSessionInfoEx = 25,
    WTSConfigInfo = 26,
    WTSValidationInfo = 27,
    WTSSessionAddressV4 = 28,
    WTSIsRemoteSession = 29
}

/// <summary>
/// Read out of the enumeration buffer one element at a time by pointer offset, so its marshalled
/// size sets the stride between elements.
/// </summary>
internal struct WTS_SESSION_INFO
{
    public uint SessionId;

    [MarshalAs(UnmanagedType.LPStr)]
    public string pWinStationName;

    public WTS_CONNECTSTATE_CLASS State;
}
