/*
 * Starts a program inside an interactive user's logon session from a service and returns the new
 * process id. Launch chooses the session either by matching a user SID through FindSessionBySid or
 * by taking the console session. It then takes that session's user token, makes a primary copy,
 * builds the user's environment from it and calls CreateProcessAsUser on the winsta0\default
 * desktop. Each native handle and block acquired along the way is released in a finally block,
 * whether the launch succeeds or throws.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using static MireZa.TordeTra.Interop.NativeMethods;

namespace MireZa.TordeTra.Interop;

internal static class UserSessionProcessLauncher
{
    /// <summary>
    /// Launch a process in the active user session from SYSTEM service,
    /// using the token of a specific user (by SID)
    /// </summary>
    public static uint Launch(string appPath, string cmdLine, string workDir, string? targetUserSid)
    {
        // With a SID, the lookup either returns a matching active session or throws, so only the
        // console path can yield the uint.MaxValue tested below.
        uint sessionId = targetUserSid != null
            ? FindSessionBySid(targetUserSid)
            : WTSGetActiveConsoleSessionId();

        if (sessionId == uint.MaxValue)
            throw new InvalidOperationException("No active user session found");

        // These stay at IntPtr.Zero until acquired, so the finally block frees only what was
        // actually obtained.
        IntPtr userToken = IntPtr.Zero;
        IntPtr dupToken = IntPtr.Zero;
        IntPtr envBlock = IntPtr.Zero;

        try
        {
            // 1) Take the user token for the session that has this SID
            if (!WTSQueryUserToken(sessionId, out userToken))
                throw new InvalidOperationException(
                    $"WTSQueryUserToken failed for session {sessionId}: Win32 error {Marshal.GetLastWin32Error()}");

            // 2) Create a primary token for process launch
            var sa = new SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                lpSecurityDescriptor = IntPtr.Zero,
                bInheritHandle = false
            };

            // CreateProcessAsUser needs a primary token, so the session's token is duplicated as
            // TokenPrimary; both the environment block and the launch use this copy.
            if (!DuplicateTokenEx(
                    userToken,
                    MAXIMUM_ALLOWED,
                    ref sa,
                    SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    TOKEN_TYPE.TokenPrimary,
                    out dupToken))
                throw new InvalidOperationException(
                    $"DuplicateTokenEx failed: Win32 error {Marshal.GetLastWin32Error()}");

            // 3) Create the environment block for this user
            if (!CreateEnvironmentBlock(out envBlock, dupToken, false))
                throw new InvalidOperationException(
                    $"CreateEnvironmentBlock failed: Win32 error {Marshal.GetLastWin32Error()}");

            // 4) Prepare STARTUPINFO with the user's desktop
            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default"
            };

            // No security descriptor and no inheritance for the new process handle; tSec below
            // does the same for the thread handle.
            var pSec = new SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                lpSecurityDescriptor = IntPtr.Zero,
                bInheritHandle = false
            };

            var tSec = new SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                lpSecurityDescriptor = IntPtr.Zero,
                bInheritHandle = false
            };

            // 5) Launch the app in the user session
            if (!CreateProcessAsUser(
                    dupToken,
                    appPath,
                    cmdLine,
                    ref pSec,
                    ref tSec,
                    false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW,
                    envBlock,
                    workDir,
                    ref si,
                    out var pi))
                throw new InvalidOperationException(
                    $"CreateProcessAsUser failed: Win32 error {Marshal.GetLastWin32Error()}");

            // Close handles to avoid leaks
            CloseHandle(pi.hProcess);
            // Only the id is returned, so neither handle is kept, and the caller cannot wait on or
            // end the process through this method.
            CloseHandle(pi.hThread);

            return pi.dwProcessId;
        }
        finally
        {
            // Resources are released in reverse order of acquisition; a throw at any step leaves
            // the later handles at zero, so they are skipped here.
            if (envBlock != IntPtr.Zero)
                DestroyEnvironmentBlock(envBlock);
            if (dupToken != IntPtr.Zero)
                CloseHandle(dupToken);
            if (userToken != IntPtr.Zero)
                CloseHandle(userToken);
        }
    }

    /// <summary>
    /// Finds active WTS session by user SID
    /// </summary>
    private static uint FindSessionBySid(string targetSid)
    {
        IntPtr pSessionInfo = IntPtr.Zero;
        try
        {
            // Passes reserved 0 and version 1 as the API requires; IntPtr.Zero names the local
            // server.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out pSessionInfo, out var sessionCount))
                throw new InvalidOperationException(
                    $"WTSEnumerateSessions failed: Win32 error {Marshal.GetLastWin32Error()}");

            var dataSize = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (uint i = 0; i < sessionCount; i++)
            {
                // Elements are contiguous, so element i starts at i times the marshalled size: in
                // a 64-bit process the struct is 24 bytes, so the third session (i = 2) is read at
                // offset 48.
                var sessionInfo = Marshal.PtrToStructure<WTS_SESSION_INFO>(pSessionInfo + (int)(i * dataSize));
                if (sessionInfo.State != WTS_CONNECTSTATE_CLASS.WTSActive) continue;

                IntPtr tokenPtr = IntPtr.Zero;
                try
                {
                    // Sessions whose token cannot be queried are skipped rather than failing the
                    // whole search.
                    if (!WTSQueryUserToken(sessionInfo.SessionId, out tokenPtr)) continue;
                    using var wi = new WindowsIdentity(tokenPtr);
                    // SIDs compare case-insensitively and the first active match wins; a token
                    // with no user SID never matches.
                    if (string.Equals(wi.User?.Value, targetSid, StringComparison.OrdinalIgnoreCase))
                        return sessionInfo.SessionId;
                }
                finally
                {
                    // Runs after the using declaration has disposed the identity at the end of the
                    // try block, then closes the raw token.
                    if (tokenPtr != IntPtr.Zero)
                        CloseHandle(tokenPtr);
                }
            }

            throw new InvalidOperationException($"No active session found for SID: {targetSid}");
        }
        finally
        {
            if (pSessionInfo != IntPtr.Zero)
                WTSFreeMemory(pSessionInfo);
        }
    }
}
