/*
 * Declares Win32 process-creation and token structures and enums in managed form so they can be
 * passed to native calls through P/Invoke. Field order, types and enum values must match the
 * native definitions exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace IntegrationHost.Server
{
    /// <summary>
    /// Sequential layout keeps fields in declared order, so the native side finds each one at the
    /// offset it expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_ATTRIBUTES
    {
        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        /// <summary>
        /// A bool field is marshaled by default as a four-byte Win32 BOOL.
        /// </summary>
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// Win32 expects cb to hold this structure's size, for example from Marshal.SizeOf, before
        /// the call.
        /// </summary>
        public uint cb;
        public String lpReserved;
        public String lpDesktop;
        public String lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public Int16 wShowWindow;
        public Int16 cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// These numbers are the native constants, so renumbering them breaks interop.
    /// </summary>
    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3,
    }

    internal enum TOKEN_TYPE : int
    {
        TokenPrimary = 1,
        TokenImpersonation = 2,
    }
}
